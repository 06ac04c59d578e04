/*
 * Flies a wheeled Rigidbody vehicle as a simplified aircraft. It manages the throttle and airborne
 * state, applies aerodynamic and ground forces, softens the landing gear, runs an autopilot and
 * publishes flight readings. Update reads per-frame keys (power cycling, autopilot toggle,
 * throttle nudges), spins the props and reports throttle, airborne state and airspeed to the
 * controller. FixedUpdate samples ground height, refreshes telemetry, decides airborne versus
 * ground, then applies either aero with autopilot or climb forces, or runway thrust with lift
 * bleed. `_throttle` is written from both loops, and `_airborne` is set by FixedUpdate and by
 * ApplyClimbKeys. Initialize must run first, since both loops return early while `_controller` is
 * null.
 */
using UnityEngine;

namespace HmmwvMod
{
    /// <summary>Lightweight arcade airflow model — no aerodynamic tensor.</summary>
    internal class C130Flight : MonoBehaviour
    {
        /// <summary>
        /// Used as a mask: the ground leveling, settling and climb-key code stands aside only when
        /// every position and rotation axis of the body is frozen.
        /// </summary>
        private const RigidbodyConstraints kGroundReliefConstraints = RigidbodyConstraints.FreezeAll;

        private HumveeVehicleController _controller;
        private Rigidbody _rb;
        private Transform[] _props;
        /// <summary>Spin axis per prop (mesh thin axis).</summary>
        private Vector3[] _propAxes;
        private bool _airborne;
        /// <summary>
        /// Expected in 0..1; SpinProps clamps it every frame, so a value pushed out of range lasts
        /// at most one frame.
        /// </summary>
        private float _throttle = 0.34f;
        /// <summary>
        /// Index into PowerPreset and PowerNames; H advances it with wrap-around.
        /// </summary>
        private int _powerMode = 1;
        /// <summary>
        /// Angle of attack in radians, recomputed every physics step from the local velocity and
        /// forced to zero below 0.4 m/s.
        /// </summary>
        private float _aoa;
        private float _beta;
        /// <summary>
        /// Smoothed 0..1 stall level that moves at 3 per second, so StallWarn (above 0.35) trips
        /// about 0.12 s after a stall condition starts from zero.
        /// </summary>
        private float _stallWarn;
        /// <summary>
        /// Previous physics-step velocity for the finite-difference acceleration; `_hasPrevVel`
        /// makes the first step read zero acceleration instead of a jump from zero.
        /// </summary>
        private Vector3 _prevVel;
        private bool _hasPrevVel;
        private Collider _wingCol;
        /// <summary>
        /// Rate-limited roll and yaw stick values, moved toward the raw command at StickSmooth per
        /// second in ApplyAero.
        /// </summary>
        private float _rollSmooth;
        private float _yawSmooth;
        private bool _autopilot;
        /// <summary>
        /// Autopilot targets captured by ToggleAutopilot: heading in degrees, AGL height, and
        /// airspeed, which W and S retune in flight.
        /// </summary>
        private float _apHeading;
        private float _apAltitude;
        private float _apSpeed;
        /// <summary>
        /// Suspension spring values captured on the first SetGearSoft call, and recaptured only if
        /// the wheel count changes, so softening can always be undone.
        /// </summary>
        private float[] _gearSpringRest;

        internal bool Airborne => _airborne;
        internal float Throttle01 => _throttle;
        internal int PowerMode => _powerMode;
        /// <summary>
        /// Clamped so that an out-of-range power mode still yields a valid name.
        /// </summary>
        internal string PowerName => C130Config.PowerNames[Mathf.Clamp(_powerMode, 0, C130Config.PowerModeCount - 1)];
        internal float AngleOfAttackDeg => _aoa * Mathf.Rad2Deg;
        internal float SideslipDeg => _beta * Mathf.Rad2Deg;
        internal float AltitudeM { get; private set; }
        internal float AirspeedMs { get; private set; }
        internal float GroundSpeedMs { get; private set; }
        internal float VerticalSpeedMs { get; private set; }
        internal float LoadFactorG { get; private set; }
        internal float PropRpm { get; private set; }
        internal bool StallWarn => _stallWarn > 0.35f;
        internal bool RotateCue { get; private set; }
        internal float PitchDeg { get; private set; }
        internal float RollDeg { get; private set; }
        internal int Heading { get; private set; }
        internal bool Autopilot => _autopilot;
        /// <summary>Throttle hold is part of autopilot — not a standalone assist.</summary>
        internal bool AutoThrottle => _autopilot;

        /// <summary>
        /// Caches components, finds the props and their spin axes, locates the wing collider and
        /// configures the Rigidbody; call it once before the first Update.
        /// </summary>
        internal void Initialize(HumveeVehicleController controller, Transform visual)
        {
            _controller = controller;
            _rb = GetComponent<Rigidbody>();
            _props = C130VehicleSetup.FindPropTransforms(visual);
            // With no props found the array is empty, so the loop does nothing and the log reports
            // n=0.
            _propAxes = new Vector3[_props != null ? _props.Length : 0];
            System.Text.StringBuilder spinNames = new System.Text.StringBuilder();
            for (int i = 0; i < _propAxes.Length; i++)
            {
                _propAxes[i] = LocalPropSpinAxis(_props[i]);
                if (i > 0)
                    spinNames.Append(',');
                spinNames.Append(_props[i] != null ? _props[i].name : "?");
            }
            Plugin.Log.LogInfo($"C-130 props spinning n={_propAxes.Length} [{spinNames}]");
            // The wing collider is switched on only while airborne by HoldLevelOnGround, so it
            // does not touch the runway during taxi.
            Transform wing = transform.Find("c130_wing");
            _wingCol = wing != null ? wing.GetComponent<Collider>() : null;
            if (_rb != null)
            {
                _rb.maxAngularVelocity = C130Config.MaxAngularVelocity;
                _rb.angularDamping = C130Config.AngularDamping;
                // Center of mass is derived from the wheel colliders so the body rests on its gear
                // rather than on its mesh center.
                _rb.centerOfMass = C130VehicleSetup.ComputeCenterOfMass(transform,
                    _controller != null ? _controller.WheelColliders : null);
            }
        }

