using System.Collections.Generic;
using UnityEngine;

namespace HmmwvMod
{
    /// <summary>
    /// Vehicle trunk: a vanilla Container on a child point at the rear (the Cougar's at its sides),
    /// opened with [E] near that point, saved per vehicle on disk and synced to the other players.
    /// </summary>
    internal class HumveeTrunk : MonoBehaviour
    {
        // Initialized trunks of every vehicle in the world.
        private static readonly List<HumveeTrunk> _activeTrunks = new List<HumveeTrunk>();

        /// <summary>
        /// This id keys the disk save, the network sync and FindForOwner.
        /// </summary>
        private long _ownerId;
        private string _vehicleId = "humvee";
        private Container _container;
        private Transform _trunkPoint;
        // Where the player reaches the trunk from: the trunk point, or the Cougar's two side packs.
        private Transform[] _accessPoints;
        private bool _sidePacks;
        /// <summary>
        /// Reach for the [E] prompt (zone) and the shorter reach at which the trunk beats the seats
        /// (priority), both measured horizontally.
        /// </summary>
        private float _zoneDistance;
        private float _priorityDistance;
        // Half-width of the strip behind the trunk point where the trunk wins over the seats.
        private float _centerHalfWidth;

        // The trunk the local player has open in the inventory GUI, null when none.
        private static HumveeTrunk _localGuiTrunk;

        /// <summary>True while the local player has a trunk open in the inventory GUI.</summary>
        internal static bool IsLocalGuiOpen => _localGuiTrunk != null;

        internal Container Container => _container;
        internal Transform TrunkPoint => _trunkPoint;

        /// <summary>
        /// Null until Initialize has added the Container.
        /// </summary>
        private Inventory Inventory => _container != null ? _container.GetInventory() : null;
        private bool IsLocalOwner => HumveeMultiplayer.IsLocalOwner(_ownerId);

        internal void Initialize(long ownerId, Bounds bounds, string vehicleId, Transform visual)
        {
            _ownerId = ownerId;
            _vehicleId = HumveeSounds.NormalizeVehicleId(vehicleId);
            // The bounds are in world space. Centre and height are moved into this transform's
            // local space before placing the point.
            Vector3 center = transform.InverseTransformPoint(bounds.center);
            Vector3 ext = bounds.extents;
            float loY = transform.InverseTransformPoint(bounds.min).y;
            float height = transform.InverseTransformPoint(bounds.max).y - loY;

            var trunkGo = new GameObject("HumveeTrunk");
            trunkGo.SetActive(false); // Container.Awake must see the size set below.
            trunkGo.transform.SetParent(transform, false);
            _trunkPoint = trunkGo.transform;

            if (CougarConfig.IsCougar(_vehicleId))
            {
                _sidePacks = true;
                _zoneDistance = CougarConfig.TrunkZoneDistance;
                _priorityDistance = CougarConfig.TrunkPriorityDistance;
                // The Cougar point sits back from the centre by TrunkSideZ of the half-length. It
                // carries no collider; the two side packs below carry the triggers.
                _trunkPoint.localPosition = new Vector3(center.x, CougarPackY(center.z, loY, height),
                    center.z - ext.z * CougarConfig.TrunkSideZ);
                _accessPoints = new[] { AddSidePack("L", -ext.x), AddSidePack("R", ext.x) };
            }
            else
            {
                var layout = GetRearLayout(_vehicleId, ext);
                _zoneDistance = layout.zone;
                _priorityDistance = layout.priority;
                _centerHalfWidth = layout.halfWidth;
                // With the HMMWV layout (sideFrac 0, rearZFrac 1, heightFrac 0.5), the point is
                // centred on the rear face of the bounds at half height.
                _trunkPoint.localPosition = new Vector3(center.x + ext.x * layout.sideFrac,
                    loY + height * layout.heightFrac, center.z - ext.z * layout.rearZFrac);
                // A zero size means no trigger box, as for the HMMWV.
                if (layout.colliderSize != Vector3.zero)
                    AddTrigger(trunkGo, layout.colliderSize);
                _accessPoints = new[] { _trunkPoint };
            }

            _container = trunkGo.AddComponent<Container>();
            _container.m_name = HumveeStrings.TrunkTitle;
            _container.m_width = HumveeConfig.TrunkWidth;
            _container.m_height = HumveeConfig.TrunkHeight;
            // Activating now runs Container.Awake with the name and size above.
            trunkGo.SetActive(true);

            _activeTrunks.Add(this);
            // Only the owner loads from disk. Riders get contents through sync.
            if (IsLocalOwner)
                HumveeTrunkPersistence.Load(_ownerId, Inventory);

            Plugin.Log.LogInfo(
                $"Trunk ready: {_vehicleId} owner={_ownerId} {HumveeConfig.TrunkWidth}x{HumveeConfig.TrunkHeight} " +
                $"at local {_trunkPoint.localPosition} zone={_zoneDistance:F1}m priority={_priorityDistance:F1}m" +
                (_sidePacks ? " (side packs)" : ""));
        }

