/*
 * Vehicle helpers that work only on Unity hierarchies: they identify colliders belonging to a
 * vehicle, find transforms or renderers by case-insensitive substrings of their names, measure
 * combined renderer bounds and world-axis sizes, and force renderers visible with shadows. The
 * helpers keep no shared state and can be called in any order. EnsureRenderersVisible and
 * EnableShadowsRecursive both apply shadows through EnableShadows, which skips particle renderers.
 */
using System.Collections.Generic;
using UnityEngine;

namespace HmmwvMod
{
    internal static class HumveeVehicleUtil
    {
        internal static bool IsVehicleCollider(Collider col)
        {
            if (col == null) return false;
            // The search covers the collider's own object and every ancestor, so a collider on any
            // child of a vehicle counts.
            return col.GetComponentInParent<HumveeVehicleController>() != null;
        }
    }

    /// <summary>
    /// Finds HMMWV visual components by name.
    /// </summary>
    internal static class HumveeVisualUtil
    {
        internal static Transform FindTransform(Transform root, params string[] nameHints)
        {
            if (root == null || nameHints == null || nameHints.Length == 0) return null;

            // The list includes the root itself and inactive children.
            Transform[] all = root.GetComponentsInChildren<Transform>(true);
            // The outer loop runs over transforms, so the first matching transform in hierarchy
            // order wins over an earlier hint: hints ("door","wheel") with children "Wheel_FL"
            // then "Door_L" return Wheel_FL; null or empty hints are skipped and null is returned
            // on no match.
            for (int i = 0; i < all.Length; i++)
            {
                Transform t = all[i];
                string n = t.name.ToLowerInvariant();
                for (int h = 0; h < nameHints.Length; h++)
                {
                    string hint = nameHints[h];
                    if (!string.IsNullOrEmpty(hint) && n.Contains(hint.ToLowerInvariant()))
                        return t;
                }
            }

            return null;
        }

        internal static Renderer[] FindRenderers(Transform root, params string[] nameHints)
        {
            List<Renderer> matches = new List<Renderer>();
            // Null input yields an empty array rather than null, so callers can loop over the
            // result directly.
            if (root == null || nameHints == null) return matches.ToArray();

            Renderer[] renderers = root.GetComponentsInChildren<Renderer>(true);
            for (int i = 0; i < renderers.Length; i++)
            {
                Renderer r = renderers[i];
                string n = r.gameObject.name.ToLowerInvariant();
                for (int h = 0; h < nameHints.Length; h++)
                {
                    string hint = nameHints[h];
                    if (!string.IsNullOrEmpty(hint) && n.Contains(hint.ToLowerInvariant()))
                    {
                        matches.Add(r);
                        // Stops testing hints once one matches, so a renderer whose name fits
                        // several hints is added only once.
                        break;
                    }
                }
            }

            return matches.ToArray();
        }

        internal static Bounds CalculateBounds(Transform root)
        {
            // Without the includeInactive flag only active renderers count; the result is a
            // world-space axis-aligned box covering all of them.
            Renderer[] renderers = root.GetComponentsInChildren<Renderer>();
            if (renderers.Length == 0)
                return new Bounds(root.position, Vector3.one);

            Bounds b = renderers[0].bounds;
            for (int i = 1; i < renderers.Length; i++)
                b.Encapsulate(renderers[i].bounds);
            return b;
        }

        /// <summary>World-axis size of a box of localSize under t: each local edge spreads over every world axis.</summary>
        internal static Vector3 WorldSize(Transform t, Vector3 localSize)
        {
            // TransformVector includes rotation and scale, so each world size is the sum of the
            // absolute projections of the three edges; a 2×1×4 box turned 45° about Y gives about
            // 4.24 on both x and z.
            Vector3 ax = t.TransformVector(new Vector3(localSize.x, 0f, 0f));
            Vector3 ay = t.TransformVector(new Vector3(0f, localSize.y, 0f));
            Vector3 az = t.TransformVector(new Vector3(0f, 0f, localSize.z));
            return new Vector3(Mathf.Abs(ax.x) + Mathf.Abs(ay.x) + Mathf.Abs(az.x),
                Mathf.Abs(ax.y) + Mathf.Abs(ay.y) + Mathf.Abs(az.y),
                Mathf.Abs(ax.z) + Mathf.Abs(ay.z) + Mathf.Abs(az.z));
        }

        internal static void EnsureRenderersVisible(GameObject root)
        {
            if (root == null) return;
            root.SetActive(true);
            // Passing true reaches renderers under inactive objects, and each renderer's own
            // object is activated below.
            Renderer[] rends = root.GetComponentsInChildren<Renderer>(true);
            for (int i = 0; i < rends.Length; i++)
            {
                if (rends[i] == null) continue;
                rends[i].enabled = true;
                if (rends[i].gameObject != null && !rends[i].gameObject.activeSelf)
                    rends[i].gameObject.SetActive(true);
                EnableShadows(rends[i]);
            }
        }

        /// <summary>
        /// Enable render shadows on solid meshes. Particle/trail renderers are skipped —
        /// Unity throws on ParticleSystemRenderer.shadowCastingMode.
        /// </summary>
        internal static void EnableShadows(Renderer r)
        {
            if (r == null) return;
            if (r is ParticleSystemRenderer) return;
            r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On;
            r.receiveShadows = true;
        }

        internal static void EnableShadowsRecursive(GameObject root)
        {
            if (root == null) return;
            Renderer[] rends = root.GetComponentsInChildren<Renderer>(true);
            for (int i = 0; i < rends.Length; i++)
                EnableShadows(rends[i]);
        }
    }
}