        /// <summary>
        /// Per-frame input and throttle logic; the physics response happens in FixedUpdate.
        /// </summary>
        private void Update()
        {
            if (_controller == null)
                return;
            TickAltitude();
            SpinProps();
            // With no seated driver, the throttle drifts at 0.35 per second toward the current
            // preset if the engine runs, otherwise toward zero at 0.4 per second, and the
            // controller is still notified.
            if (!_controller.IsDriverSeated())
            {
                if (_controller.EngineOn)
                    _throttle = Mathf.MoveTowards(_throttle, C130Config.PowerPreset[Mathf.Clamp(_powerMode, 0, C130Config.PowerModeCount - 1)], Time.deltaTime * 0.35f);
                else
                    _throttle = Mathf.MoveTowards(_throttle, 0f, Time.deltaTime * 0.4f);
                _controller.NotifyC130Flight(_throttle, _airborne, AirspeedMs);
                HoldLevelOnGround();
                return;
            }
            // While the trunk or garage GUI is open, this frame skips key handling, throttle
            // updates, the controller notification and the leveling call.
            if (HumveeTrunk.IsLocalGuiOpen)
                return;
            if (HumveeGarageMenu.Instance != null && HumveeGarageMenu.Instance.IsOpen)
                return;

            if (Input.GetKeyDown(KeyCode.H) || ZInput.GetKeyDown(KeyCode.H, true))
            {
                // Cycling wraps the last mode back to 0 and snaps the throttle straight to the new
                // preset instead of ramping to it.
                _powerMode = (_powerMode + 1) % C130Config.PowerModeCount;
                _throttle = C130Config.PowerPreset[_powerMode];
                HumveeHud.Center($"POWER {PowerName} — props {(_throttle * 100f):0}%");
            }

            if (Input.GetKeyDown(KeyCode.U) || ZInput.GetKeyDown(KeyCode.U, true))
                ToggleAutopilot();

            // Any roll, yaw, Shift or Ctrl key drops the autopilot; W and S are excluded because
            // they retune the autopilot speed target.
            if (_autopilot && PilotOverrideStick())
                DisengageAutopilot(fromStick: true);

            float targetPower = C130Config.PowerPreset[Mathf.Clamp(_powerMode, 0, C130Config.PowerModeCount - 1)];
            if (_controller.EngineOn)
            {
                // Param mode is sticky — cruise the last setting until changed.
                // H still cycles; airborne W/S nudge the throttle.
                bool climbing = _airborne || AltitudeM > 1.8f ||
                                (!_controller.IsOnGround() && AirspeedMs > 12f);
                // Once in the air (airborne, above 1.8 m, or off the ground faster than 12 m/s),
                // the preset stops pulling the throttle: it holds its last value, and W and S move
                // it at AirThrottleRate per second unless the autopilot owns it.
                if (climbing)
                {
                    if (!_autopilot)
                    {
                        bool nudgeUp = Input.GetKey(KeyCode.W) || ZInput.GetKey(KeyCode.W, true);
                        bool nudgeDn = Input.GetKey(KeyCode.S) || ZInput.GetKey(KeyCode.S, true);
                        if (nudgeUp)
                            _throttle = Mathf.Clamp01(_throttle + Time.deltaTime * C130Config.AirThrottleRate);
                        if (nudgeDn)
                            _throttle = Mathf.Clamp01(_throttle - Time.deltaTime * C130Config.AirThrottleRate);
                    }
                }
                else
                {
                    // On the ground the throttle follows the preset at 0.55 per second, so
                    // switching modes during taxi eases the prop speed in.
                    _throttle = Mathf.MoveTowards(_throttle, targetPower, Time.deltaTime * 0.55f);
                }
            }
            else
            {
                _throttle = Mathf.MoveTowards(_throttle, 0f, Time.deltaTime * 0.4f);
            }

            // Reports the frame's throttle, airborne flag and airspeed to the controller, then
            // relevels, including the wing-collider toggle.
            _controller.NotifyC130Flight(_throttle, _airborne, AirspeedMs);
            HoldLevelOnGround();
        }

