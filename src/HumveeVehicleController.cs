/*
 * Turns the seated local driver's keyboard input into wheel-collider steer, motor and brake torque
 * each frame, and keeps the rigidbody, the wheel meshes and the cab visual in step with it.
 * Initialize must run first: it sizes the per-wheel arrays, tunes the rigidbody from a per-vehicle
 * profile and starts the coroutines. One of those coroutines runs after every physics step and
 * shapes braking deceleration, using the speed that FixedUpdate recorded just before that step and
 * the brake ramps that Update computed. When nobody drives, the hull is held still: offline by
 * freezing its constraints, online by switching it kinematic. In online sessions a
 * non-authoritative copy only mirrors the steer, speed and braking pushed to it from the network.
 * Collision callbacks and a per-wheel overlap test damage characters, break world objects and push
 * bodies, but only offline or on the simulation authority.
 */
using UnityEngine;

namespace HmmwvMod
{
    /// <summary>
    /// Expects a Rigidbody on the same GameObject. Initialize fetches it with GetComponent and uses
    /// it without a null check, and most per-frame methods stop early while it is still null.
    /// </summary>
    internal class HumveeVehicleController : MonoBehaviour
    {
        /// <summary>
        /// Full-lock steer angle in degrees for A/D input. TrackSideBeltSpeed also divides remote
        /// steer angles by it to recover a -1..1 steer fraction.
        /// </summary>
        private const float MaxAngle = HumveeConfig.MaxSteerAngle;
        /// <summary>
        /// Speed band for throttle that opposes travel. Below 0.75 m/s the motor torque is left at
        /// full strength; by 8 m/s it is fully limited to the torque that gives 4 m/s² of
        /// deceleration (see ScaleOpposingDriveTorque).
        /// </summary>
        private const float ReverseFullTorqueMs = 0.75f;
        private const float ReverseOpposingFullMs = 8f;
        private const float ReverseOpposingAccel = 4f;
        /// <summary>
        /// Time in seconds for a brake ramp to cover the whole 0..1 range in UpdateBrakeRamps. The
        /// parking brake engages over 0.35 s and releases over 0.22 s; the foot brake takes 0.22 s
        /// and 0.16 s.
        /// </summary>
        private const float ParkingBrakeRampIn = 0.35f;
        private const float ParkingBrakeRampOut = 0.22f;
        private const float FootBrakeRampIn = 0.22f;
        private const float FootBrakeRampOut = 0.16f;
        /// <summary>
        /// Target decelerations in m/s² while rolling. RollingBrakeTorqueForAccel turns them into
        /// per-wheel brake torque, and ApplyRollingBrakeAfterPhysics also enforces them directly on
        /// velocity.
        /// </summary>
        private const float ParkRollingAccel = 6.5f;
        private const float FootRollingAccel = 11.2f;
        private const float ParkHoldMaxSpeedMs = 0.5f;

        private Rigidbody _rb;
        private long _ownerId;
        /// <summary>
        /// One cooldown clock shared by every collision handler. The post-physics brake clamp also
        /// reads it, so that it does not restore speed within 0.08 s after an impact.
        /// </summary>
        private float _lastCollisionTime;
        /// <summary>
        /// Updated only when a wheel overlap actually hit a character, so the crush cooldown starts
        /// from the last real hit.
        /// </summary>
        private float _lastWheelCrushTime;
        /// <summary>
        /// The per-wheel arrays below are index-aligned with this one; index i in each array always
        /// refers to the same wheel.
        /// </summary>
        private WheelCollider[] _wheelColliders;
        private Transform[] _wheelMeshes;
        private bool[] _isFrontWheel;
        /// <summary>
        /// Rotation from the collider's world pose to the mesh's rest rotation, captured with
        /// straight wheels, so mesh rotation = pose rotation * offset.
        /// </summary>
        private Quaternion[] _wheelMeshOffsets;
        /// <summary>
        /// Distance along the hull's up axis added to each wheel mesh centre when it is posed from
        /// the collider; filled by ComputeWheelVisualLift.
        /// </summary>
        private float[] _wheelVisualLift;
        private float[] _wheelRadii;
        /// <summary>
        /// Accumulated spin in degrees. It is advanced only for remote observers and in hub mode,
        /// where the collider pose cannot supply the spin.
        /// </summary>
        private float[] _wheelRollAngles;
        /// <summary>
        /// Rest pose of each mesh. In hub mode it is the mesh's own local pose; otherwise it is
        /// relative to the hull transform.
        /// </summary>
        private Vector3[] _wheelRestLocalPos;
        private Quaternion[] _wheelRestLocalRot;
        /// <summary>
        /// Local axis the hub-mode spin turns around. Initialize always sets it to Vector3.right.
        /// </summary>
        private Vector3[] _wheelHubAxleLocal;
        /// <summary>
        /// Steer multipliers for LAV-AD wheels, built lazily by RebuildLavAdSteerScales.
        /// </summary>
        private float[] _lavAdSteerScale;
        private float _inputSteer;
        private float _inputThrottle;
        private bool _inputBrake;
        /// <summary>
        /// Ramped 0..1 strengths of the foot brake and the parking brake. Wheel torque, the
        /// rolling-brake clamp and the parked-hold checks all read these ramps rather than the raw
        /// inputs.
        /// </summary>
        private float _footBrake01;
        private float _parkingBrake01;
        /// <summary>
        /// Written in Update by ApplyWheelInputs and consumed every fixed step by
        /// ApplyRollingBrakeAfterPhysics; zero means no speed clamp.
        /// </summary>
        private float _rollingBrakeAccel;
        /// <summary>
        /// Horizontal speed recorded at the end of FixedUpdate, before the physics step. The
        /// post-physics clamp measures the allowed speed drop from it.
        /// </summary>
        private float _brakeSpeedBeforePhysics;
        /// <summary>
        /// Steer angle the wheels keep while nobody drives. It is updated while driving, from
        /// network values, and on exit.
        /// </summary>
        private float _parkedSteerAngle;
        private HumveeNetworkSync _netSync;
        private TrackDrive _trackDrive;
        private HumveeConfig.DriveProfile _drive;
        private bool _playerWheelIgnoreApplied;
        private Collider[] _cachedPlayerColliders;
        private bool _cougarParkedKinematic;
        /// <summary>
        /// Earliest Time.time at which offline auto-anchoring may begin. It is pushed 1.25 s past
        /// Initialize so the hull can settle first.
        /// </summary>
        private float _parkReadyAt;
        private bool _parkAnchored;
        private Vector3 _parkAnchorPos;
        private Quaternion _parkAnchorRot;
        /// <summary>
        /// Constraints and gravity saved by the first BeginParkAnchor call and put back by
        /// EndParkAnchor.
        /// </summary>
        private RigidbodyConstraints _parkSavedConstraints;
        private bool _parkSavedUseGravity = true;
        /// <summary>
        /// True while the online empty-vehicle hold has made the body kinematic.
        /// </summary>
        private bool _onlineEmptyKinematic;
        /// <summary>
        /// Until this time a freshly started engine counts as cranking and no drive torque is
        /// applied.
        /// </summary>
        private float _driveUnlockAt;
        /// <summary>
        /// Last announced gear direction (-1 reverse, 1 forward, 0 none), so the gear sound plays
        /// only when the direction changes.
        /// </summary>
        private int _gearIntent;
        /// <summary>
        /// Foot-brake state from the previous frame, used to broadcast the brake event only on a
        /// press.
        /// </summary>
        private bool _brakeSfxLatched;
        private bool _visualRestCaptured;
        private string _vehicleId = "humvee";

        /// <summary>
        /// Assigned from outside. While it is null, CanDriveNow is false and the driver seat counts
        /// as empty.
        /// </summary>
        internal HumveeSeating Seating { get; set; }

        /// <summary>
        /// Unlike CanDriveNow, it does not check for a local player or for Seating.HasSeats.
        /// </summary>
        internal bool IsDriverSeated()
        {
            return Seating != null && Seating.IsLocalPlayerInDriverSeat();
        }

        /// <summary>
        /// Always |ForwardSpeed| * 3.6. UpdateStats sets it on the simulating side and
        /// ApplyRemoteDriveStats sets it on observers.
        /// </summary>
        internal float SpeedKmh { get; private set; }
        /// <summary>
        /// Signed m/s along the hull's forward axis; negative while rolling backwards.
        /// </summary>
        internal float ForwardSpeed { get; private set; }

        /// <summary>Belt speed for track IK, sign-flipped for the model.</summary>
        internal float TrackSideLinearSpeed(bool left)
        {
            return -1f * TrackSideBeltSpeed(left);
        }

        /// <summary>
        /// Belt speed for one side. A local TrackDrive answers directly; otherwise a value is
        /// synthesised from forward speed and a -1..1 steer fraction, taken from input locally or
        /// from RemoteSteerAngle on observers.
        /// </summary>
        private float TrackSideBeltSpeed(bool left)
        {
            if (_trackDrive != null && !IsRemoteObserver())
            {
                return _trackDrive.BeltSpeed(left);
            }
            float fwd = IsRemoteObserver() ? RemoteForwardSpeed : ForwardSpeed;
            float steer = IsRemoteObserver()
                ? Mathf.Clamp(RemoteSteerAngle / MaxAngle, -1f, 1f)
                : _inputSteer;
            float s = Mathf.Abs(steer);
            // Below 1% steer both sides share the forward speed.
            if (s < 0.01f)
            {
                return fwd;
            }
            // The left side counts as inside when steer is positive, the right side when it is
            // negative.
            bool inside = left ? steer > 0f : steer < 0f;
            // Locally, held throttle also counts as moving, so a standing start does not fall into
            // the pivot branch.
            bool moving = Mathf.Abs(fwd) > 0.2f || (!IsRemoteObserver() && Mathf.Abs(_inputThrottle) > 0.05f);
            if (moving)
            {
                // With fwd 5 m/s at full steer, the inside side reads 5 * 1.4 = 7 and the other
                // side 5 * 0.55 = 2.75.
                return inside ? fwd * (1f + 0.4f * s) : fwd * Mathf.Lerp(1f, 0.55f, s);
            }
            // Standing still, the sides counter-rotate: at full steer ±4.8 m/s, positive on the
            // inside side.
            float pivotSpeed = 4.8f * s;
            return inside ? pivotSpeed : -pivotSpeed;
        }
        internal float RPM { get; private set; }
        internal float Throttle { get; private set; }
        internal bool IsBraking { get; private set; }
        internal bool IsReversing { get; private set; }
        internal bool LightsOn { get; set; }
        internal bool ParkingBrake { get; set; }
        internal bool EngineOn { get; private set; }
        internal bool C130Airborne { get; private set; }
        internal float C130Throttle01 { get; private set; }
        /// <summary>
        /// Network id passed to every broadcast event and state sync for this vehicle.
        /// </summary>
        internal long OwnerId => _ownerId;
        internal bool AmphibiousWaterborne { get; set; }
        /// <summary>
        /// Steer angle received from the network. Non-drivers and observers use it for the wheels,
        /// and it is also cleared or overwritten on exit and on spawn.
        /// </summary>
        internal float RemoteSteerAngle { get; set; }
        internal float CurrentSteerAngle { get; private set; }
        internal bool RemoteBraking { get; set; }
        internal float RemoteForwardSpeed { get; set; }

        internal bool IsParkAnchored => _parkAnchored;
        internal bool IsOnlineEmptyHeld => _onlineEmptyKinematic;
        /// <summary>
        /// True from an engine start until _driveUnlockAt. ApplyWheelInputs and the track step
        /// apply no drive torque during that time.
        /// </summary>
        internal bool IsEngineCranking => EngineOn && Time.time < _driveUnlockAt;

        internal string VehicleId => _vehicleId;
        internal HumveeConfig.DriveProfile Drive => _drive;
        internal WheelCollider[] WheelColliders => _wheelColliders;
        internal Transform[] WheelMeshes => _wheelMeshes;
        internal bool[] IsFrontWheel => _isFrontWheel;

