/*
 * Splits a readable mesh's triangles into separate sibling GameObjects by a caller-supplied test
 * on vertex positions, leaving the remaining triangles on the source filter. Extract makes a
 * two-way split with a centroid predicate, and Partition wraps a centroid bucket function for the
 * N-way PartitionByTriangle. Both assign every triangle first, then build each subset with
 * BuildSubset, spawn it with SpawnWithMesh, and optionally move its pivot with RecenterPivot. The
 * source filter is given a new mesh holding the rest, or in PartitionByTriangle its renderer is
 * disabled when too few triangles remain.
 */
using System.Collections.Generic;
using UnityEngine;

namespace HmmwvMod
{
    /// <summary>Split one visual mesh into named child meshes for prop rotation.</summary>
    internal static class C130MeshSplit
    {
        /// <summary>
        /// Move triangles whose centroid passes <paramref name="keepCentroidMeshLocal"/> into a new child at that transform.
        /// Remainder stays on the original mesh filter. Returns the extracted object, or null if split is invalid.
        /// </summary>
        internal static GameObject Extract(MeshFilter filter, System.Func<Vector3, bool> keepCentroidMeshLocal,
            string extractName, bool recenter, Vector3? pivotMeshLocal)
        {
            if (filter == null || keepCentroidMeshLocal == null)
                return null;

            var src = filter.sharedMesh;
            if (src == null || src.vertexCount < 8)
                return null;
            if (!src.isReadable)
            {
                Plugin.Log.LogWarning("C-130 mesh '" + src.name + "' is not readable — enable Read/Write on the bundle mesh");
                return null;
            }

            var verts = src.vertices;
            var tris = src.triangles;
            if (verts == null || tris == null || tris.Length < 9)
                return null;

            int triCount = tris.Length / 3;
            var keep = new bool[triCount];
            int keptTris = 0;
            for (int t = 0; t < triCount; t++)
            {
                int i0 = tris[t * 3];
                int i1 = tris[t * 3 + 1];
                int i2 = tris[t * 3 + 2];
                // Triangles with an index beyond the vertex array keep false and therefore stay
                // with the remainder.
                if (i0 >= verts.Length || i1 >= verts.Length || i2 >= verts.Length)
                    continue;

                // The centroid is the mean of the three corners, e.g. (0,0,0), (3,0,0), (0,3,0)
                // give (1,1,0).
                var c = (verts[i0] + verts[i1] + verts[i2]) * (1f / 3f);
                keep[t] = keepCentroidMeshLocal(c);
                if (keep[t])
                    keptTris++;
            }

            // Each side must hold at least 3 triangles; otherwise null is returned before the
            // source mesh is touched.
            if (keptTris < 3 || triCount - keptTris < 3)
                return null;

            var extractMesh = BuildSubset(src, verts, tris, keep, keepTrue: true);
            var restMesh = BuildSubset(src, verts, tris, keep, keepTrue: false);
            if (extractMesh == null || restMesh == null)
                return null;

            filter.mesh = restMesh;
            var child = SpawnWithMesh(filter, extractMesh, extractName);
            if (child == null)
                return null;

            var cmf = child.GetComponent<MeshFilter>();
            if (recenter && cmf != null)
            {
                // The child copies the source's transform, so a pivot given in source mesh-local
                // coordinates is already in the child's mesh space; without one, the extracted
                // mesh's bounds centre is used.
                var pivot = pivotMeshLocal ?? extractMesh.bounds.center;
                RecenterPivot(cmf, pivot);
            }

            return child;
        }

        /// <summary>
        /// Partition one readable mesh into named children by triangle centroid bucket (index 0 = stay on source).
        /// </summary>
        internal static GameObject[] Partition(MeshFilter filter, System.Func<Vector3, int> bucketOfCentroid,
            string[] names, bool recenter)
        {
            if (bucketOfCentroid == null)
                return null;
            return PartitionByTriangle(filter, (a, b, c) =>
            {
                var centroid = (a + b + c) * (1f / 3f);
                return bucketOfCentroid(centroid);
            }, names, recenter);
        }