        /// <summary>
        /// Rear trunk of every vehicle but the Cougar: zone reach, centre strip, point (fractions of the
        /// hull box: sideways, back from the centre, up from the bottom) and the stowage box size.
        /// </summary>
        private static (float zone, float priority, float halfWidth, float sideFrac, float rearZFrac,
            float heightFrac, Vector3 colliderSize) GetRearLayout(string vid, Vector3 ext)
        {
            if (M1117Config.IsM1117(vid))
                return (M1117Config.TrunkZoneDistance, M1117Config.TrunkPriorityDistance,
                    M1117Config.TrunkCenterHalfWidth, 0f, M1117Config.TrunkRearZFrac,
                    M1117Config.TrunkHeightFromBottom, M1117Config.TrunkColliderSize);
            if (MtvRConfig.IsMtvR(vid))
                return (MtvRConfig.TrunkZoneDistance, MtvRConfig.TrunkPriorityDistance,
                    MtvRConfig.TrunkCenterHalfWidth, 0f, MtvRConfig.TrunkRearZFrac,
                    MtvRConfig.TrunkHeightFromBottom, MtvRConfig.TrunkColliderSize);
            if (MxtConfig.IsMxt(vid))
                return (MxtConfig.TrunkZoneDistance, MxtConfig.TrunkPriorityDistance,
                    MxtConfig.TrunkCenterHalfWidth, 0f, MxtConfig.TrunkRearZFrac,
                    MxtConfig.TrunkHeightFromBottom, MxtConfig.TrunkColliderSize);
            if (M1A2Config.IsM1A2(vid))
                return (M1A2Config.TrunkZoneDistance, M1A2Config.TrunkPriorityDistance,
                    M1A2Config.TrunkCenterHalfWidth, 0f, M1A2Config.TrunkRearZFrac,
                    M1A2Config.TrunkHeightFromBottom, M1A2Config.TrunkColliderSize);
            if (M3A3Config.IsM3A3(vid))
                return (M3A3Config.TrunkZoneDistance, M3A3Config.TrunkPriorityDistance,
                    M3A3Config.TrunkCenterHalfWidth, M3A3Config.TrunkSideFrac, M3A3Config.TrunkRearZFrac,
                    M3A3Config.TrunkHeightFromBottom, M3A3Config.TrunkColliderSize);
            if (LavAdConfig.IsLavAd(vid))
                return (LavAdConfig.TrunkZoneDistance, LavAdConfig.TrunkPriorityDistance,
                    LavAdConfig.TrunkCenterHalfWidth, LavAdConfig.TrunkSideFrac, LavAdConfig.TrunkRearZFrac,
                    LavAdConfig.TrunkHeightFromBottom, LavAdConfig.TrunkColliderSize);

            // HMMWV: middle of the tail, the whole tail wide, no stowage box of its own.
            return (HumveeConfig.TrunkZoneDistance, HumveeConfig.TrunkPriorityDistance, ext.x, 0f, 1f, 0.5f,
                Vector3.zero);
        }