        /// <summary>
        /// Must run once, before any other use. colliders must have at least as many entries as
        /// meshes, because the loop reads colliders[i] for every mesh index. It also sets the
        /// rigidbody up, may create a TrackDrive and starts the controller's coroutines.
        /// </summary>
        internal void Initialize(
            long ownerId,
            WheelCollider[] colliders,
            Transform[] meshes,
            bool[] isFront,
            string vehicleId = "humvee")
        {
            _ownerId = ownerId;
            _vehicleId = HumveeSounds.NormalizeVehicleId(vehicleId);
            _drive = HumveeConfig.GetDriveProfile(_vehicleId);
            _wheelColliders = colliders;
            _wheelMeshes = meshes;
            _isFrontWheel = isFront;
            // Every per-wheel array is sized by meshes.Length. Entries whose collider is null keep
            // their default values.
            _wheelMeshOffsets = new Quaternion[meshes.Length];
            _wheelVisualLift = new float[meshes.Length];
            _wheelRadii = new float[meshes.Length];
            _wheelRollAngles = new float[meshes.Length];
            _wheelRestLocalPos = new Vector3[meshes.Length];
            _wheelRestLocalRot = new Quaternion[meshes.Length];
            _wheelHubAxleLocal = new Vector3[meshes.Length];

            for (int i = 0; i < meshes.Length; i++)
            {
                if (colliders[i] == null)
                {
                    continue;
                }

                var wc = colliders[i];
                // Straightens the wheel first, so the captured offsets and rest rotations describe
                // an unsteered wheel.
                wc.steerAngle = 0f;
                // Floor of 0.1 m, so later spin math never divides by a tiny radius.
                _wheelRadii[i] = Mathf.Max(0.1f, wc.radius);
                _wheelRollAngles[i] = 0f;
                _wheelMeshOffsets[i] = Quaternion.identity;
                _wheelVisualLift[i] = 0f;
                _wheelRestLocalPos[i] = Vector3.zero;
                _wheelRestLocalRot[i] = Quaternion.identity;
                _wheelHubAxleLocal[i] = Vector3.right;

                if (meshes[i] == null)
                {
                    continue;
                }

                // Hub mode: the mesh stays at its authored local position, and the visuals later
                // apply only steer and spin on top of an identity rest rotation.
                if (_drive.WheelVisualsStayOnHub)
                {
                    _wheelRestLocalPos[i] = meshes[i].localPosition;
                    _wheelRestLocalRot[i] = Quaternion.identity;
                    _wheelHubAxleLocal[i] = Vector3.right;
                    if (LavAdConfig.IsLavAd(_vehicleId) || TrackedVehicleSetup.IsTracked(_vehicleId))
                    {
                        _wheelHubAxleLocal[i] = Vector3.right;
                    }

                    meshes[i].localRotation = Quaternion.identity;
                }
                else
                {
                    // Pose mode: stores the mesh's rotation relative to the collider pose, its
                    // vertical lift and its rest pose in hull space.
                    wc.GetWorldPose(out var center, out var axleRot);
                    _wheelMeshOffsets[i] = Quaternion.Inverse(axleRot) * meshes[i].rotation;
                    _wheelVisualLift[i] = ComputeWheelVisualLift(meshes[i], wc);
                    _wheelRestLocalPos[i] = transform.InverseTransformPoint(meshes[i].position);
                    _wheelRestLocalRot[i] = Quaternion.Inverse(transform.rotation) * meshes[i].rotation;
                }
            }

            _rb = GetComponent<Rigidbody>();
            _rb.mass = _drive.Mass;
            _rb.interpolation = RigidbodyInterpolation.Interpolate;
            _rb.collisionDetectionMode = CollisionDetectionMode.ContinuousDynamic;
            // Profile defaults come first; the branches below replace the centre of mass and the
            // angular-velocity cap for specific vehicle types.
            _rb.centerOfMass = new Vector3(0f, _drive.CenterOfMassY, 0f);
            _rb.angularDamping = _drive.AngularDamping;
            // Caps spin at 4 rad/s unless a vehicle branch below sets its own cap.
            _rb.maxAngularVelocity = 4f;
            if (MxtConfig.IsMxt(_vehicleId))
            {
                _rb.maxAngularVelocity = MxtConfig.MaxAngularVelocity;
                _rb.centerOfMass = MxtVehicleSetup.ComputeCenterOfMass(transform, _wheelColliders);
                Plugin.Log.LogInfo($"MXT stability COM={_rb.centerOfMass} maxAngVel={_rb.maxAngularVelocity:F1}");
            }
            else if (LavAdConfig.IsLavAd(_vehicleId))
            {
                _rb.maxAngularVelocity = LavAdConfig.MaxAngularVelocity;
                _rb.centerOfMass = LavAdVehicleSetup.ComputeCenterOfMass(transform, _wheelColliders);
                Plugin.Log.LogInfo($"LAV-AD stability COM={_rb.centerOfMass} maxAngVel={_rb.maxAngularVelocity:F1}");
            }
            else if (M1A2Config.IsM1A2(_vehicleId))
            {
                _rb.maxAngularVelocity = M1A2Config.MaxAngularVelocity;
                _rb.centerOfMass = M1A2VehicleSetup.ComputeCenterOfMass(transform, _wheelColliders);
                Plugin.Log.LogInfo($"M1A2 stability COM={_rb.centerOfMass} maxAngVel={_rb.maxAngularVelocity:F1}");
            }
            else if (M3A3Config.IsM3A3(_vehicleId))
            {
                _rb.maxAngularVelocity = M3A3Config.MaxAngularVelocity;
                _rb.centerOfMass = M3A3VehicleSetup.ComputeCenterOfMass(transform, _wheelColliders);
                Plugin.Log.LogInfo($"M3A3 stability COM={_rb.centerOfMass} maxAngVel={_rb.maxAngularVelocity:F1}");
            }
            else if (C130Config.IsC130(_vehicleId))
            {
                _rb.maxAngularVelocity = C130Config.MaxAngularVelocity;
                _rb.centerOfMass = C130VehicleSetup.ComputeCenterOfMass(transform, _wheelColliders);
                Plugin.Log.LogInfo($"C-130 COM={_rb.centerOfMass} maxAngVel={_rb.maxAngularVelocity:F1}");
            }

            if (TrackedVehicleSetup.IsTracked(_vehicleId))
            {
                // Tracked vehicles get a TrackDrive that FixedUpdate steps. ApplyWheelInputs then
                // leaves motor torque and steer on their colliders to it.
                _trackDrive = new TrackDrive(_rb, _wheelColliders, TrackedVehicleSetup.GetTrackTuning(_vehicleId));
            }

            // Records the cab visual's rest height and rotation, which RepairVisualAttach restores
            // later.
            CaptureVisualRestPose();
            Plugin.Log.LogInfo($"Controller '{_vehicleId}': wheels={colliders.Length} mass={_rb.mass:F0} torque={_drive.MotorTorque:F0} vmax={_drive.MaxSpeedMs * 3.6f:F0}km/h");

            if (!_drive.WheelVisualsStayOnHub)
            {
                // Pose mode captures the offsets again after the first fixed step (see
                // RecaptureWheelMeshOffsets).
                StartCoroutine(RecaptureWheelMeshOffsets());
            }

            _parkReadyAt = Time.time + 1.25f;
            // Heavy vehicles and the MXT stop their wheel colliders from colliding with the local
            // player, one frame later.
            if (UsesProxyWheels())
            {
                StartCoroutine(ApplyCougarPlayerWheelIgnoreDelayed());
            }

            // Runs for the controller's lifetime and applies the rolling-brake speed clamp after
            // every physics step.
            StartCoroutine(RollingBrakeAfterPhysics());
        }

        /// <summary>Thin axis of the tire mesh, used as the axle line.</summary>
        private static Vector3 DetectTireAxleLocal(Transform wheel)
        {
            var mf = wheel.GetComponentInChildren<MeshFilter>();
            if (mf != null && mf.sharedMesh != null)
            {
                var e = mf.sharedMesh.bounds.extents;
                if (e.x <= e.y && e.x <= e.z)
                {
                    return Vector3.right;
                }
                if (e.y <= e.x && e.y <= e.z)
                {
                    return Vector3.up;
                }
                return Vector3.forward;
            }
            return Vector3.right;
        }

        /// <summary>
        /// Finds the thinnest axis of the hub's first child mesh, converts it into hub-local space,
        /// flattens it onto the hub's horizontal plane and snaps it to ±right or ±forward.
        /// </summary>
        private static Vector3 DetectTireAxleInHub(Transform hub)
        {
            if (hub == null)
            {
                return Vector3.right;
            }
            var mf = hub.GetComponentInChildren<MeshFilter>();
            if (mf == null || mf.sharedMesh == null)
            {
                return Vector3.right;
            }
            var e = mf.sharedMesh.bounds.extents;
            Vector3 meshThin;
            if (e.x <= e.y && e.x <= e.z)
            {
                meshThin = Vector3.right;
            }
            else if (e.y <= e.x && e.y <= e.z)
            {
                meshThin = Vector3.up;
            }
            else
            {
                meshThin = Vector3.forward;
            }

            var worldThin = mf.transform.TransformDirection(meshThin);
            var local = hub.InverseTransformDirection(worldThin);
            // Drops the vertical part; a near-vertical thin axis (squared length under 0.01) falls
            // back to right.
            local.y = 0f;
            if (local.sqrMagnitude < 0.01f)
            {
                return Vector3.right;
            }
            local.Normalize();
            // Snaps to whichever horizontal axis dominates and keeps its sign; an exact tie picks
            // x.
            if (Mathf.Abs(local.x) >= Mathf.Abs(local.z))
            {
                return Vector3.right * Mathf.Sign(local.x);
            }
            return Vector3.forward * Mathf.Sign(local.z);
        }

        /// <summary>
        /// Waits one frame so the local player's colliders exist before collision pairs are
        /// ignored.
        /// </summary>
        private System.Collections.IEnumerator ApplyCougarPlayerWheelIgnoreDelayed()
        {
            yield return null;
            ApplyCougarPlayerWheelIgnore(true);
        }

        /// <summary>
        /// Turns collision on or off between every wheel collider and each non-trigger collider on
        /// the local player. It does nothing without proxy wheels, without wheels or without a
        /// local player.
        /// </summary>
        private void ApplyCougarPlayerWheelIgnore(bool ignore)
        {
            if (!UsesProxyWheels() || _wheelColliders == null)
            {
                return;
            }
            var player = Player.m_localPlayer;
            if (player == null)
            {
                return;
            }
            // Caches the player's colliders, inactive ones included. An empty cache is fetched
            // again on the next call.
            if (_cachedPlayerColliders == null || _cachedPlayerColliders.Length == 0)
            {
                _cachedPlayerColliders = player.GetComponentsInChildren<Collider>(true);
            }
            if (_cachedPlayerColliders == null || _cachedPlayerColliders.Length == 0)
            {
                return;
            }
            foreach (var wheel in _wheelColliders)
            {
                if (wheel == null)
                {
                    continue;
                }
                foreach (var pc in _cachedPlayerColliders)
                {
                    if (pc == null || pc.isTrigger)
                    {
                        continue;
                    }
                    Physics.IgnoreCollision(wheel, pc, ignore);
                }
            }
            // Update checks this flag every frame and calls the method again while it is false,
            // for example before the player existed.
            _playerWheelIgnoreApplied = ignore;
        }

        /// <summary>
        /// Lift = (combined renderer bottom − collider bottom) + ground clearance, floored at 0,
        /// plus half the extra-lift ratio times the radius. With a hub at y 1.0 and radius 0.5 the
        /// collider bottom is 0.5; a mesh bottom of 0.45 with 0.02 clearance gives −0.03, which
        /// floors to 0. A mesh without renderers gets the full ratio times the radius instead.
        /// </summary>
        private float ComputeWheelVisualLift(Transform mesh, WheelCollider wc)
        {
            var renderers = mesh.GetComponentsInChildren<Renderer>();
            if (renderers.Length == 0)
            {
                return wc.radius * _drive.WheelExtraVisualLiftRatio;
            }

            var bounds = renderers[0].bounds;
            for (var i = 1; i < renderers.Length; i++)
            {
                bounds.Encapsulate(renderers[i].bounds);
            }

            wc.GetWorldPose(out var hubCenter, out _);
            var hubGroundY = hubCenter.y - wc.radius;
            var meshBottomOffset = bounds.min.y - hubGroundY;
            var lift = meshBottomOffset + _drive.WheelGroundClearance;
            return Mathf.Max(0f, lift) + wc.radius * _drive.WheelExtraVisualLiftRatio * 0.5f;
        }

        /// <summary>
        /// Runs after one fixed step, then captures the pose-mode offsets, lift and rest pose again
        /// from the settled collider poses. It overwrites the values Initialize stored.
        /// </summary>
        private System.Collections.IEnumerator RecaptureWheelMeshOffsets()
        {
            yield return new WaitForFixedUpdate();
            if (_wheelColliders == null || _wheelMeshes == null || _wheelMeshOffsets == null)
            {
                yield break;
            }

            for (int i = 0; i < _wheelColliders.Length; i++)
            {
                if (_wheelColliders[i] == null || _wheelMeshes[i] == null)
                {
                    continue;
                }

                var wc = _wheelColliders[i];
                // Steer is zeroed again so the new offsets are captured with straight wheels.
                wc.steerAngle = 0f;
                wc.GetWorldPose(out var center, out var axleRot);
                _wheelMeshOffsets[i] = Quaternion.Inverse(axleRot) * _wheelMeshes[i].rotation;
                _wheelVisualLift[i] = ComputeWheelVisualLift(_wheelMeshes[i], wc);
                if (_wheelRestLocalPos != null && i < _wheelRestLocalPos.Length)
                {
                    _wheelRestLocalPos[i] = transform.InverseTransformPoint(_wheelMeshes[i].position);
                    _wheelRestLocalRot[i] = Quaternion.Inverse(transform.rotation) * _wheelMeshes[i].rotation;
                }
            }
        }