        /// <summary>
        /// Partition by full triangle (for axles that straddle a Z plane). Returns one GameObject per name;
        /// non-empty buckets only. Bucket 0 (if any) stays on <paramref name="filter"/>.
        /// </summary>
        internal static GameObject[] PartitionByTriangle(MeshFilter filter,
            System.Func<Vector3, Vector3, Vector3, int> bucketOfTriangle, string[] names, bool recenter)
        {
            if (filter == null || bucketOfTriangle == null || names == null || names.Length == 0)
                return null;

            var src = filter.sharedMesh;
            if (src == null || src.vertexCount < 8)
                return null;
            if (!src.isReadable)
            {
                Plugin.Log.LogWarning("C-130 mesh '" + src.name + "' is not readable — enable Read/Write on the bundle mesh");
                return null;
            }

            var verts = src.vertices;
            var tris = src.triangles;
            if (verts == null || tris == null || tris.Length < 9)
                return null;

            // Bucket b maps to names[b - 1]; with two names the valid buckets are 0 to 2, and any
            // other return value, e.g. 3 or -1, falls back to 0.
            int bucketCount = names.Length + 1; // [0] = stay on source mesh
            int triCount = tris.Length / 3;
            var triBucket = new int[triCount];
            var counts = new int[bucketCount];
            for (int t = 0; t < triCount; t++)
            {
                int i0 = tris[t * 3];
                int i1 = tris[t * 3 + 1];
                int i2 = tris[t * 3 + 2];
                if (i0 >= verts.Length || i1 >= verts.Length || i2 >= verts.Length)
                {
                    triBucket[t] = 0;
                    counts[0]++;
                    continue;
                }

                int b = bucketOfTriangle(verts[i0], verts[i1], verts[i2]);
                if (b < 0 || b >= bucketCount)
                    b = 0;
                triBucket[t] = b;
                counts[b]++;
            }

            var result = new GameObject[names.Length];
            bool anyOk = false;
            for (int b = 1; b < bucketCount; b++)
            {
                // Buckets with fewer than 3 triangles get no child, leaving a null slot in the
                // result array.
                if (counts[b] < 3)
                    continue;

                var keep = new bool[triCount];
                for (int t = 0; t < triCount; t++)
                    keep[t] = triBucket[t] == b;

                var m = BuildSubset(src, verts, tris, keep, keepTrue: true);
                if (m == null)
                    continue;

                var go = SpawnWithMesh(filter, m, names[b - 1]);
                if (go == null)
                    continue;

                if (recenter)
                {
                    var cmf = go.GetComponent<MeshFilter>();
                    if (cmf != null)
                        RecenterPivot(cmf, m.bounds.center);
                }

                result[b - 1] = go;
                anyOk = true;
            }

            // When no bucket produced a child, null is returned and the source mesh is left
            // unchanged.
            if (!anyOk)
                return null;

            // Bucket 0 stays on the source only if it has at least 3 triangles; otherwise the
            // source renderer is hidden rather than given a near-empty mesh.
            if (counts[0] >= 3)
            {
                var keep = new bool[triCount];
                for (int t = 0; t < triCount; t++)
                    keep[t] = triBucket[t] == 0;
                var restMesh = BuildSubset(src, verts, tris, keep, keepTrue: true);
                if (restMesh != null)
                    filter.mesh = restMesh;
            }
            else
            {
                var mr = filter.GetComponent<MeshRenderer>();
                if (mr != null)
                    mr.enabled = false;
            }

            return result;
        }

        /// <summary>
        /// Subtracts the pivot from every vertex and moves the transform to the pivot's old world
        /// position, so the geometry renders in the same place while the origin lands on the pivot,
        /// e.g. pivot (0,2,5) turns vertex (0,2,6) into (0,0,1). A pure translation leaves the
        /// normals valid, so they are recalculated only when missing or mismatched.
        /// </summary>
        internal static void RecenterPivot(MeshFilter mf, Vector3 meshLocalPivot)
        {
            if (mf == null) return;
            var m = mf.mesh;
            if (m == null) return;

            var worldPivot = mf.transform.TransformPoint(meshLocalPivot);
            var verts = m.vertices;
            for (int i = 0; i < verts.Length; i++)
                verts[i] -= meshLocalPivot;
            m.vertices = verts;

            var normals = m.normals;
            m.RecalculateBounds();
            if (normals == null || normals.Length != verts.Length)
                m.RecalculateNormals();

            mf.transform.position = worldPivot;
        }

