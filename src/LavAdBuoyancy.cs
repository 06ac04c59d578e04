/*
 * Adds water physics to an amphibious vehicle body while swim mode is armed. Initialize finds a
 * keel height, first from the wheel colliders and then from a hull measurement, and
 * TryGetSwimWater samples the water surface at that keel point. On the simulating peer, each
 * physics step either resets to land behaviour or, in water, softens the suspension, lifts four
 * hull corners, offsets most of gravity, damps drift and yaw, levels the hull and applies jet
 * thrust and steering. After 0.7 seconds out of water, swim mode disarms itself, and in online
 * sessions changes to the armed state are broadcast.
 */
using UnityEngine;

namespace HmmwvMod;

/// <summary>
/// LAV-AD amphibious hull: off by default so it drives and climbs like a Humvee.
/// Swim mode can be switched on in water (jet-float mode, damped roll).
/// </summary>
internal class LavAdBuoyancy : MonoBehaviour
{
    private HumveeVehicleController _controller;
    private Rigidbody _rb;
    private float _localBottomY;
    private float _drySeconds;
    /// <summary>
    /// True while the suspension is softened; SetWheelsSoft uses it to act only when the state
    /// actually changes.
    /// </summary>
    private bool _wheelsSoftened;
    /// <summary>
    /// Original spring value for each wheel, captured the first time the wheels are softened and
    /// reused for every restore.
    /// </summary>
    private float[] _wheelSpringSaved;
    private float[] _wheelDamperSaved;

    internal bool SwimArmed { get; private set; }

    internal bool IsFloating { get; private set; }

    internal void Initialize(HumveeVehicleController controller, Transform visual)
    {
        _controller = controller;
        _rb = GetComponent<Rigidbody>();

        // Keel height comes first from the wheel contact level, then from the measured hull
        // bottom, and otherwise defaults to 0.4 m below the origin.
        if (!TryKeelFromWheels(out _localBottomY))
        {
            if (!TryHullBottom(visual, out _localBottomY))
            {
                _localBottomY = -0.4f;
            }
        }

        Plugin.Log.LogInfo($"LAV-AD buoyancy keel localY={_localBottomY:F2}");
    }

    /// <summary>Toggle swim mode (must be in water to turn on).</summary>
    internal void ToggleSwimArmed()
    {
        if (SwimArmed)
        {
            SetSwimArmed(false);
        }
        else
        {
            // Only arming needs water; disarming is always allowed.
            if (!IsInSwimWater())
            {
                HumveeHud.Center("Swim — only in water");
                return;
            }

            SetSwimArmed(true);
        }

        HumveeHud.Center(SwimArmed
            ? "Swim ON — waterjets, WASD paddle, [Z] off"
            : "Swim OFF");

        if (HumveeNet.IsOnlineSession() && _controller != null)
        {
            HumveeMultiplayer.Instance?.BroadcastEvent(_controller.OwnerId,
                SwimArmed ? HumveeNetEvent.SwimOn : HumveeNetEvent.SwimOff);
        }
    }

    internal bool IsInSwimWater()
    {
        return TryGetSwimWater(out _, out _);
    }

    internal bool TryGetSwimWater(out float waterY, out Vector3 sample)
    {
        // The sample point is the keel directly below the body origin, transformed to world space,
        // so it follows the hull's tilt.
        sample = transform.TransformPoint(new Vector3(0f, _localBottomY, 0f));
        waterY = 0f;
        if (!HumveeWheelEffects.TryGetCalmSurface(sample, out waterY, out _))
        {
            return false;
        }

        // Water counts when its surface is no more than SwimWaterReach below the keel; a surface
        // above the keel always passes.
        return waterY >= sample.y - LavAdConfig.SwimWaterReach;
    }

    internal void SetSwimArmed(bool on)
    {
        SwimArmed = on;
        // Disarming clears the floating state and restores the wheels immediately instead of
        // waiting for the next physics step.
        if (!on)
        {
            IsFloating = false;
            SetWheelsSoft(false);
            if (_controller != null)
            {
                _controller.AmphibiousWaterborne = false;
            }
        }
    }