        /// <summary>
        /// True only when a local player exists, Seating exists and has seats, and the local player
        /// sits in the driver seat. Input, torque and track drive are all gated on it.
        /// </summary>
        private bool CanDriveNow()
        {
            if (Player.m_localPlayer == null)
            {
                return false;
            }

            if (Seating == null || !Seating.HasSeats)
            {
                return false;
            }

            return Seating.IsLocalPlayerInDriverSeat();
        }

        /// <summary>
        /// Called with flight state. It sets the displayed throttle and derives RPM, or zero RPM
        /// while the engine is off.
        /// </summary>
        internal void NotifyC130Flight(float throttle01, bool airborne, float airspeedMs)
        {
            C130Throttle01 = Mathf.Clamp01(throttle01);
            C130Airborne = airborne;
            Throttle = C130Throttle01;
            if (!EngineOn)
            {
                RPM = 0f;
                return;
            }

            // RPM starts at 18% of the idle-to-max range at zero throttle: throttle 0.5 gives 0.18
            // + 0.41 = 0.59 of the range.
            RPM = Mathf.Lerp(C130Config.IdleRPM, C130Config.MaxRPM, 0.18f + C130Throttle01 * 0.82f);
        }

        private bool IsFlightAirborne()
        {
            // Every ground-handling path returns early while this is true: wheel torque, parked
            // hold and anchoring.
            return C130Config.IsC130(_vehicleId) && C130Airborne;
        }

        /// <summary>
        /// Reads input only for the local driver, then applies wheel torques, visuals, stats, cab
        /// repair and the parked holds, in that order. ApplyWheelInputs therefore sees the previous
        /// frame's ForwardSpeed, because UpdateStats runs after it.
        /// </summary>
        private void Update()
        {
            bool canDrive = CanDriveNow();

            if (canDrive)
            {
                if (HumveeInput.WasEngineTogglePressed())
                {
                    ToggleEngine();
                }

                // Lights, parking brake and swim toggles act locally first and are then broadcast
                // as events in online sessions.
                if (Input.GetKeyDown(KeyCode.L))
                {
                    LightsOn = !LightsOn;
                    GetComponent<HumveeDoorAudio>()?.PlayHeadlights(LightsOn);
                    if (HumveeNet.IsOnlineSession())
                    {
                        HumveeMultiplayer.Instance?.BroadcastEvent(
                            _ownerId,
                            LightsOn ? HumveeNetEvent.LightsOn : HumveeNetEvent.LightsOff);
                    }
                }

                if (Input.GetKeyDown(KeyCode.P))
                {
                    ParkingBrake = !ParkingBrake;
                    GetComponent<HumveeDoorAudio>()?.PlayParkingBrake(ParkingBrake);
                    if (HumveeNet.IsOnlineSession())
                    {
                        HumveeMultiplayer.Instance?.BroadcastEvent(
                            _ownerId,
                            ParkingBrake ? HumveeNetEvent.ParkingOn : HumveeNetEvent.ParkingOff);
                    }
                }

                if (LavAdConfig.IsLavAd(_vehicleId))
                {
                    // Checks both Unity's Input and ZInput, as the drive keys below also do.
                    if (Input.GetKeyDown(KeyCode.Z) || ZInput.GetKeyDown(KeyCode.Z))
                    {
                        GetComponent<LavAdBuoyancy>()?.ToggleSwimArmed();
                    }
                }

                // S is read after W, so holding both gives reverse (-1).
                _inputThrottle = 0f;
                if (Input.GetKey(KeyCode.W) || ZInput.GetKey(KeyCode.W))
                {
                    _inputThrottle = 1f;
                }

                if (Input.GetKey(KeyCode.S) || ZInput.GetKey(KeyCode.S))
                {
                    _inputThrottle = -1f;
                }

                // A and D held together cancel out to 0.
                _inputSteer = 0f;
                if (Input.GetKey(KeyCode.A) || ZInput.GetKey(KeyCode.A))
                {
                    _inputSteer -= 1f;
                }

                if (Input.GetKey(KeyCode.D) || ZInput.GetKey(KeyCode.D))
                {
                    _inputSteer += 1f;
                }

                _inputBrake = Input.GetKey(KeyCode.Space) || ZInput.GetKey(KeyCode.Space);
                // Plays a gear sound when throttle direction changes; it must run after
                // _inputThrottle is set this frame.
                NotifyGearShiftSfx();
            }
            else
            {
                // Without a local driver all input is cleared and the gear intent is reset, so the
                // next drive plays the gear sound again.
                _inputThrottle = 0f;
                _inputSteer = 0f;
                _inputBrake = false;
                _gearIntent = 0;
            }

            // Heavy vehicles play the foot-brake sound every frame, but broadcast BrakePull only
            // on the frame the brake is first pressed.
            if (IsHeavyVehicle())
            {
                var doorAudio = GetComponent<HumveeDoorAudio>();
                bool brakeWasLatched = _brakeSfxLatched;
                doorAudio?.NotifyFootBrake(_inputBrake);
                if (_inputBrake && !brakeWasLatched && HumveeNet.IsOnlineSession())
                {
                    HumveeMultiplayer.Instance?.BroadcastEvent(_ownerId, HumveeNetEvent.BrakePull);
                }

                _brakeSfxLatched = _inputBrake;
            }

            ApplyWheelInputs();
            UpdateWheelVisuals();
            UpdateStats();
            RepairVisualAttach();
            // The parked holds run after the stats, so they use this frame's ForwardSpeed.
            HoldStillWhenParked();
            if (UsesProxyWheels())
            {
                // Applies the player-wheel ignore again until it has succeeded once, for example
                // when the player spawned after the vehicle.
                if (!_playerWheelIgnoreApplied || _cachedPlayerColliders == null)
                {
                    ApplyCougarPlayerWheelIgnore(true);
                }
            }

            RefreshParkedAnchor();
        }

        /// <summary>
        /// Settles residual drift while the parking brake holds a nearly stopped vehicle.
        /// </summary>
        private void HoldStillWhenParked()
        {
            if (_rb == null || IsRemoteObserver())
            {
                return;
            }

            if (IsFlightAirborne())
            {
                return;
            }

            // The ramp must reach 0.85 before the hold engages, so a just-pulled parking brake
            // still slows the vehicle through wheel torque first.
            if (!ParkingBrake || _parkingBrake01 < 0.85f)
            {
                return;
            }

            if (Mathf.Abs(_inputThrottle) > 0.02f)
            {
                return;
            }

            if (!IsOnGround())
            {
                return;
            }

            var vel = _rb.linearVelocity;
            var horiz = new Vector3(vel.x, 0f, vel.z);
            // Above 0.5 m/s horizontal speed the brake torque handles the vehicle, not this hold.
            if (horiz.sqrMagnitude > 0.25f)
            {
                return;
            }

            // Below 0.02 m/s and 0.02 rad/s there is nothing to settle.
            bool needsSettle = horiz.sqrMagnitude >= 0.0004f
                || _rb.angularVelocity.sqrMagnitude >= 0.0004f;
            if (!needsSettle)
            {
                return;
            }

            // Clears horizontal drift and keeps only downward vertical speed, so the hull can
            // still settle onto the ground but is not lifted.
            _rb.linearVelocity = new Vector3(0f, Mathf.Min(vel.y, 0f), 0f);
            var avel = _rb.angularVelocity;
            // Yaw spin is stopped; pitch and roll are cut to 20% each frame so the suspension can
            // still settle.
            _rb.angularVelocity = new Vector3(avel.x * 0.2f, 0f, avel.z * 0.2f);
        }

        /// <summary>
        /// Anchor when the hull is stopped and nobody drives; a driver or motion releases the anchor.
        /// </summary>
        private void RefreshParkedAnchor()
        {
            if (_rb == null)
            {
                return;
            }

            if (IsFlightAirborne())
            {
                return;
            }

            // Any kinematic state left by this flag is undone before the anchor logic decides
            // again.
            if (_cougarParkedKinematic)
            {
                _rb.isKinematic = false;
                _rb.collisionDetectionMode = CollisionDetectionMode.ContinuousDynamic;
                _cougarParkedKinematic = false;
            }

            // Online, the offline constraint anchor is always released, and the kinematic soft
            // hold takes its place.
            if (HumveeNet.IsOnlineSession())
            {
                // Online sessions use the soft hold only.
                if (_parkAnchored)
                {
                    EndParkAnchor();
                }

                SoftHoldIfEmptyOnline();
                return;
            }

            if (IsRemoteObserver())
            {
                if (_parkAnchored)
                {
                    EndParkAnchor();
                }
                return;
            }

            // Offline anchoring needs an empty driver seat, a nearly stopped hull (forward speed
            // up to 0.55 m/s and squared speed up to 0.35) and no local driver; otherwise any
            // anchor is released.
            bool empty = Seating == null || Seating.GetDriverOccupant() == 0L;
            bool moving = Mathf.Abs(ForwardSpeed) > 0.55f || _rb.linearVelocity.sqrMagnitude > 0.35f;
            if (!empty || moving || CanDriveNow())
            {
                EndParkAnchor();
                return;
            }

            // An existing anchor is kept up every frame, even before _parkReadyAt.
            if (_parkAnchored)
            {
                MaintainParkAnchor();
                return;
            }

            if (Time.time < _parkReadyAt)
            {
                return;
            }

            // A new anchor starts only when at least one wheel touches ground, so a vehicle in
            // mid-air falls first.
            if (!IsOnGround())
            {
                return;
            }

            BeginParkAnchor();
        }

        /// <summary>
        /// Online + empty + hull stopped = kinematic hold.
        /// Moving vehicle stays dynamic until rest threshold.
        /// </summary>
        private void SoftHoldIfEmptyOnline()
        {
            if (IsRemoteObserver())
            {
                return;
            }
            // Any driver, or a local driver, ends the hold and makes the body dynamic again.
            if (Seating == null || Seating.GetDriverOccupant() != 0L || CanDriveNow())
            {
                ReleaseOnlineEmptyKinematic();
                return;
            }

            // Either the hull is stopped by the anchor's thresholds, or the parking brake is fully
            // set and speed is at most 0.5 m/s.
            bool hullStopped = _rb.linearVelocity.sqrMagnitude < 0.35f && Mathf.Abs(ForwardSpeed) < 0.55f;
            bool parkBrakeStopped = ParkingBrake && _parkingBrake01 >= 0.85f && _rb.linearVelocity.sqrMagnitude <= 0.25f;
            if (!hullStopped && !parkBrakeStopped)
            {
                return;
            }

            // Velocities are cleared on every call that qualifies, including calls before the
            // switch to kinematic.
            _rb.linearVelocity = Vector3.zero;
            _rb.angularVelocity = Vector3.zero;

            if (!_onlineEmptyKinematic)
            {
                _onlineEmptyKinematic = true;
                _rb.isKinematic = true;
                // Continuous speculative mode is the continuous collision mode Unity supports on
                // kinematic bodies.
                _rb.collisionDetectionMode = CollisionDetectionMode.ContinuousSpeculative;
                // Moves the transform onto the rigidbody pose, so the frozen hull and its cab
                // visual sit where physics left the body.
                transform.SetPositionAndRotation(_rb.position, _rb.rotation);
                RepairVisualAttach(true);
                HumveeVisualUtil.EnsureRenderersVisible(transform.Find("HumveeVisual")?.gameObject);
                Plugin.Log.LogInfo($"Online empty kinematic hold netId={_ownerId}");
            }
        }

        /// <summary>
        /// Makes the body dynamic again and switches gravity back on, whatever gravity was before
        /// the hold.
        /// </summary>
        private void ReleaseOnlineEmptyKinematic()
        {
            if (!_onlineEmptyKinematic || _rb == null)
            {
                return;
            }

            _onlineEmptyKinematic = false;
            _rb.isKinematic = false;
            _rb.collisionDetectionMode = CollisionDetectionMode.ContinuousDynamic;
            _rb.useGravity = true;
        }