        /// <summary>
        /// Physics step: refreshes telemetry, decides the airborne state, then applies either the
        /// flight or the ground force set.
        /// </summary>
        private void FixedUpdate()
        {
            if (_rb == null || _controller == null)
                return;

            // Leveling and settling run before the kinematic check because each has its own guard;
            // HoldLevelOnGround still toggles the wing collider on a kinematic body.
            HoldLevelOnGround();
            SettleOnUnevenGround();
            if (_rb.isKinematic)
                return;

            bool grounded = _controller.IsOnGround();
            float groundY = SampleGroundY();
            float agl = Mathf.Max(0f, transform.position.y - groundY);
            AltitudeM = agl;

            // AirspeedMs and VerticalSpeedMs still hold last step's values here, because they are
            // refreshed further down.
            bool fastTakeoff = AirspeedMs > 46.75f;
            float riseBand = fastTakeoff ? C130Config.AirborneFastAgl : C130Config.AirborneEnterAgl;
            // Airborne hysteresis. A slow grounded body with vertical speed under 0.8 lands, while
            // an ungrounded one enters flight above riseBand faster than 22 m/s, or above 8 m at
            // any speed. Above 46.75 m/s both landing checks are skipped, so a fast runway bounce
            // keeps its current state.
            if (grounded && !fastTakeoff && VerticalSpeedMs < 0.8f)
                _airborne = false;
            if (!grounded && agl > riseBand && AirspeedMs > 22f)
                _airborne = true;
            if (!grounded && agl > 8f)
                _airborne = true;
            if (_airborne && grounded && !fastTakeoff && agl < C130Config.AirborneExitAgl && VerticalSpeedMs < 0.3f)
                _airborne = false;

            Vector3 fwd = transform.forward;
            // Pitch comes from the height of the forward vector: forward.y of 0.5 gives 30
            // degrees. Roll comes the same way from the right vector, positive when the right wing
            // is up.
            PitchDeg = Mathf.Asin(Mathf.Clamp(fwd.y, -1f, 1f)) * Mathf.Rad2Deg;
            Vector3 right = transform.right;
            RollDeg = Mathf.Asin(Mathf.Clamp(right.y, -1f, 1f)) * Mathf.Rad2Deg;
            Vector3 flatFwd = Vector3.ProjectOnPlane(transform.forward, Vector3.up);
            // Heading is measured clockwise from +Z in 0..359: forward (-1,0,0) gives atan2(-1,0)
            // = -90, plus 360 gives 270. A vertical nose gives 0.
            Heading = flatFwd.sqrMagnitude > 0.0001f
                ? Mathf.RoundToInt((Mathf.Atan2(flatFwd.x, flatFwd.z) * Mathf.Rad2Deg + 360f) % 360f)
                : 0;
            Vector3 vel = _rb.linearVelocity;
            AirspeedMs = vel.magnitude;
            Vector3 flatVel = new Vector3(vel.x, 0f, vel.z);
            GroundSpeedMs = flatVel.magnitude;
            VerticalSpeedMs = vel.y;

            Vector3 localVel = transform.InverseTransformDirection(vel);
            float denomV = AirspeedMs + 0.1f;
            // A local velocity of (0,-5,50) gives an airspeed of about 50.25, and -asin(-5/50.35)
            // is about +0.099 rad, so nose above the flight path means positive angle of attack.
            // The 0.1 added to the denominator avoids dividing by zero.
            _aoa = -Mathf.Asin(Mathf.Clamp(localVel.y / denomV, -1f, 1f));
            _beta = Mathf.Asin(Mathf.Clamp(localVel.x / denomV, -1f, 1f));
            if (AirspeedMs < 0.4f)
            {
                _aoa = 0f;
                _beta = 0f;
            }

            // Load factor is the acceleration minus gravity, projected on body up: in steady level
            // flight that is +|g| along up, which reads 1 when GravityMs2 equals the magnitude of
            // Physics.gravity.
            Vector3 accel = _hasPrevVel ? (vel - _prevVel) / Mathf.Max(0.0001f, Time.fixedDeltaTime) : Vector3.zero;
            _prevVel = vel;
            _hasPrevVel = true;
            Vector3 accelNoG = accel - Physics.gravity;
            LoadFactorG = Vector3.Dot(accelNoG, transform.up) / C130Config.GravityMs2;

            // With the engine off, the throttle also decays here at 0.25 per second, on top of the
            // per-frame decay in Update.
            if (!_controller.EngineOn)
                _throttle = Mathf.MoveTowards(_throttle, 0f, Time.fixedDeltaTime * 0.25f);

            if (_airborne)
            {
                // In flight the gear springs are restored to their captured stiffness before
                // forces are applied.
                SetGearSoft(soft: false);
                ApplyAero(Time.fixedDeltaTime);
                if (_autopilot)
                    ApplyAutopilot(Time.fixedDeltaTime);
                else
                    ApplyClimbKeys();
            }
            else
            {
                // On the ground the autopilot is dropped, runway thrust and lift bleed are
                // applied, and from 26.099998 m/s a partial aero pass adds lift and drag without
                // thrust or control torques.
                if (_autopilot)
                    DisengageAutopilot(fromStick: false);
                ApplyGroundLiftBleed();
                if (AirspeedMs >= 26.099998f)
                    ApplyAero(Time.fixedDeltaTime, groundAssist: true);
                ApplyClimbKeys();
            }

            // The stall warning only targets 1 in the air, when angle of attack passes 0.2464 rad
            // or airspeed falls below StallMs; on the ground it decays back to 0.
            bool stallish = _airborne && _aoa > 0.2464f;
            bool lowSlow = _airborne && AirspeedMs < C130Config.StallMs;
            float stallTarget = (stallish || lowSlow) ? 1f : 0f;
            _stallWarn = Mathf.MoveTowards(_stallWarn, stallTarget, Time.fixedDeltaTime * 3f);
        }

        /// <summary>
        /// Keeps a grounded body upright: roll rate about the horizontal heading is removed and
        /// replaced by a corrective rate, and below 26.099998 m/s pitch is pulled back toward
        /// level. It runs from both Update and FixedUpdate.
        /// </summary>
        private void HoldLevelOnGround()
        {
            if (_rb == null)
                return;
            if (_wingCol != null)
                _wingCol.enabled = _airborne;
            if (_airborne || _rb.isKinematic)
                return;
            if ((_rb.constraints & kGroundReliefConstraints) == kGroundReliefConstraints)
                return;

            Vector3 forward = transform.forward;
            Vector3 flatF = Vector3.ProjectOnPlane(forward, Vector3.up);
            Vector3 angVel = _rb.angularVelocity;
            // Strips all roll rate about the flattened forward axis, so only the corrective term
            // below decides the roll rate.
            if (flatF.sqrMagnitude > 0.0001f)
                angVel -= Vector3.Project(angVel, flatF.normalized);

            float rollR = Mathf.Asin(Mathf.Clamp(transform.right.y, -1f, 1f));
            // Outside a 0.06 rad deadband the roll is corrected proportionally: a 0.1 rad bank
            // gets 0.32 rad/s back toward level.
            if (Mathf.Abs(rollR) > 0.06f && flatF.sqrMagnitude > 0.0001f)
                angVel += -flatF.normalized * (rollR * 3.2f);

            if (GroundSpeedMs < 26.099998f && AirspeedMs < 26.099998f)
            {
                // A nose-up attitude gives a negative pitchR, and the added rotation about right
                // brings the nose down at 2.8 times the error beyond 0.05 rad; above this speed
                // the nose is left free to rotate for takeoff.
                float pitchR = -Mathf.Asin(Mathf.Clamp(forward.y, -1f, 1f));
                if (Mathf.Abs(pitchR) > 0.05f)
                    angVel += -transform.right * (pitchR * 2.8f);
            }

            _rb.angularVelocity = angVel;
        }