    private void FixedUpdate()
    {
        if (_controller == null || _rb == null)
        {
            return;
        }

        // In online sessions only the peer that simulates this vehicle applies these forces, so
        // other copies do not add them a second time.
        if (HumveeNet.IsOnlineSession())
        {
            var netSync = GetComponent<HumveeNetworkSync>();
            if (netSync != null && !netSync.IsSimAuthority())
            {
                return;
            }
        }

        if (!SwimArmed)
        {
            IsFloating = false;
            _controller.AmphibiousWaterborne = false;
            SetWheelsSoft(false);
            _drySeconds = 0f;
            return;
        }

        if (!TryGetSwimWater(out float waterY, out _))
        {
            IsFloating = false;
            _controller.AmphibiousWaterborne = false;
            SetWheelsSoft(false);
            _drySeconds += Time.fixedDeltaTime;
            // Brief dry samples, such as over a wave trough, are tolerated; 0.7 s of continuous
            // dry steps (35 steps at a 0.02 s fixed step) disarms swim mode.
            if (_drySeconds >= 0.7f)
            {
                SetSwimArmed(false);
                if (HumveeNet.IsOnlineSession() && _controller != null)
                {
                    HumveeMultiplayer.Instance?.BroadcastEvent(_controller.OwnerId, HumveeNetEvent.SwimOff);
                }
            }
            return;
        }

        _drySeconds = 0f;
        IsFloating = true;
        _controller.AmphibiousWaterborne = true;
        SetWheelsSoft(true);

        ApplyCornerBuoyancy(waterY);

        // Partial gravity offset so the hull rides the water.
        _rb.AddForce(-Physics.gravity * _rb.mass * 0.85f, ForceMode.Force);

        // Planar drag in water.
        var vel = _rb.linearVelocity;
        var planarVel = new Vector3(vel.x, 0f, vel.z);
        _rb.AddForce(-planarVel * LavAdConfig.FloatWaterDrag, ForceMode.Acceleration);

        // Steer angle is scaled against 22 and clamped, e.g. 11 becomes 0.5; yaw damping is weaker
        // while steering, so turns are not cancelled out.
        float steer = Mathf.Clamp(_controller.CurrentSteerAngle / 22f, -1f, 1f);
        float angDamp = Mathf.Abs(steer) > 0.08f ? 3.4f : 5.2f;
        var yawRate = Vector3.Project(_rb.angularVelocity, transform.up);
        _rb.AddTorque(-yawRate * angDamp, ForceMode.Acceleration);
        if (yawRate.magnitude > LavAdConfig.WaterMaxYaw)
        {
            // Replaces only the yaw component with one of length WaterMaxYaw, leaving pitch and
            // roll spin unchanged.
            _rb.angularVelocity = _rb.angularVelocity - yawRate + yawRate.normalized * LavAdConfig.WaterMaxYaw;
        }

        // The cross product of the hull's up and world up gives the axis that rotates the hull
        // back upright; it is skipped when the hull is nearly level, to avoid normalising a
        // near-zero vector.
        var upCorrect = Vector3.Cross(transform.up, Vector3.up);
        if (upCorrect.sqrMagnitude > 0.000001f)
        {
            _rb.AddTorque(upCorrect.normalized * LavAdConfig.FloatLevelAccel, ForceMode.Acceleration);
        }

        // Buoyancy, drag and levelling still apply with the engine off or the parking brake on;
        // only thrust and steering stop.
        if (!_controller.EngineOn || _controller.ParkingBrake)
        {
            return;
        }

        float throttle = _controller.Throttle;
        float forwardSpeed = Vector3.Dot(vel, transform.forward);

        // Waterjets: forward up to 12 km/h, reverse up to 7.2 km/h.
        if (Mathf.Abs(throttle) > 0.02f)
        {
            bool forwardCapped = throttle > 0f &&
                                 forwardSpeed > LavAdConfig.WaterMaxSpeedMs;
            bool reverseCapped = throttle < 0f &&
                                 forwardSpeed < -(7.2f / 3.6f);
            if (!forwardCapped && !reverseCapped)
            {
                const float jetPower = LavAdConfig.WaterThrust;
                _rb.AddForce(transform.forward * (jetPower * throttle), ForceMode.Force);
            }
        }

        if (Mathf.Abs(steer) > 0.04f)
        {
            _rb.AddTorque(transform.up * (steer * LavAdConfig.WaterTurnTorque), ForceMode.Force);
            // A sideways force 2.4 m behind the origin adds to the turn torque by pushing the
            // stern toward the side opposite the steer direction.
            var jetRear = transform.TransformPoint(new Vector3(0f, 0f, -2.4f));
            _rb.AddForceAtPosition(-transform.right * (steer * LavAdConfig.WaterSteerForce), jetRear, ForceMode.Force);
        }
    }