        /// <summary>
        /// Freezes the hull in place. Constraints and gravity are saved only on the first call of
        /// an anchor, so calling it again cannot save the frozen state over the originals.
        /// </summary>
        private void BeginParkAnchor()
        {
            if (_rb == null)
            {
                return;
            }

            _parkAnchorPos = _rb.position;
            _parkAnchorRot = _rb.rotation;
            if (!_parkAnchored)
            {
                _parkSavedConstraints = _rb.constraints;
                _parkSavedUseGravity = _rb.useGravity;
            }

            _rb.linearVelocity = Vector3.zero;
            _rb.angularVelocity = Vector3.zero;
            _rb.useGravity = false;
            // Freezing position and rotation with gravity off keeps a dynamic, non-kinematic body
            // from creeping.
            _rb.constraints = RigidbodyConstraints.FreezePosition | RigidbodyConstraints.FreezeRotation;
            _rb.isKinematic = false;
            _rb.collisionDetectionMode = CollisionDetectionMode.ContinuousDynamic;
            _parkAnchored = true;
        }

        /// <summary>
        /// Reasserts the frozen state every frame in case other code changed velocity, gravity or
        /// constraints.
        /// </summary>
        private void MaintainParkAnchor()
        {
            if (_rb == null)
            {
                return;
            }

            _rb.linearVelocity = Vector3.zero;
            _rb.angularVelocity = Vector3.zero;
            _rb.useGravity = false;
            _rb.constraints = RigidbodyConstraints.FreezePosition | RigidbodyConstraints.FreezeRotation;
            _parkAnchorPos = _rb.position;
            _parkAnchorRot = _rb.rotation;
        }

        /// <summary>
        /// Restores the constraints and gravity saved at anchor start; it does nothing when no
        /// anchor is active.
        /// </summary>
        private void EndParkAnchor()
        {
            if (!_parkAnchored || _rb == null)
            {
                return;
            }

            _rb.constraints = _parkSavedConstraints;
            _rb.useGravity = _parkSavedUseGravity;
            _parkAnchored = false;
        }

        internal void ClearParkAnchorFromNetwork()
        {
            EndParkAnchor();
        }

        /// <summary>
        /// Called on exit. It snaps the transform to the body pose and resets the cab visual.
        /// Online it releases the anchor, stops the body and pushes one state broadcast, whose
        /// failure is only logged.
        /// </summary>
        internal void ReanchorParkAtExit()
        {
            if (_rb == null || IsRemoteObserver())
            {
                return;
            }

            transform.SetPositionAndRotation(_rb.position, _rb.rotation);
            RepairVisualAttach(true);

            if (HumveeNet.IsOnlineSession())
            {
                EndParkAnchor();
                _rb.linearVelocity = Vector3.zero;
                _rb.angularVelocity = Vector3.zero;
                try
                {
                    HumveeMultiplayer.Instance?.ForceBroadcastVehicleState(_ownerId);
                }
                catch (System.Exception ex)
                {
                    Plugin.Log.LogWarning($"Exit pose broadcast: {ex.Message}");
                }

                return;
            }

            // Single-player: lock in place right away.
            _parkReadyAt = Time.time;
            // Offline the ready time was just set to now, so the anchor takes hold at once without
            // waiting for ground contact.
            BeginParkAnchor();
        }

        /// <summary>
        /// Observer-side stats from a network velocity and rotation. Forward speed is the velocity
        /// projected onto the received forward axis, and throttle is estimated from speed, reaching
        /// 1 at 35 km/h.
        /// </summary>
        internal void ApplyRemoteDriveStats(Vector3 vel, Quaternion rot, bool braking)
        {
            ForwardSpeed = Vector3.Dot(vel, rot * Vector3.forward);
            SpeedKmh = Mathf.Abs(ForwardSpeed) * 3.6f;
            IsBraking = braking;
            IsReversing = ForwardSpeed < -0.1f;
            // At 17.5 km/h: Throttle = 0.5 and revFrac = 17.5/90 + 0.175 ≈ 0.37 of the way from
            // idle to max RPM.
            Throttle = braking ? 0f : Mathf.Clamp01(SpeedKmh / 35f);
            if (!EngineOn)
            {
                RPM = 0f;
                return;
            }

            float revFrac = Mathf.Clamp01(SpeedKmh / 90f + Throttle * 0.35f);
            RPM = Mathf.Lerp(HumveeConfig.IdleRPM, HumveeConfig.MaxRPM, revFrac);
            RPM = Mathf.Clamp(RPM, HumveeConfig.IdleRPM, HumveeConfig.MaxRPM);
        }

        private bool IsHeavyVehicle()
        {
            // Heavy vehicles get the brake sound and the impact-bounce cancel, and, together with
            // the MXT, the wheel crush and the proxy wheels.
            return CougarConfig.IsCougar(_vehicleId) || M1117Config.IsM1117(_vehicleId) || MtvRConfig.IsMtvR(_vehicleId)
                   || LavAdConfig.IsLavAd(_vehicleId) || TrackedVehicleSetup.IsTracked(_vehicleId)
                   || C130Config.IsC130(_vehicleId);
        }

        private bool CrushesLikeCougar()
        {
            return IsHeavyVehicle() || MxtConfig.IsMxt(_vehicleId);
        }

        /// <summary>Vehicles whose wheel colliders ignore the local player.</summary>
        private bool UsesProxyWheels()
        {
            return IsHeavyVehicle() || MxtConfig.IsMxt(_vehicleId);
        }

        /// <summary>
        /// Looks up the low-speed torque boost for the vehicle type. Unmatched types fall back to
        /// the shared defaults, so it always returns true.
        /// </summary>
        private bool TryLowEndBoost(out float untilKmh, out float mult)
        {
            if (CougarConfig.IsCougar(_vehicleId))
            {
                untilKmh = CougarConfig.LowEndBoostUntilKmh;
                mult = CougarConfig.LowEndTorqueMult;
                return true;
            }
            if (M1117Config.IsM1117(_vehicleId))
            {
                untilKmh = M1117Config.LowEndBoostUntilKmh;
                mult = M1117Config.LowEndTorqueMult;
                return true;
            }
            if (MtvRConfig.IsMtvR(_vehicleId))
            {
                untilKmh = MtvRConfig.LowEndBoostUntilKmh;
                mult = MtvRConfig.LowEndTorqueMult;
                return true;
            }
            if (MxtConfig.IsMxt(_vehicleId))
            {
                untilKmh = MxtConfig.LowEndBoostUntilKmh;
                mult = MxtConfig.LowEndTorqueMult;
                return true;
            }
            if (LavAdConfig.IsLavAd(_vehicleId))
            {
                untilKmh = LavAdConfig.LowEndBoostUntilKmh;
                mult = LavAdConfig.LowEndTorqueMult;
                return true;
            }
            if (M1A2Config.IsM1A2(_vehicleId))
            {
                untilKmh = M1A2Config.LowEndBoostUntilKmh;
                mult = M1A2Config.LowEndTorqueMult;
                return true;
            }
            if (M3A3Config.IsM3A3(_vehicleId))
            {
                untilKmh = M3A3Config.LowEndBoostUntilKmh;
                mult = M3A3Config.LowEndTorqueMult;
                return true;
            }
            if (C130Config.IsC130(_vehicleId))
            {
                untilKmh = C130Config.LowEndBoostUntilKmh;
                mult = C130Config.LowEndTorqueMult;
                return true;
            }
            untilKmh = HumveeConfig.LowEndBoostUntilKmh;
            mult = HumveeConfig.LowEndTorqueMult;
            return true;
        }

        /// <summary>
        /// Returns false for types without their own parking-brake multiplier; ParkingHoldTorque
        /// then uses the larger of brake force and motor torque.
        /// </summary>
        private bool TryParkingBrakeMult(out float mult)
        {
            if (CougarConfig.IsCougar(_vehicleId))
            {
                mult = CougarConfig.ParkingBrakeTorqueMult;
                return true;
            }
            if (M1117Config.IsM1117(_vehicleId))
            {
                mult = M1117Config.ParkingBrakeTorqueMult;
                return true;
            }
            if (MtvRConfig.IsMtvR(_vehicleId))
            {
                mult = MtvRConfig.ParkingBrakeTorqueMult;
                return true;
            }
            if (MxtConfig.IsMxt(_vehicleId))
            {
                mult = MxtConfig.ParkingBrakeTorqueMult;
                return true;
            }
            if (LavAdConfig.IsLavAd(_vehicleId))
            {
                mult = LavAdConfig.ParkingBrakeTorqueMult;
                return true;
            }
            if (M1A2Config.IsM1A2(_vehicleId))
            {
                mult = M1A2Config.ParkingBrakeTorqueMult;
                return true;
            }
            if (M3A3Config.IsM3A3(_vehicleId))
            {
                mult = M3A3Config.ParkingBrakeTorqueMult;
                return true;
            }
            if (C130Config.IsC130(_vehicleId))
            {
                mult = C130Config.ParkingBrakeTorqueMult;
                return true;
            }
            mult = 1f;
            return false;
        }

        /// <summary>
        /// Records the cab visual child's rest height and rotation; without that child nothing is
        /// recorded.
        /// </summary>
        private void CaptureVisualRestPose()
        {
            var visual = transform.Find("HumveeVisual");
            if (visual == null)
            {
                return;
            }

            _visualRestLocalY = visual.localPosition.y;
            _visualRestLocalRot = visual.localRotation;
            _visualRestCaptured = true;
        }

        /// <summary>
        /// NaN marks a rest height that was never captured; RepairVisualAttach then uses 0.
        /// </summary>
        private float _visualRestLocalY = float.NaN;
        private Quaternion _visualRestLocalRot = Quaternion.identity;

        /// <summary>
        /// Keeps the cab visual parented to the hull at its rest pose. It resets when local x or z
        /// drifts past 0.05 m, height moves more than 0.5 m, the horizontal world offset exceeds 1
        /// m, or force is set.
        /// </summary>
        private void RepairVisualAttach(bool force = false)
        {
            var visual = transform.Find("HumveeVisual");
            if (visual == null)
            {
                return;
            }

            if (visual.parent != transform)
            {
                // Passing false keeps the child's local values, and the pose checks below correct
                // them right away.
                visual.SetParent(transform, false);
            }

            if (!_visualRestCaptured)
            {
                CaptureVisualRestPose();
            }

            if (float.IsNaN(_visualRestLocalY))
            {
                _visualRestLocalY = 0f;
            }

            var local = visual.localPosition;
            bool needsLocalReset = Mathf.Abs(local.x) > 0.05f
                                   || Mathf.Abs(local.z) > 0.05f
                                   || Mathf.Abs(local.y - _visualRestLocalY) > 0.5f;

            // Never allow the cab to drift more than ~1m horizontally from the physics hull.
            var hullPos = transform.position;
            var visualPos = visual.position;
            var horizDelta = visualPos - hullPos;
            horizDelta.y = 0f;
            bool needsWorldReset = horizDelta.sqrMagnitude > 1f;

            if (force || needsLocalReset || needsWorldReset)
            {
                visual.localPosition = new Vector3(0f, _visualRestLocalY, 0f);
                visual.localRotation = _visualRestLocalRot;
            }

            // Only a forced repair also makes sure the visual's renderers are visible.
            if (force)
            {
                HumveeVisualUtil.EnsureRenderersVisible(visual.gameObject);
            }
        }

        /// <summary>
        /// MoveTowards with a step of dt / rampTime crosses 0..1 in rampTime seconds. At dt 0.02
        /// the foot brake rises 0.091 per frame and is full after 11 frames.
        /// </summary>
        private void UpdateBrakeRamps()
        {
            float dt = Time.deltaTime;

            float footTarget = _inputBrake ? 1f : 0f;
            float footSpeed = _inputBrake ? FootBrakeRampIn : FootBrakeRampOut;
            _footBrake01 = Mathf.MoveTowards(_footBrake01, footTarget, dt / Mathf.Max(0.05f, footSpeed));

            float parkTarget = ParkingBrake ? 1f : 0f;
            float parkSpeed = ParkingBrake ? ParkingBrakeRampIn : ParkingBrakeRampOut;
            _parkingBrake01 = Mathf.MoveTowards(_parkingBrake01, parkTarget, dt / Mathf.Max(0.05f, parkSpeed));
        }

        /// <summary>
        /// Horizontal speed of the body. Without a body it falls back to |ForwardSpeed|.
        /// </summary>
        private float HorizontalSpeedMs()
        {
            if (_rb == null)
            {
                return Mathf.Abs(ForwardSpeed);
            }

            var v = _rb.linearVelocity;
            return new Vector3(v.x, 0f, v.z).magnitude;
        }

        private const float BrakeHoldBlendStartMs = 1.05f;

        /// <summary>
        /// Reverses the usual InverseLerp order: 0 at 1.05 m/s and above, 1 at 0.5 m/s and below.
        /// At 0.775 m/s the blend is 0.5, halfway between rolling and hold braking.
        /// </summary>
        private float BrakeHoldBlend01(float speedMs)
        {
            return Mathf.InverseLerp(BrakeHoldBlendStartMs, 0.5f, speedMs);
        }

