/*
 * Unity component that spawns, despawns and honks the mod's vehicles for the local player, and
 * exposes itself through a static Instance. A spawn first checks the per-type and total limits in
 * HumveeGarage and derives a net id from the player id and a free slot. In an online session it
 * then asks HumveeMultiplayer to spawn; otherwise it builds the vehicle locally as a root object
 * with the prefab copy as its child visual, fixes that up, runs HumveeVehicleSetup, then tags the
 * vehicle, adds a horn and registers it. Update polls horn input every frame and honks only for a
 * seated driver. _horn caches a horn so repeated honks skip the lookup.
 */
using System.Collections.Generic;
using UnityEngine;

namespace HmmwvMod
{
    internal class HumveeSpawner : MonoBehaviour
    {
        /// <summary>
        /// Horn of the last spawned, registered or honked vehicle. HonkFromSeating fetches it again
        /// when it belongs to a different vehicle.
        /// </summary>
        private HumveeHorn _horn;

        internal static HumveeSpawner Instance { get; private set; }

        private void Awake() => Instance = this;
        /// <summary>
        /// Clears the static only while it still points to this instance, so destroying an older
        /// spawner cannot undo a newer one's Awake.
        /// </summary>
        private void OnDestroy()
        {
            if (Instance == this) Instance = null;
        }

        /// <summary>
        /// A null vehicle does nothing; otherwise the vehicle is only unregistered from the garage
        /// and is not destroyed.
        /// </summary>
        internal void ClearSpawnedReference(GameObject vehicle = null)
        {
            if (vehicle != null)
                HumveeGarage.UnregisterLocalSpawn(vehicle);
        }

        /// <summary>
        /// Destroys every non-null registered local spawn, prunes the garage list, then drops the
        /// cached horn because its vehicle is gone.
        /// </summary>
        internal void DestroyLocalVehicle()
        {
            foreach (GameObject go in HumveeGarage.GetLocalSpawns())
            {
                if (go != null)
                    Destroy(go);
            }

            HumveeGarage.PruneDestroyed();
            _horn = null;
        }

        /// <summary>
        /// A vehicle without a HumveeHorn leaves _horn null until HonkFromSeating adds one.
        /// </summary>
        internal void RegisterSpawnedVehicle(GameObject vehicle)
        {
            if (vehicle == null)
                return;
            HumveeGarage.RegisterLocalSpawn(vehicle);
            _horn = vehicle.GetComponent<HumveeHorn>();
        }

        private void Update()
        {
            HumveeSeating.ValidateActiveReference();

            // The horn is ignored in the C-130. The driver-seat check comes after the key press,
            // so a passenger pressing the key does nothing.
            if (!HumveeSeating.IsLocalPlayerSeatedNow())
                return;

            if (HumveeSeating.Active != null && C130Config.IsC130(HumveeSeating.Active.VehicleId))
                return;

            if (!HumveeInput.WasHornPressed())
                return;

            if (!HumveeSeating.IsLocalPlayerInDriverSeatNow())
                return;

            HonkFromSeating(HumveeSeating.Active);
        }

        /// <summary>
        /// Overload that places the vehicle in front of the player using BuildSpawnTransform.
        /// </summary>
        internal void SpawnFromGarage(Player player, HumveeVehicleDef def)
        {
            if (player == null || def == null)
                return;

            var pose = BuildSpawnTransform(player, def);
            SpawnFromGarage(player, def, pose.pos, pose.rot);
        }