    /// <summary>Soft per-corner lift — keeps chassis off the bottom; normal swell rides (not glued to surface).</summary>
    private void ApplyCornerBuoyancy(float waterY)
    {
        // Fixed corner layout at keel height: 1.15 m to each side, with front corners 0.42 and
        // rear corners 0.55 of the 2.35 length from the origin.
        float halfWidth = 1.15f;
        float length = 2.35f;
        var corners = new[]
        {
            new Vector3(-halfWidth, _localBottomY, length * 0.42f),
            new Vector3(halfWidth, _localBottomY, length * 0.42f),
            new Vector3(-halfWidth, _localBottomY, -length * 0.55f),
            new Vector3(halfWidth, _localBottomY, -length * 0.55f)
        };

        float vy = _rb.linearVelocity.y;
        // Keep normal swell, but bleed a little energy if we bounce on a wave crest.
        const float ImpactShock = 3300f;

        for (int i = 0; i < corners.Length; i++)
        {
            Vector3 point = transform.TransformPoint(corners[i]);
            float surface = waterY;
            // Each corner samples its own surface when it can, falling back to the keel sample, so
            // the hull can pitch and roll with the water.
            if (HumveeWheelEffects.TryGetCalmSurface(point, out float sampled, out _))
            {
                surface = sampled;
            }

            // Lift grows with how far the corner sits below a level 0.62 m under the surface.
            float depth = (surface - LavAdConfig.FloatDraft) - point.y;
            // Vertical speed damps the lift: 0.1 m of depth at rest gives 1568, and sinking at 0.5
            // m/s adds 1650 more; the clamp keeps each corner between -5.5 and 6.5 times the body
            // mass.
            float lift = depth * 15680f - vy * ImpactShock;
            float maxLift = _rb.mass * 6.5f;
            lift = Mathf.Clamp(lift, -_rb.mass * 5.5f, maxLift);
            _rb.AddForceAtPosition(Vector3.up * lift, point, ForceMode.Force);
        }
    }

    private void SetWheelsSoft(bool soft)
    {
        if (_wheelsSoftened == soft)
        {
            return;
        }

        var wheels = _controller != null ? _controller.WheelColliders : null;
        if (wheels == null)
        {
            return;
        }

        // Originals are saved only on the first softening, so a later restore never reads values
        // that were already softened.
        if (soft && _wheelSpringSaved == null)
        {
            _wheelSpringSaved = new float[wheels.Length];
            _wheelDamperSaved = new float[wheels.Length];
            for (int i = 0; i < wheels.Length; i++)
            {
                if (wheels[i] == null)
                {
                    continue;
                }

                var spring = wheels[i].suspensionSpring;
                _wheelSpringSaved[i] = spring.spring;
                _wheelDamperSaved[i] = spring.damper;
            }
        }

        if (_wheelSpringSaved == null)
        {
            return;
        }

        for (int i = 0; i < wheels.Length && i < _wheelSpringSaved.Length; i++)
        {
            if (wheels[i] == null)
            {
                continue;
            }

            var spring = wheels[i].suspensionSpring;
            // Softened suspension keeps 12% of the spring and 30% of the damper, e.g. a spring of
            // 35000 becomes 4200.
            spring.spring = soft ? _wheelSpringSaved[i] * 0.12f : _wheelSpringSaved[i];
            spring.damper = soft ? _wheelDamperSaved[i] * 0.3f : _wheelDamperSaved[i];
            wheels[i].suspensionSpring = spring;
        }

        _wheelsSoftened = soft;
    }

    private bool TryKeelFromWheels(out float localY)
    {
        localY = 0f;
        if (_controller == null)
        {
            return false;
        }

        var wheels = _controller.WheelColliders;
        if (wheels == null || wheels.Length == 0)
        {
            return false;
        }

        float sum = 0f;
        int n = 0;
        foreach (var wc in wheels)
        {
            if (wc == null)
            {
                continue;
            }

            var wheelLocal = transform.InverseTransformPoint(wc.transform.position);
            // Each wheel contributes the height of its centre minus its radius, which is the
            // bottom of the wheel; e.g. centres at -0.3 with radius 0.45 give a keel of -0.75.
            sum += wheelLocal.y - wc.radius;
            n++;
        }

        if (n == 0)
        {
            return false;
        }

        localY = sum / n;
        return true;
    }

    private bool TryHullBottom(Transform visual, out float localY)
    {
        localY = 0f;
        if (visual == null)
        {
            return false;
        }

        if (!HumveeHullMeasure.TryMeasure(transform, visual, "lav-ad", out var grid))
        {
            return false;
        }

        localY = grid.BottomLocalY;
        return true;
    }
}