        /// <summary>
        /// Strongest brake torque, used once the vehicle is nearly stopped.
        /// </summary>
        private float ParkingHoldTorque()
        {
            if (!TryParkingBrakeMult(out float parkMult))
            {
                return Mathf.Max(_drive.BrakeForce, _drive.MotorTorque);
            }

            return _drive.BrakeForce * parkMult;
        }

        /// <summary>
        /// Per-wheel brake torque for a target deceleration: mass * accel * mean radius / wheel
        /// count. With 3000 kg, 4 wheels of 0.5 m and 6.5 m/s² that is 3000 * 6.5 * 0.5 / 4 =
        /// 2437.5 per wheel.
        /// </summary>
        private float RollingBrakeTorqueForAccel(float accelMs2)
        {
            float mass = _rb != null ? _rb.mass : _drive.Mass;
            int n = 0;
            float radiusSum = 0f;
            if (_wheelColliders != null)
            {
                for (int i = 0; i < _wheelColliders.Length; i++)
                {
                    var wc = _wheelColliders[i];
                    if (wc == null)
                    {
                        continue;
                    }

                    n++;
                    float r = wc.radius;
                    if (_wheelRadii != null && i < _wheelRadii.Length && _wheelRadii[i] > 0.1f)
                    {
                        r = _wheelRadii[i];
                    }

                    // Each radius counts as at least 0.2 m.
                    radiusSum += Mathf.Max(0.2f, r);
                }
            }

            // With no wheels the count is kept at 1 and the mean radius defaults to 0.4, so the
            // formula never divides by zero.
            n = Mathf.Max(1, n);
            float meanR = radiusSum > 0.01f ? radiusSum / n : 0.4f;
            return mass * Mathf.Max(0f, accelMs2) * meanR / n;
        }

        /// <summary>
        /// Builds one motor torque, one brake torque and one steer angle for the frame, then writes
        /// them to each wheel collider. It also publishes the throttle, braking and reversing flags
        /// and hands the rolling-brake deceleration to the post-physics clamp.
        /// </summary>
        private void ApplyWheelInputs()
        {
            if (_wheelColliders == null)
            {
                return;
            }

            // While airborne, every wheel is freed and straightened, and the brake ramps are not
            // advanced.
            if (IsFlightAirborne())
            {
                for (int i = 0; i < _wheelColliders.Length; i++)
                {
                    var wc = _wheelColliders[i];
                    if (wc == null)
                    {
                        continue;
                    }
                    wc.motorTorque = 0f;
                    wc.brakeTorque = 0f;
                    wc.steerAngle = 0f;
                }
                CurrentSteerAngle = 0f;
                return;
            }

            UpdateBrakeRamps();

            // The hold blend chooses between rolling torque (blend 0) and full hold torque (blend
            // 1) for both brakes.
            float speedMs = HorizontalSpeedMs();
            float holdBlend = BrakeHoldBlend01(speedMs);
            float targetSteer = 0f;
            float torque = 0f;
            float brakeTorque = 0f;
            bool drivePowered = CanDriveNow();

            if (drivePowered)
            {
                targetSteer = MaxAngle * _inputSteer;
                if (C130Config.IsC130(_vehicleId))
                {
                    targetSteer = C130Config.NoseSteerAngle * _inputSteer;
                }
                // LAV-AD keeps 70% of full lock and reduces it further with speed: at 34 km/h the
                // factor is 0.5, so steer = 0.7 * 0.71 ≈ 0.50 of full lock, and from 68 km/h about
                // 0.29.
                if (LavAdConfig.IsLavAd(_vehicleId))
                {
                    targetSteer *= 0.70f;
                    float steerSpeedFactor = Mathf.Clamp01(SpeedKmh / 68f);
                    targetSteer *= Mathf.Lerp(1f, 0.42f, steerSpeedFactor);
                }

                // The driver's steer angle is kept, so it is still applied after the driver
                // leaves.
                _parkedSteerAngle = targetSteer;

                // The foot brake only gets torque for a local driver; the parking brake below
                // applies whoever drives.
                if (_footBrake01 > 0.01f)
                {
                    float rollingBrakeTorque = RollingBrakeTorqueForAccel(FootRollingAccel);
                    brakeTorque = Mathf.Lerp(rollingBrakeTorque, _drive.BrakeForce, holdBlend) * _footBrake01;
                }

                // No drive torque with the engine off or still cranking.
                if (EngineOn && !IsEngineCranking)
                {
                    torque = _drive.MotorTorque * _inputThrottle;
                    // On the ground, C-130 torque scales from 0.7x at idle throttle to 2.15x at
                    // full throttle; throttle 0.5 gives 1.425x.
                    if (C130Config.IsC130(_vehicleId) && !C130Airborne)
                    {
                        torque *= Mathf.Lerp(0.7f, 2.15f, C130Throttle01);
                    }

                    // True when the torque opposes the current direction of travel; the low-end
                    // boost is then skipped.
                    bool assistingReverse = torque * ForwardSpeed < -0.15f;
                    if (!assistingReverse && Mathf.Abs(torque) > 0.01f
                        && TryLowEndBoost(out float boostUntilKmh, out float boostMult))
                    {
                        // The boost multiplier applies in full at 0 km/h and fades linearly to 1
                        // at the boost speed; with a multiplier of 2 and a limit of 20 km/h, 10
                        // km/h gives 1.5x.
                        float boostT = Mathf.Clamp01(SpeedKmh / boostUntilKmh);
                        torque *= Mathf.Lerp(boostMult, 1f, boostT);
                    }

                    // Throttle against the direction of travel is limited towards a braking
                    // strength before the speed caps are checked.
                    torque = ScaleOpposingDriveTorque(torque);

                    // Torque is cut, not reversed, once the speed exceeds the forward or reverse
                    // cap for the direction it pushes.
                    if (torque < -0.01f)
                    {
                        if (ForwardSpeed < -_drive.MaxReverseMs)
                        {
                            torque = 0f;
                        }
                    }
                    else if (torque > 0.01f)
                    {
                        if (ForwardSpeed > _drive.MaxSpeedMs)
                        {
                            torque = 0f;
                        }
                    }

                    if (AmphibiousWaterborne)
                    {
                        torque = 0f;
                    }
                }
            }
            else if ((Seating != null && Seating.GetDriverOccupant() != 0L) || IsRemoteObserver())
            {
                // Another occupant drives, or this copy only observes: the wheels follow the
                // networked steer angle.
                targetSteer = RemoteSteerAngle;
                _parkedSteerAngle = RemoteSteerAngle;
            }
            else
            {
                // Empty vehicle: the wheels keep the last stored angle.
                targetSteer = _parkedSteerAngle;
            }

            CurrentSteerAngle = targetSteer;

            if (_parkingBrake01 > 0.01f)
            {
                float holdStrength = ParkingHoldTorque();
                float rollingParkTorque = RollingBrakeTorqueForAccel(ParkRollingAccel);
                // The parking brake only ever raises brake torque above what the foot brake set.
                brakeTorque = Mathf.Max(brakeTorque, Mathf.Lerp(rollingParkTorque, holdStrength, holdBlend) * _parkingBrake01);
            }

            float holdIntent01 = Mathf.Max(_footBrake01, _parkingBrake01);
            // Drive torque fades with the stronger brake ramp; a foot brake at 0.5 halves the
            // motor torque.
            torque *= 1f - holdIntent01;

            _rollingBrakeAccel = 0f;
            float desiredAccel = 0f;
            // The post-physics clamp gets a deceleration only while rolling. It fades out as the
            // hold blend rises and is zero at or below 0.5 m/s.
            if (holdBlend < 0.999f)
            {
                if (_footBrake01 > 0.01f)
                {
                    desiredAccel = Mathf.Max(desiredAccel, FootRollingAccel * _footBrake01);
                }

                if (_parkingBrake01 > 0.01f)
                {
                    desiredAccel = Mathf.Max(desiredAccel, ParkRollingAccel * _parkingBrake01);
                }

                desiredAccel *= 1f - holdBlend;
            }

            _rollingBrakeAccel = desiredAccel;
            // Tracked vehicles brake through TrackDrive, so the velocity clamp stays off.
            if (_trackDrive != null)
            {
                _rollingBrakeAccel = 0f;
            }

            Throttle = _inputThrottle;
            // A tracked vehicle pivoting in place reports 85% of its steer input as throttle.
            if (_trackDrive != null && Mathf.Abs(_inputThrottle) < 0.01f && CanDriveNow())
            {
                Throttle = Mathf.Abs(_inputSteer) * 0.85f;
            }
            IsBraking = _inputBrake;
            IsReversing = (EngineOn && _inputThrottle < -0.01f) || ForwardSpeed < -0.15f;
            // Without a local driver, the braking and reversing flags come from the network.
            if (!CanDriveNow())
            {
                IsBraking = RemoteBraking;
                IsReversing = RemoteForwardSpeed < -0.1f;
            }

            for (int i = 0; i < _wheelColliders.Length; i++)
            {
                var wc = _wheelColliders[i];
                if (wc == null)
                {
                    continue;
                }

                float wheelBrake = brakeTorque;
                // MXT puts 62% of the brake torque on the front wheels and 122% on the rear
                // wheels.
                if (_isFrontWheel != null && i < _isFrontWheel.Length && MxtConfig.IsMxt(_vehicleId))
                {
                    wheelBrake *= _isFrontWheel[i] ? 0.62f : 1.22f;
                }

                wc.brakeTorque = wheelBrake;

                // Tracked wheels are only braked and straightened; motor torque on them is left to
                // TrackDrive.
                if (TrackedVehicleSetup.IsTracked(_vehicleId))
                {
                    wc.steerAngle = 0f;
                }
                else
                {
                    wc.motorTorque = torque;
                    if (LavAdConfig.IsLavAd(_vehicleId))
                    {
                        wc.steerAngle = targetSteer * LavAdSteerScaleForWheel(i);
                    }
                    else if (_isFrontWheel != null && i < _isFrontWheel.Length && _isFrontWheel[i])
                    {
                        wc.steerAngle = targetSteer;
                    }
                    else
                    {
                        wc.steerAngle = 0f;
                    }
                }
            }
        }

        /// <summary>
        /// Per-wheel steer scale per side: front axle full, second axle 0.62, the rest none.
        /// </summary>
        private float LavAdSteerScaleForWheel(int index)
        {
            // Rebuilt when the table is missing or the wheel count changed. Indexes outside the
            // table get 0.
            if (_lavAdSteerScale == null || _lavAdSteerScale.Length != _wheelColliders.Length)
            {
                RebuildLavAdSteerScales();
            }

            if (_lavAdSteerScale == null || index < 0 || index >= _lavAdSteerScale.Length)
            {
                return 0f;
            }

            return _lavAdSteerScale[index];
        }

        /// <summary>
        /// Splits the wheels into sides by their x position in hull space (x ≤ 0 is left), orders
        /// each side front to back and assigns scales. Null colliders keep 0.
        /// </summary>
        private void RebuildLavAdSteerScales()
        {
            int n = _wheelColliders.Length;
            _lavAdSteerScale = new float[n];

            var left = new System.Collections.Generic.List<int>(4);
            var right = new System.Collections.Generic.List<int>(4);
            for (int i = 0; i < n; i++)
            {
                var wc = _wheelColliders[i];
                if (wc == null)
                {
                    continue;
                }

                var localPos = transform.InverseTransformPoint(wc.transform.position);
                if (localPos.x <= 0f)
                {
                    left.Add(i);
                }
                else
                {
                    right.Add(i);
                }
            }

            SortLavAdSideByZ(left);
            SortLavAdSideByZ(right);
            AssignLavAdSideSteer(left);
            AssignLavAdSideSteer(right);
        }

        private void SortLavAdSideByZ(System.Collections.Generic.List<int> side)
        {
            side.Sort((a, b) =>
            {
                var za = transform.InverseTransformPoint(_wheelColliders[a].transform.position).z;
                var zb = transform.InverseTransformPoint(_wheelColliders[b].transform.position).z;
                // Sorts by descending z in hull space, so the frontmost wheel comes first.
                return zb.CompareTo(za);
            });
        }

        /// <summary>
        /// First wheel per side 1, second 0.62, every further wheel 0.
        /// </summary>
        private void AssignLavAdSideSteer(System.Collections.Generic.List<int> side)
        {
            for (int k = 0; k < side.Count; k++)
            {
                float scale = 0f;
                if (k == 0)
                {
                    scale = 1f;
                }
                else if (k == 1)
                {
                    scale = 0.62f;
                }

                _lavAdSteerScale[side[k]] = scale;
            }
        }

