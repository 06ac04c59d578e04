/*
 * Prepares an imported LAV-AD visual model for driving. ApplySpawnScale turns the scale into one
 * uniform factor, points the wheels down and the nose along the spawn forward, fits the length and
 * recentres the model. SetupWheelColliders then finds or synthesises tire positions, builds a hub
 * transform and a WheelCollider for each, reparents tire meshes onto the hubs and hides or strips
 * leftover wheel-like meshes. Body colliders, the hull box, the centre of mass and the seat
 * positions are derived mainly from the root-local WheelCollider positions, so they expect the
 * wheel setup to have run first. Many steps rely on LavAdConfig thresholds and on fixed child
 * names such as Object_5 and Object_20.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace HmmwvMod
{
    /// <summary>
    /// All working state lives in the scene objects passed in. The class itself keeps only a
    /// read-only table of headlight names, so its methods can be called in any scene without setup.
    /// </summary>
    internal static class LavAdVehicleSetup
    {
        /// <summary>
        /// Child names that TryHeadlightWorld looks up. Whichever of them exist are averaged into
        /// one point, and that point is used to judge which end of the model is the nose.
        /// </summary>
        private static readonly string[] HeadlightNames =
        {
            "headlight_l", "headlight_r", "headlamp_l", "headlamp_r"
        };

        /// <summary>
        /// Turns the model's scale into one uniform factor on the visual root, then orients,
        /// length-fits and recentres it. Order matters: FitToTargetLength measures world bounds, so
        /// it must run after the rotation is set. RecenterOnAabb runs last so the centre it shifts
        /// reflects the final size and pose.
        /// </summary>
        internal static void ApplySpawnScale(GameObject visual)
        {
            if (visual == null)
                return;

            Vector3 s = visual.transform.localScale;
            // When the root is unscaled but its first child carries the real import scale, that
            // scale is moved up onto the root and the child is reset to one, so the later uniform
            // scaling acts only once. Example: child (2.54, 2.54, 2.54) under a (1, 1, 1) root
            // leaves the root at 2.54 and the child at 1.
            if (ApproximatelyOne(s) && visual.transform.childCount > 0)
            {
                Transform inner = visual.transform.GetChild(0);
                Vector3 inS = inner.localScale;
                if (!ApproximatelyOne(inS) && inS.x > 0.01f)
                {
                    s = inS;
                    inner.localScale = Vector3.one;
                }
            }

            // A tiny or degenerate X scale, below 0.01, is replaced by one instead of shrinking
            // the model to almost nothing.
            if (s.x < 0.01f)
                s = Vector3.one;

            // The largest axis wins, so a non-uniform (1, 1.2, 0.9) becomes a uniform 1.2.
            // FitToTargetLength then rescales from that value.
            float u = Mathf.Max(s.x, s.y, s.z);
            visual.transform.localScale = Vector3.one * u;

            OrientDriveAxes(visual.transform);
            FitToTargetLength(visual.transform);
            RecenterOnAabb(visual.transform);

            Plugin.Log.LogInfo($"LAV-AD scale → {visual.transform.localScale.x:F3}");
        }

        /// <summary>
        /// Returns parallel arrays with matching indices: collider i sits at hub i and steers when
        /// steering[i] is true. The last value is the mean clamped radius of the colliders built,
        /// or 0.45 when none are built.
        /// </summary>
        internal static (WheelCollider[] colliders, Transform[] hubs, bool[] steering, float avgUnifiedRadius)
            SetupWheelColliders(Transform root, Transform visualRoot)
        {
            List<WheelCand> candidates = FindEightTires(visualRoot, root);

            // Fewer than four detected tires counts as failure. The synthetic eight-wheel layout
            // then replaces the whole list; it is not merged with the partial detections.
            if (candidates.Count < 4)
            {
                Plugin.Log.LogWarning($"LAV-AD: tire detect got {candidates.Count}, using synthetic corners.");
                candidates = CreateSyntheticCorners(visualRoot, root);
            }

            var cols = new List<WheelCollider>();
            var hubs = new List<Transform>();
            var steering = new List<bool>();
            float rSum = 0f;

            // Median root-local X of the left and of the right candidates. Each detected tire is
            // snapped to one of these two values, so all wheels on one side share a single track
            // line. A side with no candidates falls back to -1 or +1.
            float sideLX = MedianWheelValue(candidates, left: true, useRadius: false);
            float sideRX = MedianWheelValue(candidates, left: false, useRadius: false);
            // Reference radius, used both to spot undersized tire meshes and to size wheels at
            // synthetic positions.
            float refRadius = MedianVisualWheelRadius(candidates);

            for (int i = 0; i < candidates.Count; i++)
            {
                WheelCand c = candidates[i];
                Transform wt = c.transform;
                // Real tires are centred on their renderer bounds. Synthetic candidates have no
                // transform, so their stored root-local position is used instead.
                Vector3 mc = wt != null ? GetMeshCenter(wt) : root.TransformPoint(c.localPos);
                // A synthetic wheel takes the reference radius when it is plausible (over 0.05),
                // otherwise the radius stored on the candidate.
                float r = wt != null ? MeasureTireRadius(wt, mc) : (refRadius > 0.05f ? refRadius : c.radius);

                // Only X is unified; Y and Z keep the mesh's own hub height and axle position.
                // Example: a tire centred at local x = -1.31 with sideLX = -1.25 moves to -1.25.
                Vector3 unified = root.InverseTransformPoint(mc);
                unified.x = unified.x < 0f ? sideLX : sideRX;
                Vector3 hubWorld = root.TransformPoint(unified);

                if (wt != null)
                {
                    // The tire mesh is moved by the same offset as its centre, so it stays centred
                    // on the snapped hub position.
                    wt.position += hubWorld - mc;
                    mc = hubWorld;
                    // A tire that is not both a configured drive-tire name and disc-shaped is
                    // replaced by a cloned donor when it measures under 90% of the reference
                    // radius. Example: a reference of 0.55 gives a cutoff of 0.495, so a 0.30 mesh
                    // is replaced, while a measurement of 0.02 or less is left alone.
                    if ((IsNamedDriveTire(wt.name) && IsLocalDiscTire(wt)) == false &&
                        refRadius > 0.05f && r > 0.02f && r < refRadius * 0.9f)
                    {
                        Transform donor = CloneGoodTire(candidates, mc, refRadius, root);
                        if (donor != null)
                        {
                            // The replaced mesh is deactivated, not destroyed, before the donor
                            // takes its place for the rest of this iteration.
                            HideInsertedStump(wt);
                            wt = donor;
                            r = MeasureTireRadius(wt, GetMeshCenter(wt));
                            Plugin.Log.LogInfo($"LAV-AD replaced undersized '{c.label}' with donor tire");
                        }
                    }
                }

                // However it was measured or chosen, each collider radius ends inside the
                // configured minimum and maximum.
                r = Mathf.Clamp(r, LavAdConfig.WheelRadiusMin, LavAdConfig.WheelRadiusMax);

                // The sign of root-local X picks the L/R letter in the hub name. The F/R letter
                // comes from isFront, and IsFrontHub later searches hub names for "_F".
                float side = root.InverseTransformPoint(mc).x;
                string axle = c.isFront ? "F" : "R";
                var hub = new GameObject($"lavad_wheel_{axle}{(side < 0f ? "L" : "R")}{i}_jnt");
                Transform ht = hub.transform;
                ht.SetParent(root, false);
                ht.position = mc;
                // The hub takes the vehicle's forward and up, so hub-local X runs along the axle
                // toward the vehicle's right.
                ht.rotation = Quaternion.LookRotation(root.forward, root.up);

                // Synthetic positions get a clone of the best drive tire placed at the hub. The
                // call can return null when no donor qualifies, which leaves that hub without a
                // mesh.
                if (wt == null)
                    wt = CloneGoodTire(candidates, ht.position, refRadius, root);

                if (wt != null)
                {
                    // Reparenting keeps the world pose. For _match clones, MatchWorldScale then
                    // recomputes the local scale against the hub, so the clone's world scale
                    // equals the best same-side donor's.
                    Transform donor = wt.name.IndexOf("_match", StringComparison.OrdinalIgnoreCase) >= 0
                        ? FindBestDonorTire(candidates, side < 0f)
                        : null;
                    wt.SetParent(ht, worldPositionStays: true);
                    if (donor != null)
                        MatchWorldScale(wt, donor);
                }

                // Pulls other tire-shaped meshes near this hub under it, so they turn together
                // with the wheel.
                ParentNearbyWheelMeshes(visualRoot, root, ht, mc, wt);

                var colGo = new GameObject("WC_" + hub.name);
                colGo.transform.SetParent(root, false);
                // The collider's root-local position is read from the hub before alignment. The
                // localPosition write further down reuses it, with the sink lift added.
                Vector3 colLocal = root.InverseTransformPoint(ht.position);
                colGo.transform.localRotation = Quaternion.Inverse(root.rotation) * ht.rotation;
                // Called after the collider's rotation is set. Its position is written explicitly
                // afterwards, once the WheelCollider has been configured.
                CougarVehicleSetup.AlignWheelColliderToBone(colGo.transform, ht, root);

                var wc = colGo.AddComponent<WheelCollider>();
                ApplyWheelPhysics(wc, r);

                // Raises the collider by how far the visual mesh reaches below the collider
                // bottom, capped at 8% of the radius.
                float sink = ComputeWheelSinkLift(ht, r);
                colGo.transform.localPosition = colLocal + Vector3.up * (sink + r * 0f);

                cols.Add(wc);
                hubs.Add(ht);
                steering.Add(c.isFront);
                rSum += r;

                Plugin.Log.LogInfo($"LAV-AD WC '{hub.name}' local={colGo.transform.localPosition} r={r:F3} sink={sink:F3} steer={c.isFront}");
            }

            // Clean-up runs in a fixed order: Object_20 mesh surgery, then stump hiding,
            // stray-tire hiding, per-hub deduplication, addon stripping and stray hubcap hiding.
            // Several of the later passes skip disabled renderers, so they ignore whatever the
            // earlier passes switched off.
            Transform[] hubArr = hubs.ToArray();
            StripObject20DuplicateWheels(visualRoot, root, hubArr);
            DestroyInsertedStumps(visualRoot, hubArr, refRadius);
            DisableStrayTireMeshes(visualRoot, hubArr);
            DeduplicateHubTires(hubArr);
            StripFakeHubAddons(hubArr);
            HideStrayHubcaps(visualRoot, hubArr);

            return (cols.ToArray(), hubArr, steering.ToArray(), cols.Count > 0 ? rSum / cols.Count : 0.45f);
        }

        /// <summary>
        /// Returns the median X (or radius) of the candidates on one side. Left means localX &lt;
        /// 0, so a candidate at exactly 0 counts as right. Example: left X values -1.3, -1.2,
        /// -1.25, -1.4 sort to -1.4, -1.3, -1.25, -1.2 and give (-1.3 + -1.25) / 2 = -1.275.
        /// </summary>
        private static float MedianWheelValue(List<WheelCand> wheels, bool left, bool useRadius)
        {
            var bucket = new List<float>();
            for (int i = 0; i < wheels.Count; i++)
            {
                if ((wheels[i].localX < 0f) == left)
                    bucket.Add(useRadius ? wheels[i].radius : wheels[i].localX);
            }

            // With no candidates on the requested side, a unit offset of -1 or +1 is returned.
            if (bucket.Count == 0)
                return left ? -1f : 1f;

            bucket.Sort();
            int mid = bucket.Count / 2;
            return bucket.Count % 2 == 0 ? (bucket[mid - 1] + bucket[mid]) * 0.5f : bucket[mid];
        }

        /// <summary>
        /// Measures each real tire's radius from its lowest renderer bottom and keeps only values
        /// between 0.27 and 0.868. It returns the median of those values. Synthetic entries have no
        /// transform and are skipped.
        /// </summary>
        private static float MedianVisualWheelRadius(List<WheelCand> wheels)
        {
            var radii = new List<float>();
            for (int i = 0; i < wheels.Count; i++)
            {
                Transform t = wheels[i].transform;
                if (t == null)
                    continue;

                Vector3 mc = GetMeshCenter(t);
                float r = MeasureTireRadius(t, mc);
                if (r >= 0.27f && r <= 0.868f)
                    radii.Add(r);
            }

            // If nothing measures in range, the method falls back to the median bounds-based
            // radius of the left-side candidates, clamped to the config limits.
            if (radii.Count == 0)
            {
                float fallback = MedianWheelValue(wheels, left: true, useRadius: true);
                return Mathf.Clamp(fallback, LavAdConfig.WheelRadiusMin, LavAdConfig.WheelRadiusMax);
            }

            radii.Sort();
            int med = radii.Count / 2;
            return radii.Count % 2 == 0 ? (radii[med - 1] + radii[med]) * 0.5f : radii[med];
        }

        /// <summary>Strip object_20 duplicate tread/disc; keep Object_14–19 hub tires (replaces ring-shaped stumps).</summary>
        private static void StripObject20DuplicateWheels(Transform visualRoot, Transform vehicleRoot, Transform[] hubs)
        {
            // Works mesh by mesh. Vertices that share triangles are joined into connected islands.
            // Islands that are compact, round in Y/Z and near a hub are dropped, and so is any
            // triangle with two or more vertices inside a wheel cylinder around a hub. The edited
            // geometry goes into an instantiated copy, so the source mesh asset keeps its
            // triangles.
            Transform o20 = FindChildByName(visualRoot, "Object_20");
            if (o20 == null || hubs == null || hubs.Length == 0)
                return;

            MeshFilter[] filters = o20.GetComponentsInChildren<MeshFilter>(true);
            int removedIslands = 0;
            int removedTris = 0;
            for (int fi = 0; fi < filters.Length; fi++)
            {
                MeshFilter mf = filters[fi];
                // Meshes that cannot be read on the CPU have no accessible vertex data, so they
                // are left as they are.
                if (mf == null || mf.sharedMesh == null || !mf.sharedMesh.isReadable)
                    continue;

                Mesh src = mf.sharedMesh;
                Vector3[] verts = src.vertices;
                // Meshes with fewer than 12 vertices are skipped; the whole-island test below uses
                // the same minimum.
                if (verts == null || verts.Length < 12)
                    continue;

                // Union-find over vertex indices. Vertices are linked only through shared
                // triangles, so pieces that overlap in space but share no vertex index remain
                // separate islands.
                int[] parent = new int[verts.Length];
                for (int v = 0; v < parent.Length; v++)
                    parent[v] = v;

                for (int sm = 0; sm < src.subMeshCount; sm++)
                {
                    int[] tris = src.GetTriangles(sm);
                    // Two unions per triangle connect all three corners. The t + 2 bound ignores a
                    // trailing partial triangle.
                    for (int t = 0; t + 2 < tris.Length; t += 3)
                    {
                        UnionMeshVerts(parent, tris[t], tris[t + 1]);
                        UnionMeshVerts(parent, tris[t + 1], tris[t + 2]);
                    }
                }

                // Vertices are converted into vehicle-root space, so the size and hub tests use
                // the vehicle's axes whatever the mesh's own transform is.
                Vector3[] local = new Vector3[verts.Length];
                for (int v = 0; v < verts.Length; v++)
                    local[v] = vehicleRoot.InverseTransformPoint(mf.transform.TransformPoint(verts[v]));

                // Islands are keyed by their union-find root, and each one lists its vertex
                // indices.
                var islands = new Dictionary<int, List<int>>();
                for (int v = 0; v < verts.Length; v++)
                {
                    int root = FindMeshRoot(parent, v);
                    var list = islands.TryGetValue(root, out List<int> li) ? li : new List<int>();
                    list.Add(v);
                    islands[root] = list;
                }

                var dropIslands = new HashSet<int>();
                foreach (KeyValuePair<int, List<int>> kv in islands)
                {
                    List<int> vs = kv.Value;
                    // Islands under 12 vertices are never dropped as a whole, but their triangles
                    // can still fall to the per-triangle wheel test.
                    if (vs.Count < 12)
                        continue;

                    Vector3 mn = new Vector3(float.MaxValue, float.MaxValue, float.MaxValue);
                    Vector3 mx = new Vector3(float.MinValue, float.MinValue, float.MinValue);
                    for (int vi = 0; vi < vs.Count; vi++)
                    {
                        Vector3 p = local[vs[vi]];
                        mn = Vector3.Min(mn, p);
                        mx = Vector3.Max(mx, p);
                    }

                    // ext.x is the width across the vehicle; yz and yzMax are the smaller and
                    // larger of height and length. Example: ext (0.4, 1.5, 1.55) has yzMax 1.55 ≤
                    // 1.612, ratio 0.97 ≥ 0.72 and width 0.4 ≤ 0.8, so it counts as round.
                    Vector3 ext = mx - mn;
                    float yz = Mathf.Min(ext.y, ext.z);
                    float yzMax = Mathf.Max(ext.y, ext.z);
                    const float wheelR = 0.775f;

                    // Compact radial blob (tread ring or flat disc) with nothing else attached.
                    bool discOrTread = yzMax >= 0.2f && yzMax <= wheelR * 2.08f &&
                                       (yz / Mathf.Max(0.001f, yzMax)) >= 0.72f &&
                                       ext.x <= 0.8f;
                    if (!discOrTread)
                        continue;

                    Vector3 center = (mn + mx) * 0.5f;
                    bool nearHub = hubs.Length == 0;
                    // Near a hub means the island centre is within 0.7 of the hub in the Y/Z plane
                    // and within 1.1 of it across X.
                    for (int hi = 0; hi < hubs.Length; hi++)
                    {
                        if (hubs[hi] == null)
                            continue;
                        Vector3 hl = vehicleRoot.InverseTransformPoint(hubs[hi].position);
                        float dy = center.y - hl.y;
                        float dz = center.z - hl.z;
                        if (dy * dy + dz * dz <= 0.7f * 0.7f &&
                            Mathf.Abs(center.x - hl.x) <= 1.1f)
                        {
                            nearHub = true;
                            break;
                        }
                    }

                    // A smaller round island (up to 1.1 across and 0.55 wide) is dropped even when
                    // it is far from every hub.
                    if (!nearHub && yzMax >= 0.2f && yzMax <= 1.1f && ext.x <= 0.55f)
                        nearHub = true;

                    if (nearHub)
                    {
                        dropIslands.Add(kv.Key);
                        removedIslands++;
                    }
                }

                // Each submesh is rebuilt from the triangles kept. Vertices stay where they are;
                // only the index lists change.
                Mesh cleaned = UnityEngine.Object.Instantiate(src);
                cleaned.name = src.name + "_no_object20_wheels";
                bool touched = false;
                for (int sm = 0; sm < src.subMeshCount; sm++)
                {
                    int[] tris = src.GetTriangles(sm);
                    var keep = new List<int>(tris.Length);
                    for (int t = 0; t + 2 < tris.Length; t += 3)
                    {
                        int r = FindMeshRoot(parent, tris[t]);
                        // A triangle goes if its island is marked for dropping, or if at least two
                        // of its corners lie inside a hub's wheel volume.
                        if (dropIslands.Contains(r) ||
                            TriangleInsideLavWheel(local, tris[t], tris[t + 1], tris[t + 2], vehicleRoot, hubs))
                        {
                            removedTris++;
                            touched = true;
                        }
                        else
                        {
                            keep.Add(tris[t]);
                            keep.Add(tris[t + 1]);
                            keep.Add(tris[t + 2]);
                        }
                    }
                    cleaned.SetTriangles(keep, sm, calculateBounds: false);
                }

                // When nothing was removed, the copy is destroyed and the original shared mesh
                // stays on the filter.
                if (!touched)
                {
                    UnityEngine.Object.Destroy(cleaned);
                    continue;
                }

                // Bounds are recomputed once after all submeshes, because SetTriangles was told
                // not to recalculate them.
                cleaned.RecalculateBounds();
                mf.sharedMesh = cleaned;
            }

            if (removedIslands > 0 || removedTris > 0)
                Plugin.Log.LogInfo($"LAV-AD Object_20 removed wheel islands={removedIslands} triangles={removedTris}");
        }

        /// <summary>
        /// True when at least two of the triangle's three vertices lie inside the wheel volume of
        /// the same hub. That volume is a cylinder of radius 0.775 around the hub in Y/Z, reaching
        /// 0.85 either side in X. The vertices must already be in vehicle-root space.
        /// </summary>
        private static bool TriangleInsideLavWheel(Vector3[] local, int a, int b, int c,
            Transform vehicleRoot, Transform[] hubs)
        {
            const float r = 0.775f;
            float r2 = r * r;
            for (int hi = 0; hi < hubs.Length; hi++)
            {
                if (hubs[hi] == null)
                    continue;
                Vector3 hl = vehicleRoot.InverseTransformPoint(hubs[hi].position);
                int hits = 0;
                if (PointInsideLavWheel(local[a], hl, r2)) hits++;
                if (PointInsideLavWheel(local[b], hl, r2)) hits++;
                if (PointInsideLavWheel(local[c], hl, r2)) hits++;
                if (hits >= 2)
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Compares squared distances, so no square root is taken. Example: a point 0.5 up and 0.5
        /// forward of the hub gives 0.5, under 0.775² ≈ 0.60, so it is inside.
        /// </summary>
        private static bool PointInsideLavWheel(Vector3 point, Vector3 hub, float radiusSq)
        {
            if (Mathf.Abs(point.x - hub.x) > 0.85f)
                return false;
            float dy = point.y - hub.y;
            float dz = point.z - hub.z;
            return dy * dy + dz * dz <= radiusSq;
        }

        /// <summary>
        /// Find with path compression. It first walks up to the root, then repoints every node on
        /// that path straight at the root, so later lookups are short.
        /// </summary>
        private static int FindMeshRoot(int[] parent, int v)
        {
            int r = v;
            while (parent[r] != r)
                r = parent[r];
            while (parent[v] != v)
            {
                int next = parent[v];
                parent[v] = r;
                v = next;
            }

            return r;
        }

        /// <summary>
        /// Joins two sets by hanging b's root under a's. No rank is kept, so path compression is
        /// what keeps the trees shallow.
        /// </summary>
        private static void UnionMeshVerts(int[] parent, int a, int b)
        {
            int ra = FindMeshRoot(parent, a);
            int rb = FindMeshRoot(parent, b);
            if (ra != rb)
                parent[rb] = ra;
        }

        /// <summary>
        /// Clones the largest qualifying drive tire, preferring one on the same side as hubPos,
        /// moves the clone so its mesh centre lands on hubPos and removes its colliders. A donor
        /// taken from the other side is turned 180° about the vehicle's up axis and then recentred,
        /// because rotating about the pivot moves the mesh centre. The clone stays under the
        /// donor's parent until the caller reparents it.
        /// </summary>
        private static Transform CloneGoodTire(List<WheelCand> all, Vector3 hubPos, float referenceRadius, Transform vehicleRoot)
        {
            bool wantNegX = vehicleRoot != null && vehicleRoot.InverseTransformPoint(hubPos).x < 0f;
            Transform donor = FindBestDonorTire(all, wantNegX);
            if (donor == null)
                return null;

            bool donorNegX = vehicleRoot != null && vehicleRoot.InverseTransformPoint(GetMeshCenter(donor)).x < 0f;
            // Instantiating with worldPositionStays true gives the clone the donor's world pose
            // under the same parent.
            var go = UnityEngine.Object.Instantiate(donor.gameObject, donor.parent, true);
            go.name = donor.name + "_match";
            go.transform.localScale = donor.localScale;
            Collider[] colliders = go.GetComponentsInChildren<Collider>(true);
            for (int i = 0; i < colliders.Length; i++)
            {
                if (colliders[i] != null)
                    UnityEngine.Object.Destroy(colliders[i]);
            }

            Vector3 donorCenter = GetMeshCenter(donor);
            // The offset is applied to the transform position, because the pivot and the mesh
            // centre can differ.
            go.transform.SetPositionAndRotation(donor.position + (hubPos - donorCenter), donor.rotation);
            MatchWorldScale(go.transform, donor);
            if (donorNegX != wantNegX && vehicleRoot != null)
            {
                go.transform.Rotate(vehicleRoot.up, 180f, Space.World);
                go.transform.position += hubPos - GetMeshCenter(go.transform);
                MatchWorldScale(go.transform, donor);
            }

            Plugin.Log.LogInfo(
                $"LAV-AD cloned '{donor.name}' → '{go.name}' side={(wantNegX ? "L" : "R")} flip={donorNegX != wantNegX} " +
                $"scale={go.transform.lossyScale}");
            return go.transform;
        }

        /// <summary>
        /// Sets the local scale so that the world scale equals the donor's, dividing each axis by
        /// the parent's lossy scale. The 0.0001 floor avoids division by zero. Example: a donor
        /// with lossy scale (2, 2, 2) under a parent of (0.5, 0.5, 0.5) gives a local scale of (4,
        /// 4, 4).
        /// </summary>
        private static void MatchWorldScale(Transform t, Transform donor)
        {
            if (t == null || donor == null)
                return;

            Vector3 target = donor.lossyScale;
            Transform parent = t.parent;
            Vector3 ps = parent != null ? parent.lossyScale : Vector3.one;
            t.localScale = new Vector3(
                target.x / Mathf.Max(0.0001f, ps.x),
                target.y / Mathf.Max(0.0001f, ps.y),
                target.z / Mathf.Max(0.0001f, ps.z));
        }

        /// <summary>
        /// Returns the largest measured disc-shaped drive tire, skipping names with stump markers,
        /// and prefers one on the requested side. When that side has none it returns the overall
        /// largest, and null when no candidate qualifies.
        /// </summary>
        private static Transform FindBestDonorTire(List<WheelCand> all, bool hubLeft)
        {
            Transform bestSide = null;
            Transform bestAny = null;
            float sideR = 0f;
            float anyR = 0f;
            if (all == null)
                return null;

            for (int i = 0; i < all.Count; i++)
            {
                Transform s = all[i].transform;
                if (s == null)
                    continue;
                if (!IsNamedDriveTire(s.name))
                    continue;
                if (IsInsertedStumpName(s.name))
                    continue;
                if (!IsLocalDiscTire(s))
                    continue;

                float r = MeasureTireRadius(s, GetMeshCenter(s));
                if (r > anyR)
                {
                    anyR = r;
                    bestAny = s;
                }

                // The side is taken from the candidate's recorded localX, not from the transform's
                // current position.
                bool sideLeft = all[i].localX < 0f;
                if (sideLeft == hubLeft && r > sideR)
                {
                    sideR = r;
                    bestSide = s;
                }
            }

            return bestSide != null ? bestSide : bestAny;
        }

        /// <summary>
        /// Case-insensitive substring match against each configured wheel name, so any name that
        /// merely contains one of them also matches.
        /// </summary>
        private static bool IsNamedDriveTire(string name)
        {
            if (string.IsNullOrEmpty(name))
                return false;
            string[] names = LavAdConfig.WheelObjectNames;
            for (int i = 0; i < names.Length; i++)
            {
                if (name.IndexOf(names[i], StringComparison.OrdinalIgnoreCase) >= 0)
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Case-insensitive check for the synth, stump or object_20 markers. The _match suffix
        /// given to clones is not one of the markers.
        /// </summary>
        private static bool IsInsertedStumpName(string name)
        {
            if (string.IsNullOrEmpty(name))
                return false;
            string n = name.ToLowerInvariant();
            return n.Contains("_synth") || n.Contains("_stump") || n.Contains("object_20");
        }

        /// <summary>
        /// Disables every renderer under the stump, then deactivates the stump itself. Nothing is
        /// destroyed, so the object stays in the hierarchy.
        /// </summary>
        private static void HideInsertedStump(Transform stump)
        {
            if (stump == null)
                return;
            Renderer[] rs = stump.GetComponentsInChildren<Renderer>(true);
            for (int i = 0; i < rs.Length; i++)
            {
                if (rs[i] != null)
                    rs[i].enabled = false;
            }

            stump.gameObject.SetActive(false);
            Plugin.Log.LogInfo($"LAV-AD hid inserted stump '{stump.name}'");
        }

        /// <summary>
        /// Hides, without destroying, objects whose own names carry a stump marker. Anything under
        /// an Object_20 ancestor is left to StripObject20DuplicateWheels, which runs before this
        /// pass. _match objects under a hub are kept.
        /// </summary>
        private static void DestroyInsertedStumps(Transform visualRoot, Transform[] hubs, float referenceRadius)
        {
            if (visualRoot == null)
                return;

            Transform[] all = visualRoot.GetComponentsInChildren<Transform>(true);
            for (int i = 0; i < all.Length; i++)
            {
                Transform t = all[i];
                if (t == null || t == visualRoot)
                    continue;

                bool stumpName = IsInsertedStumpName(t.name) || IsObject20(t);
                if (!stumpName)
                    continue;

                // Object_20 descendants stop here, so the rest of the loop only sees names that
                // carry a stump marker.
                if (IsObject20(t))
                    continue;

                if (IsNamedDriveTire(t.name) && !IsInsertedStumpName(t.name))
                    continue;

                bool underHub = false;
                if (hubs != null)
                {
                    for (int h = 0; h < hubs.Length; h++)
                    {
                        if (hubs[h] == null)
                            continue;
                        if (t == hubs[h] || t.IsChildOf(hubs[h]))
                        {
                            underHub = true;
                            break;
                        }
                    }
                }

                // Clones parented under a hub are kept. A _match object that is not under a hub is
                // still hidden if its name carries a marker.
                if (underHub && t.name.IndexOf("_match", StringComparison.OrdinalIgnoreCase) >= 0)
                    continue;

                if (IsInsertedStumpName(t.name))
                    HideInsertedStump(t);
            }
        }

        /// <summary>
        /// Walks from the transform up through every ancestor, so anything nested under Object_20
        /// counts.
        /// </summary>
        private static bool IsObject20(Transform t)
        {
            for (Transform p = t; p != null; p = p.parent)
            {
                if (string.Equals(p.name, "Object_20", StringComparison.OrdinalIgnoreCase))
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Reparents extra tire-shaped renderers whose bounds centre is within 0.5 of the hub
        /// centre (0.25 squared) and no more than 0.32 above it. Excluded are the hub's own tire,
        /// anything already under the hub, hull or combat parts, hubcap-like pieces and disc-shaped
        /// tires.
        /// </summary>
        private static void ParentNearbyWheelMeshes(Transform visualRoot, Transform vehicleRoot, Transform hub, Vector3 center, Transform already)
        {
            if (visualRoot == null || hub == null)
                return;

            Renderer[] renderers = visualRoot.GetComponentsInChildren<Renderer>(true);
            for (int i = 0; i < renderers.Length; i++)
            {
                Renderer ri = renderers[i];
                if (ri == null)
                    continue;
                Transform rt = ri.transform;
                if (rt == already || rt.IsChildOf(hub))
                    continue;
                if (IsCombatOrHullPart(rt))
                    continue;

                Bounds b = ri.bounds;
                if ((b.center - center).sqrMagnitude > 0.25f)
                    continue;
                if (b.center.y > center.y + 0.32f)
                    continue;

                if (LooksLikeHubcap(ri, center))
                    continue;

                if (IsLocalDiscTire(rt))
                    continue;

                if (!TryMakeCand(rt, vehicleRoot, rt.name, out WheelCand cand))
                    continue;
                if (!IsTireShaped(cand))
                    continue;

                // worldPositionStays keeps the mesh where it is while making it follow the hub's
                // rotation.
                rt.SetParent(hub, worldPositionStays: true);
                Plugin.Log.LogInfo($"LAV-AD parented extra wheel mesh '{rt.name}' → {hub.name}");
            }
        }

        /// <summary>
        /// Disc-shaped tires are rejected first. A piece then has to be small and flat: its largest
        /// world-bounds side between 0.07 and 0.55, its smallest at most 0.2, and its centre within
        /// 0.42 of the hub. A hub, cap, lug, nut or rim name is then enough; otherwise it must be
        /// no more than 0.46 by 0.16. Example: bounds (0.1, 0.4, 0.4) near the hub pass on size
        /// alone.
        /// </summary>
        private static bool LooksLikeHubcap(Renderer r, Vector3 hubCenter)
        {
            if (r == null)
                return false;
            if (IsLocalDiscTire(r.transform))
                return false;

            Vector3 ext = r.bounds.size;
            float maxDim = Mathf.Max(ext.x, Mathf.Max(ext.y, ext.z));
            float minDim = Mathf.Min(ext.x, Mathf.Min(ext.y, ext.z));
            if (maxDim > 0.55f || maxDim < 0.07f)
                return false;
            if (minDim > 0.2f)
                return false;

            if ((r.bounds.center - hubCenter).sqrMagnitude > 0.42f * 0.42f)
                return false;

            string n = r.name.ToLowerInvariant();
            if (n.Contains("hub") || n.Contains("cap") || n.Contains("lug") || n.Contains("nut") || n.Contains("rim"))
                return true;

            return maxDim <= 0.46f && minDim <= 0.16f;
        }

        /// <summary>Mesh cases sometimes keep hubcap wheel meshes off the hub.</summary>
        private static void AttachStrayHubcaps(Transform visualRoot, Transform vehicleRoot, Transform[] hubs)
        {
            // For each enabled renderer not already under a hub, finds the nearest hub within
            // 0.55. If the piece looks like a hubcap for that hub, it is reparented there with its
            // world pose kept.
            if (visualRoot == null || hubs == null)
                return;

            Renderer[] renderers = visualRoot.GetComponentsInChildren<Renderer>(true);
            for (int i = 0; i < renderers.Length; i++)
            {
                Renderer r = renderers[i];
                if (r == null || !r.enabled)
                    continue;

                Transform t = r.transform;
                bool alreadyOnHub = false;
                int bestHub = -1;
                // Starting the best distance at 0.55 squared makes it the cut-off as well.
                float bestD = 0.55f * 0.55f;
                for (int h = 0; h < hubs.Length; h++)
                {
                    Transform hub = hubs[h];
                    if (hub == null)
                        continue;
                    if (t == hub || t.IsChildOf(hub))
                    {
                        alreadyOnHub = true;
                        break;
                    }

                    float d = (r.bounds.center - hub.position).sqrMagnitude;
                    if (d < bestD)
                    {
                        bestD = d;
                        bestHub = h;
                    }
                }

                if (alreadyOnHub || bestHub < 0)
                    continue;

                if (!LooksLikeHubcap(r, hubs[bestHub].position))
                    continue;

                t.SetParent(hubs[bestHub], worldPositionStays: true);
                Plugin.Log.LogInfo($"LAV-AD stray hubcap '{t.name}' → {hubs[bestHub].name}");
            }
        }

        /// <summary>Default mesh usually has no center caps — hide loose disc meshes not on hubs.</summary>
        private static void HideStrayHubcaps(Transform visualRoot, Transform[] hubs)
        {
            // Disables small, flat renderers that are not under any hub but lie within 0.7 of one.
            // It uses the same size window as LooksLikeHubcap, without the name or distance tests.
            // Pieces already under a hub are left alone.
            if (visualRoot == null)
                return;

            int hidden = 0;
            Renderer[] renderers = visualRoot.GetComponentsInChildren<Renderer>(true);
            for (int i = 0; i < renderers.Length; i++)
            {
                Renderer r = renderers[i];
                if (r == null || !r.enabled)
                    continue;

                Transform t = r.transform;
                if (IsLocalDiscTire(t))
                    continue;

                Vector3 ext = r.bounds.size;
                float maxDim = Mathf.Max(ext.x, Mathf.Max(ext.y, ext.z));
                float minDim = Mathf.Min(ext.x, Mathf.Min(ext.y, ext.z));
                if (maxDim > 0.55f || maxDim < 0.07f || minDim > 0.2f)
                    continue;

                bool onHub = false;
                if (hubs != null)
                {
                    for (int h = 0; h < hubs.Length; h++)
                    {
                        if (hubs[h] != null && t.IsChildOf(hubs[h]))
                        {
                            onHub = true;
                            break;
                        }
                    }
                }

                if (onHub)
                    continue;

                bool nearHub = false;
                if (hubs != null)
                {
                    for (int h = 0; h < hubs.Length; h++)
                    {
                        if (hubs[h] == null)
                            continue;
                        if ((r.bounds.center - hubs[h].position).sqrMagnitude < 0.7f * 0.7f)
                        {
                            nearHub = true;
                            break;
                        }
                    }
                }

                if (!nearHub)
                    continue;

                r.enabled = false;
                hidden++;
            }

            if (hidden > 0)
                Plugin.Log.LogInfo($"LAV-AD hid {hidden} body-mounted hubcap(s) so only hub caps spin");
        }

        /// <summary>Mod used to clone object_20 hubcaps — strip any wheel-shaped mesh parented on hubs other than Object_14–19.</summary>
        private static void StripFakeHubAddons(Transform[] hubs)
        {
            // Picks the real tire on each hub: the enabled, disc-shaped renderer with a drive-tire
            // or _match name and the largest bounds diagonal. Every other enabled renderer under
            // that hub that looks like a hubcap, is disc-shaped, or has a diagonal under 0.55 is
            // disabled.
            if (hubs == null)
                return;

            int stripped = 0;
            for (int h = 0; h < hubs.Length; h++)
            {
                Transform hub = hubs[h];
                if (hub == null)
                    continue;

                Renderer[] rs = hub.GetComponentsInChildren<Renderer>(true);
                Transform realTire = null;
                float realSize = 0f;
                for (int i = 0; i < rs.Length; i++)
                {
                    if (rs[i] == null || !rs[i].enabled)
                        continue;
                    Transform t = rs[i].transform;
                    if (!IsNamedDriveTire(t.name) && t.name.IndexOf("_match", StringComparison.OrdinalIgnoreCase) < 0)
                        continue;
                    if (!IsLocalDiscTire(t))
                        continue;
                    float mag = rs[i].bounds.size.magnitude;
                    if (mag > realSize)
                    {
                        realSize = mag;
                        realTire = t;
                    }
                }

                for (int i = 0; i < rs.Length; i++)
                {
                    Renderer r = rs[i];
                    if (r == null || !r.enabled)
                        continue;
                    Transform t = r.transform;
                    // Ancestry is checked both ways, so neither a parent nor a child of the real
                    // tire is stripped.
                    if (realTire != null && (t == realTire || t.IsChildOf(realTire) || realTire.IsChildOf(t)))
                        continue;

                    bool wheelCap = LooksLikeHubcap(r, hub.position);
                    bool discTire = IsLocalDiscTire(t);
                    // A diagonal under 0.55 catches small shells. When no real tire was found,
                    // every qualifying renderer on the hub is disabled.
                    bool shellDuplicate = r.bounds.size.magnitude < 0.55f;
                    if (!wheelCap && !discTire && !shellDuplicate)
                        continue;

                    r.enabled = false;
                    stripped++;
                    Plugin.Log.LogInfo($"LAV-AD stripped fake hub mesh '{t.name}' on '{hub.name}'");
                }
            }

            if (stripped > 0)
                Plugin.Log.LogInfo($"LAV-AD stripped {stripped} fake hub mesh(es)");
        }

        /// <summary>
        /// True if any enabled renderer under the hub passes LooksLikeHubcap against the hub
        /// position.
        /// </summary>
        private static bool HubHasCap(Transform hub)
        {
            if (hub == null)
                return false;
            Renderer[] rs = hub.GetComponentsInChildren<Renderer>(true);
            for (int i = 0; i < rs.Length; i++)
            {
                if (rs[i] != null && rs[i].enabled && LooksLikeHubcap(rs[i], hub.position))
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Uses the first hubcap found under any hub as a template and clones it onto each hub that
        /// lacks one. The clone keeps the template's offset from its own parent, with X mirrored to
        /// the hub's side. An X offset under 0.03 becomes 0.08. With no template, nothing changes.
        /// </summary>
        private static void EnsureHubcaps(Transform[] hubs, Transform vehicleRoot)
        {
            if (hubs == null)
                return;

            Transform donorCap = null;
            for (int h = 0; h < hubs.Length && donorCap == null; h++)
            {
                if (hubs[h] == null)
                    continue;
                Renderer[] rs = hubs[h].GetComponentsInChildren<Renderer>(true);
                for (int i = 0; i < rs.Length; i++)
                {
                    if (rs[i] != null && rs[i].enabled && LooksLikeHubcap(rs[i], hubs[h].position))
                    {
                        donorCap = rs[i].transform;
                        break;
                    }
                }
            }

            if (donorCap == null)
                return;

            // The template position is taken in its parent's space. Only the X magnitude is
            // re-signed for each hub; Y and Z are copied unchanged.
            Vector3 donorLocal = (donorCap.parent != null ? donorCap.parent : donorCap).InverseTransformPoint(donorCap.position);
            float xOff = Mathf.Abs(donorLocal.x);
            if (xOff < 0.03f)
                xOff = 0.08f;

            int cloned = 0;
            for (int h = 0; h < hubs.Length; h++)
            {
                Transform hub = hubs[h];
                if (hub == null || HubHasCap(hub))
                    continue;

                var go = UnityEngine.Object.Instantiate(donorCap.gameObject);
                go.name = donorCap.name + "_hubcap";
                Collider[] colliders = go.GetComponentsInChildren<Collider>(true);
                for (int c = 0; c < colliders.Length; c++)
                {
                    if (colliders[c] != null)
                        UnityEngine.Object.Destroy(colliders[c]);
                }

                float side = 1f;
                if (vehicleRoot != null)
                    side = vehicleRoot.InverseTransformPoint(hub.position).x < 0f ? -1f : 1f;

                // Passing false to SetParent means the local values written next are relative to
                // the hub.
                go.transform.SetParent(hub, false);
                go.transform.localPosition = new Vector3(side * xOff, donorLocal.y, donorLocal.z);
                go.transform.localRotation = donorCap.localRotation;
                go.transform.localScale = donorCap.localScale;
                cloned++;
            }

            if (cloned > 0)
                Plugin.Log.LogInfo($"LAV-AD cloned hubcaps onto {cloned} wheel(s) from '{donorCap.name}'");
        }

        /// <summary>
        /// Relies on the hub names built in SetupWheelColliders, where front hubs start
        /// lavad_wheel_F. The match is case-sensitive.
        /// </summary>
        private static bool IsFrontHub(Transform hub)
        {
            return hub != null && hub.name.IndexOf("_F", StringComparison.Ordinal) >= 0;
        }

        /// <summary>Inner steel/cap meshes are often only under the rear hubs — force every hub.</summary>
        private static void ForceFrontHubcaps(Transform[] hubs, Transform vehicleRoot)
        {
            // The template comes only from rear hubs. A rear hub is skipped when it already has a
            // hubcap-like piece, a front hub only when one of its renderers is named as a hubcap.
            // Without a template, a procedural lug cap is built instead.
            if (hubs == null)
                return;

            Transform donorCap = null;
            for (int h = 0; h < hubs.Length && donorCap == null; h++)
            {
                if (hubs[h] == null || IsFrontHub(hubs[h]))
                    continue;
                Renderer[] rs = hubs[h].GetComponentsInChildren<Renderer>(true);
                for (int i = 0; i < rs.Length; i++)
                {
                    if (rs[i] != null && rs[i].enabled && LooksLikeHubcap(rs[i], hubs[h].position))
                    {
                        donorCap = rs[i].transform;
                        break;
                    }
                }
            }

            int capped = 0;
            for (int h = 0; h < hubs.Length; h++)
            {
                Transform hub = hubs[h];
                if (hub == null)
                    continue;

                bool front = IsFrontHub(hub);
                if (!front && HubHasCap(hub))
                    continue;
                if (front && HubHasNamedCap(hub))
                    continue;

                if (donorCap != null)
                    PlaceClonedCap(donorCap, hub, vehicleRoot);
                else
                    PlaceProceduralLugCap(hub, vehicleRoot);
                // Counts the hubs that received a cap, whether cloned or procedural.
                capped++;
            }

            if (capped > 0)
                Plugin.Log.LogInfo($"LAV-AD forced hubcaps on {capped} wheel(s) (front axle included)");
        }

        /// <summary>
        /// Checks only renderer object names, disabled renderers included. Clones made by
        /// PlaceClonedCap end in _hubcap and so count.
        /// </summary>
        private static bool HubHasNamedCap(Transform hub)
        {
            if (hub == null)
                return false;
            Renderer[] rs = hub.GetComponentsInChildren<Renderer>(true);
            for (int i = 0; i < rs.Length; i++)
            {
                if (rs[i] == null)
                    continue;
                string n = rs[i].name.ToLowerInvariant();
                if (n.Contains("hubcap") || n.Contains("lugcap") || n.Contains("_hubcap"))
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Uses the same placement as EnsureHubcaps but with a 0.1 fallback offset. The clone loses
        /// its colliders, is parented to the hub, and gets the template's Y/Z offset, local
        /// rotation and scale, with X mirrored to the hub's side. Example: a template at local x
        /// 0.12 on a left hub gives x = -0.12.
        /// </summary>
        private static void PlaceClonedCap(Transform donor, Transform hub, Transform vehicleRoot)
        {
            Vector3 donorLocal = (donor.parent != null ? donor.parent : donor).InverseTransformPoint(donor.position);
            float xOff = Mathf.Abs(donorLocal.x);
            if (xOff < 0.03f)
                xOff = 0.1f;

            float side = 1f;
            if (vehicleRoot != null)
                side = vehicleRoot.InverseTransformPoint(hub.position).x < 0f ? -1f : 1f;

            var go = UnityEngine.Object.Instantiate(donor.gameObject);
            go.name = donor.name + "_hubcap";
            Collider[] colliders = go.GetComponentsInChildren<Collider>(true);
            for (int c = 0; c < colliders.Length; c++)
            {
                if (colliders[c] != null)
                    UnityEngine.Object.Destroy(colliders[c]);
            }

            go.transform.SetParent(hub, false);
            go.transform.localPosition = new Vector3(side * xOff, donorLocal.y, donorLocal.z);
            go.transform.localRotation = donor.localRotation;
            go.transform.localScale = donor.localScale;
        }

        /// <summary>
        /// Builds a flat disc with eight studs from primitive cylinders, 0.11 outboard of the hub
        /// on its side. The holder looks along ±X, so its local Z points outboard, and the
        /// cylinders are turned 90° about X so their axes lie along that Z. The primitives'
        /// colliders are destroyed, so only the renderers remain.
        /// </summary>
        private static void PlaceProceduralLugCap(Transform hub, Transform vehicleRoot)
        {
            float side = 1f;
            if (vehicleRoot != null)
                side = vehicleRoot.InverseTransformPoint(hub.position).x < 0f ? -1f : 1f;

            var go = new GameObject("lavad_lugcap");
            go.transform.SetParent(hub, false);
            go.transform.localPosition = new Vector3(side * 0.11f, 0f, 0f);
            go.transform.localRotation = Quaternion.LookRotation(Vector3.right * side, Vector3.up);

            GameObject disc = GameObject.CreatePrimitive(PrimitiveType.Cylinder);
            disc.name = "disc";
            disc.transform.SetParent(go.transform, false);
            // The cylinder primitive is 1 wide and 2 tall, so this scale gives a disc 0.28 across
            // and 0.024 thick.
            disc.transform.localScale = new Vector3(0.28f, 0.012f, 0.28f);
            disc.transform.localRotation = Quaternion.Euler(90f, 0f, 0f);
            UnityEngine.Object.Destroy(disc.GetComponent<Collider>());
            Material mat = MaterialShaderFixer.MakeSolid(new Color(0.28f, 0.32f, 0.18f, 1f), "lavad_lugcap_mat");
            // MakeSolid's result is checked for null; without a material the primitives keep their
            // default one.
            if (mat != null)
                disc.GetComponent<MeshRenderer>().sharedMaterial = mat;

            // Studs sit every 45° on a 0.09 circle, 0.014 in front of the disc's centre plane.
            // Example: i = 2 gives angle π/2 and position (0, 0.09, 0.014).
            for (int i = 0; i < 8; i++)
            {
                float a = i * Mathf.PI * 2f / 8f;
                GameObject nut = GameObject.CreatePrimitive(PrimitiveType.Cylinder);
                nut.name = "nut" + i;
                nut.transform.SetParent(go.transform, false);
                nut.transform.localPosition = new Vector3(Mathf.Cos(a) * 0.09f, Mathf.Sin(a) * 0.09f, 0.014f);
                nut.transform.localScale = new Vector3(0.028f, 0.01f, 0.028f);
                nut.transform.localRotation = Quaternion.Euler(90f, 0f, 0f);
                UnityEngine.Object.Destroy(nut.GetComponent<Collider>());
                if (mat != null)
                    nut.GetComponent<MeshRenderer>().sharedMaterial = mat;
            }
        }

        /// <summary>
        /// True if the transform or any ancestor has one of the listed names (exact,
        /// case-insensitive), a configured duplicate-tire name, or a stump marker.
        /// </summary>
        private static bool IsCombatOrHullPart(Transform t)
        {
            for (Transform p = t; p != null; p = p.parent)
            {
                string n = p.name;
                if (string.Equals(n, "Object_5", StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(n, "Object_36", StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(n, "Object_35", StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(n, "Object_25", StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(n, "Object_28", StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(n, "Object_20", StringComparison.OrdinalIgnoreCase) ||
                    IsDuplicateTireName(n) ||
                    IsInsertedStumpName(n))
                    return true;
            }

            return false;
        }

        /// <summary>Sink WC only slightly so every tire meshes visible; solver does the rest.</summary>
        private static float ComputeWheelSinkLift(Transform hub, float colliderRadius)
        {
            // minY stays at float.MaxValue when the hub has no meshes, so the 1e8 test means no
            // lift.
            float minY = GetMeshWorldMinY(hub);
            if (minY > 1e8f)
                return 0f;

            // Gap between the collider's lowest point (hub y minus radius) and the mesh's lowest
            // point, plus 0.01, clamped between 0 and 8% of the radius. Example: hub y 1.00, r
            // 0.50 and mesh bottom 0.47 give 0.04, which is exactly the cap for r 0.5.
            float sink = hub.position.y - colliderRadius - minY + 0.01f;
            return Mathf.Clamp(sink, 0f, colliderRadius * 0.08f);
        }

        /// <summary>
        /// Lowest world Y over the eight corners of each child mesh's own bounds, transformed by
        /// that filter's transform; float.MaxValue when there are none. Because mesh bounds are
        /// read directly, inactive children and disabled renderers count too.
        /// </summary>
        private static float GetMeshWorldMinY(Transform t)
        {
            float minY = float.MaxValue;
            MeshFilter[] filters = t.GetComponentsInChildren<MeshFilter>(true);
            for (int i = 0; i < filters.Length; i++)
            {
                MeshFilter mf = filters[i];
                if (mf == null || mf.sharedMesh == null)
                    continue;
                Bounds b = mf.sharedMesh.bounds;
                for (int corner = 0; corner < 8; corner++)
                {
                    Vector3 p = new Vector3(
                        (corner & 1) == 0 ? b.min.x : b.max.x,
                        (corner & 2) == 0 ? b.min.y : b.max.y,
                        (corner & 4) == 0 ? b.min.z : b.max.z);
                    minY = Mathf.Min(minY, mf.transform.TransformPoint(p).y);
                }
            }

            return minY;
        }

        /// <summary>
        /// Exact, case-insensitive match. HideDuplicateTireSlab uses a substring match on the same
        /// list.
        /// </summary>
        private static bool IsDuplicateTireName(string n)
        {
            if (string.IsNullOrEmpty(n))
                return false;
            string[] dup = LavAdConfig.DuplicateTireObjects;
            for (int i = 0; i < dup.Length; i++)
            {
                if (string.Equals(n, dup[i], StringComparison.OrdinalIgnoreCase))
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Sizes the three boxes from the wheel footprint in root-local space. Width and length
        /// come from the spread of collider X and Z scaled by config factors, and the floor from
        /// the mean collider height plus clearance; the hood and trunk boxes become upper decks
        /// offset forward and back. ApplyHullBoxes then recomputes all three from the same wheels.
        /// </summary>
        internal static void ApplyBodyColliders(Transform root, BoxCollider body, BoxCollider hood, BoxCollider trunk,
            WheelCollider[] wheels, Transform visualRoot)
        {
            float minX = float.MaxValue;
            float maxX = float.MinValue;
            float minZ = float.MaxValue;
            float maxZ = float.MinValue;
            float sumY = 0f;
            int count = 0;
            if (wheels != null)
            {
                for (int i = 0; i < wheels.Length; i++)
                {
                    WheelCollider w = wheels[i];
                    if (w == null)
                        continue;
                    Vector3 l = root.InverseTransformPoint(w.transform.position);
                    minX = Mathf.Min(minX, l.x);
                    maxX = Mathf.Max(maxX, l.x);
                    minZ = Mathf.Min(minZ, l.z);
                    maxZ = Mathf.Max(maxZ, l.z);
                    sumY += l.y;
                    count++;
                }
            }

            // With fewer than two wheels, the boxes come from the renderer bounds instead, with
            // hood and trunk shifted 35% of the body length forward and back.
            if (count < 2)
            {
                // Fallback: visual extents, but never taller than hull.
                Bounds vb = Encapsulate(visualRoot);
                // The centre is converted to root space; the sizes are taken from the world-space
                // bounds as they are.
                Vector3 vc = root.InverseTransformPoint(vb.center);
                body.center = vc;
                body.size = new Vector3(vb.size.x * 0.55f, Mathf.Min(vb.size.y * 0.55f, 2.4f), vb.size.z * 0.7f);
                hood.center = body.center + Vector3.forward * body.size.z * 0.35f;
                hood.size = new Vector3(body.size.x * 0.95f, body.size.y * 0.9f, body.size.z * 0.35f);
                trunk.center = body.center - Vector3.forward * body.size.z * 0.35f;
                trunk.size = hood.size;
                return;
            }

            // Track and base are floored at 0.8 and 1.2, so close or coincident wheels still give
            // a usable box. Example: wheels at X ±1.2 and Z from -2.1 to 2.4 give track 2.4, base
            // 4.5 and centre (0, 0.15).
            float trackW = Mathf.Max(0.8f, maxX - minX);
            float baseLen = Mathf.Max(1.2f, maxZ - minZ);
            float cx = (minX + maxX) * 0.5f;
            float cz = (minZ + maxZ) * 0.5f;
            float hubY = sumY / count;

            float bodyW = trackW * LavAdConfig.BodyWidthFromTrack;
            float bodyL = baseLen * LavAdConfig.BodyLengthFromWheelbase;
            float clearance = LavAdConfig.BodyColliderBottomClearance;
            float bodyH = LavAdConfig.CabinColliderHeight;
            // The body bottom sits clearance above the mean collider height; centreY adds half the
            // body height.
            float centerY = hubY + clearance + bodyH * 0.5f;

            body.center = new Vector3(cx, centerY, cz);
            body.size = new Vector3(bodyW, bodyH, bodyL);

            // Deck boxes: their Z thickness comes from EndCapLengthScale and their offset from
            // centre is half of EndCapOffsetScale times the body length. Their height is 48% of
            // the body, and their bottom sits 42% of the body height above the floor.
            float deckThick = bodyL * LavAdConfig.EndCapLengthScale;
            float deckL = bodyL * LavAdConfig.EndCapOffsetScale * 0.5f;
            float deckH = bodyH * 0.48f;
            float deckY = hubY + clearance + bodyH * 0.42f + deckH * 0.5f;

            hood.center = new Vector3(cx, deckY, cz + deckL);
            hood.size = new Vector3(bodyW * LavAdConfig.EndCapWidthScale, deckH, deckThick);
            trunk.center = new Vector3(cx, deckY, cz - deckL);
            trunk.size = new Vector3(bodyW * LavAdConfig.EndCapWidthScale, deckH, deckThick);

            Plugin.Log.LogInfo($"LAV-AD colliders from wheels: body={body.size} center={body.center} track={trackW:F2} base={baseLen:F2}");

            ApplyHullBoxes(root, body, hood, trunk, wheels, visualRoot);
        }

        /// <summary>Hull box in root-local space from the wheel stance.</summary>
        internal static bool TryHullLocalBox(Transform root, WheelCollider[] wheels, out Vector3 min, out Vector3 max)
        {
            // Outputs zero vectors on failure. Width is the floored track times
            // HullWidthFromTrack, length is HullColliderLength clamped between the floored
            // wheelbase and 2.2 times it, the centre is shifted by HullCenterOffsetZ, and the roof
            // sits HullColliderHeight above a floor of mean collider height plus clearance.
            // Example: with a 4.5 wheelbase, a configured length of 7 stays 7 and one of 12 is cut
            // to 9.9.
            min = max = Vector3.zero;
            if (root == null || wheels == null)
                return false;

            float minX = float.MaxValue;
            float maxX = float.MinValue;
            float minZ = float.MaxValue;
            float maxZ = float.MinValue;
            float sumY = 0f;
            int count = 0;
            for (int i = 0; i < wheels.Length; i++)
            {
                WheelCollider w = wheels[i];
                if (w == null)
                    continue;
                Vector3 l = root.InverseTransformPoint(w.transform.position);
                minX = Mathf.Min(minX, l.x);
                maxX = Mathf.Max(maxX, l.x);
                minZ = Mathf.Min(minZ, l.z);
                maxZ = Mathf.Max(maxZ, l.z);
                sumY += l.y;
                count++;
            }

            if (count < 2)
                return false;

            float trackW = Mathf.Max(0.8f, maxX - minX);
            float trackL = Mathf.Max(1.2f, maxZ - minZ);

            float halfX = trackW * LavAdConfig.HullWidthFromTrack * 0.5f;
            float length = Mathf.Clamp(LavAdConfig.HullColliderLength, trackL, trackL * 2.2f);
            float cx = (minX + maxX) * 0.5f;
            float cz = (minZ + maxZ) * 0.5f + LavAdConfig.HullCenterOffsetZ;

            float floorY = sumY / count + LavAdConfig.BodyColliderBottomClearance;
            float roofY = floorY + LavAdConfig.HullColliderHeight;

            min = new Vector3(cx - halfX, floorY, cz - length * 0.5f);
            max = new Vector3(cx + halfX, roofY, cz + length * 0.5f);

            return true;
        }

        private static void ApplyHullBoxes(Transform root, BoxCollider body, BoxCollider hood, BoxCollider trunk,
            WheelCollider[] wheels, Transform visualRoot)
        {
            // Splits the hull box vertically. The body gets everything below a top slice of
            // HullDeckSlice (capped at 60% of the hull height), and the hood box fills that slice
            // over a shortened length. Example: hull height 2.0 and slice 0.5 give a 1.5 body and
            // a 0.5 deck. The trunk box is reused as a turret block.
            if (!TryHullLocalBox(root, wheels, out Vector3 min, out Vector3 max))
                return;

            Vector3 center = (min + max) * 0.5f;
            Vector3 size = max - min;
            float roofH = Mathf.Clamp(LavAdConfig.HullDeckSlice, 0f, size.y * 0.6f);
            float bodyTop = max.y - roofH;
            float bodyH = bodyTop - min.y;

            body.center = new Vector3(center.x, (min.y + bodyTop) * 0.5f, center.z);
            body.size = new Vector3(size.x, bodyH, size.z);

            hood.center = new Vector3(center.x, (bodyTop + max.y) * 0.5f, center.z);
            // Hood height is floored at 0.05, so a zero slice still gives a valid box.
            hood.size = new Vector3(size.x * 0.96f, Mathf.Max(0.05f, roofH), size.z * LavAdConfig.HullDeckLengthFrac);

            Transform turret = FindChildByName(visualRoot, "Object_5");
            if (turret != null)
            {
                Vector3 tl = root.InverseTransformPoint(GetMeshCenter(turret));
                Vector3 tsz = LavAdConfig.TurretColliderSize;
                // The turret box starts 0.05 below the hull roof, so it overlaps the hull
                // slightly. Without Object_5, the trunk box becomes half the body box instead.
                trunk.center = new Vector3(tl.x, max.y - 0.05f + tsz.y * 0.5f, tl.z);
                trunk.size = tsz;
            }
            else
            {
                trunk.center = body.center;
                trunk.size = body.size * 0.5f;
            }

            Plugin.Log.LogInfo(
                $"LAV-AD hull colliders: body={body.size} c={body.center} deck={hood.size} " +
                $"turret={trunk.size} @ {trunk.center}");
        }

        /// <summary>
        /// X is fixed at 0 and Z comes from config. Y is the mean root-local collider height plus
        /// CenterOfMassAboveHub, or the configured absolute Y when there is no wheel. Example:
        /// colliders at y 0.45 with an offset of 0.3 give y 0.75.
        /// </summary>
        internal static Vector3 ComputeCenterOfMass(Transform root, WheelCollider[] wheels)
        {
            float sumY = 0f;
            int n = 0;
            if (root != null && wheels != null)
            {
                for (int i = 0; i < wheels.Length; i++)
                {
                    if (wheels[i] == null)
                        continue;
                    sumY += root.InverseTransformPoint(wheels[i].transform.position).y;
                    n++;
                }
            }

            if (n == 0)
                return new Vector3(0f, LavAdConfig.CenterOfMassY, LavAdConfig.CenterOfMassZ);

            return new Vector3(0f, sumY / n + LavAdConfig.CenterOfMassAboveHub, LavAdConfig.CenterOfMassZ);
        }

        /// <summary>
        /// Does three things: damps pitch and roll spin, pushes the body back upright when it leans
        /// between 18° and 100°, and applies opposite forces to the left and right wheels of each
        /// axle row in proportion to their difference in suspension extension.
        /// </summary>
        internal static void ApplyAntiRoll(Rigidbody rb, WheelCollider[] wheels)
        {
            if (rb == null || rb.isKinematic || wheels == null)
                return;

            Vector3 localW = rb.transform.InverseTransformDirection(rb.angularVelocity);
            // Yaw (local Y) is not damped. Acceleration mode makes the damping independent of the
            // body's mass.
            rb.AddRelativeTorque(new Vector3(-localW.x * LavAdConfig.PitchDamping, 0f, -localW.z * LavAdConfig.RollDamping), ForceMode.Acceleration);

            // The upright torque ramps linearly from 0 at 18° to the full StayUprightAccel at 55°
            // and above, and is not applied at 100° or more. Example: 36.5° gives half strength.
            float tilt = Vector3.Angle(rb.transform.up, Vector3.up);
            if (tilt > 18f && tilt < 100f)
            {
                Vector3 axis = Vector3.Cross(rb.transform.up, Vector3.up);
                // The cross product of body up and world up is the axis that turns one toward the
                // other. A near-zero length leaves no usable axis.
                if (axis.sqrMagnitude > 1e-6f)
                {
                    float s = Mathf.InverseLerp(18f, 55f, tilt) * LavAdConfig.StayUprightAccel;
                    rb.AddTorque(axis.normalized * s, ForceMode.Acceleration);
                }
            }

            // A wheel joins the first row whose stored Z is within 0.42 of its own root-local Z. A
            // row's Z is fixed by its first wheel and is not updated as more join.
            var rows = new List<List<WheelCollider>>(4);
            var rowZ = new List<float>(4);
            for (int i = 0; i < wheels.Length; i++)
            {
                WheelCollider wc = wheels[i];
                if (wc == null)
                    continue;
                float z = rb.transform.InverseTransformPoint(wc.transform.position).z;
                int idx = -1;
                for (int r = 0; r < rowZ.Count; r++)
                {
                    if (Mathf.Abs(rowZ[r] - z) < 0.42f)
                    {
                        idx = r;
                        break;
                    }
                }

                if (idx < 0)
                {
                    rowZ.Add(z);
                    rows.Add(new List<WheelCollider> { wc });
                }
                else
                    rows[idx].Add(wc);
            }

            for (int r = 0; r < rows.Count; r++)
            {
                WheelCollider left = null;
                WheelCollider right = null;
                // If a row holds several wheels on one side, only the last one seen on each side
                // is used.
                foreach (WheelCollider w in rows[r])
                {
                    if (rb.transform.InverseTransformPoint(w.transform.position).x < 0f)
                        left = w;
                    else
                        right = w;
                }

                if (left == null || right == null)
                    continue;

                float lt = SuspensionTravel01(left, out bool lg);
                float rt = SuspensionTravel01(right, out bool rg);
                // Example: left extension 0.8 and right 0.3 give 0.5 × AntiRollForce, pulling down
                // at the left wheel and pushing up at the right. An airborne wheel gets no force
                // but still counts as fully extended.
                float force = (lt - rt) * LavAdConfig.AntiRollForce;
                if (lg)
                    rb.AddForceAtPosition(left.transform.up * -force, left.transform.position);
                if (rg)
                    rb.AddForceAtPosition(right.transform.up * force, right.transform.position);
            }
        }

        /// <summary>
        /// Fraction of suspension extension, read from the ground-hit point in the collider's
        /// space: 0 when pressed fully up, 1 when fully extended or airborne. Travel is floored at
        /// 0.05. Example: a hit 0.7 below, radius 0.5 and travel 0.4 give (0.7 − 0.5) / 0.4 = 0.5.
        /// </summary>
        private static float SuspensionTravel01(WheelCollider wc, out bool grounded)
        {
            grounded = wc.GetGroundHit(out WheelHit hit);
            if (!grounded)
                return 1f;

            Vector3 local = wc.transform.InverseTransformPoint(hit.point);
            float extended = -local.y - wc.radius;
            return Mathf.Clamp01(extended / Mathf.Max(0.05f, wc.suspensionDistance));
        }

        /// <summary>
        /// Returns a world-space cabin box: the hull box centre moved to world space, with its size
        /// passed through HumveeVisualUtil.WorldSize, or the combined renderer bounds when fewer
        /// than two wheel colliders are present.
        /// </summary>
        internal static Bounds GetCabinWorldBounds(Transform root, WheelCollider[] wheels, Transform visualRoot)
        {
            if (TryHullLocalBox(root, wheels, out Vector3 hMin, out Vector3 hMax))
            {
                Vector3 ls = hMax - hMin;
                return new Bounds(root.TransformPoint((hMin + hMax) * 0.5f), HumveeVisualUtil.WorldSize(root, ls));
            }

            float minX = float.MaxValue;
            float maxX = float.MinValue;
            float minZ = float.MaxValue;
            float maxZ = float.MinValue;
            float sumY = 0f;
            int count = 0;
            if (wheels != null)
            {
                for (int i = 0; i < wheels.Length; i++)
                {
                    WheelCollider w = wheels[i];
                    if (w == null)
                        continue;
                    Vector3 l = root.InverseTransformPoint(w.transform.position);
                    minX = Mathf.Min(minX, l.x);
                    maxX = Mathf.Max(maxX, l.x);
                    minZ = Mathf.Min(minZ, l.z);
                    maxZ = Mathf.Max(maxZ, l.z);
                    sumY += l.y;
                    count++;
                }
            }

            if (count < 2)
                return Encapsulate(visualRoot);

            sumY /= count;
            float cx = (minX + maxX) * 0.5f;
            float cz = (minZ + maxZ) * 0.5f;
            float bodyW = Mathf.Max(0.8f, maxX - minX) * 1.18f;
            float bodyL = Mathf.Max(1.2f, maxZ - minZ) * 1.06f;
            float bodyH = 1.62f;
            float floorY = sumY + 0.68f;
            float roofY = floorY + bodyH;
            Vector3 ctr = new Vector3(cx, (floorY + roofY) * 0.5f, cz);
            Vector3 worldCtr = root.TransformPoint(ctr);
            return new Bounds(worldCtr, HumveeVisualUtil.WorldSize(root, new Vector3(bodyW, bodyH, bodyL)));
        }

        /// <summary>
        /// Levels the root to pure yaw and casts a ray down from 20 above it (80 long, all layers,
        /// triggers ignored) with the vehicle's own colliders disabled, so the ray cannot hit the
        /// vehicle. Each collider's previous enabled state is then restored, and the root is moved
        /// so the lowest wheel point meets the hit point plus SpawnGroundOffset. Without a hit,
        /// only the levelling remains.
        /// </summary>
        internal static void SnapToGround(Transform root, WheelCollider[] wheels, Transform visualRoot = null, Transform[] hubs = null)
        {
            float yaw = root.eulerAngles.y;
            root.rotation = Quaternion.Euler(0f, yaw, 0f);

            Collider[] colliders = root.GetComponentsInChildren<Collider>(true);
            bool[] wasEnabled = new bool[colliders.Length];
            for (int i = 0; i < colliders.Length; i++)
            {
                wasEnabled[i] = colliders[i] != null && colliders[i].enabled;
                if (colliders[i] != null)
                    colliders[i].enabled = false;
            }

            bool hit = Physics.Raycast(
                root.position + Vector3.up * 20f,
                Vector3.down,
                out RaycastHit ground,
                80f,
                ~0,
                QueryTriggerInteraction.Ignore);

            for (int i = 0; i < colliders.Length; i++)
            {
                if (colliders[i] != null)
                    colliders[i].enabled = wasEnabled[i];
            }

            if (!hit)
                return;

            // The lowest point comes from the hub meshes first, then from the collider bottoms
            // (centre y minus radius), and finally from the root position itself.
            float bottom = float.MaxValue;
            if (hubs != null)
            {
                foreach (Transform h in hubs)
                {
                    if (h != null)
                        bottom = Mathf.Min(bottom, GetMeshWorldMinY(h));
                }
            }

            if (bottom > 1e8f && wheels != null)
            {
                foreach (WheelCollider wc in wheels)
                {
                    if (wc != null)
                        bottom = Mathf.Min(bottom, wc.transform.position.y - wc.radius);
                }
            }

            if (bottom > 1e8f)
                bottom = root.position.y;

            Vector3 p = root.position;
            // Example: ground at 12.0, lowest tire at 12.35 and an offset of 0.05 move the root
            // down by 0.30.
            p.y += ground.point.y - bottom + LavAdConfig.SpawnGroundOffset;
            root.position = p;
            // SyncTransforms pushes the moved transform into the physics scene before the next
            // query.
            Physics.SyncTransforms();
            Plugin.Log.LogInfo($"LAV-AD SnapToGround y={p.y:F2} ground={ground.point.y:F2} bottom={bottom:F2}");
        }

        /// <summary>Driver / gunner seat locals — over deck, not through wheels.</summary>
        internal static bool TryGetSeatLocals(Transform vehicleRoot, Transform visual, out Vector3[] locals)
        {
            // Returns five root-local points in order: driver, turret seat, second turret seat, a
            // seat opposite the driver and a rear passenger seat. Length and centre line come from
            // the hull box when wheel colliders exist, otherwise from the visual bounds. Returns
            // false only when vehicleRoot is null.
            locals = null;
            if (vehicleRoot == null)
                return false;

            Transform vis = visual != null ? visual : vehicleRoot;
            Bounds vb = Encapsulate(vis);
            Vector3 min = vehicleRoot.InverseTransformPoint(vb.min);
            Vector3 max = vehicleRoot.InverseTransformPoint(vb.max);
            Vector3 center = vehicleRoot.InverseTransformPoint(vb.center);

            // Seat height is 30% up the visual bounds, with the height counted as at least 0.45.
            // Example: a visual height of 3.0 puts the seats 0.9 above the bottom.
            float roofY = min.y + Mathf.Max(0.45f, max.y - min.y) * 0.3f;
            float halfW = Mathf.Max(0.4f, (max.x - min.x) * 0.5f);
            float halfL = Mathf.Max(0.6f, (max.z - min.z) * 0.5f);

            float rearZ = min.z;
            float frontZ = max.z;
            float midX = center.x;
            float hullHalfW = halfW;

            WheelCollider[] wheels = vehicleRoot.GetComponentsInChildren<WheelCollider>(true);
            if (TryHullLocalBox(vehicleRoot, wheels, out Vector3 hmin, out Vector3 hmax))
            {
                rearZ = hmin.z;
                frontZ = hmax.z;
                midX = (hmin.x + hmax.x) * 0.5f;
                hullHalfW = Mathf.Max(0.4f, (hmax.x - hmin.x) * 0.5f);
            }

            float length = Mathf.Max(1.2f, frontZ - rearZ);
            // The driver sits DriverSeatSideFrac of the half-width toward negative X and
            // DriverSeatFromNoseFrac of the length back from the front.
            Vector3 driver = new Vector3(midX - hullHalfW * LavAdConfig.DriverSeatSideFrac, roofY, frontZ - length * LavAdConfig.DriverSeatFromNoseFrac);

            Transform turret = FindChildByName(vis, "Object_5");
            Vector3 turretSeat;
            if (turret != null)
            {
                turretSeat = vehicleRoot.InverseTransformPoint(GetMeshCenter(turret));
                // The turret seat is Object_5's mesh centre lifted by 0.18.
                turretSeat.y += 0.18f;
            }
            else
            {
                turretSeat = new Vector3(center.x, roofY + 0.7f, center.z + halfL * 0.04f);
            }

            // Second turret seat: 22% of the visual half-width toward positive X, 0.06 higher and
            // 0.22 further back.
            Vector3 sideStep = new Vector3(halfW * 0.22f, 0.06f, -0.22f);
            Vector3 turret2 = turretSeat + sideStep;

            var list = new List<Vector3>
            {
                driver,
                turretSeat,
                turret2
            };

            list.Add(new Vector3(
                midX + hullHalfW * LavAdConfig.DriverSeatSideFrac,
                roofY,
                driver.z));
            list.Add(new Vector3(midX, roofY, rearZ + length * LavAdConfig.PassengerSeatFromSternFrac));

            locals = list.ToArray();
            return true;
        }

        /// <summary>
        /// Depth-first, pre-order search that includes root itself. The first match in child order
        /// wins, and case is ignored.
        /// </summary>
        internal static Transform FindChildByName(Transform root, string name)
        {
            if (root == null || string.IsNullOrEmpty(name))
                return null;
            if (string.Equals(root.name, name, StringComparison.OrdinalIgnoreCase))
                return root;

            for (int i = 0; i < root.childCount; i++)
            {
                Transform f = FindChildByName(root.GetChild(i), name);
                if (f != null)
                    return f;
            }

            return null;
        }

        /// <summary>
        /// Prefers configured named tires that are disc-shaped; with at least four, the list is
        /// padded toward eight and the front axles are marked. Otherwise renderers are scanned for
        /// low, disc-shaped tires outside hull and combat parts. If both searches give fewer than
        /// four, the named disc list comes back unmarked and the caller switches to synthetic
        /// corners.
        /// </summary>
        private static List<WheelCand> FindEightTires(Transform visualRoot, Transform vehicleRoot)
        {
            List<WheelCand> named = FindNamedTires(visualRoot, vehicleRoot);
            var discNamed = new List<WheelCand>(named.Count);
            for (int i = 0; i < named.Count; i++)
            {
                if (named[i].transform == null)
                    continue;
                if (IsLocalDiscTire(named[i].transform))
                    discNamed.Add(named[i]);
            }

            Plugin.Log.LogInfo($"LAV-AD named Object_14-19: {named.Count} kept={discNamed.Count}");

            // Never treat duplicate_tire as an 8th wheel — it floats behind the hubs.
            HideDuplicateTireSlab(visualRoot);

            if (discNamed.Count >= 4)
            {
                CompleteEightByEight(discNamed);
                Plugin.Log.LogInfo($"LAV-AD tires from names: {discNamed.Count}");
                return MarkSteerAxles(discNamed);
            }

            List<WheelCand> shaped = DetectTireShaped(visualRoot, vehicleRoot);
            // The shape search excludes only by renderer name, so parts excluded by an ancestor's
            // name are filtered out here.
            shaped = shaped.FindAll(c =>
                c.transform != null && !IsCombatOrHullPart(c.transform));
            if (shaped.Count >= 4)
            {
                CompleteEightByEight(shaped);
                Plugin.Log.LogInfo($"LAV-AD tires by disc shape: {shaped.Count}");
                return MarkSteerAxles(shaped);
            }

            return discNamed;
        }

        /// <summary>
        /// Disables each renderer whose name contains any configured duplicate-tire name, ignoring
        /// case. The objects themselves stay active.
        /// </summary>
        private static void HideDuplicateTireSlab(Transform visualRoot)
        {
            if (visualRoot == null)
                return;

            int hid = 0;
            Renderer[] renderers = visualRoot.GetComponentsInChildren<Renderer>(true);
            for (int i = 0; i < renderers.Length; i++)
            {
                Renderer r = renderers[i];
                if (r == null)
                    continue;
                string n = r.name;
                string[] dup = LavAdConfig.DuplicateTireObjects;
                bool dupName = false;
                for (int d = 0; d < dup.Length; d++)
                {
                    if (n.IndexOf(dup[d], StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        dupName = true;
                        break;
                    }
                }

                if (!dupName)
                    continue;
                r.enabled = false;
                hid++;
            }

            if (hid > 0)
                Plugin.Log.LogInfo($"LAV-AD hid duplicate tire slab renderers={hid}");
        }

        /// <summary>One real disc per hub — kill old/stump meshes parented on top of object_14–19.</summary>
        private static void DeduplicateHubTires(Transform[] hubs)
        {
            // Among the enabled disc-shaped renderers under each hub, keeps the one with the
            // largest bounds diagonal and disables the rest unless they look like hubcaps. On a
            // tie, the earliest one found is kept.
            if (hubs == null)
                return;

            for (int h = 0; h < hubs.Length; h++)
            {
                Transform hub = hubs[h];
                if (hub == null)
                    continue;

                var discs = new List<Renderer>();
                Renderer[] rs = hub.GetComponentsInChildren<Renderer>(true);
                for (int i = 0; i < rs.Length; i++)
                {
                    if (rs[i] == null || !rs[i].enabled)
                        continue;
                    Transform t = rs[i].transform;
                    if (t == hub || t.IsChildOf(hub))
                    {
                        if (IsLocalDiscTire(t))
                            discs.Add(rs[i]);
                    }
                }

                if (discs.Count <= 1)
                    continue;

                Renderer keep = discs[0];
                float best = discs[0].bounds.size.magnitude;
                for (int i = 1; i < discs.Count; i++)
                {
                    float m = discs[i].bounds.size.magnitude;
                    if (m > best)
                    {
                        best = m;
                        keep = discs[i];
                    }
                }

                for (int i = 0; i < discs.Count; i++)
                {
                    if (discs[i] == keep)
                        continue;
                    if (LooksLikeHubcap(discs[i], hub.position))
                        continue;
                    discs[i].enabled = false;
                    Plugin.Log.LogInfo($"LAV-AD hub '{hub.name}' dropped extra tire '{discs[i].name}'");
                }
            }
        }

        /// <summary>
        /// Disables every enabled disc-shaped renderer that is not under a hub, so only tires moved
        /// onto hubs stay visible.
        /// </summary>
        private static void DisableStrayTireMeshes(Transform visualRoot, Transform[] hubs)
        {
            if (visualRoot == null)
                return;

            int hid = 0;
            Renderer[] renderers = visualRoot.GetComponentsInChildren<Renderer>(true);
            for (int i = 0; i < renderers.Length; i++)
            {
                Renderer r = renderers[i];
                if (r == null || !r.enabled)
                    continue;
                Transform t = r.transform;

                if (!IsLocalDiscTire(t))
                    continue;

                bool onHub = false;
                if (hubs != null)
                {
                    for (int h = 0; h < hubs.Length; h++)
                    {
                        if (hubs[h] != null && t.IsChildOf(hubs[h]))
                        {
                            onHub = true;
                            break;
                        }
                    }
                }

                if (onHub)
                    continue;

                r.enabled = false;
                hid++;
                Plugin.Log.LogInfo($"LAV-AD hid stray tire mesh '{t.name}'");
            }

            if (hid > 0)
                Plugin.Log.LogInfo($"LAV-AD hid {hid} stray tire mesh(es) not on a hub");
        }

        /// <summary>
        /// Judges shape from the first active child mesh's own bounds, ignoring transform scale.
        /// The longest side must be 0.5–1.35, the shortest 0.1–0.55, and the middle at least 70% of
        /// the longest. Example: (0.35, 1.1, 1.1) passes; (0.35, 1.1, 0.6) fails because 0.6 &lt;
        /// 0.77.
        /// </summary>
        private static bool IsLocalDiscTire(Transform t)
        {
            if (t == null)
                return false;
            MeshFilter mf = t.GetComponentInChildren<MeshFilter>();
            if (mf == null || mf.sharedMesh == null)
                return false;

            Vector3 ext = mf.sharedMesh.bounds.size;
            float maxDim = Mathf.Max(ext.x, Mathf.Max(ext.y, ext.z));
            float minDim = Mathf.Min(ext.x, Mathf.Min(ext.y, ext.z));
            float midDim = ext.x + ext.y + ext.z - maxDim - minDim;
            if (maxDim < 0.5f || maxDim > 1.35f)
                return false;
            if (minDim < 0.1f || minDim > 0.55f)
                return false;
            if (midDim < maxDim * 0.7f)
                return false;
            return true;
        }

        /// <summary>
        /// Looks up each configured wheel name, first by depth-first search and then by a flat scan
        /// that includes inactive objects. A candidate is made only if a renderer sits at or below
        /// the match. With fewer than six found, a second pass adds renderers whose object name
        /// matches exactly and that are not already listed.
        /// </summary>
        private static List<WheelCand> FindNamedTires(Transform visualRoot, Transform vehicleRoot)
        {
            var list = new List<WheelCand>();
            foreach (string n in LavAdConfig.WheelObjectNames)
            {
                Transform t = FindChildByName(visualRoot, n);
                if (t == null)
                {
                    Transform[] all = visualRoot.GetComponentsInChildren<Transform>(true);
                    for (int i = 0; i < all.Length; i++)
                    {
                        if (all[i] != null && string.Equals(all[i].name, n, StringComparison.OrdinalIgnoreCase))
                        {
                            t = all[i];
                            break;
                        }
                    }
                }

                if (t == null)
                    continue;

                if (!TryMakeCand(t, vehicleRoot, n, out WheelCand c))
                    continue;
                list.Add(c);
                Plugin.Log.LogInfo($"LAV-AD named '{n}' local=({c.localX:F2},{c.localPos.y:F2},{c.localZ:F2}) r={c.radius:F2} disc={IsLocalDiscTire(t)}");
            }

            // Six or more named tires is enough to skip the renderer pass.
            if (list.Count >= 6)
                return list;

            Renderer[] renderers = visualRoot.GetComponentsInChildren<Renderer>(true);
            for (int i = 0; i < renderers.Length; i++)
            {
                Renderer r = renderers[i];
                if (r == null)
                    continue;
                bool matched = false;
                foreach (string n in LavAdConfig.WheelObjectNames)
                {
                    if (string.Equals(r.name, n, StringComparison.OrdinalIgnoreCase) ||
                        string.Equals(r.transform.name, n, StringComparison.OrdinalIgnoreCase))
                    {
                        matched = true;
                        break;
                    }
                }

                if (!matched || list.Exists(c => c.transform == r.transform))
                    continue;
                if (TryMakeCand(r.transform, vehicleRoot, r.name, out WheelCand c2))
                {
                    list.Add(c2);
                    Plugin.Log.LogInfo($"LAV-AD named via renderer '{r.name}'");
                }
            }

            return list;
        }

        /// <summary>
        /// Renderers qualify when they avoid the excluded names, have a bounds diagonal between 2%
        /// and 22% of the whole model's, and are disc-shaped. Example: a model diagonal of 10
        /// allows 0.2 to 2.2. Of those, the method keeps the ones whose bottom is within tolerance
        /// of the lowest (at least 0.12, or 8% of model height), uses all of them if that leaves
        /// fewer than four, and trims to the eight lowest.
        /// </summary>
        private static List<WheelCand> DetectTireShaped(Transform visualRoot, Transform vehicleRoot)
        {
            Bounds body = Encapsulate(visualRoot);
            float bodySpan = Mathf.Max(0.01f, body.size.magnitude);
            var raw = new List<WheelCand>();

            Renderer[] renderers = visualRoot.GetComponentsInChildren<Renderer>(true);
            for (int i = 0; i < renderers.Length; i++)
            {
                Renderer r = renderers[i];
                if (r == null)
                    continue;
                string rn = r.name;
                if (rn.IndexOf("Object_5", StringComparison.OrdinalIgnoreCase) >= 0)
                    continue;
                if (rn.IndexOf("Object_36", StringComparison.OrdinalIgnoreCase) >= 0)
                    continue;
                if (rn.IndexOf("Object_35", StringComparison.OrdinalIgnoreCase) >= 0)
                    continue;
                if (rn.IndexOf("Object_28", StringComparison.OrdinalIgnoreCase) >= 0)
                    continue;
                if (IsDuplicateTireName(rn) || string.Equals(rn, "Object_20", StringComparison.OrdinalIgnoreCase))
                    continue;
                Bounds b = r.bounds;
                float sz = b.size.magnitude;
                if (sz < bodySpan * 0.02f || sz > bodySpan * 0.22f)
                    continue;
                if (!TryMakeCand(r.transform, vehicleRoot, r.name, out WheelCand c))
                    continue;
                if (!IsLocalDiscTire(r.transform))
                    continue;
                raw.Add(c);
            }

            if (raw.Count < 4)
                return raw;

            // Sorted by world bottom Y, so raw[0] is the lowest mesh and sets the floor.
            raw.Sort((a, b) => a.minY.CompareTo(b.minY));
            float floor = raw[0].minY;
            float tol = Mathf.Max(0.12f, body.size.y * 0.08f);
            var bottom = new List<WheelCand>();
            foreach (WheelCand c in raw)
            {
                if (c.minY <= floor + tol)
                    bottom.Add(c);
            }

            if (bottom.Count < 4)
                bottom = raw;

            if (bottom.Count > 8)
            {
                bottom.Sort((a, b) => a.minY.CompareTo(b.minY));
                bottom = bottom.GetRange(0, 8);
            }

            return bottom;
        }

        /// <summary>
        /// Builds a candidate from the first renderer at or below t. X, Z and localPos are the
        /// bounds centre in vehicle-root space, minY is the world bottom, and the radius is the
        /// larger of the Y half-height and the smaller of the X and Z half-extents. Example:
        /// extents (0.2, 0.55, 0.56) give max(0.55, 0.2) = 0.55.
        /// </summary>
        private static bool TryMakeCand(Transform t, Transform vehicleRoot, string label, out WheelCand cand)
        {
            cand = default;
            Renderer r = t.GetComponentInChildren<Renderer>();
            if (r == null)
                return false;

            Bounds b = r.bounds;
            Vector3 lc = vehicleRoot.InverseTransformPoint(b.center);
            cand = new WheelCand
            {
                transform = t,
                localX = lc.x,
                localZ = lc.z,
                minY = b.min.y,
                radius = Mathf.Max(b.extents.y, Mathf.Min(b.extents.x, b.extents.z)),
                localPos = lc,
                label = label,
                isFront = false
            };
            return true;
        }

        /// <summary>
        /// Uses world renderer bounds: the longest side must be 0.2–1.85, the shortest no more than
        /// 62% of the longest, and the middle at least 55% of it. Example: (0.4, 1.0, 1.0) passes,
        /// while (0.9, 1.0, 1.0) fails on the 62% rule.
        /// </summary>
        private static bool IsTireShaped(WheelCand c)
        {
            if (c.transform == null)
                return false;
            Renderer r = c.transform.GetComponentInChildren<Renderer>();
            if (r == null)
                return false;
            Vector3 sz = r.bounds.size;
            float maxD = Mathf.Max(sz.x, Mathf.Max(sz.y, sz.z));
            float minD = Mathf.Min(sz.x, Mathf.Min(sz.y, sz.z));
            // Tire = long wheel radius in one dim, thin width in another; hubcaps reject.
            if (maxD < 0.2f || maxD > 1.85f)
                return false;
            if (minD > maxD * 0.62f)
                return false;
            float sum = sz.x + sz.y + sz.z;
            if (sum - maxD - minD < maxD * 0.55f)
                return false;
            return true;
        }

        /// <summary>
        /// One wheel position, real or synthetic. transform is null for synthetic entries; localX,
        /// localZ and localPos are in vehicle-root space, and minY is a bottom height used for
        /// sorting. Because this is a struct, MarkSide sets isFront on a copy and adds that copy to
        /// the new list.
        /// </summary>
        private struct WheelCand
        {
            internal Transform transform;
            internal bool isFront;
            internal float localX, localZ, minY;
            internal float radius;
            internal Vector3 localPos;
            internal string label;
        }

        /// <summary>
        /// Fills an 8×8 layout from 4–7 wheels. Side X is each side's average, Y and radius are
        /// averages over all wheels, and axle rows come from clustering Z with a 0.40 gap. A
        /// synthetic candidate is added for each side/row slot with no wheel within 0.75 in X and
        /// 0.55 in Z. Lists outside 4–7, or with one side empty, are left unchanged.
        /// </summary>
        private static void CompleteEightByEight(List<WheelCand> list)
        {
            if (list == null || list.Count >= 8 || list.Count < 4)
                return;

            float leftX = 0f;
            float rightX = 0f;
            float sumY = 0f;
            float sumR = 0f;
            int leftCount = 0;
            int rightCount = 0;
            var zs = new List<float>(list.Count);

            foreach (WheelCand c in list)
            {
                zs.Add(c.localZ);
                sumY += c.localPos.y;
                sumR += c.radius;
                if (c.localX <= 0f)
                {
                    leftX += c.localX;
                    leftCount++;
                }
                else
                {
                    rightX += c.localX;
                    rightCount++;
                }
            }

            if (leftCount == 0 || rightCount == 0)
                return;

            leftX /= leftCount;
            rightX /= rightCount;
            float y = sumY / list.Count;
            float r = Mathf.Clamp(sumR / list.Count, LavAdConfig.WheelRadiusMin, LavAdConfig.WheelRadiusMax);
            var zRows = Cluster1D(zs, gap: 0.40f);

            // With fewer than three rows, four evenly spaced rows span the front-most to rear-most
            // Z, unless that span is under 0.8. Example: Z from -2.1 to 2.4 gives rows 2.4, 0.9,
            // -0.6, -2.1.
            if (zRows.Count < 3)
            {
                float wMin = zs[0];
                float wMax = zs[0];
                foreach (float z in zs)
                {
                    wMin = Mathf.Min(wMin, z);
                    wMax = Mathf.Max(wMax, z);
                }

                if (wMax - wMin < 0.8f)
                    return;
                zRows = new List<float> { wMax, Mathf.Lerp(wMin, wMax, 0.6666667f), Mathf.Lerp(wMin, wMax, 0.33333334f), wMin };
            }
            else if (zRows.Count == 3)
            {
                // With three rows, sorted front to back: if the front gap is the wider, a row is
                // inserted in it at the rear gap's spacing; otherwise a row is added behind the
                // last at the front gap's spacing. Example: 2.4, 0.9, -2.1 adds -3.6; 2.4, -0.6,
                // -2.1 inserts 0.9.
                zRows.Sort((a, b) => b.CompareTo(a));
                float spanFront = zRows[0] - zRows[1];
                float spanRear = zRows[1] - zRows[2];
                if (spanFront >= spanRear)
                    zRows.Insert(1, zRows[0] - spanRear);
                else
                    zRows.Add(zRows[2] - spanFront);
            }

            int added = 0;
            float[] sides = { leftX, rightX };
            foreach (float sx in sides)
            {
                foreach (float sz in zRows)
                {
                    bool has = false;
                    foreach (WheelCand c in list)
                    {
                        if (Mathf.Abs(c.localX - sx) < 0.75f && Mathf.Abs(c.localZ - sz) < 0.55f)
                        {
                            has = true;
                            break;
                        }
                    }

                    if (has)
                        continue;

                    list.Add(new WheelCand
                    {
                        transform = null,
                        localX = sx,
                        localZ = sz,
                        localPos = new Vector3(sx, y, sz),
                        radius = r,
                        isFront = false,
                        label = $"synth_{(sx < 0f ? "L" : "R")}_{sz:F2}",
                        minY = y - r
                    });
                    added++;
                }
            }

            if (added > 0)
                Plugin.Log.LogInfo($"LAV-AD filled {added} missing 8×8 hubs (now {list.Count})");
        }

        /// <summary>
        /// Sorts a copy and starts a new cluster whenever consecutive values are more than gap
        /// apart. It returns each cluster's mean in ascending order and needs at least one value.
        /// Example: 2.35, 2.45, 0.9, -2.1 with gap 0.4 give -2.1, 0.9, 2.4.
        /// </summary>
        private static List<float> Cluster1D(List<float> values, float gap)
        {
            var sorted = new List<float>(values);
            sorted.Sort();
            var clusters = new List<float>();
            float acc = sorted[0];
            int n = 1;
            for (int i = 1; i < sorted.Count; i++)
            {
                if (sorted[i] - sorted[i - 1] > gap)
                {
                    clusters.Add(acc / n);
                    acc = sorted[i];
                    n = 1;
                }
                else
                {
                    acc += sorted[i];
                    n++;
                }
            }

            clusters.Add(acc / n);
            return clusters;
        }

        /// <summary>
        /// Splits candidates by the sign of localX (0 goes left) and sorts each side front to back
        /// by descending Z. The front ones are marked as steering. The returned list holds all left
        /// entries, then all right ones.
        /// </summary>
        private static List<WheelCand> MarkSteerAxles(List<WheelCand> candidates)
        {
            var left = new List<WheelCand>();
            var right = new List<WheelCand>();
            foreach (WheelCand c in candidates)
            {
                if (c.localX <= 0f)
                    left.Add(c);
                else
                    right.Add(c);
            }

            left.Sort((a, b) => b.localZ.CompareTo(a.localZ));
            right.Sort((a, b) => b.localZ.CompareTo(a.localZ));

            var marked = new List<WheelCand>(candidates.Count);
            MarkSide(left, marked);
            MarkSide(right, marked);
            Plugin.Log.LogInfo($"LAV-AD steer axles L={left.Count} R={right.Count} total={marked.Count}");
            return marked;
        }

        private static void MarkSide(List<WheelCand> side, List<WheelCand> into)
        {
            // Three or more wheels on a side steer the front two; fewer steer only the front one.
            int n = side.Count >= 4 ? 2 : (side.Count >= 3 ? 2 : 1);
            for (int i = 0; i < side.Count; i++)
            {
                WheelCand c = side[i];
                c.isFront = i < n;
                into.Add(c);
            }
        }

        /// <summary>
        /// Places eight wheels symmetric about the model's bounds centre. X is at ±38% of the
        /// width, the Z rows at ±36% of the length and ±38% of that, Y one radius above the bounds
        /// bottom, and the radius 11% of the height clamped to config. The front two rows steer.
        /// Example: a 7.0-long model gets rows at ±2.52 and ±0.96.
        /// </summary>
        private static List<WheelCand> CreateSyntheticCorners(Transform visualRoot, Transform vehicleRoot)
        {
            Bounds body = Encapsulate(visualRoot);
            Vector3 center = vehicleRoot.InverseTransformPoint(body.center);
            float track = body.size.x * 0.38f;
            float baseHalf = body.size.z * 0.36f;
            float radius = Mathf.Clamp(body.size.y * 0.11f, LavAdConfig.WheelRadiusMin, LavAdConfig.WheelRadiusMax);
            float y = vehicleRoot.InverseTransformPoint(
                new Vector3(body.center.x, body.min.y + radius, body.center.z)).y;
            float front1 = baseHalf;
            float front2 = baseHalf * 0.38f;
            float rear1 = -baseHalf * 0.38f;
            float rear2 = -baseHalf;

            var list = new List<WheelCand>(8);
            // Long component = vehicle length (Z) — 4 rows at front/rear, not 4 stacked left pairs.
            AddSynthetic(-track, front1, true, "synth_FL1");
            AddSynthetic(track, front1, true, "synth_FR1");
            AddSynthetic(-track, front2, true, "synth_FL2");
            AddSynthetic(track, front2, true, "synth_FR2");
            AddSynthetic(-track, rear1, false, "synth_RL1");
            AddSynthetic(track, rear1, false, "synth_RR1");
            AddSynthetic(-track, rear2, false, "synth_RL2");
            AddSynthetic(track, rear2, false, "synth_RR2");

            Plugin.Log.LogInfo($"LAV-AD synthetic 8x8 r={radius:F3}");
            return list;

            // This local function captures list, center, y, radius and body from the enclosing
            // method. Synthetic entries carry no transform.
            void AddSynthetic(float x, float z, bool front, string label)
            {
                list.Add(new WheelCand
                {
                    localX = x,
                    localZ = z,
                    localPos = new Vector3(center.x + x, y, center.z + z),
                    radius = radius,
                    isFront = front,
                    label = label,
                    minY = body.min.y
                });
            }
        }

        /// <summary>
        /// Sets radius, suspension and mass from config, plus fixed friction curves. JointSpring
        /// and WheelFrictionCurve are structs, so each is copied, edited and assigned back; editing
        /// the copy alone would change nothing. Forward grip peaks at 1.55 at slip 0.3 and settles
        /// to 1.12 past 0.62. Sideways grip peaks at 1.18 at 0.24 and settles to 0.95 past 0.5.
        /// </summary>
        private static void ApplyWheelPhysics(WheelCollider wc, float radius)
        {
            wc.radius = radius;
            wc.suspensionDistance = LavAdConfig.WheelSuspensionDistance;
            wc.mass = LavAdConfig.WheelMass;

            JointSpring sus = wc.suspensionSpring;
            sus.spring = LavAdConfig.WheelSpring;
            sus.damper = LavAdConfig.WheelDamper;
            sus.targetPosition = LavAdConfig.WheelSpringTarget;
            wc.suspensionSpring = sus;

            WheelFrictionCurve f = wc.forwardFriction;
            f.extremumSlip = 0.3f;
            f.extremumValue = 1.55f;
            f.asymptoteSlip = 0.62f;
            f.asymptoteValue = 1.12f;
            f.stiffness = 3.15f;
            wc.forwardFriction = f;

            WheelFrictionCurve s = wc.sidewaysFriction;
            s.extremumSlip = 0.24f;
            s.extremumValue = 1.18f;
            s.asymptoteSlip = 0.5f;
            s.asymptoteValue = 0.95f;
            s.stiffness = 2.05f;
            wc.sidewaysFriction = s;
        }

        /// <summary>
        /// Scales uniformly so the longer horizontal side of the world bounds equals TargetLength.
        /// Models under 0.5 long, or already within 2% of the target, are left as they are.
        /// Example: a 5.6-long model with a 7.0 target is multiplied by 1.25.
        /// </summary>
        private static void FitToTargetLength(Transform visual)
        {
            Bounds b = Encapsulate(visual);
            float len = Mathf.Max(b.size.x, b.size.z);
            if (len < 0.5f)
                return;

            float k = LavAdConfig.TargetLength / len;
            if (Mathf.Abs(k - 1f) < 0.02f)
                return;

            visual.localScale *= k;
            Physics.SyncTransforms();
            Plugin.Log.LogInfo($"LAV-AD fit length {len:F2} → {LavAdConfig.TargetLength:F2}");
        }

        /// <summary>
        /// Builds a level heading from the model's forward and sets the rotation to that heading
        /// followed by a -90° pitch about X. Any other part of the previous rotation is discarded.
        /// Two corrections may follow: a 180° yaw when the nose test says the front points
        /// backward, and a 180° roll about the heading when the tires' average height is more than
        /// 0.08 above the bounds centre.
        /// </summary>
        private static void OrientDriveAxes(Transform visual)
        {
            Vector3 fwd = Vector3.ProjectOnPlane(visual.forward, Vector3.up);
            // When forward is vertical, -up gives the heading, and world forward is the last
            // resort.
            if (fwd.sqrMagnitude < 0.0001f)
                fwd = Vector3.ProjectOnPlane(-visual.up, Vector3.up);
            if (fwd.sqrMagnitude < 0.0001f)
                fwd = Vector3.forward;
            fwd.Normalize();

            Quaternion drive = Quaternion.LookRotation(fwd, Vector3.up);
            visual.rotation = drive * Quaternion.Euler(-90f, 0f, 0f);
            Physics.SyncTransforms();

            if (NoseAlongSpawn(visual, fwd) < 0f)
            {
                visual.rotation = Quaternion.AngleAxis(180f, Vector3.up) * visual.rotation;
                Physics.SyncTransforms();
                Plugin.Log.LogInfo("LAV-AD orient: yaw 180, glacis was opposite spawn forward");
            }

            Bounds b = Encapsulate(visual);
            if (TryAverageTireWorldY(visual, out float tireY) && tireY > b.center.y + 0.08f)
            {
                visual.rotation = Quaternion.AngleAxis(180f, fwd) * visual.rotation;
                Physics.SyncTransforms();
                Plugin.Log.LogInfo("LAV-AD orient: roll 180, tires were above hull");
            }

            Plugin.Log.LogInfo("LAV-AD orient: prefab Rx(-90), wheels down, nose along spawn forward");
        }

        /// <summary>
        /// Positive when the nose lies along fwd. Headlights ahead of the bounds centre mark the
        /// front; failing that, Object_5 behind the centre marks the front, hence the negated dot.
        /// With neither, it returns 1, so no yaw flip happens.
        /// </summary>
        private static float NoseAlongSpawn(Transform visual, Vector3 fwd)
        {
            Vector3 c = Encapsulate(visual).center;
            if (TryHeadlightWorld(visual, out Vector3 headlamps))
                return Vector3.Dot(headlamps - c, fwd);

            Transform turret = FindChildByName(visual, "Object_5");
            if (turret != null)
                return -Vector3.Dot(GetMeshCenter(turret) - c, fwd);

            return 1f;
        }

        /// <summary>
        /// Averages the world positions of whichever named headlights exist, and returns false when
        /// none do.
        /// </summary>
        private static bool TryHeadlightWorld(Transform visual, out Vector3 world)
        {
            world = Vector3.zero;
            int n = 0;
            foreach (string hl in HeadlightNames)
            {
                Transform t = FindChildByName(visual, hl);
                if (t == null)
                    continue;
                world += t.position;
                n++;
            }

            if (n == 0)
                return false;

            world /= n;
            return true;
        }

        /// <summary>
        /// Needs at least four tire centres; with fewer it reports no answer and the roll check is
        /// skipped.
        /// </summary>
        private static bool TryAverageTireWorldY(Transform visual, out float y)
        {
            y = 0f;
            var centers = CollectTireWorldCenters(visual);
            if (centers.Count < 4)
                return false;

            float sum = 0f;
            foreach (Vector3 c in centers)
                sum += c.y;

            y = sum / centers.Count;
            return true;
        }

        /// <summary>
        /// Takes the named disc tires first. With fewer than four, it adds the bounds centres of
        /// disc-shaped renderers, skipping any within about 0.22 of one already listed (0.05
        /// squared).
        /// </summary>
        private static List<Vector3> CollectTireWorldCenters(Transform visual)
        {
            var centers = new List<Vector3>(8);
            foreach (string n in LavAdConfig.WheelObjectNames)
            {
                Transform t = FindChildByName(visual, n);
                if (t == null || !IsLocalDiscTire(t))
                    continue;
                centers.Add(GetMeshCenter(t));
            }

            if (centers.Count >= 4)
                return centers;

            Renderer[] renderers = visual.GetComponentsInChildren<Renderer>(true);
            for (int i = 0; i < renderers.Length; i++)
            {
                Renderer r = renderers[i];
                // TryMakeCand is used here only to require a renderer at or below this transform;
                // the candidate itself is discarded.
                if (r == null || !TryMakeCand(r.transform, visual, r.name, out WheelCand c))
                    continue;
                if (!IsLocalDiscTire(r.transform))
                    continue;
                Vector3 mc = r.bounds.center;
                bool dup = false;
                foreach (Vector3 e in centers)
                {
                    if ((e - mc).sqrMagnitude < 0.05f)
                    {
                        dup = true;
                        break;
                    }
                }

                if (!dup)
                    centers.Add(mc);
            }

            return centers;
        }

        /// <summary>
        /// The radius is the drop from the given centre to the lowest renderer bottom under the
        /// transform, disabled renderers included, clamped to the config limits. With no renderers
        /// it returns WheelRadiusMin. Example: centre y 1.10 and lowest bottom 0.55 give 0.55
        /// before clamping.
        /// </summary>
        private static float MeasureTireRadius(Transform wheelT, Vector3 center)
        {
            float minY = float.MaxValue;
            Renderer[] rs = wheelT.GetComponentsInChildren<Renderer>(true);
            for (int i = 0; i < rs.Length; i++)
            {
                if (rs[i] == null)
                    continue;
                minY = Mathf.Min(minY, rs[i].bounds.min.y);
            }

            if (minY >= 1e8f)
                return LavAdConfig.WheelRadiusMin;

            float r = center.y - minY;
            return Mathf.Clamp(r, LavAdConfig.WheelRadiusMin, LavAdConfig.WheelRadiusMax);
        }

        /// <summary>
        /// Moves every direct child by the bounds centre's offset in the visual's local space, so
        /// the root pivot ends at the centre of the rendered model. Offsets under 0.1 (0.01
        /// squared) are ignored.
        /// </summary>
        private static void RecenterOnAabb(Transform visual)
        {
            Bounds b = Encapsulate(visual);
            Vector3 shift = visual.InverseTransformPoint(b.center);
            if (shift.sqrMagnitude < 0.01f)
                return;

            for (int i = 0; i < visual.childCount; i++)
                visual.GetChild(i).localPosition -= shift;
            Physics.SyncTransforms();
        }

        /// <summary>
        /// World centre of the first renderer at or below t, or t's pivot when there is none. Any
        /// later renderers are ignored.
        /// </summary>
        private static Vector3 GetMeshCenter(Transform t)
        {
            Renderer r = t.GetComponentInChildren<Renderer>();
            return r != null ? r.bounds.center : t.position;
        }

        /// <summary>
        /// World bounds of all renderers on active objects under root. With none, it returns a unit
        /// box at the root position.
        /// </summary>
        private static Bounds Encapsulate(Transform root)
        {
            Renderer[] rs = root.GetComponentsInChildren<Renderer>();
            if (rs.Length == 0)
                return new Bounds(root.position, Vector3.one);

            Bounds b = rs[0].bounds;
            for (int i = 1; i < rs.Length; i++)
                b.Encapsulate(rs[i].bounds);
            return b;
        }

        /// <summary>
        /// True when each axis is within 0.02 of one.
        /// </summary>
        private static bool ApproximatelyOne(Vector3 v)
        {
            return Mathf.Abs(v.x - 1f) < 0.02f && Mathf.Abs(v.y - 1f) < 0.02f && Mathf.Abs(v.z - 1f) < 0.02f;
        }
    }
}