        internal void SpawnFromGarage(Player player, HumveeVehicleDef def, Vector3 pos, Quaternion rot)
        {
            if (player == null || def == null || def.Prefab == null)
                return;

            // Allows one vehicle per type and at most MaxSpawnedVehicles in total; a blocked spawn
            // shows a HUD message instead.
            if (HumveeGarage.IsTypeSpawned(def.Id))
            {
                ShowHud($"{def.DisplayName} already spawned — DESPAWN first");
                return;
            }

            if (HumveeGarage.LocalSpawnCount >= HumveeGarage.MaxSpawnedVehicles)
            {
                ShowHud($"Max {HumveeGarage.MaxSpawnedVehicles} vehicles — DESPAWN one first.");
                return;
            }

            long playerId = player.GetPlayerID();
            // A negative slot means the player has no free slot even though the count check
            // passed, and it is handled the same way.
            int slot = HumveeGarage.NextFreeSlot(playerId);
            if (slot < 0)
            {
                ShowHud($"Max {HumveeGarage.MaxSpawnedVehicles} vehicles — DESPAWN one first.");
                return;
            }

            // The net id is derived from the player id and the slot, and it is also used in the
            // local root object's name.
            long netId = HumveeGarage.MakeVehicleNetId(playerId, slot);

            // Online, nothing is built here: the request goes to HumveeMultiplayer and the banner
            // shows right away. If Instance is null, the request is skipped without a message.
            if (HumveeNet.IsOnlineSession())
            {
                Plugin.Log.LogInfo($"Online spawn {def.DisplayName} netId={netId}");
                HumveeMultiplayer.Instance?.RequestSpawn(player, pos, rot, netId, def.Id);
                ShowSpawnNotice(SpawnBanner(def));
                return;
            }

            Plugin.Log.LogInfo($"Offline/local spawn {def.DisplayName} netId={netId}");
            SpawnLocal(player, def, netId, pos, rot);
        }

        internal void DespawnFromGarage(HumveeVehicleDef def)
        {
            if (def == null)
                return;

            // When none of this type exists, the last registered spawn of any type is removed
            // instead.
            var matches = HumveeGarage.FindAllLocalOfType(def.Id);
            if (matches.Count == 0)
            {
                IReadOnlyList<GameObject> all = HumveeGarage.GetLocalSpawns();
                if (all.Count == 0)
                {
                    ShowHud($"No {def.DisplayName} to despawn.");
                    return;
                }
                matches.Add(all[all.Count - 1]);
            }

            GameObject vehicle = matches[matches.Count - 1];
            var sync = vehicle != null ? vehicle.GetComponent<HumveeNetworkSync>() : null;
            // The sync component's OwnerId serves as the net id, and 0 (no sync component) forces
            // the local path.
            long netId = sync != null ? sync.OwnerId : 0L;

            // Online vehicles are removed through HumveeMultiplayer. On the local path, trunk
            // contents are dropped before the vehicle is unregistered and destroyed.
            if (HumveeNet.IsOnlineSession() && netId != 0L)
            {
                HumveeMultiplayer.Instance?.RequestRemove(netId);
            }
            else if (vehicle != null)
            {
                var trunk = vehicle.GetComponent<HumveeTrunk>();
                if (trunk != null)
                    trunk.DropContents();

                HumveeGarage.UnregisterLocalSpawn(vehicle);
                Destroy(vehicle);
            }

            // The despawned message shows even when only an online remove request was sent.
            ShowHud($"{def.DisplayName} despawned");
        }

        private void SpawnLocal(Player player, HumveeVehicleDef def, long netId, Vector3 pos, Quaternion rot)
        {
            try
            {
                // Setup uses the normalized pack id instead of def.Id, so an alias id resolves to
                // the same pack's scale, textures and sounds.
                string packId = HumveeSounds.NormalizeVehicleId(def.Id);
                // The root object holds the vehicle components, and the prefab copy becomes its
                // child named HumveeVisual.
                var go = new GameObject($"HumveeVehicle_{netId}");
                go.transform.SetPositionAndRotation(pos, rot);

                GameObject visual = Object.Instantiate(def.Prefab, pos, rot);
                visual.name = "HumveeVisual";

                HumveeVehicleSetup.ApplySpawnScale(visual, packId);

                // SetParent with worldPositionStays true keeps the world pose and the spawn scale
                // applied just before.
                visual.transform.SetParent(go.transform, true);
                MaterialShaderFixer.FixRecursive(visual);
                if (C130Config.IsC130(packId))
                    C130VehicleSetup.SanitizePaint(visual);
                VehicleTextureOverride.Apply(visual, packId);
                HumveeVehicleSetup.FinalizeVisualAfterAttach(visual, packId);

                // A null result means setup failed, so the root and its child visual are destroyed
                // and nothing half-built remains.
                var setupOwner = HumveeVehicleSetup.Setup(go, visual, netId, packId);
                if (setupOwner == null)
                {
                    Destroy(go);
                    ShowHud("Vehicle spawn failed — see BepInEx log");
                    return;
                }

                var tag = go.AddComponent<HumveeVehicleTag>();
                tag.DefId = packId;
                tag.DisplayName = def.DisplayName;

                // Setup may already have added a horn; only a missing horn is created and
                // initialized here.
                var horn = go.GetComponent<HumveeHorn>();
                if (horn == null)
                {
                    horn = go.AddComponent<HumveeHorn>();
                    horn.Initialize(packId);
                }
                _horn = horn;

                HumveeVisualUtil.EnsureRenderersVisible(visual);
                // Registration comes last, so a spawn that fails or throws is never counted toward
                // the garage limits.
                HumveeGarage.RegisterLocalSpawn(go);

                Plugin.Log.LogInfo($"Spawned {def.DisplayName} netId={netId} at {pos}");
                ShowSpawnNotice(SpawnBanner(def));
            }
            catch (System.Exception ex)
            {
                // Any exception during the local build is logged and reported on the HUD instead
                // of propagating.
                Plugin.Log.LogError($"Vehicle spawn error: {ex}");
                ShowHud("Vehicle spawn error — see BepInEx log");
            }
        }