        /// <summary>
        /// Blends throttle that opposes travel from full torque at 0.75 m/s to at most the 4 m/s²
        /// braking torque at 8 m/s, with a smoothstep. At 4.375 m/s the fraction is (4.375 − 0.75)
        /// / 7.25 = 0.5, which smoothstep leaves at 0.5, halfway between the two. Torques under 1
        /// and throttle with the motion pass unchanged.
        /// </summary>
        private float ScaleOpposingDriveTorque(float motorTorque)
        {
            if (Mathf.Abs(motorTorque) < 1f)
            {
                return motorTorque;
            }

            float v = ForwardSpeed;
            bool opposesForward = motorTorque < 0f && v > ReverseFullTorqueMs;
            bool opposesReverse = motorTorque > 0f && v < -ReverseFullTorqueMs;
            if (!opposesForward && !opposesReverse)
            {
                return motorTorque;
            }

            float t = Mathf.InverseLerp(ReverseFullTorqueMs, ReverseOpposingFullMs, Mathf.Abs(v));
            t = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(t));

            float brakeTorque = RollingBrakeTorqueForAccel(ReverseOpposingAccel);
            float magnitude = Mathf.Lerp(Mathf.Abs(motorTorque), Mathf.Min(Mathf.Abs(motorTorque), brakeTorque), t);
            return Mathf.Sign(motorTorque) * magnitude;
        }

        /// <summary>
        /// Offline never an observer. Online, an observer is a copy whose sync component exists and
        /// is not the sim authority. With no sync component it is neither an observer nor allowed
        /// to apply collision damage.
        /// </summary>
        private bool IsRemoteObserver()
        {
            if (!HumveeNet.IsOnlineSession())
            {
                return false;
            }

            if (_netSync == null)
            {
                _netSync = GetComponent<HumveeNetworkSync>();
            }

            return _netSync != null && !_netSync.IsSimAuthority();
        }

        /// <summary>
        /// Poses the wheel meshes from their colliders, or from the rest pose in hub mode. C-130
        /// wheels are left untouched.
        /// </summary>
        private void UpdateWheelVisuals()
        {
            if (_wheelColliders == null || _wheelMeshes == null || _wheelMeshOffsets == null)
            {
                return;
            }

            if (C130Config.IsC130(_vehicleId))
            {
                return;
            }

            bool remote = IsRemoteObserver();

            if (_drive.WheelVisualsStayOnHub)
            {
                UpdateWheelVisualsStayOnHub(remote);
                return;
            }

            for (int i = 0; i < _wheelColliders.Length && i < _wheelMeshes.Length; i++)
            {
                var wc = _wheelColliders[i];
                var mesh = _wheelMeshes[i];
                if (wc == null || mesh == null)
                {
                    continue;
                }

                wc.GetWorldPose(out var center, out var axleRot);

                if (_wheelVisualLift != null && i < _wheelVisualLift.Length)
                {
                    // Raises the mesh along the hull's up axis by the lift captured for this
                    // wheel.
                    center += transform.up * _wheelVisualLift[i];
                }

                // Observers add spin from the networked speed themselves; on the simulating side
                // GetWorldPose already includes the collider's own rotation.
                if (remote)
                {
                    float r = _wheelRadii != null && i < _wheelRadii.Length ? _wheelRadii[i] : wc.radius;
                    // Spin in degrees = speed * dt / radius in radians: 5 m/s for 0.02 s on a 0.5
                    // m wheel adds 0.2 rad ≈ 11.5°.
                    _wheelRollAngles[i] += RemoteForwardSpeed * Time.deltaTime / Mathf.Max(0.1f, r) * Mathf.Rad2Deg;
                    var roll = Quaternion.AngleAxis(_wheelRollAngles[i], axleRot * Vector3.right);
                    axleRot = roll * axleRot;
                }

                mesh.SetPositionAndRotation(center, axleRot * _wheelMeshOffsets[i]);
            }
        }

        /// <summary>
        /// Keeps each mesh on its rest local position and rotates it by the collider's steer about
        /// local up, then spins it about the hub axle by the accumulated roll.
        /// </summary>
        private void UpdateWheelVisualsStayOnHub(bool remote)
        {
            if (_wheelRestLocalPos == null || _wheelRestLocalRot == null)
            {
                return;
            }

            float fwd = remote ? RemoteForwardSpeed : ForwardSpeed;
            for (int i = 0; i < _wheelColliders.Length && i < _wheelMeshes.Length; i++)
            {
                var wc = _wheelColliders[i];
                var mesh = _wheelMeshes[i];
                if (wc == null || mesh == null)
                {
                    continue;
                }

                float r = _wheelRadii != null && i < _wheelRadii.Length ? _wheelRadii[i] : wc.radius;
                // Tracked wheels are pinned to their rest pose with no spin or steer.
                if (TrackedVehicleSetup.IsTracked(_vehicleId))
                {
                    mesh.localPosition = _wheelRestLocalPos[i];
                    mesh.localRotation = _wheelRestLocalRot[i];
                    continue;
                }

                _wheelRollAngles[i] += fwd * Time.deltaTime / Mathf.Max(0.1f, r) * Mathf.Rad2Deg;

                mesh.localPosition = _wheelRestLocalPos[i];

                var steer = Quaternion.AngleAxis(wc.steerAngle, Vector3.up);
                var axleInHub = Vector3.right;
                if (_wheelHubAxleLocal != null && i < _wheelHubAxleLocal.Length)
                {
                    axleInHub = _wheelHubAxleLocal[i];
                }

                if (axleInHub.sqrMagnitude < 0.01f)
                {
                    axleInHub = Vector3.right;
                }

                // The spin angle is negated about the axle, and steer is applied outermost so it
                // does not tilt the spin axis.
                var spin = Quaternion.AngleAxis(-_wheelRollAngles[i], axleInHub);
                mesh.localRotation = steer * spin * _wheelRestLocalRot[i];
            }
        }

        /// <summary>
        /// Exit: keep last wheel angle and re-anchor the hull.
        /// </summary>
        internal void FreezeSteerOnExit()
        {
            // Keeps the live angle unless it is near zero, then falls back to the networked angle,
            // so a vehicle left by a remote driver keeps their wheel angle.
            _parkedSteerAngle = Mathf.Abs(CurrentSteerAngle) > 0.01f
                ? CurrentSteerAngle
                : RemoteSteerAngle;
            CurrentSteerAngle = _parkedSteerAngle;
            RemoteSteerAngle = _parkedSteerAngle;
            // Re-anchors before steer is written back to the colliders; rear wheels of non-LAV,
            // non-tracked vehicles are left as they are.
            ReanchorParkAtExit();
            if (_wheelColliders != null)
            {
                for (int i = 0; i < _wheelColliders.Length; i++)
                {
                    if (_wheelColliders[i] == null)
                    {
                        continue;
                    }

                    if (LavAdConfig.IsLavAd(_vehicleId))
                    {
                        _wheelColliders[i].steerAngle = _parkedSteerAngle * LavAdSteerScaleForWheel(i);
                    }
                    else if (TrackedVehicleSetup.IsTracked(_vehicleId))
                    {
                        _wheelColliders[i].steerAngle = 0f;
                    }
                    else if (_isFrontWheel != null && i < _isFrontWheel.Length && _isFrontWheel[i])
                    {
                        _wheelColliders[i].steerAngle = _parkedSteerAngle;
                    }
                }
            }
        }

        /// <summary>
        /// Spawn / transport: wheels straight.
        /// </summary>
        internal void ResetSteerToSpawn()
        {
            // Clears every stored steer angle so that neither the parked nor the remote value
            // turns the wheels again after a respawn.
            _parkedSteerAngle = 0f;
            CurrentSteerAngle = 0f;
            RemoteSteerAngle = 0f;
            if (_wheelColliders == null)
            {
                return;
            }

            for (int i = 0; i < _wheelColliders.Length; i++)
            {
                if (_wheelColliders[i] == null)
                {
                    continue;
                }

                _wheelColliders[i].steerAngle = 0f;
            }
        }

        /// <summary>
        /// Takes a parked angle from the network only while the vehicle has no driver at all.
        /// </summary>
        internal void SyncParkedSteerFromNetwork(float steer)
        {
            if (CanDriveNow())
            {
                return;
            }

            if (Seating != null && Seating.GetDriverOccupant() != 0L)
            {
                return;
            }

            _parkedSteerAngle = steer;
            RemoteSteerAngle = steer;
            CurrentSteerAngle = steer;
        }

        /// <summary>
        /// Direction beyond a ±0.2 throttle deadband. Releasing the throttle does not reset the
        /// stored intent, so W, release, W plays one forward sound, while W then S plays forward,
        /// then reverse.
        /// </summary>
        private void NotifyGearShiftSfx()
        {
            if (!EngineOn || IsEngineCranking)
            {
                return;
            }

            int intent = 0;
            if (_inputThrottle < -0.2f)
            {
                intent = -1;
            }
            else if (_inputThrottle > 0.2f)
            {
                intent = 1;
            }

            if (intent == 0 || intent == _gearIntent)
            {
                return;
            }

            var audio = GetComponent<HumveeDoorAudio>();
            if (intent < 0)
            {
                audio?.PlayGearReverse();
                if (HumveeNet.IsOnlineSession())
                {
                    HumveeMultiplayer.Instance?.BroadcastEvent(_ownerId, HumveeNetEvent.GearBack);
                }
            }
            else
            {
                audio?.PlayGearForward();
                if (HumveeNet.IsOnlineSession())
                {
                    HumveeMultiplayer.Instance?.BroadcastEvent(_ownerId, HumveeNetEvent.GearForward);
                }
            }

            _gearIntent = intent;
        }

        /// <summary>
        /// Starting is refused while the water stall check blocks it. Both directions release wheel
        /// torque; starting also sets the crank window.
        /// </summary>
        internal void ToggleEngine()
        {
            if (!EngineOn)
            {
                var stall = GetComponent<HumveeWaterStall>();
                if (stall != null && stall.BlocksEngineStart())
                {
                    HumveeHud.Center("Engine flooded — cannot start until the roof is above water");
                    return;
                }
            }

            // EngineOn flips only after the flood check, so a refused start changes no state.
            EngineOn = !EngineOn;
            if (!EngineOn)
            {
                _driveUnlockAt = 0f;
                _gearIntent = 0;
                _inputThrottle = 0f;
                Throttle = 0f;
                ReleaseDriveTorque();
            }
            else
            {
                var engine = GetComponent<HumveeEngineAudio>();
                // The crank window lasts the engine sound's crank duration, 1.25 s without an
                // engine audio component, and never less than 0.35 s.
                float crank = engine != null ? engine.GetCrankDuration() : 1.25f;
                _driveUnlockAt = Time.time + Mathf.Max(0.35f, crank);
                _gearIntent = 0;
                ReleaseDriveTorque();
            }
            HumveeHud.Center(EngineOn ? (C130Config.IsC130(_vehicleId) ? "Engines ON — [H] T/O/MAX, hold W to speed up, Shift = climb, Ctrl = descend" : "Engine ON — WASD drive, [J] Stop, [H] Horn") : "Engine off — [J] Start");
            if (HumveeNet.IsOnlineSession())
            {
                HumveeMultiplayer.Instance?.BroadcastEvent(
                    _ownerId,
                    EngineOn ? HumveeNetEvent.EngineStart : HumveeNetEvent.EngineStop);
            }
        }

        /// <summary>
        /// Sets the engine state without crank delay, HUD message, sound or broadcast.
        /// </summary>
        internal void SetEngineStateSilently(bool enabled)
        {
            EngineOn = enabled;
            _driveUnlockAt = 0f;
            if (!EngineOn)
            {
                _inputThrottle = 0f;
                Throttle = 0f;
                ReleaseDriveTorque();
            }
        }

        /// <summary>
        /// Scales horizontal velocity down to the forward or reverse cap and keeps vertical speed.
        /// Skipped when kinematic, anchored, held, below 0.05 m/s, or when the cap is under 0.5
        /// m/s.
        /// </summary>
        private void EnforceTopSpeed()
        {
            if (_rb == null || _rb.isKinematic)
            {
                return;
            }

            if (_parkAnchored || _onlineEmptyKinematic)
            {
                return;
            }

            var vel = _rb.linearVelocity;
            var horiz = new Vector3(vel.x, 0f, vel.z);
            float speed = horiz.magnitude;
            if (speed < 0.05f)
            {
                return;
            }

            // Direction is taken from the velocity relative to the hull's forward axis, not from
            // throttle.
            bool movingReverse = Vector3.Dot(horiz, transform.forward) < 0f;
            float cap = movingReverse ? _drive.MaxReverseMs : _drive.MaxSpeedMs;
            if (cap < 0.5f)
            {
                return;
            }

            if (speed <= cap)
            {
                return;
            }

            // At 33 m/s with a 30 m/s cap, horizontal velocity is scaled by 30 / 33 ≈ 0.91.
            horiz *= cap / speed;
            _rb.linearVelocity = new Vector3(horiz.x, vel.y, horiz.z);
        }

