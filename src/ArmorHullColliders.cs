/*
 * Fits a vehicle's body, deck and turret BoxColliders to the renderer bounds of named children of
 * the visual root, in the vehicle root's local space. TryUnion gathers those bounds. Apply
 * combines them with the average wheel height to stack a main body box, a thin deck box and a
 * turret box, using the sizes and names from Profile. TryHullWorldBounds reuses the same union to
 * report a world box for the hull alone.
 */
using UnityEngine;

namespace HmmwvMod;

/// <summary>Hull + turret collider boxes fitted to the vehicle's hull and turret meshes.</summary>
internal static class ArmorHullColliders
{
    /// <summary>
    /// Per-vehicle tuning for Apply: hull and turret child names, belly height above the wheel
    /// hubs, deck slab thickness and length fraction, and shrink multipliers; a WidthShrink of zero
    /// or less falls back to HullShrink.
    /// </summary>
    internal struct Profile
    {
        internal string Label;
        internal string[] HullObjects;
        internal string[] TurretObjects;
        internal float BellyAboveHub;
        internal float DeckSlice;
        internal float DeckLengthFrac;
        internal float HullShrink;
        internal float WidthShrink;
        internal float TurretShrink;
    }

    internal static bool Apply(Transform root, BoxCollider body, BoxCollider hood, BoxCollider trunk,
        WheelCollider[] wheels, Transform visualRoot, Profile p)
    {
        if (root == null || visualRoot == null || body == null) return false;
        // Without any hull mesh, the existing colliders are left untouched and false is returned.
        if (!TryUnion(root, visualRoot, p.HullObjects, out Vector3 min, out Vector3 max))
        {
            Plugin.Log.LogWarning($"{p.Label} hull meshes not found — keeping wheelbase colliders.");
            return false;
        }

        // Defaults to the hull bottom when no wheel is usable; otherwise it is the mean wheel
        // height in root space.
        float wheelHub = min.y;
        if (wheels != null && wheels.Length > 0)
        {
            float sumLocalY = 0f;
            int n = 0;
            foreach (var wc in wheels)
            {
                if (wc == null) continue;
                sumLocalY += root.InverseTransformPoint(wc.transform.position).y;
                n++;
            }
            if (n > 0) wheelHub = sumLocalY / n;
        }

        float baseLen = (max.z - min.z) * p.HullShrink;
        float baseWid = (max.x - min.x) * (p.WidthShrink > 0f ? p.WidthShrink : p.HullShrink);
        float baseCx = (min.x + max.x) * 0.5f;
        float baseCz = (min.z + max.z) * 0.5f;

        // Example: hull y from 0.2 to 2.4, hub 0.5, BellyAboveHub 0.3 gives belly 0.8; a DeckSlice
        // of 0.5 (under the cap of 0.96, which is 60% of 1.6) gives mainTop 1.9, so the body spans
        // 0.8–1.9 and the deck 1.9–2.4.
        float belly = Mathf.Max(min.y, wheelHub + p.BellyAboveHub);
        float deckTop = max.y;
        // Guarantees at least 0.5 m of height so the sizes below never become zero or negative.
        if (deckTop - belly < 0.5f) deckTop = belly + 0.5f;
        float slice = Mathf.Clamp(p.DeckSlice, 0f, (deckTop - belly) * 0.6f);
        float mainTop = deckTop - slice;

        body.center = new Vector3(baseCx, (belly + mainTop) * 0.5f, baseCz);
        body.size = new Vector3(baseWid, mainTop - belly, baseLen);

        if (hood != null)
        {
            hood.center = new Vector3(baseCx, (mainTop + deckTop) * 0.5f, baseCz);
            hood.size = new Vector3(baseWid * 0.96f, Mathf.Max(0.05f, slice), baseLen * p.DeckLengthFrac);
        }

        if (trunk != null)
        {
            if (TryUnion(root, visualRoot, p.TurretObjects, out Vector3 tMin, out Vector3 tMax) && tMax.y > deckTop)
            {
                // The turret box starts 5 cm below the deck top so it overlaps the deck without a
                // gap.
                float tBelly = deckTop - 0.05f;
                trunk.center = new Vector3((tMin.x + tMax.x) * 0.5f, (tBelly + tMax.y) * 0.5f, (tMin.z + tMax.z) * 0.5f);
                trunk.size = new Vector3((tMax.x - tMin.x) * p.TurretShrink, tMax.y - tBelly, (tMax.z - tMin.z) * p.TurretShrink);
            }
            else
            {
                // Used when turret meshes are missing or do not rise above the deck: half the body
                // box, at the body center.
                trunk.center = body.center;
                trunk.size = body.size * 0.5f;
            }
        }

        Plugin.Log.LogInfo($"{p.Label} hull colliders: body={body.size} c={body.center} deck={(hood != null ? hood.size : Vector3.zero)} turret={(trunk != null ? trunk.size : Vector3.zero)}");
        return true;
    }

    /// <summary>World bounds of hull meshes (excludes turret). Recomputes every
    /// call so collision always matches the live mesh state — no cached fallbacks.</summary>
    internal static bool TryHullWorldBounds(Transform root, Transform visualRoot, Profile p, WheelCollider[] wheels, out Bounds bounds)
    {
        bounds = default;
        if (root == null || visualRoot == null) return false;
        if (!TryUnion(root, visualRoot, p.HullObjects, out Vector3 min, out Vector3 max)) return false;

        Vector3 localCenter = (min + max) * 0.5f;
        Vector3 localSize = max - min;
        Vector3 worldCenter = root.TransformPoint(localCenter);
        bounds = new Bounds(worldCenter, HumveeVisualUtil.WorldSize(root, localSize));
        return true;
    }

    internal static bool TryUnion(Transform root, Transform visualRoot, string[] names, out Vector3 min, out Vector3 max)
    {
        min = new Vector3(float.MaxValue, float.MaxValue, float.MaxValue);
        max = new Vector3(float.MinValue, float.MinValue, float.MinValue);
        if (names == null) return false;
        bool any = false;
        foreach (var name in names)
        {
            var t = TrackedVehicleSetup.FindChildByName(visualRoot, name);
            if (t == null) continue;
            foreach (var r in t.GetComponentsInChildren<Renderer>(true))
            {
                if (r == null || r is ParticleSystemRenderer) continue;
                var b = r.bounds;
                // The three bits of cx pick min or max on x, y and z, giving all eight corners of
                // the renderer's world box (cx = 5 is max.x, min.y, max.z). Moving each corner
                // into root space yields a box aligned with the vehicle.
                for (int cx = 0; cx < 8; cx++)
                {
                    var corner = new Vector3((cx & 1) == 0 ? b.min.x : b.max.x,
                        (cx & 2) == 0 ? b.min.y : b.max.y,
                        (cx & 4) == 0 ? b.min.z : b.max.z);
                    var local = root.InverseTransformPoint(corner);
                    min = Vector3.Min(min, local);
                    max = Vector3.Max(max, local);
                    any = true;
                }
            }
        }
        // Fails when no renderer was found or the union has no depth along z.
        return any && max.z > min.z;
    }
}
