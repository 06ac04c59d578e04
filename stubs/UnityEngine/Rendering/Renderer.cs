// Stand-in for Unity's Renderer, MeshRenderer, SkinnedMeshRenderer, MeshFilter and MaterialPropertyBlock
// (not the real engine): materials held (and copied on first `material` read, as Unity does), world bounds from the mesh.
using System;
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }
}

namespace UnityEngine
{
    public class Renderer : Component
    {
        private Material[] m_Materials = new Material[0];
        // Materials this renderer made (or was given through `material`/`materials`): a clone makes its own again.
        [NonSerialized] private readonly HashSet<Material> m_Own = new HashSet<Material>();
        // Unity does not serialize property blocks: a clone starts without one.
        [NonSerialized] private MaterialPropertyBlock m_Block;

        public bool enabled { get; set; } = true;
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;

        public Material sharedMaterial
        {
            get => m_Materials.Length > 0 ? m_Materials[0] : null;
            set
            {
                if (m_Materials.Length == 0) m_Materials = new Material[1];
                m_Materials[0] = value;
            }
        }

        public Material[] sharedMaterials
        {
            get => (Material[])m_Materials.Clone();
            set => m_Materials = value != null ? (Material[])value.Clone() : new Material[0];
        }

        public Material material
        {
            get => OwnCopy(0);
            set { sharedMaterial = value; m_Own.Add(value); }
        }

        public Material[] materials
        {
            get
            {
                for (int i = 0; i < m_Materials.Length; i++) OwnCopy(i);
                return sharedMaterials;
            }
            set { sharedMaterials = value; m_Own.UnionWith(m_Materials); }
        }

        private Material OwnCopy(int i)
        {
            if (i >= m_Materials.Length) return null;
            Material m = m_Materials[i];
            if (m == null || m_Own.Contains(m)) return m;
            var copy = new Material(m) { name = m.name + " (Instance)" };
            m_Own.Add(copy);
            return m_Materials[i] = copy;
        }

        public void GetPropertyBlock(MaterialPropertyBlock properties) => properties.CopyFrom(m_Block);

        public void SetPropertyBlock(MaterialPropertyBlock properties)
        {
            if (properties == null) { m_Block = null; return; }
            m_Block = new MaterialPropertyBlock();
            m_Block.CopyFrom(properties);
        }

        /// <summary>The mesh whose bounds this renderer draws; null for lines, trails and particles.</summary>
        internal virtual Mesh BoundsMesh => null;

        private static readonly Vector3 SmallBox = new Vector3(0.1f, 0.1f, 0.1f);

        public Bounds localBounds
        {
            get
            {
                Mesh m = BoundsMesh;
                return m != null ? m.bounds : new Bounds(Vector3.zero, SmallBox);
            }
        }

        /// <summary>World-space box around the mesh bounds' eight corners (a small box at the transform without a mesh).</summary>
        public Bounds bounds
        {
            get
            {
                Mesh m = BoundsMesh;
                // Unity bounds line and trail renderers by their points. Here they get this fixed
                // 0.1 m box.
                if (m == null) return new Bounds(transform.position, SmallBox);
                Bounds lb = m.bounds;
                Vector3 mn = lb.min, mx = lb.max;
                var world = new Bounds(transform.TransformPoint(mn), Vector3.zero);
                for (int i = 1; i < 8; i++)
                    world.Encapsulate(transform.TransformPoint(new Vector3(
                        (i & 1) != 0 ? mx.x : mn.x, (i & 2) != 0 ? mx.y : mn.y, (i & 4) != 0 ? mx.z : mn.z)));
                return world;
            }
        }
    }

    public class MeshRenderer : Renderer
    {
        internal override Mesh BoundsMesh => GetComponent<MeshFilter>()?.sharedMesh;
    }

    public class SkinnedMeshRenderer : Renderer
    {
        public Mesh sharedMesh { get; set; }

        internal override Mesh BoundsMesh => sharedMesh;
    }

    public sealed class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }

        // The mesh that `mesh` made or was given: a clone of the object makes its own copy again.
        [NonSerialized] private Mesh m_Own;

        public Mesh mesh
        {
            get
            {
                if (sharedMesh != null && sharedMesh == m_Own) return m_Own;
                m_Own = sharedMesh != null ? (Mesh)sharedMesh.CloneObject() : new Mesh();
                if (sharedMesh != null) m_Own.name = sharedMesh.name + " Instance";
                return sharedMesh = m_Own;
            }
            set => sharedMesh = m_Own = value;
        }
    }

    public sealed class MaterialPropertyBlock
    {
        private readonly Dictionary<string, Vector4> m_Vectors = new Dictionary<string, Vector4>();

        public void SetVector(string name, Vector4 value) => m_Vectors[name] = value;

        internal void CopyFrom(MaterialPropertyBlock other)
        {
            m_Vectors.Clear();
            if (other != null)
                foreach (var kv in other.m_Vectors) m_Vectors[kv.Key] = kv.Value;
        }
    }
}
