// Stand-in for Unity's Physics queries, RaycastHit and LayerMask (not the real engine): queries test the enabled
// colliders of the active scene objects by their world bounds (Collider.bounds). No simulation.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

    public struct RaycastHit
    {
        public Collider collider { get; internal set; }
        public Vector3 point { get; set; }
        public Vector3 normal { get; set; }
        public float distance { get; set; }
    }

    public struct LayerMask
    {
        // Unity's built-in layers, then from 8 up the layers src names.
        private static readonly string[] s_Names = BuildNames();

        private static string[] BuildNames()
        {
            var n = Enumerable.Repeat("", 32).ToArray();
            n[0] = "Default"; n[1] = "TransparentFX"; n[2] = "Ignore Raycast"; n[4] = "Water"; n[5] = "UI";
            string[] game = { "Default_small", "piece", "static_solid", "terrain", "vehicle", "character", "character_net", "character_ghost", "character_noenv" };
            for (int i = 0; i < game.Length; i++) n[8 + i] = game[i];
            return n;
        }

        public static int NameToLayer(string layerName) => string.IsNullOrEmpty(layerName) ? -1 : Array.IndexOf(s_Names, layerName);

        public static string LayerToName(int layer) => layer >= 0 && layer < 32 ? s_Names[layer] : "";

        public static int GetMask(params string[] layerNames)
        {
            int mask = 0;
            foreach (string name in layerNames)
            {
                int l = NameToLayer(name);
                if (l >= 0) mask |= 1 << l;
            }
            return mask;
        }
    }

    public static class Physics
    {
        private const int DefaultRaycastLayers = ~(1 << 2); // every layer but "Ignore Raycast"
        private static readonly HashSet<(int, int)> s_IgnoredPairs = new HashSet<(int, int)>();

        public static Vector3 gravity { get; set; } = new Vector3(0f, -9.81f, 0f);

        public static void SyncTransforms() { }

        // Kept only (nothing simulates); WheelCollider's ground ray honours it.
        public static void IgnoreCollision(Collider collider1, Collider collider2, bool ignore = true)
        {
            var key = Pair(collider1, collider2);
            if (ignore) s_IgnoredPairs.Add(key); else s_IgnoredPairs.Remove(key);
        }

        internal static bool IsIgnored(Collider a, Collider b) => s_IgnoredPairs.Contains(Pair(a, b));

        private static (int, int) Pair(Collider a, Collider b)
        {
            int x = a.GetInstanceID(), y = b.GetInstanceID();
            return x < y ? (x, y) : (y, x);
        }

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => First(Cast(origin, direction, 0f, maxDistance, layerMask, queryTriggerInteraction, false, null), out hitInfo);

        public static bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Raycast(ray.origin, ray.direction, out hitInfo, maxDistance, layerMask, queryTriggerInteraction);

        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Cast(origin, direction, 0f, maxDistance, layerMask, queryTriggerInteraction, false, null).ToArray();

        public static RaycastHit[] RaycastAll(Ray ray, float maxDistance,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => RaycastAll(ray.origin, ray.direction, maxDistance, layerMask, queryTriggerInteraction);

        public static bool SphereCast(Vector3 origin, float radius, Vector3 direction, out RaycastHit hitInfo, float maxDistance,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => First(Cast(origin, direction, radius, maxDistance, layerMask, queryTriggerInteraction, false, null), out hitInfo);

        public static RaycastHit[] SphereCastAll(Vector3 origin, float radius, Vector3 direction, float maxDistance,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Cast(origin, direction, radius, maxDistance, layerMask, queryTriggerInteraction, true, null).ToArray();

        public static Collider[] OverlapSphere(Vector3 position, float radius,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Candidates(layerMask, queryTriggerInteraction)
                .Where(c => (c.ClosestPoint(position) - position).sqrMagnitude <= radius * radius).ToArray();

        // The oriented box is taken by its world AABB; fills results up to its length.
        public static int OverlapBoxNonAlloc(Vector3 center, Vector3 halfExtents, Collider[] results, Quaternion orientation,
            int mask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            Vector3 e = Vector3.zero;
            for (int i = 0; i < 8; i++)
            {
                Vector3 p = orientation * new Vector3((i & 1) == 0 ? -halfExtents.x : halfExtents.x,
                    (i & 2) == 0 ? -halfExtents.y : halfExtents.y, (i & 4) == 0 ? -halfExtents.z : halfExtents.z);
                e = Vector3.Max(e, new Vector3(Math.Abs(p.x), Math.Abs(p.y), Math.Abs(p.z)));
            }
            Vector3 min = center - e, max = center + e;
            int n = 0;
            foreach (Collider c in Candidates(mask, queryTriggerInteraction))
            {
                if (n >= results.Length) break;
                Bounds b = c.bounds;
                if (b.min.x <= max.x && b.max.x >= min.x && b.min.y <= max.y && b.max.y >= min.y && b.min.z <= max.z && b.max.z >= min.z)
                    results[n++] = c;
            }
            return n;
        }

        // Enabled colliders of active scene objects in the mask; WheelColliders are never hit by queries. A collider
        // destroyed this frame is not hit either: the code does that to the collider of an effect primitive it has just
        // made and moved, which Unity's queries don't see before the next physics sync of transforms.
        private static IEnumerable<Collider> Candidates(int mask, QueryTriggerInteraction q)
            => Object.FindObjectsOfType<Collider>().Where(c => c.enabled && !(c is WheelCollider) && !EngineLoop.DestroyDue(c)
                && (mask & (1 << c.gameObject.layer)) != 0 && !(c.isTrigger && q == QueryTriggerInteraction.Ignore));

        private static bool First(List<RaycastHit> hits, out RaycastHit hit)
        {
            hit = hits.Count > 0 ? hits[0] : default;
            return hits.Count > 0;
        }

        // A ray (radius 0) or a sphere sweep against each collider's bounds grown by the radius; nearest first.
        // A collider the ray starts inside is not hit; a sweep that starts overlapping one reports it only when
        // keepStartOverlaps (SphereCastAll: distance 0, point zero, normal against the sweep, as Unity does).
        internal static List<RaycastHit> Cast(Vector3 origin, Vector3 direction, float radius, float maxDistance, int mask,
            QueryTriggerInteraction q, bool keepStartOverlaps, Func<Collider, bool> skip)
        {
            var hits = new List<RaycastHit>();
            Vector3 dir = direction.normalized;
            if (dir.sqrMagnitude < 1e-12f) return hits;
            Vector3 grow = Vector3.one * radius;
            foreach (Collider c in Candidates(mask, q))
            {
                if (skip != null && skip(c)) continue;
                Bounds b = c.bounds;
                if (!RayBox(origin, dir, b.min - grow, b.max + grow, out float t, out Vector3 normal)) continue;
                if (t < 0f)
                {
                    if (keepStartOverlaps) hits.Add(new RaycastHit { collider = c, point = Vector3.zero, normal = -dir, distance = 0f });
                    continue;
                }
                if (t > maxDistance) continue;
                // The contact: where the swept sphere touches the collider's bounds.
                Vector3 point = Vector3.Min(Vector3.Max(origin + dir * t - normal * radius, b.min), b.max);
                hits.Add(new RaycastHit { collider = c, point = point, normal = normal, distance = t });
            }
            hits.Sort((a, b) => a.distance.CompareTo(b.distance));
            return hits;
        }

        // Slab test. t = entry distance (negative when the origin is inside), normal = the entered face's.
        private static bool RayBox(Vector3 o, Vector3 d, Vector3 min, Vector3 max, out float t, out Vector3 normal)
        {
            float[] os = { o.x, o.y, o.z }, ds = { d.x, d.y, d.z }, mins = { min.x, min.y, min.z }, maxs = { max.x, max.y, max.z };
            float enter = float.NegativeInfinity, exit = float.PositiveInfinity;
            int axis = 0;
            for (int i = 0; i < 3; i++)
            {
                if (Math.Abs(ds[i]) < 1e-9f)
                {
                    if (os[i] < mins[i] || os[i] > maxs[i]) { t = 0f; normal = Vector3.zero; return false; }
                    continue;
                }
                float t1 = (mins[i] - os[i]) / ds[i], t2 = (maxs[i] - os[i]) / ds[i];
                if (t1 > t2) (t1, t2) = (t2, t1);
                if (t1 > enter) { enter = t1; axis = i; }
                exit = Math.Min(exit, t2);
            }
            t = enter;
            float[] n = new float[3];
            n[axis] = ds[axis] > 0f ? -1f : 1f;
            normal = new Vector3(n[0], n[1], n[2]);
            return enter <= exit && exit >= 0f;
        }
    }
}
