using UnityEngine;

namespace HmmwvMod
{
    /// <summary>
    /// Tracked drive: each belt runs at its own speed, set by throttle and steer (pivot turn at
    /// standstill), and the belts' traction against the ground pushes the hull.
    /// </summary>
    internal class TrackDrive
    {
        internal class Tuning
        {
            // Drive power and traction, per kg of hull.
            internal float PowerPerKg;
            internal float TractionCoef;

            // Ground grip of the belts; full grip at SlipVel of slip.
            internal float GripLong;
            internal float GripLat;
            internal float SlipVel;
            internal float RollingResistance;

            // Steering: turn in place, lateral limit while moving, how fast the steer follows.
            internal float PivotYawRate;
            internal float MaxLatAccel;
            internal float SteerResponse;

            // Belt speed changes (m/s²).
            internal float BeltAccel;
            internal float CoastDecel;
            internal float ReverseDecel;
            internal float BrakeDecel;

            internal float HullAngularDamping;
            internal float MaxSpeedMs;
            internal float MaxReverseMs;

            /// <summary>Reversing with steer turns the nose the other way, as a car's does.</summary>
            internal bool ReverseSteerLikeCar;

            // Extra power at low speed: LowEndPowerMult at standstill, none from LowEndUntilMs up.
            internal float LowEndUntilMs;
            internal float LowEndPowerMult = 1f;
        }

        private const float Gravity = 9.81f;

        private readonly Rigidbody _rb;
        private readonly WheelCollider[] _wheels;
        private readonly bool[] _wheelLeft;
        private readonly bool[] _wheelGrounded;
        private readonly float _halfTrack;
        private readonly Tuning _tuning;
        private float _leftSpeed;
        private float _rightSpeed;
        private float _steer;

        internal TrackDrive(Rigidbody rb, WheelCollider[] wheels, Tuning tuning)
        {
            _rb = rb;
            _wheels = wheels;
            _tuning = tuning;
            // These arrays run parallel to wheels, indexed the same.
            _wheelLeft = new bool[wheels.Length];
            _wheelGrounded = new bool[wheels.Length];

            float xSum = 0f;
            int count = 0;
            for (int i = 0; i < wheels.Length; i++)
            {
                if (wheels[i] == null)
                {
                    continue;
                }

                float x = rb.transform.InverseTransformPoint(wheels[i].transform.position).x;
                // Side comes from the sign of the hull-local x; a wheel exactly on the centre line
                // counts as right.
                _wheelLeft[i] = x < 0f;
                xSum += Mathf.Abs(x);
                count++;
            }

            // Mean distance of the wheels from the centre line, at least 0.5 m; wheels at ±0.8 m
            // give 0.8, and no wheels gives 0.5.
            _halfTrack = Mathf.Max(0.5f, xSum / Mathf.Max(1, count));
            Plugin.Log.LogInfo($"Track drive: wheels={count} halfTrack={_halfTrack:F2} vmax={_tuning.MaxSpeedMs * 3.6f:F0}km/h");
        }

        /// <summary>Belt speed of one side, m/s along the hull (forward positive).</summary>
        internal float BeltSpeed(bool left)
        {
            return left ? _leftSpeed : _rightSpeed;
        }