        /// <summary>
        /// With the parking brake on, the existing motor and brake torques are left on the wheels.
        /// </summary>
        private void ReleaseDriveTorque()
        {
            if (_wheelColliders == null)
            {
                return;
            }

            foreach (var wc in _wheelColliders)
            {
                if (wc == null)
                {
                    continue;
                }

                if (!ParkingBrake)
                {
                    wc.motorTorque = 0f;
                    wc.brakeTorque = 0f;
                }
            }
        }

        /// <summary>
        /// A yield on WaitForFixedUpdate resumes after the physics step, so the clamp sees the
        /// velocity physics just produced.
        /// </summary>
        private System.Collections.IEnumerator RollingBrakeAfterPhysics()
        {
            var wait = new WaitForFixedUpdate();
            while (true)
            {
                yield return wait;
                ApplyRollingBrakeAfterPhysics();
            }
        }

        /// <summary>
        /// Holds braking deceleration at the requested rate by pinning post-physics horizontal
        /// speed to (speed before physics − accel * dt), never below 0.25 m/s.
        /// </summary>
        private void ApplyRollingBrakeAfterPhysics()
        {
            if (_rb == null || _rb.isKinematic)
            {
                return;
            }

            if (_parkAnchored || _onlineEmptyKinematic)
            {
                return;
            }

            if (IsRemoteObserver())
            {
                return;
            }

            if (_rollingBrakeAccel < 0.05f)
            {
                return;
            }

            if (!IsOnGround())
            {
                return;
            }

            var vel = _rb.linearVelocity;
            var horiz = new Vector3(vel.x, 0f, vel.z);
            float speed = horiz.magnitude;
            if (speed <= 0.5f)
            {
                return;
            }

            // At 10 m/s before the step, 11.2 m/s² and dt 0.02: drop 0.224, target 9.776. A result
            // of 9.9 is cut to 9.776. A result of 9.5 is raised back to 9.776, except within 0.08
            // s after a collision.
            float drop = _rollingBrakeAccel * Time.fixedDeltaTime;
            float minReduced = Mathf.Max(0.25f, _brakeSpeedBeforePhysics - drop);
            float recentCollision = Time.time - _lastCollisionTime;
            float target = !(recentCollision < 0.08f) && speed < minReduced
                ? minReduced
                : Mathf.Min(speed, minReduced);
            // Nothing to do when the change is under 0.0005 m/s or the target is near zero.
            if (target < 0.01f || Mathf.Abs(target - speed) < 0.0005f)
            {
                return;
            }

            float scale = target / speed;
            _rb.linearVelocity = new Vector3(horiz.x * scale, vel.y, horiz.z * scale);
        }

        /// <summary>
        /// Order matters: stabilisers and track drive first, then crush and speed cap, then the
        /// speed record that the post-physics clamp uses.
        /// </summary>
        private void FixedUpdate()
        {
            if (_rb == null || _wheelColliders == null)
            {
                return;
            }

            if (MxtConfig.IsMxt(_vehicleId))
            {
                MxtVehicleSetup.ApplyAntiRoll(_rb, _wheelColliders, _isFrontWheel);
                MxtVehicleSetup.ApplyPitchStability(
                    _rb,
                    _wheelColliders,
                    _isFrontWheel,
                    _inputBrake || _footBrake01 > 0.05f || _parkingBrake01 > 0.05f);
            }
            else if (LavAdConfig.IsLavAd(_vehicleId))
            {
                LavAdVehicleSetup.ApplyAntiRoll(_rb, _wheelColliders);
            }
            else if (M1A2Config.IsM1A2(_vehicleId))
            {
                M1A2VehicleSetup.ApplyAntiRoll(_rb, _wheelColliders);
            }
            else if (M3A3Config.IsM3A3(_vehicleId))
            {
                M3A3VehicleSetup.ApplyAntiRoll(_rb, _wheelColliders);
            }

            // Unpowered track drive gets zero throttle and steer, and the park flag is set, so an
            // empty tank holds; the parking brake sets it once past half ramp.
            if (_trackDrive != null && !IsRemoteObserver())
            {
                bool trackDrivePowered = CanDriveNow() && EngineOn && !IsEngineCranking;
                float trackThrottle = trackDrivePowered ? _inputThrottle : 0f;
                float trackSteer = trackDrivePowered ? _inputSteer : 0f;
                float trackBrake = _footBrake01;
                bool trackPark = !trackDrivePowered || _parkingBrake01 > 0.5f;
                _trackDrive.Step(trackThrottle, trackSteer, trackBrake, trackPark, Time.fixedDeltaTime);
            }

            if (CrushesLikeCougar())
            {
                CrushMobsUnderWheels();
            }

            EnforceTopSpeed();

            // Coasting downhill at 18 km/h or more without throttle, brake or parking brake adds
            // engine-braking torque.
            if (_trackDrive == null
                && CanDriveNow()
                && EngineOn
                && !ParkingBrake
                && Mathf.Abs(_inputThrottle) <= 0.01f
                && !_inputBrake
                && SpeedKmh >= 18f)
            {
                var dv = _rb.linearVelocity;
                // Dot ≥ 0.45 with straight down means a descent steeper than about 27° from
                // horizontal; speeds under 1 m/s are ignored.
                float downward = dv.sqrMagnitude < 1f ? 0f : Vector3.Dot(dv.normalized, Vector3.down);
                if (downward >= 0.45f)
                {
                    // Raises each wheel's brake torque to at least 35% of motor torque; never
                    // lowers it.
                    float downBrake = _drive.MotorTorque * 0.35f;
                    foreach (var wc in _wheelColliders)
                    {
                        if (wc == null)
                        {
                            continue;
                        }

                        wc.brakeTorque = Mathf.Max(wc.brakeTorque, downBrake);
                    }
                }
            }

            // Recorded last, so it is the speed just before this physics step.
            if (!_rb.isKinematic)
            {
                var v = _rb.linearVelocity;
                _brakeSpeedBeforePhysics = new Vector3(v.x, 0f, v.z).magnitude;
            }
        }

        /// <summary>
        /// Damages each live, non-ignored character inside a sphere around every wheel. A character
        /// inside several spheres is damaged once for each overlapping collider found.
        /// </summary>
        private void CrushMobsUnderWheels()
        {
            if (!ShouldApplyCollisionDamage())
            {
                return;
            }

            GetHeavyCrush(out float minKmh, out float damage, out float radiusScale, out float cooldown);
            if (SpeedKmh < minKmh)
            {
                return;
            }

            if (Time.time - _lastWheelCrushTime < cooldown)
            {
                return;
            }

            bool hit = false;
            for (int i = 0; i < _wheelColliders.Length; i++)
            {
                var wc = _wheelColliders[i];
                if (wc == null)
                {
                    continue;
                }

                wc.GetWorldPose(out var center, out var rot);
                float radius = Mathf.Max(0.2f, wc.radius * radiusScale);
                // Sphere radius is the wheel radius times the vehicle's scale, at least 0.2 m; all
                // layers, triggers ignored.
                var cols = Physics.OverlapSphere(center, radius, ~0, QueryTriggerInteraction.Ignore);
                if (cols == null)
                {
                    continue;
                }

                foreach (var col in cols)
                {
                    if (col == null)
                    {
                        continue;
                    }

                    var ch = col.GetComponent<Character>() ?? col.GetComponentInParent<Character>();
                    if (ch == null || ch.IsDead() || ShouldIgnoreCharacterCollision(ch))
                    {
                        continue;
                    }

                    ApplyCrushDamage(ch, damage);
                    hit = true;
                }
            }

            // The cooldown restarts only after a hit, so misses never delay the next check.
            if (hit)
            {
                _lastWheelCrushTime = Time.time;
            }
        }

        /// <summary>
        /// Deals the same amount as generic and blunt damage, with no push, credited to the local
        /// player when present.
        /// </summary>
        private void ApplyCrushDamage(Character character, float damage)
        {
            if (character == null || character.IsDead())
            {
                return;
            }

            var hit = new HitData();
            hit.m_damage.m_damage = damage;
            hit.m_damage.m_blunt = damage;
            // Direction follows the body's velocity, or the hull forward without a body.
            hit.m_dir = _rb != null ? _rb.linearVelocity.normalized : transform.forward;
            hit.m_point = character.GetCenterPoint();
            hit.m_pushForce = 0f;

            var local = Player.m_localPlayer;
            if (local != null)
            {
                hit.SetAttacker(local);
            }

            character.Damage(hit);
        }

        /// <summary>
        /// Simulating side only; observers get their stats from ApplyRemoteDriveStats.
        /// </summary>
        private void UpdateStats()
        {
            if (IsRemoteObserver())
            {
                return;
            }

            ForwardSpeed = Vector3.Dot(_rb.linearVelocity, transform.forward);
            SpeedKmh = Mathf.Abs(ForwardSpeed) * 3.6f;
            if (!EngineOn)
            {
                RPM = 0f;
                return;
            }

            if (C130Config.IsC130(_vehicleId) && C130Airborne)
            {
                RPM = Mathf.Lerp(C130Config.IdleRPM, C130Config.MaxRPM, 0.18f + C130Throttle01 * 0.82f);
                return;
            }

            // At 45 km/h and full throttle, revFrac = 0.5 + 0.35 = 0.85 of the way from idle to
            // max RPM.
            float revFrac = Mathf.Clamp01(SpeedKmh / 90f + Mathf.Abs(Throttle) * 0.35f);
            RPM = Mathf.Lerp(HumveeConfig.IdleRPM, HumveeConfig.MaxRPM, revFrac);
            RPM = Mathf.Clamp(RPM, HumveeConfig.IdleRPM, HumveeConfig.MaxRPM);
        }

        /// <summary>
        /// True as soon as any wheel touches ground.
        /// </summary>
        public bool IsOnGround()
        {
            if (_wheelColliders == null)
            {
                return false;
            }

            foreach (var wc in _wheelColliders)
            {
                if (wc != null && wc.isGrounded)
                {
                    return true;
                }
            }

            return false;
        }

        private void OnCollisionEnter(Collision collision)
        {
            HandleCollision(collision, true);
        }

        /// <summary>M3A3 only — break what the hull runs into.</summary>
        private bool TrySuperBulldoze(Collision collision)
        {
            // Breaks whatever the M3A3 hull touches while it moves faster than 0.3 km/h or has
            // throttle applied.
            if (!M3A3Config.IsM3A3(_vehicleId))
            {
                return false;
            }

            if (SpeedKmh < 0.3f && Mathf.Abs(Throttle) < 0.1f)
            {
                return false;
            }

            var go = collision.gameObject;
            var contactPoint = collision.contacts.Length > 0 ? collision.contacts[0].point : go.transform.position;
            // Uses velocity once above 0.2 m/s; otherwise the hull's forward axis signed by the
            // throttle.
            var crushDir = _rb.linearVelocity.sqrMagnitude > 0.04f
                ? _rb.linearVelocity
                : transform.forward * Mathf.Sign(Throttle == 0f ? 1f : Throttle);

            // This path passes its own fixed speedKmh and a 0.08 s cooldown instead of the
            // vehicle's speed.
            const float speedKmh = 1000000f;
            const float cooldown = 0.08f;
            if (!HumveeWorldCollision.TrySuperBreak(go, crushDir, contactPoint, Player.m_localPlayer, speedKmh, cooldown))
            {
                return false;
            }

            CancelCougarImpactBounce(collision);
            _lastCollisionTime = Time.time;
            return true;
        }