        /// <summary>
        /// Same operation as RecenterPivot under another name.
        /// </summary>
        internal static void RecenterToBoundsPoint(MeshFilter mf, Vector3 localPointInCurrentMesh)
        {
            RecenterPivot(mf, localPointInCurrentMesh);
        }

        /// <summary>
        /// The new object becomes a sibling with the source's position, rotation and local scale,
        /// so the two mesh-local spaces match; copying sharedMaterials keeps each submesh on its
        /// original material.
        /// </summary>
        private static GameObject SpawnWithMesh(MeshFilter srcFilter, Mesh mesh, string name)
        {
            if (srcFilter == null || mesh == null) return null;
            var go = new GameObject(name);
            go.transform.SetParent(srcFilter.transform.parent, false);
            go.transform.position = srcFilter.transform.position;
            go.transform.rotation = srcFilter.transform.rotation;
            go.transform.localScale = srcFilter.transform.localScale;

            var mf = go.AddComponent<MeshFilter>();
            mf.sharedMesh = mesh;

            var srcR = srcFilter.GetComponent<MeshRenderer>();
            var mr = go.AddComponent<MeshRenderer>();
            if (srcR != null)
            {
                mr.sharedMaterials = srcR.sharedMaterials;
                mr.shadowCastingMode = srcR.shadowCastingMode;
                mr.receiveShadows = srcR.receiveShadows;
            }

            return go;
        }

        /// <summary>
        /// remap holds -1 for vertices not yet used; Map appends a vertex on first use and reuses
        /// its new index after that, so the subset holds only referenced vertices. Only positions,
        /// normals and the first UV set are carried over, and normals and UVs only when their
        /// lengths match the vertex count.
        /// </summary>
        private static Mesh BuildSubset(Mesh src, Vector3[] verts, int[] tris, bool[] keepTri, bool keepTrue)
        {
            var norms = src.normals;
            var uv = src.uv;
            var remap = new int[verts.Length];
            for (int i = 0; i < remap.Length; i++)
                remap[i] = -1;

            var newV = new List<Vector3>(verts.Length / 2);
            var newN = norms != null && norms.Length == verts.Length ? new List<Vector3>(verts.Length / 2) : null;
            var newUv = uv != null && uv.Length == verts.Length ? new List<Vector2>(verts.Length / 2) : null;

            int Map(int old)
            {
                if (remap[old] >= 0) return remap[old];
                remap[old] = newV.Count;
                newV.Add(verts[old]);
                if (newN != null) newN.Add(norms[old]);
                if (newUv != null) newUv.Add(uv[old]);
                return remap[old];
            }

            int subCount = Mathf.Max(1, src.subMeshCount);
            var subTris = new List<int>[subCount];
            for (int s = 0; s < subCount; s++)
                subTris[s] = new List<int>();
            int sub = 0;
            // Triangles are walked in order, and the submesh advances once the index offset
            // reaches the running total of index counts, e.g. with 300 indices in submesh 0,
            // triangles 0 to 99 go there and triangle 100 moves on.
            int subEnd = (int)src.GetIndexCount(0);
            int newTriCount = 0;
            int triCount = tris.Length / 3;
            for (int t = 0; t < triCount; t++)
            {
                while (sub < subCount - 1 && t * 3 >= subEnd)
                {
                    sub++;
                    subEnd += (int)src.GetIndexCount(sub);
                }
                if (keepTri[t] != keepTrue) continue;
                var newTris = subTris[sub];
                newTris.Add(Map(tris[t * 3]));
                newTris.Add(Map(tris[t * 3 + 1]));
                newTris.Add(Map(tris[t * 3 + 2]));
                newTriCount += 3;
            }

            // newTriCount counts indices, so 3 means one triangle.
            if (newV.Count < 3 || newTriCount < 3)
                return null;

            var m = new Mesh
            {
                name = src.name + (keepTrue ? "_ex" : "_rest"),
                indexFormat = src.indexFormat
            };
            m.SetVertices(newV);
            if (newN != null) m.SetNormals(newN);
            if (newUv != null) m.SetUVs(0, newUv);
            // Every source submesh slot is kept, even an empty one, so submesh numbers still line
            // up with the copied materials.
            m.subMeshCount = subCount;
            for (int s = 0; s < subCount; s++)
                m.SetTriangles(subTris[s], s);
            if (newN == null) m.RecalculateNormals();
            m.RecalculateBounds();
            return m;
        }
    }
}
