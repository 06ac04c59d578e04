// Stand-in for Unity's Mesh (not the real engine): real vertex/normal/uv/triangle data, copied in and out
// as Unity does, bounds and normals computed from it, and the plain meshes of CreatePrimitive.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine.Rendering
{
    public enum IndexFormat { UInt16, UInt32 }
}

namespace UnityEngine
{
    public sealed class Mesh : Object
    {
        private Vector3[] m_Vertices = new Vector3[0];
        private Vector3[] m_Normals = new Vector3[0];
        private Vector2[] m_UV = new Vector2[0];
        private List<int[]> m_SubMeshes = new List<int[]> { new int[0] };

        public Mesh() { }

        public Vector3[] vertices { get => (Vector3[])m_Vertices.Clone(); set => m_Vertices = Copy(value); }
        public Vector3[] normals { get => (Vector3[])m_Normals.Clone(); set => m_Normals = Copy(value); }
        public Vector2[] uv { get => (Vector2[])m_UV.Clone(); set => m_UV = Copy(value); }
        public int vertexCount => m_Vertices.Length;
        /// <summary>
        /// Always true here. In Unity, a mesh imported without Read/Write enabled gives false.
        /// </summary>
        public bool isReadable => true;
        public Bounds bounds { get; set; }

        public int subMeshCount
        {
            get => m_SubMeshes.Count;
            set
            {
                while (m_SubMeshes.Count < value) m_SubMeshes.Add(new int[0]);
                if (m_SubMeshes.Count > value) m_SubMeshes.RemoveRange(value, m_SubMeshes.Count - value);
            }
        }

        /// <summary>All sub-meshes' triangles; setting makes one sub-mesh and recalculates the bounds (as Unity does).</summary>
        public int[] triangles
        {
            get => m_SubMeshes.SelectMany(t => t).ToArray();
            set
            {
                // Indices are not checked here. Unity refuses triangles that point past the vertex
                // array.
                m_SubMeshes = new List<int[]> { Copy(value) };
                RecalculateBounds();
            }
        }

        public int[] GetTriangles(int submesh) => (int[])m_SubMeshes[submesh].Clone();
        public uint GetIndexCount(int submesh) => (uint)m_SubMeshes[submesh].Length;
        public Rendering.IndexFormat indexFormat { get; set; }

        public void SetTriangles(List<int> triangles, int submesh, bool calculateBounds = true)
        {
            // Here the sub-mesh list grows to fit. Unity refuses a submesh index at or beyond
            // subMeshCount.
            if (submesh >= m_SubMeshes.Count) subMeshCount = submesh + 1;
            m_SubMeshes[submesh] = triangles.ToArray();
            if (calculateBounds) RecalculateBounds();
        }

        public void SetVertices(List<Vector3> inVertices) => m_Vertices = inVertices.ToArray();
        public void SetNormals(List<Vector3> inNormals) => m_Normals = inNormals.ToArray();

        /// <summary>Channel 0 is `uv`; the code uses no other channel.</summary>
        public void SetUVs(int channel, List<Vector2> uvs)
        {
            // Other channels are dropped here. Unity keeps them as uv2 and up.
            if (channel == 0) m_UV = uvs.ToArray();
        }

        public void MarkDynamic() { }

        public void RecalculateBounds()
        {
            if (m_Vertices.Length == 0) { bounds = new Bounds(Vector3.zero, Vector3.zero); return; }
            var b = new Bounds(m_Vertices[0], Vector3.zero);
            foreach (Vector3 v in m_Vertices) b.Encapsulate(v);
            bounds = b;
        }

        /// <summary>Each vertex: the normalized sum of the normals of the faces that use it.</summary>
        public void RecalculateNormals()
        {
            var n = new Vector3[m_Vertices.Length];
            foreach (int[] tris in m_SubMeshes)
                for (int i = 0; i + 2 < tris.Length; i += 3)
                {
                    Vector3 a = m_Vertices[tris[i]], b = m_Vertices[tris[i + 1]], c = m_Vertices[tris[i + 2]];
                    Vector3 face = Vector3.Cross(b - a, c - a).normalized;
                    n[tris[i]] += face; n[tris[i + 1]] += face; n[tris[i + 2]] += face;
                }
            for (int i = 0; i < n.Length; i++) n[i] = n[i].normalized;
            m_Normals = n;
        }

        internal override Object CloneObject()
        {
            var copy = (Mesh)base.CloneObject();
            copy.m_Vertices = Copy(m_Vertices);
            copy.m_Normals = Copy(m_Normals);
            copy.m_UV = Copy(m_UV);
            copy.m_SubMeshes = m_SubMeshes.Select(t => Copy(t)).ToList();
            return copy;
        }

