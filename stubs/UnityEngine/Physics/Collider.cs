// Stand-in for Unity's colliders and PhysicsMaterial (not the real engine): each shape answers its world bounds
// (an axis-aligned box through its transform); nothing collides.
using System;

namespace UnityEngine
{
    public enum PhysicsMaterialCombine { Average, Minimum, Multiply, Maximum }

    public class PhysicsMaterial : Object
    {
        public PhysicsMaterial() { }
        public PhysicsMaterial(string name) { this.name = name; }

        public float staticFriction { get; set; } = 0.6f;
        public float dynamicFriction { get; set; } = 0.6f;
        public float bounciness { get; set; }
        public PhysicsMaterialCombine frictionCombine { get; set; }
        public PhysicsMaterialCombine bounceCombine { get; set; }
    }

    // A Component, not a Behaviour: it has its own enabled flag.
    public class Collider : Component
    {
        public bool enabled { get; set; } = true;
        public bool isTrigger { get; set; }
        public PhysicsMaterial sharedMaterial { get; set; }

        public Bounds bounds => WorldBounds();

        // The point of the bounds nearest to position (the position itself when inside).
        public Vector3 ClosestPoint(Vector3 position)
        {
            Bounds b = bounds;
            return Vector3.Min(Vector3.Max(position, b.min), b.max);
        }

        // A shape without an extent of its own is a point at the transform.
        internal virtual Bounds WorldBounds() => new Bounds(transform.position, Vector3.zero);

        // World AABB of a local box (center, size) carried through t.
        internal static Bounds BoxThrough(Transform t, Vector3 center, Vector3 size)
        {
            Vector3 e = size * 0.5f;
            Vector3 min = new Vector3(float.MaxValue, float.MaxValue, float.MaxValue), max = -min;
            for (int i = 0; i < 8; i++)
            {
                Vector3 p = t.TransformPoint(center + new Vector3((i & 1) == 0 ? -e.x : e.x, (i & 2) == 0 ? -e.y : e.y, (i & 4) == 0 ? -e.z : e.z));
                min = Vector3.Min(min, p);
                max = Vector3.Max(max, p);
            }
            return new Bounds((min + max) * 0.5f, max - min);
        }

        internal static float MaxAbs(float a, float b) => Math.Max(Math.Abs(a), Math.Abs(b));
    }

    public class BoxCollider : Collider
    {
        public Vector3 center { get; set; } = Vector3.zero;
        public Vector3 size { get; set; } = Vector3.one;

        internal override Bounds WorldBounds() => BoxThrough(transform, center, size);
    }

    public class SphereCollider : Collider
    {
        public Vector3 center { get; set; } = Vector3.zero;
        public float radius { get; set; } = 0.5f;

        internal override Bounds WorldBounds()
        {
            Vector3 s = transform.lossyScale;
            float r = radius * MaxAbs(MaxAbs(s.x, s.y), s.z);
            return new Bounds(transform.TransformPoint(center), Vector3.one * (2f * r));
        }
    }

    // Its axis is the transform's local Y (Unity's default direction).
    public class CapsuleCollider : Collider
    {
        public Vector3 center { get; set; } = Vector3.zero;
        public float radius { get; set; } = 0.5f;
        public float height { get; set; } = 2f;

        internal override Bounds WorldBounds()
        {
            Vector3 s = transform.lossyScale;
            float r = radius * MaxAbs(s.x, s.z);
            float half = Math.Max(0f, height * Math.Abs(s.y) * 0.5f - r);
            Vector3 c = transform.TransformPoint(center), axis = transform.up * half;
            Vector3 ends = Vector3.Max(c + axis, c - axis) - Vector3.Min(c + axis, c - axis);
            return new Bounds(c, ends + Vector3.one * (2f * r));
        }
    }

    public class MeshCollider : Collider
    {
        public Mesh sharedMesh { get; set; }
        public bool convex { get; set; }

        internal override Bounds WorldBounds()
            => sharedMesh != null ? BoxThrough(transform, sharedMesh.bounds.center, sharedMesh.bounds.size) : base.WorldBounds();
    }

    // src only tells it apart by its type name; it has no shape here (a point at its transform).
    public class TerrainCollider : Collider { }
}