        /// <summary>Keep wheels in ground contact on terrain; damp yaw-roll wobble from differing wheel forces.</summary>
        private void SettleOnUnevenGround()
        {
            if (_rb == null || _airborne || _rb.isKinematic)
                return;
            if (GroundSpeedMs > C130Config.GroundSettleSpeedMs)
                return;
            if ((_rb.constraints & kGroundReliefConstraints) == kGroundReliefConstraints)
                return;

            Vector3 vel = _rb.linearVelocity;
            // Vertical velocity is scaled down each step so suspension bounce on uneven terrain
            // dies out.
            vel.y *= C130Config.GroundSettleVyDamp;
            bool driverOnGround = _controller != null && _controller.IsDriverSeated();
            bool powered = driverOnGround && _controller.EngineOn &&
                           (Mathf.Abs(_throttle) > 0.2f ||
                            Input.GetKey(KeyCode.W) || ZInput.GetKey(KeyCode.W, true) ||
                            Input.GetKey(KeyCode.S) || ZInput.GetKey(KeyCode.S, true));
            // Creep damping when unpowered and below 1.8 m/s. Because 1.8 is already under 2.5,
            // the factor is 0.88 whenever a driver is seated and 0.95 when no one is.
            if (!powered && GroundSpeedMs < 1.8f)
            {
                float damp = driverOnGround && GroundSpeedMs < 2.5f ? 0.88f : 0.95f;
                vel.x *= damp;
                vel.z *= damp;
            }

            _rb.linearVelocity = vel;

            Vector3 angVel = _rb.angularVelocity;
            float angDamp = C130Config.GroundSettleAngDamp;
            // With a driver below 3.5 m/s, the factor applied to angular velocity drops to 55% of
            // GroundSettleAngDamp. Below 1.5 m/s the local pitch and roll rates are also cut to a
            // quarter while yaw is kept for steering.
            if (driverOnGround && GroundSpeedMs < 3.5f)
                angDamp *= 0.55f;
            if (driverOnGround && GroundSpeedMs < 1.5f)
            {
                Vector3 local = transform.InverseTransformDirection(angVel);
                local.x *= 0.25f;
                local.z *= 0.25f;
                angVel = transform.TransformDirection(local);
            }

            _rb.angularVelocity = angVel * angDamp;
        }

        /// <summary>
        /// Builds dynamic pressure from an exponential density falloff with AGL. It applies lift,
        /// drag, sideslip force and thrust, then, unless groundAssist, trims level flight and adds
        /// control and stability torques with rate snapping.
        /// </summary>
        private void ApplyAero(float dt, bool groundAssist = false)
        {
            Vector3 vel = _rb.linearVelocity;
            float speed = vel.magnitude;
            float rho = C130Config.AirDensity * Mathf.Exp(-AltitudeM / C130Config.DensityScaleH);
            float q = 0.5f * rho * speed * speed;
            float aoa = Mathf.Clamp(_aoa, -0.55f, 0.55f);
            float beta = Mathf.Clamp(_beta, -0.45f, 0.45f);
            float cl = LiftCoeff(aoa);
            // Below StallMs the lift coefficient fades linearly: at half of StallMs it is scaled
            // by 0.775, at zero speed by 0.55.
            if (speed < C130Config.StallMs)
                cl *= Mathf.Lerp(0.55f, 1f,
                    Mathf.Clamp01(speed / C130Config.StallMs));
            float cd = C130Config.Cd0 + C130Config.InducedK * cl * cl + C130Config.DragAoaK * Mathf.Abs(aoa) + C130Config.DragBetaK * Mathf.Abs(beta);
            // Lift is perpendicular to both the velocity and the wings: forward velocity crossed
            // with right gives up. The sign flip keeps it on the aircraft's up side even when
            // moving backward.
            Vector3 liftDir = Vector3.Cross(vel, transform.right);
            if (liftDir.sqrMagnitude < 0.0001f)
                liftDir = transform.up;
            else
                liftDir.Normalize();
            if (Vector3.Dot(liftDir, transform.up) < 0f)
                liftDir = -liftDir;
            float groundY = SampleGroundY();
            float agl = Mathf.Max(0f, transform.position.y - groundY);
            // Ground effect adds up to 18% at zero AGL and fades linearly to none at 8 m; 4 m
            // gives 1.09.
            float groundEffect = 1f + 0.18f * Mathf.Clamp01(1f - agl / 8f);
            float areaM2 = C130Config.WingArea;
            float liftMag = q * areaM2 * cl * groundEffect;
            if (groundAssist)
                liftMag *= 0.85f;
            Vector3 lift = liftDir * liftMag;
            Vector3 drag = (speed > 0.15f ? -vel.normalized : -transform.forward) * (q * areaM2 * cd);
            Vector3 sideSlip = -transform.right * (beta * q * C130Config.VertArea * C130Config.SideslipCl);
            float thr01 = Mathf.Clamp01(_throttle);
            float thrust = 0f;
            if (!groundAssist && _controller.EngineOn && !_controller.IsEngineCranking)
            {
                // The static bonus fades from full at rest to none at 150 m/s. The headroom term
                // pushes toward a top speed set by the throttle and turns negative above it:
                // throttle 0 at 40 m/s gives (30.25-40)*0.85 = -8.29 times mass in newtons, acting
                // as a brake.
                float lowSpeedAssist = 1f + C130Config.StaticThrustBonus * Mathf.Clamp01(1f - speed / 150f);
                thrust = C130Config.MaxThrust * thr01 * lowSpeedAssist;
                float maxMs = Mathf.Lerp(30.25f,
                    C130Config.MaxSpeedMs, thr01);
                float speedHeadroom = maxMs - speed;
                thrust += speedHeadroom * _rb.mass * 0.85f;
            }

            Vector3 thrustForce = transform.forward * thrust;

            // Holding Ctrl cuts lift to 42% in flight; on the ground the reduced groundAssist lift
            // is left alone.
            bool descend = Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl);
            if (descend && !groundAssist)
                lift *= 0.42f;

