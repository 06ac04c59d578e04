// Stand-in for Unity's WheelCollider and its structs (not the real engine): it holds what is set; the ground
// under it is found by a ray down from its centre (suspension travel + radius). No tyre or suspension forces.
using System;

namespace UnityEngine
{
    public struct JointSpring
    {
        public float spring;
        public float damper;
        public float targetPosition;
    }

    public struct WheelFrictionCurve
    {
        public float extremumSlip { get; set; }
        public float extremumValue { get; set; }
        public float asymptoteSlip { get; set; }
        public float asymptoteValue { get; set; }
        public float stiffness { get; set; }
    }

    public struct WheelHit
    {
        public Vector3 point { get; set; }
        public Vector3 normal { get; set; }
        public Collider collider { get; set; }
    }

    public class WheelCollider : Collider
    {
        public float motorTorque { get; set; }
        public float brakeTorque { get; set; }
        public float steerAngle { get; set; }
        public float radius { get; set; } = 0.5f;
        public float suspensionDistance { get; set; } = 0.3f;
        public JointSpring suspensionSpring { get; set; }
        public WheelFrictionCurve forwardFriction { get; set; }
        public WheelFrictionCurve sidewaysFriction { get; set; }
        public float mass { get; set; } = 20f;
        public float wheelDampingRate { get; set; } = 0.25f;
        public float forceAppPointDistance { get; set; }

        private float _substepSpeedThreshold;
        private int _substepsBelow, _substepsAbove;

        public void ConfigureVehicleSubsteps(float speedThreshold, int stepsBelowThreshold, int stepsAboveThreshold)
        {
            _substepSpeedThreshold = speedThreshold;
            _substepsBelow = stepsBelowThreshold;
            _substepsAbove = stepsAboveThreshold;
        }

        public bool isGrounded => Ground(out _);

        public bool GetGroundHit(out WheelHit hit)
        {
            bool grounded = Ground(out RaycastHit h);
            hit = grounded ? new WheelHit { point = h.point, normal = h.normal, collider = h.collider } : default;
            return grounded;
        }

        // The centre lowered to the ground contact, within the suspension travel; the rotation turned by steerAngle.
        public void GetWorldPose(out Vector3 pos, out Quaternion quat)
        {
            float travel = Ground(out RaycastHit h) ? Mathf.Clamp(h.distance - radius, 0f, suspensionDistance) : suspensionDistance;
            pos = transform.position - transform.up * travel;
            quat = transform.rotation * Quaternion.AngleAxis(steerAngle, Vector3.up);
        }

        // Down the wheel's own -up, leaving out its own vehicle (root) and colliders IgnoreCollision'd with it.
        private bool Ground(out RaycastHit hit)
        {
            hit = default;
            if (!enabled || !gameObject.activeInHierarchy) return false;
            Transform root = transform.root;
            var hits = Physics.Cast(transform.position, -transform.up, 0f, suspensionDistance + radius, ~0,
                QueryTriggerInteraction.Ignore, false, c => c.transform.root == root || Physics.IsIgnored(this, c));
            if (hits.Count == 0) return false;
            hit = hits[0];
            return true;
        }

        internal override Bounds WorldBounds() => new Bounds(transform.position, Vector3.one * (2f * radius));
    }
}
