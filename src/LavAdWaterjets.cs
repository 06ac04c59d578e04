/*
 * Spins the vehicle's own waterjet fans by rewriting the vertices of a cloned hull mesh every
 * frame. Initialize first destroys any previously generated screw, fan or jet objects. It then
 * finds the node named "Object_25" and passes it to BindNativeFans. That method splits the largest
 * mesh under the node into connected vertex islands, keeps the small ones near the stern and off
 * the centreline, and groups them around one hub per side. Binding stores a fan index for each
 * vertex, one pivot per fan and a spin axis, and LateUpdate reads them. Until binding succeeds,
 * the null check on _mesh makes LateUpdate do nothing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Logging;
using UnityEngine;
using UnityEngine.Networking;
using HarmonyLib;

namespace HmmwvMod
{
    internal class LavAdWaterjets : MonoBehaviour
    {
        private LavAdBuoyancy _buoyancy;
        private HumveeVehicleController _controller;
        /// <summary>
        /// One connected group of vertices: root is its union-find root, center is the mean of its
        /// vehicle-local positions, and size is its bounding-box extent in that space.
        /// </summary>
        private struct Island
        {
            internal int root;
            internal List<int> verts;
            internal Vector3 center;
            internal Vector3 size;
        }
        private Mesh _mesh;
        /// <summary>
        /// _base holds the clone's rest vertices and _work the per-frame output, with _normals and
        /// _workN as their normal counterparts. _center holds one pivot per live fan, in mesh
        /// space, so it matches _base.
        /// </summary>
        private Vector3[] _base, _work, _normals, _workN, _center;
        /// <summary>
        /// Maps each vertex to a live fan index (0 or 1), or to -1 for vertices that never move.
        /// </summary>
        private int[] _fanOfVert;
        /// <summary>
        /// Accumulated rotation per fan in degrees. Each frame rotates from the rest pose by this
        /// total, so rounding error never builds up in the vertices.
        /// </summary>
        private float[] _angle;
        /// <summary>
        /// Current spin rate in degrees per second, ramped toward the target rather than set
        /// directly.
        /// </summary>
        private float _spin;
        /// <summary>
        /// Spin axis in the mesh transform's local space; it is only replaced when binding
        /// succeeds.
        /// </summary>
        private Vector3 _axis = Vector3.forward;

        /// <summary>
        /// Strips generated objects from both the controller root (or this transform when there is
        /// no controller) and the visual. It looks for Object_25 under the visual first and falls
        /// back to the root.
        /// </summary>
        internal void Initialize(HumveeVehicleController controller, Transform visual)
        {
            _controller = controller;
            _buoyancy = GetComponent<LavAdBuoyancy>();
            Transform root = controller != null ? controller.transform : transform;
            StripFakes(root);
            StripFakes(visual);
            Transform node = visual != null ? LavAdVehicleSetup.FindChildByName(visual, "Object_25") : null;
            if (node == null) node = LavAdVehicleSetup.FindChildByName(root, "Object_25");
            if (!BindNativeFans(node, root))
                Plugin.Log.LogWarning("LAV-AD: native Object_25 fans not found — no overlay fallback.");
        }

        private void LateUpdate()
        {
            if (_mesh == null || _base == null || _center == null || _center.Length == 0) return;
            // Fetched again here so that a buoyancy component added after Initialize is still
            // found.
            if (_buoyancy == null) _buoyancy = GetComponent<LavAdBuoyancy>();
            // && binds tighter than ||, so water is true when buoyancy is armed or floating, or
            // when the controller reports it is waterborne.
            bool water = _buoyancy != null && (_buoyancy.SwimArmed || _buoyancy.IsFloating) ||
                         _controller != null && _controller.AmphibiousWaterborne;
            float target = water ? LavAdConfig.WaterjetSpinDegPerSec : 0f;
            // The rate changes by at most 2400 deg/s each second, both spinning up and spinning
            // down. For example, a target of 1200 deg/s is reached from rest in 0.5 s.
            _spin = Mathf.MoveTowards(_spin, target, Time.deltaTime * 2400f);
            // Below 1 deg/s the mesh is left in its last posed state rather than reset to rest.
            if (Mathf.Abs(_spin) < 1f) return;
            float delta = _spin * Time.deltaTime;
            Quaternion[] rot = new Quaternion[_center.Length];
            for (int f = 0; f < _center.Length; f++)
            {
                // Fan 0 turns positive and the other turns negative, so two fans counter-rotate. A
                // single surviving fan is always index 0 and turns positive, whichever side it
                // came from.
                float sign = f == 0 ? 1f : -1f;
                _angle[f] += delta * sign;
                rot[f] = Quaternion.AngleAxis(_angle[f], _axis);
            }
            int n = _base.Length;
            // Normals are only rotated when there is one normal per vertex; otherwise the mesh
            // keeps its existing normals.
            bool useN = _normals != null && _workN != null && _normals.Length == n;
            for (int v = 0; v < n; v++)
            {
                int f = _fanOfVert[v];
                if (f < 0)
                {
                    _work[v] = _base[v];
                    if (useN) _workN[v] = _normals[v];
                    continue;
                }
                // Subtracting the center, rotating the offset and adding the center back spins the
                // vertex about its fan's own pivot instead of the mesh origin.
                _work[v] = _center[f] + rot[f] * (_base[v] - _center[f]);
                if (useN) _workN[v] = rot[f] * _normals[v];
            }
            _mesh.vertices = _work;
            if (useN) _mesh.normals = _workN;
        }

        /// <summary>
        /// Searches root and all its descendants, including inactive ones, so root itself is
        /// destroyed if its name matches. Destroy is deferred to the end of the frame.
        /// </summary>
        private static void StripFakes(Transform root)
        {
            if (root == null) return;
            foreach (Transform t in root.GetComponentsInChildren<Transform>(true))
            {
                if (t == null) continue;
                string name = t.name;
                if (name.StartsWith("lavad_transom_screw") ||
                    name.StartsWith("lavad_transom_fan") ||
                    name.StartsWith("lavad_jet_spin") ||
                    name.StartsWith("lavad_obj25_fan_") ||
                    name.StartsWith("lavad_jet_tex_"))
                    UnityEngine.Object.Destroy(t.gameObject);
            }
        }

        private bool BindNativeFans(Transform hull, Transform vehicle)
        {
            if (hull == null || vehicle == null) return false;
            // Only the MeshFilter with the most vertices under hull is considered.
            MeshFilter mf = BestMesh(hull);
            if (mf == null || mf.sharedMesh == null) return false;
            Mesh source = mf.sharedMesh;
            // Vertex and triangle data can only be read from a mesh marked readable.
            if (!source.isReadable)
            {
                Plugin.Log.LogWarning("LAV-AD: Object_25 mesh is not readable — cannot spin native fans.");
                return false;
            }
            Vector3[] v0 = source.vertices;
            int[] tri = source.triangles;
            // Requires at least 50 vertices and at least three triangles (9 indices).
            if (v0 == null || tri == null || v0.Length < 50 || tri.Length < 9) return false;
            Transform meshT = mf.transform;
            Vector3[] local = new Vector3[v0.Length];
            float minZ = float.MaxValue, maxZ = float.MinValue;
            for (int i = 0; i < v0.Length; i++)
            {
                // Vertices are converted to vehicle-local space, so x measures distance from the
                // centreline and z runs along the length. minZ is the rearmost point.
                local[i] = vehicle.InverseTransformPoint(meshT.TransformPoint(v0[i]));
                minZ = Mathf.Min(minZ, local[i].z);
                maxZ = Mathf.Max(maxZ, local[i].z);
            }

            // Union-find forest in which each vertex starts as its own set.
            int[] parent = new int[v0.Length];
            for (int i = 0; i < parent.Length; i++) parent[i] = i;
            // Welds vertices that share a 0.0015 grid cell, so duplicated seam vertices join a
            // single island.
            WeldNearby(parent, local, 0.0015f);
            // Uniting the three corners of each triangle merges every connected surface into one
            // set. An incomplete trailing triple is ignored.
            for (int t = 0; t + 2 < tri.Length; t += 3)
            {
                Union(parent, tri[t], tri[t + 1]);
                Union(parent, tri[t + 1], tri[t + 2]);
            }

            Dictionary<int, List<int>> islands = new Dictionary<int, List<int>>();
            for (int i = 0; i < v0.Length; i++)
            {
                int root = Find(parent, i);
                List<int> list;
                if (!islands.TryGetValue(root, out list))
                {
                    list = new List<int>();
                    islands[root] = list;
                }
                list.Add(i);
            }

            // Keeps islands whose center lies no further forward than WaterjetRearDepth from the
            // rearmost point, and no more than 0.341 from a hub in x-y.
            float sternZ = minZ + LavAdConfig.WaterjetRearDepth;
            float maxHubDistSq = 0.341f * 0.341f;
            List<Island> compact = new List<Island>();
            foreach (KeyValuePair<int, List<int>> kv in islands)
            {
                List<int> verts = kv.Value;
                // An island is dropped if it has fewer than 8 vertices, is wider than 0.62 on any
                // axis, sits forward of sternZ, or lies within 0.12 of the centreline. For
                // example, an island measuring (0.3, 0.3, 0.1) at x = 0.5 passes the size and side
                // tests.
                if (verts.Count < 8) continue;
                Vector3 vmin = new Vector3(float.MaxValue, float.MaxValue, float.MaxValue);
                Vector3 vmax = new Vector3(float.MinValue, float.MinValue, float.MinValue);
                Vector3 sum = Vector3.zero;
                for (int i = 0; i < verts.Count; i++)
                {
                    int vi = verts[i];
                    Vector3 p = local[vi];
                    vmin = Vector3.Min(vmin, p);
                    vmax = Vector3.Max(vmax, p);
                    sum += p;
                }
                Vector3 sz = vmax - vmin;
                if (Mathf.Max(sz.x, Mathf.Max(sz.y, sz.z)) > 0.62f) continue;
                Vector3 center = sum / verts.Count;
                if (center.z > sternZ || Mathf.Abs(center.x) < 0.12f) continue;
                compact.Add(new Island { root = kv.Key, verts = verts, center = center, size = sz });
            }

            // One hub per side; each compact island close to a hub joins the nearest one.
            int hubL = BestHub(compact, true);
            int hubR = BestHub(compact, false);
            if (hubL < 0 && hubR < 0) return false;
            Dictionary<int, int> rootFan = new Dictionary<int, int>();
            int fanLeft = 0, fanRight = 0;
            // Each compact island joins the nearer hub whose x-y distance is under 0.341 and whose
            // z gap is under 0.28. On an exact tie the left hub wins, because the right hub needs
            // a strictly smaller distance. Each hub joins itself at distance 0.
            for (int i = 0; i < compact.Count; i++)
            {
                Vector3 center = compact[i].center;
                float best = maxHubDistSq;
                int fanIndex = -1;
                if (hubL >= 0)
                {
                    float q = XySq(center, compact[hubL].center);
                    float dz = Mathf.Abs(center.z - compact[hubL].center.z);
                    if (q < best && dz < 0.28f) { best = q; fanIndex = 0; }
                }
                if (hubR >= 0)
                {
                    float q = XySq(center, compact[hubR].center);
                    float dz = Mathf.Abs(center.z - compact[hubR].center.z);
                    if (q < best && dz < 0.28f) { best = q; fanIndex = 1; }
                }
                if (fanIndex < 0) continue;
                rootFan[compact[i].root] = fanIndex;
                if (fanIndex == 0) fanLeft += compact[i].verts.Count; else fanRight += compact[i].verts.Count;
            }
            // At least one side must gather 24 or more vertices.
            if (fanLeft < 24 && fanRight < 24) return false;

            int[] fanOfVert = new int[v0.Length];
            for (int i = 0; i < fanOfVert.Length; i++) fanOfVert[i] = -1;
            int assignedLeft = 0, assignedRight = 0;
            for (int i = 0; i < v0.Length; i++)
            {
                int root = Find(parent, i);
                int fan;
                if (!rootFan.TryGetValue(root, out fan)) continue;
                fanOfVert[i] = fan;
                if (fan == 0) assignedLeft++; else assignedRight++;
            }
            if ((assignedLeft >= 24 ? 1 : 0) + (assignedRight >= 24 ? 1 : 0) == 0) return false;

            // Renumbers the fans so the live ones are contiguous, and sends a side with fewer than
            // 24 vertices to -1. For example, left 10 and right 40 gives remap {-1, 0} and
            // liveFans 1, and the left vertices are released.
            int[] remap = new int[] { assignedLeft >= 24 ? 0 : -1, assignedRight >= 24 ? (assignedLeft >= 24 ? 1 : 0) : -1 };
            int liveFans = (assignedLeft >= 24 ? 1 : 0) + (assignedRight >= 24 ? 1 : 0);
            Vector3[] sum2 = new Vector3[liveFans];
            int[] count2 = new int[liveFans];
            for (int i = 0; i < v0.Length; i++)
            {
                int fan = fanOfVert[i];
                if (fan < 0) continue;
                int mapped = remap[fan];
                if (mapped < 0) { fanOfVert[i] = -1; continue; }
                fanOfVert[i] = mapped;
                // Pivots are averaged from raw mesh-space vertices, the same space LateUpdate
                // rotates in.
                sum2[mapped] += v0[i];
                count2[mapped]++;
            }
            Vector3[] center2 = new Vector3[liveFans];
            for (int f = 0; f < liveFans; f++)
                center2[f] = count2[f] > 0 ? sum2[f] / count2[f] : Vector3.zero;

            // The mesh is cloned so the shared source asset is never modified. MarkDynamic tells
            // the engine the vertices will be rewritten often.
            Mesh clone = UnityEngine.Object.Instantiate(source);
            clone.name = source.name + "_fanspin";
            clone.MarkDynamic();
            mf.sharedMesh = clone;
            _mesh = clone;
            _base = clone.vertices;
            _work = new Vector3[_base.Length];
            Array.Copy(_base, _work, _base.Length);
            _normals = clone.normals;
            if (_normals != null && _normals.Length == _base.Length)
            {
                _workN = new Vector3[_normals.Length];
                Array.Copy(_normals, _workN, _normals.Length);
            }
            _center = center2;
            _fanOfVert = fanOfVert;
            _angle = new float[liveFans];

            // The axis is the vehicle's backward direction expressed in the mesh's local space. If
            // it is near zero length, it falls back to forward before normalising.
            _axis = meshT.InverseTransformDirection(-vehicle.forward);
            if (_axis.sqrMagnitude < 0.01f) _axis = Vector3.forward;
            _axis.Normalize();
            Plugin.Log.LogInfo("LAV-AD Object_25 native fans=" + liveFans + " verts L=" + assignedLeft + " R=" + assignedRight +
                               " compact=" + compact.Count + " axis=" + _axis);
            return true;
        }

        /// <summary>
        /// Returns the MeshFilter with the highest vertex count among hull and its descendants,
        /// including inactive ones. Ties keep the first one found, and the result is null if there
        /// are no meshes.
        /// </summary>
        private static MeshFilter BestMesh(Transform hull)
        {
            MeshFilter best = null;
            int bestCount = 0;
            foreach (MeshFilter f in hull.GetComponentsInChildren<MeshFilter>(true))
            {
                if (f == null || f.sharedMesh == null) continue;
                int c = f.sharedMesh.vertexCount;
                if (c <= bestCount) continue;
                bestCount = c;
                best = f;
            }
            return best;
        }

        /// <summary>
        /// Considers only islands on the requested side, where x &lt; 0 means left. It picks the
        /// island with the most vertices and breaks ties by x-y roundness (minor over major
        /// extent). For example, a size of (0.3, 0.2) scores 0.667. It returns -1 if that side has
        /// no islands.
        /// </summary>
        private static int BestHub(List<Island> compact, bool left)
        {
            int best = -1, bestCount = 0;
            float bestCircle = 0f;
            for (int i = 0; i < compact.Count; i++)
            {
                if ((compact[i].center.x < 0f) != left) continue;
                Vector3 sz = compact[i].size;
                float major = Mathf.Max(sz.x, sz.y);
                float minor = Mathf.Min(sz.x, sz.y);
                float circle = major > 0.001f ? minor / major : 0f;
                int n = compact[i].verts.Count;
                if (n > bestCount || (n == bestCount && circle > bestCircle))
                {
                    best = i; bestCount = n; bestCircle = circle;
                }
            }
            return best;
        }

        /// <summary>
        /// Squared distance in x and y only; z is checked separately by the caller.
        /// </summary>
        private static float XySq(Vector3 a, Vector3 b)
        {
            float dx = a.x - b.x, dy = a.y - b.y;
            return dx * dx + dy * dy;
        }

        /// <summary>
        /// Snaps positions to a grid with cells eps wide (at least 0.0005); the first vertex in
        /// each cell is that cell's representative. For example, eps 0.0015 gives a scale of about
        /// 666.7. Two points 0.0004 apart can still land in different cells when a rounding
        /// boundary falls between them.
        /// </summary>
        private static void WeldNearby(int[] parent, Vector3[] local, float eps)
        {
            float scale = 1f / Mathf.Max(0.0005f, eps);
            Dictionary<Vector3Int, int> grid = new Dictionary<Vector3Int, int>(local.Length);
            for (int i = 0; i < local.Length; i++)
            {
                Vector3 p = local[i];
                Vector3Int key = new Vector3Int(Mathf.RoundToInt(p.x * scale), Mathf.RoundToInt(p.y * scale), Mathf.RoundToInt(p.z * scale));
                int other;
                if (grid.TryGetValue(key, out other)) Union(parent, i, other);
                else grid[key] = i;
            }
        }
        /// <summary>
        /// Walks up to the root, then points every node on the path directly at the root so later
        /// lookups are shorter.
        /// </summary>
        private static int Find(int[] parent, int value)
        {
            int root = value;
            while (parent[root] != root) root = parent[root];
            while (parent[value] != value)
            {
                int next = parent[value];
                parent[value] = root;
                value = next;
            }
            return root;
        }
        /// <summary>
        /// Hangs b's root under a's root, with no ranking, so a's root always survives.
        /// </summary>
        private static void Union(int[] parent, int a, int b)
        {
            int ra = Find(parent, a), rb = Find(parent, b);
            if (ra != rb) parent[rb] = ra;
        }
    }
}