        internal void Step(float throttle, float steer, float brake, bool park, float dt)
        {
            Transform hull = _rb.transform;
            Vector3 fwd = hull.forward;
            Vector3 right = hull.right;
            Vector3 up = hull.up;
            Vector3 vel = _rb.linearVelocity;
            Vector3 angVel = _rb.angularVelocity;
            float forwardSpeed = Vector3.Dot(vel, fwd);
            float yawRate = Vector3.Dot(angVel, up);

            bool leftGrounded = false;
            bool rightGrounded = false;
            int grounded = 0;
            for (int i = 0; i < _wheels.Length; i++)
            {
                // A null wheel counts as off the ground and adds no force.
                _wheelGrounded[i] = _wheels[i] != null && _wheels[i].isGrounded;
                if (!_wheelGrounded[i])
                {
                    continue;
                }

                grounded++;
                if (_wheelLeft[i])
                {
                    leftGrounded = true;
                }
                else
                {
                    rightGrounded = true;
                }
            }

            // Steer eases in at SteerResponse per second; at 4, full lock takes 0.25 s.
            _steer = Mathf.MoveTowards(_steer, steer, _tuning.SteerResponse * dt);
            bool throttleOn = Mathf.Abs(throttle) > 0.01f;
            // The eased steer keeps the belts driven until it has returned to zero.
            bool driven = throttleOn || Mathf.Abs(_steer) > 0.01f;

            // Undriven belts on the ground are rolled along at the ground's speed under them.
            if (!driven)
            {
                float pull = _tuning.TractionCoef * Gravity * dt;
                if (leftGrounded)
                {
                    // A positive yaw rate turns right, so the left belt sees the faster ground.
                    _leftSpeed = Mathf.MoveTowards(_leftSpeed, forwardSpeed + yawRate * _halfTrack, pull);
                }

                if (rightGrounded)
                {
                    _rightSpeed = Mathf.MoveTowards(_rightSpeed, forwardSpeed - yawRate * _halfTrack, pull);
                }
            }

            // Both belts run at the drive speed; without throttle it coasts down.
            float drive = throttle > 0f ? throttle * _tuning.MaxSpeedMs : throttle * _tuning.MaxReverseMs;
            if (!throttleOn)
            {
                // Without throttle, the drive speed decays from the belts' mean speed rather than
                // from any stored target.
                drive = Mathf.MoveTowards((_leftSpeed + _rightSpeed) * 0.5f, 0f, _tuning.CoastDecel * dt);
            }

            // Steer speeds up one belt and slows the other: full pivot rate at standstill,
            // no more than MaxLatAccel of sideways pull while moving.
            float turnRate = Mathf.Min(_tuning.PivotYawRate, _tuning.MaxLatAccel / Mathf.Max(0.1f, Mathf.Abs(drive)));
            // Sideways pull is speed × yaw rate, so at 10 m/s and MaxLatAccel 4 the rate is 0.4
            // rad/s; with a half track of 0.8 m each belt is offset 0.32 m/s.
            float turn = _steer * turnRate * _halfTrack;
            if (_tuning.ReverseSteerLikeCar && drive < 0f)
            {
                turn = -turn;
            }

            // Park overrides the brake; full hold makes both targets zero.
            float hold = park ? 1f : brake;
            float leftTarget = Mathf.Clamp(drive + turn, -_tuning.MaxReverseMs, _tuning.MaxSpeedMs) * (1f - hold);
            float rightTarget = Mathf.Clamp(drive - turn, -_tuning.MaxReverseMs, _tuning.MaxSpeedMs) * (1f - hold);
            _leftSpeed = MoveBelt(_leftSpeed, leftTarget, driven, hold, dt);
            _rightSpeed = MoveBelt(_rightSpeed, rightTarget, driven, hold, dt);

            // The belts still change speed in the air, but no force acts without ground contact.
            if (grounded == 0)
            {
                return;
            }

            // Traction: each grounded road wheel carries its share of the hull's weight and pulls
            // the ground under it towards its belt's speed, and sideways to rest.
            Vector3 com = hull.TransformPoint(_rb.centerOfMass);
            // Weight is split evenly over the grounded wheels, whatever their position.
            float load = _rb.mass * Gravity / grounded;
            for (int i = 0; i < _wheels.Length; i++)
            {
                if (!_wheelGrounded[i])
                {
                    continue;
                }

                Vector3 p = _wheels[i].transform.position;
                // Velocity of the contact point, including the hull's rotation.
                Vector3 pointVel = vel + Vector3.Cross(angVel, p - com);
                float slip = BeltSpeed(_wheelLeft[i]) - Vector3.Dot(pointVel, fwd);
                float side = Vector3.Dot(pointVel, right);
                // Force grows with slip up to SlipVel and then holds at grip × load; with SlipVel
                // 0.5, a slip of 0.25 gives half the grip.
                float longForce = _tuning.GripLong * load * Mathf.Clamp(slip / _tuning.SlipVel, -1f, 1f);
                float latForce = -_tuning.GripLat * load * Mathf.Clamp(side / _tuning.SlipVel, -1f, 1f);
                _rb.AddForceAtPosition(fwd * longForce + right * latForce, p, ForceMode.Force);
            }

            // Ramped in below SlipVel so the resistance fades to zero at rest instead of flipping
            // sign.
            _rb.AddForce(-fwd * (_tuning.RollingResistance * Gravity * Mathf.Clamp(forwardSpeed / _tuning.SlipVel, -1f, 1f)),
                ForceMode.Acceleration);

            // The hull's yaw is damped towards the turn the belts' speed difference gives.
            float beltYaw = (_leftSpeed - _rightSpeed) / (2f * _halfTrack);
            // Belts at 3 and 1 m/s with a half track of 0.8 m ask for 1.25 rad/s.
            _rb.AddTorque(up * ((beltYaw - yawRate) * _tuning.HullAngularDamping), ForceMode.Acceleration);
        }

        /// <summary>
        /// Moves one belt towards its target: power- and traction-limited when speeding up,
        /// ReverseDecel when driven against its motion, CoastDecel when left alone, the brakes
        /// blending in BrakeDecel.
        /// </summary>
        private float MoveBelt(float speed, float target, bool driven, float hold, float dt)
        {
            float rate;
            // Only strictly opposite signs count as reversing; a zero speed or target goes to the
            // branches below.
            if (speed * target < 0f)
            {
                rate = _tuning.ReverseDecel;
            }
            else if (Mathf.Abs(target) > Mathf.Abs(speed))
            {
                rate = DriveAccel(Mathf.Abs(speed));
            }
            else
            {
                rate = driven ? _tuning.BeltAccel : _tuning.CoastDecel;
                // The brake blends the slowing rate towards BrakeDecel.
                rate = Mathf.Lerp(rate, _tuning.BrakeDecel, hold);
            }

            return Mathf.MoveTowards(speed, target, rate * dt);
        }

        /// <summary>
        /// Acceleration the drive gives a belt at this speed, per kg of hull: power over speed
        /// (boosted at the low end), at most what traction holds, less rolling resistance,
        /// capped at BeltAccel.
        /// </summary>
        private float DriveAccel(float speed)
        {
            float lowEnd = Mathf.Lerp(_tuning.LowEndPowerMult, 1f, Mathf.InverseLerp(0f, _tuning.LowEndUntilMs, speed));
            // Speed is floored at 1 m/s so power over speed stays finite near standstill.
            float power = _tuning.PowerPerKg * lowEnd / Mathf.Max(1f, speed);
            float traction = _tuning.TractionCoef * Gravity;
            float accel = Mathf.Min(power, traction) - _tuning.RollingResistance * Gravity;
            // Never negative, so the drive never slows a belt it is speeding up.
            return Mathf.Clamp(accel, 0f, _tuning.BeltAccel);
        }
    }
}
