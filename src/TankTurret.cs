/*
 * Runs a tracked-vehicle turret as a Unity component with two variants, chosen once from the
 * vehicle id and stored in _abrams. Initialize regroups the model's named mesh transforms under
 * generated yaw, pitch and hinge nodes, splits or hides leftover geometry, and works out each
 * node's barrel and rotation axes. After that, Update reads crew input every frame, runs reload
 * and chamber timers, fires, and poses the nodes from _yaw, _pitch and the commander angles. Local
 * shots play their effects at once and are broadcast with network weapon ids; damage is applied
 * offline or on the server. NotifyRemoteShot replays a received shot's effects and
 * ApplyNetworkedShot its damage, using the same ids. Static camera helpers take over the game
 * camera for the gunner or commander seat and restore the saved field of view when neither seat is
 * local.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace HmmwvMod
{
    internal class TankTurret : MonoBehaviour
    {
        /// <summary>
        /// Selected weapon slot. The _abrams variant cycles 0 to 2: 0 and 1 are the two cannon
        /// rounds and 2 is the machine gun. The other variant cycles 0 to 3: 0 cannon, 1 coax, 2
        /// and 3 the two missile kinds. ApplyRemote can set any value from 0 to 3.
        /// </summary>
        internal int WeaponIndex => _weaponIndex;
        /// <summary>
        /// True while the gunner's scope toggle is on; Update clears it whenever the local player
        /// holds neither crew seat.
        /// </summary>
        internal bool ScopeOpen => _scope;

        /// <summary>
        /// Builds the turret rig from the loaded model and resets every stock. Order matters
        /// because later steps read transforms found or created by earlier ones. The variant flag
        /// decides which mesh names are looked up, which hinges are built and which cleanup passes
        /// run. Names are searched under scan first and then under the vehicle root, so a separate
        /// visual hierarchy takes priority.
        /// </summary>
        internal void Initialize(HumveeVehicleController controller, Transform visual)
        {
            _controller = controller;
            // The variant is fixed here and every later branch reads _abrams; a null controller
            // passes a null id to IsM1A2.
            _abrams = M1A2Config.IsM1A2(controller != null ? controller.VehicleId : null);
            _w0Ammo = W0AmmoMax();
            _w1Ammo = W1AmmoMax();
            // The _abrams variant has no missile tubes, so the tube count starts at zero and
            // TickReload never refills it there.
            _towTubes = _abrams ? 0 : TowTubesMax;
            _incAmmo = IncAmmoMax();
            _cmdAmmo = CmdAmmoMax();
            _coaxAmmo = CoaxAmmoMax();
            _smokeAmmo = SmokeCount();
            _abramsSmokeSpent = false;
            _abramsSmokeParts.Clear();
            // 0 means the first cannon round is already in the breech at spawn. -1 would mean the
            // breech is empty, and TickCannonChamber would wait for _cannonBusyUntil before
            // loading _want120.
            _chambered120 = 0;
            _want120 = 0;

            // scan falls back to this component's transform when no separate visual root is given;
            // vehicle falls back the same way when there is no controller.
            Transform scan = visual != null ? visual : transform;
            Transform vehicle = controller != null ? controller.transform : transform;

            string basketName = _abrams ? "Object_5" : "Object_17";
            Transform basket = FindNamed(scan, vehicle, basketName);
            _gun = FindNamed(scan, vehicle, _abrams ? "Object_15" : "Object_9");
            // This branch does not look up _missiles or _citv, so later checks on them do nothing
            // for this variant.
            if (_abrams)
            {
                _coax = null;
                _gunnerMg = FindNamed(scan, vehicle, "Object_12");
                _cmdMg = FindNamed(scan, vehicle, "Object_2");
                _smokeMesh = FindNamed(scan, vehicle, "Object_27");
            }
            else
            {
                _missiles = FindNamed(scan, vehicle, "Object_19");
                _coax = FindNamed(scan, vehicle, "Object_8");
                _citv = FindNamed(scan, vehicle, "Object_18");
                _smokeMesh = FindNamed(scan, vehicle, "Object_15");
            }

            // Without the basket no yaw node is made and _turret is not set. ApplyPose then skips
            // yaw, and most placement helpers fall back to this transform.
            if (basket != null)
            {
                // A new empty node becomes the yaw ring. It sits at the computed bearing point
                // with its forward and up matching the hull. The basket is reparented with its
                // world pose kept, so nothing moves on screen when it is attached.
                Transform ring = new GameObject("tank_turret_yaw").transform;
                ring.SetParent(vehicle, false);
                Vector3 bearing = PlaceTurretYawPivot(basket, vehicle);
                ring.position = bearing;
                ring.rotation = Quaternion.LookRotation(vehicle.forward, vehicle.up);
                basket.SetParent(ring, true);
                // Station parts move under the ring before _turret is assigned; AttachStationParts
                // works from its yaw argument, not from the field.
                AttachStationParts(scan, ring, basket);
                _turret = ring;
                // The non-_abrams variant then shifts the ring's children so the fitted race ring
                // lines up with the pivot, and trims the deck mesh down to the islands near the
                // basket.
                if (!_abrams)
                {
                    SeatBradleyOnRace(ring, basket, vehicle);
                    PeelBradleyMixedMeshes();
                }

                // _turretYawLocal is the ring's local axis closest to hull up; it appears in the
                // log line below.
                _turretRest = ring.localRotation;
                _turretYawLocal = DetectLocalAxis(ring, vehicle.up);
            }

            // The barrel axis must be known before BindPitchHinge, because TryBarrelMetrics reads
            // _barrelLocal to find the gun's length and tip.
            _barrelLocal = DetectBarrelLocal();
            // BindPitchHinge creates _pitchNode. Both gun-bit attach methods below return early
            // when it is null, so this call must come first.
            BindPitchHinge();
            if (!_abrams)
            {
                AttachBradleyGunBits();
                BindCitvHinge();
                BindBradleySmokeBanks();
                HideBradleyStrays(scan);
            }
            else
            {
                // On this branch the order is: pitch parts, gunner MG parts onto the turret, smoke
                // banks, mesh peeling, moving hull-like children back to the hull, hiding
                // leftovers, then the gunner MG hinge. The keep tests in the hiding passes check
                // the weapon and smoke-bank transforms, so those are bound before HideAbramsStrays
                // runs.
                AttachAbramsGunBits();
                BindGunnerMgParts();
                BindAbramsSmokeBanks();
                PeelAbramsMixedMeshes();
                UnparentAbramsHullLeftovers(scan);
                HideAbramsStrays(scan);
                BindGunnerMgHinge();
            }
            // Only the _abrams branch builds a commander MG hinge. This method does not look up
            // _cmdMg for the other variant, which uses the _citv hinge for its commander instead.
            if (_abrams)
                BindCommanderMgHinge();
            // One summary line per setup names each bound part, or "none", plus the detected local
            // axes, so a failed name lookup for a model shows up here.
            Plugin.Log.LogInfo(
                (_abrams ? "M1A2 Abrams" : "M3A3 Bradley") +
                " turret: yaw=" + (_turret != null ? _turret.name : "none") +
                " gun=" + (_gun != null ? _gun.name : "none") +
                " coax=" + (_coax != null ? _coax.name : "none") +
                " m2=" + (_gunnerMg != null ? _gunnerMg.name : "none") +
                " cmdMg=" + (_cmdMg != null ? _cmdMg.name : "none") +
                " smoke=" + (_smokeMesh != null ? _smokeMesh.name : "none") +
                " tow=" + (_missiles != null ? _missiles.name : "none") +
                " citv=" + (_citv != null ? _citv.name : "none") +
                " " + string.Format("yawLocal={0} pitchLocal={1} barrelLocal={2}", _turretYawLocal, _pitchLocal, _barrelLocal));
        }

        /// <summary>
        /// Minimum gap between turret pose broadcasts: at 0.05 s the gunner sends at most 20
        /// updates per second.
        /// </summary>
        const float TurretNetInterval = 0.05f;
        /// <summary>
        /// Number of missile tubes; TickReload refills _towTubes up to this count.
        /// </summary>
        const int TowTubesMax = M3A3Config.MissileTubes;
        const float CannonSwapSeconds = M1A2Config.AmmoChangeSeconds;
        /// <summary>
        /// Seconds to load a round into an empty, idle breech. CycleAbramsWeapon uses it only when
        /// the breech is already empty and no timer is running.
        /// </summary>
        const float CannonLoadSeconds = 7f;
        const int MaxSmokePerSide = M1A2Config.SmokePerBank;
        const float TraverseSpeed = M3A3Config.TurretYawSpeed;
        const float PitchMin = M3A3Config.TurretPitchMin;
        const float PitchMax = M3A3Config.TurretPitchMax;
        const float AbramsPitchMin = M1A2Config.TurretPitchMin;
        const float AbramsPitchMax = M1A2Config.TurretPitchMax;

        /// <summary>
        /// Network weapon ids are numbered separately from _weaponIndex. Smoke is 2 and the
        /// commander MG is 3. Cannon shots use 0, and the _abrams MG and the standard missile both
        /// use 1. The other ids come from the config classes. Senders and both receive methods must
        /// agree on these values.
        /// </summary>
        const int NetSmoke = 2;
        const int NetCommanderMg = 3;
        const int NetIncendiary = M1A2Config.NetWeaponIncendiary;
        const int NetTow2B = M3A3Config.NetWeaponTow2B;
        const int NetCoax = M3A3Config.NetWeaponCoax;

        /// <summary>
        /// Applies a peer's turret pose and weapon slot. It is ignored when the local player is
        /// this turret's gunner, so echoes cannot overwrite local input. Slot values outside 1 to 3
        /// become 0.
        /// </summary>
        internal void ApplyRemote(float yaw, float pitch, int weaponIndex, bool stab, bool lead)
        {
            if (IsLocalGunner()) return;
            _yaw = yaw;
            _pitch = pitch;
            if (weaponIndex == 3) _weaponIndex = 3;
            else if (weaponIndex == 2)
                _weaponIndex = 2;
            else if (weaponIndex == 1) _weaponIndex = 1;
            else _weaponIndex = 0;
            // The pose is applied at once instead of waiting for the next Update.
            ApplyPose();
        }

        /// <summary>
        /// Replays the visible and audible part of a peer's shot, with no damage. Branches are
        /// checked in a fixed order, so if a config id equals one checked earlier, the earlier
        /// branch wins. Shell and missile visuals are kept in _pendingShell and _pendingRocket, so
        /// ApplyNetworkedShot can arm that same object instead of spawning a second one.
        /// </summary>
        internal void NotifyRemoteShot(
            Vector3 origin,
            Vector3 dir,
            int weaponIndex)
        {
            if (weaponIndex == NetSmoke)
            {
                VehicleGunFx.LaunchSmokeCanister(origin, dir, _abrams);
                // On the _abrams variant any received smoke hides every launcher mesh, matching
                // the local dump that empties all tubes at once.
                if (_abrams)
                    HideAbramsSpentSmoke();
                return;
            }
            if (weaponIndex == NetCommanderMg)
            {
                SpawnBallistic(origin, dir, GunRoundSize.Hmg, CmdRange());
                PulseFlashAt(origin, 7f);
                PlayMgFx(origin, dir, GunRoundSize.Hmg);
                return;
            }
            if (weaponIndex == NetIncendiary)
            {
                _pendingShell = AbramsShellVisual.Spawn(origin, dir, true, transform.root, this);
                PulseFlash();
                PlayGunFx(0);
                return;
            }
            if (!_abrams && weaponIndex == NetCoax)
            {
                SpawnBallistic(origin, dir, GunRoundSize.Mg, M3A3Config.CoaxRange);
                PulseFlashAt(origin, 7f);
                PlayMgFx(origin, dir, GunRoundSize.Mg);
                return;
            }
            // Id 1 means the standard missile on this variant but the machine gun on the _abrams
            // one. That is why this check is limited to !_abrams and the _abrams MG is handled
            // further down.
            if (!_abrams && IsNetTow(weaponIndex))
            {
                // SpawnRocketVisual already stores the rocket in _pendingRocket; assigning it
                // again keeps it there for ApplyNetworkedShot to arm.
                _pendingRocket = SpawnRocketVisual(
                    origin, dir, IsNetTow2B(weaponIndex));
                Audio().PlayLavSecond(origin);
                return;
            }
            if (_abrams && weaponIndex == 1)
            {
                SpawnBallistic(origin, dir, GunRoundSize.Mg, W1Range());
                PulseFlashAt(origin, 7f);
                PlayMgFx(origin, dir, GunRoundSize.Mg);
                return;
            }
            if (_abrams && weaponIndex == 0)
            {
                _pendingShell = AbramsShellVisual.Spawn(origin, dir, false, transform.root, this);
                PulseFlash();
                PlayGunFx(0);
                return;
            }
            // Anything not matched above falls through to the Cannon25 round effects; this
            // includes the non-_abrams cannon id 0.
            SpawnBallistic(origin, dir, GunRoundSize.Cannon25, W0Range());
            PulseFlash();
            PlayGunFx(weaponIndex);
        }

        /// <summary>
        /// Applies a peer's shot damage, routed by the same ids as NotifyRemoteShot. Smoke deals
        /// none. Hitscan weapons recompute the hit here from origin and dir. Shells and missiles
        /// instead arm a projectile that deals damage on impact. attacker is passed through so hits
        /// are credited and the hit checks skip the shooter's own character.
        /// </summary>
        internal void ApplyNetworkedShot(
            Vector3 origin,
            Vector3 dir,
            int weaponIndex,
            Player attacker)
        {
            if (weaponIndex == NetSmoke)
                return;
            if (weaponIndex == NetCommanderMg)
            {
                ApplyHitscan(origin, dir, CmdRange(), CmdDamage(), attacker, CmdHitRadius());
                return;
            }
            if (weaponIndex == NetIncendiary)
            {
                ArmPendingShell(origin, dir, true, attacker);
                return;
            }
            if (!_abrams && weaponIndex == NetCoax)
            {
                ApplyHitscan(origin, dir, M3A3Config.CoaxRange, M3A3Config.CoaxDamage, attacker, M3A3Config.CoaxHitRadius);
                return;
            }
            if (!_abrams && IsNetTow(weaponIndex))
            {
                // Arms the rocket that NotifyRemoteShot spawned, when one is waiting, and clears
                // the slot so it is armed once. Otherwise it spawns a rocket here so the damage is
                // not lost.
                if (_pendingRocket != null)
                {
                    _pendingRocket.Arm(this, attacker);
                    _pendingRocket = null;
                    return;
                }
                TankRocketVisual rocket = SpawnRocketVisual(
                    origin, dir, IsNetTow2B(weaponIndex));
                rocket?.Arm(this, attacker);
                return;
            }
            // Only the _abrams MG reaches here with id 1, because the other variant's id 1 was
            // taken by the missile branch above.
            if (weaponIndex == 1)
            {
                ApplyHitscan(origin, dir, W1Range(), W1Damage(), attacker, W1HitRadius());
                return;
            }
            if (_abrams && weaponIndex == 0)
            {
                ArmPendingShell(origin, dir, false, attacker);
                return;
            }
            // Default case: cannon hitscan with the W0 stats, which on the non-_abrams variant is
            // the autocannon.
            ApplyHitscan(origin, dir, W0Range(), W0Damage(), attacker, W0HitRadius());
        }

        /// <summary>
        /// Per-frame driver. Reload and chamber timers run for every instance whatever the seating,
        /// so stocks refill even with no crew aboard. Input, traverse and firing run only for the
        /// local gunner; look and fire run only for the local commander. The pose is applied every
        /// frame on every instance, so remote turrets follow the values set by ApplyRemote.
        /// </summary>
        void Update()
        {
            var s = _controller != null ? _controller.Seating : GetComponent<HumveeSeating>();
            bool gunner = s != null && s.IsLocalPlayerGunner();
            bool commander = s != null && s.IsLocalPlayerCommander();
            TickReload();
            if (_abrams)
                TickCannonChamber();

            if (gunner)
            {
                TickCrewInput();
                TickTraverse();
                TickFire();
                TickSmoke();
            }
            else if (commander)
            {
                TickCommanderLook();
                if (_abrams)
                    TickSmoke();
            }
            else
            {
                // A player in neither seat leaves both scopes off, so re-entering a seat starts
                // unscoped.
                _scope = false;
                _cmdScope = false;
            }

            ApplyPose();
            Audio().TickTraverse(_yaw, _pitch);

            // The shared flash light turns off once the 0.04 s window set by PulseFlashAt has
            // passed.
            if (_muzzleFlash != null && Time.time > _flashUntil) _muzzleFlash.enabled = false;

            // Only the local gunner in an online session broadcasts the pose, at most once per
            // TurretNetInterval. The two trailing flags are always sent as false.
            if (gunner && _controller != null && HumveeNet.IsOnlineSession()
                && Time.time >= _nextTurretSend)
            {
                _nextTurretSend = Time.time + TurretNetInterval;
                HumveeMultiplayer.Instance?.BroadcastTurret(
                    _controller.OwnerId, _yaw, _pitch, _weaponIndex, false, false);
            }
        }

        /// <summary>
        /// Gunner key handling, skipped while the trunk or garage GUI is open. On the non-_abrams
        /// variant C steps through 0, 1, 2, 3 and back to 0; Z toggles the scope.
        /// </summary>
        void TickCrewInput()
        {
            if (HumveeTrunk.IsLocalGuiOpen) return;
            if (HumveeGarageMenu.Instance != null && HumveeGarageMenu.Instance.IsOpen) return;
            if (Input.GetKeyDown(KeyCode.C))
            {
                if (_abrams) CycleAbramsWeapon();
                else _weaponIndex = (_weaponIndex + 1) % 4;
            }
            if (Input.GetKeyDown(KeyCode.Z)) _scope = !_scope;
        }

        /// <summary>
        /// Steps the _abrams selection 0, 1, 2, 0. Slots 0 and 1 are cannon rounds and set
        /// _want120; slot 2, the MG, leaves _want120 alone so the breech keeps what it had.
        /// Example: with round 0 chambered, moving from 0 to 1 sets _want120 to 1, empties the
        /// breech (_chambered120 = -1) and starts a CannonSwapSeconds timer. When it expires,
        /// TickCannonChamber loads round 1.
        /// </summary>
        void CycleAbramsWeapon()
        {
            int prev = _weaponIndex;
            _weaponIndex = (_weaponIndex + 1) % 3;
            if (_weaponIndex <= 1)
                _want120 = _weaponIndex;

            // Nothing to do when the new slot is the MG or the index did not change.
            bool rightCannon = _weaponIndex <= 1;
            if (!rightCannon || prev == _weaponIndex)
                return;

            // Lets a timer that has already run out finish loading first, so the comparison below
            // sees the real breech state.
            TickCannonChamber();
            // Example: going from 2 to 0 with round 0 still chambered returns here, and the gun is
            // ready at once.
            if (_chambered120 == _want120)
                return;
            // A chambered round of the other type must be swapped out. This costs
            // CannonSwapSeconds and leaves the breech empty until TickCannonChamber fills it.
            if (_chambered120 >= 0)
            {
                _cannonBusyUntil = Time.time + CannonSwapSeconds;
                _chambered120 = -1;
                return;
            }
            // The breech is already empty. If no timer is running, a full load starts. A running
            // swap or load timer is left alone, and TickCannonChamber loads the newly wanted round
            // when it expires.
            if (_chambered120 < 0 && Time.time >= _cannonBusyUntil)
                _cannonBusyUntil = Time.time + CannonLoadSeconds;
        }

        /// <summary>
        /// Loads the wanted round once the breech is empty and the busy timer has run out. After
        /// setup this is the only place a round is chambered. It runs each frame from Update and
        /// again before each cannon decision.
        /// </summary>
        void TickCannonChamber()
        {
            if (!_abrams)
                return;
            if (_chambered120 >= 0)
                return;
            if (Time.time < _cannonBusyUntil)
                return;
            _chambered120 = _want120;
        }

        /// <summary>
        /// Launches smoke when the smoke key is pressed. It is skipped while GUIs are open or while
        /// the HUD is rebinding that key. The _abrams variant dumps its whole stock in one press
        /// with no cooldown; the other fires a pair per press and then waits SmokeCooldown.
        /// </summary>
        void TickSmoke()
        {
            if (HumveeTrunk.IsLocalGuiOpen) return;
            if (HumveeGarageMenu.Instance != null && HumveeGarageMenu.Instance.IsOpen) return;
            if (LavAdGunnerHud.IsRebindingSmoke) return;
            if (!Plugin.SmokeGrenadePressed()) return;
            if (_smokeAmmo <= 0) return;
            if (!_abrams && Time.time < _smokeReady) return;

            int count;
            if (_abrams)
            {
                count = _smokeAmmo;
                _smokeAmmo = 0;
                // Setting _smokeKick to 1 starts the launcher recoil that ApplySmokeKick decays
                // each frame.
                _smokeKick = 1f;
                FireAbramsSmokeDump(count);
                HideAbramsSpentSmoke();
                return;
            }

            // Pairs are fired while two or more rounds remain, then the last single one. Example:
            // 5 rounds fire as 2, 2 and 1 over three presses.
            count = _smokeAmmo >= 2 ? 2 : 1;
            _smokeAmmo -= count;
            _smokeReady = Time.time + SmokeCooldown();
            _smokeKick = 1f;
            FireSmokeLocal(count);
        }

        /// <summary>
        /// Launches count canisters in turn, at least one even for a count of 0 or less. Each is
        /// broadcast as its own NetSmoke shot, so peers see the same number.
        /// </summary>
        void FireSmokeLocal(int count = 1)
        {
            for (int n = Mathf.Max(1, count), i = 0; i < n; ++i)
            {
            Vector3 origin;
            Vector3 dir;
            // When there are neither banks nor a smoke mesh, a point beside the turret top is
            // used. TrySmokeTube has already flipped _smokeSide, so successive fallback rounds
            // alternate left and right.
            if (!TrySmokeTube(out origin, out dir))
            {
                float side = _smokeSide == 0 ? -1f : 1f;
                Vector3 fwd = FlattenFwd();
                origin = (_turret != null ? _turret.position : transform.position)
                         + transform.up * 1.55f
                         + transform.right * side * 0.70f
                         + fwd * 0.28f;
                dir = (fwd + transform.up * 0.32f + transform.right * side * 0.18f).normalized;
            }

            VehicleGunFx.LaunchSmokeCanister(origin, dir, _abrams);
            if (HumveeNet.IsOnlineSession() && _controller != null)
            {
                // Player id 0 is sent when there is no local player object.
                long pid = Player.m_localPlayer != null
                    ? Player.m_localPlayer.GetPlayerID()
                    : 0L;
                HumveeMultiplayer.Instance?.BroadcastGunFire(
                    _controller.OwnerId, origin, dir, NetSmoke, pid);
            }
            }
        }

        /// <summary>
        /// Splits the dump across the two banks, left first, each capped at MaxSmokePerSide.
        /// Example: count 7 gives left = min(cap, 4) and right = min(cap, 3). With a cap of 3 that
        /// is 3 and 3, and the seventh round is not launched.
        /// </summary>
        void FireAbramsSmokeDump(int count)
        {
            int n = Mathf.Max(1, count);
            int left = Mathf.Min(MaxSmokePerSide, (n + 1) / 2);
            int right = Mathf.Min(MaxSmokePerSide, n - left);
            FireAbramsSmokeBank(_smokeL, -1f, left);
            FireAbramsSmokeBank(_smokeR, 1f, right);
        }

        /// <summary>
        /// Fires the given number of canisters from one bank, fanned evenly. u runs from 0 to 1
        /// across the tubes, or is 0.5 for a single tube so it shoots straight out. Example: 3
        /// tubes get u = 0, 0.5 and 1.
        /// </summary>
        void FireAbramsSmokeBank(Transform bank, float xSign, int tubes)
        {
            int n = Mathf.Max(0, tubes);
            for (int i = 0; i < n; ++i)
            {
                float u = n > 1 ? i / (float)(n - 1) : 0.5f;
                Vector3 origin;
                Vector3 dir;
                AbramsSmokeTube(bank, xSign, u, out origin, out dir);
                VehicleGunFx.LaunchSmokeCanister(origin, dir, true);
                if (HumveeNet.IsOnlineSession() && _controller != null)
                {
                    long pid = Player.m_localPlayer != null
                        ? Player.m_localPlayer.GetPlayerID()
                        : 0L;
                    HumveeMultiplayer.Instance?.BroadcastGunFire(
                        _controller.OwnerId, origin, dir, NetSmoke, pid);
                }
            }
        }

        /// <summary>
        /// Works out one tube's origin and launch direction. With a bank, u moves the origin from
        /// 0.22 m left to 0.22 m right of the bank centre, and yaws the direction from -18 to +18
        /// degrees about hull up, with a small upward tilt. Without a bank, the origin is 1.7 m
        /// above the turret and 0.85 m out on the xSign side, launching up and outward.
        /// </summary>
        void AbramsSmokeTube(
            Transform bank,
            float xSign,
            float u,
            out Vector3 origin,
            out Vector3 dir)
        {
            if (bank != null)
            {
                float span = Mathf.Lerp(-0.22f, 0.22f, u);
                float fan = Mathf.Lerp(-18f, 18f, u);
                origin = bank.position + bank.forward * 0.1f + bank.right * span;
                dir = (Quaternion.AngleAxis(fan, transform.up) * bank.forward + transform.up * 0.20f).normalized;
                return;
            }
            // Turret forward is flattened onto the hull plane; if that leaves a near-zero vector,
            // hull forward is used instead.
            Vector3 fwd = _turret != null
                ? Vector3.ProjectOnPlane(_turret.forward, transform.up)
                : FlattenFwd();
            if (fwd.sqrMagnitude < 0.0001f)
                fwd = FlattenFwd();
            else
                fwd.Normalize();
            Vector3 right = _turret != null ? _turret.right : transform.right;
            Vector3 up = transform.up;
            Vector3 basePos = _turret != null ? _turret.position : transform.position;
            origin = basePos + up * 1.7f + right * xSign * 0.85f + fwd * Mathf.Lerp(-0.16f, 0.22f, u);
            dir = (up * 0.5f + right * xSign * 0.7f + fwd * 0.25f).normalized;
        }

        /// <summary>
        /// Hides every smoke launcher visual once the stock is spent. _abramsSmokeParts-style guard
        /// _abramsSmokeSpent makes later calls do nothing. Besides the bound banks and collected
        /// parts, it searches both the vehicle and the turret, so meshes matching IsAbramsSmokeName
        /// are hidden wherever they ended up.
        /// </summary>
        void HideAbramsSpentSmoke()
        {
            if (!_abrams || _abramsSmokeSpent)
                return;
            _abramsSmokeSpent = true;
            HideRenderers(_smokeL);
            HideRenderers(_smokeR);
            HideRenderers(_smokeMesh);
            for (int i = 0; i < _abramsSmokeParts.Count; ++i)
                HideRenderers(_abramsSmokeParts[i]);
            HideAbramsNamedSmoke(transform);
            if (_turret != null && _turret != transform)
                HideAbramsNamedSmoke(_turret);
        }

        /// <summary>
        /// Includes inactive children, so hidden branches are covered too.
        /// </summary>
        static void HideAbramsNamedSmoke(Transform root)
        {
            if (root == null)
                return;
            Transform[] all = root.GetComponentsInChildren<Transform>(true);
            for (int i = 0; i < all.Length; ++i)
            {
                Transform t = all[i];
                if (t == null)
                    continue;
                if (IsAbramsSmokeName(t.name))
                    HideRenderers(t);
            }
        }

        /// <summary>
        /// Case-insensitive prefix match, so any name that only begins with this one also counts.
        /// </summary>
        static bool IsAbramsSmokeName(string name)
        {
            if (string.IsNullOrEmpty(name))
                return false;
            return name.StartsWith("Object_27", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Commander free look from the mouse, independent of the gunner's turret angles. Gain
        /// drops to 38% with the commander scope on. Pitch is clamped to the variant's config
        /// limits, and yaw is wrapped into -180 to 180. Example: yaw 179 plus a delta of 3 gives
        /// 182, which wraps to -178.
        /// </summary>
        void TickCommanderLook()
        {
            if (HumveeTrunk.IsLocalGuiOpen) return;
            if (HumveeGarageMenu.Instance != null && HumveeGarageMenu.Instance.IsOpen) return;
            if (Input.GetKeyDown(KeyCode.Z)) _cmdScope = !_cmdScope;
            Vector2 m = ZInput.GetMouseDelta();
            float sens = _abrams ? M1A2Config.CommanderLookSpeed : M3A3Config.CommanderLookSpeed;
            float pMin = _abrams ? M1A2Config.CommanderPitchMin : M3A3Config.CommanderPitchMin;
            float pMax = _abrams ? M1A2Config.CommanderPitchMax : M3A3Config.CommanderPitchMax;
            float gain = _cmdScope ? sens * 0.38f : sens;
            _cmdYaw += m.x * gain;
            _cmdPitch = Mathf.Clamp(_cmdPitch + m.y * gain, pMin, pMax);
            if (_cmdYaw > 180f) _cmdYaw -= 360f;
            if (_cmdYaw < -180f) _cmdYaw += 360f;
            // Only the _abrams commander has a weapon; on the other variant the commander seat
            // only looks through the _citv hinge.
            if (_abrams) TickCommanderFire();
        }

        /// <summary>
        /// Hold-to-fire for the commander MG: one shot per CmdInterval while the button is held and
        /// ammo remains. It shares _nextFire with the gunner's weapons. Update runs it only when
        /// the local player is not the gunner.
        /// </summary>
        void TickCommanderFire()
        {
            if (HumveeTrunk.IsLocalGuiOpen) return;
            if (HumveeGarageMenu.Instance != null && HumveeGarageMenu.Instance.IsOpen) return;
            if (!(Input.GetMouseButton(0) || Input.GetKey(KeyCode.Mouse0))
                || Time.time < _nextFire)
                return;
            if (_cmdAmmo <= 0) return;
            _nextFire = Time.time + CmdInterval();
            FireCommanderMgLocal();
            // Ammo is taken after the shot; reaching 0 lets TickReload start the CmdReload timer.
            _cmdAmmo--;
        }

        /// <summary>
        /// Gunner traverse from the mouse delta. The scope cuts gain to 42%, pitch is clamped to
        /// the variant's limits, and yaw wraps into -180 to 180. The angles are only stored here;
        /// ApplyPose turns them into node rotations later in the same Update.
        /// </summary>
        void TickTraverse()
        {
            if (HumveeTrunk.IsLocalGuiOpen) return;
            Vector2 m = ZInput.GetMouseDelta();
            float sens = _abrams ? M1A2Config.TurretYawSpeed : TraverseSpeed;
            float pMin = _abrams ? AbramsPitchMin : PitchMin;
            float pMax = _abrams ? AbramsPitchMax : PitchMax;
            float gain = _scope ? sens * 0.42f : sens;
            _yaw += m.x * gain;
            _pitch = Mathf.Clamp(_pitch + m.y * gain, pMin, pMax);
            if (_yaw > 180f) _yaw -= 360f;
            if (_yaw < -180f) _yaw += 360f;
        }

        /// <summary>
        /// Refills each empty stock after its reload time. Each deadline field uses 0 for "not
        /// started". The first tick with an empty stock sets deadline = now + reload; a later tick
        /// at or past the deadline refills the stock and sets the field back to 0. Example: with a
        /// 4 s W0Reload and the last round fired at t = 10, the refill happens on the first tick at
        /// or after t = 14.
        /// </summary>
        void TickReload()
        {
            if (_w0Ammo <= 0)
            {
                if (_w0ReloadUntil <= 0.01f) _w0ReloadUntil = Time.time + W0Reload();
                if (Time.time >= _w0ReloadUntil)
                {
                    _w0Ammo = W0AmmoMax();
                    _w0ReloadUntil = 0f;
                }
            }
            // On the non-_abrams variant W1 is the missile stock, and refilling it also reloads
            // every tube.
            if (_w1Ammo <= 0)
            {
                if (_w1ReloadUntil <= 0.01f) _w1ReloadUntil = Time.time + W1Reload();
                if (Time.time >= _w1ReloadUntil)
                {
                    _w1Ammo = W1AmmoMax();
                    _w1ReloadUntil = 0f;
                    if (!_abrams) _towTubes = TowTubesMax;
                }
            }
            else if (!_abrams && _towTubes < TowTubesMax)
            {
                if (_towReloadUntil <= 0.01f) _towReloadUntil = Time.time + W1Reload();
                if (Time.time >= _towReloadUntil)
                {
                    _towTubes = Mathf.Min(TowTubesMax, _w1Ammo);
                    _towReloadUntil = 0f;
                }
            }
            else
                _towReloadUntil = 0f;
            // Only the non-_abrams variant has a coax stock to refill.
            if (!_abrams && _coaxAmmo <= 0)
            {
                if (_coaxReloadUntil <= 0.01f) _coaxReloadUntil = Time.time + CoaxReload();
                if (Time.time >= _coaxReloadUntil)
                {
                    _coaxAmmo = CoaxAmmoMax();
                    _coaxReloadUntil = 0f;
                }
            }
            // The incendiary and commander stocks are refilled on both variants, but only the
            // _abrams variant ever spends them.
            if (_incAmmo <= 0)
            {
                if (_incReloadUntil <= 0.01f) _incReloadUntil = Time.time + IncReload();
                if (Time.time >= _incReloadUntil)
                {
                    _incAmmo = IncAmmoMax();
                    _incReloadUntil = 0f;
                }
            }
            if (_cmdAmmo <= 0)
            {
                if (_cmdReloadUntil <= 0.01f) _cmdReloadUntil = Time.time + CmdReload();
                if (Time.time >= _cmdReloadUntil)
                {
                    _cmdAmmo = CmdAmmoMax();
                    _cmdReloadUntil = 0f;
                }
            }
        }

        /// <summary>
        /// Gunner firing while the button is held. The _abrams MG and every non-_abrams weapon are
        /// rate-limited by _nextFire. The _abrams cannon is instead gated by the chamber: it fires
        /// only when the breech holds the round matching the selected slot and no timer is running,
        /// and each shot empties the breech.
        /// </summary>
        void TickFire()
        {
            if (HumveeTrunk.IsLocalGuiOpen) return;
            if (HumveeGarageMenu.Instance != null && HumveeGarageMenu.Instance.IsOpen) return;
            if (!(Input.GetMouseButton(0) || Input.GetKey(KeyCode.Mouse0))
                || Time.time < _nextFire)
                return;
            if (_abrams)
            {
                if (_weaponIndex == 2)
                {
                    if (_w1Ammo <= 0) return;
                    _nextFire = Time.time + W1Interval();
                    FireHitscanLocal(1);
                    _w1Ammo--;
                    return;
                }

                // Loads a round whose timer has just expired, so a shot can go out on the same
                // frame.
                TickCannonChamber();
                if (Time.time < _cannonBusyUntil)
                    return;
                // The selection and the chamber disagree, for example just after switching, until
                // the swap finishes.
                if (_chambered120 != _weaponIndex)
                    return;

                if (_weaponIndex == 1)
                {
                    if (_incAmmo <= 0) return;
                    FireShellLocal(true);
                    _incAmmo--;
                }
                else
                {
                    if (_w0Ammo <= 0) return;
                    FireShellLocal(false);
                    _w0Ammo--;
                }

                // After the shot the breech is empty and _want120 is the fired type, so
                // TickCannonChamber reloads the same round once the interval runs out. Example:
                // firing round 0 at t = 20 with a W0Interval of 6 makes the next round 0 ready at
                // t = 26.
                _chambered120 = -1;
                _want120 = _weaponIndex;
                _cannonBusyUntil = Time.time + (_weaponIndex == 1
                    ? IncInterval()
                    : W0Interval());
            }
            else
            {
                if (IsBradleyCoax())
                {
                    if (_coaxAmmo <= 0)
                        return;
                    _nextFire = Time.time + CoaxInterval();
                    FireCoaxLocal();
                    _coaxAmmo--;
                    return;
                }
                // Only one guided missile may be in flight: while TowIsLive the trigger is
                // ignored. A shot needs both a loaded tube and stock, and spends one of each.
                if (IsTowSelected())
                {
                    if (TowIsLive)
                        return;
                    if (_towTubes <= 0 || _w1Ammo <= 0)
                        return;
                    _nextFire = Time.time + W1Interval();
                    FireMissileLocal();
                    _towTubes--;
                    _w1Ammo--;
                    return;
                }
                if (_w0Ammo <= 0) return;
                _nextFire = Time.time + W0Interval();
                FireHitscanLocal(0);
                _w0Ammo--;
            }
        }

        /// <summary>
        /// Turns the stored angles into node rotations. Yaw is measured from hull forward on the
        /// hull plane and applied as a world rotation, so the ring follows the hull as it moves.
        /// Pitch is a local rotation about _pitchLocal on top of the rest pose. The MG, _citv and
        /// smoke-bank poses follow.
        /// </summary>
        void ApplyPose()
        {
            if (_turret != null)
            {
                Vector3 fwd = Quaternion.AngleAxis(_yaw, transform.up) * FlattenFwd();
                if (fwd.sqrMagnitude < 0.0001f) fwd = FlattenFwd();
                _turret.rotation = Quaternion.LookRotation(fwd, transform.up);
            }

            if (_pitchNode != null)
                _pitchNode.localRotation = _pitchRest
                    * Quaternion.AngleAxis(_pitch, _pitchLocal);
            ApplyCommanderMgPose();
            ApplyGunnerMgPose();
            ApplyCitvPose();
            ApplySmokeKick();
        }

        /// <summary>
        /// Unit hull forward with any up component removed; if the result is near zero, hull
        /// forward is returned unchanged. Most direction fallbacks in this class use this method.
        /// </summary>
        Vector3 FlattenFwd()
        {
            Vector3 f = Vector3.ProjectOnPlane(transform.forward, transform.up);
            return f.sqrMagnitude > 0.0001f ? f.normalized : transform.forward;
        }

        /// <summary>
        /// Fires the gunner's hitscan weapon. Index 0 is the cannon; 1 is the W1 weapon, which
        /// TickFire uses only for the _abrams MG. Effects play locally at once. Damage is applied
        /// here offline or on the server; an online client only broadcasts the shot.
        /// </summary>
        void FireHitscanLocal(int weapon)
        {
            Vector3 o, d;
            GetSightAim(out o, out d);
            Player attacker = Player.m_localPlayer;
            if (_abrams && weapon == 1)
            {
                SpawnBallistic(o, d, GunRoundSize.Mg, W1Range());
                PulseFlashAt(o, 7f);
                PlayMgFx(o, d, GunRoundSize.Mg);
            }
            else
            {
                SpawnBallistic(o, d, GunRoundSize.Cannon25, weapon == 1 ? W1Range() : W0Range());
                PulseFlash();
                PlayGunFx(weapon);
            }

            // Range, damage and radius come from the W0 or W1 set, chosen by the same index.
            float range = weapon == 1 ? W1Range() : W0Range();
            float dmg = weapon == 1 ? W1Damage() : W0Damage();
            float radius = weapon == 1 ? W1HitRadius() : W0HitRadius();
            if (HumveeNet.IsOnlineSession())
            {
                long wpid = attacker != null ? attacker.GetPlayerID() : 0L;
                if (_controller != null)
                    HumveeMultiplayer.Instance?.BroadcastGunFire(
                        _controller.OwnerId, o, d, weapon, wpid);
                if (HumveeNet.IsServer())
                    ApplyHitscan(o, d, range, dmg, attacker, radius);
            }
            else
                ApplyHitscan(o, d, range, dmg, attacker, radius);
        }

        /// <summary>
        /// Same flow as FireHitscanLocal for the coax, using the fixed coax stats from M3A3Config
        /// and the id NetCoax.
        /// </summary>
        void FireCoaxLocal()
        {
            Vector3 o, d;
            GetSightAim(out o, out d);
            Player attacker = Player.m_localPlayer;
            SpawnBallistic(o, d, GunRoundSize.Mg, M3A3Config.CoaxRange);
            PulseFlashAt(o, 7f);
            PlayMgFx(o, d, GunRoundSize.Mg);

            if (HumveeNet.IsOnlineSession())
            {
                long wpid = attacker != null ? attacker.GetPlayerID() : 0L;
                if (_controller != null)
                    HumveeMultiplayer.Instance?.BroadcastGunFire(
                        _controller.OwnerId, o, d, NetCoax, wpid);
                if (HumveeNet.IsServer())
                    ApplyHitscan(o, d, M3A3Config.CoaxRange, M3A3Config.CoaxDamage, attacker, M3A3Config.CoaxHitRadius);
            }
            else
                ApplyHitscan(o, d, M3A3Config.CoaxRange, M3A3Config.CoaxDamage, attacker, M3A3Config.CoaxHitRadius);
        }

        /// <summary>
        /// Same flow for the commander MG: aimed by GetCommanderAim and sent as NetCommanderMg.
        /// </summary>
        void FireCommanderMgLocal()
        {
            Vector3 o, d;
            GetCommanderAim(out o, out d);
            Player attacker = Player.m_localPlayer;
            SpawnBallistic(o, d, GunRoundSize.Hmg, CmdRange());
            PulseFlashAt(o, 7f);
            PlayMgFx(o, d, GunRoundSize.Hmg);

            if (HumveeNet.IsOnlineSession())
            {
                long pid = attacker != null ? attacker.GetPlayerID() : 0L;
                if (_controller != null)
                    HumveeMultiplayer.Instance?.BroadcastGunFire(
                        _controller.OwnerId, o, d, NetCommanderMg, pid);
                if (HumveeNet.IsServer())
                    ApplyHitscan(o, d, CmdRange(), CmdDamage(), attacker, CmdHitRadius());
            }
            else
                ApplyHitscan(o, d, CmdRange(), CmdDamage(), attacker, CmdHitRadius());
        }

        /// <summary>
        /// Launches a missile from the next tube. The rocket is recorded as _liveTow, which blocks
        /// further shots until it reports dead or NotifyTowEnded clears it. It is armed only
        /// offline or on the server, so one instance deals the damage. _pendingRocket is cleared
        /// because SpawnRocketVisual also stores the local rocket there; a later ApplyNetworkedShot
        /// on this instance then spawns its own rocket instead of arming this one.
        /// </summary>
        void FireMissileLocal()
        {
            Vector3 o, d;
            // GetMissileMuzzle with its default cycleTube flips _missileSide, so tubes alternate
            // from shot to shot.
            GetMissileMuzzle(out o, out d);
            Player attacker = Player.m_localPlayer;
            bool topAttack = IsTow2BSelected();
            TankRocketVisual rocket = SpawnRocketVisual(o, d, topAttack);
            if (rocket != null)
            {
                _liveTow = rocket;
                if (!HumveeNet.IsOnlineSession() || HumveeNet.IsServer())
                    rocket.Arm(this, attacker);
            }
            _pendingRocket = null;
            Audio().PlayLavSecond(o);

            if (HumveeNet.IsOnlineSession() && _controller != null)
            {
                long pid = attacker != null ? attacker.GetPlayerID() : 0L;
                // The standard missile goes out as id 1 and the top-attack kind as NetTow2B.
                int wpn = topAttack ? NetTow2B : 1;
                HumveeMultiplayer.Instance?.BroadcastGunFire(
                    _controller.OwnerId, o, d, wpn, pid);
            }
        }

        /// <summary>
        /// Fires a cannon shell at the sight point. As with the missile, the shell is armed only
        /// offline or on the server, while the visual flies on every peer. It is sent as id 0 or
        /// NetIncendiary.
        /// </summary>
        void FireShellLocal(bool incendiary)
        {
            Vector3 o, d;
            GetSightAim(out o, out d);
            Player attacker = Player.m_localPlayer;
            AbramsShellVisual shell = AbramsShellVisual.Spawn(o, d, incendiary, transform.root, this);
            if (shell != null && (!HumveeNet.IsOnlineSession() || HumveeNet.IsServer()))
                shell.Arm(this, attacker);
            _pendingShell = null;
            PulseFlash();
            PlayGunFx(0);

            if (HumveeNet.IsOnlineSession() && _controller != null)
            {
                long pid = attacker != null ? attacker.GetPlayerID() : 0L;
                int wpn = incendiary ? NetIncendiary : 0;
                HumveeMultiplayer.Instance?.BroadcastGunFire(
                    _controller.OwnerId, o, d, wpn, pid);
            }
        }

        /// <summary>
        /// Arms the shell that NotifyRemoteShot spawned for the same shot, clearing the slot
        /// afterwards. When none is waiting, it spawns a fresh shell so the damage still happens.
        /// </summary>
        void ArmPendingShell(
            Vector3 origin,
            Vector3 dir,
            bool incendiary,
            Player attacker)
        {
            if (_pendingShell != null)
            {
                _pendingShell.Arm(this, attacker);
                _pendingShell = null;
                return;
            }
            AbramsShellVisual shell = AbramsShellVisual.Spawn(
                origin, dir, incendiary, transform.root, this);
            shell?.Arm(this, attacker);
        }

        /// <summary>
        /// Resolves an instant hit along dir. A sphere cast of the given radius is tried first,
        /// with a plain ray as fallback when that finds nothing. Hits are sorted by distance
        /// because the cast-all results are not ordered. The first collider not part of this
        /// vehicle ends the shot: a living character takes damage, a destructible takes damage, and
        /// anything else simply stops it. Dead characters, the attacker and this vehicle's
        /// occupants are passed through.
        /// </summary>
        void ApplyHitscan(
            Vector3 origin,
            Vector3 dir,
            float range,
            float damage,
            Player attacker,
            float radius)
        {
            // A zero direction cannot be cast, so the shot is dropped.
            if (dir.sqrMagnitude < 0.0001f)
                return;
            dir.Normalize();
            RaycastHit[] sphereHits = Physics.SphereCastAll(
                origin,
                radius,
                dir,
                range,
                ~0,
                QueryTriggerInteraction.Ignore);
            if (sphereHits == null || sphereHits.Length == 0)
                sphereHits = Physics.RaycastAll(
                    origin,
                    dir,
                    range,
                    ~0,
                    QueryTriggerInteraction.Ignore);
            if (sphereHits == null || sphereHits.Length == 0)
                return;

            Array.Sort(sphereHits, (a, b) => a.distance.CompareTo(b.distance));

            HumveeSeating seating = _controller != null
                ? _controller.Seating
                : GetComponent<HumveeSeating>();

            for (int i = 0; i < sphereHits.Length; ++i)
            {
                Collider col = sphereHits[i].collider;
                if (col == null)
                    continue;
                if (col.transform.root == transform.root)
                    continue;

                Character ch = col.GetComponentInParent<Character>();
                if (ch != null)
                {
                    if (ch.IsDead())
                        continue;
                    if (attacker != null && ch == attacker)
                        continue;
                    if (seating != null && seating.OccupiesThisVehicle(ch))
                        continue;

                    // Damage split for characters: pierce gets the full value, generic 45% and
                    // blunt 12%. Example: 100 gives 100, 45 and 12.
                    HitData hit = BuildGunHit(damage, sphereHits[i].point, dir, col, attacker);
                    hit.m_damage.m_pierce = damage;
                    hit.m_damage.m_damage = damage * 0.45f;
                    hit.m_damage.m_blunt = damage * 0.12f;
                    ch.Damage(hit);
                    break;
                }

                // A non-character that is, or sits under, an IDestructible gets pierce 100%, chop
                // 55%, pickaxe 25% and blunt 20%. The loop ends after this collider either way.
                IDestructible destructible = col.GetComponentInParent<IDestructible>();
                if (destructible != null)
                {
                    HitData hit = BuildGunHit(damage, sphereHits[i].point, dir, col, attacker);
                    hit.m_damage.m_pierce = damage;
                    hit.m_damage.m_chop = damage * 0.55f;
                    hit.m_damage.m_pickaxe = damage * 0.25f;
                    hit.m_damage.m_blunt = damage * 0.20f;
                    destructible.Damage(hit);
                }
                break;
            }
        }

        /// <summary>
        /// Blast flash for a missile impact, with no damage.
        /// </summary>
        internal void PlayMissileBlast(Vector3 point)
        {
            SpawnBlast(point);
        }

        /// <summary>
        /// Impact of a W0 cannon shell: a flash, then a short 2.8 m hitscan that starts 0.35 m
        /// before the impact point along dir. This catches the collider at the impact with W0
        /// damage and radius. A zero direction is replaced by hull forward.
        /// </summary>
        internal void DetonateApfsds(Vector3 point, Vector3 dir, Player attacker)
        {
            SpawnBlast(point);
            if (dir.sqrMagnitude < 0.0001f)
                dir = FlattenFwd();
            dir.Normalize();
            ApplyHitscan(point - dir * 0.35f, dir, 2.8f, W0Damage(), attacker, W0HitRadius());
        }

        /// <summary>
        /// Incendiary impact: a flash and a burn zone every time, plus the immediate fire burst
        /// only when armed.
        /// </summary>
        internal void DetonateIncendiary(Vector3 point, Player attacker, bool armed)
        {
            SpawnBlast(point);
            AbramsBurnZone.Spawn(point, this, attacker, armed);
            if (armed)
                IncendiaryBurst(point, attacker);
        }

        /// <summary>
        /// Periodic damage from a burn zone. Radius and damage per tick come from config, and the
        /// kinetic part is a quarter of the fire part. World breaking is on, and an existing
        /// burning effect is refreshed rather than newly ignited. Nothing happens when either value
        /// is 0.01 or below.
        /// </summary>
        internal void ApplyBurnTick(Vector3 point, Player attacker)
        {
            float r = M1A2Config.BurnRadius;
            float dps = M1A2Config.BurnTickDamage;
            if (r <= 0.01f || dps <= 0.01f) return;
            ApplyFireSplash(point, attacker, r, dps, dps * 0.25f, true, false);
        }

        /// <summary>
        /// Missile impact: a flash plus SplashDamage, whose radius and damage split depend on the
        /// variant and topAttack.
        /// </summary>
        internal void DetonateMissile(Vector3 point, Player attacker, bool topAttack = false)
        {
            SpawnBlast(point);
            SplashDamage(point, attacker, topAttack);
        }

        void IncendiaryBurst(Vector3 point, Player attacker)
        {
            ApplyFireSplash(point, attacker, M1A2Config.IncendiarySplash, M1A2Config.IncendiaryFireDamage, M1A2Config.IncendiaryDamage, true, true);
        }

        /// <summary>
        /// Area damage with fire. Every non-trigger collider in the sphere is visited, but each
        /// character and each destructible is damaged once however many colliders it owns, through
        /// one set of instance ids. Characters are skipped when dead, when they are the attacker,
        /// or when they ride this vehicle. World objects are touched only when breakWorld is set.
        /// </summary>
        void ApplyFireSplash(
            Vector3 point,
            Player attacker,
            float splash,
            float fire,
            float kinetic,
            bool breakWorld,
            bool ignite)
        {
            if (splash <= 0.01f)
                return;
            Collider[] cols = Physics.OverlapSphere(point, splash, ~0, QueryTriggerInteraction.Ignore);
            if (cols == null)
                return;
            HumveeSeating seating = _controller != null
                ? _controller.Seating
                : GetComponent<HumveeSeating>();
            HashSet<int> hit = new HashSet<int>();
            for (int i = 0; i < cols.Length; ++i)
            {
                Collider c = cols[i];
                if (c == null)
                    continue;
                if (c.transform.root == transform.root)
                    continue;

                Character ch = c.GetComponentInParent<Character>();
                if (ch != null)
                {
                    if (ch.IsDead())
                        continue;
                    if (attacker != null && ch == attacker)
                        continue;
                    if (seating != null && seating.OccupiesThisVehicle(ch))
                        continue;
                    if (!hit.Add(ch.GetInstanceID()))
                        continue;
                    // Characters get total = fire + kinetic: fire as fire damage, 45% of kinetic
                    // as blunt and 35% as generic, plus the burning effect. Example: fire 30 and
                    // kinetic 20 give fire 30, blunt 9 and generic 7.
                    float total = fire + kinetic;
                    Vector3 dir = ch.transform.position - point;
                    HitData h = BuildGunHit(total, point, dir.normalized, c, attacker);
                    h.m_damage.m_fire = fire;
                    h.m_damage.m_blunt = kinetic * 0.45f;
                    h.m_damage.m_damage = kinetic * 0.35f;
                    h.m_statusEffectHash = BurningHash;
                    ch.Damage(h);
                    // ignite always adds a fresh burning effect and a fire visual; otherwise an
                    // existing effect only has its time reset.
                    if (ignite)
                        IgniteCharacter(ch, M1A2Config.BurnSeconds);
                    else
                        RefreshBurning(ch, M1A2Config.BurnSeconds);
                    continue;
                }

                if (!breakWorld)
                    continue;
                IDestructible destructible = c.GetComponentInParent<IDestructible>();
                if (destructible == null)
                    continue;
                // Destructibles are keyed by their component when it is one, else by the collider,
                // so several colliders of one object count once.
                int key = destructible as Component != null
                    ? ((Component)destructible).GetInstanceID()
                    : c.GetInstanceID();
                if (!hit.Add(key))
                    continue;
                Vector3 muzzle;
                Vector3 muzzleDir;
                // For world objects the hit direction is the main barrel's direction from
                // GetMuzzle, not the direction away from the blast.
                GetMuzzle(out muzzle, out muzzleDir);
                HitData worldHit = BuildGunHit(
                    fire + kinetic,
                    point,
                    muzzleDir,
                    c,
                    attacker);
                // World split: fire as fire damage, then 50% of kinetic as blunt, 55% as chop and
                // 25% as pickaxe.
                worldHit.m_damage.m_fire = fire;
                worldHit.m_damage.m_blunt = kinetic * 0.5f;
                worldHit.m_damage.m_chop = kinetic * 0.55f;
                worldHit.m_damage.m_pickaxe = kinetic * 0.25f;
                destructible.Damage(worldHit);
                if (ignite)
                {
                    Component targetComponent = destructible as Component;
                    if (targetComponent != null)
                        AbramsBurnZone.AttachFire(targetComponent.transform, c.ClosestPoint(point));
                }
            }
        }

        /// <summary>
        /// Extends an existing burning effect to the given seconds, or adds one if it is missing;
        /// null or dead characters are skipped.
        /// </summary>
        static void RefreshBurning(Character character, float seconds)
        {
            if (character == null || character.IsDead())
                return;
            SEMan se = character.GetSEMan();
            if (se == null)
                return;
            var e = se.GetStatusEffect(BurningHash);
            if (e != null)
                e.m_ttl = seconds;
            else
                se.AddStatusEffect(BurningHash, true);
        }

        /// <summary>
        /// Always adds burning again and sets its time to the given seconds. It also attaches a
        /// fire visual at the character's centre, even when the character has no status manager.
        /// </summary>
        static void IgniteCharacter(Character character, float seconds)
        {
            if (character == null || character.IsDead())
                return;
            SEMan se = character.GetSEMan();
            if (se != null)
            {
                se.AddStatusEffect(BurningHash, true);
                var e = se.GetStatusEffect(BurningHash);
                if (e != null)
                    e.m_ttl = seconds;
            }
            AbramsBurnZone.AttachFire(character.transform, character.GetCenterPoint());
        }

        /// <summary>
        /// Missile splash. The _abrams variant uses the M1A2 missile values; the other variant uses
        /// the top-attack or standard values. Each character and destructible is hit once, with the
        /// same exclusions as ApplyFireSplash. The top-attack split is blunt-heavy and the standard
        /// one pierce-heavy.
        /// </summary>
        void SplashDamage(Vector3 point, Player attacker, bool topAttack = false)
        {
            float radius;
            float dmg;
            if (_abrams)
            {
                radius = M1A2Config.MissileSplash;
                dmg = M1A2Config.MissileDamage;
            }
            else if (topAttack)
            {
                radius = M3A3Config.Tow2BSplash;
                dmg = M3A3Config.Tow2BDamage;
            }
            else
            {
                radius = M3A3Config.MissileSplash;
                dmg = M3A3Config.MissileDamage;
            }
            if (radius <= 0.01f)
                return;
            Collider[] cols = Physics.OverlapSphere(point, radius, ~0, QueryTriggerInteraction.Ignore);
            if (cols == null)
                return;
            HumveeSeating seating = _controller != null
                ? _controller.Seating
                : GetComponent<HumveeSeating>();
            HashSet<int> hit = new HashSet<int>();
            for (int i = 0; i < cols.Length; ++i)
            {
                Collider c = cols[i];
                if (c == null)
                    continue;
                if (c.transform.root == transform.root)
                    continue;

                Character ch = c.GetComponentInParent<Character>();
                if (ch != null)
                {
                    if (ch.IsDead())
                        continue;
                    if (attacker != null && ch == attacker)
                        continue;
                    if (seating != null && seating.OccupiesThisVehicle(ch))
                        continue;
                    if (!hit.Add(ch.GetInstanceID()))
                        continue;
                    Vector3 dir = ch.transform.position - point;
                    HitData h = BuildGunHit(
                        dmg,
                        point,
                        dir.normalized,
                        c,
                        attacker);
                    // Example with dmg 200: top-attack gives blunt 200, pierce 110 and generic 90;
                    // standard gives pierce 200, blunt 44 and generic 70.
                    if (topAttack)
                    {
                        h.m_damage.m_blunt = dmg;
                        h.m_damage.m_pierce = dmg * 0.55f;
                        h.m_damage.m_damage = dmg * 0.45f;
                    }
                    else
                    {
                        h.m_damage.m_pierce = dmg;
                        h.m_damage.m_blunt = dmg * 0.22f;
                        h.m_damage.m_damage = dmg * 0.35f;
                    }
                    ch.Damage(h);
                    continue;
                }

                IDestructible destructible = c.GetComponentInParent<IDestructible>();
                if (destructible != null)
                {
                    int key = destructible as Component != null
                        ? ((Component)destructible).GetInstanceID()
                        : c.GetInstanceID();
                    if (!hit.Add(key))
                        continue;
                    Vector3 exit;
                    Vector3 muzzleDir;
                    GetMuzzle(out exit, out muzzleDir);
                    HitData h = BuildGunHit(dmg, point, muzzleDir, c, attacker);
                    // Object split: top-attack uses blunt 100%, chop 90% and pickaxe 55%; standard
                    // uses pierce 100%, blunt 35%, chop 65% and pickaxe 40%.
                    if (topAttack)
                    {
                        h.m_damage.m_blunt = dmg;
                        h.m_damage.m_chop = dmg * 0.9f;
                        h.m_damage.m_pickaxe = dmg * 0.55f;
                    }
                    else
                    {
                        h.m_damage.m_pierce = dmg;
                        h.m_damage.m_blunt = dmg * 0.35f;
                        h.m_damage.m_chop = dmg * 0.65f;
                        h.m_damage.m_pickaxe = dmg * 0.4f;
                    }
                    destructible.Damage(h);
                }
            }
        }

        /// <summary>
        /// Base hit shared by all turret damage. It is ranged, neither dodgeable nor blockable, has
        /// the turret hit type and crossbow skill, tool tier 4 and stagger 1.2. Push force is 12%
        /// of damage capped at 70, so 300 damage gives 36 and 1000 gives 70. Callers overwrite the
        /// damage components afterwards, so the damage argument only sets the push.
        /// </summary>
        static HitData BuildGunHit(
            float damage,
            Vector3 point,
            Vector3 dir,
            Collider col,
            Player attacker)
        {
            HitData hit = new HitData();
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
            // Without an attacker the hit carries no owner.
            if (attacker != null)
                hit.SetAttacker(attacker);
            return hit;
        }

        /// <summary>
        /// Moves the variant's configured station parts onto the yaw ring, keeping world pose. Each
        /// name is searched under scan and then this transform, and the basket and anything already
        /// on the ring are skipped. On the _abrams variant, known station names always go on the
        /// ring; other parts that look like hull stay put, and small leftovers are hidden and
        /// logged. Finally each bound weapon and smoke transform is forced onto the ring.
        /// </summary>
        void AttachStationParts(Transform scan, Transform yaw, Transform basket)
        {
            string[] parts = _abrams ? M1A2Config.StationParts : M3A3Config.StationParts;
            for (int i = 0; i < parts.Length; ++i)
            {
                Transform t = TrackedVehicleSetup.FindChildByName(scan, parts[i]) ??
                              TrackedVehicleSetup.FindChildByName(transform, parts[i]);
                if (t == null)
                    continue;
                if (t == basket)
                    continue;
                // IsChildOf is also true for the node itself, so the ring and anything already
                // under it are skipped.
                if (t.IsChildOf(yaw))
                    continue;
                if (_abrams && IsAbramsStationName(t.name))
                {
                    t.SetParent(yaw, true);
                    continue;
                }
                if (_abrams && LooksLikeHullMesh(t, basket))
                    continue;
                if (_abrams && IsAbramsLeftover(t))
                {
                    HideRenderers(t);
                    Plugin.Log.LogInfo(string.Format(
                        "M1A2 skipped leftover {0} size={1}",
                        t.name,
                        Encapsulate(t).size));
                    continue;
                }
                t.SetParent(yaw, true);
            }

            if (_gun != null && !_gun.IsChildOf(yaw))
                _gun.SetParent(yaw, true);
            if (_missiles != null && !_missiles.IsChildOf(yaw))
                _missiles.SetParent(yaw, true);
            if (_coax != null && !_coax.IsChildOf(yaw))
                _coax.SetParent(yaw, true);
            if (_cmdMg != null && !_cmdMg.IsChildOf(yaw))
                _cmdMg.SetParent(yaw, true);
            if (_gunnerMg != null && !_gunnerMg.IsChildOf(yaw))
                _gunnerMg.SetParent(yaw, true);
            if (_smokeMesh != null && !_smokeMesh.IsChildOf(yaw))
                _smokeMesh.SetParent(yaw, true);
        }

        /// <summary>
        /// Hides leftover geometry on the _abrams model in two passes: first each transform whose
        /// name is in M1A2Config.HideMeshes, then renderers that the size and material heuristics
        /// flag. The shared set of instance ids stops the second pass from handling again what the
        /// first one hid.
        /// </summary>
        void HideAbramsStrays(Transform scan)
        {
            if (!_abrams) return;
            HashSet<int> hidden = new HashSet<int>();
            for (int i = 0; i < M1A2Config.HideMeshes.Length; ++i)
            {
                string n = M1A2Config.HideMeshes[i];
                HideAllNamed(scan, n, hidden);
                HideAllNamed(transform, n, hidden);
            }
            HideStrayRenderers(scan, hidden);
            HideStrayRenderers(transform, hidden);
        }

        /// <summary>
        /// Same two passes for the other variant, using M3A3Config.HideMeshes.
        /// </summary>
        void HideBradleyStrays(Transform scan)
        {
            if (_abrams) return;
            HashSet<int> hidden = new HashSet<int>();
            for (int i = 0; i < M3A3Config.HideMeshes.Length; ++i)
            {
                string n = M3A3Config.HideMeshes[i];
                HideAllNamed(scan, n, hidden);
                HideAllNamed(transform, n, hidden);
            }
            HideStrayRenderers(scan, hidden);
            HideStrayRenderers(transform, hidden);
        }

        /// <summary>
        /// Hides transforms under root whose name equals name, ignoring case. The gun, the missile
        /// pod and any configured gun-pitch part are protected even when listed. seen records
        /// handled ids, so a transform reached from both scan and the vehicle root is hidden and
        /// logged once.
        /// </summary>
        void HideAllNamed(Transform root, string name, HashSet<int> seen)
        {
            if (root == null || string.IsNullOrEmpty(name))
                return;
            Transform[] all = root.GetComponentsInChildren<Transform>(true);
            for (int i = 0; i < all.Length; ++i)
            {
                Transform t = all[i];
                if (t == null) continue;
                if (t == _gun || t == _missiles) continue;
                if (IsBradleyGunPitchName(t.name)) continue;
                if (IsAbramsGunPitchName(t.name)) continue;
                // On the _abrams variant a station name is spared unless it exactly equals the
                // listed name; this test is case-sensitive, unlike the one below.
                if (_abrams && IsAbramsStationName(t.name) && t.name != name) continue;
                if (!string.Equals(t.name, name, StringComparison.OrdinalIgnoreCase))
                    continue;
                int id = t.GetInstanceID();
                if (!seen.Add(id))
                    continue;
                HideRenderers(t);
                Plugin.Log.LogInfo((_abrams ? "M1A2" : "M3A3") +
                                    " hid named leftover " + t.name);
            }
        }

        /// <summary>
        /// Heuristic pass over enabled renderers. Kept visuals and already handled ids are skipped.
        /// Only bounds with a diagonal between 0.08 and 8.2 are considered, and among those a
        /// renderer is hidden when it looks untextured or barrel-shaped. Each hide is logged with
        /// the measurements that decided it.
        /// </summary>
        void HideStrayRenderers(Transform root, HashSet<int> seen)
        {
            if (root == null)
                return;
            Renderer[] all = root.GetComponentsInChildren<Renderer>(true);
            for (int i = 0; i < all.Length; ++i)
            {
                Renderer r = all[i];
                if (r == null || !r.enabled)
                    continue;
                Transform t = r.transform;
                if (t == null)
                    continue;
                if (IsKeptVehicleVisual(t))
                    continue;
                int id = t.GetInstanceID();
                if (seen.Contains(id))
                    continue;
                Bounds b = r.bounds;
                float mag = b.size.magnitude;
                if (mag < 0.08f || mag > 8.2f)
                    continue;
                bool junk = IsUntexturedJunk(r, mag);
                bool barrel = IsStrayBarrelSize(b.size);
                if (!junk && !barrel)
                    continue;
                seen.Add(id);
                HideRenderers(t);
                Plugin.Log.LogInfo(
                    (_abrams ? "M1A2" : "M3A3") + " hid leftover " + t.name +
                    " size=" + b.size +
                    " mag=" + mag.ToString("0.00") + " " +
                    string.Format("junk={0} barrel={1} parent={2}",
                        junk,
                        barrel,
                        t.parent != null ? t.parent.name : "none"));
            }
        }

        /// <summary>
        /// Picks the variant's keep test for the heuristic hiding pass.
        /// </summary>
        bool IsKeptVehicleVisual(Transform t)
        {
            if (!_abrams)
                return IsKeptBradleyVisual(t);
            return IsKeptAbramsVisual(t);
        }

        /// <summary>
        /// True for anything that must survive the cleanup. That covers the bound weapons, _citv
        /// and smoke banks and anything under them, the configured pitch, _citv and station names,
        /// and six fixed names kept on the hull. A null transform counts as kept.
        /// </summary>
        bool IsKeptBradleyVisual(Transform t)
        {
            if (t == null)
                return true;
            if (IsWeaponMesh(t) || IsBradleyGunPitchName(t.name) || IsBradleyCitvName(t.name))
                return true;
            for (Transform p = t; p != null; p = p.parent)
            {
                if (p == _gun || p == _missiles || p == _coax || p == _citv)
                    return true;
                if (p == _smokeL || p == _smokeR)
                    return true;
                if (IsBradleyGunPitchName(p.name) || IsBradleyCitvName(p.name))
                    return true;
            }
            string n = t.name;
            if (IsBradleyStationName(n))
                return true;
            return string.Equals(n, "Object_3", StringComparison.OrdinalIgnoreCase)
                   || string.Equals(n, "Object_6", StringComparison.OrdinalIgnoreCase)
                   || string.Equals(n, "Object_20", StringComparison.OrdinalIgnoreCase)
                   || string.Equals(n, "Object_21", StringComparison.OrdinalIgnoreCase)
                   || string.Equals(n, "Object_22", StringComparison.OrdinalIgnoreCase)
                   || string.Equals(n, "Object_23", StringComparison.OrdinalIgnoreCase);
        }

        static bool IsBradleyStationName(string n)
        {
            if (string.IsNullOrEmpty(n))
                return false;
            for (int i = 0; i < M3A3Config.StationParts.Length; ++i)
            {
                if (string.Equals(n, M3A3Config.StationParts[i], StringComparison.OrdinalIgnoreCase))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// A station part counts as a leftover when it is not kept and is either barrel-shaped or
        /// judged untextured by IsUntexturedJunk, using its own mesh renderer or its first child's.
        /// </summary>
        bool IsAbramsLeftover(Transform t)
        {
            if (t == null || IsKeptAbramsVisual(t))
                return false;
            if (IsStrayBarrelSize(Encapsulate(t).size))
                return true;
            MeshRenderer mr = t.GetComponent<MeshRenderer>();
            if (mr == null)
                mr = t.GetComponentInChildren<MeshRenderer>(true);
            if (mr != null && mr.enabled)
                return IsUntexturedJunk(mr, mr.bounds.size.magnitude);
            return false;
        }

        bool IsKeptAbramsVisual(Transform t)
        {
            if (t == null)
                return true;
            if (IsWeaponMesh(t))
                return true;
            for (Transform p = t; p != null; p = p.parent)
            {
                if (p == _gun || p == _coax || p == _gunnerMg || p == _cmdMg ||
                    p == _smokeMesh || p == _smokeL || p == _smokeR ||
                    p == _cmdMgHinge || p == _gunnerMgHinge)
                    return true;
            }
            string n = t.name;
            if (IsAbramsStationName(n))
                return true;
            return string.Equals(n, "Object_3", StringComparison.OrdinalIgnoreCase)
                || string.Equals(n, "Object_8", StringComparison.OrdinalIgnoreCase)
                || string.Equals(n, "Object_36", StringComparison.OrdinalIgnoreCase)
                || string.Equals(n, "Object_37", StringComparison.OrdinalIgnoreCase)
                || string.Equals(n, "Object_38", StringComparison.OrdinalIgnoreCase)
                || string.Equals(n, "Object_39", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Tests for a long, thin shape. The longest side must exceed 2.05 and also exceed 4.8
        /// times the mean of the other two. Example: 0.2 x 0.2 x 3 has a longest side of 3 and a
        /// girth of 0.2, and 3 &gt; 0.96, so it counts; 1 x 1 x 3 has a girth of 1 and fails.
        /// </summary>
        static bool IsStrayBarrelSize(Vector3 size)
        {
            float long0 = Mathf.Max(size.x, Mathf.Max(size.y, size.z));
            float girth = (size.x + size.y + size.z - long0) * 0.5f;
            return long0 > 2.05f && girth > 0.01f && long0 > girth * 4.8f;
        }

        /// <summary>
        /// Flags a small renderer as a placeholder. It returns false above a 4.8 diagonal or when
        /// any main texture is found. With no material it returns true below 3.6. Otherwise it
        /// returns true when the tint's grayscale is below 0.88, with _BaseColor taking precedence
        /// over _Color, so a plain white untextured material stays.
        /// </summary>
        static bool IsUntexturedJunk(Renderer r, float mag)
        {
            if (r == null || mag > 4.8f)
                return false;
            Material m = r.sharedMaterial;
            if (m == null)
                return mag < 3.6f;
            Texture tex = m.mainTexture;
            if (tex == null && m.HasProperty("_MainTex"))
                tex = m.GetTexture("_MainTex");
            if (tex == null && m.HasProperty("_BaseMap"))
                tex = m.GetTexture("_BaseMap");
            if (tex != null)
                return false;
            Color c = Color.white;
            if (m.HasProperty("_Color"))
                c = m.color;
            if (m.HasProperty("_BaseColor"))
                c = m.GetColor("_BaseColor");
            return c.grayscale < 0.88f;
        }

        /// <summary>
        /// Decides whether a part belongs to the hull rather than the turret. Six fixed names per
        /// variant count as hull outright. Otherwise its renderer bounds are compared with the
        /// basket's. A wide part reaching 0.28 below the basket's base is hull. Next, a compact
        /// part centred over the basket's footprint counts as turret, and this check comes before
        /// the last two. Finally, a part lying entirely below the base + 0.2, or wide and 0.5
        /// below, is hull.
        /// </summary>
        bool LooksLikeHullMesh(Transform t, Transform turretBasket)
        {
            if (t == null)
                return false;
            if (IsWeaponMesh(t) || IsBradleyGunPitchName(t.name))
                return false;
            string n = t.name;
            if (_abrams)
            {
                if (string.Equals(n, "Object_3", StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(n, "Object_8", StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(n, "Object_36", StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(n, "Object_37", StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(n, "Object_38", StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(n, "Object_39", StringComparison.OrdinalIgnoreCase))
                    return true;
            }
            else
            {
                if (string.Equals(n, "Object_3", StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(n, "Object_6", StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(n, "Object_20", StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(n, "Object_21", StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(n, "Object_22", StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(n, "Object_23", StringComparison.OrdinalIgnoreCase))
                    return true;
            }

            Renderer[] rs = t.GetComponentsInChildren<Renderer>(true);
            if (rs == null || rs.Length == 0)
                return false;
            Bounds b = rs[0].bounds;
            for (int i = 1; i < rs.Length; ++i)
            {
                if (rs[i] != null)
                    b.Encapsulate(rs[i].bounds);
            }
            float footprint = Mathf.Max(b.size.z, b.size.x);
            if (turretBasket != null)
            {
                Renderer[] tr = turretBasket.GetComponentsInChildren<Renderer>(true);
                if (tr != null && tr.Length > 0)
                {
                    Bounds tb = tr[0].bounds;
                    for (int i = 1; i < tr.Length; ++i)
                    {
                        if (tr[i] != null)
                            tb.Encapsulate(tr[i].bounds);
                    }
                    if (footprint > 2.45f && b.min.y < tb.min.y - 0.28f)
                        return true;
                    float hdist = Vector2.Distance(
                        new Vector2(b.center.x, b.center.z),
                        new Vector2(tb.center.x, tb.center.z));
                    float spanXZ = Mathf.Max(tb.extents.x, tb.extents.z);
                    // Example: a basket with a horizontal half-width of 1 accepts a centre up to
                    // 1.8 m away.
                    bool insideFootprint = hdist < spanXZ * 1.25f + 0.55f;
                    bool compact = b.size.magnitude < 3.4f && footprint < 2.35f;
                    if (insideFootprint && compact && b.center.y > tb.min.y - 0.85f)
                        return false;
                    if (b.max.y < tb.min.y + 0.2f)
                        return true;
                    if (b.min.y < tb.min.y - 0.5f && footprint > 2.4f)
                        return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Identity check against the bound weapon, _citv and smoke transforms only; their children
        /// do not count.
        /// </summary>
        bool IsWeaponMesh(Transform t)
        {
            return t == _gun || t == _missiles || t == _coax || t == _gunnerMg ||
                   t == _cmdMg || t == _smokeMesh || t == _citv || t == _smokeL || t == _smokeR;
        }

        /// <summary>
        /// The configured station names, plus the five names Initialize looks up on this variant:
        /// basket, gun, gunner MG, commander MG and smoke mesh.
        /// </summary>
        static bool IsAbramsStationName(string n)
        {
            if (string.IsNullOrEmpty(n))
                return false;
            for (int i = 0; i < M1A2Config.StationParts.Length; ++i)
            {
                if (string.Equals(n, M1A2Config.StationParts[i], StringComparison.OrdinalIgnoreCase))
                    return true;
            }
            return string.Equals(n, "Object_5", StringComparison.OrdinalIgnoreCase)
                || string.Equals(n, "Object_15", StringComparison.OrdinalIgnoreCase)
                || string.Equals(n, "Object_12", StringComparison.OrdinalIgnoreCase)
                || string.Equals(n, "Object_2", StringComparison.OrdinalIgnoreCase)
                || string.Equals(n, "Object_27", StringComparison.OrdinalIgnoreCase);
        }

        static bool IsAbramsGunPitchName(string n)
        {
            if (string.IsNullOrEmpty(n))
                return false;
            for (int i = 0; i < M1A2Config.GunPitchParts.Length; ++i)
            {
                if (string.Equals(n, M1A2Config.GunPitchParts[i], StringComparison.OrdinalIgnoreCase))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// This test and IsBradleyGunPitchName below always return false on the _abrams variant, so
        /// their name lists affect only the other model.
        /// </summary>
        bool IsBradleyCitvName(string n)
        {
            if (_abrams || string.IsNullOrEmpty(n))
                return false;
            for (int i = 0; i < M3A3Config.CitvParts.Length; ++i)
            {
                if (string.Equals(n, M3A3Config.CitvParts[i], StringComparison.OrdinalIgnoreCase))
                    return true;
            }
            return false;
        }

        bool IsBradleyGunPitchName(string n)
        {
            if (_abrams || string.IsNullOrEmpty(n))
                return false;
            for (int i = 0; i < M3A3Config.GunPitchParts.Length; ++i)
            {
                if (string.Equals(n, M3A3Config.GunPitchParts[i], StringComparison.OrdinalIgnoreCase))
                    return true;
            }
            return false;
        }

        bool IsBradleyGroundLeftover(Transform t, Transform basket)
        {
            if (t == null || IsWeaponMesh(t) || IsBradleyGunPitchName(t.name))
                return false;
            Bounds tb = Encapsulate(t);
            Bounds bb = Encapsulate(basket);
            if (tb.max.y < bb.min.y - 0.25f && tb.size.magnitude < 2.5f)
                return true;
            return LooksLikeGrayPlaceholder(t);
        }

        static bool LooksLikeGrayPlaceholder(Transform t)
        {
            MeshRenderer mr = t.GetComponent<MeshRenderer>();
            if (mr == null)
                mr = t.GetComponentInChildren<MeshRenderer>(true);
            if (mr == null || !mr.enabled)
                return false;
            if (mr.bounds.size.magnitude > 4.8f)
                return false;

            Material m = mr.sharedMaterial;
            if (m == null)
                return true;
            Texture tex = m.mainTexture;
            if (tex == null && m.HasProperty("_MainTex"))
                tex = m.GetTexture("_MainTex");
            if (tex != null)
                return false;

            Color c = Color.white;
            if (m.HasProperty("_Color"))
                c = m.color;
            float g = c.grayscale;
            return g > 0.28f && g < 0.82f;
        }

        /// <summary>
        /// Disables every renderer under t, inactive ones included; the GameObjects themselves stay
        /// active.
        /// </summary>
        static void HideRenderers(Transform t)
        {
            if (t == null) return;
            Renderer[] rs = t.GetComponentsInChildren<Renderer>(true);
            for (int i = 0; i < rs.Length; ++i)
            {
                if (rs[i] != null) rs[i].enabled = false;
            }
        }

        /// <summary>
        /// Counterpart that re-enables every renderer under t; it is used after moving parts onto
        /// hinges.
        /// </summary>
        static void EnsureRenderersOn(Transform t)
        {
            if (t == null) return;
            Renderer[] rs = t.GetComponentsInChildren<Renderer>(true);
            for (int i = 0; i < rs.Length; ++i)
            {
                if (rs[i] != null) rs[i].enabled = true;
            }
        }

        /// <summary>
        /// Moves the configured gun-pitch parts of the non-_abrams model under _pitchNode so they
        /// elevate with the gun. It skips the gun, the missile pod, and anything that looks like
        /// hull relative to the turret. The named weapons are then switched back on so they stay
        /// visible.
        /// </summary>
        void AttachBradleyGunBits()
        {
            if (_pitchNode == null) return;
            for (int i = 0; i < M3A3Config.GunPitchParts.Length; ++i)
            {
                string n = M3A3Config.GunPitchParts[i];
                Transform t = FindNamed(_turret, transform, n);
                if (t == null || t == _gun || t == _missiles) continue;
                if (LooksLikeHullMesh(t, _turret))
                    continue;
                EnsureRenderersOn(t);
                t.SetParent(_pitchNode, true);
                Plugin.Log.LogInfo("M3A3 gun pitch +" + n);
            }
            if (_gun != null) EnsureRenderersOn(_gun);
            if (_missiles != null) EnsureRenderersOn(_missiles);
            if (_coax != null) EnsureRenderersOn(_coax);
            if (_citv != null) EnsureRenderersOn(_citv);
        }

        /// <summary>
        /// _abrams counterpart: every configured gun-pitch part except the gun itself goes under
        /// _pitchNode, with no hull test.
        /// </summary>
        void AttachAbramsGunBits()
        {
            if (!_abrams || _pitchNode == null)
                return;
            for (int i = 0; i < M1A2Config.GunPitchParts.Length; ++i)
            {
                string n = M1A2Config.GunPitchParts[i];
                Transform t = FindNamed(_turret, transform, n);
                if (t == null || t == _gun)
                    continue;
                EnsureRenderersOn(t);
                t.SetParent(_pitchNode, true);
                Plugin.Log.LogInfo("M1A2 gun pitch +" + n);
            }
            if (_gun != null) EnsureRenderersOn(_gun);
        }

        /// <summary>
        /// Moves the _abrams gunner MG parts onto the turret so they traverse with it. When
        /// Initialize's lookup found no gunner MG, the part with that name is adopted as _gunnerMg.
        /// The search runs under the turret and this transform, which are different roots from the
        /// ones Initialize searched.
        /// </summary>
        void BindGunnerMgParts()
        {
            if (!_abrams)
                return;
            Transform parent = _turret != null ? _turret : transform;
            for (int i = 0; i < M1A2Config.GunnerMgParts.Length; ++i)
            {
                Transform t = FindNamed(_turret, transform, M1A2Config.GunnerMgParts[i]);
                if (t == null)
                    continue;
                if (_gunnerMg == null && t.name == "Object_12")
                    _gunnerMg = t;
                if (!t.IsChildOf(parent))
                    t.SetParent(parent, true);
                EnsureRenderersOn(t);
            }
        }

        /// <summary>
        /// Builds two smoke bank nodes for the _abrams turret. The source is the bound smoke mesh,
        /// else the first collected smoke part, else the turret. Banks start at the left and right
        /// of the source's bounds, a little forward and up. When the mesh is readable they move to
        /// the mean vertex of each half instead. Collected parts are then reparented to the bank on
        /// their side, and the source mesh is split into per-bank copies so the halves recoil
        /// separately.
        /// </summary>
        void BindAbramsSmokeBanks()
        {
            if (!_abrams || _turret == null)
                return;
            CollectAbramsSmokeParts();
            Transform src = _smokeMesh != null
                ? _smokeMesh
                : (_abramsSmokeParts.Count > 0 ? _abramsSmokeParts[0] : null);
            if (src == null)
                src = _turret;
            if (src != null && src != _turret && !src.IsChildOf(_turret))
                src.SetParent(_turret, true);

            Bounds b = Encapsulate(src);
            Vector3 right = _turret.right;
            Vector3 up = _turret.up;
            Vector3 fwd = Vector3.ProjectOnPlane(_turret.forward, transform.up);
            if (fwd.sqrMagnitude < 0.0001f)
                fwd = FlattenFwd();
            else
                fwd.Normalize();
            // Example: a source half-width of 0.6 puts each bank 0.372 m to the side (62%); a
            // half-width of 0.3 gives 0.186, so the 0.28 m minimum applies.
            Vector3 leftPos = b.center
                - right * Mathf.Max(0.28f, b.extents.x * 0.62f)
                + fwd * Mathf.Max(0.08f, b.extents.z * 0.22f)
                + up * 0.06f;
            Vector3 rightPos = b.center
                + right * Mathf.Max(0.28f, b.extents.x * 0.62f)
                + fwd * Mathf.Max(0.08f, b.extents.z * 0.22f)
                + up * 0.06f;
            TryAbramsSmokeIslandCenters(src, right, ref leftPos, ref rightPos);
            _smokeL = MakeSmokeBank("m1a2_smoke_l", leftPos, -1f, fwd, right, up);
            _smokeR = MakeSmokeBank("m1a2_smoke_r", rightPos, 1f, fwd, right, up);
            if (_smokeL != null)
                _smokeLRest = _smokeL.localRotation;
            if (_smokeR != null)
                _smokeRRest = _smokeR.localRotation;
            // Parts are reparented to banks only when two or more were collected.
            if (_abramsSmokeParts.Count >= 2)
                ParentAbramsSmokePartsToBanks(right);
            if (src != null && IsAbramsSmokeName(src.name))
                TryPeelAbramsSmokeSides(src, _smokeL, _smokeR, right);
            Plugin.Log.LogInfo(string.Format(
                "M1A2 smoke banks src={0} parts={1}",
                src != null ? src.name : "none",
                _abramsSmokeParts.Count));
        }

        /// <summary>
        /// Gathers smoke parts by name from the vehicle and the turret, then adds the bound smoke
        /// mesh if its name matches and it is missing; the Contains checks keep the list free of
        /// duplicates.
        /// </summary>
        void CollectAbramsSmokeParts()
        {
            _abramsSmokeParts.Clear();
            CollectNamedSmoke(transform, _abramsSmokeParts);
            if (_turret != null)
                CollectNamedSmoke(_turret, _abramsSmokeParts);
            if (_smokeMesh != null && !_abramsSmokeParts.Contains(_smokeMesh)
                && IsAbramsSmokeName(_smokeMesh.name))
                _abramsSmokeParts.Add(_smokeMesh);
        }

        static void CollectNamedSmoke(Transform root, List<Transform> dst)
        {
            if (root == null)
                return;
            Transform[] all = root.GetComponentsInChildren<Transform>(true);
            for (int i = 0; i < all.Length; ++i)
            {
                Transform t = all[i];
                if (t == null || !IsAbramsSmokeName(t.name))
                    continue;
                if (!dst.Contains(t))
                    dst.Add(t);
            }
        }

        /// <summary>
        /// Each part goes to the left bank if its bounds centre lies left of the turret origin
        /// along rightDir, and to the right bank otherwise.
        /// </summary>
        void ParentAbramsSmokePartsToBanks(Vector3 rightDir)
        {
            Vector3 origin = _turret != null ? _turret.position : transform.position;
            for (int i = 0; i < _abramsSmokeParts.Count; ++i)
            {
                Transform t = _abramsSmokeParts[i];
                if (t == null)
                    continue;
                Bounds tb = Encapsulate(t);
                float side = Vector3.Dot(tb.center - origin, rightDir);
                Transform bank = side < 0f ? _smokeL : _smokeR;
                if (bank == null)
                    continue;
                if (!t.IsChildOf(bank))
                    t.SetParent(bank, true);
            }
        }

        /// <summary>
        /// Replaces the two bank positions with the mean world position of the source mesh's
        /// vertices on each side of its bounds centre. It gives up and leaves the positions as they
        /// were when the mesh is missing or unreadable, has fewer than 6 vertices, or has fewer
        /// than 3 on either side.
        /// </summary>
        static bool TryAbramsSmokeIslandCenters(
            Transform src,
            Vector3 rightDir,
            ref Vector3 leftPos,
            ref Vector3 rightPos)
        {
            if (src == null)
                return false;
            MeshFilter mf = src.GetComponent<MeshFilter>();
            if (mf == null)
                mf = src.GetComponentInChildren<MeshFilter>(true);
            if (mf == null || mf.sharedMesh == null || !mf.sharedMesh.isReadable)
                return false;
            Vector3[] v = mf.sharedMesh.vertices;
            if (v == null || v.Length < 6)
                return false;
            Vector3 center = Encapsulate(src).center;
            Vector3 sumL = Vector3.zero;
            Vector3 sumR = Vector3.zero;
            int nL = 0;
            int nR = 0;
            for (int i = 0; i < v.Length; ++i)
            {
                Vector3 wv = src.TransformPoint(v[i]);
                if (Vector3.Dot(wv - center, rightDir) < 0f)
                {
                    sumL += wv;
                    ++nL;
                }
                else
                {
                    sumR += wv;
                    ++nR;
                }
            }
            if (nL < 3 || nR < 3)
                return false;
            leftPos = sumL / nL;
            rightPos = sumR / nR;
            return true;
        }

        /// <summary>
        /// Splits the source mesh by triangle: a triangle whose centroid lies left of the bounds
        /// centre goes to the left bank, every other one to the right. Each half is rebuilt as a
        /// child mesh of its bank, and the source renderer is switched off so the two copies
        /// replace it on screen. It needs a readable mesh with at least three triangles.
        /// </summary>
        void TryPeelAbramsSmokeSides(
            Transform src,
            Transform left,
            Transform rightHinge,
            Vector3 rightDir)
        {
            if (src == null || left == null || rightHinge == null)
                return;
            MeshFilter mf = src.GetComponent<MeshFilter>();
            if (mf == null)
                mf = src.GetComponentInChildren<MeshFilter>(true);
            if (mf == null || mf.sharedMesh == null || !mf.sharedMesh.isReadable)
                return;
            Mesh mesh = mf.sharedMesh;
            Vector3[] v = mesh.vertices;
            int[] tris = mesh.triangles;
            if (v == null || tris == null || tris.Length < 9)
                return;
            Vector3[] n = mesh.normals;
            Vector2[] uv = mesh.uv;
            Vector3 center = Encapsulate(src).center;
            var partLeft = new List<int>();
            var partRight = new List<int>();
            for (int t = 0; t < tris.Length; t += 3)
            {
                int ia = tris[t];
                int ib = tris[t + 1];
                int ic = tris[t + 2];
                Vector3 c = (src.TransformPoint(v[ia]) + src.TransformPoint(v[ib]) +
                             src.TransformPoint(v[ic])) / 3f;
                float side = Vector3.Dot(c - center, rightDir);
                if (side < 0f)
                {
                    partLeft.Add(ia);
                    partLeft.Add(ib);
                    partLeft.Add(ic);
                }
                else
                {
                    partRight.Add(ia);
                    partRight.Add(ib);
                    partRight.Add(ic);
                }
            }
            if (partLeft.Count >= 3)
                AttachPeeledSmoke(src, mesh, v, n, uv, partLeft, left, "smoke_l_mesh");
            if (partRight.Count >= 3)
                AttachPeeledSmoke(src, mesh, v, n, uv, partRight, rightHinge, "smoke_r_mesh");
            if (partLeft.Count >= 3 || partRight.Count >= 3)
            {
                MeshRenderer mr = src.GetComponent<MeshRenderer>();
                if (mr == null)
                    mr = src.GetComponentInChildren<MeshRenderer>(true);
                if (mr != null)
                    mr.enabled = false;
            }
        }

        /// <summary>
        /// Trims each configured _abrams hull part down to the mesh islands that belong with the
        /// turret, using a keep box around the basket, gun and machine guns.
        /// </summary>
        void PeelAbramsMixedMeshes()
        {
            if (!_abrams)
                return;
            Bounds keep = AbramsKeepBounds();
            for (int i = 0; i < M1A2Config.PeelHullParts.Length; ++i)
            {
                Transform t = FindNamed(_turret, transform, M1A2Config.PeelHullParts[i]);
                if (t == null)
                    continue;
                PeelKeepIslands(t, keep);
            }
        }

        /// <summary>
        /// Union of the basket, gun and both machine guns' bounds, each first enlarged by its own
        /// margin. Falls back to the turret's bounds, and then to a 2.4 m box at this transform,
        /// when none exist.
        /// </summary>
        Bounds AbramsKeepBounds()
        {
            Bounds keep = default(Bounds);
            bool any = false;
            // any records whether keep holds a real box yet, because default(Bounds) sits at the
            // world origin and would be stretched to include it.
            void Add(Transform t, float expand)
            {
                if (t == null)
                    return;
                Bounds b = Encapsulate(t);
                if (expand > 0f)
                    b.Expand(expand);
                if (!any)
                {
                    keep = b;
                    any = true;
                }
                else
                    keep.Encapsulate(b);
            }
            Add(FindNamed(_turret, transform, "Object_5"), 1.2f);
            Add(_gun, 0.4f);
            Add(_cmdMg, 0.6f);
            Add(_gunnerMg, 0.6f);
            if (!any && _turret != null)
                keep = Encapsulate(_turret);
            if (!any)
                keep = new Bounds(transform.position, Vector3.one * 2.4f);
            return keep;
        }

        /// <summary>
        /// Keeps only the connected pieces of src's mesh that belong with the turret. Triangles
        /// sharing a vertex index are merged into islands with a union-find. An island is dropped
        /// when its longest side is over 1.55 for the two MG meshes or 3.35 otherwise, when its
        /// centre is more than 0.18 below the keep box, or when it lies outside the keep footprint
        /// and is longer than 1.6. The filter gets a new mesh with only the kept triangles.
        /// </summary>
        void PeelKeepIslands(Transform src, Bounds keep)
        {
            if (src == null)
                return;
            MeshFilter mf = src.GetComponent<MeshFilter>();
            if (mf == null)
                mf = src.GetComponentInChildren<MeshFilter>(true);
            if (mf == null || mf.sharedMesh == null || !mf.sharedMesh.isReadable)
                return;
            Mesh mesh = mf.sharedMesh;
            Vector3[] v = mesh.vertices;
            int[] tris = mesh.triangles;
            if (v == null || tris == null || tris.Length < 9)
                return;
            int triCount = tris.Length / 3;
            int[] parent = new int[triCount];
            // Root lookup with path halving: each step points a node at its grandparent, which
            // keeps later lookups short.
            int Find(int i)
            {
                while (parent[i] != i)
                {
                    parent[i] = parent[parent[i]];
                    i = parent[i];
                }
                return i;
            }
            void Union(int a, int b)
            {
                a = Find(a);
                b = Find(b);
                if (a != b)
                    parent[b] = a;
            }
            for (int i = 0; i < triCount; ++i)
                parent[i] = i;
            // Records the first triangle seen for each vertex index, and joins every later
            // triangle using that index to it. Vertices that share a position but not an index
            // stay in separate islands.
            var vertTri = new Dictionary<int, int>(v.Length);
            for (int t = 0; t < triCount; ++t)
            {
                for (int k = 0; k < 3; ++k)
                {
                    int vi = tris[t * 3 + k];
                    if (vertTri.TryGetValue(vi, out int o))
                        Union(t, o);
                    else
                        vertTri[vi] = t;
                }
            }
            var islands = new Dictionary<int, List<int>>();
            for (int t = 0; t < triCount; ++t)
            {
                int root = Find(t);
                if (!islands.TryGetValue(root, out List<int> list))
                {
                    list = new List<int>();
                    islands[root] = list;
                }
                list.Add(t);
            }
            var keepTris = new List<int>();
            int keptCount = 0;
            int dropCount = 0;
            foreach (KeyValuePair<int, List<int>> kv in islands)
            {
                List<int> isl = kv.Value;
                Vector3 sum = Vector3.zero;
                int n = 0;
                float minY = float.MaxValue;
                float maxExtent = 0f;
                Vector3 lo = Vector3.one * float.MaxValue;
                Vector3 hi = Vector3.one * float.MinValue;
                for (int i = 0; i < isl.Count; ++i)
                {
                    int t = isl[i];
                    for (int k = 0; k < 3; ++k)
                    {
                        Vector3 wv = src.TransformPoint(v[tris[t * 3 + k]]);
                        sum += wv;
                        ++n;
                        minY = Mathf.Min(minY, wv.y);
                        lo = Vector3.Min(lo, wv);
                        hi = Vector3.Max(hi, wv);
                    }
                }
                if (n < 3)
                    continue;
                Vector3 icenter = sum / n;
                Vector3 ext = hi - lo;
                maxExtent = Mathf.Max(ext.x, Mathf.Max(ext.y, ext.z));
                bool gunOnly = string.Equals(src.name, "Object_12", StringComparison.OrdinalIgnoreCase)
                               || string.Equals(src.name, "Object_2", StringComparison.OrdinalIgnoreCase);
                bool longBarrel = maxExtent > (gunOnly ? 1.55f : 3.35f);
                bool underKeep = icenter.y < keep.min.y - 0.18f;
                Vector2 flat = new Vector2(icenter.x - keep.center.x, icenter.z - keep.center.z);
                // Example: a keep box with half-sizes 1.2 and 1.0 gives a footprint radius of 2.1,
                // so an island 2.5 m away horizontally and 2 m long is dropped.
                float footMax = Mathf.Max(keep.extents.x, keep.extents.z) + 0.9f;
                bool farFromKeep = flat.magnitude > footMax && maxExtent > 1.6f;
                if (longBarrel || underKeep || farFromKeep)
                {
                    dropCount += isl.Count;
                    continue;
                }
                keptCount += isl.Count;
                for (int i = 0; i < isl.Count; ++i)
                {
                    int t = isl[i];
                    keepTris.Add(tris[t * 3]);
                    keepTris.Add(tris[t * 3 + 1]);
                    keepTris.Add(tris[t * 3 + 2]);
                }
            }
            // Nothing changes unless there is something to keep (at least three triangles) and
            // something was dropped.
            if (keepTris.Count < 9 || keptCount == 0 || dropCount == 0)
                return;
            // The new mesh reuses the full vertex array with fewer triangles. It replaces only
            // this filter's sharedMesh; the original mesh object is left untouched.
            Mesh peeled = new Mesh { name = mesh.name + "_turret" };
            peeled.vertices = v;
            if (mesh.normals != null && mesh.normals.Length == v.Length)
                peeled.normals = mesh.normals;
            if (mesh.uv != null && mesh.uv.Length == v.Length)
                peeled.uv = mesh.uv;
            peeled.triangles = keepTris.ToArray();
            peeled.RecalculateBounds();
            mf.sharedMesh = peeled;
            Plugin.Log.LogInfo(string.Format(
                "M1A2 peeled {0} keepTris={1} dropTris={2}", src.name, keptCount, dropCount));
        }

        /// <summary>
        /// Puts the non-_abrams _citv part on a hinge centred on its bounds and facing its detected
        /// long axis, then moves its configured parts under the hinge. The rest rotation is stored
        /// so ApplyCitvPose can return to it.
        /// </summary>
        void BindCitvHinge()
        {
            if (_abrams) return;
            Transform c = _citv != null ? _citv : FindNamed(_turret, transform, "Object_18");
            if (c == null) return;
            _citv = c;
            Transform parent = _turret != null ? _turret : transform;

            _citvBarrelLocal = DetectMeshBarrelLocal(_citv);
            Vector3 d;
            Vector3 tip;
            Vector3 cc;
            float minA;
            float maxA;
            if (!TryMeshBarrelMetrics(_citv, _citvBarrelLocal, out d, out tip, out cc, out minA, out maxA))
            {
                d = FlattenFwd();
                cc = Encapsulate(_citv).center;
            }
            if (d.sqrMagnitude < 0.0001f)
                d = FlattenFwd();
            d.Normalize();

            Transform hinge = new GameObject("m3a3_citv").transform;
            hinge.SetParent(parent, true);
            hinge.SetPositionAndRotation(cc, Quaternion.LookRotation(d, transform.up));
            _citv.SetParent(hinge, true);

            for (int i = 0; i < M3A3Config.CitvParts.Length; ++i)
            {
                Transform t = FindNamed(_turret, transform, M3A3Config.CitvParts[i]);
                if (t == null || t == _citv)
                    continue;
                t.SetParent(hinge, true);
                EnsureRenderersOn(t);
            }

            _citvHinge = hinge;
            _citvHingeRest = hinge.localRotation;
            Plugin.Log.LogInfo(string.Format(
                "M3A3 CITV hinge on {0} dir={1}", _citv.name, d));
        }

        /// <summary>
        /// While the local player is commander, the _citv hinge points along the commander's aim.
        /// Otherwise it returns to rest, so remote viewers and empty vehicles see it parked.
        /// </summary>
        void ApplyCitvPose()
        {
            if (_citvHinge == null) return;
            HumveeSeating s = _controller != null
                ? _controller.Seating
                : GetComponent<HumveeSeating>();
            bool commander = s != null && s.IsLocalPlayerCommander();
            if (!commander)
            {
                _citvHinge.localRotation = _citvHingeRest;
                return;
            }
            Vector3 dir;
            GetCommanderAimDir(out dir);
            if (dir.sqrMagnitude < 0.0001f)
                dir = FlattenFwd();
            dir.Normalize();
            _citvHinge.rotation = Quaternion.LookRotation(dir, transform.up);
        }

        /// <summary>
        /// Smoke banks for the non-_abrams variant. The layout is the same as the _abrams version
        /// but with a larger forward offset (28% of the source depth). TryPeelSmokeBanks then moves
        /// the launcher triangles onto the banks.
        /// </summary>
        void BindBradleySmokeBanks()
        {
            if (_abrams || _turret == null) return;
            Transform src = _smokeMesh != null ? _smokeMesh
                : FindNamed(_turret, transform, "Object_15");
            if (src == null) src = _turret;
            Bounds b = Encapsulate(src);
            Vector3 right = _turret.right;
            Vector3 up = _turret.up;
            Vector3 fwd = Vector3.ProjectOnPlane(_turret.forward, transform.up);
            if (fwd.sqrMagnitude < 0.0001f)
                fwd = FlattenFwd();
            else
                fwd.Normalize();
            Vector3 leftPos = b.center - right * Mathf.Max(0.28f, b.extents.x * 0.62f) +
                              fwd * Mathf.Max(0.08f, b.extents.z * 0.28f) +
                              up * 0.06f;
            Vector3 rightPos = b.center + right * Mathf.Max(0.28f, b.extents.x * 0.62f) +
                               fwd * Mathf.Max(0.08f, b.extents.z * 0.28f) +
                               up * 0.06f;
            _smokeL = MakeSmokeBank("m3a3_smoke_l", leftPos, -1f, fwd, right, up);
            _smokeR = MakeSmokeBank("m3a3_smoke_r", rightPos, 1f, fwd, right, up);
            if (_smokeL != null)
                _smokeLRest = _smokeL.localRotation;
            if (_smokeR != null)
                _smokeRRest = _smokeR.localRotation;
            TryPeelSmokeBanks(src, _smokeL, _smokeR, fwd, right);
        }

        /// <summary>
        /// Creates a bank node on the turret at pos, facing outward. For the left bank the facing
        /// is 0.35 up, 0.75 left and 0.22 forward, normalised, so it points mostly sideways and
        /// somewhat up. Its forward is the launch direction TrySmokeTube uses.
        /// </summary>
        Transform MakeSmokeBank(
            string name,
            Vector3 pos,
            float xSign,
            Vector3 fwd,
            Vector3 right,
            Vector3 up)
        {
            Transform t = new GameObject(name).transform;
            t.SetParent(_turret, true);
            Vector3 outDir = (up * 0.35f + right * xSign * 0.75f + fwd * 0.22f).normalized;
            t.SetPositionAndRotation(pos, Quaternion.LookRotation(outDir, up));
            return t;
        }

        /// <summary>
        /// Moves the front-side launcher triangles of the source mesh onto the banks. A triangle
        /// goes to a bank when its centroid is ahead of the bounds centre and far enough to that
        /// side, at least 0.22 or 22% of the half-width. Each side needs at least three triangles
        /// to be copied. The source is replaced by a mesh of the remaining triangles only when some
        /// were moved and at least three remain.
        /// </summary>
        void TryPeelSmokeBanks(
            Transform src, Transform left, Transform right, Vector3 fwd, Vector3 rightDir)
        {
            if (src == null || left == null || right == null)
                return;
            MeshFilter mf = src.GetComponent<MeshFilter>();
            if (mf == null)
                mf = src.GetComponentInChildren<MeshFilter>(true);
            if (mf == null || mf.sharedMesh == null || !mf.sharedMesh.isReadable)
                return;
            Mesh mesh = mf.sharedMesh;
            Vector3[] v = mesh.vertices;
            int[] tris = mesh.triangles;
            if (v == null || tris == null || tris.Length < 9)
                return;
            Vector3[] n = mesh.normals;
            Vector2[] uv = mesh.uv;
            var partLeft = new List<int>();
            var partRight = new List<int>();
            bool[] rest = new bool[tris.Length / 3];
            Bounds tb = Encapsulate(src);
            Vector3 center = tb.center;
            for (int t = 0; t < rest.Length; ++t)
            {
                int ia = tris[t * 3];
                int ib = tris[t * 3 + 1];
                int ic = tris[t * 3 + 2];
                Vector3 a = src.TransformPoint(v[ia]);
                Vector3 b = src.TransformPoint(v[ib]);
                Vector3 c = src.TransformPoint(v[ic]);
                Vector3 centroid = (a + b + c) / 3f;
                Vector3 rel = centroid - center;
                float front = Vector3.Dot(rel, fwd);
                float side = Vector3.Dot(rel, rightDir);
                bool frontish = front > tb.extents.magnitude * 0.02f;
                bool sideish = Mathf.Abs(side) > Mathf.Max(0.22f, tb.extents.x * 0.22f);
                if (frontish && sideish && side < 0f)
                {
                    partLeft.Add(ia);
                    partLeft.Add(ib);
                    partLeft.Add(ic);
                    rest[t] = false;
                }
                else if (frontish && sideish && side > 0f)
                {
                    partRight.Add(ia);
                    partRight.Add(ib);
                    partRight.Add(ic);
                    rest[t] = false;
                }
                else
                    rest[t] = true;
            }
            if (partLeft.Count >= 9)
                AttachPeeledSmoke(src, mesh, v, n, uv, partLeft, left, "smoke_l_mesh");
            if (partRight.Count >= 9)
                AttachPeeledSmoke(src, mesh, v, n, uv, partRight, right, "smoke_r_mesh");
            if (partLeft.Count < 9 && partRight.Count < 9)
                return;
            List<int> tail = new List<int>();
            for (int t = 0; t < rest.Length; ++t)
            {
                if (!rest[t])
                    continue;
                tail.Add(tris[t * 3]);
                tail.Add(tris[t * 3 + 1]);
                tail.Add(tris[t * 3 + 2]);
            }
            if (tail.Count < 9)
                return;
            Mesh stripped = new Mesh { name = mesh.name + "_nosmoke" };
            stripped.vertices = v;
            if (n != null && n.Length == v.Length)
                stripped.normals = n;
            if (uv != null && uv.Length == v.Length)
                stripped.uv = uv;
            stripped.triangles = tail.ToArray();
            stripped.RecalculateBounds();
            mf.sharedMesh = stripped;
        }

        /// <summary>
        /// Copies a subset of triangles into a new mesh under hinge. Vertices are remapped to a
        /// compact list and converted from src space into hinge space, so the copy lines up now and
        /// then moves with the hinge. Normals and UVs are kept when every vertex had one, and
        /// normals are recomputed otherwise. The copy takes the source renderer's material.
        /// </summary>
        static void AttachPeeledSmoke(
            Transform src,
            Mesh srcMesh,
            Vector3[] verts,
            Vector3[] norms,
            Vector2[] uv,
            List<int> tris,
            Transform hinge,
            string name)
        {
            var remap = new Dictionary<int, int>();
            List<Vector3> nv = new List<Vector3>();
            List<Vector3> nn = new List<Vector3>();
            List<Vector2> nu = new List<Vector2>();
            List<int> idx = new List<int>(tris.Count);
            for (int i = 0; i < tris.Count; ++i)
            {
                int old = tris[i];
                if (!remap.TryGetValue(old, out int vi))
                {
                    vi = nv.Count;
                    remap[old] = vi;
                    Vector3 w = src.TransformPoint(verts[old]);
                    nv.Add(hinge.InverseTransformPoint(w));
                    if (norms != null && old < norms.Length)
                    {
                        Vector3 wn = src.TransformDirection(norms[old]);
                        nn.Add(hinge.InverseTransformDirection(wn));
                    }
                    if (uv != null && old < uv.Length)
                        nu.Add(uv[old]);
                }
                idx.Add(vi);
            }
            Mesh m = new Mesh { name = name };
            m.SetVertices(nv);
            if (nn.Count == nv.Count)
                m.SetNormals(nn);
            if (nu.Count == nv.Count)
                m.SetUVs(0, nu);
            m.SetTriangles(idx, 0);
            m.RecalculateBounds();
            if (nn.Count != nv.Count)
                m.RecalculateNormals();
            GameObject go = new GameObject(name);
            go.transform.SetParent(hinge, false);
            MeshFilter mf = go.AddComponent<MeshFilter>();
            mf.sharedMesh = m;
            MeshRenderer mr = go.AddComponent<MeshRenderer>();
            MeshRenderer src0 = src.GetComponent<MeshRenderer>();
            if (src0 == null)
                src0 = src.GetComponentInChildren<MeshRenderer>(true);
            if (src0 != null)
                mr.sharedMaterial = src0.sharedMaterial;
        }

        /// <summary>
        /// Decays the recoil value toward 0 at 2.4 per second, so a kick of 1 settles in about 0.42
        /// s. The two banks tilt about their local forward in opposite directions, by the config
        /// angle times the remaining kick.
        /// </summary>
        void ApplySmokeKick()
        {
            _smokeKick = Mathf.MoveTowards(_smokeKick, 0f, Time.deltaTime * 2.4f);
            float ang = (_abrams ? M1A2Config.SmokeBankKickDeg : M3A3Config.SmokeBankKickDeg) * _smokeKick;
            if (_smokeL != null)
                _smokeL.localRotation = _smokeLRest * Quaternion.AngleAxis(ang, Vector3.forward);
            if (_smokeR != null)
                _smokeR.localRotation = _smokeRRest * Quaternion.AngleAxis(-ang, Vector3.forward);
        }

        /// <summary>
        /// Creates the gun pitch node. The pivot lies on the barrel axis, by default 6% of the way
        /// from the rear end. If the turret shell has bounds, the pivot is where the shell's
        /// furthest extent along the barrel falls, clamped between 2 cm past the rear and 28%
        /// along. The gun and coax move under the node. The pitch axis is the local axis closest to
        /// the barrel's horizontal perpendicular, and its sign is then chosen so positive pitch
        /// raises the muzzle.
        /// </summary>
        void BindPitchHinge()
        {
            Transform mesh = _gun != null ? _gun : _turret;
            if (mesh == null) return;

            Transform parent = _turret != null ? _turret : mesh.parent;
            if (parent == null) parent = transform;

            Vector3 d;
            Vector3 tip;
            Vector3 gunCenter;
            float minAlong;
            float maxAlong;
            TryBarrelMetrics(out d, out tip, out gunCenter, out minAlong, out maxAlong);
            if (d.sqrMagnitude < 0.0001f)
                d = FlattenFwd();

            // Example: a barrel spanning -2 to 2 along d gets a default pivot at -1.76; the
            // shell-based value is clamped into -1.98 to -0.88.
            Vector3 basketPivot = gunCenter + d *
                                  Mathf.Lerp(minAlong, maxAlong, 0.06f);
            if (_turret != null && TryTurretShellBounds(out Bounds turretShell))
            {
                float cTrav = Vector3.Dot(AabbSupport(turretShell, d) - gunCenter, d);
                cTrav = Mathf.Clamp(
                    cTrav,
                    minAlong + 0.02f,
                    Mathf.Lerp(minAlong, maxAlong, 0.28f));
                basketPivot = gunCenter + d * cTrav;
            }

            Transform node = new GameObject("tank_gun_pitch").transform;
            node.SetParent(parent, false);
            // The node is placed in its parent with the parent's own rotation, so its local rest
            // rotation is identity.
            node.SetPositionAndRotation(basketPivot, parent.rotation);
            if (_gun != null)
                _gun.SetParent(node, true);
            if (_coax != null && !_coax.IsChildOf(node))
                _coax.SetParent(node, true);

            _pitchNode = node;
            _pitchRest = node.localRotation;

            // Up crossed with the barrel gives the horizontal axis perpendicular to it; hull right
            // is used when the barrel points straight up.
            Vector3 spin = Vector3.Cross(transform.up, d);
            if (spin.sqrMagnitude < 0.0001f)
                spin = transform.right;
            _pitchLocal = DetectLocalAxis(node, spin.normalized);
            PickPitchSignRaiseMuzzle();
        }

        /// <summary>
        /// Commander MG hinge for the _abrams turret. The pivot is 10% from the rear of the gun
        /// along its detected axis and 4 cm down, facing along that axis. Configured parts whose
        /// bounds exceed a 5.8 diagonal are left where they are.
        /// </summary>
        void BindCommanderMgHinge()
        {
            if (_cmdMg == null) return;
            Transform parent = _turret != null ? _turret : transform;
            _cmdMgBarrelLocal = DetectMeshBarrelLocal(_cmdMg);
            Vector3 d;
            Vector3 tip;
            Vector3 cc;
            float minA;
            float maxA;
            if (!TryMeshBarrelMetrics(_cmdMg, _cmdMgBarrelLocal, out d, out tip, out cc, out minA, out maxA))
            {
                d = FlattenFwd();
                cc = Encapsulate(_cmdMg).center;
                minA = -0.15f;
                maxA = 0.45f;
            }
            if (d.sqrMagnitude < 0.0001f)
                d = FlattenFwd();
            d.Normalize();
            Vector3 pivot = cc + d * Mathf.Lerp(minA, maxA, 0.10f)
                            - transform.up * 0.04f;
            Transform hinge = new GameObject("tank_cmd_mg").transform;
            hinge.SetParent(parent, true);
            hinge.SetPositionAndRotation(pivot, Quaternion.LookRotation(d, transform.up));
            _cmdMg.SetParent(hinge, true);
            for (int i = 0; i < M1A2Config.CommanderMgParts.Length; ++i)
            {
                Transform t = FindNamed(_turret, transform, M1A2Config.CommanderMgParts[i]);
                if (t == null || t == _cmdMg)
                    continue;
                Bounds tb = Encapsulate(t);
                if (tb.size.magnitude > 5.8f)
                    continue;
                t.SetParent(hinge, true);
                EnsureRenderersOn(t);
            }
            _cmdMgHinge = hinge;
            _cmdMgHingeRest = hinge.localRotation;
            Plugin.Log.LogInfo(string.Format(
                "M1A2 commander MG hinge on {0} dir={1}", _cmdMg.name, d));
        }


        /// <summary>
        /// Same pattern as ApplyCitvPose for the commander MG: it follows the commander's aim when
        /// the commander is local, and rests otherwise.
        /// </summary>
        void ApplyCommanderMgPose()
        {
            if (_cmdMgHinge == null)
                return;
            HumveeSeating s = _controller != null ? _controller.Seating : GetComponent<HumveeSeating>();
            bool commander = s != null && s.IsLocalPlayerCommander();
            if (!commander)
            {
                _cmdMgHinge.localRotation = _cmdMgHingeRest;
                return;
            }
            Vector3 dir;
            GetCommanderAimDir(out dir);
            if (dir.sqrMagnitude < 0.0001f)
                dir = FlattenFwd();
            dir.Normalize();
            _cmdMgHinge.rotation = Quaternion.LookRotation(dir, transform.up);
        }

        /// <summary>
        /// Gunner MG hinge: the pivot is 12% from the rear along the detected axis. Configured
        /// parts over a 3.2 diagonal are left where they are.
        /// </summary>
        void BindGunnerMgHinge()
        {
            if (!_abrams || _gunnerMg == null)
            {
                return;
            }
            Transform parent = _turret != null ? _turret : transform;
            _gunnerMgBarrelLocal = DetectMeshBarrelLocal(_gunnerMg);
            Vector3 d;
            Vector3 tip;
            Vector3 cc;
            float minA;
            float maxA;
            if (!TryMeshBarrelMetrics(_gunnerMg, _gunnerMgBarrelLocal, out d, out tip, out cc, out minA, out maxA))
            {
                d = FlattenFwd();
                cc = Encapsulate(_gunnerMg).center;
                minA = -0.1f;
                maxA = 0.4f;
            }
            if (d.sqrMagnitude < 0.0001f)
                d = FlattenFwd();
            d.Normalize();
            Vector3 pivot = cc + d * Mathf.Lerp(minA, maxA, 0.12f);
            Transform hinge = new GameObject("tank_gunner_mg").transform;
            hinge.SetParent(parent, true);
            hinge.SetPositionAndRotation(pivot, Quaternion.LookRotation(d, transform.up));
            _gunnerMg.SetParent(hinge, true);
            for (int i = 0; i < M1A2Config.GunnerMgParts.Length; ++i)
            {
                Transform t = FindNamed(_turret, transform, M1A2Config.GunnerMgParts[i]);
                if (t == null || t == _gunnerMg)
                    continue;
                Bounds tb = Encapsulate(t);
                if (tb.size.magnitude > 3.2f)
                    continue;
                t.SetParent(hinge, true);
                EnsureRenderersOn(t);
            }
            _gunnerMgHinge = hinge;
            _gunnerMgHingeRest = hinge.localRotation;
            Plugin.Log.LogInfo(string.Format(
                "M1A2 gunner MG hinge on {0} dir={1}", _gunnerMg.name, d));
        }

        /// <summary>
        /// The gunner MG hinge copies the main gun's muzzle direction every frame, so it traverses
        /// and elevates with the cannon.
        /// </summary>
        void ApplyGunnerMgPose()
        {
            if (!_abrams || _gunnerMgHinge == null)
                return;
            Vector3 tip;
            Vector3 d;
            GetMuzzle(out tip, out d);
            if (d.sqrMagnitude < 0.0001f)
                d = FlattenFwd();
            else
                d.Normalize();
            _gunnerMgHinge.rotation = Quaternion.LookRotation(d, transform.up);
        }

        /// <summary>
        /// Sends oversized or low-hanging direct children of the _abrams turret back to the hull.
        /// The child list is copied first because reparenting changes child indices during the
        /// loop. A child moves if its bounds diagonal exceeds 4.6, or if its centre is 0.22 below
        /// the turret's lowest point while it is over 0.55 tall; the low ones are also hidden.
        /// Weapons, hinges, pitch parts and generated smoke banks stay.
        /// </summary>
        void UnparentAbramsHullLeftovers(Transform scan)
        {
            if (!_abrams || _turret == null)
                return;
            Transform hull = transform;
            float tMinY = Encapsulate(_turret).min.y;
            List<Transform> kids = new List<Transform>();
            for (int i = 0; i < _turret.childCount; ++i)
                kids.Add(_turret.GetChild(i));
            for (int i = 0; i < kids.Count; ++i)
            {
                Transform t = kids[i];
                if (t == null || t == _gun || t == _pitchNode ||
                    t == _cmdMgHinge || t == _gunnerMgHinge)
                    continue;
                if (IsWeaponMesh(t) || IsAbramsGunPitchName(t.name))
                    continue;
                if (t.name.StartsWith("m1a2_smoke", StringComparison.OrdinalIgnoreCase))
                    continue;
                Bounds b = Encapsulate(t);
                bool huge = b.size.magnitude > 4.6f;
                bool underTurret = b.center.y < tMinY - 0.22f && b.size.y > 0.55f;
                if (!huge && !underTurret)
                    continue;
                t.SetParent(hull, true);
                if (underTurret)
                    HideRenderers(t);
                Plugin.Log.LogInfo(string.Format(
                    "M1A2 hull leftover '{0}' huge={1} down={2} → hull",
                    t.name, huge, underTurret));
            }
        }

        /// <summary>
        /// Commander aim direction. It starts from turret forward on the hull plane, yaws by
        /// _cmdYaw about hull up, then pitches about the horizontal axis. The pitch is applied
        /// negated, so a positive _cmdPitch raises the aim.
        /// </summary>
        void GetCommanderAimDir(out Vector3 dir)
        {
            Vector3 up = transform.up;
            Vector3 fwd;
            if (_turret != null)
            {
                fwd = Vector3.ProjectOnPlane(_turret.forward, up);
                if (fwd.sqrMagnitude < 0.0001f)
                    fwd = FlattenFwd();
                else
                    fwd.Normalize();
            }
            else
                fwd = FlattenFwd();
            Vector3 yawDir = Quaternion.AngleAxis(_cmdYaw, up) * fwd;
            if (yawDir.sqrMagnitude < 0.0001f)
                yawDir = fwd;
            yawDir.Normalize();
            Vector3 axis = Vector3.Cross(up, yawDir);
            if (axis.sqrMagnitude < 0.0001f)
                axis = transform.right;
            else
                axis.Normalize();
            dir = Quaternion.AngleAxis(-_cmdPitch, axis) * yawDir;
            if (dir.sqrMagnitude < 0.0001f)
                dir = yawDir;
            else
                dir.Normalize();
        }

        /// <summary>
        /// Finds the pitch direction by test. It measures the barrel tip, applies 10 degrees,
        /// measures again, returns to 0, and flips _pitchLocal if the tip went down. This runs the
        /// full ApplyPose twice and leaves _pitch at 0 afterwards.
        /// </summary>
        void PickPitchSignRaiseMuzzle()
        {
            if (_pitchNode == null)
                return;
            Vector3 tipBefore;
            Vector3 tipDir;
            TryBarrelTip(out tipBefore, out tipDir);
            _pitch = 10f;
            ApplyPose();
            Vector3 tipAfter;
            TryBarrelTip(out tipAfter, out tipDir);
            _pitch = 0f;
            ApplyPose();
            if (tipAfter.y < tipBefore.y)
                _pitchLocal = -_pitchLocal;
        }

        /// <summary>
        /// Bounds of the enabled turret renderers, excluding the gun, missile pod and coax and
        /// their children; false when nothing qualifies.
        /// </summary>
        bool TryTurretShellBounds(out Bounds b)
        {
            b = default(Bounds);
            if (_turret == null) return false;
            Renderer[] rs = _turret.GetComponentsInChildren<Renderer>(true);
            bool any = false;
            for (int i = 0; i < rs.Length; ++i)
            {
                Renderer r = rs[i];
                if (r == null || !r.enabled)
                    continue;
                if (_gun != null && (r.transform == _gun || r.transform.IsChildOf(_gun)))
                    continue;
                if (_missiles != null && (r.transform == _missiles || r.transform.IsChildOf(_missiles)))
                    continue;
                if (_coax != null && (r.transform == _coax || r.transform.IsChildOf(_coax)))
                    continue;
                if (!any)
                {
                    b = r.bounds;
                    any = true;
                }
                else
                    b.Encapsulate(r.bounds);
            }
            return any;
        }

        /// <summary>
        /// Main gun muzzle: 12 cm past the barrel tip along its axis. The fixed fallback applies
        /// only when there is neither a gun nor a pitch node.
        /// </summary>
        void GetMuzzle(out Vector3 origin, out Vector3 dir)
        {
            if (TryBarrelTip(out origin, out dir))
                origin = origin + dir * 0.12f;
            else
            {
                origin = transform.position
                         + transform.up * 2.1f
                         + transform.forward * 1.4f;
                dir = transform.forward;
            }
        }

        /// <summary>
        /// Barrel axis of whatever the gunner has selected. Missile aiming passes cycleTube =
        /// false, so looking does not alternate tubes.
        /// </summary>
        void GetActiveWeaponAxis(out Vector3 origin, out Vector3 dir)
        {
            if (!_abrams && IsBradleyCoax())
            {
                GetCoaxMuzzle(out origin, out dir);
                return;
            }
            if (!_abrams && IsTowSelected())
            {
                GetMissileMuzzle(out origin, out dir, false);
                return;
            }
            if (_abrams && _weaponIndex == 2)
            {
                GetGunnerMgMuzzle(out origin, out dir);
                return;
            }
            GetMuzzle(out origin, out dir);
        }

        /// <summary>
        /// Gunner shot origin and direction. On the non-_abrams variant and for the _abrams MG, it
        /// is simply the barrel axis. For the _abrams cannon, the direction turns from the muzzle
        /// toward the point under the screen centre. That point is the nearest hit within the
        /// weapon's range, or 80 m out (or the range, if shorter) when the ray hits nothing or the
        /// nearest hit is this vehicle. This applies only while the local player is gunner and a
        /// camera exists.
        /// </summary>
        void GetSightAim(out Vector3 origin, out Vector3 dir)
        {
            GetActiveWeaponAxis(out origin, out dir);
            if (dir.sqrMagnitude < 0.0001f)
                dir = FlattenFwd();
            else
                dir.Normalize();
            if (!_abrams)
                return;
            if (_abrams && _weaponIndex == 2)
                return;

            Camera cam = GetGameCam();
            if (cam == null || !IsLocalGunner())
                return;
            Ray aim = cam.ViewportPointToRay(new Vector3(0.5f, 0.5f, 0f));
            float range = ActiveGunRange();
            Vector3 hit = aim.GetPoint(Mathf.Min(80f, range));
            RaycastHit hitInfo;
            if (Physics.Raycast(aim, out hitInfo, range, ~0,
                    QueryTriggerInteraction.Ignore)
                && hitInfo.collider != null
                && hitInfo.collider.transform.root != transform.root)
                hit = hitInfo.point;
            Vector3 to = hit - origin;
            if (to.sqrMagnitude > 0.0001f)
                dir = to.normalized;
        }

        /// <summary>
        /// Coax muzzle: 8 cm past the tip measured along the coax mesh's own long axis. Without a
        /// coax, it is 18 cm to the hull's left of the main muzzle.
        /// </summary>
        void GetCoaxMuzzle(out Vector3 origin, out Vector3 dir)
        {
            if (_coax != null)
            {
                Vector3 bld = DetectMeshBarrelLocal(_coax);
                Vector3 d;
                Vector3 tip;
                Vector3 cc;
                float minA;
                float maxA;
                if (TryMeshBarrelMetrics(_coax, bld, out d, out tip, out cc, out minA, out maxA))
                {
                    dir = d;
                    if (dir.sqrMagnitude < 0.0001f)
                        GetMuzzle(out cc, out dir);
                    else
                        dir.Normalize();
                    origin = tip + dir * 0.08f;
                    return;
                }
            }
            Vector3 tip2;
            GetMuzzle(out tip2, out dir);
            origin = tip2 + transform.right * -0.18f;
        }

        /// <summary>
        /// Gunner MG muzzle. When the hinge exists, it faces along the MG axis, so its local
        /// forward is the barrel; otherwise the raw mesh's detected axis is used. The fallbacks are
        /// the main-gun direction from the MG bounds centre, or an offset from the main muzzle when
        /// there is no MG at all.
        /// </summary>
        void GetGunnerMgMuzzle(out Vector3 origin, out Vector3 dir)
        {
            Transform src = _gunnerMgHinge != null ? _gunnerMgHinge : _gunnerMg;
            if (src != null)
            {
                Vector3 d;
                Vector3 tip;
                Vector3 cc;
                float minA;
                float maxA;
                Vector3 axisLocal = src == _gunnerMgHinge ? Vector3.forward : _gunnerMgBarrelLocal;
                if (TryMeshBarrelMetrics(src, axisLocal, out d, out tip, out cc, out minA, out maxA))
                {
                    dir = d.sqrMagnitude < 0.0001f ? FlattenFwd() : d.normalized;
                    origin = tip + dir * 0.06f;
                    return;
                }
            }
            Vector3 tipFb;
            GetMuzzle(out tipFb, out dir);
            if (_gunnerMg == null)
            {
                GetMuzzle(out origin, out dir);
                origin = origin + transform.up * 0.35f + transform.right * 0.45f;
                return;
            }
            Bounds b = Encapsulate(_gunnerMg);
            origin = b.center + dir * 0.20f + transform.up * 0.04f;
        }

        /// <summary>
        /// Missile launch point. With a pod, tubes alternate left and right of its bounds centre by
        /// up to 0.45 m and start ahead by 35% of its depth. Without one, the point is 1.85 m up
        /// and 0.85 m to the side. The direction is the main gun's. The side used is the one before
        /// the flip, so the first shot goes left.
        /// </summary>
        void GetMissileMuzzle(out Vector3 origin, out Vector3 dir, bool cycleTube = true)
        {
            Vector3 tipDir;
            Vector3 gunTip;
            GetMuzzle(out gunTip, out tipDir);
            dir = tipDir;
            if (_missiles != null)
            {
                Bounds b = Encapsulate(_missiles);
                int side = _missileSide;
                if (cycleTube)
                    _missileSide = 1 - _missileSide;
                Vector3 dlaunch = side == 0
                    ? (_turret != null ? -_turret.right : -transform.right)
                    : (_turret != null ? _turret.right : transform.right);
                origin = b.center +
                         dlaunch * Mathf.Min(0.45f, b.extents.x * 0.55f) +
                         dir * (b.extents.z * 0.35f);
            }
            else
            {
                Vector3 lat = _missileSide == 0
                    ? -transform.right
                    : transform.right;
                if (cycleTube)
                    _missileSide = 1 - _missileSide;
                Vector3 baseWorld = _turret != null ? _turret.position : transform.position;
                origin = baseWorld + transform.up * 1.85f + lat * 0.85f + dir * 0.35f;
            }
        }

        void GetCommanderLook(out Vector3 origin, out Vector3 dir)
        {
            GetCommanderAimDir(out dir);
            origin = CommanderViewPoint(dir);
        }

        /// <summary>
        /// Commander camera point. On the non-_abrams variant it sits behind the _citv hinge, 5 cm
        /// back or 2 cm when scoped, plus a config height. Otherwise it sits over the commander MG.
        /// </summary>
        Vector3 CommanderViewPoint(Vector3 dir)
        {
            if (!_abrams && _citvHinge != null)
            {
                if (dir.sqrMagnitude < 0.0001f)
                    dir = _citvHinge.forward;
                else
                    dir.Normalize();
                float back = _cmdScope ? 0.02f : 0.05f;
                float up = _cmdScope ? M3A3Config.CitvScopeCamUp : M3A3Config.CitvCamUp;
                return _citvHinge.position - dir * back + transform.up * up;
            }
            return CommanderOverGunPoint(dir);
        }

        /// <summary>
        /// Places the commander camera from the commander MG's extent along its axis: a config
        /// fraction along, then lifted, pulled back and offset sideways, with the direction snapped
        /// to the MG axis. Without an MG it starts from a child named attachpoint_commander, or
        /// 2.35 m above the vehicle. On the _abrams variant that point is blended 62% toward the MG
        /// centre.
        /// </summary>
        Vector3 CommanderOverGunPoint(Vector3 dir)
        {
            if (dir.sqrMagnitude < 0.0001f)
                dir = FlattenFwd();
            dir.Normalize();
            float fwdMul = _cmdScope ? M1A2Config.CmdScopeAlongFrac : M1A2Config.CmdCamAlongFrac;
            float upClear = _cmdScope ? M1A2Config.CmdScopeHeight : M1A2Config.CmdCamHeight;
            float fwdBack = _cmdScope ? M1A2Config.CmdScopeBack : M1A2Config.CmdCamBack;
            float lat = _cmdScope ? M1A2Config.CmdScopeSide : M1A2Config.CmdCamSide;
            Vector3 up = transform.up;
            Vector3 right = Vector3.Cross(up, dir);
            if (right.sqrMagnitude < 0.0001f)
                right = transform.right;
            else
                right.Normalize();

            Vector3 tip;
            Vector3 gc;
            Vector3 md;
            float minA;
            float maxA;
            if (_cmdMg != null &&
                TryMeshBarrelMetrics(_cmdMg, _cmdMgBarrelLocal, out md, out tip, out gc, out minA, out maxA))
            {
                if (md.sqrMagnitude > 0.0001f)
                    dir = md.normalized;
                right = Vector3.Cross(up, dir);
                if (right.sqrMagnitude < 0.0001f)
                    right = transform.right;
                else
                    right.Normalize();
                float along = Mathf.Lerp(minA, maxA, Mathf.Clamp01(fwdMul));
                return gc + dir * along + up * upClear - dir * fwdBack + right * lat;
            }
            Transform ap = transform.Find("attachpoint_commander");
            Vector3 basePos = ap != null
                ? ap.position + up * (0.5f + (_abrams ? 0.22f : 0.18f))
                : transform.position + up * 2.35f;
            if (_abrams && _cmdMg != null)
                basePos = Vector3.Lerp(basePos, Encapsulate(_cmdMg).center, 0.62f) + up * 0.18f;
            return basePos - dir * fwdBack + up * 0.08f + right * lat;
        }

        /// <summary>
        /// Commander MG shot: the origin is 8 cm past the MG tip, and the direction converges on
        /// the screen-centre point like the cannon sight, using the commander MG range. Unlike
        /// GetSightAim it does not check the seat.
        /// </summary>
        void GetCommanderAim(out Vector3 origin, out Vector3 dir)
        {
            GetCommanderAimDir(out dir);
            if (_cmdMg != null && TryMeshBarrelMetrics(
                    _cmdMg, _cmdMgBarrelLocal, out Vector3 md, out Vector3 tip, out Vector3 cc,
                    out float minA, out float maxA))
            {
                if (md.sqrMagnitude > 0.0001f)
                    dir = md.normalized;
                origin = tip + dir * 0.08f;
            }
            else
            {
                Transform ap = transform.Find("attachpoint_commander");
                origin = ap != null
                    ? ap.position + transform.up * 0.35f
                    : transform.position + transform.up * 2.2f;
            }

            Camera cam = GetGameCam();
            if (cam != null)
            {
                Ray aim = cam.ViewportPointToRay(new Vector3(0.5f, 0.5f, 0f));
                Vector3 hit = aim.GetPoint(Mathf.Min(80f, CmdRange()));
                RaycastHit hitInfo;
                if (Physics.Raycast(aim, out hitInfo, CmdRange(), ~0, QueryTriggerInteraction.Ignore)
                    && hitInfo.collider != null
                    && hitInfo.collider.transform.root != transform.root)
                    hit = hitInfo.point;
                Vector3 to = hit - origin;
                if (to.sqrMagnitude > 0.0001f)
                    dir = to.normalized;
            }
        }

        /// <summary>
        /// Next smoke tube origin and direction. _smokeSide flips on every call, so calls alternate
        /// banks; if the chosen bank is missing, the other is used. With no banks, eight positions
        /// on the smoke mesh are cycled: tubes 0 to 3 on the left and 4 to 7 on the right, each
        /// spread from rear to front by u = 0, 1/3, 2/3 and 1. Returns false only when there are
        /// neither banks nor a smoke mesh.
        /// </summary>
        bool TrySmokeTube(out Vector3 origin, out Vector3 dir)
        {
            origin = default(Vector3);
            dir = default(Vector3);
            Transform bank = null;
            if (_smokeL != null || _smokeR != null)
            {
                bank = _smokeSide == 0 ? _smokeL : _smokeR;
                if (bank == null)
                    bank = _smokeL != null ? _smokeL : _smokeR;
            }
            _smokeSide = 1 - _smokeSide;
            if (bank != null)
            {
                origin = bank.position + bank.forward * 0.12f;
                dir = bank.forward;
                if (dir.sqrMagnitude < 0.0001f)
                    dir = transform.up;
                else
                    dir.Normalize();
                return true;
            }
            if (_smokeMesh == null)
                return false;
            Bounds b = Encapsulate(_smokeMesh);
            int tube = _smokeTube++ % 8;
            bool left = tube < 4;
            float u = (tube % 4) / 3f;
            Vector3 right = transform.right;
            Vector3 up = transform.up;
            Vector3 fwd = FlattenFwd();
            if (_turret != null)
            {
                right = _turret.right;
                up = _turret.up;
                fwd = Vector3.ProjectOnPlane(_turret.forward, transform.up);
                if (fwd.sqrMagnitude < 0.0001f)
                    fwd = FlattenFwd();
                else
                    fwd.Normalize();
            }
            float side = left ? -1f : 1f;
            float along = Mathf.Lerp(-0.55f, 0.55f, u);
            origin = b.center + right * (side * Mathf.Max(0.1f, b.extents.x * 0.62f))
                              + up * Mathf.Max(0.04f, b.extents.y * 0.55f)
                              + fwd * (along * Mathf.Max(0.06f, b.extents.z * 0.42f));
            dir = (up * 0.62f + right * side * 0.58f + fwd * 0.22f).normalized;
            return true;
        }

        /// <summary>
        /// Looks under scan first, then vehicle; an empty name finds nothing.
        /// </summary>
        static Transform FindNamed(Transform scan, Transform vehicle, string name)
        {
            if (string.IsNullOrEmpty(name))
                return null;
            return TrackedVehicleSetup.FindChildByName(scan, name) ??
                   TrackedVehicleSetup.FindChildByName(vehicle, name);
        }

        bool TryBarrelTip(out Vector3 tip, out Vector3 dir)
        {
            Vector3 gunCenter;
            float minAlong;
            float maxAlong;
            return TryBarrelMetrics(out dir, out tip, out gunCenter, out minAlong, out maxAlong);
        }

        /// <summary>
        /// Barrel metrics for the main gun, or for the pitch node when there is no gun mesh.
        /// </summary>
        bool TryBarrelMetrics(
            out Vector3 dir,
            out Vector3 tip,
            out Vector3 gunCenter,
            out float minAlong,
            out float maxAlong)
        {
            Transform src = _gun != null ? _gun : _pitchNode;
            return TryMeshBarrelMetrics(
                src, _barrelLocal, out dir, out tip, out gunCenter, out minAlong, out maxAlong);
        }

        /// <summary>
        /// Measures a part's barrel. dir is its local barrel axis in world space, and gunCenter is
        /// the centre of its enabled renderers' bounds. minAlong and maxAlong are the bounds' rear
        /// and front extent along dir, and tip is the front point on the axis. Returns false only
        /// for a null part, leaving defaults based on this transform. With no enabled renderers, it
        /// reports a tip 0.9 m ahead of the part's origin.
        /// </summary>
        bool TryMeshBarrelMetrics(
            Transform src,
            Vector3 barrelLocal,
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
            if (src == null)
                return false;

            dir = src.TransformDirection(barrelLocal);
            if (dir.sqrMagnitude < 0.0001f)
                dir = FlattenFwd();
            dir.Normalize();

            Renderer[] gunRs = src.GetComponentsInChildren<Renderer>(true);
            bool any = false;
            Bounds gb = default(Bounds);
            for (int i = 0; i < gunRs.Length; ++i)
            {
                if (gunRs[i] == null || !gunRs[i].enabled)
                    continue;
                if (!any)
                {
                    gb = gunRs[i].bounds;
                    any = true;
                }
                else
                    gb.Encapsulate(gunRs[i].bounds);
            }
            if (!any)
            {
                tip = src.position + dir * 0.9f;
                gunCenter = src.position;
                return true;
            }

            gunCenter = gb.center;
            // Example: a box 4 m long along dir gives minAlong -2 and maxAlong 2, so the tip is 2
            // m ahead of the centre.
            Vector3 fwd = AabbSupport(gb, dir);
            Vector3 back = AabbSupport(gb, -dir);
            minAlong = Vector3.Dot(back - gunCenter, dir);
            maxAlong = Vector3.Dot(fwd - gunCenter, dir);
            tip = gunCenter + dir * maxAlong;
            return true;
        }

        Vector3 DetectBarrelLocal()
        {
            Transform pref = _gun != null ? _gun : _turret;
            return DetectMeshBarrelLocal(pref);
        }

        /// <summary>
        /// Takes a part's barrel to be its mesh's longest local bounds axis, with ties favouring y
        /// and then z, flipped if needed to point toward hull forward. Defaults to local forward
        /// when there is no mesh.
        /// </summary>
        Vector3 DetectMeshBarrelLocal(Transform src)
        {
            if (src == null)
                return Vector3.forward;
            Vector3 want = FlattenFwd();
            MeshFilter mf = src.GetComponentInChildren<MeshFilter>();
            if (mf != null && mf.sharedMesh != null)
            {
                Vector3 ext = mf.sharedMesh.bounds.size;
                Vector3 axis;
                if (ext.y >= ext.x && ext.y >= ext.z)
                    axis = Vector3.up;
                else if (ext.z >= ext.x && ext.z >= ext.y)
                    axis = Vector3.forward;
                else
                    axis = Vector3.right;
                if (Vector3.Dot(src.TransformDirection(axis).normalized, want) < 0f)
                    axis = -axis;
                return axis;
            }
            return Vector3.forward;
        }

        /// <summary>
        /// Picks which of the node's six local axis directions lines up best with worldGoal. Each
        /// axis is tested by absolute dot product and its sign is taken from the dot, so the result
        /// leans toward the goal rather than away.
        /// </summary>
        static Vector3 DetectLocalAxis(Transform node, Vector3 worldGoal)
        {
            Vector3[] opts =
            {
                Vector3.up,
                Vector3.down,
                Vector3.forward,
                Vector3.back,
                Vector3.right,
                Vector3.left,
            };
            Vector3 bestLocal = Vector3.up;
            float best = -1f;
            for (int i = 0; i < opts.Length; ++i)
            {
                Vector3 w = node.TransformDirection(opts[i]).normalized;
                float s = Vector3.Dot(w, worldGoal.normalized);
                if (Mathf.Abs(s) > best)
                {
                    best = Mathf.Abs(s);
                    bestLocal = s < 0f ? -opts[i] : opts[i];
                }
            }
            return bestLocal;
        }

        /// <summary>
        /// The corner of the box furthest along dir. Zero components count as positive, because
        /// Mathf.Sign returns 1 for 0.
        /// </summary>
        static Vector3 AabbSupport(Bounds b, Vector3 dir)
        {
            return b.center + new Vector3(
                Mathf.Sign(dir.x) * b.extents.x,
                Mathf.Sign(dir.y) * b.extents.y,
                Mathf.Sign(dir.z) * b.extents.z);
        }

        /// <summary>
        /// World bounds of every renderer under root, disabled ones included; a root without
        /// renderers gives a 1 m box at its position.
        /// </summary>
        static Bounds Encapsulate(Transform root)
        {
            Renderer[] rs = root.GetComponentsInChildren<Renderer>(true);
            if (rs == null || rs.Length == 0)
                return new Bounds(root.position, Vector3.one);
            Bounds b = rs[0].bounds;
            for (int i = 1; i < rs.Length; ++i)
            {
                if (rs[i] != null)
                    b.Encapsulate(rs[i].bounds);
            }
            return b;
        }

        /// <summary>
        /// Yaw pivot in world space. The non-_abrams variant prefers the fitted race bearing, and
        /// the _abrams variant uses the basket's mesh centre. The last fallback shifts the basket's
        /// renderer centre by config fractions of the basket's size, measured in vehicle space.
        /// </summary>
        Vector3 PlaceTurretYawPivot(Transform basket, Transform vehicle)
        {
            if (!_abrams && TryBradleyYawBearing(basket, vehicle, out Vector3 localBearing))
                return vehicle.TransformPoint(localBearing);

            if (_abrams)
            {
                Vector3 abramsPivot = MeshWorldCenter(basket);
                Plugin.Log.LogInfo(string.Format(
                    "M1A2 yaw bone {0} world={1}", basket.name, abramsPivot));
                return abramsPivot;
            }

            Vector3 ringCenter = BasketYawCenter(basket);
            Vector3 local = vehicle.InverseTransformPoint(ringCenter);
            Bounds wb = Encapsulate(basket);
            Vector3 lo = vehicle.InverseTransformPoint(wb.min);
            Vector3 hi = vehicle.InverseTransformPoint(wb.max);
            local.x += (hi.x - lo.x) * M3A3Config.TurretYawAabbShiftX;
            local.z += Mathf.Abs(hi.z - lo.z) * M3A3Config.TurretYawAabbShiftZ;
            Plugin.Log.LogInfo(string.Format(
                "M3A3 yaw AABB fallback local={0}", local));
            return vehicle.TransformPoint(local);
        }

        /// <summary>
        /// Estimates the race bearing in vehicle space from vertices of the basket itself, its
        /// direct children, or any mesh carrying the basket's name, skipping gun, missile and pitch
        /// parts. Each mesh is thinned to roughly 2800 samples; for example, 10,000 vertices give a
        /// step of 3. The height reported is the lowest sampled point.
        /// </summary>
        bool TryBradleyYawBearing(Transform basket, Transform vehicle, out Vector3 local)
        {
            local = Vector3.zero;
            if (basket == null || vehicle == null)
                return false;

            List<Vector3> pts = new List<Vector3>(2048);
            float minY = float.MaxValue;
            MeshFilter[] mfs = basket.GetComponentsInChildren<MeshFilter>(true);
            for (int m = 0; m < mfs.Length; ++m)
            {
                MeshFilter mf = mfs[m];
                if (mf == null || mf.sharedMesh == null || !mf.sharedMesh.isReadable)
                    continue;
                if (IsBradleyYawSampleSkip(mf.transform))
                    continue;
                if (mf.transform == basket || mf.transform.parent == basket ||
                    string.Equals(mf.transform.name, "Object_17",
                        StringComparison.OrdinalIgnoreCase))
                {
                    Vector3[] vs;
                    try
                    {
                        vs = mf.sharedMesh.vertices;
                    }
                    catch
                    {
                        continue;
                    }
                    int step = Mathf.Max(1, vs.Length / 2800);
                    for (int i = 0; i < vs.Length; i += step)
                    {
                        Vector3 wp = mf.transform.TransformPoint(vs[i]);
                        Vector3 lp = vehicle.InverseTransformPoint(wp);
                        if (lp.y < minY)
                            minY = lp.y;
                        pts.Add(lp);
                    }
                }
            }
            if (pts.Count < 24 || minY > 1e7f)
                return false;

            // Fit the race ring in the lowest XZ band and use its center.
            var band = new List<Vector2>(512);
            // Retries with a 0.22 m band when the configured band holds fewer than 24 points.
            CollectYawBand(pts, minY, 0f, M3A3Config.TurretRaceBand, band);
            if (band.Count < 24)
                CollectYawBand(pts, minY, 0f, 0.22f, band);

            Vector2 ringCenter;
            float ringR;
            if (FitBradleyRaceRing(band, out ringCenter, out ringR))
            {
                local = new Vector3(ringCenter.x, minY, ringCenter.y);
                Plugin.Log.LogInfo(string.Format(
                    "M3A3 yaw race ring local={0} r={1:F3} n={2}",
                    local, ringR, band.Count));
                return true;
            }

            // Fallback: mean XZ on the race band.
            if (band.Count >= 24)
            {
                Vector2 sum = Vector2.zero;
                for (int i = 0; i < band.Count; ++i)
                    sum += band[i];
                Vector2 mean = sum / band.Count;
                local = new Vector3(mean.x, minY, mean.y);
                Plugin.Log.LogInfo(string.Format(
                    "M3A3 yaw race band-mean local={0} n={1}", local, band.Count));
                return true;
            }
            return false;
        }

        /// <summary>
        /// Grid search for a circle that many band points lie on. Centres range within ±0.85 by
        /// ±1.05 m of the mean in 5 cm steps, and radii span the config range. A candidate needs at
        /// least 48 points within 8.5 cm of the circle. Points more than 12 cm inside count against
        /// it and reject it when they exceed 28% of the ring count. The score is ring points, minus
        /// 0.45 per inside point, minus 10 per metre of x offset from the vehicle centreline; the
        /// best score must exceed 40.
        /// </summary>
        static bool FitBradleyRaceRing(List<Vector2> pts, out Vector2 center, out float radius)
        {
            center = Vector2.zero;
            radius = 0f;
            if (pts == null || pts.Count < 24)
                return false;

            Vector2 mean = Vector2.zero;
            for (int i = 0; i < pts.Count; ++i)
                mean += pts[i];
            mean /= pts.Count;

            float bestScore = float.NegativeInfinity;
            Vector2 best = mean;
            float bestR = 0.5f;

            for (float ox = -0.85f; ox <= 0.85f; ox += 0.05f)
            {
                for (float oz = -1.05f; oz <= 1.05f; oz += 0.05f)
                {
                    Vector2 c = new Vector2(mean.x + ox, mean.y + oz);
                    for (float r = M3A3Config.TurretRaceRadiusMin; r <= M3A3Config.TurretRaceRadiusMax; r += 0.05f)
                    {
                        int ring = 0;
                        int tooInside = 0;
                        for (int i = 0; i < pts.Count; ++i)
                        {
                            float d = (pts[i] - c).magnitude;
                            if (Mathf.Abs(d - r) < 0.085f)
                                ++ring;
                            if (d < r - 0.12f)
                                ++tooInside;
                        }
                        if (ring < 48)
                            continue;
                        // Reject cores fully inside deck mesh (no arc on the rim).
                        if (tooInside > ring * 0.28f)
                            continue;
                        // Example: 120 ring points, 20 inside points and a 0.1 m x offset score
                        // 120 - 9 - 1 = 110.
                        float score = ring - tooInside * 0.45f - Mathf.Abs(c.x) * 10f;
                        if (score > bestScore)
                        {
                            bestScore = score;
                            best = c;
                            bestR = r;
                        }
                    }
                }
            }

            if (bestScore <= 40f || bestR < M3A3Config.TurretRaceRadiusMin || bestR > M3A3Config.TurretRaceRadiusMax)
                return false;
            center = best;
            radius = bestR;
            return true;
        }

        /// <summary>
        /// Slides the ring's children horizontally by the gap between the ring's position and the
        /// race centre as measured now, so the race ends up under the yaw pivot. Gaps under 2 cm
        /// (0.0004 squared) are ignored.
        /// </summary>
        void SeatBradleyOnRace(Transform ring, Transform basket, Transform vehicle)
        {
            if (_abrams || ring == null || basket == null || vehicle == null)
                return;
            if (!TryBradleyYawBearing(basket, vehicle, out Vector3 bearing))
                return;
            Vector3 want = vehicle.TransformPoint(bearing);
            Vector3 delta = ring.position - want;
            delta = Vector3.ProjectOnPlane(delta, vehicle.up);
            if (delta.sqrMagnitude < 0.0004f)
                return;
            for (int i = 0; i < ring.childCount; ++i)
                ring.GetChild(i).position += delta;
            Plugin.Log.LogInfo(string.Format(
                "M3A3 seated race delta={0:F3}", delta.magnitude));
        }

        /// <summary>
        /// Trims the deck mesh to islands near the basket. The keep box is the basket bounds
        /// widened 0.45 m sideways and front to back, 0.55 m down and 0.25 m up.
        /// </summary>
        void PeelBradleyMixedMeshes()
        {
            if (_abrams)
                return;
            Transform basket = FindNamed(_turret, transform, "Object_17");
            if (basket == null)
                return;
            Bounds keep = Encapsulate(basket);
            keep.min = new Vector3(keep.min.x - 0.45f, keep.min.y - 0.55f, keep.min.z - 0.45f);
            keep.max = new Vector3(keep.max.x + 0.45f, keep.max.y + 0.25f, keep.max.z + 0.45f);
            Transform deck = FindNamed(_turret, transform, "Object_14");
            if (deck != null)
                PeelKeepIslands(deck, keep);
        }

        /// <summary>
        /// Clears band and refills it with the XZ of the points lying between minY + y0 and minY +
        /// y1.
        /// </summary>
        static void CollectYawBand(
            List<Vector3> pts,
            float minY,
            float y0,
            float y1,
            List<Vector2> band)
        {
            band.Clear();
            float a = minY + y0;
            float b = minY + y1;
            for (int i = 0; i < pts.Count; ++i)
            {
                Vector3 p = pts[i];
                if (p.y < a || p.y > b)
                    continue;
                band.Add(new Vector2(p.x, p.z));
            }
        }

        /// <summary>
        /// Sample filter for the race fit: rejects null, the gun or missile pod and their children,
        /// and configured pitch parts.
        /// </summary>
        bool IsBradleyYawSampleSkip(Transform t)
        {
            if (t == null)
                return true;
            if (_gun != null)
            {
                if (t == _gun || t.IsChildOf(_gun))
                    return true;
            }
            if (_missiles != null)
            {
                if (t == _missiles || t.IsChildOf(_missiles))
                    return true;
            }
            if (IsBradleyGunPitchName(t.name))
                return true;
            return false;
        }

        static bool FitXzCircle(List<Vector2> pts, out Vector2 center, out float radius)
        {
            center = Vector2.zero;
            radius = 0f;
            if (pts == null || pts.Count < 16)
                return false;
            Vector2 mean = Vector2.zero;
            for (int i = 0; i < pts.Count; ++i)
                mean += pts[i];
            center = mean / pts.Count;
            for (int round = 0; round < 5; ++round)
            {
                var dist = new List<float>(pts.Count);
                for (int i = 0; i < pts.Count; ++i)
                    dist.Add((pts[i] - center).magnitude);
                dist.Sort();
                float med = dist[dist.Count / 2];
                float cut = med * 1.28f + 0.1f;
                Vector2 sum = Vector2.zero;
                float rsum = 0f;
                int n = 0;
                for (int i = 0; i < pts.Count; ++i)
                {
                    float d = (pts[i] - center).magnitude;
                    if (d > cut)
                        continue;
                    sum += pts[i];
                    rsum += d;
                    ++n;
                }
                if (n < 12)
                    break;
                center = sum / n;
                radius = rsum / n;
            }
            return radius > 0.28f && radius < 2.4f;
        }

        /// <summary>
        /// Centre of the basket's enabled renderers, excluding the gun, missile pod and coax; the
        /// mesh centre when none qualify.
        /// </summary>
        Vector3 BasketYawCenter(Transform basket)
        {
            if (basket == null)
                return transform.position;
            Renderer[] rs = basket.GetComponentsInChildren<Renderer>(true);
            bool any = false;
            Bounds merged = default(Bounds);
            for (int i = 0; i < rs.Length; ++i)
            {
                Renderer r = rs[i];
                if (r == null || !r.enabled)
                    continue;
                if (_gun != null && (r.transform == _gun || r.transform.IsChildOf(_gun)))
                    continue;
                if (_missiles != null && (r.transform == _missiles || r.transform.IsChildOf(_missiles)))
                    continue;
                if (_coax != null && (r.transform == _coax || r.transform.IsChildOf(_coax)))
                    continue;
                if (!any)
                {
                    merged = r.bounds;
                    any = true;
                }
                else
                    merged.Encapsulate(r.bounds);
            }
            if (!any)
                return MeshWorldCenter(basket);
            return merged.center;
        }

        static Vector3 MeshWorldCenter(Transform t)
        {
            return TrackedVehicleSetup.GetMeshCenter(t);
        }

        /// <summary>
        /// Fallback tracer used when no round asset spawns: a 36 m line from origin along dir,
        /// destroyed after 0.06 s. Heavy rounds get a wider line and a more orange colour.
        /// </summary>
        void SpawnTracer(Vector3 origin, Vector3 dir, bool heavyCannon)
        {
            GameObject go = new GameObject("tank_tracer");
            go.transform.position = origin;
            LineRenderer lr = go.AddComponent<LineRenderer>();
            lr.useWorldSpace = true;
            lr.positionCount = 2;
            lr.SetPosition(0, origin);
            lr.SetPosition(1, origin + dir * 36f);
            lr.startWidth = heavyCannon ? 0.32f : 0.12f;
            lr.endWidth = heavyCannon ? 0.06f : 0.022f;
            Color c = heavyCannon
                ? new Color(1f, 0.72f, 0.22f, 0.95f)
                : new Color(1f, 0.86f, 0.32f, 0.92f);
            MaterialShaderFixer.ApplyLine(lr, c, new Color(c.r, c.g, c.b, 0f));
            UnityEngine.Object.Destroy(go, 0.06f);
        }

        /// <summary>
        /// Spawns a missile visual that flies at the variant's speed for range / speed seconds; for
        /// example, range 3000 at speed 300 gives 10 s. Speed is floored at 1 for the division. The
        /// rocket is stored in _pendingRocket, which callers either clear or leave for arming.
        /// </summary>
        TankRocketVisual SpawnRocketVisual(
            Vector3 origin,
            Vector3 dir,
            bool topAttack = false)
        {
            if (dir.sqrMagnitude < 0.0001f)
                dir = transform.forward;
            dir.Normalize();
            GameObject go = GunRoundAssets.MakeStinger(origin, dir);
            float speed = _abrams ? M1A2Config.MissileSpeed : M3A3Config.MissileSpeed;
            float life = (_abrams ? M1A2Config.MissileRange : M3A3Config.MissileRange) / Mathf.Max(1f, speed);
            TankRocketVisual rocket = go.AddComponent<TankRocketVisual>();
            rocket.Launch(
                origin,
                dir,
                speed,
                life,
                transform.root,
                this,
                topAttack,
                !_abrams);
            _pendingRocket = rocket;
            return rocket;
        }

        /// <summary>
        /// A short-lived orange point light, lasting 0.18 s, used as the flash for every impact.
        /// </summary>
        static void SpawnBlast(Vector3 point)
        {
            GameObject go = new GameObject("tank_blast");
            go.transform.position = point;
            Light li = go.AddComponent<Light>();
            li.type = LightType.Point;
            li.color = new Color(1f, 0.55f, 0.15f);
            li.range = 8f;
            li.intensity = 9f;
            UnityEngine.Object.Destroy(go, 0.18f);
        }

        /// <summary>
        /// Flash at the main muzzle: intensity 14 for the _abrams cannon slots and 8.5 otherwise.
        /// </summary>
        void PulseFlash()
        {
            Vector3 dummy;
            Vector3 origin;
            GetMuzzle(out origin, out dummy);
            PulseFlashAt(origin, _abrams && _weaponIndex != 2 ? 14f : 8.5f);
        }

        /// <summary>
        /// One light per turret, created on first use and moved to each shot. It stays on for 0.04
        /// s, until Update turns it off.
        /// </summary>
        void PulseFlashAt(Vector3 origin, float intensity = 7f)
        {
            if (_muzzleFlash == null)
            {
                GameObject go = new GameObject("tank_muzzle_flash");
                go.transform.SetParent(transform, true);
                _muzzleFlash = go.AddComponent<Light>();
                _muzzleFlash.type = LightType.Point;
                _muzzleFlash.range = 8f;
                _muzzleFlash.color = new Color(1f, 0.78f, 0.32f);
            }
            _muzzleFlash.transform.position = origin;
            _muzzleFlash.intensity = intensity;
            _muzzleFlash.enabled = true;
            _flashUntil = Time.time + 0.04f;
        }

        /// <summary>
        /// Cannon muzzle effect, with the casing ejected 10 cm to the barrel's left and 3 cm up.
        /// heavyCannon is false only for _abrams slot 0.
        /// </summary>
        void PlayGunFx(int weapon)
        {
            Vector3 origin;
            Vector3 dir;
            GetMuzzle(out origin, out dir);
            VehicleGunFx fx = VehicleGunFx.Of(this);
            if (fx == null)
                return;
            Vector3 side = Vector3.Cross(transform.up, dir);
            if (side.sqrMagnitude < 0.0001f)
                side = transform.right;
            else
                side.Normalize();
            Vector3 casingOrigin = origin - side * 0.10f + transform.up * 0.03f;
            bool heavyCannon = !_abrams || weapon != 0;
            GunRoundSize mz = _abrams ? GunRoundSize.CannonM256 : GunRoundSize.Cannon25;
            fx.PlayShot(origin, dir, casingOrigin, mz, heavyCannon);
            Audio().PlayTankShot(_abrams, weapon, origin);
        }

        /// <summary>
        /// Looks up the audio helper once and caches it.
        /// </summary>
        GunnerAudio Audio()
        {
            if (_gunnerAudio == null)
                _gunnerAudio = GunnerAudio.Of(this);
            return _gunnerAudio;
        }

        /// <summary>
        /// Machine-gun effect with the casing 8 cm to the left of the muzzle; the Hmg size picks
        /// the heavier sound.
        /// </summary>
        void PlayMgFx(Vector3 origin, Vector3 dir, GunRoundSize size)
        {
            VehicleGunFx fx = VehicleGunFx.Of(this);
            if (fx != null)
            {
                Vector3 side = Vector3.Cross(transform.up, dir);
                if (side.sqrMagnitude < 0.0001f)
                    side = transform.right;
                else
                    side.Normalize();
                Vector3 casingOrigin = origin - side * 0.08f + transform.up * 0.02f;
                fx.PlayShot(origin, dir, casingOrigin, size, true);
            }
            bool hmg = size == GunRoundSize.Hmg;
            if (hmg)
                Audio().PlayM2(origin);
            else
                Audio().PlayMg(origin);
        }

        /// <summary>
        /// Round flight visual, falling back to a tracer line when SpawnFlight reports failure.
        /// Every size except Mg counts as heavy.
        /// </summary>
        void SpawnBallistic(Vector3 origin, Vector3 dir, GunRoundSize size, float range)
        {
            if (!GunRoundAssets.SpawnFlight(
                    origin, dir, size, range, transform.root, false))
                SpawnTracer(origin, dir, size != GunRoundSize.Mg);
        }

        /// <summary>
        /// As elsewhere in this class, seating comes from the controller, or from this object when
        /// there is no controller.
        /// </summary>
        bool IsLocalGunner()
        {
            HumveeSeating s = _controller != null
                ? _controller.Seating
                : GetComponent<HumveeSeating>();
            return s != null && s.IsLocalPlayerGunner();
        }

        /// <summary>
        /// Draws the HUD for the local crew member. Heading is the camera yaw rounded to whole
        /// degrees. Reload readouts show remaining seconds only while a stock is empty and its
        /// timer has started.
        /// </summary>
        void OnGUI()
        {
            HumveeSeating seating = _controller != null ? _controller.Seating : null;
            if (seating == null)
                return;
            if (HumveeGarageMenu.Instance != null && HumveeGarageMenu.Instance.IsOpen)
                return;

            int hdg = 0;
            Camera cam = GetGameCam();
            if (cam != null)
            {
                hdg = Mathf.RoundToInt(cam.transform.eulerAngles.y);
                if (hdg < 0) hdg += 360;
            }

            if (seating.IsLocalPlayerCommander())
            {
                float cmdBusy = _cmdAmmo <= 0 && _cmdReloadUntil > 0.01f
                    ? Mathf.Max(0f, _cmdReloadUntil - Time.time)
                    : 0f;
                LavAdGunnerHud.DrawCommander(
                    _cmdScope,
                    hdg,
                    MeasureAimRange(true),
                    _abrams ? "12.7 mm M2HB" : "CITV",
                    _abrams ? _cmdAmmo : -1,
                    _abrams ? CmdAmmoMax() : 0,
                    cmdBusy);
                return;
            }
            if (!seating.IsLocalPlayerGunner())
                return;

            float busy0 = _w0Ammo <= 0 && _w0ReloadUntil > 0.01f
                ? Mathf.Max(0f, _w0ReloadUntil - Time.time)
                : 0f;
            float busy1 = _w1Ammo <= 0 && _w1ReloadUntil > 0.01f
                ? Mathf.Max(0f, _w1ReloadUntil - Time.time)
                : 0f;
            float busyInc = _incAmmo <= 0 && _incReloadUntil > 0.01f
                ? Mathf.Max(0f, _incReloadUntil - Time.time)
                : 0f;
            if (_abrams)
            {
                // Cannon swap or load time is shown against the round being loaded (_want120),
                // taking whichever time is larger.
                float cannonBusy = Mathf.Max(0f, _cannonBusyUntil - Time.time);
                if (cannonBusy > 0.05f)
                {
                    if (_want120 == 0)
                        busy0 = Mathf.Max(busy0, cannonBusy);
                    else
                        busyInc = Mathf.Max(busyInc, cannonBusy);
                }
                bool cannonRdy = _weaponIndex == 2 || cannonBusy <= 0.05f;
                LavAdGunnerHud.Draw(
                    _weaponIndex,
                    _scope,
                    cannonRdy,
                    _pitch,
                    _scope ? ScopeFov() : GunnerFov(),
                    MeasureAimRange(false),
                    hdg,
                    _w0Ammo,
                    _incAmmo,
                    busy0,
                    busyInc,
                    _smokeAmmo,
                    SmokeCdLeft(),
                    Plugin.SmokeGrenadeKeyLabel(),
                    W0Name(),
                    IncName(),
                    W0AmmoMax(),
                    IncAmmoMax(),
                    Optic0(),
                    IncOptic(),
                    W1Name(),
                    _w1Ammo,
                    W1AmmoMax(),
                    busy1,
                    Optic1(),
                    -1);
                return;
            }

            // The HUD has one missile slot, so slots 2 and 3 both show as 2.
            int pri = _weaponIndex >= 2 ? 2 : _weaponIndex;
            float bTow = 0f;
            if (_towTubes <= 0 && _towReloadUntil > 0.01f)
                bTow = Mathf.Max(0f, _towReloadUntil - Time.time);
            // An empty missile stock shows its full reload time, overriding the tube timer.
            if (_w1Ammo <= 0 && _w1ReloadUntil > 0.01f)
                bTow = Mathf.Max(0f, _w1ReloadUntil - Time.time);
            float bCoax = _coaxAmmo <= 0 && _coaxReloadUntil > 0.01f
                ? Mathf.Max(0f, _coaxReloadUntil - Time.time)
                : 0f;
            // Ready unless the missile slot is selected with no tube loaded and no missile in
            // flight.
            bool weaponReady = _weaponIndex == 0
                           || IsBradleyCoax()
                           || TowIsLive
                           || _towTubes > 0;
            LavAdGunnerHud.Draw(
                pri,
                _scope,
                weaponReady,
                _pitch,
                _scope ? ScopeFov() : GunnerFov(),
                MeasureAimRange(false),
                hdg,
                _w0Ammo,
                _coaxAmmo,
                busy0,
                bCoax,
                _smokeAmmo,
                SmokeCdLeft(),
                Plugin.SmokeGrenadeKeyLabel(),
                W0Name(),
                "7.62 mm M240C",
                W0AmmoMax(),
                CoaxAmmoMax(),
                Optic0(),
                "IBAS M240C",
                "BGM-71 TOW",
                _towTubes,
                TowTubesMax,
                bTow,
                TowHudOptic(),
                _w1Ammo);
        }

        /// <summary>
        /// Seconds until the next smoke press is accepted; zero once the cooldown has passed.
        /// </summary>
        float SmokeCdLeft()
        {
            return Time.time >= _smokeReady ? 0f : (_smokeReady - Time.time);
        }

        /// <summary>
        /// Range readout: the distance to the first hit under the screen centre that is not this
        /// vehicle. The limit is 600 m for the commander readout and the selected weapon's range
        /// for the gunner. Returns 0 when nothing qualifies, or when a gunner readout is asked for
        /// and the local player is not gunner.
        /// </summary>
        float MeasureAimRange(bool commander)
        {
            Camera cam = GetGameCam();
            if (cam == null)
                return 0f;
            if (!commander && !IsLocalGunner())
                return 0f;
            Ray aim = cam.ViewportPointToRay(new Vector3(0.5f, 0.5f, 0f));
            float maxR = commander ? 600f : ActiveGunRange();
            RaycastHit[] hits = Physics.RaycastAll(
                aim, maxR, ~0, QueryTriggerInteraction.Ignore);
            if (hits == null || hits.Length == 0)
                return 0f;
            Array.Sort(hits, (a, b) => a.distance.CompareTo(b.distance));
            for (int i = 0; i < hits.Length; ++i)
            {
                Collider c = hits[i].collider;
                if (c == null)
                    continue;
                if (c.transform.root == transform.root)
                    continue;
                return hits[i].distance;
            }
            return 0f;
        }

        /// <summary>
        /// Static per-frame camera hook. For the active seat on a tracked vehicle, it hands the
        /// camera to the gunner or commander override; otherwise it restores the saved field of
        /// view. For an untracked vehicle it returns without restoring anything.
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
            if (!TrackedVehicleSetup.IsTracked(seat.VehicleId))
                return;
            TankTurret tank = seat.GetComponent<TankTurret>();
            if (tank == null)
            {
                RestoreFov();
                return;
            }
            if (seat.IsLocalPlayerGunner())
            {
                tank.OverrideGunnerCamera();
                return;
            }
            if (seat.IsLocalPlayerCommander())
            {
                tank.OverrideCommanderCamera();
                return;
            }
            RestoreFov();
        }

        /// <summary>
        /// Gunner camera. Non-_abrams: behind the selected weapon's muzzle, along its axis. _abrams
        /// MG: just behind the MG tip and 5 cm up, with a 0.05 near clip. _abrams cannon: scoped
        /// sits a config distance past the muzzle; unscoped sits 1.15 m behind and 0.55 m above it.
        /// </summary>
        void OverrideGunnerCamera()
        {
            if (!_abrams)
            {
                Vector3 o;
                Vector3 d;
                GetActiveWeaponAxis(out o, out d);
                if (d.sqrMagnitude < 0.0001f)
                    d = FlattenFwd();
                d.Normalize();
                float back = _scope ? M3A3Config.GunnerScopeBack : M3A3Config.GunnerCamBack;
                ApplyGameCamera(o - d * back, Quaternion.LookRotation(d, transform.up),
                    _scope ? ScopeFov() : GunnerFov(), GunnerNearClip());
                return;
            }

            if (_abrams && _weaponIndex == 2)
            {
                Vector3 tip;
                Vector3 d;
                GetGunnerMgMuzzle(out tip, out d);
                if (d.sqrMagnitude < 0.0001f)
                    d = FlattenFwd();
                d.Normalize();
                float back = _scope ? 0.10f : 0.22f;
                float up = 0.05f;
                ApplyGameCamera(
                    tip - d * back + transform.up * up,
                    Quaternion.LookRotation(d, transform.up),
                    _scope ? ScopeFov() : GunnerFov(),
                    0.05f);
                return;
            }

            Vector3 muzzle;
            Vector3 dir;
            GetMuzzle(out muzzle, out dir);
            if (dir.sqrMagnitude < 0.0001f)
                dir = FlattenFwd();
            dir.Normalize();
            if (_scope)
            {
                ApplyGameCamera(
                    muzzle + dir * M1A2Config.GunnerScopePastMuzzle,
                    Quaternion.LookRotation(dir, transform.up),
                    ScopeFov(),
                    0.06f);
                return;
            }
            ApplyGameCamera(
                muzzle - dir * 1.15f + transform.up * 0.55f,
                Quaternion.LookRotation(dir, transform.up),
                GunnerFov(),
                GunnerNearClip());
        }

        Vector3 GunnerOverGunPoint(out Vector3 dir)
        {
            float fwdMul = _scope ? (_abrams ? M1A2Config.GunnerScopeAlongFrac : M3A3Config.GunnerScopeAlongFrac) : (_abrams ? M1A2Config.GunnerCamAlongFrac : M3A3Config.GunnerCamAlongFrac);
            float upClear = _scope ? (_abrams ? M1A2Config.GunnerScopeHeight : M3A3Config.GunnerScopeHeight) : (_abrams ? M1A2Config.GunnerCamHeight : M3A3Config.GunnerCamHeight);
            float fwdBack = _scope ? (_abrams ? M1A2Config.GunnerScopeBack : M3A3Config.GunnerScopeBack) : (_abrams ? M1A2Config.GunnerCamBack : M3A3Config.GunnerCamBack);
            Vector3 d;
            float minAlong;
            float maxAlong;
            Vector3 gunCenter;
            if (!TryBarrelMetrics(out dir, out d, out gunCenter, out minAlong, out maxAlong))
            {
                Vector3 muzzle;
                GetMuzzle(out muzzle, out dir);
                if (dir.sqrMagnitude < 0.0001f) dir = FlattenFwd();
                dir.Normalize();
                return muzzle - dir * fwdBack + transform.up * upClear;
            }
            if (dir.sqrMagnitude < 0.0001f)
                dir = FlattenFwd();
            dir.Normalize();
            float along = Mathf.Lerp(minAlong, maxAlong, Mathf.Clamp01(fwdMul));
            return gunCenter + dir * along + transform.up * upClear - dir * fwdBack;
        }

        /// <summary>
        /// Keeps a camera outside its own vehicle. It casts back along -dir from 4.2 m ahead for
        /// 5.2 m, reaching 1 m behind pos. On the first hit belonging to this vehicle, it places
        /// the camera 28 cm in front of that hit and 12 cm up. With no such hit, pos is returned as
        /// is.
        /// </summary>
        Vector3 PushCameraOutOfSelf(Vector3 pos, Vector3 dir, Vector3 up)
        {
            if (dir.sqrMagnitude < 0.0001f)
                return pos;
            dir.Normalize();
            Vector3 s = pos + dir * 4.2f;
            RaycastHit[] hits = Physics.RaycastAll(
                s, -dir, 5.2f, ~0, QueryTriggerInteraction.Ignore);
            if (hits == null || hits.Length == 0)
                return pos;
            System.Array.Sort(hits, (a, b) => a.distance.CompareTo(b.distance));
            for (int i = 0; i < hits.Length; ++i)
            {
                Collider c = hits[i].collider;
                if (c == null)
                    continue;
                if (c.transform.root != transform.root)
                    continue;
                return hits[i].point + dir * 0.28f + up * 0.12f;
            }
            return pos;
        }

        float GunnerNearClip()
        {
            if (!_abrams)
                return M3A3Config.GunnerCamNearClip;
            return M1A2Config.GunnerCamNearClip;
        }

        /// <summary>
        /// Commander camera from the look angles; only the _abrams variant is pushed out of its own
        /// colliders. When scoped, the _abrams variant uses the gunner scope field of view and the
        /// other a commander scope value from config.
        /// </summary>
        void OverrideCommanderCamera()
        {
            Vector3 dir;
            GetCommanderAimDir(out dir);
            Vector3 origin = CommanderViewPoint(dir);
            if (_abrams)
                origin = PushCameraOutOfSelf(origin, dir, transform.up);
            float fov = _cmdScope ? (_abrams ? ScopeFov() : M3A3Config.CommanderScopeFov)
                : (_abrams ? M1A2Config.CommanderFov : M3A3Config.CommanderFov);
            ApplyGameCamera(
                origin,
                Quaternion.LookRotation(dir, transform.up),
                fov,
                GunnerNearClip());
        }

        /// <summary>
        /// Drives the game camera directly. It moves both the camera rig and the camera to pos and
        /// rot, and writes 0.05 into GameCamera's private m_distance through cached reflection. The
        /// normal field of view and near clip are saved only at the start of an override, and
        /// _fovOverridden marks them for RestoreFov.
        /// </summary>
        static void ApplyGameCamera(Vector3 pos, Quaternion rot, float fov, float nearClip = 0.12f)
        {
            GameCamera gc = GameCamera.instance;
            if (gc != null)
            {
                gc.transform.SetPositionAndRotation(pos, rot);
                if (_distField == null)
                    _distField = typeof(GameCamera).GetField(
                        "m_distance",
                        BindingFlags.Instance | BindingFlags.NonPublic);
                _distField?.SetValue(gc, 0.05f);
            }
            Camera cam = GetGameCam();
            if (cam == null)
                return;
            cam.transform.SetPositionAndRotation(pos, rot);
            RememberFov(cam);
            cam.fieldOfView = fov;
            cam.nearClipPlane = nearClip;
            _fovOverridden = true;
        }

        /// <summary>
        /// Returns the camera held in GameCamera's private m_camera, read through cached
        /// reflection. Falls back to Camera.main when there is no GameCamera or the field is
        /// missing.
        /// </summary>
        static Camera GetGameCam()
        {
            GameCamera gc = GameCamera.instance;
            if (gc == null)
                return Camera.main;
            if (_camField == null)
                _camField = typeof(GameCamera).GetField(
                    "m_camera", BindingFlags.Instance | BindingFlags.NonPublic);
            return _camField != null ? _camField.GetValue(gc) as Camera : Camera.main;
        }

        /// <summary>
        /// Pre-override camera values, shared by all instances; -1 means nothing has been saved.
        /// </summary>
        static float _savedFov = -1f;
        static float _savedNear = -1f;

        /// <summary>
        /// Saves only while no override is active, so later frames cannot overwrite the originals
        /// with override values.
        /// </summary>
        static void RememberFov(Camera cam)
        {
            if (_fovOverridden || cam == null)
                return;
            _savedFov = cam.fieldOfView;
            _savedNear = cam.nearClipPlane;
        }

        /// <summary>
        /// Puts the saved values back once. A saved field of view at or below 5, or a near clip at
        /// or below 0.01, counts as unsaved and is not applied.
        /// </summary>
        static void RestoreFov()
        {
            if (!_fovOverridden)
                return;
            Camera cam = GetGameCam();
            if (cam != null)
            {
                if (_savedFov > 5f)
                    cam.fieldOfView = _savedFov;
                if (_savedNear > 0.01f)
                    cam.nearClipPlane = _savedNear;
            }
            _fovOverridden = false;
        }

        /// <summary>
        /// Slot tests for the non-_abrams layout; this one and the next two are always false on the
        /// _abrams variant.
        /// </summary>
        bool IsTowSelected()
        {
            return !_abrams && _weaponIndex >= 2;
        }

        bool IsTow2BSelected()
        {
            return !_abrams && _weaponIndex == 3;
        }

        bool IsBradleyCoax()
        {
            return !_abrams && _weaponIndex == 1;
        }

        /// <summary>
        /// Network-id test. Id 1 is also the _abrams MG, so callers check the variant first.
        /// </summary>
        static bool IsNetTow(int weapon)
        {
            return weapon == 1 || weapon == NetTow2B;
        }

        static bool IsNetTow2B(int weapon)
        {
            return weapon == NetTow2B;
        }

        /// <summary>
        /// Range of the selected weapon, used by the sight convergence and the range readout.
        /// </summary>
        float ActiveGunRange()
        {
            if (_abrams)
            {
                if (_weaponIndex == 2) return W1Range();
                if (_weaponIndex == 1) return IncRange();
                return W0Range();
            }
            if (_weaponIndex >= 2) return W1Range();
            if (_weaponIndex == 1) return M3A3Config.CoaxRange;
            return W0Range();
        }

        /// <summary>
        /// Incendiary values are the same on both variants; only the _abrams variant fires them.
        /// </summary>
        int IncAmmoMax() { return M1A2Config.IncendiaryReadyAmmo; }
        float IncInterval() { return M1A2Config.IncendiaryInterval; }
        float IncReload() { return M1A2Config.IncendiaryReloadSeconds; }
        float IncRange() { return M1A2Config.IncendiaryRange; }
        string IncName() { return "120 mm Incendiary"; }
        string IncOptic() { return "HE-I"; }

        /// <summary>
        /// W0 is the cannon on both variants; W1 is the MG on the _abrams variant and the missile
        /// on the other.
        /// </summary>
        int W0AmmoMax() { return _abrams ? M1A2Config.CannonReadyAmmo : M3A3Config.CannonReadyAmmo; }
        int W1AmmoMax() { return _abrams ? M1A2Config.MgReadyAmmo : M3A3Config.MissileReadyAmmo; }
        float W0Interval() { return _abrams ? M1A2Config.CannonInterval : M3A3Config.CannonInterval; }
        float W1Interval() { return _abrams ? M1A2Config.MgInterval : M3A3Config.MissileInterval; }
        float W0Range() { return _abrams ? M1A2Config.CannonRange : M3A3Config.CannonRange; }
        float W1Range() { return _abrams ? M1A2Config.MgRange : M3A3Config.MissileRange; }
        float W0Damage() { return _abrams ? M1A2Config.CannonDamage : M3A3Config.CannonDamage; }
        float W1Damage() { return _abrams ? M1A2Config.MgDamage : M3A3Config.MissileDamage; }
        float W0HitRadius() { return _abrams ? M1A2Config.CannonHitRadius : M3A3Config.CannonHitRadius; }
        float W1HitRadius() { return _abrams ? M1A2Config.MgHitRadius : M3A3Config.MissileHitRadius; }
        float W0Reload() { return _abrams ? M1A2Config.CannonReloadSeconds : M3A3Config.CannonReloadSeconds; }
        float W1Reload() { return _abrams ? M1A2Config.MgReloadSeconds : M3A3Config.MissileReloadSeconds; }

        /// <summary>
        /// Commander MG values. The non-_abrams variant gets fixed literals, and range comes from
        /// M1A2Config for both.
        /// </summary>
        int CmdAmmoMax() { return _abrams ? M1A2Config.CmdMgReadyAmmo : 250; }
        float CmdInterval() { return _abrams ? M1A2Config.CmdMgInterval : 0.12f; }
        float CmdRange() { return M1A2Config.CmdMgRange; }
        float CmdDamage() { return _abrams ? M1A2Config.CmdMgDamage : 22f; }
        float CmdHitRadius() { return _abrams ? M1A2Config.CmdMgHitRadius : 0.24f; }
        float CmdReload() { return _abrams ? M1A2Config.CmdMgReloadSeconds : 8f; }

        int CoaxAmmoMax() { return M3A3Config.CoaxReadyAmmo; }
        float CoaxInterval() { return M3A3Config.CoaxInterval; }
        float CoaxReload() { return M3A3Config.CoaxReloadSeconds; }

        int SmokeCount() { return _abrams ? M1A2Config.SmokeGrenadeCount : M3A3Config.SmokeGrenadeCount; }
        float SmokeCooldown() { return _abrams ? M1A2Config.SmokeGrenadeCooldown : M3A3Config.SmokeGrenadeCooldown; }

        float GunnerFov() { return _abrams ? M1A2Config.GunnerFov : M3A3Config.GunnerFov; }
        float ScopeFov() { return _abrams ? M1A2Config.ScopeFov : M3A3Config.ScopeFov; }

        /// <summary>
        /// The HUD label gets a guide suffix while a missile is in flight.
        /// </summary>
        string TowHudOptic()
        {
            string optic = _weaponIndex == 3 ? "TOW-2B" : "TOW-2A";
            return TowIsLive ? optic + "  GUIDE" : optic;
        }

        /// <summary>
        /// A launched missile counts as live until it reports dead or NotifyTowEnded clears it.
        /// </summary>
        bool TowIsLive => _liveTow != null && !_liveTow.IsDead;

        /// <summary>
        /// Guidance direction: the selected weapon's axis, else the gunner camera's forward, else
        /// hull forward.
        /// </summary>
        internal Vector3 TowGuideDir()
        {
            Vector3 o;
            Vector3 d;
            GetActiveWeaponAxis(out o, out d);
            if (d.sqrMagnitude > 0.0001f)
                return d.normalized;
            if (IsLocalGunner())
            {
                Camera cam = GetGameCam();
                if (cam != null)
                {
                    d = cam.transform.forward;
                    return d.normalized;
                }
            }
            d = FlattenFwd();
            return d.normalized;
        }

        /// <summary>
        /// Clears the live missile only if it is the one that ended, so a report from an older
        /// rocket does not release a newer one.
        /// </summary>
        internal void NotifyTowEnded(TankRocketVisual rocket)
        {
            if (_liveTow == rocket)
                _liveTow = null;
        }

        string W0Name() { return _abrams ? "120 mm APFSDS" : "25 mm M242"; }
        string W1Name() { return _abrams ? "7.62 mm M240" : "BGM-71 TOW-2A"; }
        string W2Name() { return "BGM-71 TOW-2B"; }
        string Optic0() { return _abrams ? "APFSDS" : "IBAS M242"; }
        string Optic1() { return _abrams ? "M240" : "TOW-2A"; }
        string Optic2() { return "TOW-2B"; }

        /// <summary>
        /// Camera override state and reflection handles, static because all turrets share one game
        /// camera.
        /// </summary>
        static bool _fovOverridden;
        static FieldInfo _camField;
        static FieldInfo _distField;
        /// <summary>
        /// Stable hash of the burning effect name. It is set as the hit's status effect and used to
        /// look the effect up on a character.
        /// </summary>
        static readonly int BurningHash = "Burning".GetStableHashCode();

        HumveeVehicleController _controller;
        bool _abrams;
        /// <summary>
        /// _turret is the generated yaw ring; it stays null when no basket was found.
        /// </summary>
        Transform _turret;
        Transform _gun;
        Transform _missiles;
        Transform _coax;
        Transform _cmdMg;
        Transform _cmdMgHinge;
        Transform _gunnerMg;
        Transform _gunnerMgHinge;
        Transform _smokeMesh;
        Transform _citv;
        Transform _citvHinge;
        Transform _smokeL;
        Transform _smokeR;
        bool _abramsSmokeSpent;
        /// <summary>
        /// _pitchNode is the generated elevation node under the ring, and the gun and coax hang
        /// from it.
        /// </summary>
        Transform _pitchNode;
        /// <summary>
        /// _yaw is in degrees from hull forward, wrapped to -180..180; _pitch is in degrees,
        /// clamped to the config limits.
        /// </summary>
        float _yaw;
        float _pitch;
        int _weaponIndex;
        bool _scope;
        bool _cmdScope;
        float _cmdYaw;
        float _cmdPitch;
        /// <summary>
        /// Earliest Time.time for the next rate-limited shot.
        /// </summary>
        float _nextFire;
        float _nextTurretSend;
        Light _muzzleFlash;
        float _flashUntil;
        /// <summary>
        /// Ready stocks: _w0Ammo for the cannon, _w1Ammo for the MG or missile depending on
        /// variant, and _towTubes for the loaded tubes.
        /// </summary>
        int _w0Ammo;
        int _w1Ammo;
        int _towTubes;
        float _towReloadUntil;
        TankRocketVisual _liveTow;
        int _incAmmo;
        int _cmdAmmo;
        int _coaxAmmo;
        /// <summary>
        /// Reload deadlines; 0 means not started, and TickReload tests for values of 0.01 or below.
        /// </summary>
        float _w0ReloadUntil;
        float _w1ReloadUntil;
        float _incReloadUntil;
        float _cmdReloadUntil;
        float _coaxReloadUntil;
        /// <summary>
        /// Shell visual spawned by NotifyRemoteShot, waiting to be armed by ApplyNetworkedShot.
        /// </summary>
        AbramsShellVisual _pendingShell;
        int _smokeAmmo;
        float _smokeReady;
        /// <summary>
        /// Alternation state: _smokeSide flips the bank on each call, _smokeTube counts fallback
        /// tube positions, and _missileSide flips the tube.
        /// </summary>
        int _smokeSide;
        int _smokeTube;
        /// <summary>
        /// Launcher recoil, set to 1 on launch and decayed to 0 by ApplySmokeKick.
        /// </summary>
        float _smokeKick;
        int _missileSide;
        /// <summary>
        /// Rocket visual stored by SpawnRocketVisual, waiting to be armed.
        /// </summary>
        TankRocketVisual _pendingRocket;
        GunnerAudio _gunnerAudio;
        /// <summary>
        /// _chambered120 holds the round in the breech, 0 or 1, or -1 when empty. _want120 is the
        /// round to load next. _cannonBusyUntil is the end time of the current swap, load or firing
        /// interval.
        /// </summary>
        int _chambered120;
        int _want120;
        float _cannonBusyUntil;

        Quaternion _gunnerMgHingeRest = Quaternion.identity;
        Vector3 _gunnerMgBarrelLocal = Vector3.forward;
        /// <summary>
        /// Transforms named like the smoke mesh, filled by CollectAbramsSmokeParts and hidden once
        /// the stock is spent.
        /// </summary>
        readonly List<Transform> _abramsSmokeParts = new List<Transform>();

        Quaternion _smokeLRest = Quaternion.identity;
        Quaternion _smokeRRest = Quaternion.identity;

        /// <summary>
        /// The main gun's barrel axis in its own space, found by DetectBarrelLocal during setup.
        /// </summary>
        Vector3 _barrelLocal = Vector3.forward;
        Quaternion _turretRest = Quaternion.identity;
        Quaternion _pitchRest = Quaternion.identity;
        Quaternion _cmdMgHingeRest = Quaternion.identity;
        Quaternion _citvHingeRest = Quaternion.identity;
        Vector3 _cmdMgBarrelLocal = Vector3.forward;
        Vector3 _citvBarrelLocal = Vector3.forward;
        Vector3 _turretYawLocal = Vector3.up;
        /// <summary>
        /// Pitch axis in _pitchNode space; PickPitchSignRaiseMuzzle sets its sign.
        /// </summary>
        Vector3 _pitchLocal = Vector3.right;
    }
}
