/*
 * Runs a vehicle's turret with two weapons and its smoke launchers as a Unity component.
 * Initialize moves the vehicle's model parts under new yaw, pitch and spin nodes and two smoke
 * hinges. Each frame, Update reads gunner or commander input, fires, reloads and poses those
 * nodes. A local shot spawns a tracer or rocket visual, then applies damage directly (offline or
 * on the server) or broadcasts the shot to peers. ApplyRemote, NotifyRemoteShot and
 * ApplyNetworkedShot replay the pose, the effects and the damage for a gunner on another machine,
 * and _pendingRocket carries a rocket visual from the notify call to the later networked shot that
 * arms it. The static ApplyLocalCamera places the game camera at the gunner or commander station
 * and puts the saved field of view back when the player leaves.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace HmmwvMod
{
    internal class LavAdTurret : MonoBehaviour
    {
        /// <summary>
        /// Supplies Seating and OwnerId; when it is null, seat lookups fall back to a HumveeSeating
        /// on this same GameObject.
        /// </summary>
        private HumveeVehicleController _controller;
        private Transform _turret;
        private Transform _gun;
        private Transform _missiles;
        private Transform _smokeMesh;
        private Transform _smokeL;
        private Transform _smokeR;
        /// <summary>
        /// Recoil amount from 0 to 1 for the smoke hinges; a volley sets it to 1 and ApplySmokeKick
        /// decays it at 2.4 per second, so the hinges settle in about 0.42 s.
        /// </summary>
        private float _smokeKick;
        /// <summary>
        /// Local rotations the hinges had when they were created; ApplySmokeKick applies the kick
        /// on top of them, so the kick never builds up.
        /// </summary>
        private Quaternion _smokeLRest = Quaternion.identity;
        private Quaternion _smokeRRest = Quaternion.identity;
        /// <summary>
        /// Node created by BindPitchHinge that holds the gun; ApplyPose sets its world rotation
        /// from _pitch every frame.
        /// </summary>
        private Transform _pitchNode;
        /// <summary>
        /// Node created by BindGunSpin that turns around its local +Z axis; GetMuzzle also uses its
        /// forward as the barrel direction.
        /// </summary>
        private Transform _spinNode;
        /// <summary>
        /// Distance from the spin node to the front of the gun bounds along the barrel, clamped to
        /// 0.45..2.4 in BindGunSpin; GetMuzzle adds 0.08 to it to place the muzzle point.
        /// </summary>
        private float _gauMuzzleAlong = 1.05f;
        private Quaternion _turretRest = Quaternion.identity;
        private Quaternion _pitchRest = Quaternion.identity;
        /// <summary>
        /// Local axes found by DetectLocalAxis while binding; each is a signed unit axis such as
        /// (0, -1, 0).
        /// </summary>
        private Vector3 _yawLocal = Vector3.up;
        private Vector3 _pitchLocal = Vector3.right;
        private Quaternion _spinRest = Quaternion.identity;
        private Vector3 _spinLocal = Vector3.forward;
        /// <summary>
        /// Barrel direction in the local space of _gun (or of the pitch node when there is no gun);
        /// TryBarrelMetrics turns it back into a world direction.
        /// </summary>
        private Vector3 _barrelLocal = Vector3.forward;
        /// <summary>
        /// Turret heading in degrees, measured from the hull's flattened forward and kept within
        /// -180..180 by TickTraverse.
        /// </summary>
        private float _yaw;
        /// <summary>
        /// Barrel elevation in degrees, where positive raises the muzzle; 2 is also the value
        /// PickPitchSignRaiseMuzzle restores after it tests the pose.
        /// </summary>
        private float _pitch = 2f;
        /// <summary>
        /// 0 selects the spinning gun and 1 the missiles; index 2 appears only in network messages,
        /// where it marks a smoke canister.
        /// </summary>
        private int _weaponIndex;
        private int _gauAmmo = LavAdConfig.GauReadyAmmo;
        private int _stingerAmmo = LavAdConfig.StingerReadyAmmo;
        private int _smokeAmmo = LavAdConfig.SmokeGrenadeCount;
        private bool _scope;
        /// <summary>
        /// Shared by both weapons, so switching weapons does not let a shot skip the remaining
        /// interval.
        /// </summary>
        private float _nextFire;
        /// <summary>
        /// Next time a turret pose may be broadcast; Update spaces sends 0.05 s apart, so at most
        /// 20 go out per second.
        /// </summary>
        private float _nextTurretSend;
        /// <summary>
        /// Current spin speed in degrees per second; TickSpin moves it toward its target rather
        /// than jumping.
        /// </summary>
        private float _spinRate;
        private float _spinAngle;
        /// <summary>
        /// Alternates between 0 and 1 on each GetMissileMuzzle call, so missiles leave from left
        /// and right in turn.
        /// </summary>
        private int _stingerSide;
        private Light _muzzleFlash;
        private float _flashUntil;
        /// <summary>
        /// Time at which the magazine refills; 0 means no reload is pending, and TickReload treats
        /// any value up to 0.01 as unset.
        /// </summary>
        private float _gauReloadUntil;
        private float _stingerReloadUntil;
        /// <summary>
        /// Earliest Time.time at which another smoke volley may fire.
        /// </summary>
        private float _smokeReady;
        private int _smokeSide;
        /// <summary>
        /// Rocket visual spawned by the most recent SpawnRocketVisual call; ApplyNetworkedShot arms
        /// it and clears the slot.
        /// </summary>
        private LavAdRocketVisual _pendingRocket;
        /// <summary>
        /// Commander look state, kept apart from the gun's _yaw and _pitch so the commander can
        /// look around without moving the turret.
        /// </summary>
        private float _cmdYaw;
        private float _cmdPitch;
        private bool _cmdScope;
        /// <summary>
        /// Camera values saved before the first override; -1 means nothing saved, and RestoreFov
        /// writes back only a field of view above 5 and a near plane above 0.01.
        /// </summary>
        private static float _savedFov = -1f;
        private static float _savedNear = -1f;
        /// <summary>
        /// Filled lazily by Audio().
        /// </summary>
        private GunnerAudio _gunnerAudio;
        /// <summary>
        /// Model children that are moved under the yaw node, so they turn with the turret.
        /// </summary>
        private static readonly string[] StationPartNames =
        {
            "Object_2", "Object_3", "Object_5", "Object_6", "Object_7",
            "Object_9", "Object_30", "Object_31", "Object_32", "Object_33",
            "Object_34", "Object_35", "Object_36"
        };

        /// <summary>
        /// Model children that are moved under the spin node, so they rotate with the barrels.
        /// </summary>
        private static readonly string[] GauBitNames =
        {
            "Object_3", "Object_36"
        };

        internal int WeaponIndex => _weaponIndex;

        internal bool ScopeOpen => _scope;

        /// <summary>
        /// Builds the node hierarchy in a fixed order. _barrelLocal is detected before the pitch
        /// hinge, because BindPitchHinge measures the barrel through it. BindGunSpin may parent
        /// under the pitch node. AlignBarrelToHull needs the spin node. BindSmokeBanks needs the
        /// yaw node. Every part is searched under the visual root first and under the hull second.
        /// </summary>
        internal void Initialize(HumveeVehicleController controller, Transform visual)
        {
            _controller = controller;
            Transform root = visual != null ? visual : transform;
            Transform hull = controller != null ? controller.transform : transform;

            Transform basket = LavAdVehicleSetup.FindChildByName(root, "Object_5") ??
                               LavAdVehicleSetup.FindChildByName(hull, "Object_5");
            _gun = LavAdVehicleSetup.FindChildByName(root, "Object_36") ??
                   LavAdVehicleSetup.FindChildByName(hull, "Object_36");
            _missiles = LavAdVehicleSetup.FindChildByName(root, "Object_35") ??
                        LavAdVehicleSetup.FindChildByName(hull, "Object_35");
            _smokeMesh = LavAdVehicleSetup.FindChildByName(root, "Object_2") ??
                         LavAdVehicleSetup.FindChildByName(hull, "Object_2");

            // Without the basket part no yaw node is made, _turret stays null, and ApplyPose
            // leaves heading alone while still posing the pitch node.
            if (basket != null)
            {
                Transform yaw = new GameObject("lavad_turret_yaw").transform;
                Transform parent = basket.parent != null ? basket.parent : hull;
                yaw.SetParent(parent, false);
                // The node goes at the basket's mesh center with its hull-space x set to zero, so
                // the turret pivots on the hull centerline. For example, a hull-local center of
                // (0.3, 1.8, -0.5) becomes (0, 1.8, -0.5).
                Vector3 turretCenter = MeshWorldCenter(basket);
                Vector3 localCenter = hull.InverseTransformPoint(turretCenter);
                localCenter.x = 0f;
                yaw.position = hull.TransformPoint(localCenter);
                // Facing hull forward here means _yaw = 0 points the turret straight ahead.
                yaw.rotation = Quaternion.LookRotation(hull.forward, hull.up);
                // worldPositionStays is true, so the basket keeps its place on screen while it
                // changes parent.
                basket.SetParent(yaw, true);

                AttachStationParts(root, yaw, basket);
                _turret = yaw;
                _turretRest = yaw.localRotation;
                _yawLocal = DetectLocalAxis(yaw, hull.up);
            }

            _barrelLocal = DetectBarrelLocal();
            BindPitchHinge();
            BindGunSpin();
            AlignBarrelToHull();
            BindSmokeBanks();

            Plugin.Log.LogInfo("LAV-AD turret: yaw=" + (_turret != null ? _turret.name : "none") +
                               " gun=" + (_gun != null ? _gun.name : "none") +
                               " missiles=" + (_missiles != null ? _missiles.name : "none") +
                               " smoke=" + (_smokeMesh != null ? _smokeMesh.name : "none"));
        }

        /// <summary>
        /// Returns at once on the local gunner's own machine, so incoming echoes of its pose do not
        /// fight local input. Any weapon index other than 1 becomes 0, so a smoke index of 2 shows
        /// the gun selected. The last two parameters are not read.
        /// </summary>
        internal void ApplyRemote(float yaw, float pitch, int weaponIndex, bool stab, bool lead)
        {
            if (IsLocalGunner())
            {
                return;
            }

            _yaw = yaw;
            _pitch = pitch;
            _weaponIndex = weaponIndex == 1 ? 1 : 0;
            ApplyPose();
        }

        /// <summary>
        /// Plays only the visual and sound side of another gunner's shot: a smoke canister for
        /// index 2, a rocket visual kept in _pendingRocket for index 1, and otherwise a tracer,
        /// flash and gun effects. Setting _spinRate makes the barrels jump to full speed; TickSpin
        /// then winds them down because no local trigger is held.
        /// </summary>
        internal void NotifyRemoteShot(Vector3 origin, Vector3 dir, int weaponIndex)
        {
            if (weaponIndex == 2)
            {
                VehicleGunFx.LaunchSmokeCanister(origin, dir, false);
                return;
            }
            if (weaponIndex == 1)
            {
                _pendingRocket = SpawnRocketVisual(origin, dir);
                Audio().PlayLavSecond(origin);
                return;
            }
            SpawnTracer(origin, dir, GunRoundSize.Cannon25, LavAdConfig.GauRange);
            PulseFlash();
            PlayGunFx();
            _spinRate = LavAdConfig.GauSpinDegPerSec;
        }

        /// <summary>
        /// Applies the damage side of a networked shot. Smoke does no damage here. For a missile,
        /// the visual left by NotifyRemoteShot is armed when there is one; otherwise a new visual
        /// is spawned and armed. A gun shot goes through the same hitscan as a local shot.
        /// </summary>
        internal void ApplyNetworkedShot(Vector3 origin, Vector3 dir, int weaponIndex, Player attacker)
        {
            if (weaponIndex == 2)
            {
                return;
            }
            if (weaponIndex == 1)
            {
                if (_pendingRocket != null)
                {
                    _pendingRocket.Arm(this, attacker);
                    _pendingRocket = null;
                }
                else
                {
                    SpawnRocketVisual(origin, dir)?.Arm(this, attacker);
                }
                return;
            }
            ApplyHitscan(origin, dir, LavAdConfig.GauRange, LavAdConfig.GauDamage, attacker, LavAdConfig.GauHitRadius);
        }

        /// <summary>
        /// Seat roles are resolved every frame, so switching seats takes effect at once.
        /// </summary>
        private void Update()
        {
            HumveeSeating seat = _controller != null ? _controller.Seating : GetComponent<HumveeSeating>();
            bool isGunner = seat != null && seat.IsLocalPlayerGunner();
            bool isCommander = seat != null && seat.IsLocalPlayerCommander();

            // Runs whatever the seat, so a reload started while gunning keeps counting after the
            // player leaves the seat.
            TickReload();
            if (isGunner)
            {
                TickCrewInput();
                TickTraverse();
                TickFire();
            }
            else if (isCommander)
            {
                TickCommanderLook();
            }
            else
            {
                // Leaving both crew seats closes both scopes, so the next entry starts unzoomed.
                _scope = false;
                _cmdScope = false;
            }

            if (isGunner)
            {
                TickSmoke();
            }

            // Spin and pose run for every client, so machines that get poses through ApplyRemote
            // also move the turret each frame.
            TickSpin();
            ApplyPose();
            Audio().TickTraverse(_yaw, _pitch);

            // Ends the muzzle flash that PulseFlash started about 0.03 s earlier.
            if (_muzzleFlash != null && Time.time > _flashUntil)
            {
                _muzzleFlash.enabled = false;
            }

            // Only the local gunner broadcasts, and only in an online session.
            if (isGunner && _controller != null && HumveeNet.IsOnlineSession() && Time.time >= _nextTurretSend)
            {
                _nextTurretSend = Time.time + 0.05f;
                HumveeMultiplayer.Instance?.BroadcastTurret(_controller.OwnerId, _yaw, _pitch, _weaponIndex, false, false);
            }
        }

        /// <summary>
        /// While the trunk GUI or garage menu is open, keys are left to that UI. C swaps between
        /// the two weapons and Z toggles the scope.
        /// </summary>
        private void TickCrewInput()
        {
            if (HumveeTrunk.IsLocalGuiOpen)
            {
                return;
            }
            if (HumveeGarageMenu.Instance != null && HumveeGarageMenu.Instance.IsOpen)
            {
                return;
            }
            if (Input.GetKeyDown(KeyCode.C))
            {
                _weaponIndex = _weaponIndex == 0 ? 1 : 0;
            }
            if (Input.GetKeyDown(KeyCode.Z))
            {
                _scope = !_scope;
            }
        }

        /// <summary>
        /// Each gate returns early. A rebind in the HUD takes the key press, and an empty launcher
        /// or the cooldown blocks firing.
        /// </summary>
        private void TickSmoke()
        {
            if (HumveeTrunk.IsLocalGuiOpen)
            {
                return;
            }
            if (HumveeGarageMenu.Instance != null && HumveeGarageMenu.Instance.IsOpen)
            {
                return;
            }
            if (LavAdGunnerHud.IsRebindingSmoke)
            {
                return;
            }
            if (!Plugin.SmokeGrenadePressed())
            {
                return;
            }
            if (_smokeAmmo <= 0)
            {
                return;
            }
            if (Time.time < _smokeReady)
            {
                return;
            }

            // Fires two canisters when two or more remain, otherwise one. With 3 left, the first
            // press fires 2 and leaves 1, and the next press fires the last one.
            int n = _smokeAmmo >= 2 ? 2 : 1;
            _smokeAmmo -= n;
            _smokeReady = Time.time + LavAdConfig.SmokeGrenadeCooldown;
            _smokeKick = 1f;
            FireSmokeLocal(n);
        }

        /// <summary>
        /// Max(1, count) means a count of zero or less still launches one canister. Each canister
        /// is broadcast with weapon index 2, and shooter id 0 when there is no local player.
        /// </summary>
        private void FireSmokeLocal(int count = 1)
        {
            int c = Mathf.Max(1, count);
            for (int i = 0; i < c; i++)
            {
                Vector3 o;
                Vector3 d;
                TrySmokeTube(out o, out d);
                VehicleGunFx.LaunchSmokeCanister(o, d, false);
                if (HumveeNet.IsOnlineSession() && _controller != null)
                {
                    long shooterId = Player.m_localPlayer != null ? Player.m_localPlayer.GetPlayerID() : 0L;
                    HumveeMultiplayer.Instance?.BroadcastGunFire(_controller.OwnerId, o, d, 2, shooterId);
                }
            }
        }

        /// <summary>
        /// Flips _smokeSide on every call, so a two-canister volley comes from the left tube and
        /// then the right. When the chosen hinge is missing it uses whichever hinge exists, and
        /// with neither it builds the origin from fixed offsets around the turret.
        /// </summary>
        private void TrySmokeTube(out Vector3 origin, out Vector3 dir)
        {
            Transform pick = _smokeSide == 0 ? _smokeL : _smokeR;
            if ((object)pick == null)
            {
                pick = _smokeL ?? _smokeR;
            }
            int side = _smokeSide;
            _smokeSide = 1 - _smokeSide;

            if (pick != null)
            {
                // The origin sits 0.1 ahead of the hinge along its firing axis, which
                // MakeSmokeBank aimed outward.
                origin = pick.position + pick.forward * 0.1f;
                dir = pick.forward;
                if (dir.sqrMagnitude < 0.0001f)
                {
                    dir = transform.up;
                }
                else
                {
                    dir.Normalize();
                }
                return;
            }

            // Side 0 is left (negative right) and side 1 is right, matching the hinge choice
            // above.
            float xSign = side == 0 ? -1f : 1f;
            Vector3 fwd = _turret != null
                ? Vector3.ProjectOnPlane(_turret.forward, transform.up)
                : flattenFwd();
            if (fwd.sqrMagnitude < 0.0001f)
            {
                fwd = flattenFwd();
            }
            else
            {
                fwd.Normalize();
            }
            Vector3 right = _turret != null ? _turret.right : transform.right;
            Vector3 up = transform.up;
            // The fallback launches from 1.55 up, 0.7 to the side and 0.22 forward of the turret
            // pivot. The direction is mostly sideways and up, with a little forward.
            origin = (_turret != null ? _turret.position : transform.position) + up * 1.55f +
                     right * xSign * 0.7f + fwd * 0.22f;
            dir = (up * 0.45f + right * xSign * 0.72f + fwd * 0.28f).normalized;
        }

        /// <summary>
        /// Uses the same mouse math as TickTraverse but writes the commander's own yaw and pitch.
        /// The scope lowers sensitivity to 0.209 degrees per mouse unit.
        /// </summary>
        private void TickCommanderLook()
        {
            if (HumveeTrunk.IsLocalGuiOpen)
            {
                return;
            }
            if (HumveeGarageMenu.Instance != null && HumveeGarageMenu.Instance.IsOpen)
            {
                return;
            }
            if (Input.GetKeyDown(KeyCode.Z))
            {
                _cmdScope = !_cmdScope;
            }

            Vector2 m = ZInput.GetMouseDelta();
            float sens = _cmdScope ? 0.209f : LavAdConfig.CommanderLookSpeed;
            _cmdYaw += m.x * sens;
            _cmdPitch = Mathf.Clamp(_cmdPitch + m.y * sens, LavAdConfig.CommanderPitchMin, LavAdConfig.CommanderPitchMax);
            // Wraps yaw back into range, for example 179 + 3 = 182 becomes -178.
            if (_cmdYaw > 180f)
            {
                _cmdYaw -= 360f;
            }
            if (_cmdYaw < -180f)
            {
                _cmdYaw += 360f;
            }
        }

        /// <summary>
        /// Turns mouse movement into turret degrees. With the scope's 0.2604 sensitivity, a mouse x
        /// delta of 10 adds about 2.6 degrees of yaw. Pitch is clamped to the configured limits,
        /// and yaw wraps as it does for the commander.
        /// </summary>
        private void TickTraverse()
        {
            if (HumveeTrunk.IsLocalGuiOpen)
            {
                return;
            }
            Vector2 m = ZInput.GetMouseDelta();
            float sens = _scope ? 0.2604f : LavAdConfig.TurretYawSpeed;
            _yaw += m.x * sens;
            _pitch = Mathf.Clamp(_pitch + m.y * sens, LavAdConfig.TurretPitchMin, LavAdConfig.TurretPitchMax);
            if (_yaw > 180f)
            {
                _yaw -= 360f;
            }
            if (_yaw < -180f)
            {
                _yaw += 360f;
            }
        }

        /// <summary>
        /// A reload timer starts on the first frame a magazine is empty, and the whole ready load
        /// comes back at once when the timer expires. Resetting the timer to 0 lets the next empty
        /// magazine start a new one.
        /// </summary>
        private void TickReload()
        {
            if (_gauAmmo <= 0)
            {
                if (_gauReloadUntil <= 0.01f)
                {
                    _gauReloadUntil = Time.time + LavAdConfig.WeaponReloadSeconds;
                }
                if (Time.time >= _gauReloadUntil)
                {
                    _gauAmmo = LavAdConfig.GauReadyAmmo;
                    _gauReloadUntil = 0f;
                }
            }
            if (_stingerAmmo <= 0)
            {
                if (_stingerReloadUntil <= 0.01f)
                {
                    _stingerReloadUntil = Time.time + LavAdConfig.WeaponReloadSeconds;
                }
                if (Time.time >= _stingerReloadUntil)
                {
                    _stingerAmmo = LavAdConfig.StingerReadyAmmo;
                    _stingerReloadUntil = 0f;
                }
            }
        }

        /// <summary>
        /// Holding the button fires repeatedly, one shot per interval. The interval is set before
        /// firing, and ammo is taken after the shot.
        /// </summary>
        private void TickFire()
        {
            if (HumveeTrunk.IsLocalGuiOpen)
            {
                return;
            }
            bool fire = Input.GetMouseButton(0) || Input.GetKey(KeyCode.Mouse0);
            if (!fire || Time.time < _nextFire)
            {
                return;
            }

            if (_weaponIndex == 1)
            {
                if (_stingerAmmo <= 0)
                {
                    return;
                }
                _nextFire = Time.time + LavAdConfig.StingerInterval;
                FireMissileLocal();
                _stingerAmmo--;
            }
            else
            {
                if (_gauAmmo <= 0)
                {
                    return;
                }
                _nextFire = Time.time + LavAdConfig.GauInterval;
                _spinRate = LavAdConfig.GauSpinDegPerSec;
                FireGauLocal();
                _gauAmmo--;
            }
        }

        /// <summary>
        /// The spin target is full speed only while the local gunner holds the trigger on the gun
        /// with rounds left; otherwise it is zero. The rate changes by at most 9000 deg/s each
        /// second, so a target of 3600 deg/s would be reached in 0.4 s. The angle is accumulated
        /// and applied on top of the spin node's rest rotation.
        /// </summary>
        private void TickSpin()
        {
            bool firing = IsLocalGunner() && _weaponIndex == 0 && _gauAmmo > 0 &&
                          (Input.GetMouseButton(0) || Input.GetKey(KeyCode.Mouse0));
            float target = firing ? LavAdConfig.GauSpinDegPerSec : 0f;
            _spinRate = Mathf.MoveTowards(_spinRate, target, Time.deltaTime * 9000f);
            if (_spinNode == null)
            {
                return;
            }

            _spinAngle += _spinRate * Time.deltaTime;
            _spinNode.localRotation = _spinRest * Quaternion.AngleAxis(_spinAngle, _spinLocal);
        }

        /// <summary>
        /// Sets world rotations directly from _yaw and _pitch around the hull's current up axis, so
        /// the turret follows the hull as it tilts without adding up rotations from earlier frames.
        /// </summary>
        private void ApplyPose()
        {
            if (_turret != null)
            {
                Vector3 up = transform.up;
                Vector3 d = Quaternion.AngleAxis(_yaw, up) * flattenFwd();
                if (d.sqrMagnitude < 0.0001f)
                {
                    d = flattenFwd();
                }
                _turret.rotation = Quaternion.LookRotation(d, up);
            }

            if (_pitchNode != null)
            {
                // Pitch is built from the turret's heading flattened into the hull plane, and the
                // horizontal axis gunX lies across that heading. Rotating by -_pitch about gunX
                // tilts the aim upward for a positive pitch under Unity's axis conventions.
                Vector3 flat = _turret != null
                    ? Vector3.ProjectOnPlane(_turret.forward, transform.up)
                    : flattenFwd();
                if (flat.sqrMagnitude < 0.0001f)
                {
                    flat = flattenFwd();
                }
                else
                {
                    flat.Normalize();
                }
                Vector3 gunX = Vector3.Cross(transform.up, flat);
                if (gunX.sqrMagnitude < 0.0001f)
                {
                    gunX = transform.right;
                }
                else
                {
                    gunX.Normalize();
                }
                Vector3 aimDir = Quaternion.AngleAxis(-_pitch, gunX) * flat;
                if (aimDir.sqrMagnitude < 0.0001f)
                {
                    aimDir = flat;
                }
                else
                {
                    aimDir.Normalize();
                }
                // The node's second LookRotation vector is taken perpendicular to both gunX and
                // the aim, so the roll stays fixed to the turret axes at any elevation.
                Vector3 nodeUp = Vector3.Cross(gunX, aimDir);
                if (nodeUp.sqrMagnitude < 0.0001f)
                {
                    nodeUp = transform.up;
                }
                else
                {
                    nodeUp.Normalize();
                }
                _pitchNode.rotation = Quaternion.LookRotation(aimDir, nodeUp);
            }

            ApplySmokeKick();
        }

        /// <summary>
        /// Hull forward with its component along hull up removed. If that leaves almost nothing,
        /// the raw forward is returned so callers never get a zero vector.
        /// </summary>
        private Vector3 flattenFwd()
        {
            Vector3 f = Vector3.ProjectOnPlane(transform.forward, transform.up);
            return f.sqrMagnitude > 0.0001f ? f.normalized : transform.forward;
        }

        /// <summary>
        /// The tracer and the damage ray share the origin and direction from GetSightAim. Online,
        /// the shot is broadcast with weapon index 0 and damage is applied here only on the server;
        /// offline, damage is applied here directly.
        /// </summary>
        private void FireGauLocal()
        {
            Vector3 o;
            Vector3 d;
            GetSightAim(out o, out d);
            Player attacker = Player.m_localPlayer;
            SpawnTracer(o, d, GunRoundSize.Cannon25, LavAdConfig.GauRange);
            PulseFlash();
            PlayGunFx();

            if (HumveeNet.IsOnlineSession())
            {
                long shooterId = attacker != null ? attacker.GetPlayerID() : 0L;
                if (_controller != null)
                {
                    HumveeMultiplayer.Instance?.BroadcastGunFire(_controller.OwnerId, o, d, 0, shooterId);
                }
                if (HumveeNet.IsServer())
                {
                    ApplyHitscan(o, d, LavAdConfig.GauRange, LavAdConfig.GauDamage, attacker, LavAdConfig.GauHitRadius);
                }
            }
            else
            {
                ApplyHitscan(o, d, LavAdConfig.GauRange, LavAdConfig.GauDamage, attacker, LavAdConfig.GauHitRadius);
            }
        }

        /// <summary>
        /// Arms the rocket only offline or on the server. Clearing _pendingRocket, which
        /// SpawnRocketVisual has just filled, keeps a later ApplyNetworkedShot from arming this
        /// locally fired rocket.
        /// </summary>
        private void FireMissileLocal()
        {
            Vector3 o;
            Vector3 d;
            GetSightAim(out o, out d);
            Player attacker = Player.m_localPlayer;
            LavAdRocketVisual rocket = SpawnRocketVisual(o, d);
            if (rocket != null && (!HumveeNet.IsOnlineSession() || HumveeNet.IsServer()))
            {
                rocket.Arm(this, attacker);
            }
            _pendingRocket = null;
            Audio().PlayLavSecond(o);

            if (HumveeNet.IsOnlineSession())
            {
                long shooterId = attacker != null ? attacker.GetPlayerID() : 0L;
                if (_controller != null)
                {
                    HumveeMultiplayer.Instance?.BroadcastGunFire(_controller.OwnerId, o, d, 1, shooterId);
                }
            }
        }

        /// <summary>
        /// A sphere cast of the given radius runs first, and a thin ray runs only when the sphere
        /// hits nothing. The results are sorted by distance, and the first collider not on this
        /// vehicle decides the shot. Dead characters, the shooter and this vehicle's occupants are
        /// passed over. A damageable character or destructible takes the hit, and anything else
        /// stops the round without damage.
        /// </summary>
        private void ApplyHitscan(Vector3 origin, Vector3 dir, float range, float damage, Player attacker, float radius)
        {
            if (dir.sqrMagnitude < 0.0001f)
            {
                return;
            }
            dir.Normalize();
            var hits = Physics.SphereCastAll(origin, radius, dir, range, ~0, QueryTriggerInteraction.Ignore);
            if (hits == null || hits.Length == 0)
            {
                hits = Physics.RaycastAll(origin, dir, range, ~0, QueryTriggerInteraction.Ignore);
            }
            if (hits == null || hits.Length == 0)
            {
                return;
            }
            Array.Sort(hits, (a, b) => a.distance.CompareTo(b.distance));

            var seating = _controller != null ? _controller.Seating : GetComponent<HumveeSeating>();
            for (int i = 0; i < hits.Length; i++)
            {
                var col = hits[i].collider;
                if (col == null || col.transform.root == transform.root)
                {
                    continue;
                }
                var ch = col.GetComponentInParent<Character>();
                if (ch != null)
                {
                    if (ch.IsDead() || (attacker != null && ch == attacker) ||
                        (seating != null && seating.OccupiesThisVehicle(ch)))
                    {
                        continue;
                    }
                    // With damage 100, a character takes 100 pierce, 45 generic and 12 blunt.
                    var hit = BuildGunHit(damage, hits[i].point, dir, col, attacker);
                    hit.m_damage.m_pierce = damage;
                    hit.m_damage.m_damage = damage * 0.45f;
                    hit.m_damage.m_blunt = damage * 0.12f;
                    ch.Damage(hit);
                    break;
                }
                var idest = col.GetComponentInParent<IDestructible>();
                if (idest != null)
                {
                    // With damage 100, a destructible takes 100 pierce, 55 chop, 25 pickaxe and 20
                    // blunt.
                    var hit = BuildGunHit(damage, hits[i].point, dir, col, attacker);
                    hit.m_damage.m_pierce = damage;
                    hit.m_damage.m_chop = damage * 0.55f;
                    hit.m_damage.m_pickaxe = damage * 0.25f;
                    hit.m_damage.m_blunt = damage * 0.2f;
                    idest.Damage(hit);
                    break;
                }
                break;
            }
        }

        /// <summary>
        /// Plays the blast light only, with no damage.
        /// </summary>
        internal void PlayStingerBlast(Vector3 point)
        {
            SpawnBlast(point);
        }

        /// <summary>
        /// Blast light plus splash damage at the detonation point.
        /// </summary>
        internal void DetonateStinger(Vector3 point, Player attacker)
        {
            SpawnBlast(point);
            SplashDamage(point, attacker);
        }

        /// <summary>
        /// Puts the blast at the first collider along the path that is not on this vehicle, or at
        /// full missile range when nothing is hit.
        /// </summary>
        private void ApplyMissileHitscan(Vector3 origin, Vector3 dir, Player attacker)
        {
            const float range = LavAdConfig.StingerRange;
            if (dir.sqrMagnitude < 0.0001f)
            {
                return;
            }
            dir.Normalize();
            var hits = Physics.SphereCastAll(origin, LavAdConfig.StingerHitRadius, dir, range, ~0, QueryTriggerInteraction.Ignore);
            Vector3 end = origin + dir * range;
            if (hits != null && hits.Length > 0)
            {
                Array.Sort(hits, (a, b) => a.distance.CompareTo(b.distance));
                for (int i = 0; i < hits.Length; i++)
                {
                    if (hits[i].collider == null || hits[i].collider.transform.root == transform.root)
                    {
                        continue;
                    }
                    end = hits[i].point;
                    break;
                }
            }

            SpawnBlast(end);
            SplashDamage(end, attacker);
        }

        /// <summary>
        /// Damages everything within the splash radius at full strength, with no falloff by
        /// distance. Several colliders can belong to one target, so instance ids in victims make
        /// sure each character or destructible is hit once per blast. The same rules as the gun
        /// decide which characters are passed over.
        /// </summary>
        private void SplashDamage(Vector3 point, Player attacker)
        {
            Collider[] hits = Physics.OverlapSphere(point, LavAdConfig.StingerSplash, ~0, QueryTriggerInteraction.Ignore);
            if (hits == null)
            {
                return;
            }
            var seating = _controller != null ? _controller.Seating : GetComponent<HumveeSeating>();
            var victims = new System.Collections.Generic.HashSet<int>();
            for (int i = 0; i < hits.Length; i++)
            {
                Collider col = hits[i];
                if (col == null || col.transform.root == transform.root)
                {
                    continue;
                }
                var ch = col.GetComponentInParent<Character>();
                if (ch != null)
                {
                    if (ch.IsDead() || (attacker != null && ch == attacker) ||
                        (seating != null && seating.OccupiesThisVehicle(ch)))
                    {
                        continue;
                    }
                    int id = ch.GetInstanceID();
                    if (!victims.Add(id))
                    {
                        continue;
                    }
                    // The hit direction points from the blast to the character. Blunt is the
                    // configured missile damage, with fixed pierce 91 and generic 104 on top.
                    var hit = BuildGunHit(LavAdConfig.StingerDamage, point, (ch.transform.position - point).normalized, col, attacker);
                    hit.m_damage.m_blunt = LavAdConfig.StingerDamage;
                    hit.m_damage.m_pierce = 91f;
                    hit.m_damage.m_damage = 104f;
                    ch.Damage(hit);
                    continue;
                }
                var idest = col.GetComponentInParent<IDestructible>();
                if (idest != null)
                {
                    // The id comes from the destructible's component when it is one; otherwise the
                    // collider's id is used.
                    int id2 = (idest as Component) != null
                        ? ((Component)idest).GetInstanceID()
                        : col.GetInstanceID();
                    if (!victims.Add(id2))
                    {
                        continue;
                    }
                    // Destructibles take their hit direction from the gun's muzzle, and get fixed
                    // chop 182 and pickaxe 104 on top of the configured blunt.
                    var hit = BuildGunHit(LavAdConfig.StingerDamage, point, dirOrForward(point), col, attacker);
                    hit.m_damage.m_blunt = LavAdConfig.StingerDamage;
                    hit.m_damage.m_chop = 182f;
                    hit.m_damage.m_pickaxe = 104f;
                    idest.Damage(hit);
                }
            }
        }

        /// <summary>
        /// Uses the muzzle direction, or hull forward when that direction is near zero.
        /// </summary>
        private Vector3 dirOrForward(Vector3 point)
        {
            GetMuzzle(out _, out Vector3 d);
            return d.sqrMagnitude > 0.0001f ? d : transform.forward;
        }

        /// <summary>
        /// Builds a ranged hit that cannot be dodged or blocked, at tool tier 4. Push force is 12%
        /// of damage, capped at 70; damage 400 gives 48, and damage 1000 gives the cap. The callers
        /// set the damage types afterwards.
        /// </summary>
        private static HitData BuildGunHit(
            float damage,
            Vector3 point,
            Vector3 dir,
            Collider col,
            Player attacker)
        {
            var hit = new HitData();
            hit.m_point = point;
            hit.m_dir = dir;
            hit.m_hitCollider = col;
            hit.m_ranged = true;
            hit.m_dodgeable = false;
            hit.m_blockable = false;
            hit.m_ignorePVP = true;
            hit.m_hitType = HitData.HitType.Turret;
            hit.m_skill = Skills.SkillType.Crossbows;
            hit.m_staggerMultiplier = 1.2f;
            hit.m_pushForce = Mathf.Min(damage * 0.12f, 70f);
            hit.m_toolTier = 4;
            if (attacker != null)
            {
                hit.SetAttacker(attacker);
            }
            return hit;
        }

        /// <summary>
        /// Finds each listed part under scan first and under this object second. It skips the
        /// basket and anything already under yaw, then moves the part under the yaw node keeping
        /// its world pose. The gun, missile and smoke parts found in Initialize follow the same
        /// rule.
        /// </summary>
        private void AttachStationParts(Transform scan, Transform yaw, Transform basket)
        {
            if (scan == null || yaw == null)
            {
                return;
            }
            foreach (var name in StationPartNames)
            {
                Transform t = LavAdVehicleSetup.FindChildByName(scan, name) ??
                              LavAdVehicleSetup.FindChildByName(transform, name);
                if (t == null || t == basket || t.IsChildOf(yaw))
                {
                    continue;
                }
                t.SetParent(yaw, true);
                Plugin.Log.LogInfo("LAV-AD station part '" + t.name + "' → turret yaw");
            }

            if (_gun != null && !_gun.IsChildOf(yaw))
            {
                _gun.SetParent(yaw, true);
            }
            if (_missiles != null && !_missiles.IsChildOf(yaw))
            {
                _missiles.SetParent(yaw, true);
            }
            if (_smokeMesh != null && !_smokeMesh.IsChildOf(yaw))
            {
                _smokeMesh.SetParent(yaw, true);
            }
        }

        /// <summary>
        /// Walks from t up through its parents and returns true when any name on that chain
        /// matches. Object_25 and the configured wheel names are compared without regard to case,
        /// and the fixed list is compared exactly.
        /// </summary>
        private static bool IsHullOrWheelPart(Transform t)
        {
            for (Transform p = t; p != null; p = p.parent)
            {
                string n = p.name;
                if (string.Equals(n, "Object_25", StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
                for (int i = 0; i < LavAdConfig.WheelObjectNames.Length; i++)
                {
                    if (string.Equals(n, LavAdConfig.WheelObjectNames[i], StringComparison.OrdinalIgnoreCase))
                    {
                        return true;
                    }
                }
                if (n == "Object_4" || n == "Object_12" || n == "Object_13" ||
                    n == "Object_20" || n == "Object_21" || n == "Object_23" ||
                    n == "Object_24" || n == "Object_25" || n == "Object_26" ||
                    n == "Object_27" || n == "Object_28" || n == "Object_22" ||
                    n == "Object_8" || n == "Object_10" || n == "Object_11" ||
                    n == "Object_29")
                {
                    return true;
                }
            }
            return false;
        }

        private void BindSmokeBanks()
        {
            // Depends on the yaw node, so without a basket no smoke hinges exist and TrySmokeTube
            // uses its geometric fallback.
            if (_turret == null)
            {
                return;
            }

            // Object_2 is the FULL left+right smoke basket — a bank hinge alone still
            // renders the whole thing. Parent it under the turret yaw node, then split
            // triangles by left/right of the basket center and peel each half onto its
            // own hinge.
            Transform src = _smokeMesh;
            if (src == null)
            {
                src = LavAdVehicleSetup.FindChildByName(_turret, "Object_2") ??
                      LavAdVehicleSetup.FindChildByName(transform, "Object_2");
            }
            if (src != null && !src.IsChildOf(_turret))
            {
                src.SetParent(_turret, true);
            }

            // The hinge basis uses the turret's right and up, and a forward flattened into the
            // hull plane.
            Vector3 right = _turret.right;
            Vector3 up = _turret.up;
            Vector3 fwd = Vector3.ProjectOnPlane(_turret.forward, transform.up);
            if (fwd.sqrMagnitude < 0.0001f)
            {
                fwd = flattenFwd();
            }
            else
            {
                fwd.Normalize();
            }

            Bounds baskB = src != null ? Encapsulate(src) : Encapsulate(_turret);
            // Fallback hinge spots are offset sideways from the basket center by max(0.28, 0.55 ×
            // extents.x) and slightly forward. Extents of (0.8, _, 0.5) give 0.44 sideways and
            // 0.09 forward, plus 0.04 up.
            Vector3 lp = baskB.center - right * Mathf.Max(0.28f, baskB.extents.x * 0.55f) +
                         fwd * Mathf.Max(0.04f, baskB.extents.z * 0.18f) + up * 0.04f;
            Vector3 rp = baskB.center + right * Mathf.Max(0.28f, baskB.extents.x * 0.55f) +
                         fwd * Mathf.Max(0.04f, baskB.extents.z * 0.18f) + up * 0.04f;
            // When the mesh splits cleanly, the vertex averages of each half replace the bounds
            // guesses.
            if (TrySmokeIslandCenters(src, right, out Vector3 islandL, out Vector3 islandR))
            {
                lp = islandL;
                rp = islandR;
            }

            _smokeL = MakeSmokeBank("lavad_smoke_l", lp, -1f, fwd, right, up);
            _smokeR = MakeSmokeBank("lavad_smoke_r", rp, 1f, fwd, right, up);
            // Rest rotations are taken right after creation, before any kick is applied.
            if (_smokeL != null)
            {
                _smokeLRest = _smokeL.localRotation;
            }
            if (_smokeR != null)
            {
                _smokeRRest = _smokeR.localRotation;
            }

            if (src != null && src.name == "Object_2")
            {
                PeelSmokeSides(src, _smokeL, _smokeR, right);
            }

            Plugin.Log.LogInfo("LAV-AD smoke banks src=" + (src != null ? src.name : "none") +
                               " " + string.Format("L={0} R={1}",
                                   _smokeL != null, _smokeR != null));
        }

        /// <summary>
        /// Sorts the world positions of the vertices by which side of the bounds center they lie on
        /// along rightDir, and averages each side. It needs a readable mesh with at least 6
        /// vertices and at least 3 per side. The vertices come from one MeshFilter, while the
        /// center comes from all renderers under src.
        /// </summary>
        private static bool TrySmokeIslandCenters(
            Transform src,
            Vector3 rightDir,
            out Vector3 leftPos,
            out Vector3 rightPos)
        {
            leftPos = rightPos = Vector3.zero;
            if (src == null)
            {
                return false;
            }
            MeshFilter mf = src.GetComponent<MeshFilter>();
            if (mf == null)
            {
                mf = src.GetComponentInChildren<MeshFilter>(true);
            }
            if (mf == null || mf.sharedMesh == null || !mf.sharedMesh.isReadable)
            {
                return false;
            }
            Vector3[] verts = mf.sharedMesh.vertices;
            if (verts == null || verts.Length < 6)
            {
                return false;
            }
            Vector3 center = Encapsulate(src).center;
            Vector3 sumL = Vector3.zero;
            Vector3 sumR = Vector3.zero;
            int cl = 0;
            int cr = 0;
            for (int i = 0; i < verts.Length; i++)
            {
                Vector3 w = src.TransformPoint(verts[i]);
                if (Vector3.Dot(w - center, rightDir) < 0f)
                {
                    sumL += w;
                    cl++;
                }
                else
                {
                    sumR += w;
                    cr++;
                }
            }
            if (cl < 3 || cr < 3)
            {
                return false;
            }
            leftPos = sumL / cl;
            rightPos = sumR / cr;
            return true;
        }

        /// <summary>
        /// The hinge is made a child of the turret and its forward is set to the firing direction.
        /// For xSign 1 that is roughly (0.43 up, 0.88 right, 0.22 forward) after normalizing 0.38,
        /// 0.78 and 0.2. TrySmokeTube launches along this forward, and ApplySmokeKick rolls around
        /// it.
        /// </summary>
        private Transform MakeSmokeBank(
            string name,
            Vector3 pos,
            float xSign,
            Vector3 fwd,
            Vector3 right,
            Vector3 up)
        {
            Transform t = new GameObject(name).transform;
            t.SetParent(_turret, true);
            Vector3 fire = (up * 0.38f + right * xSign * 0.78f + fwd * 0.2f).normalized;
            t.SetPositionAndRotation(pos, Quaternion.LookRotation(fire, up));
            return t;
        }

        /// <summary>
        /// Sorts triangles by the side of the basket center their centroid lies on. Triangles
        /// within 0.04 of the center plane join neither half, so they vanish once the source
        /// renderer is hidden. The source is hidden only when both halves got triangles; otherwise
        /// the original mesh stays visible. Fewer than 9 indices means fewer than three triangles,
        /// so nothing is peeled.
        /// </summary>
        private void PeelSmokeSides(
            Transform src,
            Transform left,
            Transform rightHinge,
            Vector3 rightDir)
        {
            if (src == null || left == null || rightHinge == null)
            {
                return;
            }
            if (src.name != "Object_2")
            {
                return;
            }
            MeshFilter mf = src.GetComponent<MeshFilter>();
            if (mf == null)
            {
                mf = src.GetComponentInChildren<MeshFilter>(true);
            }
            if (mf == null || mf.sharedMesh == null || !mf.sharedMesh.isReadable)
            {
                return;
            }

            Mesh sm = mf.sharedMesh;
            Vector3[] verts = sm.vertices;
            int[] tris = sm.triangles;
            if (verts == null || tris == null || tris.Length < 9)
            {
                return;
            }
            Vector3[] norms = sm.normals;
            Vector2[] uv1 = sm.uv;

            Vector3 wc = Encapsulate(src).center;
            var leftT = new List<int>();
            var rightT = new List<int>();

            int tcount = tris.Length / 3;
            for (int t = 0; t < tcount; t++)
            {
                int i0 = tris[t * 3];
                int i1 = tris[t * 3 + 1];
                int i2 = tris[t * 3 + 2];
                Vector3 wcc = (src.TransformPoint(verts[i0]) +
                               src.TransformPoint(verts[i1]) +
                               src.TransformPoint(verts[i2])) / 3f;
                float p = Vector3.Dot(wcc - wc, rightDir);
                if (p < -0.04f)
                {
                    leftT.Add(i0);
                    leftT.Add(i1);
                    leftT.Add(i2);
                }
                else if (p > 0.04f)
                {
                    rightT.Add(i0);
                    rightT.Add(i1);
                    rightT.Add(i2);
                }
            }

            if (leftT.Count >= 3)
            {
                AttachPeeled(src, verts, norms, uv1, leftT, left, "smoke_l");
            }
            if (rightT.Count >= 3)
            {
                AttachPeeled(src, verts, norms, uv1, rightT, rightHinge, "smoke_r");
            }

            if (leftT.Count >= 3 && rightT.Count >= 3)
            {
                MeshRenderer r = src.GetComponent<MeshRenderer>();
                if (r == null)
                {
                    r = src.GetComponentInChildren<MeshRenderer>(true);
                }
                if (r != null)
                {
                    r.enabled = false;
                }
            }
        }

        /// <summary>
        /// Copies the listed triangles into a compact mesh. map turns each source vertex index into
        /// a new local one, so shared vertices are copied once. For example, indices 10, 42, 10
        /// become 0, 1, 0. Positions and normals go from src local space through world into hinge
        /// space, so the piece shows up where it was and then moves with the hinge.
        /// </summary>
        private static void AttachPeeled(
            Transform src,
            Vector3[] verts,
            Vector3[] norms,
            Vector2[] uv,
            List<int> tris,
            Transform hinge,
            string name)
        {
            var map = new Dictionary<int, int>();
            var v = new List<Vector3>();
            var n = new List<Vector3>();
            var u = new List<Vector2>();
            var tr = new List<int>(tris.Count);

            for (int i = 0; i < tris.Count; i++)
            {
                int gi = tris[i];
                if (!map.TryGetValue(gi, out int li))
                {
                    li = v.Count;
                    map[gi] = li;
                    v.Add(hinge.InverseTransformPoint(src.TransformPoint(verts[gi])));
                    if (norms != null && gi < norms.Length)
                    {
                        n.Add(hinge.InverseTransformDirection(src.TransformDirection(norms[gi])));
                    }
                    if (uv != null && gi < uv.Length)
                    {
                        u.Add(uv[gi]);
                    }
                }
                tr.Add(li);
            }

            var mesh = new Mesh { name = name };
            mesh.SetVertices(v);
            // Normals and UVs are kept only if every copied vertex had one. Missing normals are
            // recalculated, and missing UVs are left out.
            if (n.Count == v.Count)
            {
                mesh.SetNormals(n);
            }
            if (u.Count == v.Count)
            {
                mesh.SetUVs(0, u);
            }
            mesh.SetTriangles(tr, 0);
            mesh.RecalculateBounds();
            if (n.Count != v.Count)
            {
                mesh.RecalculateNormals();
            }

            GameObject go = new GameObject(name);
            // worldPositionStays is false, so the new object sits at identity under the hinge and
            // the hinge-space vertices line up.
            go.transform.SetParent(hinge, false);
            MeshFilter mf = go.AddComponent<MeshFilter>();
            mf.sharedMesh = mesh;
            MeshRenderer mr = go.AddComponent<MeshRenderer>();
            MeshRenderer srcMr = src.GetComponent<MeshRenderer>();
            if (srcMr == null)
            {
                srcMr = src.GetComponentInChildren<MeshRenderer>(true);
            }
            if (srcMr != null)
            {
                mr.sharedMaterial = srcMr.sharedMaterial;
            }
        }

        /// <summary>
        /// Decays the kick and rolls the two hinges in opposite directions about their firing axes,
        /// so they flare apart. At half the kick (0.5), each turns by half of SmokeBankKickDeg.
        /// </summary>
        private void ApplySmokeKick()
        {
            _smokeKick = Mathf.MoveTowards(_smokeKick, 0f, Time.deltaTime * 2.4f);
            float m = LavAdConfig.SmokeBankKickDeg * _smokeKick;
            if (_smokeL != null)
            {
                _smokeL.localRotation = _smokeLRest * Quaternion.AngleAxis(m, Vector3.forward);
            }
            if (_smokeR != null)
            {
                _smokeR.localRotation = _smokeRRest * Quaternion.AngleAxis(-m, Vector3.forward);
            }
        }

        /// <summary>
        /// Puts a pitch pivot near the rear of the gun and moves the gun under it. If there is no
        /// gun, the node is still made under the turret, and later code that falls back to the
        /// pitch node measures it instead.
        /// </summary>
        private void BindPitchHinge()
        {
            Transform mount = _gun != null ? _gun : _turret;
            if (mount == null)
            {
                return;
            }
            Transform mountParent = _turret != null ? _turret : mount.parent;
            if (mountParent == null)
            {
                mountParent = transform;
            }

            Vector3 fwd;
            Vector3 gunCenter;
            float minAlong;
            float maxAlong;
            TryBarrelMetrics(out fwd, out _, out gunCenter, out minAlong, out maxAlong);
            if (fwd.sqrMagnitude < 0.0001f)
            {
                fwd = transform.forward;
            }

            // Pivot where the gun meets the cradle.
            Vector3 pitchWorld = gunCenter + fwd * Mathf.Lerp(minAlong, maxAlong, 0.12f);
            Transform node = new GameObject("lavad_gun_pitch").transform;
            node.SetParent(mountParent, false);
            node.SetPositionAndRotation(pitchWorld, mountParent.rotation);
            if (_gun != null)
            {
                _gun.SetParent(node, true);
            }
            _pitchNode = node;
            _pitchRest = node.localRotation;
            Vector3 gunXAxis = Vector3.Cross(transform.up, fwd);
            if (gunXAxis.sqrMagnitude < 0.0001f)
            {
                gunXAxis = transform.right;
            }
            _pitchLocal = DetectLocalAxis(node, gunXAxis.normalized);
            // Needs _pitchNode set first, because the sign test poses that node.
            PickPitchSignRaiseMuzzle();
        }

        /// <summary>
        /// Puts a spin node at the gun's mesh center, facing the direction ResolveBarrelWorld
        /// picks, and moves the gun and its extra parts onto it. At this point the gun's parent is
        /// normally the pitch node, so the spin node lies under the pitch node.
        /// </summary>
        private void BindGunSpin()
        {
            if (_gun == null)
            {
                return;
            }
            Transform parent = _gun.parent != null ? _gun.parent : _pitchNode;
            if (parent == null)
            {
                parent = _turret != null ? _turret : transform;
            }

            Transform spin = new GameObject("lavad_gau_spin").transform;
            spin.SetParent(parent, false);
            Vector3 center = MeshWorldCenter(_gun);
            Vector3 dir = ResolveBarrelWorld(center);
            spin.position = center;
            spin.rotation = Quaternion.LookRotation(dir, transform.up);
            _gun.SetParent(spin, true);

            AttachGauBits(spin);

            _spinNode = spin;
            _spinRest = spin.localRotation;
            // Forward on +Z after LookRotation — barrel spin axis.
            _spinLocal = Vector3.forward;

            Bounds gb = Encapsulate(_gun);
            // Measures how far the gun bounds reach ahead of the spin node along its forward. A
            // reach of 3 is clamped to 2.4, and one of 0.2 is raised to 0.45.
            float gauAlong = Vector3.Dot(AabbSupport(gb, spin.forward) - spin.position, spin.forward);
            _gauMuzzleAlong = Mathf.Clamp(gauAlong, 0.45f, 2.4f);
        }

        /// <summary>
        /// After the spin node exists, the barrel direction is redefined as the spin node's forward
        /// in gun space. From then on, TryBarrelMetrics follows the spin axis instead of the
        /// guessed mesh axis.
        /// </summary>
        private void AlignBarrelToHull()
        {
            if (_spinNode == null || _gun == null)
            {
                return;
            }
            Vector3 d = _spinNode.forward;
            if (d.sqrMagnitude > 0.0001f)
            {
                _barrelLocal = _gun.InverseTransformDirection(d.normalized);
            }
        }

        /// <summary>
        /// Returns flattened hull forward, reversed if needed so that it points toward the Object_3
        /// part's mesh center from the gun center. If that part is missing, the dot product is 0
        /// and hull forward is kept.
        /// </summary>
        private Vector3 ResolveBarrelWorld(Vector3 gunCenter)
        {
            Vector3 away = flattenFwd();
            Vector3 towardTurret = gunCenter;
            Transform scopePod = LavAdVehicleSetup.FindChildByName(transform, "Object_3");
            if (scopePod != null)
            {
                towardTurret = MeshWorldCenter(scopePod);
            }
            if (Vector3.Dot(towardTurret - gunCenter, away) < 0f)
            {
                away = -away;
            }
            return away;
        }

        /// <summary>
        /// Parts already under the spin node, including the gun itself, are skipped, and so are
        /// parts that are or sit inside the missile pod.
        /// </summary>
        private void AttachGauBits(Transform spin)
        {
            foreach (var name in GauBitNames)
            {
                Transform bit = LavAdVehicleSetup.FindChildByName(transform, name);
                if (bit == null || bit.IsChildOf(spin))
                {
                    continue;
                }
                if (_missiles != null && (bit == _missiles || bit.IsChildOf(_missiles)))
                {
                    continue;
                }
                bit.SetParent(spin, true);
                Plugin.Log.LogInfo("LAV-AD GAU '" + bit.name + "' → minigun spin");
            }
        }

        /// <summary>
        /// Uses the world bounds center of the first renderer found in the subtree, not the
        /// combined bounds. Without a renderer it uses the transform position, and with a null
        /// transform it returns the world origin.
        /// </summary>
        private static Vector3 MeshWorldCenter(Transform t)
        {
            Renderer r = t != null ? t.GetComponentInChildren<Renderer>() : null;
            return r != null ? r.bounds.center : (t != null ? t.position : Vector3.zero);
        }

        /// <summary>
        /// Measures the barrel tip height in the current pose and again at 12 degrees. If raising
        /// _pitch lowered the tip, _pitchLocal is reversed. _pitch is then set back to 2 and posed.
        /// </summary>
        private void PickPitchSignRaiseMuzzle()
        {
            if (_pitchNode == null)
            {
                return;
            }
            Vector3 tipUp;
            Vector3 tipLow;
            TryBarrelTip(out tipUp, out _);
            _pitch = 12f;
            ApplyPose();
            TryBarrelTip(out tipLow, out _);
            _pitch = 0f;
            ApplyPose();
            if (tipLow.y < tipUp.y)
            {
                _pitchLocal = -_pitchLocal;
            }
            _pitch = 2f;
            ApplyPose();
        }

        /// <summary>
        /// With a spin node, the muzzle is _gauMuzzleAlong + 0.08 ahead of it along its forward;
        /// the default 1.05 gives 1.13. Without one, the barrel tip plus 0.1 is used. If there is
        /// no gun or pitch node at all, a fixed point 2.1 up and 1.4 forward on the hull is used.
        /// </summary>
        private void GetMuzzle(out Vector3 origin, out Vector3 dir)
        {
            if (_spinNode != null)
            {
                dir = _spinNode.forward;
                if (dir.sqrMagnitude < 0.0001f)
                {
                    dir = flattenFwd();
                }
                else
                {
                    dir.Normalize();
                }
                origin = _spinNode.position + dir * (_gauMuzzleAlong + 0.08f);
                return;
            }

            if (!TryBarrelTip(out origin, out dir))
            {
                origin = transform.position + transform.up * 2.1f + transform.forward * 1.4f;
                dir = transform.forward;
                return;
            }
            origin = origin + dir * 0.1f;
        }

        /// <summary>
        /// Missiles leave the launcher pod along the camera's forward when the local gunner is
        /// aiming. The gun fires from the muzzle toward the point under the screen center, which is
        /// the nearest ray hit within range. That hit is used only if it is not on this vehicle;
        /// otherwise the point 80 m out (or at range, if shorter) is used, so the round meets the
        /// crosshair despite the offset between muzzle and camera.
        /// </summary>
        private void GetSightAim(out Vector3 origin, out Vector3 dir)
        {
            if (_weaponIndex == 1)
            {
                GetMissileMuzzle(out origin, out dir);
                var missileCam = GetGameCam();
                if (missileCam != null && IsLocalGunner())
                {
                    dir = missileCam.transform.forward;
                }
                if (dir.sqrMagnitude < 0.0001f)
                {
                    GetMuzzle(out _, out dir);
                }
                else
                {
                    dir.Normalize();
                }
                return;
            }

            GetMuzzle(out origin, out dir);
            var cam = GetGameCam();
            if (cam != null && IsLocalGunner())
            {
                Ray ray = cam.ViewportPointToRay(new Vector3(0.5f, 0.5f, 0f));
                float range = _weaponIndex == 1 ? LavAdConfig.StingerRange : LavAdConfig.GauRange;
                Vector3 aimPoint = ray.GetPoint(Mathf.Min(80f, range));
                RaycastHit hit;
                if (Physics.Raycast(ray, out hit, range, ~0, QueryTriggerInteraction.Ignore) &&
                    hit.collider != null && hit.collider.transform.root != transform.root)
                {
                    aimPoint = hit.point;
                }
                dir = aimPoint - origin;
                if (dir.sqrMagnitude < 0.0001f)
                {
                    dir = cam.transform.forward;
                }
                else
                {
                    dir.Normalize();
                }
            }
            else
            {
                GetMuzzle(out _, out dir);
            }
        }

        /// <summary>
        /// Moves _stingerSide on every call, so tubes alternate. The side offset uses hull right
        /// and is min(0.45, 0.55 × extents.x); extents.x of 0.6 gives 0.33. The forward offset is
        /// 0.35 × extents.z along the gun muzzle direction, which is also the returned direction.
        /// </summary>
        private void GetMissileMuzzle(out Vector3 origin, out Vector3 dir)
        {
            Vector3 fire, unused;
            GetMuzzle(out unused, out fire);
            if (_missiles == null)
            {
                GetMuzzle(out origin, out dir);
                return;
            }
            Bounds mb = Encapsulate(_missiles);
            Vector3 launchRight = _stingerSide == 0 ? -transform.right : transform.right;
            _stingerSide = 1 - _stingerSide;
            origin = mb.center + launchRight * Mathf.Min(0.45f, mb.extents.x * 0.55f) +
                     fire * (mb.extents.z * 0.35f);
            dir = fire;
        }

        private bool TryBarrelTip(out Vector3 tip, out Vector3 dir)
        {
            Vector3 center;
            float minAlong;
            float maxAlong;
            return TryBarrelMetrics(out dir, out tip, out center, out minAlong, out maxAlong);
        }

        /// <summary>
        /// Measures the barrel from the combined world bounds of the enabled renderers under the
        /// gun (or pitch node). minAlong and maxAlong are the box's rear and front reach along dir.
        /// A centered box with extents (0.2, 0.2, 1) and dir forward gives -1 and 1. It returns
        /// false only when there is no mount, and leaves hull-based defaults in the outputs.
        /// </summary>
        private bool TryBarrelMetrics(
            out Vector3 dir,
            out Vector3 tip,
            out Vector3 gunCenter,
            out float minAlong,
            out float maxAlong)
        {
            dir = transform.forward;
            tip = transform.position;
            gunCenter = transform.position;
            minAlong = 0f;
            maxAlong = 0.5f;
            Transform mount = _gun != null ? _gun : _pitchNode;
            if (mount == null)
            {
                return false;
            }

            dir = mount.TransformDirection(_barrelLocal);
            if (dir.sqrMagnitude < 0.0001f)
            {
                dir = transform.forward;
            }
            dir.Normalize();

            Renderer[] rs = mount.GetComponentsInChildren<Renderer>(true);
            bool any = false;
            Bounds b = default;
            for (int i = 0; i < rs.Length; i++)
            {
                if (rs[i] == null || !rs[i].enabled)
                {
                    continue;
                }
                if (!any)
                {
                    b = rs[i].bounds;
                    any = true;
                }
                else
                {
                    b.Encapsulate(rs[i].bounds);
                }
            }
            if (!any)
            {
                // With no enabled renderers, the tip is put 0.9 ahead of the mount and the call
                // still counts as a success.
                tip = mount.position + dir * 0.9f;
                gunCenter = mount.position;
                return true;
            }

            gunCenter = b.center;
            Vector3 pos = AabbSupport(b, dir);
            Vector3 neg = AabbSupport(b, -dir);
            minAlong = Vector3.Dot(neg - gunCenter, dir);
            maxAlong = Vector3.Dot(pos - gunCenter, dir);
            tip = gunCenter + dir * maxAlong;
            return true;
        }

        /// <summary>
        /// Takes the longest side of the first mesh's local bounds as the barrel axis; ties go to y
        /// first, then z. Sizes of (0.3, 0.4, 2.1) pick z. The axis is reversed if it faces away
        /// from hull forward. Without a mesh, the six local axes are scored: when the mount is the
        /// gun, the box length along each axis is weighted with 0.4 × its alignment to hull
        /// forward, and otherwise alignment alone decides.
        /// </summary>
        private Vector3 DetectBarrelLocal()
        {
            Transform mount = _gun != null ? _gun : _turret;
            if (mount == null)
            {
                return Vector3.forward;
            }

            MeshFilter mf = mount.GetComponentInChildren<MeshFilter>();
            if (mf != null && mf.sharedMesh != null)
            {
                Bounds lb = mf.sharedMesh.bounds;
                Vector3 c = lb.size;
                Vector3 axis;
                if (c.y >= c.x && c.y >= c.z)
                {
                    axis = Vector3.up;
                }
                else if (c.z >= c.x && c.z >= c.y)
                {
                    axis = Vector3.forward;
                }
                else
                {
                    axis = Vector3.right;
                }
                if (Vector3.Dot(mount.TransformDirection(axis), transform.forward) < 0f)
                {
                    axis = -axis;
                }
                return axis;
            }

            Vector3[] probes =
            {
                Vector3.forward, Vector3.back, Vector3.up, Vector3.down, Vector3.right, Vector3.left
            };
            Vector3 bestDir = Vector3.forward;
            float best = -1f;
            foreach (var p in probes)
            {
                Vector3 w = mount.TransformDirection(p).normalized;
                float score = Vector3.Dot(w, transform.forward);
                if (mount == _gun)
                {
                    Bounds b = Encapsulate(mount);
                    score = Vector3.Dot(b.size, new Vector3(Mathf.Abs(p.x), Mathf.Abs(p.y), Mathf.Abs(p.z))) +
                            Vector3.Dot(w, transform.forward) * 0.4f;
                }
                if (score > best)
                {
                    best = score;
                    bestDir = p;
                }
            }
            return bestDir;
        }

        /// <summary>
        /// Returns the signed local axis of node whose world direction best matches worldGoal, by
        /// absolute dot product. If local right maps to world down and the goal is world up, the
        /// result is Vector3.left. When axes tie, the first one checked wins.
        /// </summary>
        private static Vector3 DetectLocalAxis(Transform node, Vector3 worldGoal)
        {
            Vector3[] axes = { Vector3.up, Vector3.down, Vector3.forward, Vector3.back, Vector3.right, Vector3.left };
            Vector3 best = Vector3.up;
            float bestW = -1f;
            foreach (var a in axes)
            {
                float w = Vector3.Dot(node.TransformDirection(a).normalized, worldGoal.normalized);
                if (Mathf.Abs(w) > bestW)
                {
                    bestW = Mathf.Abs(w);
                    best = w < 0f ? -a : a;
                }
            }
            return best;
        }

        /// <summary>
        /// Corner of the box furthest along dir. Mathf.Sign returns 1 for 0, so a zero component of
        /// dir takes the positive face.
        /// </summary>
        private static Vector3 AabbSupport(Bounds b, Vector3 dir)
        {
            return b.center + new Vector3(
                Mathf.Sign(dir.x) * b.extents.x,
                Mathf.Sign(dir.y) * b.extents.y,
                Mathf.Sign(dir.z) * b.extents.z);
        }

        /// <summary>
        /// World-space box around every renderer under root, including inactive ones. With no
        /// renderers it returns a 1 m cube at the root position.
        /// </summary>
        private static Bounds Encapsulate(Transform root)
        {
            Renderer[] rs = root.GetComponentsInChildren<Renderer>(true);
            if (rs == null || rs.Length == 0)
            {
                return new Bounds(root.position, Vector3.one);
            }
            Bounds b = rs[0].bounds;
            for (int i = 1; i < rs.Length; i++)
            {
                if (rs[i] != null)
                {
                    b.Encapsulate(rs[i].bounds);
                }
            }
            return b;
        }

        private void SpawnTracer(Vector3 origin, Vector3 dir)
        {
            SpawnTracer(origin, dir, GunRoundSize.Cannon25, LavAdConfig.GauRange);
        }

        /// <summary>
        /// Tries the shared projectile effect first. If that returns false, it draws a 36 m line
        /// that fades to transparent along its length and is destroyed after 0.06 s.
        /// </summary>
        private void SpawnTracer(Vector3 origin, Vector3 dir, GunRoundSize size, float range)
        {
            if (GunRoundAssets.SpawnFlight(origin, dir, size, range, transform.root, true))
            {
                return;
            }
            GameObject go = new GameObject("lavad_tracer");
            go.transform.position = origin;
            LineRenderer lr = go.AddComponent<LineRenderer>();
            lr.useWorldSpace = true;
            lr.positionCount = 2;
            lr.SetPosition(0, origin);
            lr.SetPosition(1, origin + dir * 36f);
            lr.startWidth = 0.035f;
            lr.endWidth = 0.008f;
            Color c = new Color(1f, 0.86f, 0.32f, 0.92f);
            MaterialShaderFixer.ApplyLine(lr, c, new Color(c.r, c.g, c.b, 0f));
            UnityEngine.Object.Destroy(go, 0.06f);
        }

        /// <summary>
        /// The flight time is range divided by speed, with speed floored at 1 to avoid dividing by
        /// zero; a range of 1200 at 400 per second gives 3 s. Every call overwrites _pendingRocket,
        /// including local shots, which FireMissileLocal then clears.
        /// </summary>
        private LavAdRocketVisual SpawnRocketVisual(Vector3 origin, Vector3 dir)
        {
            if (dir.sqrMagnitude < 0.0001f)
            {
                dir = transform.forward;
            }
            dir.Normalize();
            GameObject m = GunRoundAssets.MakeStinger(origin, dir);
            LavAdRocketVisual rv = m.AddComponent<LavAdRocketVisual>();
            rv.Launch(origin, dir, LavAdConfig.StingerSpeed, LavAdConfig.StingerRange / Mathf.Max(1f, LavAdConfig.StingerSpeed), transform.root, this);
            _pendingRocket = rv;
            return rv;
        }

        /// <summary>
        /// A short point light of 0.18 s; the visual side of a detonation.
        /// </summary>
        private void SpawnBlast(Vector3 point)
        {
            GameObject go = new GameObject("lavad_blast");
            go.transform.position = point;
            var l = go.AddComponent<Light>();
            l.type = LightType.Point;
            l.color = new Color(1f, 0.55f, 0.15f);
            l.range = 8f;
            l.intensity = 9f;
            UnityEngine.Object.Destroy(go, 0.18f);
        }

        /// <summary>
        /// Reuses one light created the first time and parented to the vehicle. Each shot moves it
        /// to the muzzle and turns it on, and Update turns it off once the 0.03 s window has
        /// passed.
        /// </summary>
        private void PulseFlash()
        {
            Vector3 o;
            Vector3 d;
            GetMuzzle(out o, out d);
            if (_muzzleFlash == null)
            {
                var go = new GameObject("lavad_muzzle_flash");
                go.transform.SetParent(transform, true);
                _muzzleFlash = go.AddComponent<Light>();
                _muzzleFlash.type = LightType.Point;
                _muzzleFlash.range = 7f;
                _muzzleFlash.color = new Color(1f, 0.78f, 0.32f);
            }
            _muzzleFlash.transform.position = o;
            _muzzleFlash.intensity = 8.5f;
            _muzzleFlash.enabled = true;
            _flashUntil = Time.time + 0.03f;
        }

        /// <summary>
        /// Ejects shells from 0.1 to the left of the muzzle and 0.03 up. Up × barrel gives the
        /// right side, so subtracting it moves left.
        /// </summary>
        private void PlayGunFx()
        {
            Vector3 origin, dir;
            GetMuzzle(out origin, out dir);
            var fx = VehicleGunFx.Of(this);
            if (fx == null)
            {
                return;
            }
            Vector3 right = Vector3.Cross(transform.up, dir);
            if (right.sqrMagnitude < 0.0001f)
            {
                right = transform.right;
            }
            else
            {
                right.Normalize();
            }
            Vector3 shellStart = origin - right * 0.1f + transform.up * 0.03f;
            fx.PlayShot(origin, dir, shellStart, GunRoundSize.Cannon25, false);
            Audio().PlayLav25(origin);
        }

        /// <summary>
        /// Resolved on first use and then cached.
        /// </summary>
        private GunnerAudio Audio()
        {
            if (_gunnerAudio == null)
            {
                _gunnerAudio = GunnerAudio.Of(this);
            }
            return _gunnerAudio;
        }

        private bool IsLocalGunner()
        {
            var seat = _controller != null ? _controller.Seating : GetComponent<HumveeSeating>();
            return seat != null && seat.IsLocalPlayerGunner();
        }

        private bool IsLocalCommander()
        {
            var seat = _controller != null ? _controller.Seating : GetComponent<HumveeSeating>();
            return seat != null && seat.IsLocalPlayerCommander();
        }

        /// <summary>
        /// Heading is the camera yaw rounded to whole degrees. The commander gets a range to
        /// whatever lies under the crosshair. The gunner gets ammo and reload counts: with a reload
        /// due at 12.5 s and Time.time at 10, 2.5 is shown. A value of 0 means no reload is
        /// running.
        /// </summary>
        private void OnGUI()
        {
            var seat = _controller != null ? _controller.Seating : null;
            if (seat == null)
            {
                return;
            }
            if (HumveeGarageMenu.Instance != null && HumveeGarageMenu.Instance.IsOpen)
            {
                return;
            }

            int heading = 0;
            var cam = GetGameCam();
            if (cam != null)
            {
                heading = Mathf.RoundToInt(cam.transform.eulerAngles.y);
                if (heading < 0)
                {
                    heading += 360;
                }
            }

            if (seat.IsLocalPlayerCommander())
            {
                LavAdGunnerHud.DrawCommander(_cmdScope, heading, MeasureAimRange(true), null);
                return;
            }

            if (!seat.IsLocalPlayerGunner())
            {
                return;
            }
            float gauReloadLeft = _gauAmmo <= 0 && _gauReloadUntil > 0.01f
                ? Mathf.Max(0f, _gauReloadUntil - Time.time)
                : 0f;
            float stingerReloadLeft = _stingerAmmo <= 0 && _stingerReloadUntil > 0.01f
                ? Mathf.Max(0f, _stingerReloadUntil - Time.time)
                : 0f;

            LavAdGunnerHud.Draw(
                _weaponIndex,
                _scope,
                armed: true,
                _pitch,
                fov: _scope ? LavAdConfig.ScopeFov : LavAdConfig.GunnerFov,
                MeasureAimRange(false),
                heading,
                _gauAmmo,
                _stingerAmmo,
                gauReloadLeft,
                stingerReloadLeft,
                smokeAmmo: _smokeAmmo,
                smokeCdLeft: SmokeCdLeft(),
                Plugin.SmokeGrenadeKeyLabel());
        }

        private float SmokeCdLeft()
        {
            return Time.time < _smokeReady ? _smokeReady - Time.time : 0f;
        }

        /// <summary>
        /// Distance to the nearest hit under the screen center that is not on this vehicle. It
        /// returns 0 when there is no camera, the caller does not hold the matching seat, or
        /// nothing lies within range. The range is 600 for the commander and the selected weapon's
        /// range for the gunner.
        /// </summary>
        private float MeasureAimRange(bool commander)
        {
            Camera cam = GetGameCam();
            if (cam == null)
            {
                return 0f;
            }
            if (!commander && !IsLocalGunner())
            {
                return 0f;
            }
            if (commander && !IsLocalCommander())
            {
                return 0f;
            }

            Ray ray = cam.ViewportPointToRay(new Vector3(0.5f, 0.5f, 0f));
            float maxRange = commander ? 600f : (_weaponIndex == 0 ? LavAdConfig.GauRange : LavAdConfig.StingerRange);
            RaycastHit[] hits = Physics.RaycastAll(ray, maxRange, ~0, QueryTriggerInteraction.Ignore);
            if (hits == null || hits.Length == 0)
            {
                return 0f;
            }

            Array.Sort(hits, (a, b) => a.distance.CompareTo(b.distance));
            for (int i = 0; i < hits.Length; i++)
            {
                Collider col = hits[i].collider;
                if (col == null || col.transform.root == transform.root)
                {
                    continue;
                }
                return hits[i].distance;
            }
            return 0f;
        }

        /// <summary>
        /// Static entry point that finds the turret through the active seat. Vehicles that are not
        /// this type return without touching the camera. Otherwise the saved field of view comes
        /// back whenever the local player is in neither station or a menu is open.
        /// </summary>
        internal static void ApplyLocalCamera()
        {
            if (HumveeGarageMenu.Instance != null && HumveeGarageMenu.Instance.IsOpen)
            {
                RestoreFov();
                return;
            }
            HumveeSeating seat = HumveeSeating.Active;
            if (seat == null)
            {
                RestoreFov();
                return;
            }
            if (!LavAdConfig.IsLavAd(seat.VehicleId))
            {
                return;
            }
            var turret = seat.GetComponent<LavAdTurret>();
            if (turret == null)
            {
                RestoreFov();
                return;
            }
            if (seat.IsLocalPlayerGunner())
            {
                turret.OverrideGunnerCamera();
                return;
            }
            if (seat.IsLocalPlayerCommander())
            {
                turret.OverrideCommanderCamera();
                return;
            }
            RestoreFov();
        }

        /// <summary>
        /// Scoped view sits slightly closer and lower (0.16 back, 0.82 up, 0.28 right) than the
        /// open sight (0.18, 0.96, 0.32).
        /// </summary>
        private void OverrideGunnerCamera()
        {
            if (_scope)
            {
                ApplyStationCamera(0.16f, 0.82f, 0.28f, LavAdConfig.ScopeFov);
                return;
            }
            ApplyStationCamera(0.18f, 0.96f, 0.32f, LavAdConfig.GunnerFov);
        }

        /// <summary>
        /// The commander camera sits 0.62 above the attach point, or 2.22 above the hull origin
        /// without one, and is moved sideways by the configured amount. It is aimed by _cmdYaw and
        /// _cmdPitch with the same rotation steps ApplyPose uses for the gun.
        /// </summary>
        private void OverrideCommanderCamera()
        {
            Transform attach = transform.Find("attachpoint_commander");
            Vector3 up = transform.up;
            Vector3 fwd = flattenFwd();
            Vector3 origin;
            if (attach != null)
            {
                origin = attach.position + up * 0.62f + transform.right * LavAdConfig.CommanderCamSide;
            }
            else
            {
                origin = transform.position + up * 2.22f + transform.right * LavAdConfig.CommanderCamSide;
            }

            Vector3 d = Quaternion.AngleAxis(_cmdYaw, up) * fwd;
            if (d.sqrMagnitude < 0.0001f)
            {
                d = fwd;
            }
            d.Normalize();
            Vector3 gunX = Vector3.Cross(up, d);
            if (gunX.sqrMagnitude < 0.0001f)
            {
                gunX = transform.right;
            }
            else
            {
                gunX.Normalize();
            }
            Vector3 look = Quaternion.AngleAxis(-_cmdPitch, gunX) * d;
            if (look.sqrMagnitude < 0.0001f)
            {
                look = d;
            }
            else
            {
                look.Normalize();
            }

            float fov = _cmdScope ? LavAdConfig.ScopeFov : LavAdConfig.CommanderFov;
            ApplyGameCamera(origin, Quaternion.LookRotation(look, up), fov);
        }

        /// <summary>
        /// The camera is placed behind, above and to the right of the turret pivot along the
        /// barrel, pushed clear of the vehicle's own surfaces, and pointed down the barrel with
        /// hull up.
        /// </summary>
        private void ApplyStationCamera(float back, float upOffset, float rightOffset, float fov)
        {
            Vector3 dir = BarrelWorldDir();
            Vector3 up = transform.up;
            Vector3 right = Vector3.Cross(up, dir);
            if (right.sqrMagnitude < 0.0001f)
            {
                right = transform.right;
                up = Vector3.Cross(dir, right);
            }
            else
            {
                right.Normalize();
                up = Vector3.Cross(dir, right);
            }
            if (up.sqrMagnitude < 0.0001f)
            {
                up = transform.up;
            }
            else
            {
                up.Normalize();
            }

            Vector3 cam = (_turret != null ? _turret.position : transform.position + transform.up * 2f) -
                          dir * back +
                          transform.up * upOffset +
                          right * rightOffset;
            cam = PushCameraOutOfSelf(cam, dir, transform.up);
            ApplyGameCamera(cam, Quaternion.LookRotation(dir, transform.up), fov);
        }

        /// <summary>
        /// Casts back toward pos from 3.6 ahead over 4.4, which covers the span from 3.6 in front
        /// of pos to 0.8 behind it. The first surface of this vehicle met from the front puts the
        /// camera 0.22 in front of that surface and 0.1 up, so the view starts outside the hull.
        /// Other objects are ignored.
        /// </summary>
        private Vector3 PushCameraOutOfSelf(Vector3 pos, Vector3 dir, Vector3 up)
        {
            if (dir.sqrMagnitude < 0.0001f)
            {
                return pos;
            }
            dir.Normalize();
            RaycastHit[] backHits = Physics.RaycastAll(
                pos + dir * 3.6f,
                -dir,
                4.4f,
                ~0,
                QueryTriggerInteraction.Ignore);
            if (backHits == null || backHits.Length == 0)
            {
                return pos;
            }
            Array.Sort(backHits, (a, b) => a.distance.CompareTo(b.distance));
            for (int i = 0; i < backHits.Length; i++)
            {
                Collider col = backHits[i].collider;
                if (col == null || col.transform.root != transform.root)
                {
                    continue;
                }
                return backHits[i].point + dir * 0.22f + up * 0.1f;
            }
            return pos;
        }

        /// <summary>
        /// Prefers the pitch node's forward, then the flattened turret heading, then the spin axis,
        /// then hull forward, taking the first one that is not near zero.
        /// </summary>
        private Vector3 BarrelWorldDir()
        {
            if (_pitchNode != null)
            {
                Vector3 d = _pitchNode.forward;
                if (d.sqrMagnitude > 0.0001f)
                {
                    return d.normalized;
                }
            }
            if (_turret != null)
            {
                Vector3 d = Vector3.ProjectOnPlane(_turret.forward, transform.up);
                if (d.sqrMagnitude > 0.0001f)
                {
                    return d.normalized;
                }
            }
            if (_spinNode != null)
            {
                Vector3 d = _spinNode.forward;
                if (d.sqrMagnitude > 0.0001f)
                {
                    return d.normalized;
                }
            }
            return flattenFwd();
        }

        /// <summary>
        /// Sets the private m_distance of the game camera to 0.05 through a cached FieldInfo, then
        /// poses the camera itself. The field of view is saved just before the first override, and
        /// the near plane is set to 0.22.
        /// </summary>
        private static void ApplyGameCamera(Vector3 pos, Quaternion rot, float fov)
        {
            var gc = GameCamera.instance;
            if (gc != null)
            {
                gc.transform.SetPositionAndRotation(pos, rot);
                if (_distField == null)
                {
                    _distField = typeof(GameCamera).GetField(
                        "m_distance",
                        BindingFlags.NonPublic | BindingFlags.Instance);
                }
                _distField?.SetValue(gc, 0.05f);
            }
            Camera cam = GetGameCam();
            if (cam == null)
            {
                return;
            }
            cam.transform.SetPositionAndRotation(pos, rot);
            RememberFov(cam);
            cam.fieldOfView = fov;
            cam.nearClipPlane = 0.22f;
            _fovOverridden = true;
        }

        /// <summary>
        /// Skips saving while an override is active, so repeated frames do not save the overridden
        /// values as if they were the originals.
        /// </summary>
        private static void RememberFov(Camera cam)
        {
            if (_fovOverridden || cam == null)
            {
                return;
            }
            _savedFov = cam.fieldOfView;
            _savedNear = cam.nearClipPlane;
        }

        /// <summary>
        /// Does nothing unless an override is active, and then clears the flag so the next override
        /// saves fresh values.
        /// </summary>
        private static void RestoreFov()
        {
            if (!_fovOverridden)
            {
                return;
            }
            Camera cam = GetGameCam();
            if (cam != null)
            {
                if (_savedFov > 5f)
                {
                    cam.fieldOfView = _savedFov;
                }
                if (_savedNear > 0.01f)
                {
                    cam.nearClipPlane = _savedNear;
                }
            }
            _fovOverridden = false;
        }

        /// <summary>
        /// Reads the private m_camera of the game camera through a cached FieldInfo, and falls back
        /// to Camera.main when there is no game camera or the field is not found.
        /// </summary>
        private static Camera GetGameCam()
        {
            var gc = GameCamera.instance;
            if (gc == null)
            {
                return Camera.main;
            }
            if (_camField == null)
            {
                _camField = typeof(GameCamera).GetField(
                    "m_camera",
                    BindingFlags.NonPublic | BindingFlags.Instance);
            }
            return _camField != null ? _camField.GetValue(gc) as Camera : Camera.main;
        }

        /// <summary>
        /// True between an ApplyGameCamera call and the next RestoreFov; it guards both saving and
        /// restoring.
        /// </summary>
        private static bool _fovOverridden;
        private static FieldInfo _camField;
        private static FieldInfo _distField;
    }
}
