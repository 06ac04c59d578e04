using UnityEngine;

namespace HmmwvMod
{
    /// <summary>
    /// Turns the road wheels baked into one mesh: each assigned vertex is rotated about its
    /// wheel centre (mesh space) at the belt speed of that wheel's side.
    /// </summary>
    internal class TrackInPlaceSpin : MonoBehaviour
    {
        private Mesh _mesh;
        private Vector3[] _baseVerts;
        private Vector3[] _workVerts;
        private Vector3[] _centers;
        private float[] _radii;
        private int[] _assign;
        private Vector3 _axis;
        private bool[] _wheelLeft;
        private float[] _angles;
        private Quaternion[] _spins;
        private HumveeVehicleController _controller;

        internal void Init(Mesh mesh, Vector3[] verts, Vector3[] centers, float[] radii, int[] assign,
            Vector3 axis, bool left, bool[] perWheelLeft)
        {
            _mesh = mesh;
            _baseVerts = verts;
            // Separate output buffer: every frame rotates from the untouched base pose, so
            // rounding never builds up in the vertices.
            _workVerts = new Vector3[verts.Length];
            _centers = centers;
            _radii = radii;
            _assign = assign;
            _axis = axis;
            _wheelLeft = new bool[centers.Length];
            for (int w = 0; w < centers.Length; w++)
                _wheelLeft[w] = perWheelLeft != null ? perWheelLeft[w] : left;
            _angles = new float[centers.Length];
            _spins = new Quaternion[centers.Length];
            _controller = GetComponentInParent<HumveeVehicleController>();
        }

        private void LateUpdate()
        {
            // Looked up again each frame because Init can run before this object sits under the
            // controller.
            if (_controller == null) _controller = GetComponentInParent<HumveeVehicleController>();
            if (_controller == null) return;
            float vL = _controller.TrackSideLinearSpeed(true);
            float vR = _controller.TrackSideLinearSpeed(false);
            // Belts at rest: the wheels keep their last pose.
            if (vL == 0f && vR == 0f) return;
            float dt = Time.deltaTime;
            for (int w = 0; w < _angles.Length; w++)
            {
                float v = _wheelLeft[w] ? vL : vR;
                // Same direction as the tread scroll: moving forward rolls the wheel forward.
                _angles[w] = (_angles[w] - v * dt / _radii[w] * Mathf.Rad2Deg) % 360f;
                _spins[w] = Quaternion.AngleAxis(_angles[w], _axis);
            }
            for (int i = 0; i < _baseVerts.Length; i++)
            {
                int w = _assign[i];
                // Index -1 leaves a vertex at its base position; any other index must be below
                // centers.Length.
                _workVerts[i] = w < 0 ? _baseVerts[i] : _centers[w] + _spins[w] * (_baseVerts[i] - _centers[w]);
            }
            _mesh.vertices = _workVerts;
        }
    }
}