        /// <summary>Cougar packs ride above the rear hubs; without wheel colliders, a share of the hull height.</summary>
        private float CougarPackY(float centerZ, float loY, float height)
        {
            // Averages the height of the wheels behind the centre. For rear hubs at 0.4 and 0.6,
            // the pack sits at 0.5 plus TrunkSideYAboveHub.
            float sum = 0f;
            int n = 0;
            foreach (WheelCollider wc in GetComponentsInChildren<WheelCollider>(true))
            {
                Vector3 local = transform.InverseTransformPoint(wc.transform.position);
                if (local.z >= centerZ)
                    continue;
                sum += local.y;
                n++;
            }

            return n > 0
                ? sum / n + CougarConfig.TrunkSideYAboveHub
                : loY + height * CougarConfig.TrunkSideY;
        }

        private Transform AddSidePack(string side, float halfWidth)
        {
            var go = new GameObject("HumveeTrunk_" + side);
            go.transform.SetParent(_trunkPoint, false);
            // Parented to the trunk point, the pack takes its height and rear offset and adds only
            // a sideways shift.
            go.transform.localPosition = new Vector3(halfWidth * CougarConfig.TrunkSideX, 0f, 0f);
            AddTrigger(go, CougarConfig.TrunkSideColliderSize);
            return go.transform;
        }

        private static void AddTrigger(GameObject go, Vector3 size)
        {
            var box = go.AddComponent<BoxCollider>();
            box.size = size;
            box.isTrigger = true;
        }

        private void OnDestroy()
        {
            // Removing the trunk keeps destroyed vehicles out of the static list and out of
            // dominance checks.
            _activeTrunks.Remove(this);
            if (_localGuiTrunk == this)
                _localGuiTrunk = null;
        }

        private void OnGUI()
        {
            if (IsLocalGuiOpen)
                return;

            Player player = Player.m_localPlayer;
            // Every trunk runs OnGUI, but only the dominant one draws, so at most one trunk prompt
            // shows.
            if (player != null && GetDominantForPlayer(player) == this)
                HumveeInteractPrompt.Draw(HumveeStrings.TrunkOpen);
        }

        internal void Open(Player player)
        {
            // A rider's copy may be stale: the owner answers with the current contents.
            if (!IsLocalOwner)
                HumveeMultiplayer.Instance?.RequestTrunkSync(_ownerId);
            // The GUI opens right away. Until the owner's answer arrives, a rider sees the local
            // copy.
            HumveeTrunkContainerPatches.ForceOpenContainerGui(_container, player);
            Plugin.Log.LogInfo($"Trunk opened: {_vehicleId} owner={_ownerId}");
        }

        internal bool IsNearTrunkZone(Player player) => IsWithinReach(player, _zoneDistance, false);

        internal bool IsAtTrunkPriorityZone(Player player) => IsWithinReach(player, _priorityDistance, true);

        private bool IsWithinReach(Player player, float reach, bool centerStrip)
        {
            if (player == null)
                return false;

            Vector3 pos = player.transform.position;
            foreach (Transform point in _accessPoints)
            {
                // Distance is horizontal only. Height is checked only for Cougar packs.
                if (FlatDistance(pos, point.position) > reach)
                    continue;

                // The offset is in vehicle space: x sideways, z along the hull, y up.
                Vector3 offset = transform.InverseTransformDirection(pos - point.position);
                if (_sidePacks)
                {
                    // Cougar: beside its pack only, not the whole flank.
                    if (offset.z > CougarConfig.TrunkMaxForwardPastPack
                        || offset.z < -CougarConfig.TrunkMaxRearPastPack
                        || Mathf.Abs(offset.y) > CougarConfig.TrunkMaxVerticalDelta)
                        continue;
                }
                else if (centerStrip && Mathf.Abs(offset.x) > _centerHalfWidth)
                {
                    // The centre strip applies only to the priority test, not to the plain zone
                    // test.
                    continue;
                }

                return true;
            }

            return false;
        }

        internal float GetNearestAccessDistance(Vector3 pos)
        {
            // Returns float.MaxValue when there are no access points.
            float nearest = float.MaxValue;
            foreach (Transform point in _accessPoints)
                nearest = Mathf.Min(nearest, FlatDistance(pos, point.position));
            return nearest;
        }

        private static float FlatDistance(Vector3 a, Vector3 b) =>
            Vector3.ProjectOnPlane(a - b, Vector3.up).magnitude;