            _rb.AddForce(lift + drag + sideSlip + thrustForce, ForceMode.Force);
            if (!groundAssist && _airborne)
                ApplyLevelTrim(thr01, speed);
            if (groundAssist)
                return;

            bool driverSeated = _controller.IsDriverSeated();
            float rollCmd = 0f;
            float yawCmd = 0f;
            // A and D command roll, F and R command yaw. Under autopilot the commands come from
            // the heading error instead, even without a seated driver.
            if (driverSeated && !_autopilot)
            {
                if (Input.GetKey(KeyCode.A) || ZInput.GetKey(KeyCode.A, true))
                    rollCmd -= 1f;
                if (Input.GetKey(KeyCode.D) || ZInput.GetKey(KeyCode.D, true))
                    rollCmd += 1f;
                if (Input.GetKey(KeyCode.F) || ZInput.GetKey(KeyCode.F, true))
                    yawCmd -= 1f;
                if (Input.GetKey(KeyCode.R) || ZInput.GetKey(KeyCode.R, true))
                    yawCmd += 1f;
            }
            else if (_autopilot)
            {
                // DeltaAngle gives the shortest heading error in -180..180. For heading 80 toward
                // 100, herr = 20 and bankWant = 11 if the bank limit allows, and rollCmd scales
                // the gap between that bank and the current roll.
                float herr = Mathf.DeltaAngle(Heading, _apHeading);
                yawCmd = Mathf.Clamp(herr * C130Config.AutopilotHeadingGain, -1f, 1f);
                float bankMax = C130Config.AutopilotBankLimit;
                float bankWant = Mathf.Clamp(herr * 0.55f, -bankMax, bankMax);
                rollCmd = Mathf.Clamp((bankWant + RollDeg) / bankMax, -1f, 1f);
            }

