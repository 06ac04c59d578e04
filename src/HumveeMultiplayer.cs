/*
 * Keeps vehicles in step across a multiplayer session by sending and receiving routed RPCs for
 * spawn, removal, motion state, seats, one-shot events, trunk contents, turret aim, gunfire and
 * exit protection. Update waits for a player UID and registers every handler once per routed-RPC
 * instance. It then asks peers for a sync, and whenever the peer count rises it pushes its own
 * vehicles again and asks again. Every vehicle, local or remote, is tracked in one dictionary
 * keyed by its net id. Incoming messages look up their target there, and those for ids that are
 * missing are dropped or, for state, trigger a throttled re-sync. Outgoing methods pack fields
 * into a ZPackage in a fixed order that the matching handler must read back in the same order.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace HmmwvMod
{
    internal class HumveeMultiplayer : MonoBehaviour
    {
        internal static HumveeMultiplayer Instance { get; private set; }

        /// <summary>
        /// Routed RPCs are matched by these names, so every client must use the same strings;
        /// TryRegisterRpcs binds each one to its handler.
        /// </summary>
        private const string RpcSpawn = "Hmmwv_SpawnVehicle";
        private const string RpcRemove = "Hmmwv_RemoveVehicle";
        private const string RpcState = "Hmmwv_VehicleState";
        private const string RpcSeat = "Hmmwv_SeatOccupy";
        private const string RpcEvent = "Hmmwv_Event";
        private const string RpcTrunk = "Hmmwv_TrunkSync";
        private const string RpcTrunkRequest = "Hmmwv_TrunkRequest";
        private const string RpcExitProtect = "Hmmwv_ExitProtect";
        private const string RpcSyncRequest = "Hmmwv_SyncRequest";
        private const string RpcTurret = "Hmmwv_Turret";
        private const string RpcGunFire = "Hmmwv_GunFire";

        /// <summary>
        /// Holds both the vehicles this client owns and remote copies, keyed by net id.
        /// SpawnVehicle adds or overwrites an entry, RemoveVehicle deletes one, and
        /// DestroyAllVehicles clears them all.
        /// </summary>
        private readonly Dictionary<long, HumveeNetworkSync> _vehiclesByOwner = new Dictionary<long, HumveeNetworkSync>();

        // Guards against a duplicate spawn while a local spawn RPC is in flight.
        private readonly HashSet<long> _localSpawnInProgress = new HashSet<long>();

        private bool _rpcRegistered;
        private bool _syncRequested;
        /// <summary>
        /// The routed-RPC instance the handlers were registered on; Update compares it by
        /// reference, so a new instance after joining another world causes re-registration.
        /// </summary>
        private object _rpcSession;
        /// <summary>
        /// Next Time.time at which Update polls the peer count, so the poll runs once every 1.5
        /// seconds.
        /// </summary>
        private float _nextPeerPushAt;
        /// <summary>
        /// Throttles sync requests caused by state for unknown vehicles to one every 3 seconds.
        /// </summary>
        private float _nextMissingSpawnAskAt;
        /// <summary>
        /// -1 means no baseline yet; Update only pushes on an increase from a known count.
        /// </summary>
        private int _lastPeerCount = -1;

        /// <summary>
        /// Singleton access for other components; the most recently awoken instance is the one
        /// exposed.
        /// </summary>
        private void Awake() => Instance = this;

        internal static bool IsOnlineSession() => HumveeNet.IsOnlineSession();
        internal static bool IsLocalOwner(long ownerId) => HumveeGarage.IsLocalPlayerVehicle(ownerId);

        /// <summary>
        /// Returns null when no vehicle is tracked under that id.
        /// </summary>
        internal HumveeNetworkSync GetOwnedVehicle(long ownerId)
        {
            _vehiclesByOwner.TryGetValue(ownerId, out HumveeNetworkSync sync);
            return sync;
        }

        private void Update()
        {
            // Without a routed-RPC or network instance the player has left the world, so the flags
            // are reset to force fresh registration and a fresh sync request in the next session.
            if (ZRoutedRpc.instance == null || ZNet.instance == null)
            {
                if (_rpcRegistered || _syncRequested)
                {
                    _rpcRegistered = false;
                    _syncRequested = false;
                    _rpcSession = null;
                    _lastPeerCount = -1;
                    Plugin.Log.LogInfo("Humvee multiplayer: session cleared (left world).");
                }
                return;
            }

            // Registration waits until a player UID exists.
            if (!IsReadyForRpc()) return;

            // Registration runs once per routed-RPC instance; a failure returns here and is
            // retried on the next frame.
            if (!_rpcRegistered || !ReferenceEquals(_rpcSession, ZRoutedRpc.instance))
            {
                if (!TryRegisterRpcs()) return;
            }

            // Sends one sync request per registration, because TryRegisterRpcs resets
            // _syncRequested to false.
            if (!_syncRequested && IsOnlineSession())
            {
                _syncRequested = true;
                RequestSyncFromPeers();
            }

            if (IsOnlineSession() && _rpcRegistered && Time.time >= _nextPeerPushAt)
            {
                _nextPeerPushAt = Time.time + 1.5f;
                int peers = GetPeerCount();
                // Example: a count going from 1 to 2 pushes owned vehicles and asks for a sync so
                // the newcomer and this client exchange vehicles, while 2 to 1 only records the
                // new baseline.
                if (peers > _lastPeerCount && _lastPeerCount >= 0)
                {
                    Plugin.Log.LogInfo($"Humvee multiplayer: peer count {_lastPeerCount} → {peers}, pushing owned vehicles.");
                    PushAllOwnedVehicles();
                    RequestSyncFromPeers();
                }
                _lastPeerCount = peers;
            }
        }

        /// <summary>
        /// Binds every RPC name to its handler. Any exception leaves the manager unregistered so
        /// Update tries again.
        /// </summary>
        private bool TryRegisterRpcs()
        {
            try
            {
                ZRoutedRpc.instance.Register<ZPackage>(RpcSpawn, OnRpcSpawn);
                ZRoutedRpc.instance.Register<long>(RpcRemove, OnRpcRemove);
                ZRoutedRpc.instance.Register<ZPackage>(RpcState, OnRpcState);
                ZRoutedRpc.instance.Register<ZPackage>(RpcSeat, OnRpcSeat);
                ZRoutedRpc.instance.Register<ZPackage>(RpcEvent, OnRpcEvent);
                ZRoutedRpc.instance.Register<ZPackage>(RpcTrunk, OnRpcTrunk);
                ZRoutedRpc.instance.Register<long>(RpcTrunkRequest, OnRpcTrunkRequest);
                ZRoutedRpc.instance.Register<ZPackage>(RpcExitProtect, OnRpcExitProtect);
                ZRoutedRpc.instance.Register(RpcSyncRequest, OnRpcSyncRequest);
                ZRoutedRpc.instance.Register<ZPackage>(RpcTurret, OnRpcTurret);
                ZRoutedRpc.instance.Register<ZPackage>(RpcGunFire, OnRpcGunFire);
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning($"Humvee RPC register failed (will retry): {ex.Message}");
                _rpcRegistered = false;
                _rpcSession = null;
                return false;
            }

            _rpcSession = ZRoutedRpc.instance;
            _rpcRegistered = true;
            // Clearing the flag makes Update send a new sync request for this session.
            _syncRequested = false;
            // Peers already connected become the baseline, so they do not count as an increase on
            // the next poll.
            _lastPeerCount = GetPeerCount();
            Plugin.Log.LogInfo("Humvee multiplayer RPC registered.");
            return true;
        }

        /// <summary>Player UID loaded (character in world).</summary>
        private static bool IsReadyForRpc()
        {
            try
            {
                // A zero UID or any exception counts as not ready, so Update keeps waiting.
                if (ZNet.GetUID() == 0L) return false;
            }
            catch
            {
                return false;
            }

            return true;
        }

        private static int GetPeerCount()
        {
            try
            {
                // Returns 0 on missing network or on exception. A 0 stored as the baseline makes
                // the next real count look like an increase, which triggers a push.
                if (ZNet.instance == null) return 0;
                return ZNet.instance.GetPeerConnections();
            }
            catch
            {
                return 0;
            }
        }

        private void RequestSyncFromPeers()
        {
            if (!IsOnlineSession() || ZRoutedRpc.instance == null) return;
            // The request carries no payload; each receiver answers in OnRpcSyncRequest by pushing
            // the vehicles it owns.
            ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.Everybody, RpcSyncRequest);
            Plugin.Log.LogInfo("Humvee multiplayer: requested vehicle sync from peers.");
        }

        private void PushAllOwnedVehicles()
        {
            foreach (KeyValuePair<long, HumveeNetworkSync> entry in _vehiclesByOwner)
            {
                // Only vehicles owned by this player are announced, so each vehicle is broadcast
                // by its owner and not by clients holding remote copies.
                if (!IsLocalOwner(entry.Key) || entry.Value == null) continue;
                BroadcastSpawn(entry.Key, entry.Value);
            }
        }

        // ----------------------------------------------------------
        // Spawn / remove (owner authority)
        // ----------------------------------------------------------

        internal void RequestSpawn(Player player, Vector3 pos, Quaternion rot, long netId, string defId)
        {
            // Offline, nothing happens here.
            if (player == null || !IsOnlineSession()) return;

            // A zero id is replaced by an id made from the player's id with index 0.
            if (netId == 0L) netId = HumveeGarage.MakeVehicleNetId(player.GetPlayerID(), 0);
            string id = HumveeSounds.NormalizeVehicleId(defId);

            // While this id is in the set, OnRpcSpawn and OnRpcRemove ignore messages for it, so
            // an echo of this spawn cannot destroy or rebuild the vehicle being created. The
            // finally block clears the mark on every exit path.
            _localSpawnInProgress.Add(netId);
            try
            {
                // Any existing vehicle with the same id is replaced, and its trunk contents are
                // dropped.
                RemoveVehicle(netId, dropTrunk: true);
                if (!SpawnVehicle(netId, pos, rot, id)) return;

                HumveeNetworkSync local = GetOwnedVehicle(netId);
                HumveeSpawner.Instance?.RegisterSpawnedVehicle(local?.gameObject);

                // After setup, peers receive the pose the local rigidbody actually has rather than
                // the requested one.
                Rigidbody rb = local != null ? local.GetComponent<Rigidbody>() : null;
                if (rb != null)
                {
                    pos = rb.position;
                    rot = rb.rotation;
                }

                // Layout read by OnRpcSpawn: long id, string definition id, three position floats,
                // four rotation floats.
                var pkg = new ZPackage();
                pkg.Write(netId);
                pkg.Write(id);
                pkg.Write(pos.x); pkg.Write(pos.y); pkg.Write(pos.z);
                pkg.Write(rot.x); pkg.Write(rot.y); pkg.Write(rot.z); pkg.Write(rot.w);

                ZRoutedRpc.instance?.InvokeRoutedRPC(ZRoutedRpc.Everybody, RpcSpawn, pkg);
                // Follows the spawn with a full state packet so receivers also get velocities and
                // control flags.
                BroadcastInitialState(netId);
            }
            finally
            {
                _localSpawnInProgress.Remove(netId);
            }
        }

        /// <summary>
        /// Removes the vehicle here, dropping trunk contents only when ShouldDropTrunkContents
        /// allows it, then tells everybody; receivers never drop contents.
        /// </summary>
        internal void RequestRemove(long ownerId)
        {
            if (!IsOnlineSession()) return;
            RemoveVehicle(ownerId, ShouldDropTrunkContents(ownerId));
            ZRoutedRpc.instance?.InvokeRoutedRPC(ZRoutedRpc.Everybody, RpcRemove, ownerId);
        }

        private void OnRpcSpawn(long sender, ZPackage pkg)
        {
            // All fields are read before any filter, in the order written by RequestSpawn and
            // BroadcastSpawn.
            long ownerId = pkg.ReadLong();
            string defId = HumveeSounds.NormalizeVehicleId(pkg.ReadString());
            Vector3 pos = new Vector3(pkg.ReadSingle(), pkg.ReadSingle(), pkg.ReadSingle());
            Quaternion rot = new Quaternion(pkg.ReadSingle(), pkg.ReadSingle(), pkg.ReadSingle(), pkg.ReadSingle());

            // The owner already built its own vehicle, so its echo is ignored.
            if (IsLocalOwner(ownerId)) return;
            if (_localSpawnInProgress.Contains(ownerId)) return;

            // An existing copy is replaced with dropTrunk false, so replacing a remote copy never
            // spills items on this client.
            RemoveVehicle(ownerId, dropTrunk: false);
            // SpawnVehicle fails when this client cannot resolve the prefab or set the vehicle up;
            // the log and the HUD message name the definition id.
            if (!SpawnVehicle(ownerId, pos, rot, defId))
            {
                Plugin.Log.LogWarning($"Remote spawn FAILED netId={ownerId} def={defId} — copy Carvehiclemod/{defId}/{defId} onto this client.");
                HumveeHud.Center($"Нет пака {defId} — скопируй Carvehiclemod/{defId} с хоста");
                return;
            }

            HumveeNetworkSync sync = GetOwnedVehicle(ownerId);
            // Snaps the new copy to the received pose with zero motion and all flags off until the
            // first state packet arrives.
            sync?.ApplyRemoteState(pos, rot, Vector3.zero, Vector3.zero, false, false, false, 0f, false);
            Plugin.Log.LogInfo($"Remote vehicle spawned netId={ownerId} def={defId}");
        }

        private void OnRpcSyncRequest(long sender)
        {
            if (!_rpcRegistered || !IsOnlineSession()) return;
            // The sender's own request is ignored.
            if (IsLocalRpcSender(sender)) return;
            Plugin.Log.LogInfo($"Humvee multiplayer: sync request from {sender}, pushing owned vehicles.");
            PushAllOwnedVehicles();
        }

        private void BroadcastSpawn(long ownerId, HumveeNetworkSync sync)
        {
            if (sync == null || ZRoutedRpc.instance == null) return;
            HumveeVehicleTag tag = sync.GetComponent<HumveeVehicleTag>();
            // Falls back to "humvee" when the tag or its definition id is missing.
            string defId = HumveeSounds.NormalizeVehicleId(tag != null && !string.IsNullOrEmpty(tag.DefId) ? tag.DefId : "humvee");
            Rigidbody rb = sync.GetComponent<Rigidbody>();
            // The rigidbody pose is preferred and the transform is used when there is no
            // rigidbody.
            Vector3 pos = rb != null ? rb.position : sync.transform.position;
            Quaternion rot = rb != null ? rb.rotation : sync.transform.rotation;

            var pkg = new ZPackage();
            pkg.Write(ownerId);
            pkg.Write(defId);
            pkg.Write(pos.x); pkg.Write(pos.y); pkg.Write(pos.z);
            pkg.Write(rot.x); pkg.Write(rot.y); pkg.Write(rot.z); pkg.Write(rot.w);
            ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.Everybody, RpcSpawn, pkg);
            // After the spawn, peers receive motion state and the seat occupancy. The trunk
            // contents are sent too, but only when the local player owns the vehicle.
            BroadcastInitialState(ownerId);
            sync.GetComponent<HumveeSeating>()?.BroadcastOccupancySnapshot();
            if (IsLocalOwner(ownerId)) BroadcastTrunkSync(ownerId);
        }

        private void OnRpcRemove(long sender, long ownerId)
        {
            // Ignores a removal for an id being spawned locally right now; removals received here
            // never drop trunk contents.
            if (_localSpawnInProgress.Contains(ownerId)) return;
            RemoveVehicle(ownerId, dropTrunk: false);
        }

        private void OnRpcState(long sender, ZPackage pkg)
        {
            if (!IsOnlineSession()) return;

            long ownerId = pkg.ReadLong();
            // State for an unknown vehicle means this client missed its spawn, so it asks peers to
            // resend, at most once per 3 seconds and never for its own ids.
            if (!_vehiclesByOwner.TryGetValue(ownerId, out HumveeNetworkSync sync) || sync == null)
            {
                if (Time.time >= _nextMissingSpawnAskAt && !IsLocalOwner(ownerId))
                {
                    _nextMissingSpawnAskAt = Time.time + 3f;
                    Plugin.Log.LogInfo($"Humvee multiplayer: state for unknown vehicle {ownerId}, re-requesting sync.");
                    RequestSyncFromPeers();
                }
                return;
            }
            // The side that simulates this vehicle keeps its own physics, and incoming state is
            // not applied over it.
            if (sync.IsSimAuthority()) return;

            // Read order matches BroadcastState: position, rotation, velocity, angular velocity,
            // engine, parking, lights, steer, braking, gear, ramp.
            Vector3 pos = new Vector3(pkg.ReadSingle(), pkg.ReadSingle(), pkg.ReadSingle());
            Quaternion rot = new Quaternion(pkg.ReadSingle(), pkg.ReadSingle(), pkg.ReadSingle(), pkg.ReadSingle());
            Vector3 vel = new Vector3(pkg.ReadSingle(), pkg.ReadSingle(), pkg.ReadSingle());
            Vector3 angVel = new Vector3(pkg.ReadSingle(), pkg.ReadSingle(), pkg.ReadSingle());
            bool engineOn = pkg.ReadBool();
            bool parking = pkg.ReadBool();
            bool lights = pkg.ReadBool();
            float steer = pkg.ReadSingle();
            bool braking = pkg.ReadBool();
            bool gearRetracted = pkg.ReadBool();
            bool rampOpen = pkg.ReadBool();

            sync.ApplyRemoteState(pos, rot, vel, angVel, engineOn, parking, lights, steer, braking);
            // Gear and ramp flags are always present in the packet but are only applied when the
            // vehicle has those components.
            sync.GetComponent<C130Ramp>()?.SetOpen(rampOpen);
            sync.GetComponent<C130Gear>()?.SetRetracted(gearRetracted);
        }

        /// <summary>
        /// Packs the full motion and control state for one vehicle and sends it to everybody.
        /// </summary>
        internal void BroadcastState(long ownerId, Vector3 pos, Quaternion rot, Vector3 vel, Vector3 angVel,
            bool engineOn, bool parking, bool lights, float steer, bool braking)
        {
            if (!IsOnlineSession()) return;

            var pkg = new ZPackage();
            pkg.Write(ownerId);
            pkg.Write(pos.x); pkg.Write(pos.y); pkg.Write(pos.z);
            pkg.Write(rot.x); pkg.Write(rot.y); pkg.Write(rot.z); pkg.Write(rot.w);
            pkg.Write(vel.x); pkg.Write(vel.y); pkg.Write(vel.z);
            pkg.Write(angVel.x); pkg.Write(angVel.y); pkg.Write(angVel.z);
            pkg.Write(engineOn);
            pkg.Write(parking);
            pkg.Write(lights);
            pkg.Write(steer);
            pkg.Write(braking);
            // Both flags default to false when the vehicle or its components are missing and are
            // always written, so the packet length and order never vary.
            bool gearRetracted = false, rampOpen = false;
            if (_vehiclesByOwner.TryGetValue(ownerId, out HumveeNetworkSync sync) && sync != null)
            {
                C130Ramp ramp = sync.GetComponent<C130Ramp>();
                if (ramp != null) rampOpen = ramp.IsOpen;
                C130Gear gear = sync.GetComponent<C130Gear>();
                if (gear != null) gearRetracted = gear.Retracted;
            }
            pkg.Write(gearRetracted);
            pkg.Write(rampOpen);

            ZRoutedRpc.instance?.InvokeRoutedRPC(ZRoutedRpc.Everybody, RpcState, pkg);
        }

        /// <summary>
        /// Copies the transform pose into the rigidbody and sends it with zero velocities. Nothing
        /// is sent unless the vehicle has both a rigidbody and a controller.
        /// </summary>
        internal void ForceBroadcastVehicleState(long ownerId)
        {
            if (!IsOnlineSession()) return;
            if (!_vehiclesByOwner.TryGetValue(ownerId, out HumveeNetworkSync sync) || sync == null) return;

            Rigidbody rb = sync.GetComponent<Rigidbody>();
            HumveeVehicleController ctrl = sync.GetComponent<HumveeVehicleController>();
            if (rb == null || ctrl == null) return;

            Vector3 pos = sync.transform.position;
            Quaternion rot = sync.transform.rotation;
            try
            {
                rb.position = pos;
                rb.rotation = rot;
            }
            catch { }

            BroadcastState(ownerId, pos, rot, Vector3.zero, Vector3.zero,
                ctrl.EngineOn, ctrl.ParkingBrake, ctrl.LightsOn, ctrl.CurrentSteerAngle, ctrl.IsBraking);
        }

        /// <summary>
        /// Sends the vehicle's current rigidbody pose and velocities. A missing controller yields
        /// false flags and a steer of 0.
        /// </summary>
        private void BroadcastInitialState(long ownerId)
        {
            if (!_vehiclesByOwner.TryGetValue(ownerId, out HumveeNetworkSync sync) || sync == null) return;
            Rigidbody rb = sync.GetComponent<Rigidbody>();
            if (rb == null) return;
            HumveeVehicleController ctrl = sync.GetComponent<HumveeVehicleController>();
            BroadcastState(ownerId,
                rb.position, rb.rotation,
                rb.linearVelocity, rb.angularVelocity,
                ctrl != null && ctrl.EngineOn,
                ctrl != null && ctrl.ParkingBrake,
                ctrl != null && ctrl.LightsOn,
                ctrl != null ? ctrl.CurrentSteerAngle : 0f,
                ctrl != null && ctrl.IsBraking);
        }

        /// <summary>
        /// Builds a vehicle from its definition. It resolves the prefab, creates a root object,
        /// attaches the styled visual and runs setup. It then adds the tag, horn and network sync
        /// and registers the result. On failure it returns false and leaves the dictionary
        /// unchanged.
        /// </summary>
        private bool SpawnVehicle(long ownerId, Vector3 pos, Quaternion rot, string defId = null)
        {
            // A null or empty definition id falls back to "humvee".
            string id = string.IsNullOrEmpty(defId) ? "humvee" : HumveeSounds.NormalizeVehicleId(defId);
            if (!HumveeGarage.TryResolvePrefab(id, out GameObject template, out string displayName))
            {
                Plugin.Log.LogError($"SpawnVehicle: no prefab for '{id}'. Install pack at Carvehiclemod/{id}/{id} on every client.");
                return false;
            }

            // An empty display name from prefab resolution is filled in from the garage.
            if (string.IsNullOrEmpty(displayName))
                displayName = HumveeGarage.ResolveDisplayName(id, null);

            var root = new GameObject($"HumveeVehicle_{ownerId}");
            root.transform.SetPositionAndRotation(pos, rot);

            GameObject vis = UnityEngine.Object.Instantiate(template, pos, rot);
            vis.name = "HumveeVisual";
            HumveeVehicleSetup.ApplySpawnScale(vis, id);
            // Parenting keeps the visual's world pose and the scale set just above.
            vis.transform.SetParent(root.transform, true);

            MaterialShaderFixer.FixRecursive(vis);
            if (C130Config.IsC130(id)) C130VehicleSetup.SanitizePaint(vis);
            VehicleTextureOverride.Apply(vis, id);
            HumveeVehicleSetup.FinalizeVisualAfterAttach(vis, id);
            HumveeVisualUtil.EnsureRenderersVisible(vis);

            HumveeVehicleController ctrl = HumveeVehicleSetup.Setup(root, vis, ownerId, id);
            // When setup yields no controller, the half-built root is destroyed so no orphan
            // remains.
            if (ctrl == null)
            {
                UnityEngine.Object.Destroy(root);
                return false;
            }

            var tag = root.AddComponent<HumveeVehicleTag>();
            tag.DefId = id;
            tag.DisplayName = displayName;

            // A horn is added only when setup did not already add one.
            if (root.GetComponent<HumveeHorn>() == null)
                root.AddComponent<HumveeHorn>().Initialize(tag.DefId);

            // An existing sync component is reused, otherwise one is added; either way it is
            // initialised with the id and controller.
            HumveeNetworkSync sync = root.GetComponent<HumveeNetworkSync>();
            if (sync == null)
                sync = root.AddComponent<HumveeNetworkSync>();
            sync.Initialize(ownerId, ctrl);

            // The indexer overwrites any entry already stored under this id.
            _vehiclesByOwner[ownerId] = sync;
            if (IsLocalOwner(ownerId))
                HumveeGarage.RegisterLocalSpawn(root);

            return true;
        }

        private void RemoveVehicle(long ownerId, bool dropTrunk = true)
        {
            // The key is removed even when the component has already been destroyed, which clears
            // stale entries.
            if (!_vehiclesByOwner.TryGetValue(ownerId, out HumveeNetworkSync sync)) return;
            _vehiclesByOwner.Remove(ownerId);
            if (sync == null) return;

            // Garage unregistration runs for every vehicle, while the spawner reference is cleared
            // only for vehicles owned here.
            HumveeGarage.UnregisterLocalSpawn(sync.gameObject);
            if (IsLocalOwner(ownerId))
                HumveeSpawner.Instance?.ClearSpawnedReference(sync.gameObject);

            // Both the caller's flag and ShouldDropTrunkContents must allow it before contents are
            // dropped.
            if (dropTrunk && ShouldDropTrunkContents(ownerId))
                sync.GetComponent<HumveeTrunk>()?.DropContents();

            UnityEngine.Object.Destroy(sync.gameObject);
        }

        /// <summary>
        /// Offline or on the server this returns true; on any other client it is true only for the
        /// local player's own vehicle. Example: a client removing another player's vehicle gets
        /// false and leaves the contents alone.
        /// </summary>
        private static bool ShouldDropTrunkContents(long ownerId)
        {
            if (!IsOnlineSession()) return true;
            if (ZNet.instance != null && ZNet.instance.IsServer()) return true;
            return IsLocalOwner(ownerId);
        }

        internal void BroadcastEvent(long ownerId, HumveeNetEvent evt)
        {
            if (!IsOnlineSession()) return;
            var pkg = new ZPackage();
            pkg.Write(ownerId);
            // The event is sent as its integer value, so every client must number the enum values
            // the same way.
            pkg.Write((int)evt);
            ZRoutedRpc.instance?.InvokeRoutedRPC(ZRoutedRpc.Everybody, RpcEvent, pkg);
        }

        private void OnRpcEvent(long sender, ZPackage pkg)
        {
            long ownerId = pkg.ReadLong();
            var evt = (HumveeNetEvent)pkg.ReadInt();
            // Own echoes and events for unknown vehicles are ignored.
            if (IsLocalRpcSender(sender)) return;
            if (!_vehiclesByOwner.TryGetValue(ownerId, out HumveeNetworkSync sync) || sync == null) return;

            switch (evt)
            {
                case HumveeNetEvent.Horn: sync.GetComponent<HumveeHorn>()?.HonkRemote(); break;
                case HumveeNetEvent.ParkingOn: sync.GetComponent<HumveeDoorAudio>()?.PlayParkingBrakeRemote(true); break;
                case HumveeNetEvent.ParkingOff: sync.GetComponent<HumveeDoorAudio>()?.PlayParkingBrakeRemote(false); break;
                // Door and DoorOpen both play the opening sound; values the switch does not list
                // do nothing.
                case HumveeNetEvent.Door:
                case HumveeNetEvent.DoorOpen: sync.GetComponent<HumveeDoorAudio>()?.PlayOpenRemote(); break;
                case HumveeNetEvent.DoorClose: sync.GetComponent<HumveeDoorAudio>()?.PlayCloseRemote(); break;
                case HumveeNetEvent.LightsOn: sync.GetComponent<HumveeDoorAudio>()?.PlayHeadlightsRemote(true); break;
                case HumveeNetEvent.LightsOff: sync.GetComponent<HumveeDoorAudio>()?.PlayHeadlightsRemote(false); break;
                case HumveeNetEvent.GearForward: sync.GetComponent<HumveeDoorAudio>()?.PlayGearForwardRemote(); break;
                case HumveeNetEvent.GearBack: sync.GetComponent<HumveeDoorAudio>()?.PlayGearReverseRemote(); break;
                case HumveeNetEvent.BrakePull: sync.GetComponent<HumveeDoorAudio>()?.PlayBrakePullRemote(); break;
                case HumveeNetEvent.EngineStart: sync.GetComponent<HumveeEngineAudio>()?.PlayStartRemote(); break;
                case HumveeNetEvent.EngineStop: sync.GetComponent<HumveeEngineAudio>()?.PlayStopRemote(); break;
                case HumveeNetEvent.EngineStall: sync.GetComponent<HumveeEngineAudio>()?.PlayFloodedStallRemote(); break;
                case HumveeNetEvent.SwimOn: sync.GetComponent<LavAdBuoyancy>()?.SetSwimArmed(true); break;
                case HumveeNetEvent.SwimOff: sync.GetComponent<LavAdBuoyancy>()?.SetSwimArmed(false); break;
                case HumveeNetEvent.ExtraWheelsOn: sync.GetComponent<C130Gear>()?.SetRetracted(true); break;
                case HumveeNetEvent.ExtraWheelsOff: sync.GetComponent<C130Gear>()?.SetRetracted(false); break;
                case HumveeNetEvent.HatchesOpen: sync.GetComponent<C130Ramp>()?.SetOpen(true); break;
                case HumveeNetEvent.HatchesClose: sync.GetComponent<C130Ramp>()?.SetOpen(false); break;
            }
        }

        internal void BroadcastTrunkSync(long ownerId)
        {
            if (!IsOnlineSession()) return;
            // Without a trunk for this owner the sync is skipped and a warning is logged.
            HumveeTrunk trunk = HumveeTrunk.FindForOwner(ownerId);
            if (trunk == null)
            {
                Plugin.Log.LogWarning($"Trunk sync skip: no trunk for owner={ownerId}");
                return;
            }
            // Each entry is a tuple of prefab, stack, q and v, serialised by
            // HumveeTrunkPersistence.
            List<(string prefab, int stack, int q, int v)> entries = trunk.BuildSyncEntries();
            var pkg = new ZPackage();
            pkg.Write(ownerId);
            HumveeTrunkPersistence.WriteEntries(pkg, entries);
            ZRoutedRpc.instance?.InvokeRoutedRPC(ZRoutedRpc.Everybody, RpcTrunk, pkg);
            Plugin.Log.LogInfo($"Trunk sync sent owner={ownerId} stacks={entries.Count}");
        }

        internal void RequestTrunkSync(long ownerId)
        {
            if (!IsOnlineSession()) return;
            // The request goes to everybody, but only the owning client answers it in
            // OnRpcTrunkRequest.
            ZRoutedRpc.instance?.InvokeRoutedRPC(ZRoutedRpc.Everybody, RpcTrunkRequest, ownerId);
        }

        private void OnRpcTrunkRequest(long sender, long ownerId)
        {
            // Only the client that owns the vehicle answers, by broadcasting its current contents.
            if (!IsLocalOwner(ownerId)) return;
            BroadcastTrunkSync(ownerId);
        }

        private void OnRpcTrunk(long sender, ZPackage pkg)
        {
            long ownerId = pkg.ReadLong();
            // Own echoes are ignored.
            if (IsLocalRpcSender(sender)) return;
            List<(string prefab, int stack, int q, int v)> entries = HumveeTrunkPersistence.ReadEntries(pkg);
            HumveeTrunk trunk = HumveeTrunk.FindForOwner(ownerId);
            // A snapshot for a trunk this client does not have is discarded.
            if (trunk == null) return;
            trunk.ApplyNetworkSnapshot(entries);
            // When the snapshot concerns the local player's vehicle, the owner also calls
            // PersistToDiskOnly after applying it.
            if (IsLocalOwner(ownerId)) trunk.PersistToDiskOnly();
        }

        private static bool IsLocalRpcSender(long sender)
        {
            try
            {
                // Compares the sender with this client's UID; any exception counts as not local.
                return ZNet.instance != null && sender == ZNet.GetUID();
            }
            catch
            {
                return false;
            }
        }

        internal void BroadcastTurret(long ownerId, float yaw, float pitch, int weapon, bool stab, bool lead)
        {
            if (!IsOnlineSession()) return;
            var pkg = new ZPackage();
            // Layout read by OnRpcTurret: long id, yaw, pitch, weapon index, stab flag, lead flag.
            pkg.Write(ownerId);
            pkg.Write(yaw);
            pkg.Write(pitch);
            pkg.Write(weapon);
            pkg.Write(stab);
            pkg.Write(lead);
            ZRoutedRpc.instance?.InvokeRoutedRPC(ZRoutedRpc.Everybody, RpcTurret, pkg);
        }

        private void OnRpcTurret(long sender, ZPackage pkg)
        {
            if (!IsOnlineSession()) return;
            if (IsLocalRpcSender(sender)) return;
            long ownerId = pkg.ReadLong();
            if (!_vehiclesByOwner.TryGetValue(ownerId, out HumveeNetworkSync sync) || sync == null) return;
            float yaw = pkg.ReadSingle();
            float pitch = pkg.ReadSingle();
            int weapon = pkg.ReadInt();
            bool stab = pkg.ReadBool();
            bool lead = pkg.ReadBool();
            // The data goes to both turret types, and only the one present on the vehicle takes
            // it.
            sync.GetComponent<LavAdTurret>()?.ApplyRemote(yaw, pitch, weapon, stab, lead);
            sync.GetComponent<TankTurret>()?.ApplyRemote(yaw, pitch, weapon, stab, lead);
        }

        internal void BroadcastGunFire(long ownerId, Vector3 origin, Vector3 dir, int weapon, long shooterId)
        {
            if (!IsOnlineSession()) return;
            var pkg = new ZPackage();
            // Layout read by OnRpcGunFire: long id, origin, direction, weapon index, shooter id.
            pkg.Write(ownerId);
            pkg.Write(origin.x); pkg.Write(origin.y); pkg.Write(origin.z);
            pkg.Write(dir.x); pkg.Write(dir.y); pkg.Write(dir.z);
            pkg.Write(weapon);
            pkg.Write(shooterId);
            ZRoutedRpc.instance?.InvokeRoutedRPC(ZRoutedRpc.Everybody, RpcGunFire, pkg);
        }

        private void OnRpcGunFire(long sender, ZPackage pkg)
        {
            if (!IsOnlineSession()) return;
            if (IsLocalRpcSender(sender)) return;
            long ownerId = pkg.ReadLong();
            if (!_vehiclesByOwner.TryGetValue(ownerId, out HumveeNetworkSync sync) || sync == null) return;
            Vector3 origin = new Vector3(pkg.ReadSingle(), pkg.ReadSingle(), pkg.ReadSingle());
            Vector3 dir = new Vector3(pkg.ReadSingle(), pkg.ReadSingle(), pkg.ReadSingle());
            int weapon = pkg.ReadInt();
            long shooterId = pkg.ReadLong();
            LavAdTurret lav = sync.GetComponent<LavAdTurret>();
            TankTurret tank = sync.GetComponent<TankTurret>();
            // Every receiver calls NotifyRemoteShot, while ApplyNetworkedShot runs only on the
            // server. The shooter is looked up by id, and an id of 0 passes null.
            if (lav != null)
            {
                lav.NotifyRemoteShot(origin, dir, weapon);
                if (HumveeNet.IsServer())
                {
                    Player shooter = shooterId != 0L ? HumveeSeating.FindPlayerById(shooterId) : null;
                    lav.ApplyNetworkedShot(origin, dir, weapon, shooter);
                }
            }
            if (tank != null)
            {
                tank.NotifyRemoteShot(origin, dir, weapon);
                if (HumveeNet.IsServer())
                {
                    Player shooter = shooterId != 0L ? HumveeSeating.FindPlayerById(shooterId) : null;
                    tank.ApplyNetworkedShot(origin, dir, weapon, shooter);
                }
            }
        }

        internal void BroadcastExitProtect(long playerId, float seconds)
        {
            if (!IsOnlineSession()) return;
            var pkg = new ZPackage();
            // Layout is player id then duration in seconds.
            pkg.Write(playerId);
            pkg.Write(seconds);
            ZRoutedRpc.instance?.InvokeRoutedRPC(ZRoutedRpc.Everybody, RpcExitProtect, pkg);
        }

        private void OnRpcExitProtect(long sender, ZPackage pkg)
        {
            // Unlike most handlers, this one does not filter by sender, so every message received
            // is applied.
            long targetId = pkg.ReadLong();
            float seconds = pkg.ReadSingle();
            HumveeSeating.MarkExitProtected(targetId, seconds);
        }

        internal void BroadcastSeat(long ownerId, int seatIndex, long playerId, bool occupied)
        {
            if (!IsOnlineSession()) return;
            var pkg = new ZPackage();
            // Layout read by OnRpcSeat: vehicle id, seat index, player id, occupied flag.
            pkg.Write(ownerId);
            pkg.Write(seatIndex);
            pkg.Write(playerId);
            pkg.Write(occupied);
            ZRoutedRpc.instance?.InvokeRoutedRPC(ZRoutedRpc.Everybody, RpcSeat, pkg);
        }

        private void OnRpcSeat(long sender, ZPackage pkg)
        {
            long ownerId = pkg.ReadLong();
            int seatIndex = pkg.ReadInt();
            long playerId = pkg.ReadLong();
            bool occupied = pkg.ReadBool();
            // Own echoes, unknown vehicles and vehicles without seating are ignored.
            if (IsLocalRpcSender(sender)) return;
            if (!_vehiclesByOwner.TryGetValue(ownerId, out HumveeNetworkSync sync) || sync == null) return;
            HumveeSeating seating = sync.GetComponent<HumveeSeating>();
            if (seating == null) return;
            seating.ApplyRemoteSeatState(seatIndex, playerId, occupied);
        }

        /// <summary>
        /// Destroys every tracked vehicle object without dropping trunk contents or unregistering
        /// from garage or spawner, then empties the dictionary.
        /// </summary>
        internal void DestroyAllVehicles()
        {
            foreach (KeyValuePair<long, HumveeNetworkSync> entry in _vehiclesByOwner)
            {
                if (entry.Value != null)
                    UnityEngine.Object.Destroy(entry.Value.gameObject);
            }
            _vehiclesByOwner.Clear();
        }
    }
}