        /// <summary>
        /// Handles impacts. It tries the M3A3 bulldoze first, then damages characters, breaks world
        /// objects and finally damages destructibles, with a speed floor and a cooldown for the
        /// last step.
        /// </summary>
        private void HandleCollision(Collision collision, bool enter)
        {
            var goPre = collision.gameObject;
            // The bulldoze runs before the 2 km/h floor so the M3A3 can break things at crawl
            // speed; characters are excluded from it.
            if (goPre != null && ShouldApplyCollisionDamage()
                && goPre.GetComponentInParent<Character>() == null
                && TrySuperBulldoze(collision))
            {
                return;
            }

            if (SpeedKmh < 2f)
            {
                return;
            }

            if (!ShouldApplyCollisionDamage())
            {
                return;
            }

            var go = collision.gameObject;
            if (go == null)
            {
                return;
            }

            var contactPoint = collision.contacts.Length > 0 ? collision.contacts[0].point : go.transform.position;
            var character = go.GetComponent<Character>() ?? go.GetComponentInParent<Character>();
            if (character != null)
            {
                if (ShouldIgnoreCharacterCollision(character))
                {
                    return;
                }

                ApplyDamage(character, SpeedKmh * _drive.CollisionDamageMult, collision);
                // A character is pushed with twice the speed-scaled velocity change used for plain
                // objects.
                PushRigidbody(go, SpeedKmh * 2f * _drive.PushForceMult);
                return;
            }

            if (HumveeWorldCollision.TryBreakOnImpact(go, SpeedKmh, _rb.linearVelocity, contactPoint, Player.m_localPlayer, _drive))
            {
                // Heavy vehicles drop their rebound; lighter ones push the broken object instead.
                if (IsHeavyVehicle())
                {
                    CancelCougarImpactBounce(collision);
                }
                else
                {
                    PushRigidbody(go, SpeedKmh * _drive.PushForceMult);
                }

                _lastCollisionTime = Time.time;
                return;
            }

            if (SpeedKmh < _drive.CollisionMinSpeedKmh)
            {
                return;
            }

            // Enter hits and stay hits use separate cooldowns from the profile.
            float cd = enter ? _drive.CollisionEnterCooldown : _drive.CollisionStayCooldown;
            if (Time.time - _lastCollisionTime < cd)
            {
                return;
            }

            _lastCollisionTime = Time.time;
            var target = go.GetComponent<IDestructible>() ?? go.GetComponentInParent<IDestructible>();
            // Vehicle destructibles of type HumveeDestructible are never damaged here.
            if (target != null && !(target is HumveeDestructible))
            {
                ApplyDamage(target, SpeedKmh * _drive.CollisionDamageMult, collision);
            }

            PushRigidbody(go, SpeedKmh * 0.5f * _drive.PushForceMult);
        }

        /// <summary>
        /// Adds a velocity change along this body's direction of motion to a non-kinematic body on
        /// the object or its parents; mass does not reduce it.
        /// </summary>
        private void PushRigidbody(GameObject hitGo, float forceScale)
        {
            var hitRb = hitGo.GetComponent<Rigidbody>() ?? hitGo.GetComponentInParent<Rigidbody>();
            if (hitRb != null && !hitRb.isKinematic)
            {
                hitRb.AddForce(_rb.linearVelocity.normalized * forceScale, ForceMode.VelocityChange);
            }
        }

        /// <summary>Remove compression bounce after hitting a wall/obstacle.</summary>
        private void CancelCougarImpactBounce(Collision collision)
        {
            // Removes the velocity component along the first contact normal when that component
            // exceeds 0.05 m/s.
            if (_rb == null || collision == null || collision.contacts.Length == 0)
            {
                return;
            }

            var normal = collision.contacts[0].normal;
            var vel = _rb.linearVelocity;
            float intoSurface = Vector3.Dot(vel, normal);
            if (intoSurface > 0.05f)
            {
                _rb.linearVelocity = vel - normal * intoSurface;
            }
        }

        /// <summary>
        /// Handles ongoing contact: M3A3 bulldoze, stumps and logs, vegetation bulldozing, then
        /// character crush, each with its own speed floor and cooldown.
        /// </summary>
        private void OnCollisionStay(Collision collision)
        {
            if (!ShouldApplyCollisionDamage())
            {
                return;
            }

            var go = collision.gameObject;
            if (go == null)
            {
                return;
            }

            if (go.GetComponentInParent<Character>() == null && TrySuperBulldoze(collision))
            {
                return;
            }

            var contactPoint = collision.contacts.Length > 0 ? collision.contacts[0].point : go.transform.position;

            // Stumps and logs use the profile's own speed floor and cooldown, and at least 8 km/h
            // is passed to the break check.
            if (HumveeWorldCollision.IsStumpOrLogObstacle(go) && SpeedKmh >= _drive.StumpMinSpeedKmh)
            {
                if (Time.time - _lastCollisionTime < _drive.StumpHitCooldown)
                {
                    return;
                }

                if (HumveeWorldCollision.TryBreakOnImpact(go, Mathf.Max(SpeedKmh, 8f), _rb.linearVelocity, contactPoint, Player.m_localPlayer, _drive))
                {
                    _lastCollisionTime = Time.time;
                    if (IsHeavyVehicle())
                    {
                        CancelCougarImpactBounce(collision);
                    }
                    else if (_drive.StumpNudgeForce > 0f && collision.contacts.Length > 0)
                    {
                        var push = collision.contacts[0].normal;
                        // The nudge gets an upward part of at least 0.15 before normalising, so
                        // the vehicle is lifted over the stump rather than pushed along the
                        // ground.
                        push.y = Mathf.Max(push.y, 0.15f);
                        _rb.AddForce(push.normalized * _drive.StumpNudgeForce, ForceMode.VelocityChange);
                    }
                }

                return;
            }

            if (_drive.BulldozeOnCollisionStay && SpeedKmh >= _drive.VegetationMinSpeedKmh)
            {
                if (Time.time - _lastCollisionTime < _drive.VegetationHitCooldown)
                {
                    return;
                }

                if (HumveeWorldCollision.TryBreakOnImpact(go, SpeedKmh, _rb.linearVelocity, contactPoint, Player.m_localPlayer, _drive))
                {
                    _lastCollisionTime = Time.time;
                    if (IsHeavyVehicle())
                    {
                        CancelCougarImpactBounce(collision);
                    }
                    else
                    {
                        PushRigidbody(go, SpeedKmh * _drive.PushForceMult);
                    }

                    return;
                }
            }

            // Crush speed floor per vehicle; crushing vehicles without an entry here use 1.5 km/h,
            // the rest use 3 km/h.
            float minKmh = CrushesLikeCougar()
                ? (M1117Config.IsM1117(_vehicleId) ? M1117Config.MobCrushMinSpeedKmh : MtvRConfig.IsMtvR(_vehicleId) ? MtvRConfig.MobCrushMinSpeedKmh
                    : MxtConfig.IsMxt(_vehicleId) ? MxtConfig.MobCrushMinSpeedKmh
                    : M1A2Config.IsM1A2(_vehicleId) ? M1A2Config.MobCrushMinSpeedKmh : M3A3Config.IsM3A3(_vehicleId) ? M3A3Config.MobCrushMinSpeedKmh : 1.5f)
                : 3f;
            if (SpeedKmh < minKmh)
            {
                return;
            }

            // Contact crush repeats at most every 0.15 s for crushing vehicles and every 0.45 s
            // for others.
            if (Time.time - _lastCollisionTime < (CrushesLikeCougar() ? 0.15f : 0.45f))
            {
                return;
            }

            var character = go.GetComponent<Character>() ?? go.GetComponentInParent<Character>();
            if (character == null || character.IsDead())
            {
                return;
            }

            if (ShouldIgnoreCharacterCollision(character))
            {
                return;
            }

            _lastCollisionTime = Time.time;
            // Crushing vehicles deal a fixed crush damage (9999 where no entry matches); others
            // deal half the speed-scaled collision damage.
            if (CrushesLikeCougar())
            {
                ApplyCrushDamage(character, M1117Config.IsM1117(_vehicleId) ? M1117Config.MobCrushDamage : MtvRConfig.IsMtvR(_vehicleId) ? MtvRConfig.MobCrushDamage
                    : MxtConfig.IsMxt(_vehicleId) ? MxtConfig.MobCrushDamage
                    : M1A2Config.IsM1A2(_vehicleId) ? M1A2Config.MobCrushDamage : M3A3Config.IsM3A3(_vehicleId) ? M3A3Config.MobCrushDamage : 9999f);
            }
            else
            {
                ApplyDamage(character, SpeedKmh * _drive.CollisionDamageMult * 0.5f, collision);
            }
        }

        /// <summary>
        /// Dead, seated or exit-protected characters are skipped, and so is the local player while
        /// seating protects them.
        /// </summary>
        private static bool ShouldIgnoreCharacterCollision(Character character)
        {
            if (character == null || character.IsDead())
            {
                return true;
            }

            if (HumveeSeating.IsCharacterSeated(character))
            {
                return true;
            }

            if (HumveeSeating.IsExitProtected(character))
            {
                return true;
            }

            return character == Player.m_localPlayer && HumveeSeating.IsPlayerProtected();
        }

        /// <summary>
        /// Crush tuning per vehicle type. Any other vehicle uses 1.5 km/h, 9999 damage, a 1.25
        /// radius scale and a 0.12 s cooldown.
        /// </summary>
        private void GetHeavyCrush(out float minKmh, out float damage, out float radiusScale, out float cooldown)
        {
            if (M1117Config.IsM1117(_vehicleId))
            {
                minKmh = M1117Config.MobCrushMinSpeedKmh;
                damage = M1117Config.MobCrushDamage;
                radiusScale = M1117Config.MobCrushRadiusScale;
                cooldown = M1117Config.MobCrushCooldown;
                return;
            }

            if (MtvRConfig.IsMtvR(_vehicleId))
            {
                minKmh = MtvRConfig.MobCrushMinSpeedKmh;
                damage = MtvRConfig.MobCrushDamage;
                radiusScale = MtvRConfig.MobCrushRadiusScale;
                cooldown = MtvRConfig.MobCrushCooldown;
                return;
            }

            if (MxtConfig.IsMxt(_vehicleId))
            {
                minKmh = MxtConfig.MobCrushMinSpeedKmh;
                damage = MxtConfig.MobCrushDamage;
                radiusScale = MxtConfig.MobCrushRadiusScale;
                cooldown = MxtConfig.MobCrushCooldown;
                return;
            }

            if (LavAdConfig.IsLavAd(_vehicleId))
            {
                minKmh = LavAdConfig.MobCrushMinSpeedKmh;
                damage = LavAdConfig.MobCrushDamage;
                radiusScale = LavAdConfig.MobCrushRadiusScale;
                cooldown = LavAdConfig.MobCrushCooldown;
                return;
            }

            if (M1A2Config.IsM1A2(_vehicleId))
            {
                minKmh = M1A2Config.MobCrushMinSpeedKmh;
                damage = M1A2Config.MobCrushDamage;
                radiusScale = M1A2Config.MobCrushRadiusScale;
                cooldown = M1A2Config.MobCrushCooldown;
                return;
            }

            if (M3A3Config.IsM3A3(_vehicleId))
            {
                minKmh = M3A3Config.MobCrushMinSpeedKmh;
                damage = M3A3Config.MobCrushDamage;
                radiusScale = M3A3Config.MobCrushRadiusScale;
                cooldown = M3A3Config.MobCrushCooldown;
                return;
            }

            minKmh = 1.5f;
            damage = 9999f;
            radiusScale = 1.25f;
            cooldown = 0.12f;
        }

        /// <summary>
        /// Offline always true. Online, only the instance that holds sim authority applies damage,
        /// so a hit is not counted once per client.
        /// </summary>
        private bool ShouldApplyCollisionDamage()
        {
            if (!HumveeNet.IsOnlineSession())
            {
                return true;
            }

            if (_netSync == null)
            {
                _netSync = GetComponent<HumveeNetworkSync>();
            }

            return _netSync != null && _netSync.IsSimAuthority();
        }

        /// <summary>
        /// Blunt damage at the first contact point, or at the hull when there are no contacts, with
        /// push scaled by speed and credited to the local player.
        /// </summary>
        private void ApplyDamage(IDestructible target, float damage, Collision collision)
        {
            var hit = new HitData();
            hit.m_damage.m_blunt = damage;
            hit.m_point = collision.contacts.Length > 0 ? collision.contacts[0].point : transform.position;
            hit.m_dir = _rb.linearVelocity.normalized;
            // Tool tier 100 is passed with every vehicle impact.
            hit.m_toolTier = 100;
            hit.m_pushForce = SpeedKmh * 0.5f * _drive.PushForceMult;

            var local = Player.m_localPlayer;
            if (local != null)
            {
                hit.SetAttacker(local);
            }

            target.Damage(hit);
        }

        /// <summary>
        /// Clears linear and angular velocity so the vehicle does not keep moving after the driver
        /// dies.
        /// </summary>
        internal void StabilizeAfterPlayerDeath()
        {
            if (_rb == null)
            {
                return;
            }

            _rb.linearVelocity = Vector3.zero;
            _rb.angularVelocity = Vector3.zero;
        }

        /// <summary>
        /// Drops the trunk contents, clears the spawner's reference and destroys the vehicle.
        /// </summary>
        internal void Dismantle()
        {
            Plugin.Log.LogInfo("Vehicle dismantled.");
            GetComponent<HumveeTrunk>()?.DropContents();
            HumveeSpawner.Instance?.ClearSpawnedReference(gameObject);
            Destroy(gameObject);
        }

        /// <summary>
        /// Repeats the clear, so any destruction path, not only Dismantle, releases the spawner's
        /// reference.
        /// </summary>
        private void OnDestroy()
        {
            HumveeSpawner.Instance?.ClearSpawnedReference(gameObject);
        }
    }
}