        private void HonkFromSeating(HumveeSeating seating)
        {
            if (seating == null)
                return;

            GameObject vehicle = seating.gameObject;
            // Fetches again when the cache is empty or points at another vehicle. A vehicle with
            // no horn gets one, initialized with its tag's DefId or "humvee" when it has no tag.
            if (_horn == null || _horn.gameObject != vehicle)
            {
                _horn = vehicle.GetComponent<HumveeHorn>();
                if (_horn == null)
                {
                    _horn = vehicle.AddComponent<HumveeHorn>();
                    _horn.Initialize(vehicle.GetComponent<HumveeVehicleTag>()?.DefId ?? "humvee");
                }
            }

            _horn.Honk();
            // Online, the honk is also broadcast under the seat's VehicleOwnerId.
            if (HumveeNet.IsOnlineSession())
                HumveeMultiplayer.Instance?.BroadcastEvent(seating.VehicleOwnerId, HumveeNetEvent.Horn);
        }

        private static (Vector3 pos, Quaternion rot) BuildSpawnTransform(Player player, HumveeVehicleDef def)
        {
            // The look direction is flattened to horizontal; looking almost straight up or down
            // leaves nearly nothing, so the body's forward is used instead.
            Vector3 forward = player.GetLookDir();
            forward.y = 0f;
            if (forward.sqrMagnitude < 0.001f)
                forward = player.transform.forward;
            forward.Normalize();

            int count = HumveeGarage.LocalSpawnCount;
            // Distance grows with the existing spawns: 0 spawns gives 4 units, and 2 spawns gives
            // 4 + 2 × 3.5 = 11. The C-130 always uses its own configured distance.
            float distance = 4f + count * 3.5f;
            if (def != null && C130Config.IsC130(def.Id))
                distance = C130Config.SpawnForwardDistance;
            Vector3 pos = player.transform.position + forward * distance;
            // The vehicle takes the player's height, not the ground height at the spawn point.
            pos.y = player.transform.position.y;

            // The vehicle faces along the flattened look direction, away from the player.
            return (pos, Quaternion.LookRotation(forward, Vector3.up));
        }

        private static void ShowHud(string text)
        {
            HumveeHud.Center(text);
        }

        private static void ShowSpawnNotice(string text)
        {
            HumveeModHud.ShowSpawnBanner(text, "mod by Cyretia");
        }

        /// <summary>
        /// Key hints depend on the type: the C-130 first, then lav-ad, M1A2 and M3A3 with the smoke
        /// key, and the generic text for everything else. A null def shows "Vehicle".
        /// </summary>
        private static string SpawnBanner(HumveeVehicleDef def)
        {
            if (def != null && C130Config.IsC130(def.Id))
                return $"{def.DisplayName} spawned — [E] Pilot/Copilot, [H] power, [Y] gear, [K] ramp, F1 garage";
            if (def != null && (def.Id == "lav-ad" || M1A2Config.IsM1A2(def.Id) || M3A3Config.IsM3A3(def.Id)))
                return $"{def.DisplayName} spawned — [E] Enter, [{Plugin.SmokeGrenadeKeyLabel()}] smoke, F1 garage, rear corners [E] Trunk";
            return $"{(def != null ? def.DisplayName : "Vehicle")} spawned — [E] Enter, F1 garage, rear [E] Trunk";
        }
    }
}