        /// <summary>
        /// The trunk whose [E] the player gets: nearest zone, unless that vehicle's seat is the closer choice.
        /// </summary>
        internal static HumveeTrunk GetDominantForPlayer(Player player)
        {
            // A seated player gets no trunk prompt at all.
            if (player == null || HumveeSeating.IsCharacterSeated(player))
                return null;

            Vector3 pos = player.transform.position;
            HumveeTrunk best = null;
            float bestDistance = float.MaxValue;
            foreach (HumveeTrunk trunk in _activeTrunks)
            {
                if (!trunk.IsNearTrunkZone(player))
                    continue;
                HumveeSeating seating = trunk.GetComponent<HumveeSeating>();
                if (seating != null && seating.ShouldPreferSeatPromptOverTrunk(player))
                    continue;

                float distance = trunk.GetNearestAccessDistance(pos);
                // Strictly closer wins, so on a tie the trunk registered first is kept.
                if (distance < bestDistance)
                {
                    best = trunk;
                    bestDistance = distance;
                }
            }

            return best;
        }

        /// <summary>
        /// Saves (owner only) and syncs. The trunk open in the GUI (the GUI-close patch runs before NotifyGuiClosed):
        /// an empty trunk is the player's doing and is written and sent. Any other, from world save / quit, never
        /// overwrites a save with an empty inventory, and a rider's copy is not sent.
        /// </summary>
        internal void PersistContents()
        {
            // Read before NotifyGuiClosed clears it. Only a GUI-driven change is broadcast,
            // including one made by a rider.
            bool fromGui = _localGuiTrunk == this;
            if (IsLocalOwner)
                HumveeTrunkPersistence.Save(_ownerId, Inventory, fromGui);
            if (fromGui)
                HumveeMultiplayer.Instance?.BroadcastTrunkSync(_ownerId);
        }

        /// <summary>Owner side of a snapshot from another player's trunk GUI: written as it is.</summary>
        internal void PersistToDiskOnly()
        {
            // Empty is allowed because the sender's GUI is the source of the change.
            HumveeTrunkPersistence.Save(_ownerId, Inventory, allowEmpty: true);
        }

        /// <summary>Despawn / dismantle: the contents fall out and the save is dropped.</summary>
        internal void DropContents()
        {
            Inventory inventory = Inventory;
            if (inventory == null)
                return;

            // Counted before the drop, for the log only.
            int stacks = inventory.GetAllItems().Count;
            _container.DropAllItems();
            // Only the owner holds the save, so only the owner clears it.
            if (IsLocalOwner)
                HumveeTrunkPersistence.Clear(_ownerId);
            Plugin.Log.LogInfo($"Trunk dropped {stacks} stack(s): {_vehicleId} owner={_ownerId}");
        }

        internal List<(string prefab, int stack, int q, int v)> BuildSyncEntries()
        {
            return HumveeTrunkPersistence.BuildEntries(Inventory);
        }

        internal void ApplyNetworkSnapshot(List<(string prefab, int stack, int q, int v)> entries)
        {
            int added = HumveeTrunkPersistence.ApplyEntries(Inventory, entries);
            Plugin.Log.LogInfo($"Trunk sync applied owner={_ownerId} stacks={added}/{entries.Count}");
        }

        /// <summary>
        /// Returns a copy, so callers can iterate while trunks register or unregister.
        /// </summary>
        internal static List<HumveeTrunk> GetActiveTrunks() => new List<HumveeTrunk>(_activeTrunks);

        internal static void SaveAllActive() => HumveeTrunkPersistence.SaveAllActive();

        /// <summary>
        /// A container that is not a trunk sets null, so IsLocalGuiOpen stays false for it.
        /// </summary>
        internal static void NotifyGuiOpened(Container container) => _localGuiTrunk = FindForContainer(container);

        internal static void NotifyGuiClosed() => _localGuiTrunk = null;

        internal static HumveeTrunk FindForContainer(Container container) =>
            container == null ? null : _activeTrunks.Find(t => t._container == container);

        internal static HumveeTrunk FindForInventory(Inventory inventory) =>
            inventory == null ? null : _activeTrunks.Find(t => t.Inventory == inventory);

        /// <summary>
        /// If two trunks share an owner id, the first registered is returned.
        /// </summary>
        internal static HumveeTrunk FindForOwner(long ownerId) => _activeTrunks.Find(t => t._ownerId == ownerId);
    }
}
