/*
 * Builds seat anchor points on a vehicle, moves the local player into and out of them, and keeps a
 * per-seat record of which player id holds each seat. Every instance registers in a shared static
 * list, and a static set of seated player ids is kept in step with all instances' seat arrays, so
 * seated checks work across vehicles. The local player's seat state lives in instance fields plus
 * the static Active reference. Entering happens in one frame; exiting clears the local flags
 * first, and then a coroutine dismounts the player, releases the seat and restores physics over
 * several frames. Occupancy changes are broadcast in online sessions, and incoming ones arrive
 * through ApplyRemoteSeatState, while seated remote players are hidden each frame. Initialize must
 * run before any seat exists; until then the update and GUI methods return early.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace HmmwvMod
{
    /// <summary>
    /// Its own transform is treated as the vehicle body: seat anchors are parented to it, ground
    /// raycasts skip its children, and exit placement is measured from its position and axes.
    /// </summary>
    internal class HumveeSeating : MonoBehaviour
    {
        /// <summary>
        /// Every live instance, added in Awake and removed in OnDestroy; NoteSeated scans it so a
        /// player stays in SeatedPlayerIds while any vehicle still lists them.
        /// </summary>
        private static readonly List<HumveeSeating> _allSeatings = new List<HumveeSeating>();
        // Player ids seated in any vehicle instance.
        private static readonly HashSet<long> SeatedPlayerIds = new HashSet<long>();
        // Exit protection deadline per player id.
        private static readonly Dictionary<long, float> _exitProtectUntilByPlayer = new Dictionary<long, float>();

        /// <summary>
        /// Set by Initialize and checked before each use; it supplies the speed for exit protection
        /// and dismount distance, and it receives steering reset or freeze calls when a driver seat
        /// changes hands.
        /// </summary>
        private HumveeVehicleController _controller;
        private HumveeTrunk _trunk;
        private HumveeDoorAudio _doorAudio;
        /// <summary>
        /// Owner id passed to Initialize; every seat, door and snapshot broadcast is sent under
        /// this key.
        /// </summary>
        private long _ownerId;
        internal long VehicleOwnerId { get { return _ownerId; } }
        /// <summary>
        /// Normalized by HumveeSounds.NormalizeVehicleId; every per-model branch (layout, reach,
        /// dismount, prompts, roster) tests it through the model config checks.
        /// </summary>
        private string _vehicleId = "humvee";
        /// <summary>
        /// Index of the seat the local player holds, or -1 when not seated; it is reset to -1 on
        /// exit, death and logout.
        /// </summary>
        private int _localPlayerSeatIndex = -1;
        /// <summary>
        /// _seatPoints, _seatLabels, _isDriverSeat, _seatRoles and _seatOccupants are parallel
        /// arrays built together in Initialize with one entry per seat, so an index valid for one
        /// is valid for all.
        /// </summary>
        private Transform[] _seatPoints;
        private string[] _seatLabels;
        private bool[] _isDriverSeat;
        private VehicleSeatRole[] _seatRoles;
        // Seat index -> player id snapshot.
        private long[] _seatOccupants;
        /// <summary>
        /// True from EnterVehicle until exit, death, destroy or logout; it drives the per-frame
        /// seat sync and chooses between the seated and standing branches of LateUpdate.
        /// </summary>
        private bool _localPlayerSeated;
        // Guards against a second exit while the exit sequence runs.
        private bool _isExiting;
        /// <summary>
        /// Set when the local player enters; cleared when the exit sequence ends, on death, on
        /// destroy, on logout, or when Active turns out to be destroyed. IsPlayerProtected reports
        /// true while it is set.
        /// </summary>
        internal static bool BlockDetach { get; set; }
        /// <summary>
        /// Raised by ReleaseOnLogout so OnDestroy skips its dismount branch for vehicles torn down
        /// during logout; only ClearLogoutFlag lowers it again.
        /// </summary>
        internal static bool LogoutInProgress { get; private set; }
        /// <summary>
        /// Local-player copy of the per-player deadline, compared with Time.time in
        /// IsPlayerProtected; 0 means no protection.
        /// </summary>
        private static float _exitProtectionUntil;
        /// <summary>
        /// Remote player ids this instance has hidden and posed as seated, kept so they can be
        /// shown again when they leave or when this vehicle is destroyed.
        /// </summary>
        private readonly HashSet<long> _hiddenRemote = new HashSet<long>();
        // Reused scratch for UpdateRemoteOccupantVisibility.
        private readonly List<long> _restoreScratch = new List<long>();

        /// <summary>
        /// Built lazily by EnsureCrewStyle on the first roster draw.
        /// </summary>
        private GUIStyle _crewTitle;
        private GUIStyle _crewBody;

        /// <summary>
        /// False until Initialize has built at least one seat.
        /// </summary>
        internal bool HasSeats { get { return _seatPoints != null && _seatPoints.Length > 0; } }
        internal string VehicleId { get { return _vehicleId; } }

        /// <summary>
        /// Unity's object truth test re-fetches the component when the cached one is missing or
        /// destroyed; the result is still null when the vehicle has no such component.
        /// </summary>
        private HumveeTrunk Trunk => _trunk ? _trunk : (_trunk = GetComponent<HumveeTrunk>());
        private HumveeDoorAudio DoorAudio => _doorAudio ? _doorAudio : (_doorAudio = GetComponent<HumveeDoorAudio>());

        /// <summary>
        /// Registering in Awake counts the instance in NoteSeated scans even before Initialize;
        /// those scans skip instances whose occupant array is still null.
        /// </summary>
        private void Awake()
        {
            _allSeatings.Add(this);
        }
        /// <summary>
        /// The vehicle the local player is seated in, or null. Set in EnterVehicle and cleared on
        /// exit, death, destroy, logout or by ValidateActiveReference; static helpers read
        /// local-player state through it.
        /// </summary>
        internal static HumveeSeating Active { get; private set; }

        /// <summary>True when any player is seated in any vehicle.</summary>
        internal static bool HasAnyoneSeated()
        {
            return SeatedPlayerIds.Count > 0;
        }

        /// <summary>
        /// Matches a network object id against every loaded player that IsCharacterSeated reports
        /// as seated; ZDOID.None or a missing player list gives false. An exception from GetZDOID
        /// for one player is swallowed and the scan moves on to the next.
        /// </summary>
        internal static bool IsSeatedZdo(ZDOID id)
        {
            if (id == ZDOID.None) return false;
            var all = Player.GetAllPlayers();
            if (all == null) return false;
            for (int j = 0; j < all.Count; j++)
            {
                var p = all[j];
                if (p == null || !IsCharacterSeated(p)) continue;
                try
                {
                    if (p.GetZDOID() == id) return true;
                }
                catch { }
            }
            return false;
        }

        /// <summary>
        /// Drops all local seating state without the normal exit sequence: nothing is broadcast and
        /// the player is not placed beside the vehicle. The flag is raised first, so vehicles
        /// destroyed at the end skip the seated-dismount branch of OnDestroy. The player restore
        /// calls share one try and each teardown call has its own, so a failure in one group does
        /// not skip the others.
        /// </summary>
        internal static void ReleaseOnLogout()
        {
            LogoutInProgress = true;
            BlockDetach = false;
            ClearExitProtection();
            // The active vehicle's fields are reset directly rather than through ExitVehicle, so
            // no coroutine starts and its occupant array is not touched here.
            var active = Active;
            if (active != null)
            {
                active._localPlayerSeated = false;
                active._localPlayerSeatIndex = -1;
                active._isExiting = false;
            }
            Active = null;
            var player = Player.m_localPlayer;
            if (player != null)
            {
                try
                {
                    HumveePlayerUtil.SetSeatedPose(player, false);
                    HumveePlayerUtil.SetPlayerBodyVisible(player, true);
                    HumveeSeatedAudioMute.Restore(player);
                    HumveePlayerUtil.SetCollidersEnabled(player, true);
                    HumveePlayerUtil.SetPlayerPhysicsLocked(player, false);
                    HumveePlayerUtil.ForceStandUp(player);
                }
                catch { }
            }
            // Trunk contents are saved before any vehicle is destroyed.
            try { HumveeTrunk.SaveAllActive(); } catch { }
            try { HumveeMultiplayer.Instance?.DestroyAllVehicles(); } catch { }
            try { HumveeSpawner.Instance?.DestroyLocalVehicle(); } catch { }
        }

        internal static void ClearLogoutFlag()
        {
            LogoutInProgress = false;
        }

        /// <summary>
        /// ValidateActiveReference runs first, so a destroyed vehicle or a stale reference never
        /// reports the player as seated.
        /// </summary>
        internal static bool IsLocalPlayerSeatedNow()
        {
            ValidateActiveReference();
            return Active != null && Active._localPlayerSeated;
        }

        // True when the local player is seated in the driver seat.
        internal static bool IsLocalPlayerInDriverSeatNow()
        {
            ValidateActiveReference();
            return Active != null && Active.IsLocalPlayerInDriverSeat();
        }

        /// <summary>
        /// Clears the local deadline and every per-player deadline at once; ReleaseOnLogout uses
        /// it.
        /// </summary>
        internal static void ClearExitProtection()
        {
            _exitProtectionUntil = 0f;
            _exitProtectUntilByPlayer.Clear();
        }

        /// <summary>
        /// Id 0 is ignored; the local copy is zeroed only when the id is the local player's.
        /// </summary>
        internal static void ClearExitProtectionFor(long playerId)
        {
            if (playerId == 0) return;
            _exitProtectUntilByPlayer.Remove(playerId);
            if (Player.m_localPlayer != null && Player.m_localPlayer.GetPlayerID() == playerId)
                _exitProtectionUntil = 0f;
        }

        /// <summary>
        /// Ignores id 0 and durations of zero or less. A new call overwrites any earlier deadline
        /// for the same id, even a later one; at Time.time 100 with 2.45 seconds the deadline
        /// becomes 102.45.
        /// </summary>
        internal static void MarkExitProtected(long playerId, float seconds)
        {
            if (playerId == 0 || seconds <= 0f) return;
            float until = Time.time + seconds;
            _exitProtectUntilByPlayer[playerId] = until;
            if (Player.m_localPlayer != null && Player.m_localPlayer.GetPlayerID() == playerId)
                _exitProtectionUntil = until;
        }

        /// <summary>
        /// True while the local player has a live per-player deadline, while BlockDetach is set
        /// (the whole time seated and through the exit sequence), or before the local deadline copy
        /// runs out.
        /// </summary>
        internal static bool IsPlayerProtected()
        {
            Player local = Player.m_localPlayer;
            return (local != null && IsExitProtected(local)) || BlockDetach || Time.time < _exitProtectionUntil;
        }

        /// <summary>
        /// Only a Player with a non-zero id can be protected. An expired entry is removed when it
        /// is looked up, so the dictionary shrinks as it is queried.
        /// </summary>
        internal static bool IsExitProtected(Character character)
        {
            if (character == null) return false;
            Player player = character as Player;
            if (player == null) return false;
            long id = player.GetPlayerID();
            float until;
            if (id == 0 || !_exitProtectUntilByPlayer.TryGetValue(id, out until)) return false;
            if (Time.time < until) return true;
            _exitProtectUntilByPlayer.Remove(id);
            return false;
        }

        /// <summary>
        /// Drops the static reference when the active vehicle was destroyed or the local player is no longer seated.
        /// </summary>
        internal static void ValidateActiveReference()
        {
            // The first test is a plain reference check; the second uses Unity's overloaded test,
            // which is false for a destroyed vehicle. A destroyed vehicle also clears BlockDetach,
            // while a living vehicle whose local player is no longer seated only drops the
            // reference.
            if (Active == null) return;
            if (!Active)
            {
                Active = null;
                BlockDetach = false;
                return;
            }
            if (!Active._localPlayerSeated)
                Active = null;
        }

        /// <summary>
        /// Base of 1.25 seconds plus 0.04 per km/h, with the extra capped at 2: 30 km/h gives 1.25
        /// + 1.2 = 2.45 s, 80 km/h gives 1.25 + 2 = 3.25 s, and a negative speed counts as 0,
        /// giving 1.25 s.
        /// </summary>
        internal static float ComputeExitProtectionSeconds(float speedKmh)
        {
            float extra = Mathf.Min(Mathf.Max(speedKmh, 0f) * 0.04f, 2f);
            return 1.25f + extra;
        }

        /// <summary>
        /// Seats are emptied through WriteOccupant so SeatedPlayerIds drops players no other
        /// vehicle lists; each slot is zeroed before its scan, so this instance's own array no
        /// longer keeps the id.
        /// </summary>
        private void OnDestroy()
        {
            if (_seatOccupants != null)
            {
                for (int i = 0; i < _seatOccupants.Length; i++)
                {
                    if (_seatOccupants[i] != 0)
                        WriteOccupant(i, 0);
                }
            }
            _allSeatings.Remove(this);
            if (Active == this)
                Active = null;

            // Remote players this vehicle hid are made visible, collidable, unposed and unmuted
            // again, if they are still loaded.
            foreach (var hiddenId in _hiddenRemote)
            {
                var hidden = FindPlayerById(hiddenId);
                if (hidden != null)
                {
                    HumveePlayerUtil.SetPlayerBodyVisible(hidden, true);
                    HumveePlayerUtil.SetCollidersEnabled(hidden, true);
                    HumveePlayerUtil.SetSeatedPose(hidden, false);
                    HumveeSeatedAudioMute.Restore(hidden);
                }
            }
            _hiddenRemote.Clear();

            // Skipped during logout, where ReleaseOnLogout has already restored the player.
            if (_localPlayerSeated && !LogoutInProgress)
            {
                // If the vehicle disappears while seated, pull the player out to the world before releasing protection.
                var player = Player.m_localPlayer;
                if (player != null)
                {
                    // The duration follows the controller's speed when a controller is set,
                    // otherwise the 1.25 second base.
                    MarkExitProtected(player.GetPlayerID(), ComputeExitProtectionSeconds(
                        _controller != null ? _controller.SpeedKmh : 0f));
                    ReleaseLocalSeat(_localPlayerSeatIndex, player);

                    HumveePlayerUtil.SetSeatedPose(player, false);
                    HumveePlayerUtil.SetPlayerBodyVisible(player, true);
                    HumveeSeatedAudioMute.Restore(player);
                    HumveePlayerUtil.SetCollidersEnabled(player, true);
                    // A dead player is not moved, but the restores before and after still run.
                    if (!player.IsDead())
                        PlacePlayerBesideVehicle(player, _localPlayerSeatIndex);
                    HumveePlayerUtil.ResetFallState(player);
                    BlockDetach = false;
                    HumveePlayerUtil.SetPlayerPhysicsLocked(player, false);
                    HumveePlayerUtil.ForceStandUp(player);
                }
                _localPlayerSeated = false;
            }
            _isExiting = false;
        }

        /// <summary>
        /// Builds one child anchor per seat from a per-model layout, then fills the parallel seat
        /// arrays and an empty occupant array. The centre and the vertical limits of worldBounds
        /// are converted into this transform's local space, while its extents are used unchanged as
        /// local half-sizes. Model branches are tested in a fixed order and the first match wins;
        /// an unknown id gets the default four-seat layout. In every branch seat 0 has the driver
        /// role.
        /// </summary>
        internal void Initialize(HumveeVehicleController controller, long ownerId, Bounds worldBounds, string vehicleId = null)
        {
            _controller = controller;
            _ownerId = ownerId;
            _vehicleId = HumveeSounds.NormalizeVehicleId(vehicleId);
            Vector3 localCenter = transform.InverseTransformPoint(worldBounds.center);
            Vector3 ext = worldBounds.extents;
            string vid = _vehicleId;

            SeatDef[] seatDefs;
            // Seat height is measured up from the bottom of the bounds: with a local bottom of 0
            // and a top of 3, seatY is 3 times SeatHeightFromBottom plus 0.088. The height is
            // floored at 0.5 for very flat bounds. The driver is offset by minus the lateral
            // amount and the front passenger by plus it; the rear seats use their own lateral
            // offset, sit behind centre and are 0.05 higher.
            if (CougarConfig.IsCougar(vid))
            {
                float loY = transform.InverseTransformPoint(worldBounds.min).y;
                float hiY = transform.InverseTransformPoint(worldBounds.max).y;
                float height = hiY - loY;
                float seatY = loY + Mathf.Max(0.5f, height) * CougarConfig.SeatHeightFromBottom + 0.088f;
                float frontLateralOffset = ext.x * CougarConfig.SeatSideOffset;
                float rearLateralOffset = ext.x * CougarConfig.SeatRearSideOffset;
                float rearZ = CougarConfig.SeatRearZ;
                seatDefs = new[]
                {
                    new SeatDef("Driver","[E] Driver", true,
                        new Vector3(localCenter.x - frontLateralOffset, seatY, localCenter.z + ext.z * CougarConfig.SeatFrontZ)),
                    new SeatDef("Passenger1","[E] Passenger", false,
                        new Vector3(localCenter.x + frontLateralOffset, seatY, localCenter.z + ext.z * CougarConfig.SeatFrontZ)),
                    new SeatDef("Passenger2","[E] Passenger", false,
                        new Vector3(localCenter.x - rearLateralOffset, seatY + 0.05f, localCenter.z - ext.z * rearZ)),
                    new SeatDef("Passenger3","[E] Passenger", false,
                        new Vector3(localCenter.x + rearLateralOffset, seatY + 0.05f, localCenter.z - ext.z * rearZ)),
                };
                Plugin.Log.LogInfo(string.Format(
                    "Seating layout: Cougar H rear doors seatY={0:F2} rearZ={1:F2} (min={2:F2} max={3:F2}).",
                    seatY, rearZ,
                    loY, hiY));
            }
            else if (MxtConfig.IsMxt(vid))
            {
                Vector3[] seatLocals;
                // Positions from the setup helper are used directly as local seat positions. At
                // least two are required and only the first four are used; fewer than two, or a
                // failed lookup, falls back to the hull layout.
                if (MxtVehicleSetup.TryGetSeatLocals(transform, out seatLocals) &&
                    seatLocals != null && seatLocals.Length >= 2)
                {
                    var list = new List<SeatDef>(seatLocals.Length);
                    list.Add(new SeatDef("Driver", "[E] Driver", true, seatLocals[0]));
                    list.Add(new SeatDef("Passenger1", "[E] Passenger", false, seatLocals[1]));
                    if (seatLocals.Length > 2)
                        list.Add(new SeatDef("Passenger2", "[E] Passenger", false, seatLocals[2]));
                    if (seatLocals.Length > 3)
                        list.Add(new SeatDef("Passenger3", "[E] Passenger", false, seatLocals[3]));
                    seatDefs = list.ToArray();
                    Plugin.Log.LogInfo(string.Format(
                        "Seating layout: MXT doors/cabin n={0} driver={1}",
                        seatDefs.Length, seatLocals[0]));
                }
                else
                {
                    // Hull fallback: four seats mirrored across the centreline. The rear seats add
                    // ext.z times SeatRearZ, so the sign of that config value decides whether they
                    // sit ahead of or behind centre.
                    float loY = transform.InverseTransformPoint(worldBounds.min).y;
                    float hiY = transform.InverseTransformPoint(worldBounds.max).y;
                    float seatY = loY + Mathf.Max(0.5f, hiY - loY) * MxtConfig.SeatHeightFromBottom + 0.02f;
                    float lateral = ext.x * MxtConfig.SeatSideOffset;
                    seatDefs = new[]
                    {
                        new SeatDef("Driver", "[E] Driver", true,
                            new Vector3(localCenter.x - lateral, seatY, localCenter.z + ext.z * MxtConfig.SeatFrontZ)),
                        new SeatDef("Passenger1", "[E] Passenger", false,
                            new Vector3(localCenter.x + lateral, seatY, localCenter.z + ext.z * MxtConfig.SeatFrontZ)),
                        new SeatDef("Passenger2", "[E] Passenger", false,
                            new Vector3(localCenter.x - lateral, seatY, localCenter.z + ext.z * MxtConfig.SeatRearZ)),
                        new SeatDef("Passenger3", "[E] Passenger", false,
                            new Vector3(localCenter.x + lateral, seatY, localCenter.z + ext.z * MxtConfig.SeatRearZ)),
                    };
                    Plugin.Log.LogWarning("MXT seats: door/cabin lookup failed, using hull fallback.");
                }
            }
            else if (M1117Config.IsM1117(vid))
            {
                Vector3[] seatLocals;
                // Same rule as the MXT branch: two to four helper positions become seats and any
                // extras are ignored.
                if (M1117VehicleSetup.TryGetSeatLocals(transform, out seatLocals) &&
                    seatLocals != null && seatLocals.Length >= 2)
                {
                    var list = new List<SeatDef>(4);
                    list.Add(new SeatDef("Driver", "[E] Driver", true, seatLocals[0]));
                    list.Add(new SeatDef("Passenger1", "[E] Passenger", false, seatLocals[1]));
                    if (seatLocals.Length > 2)
                        list.Add(new SeatDef("Passenger2", "[E] Passenger", false, seatLocals[2]));
                    if (seatLocals.Length > 3)
                        list.Add(new SeatDef("Passenger3", "[E] Passenger", false, seatLocals[3]));
                    seatDefs = list.ToArray();
                    Plugin.Log.LogInfo(string.Format(
                        "Seating layout: M1117 cab n={0} driver={1}",
                        seatDefs.Length, seatLocals[0]));
                }
                else
                {
                    // The fallback rear pair uses its own lateral offset and sits SeatRearZ of the
                    // half-length behind centre.
                    float loY = transform.InverseTransformPoint(worldBounds.min).y;
                    float hiY = transform.InverseTransformPoint(worldBounds.max).y;
                    float seatY = loY + Mathf.Max(0.5f, hiY - loY) * M1117Config.SeatHeightFromBottom + 0.05f;
                    float frontLateral = ext.x * M1117Config.SeatSideOffset;
                    float rearLateral = ext.x * M1117Config.SeatRearSideOffset;
                    seatDefs = new[]
                    {
                        new SeatDef("Driver", "[E] Driver", true,
                            new Vector3(localCenter.x - frontLateral, seatY, localCenter.z + ext.z * M1117Config.SeatFrontZ)),
                        new SeatDef("Passenger1", "[E] Passenger", false,
                            new Vector3(localCenter.x + frontLateral, seatY, localCenter.z + ext.z * M1117Config.SeatFrontZ)),
                        new SeatDef("Passenger2", "[E] Passenger", false,
                            new Vector3(localCenter.x - rearLateral, seatY, localCenter.z - ext.z * M1117Config.SeatRearZ)),
                        new SeatDef("Passenger3", "[E] Passenger", false,
                            new Vector3(localCenter.x + rearLateral, seatY, localCenter.z - ext.z * M1117Config.SeatRearZ)),
                    };
                    Plugin.Log.LogWarning("M1117 seats: axle lookup failed, using hull fallback.");
                }
            }
            else if (MtvRConfig.IsMtvR(vid))
            {
                // No helper lookup for this model: a front pair and a rear pair 0.04 higher, each
                // pair with its own lateral offset.
                float loY = transform.InverseTransformPoint(worldBounds.min).y;
                float hiY = transform.InverseTransformPoint(worldBounds.max).y;
                float seatY = loY + Mathf.Max(0.5f, hiY - loY) * MtvRConfig.SeatHeightFromBottom + 0.04f;
                float lateral = ext.x * MtvRConfig.SeatSideOffset;
                float rearLateral = ext.x * MtvRConfig.SeatRearSideOffset;
                seatDefs = new[]
                {
                    new SeatDef("Driver", "[E] Driver", true,
                        new Vector3(localCenter.x - lateral, seatY, localCenter.z + ext.z * MtvRConfig.SeatFrontZ)),
                    new SeatDef("Passenger1", "[E] Passenger", false,
                        new Vector3(localCenter.x + lateral, seatY, localCenter.z + ext.z * MtvRConfig.SeatFrontZ)),
                    new SeatDef("Passenger2", "[E] Passenger", false,
                        new Vector3(localCenter.x - rearLateral, seatY + 0.04f, localCenter.z - ext.z * MtvRConfig.SeatRearZ)),
                    new SeatDef("Passenger3", "[E] Passenger", false,
                        new Vector3(localCenter.x + rearLateral, seatY + 0.04f, localCenter.z - ext.z * MtvRConfig.SeatRearZ)),
                };
                Plugin.Log.LogInfo(string.Format(
                    "Seating layout: MTVR cab+bed n=4 seatY={0:F2} frontZ={1:F2} rearZ={2:F2}.",
                    seatY, MtvRConfig.SeatFrontZ, MtvRConfig.SeatRearZ));
            }
            else if (LavAdConfig.IsLavAd(vid))
            {
                Vector3[] seatLocals;
                // The child named HumveeVisual is passed to the helper when present, otherwise the
                // root itself. At least three positions are needed; the first three become driver,
                // gunner and commander, and any beyond get Passenger names numbered from 1, so
                // five positions give Driver, Gunner, Commander, Passenger1 and Passenger2.
                var vis = transform.Find("HumveeVisual") ?? transform;
                if (LavAdVehicleSetup.TryGetSeatLocals(transform, vis, out seatLocals) &&
                    seatLocals != null && seatLocals.Length >= 3)
                {
                    var list = new List<SeatDef>
                    {
                        new SeatDef("Driver", "[E] Driver", VehicleSeatRole.Driver, seatLocals[0]),
                        new SeatDef("Gunner", "[E] Gunner", VehicleSeatRole.Gunner, seatLocals[1]),
                        new SeatDef("Commander", "[E] Commander", VehicleSeatRole.Commander, seatLocals[2]),
                    };
                    for (int i = 3; i < seatLocals.Length; i++)
                        list.Add(new SeatDef("Passenger" + (i - 2), "[E] Passenger", false, seatLocals[i]));
                    seatDefs = list.ToArray();
                    Plugin.Log.LogInfo(string.Format(
                        "Seating layout: LAV-AD driver/gunner/commander driver={0} gunner={1}",
                        seatLocals[0], seatLocals[1]));
                }
                else
                {
                    // Fallback with three crew seats only: the driver to one side at 0.28 of the
                    // half-width, the gunner on the centreline 0.55 higher, and the commander at
                    // half the driver offset on the other side and 0.58 higher.
                    float loY = transform.InverseTransformPoint(worldBounds.min).y;
                    float hiY = transform.InverseTransformPoint(worldBounds.max).y;
                    float seatY = loY + Mathf.Max(0.5f, hiY - loY) * LavAdConfig.SeatHeightFromBottom;
                    float lat = ext.x * 0.28f;
                    seatDefs = new[]
                    {
                        new SeatDef("Driver", "[E] Driver", VehicleSeatRole.Driver,
                            new Vector3(localCenter.x - lat, seatY, localCenter.z + ext.z * 0.16f)),
                        new SeatDef("Gunner", "[E] Gunner", VehicleSeatRole.Gunner,
                            new Vector3(localCenter.x, seatY + 0.55f, localCenter.z + ext.z * 0.04f)),
                        new SeatDef("Commander", "[E] Commander", VehicleSeatRole.Commander,
                            new Vector3(localCenter.x + lat * 0.5f, seatY + 0.58f, localCenter.z - ext.z * 0.04f)),
                    };
                    Plugin.Log.LogWarning("LAV-AD seats: hull fallback.");
                }
            }
            else if (TrackedVehicleSetup.IsTracked(vid))
            {
                Vector3[] seatLocals;
                var vis = transform.Find("HumveeVisual") ?? transform;
                // An M1A2 id uses its own helper and any other tracked id goes to the M3A3 helper;
                // the seat assignment that follows matches the LAV-AD one.
                bool tankSeats = M1A2Config.IsM1A2(vid)
                    ? M1A2VehicleSetup.TryGetSeatLocals(transform, vis, out seatLocals)
                    : M3A3VehicleSetup.TryGetSeatLocals(transform, vis, out seatLocals);
                if (tankSeats && seatLocals != null && seatLocals.Length >= 3)
                {
                    var list = new List<SeatDef>
                    {
                        new SeatDef("Driver", "[E] Driver", VehicleSeatRole.Driver, seatLocals[0]),
                        new SeatDef("Gunner", "[E] Gunner", VehicleSeatRole.Gunner, seatLocals[1]),
                        new SeatDef("Commander", "[E] Commander", VehicleSeatRole.Commander, seatLocals[2]),
                    };
                    for (int i = 3; i < seatLocals.Length; i++)
                        list.Add(new SeatDef("Passenger" + (i - 2), "[E] Passenger", false, seatLocals[i]));
                    seatDefs = list.ToArray();
                    Plugin.Log.LogInfo(string.Format(
                        "Seating layout: {0} n={1}",
                        M1A2Config.IsM1A2(vid) ? "M1A2 Abrams" : "M3A3 Bradley",
                        seatDefs.Length));
                }
                else
                {
                    float loY = transform.InverseTransformPoint(worldBounds.min).y;
                    float hiY = transform.InverseTransformPoint(worldBounds.max).y;
                    // The fallback height fraction comes from the matching tank config. The crew
                    // layout mirrors the LAV-AD fallback with slightly different fore-aft
                    // fractions.
                    float seatY = loY + Mathf.Max(0.5f, hiY - loY)
                        * (M1A2Config.IsM1A2(vid) ? M1A2Config.SeatHeightFromBottom : M3A3Config.SeatHeightFromBottom);
                    float lat = ext.x * 0.28f;
                    seatDefs = new[]
                    {
                        new SeatDef("Driver", "[E] Driver", VehicleSeatRole.Driver,
                            new Vector3(localCenter.x - lat, seatY, localCenter.z + ext.z * 0.12f)),
                        new SeatDef("Gunner", "[E] Gunner", VehicleSeatRole.Gunner,
                            new Vector3(localCenter.x, seatY + 0.55f, localCenter.z + ext.z * 0.02f)),
                        new SeatDef("Commander", "[E] Commander", VehicleSeatRole.Commander,
                            new Vector3(localCenter.x + lat * 0.5f, seatY + 0.58f, localCenter.z - ext.z * 0.04f)),
                    };
                    Plugin.Log.LogWarning("Tank seats: hull fallback.");
                }
            }
            else if (C130Config.IsC130(vid))
            {
                Vector3[] seatLocals;
                var vis = transform.Find("HumveeVisual") ?? transform;
                // Only the first two positions are used: the pilot gets the driver role and the
                // copilot the commander role, which the hints and roster then label as pilot and
                // copilot.
                if (C130VehicleSetup.TryGetSeatLocals(transform, vis, out seatLocals) &&
                    seatLocals != null && seatLocals.Length >= 2)
                {
                    seatDefs = new[]
                    {
                        new SeatDef("Pilot", "[E] Pilot", VehicleSeatRole.Driver, seatLocals[0]),
                        new SeatDef("Copilot", "[E] Copilot", VehicleSeatRole.Commander, seatLocals[1]),
                    };
                    Plugin.Log.LogInfo(string.Format(
                        "Seating layout: C-130 pilot/copilot driver={0}",
                        seatLocals[0]));
                }
                else
                {
                    float loY = transform.InverseTransformPoint(worldBounds.min).y;
                    float hiY = transform.InverseTransformPoint(worldBounds.max).y;
                    // This fallback floors the height at 1.2 instead of 0.5, and its lateral
                    // offset is the config value itself rather than a fraction of the half-width.
                    float seatY = loY + Mathf.Max(1.2f, hiY - loY) * C130Config.SeatHeightFromBottom;
                    float lat = C130Config.SeatSideOffset;
                    seatDefs = new[]
                    {
                        new SeatDef("Pilot", "[E] Pilot", VehicleSeatRole.Driver,
                            new Vector3(localCenter.x - lat, seatY, localCenter.z + ext.z * C130Config.SeatFrontZ)),
                        new SeatDef("Copilot", "[E] Copilot", VehicleSeatRole.Commander,
                            new Vector3(localCenter.x + lat, seatY, localCenter.z + ext.z * C130Config.SeatFrontZ)),
                    };
                    Plugin.Log.LogWarning("C-130 seats: hull fallback.");
                }
            }
            else
            {
                // The default layout measures seat height down from the bounds centre rather than
                // up from the bottom; the front seats sit at +0.12 and the rear seats at -0.08 of
                // the half-length.
                float seatY = localCenter.y - ext.y * HumveeConfig.SeatHeightFactor;
                float lat = ext.x * HumveeConfig.SeatSideOffset;
                seatDefs = new[]
                {
                    new SeatDef("Driver",     "[E] Driver", true,
                        new Vector3(localCenter.x - lat, seatY, localCenter.z + ext.z * 0.12f)),
                    new SeatDef("Passenger1", "[E] Passenger", false,
                        new Vector3(localCenter.x + lat, seatY, localCenter.z + ext.z * 0.12f)),
                    new SeatDef("Passenger2", "[E] Passenger", false,
                        new Vector3(localCenter.x - lat, seatY, localCenter.z - ext.z * 0.08f)),
                    new SeatDef("Passenger3", "[E] Passenger", false,
                        new Vector3(localCenter.x + lat, seatY, localCenter.z - ext.z * 0.08f)),
                };
            }
            var points = new List<Transform>();
            var labels = new List<string>();
            var driverFlags = new List<bool>();
            var roles = new List<VehicleSeatRole>();

            foreach (var s in seatDefs)
            {
                // Crew anchors get fixed names by role, and passenger anchors take the SeatDef
                // name. Parenting keeps local coordinates, so Pos is in this transform's space.
                var go = new GameObject(s.Role == VehicleSeatRole.Driver ? "attachpoint_driver" :
                    s.Role == VehicleSeatRole.Gunner ? "attachpoint_gunner" :
                    s.Role == VehicleSeatRole.Commander ? "attachpoint_commander" : s.Name);
                go.transform.SetParent(transform, false);
                go.transform.localPosition = s.Pos;
                go.transform.localRotation = Quaternion.identity;

                points.Add(go.transform);
                labels.Add(s.Label);
                driverFlags.Add(s.IsDriver);
                roles.Add(s.Role);

                Plugin.Log.LogInfo(
                    $"  Seat '{s.Name}' role={s.Role} at local {s.Pos}");
            }

            _seatPoints  = points.ToArray();
            _seatLabels  = labels.ToArray();
            _isDriverSeat = driverFlags.ToArray();
            _seatRoles = roles.ToArray();
            // A fresh all-zero array means every seat starts empty; 0 stands for "no player"
            // throughout this class.
            _seatOccupants = new long[_seatPoints.Length];

            Plugin.Log.LogInfo($"Seating: {_seatPoints.Length} seats ready.");
        }

        // Keep a snapshot of who is in each seat so remote seated
        // players can be posed in the right seat.
        private void WriteOccupant(int seatIndex, long playerId)
        {
            // Out-of-range indices, and any call before Initialize, are ignored.
            if (!IsValidSeat(seatIndex))
            {
                return;
            }

            // The slot is overwritten before NoteSeated hears that the old occupant left, so its
            // scan no longer finds them here. Replacing player 7 with player 9 in seat 1 removes 7
            // from the seated set unless another seat or vehicle still lists 7, then adds 9.
            long previousOccupant = _seatOccupants[seatIndex];
            _seatOccupants[seatIndex] = playerId;
            if (previousOccupant != 0 && previousOccupant != playerId)
            {
                NoteSeated(previousOccupant, false); // replacing an occupant can otherwise leak its flag
            }
            if (playerId != 0)
            {
                NoteSeated(playerId, true);
            }
        }

        // While a player still holds a seat in any vehicle instance they stay seated;
        // they are removed only after no instance lists them.
        private static void NoteSeated(long playerId, bool seated)
        {
            // Adding takes effect at once; removal scans every registered instance's seat array
            // and keeps the id while any seat anywhere still holds it.
            if (playerId == 0) return;
            if (seated) { SeatedPlayerIds.Add(playerId); return; }
            for (int i = 0; i < _allSeatings.Count; i++)
            {
                var s = _allSeatings[i];
                if (s == null || s._seatOccupants == null) continue;
                for (int k = 0; k < s._seatOccupants.Length; k++)
                    if (s._seatOccupants[k] == playerId) return;
            }
            SeatedPlayerIds.Remove(playerId);
        }

        /// <summary>
        /// The local player is first checked against the live Active state; anyone else, and the
        /// local player as a fallback, is looked up by id in the shared set. Non-players and id 0
        /// are never seated.
        /// </summary>
        internal static bool IsCharacterSeated(Character c)
        {
            if (c == null) return false;
            if (c == Player.m_localPlayer && IsLocalPlayerSeatedNow()) return true;
            Player p = c as Player;
            if (p == null) return false;
            long id = p.GetPlayerID();
            return id != 0 && SeatedPlayerIds.Contains(id);
        }

        /// <summary>
        /// Claims a seat only when it is empty or already held by the same player, so a repeated
        /// claim is harmless; a different occupant makes it return false with nothing changed.
        /// </summary>
        internal bool TryOccupySeat(int seatIndex, long playerId)
        {
            if (!IsValidSeat(seatIndex) || playerId == 0) return false;
            long occupant = _seatOccupants[seatIndex];
            if (occupant != 0 && occupant != playerId) return false;
            WriteOccupant(seatIndex, playerId);
            return true;
        }

        internal bool ApplyRemoteSeatOccupy(int seatIndex, long playerId)
        {
            // When the incoming seat collides with an existing occupant, the local player
            // sitting there is forced out.
            if (!IsValidSeat(seatIndex) || playerId == 0) return false;
            // On a conflict the incoming claim is not written. The current holder stays listed,
            // unless it is the local player in this seat, whose forced exit then empties the slot
            // locally without recording the remote claimant.
            long existing = _seatOccupants[seatIndex];
            if (existing != 0 && existing != playerId)
            {
                ForceLocalExitIfSeatConflict(seatIndex);
                return false;
            }
            WriteOccupant(seatIndex, playerId);
            return true;
        }

        /// <summary>
        /// Releases only while the given player still holds the seat, so a stale release cannot
        /// evict a newer occupant.
        /// </summary>
        internal void ReleaseSeat(int seatIndex, long playerId)
        {
            if (IsValidSeat(seatIndex) && _seatOccupants[seatIndex] == playerId)
                WriteOccupant(seatIndex, 0);
        }

        // When a conflict claims the seat we are sitting in, force the local player out.
        internal void ForceLocalExitIfSeatConflict(int seatIndex)
        {
            // Does nothing unless the local player is seated in exactly this index.
            Player player = Player.m_localPlayer;
            if (player == null) return;
            if (!_localPlayerSeated || _localPlayerSeatIndex != seatIndex) return;
            HumveeHud.Center("Seat occupied");
            ForceExit(player);
        }

        /// <summary>
        /// A seat is available to the local player when it is empty or already lists the local id,
        /// as it still does between ExitVehicle and the release one frame later.
        /// </summary>
        private bool IsSeatAvailableForLocal(int seatIndex)
        {
            if (!IsValidSeat(seatIndex)) return false;
            Player player = Player.m_localPlayer;
            if (player == null) return false;
            long localId = player.GetPlayerID();
            long existing = _seatOccupants[seatIndex];
            return existing == 0 || existing == localId;
        }

        /// <summary>
        /// Guards every indexed access to the occupant array and rejects every index before
        /// Initialize.
        /// </summary>
        private bool IsValidSeat(int seatIndex)
        {
            return _seatOccupants != null && seatIndex >= 0 && seatIndex < _seatOccupants.Length;
        }

        /// <summary>
        /// True only when the player is inside the trunk's near zone but not its priority zone, the
        /// vehicle is not a Cougar, a reachable seat is within the interaction distance, and that
        /// seat is more than 0.15 closer than the nearest trunk access point. Seat 1.0 away and
        /// access 1.2 away gives 1.15 &lt; 1.2, so the seat wins; with the seat 1.1 away the trunk
        /// keeps priority.
        /// </summary>
        internal bool ShouldPreferSeatPromptOverTrunk(Player player)
        {
            var trunk = Trunk;
            if (player == null || trunk == null || trunk.TrunkPoint == null)
                return false;

            if (!trunk.IsNearTrunkZone(player))
                return false;
            if (trunk.IsAtTrunkPriorityZone(player))
                return false;

            if (CougarConfig.IsCougar(_vehicleId) && trunk.IsNearTrunkZone(player))
                return false;

            int nearestSeat;
            float seatDist = GetNearestSeatDistance(player.transform.position, out nearestSeat);
            if (seatDist > GetSeatInteractDistance())
                return false;

            float accessDist = trunk.GetNearestAccessDistance(player.transform.position);
            return seatDist + 0.15f < accessDist;
        }

        /// <summary>
        /// The nearest seat is chosen among reachable seats only, and the distance is horizontal to
        /// that seat's approach point; float.MaxValue means no seat is in reach.
        /// </summary>
        internal float GetNearestSeatDistance(Vector3 pos, out int seatIndex)
        {
            seatIndex = FindNearestSeat(pos);
            if (seatIndex < 0 || _seatPoints == null || seatIndex >= _seatPoints.Length || _seatPoints[seatIndex] == null)
                return float.MaxValue;
            return HorizontalSeatDistance(pos, SeatApproachPoint(seatIndex));
        }

        private float GetNearestSeatDistance(Vector3 pos)
        {
            int idx;
            return GetNearestSeatDistance(pos, out idx);
        }

        /// <summary>
        /// True when any trunk claims the local player's interaction, which suppresses seat prompts
        /// and seat entry.
        /// </summary>
        private bool IsTrunkPromptDominant(Player player)
        {
            return HumveeTrunk.GetDominantForPlayer(player) != null;
        }

        /// <summary>
        /// The bounds checks keep a stale index from throwing; _isDriverSeat must already be built
        /// by Initialize.
        /// </summary>
        internal bool IsLocalPlayerInDriverSeat()
        {
            return _localPlayerSeated
                && _localPlayerSeatIndex >= 0
                && _localPlayerSeatIndex < _isDriverSeat.Length
                && _isDriverSeat[_localPlayerSeatIndex];
        }

        /// <summary>
        /// Both role helpers require the seated flag before looking at the role.
        /// </summary>
        internal bool IsLocalPlayerGunner()
        {
            return _localPlayerSeated && GetLocalSeatRole() == VehicleSeatRole.Gunner;
        }

        internal bool IsLocalPlayerCommander()
        {
            return _localPlayerSeated && GetLocalSeatRole() == VehicleSeatRole.Commander;
        }
        /// <summary>
        /// Falls back to Passenger when not seated, before Initialize, or when the stored index is
        /// out of range.
        /// </summary>
        internal VehicleSeatRole GetLocalSeatRole()
        {
            if (!_localPlayerSeated || _seatRoles == null)
            {
                return VehicleSeatRole.Passenger;
            }
            if (_localPlayerSeatIndex < 0 || _localPlayerSeatIndex >= _seatRoles.Length)
            {
                return VehicleSeatRole.Passenger;
            }
            return _seatRoles[_localPlayerSeatIndex];
        }

        /// <summary>True when this client's player occupies a seat.</summary>
        internal bool IsLocalPlayerSeated()
        {
            return _localPlayerSeated;
        }

        /// <summary>
        /// Returns the occupant of the first driver-flagged seat, which is 0 when that seat is
        /// empty; later driver seats are not checked.
        /// </summary>
        internal long GetDriverOccupant()
        {
            if (_seatOccupants == null || _isDriverSeat == null) return 0;
            for (int i = 0; i < _seatOccupants.Length && i < _isDriverSeat.Length; i++)
            {
                if (_isDriverSeat[i]) return _seatOccupants[i];
            }
            return 0;
        }

        /// <summary>
        /// First driver-flagged seat that still has a transform, or null.
        /// </summary>
        internal Transform GetDriverSeatTransform()
        {
            if (_seatPoints == null || _isDriverSeat == null) return null;
            for (int i = 0; i < _seatPoints.Length && i < _isDriverSeat.Length; i++)
            {
                if (_isDriverSeat[i] && _seatPoints[i] != null) return _seatPoints[i];
            }
            return null;
        }

        // Re-anchor a seated player every FixedUpdate.
        private void FixedUpdate()
        {
            // LateUpdate syncs again, so the player is put on the anchor both after physics steps
            // and at the end of each frame.
            if (_localPlayerSeated)
            {
                SyncLocalPlayerToSeat();
            }
        }

        /// <summary>
        /// Runs on every vehicle instance each frame, so each vehicle checks on its own whether a
        /// use press enters it; the seated branch runs only on the instance whose flag is set.
        /// </summary>
        private void LateUpdate()
        {
            Player player = Player.m_localPlayer;
            if (player == null || _seatPoints == null)
            {
                return;
            }

            if (_localPlayerSeated)
            {
                SyncLocalPlayerToSeat();
                HandleSeated(player);
            }
            else
            {
                {
                    HandleNotSeated(player);
                }
            }

            // Remote occupant hiding and restoring runs only in online sessions, and the local id
            // is passed so the local player is never hidden this way.
            if (HumveeNet.IsOnlineSession())
                UpdateRemoteOccupantVisibility(player.GetPlayerID());
        }

        // Remote seated players are hidden in the vehicle (colliders off)
        // and restored once they leave. Hidden ids are cached here.
        private void UpdateRemoteOccupantVisibility(long localId)
        {
            // Before Initialize there is nothing to hide.
            if (_seatOccupants == null || _seatPoints == null) return;

            // Occupants are hidden and posed again every frame rather than once, and an occupant
            // not currently loaded is skipped until it appears.
            for (int i = 0; i < _seatOccupants.Length; i++)
            {
                long pid = _seatOccupants[i];
                if (pid == 0 || pid == localId) continue;
                Player occupant = FindPlayerById(pid);
                if (occupant == null) continue;

                if (!_hiddenRemote.Contains(pid))
                    _hiddenRemote.Add(pid);
                HumveePlayerUtil.SetPlayerBodyVisible(occupant, false);
                HumveePlayerUtil.SetCollidersEnabled(occupant, false);
                HumveePlayerUtil.SetSeatedPose(occupant, true);
                HumveeSeatedAudioMute.Apply(occupant);
                HumveePlayerUtil.ZeroLocomotionAnim(occupant);
            }

            // Restore visibility for anyone we hid but who no longer sits in this vehicle.
            if (_hiddenRemote.Count == 0)
            {
                return;
            }
            // Ids to restore are gathered first because removing from a HashSet while enumerating
            // it throws; the scratch list is reused so no new list is made each frame.
            _restoreScratch.Clear();
            foreach (long hiddenPlayerId in _hiddenRemote)
            {
                if (!IsSeatOccupiedBy(hiddenPlayerId))
                {
                    _restoreScratch.Add(hiddenPlayerId);
                }
            }
            foreach (long recoveredPlayerId in _restoreScratch)
            {
                // The id leaves the hidden set even if that player is no longer loaded, so the
                // restore is not retried later.
                Player recovered = FindPlayerById(recoveredPlayerId);
                if (recovered != null)
                {
                    HumveePlayerUtil.SetPlayerBodyVisible(recovered, true);
                    HumveePlayerUtil.SetCollidersEnabled(recovered, true);
                    HumveePlayerUtil.SetSeatedPose(recovered, false);
                    HumveeSeatedAudioMute.Restore(recovered);
                }
                _hiddenRemote.Remove(recoveredPlayerId);
            }
        }

        // True if the given Character sits in one of this vehicle's seats per our local snapshot.
        internal bool OccupiesThisVehicle(Character character)
        {
            Player player = character as Player;
            if (player == null) return false;
            return IsSeatOccupiedBy(player.GetPlayerID());
        }

        /// <summary>
        /// Scans only this vehicle's seats.
        /// </summary>
        private bool IsSeatOccupiedBy(long pid)
        {
            if (_seatOccupants == null) return false;
            for (int i = 0; i < _seatOccupants.Length; i++)
            {
                if (_seatOccupants[i] == pid) return true;
            }
            return false;
        }

        /// <summary>
        /// Linear search over the loaded players; null when none matches or the list is missing.
        /// </summary>
        internal static Player FindPlayerById(long playerId)
        {
            var all = Player.GetAllPlayers();
            if (all == null) return null;
            for (int i = 0; i < all.Count; i++)
            {
                if (all[i] != null && all[i].GetPlayerID() == playerId)
                    return all[i];
            }
            return null;
        }

        /// <summary>
        /// Applies a seat change received from the network. A release takes effect only while the
        /// named player still holds the seat, so a late release cannot clear a newer claim. The
        /// driver-seat steering reset or freeze runs whenever the message names a driver seat,
        /// whether or not the occupancy write succeeded.
        /// </summary>
        internal void ApplyRemoteSeatState(int seatIndex, long playerId, bool occupied)
        {
            if (!IsValidSeat(seatIndex) || playerId == 0) return;

            if (occupied)
            {
                ApplyRemoteSeatOccupy(seatIndex, playerId);
            }
            else if (_seatOccupants[seatIndex] == playerId)
            {
                WriteOccupant(seatIndex, 0); // silent release for remote exits
            }

            if (_controller != null && _isDriverSeat != null && seatIndex < _isDriverSeat.Length
                && _isDriverSeat[seatIndex])
            {
                if (occupied)
                {
                    _controller.ResetSteerToSpawn();
                }
                else
                {
                    _controller.FreezeSteerOnExit();
                }
            }
        }

        /// <summary>
        /// Resends only occupied seats, one message each under this vehicle's owner id; empty seats
        /// produce no message.
        /// </summary>
        internal void BroadcastOccupancySnapshot()
        {
            if (_seatOccupants == null || !HumveeNet.IsOnlineSession()) return;
            for (int i = 0; i < _seatOccupants.Length; i++)
            {
                if (_seatOccupants[i] != 0)
                    HumveeMultiplayer.Instance?.BroadcastSeat(_ownerId, i, _seatOccupants[i], true);
            }
        }

        /// <summary>
        /// Keeps the local player on the seat anchor and calls KeepInvulnerable, ForceDry and
        /// ZeroLocomotionAnim on every call; it does nothing unless seated with a valid index and
        /// anchor.
        /// </summary>
        internal void SyncLocalPlayerToSeat()
        {
            if (!_localPlayerSeated) return;
            Player player = Player.m_localPlayer;
            if (player == null || _seatPoints == null) return;
            if (_localPlayerSeatIndex < 0 || _localPlayerSeatIndex >= _seatPoints.Length) return;
            Transform seat = _seatPoints[_localPlayerSeatIndex];
            if (seat == null) return;

            SyncPlayerToSeat(player, seat.position);
            HumveePlayerUtil.KeepInvulnerable(player);
            HumveeSeatedAudioMute.ForceDry(player);
            HumveePlayerUtil.ZeroLocomotionAnim(player);
        }

        /// <summary>
        /// A missing anchor, an out-of-range index or a dead player all take the death cleanup,
        /// which releases and broadcasts the seat and restores the player.
        /// </summary>
        private void HandleSeated(Player player)
        {
            bool invalidSeat = _localPlayerSeatIndex < 0
                || _localPlayerSeatIndex >= _seatPoints.Length
                || _seatPoints[_localPlayerSeatIndex] == null
                || player.IsDead();

            if (invalidSeat)
            {
                OnPlayerDeath(player);
                return;
            }

            // While seated, a use press always means exit.
            if (HumveeInput.WasUsePressed())
                ExitVehicle(player);
        }

        /// <summary>
        /// A use press is handled in this order: open the dominant trunk; otherwise stop if a trunk
        /// still dominates; otherwise dismantle when the hammer is held and the look check with 5
        /// passes; otherwise enter the nearest reachable free seat. OnGUI shows its prompts in the
        /// same order.
        /// </summary>
        private void HandleNotSeated(Player player)
        {
            if (!HumveeInput.WasUsePressed())
                return;

            HumveeTrunk dominantTrunk = HumveeTrunk.GetDominantForPlayer(player);
            if (dominantTrunk != null)
            {
                dominantTrunk.Open(player);
                return;
            }

            if (IsTrunkPromptDominant(player))
            {
                return;
            }

            if (HumveeDestructible.IsHammerEquipped(player)
                && HumveeDestructible.IsPlayerLookingAt(transform, player, 5f))
            {
                GetComponent<HumveeDestructible>()?.DestroyFromHammer();
                return;
            }

            int nearestSeat = FindNearestAvailableSeat(player.transform.position);
            if (nearestSeat >= 0)
            {
                EnterVehicle(player, nearestSeat);
                return;
            }

        }

        /// <summary>
        /// LAV-AD and M3A3 are boarded from outside board points rather than at the seat position.
        /// </summary>
        private bool UsesCrewBoardPoints()
        {
            return LavAdConfig.IsLavAd(_vehicleId) || M3A3Config.IsM3A3(_vehicleId);
        }

        /// <summary>Outside ramp/door point; falls back to seat root for vehicles without boards.</summary>
        private Vector3 SeatApproachPoint(int i)
        {
            // For every other model the seat anchor itself is the approach point.
            Vector3 seatPos = _seatPoints[i].position;
            if (!UsesCrewBoardPoints() || _seatRoles == null || i >= _seatRoles.Length)
                return seatPos;

            VehicleSeatRole role = _seatRoles[i];
            bool lav = LavAdConfig.IsLavAd(_vehicleId);
            // A passenger off the centreline (local |x| over 0.2) has x moved out to the board
            // side offset; a centred passenger is moved back by the stern distance. Height is set
            // to the root level in local space.
            if (role == VehicleSeatRole.Passenger)
            {
                Vector3 seatLocal = transform.InverseTransformPoint(seatPos);
                if (Mathf.Abs(seatLocal.x) > 0.2f)
                    seatLocal.x = Mathf.Sign(seatLocal.x) * (lav ? LavAdConfig.BoardSideOffset : M3A3Config.BoardSideOffset);
                else
                    seatLocal.z -= lav ? LavAdConfig.BoardSternBack : M3A3Config.BoardSternBack;
                seatLocal.y = 0f;
                return transform.TransformPoint(seatLocal);
            }
            if (role != VehicleSeatRole.Driver && role != VehicleSeatRole.Gunner && role != VehicleSeatRole.Commander)
                return seatPos;
            // Crew stand at the board offset on the driver's side, except the commander, who uses
            // the other side. With LeftSign -1 and BoardSideOffset 2, driver and gunner stand at
            // local x -2 and the commander at +2, each keeping its fore-aft position.
            float driverSign = lav ? LavAdConfig.LeftSign : M3A3Config.LeftSign;
            float lateral = lav ? LavAdConfig.BoardSideOffset : M3A3Config.BoardSideOffset;
            float sign = role == VehicleSeatRole.Commander ? -driverSign : driverSign;
            Vector3 local = transform.InverseTransformPoint(seatPos);
            local.x = sign * lateral;
            local.y = 0f;
            return transform.TransformPoint(local);
        }

        /// <summary>
        /// Height is ignored, so players above or below a seat compare by ground distance: (0,5,0)
        /// to (3,0,4) gives 5.
        /// </summary>
        private static float HorizontalSeatDistance(Vector3 playerPos, Vector3 seatPos)
        {
            Vector3 a = playerPos;
            Vector3 b = seatPos;
            a.y = 0f;
            b.y = 0f;
            return Vector3.Distance(a, b);
        }

        /// <summary>
        /// Per-model reach radius; models are tested in a fixed order and anything unmatched uses
        /// the Humvee config.
        /// </summary>
        private float GetSeatInteractDistance()
        {
            if (CougarConfig.IsCougar(_vehicleId))
                return CougarConfig.SeatInteractDistance;
            if (MxtConfig.IsMxt(_vehicleId))
                return MxtConfig.SeatInteractDistance;
            if (M1117Config.IsM1117(_vehicleId))
                return M1117Config.SeatInteractDistance;
            if (MtvRConfig.IsMtvR(_vehicleId))
                return MtvRConfig.SeatInteractDistance;
            if (LavAdConfig.IsLavAd(_vehicleId))
                return LavAdConfig.SeatInteractDistance;
            if (M1A2Config.IsM1A2(_vehicleId))
                return M1A2Config.SeatInteractDistance;
            if (M3A3Config.IsM3A3(_vehicleId))
                return M3A3Config.SeatInteractDistance;
            if (C130Config.IsC130(_vehicleId))
                return C130Config.SeatInteractDistance;
            return HumveeConfig.SeatInteractDistance;
        }

        /// <summary>
        /// Per-model vertical tolerance for IsWithinSeatReach, chosen the same way.
        /// </summary>
        private float GetSeatInteractMaxVertical()
        {
            if (CougarConfig.IsCougar(_vehicleId))
                return CougarConfig.SeatInteractMaxVertical;
            if (MxtConfig.IsMxt(_vehicleId))
                return MxtConfig.SeatInteractMaxVertical;
            if (M1117Config.IsM1117(_vehicleId))
                return M1117Config.SeatInteractMaxVertical;
            if (MtvRConfig.IsMtvR(_vehicleId))
                return MtvRConfig.SeatInteractMaxVertical;
            if (LavAdConfig.IsLavAd(_vehicleId))
                return LavAdConfig.SeatInteractMaxVertical;
            if (M1A2Config.IsM1A2(_vehicleId))
                return M1A2Config.SeatInteractMaxVertical;
            if (M3A3Config.IsM3A3(_vehicleId))
                return M3A3Config.SeatInteractMaxVertical;
            if (C130Config.IsC130(_vehicleId))
                return C130Config.SeatInteractMaxVertical;
            return HumveeConfig.SeatInteractMaxVertical;
        }

        /// <summary>
        /// Board-point vehicles compare the horizontal distance to the approach point against their
        /// board reach; the others compare the seat anchor against the interaction distance. The
        /// vertical gap must then be within the model's limit, and rear seats of stern-boarded
        /// vehicles also require the player to be behind the vehicle.
        /// </summary>
        private bool IsWithinSeatReach(Vector3 playerPos, Vector3 seatPos, int seatIndex)
        {
            if (UsesCrewBoardPoints() && _seatPoints != null && seatIndex >= 0
                && seatIndex < _seatPoints.Length && _seatPoints[seatIndex] != null)
            {
                float approachMax = LavAdConfig.IsLavAd(_vehicleId) ? LavAdConfig.BoardReach : M3A3Config.BoardReach;
                if (HorizontalSeatDistance(playerPos, SeatApproachPoint(seatIndex)) > approachMax)
                    return false;
            }
            else if (HorizontalSeatDistance(playerPos, seatPos) > GetSeatInteractDistance())
                return false;

            float seatY = seatPos.y;
            // For LAV-AD and M3A3 the vertical gap is measured to whichever is lower, the seat or
            // the deck height above the root.
            if (LavAdConfig.IsLavAd(_vehicleId) || M3A3Config.IsM3A3(_vehicleId))
            {
                float deckY = transform.position.y + (LavAdConfig.IsLavAd(_vehicleId) ? LavAdConfig.BoardHeightAboveRoot : M3A3Config.BoardHeightAboveRoot);
                seatY = Mathf.Min(seatPos.y, deckY);
            }
            if (Mathf.Abs(playerPos.y - seatY) > GetSeatInteractMaxVertical())
                return false;
            // Seats from index 2 up count as rear seats for this test.
            if (seatIndex >= 2 && RearSeatsBoardFromStern() && !IsApproachingRearDoors(playerPos))
                return false;
            return true;
        }

        /// <summary>
        /// Cougar, M1117 and MTVR rear seats are entered from the stern, and their occupants are
        /// placed behind the vehicle when they leave.
        /// </summary>
        private bool RearSeatsBoardFromStern()
        {
            return CougarConfig.IsCougar(_vehicleId) || M1117Config.IsM1117(_vehicleId) || MtvRConfig.IsMtvR(_vehicleId);
        }

        /// <summary>
        /// Minimum cosine between straight back and the direction to the player; the 0.45 default
        /// allows roughly 63 degrees to either side of straight behind.
        /// </summary>
        private float GetRearSeatApproachDot()
        {
            if (CougarConfig.IsCougar(_vehicleId))
                return CougarConfig.RearSeatApproachDot;
            if (M1117Config.IsM1117(_vehicleId))
                return M1117Config.RearSeatApproachDot;
            if (MtvRConfig.IsMtvR(_vehicleId))
                return MtvRConfig.RearSeatApproachDot;
            return 0.45f;
        }

        /// <summary>Lift-gate / stern approach for rear cabin seats.</summary>
        private bool IsApproachingRearDoors(Vector3 playerPos)
        {
            // MTVR first accepts players behind local z -0.15 and more than 0.75 out to either
            // side, before the general cone test.
            if (MtvRConfig.IsMtvR(_vehicleId))
            {
                Vector3 local = transform.InverseTransformPoint(playerPos);
                if (local.z < -0.15f && Mathf.Abs(local.x) > 0.75f)
                    return true;
            }

            Vector3 toPlayer = playerPos - transform.position;
            toPlayer.y = 0f;
            // Within 0.2 of the root the direction is undefined, so it is treated as not behind;
            // when the vehicle has no horizontal back direction, any approach is accepted.
            if (toPlayer.sqrMagnitude < 0.04f) return false;
            Vector3 tailBack = -transform.forward;
            tailBack.y = 0f;
            if (tailBack.sqrMagnitude < 0.001f) return true;
            return Vector3.Dot(tailBack.normalized, toPlayer.normalized) >= GetRearSeatApproachDot();
        }

        /// <summary>
        /// Nearest reachable seat whatever its occupancy, used for distance queries.
        /// </summary>
        private int FindNearestSeat(Vector3 pos)
        {
            float nearestDistance = float.MaxValue;
            int nearestIndex = -1;

            for (int i = 0; i < _seatPoints.Length; i++)
            {
                if (_seatPoints[i] == null)
                    continue;

                if (!IsWithinSeatReach(pos, _seatPoints[i].position, i))
                    continue;

                float dist = HorizontalSeatDistance(pos, SeatApproachPoint(i));
                if (dist < nearestDistance)
                {
                    nearestDistance = dist;
                    nearestIndex = i;
                }
            }

            return nearestIndex;
        }

        /// <summary>
        /// As FindNearestSeat, but seats held by another player are skipped; -1 when no seat
        /// qualifies.
        /// </summary>
        private int FindNearestAvailableSeat(Vector3 pos)
        {
            float nearestDistance = float.MaxValue;
            int nearestIndex = -1;

            for (int i = 0; i < _seatPoints.Length; i++)
            {
                if (_seatPoints[i] == null)
                    continue;
                if (!IsSeatAvailableForLocal(i))
                    continue;
                if (!IsWithinSeatReach(pos, _seatPoints[i].position, i))
                    continue;

                float dist = HorizontalSeatDistance(pos, SeatApproachPoint(i));
                if (dist < nearestDistance)
                {
                    nearestDistance = dist;
                    nearestIndex = i;
                }
            }

            return nearestIndex;
        }

        /// <summary>
        /// Claims the seat and switches the player into seated mode in one frame. Flags, the
        /// occupant entry, BlockDetach and Active are set before any physics or pose change. The
        /// player is then hidden, made non-colliding, locked and snapped to the anchor. Online, the
        /// seat claim and the door-open event are broadcast; a driver seat also resets steering,
        /// and a hint chosen by role and model is shown.
        /// </summary>
        private void EnterVehicle(Player player, int seatIndex)
        {
            if (!IsSeatAvailableForLocal(seatIndex))
            {
                HumveeHud.Center("Seat occupied");
                return;
            }

            // Close the inventory GUI so it does not pop back on the first exit.
            try
            {
                var gui = InventoryGui.instance;
                if (gui != null) gui.Hide();
            }
            catch { }

            _localPlayerSeated     = true;
            _localPlayerSeatIndex  = seatIndex;
            WriteOccupant(seatIndex, player.GetPlayerID());
            BlockDetach            = true;
            Active = this;
            // The player's rigidbody velocity and spin are zeroed before physics is locked.
            var body = player.GetComponent<Rigidbody>();
            if (body != null)
            {
                body.linearVelocity = Vector3.zero;
                body.angularVelocity = Vector3.zero;
            }
            // Calls ReleaseLocal on a C130CargoWalk component when the vehicle has one.
            GetComponent<C130CargoWalk>()?.ReleaseLocal();

            HumveePlayerUtil.SetSeatedPose(player, true);
            HumveePlayerUtil.SetPlayerBodyVisible(player, false);
            HumveePlayerUtil.SetCollidersEnabled(player, false);
            HumveePlayerUtil.SetPlayerPhysicsLocked(player, true);
            SyncPlayerToSeat(player, _seatPoints[seatIndex].position);
            HumveeSeatedAudioMute.Apply(player);
            if (HumveeNet.IsOnlineSession())
                HumveeMultiplayer.Instance?.BroadcastSeat(_ownerId, seatIndex, player.GetPlayerID(), true);
            // The door-open sound plays locally, and online the event is also broadcast under the
            // owner id.
            DoorAudio?.PlayOpen();
            if (HumveeNet.IsOnlineSession())
                HumveeMultiplayer.Instance?.BroadcastEvent(_ownerId, HumveeNetEvent.DoorOpen);

            // Reaching a driver seat re-anchors the steering.
            if (_isDriverSeat[seatIndex] && _controller != null)
            {
                _controller.ResetSteerToSpawn();
            }

            string hint = "Passenger — [E] Exit";
            // The hint is chosen by seat role and then by model; passengers keep the default text.
            switch (GetLocalSeatRole())
            {
                case VehicleSeatRole.Driver:
                    if (C130Config.IsC130(_vehicleId))
                        hint = "Pilot — W/S speed, Shift/Ctrl climb, A/D bank, "
                            + "F/R turn, [Y] gear, [K] ramp, [E] Exit";
                    else if (LavAdConfig.IsLavAd(_vehicleId))
                        hint = "Driver — WASD, [J] Engine, [Z] Swim in water, [E] Exit";
                    else
                        hint = TrackedVehicleSetup.IsTracked(_vehicleId)
                            ? "Driver — WASD tracks, [J] Engine, [E] Exit"
                            : "Driver — WASD drive, [J] Engine, [E] Exit";
                    break;
                case VehicleSeatRole.Gunner:
                    hint = LavAdConfig.IsLavAd(_vehicleId) || TrackedVehicleSetup.IsTracked(_vehicleId)
                        ? "Gunner — mouse aim, LMB fire, [Z] Scope, [C] Weapon, [J] Smoke, [E] Exit"
                        : "Gunner — mouse aim, LMB fire, [Z] Scope, [C] Weapon, [E] Exit";
                    break;
                case VehicleSeatRole.Commander:
                    if (C130Config.IsC130(_vehicleId))
                        hint = "Copilot — [Y] gear, [K] ramp, [L] lights, [E] Exit";
                    else
                        hint = !LavAdConfig.IsLavAd(_vehicleId) && !TrackedVehicleSetup.IsTracked(_vehicleId)
                            ? "Commander — mouse look, [Z] Scope, [C] Weapon, [E] Exit"
                            : "Commander — mouse aim, LMB fire, [Z] Scope, [C] Weapon, [E] Exit";
                    break;
            }
            HumveeHud.Center(hint);
        }

        // Exit keeps the seat occupant until the local player is dismounted.
        private void ExitVehicle(Player player)
        {
            // _isExiting blocks a second exit press until the coroutine's finally clears it.
            if (_isExiting || player == null)
            {
                return;
            }
            _isExiting = true;

            int seatToRelease = _localPlayerSeatIndex;
            long playerId = player.GetPlayerID();

            try
            {
                // Only a driver leaving freezes steering; an exception here is logged and the exit
                // continues.
                if (seatToRelease >= 0 && _isDriverSeat != null
                    && seatToRelease < _isDriverSeat.Length && _isDriverSeat[seatToRelease]
                    && _controller != null)
                {
                    _controller.FreezeSteerOnExit();
                }
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("Exit freeze/broadcast: " + ex.Message);
            }

            // Protection is marked locally and, online, broadcast for this player id with the same
            // duration.
            float exitProtect = ComputeExitProtectionSeconds(_controller != null ? _controller.SpeedKmh : 0f);
            MarkExitProtected(playerId, exitProtect);
            if (HumveeNet.IsOnlineSession())
                HumveeMultiplayer.Instance?.BroadcastExitProtect(playerId, exitProtect);

            // Local state clears first so new input/seat prompts do not race the release path.
            _localPlayerSeated     = false;
            _localPlayerSeatIndex  = -1;
            if (Active == this)
                Active = null;

            // Seat index and id were captured before the fields were cleared, because the
            // coroutine still needs them once _localPlayerSeatIndex is -1.
            StartCoroutine(ExitSequence(player, seatToRelease, playerId));
        }

        /// <summary>
        /// Frame 0, run inside StartCoroutine up to the first yield: door sound, unpose, show the
        /// body, unmute, place beside the vehicle. Frame 1: release the seat entry, broadcast it,
        /// wait for the next physics step. Then colliders and physics are restored, the player
        /// stands, and fall state is reset over two more frames before the collider, physics and
        /// rigidbody settings are asserted again. The finally clears BlockDetach and _isExiting
        /// whether the sequence ends or throws.
        /// </summary>
        private IEnumerator ExitSequence(Player player, int seatIndex, long playerId)
        {
            try
            {
                DoorAudio?.PlayClose();
                if (HumveeNet.IsOnlineSession())
                    HumveeMultiplayer.Instance?.BroadcastEvent(_ownerId, HumveeNetEvent.DoorClose);

                // Dismount immediately; the seat occupant is released on the next frame.
                HumveePlayerUtil.SetSeatedPose(player, false);
                HumveePlayerUtil.SetPlayerBodyVisible(player, true);
                HumveeSeatedAudioMute.Restore(player);
                PlacePlayerBesideVehicle(player, seatIndex);
                HumveePlayerUtil.ResetFallState(player);
                // The seat stays listed during this frame, which is why IsSeatAvailableForLocal
                // still treats it as the local player's.
                yield return null;

                ReleaseLocalSeat(seatIndex, player);
                if (HumveeNet.IsOnlineSession())
                    HumveeMultiplayer.Instance?.BroadcastSeat(_ownerId, seatIndex, playerId, false);
                yield return new WaitForFixedUpdate();
                HumveePlayerUtil.ResetFallState(player);
                HumveePlayerUtil.SetCollidersEnabled(player, true);
                HumveePlayerUtil.SetPlayerPhysicsLocked(player, false);
                HumveePlayerUtil.ForceStandUp(player);
                HumveePlayerUtil.ResetFallState(player);
                for (int i = 0; i < 2; i++)
                {
                    HumveePlayerUtil.ResetFallState(player);
                    yield return null;
                }
                HumveePlayerUtil.SetPlayerPhysicsLocked(player, false);
                HumveePlayerUtil.SetCollidersEnabled(player, true);
                var body = HumveePlayerUtil.GetBody(player);
                // As the last step the rigidbody is made dynamic again with gravity on.
                if (body != null) { body.isKinematic = false; body.useGravity = true; }
            }
            finally
            {
                BlockDetach = false;
                _isExiting = false;
            }
        }

        /// <summary>
        /// Routes a death to the vehicle the local player sits in; nothing happens when the player
        /// is not seated anywhere.
        /// </summary>
        internal static void HandlePlayerDeath(Player player)
        {
            Active?.OnPlayerDeath(player);
        }

        /// <summary>
        /// Shared cleanup for death, an invalid seat and forced exits: it releases and broadcasts
        /// the seat while the index is still set, clears the local flags, BlockDetach and this
        /// player's exit protection, stabilizes the vehicle, and restores pose, visibility, audio,
        /// colliders and physics. The player is not moved here.
        /// </summary>
        private void OnPlayerDeath(Player player)
        {
            if (_localPlayerSeated && _localPlayerSeatIndex >= 0)
            {
                ReleaseLocalSeat(_localPlayerSeatIndex, player);
                // The broadcast uses _localPlayerSeatIndex before it is reset below.
                if (player != null && HumveeNet.IsOnlineSession())
                    HumveeMultiplayer.Instance?.BroadcastSeat(_ownerId, _localPlayerSeatIndex, player.GetPlayerID(), false);
            }

            _localPlayerSeated = false;
            _localPlayerSeatIndex = -1;
            BlockDetach = false;
            _isExiting = false;
            if (player != null)
                ClearExitProtectionFor(player.GetPlayerID());

            if (Active == this)
                Active = null;

            _controller?.StabilizeAfterPlayerDeath();

            if (player != null)
            {
                HumveePlayerUtil.SetSeatedPose(player, false);
                HumveePlayerUtil.SetPlayerBodyVisible(player, true);
                HumveeSeatedAudioMute.Restore(player);
                HumveePlayerUtil.SetCollidersEnabled(player, true);
                HumveePlayerUtil.SetPlayerPhysicsLocked(player, false);
                HumveePlayerUtil.ForceStandUp(player);
            }
        }

        /// <summary>
        /// Used when a remote claim takes the local player's seat: the death cleanup runs first,
        /// then the player is placed beside the vehicle root, because -1 selects no seat.
        /// </summary>
        private void ForceExit(Player player)
        {
            OnPlayerDeath(player);
            PlacePlayerBesideVehicle(player, -1);
        }

        /// <summary>
        /// Works out a dismount spot from the seat anchor, or the vehicle root for -1 or a bad
        /// index: pushed outward, nudged along travel, cleared of the hull and snapped to ground,
        /// then set together with the facing directly on the player.
        /// </summary>
        private void PlacePlayerBesideVehicle(Player player, int seatIndex)
        {
            Vector3 seatPos = transform.position;
            if (seatIndex >= 0 && seatIndex < _seatPoints.Length && _seatPoints[seatIndex] != null)
                seatPos = _seatPoints[seatIndex].position;

            var body = _controller != null
                ? _controller.GetComponent<Rigidbody>()
                : GetComponent<Rigidbody>();

            Vector3 velocity = body != null ? body.linearVelocity : Vector3.zero;
            velocity.y = 0f;
            float speed = velocity.magnitude;
            float displaySpeedKmh = _controller != null ? _controller.SpeedKmh : (speed * 3.6f);

            Vector3 awayFromSeat = seatPos - transform.position;
            awayFromSeat.y = 0f;

            bool rearBoardingSeat = seatIndex >= 2 && RearSeatsBoardFromStern();
            bool driverSide = seatIndex >= 0 && _isDriverSeat != null && seatIndex < _isDriverSeat.Length && _isDriverSeat[seatIndex];

            // Outward direction: MTVR asks its setup helper. Other front seats go from the vehicle
            // centre through the seat, or, when the seat sits at the centre, to +right for a
            // non-driver and -right for a driver. Stern-boarded rear seats go straight back.
            Vector3 outward;
            if (MtvRConfig.IsMtvR(_vehicleId))
            {
                outward = MtvRVehicleSetup.GetExitLateral(
                    transform,
                    seatPos,
                    seatIndex,
                    driverSide);
            }
            else if (!rearBoardingSeat)
            {
                outward = awayFromSeat.sqrMagnitude > 0.01f
                    ? awayFromSeat.normalized
                    : (!driverSide ? transform.right : -transform.right);
            }
            else
            {
                outward = -transform.forward;
                outward.y = 0f;
                if (outward.sqrMagnitude < 0.01f)
                {
                    outward = awayFromSeat.sqrMagnitude > 0.01f
                        ? awayFromSeat.normalized
                        : -transform.forward;
                }
                else
                {
                    outward.Normalize();
                }
            }

            // Bias dismount along the direction of travel so exits on a moving vehicle do not clip the body.
            if (speed > 2f)
            {
                // Above 2 m/s the direction bends 35% toward the side of travel that matches
                // outward; Cross(up, v) is horizontal and at right angles to the velocity, and it
                // is flipped when it points against outward.
                Vector3 lateralKick = Vector3.Cross(Vector3.up, velocity.normalized);
                if (lateralKick.sqrMagnitude < 0.01f)
                    lateralKick = outward;
                if (Vector3.Dot(lateralKick, outward) < 0f)
                    lateralKick = -lateralKick;
                outward = (outward + lateralKick * 0.35f).normalized;
            }

            // Distance grows with speed: 2.4 plus 0.04 per km/h, with at most 2.5 extra, so 40
            // km/h gives 4.0 and 100 km/h gives 4.9; the spot starts 0.35 above seat height.
            float distOut = 2.4f + Mathf.Min(displaySpeedKmh * 0.04f, 2.5f);
            float extraHeight = 0.35f;
            if (MtvRConfig.IsMtvR(_vehicleId))
            {
                distOut = MtvRConfig.ExitSideDistance + Mathf.Min(displaySpeedKmh * 0.04f, 2.5f);
                extraHeight = MtvRConfig.ExitUp;
                if (seatIndex >= 2)
                    distOut += MtvRConfig.ExitRearExtra;
            }
            Vector3 exitPos = seatPos + outward * distOut + Vector3.up * extraHeight;
            // Above 1 m/s the spot also moves ahead along travel by 0.12 s worth of motion, capped
            // at 1.2: 5 m/s adds 0.6 and 20 m/s adds 1.2.
            if (speed > 1f)
                exitPos += velocity.normalized * Mathf.Min(speed * 0.12f, 1.2f);
            // Each pass pushes the point out of the hull (MTVR only) and then snaps it down to
            // ground, and the pair runs twice.
            exitPos = PushExitClearOfHull(exitPos, outward, seatIndex);
            exitPos = SnapExitToGround(exitPos);
            exitPos = PushExitClearOfHull(exitPos, outward, seatIndex);
            exitPos = SnapExitToGround(exitPos);

            // Faces the travel direction when moving faster than 2 m/s, otherwise the vehicle's
            // forward.
            Vector3 faceDir = speed > 2f ? velocity.normalized : transform.forward;
            faceDir.y = 0f;
            if (faceDir.sqrMagnitude < 0.01f)
                faceDir = transform.forward;
            Quaternion exitRot = Quaternion.LookRotation(faceDir.normalized, Vector3.up);

            HumveePlayerUtil.SetTransformDirect(player, exitPos, exitRot);
        }

        /// <summary>Drop exit point to terrain/props so the player doesn't start high or frozen on the hull.</summary>
        private Vector3 SnapExitToGround(Vector3 exitPos)
        {
            // The ray starts 4 above the point and reaches 12 below it (12 above and 16 below for
            // MTVR), and it hits non-trigger colliders on every layer.
            float skyOffset = MtvRConfig.IsMtvR(_vehicleId) ? 12f : 4f;
            float rayLength = MtvRConfig.IsMtvR(_vehicleId) ? 28f : 16f;
            RaycastHit[] hits = Physics.RaycastAll(
                exitPos + Vector3.up * skyOffset,
                Vector3.down,
                rayLength,
                ~0,
                QueryTriggerInteraction.Ignore);
            if (hits == null || hits.Length == 0)
                return exitPos;

            // RaycastAll results come in no set order, so they are sorted nearest first. The
            // vehicle's own colliders and surfaces whose normal has y below 0.35 (steeper than
            // about 70 degrees) are passed over, and the point lands 0.15 above the first
            // remaining hit; with no usable hit the height is kept.
            Array.Sort(hits, delegate(RaycastHit a, RaycastHit b) { return a.distance.CompareTo(b.distance); });
            for (int i = 0; i < hits.Length; i++)
            {
                var col = hits[i].collider;
                if (col == null || col.transform.IsChildOf(transform) || col.transform == transform)
                    continue;
                if (hits[i].normal.y < 0.35f)
                    continue; // skip walls/ramps
                exitPos.y = hits[i].point.y + 0.15f;
                return exitPos;
            }
            return exitPos;
        }

        /// <summary>MTVR: nudge the exit point away from any hull overlap.</summary>
        private Vector3 PushExitClearOfHull(Vector3 exitPos, Vector3 side, int seatIndex)
        {
            // Makes up to six attempts: if any enabled, solid, non-wheel collider of this vehicle
            // lies within ExitClearRadius of the point, the point moves one ExitPushStep sideways
            // and 0.12 up and is tested again.
            if (!MtvRConfig.IsMtvR(_vehicleId))
                return exitPos;
            Collider[] colliders = GetComponentsInChildren<Collider>(true);
            for (int attempt = 0; attempt < 6; attempt++)
            {
                bool overlapping = false;
                foreach (Collider col in colliders)
                {
                    if (col == null || !col.enabled || col.isTrigger)
                        continue;
                    if (col is WheelCollider)
                        continue;
                    Vector3 closest = col.ClosestPoint(exitPos);
                    if ((closest - exitPos).sqrMagnitude < MtvRConfig.ExitClearRadius * MtvRConfig.ExitClearRadius)
                    {
                        overlapping = true;
                        break;
                    }
                }
                if (!overlapping)
                    break;
                Vector3 push = side;
                push.y = 0f;
                if (push.sqrMagnitude < 0.01f)
                    push = transform.right;
                else
                    push.Normalize();
                exitPos += push * MtvRConfig.ExitPushStep + Vector3.up * 0.12f;
            }
            return exitPos;
        }

        /// <summary>
        /// Delegates to HumveePlayerUtil.SyncPositionOnly and leaves rotation alone.
        /// </summary>
        private static void SyncPlayerToSeat(Player player, Vector3 position)
        {
            HumveePlayerUtil.SyncPositionOnly(player, position);
        }

        // Clear self only if still listed; a remote claim may already hold the slot.
        private void ReleaseLocalSeat(int seatIndex, Player player)
        {
            // Ignored for a bad index or a null player; otherwise it clears the entry only while
            // it still holds this player's id.
            if (!IsValidSeat(seatIndex) || player == null) return;
            if (_seatOccupants[seatIndex] == player.GetPlayerID())
                WriteOccupant(seatIndex, 0);
        }

        /// <summary>
        /// Follows HandleNotSeated's order for prompts, and while seated only the crew roster is
        /// drawn. When no free seat is in reach but a taken one is, it shows the occupied message
        /// instead of nothing.
        /// </summary>
        private void OnGUI()
        {
            Player player = Player.m_localPlayer;
            if (player == null || _seatPoints == null)
            {
                return;
            }

            if (_localPlayerSeated)
            {
                DrawCrewRoster();
                return;
            }

            if (IsTrunkPromptDominant(player))
                return;

            if (HumveeDestructible.IsHammerEquipped(player)
                && HumveeDestructible.IsPlayerLookingAt(transform, player, 5f))
            {
                DrawPrompt("Hammer — [E] Dismantle");
                return;
            }

            int nearestSeat = FindNearestAvailableSeat(player.transform.position);
            if (nearestSeat < 0)
            {
                if (HasAnySeatInRange(player.transform.position))
                    DrawPrompt("Seat occupied");
                return;
            }

            DrawPrompt(_seatLabels[nearestSeat]);
        }

        /// <summary>
        /// The panel is 220 wide, with a 28 header plus 20 per seat, so four seats give 108. It
        /// sits left of a centred 498-wide area, 17 above the bottom: on a 1920-wide screen x is
        /// (1920 - 498) / 2 - 220 - 18 = 473, and it is never less than 14.
        /// </summary>
        private void DrawCrewRoster()
        {
            if (_seatRoles == null || _seatOccupants == null) return;
            EnsureCrewStyle();

            const float w = 220f;
            const float rowH = 20f;
            float totalH = 28f + _seatOccupants.Length * rowH;
            const float hudW = 498f;
            float cx = (Screen.width - hudW) * 0.5f;
            var box = new Rect(Mathf.Max(14f, cx - w - 18f), Screen.height - totalH - 17f, w, totalH);

            // A black frame 3 wider on each side is drawn first, then a dark translucent panel
            // over it; GUI.color goes back to white before any text.
            GUI.color = Color.black;
            GUI.DrawTexture(new Rect(box.x - 3f, box.y - 3f, box.width + 6f, box.height + 6f), Texture2D.whiteTexture);
            GUI.color = new Color(0.06f, 0.07f, 0.06f, 0.88f);
            GUI.DrawTexture(box, Texture2D.whiteTexture);
            GUI.color = Color.white;

            float y = box.y + 6f;
            _crewTitle.normal.textColor = new Color(0.92f, 0.9f, 0.78f, 1f);
            GUI.Label(new Rect(box.x + 8f, y, box.width - 16f, 18f), "CREW", _crewTitle);
            y += 20f;

            for (int i = 0; i < _seatOccupants.Length; i++)
            {
                string role = CrewRoleLabel(i);
                // An empty seat shows a dash; an occupant not currently loaded shows their numeric
                // id.
                string name = "—";
                long occ = _seatOccupants[i];
                if (occ != 0)
                {
                    Player p = FindPlayerById(occ);
                    name = p != null ? p.GetPlayerName() : occ.ToString();
                }

                // The local player's own row is drawn in yellow.
                bool self = occ != 0 && Player.m_localPlayer != null
                    && occ == Player.m_localPlayer.GetPlayerID();
                _crewBody.normal.textColor = self
                    ? new Color(0.95f, 0.86f, 0.22f, 1f)
                    : new Color(0.78f, 0.8f, 0.7f, 1f);
                GUI.Label(new Rect(box.x + 8f, y, box.width - 16f, rowH), role + "  " + name, _crewBody);
                y += rowH;
            }
        }

        /// <summary>
        /// C-130 driver and commander seats read PILOT and COPILOT; an out-of-range index reads
        /// SEAT.
        /// </summary>
        private string CrewRoleLabel(int i)
        {
            if (_seatRoles == null || i < 0 || i >= _seatRoles.Length) return "SEAT";
            switch (_seatRoles[i])
            {
                case VehicleSeatRole.Driver:
                    return C130Config.IsC130(_vehicleId) ? "PILOT" : "DRIVER";
                case VehicleSeatRole.Gunner:
                    return "GUNNER";
                case VehicleSeatRole.Commander:
                    return C130Config.IsC130(_vehicleId) ? "COPILOT" : "COMMANDER";
                default:
                    return "PASSENGER";
            }
        }

        /// <summary>
        /// Styles copy GUI.skin.label, which Unity only allows inside OnGUI, so they are made on
        /// the first roster draw rather than in Awake.
        /// </summary>
        private void EnsureCrewStyle()
        {
            if (_crewTitle != null) return;
            _crewTitle = new GUIStyle(GUI.skin.label) { fontSize = 13, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleLeft };
            _crewBody = new GUIStyle(GUI.skin.label) { fontSize = 12, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleLeft };
        }

        /// <summary>
        /// Whether any seat, free or taken, is in reach; it only decides whether the occupied
        /// prompt appears.
        /// </summary>
        private bool HasAnySeatInRange(Vector3 pos)
        {
            if (_seatPoints == null) return false;
            for (int i = 0; i < _seatPoints.Length; i++)
            {
                if (_seatPoints[i] != null && IsWithinSeatReach(pos, _seatPoints[i].position, i))
                    return true;
            }
            return false;
        }

        private void DrawPrompt(string text)
        {
            HumveeInteractPrompt.Draw(text, -1f);
        }

        /// <summary>
        /// Passenger is the zero value and the fallback GetLocalSeatRole returns.
        /// </summary>
        internal enum VehicleSeatRole
        {
            Passenger = 0,
            Driver = 1,
            Gunner = 2,
            Commander = 3
        }

        /// <summary>
        /// Layout entry consumed by Initialize; Pos is in the vehicle's local space.
        /// </summary>
        private struct SeatDef
        {
            public string Name;
            public string Label;
            public bool   IsDriver;
            public VehicleSeatRole Role;
            public Vector3 Pos;

            /// <summary>
            /// Bool form: true gives the Driver role and false gives Passenger.
            /// </summary>
            public SeatDef(string name, string label, bool isDriver, Vector3 pos)
            {
                Name     = name;
                Label    = label;
                IsDriver = isDriver;
                Pos      = pos;
                Role     = isDriver ? VehicleSeatRole.Driver : VehicleSeatRole.Passenger;
            }

            /// <summary>
            /// Role form keeps IsDriver in step with the role: only Driver sets it, so gunner and
            /// commander seats are never driver seats.
            /// </summary>
            public SeatDef(string name, string label, VehicleSeatRole role, Vector3 pos)
            {
                Name = name;
                Label = label;
                Role = role;
                Pos = pos;
                IsDriver = role == VehicleSeatRole.Driver;
            }
        }
    }
}