            float stickRate = C130Config.StickSmooth * Time.fixedDeltaTime;
            _rollSmooth = Mathf.MoveTowards(_rollSmooth, rollCmd, stickRate);
            _yawSmooth = Mathf.MoveTowards(_yawSmooth, yawCmd, stickRate);
            float rollAxis = _rollSmooth;
            float yawAxis = _yawSmooth;
            // The divisor is fixed at 82.5 m/s. At 41.25 m/s, spdLift is 0.5, so the roll rate
            // scales by 0.85, the yaw rate by 0.8, and controlTrim is 0.5.
            float spdLift = Mathf.Clamp01(speed / Mathf.Max(12f, 82.5f));
            float controlTrim = Mathf.Max(0.22f, spdLift);
            float rollRate = C130Config.RollRate * (0.7f + 0.3f * spdLift);
            float yawRate = C130Config.YawRate * (0.6f + 0.4f * spdLift);
            // Coordinated yaw follows the roll input only while there is no direct yaw input.
            float yawFade = Mathf.Abs(yawAxis) > 0.05f ? 0f : C130Config.CoordYaw * spdLift;
            Vector3 torque = transform.forward * (-rollAxis * rollRate) +
                             transform.up * (yawAxis * yawRate + (-rollAxis) * yawFade);
            // Pitch stability from angle of attack, weathervane yaw from sideslip, and dihedral
            // roll from lift times sideslip, all growing with dynamic pressure.
            torque += transform.right * (aoa * q * C130Config.PitchStability);
            torque += transform.up * (-beta * q * C130Config.YawStability);
            torque += transform.forward * (cl * beta * q * C130Config.Dihedral);
            float damp = rho * C130Config.AeroDamp * controlTrim;
            // Rate damping drops to 22% while the stick is active, so damping does not fight pilot
            // or autopilot input.
            if (Mathf.Abs(rollAxis) > 0.05f || Mathf.Abs(yawAxis) > 0.05f)
                damp *= 0.22f;
            torque -= _rb.angularVelocity * damp;
            // With no manual roll input, a seated pilot gets a torque proportional to the bank
            // angle that levels the wings.
            if (driverSeated && !_autopilot && Mathf.Abs(rollAxis) < 0.05f)
                torque += -transform.forward * (RollDeg * Mathf.Deg2Rad * C130Config.AutoLevel);
            // Torques are multiplied by mass, so the config gains are per unit of mass.
            _rb.AddTorque(torque * _rb.mass, ForceMode.Force);
            Vector3 ang = _rb.angularVelocity;
            // After the torque, the roll rate is blended 35% toward RollSnap times the input each
            // step. Yaw input blends the world-up rate 18% toward YawSnap and removes 35% of the
            // roll rate so rudder does not induce roll.
            if (Mathf.Abs(rollAxis) > 0.05f)
            {
                float cur = Vector3.Dot(ang, transform.forward);
                float want = -rollAxis * C130Config.RollSnap;
                ang += transform.forward * (want - cur) * 0.35f;
            }
            if (Mathf.Abs(yawAxis) > 0.05f)
            {
                float curUp = Vector3.Dot(ang, Vector3.up);
                float wantUp = yawAxis * C130Config.YawSnap;
                ang += Vector3.up * ((wantUp - curUp) * 0.18f);
                float curFwd = Vector3.Dot(ang, transform.forward);
                ang -= transform.forward * (curFwd * 0.35f);
            }
            _rb.angularVelocity = ang;
        }
        /// <summary>
        /// Adds a share of weight as vertical force, damps vertical speed and holds the nose near
        /// +2 degrees; it stands aside for Shift, Ctrl or the autopilot, which manage height
        /// themselves.
        /// </summary>
        private void ApplyLevelTrim(float thr01, float airspeed)
        {
            if (_rb == null || !_controller.EngineOn)
                return;
            bool wantsClimb = Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift);
            bool descend = Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl);
            if (wantsClimb || descend || _autopilot)
                return;
            float m = Mathf.Max(1f, _rb.mass);
            float g = C130Config.GravityMs2;
            // Support ramps smoothly from 0 at 30.25 m/s to 1 at 150 m/s. At 90.125 m/s with
            // throttle 0.5, smoothstep gives 0.5 and the lerp gives 0.8, so the force is
            // mass*g*LevelFlightLift*0.4.
            float thrustStrength = Mathf.SmoothStep(0f, 1f,
                Mathf.InverseLerp(30.25f, 150f, airspeed));
            float thrustDemand = Mathf.InverseLerp(0.28f, 0.72f, thr01);
            float need = m * g * C130Config.LevelFlightLift * thrustStrength *
                         Mathf.Lerp(0.55f, 1.05f, thrustDemand);
            _rb.AddForce(Vector3.up * need, ForceMode.Force);

            float vy = _rb.linearVelocity.y;
            _rb.AddForce(Vector3.up * (-vy * _rb.mass * C130Config.LevelVsDamp), ForceMode.Force);

            // The pitch hold targets 2 degrees with a 0.01 rad deadband and a torque of 4.5 times
            // mass per radian of error.
            float pitchRad = 2f * Mathf.Deg2Rad;
            float curPitch = Mathf.Asin(Mathf.Clamp(transform.forward.y, -1f, 1f));
            float pitchErr = pitchRad - curPitch;
            if (Mathf.Abs(pitchErr) > 0.01f)
                _rb.AddTorque(-transform.right * (pitchErr * 4.5f * _rb.mass), ForceMode.Force);
        }

        /// <summary>Shift climb — inverse of Ctrl descent.</summary>
        private void ApplyClimbKeys()
        {
            if (_rb == null || _controller == null)
                return;
            if (!_controller.IsDriverSeated())
                return;
            if (!_controller.EngineOn || _controller.IsEngineCranking)
                return;
            if ((_rb.constraints & kGroundReliefConstraints) == kGroundReliefConstraints)
                return;

            bool wantsClimb = Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift);
            bool descend = Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl);
            if (!wantsClimb && !descend)
                return;

            float m = Mathf.Max(1f, _rb.mass);
            float g = C130Config.GravityMs2;
            // Throttle counts as at least 0.25 here. On the ground, lift scales from 0.45 to 1 by
            // airspeed over 33 m/s: at 16.5 m/s, fly is 0.725.
            float thr = Mathf.Max(0.25f, Mathf.Clamp01(_throttle));
            float sp01 = Mathf.Clamp01(AirspeedMs / Mathf.Max(8f, 33f));
            float fly = _airborne ? 1f : Mathf.Lerp(0.45f, 1f, sp01);

            // If both keys are held, dir is +1 while the descend multiplier still applies and both
            // airborne extras are added.
            float dir = wantsClimb ? 1f : -1f;
            float strength = C130Config.ClimbKeyLift * Mathf.Lerp(0.75f, 1.15f, thr) * fly;
            if (descend)
                strength *= C130Config.DescendKeyLiftMul;
            _rb.AddForce(Vector3.up * (m * g * strength * dir), ForceMode.Force);

            if (wantsClimb && _airborne)
                _rb.AddForce(transform.forward * (C130Config.MaxThrust * thr * 0.28f), ForceMode.Force);
            if (descend && _airborne)
                _rb.AddForce(Vector3.up * (-m * g * 0.55f) - transform.forward * (C130Config.MaxThrust * thr * 0.12f), ForceMode.Force);

            // A constant pitch torque steers the nose up toward 24 degrees while climbing or down
            // toward -22 degrees while descending, and stops once past that limit.
            float pitch = PitchDeg;
            float pitchUp = 24f;
            float pitchDn = -22f;
            bool needsNoseCorrection = (wantsClimb && pitch < pitchUp) || (descend && pitch > pitchDn);
            if (needsNoseCorrection)
                _rb.AddTorque(-transform.right * (C130Config.ClimbKeyPitch * _rb.mass * dir), ForceMode.Force);

            // Shift at 29 m/s or more on the ground softens the gear and, once above 0.55 m or off
            // the ground, forces the airborne state directly, independent of the FixedUpdate
            // rules.
            if (wantsClimb && !_airborne && AirspeedMs >= 29f)
            {
                SetGearSoft(soft: true);
                if (AltitudeM > 0.55f || !_controller.IsOnGround())
                    _airborne = true;
            }
        }

        /// <summary>U — hold heading, AGL and speed.</summary>
        private void ToggleAutopilot()
        {
            if (_autopilot)
            {
                DisengageAutopilot(fromStick: false);
                return;
            }
            if (!_airborne || AltitudeM < C130Config.AutopilotMinAgl || !_controller.EngineOn)
            {
                HumveeHud.Center("AP denied — need air + AGL");
                return;
            }
            _autopilot = true;
            _apHeading = Heading;
            // Lock current AGL as the altitude to hold.
            _apAltitude = AltitudeM;
            _apSpeed = Mathf.Max(AirspeedMs, 63.25f);
            HumveeHud.Center("AUTOPILOT ON — hold HDG/ALT/SPD   [U] off");
        }

        /// <summary>
        /// Does nothing when already off, so the HUD message appears once per disengage.
        /// </summary>
        private void DisengageAutopilot(bool fromStick)
        {
            if (!_autopilot)
                return;
            _autopilot = false;
            HumveeHud.Center(fromStick ? "AUTOPILOT OFF (stick)" : "AUTOPILOT OFF");
        }

        /// <summary>
        /// W and S are left out on purpose, because under autopilot they adjust the speed target.
        /// </summary>
        private static bool PilotOverrideStick()
        {
            return Input.GetKey(KeyCode.A) || Input.GetKey(KeyCode.D) ||
                   ZInput.GetKey(KeyCode.A, true) || ZInput.GetKey(KeyCode.D, true) ||
                   Input.GetKey(KeyCode.F) || Input.GetKey(KeyCode.R) ||
                   ZInput.GetKey(KeyCode.F, true) || ZInput.GetKey(KeyCode.R, true) ||
                   Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift) ||
                   Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl);
        }

        /// <summary>
        /// Holds altitude with a direct vertical force and a pitch target, and holds speed by
        /// integrating the speed error into the throttle.
        /// </summary>
        private void ApplyAutopilot(float dt)
        {
            if (_rb == null || !_autopilot)
                return;
            if (!_controller.EngineOn)
            {
                DisengageAutopilot(fromStick: false);
                return;
            }

            float m = Mathf.Max(1f, _rb.mass);
            float g = C130Config.GravityMs2;

            float altErr = _apAltitude - AltitudeM;
            // Altitude is held by a PD-style term clamped to ±2.2, which gives a vertical force
            // between -0.21 and 2.21 times weight; at zero error and zero climb rate the force is
            // exactly one weight.
            float climbCmd = Mathf.Clamp(altErr * C130Config.AutopilotAltGain - VerticalSpeedMs * 0.85f, -2.2f, 2.2f);
            _rb.AddForce(Vector3.up * (m * g * (1f + climbCmd * 0.55f)), ForceMode.Force);

            // Target pitch is 0.35 degrees per metre of height error, limited to -8..+10 degrees.
            float pitchCmd = Mathf.Clamp(altErr * 0.35f, -8f, 10f);
            float pitchErr = (pitchCmd - PitchDeg) * Mathf.Deg2Rad;
            _rb.AddTorque(-transform.right * (pitchErr * 6.5f * _rb.mass), ForceMode.Force);

            // W and S move the speed target 12 m/s per second within 57.749996..163.66.
            if (Input.GetKey(KeyCode.W) || ZInput.GetKey(KeyCode.W, true))
                _apSpeed = Mathf.Min(163.66f, _apSpeed + dt * 12f);
            if (Input.GetKey(KeyCode.S) || ZInput.GetKey(KeyCode.S, true))
                _apSpeed = Mathf.Max(57.749996f, _apSpeed - dt * 12f);

            float spdErr = _apSpeed - AirspeedMs;
            _throttle = Mathf.Clamp01(_throttle + spdErr * C130Config.AutopilotSpeedGain * dt);
        }

        /// <summary>Classic piecewise CL with post-stall roll-off (nose up).</summary>
        private static float LiftCoeff(float aoa)
        {
            float alphaStall = C130Config.StallAoaRad;
            if (aoa > alphaStall)
                return C130Config.ClMax * (Mathf.PI - aoa) / (Mathf.PI - alphaStall);
            if (aoa < -alphaStall)
                return -C130Config.ClMax * (Mathf.PI + aoa) / (Mathf.PI - alphaStall);
            return Mathf.Clamp(C130Config.Cl0 + C130Config.ClPerRad * aoa, -C130Config.ClMax, C130Config.ClMax);
        }

        /// <summary>
        /// Ground roll: thrust when powered, lift that grows with speed, gear softening and a
        /// rotation torque. RotateCue is cleared at the start and set only on the path that reaches
        /// the bleed code.
        /// </summary>
        private void ApplyGroundLiftBleed()
        {
            RotateCue = false;
            if (!_controller.EngineOn || _controller.IsEngineCranking)
            {
                SetGearSoft(soft: false);
                return;
            }
            bool driverSeated = _controller.IsDriverSeated();
            bool w = driverSeated && (Input.GetKey(KeyCode.W) || ZInput.GetKey(KeyCode.W, true));
            bool climb = driverSeated && (Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift));
            float thr = Mathf.Clamp01(_throttle);
            if (driverSeated && thr > 0.12f)
            {
                // A 0.12 throttle deadband lets idle stand still; holding W adds 12% thrust.
                float pushThrust = C130Config.MaxThrust * thr * C130Config.GroundThrustFrac;
                if (w)
                    pushThrust *= 1.12f;
                // Forward thrust only — extra -up force read as sink while accelerating on the runway.
                _rb.AddForce(transform.forward * pushThrust, ForceMode.Force);
            }

            // This uses the full velocity magnitude, not horizontal speed.
            float gs = _rb.linearVelocity.magnitude;
            if (gs < 29f)
            {
                SetGearSoft(soft: false);
                return;
            }
            float m = Mathf.Max(1f, _rb.mass);
            float g = C130Config.GravityMs2;
            // Bleed lift ramps from 0 at 37.699997 m/s to 1 at 63.800003 m/s: at 50.75 m/s it is
            // 0.5 and adds 0.525 weight times GroundLiftScale along body up.
            float bleed = Mathf.InverseLerp(37.699997f,
                63.800003f, gs);
            _rb.AddForce(transform.up * (m * g * 1.05f * bleed * C130Config.GroundLiftScale),
                ForceMode.Force);
            bool rotating = driverSeated && (climb || w) && gs >= C130Config.RotateMs;
            RotateCue = driverSeated && gs >= 52.199997f && !_airborne;
            // Gear softens while rotating, while Shift is held, or once bleed passes 0.7, which is
            // about 55.97 m/s.
            SetGearSoft(soft: rotating || climb || bleed > 0.7f);
            if (rotating)
            {
                float pitch = Mathf.Asin(Mathf.Clamp(transform.forward.y, -1f, 1f)) * Mathf.Rad2Deg;
                // While rotating, a constant nose-up torque of 11 times mass acts until the pitch
                // reaches 12.6 degrees.
                if (pitch < 12.599999f)
                    _rb.AddTorque(-transform.right * (11f * _rb.mass), ForceMode.Force);
            }
        }

        /// <summary>
        /// Forwards to SetGearSoft, which softens every wheel, not only the nose.
        /// </summary>
        private void SetNoseGearSoft(bool soft)
        {
            SetGearSoft(soft);
        }

        /// <summary>Lower spring on wheels during takeoff/landing so the C-130 can rotate on wheel trucks.</summary>
        private void SetGearSoft(bool soft)
        {
            WheelCollider[] wheels = _controller != null ? _controller.WheelColliders : null;
            bool[] frontByIndex = _controller != null ? _controller.IsFrontWheel : null;
            if (wheels == null)
                return;
            if (_gearSpringRest == null || _gearSpringRest.Length != wheels.Length)
            {
                _gearSpringRest = new float[wheels.Length];
                for (int i = 0; i < wheels.Length; i++)
                {
                    if (wheels[i] == null)
                        continue;
                    _gearSpringRest[i] = wheels[i].suspensionSpring.spring;
                }
            }
            for (int i = 0; i < wheels.Length; i++)
            {
                var wc = wheels[i];
                if (wc == null)
                    continue;
                bool nose = frontByIndex != null && i < frontByIndex.Length && frontByIndex[i];
                JointSpring js = wc.suspensionSpring;
                float rest = _gearSpringRest[i] > 1f ? _gearSpringRest[i] : C130Config.WheelSpring;
                float frac = soft ? (nose ? 0.06f : 0.28f) : 1f;
                js.spring = rest * frac;
                wc.suspensionSpring = js;
            }
        }

        /// <summary>
        /// rpm*6 converts revolutions per minute to degrees per second: 1000 rpm at a 0.02 s frame
        /// turns 120 degrees.
        /// </summary>
        private void SpinProps()
        {
            if (_props == null)
                return;
            _throttle = Mathf.Clamp01(_throttle);
            bool engineRun = _controller != null && _controller.EngineOn;
            float rpm = engineRun ? C130Config.PropMaxRpm * Mathf.Lerp(C130Config.PropIdleFrac,
                1f, _throttle) : 0f;
            PropRpm = rpm;
            float deg = rpm * 6f * Time.deltaTime;
            for (int i = 0; i < _props.Length; i++)
            {
                Transform prop = _props[i];
                if (prop == null)
                    continue;
                Vector3 axis = _propAxes != null && i < _propAxes.Length ? _propAxes[i] : Vector3.forward;
                prop.Rotate(axis, deg, Space.Self);
            }
        }

        /// <summary>Shortest mesh bbox axis = rotor plane normal for thin extracted prop slabs.</summary>
        private static Vector3 LocalPropSpinAxis(Transform p)
        {
            if (p == null)
                return Vector3.forward;
            MeshFilter mf = p.GetComponent<MeshFilter>();
            if (mf == null)
                mf = p.GetComponentInChildren<MeshFilter>(true);
            if (mf != null && mf.sharedMesh != null)
            {
                Vector3 size = mf.sharedMesh.bounds.size;
                if (size.z <= size.x && size.z <= size.y)
                    return Vector3.forward;
                if (size.x <= size.y && size.x <= size.z)
                    return Vector3.right;
                return Vector3.up;
            }
            return Vector3.forward;
        }

        /// <summary>
        /// Refreshes AGL per frame for display between physics steps; FixedUpdate overwrites it on
        /// its next step.
        /// </summary>
        private void TickAltitude()
        {
            AltitudeM = Mathf.Max(0f, transform.position.y - SampleGroundY());
        }

        /// <summary>Ground Y under the aircraft (raycast, engine-independent).</summary>
        private float SampleGroundY()
        {
            const float rayUp = 4f;
            const float rayLen = 400f;
            if (Physics.Raycast(transform.position + Vector3.up * rayUp, Vector3.down, out RaycastHit hit,
                                 rayLen, ~0, QueryTriggerInteraction.Ignore))
            {
                if (hit.collider != null && hit.collider.transform.root == transform.root)
                {
                    // the hull has several colliders: the nearest hit below that isn't the aircraft's own
                    RaycastHit[] hits = Physics.RaycastAll(transform.position + Vector3.up * rayUp, Vector3.down,
                        rayLen, ~0, QueryTriggerInteraction.Ignore);
                    // RaycastAll does not guarantee ordering, so the loop keeps the highest point
                    // that is not the aircraft's own. If only self hits remain, it assumes ground
                    // 2 m below the pivot.
                    float groundY = float.NaN;
                    for (int i = 0; i < hits.Length; i++)
                    {
                        if (hits[i].collider == null || hits[i].collider.transform.root == transform.root) continue;
                        if (float.IsNaN(groundY) || hits[i].point.y > groundY)
                            groundY = hits[i].point.y;
                    }
                    return float.IsNaN(groundY) ? transform.position.y - 2f : groundY;
                }
                return hit.point.y;
            }
            return 0f;
        }
    }
}