        private static T[] Copy<T>(T[] a) => a != null ? (T[])a.Clone() : new T[0];

        // ---- CreatePrimitive's meshes, in Unity's sizes ----

        internal static Mesh Primitive(PrimitiveType type)
        {
            var v = new List<Vector3>();
            var uv = new List<Vector2>();
            var t = new List<int>();
            switch (type)
            {
                case PrimitiveType.Cube:
                    foreach (Vector3 n in new[] { Vector3.right, Vector3.left, Vector3.up, Vector3.down, Vector3.forward, Vector3.back })
                    {
                        // Half-sides u, w with Cross(w, u) = n, so that the face is wound towards n.
                        Vector3 u = n.x != 0 ? new Vector3(0, 0, n.x) : n.y != 0 ? new Vector3(n.y, 0, 0) : new Vector3(0, n.z, 0);
                        Vector3 w = Vector3.Cross(u, n);
                        Face(v, uv, t, n * 0.5f, u * 0.5f, w * 0.5f);
                    }
                    break;
                case PrimitiveType.Quad: Face(v, uv, t, Vector3.zero, Vector3.right * 0.5f, Vector3.up * 0.5f); break; // faces -Z
                // Unity's plane is a 10 by 10 grid and its round shapes are finer. The sizes match
                // but the vertex counts do not.
                case PrimitiveType.Plane: Face(v, uv, t, Vector3.zero, Vector3.right * 5f, Vector3.forward * 5f); break; // faces +Y
                case PrimitiveType.Sphere: Lathe(v, uv, t, Arc(0f, -90f, 90f)); break;
                case PrimitiveType.Capsule: Lathe(v, uv, t, Arc(-0.5f, -90f, 0f).Concat(Arc(0.5f, 0f, 90f)).ToList()); break;
                default: // Cylinder: the side and two flat caps (edge rings doubled so the caps keep flat normals)
                    Lathe(v, uv, t, new List<Vector2> { new Vector2(0f, -1f), new Vector2(0.5f, -1f), new Vector2(0.5f, -1f),
                        new Vector2(0.5f, 1f), new Vector2(0.5f, 1f), new Vector2(0f, 1f) });
                    break;
            }
            var mesh = new Mesh { name = type.ToString() };
            mesh.SetVertices(v);
            mesh.SetUVs(0, uv);
            mesh.SetTriangles(t, 0);
            mesh.RecalculateNormals();
            return mesh;
        }

        // A rectangle centred at c with half-sides u and w: triangles (a,b,c),(b,d,c) face Cross(w, u).
        private static void Face(List<Vector3> v, List<Vector2> uv, List<int> t, Vector3 c, Vector3 u, Vector3 w)
        {
            int i = v.Count;
            v.Add(c - u - w); v.Add(c - u + w); v.Add(c + u - w); v.Add(c + u + w);
            uv.Add(new Vector2(0, 0)); uv.Add(new Vector2(0, 1)); uv.Add(new Vector2(1, 0)); uv.Add(new Vector2(1, 1));
            t.AddRange(new[] { i, i + 1, i + 2, i + 1, i + 3, i + 2 });
        }

        // Profile points (radius, height) of a circle of radius 0.5 centred at height y, from angle a0 to a1 in 30° steps.
        private static List<Vector2> Arc(float y, float a0, float a1)
        {
            var p = new List<Vector2>();
            int steps = (int)((a1 - a0) / 30f);
            for (int i = 0; i <= steps; i++)
            {
                float a = (a0 + (a1 - a0) * i / steps) * Mathf.Deg2Rad;
                p.Add(new Vector2(0.5f * Mathf.Cos(a), y + 0.5f * Mathf.Sin(a)));
            }
            return p;
        }

        // A surface of revolution around Y (12 sides), its profile from bottom to top, wound outwards.
        private static void Lathe(List<Vector3> v, List<Vector2> uv, List<int> t, List<Vector2> profile)
        {
            const int sides = 12;
            int start = v.Count;
            for (int r = 0; r < profile.Count; r++)
                for (int s = 0; s <= sides; s++)
                {
                    float a = 2f * Mathf.PI * s / sides;
                    v.Add(new Vector3(profile[r].x * Mathf.Cos(a), profile[r].y, profile[r].x * Mathf.Sin(a)));
                    uv.Add(new Vector2((float)s / sides, (float)r / (profile.Count - 1)));
                }
            for (int r = 0; r + 1 < profile.Count; r++)
                for (int s = 0; s < sides; s++)
                {
                    int a = start + r * (sides + 1) + s, b = a + 1, c = a + sides + 1, d = c + 1;
                    t.AddRange(new[] { a, c, b, b, c, d });
                }
        }
    }
}
