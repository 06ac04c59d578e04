using UnityEngine;

namespace HmmwvMod
{
    /// <summary>
    /// Spins one road-wheel disc about its axle at the belt speed of its side.
    /// </summary>
    internal class TrackDiscSpin : MonoBehaviour
    {
        private bool _left;
        private float _radius;
        private Vector3 _axis;
        private float _angle;
        private Quaternion _restLocalRot;
        private HumveeVehicleController _controller;

        internal void Init(bool left, float radius, Vector3 axis)
        {
            _left = left;
            _radius = radius;
            _axis = axis;
            // Captured at Init so the spin is applied on top of the disc's posed rotation; call
            // Init only after the disc is placed.
            _restLocalRot = transform.localRotation;
            _controller = GetComponentInParent<HumveeVehicleController>();
        }

        private void LateUpdate()
        {
            // Retried every frame, so the disc stays still until a controller is found above it.
            if (_controller == null) _controller = GetComponentInParent<HumveeVehicleController>();
            if (_controller == null) return;
            // At 2 m/s, radius 0.4 m and a 0.02 s frame the disc turns 0.1 rad, about 5.7°.
            float v = _controller.TrackSideLinearSpeed(_left);
            // Same direction as the tread scroll: moving forward rolls the disc forward.
            _angle = (_angle - v * Time.deltaTime / _radius * Mathf.Rad2Deg) % 360f;
            transform.localRotation = _restLocalRot * Quaternion.AngleAxis(_angle, _axis);
        }
    }
}
