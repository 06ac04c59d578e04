/*
 * Finds road wheels inside a tracked vehicle's authored meshes and attaches spin components to
 * them. All geometry is handled in the vehicle transform's local space, where negative X marks the
 * left side. Bind first destroys wheel objects made earlier, then measures boxes around the named
 * track meshes and uses them to filter wheel geometry. The in-place path groups a wheel mesh into
 * triangle-connected islands, keeps the round ones, merges them into hubs and gives per-vertex hub
 * tags to TrackInPlaceSpin. The cutting path finds discs from Z-density peaks, moves their
 * triangles into pivoted meshes with TrackDiscSpin and rewrites the source mesh without them.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace HmmwvMod
{
    /// <summary>
    /// M1A2 / M3A3: finds road wheels in the authored meshes and spins them in place
    /// (or as cut-out locked overlays).
    /// </summary>
    internal static class TrackRoadWheels
    {
        /// <summary>
        /// Entry point for one vehicle. A null vehicle returns before anything is touched. Vehicle
        /// ids that match neither config get only the stripping below.
        /// </summary>
        internal static void Bind(Transform vehicle, Transform visual, string vehicleId)
        {
            if (vehicle == null) return;
            // Stripping runs on both roots before detection so objects generated by an earlier
            // call are destroyed. Unity defers Object.Destroy until the end of the frame, so the
            // objects still exist while detection runs.
            StripFakes(vehicle);
            StripFakes(visual);
            if (M1A2Config.IsM1A2(vehicleId))
            {
                // The Abrams path turns the shape test on. SpinWheelIslands, which the in-place
                // route ends in, reads only minRadius, maxRadius and maxX from the cut, so the
                // other thresholds matter only to the disc-based routines.
                SpinInPlaceNamed(vehicle, visual, "M1A2 Abrams", M1A2Config.WheelsPerSide,
                    M1A2Config.TrackObjectNames, M1A2Config.RoadWheelObjectNames, AbramsCut());
                return;
            }
            if (M3A3Config.IsM3A3(vehicleId))
            {
                // Same in-place route for the Bradley. Its cut has the shape test off.
                SpinInPlaceNamed(vehicle, visual, "M3A3 Bradley", M3A3Config.WheelsPerSide,
                    M3A3Config.TrackObjectNames, M3A3Config.RoadWheelObjectNames, BradleyCut());
            }
        }

        /// <summary>
        /// One triangle-connected vertex group that passed the roundness tests in SpinWheelIslands.
        /// </summary>
        struct WheelIsland
        {
            /// <summary>
            /// Indices into the mesh vertex array, shared with the island dictionary rather than
            /// copied.
            /// </summary>
            internal HashSet<int> vertices;
            /// <summary>
            /// Midpoint of the island's vehicle-space bounding box, not the vertex mean.
            /// </summary>
            internal Vector3 center;
            /// <summary>
            /// Mean of half the Y span and half the Z span.
            /// </summary>
            internal float radius;
            /// <summary>
            /// True when the centre's X is negative.
            /// </summary>
            internal bool left;
        }

        /// <summary>
        /// Hub point used by BuildSpinHubs and TryAddEndHub, with its side flag.
        /// </summary>
        struct SpinHub
        {
            /// <summary>
            /// Vehicle-space position of the hub.
            /// </summary>
            internal Vector3 local;
            /// <summary>
            /// For authored joints this comes from the '_track_L' name marker. For synthesized hubs
            /// it comes from the band's side.
            /// </summary>
            internal bool left;
        }

        /// <summary>
        /// Axis-aligned box in vehicle space around all vertices of one track mesh.
        /// </summary>
        struct TrackBand
        {
            /// <summary>
            /// Inclusive bounds, as tested by InBand.
            /// </summary>
            internal float minX, maxX, minY, maxY, minZ, maxZ;
            /// <summary>
            /// True when the X midpoint of the box is negative.
            /// </summary>
            internal bool left;
        }

        /// <summary>
        /// Per-vehicle detection thresholds in vehicle-local units, filled from the config classes.
        /// </summary>
        struct WheelCut
        {
            /// <summary>
            /// Radius window for accepted discs, Y/Z duplicate distance and separate X tolerance, X
            /// half-width of the collection cylinder, and minimum gap between histogram peaks.
            /// </summary>
            internal float minRadius, maxRadius, dupDist, dupX, xHalf, peakSep;
            /// <summary>
            /// Minimum vertex count a disc must reach in TryFullDisc. SpinMeshInPlace needs half of
            /// it, but never fewer than 10.
            /// </summary>
            internal int minDiscVerts;
            /// <summary>
            /// Multiplier on wheels per side that sets the per-side cap in SpinNamed. Values below
            /// 1 count as 1.
            /// </summary>
            internal int faceMul;
            /// <summary>
            /// When true, TryFullDisc also requires DiscIsWheel's extent checks.
            /// </summary>
            internal bool shape;
            /// <summary>
            /// Extent limits for DiscIsWheel, plus the fraction of a band's height below which disc
            /// peaks must sit. DiscIsWheel uses a fixed 0.32 for the lower Z limit.
            /// </summary>
            internal float minX, maxX, minY, maxY, maxZ, maxYFrac;
        }

        /// <summary>
        /// Packs M1A2Config thresholds into a WheelCut with the shape test on.
        /// </summary>
        static WheelCut AbramsCut()
        {
            return new WheelCut
            {
                minRadius = M1A2Config.WheelMinRadius,
                maxRadius = M1A2Config.WheelMaxRadius,
                dupDist = M1A2Config.WheelDupDist,
                dupX = M1A2Config.WheelDupX,
                xHalf = M1A2Config.WheelXHalf,
                peakSep = M1A2Config.WheelPeakSep,
                faceMul = M1A2Config.WheelFacesPerStation,
                minDiscVerts = M1A2Config.WheelMinDiscVerts,
                shape = true,
                minX = M1A2Config.WheelMinXSpan,
                maxX = M1A2Config.WheelMaxXSpan,
                minY = M1A2Config.WheelMinYSpan,
                maxY = M1A2Config.WheelMaxYSpan,
                maxZ = M1A2Config.WheelMaxZSpan,
                maxYFrac = M1A2Config.WheelMaxYFrac,
            };
        }

        /// <summary>
        /// Same fields from M3A3Config, but with the shape test off. In TryFullDisc, Bradley discs
        /// are therefore judged only by vertex count, circle coverage and radius.
        /// </summary>
        static WheelCut BradleyCut()
        {
            return new WheelCut
            {
                minRadius = M3A3Config.WheelMinRadius,
                maxRadius = M3A3Config.WheelMaxRadius,
                dupDist = M3A3Config.WheelDupDist,
                dupX = M3A3Config.WheelDupX,
                xHalf = M3A3Config.WheelXHalf,
                peakSep = M3A3Config.WheelPeakSep,
                faceMul = M3A3Config.WheelFacesPerStation,
                minDiscVerts = M3A3Config.WheelMinDiscVerts,
                shape = false,
                minX = M3A3Config.WheelMinXSpan,
                maxX = M3A3Config.WheelMaxXSpan,
                minY = M3A3Config.WheelMinYSpan,
                maxY = M3A3Config.WheelMaxYSpan,
                maxZ = M3A3Config.WheelMaxZSpan,
                maxYFrac = M3A3Config.WheelMaxYFrac,
            };
        }

        /// <summary>
        /// Cutting path over all named wheel meshes. takenCenter and takenRadius live across the
        /// whole loop, so a disc cut from one mesh blocks duplicates in later meshes and counts
        /// toward their side cap.
        /// </summary>
        static void SpinNamed(Transform vehicle, Transform visual, string label, int perSide,
            string[] trackNames, string[] wheelNames, WheelCut cut)
        {
            // Bands are measured once, before any mesh is cut, so later cuts do not change them.
            List<TrackBand> bands = TrackBands(vehicle, visual, trackNames);
            List<Vector3> takenCenter = new List<Vector3>();
            List<float> takenRadius = new List<float>();
            int n = 0;
            // Side cap for CutLockedWheels. For example, perSide 7 with faceMul 2 allows 14 discs
            // per side, and faceMul 0 still allows 7.
            int faceMax = perSide * Mathf.Max(1, cut.faceMul);
            if (wheelNames != null)
            {
                foreach (string name in wheelNames)
                {
                    // The visual hierarchy is searched first, falling back to the vehicle root.
                    // Names found in neither are skipped silently.
                    Transform src = TrackedVehicleSetup.FindChildByName(visual, name) ?? TrackedVehicleSetup.FindChildByName(vehicle, name);
                    if (src == null) continue;
                    n += CutLockedWheels(src, vehicle, label, bands, takenCenter, takenRadius,
                        faceMax, cut);
                }
            }
            // n is the total of locked wheels across all meshes.
            Plugin.Log.LogInfo(string.Format("{0} locked road wheels={1} bands={2}", label, n, bands.Count));
        }

        /// <summary>
        /// In-place path. Each named wheel mesh gets its own hub set from SpinWheelIslands, and the
        /// bands measured here are the only thing shared between meshes.
        /// </summary>
        static void SpinInPlaceNamed(Transform vehicle, Transform visual, string label, int perSide,
            string[] trackNames, string[] wheelNames, WheelCut cut)
        {
            List<TrackBand> bands = TrackBands(vehicle, visual, trackNames);
            int n = 0;
            if (wheelNames != null)
            {
                foreach (string name in wheelNames)
                {
                    Transform src = TrackedVehicleSetup.FindChildByName(visual, name) ?? TrackedVehicleSetup.FindChildByName(vehicle, name);
                    if (src == null) continue;
                    // A ratio of 0 turns off the static-shell filter in SpinWheelIslands, so every
                    // round island at a hub is tagged to spin.
                    float shellMinRatio = 0f;
                    // For the Bradley, only the mesh named Object_20 gets a shell ratio. Label
                    // matching is ordinal, but the name match ignores case.
                    if (string.Equals(label, "M3A3 Bradley", StringComparison.Ordinal)
                        && string.Equals(name, "Object_20", StringComparison.OrdinalIgnoreCase))
                    {
                        shellMinRatio = M3A3Config.WheelRotatingShellMinRadiusRatio;
                    }
                    // Every Abrams mesh gets the M1A2 ratio. This check comes second and would win
                    // if both labels could match.
                    if (string.Equals(label, "M1A2 Abrams", StringComparison.Ordinal))
                    {
                        shellMinRatio = M1A2Config.WheelRotatingShellMinRadiusRatio;
                    }
                    // The return value is the number of hubs, not islands.
                    n += SpinWheelIslands(src, vehicle, label, bands, cut, shellMinRatio);
                }
            }
            // n totals hubs over all named meshes.
            Plugin.Log.LogInfo(string.Format("{0} in-place road wheels={1}", label, n));
        }

        /// <summary>
        /// Builds a hub list from authored joint transforms. It then adds synthesized hubs near the
        /// ends and top run of each band whose side already has at least one authored hub.
        /// </summary>
        static List<SpinHub> BuildSpinHubs(Transform vehicle, Transform visual, string[] trackNames)
        {
            List<SpinHub> hubs = new List<SpinHub>();
            // Authored hubs come first, so synthesized hubs that lie too close to them are
            // rejected by TryAddEndHub.
            List<Transform> authored = CollectHubs(vehicle);
            for (int ti = 0; ti < authored.Count; ti++)
            {
                Transform t = authored[ti];
                if (t == null) continue;
                // The side comes from the name marker rather than the position, so a '_track_L'
                // joint at positive X still counts as left.
                bool left = t.name.IndexOf("_track_L", StringComparison.Ordinal) >= 0;
                hubs.Add(new SpinHub { local = vehicle.InverseTransformPoint(t.position), left = left });
            }
            // These bands are measured from the track meshes here, separately from any list a
            // caller holds.
            List<TrackBand> bands = TrackBands(vehicle, visual, trackNames);
            for (int bi = 0; bi < bands.Count; bi++)
            {
                TrackBand tb = bands[bi];
                // The mean X and Y of same-side hubs include hubs synthesized for an earlier band
                // on that side, because they are already in the list.
                float sx = 0f, sy = 0f;
                int cnt = 0;
                for (int hi = 0; hi < hubs.Count; hi++)
                {
                    if (hubs[hi].left != tb.left) continue;
                    sx += hubs[hi].local.x;
                    sy += hubs[hi].local.y;
                    cnt++;
                }
                // A side with no authored hubs gets no synthesized ones.
                if (cnt == 0) continue;
                sx /= cnt;
                sy /= cnt;
                // Two end hubs sit pad inside each Z end at the mean hub height. For example, a
                // band with Z from -3 to 3 gives z -2.66 and 2.66.
                float pad = 0.34f;
                TryAddEndHub(hubs, tb.left, new Vector3(sx, sy, tb.minZ + pad));
                TryAddEndHub(hubs, tb.left, new Vector3(sx, sy, tb.maxZ - pad));
                // Three more hubs sit near the band top at maxY - 0.289. With Z from -3 to 3, z2
                // is -2.252 and z3 is 2.252, so the blends put hubs at 0.6756, -0.6756 and 0.
                float endY = tb.maxY - pad * 0.85f;
                float z2 = tb.minZ + pad * 2.2f;
                float z3 = tb.maxZ - pad * 2.2f;
                TryAddEndHub(hubs, tb.left, new Vector3(sx, endY, z2 * 0.35f + z3 * 0.65f));
                TryAddEndHub(hubs, tb.left, new Vector3(sx, endY, z2 * 0.65f + z3 * 0.35f));
                TryAddEndHub(hubs, tb.left, new Vector3(sx, endY, (z2 + z3) * 0.5f));
            }
            return hubs;
        }

        /// <summary>
        /// Adds p unless a same-side hub already lies within 0.4 of it in the Y/Z plane. X is
        /// ignored, so hubs at any X offset on that side still block it.
        /// </summary>
        static void TryAddEndHub(List<SpinHub> list, bool left, Vector3 p)
        {
            for (int i = 0; i < list.Count; i++)
            {
                if (list[i].left != left) continue;
                Vector3 d = list[i].local - p;
                d.x = 0f;
                if (d.sqrMagnitude < 0.4f * 0.4f) return;
            }
            list.Add(new SpinHub { local = p, left = left });
        }

        /// <summary>
        /// Returns one band per named track mesh that is found and readable. The list can be empty,
        /// and callers treat an empty list in different ways.
        /// </summary>
        static List<TrackBand> TrackBands(Transform vehicle, Transform visual, string[] trackNames)
        {
            List<TrackBand> bands = new List<TrackBand>();
            // A null name list or a null vehicle gives an empty list, not null.
            if (trackNames == null || vehicle == null) return bands;
            foreach (string name in trackNames)
            {
                Transform t = TrackedVehicleSetup.FindChildByName(visual, name) ?? TrackedVehicleSetup.FindChildByName(vehicle, name);
                if (t == null) continue;
                // Only the first MeshFilter found under the transform is measured.
                MeshFilter mf = t.GetComponentInChildren<MeshFilter>();
                if (mf == null || mf.sharedMesh == null || !mf.sharedMesh.isReadable) continue;
                Vector3[] v;
                // Reading vertices can throw, so the exception is caught and that mesh is skipped
                // without a band.
                try { v = mf.sharedMesh.vertices; } catch { continue; }
                // Meshes with fewer than 8 vertices produce no band.
                if (v == null || v.Length < 8) continue;
                float minX = float.MaxValue, maxX = float.MinValue;
                float minY = float.MaxValue, maxY = float.MinValue;
                float minZ = float.MaxValue, maxZ = float.MinValue;
                for (int i = 0; i < v.Length; i++)
                {
                    // Mesh-local to world to vehicle-local, so bands share the frame that all
                    // wheel detection uses.
                    Vector3 w = vehicle.InverseTransformPoint(mf.transform.TransformPoint(v[i]));
                    minX = Mathf.Min(minX, w.x); maxX = Mathf.Max(maxX, w.x);
                    minY = Mathf.Min(minY, w.y); maxY = Mathf.Max(maxY, w.y);
                    minZ = Mathf.Min(minZ, w.z); maxZ = Mathf.Max(maxZ, w.z);
                }
                // The side is judged from the box midpoint. A box straddling X=0 with its centre
                // at -0.01 counts as left.
                bool left = (minX + maxX) * 0.5f < 0f;
                bands.Add(new TrackBand
                {
                    minX = minX,
                    maxX = maxX,
                    minY = minY,
                    maxY = maxY,
                    minZ = minZ,
                    maxZ = maxZ,
                    left = left,
                });
            }
            return bands;
        }

        /// <summary>
        /// Inclusive on all six faces, so a point exactly on a face is inside.
        /// </summary>
        static bool InBand(Vector3 p, TrackBand b)
        {
            return p.x >= b.minX && p.x <= b.maxX && p.y >= b.minY && p.y <= b.maxY
                && p.z >= b.minZ && p.z <= b.maxZ;
        }

        /// <summary>
        /// Returns the first band in list order that contains p, so overlapping bands resolve to
        /// the earlier one. On failure band stays default with all zeros.
        /// </summary>
        static bool TryBand(Vector3 p, List<TrackBand> bands, out TrackBand band)
        {
            band = default(TrackBand);
            for (int i = 0; i < bands.Count; i++)
            {
                if (!InBand(p, bands[i])) continue;
                band = bands[i];
                return true;
            }
            return false;
        }

        /// <summary>
        /// Finds wheel discs in one mesh and moves their triangles into new locked-wheel objects.
        /// It removes those triangles and nearby belt faces from the source mesh, returns the
        /// number of wheels made, and appends to taken and takenR.
        /// </summary>
        static int CutLockedWheels(Transform src, Transform vehicle, string label,
            List<TrackBand> bands, List<Vector3> taken, List<float> takenR, int maxPerSide, WheelCut cut)
        {
            // Without bands there is nowhere to search, so nothing is cut and the mesh is left
            // alone.
            if (bands == null || bands.Count == 0) return 0;
            MeshFilter mf = src.GetComponentInChildren<MeshFilter>();
            if (mf == null || mf.sharedMesh == null || !mf.sharedMesh.isReadable)
            {
                Plugin.Log.LogWarning(label + " '" + src.name + "' wheel mesh not readable");
                return 0;
            }
            Mesh mesh = mf.sharedMesh;
            Vector3[] verts;
            try { verts = mesh.vertices; } catch { return 0; }
            // Needs at least 24 vertices and three triangles. Mesh.triangles returns a fresh array
            // on each access, so these checks read it twice before it is kept.
            if (verts == null || verts.Length < 24 || mesh.triangles == null || mesh.triangles.Length < 9)
                return 0;
            int[] tris = mesh.triangles;
            Vector3[] norms = mesh.normals;
            Vector2[] uvs = mesh.uv;
            Vector3[] local = new Vector3[verts.Length];
            for (int i = 0; i < verts.Length; i++)
                local[i] = vehicle.InverseTransformPoint(mf.transform.TransformPoint(verts[i]));

            // One entry per triangle. CarveCylinder and SweepLeftover clear entries, and
            // RewriteRemainder drops every cleared triangle.
            bool[] keep = new bool[tris.Length / 3];
            for (int f = 0; f < keep.Length; f++) keep[f] = true;
            int made = 0;
            // The first renderer's shared material is reused on every locked wheel, so all wheels
            // share one material instance.
            MeshRenderer rend = src.GetComponentInChildren<MeshRenderer>();
            Material mat = rend != null ? rend.sharedMaterial : null;
            List<DiscCand> candidates = new List<DiscCand>();

            // Candidates are gathered from every band before any wheel is made, so ranking spans
            // both sides.
            for (int bi = 0; bi < bands.Count; bi++)
            {
                TrackBand band = bands[bi];
                // Height limit for peaks. For example, minY 0, maxY 1.2 and maxYFrac 0.6 give
                // 0.72.
                float beltTop = band.minY + (band.maxY - band.minY) * cut.maxYFrac;
                List<int> idx = new List<int>();
                for (int i = 0; i < local.Length; i++)
                {
                    bool inB = InBand(local[i], band);
                    if (!inB)
                    {
                        // Vertices outside the band still count if they are within 0.55 in X of
                        // the band's X centre and inside its Y and Z range. This widens the X
                        // window to at least centre ± 0.55.
                        bool nearC = Mathf.Abs(local[i].x - (band.minX + band.maxX) * 0.5f) < 0.55f
                            && local[i].y >= band.minY && local[i].y <= band.maxY
                            && local[i].z >= band.minZ && local[i].z <= band.maxZ;
                        if (!nearC) continue;
                    }
                    idx.Add(i);
                }
                // Bands touching fewer than 20 vertices are skipped.
                if (idx.Count < 20) continue;
                // Peaks are searched along Z, capped at maxPerSide + 8.
                List<Vector3> peaks = FindPeaksAlong(local, idx, maxPerSide + 8, cut.peakSep, false);
                for (int pi = 0; pi < peaks.Count; pi++)
                {
                    Vector3 peak = peaks[pi];
                    // Peaks above beltTop are dropped before the more expensive disc test.
                    if (peak.y > beltTop) continue;
                    HashSet<int> disc;
                    Vector3 c;
                    float r;
                    // A peak whose disc fails any test in TryFullDisc adds no candidate.
                    if (!TryFullDisc(local, tris, idx, band, peak, cut, out disc, out c, out r))
                        continue;
                    // verts stores the size of the grown disc, which is the only key used for
                    // ranking below.
                    candidates.Add(new DiscCand { c = c, r = r, left = band.left, verts = disc.Count });
                }
            }

            // Sorted by vertex count, largest first, so bigger discs claim side slots and dedup
            // priority first.
            candidates.Sort(delegate(DiscCand a, DiscCand b) { return b.verts.CompareTo(a.verts); });
            List<DiscCand> pick = new List<DiscCand>();
            for (int i = 0; i < candidates.Count; i++)
            {
                DiscCand d = candidates[i];
                // The cap counts wheels already taken, with side from the centre's X sign, plus
                // picks made in this call, with side from the stored flag.
                if (CountSide(taken, d.left) + CountCandSide(pick, d.left) >= maxPerSide) continue;
                // A candidate is rejected if it lies near a wheel from any earlier mesh or near a
                // higher-ranked pick in this one.
                if (IsDup(taken, d.c, cut) || IsDupCand(pick, d.c, cut)) continue;
                pick.Add(d);
            }

            for (int pi = 0; pi < pick.Count; pi++)
            {
                DiscCand d = pick[pi];
                List<int> discTris = new List<int>();
                // Triangles whose centroid is within 1.18 r go into the wheel. Triangles with any
                // vertex within 1.40 r are also removed. For example, r 0.4 gives radii 0.472 and
                // 0.56.
                CarveCylinder(local, tris, keep, discTris, d.c, d.r * 1.18f, d.r * 1.40f, cut.xHalf);
                // Fewer than three collected triangles makes no wheel and adds nothing to taken,
                // but the faces CarveCylinder removed stay removed.
                if (discTris.Count < 9) continue;
                MakeLockedWheel(mf.transform, vehicle, verts, norms, uvs, discTris, d.c, d.r,
                    d.left, mat, made);
                // taken and takenR stay index-aligned, and SweepLeftover relies on this.
                taken.Add(d.c);
                takenR.Add(d.r);
                made++;
            }

            // The sweep covers every taken centre, including those from earlier meshes in
            // SpinNamed.
            int removed = SweepLeftover(local, tris, keep, taken, takenR, cut);
            // The source mesh is replaced only when something was carved or swept.
            if (made > 0 || removed > 0)
                RewriteRemainder(mf, mesh, verts, norms, uvs, tris, keep);
            Plugin.Log.LogInfo(string.Format("{0} cut '{1}' locked wheels={2}", label, src.name, made));
            return made;
        }

        /// <summary>
        /// Counts picks on one side using the stored left flag.
        /// </summary>
        static int CountCandSide(List<DiscCand> taken, bool left)
        {
            int n = 0;
            for (int i = 0; i < taken.Count; i++)
                if (taken[i].left == left) n++;
            return n;
        }

        /// <summary>
        /// A point counts as a duplicate only when both the Y/Z distance is under dupDist and the X
        /// gap is under dupX. For example, with dupDist 0.3, points (1,0.5,2) and (1.05,0.6,2.1)
        /// are 0.141 apart in Y/Z, so they match if 0.05 &lt; dupX.
        /// </summary>
        static bool IsDup(List<Vector3> taken, Vector3 peak, WheelCut cut)
        {
            for (int i = 0; i < taken.Count; i++)
            {
                Vector3 d = taken[i] - peak;
                d.x = 0f;
                // Squared comparison avoids a square root. The separate X test keeps wheels at the
                // same Y/Z on opposite sides apart whenever their X gap reaches dupX.
                if (d.sqrMagnitude < cut.dupDist * cut.dupDist &&
                    Mathf.Abs(taken[i].x - peak.x) < cut.dupX)
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Same test as IsDup, applied to the centres of candidates picked so far.
        /// </summary>
        static bool IsDupCand(List<DiscCand> taken, Vector3 peak, WheelCut cut)
        {
            for (int i = 0; i < taken.Count; i++)
            {
                Vector3 d = taken[i].c - peak;
                d.x = 0f;
                if (d.sqrMagnitude < cut.dupDist * cut.dupDist &&
                    Mathf.Abs(taken[i].c.x - peak.x) < cut.dupX)
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Disc candidate: vehicle-space centre, radius, side, and disc vertex count used for
        /// ranking.
        /// </summary>
        struct DiscCand
        {
            internal Vector3 c;
            internal float r;
            internal bool left;
            internal int verts;
        }

        /// <summary>
        /// The side comes from the X sign of each stored centre, because only positions are kept
        /// for taken wheels.
        /// </summary>
        static int CountSide(List<Vector3> taken, bool left)
        {
            int n = 0;
            for (int i = 0; i < taken.Count; i++)
                if ((taken[i].x < 0f) == left) n++;
            return n;
        }

        /// <summary>
        /// Builds a standalone mesh from the chosen triangle indices under a new pivot at the disc
        /// centre.
        /// </summary>
        static void MakeLockedWheel(Transform meshXf, Transform vehicle, Vector3[] verts,
            Vector3[] norms, Vector2[] uv, List<int> tris, Vector3 localCenter, float radius,
            bool left, Material mat, int index)
        {
            // The name starts with track_wheel, so StripFakes destroys it on the next Bind.
            GameObject wheelGo = new GameObject("track_wheel_locked_" + index);
            Transform pivot = wheelGo.transform;
            // The pivot is parented with identity local rotation, so its local axes match the
            // vehicle's.
            pivot.SetParent(vehicle, false);
            pivot.localPosition = localCenter;
            pivot.localRotation = Quaternion.identity;

            // Maps source vertex index to new index, so each source vertex used by several
            // triangles is copied once.
            Dictionary<int, int> map = new Dictionary<int, int>();
            List<Vector3> nv = new List<Vector3>();
            List<Vector2> nu = new List<Vector2>();
            List<Vector3> nn = new List<Vector3>();
            List<int> nt = new List<int>(tris.Count);
            for (int k = 0; k < tris.Count; k++)
            {
                int vi = tris[k];
                int ni;
                if (!map.TryGetValue(vi, out ni))
                {
                    ni = nv.Count;
                    map[vi] = ni;
                    // Positions are vehicle-space minus the centre. Under the pivot at localCenter
                    // they land where they were in the source mesh.
                    nv.Add(vehicle.InverseTransformPoint(meshXf.TransformPoint(verts[vi])) - localCenter);
                    // UVs and normals are collected only where the source arrays cover the index.
                    // If any are missing, the counts fall short and the checks below skip that
                    // channel.
                    if (uv != null && vi < uv.Length) nu.Add(uv[vi]);
                    if (norms != null && vi < norms.Length)
                        nn.Add(vehicle.InverseTransformDirection(meshXf.TransformDirection(norms[vi])));
                }
                nt.Add(ni);
            }

            Mesh mesh = new Mesh { name = "locked_wheel_" + index };
            mesh.SetVertices(nv);
            // UVs are applied only when every new vertex got one.
            if (nu.Count == nv.Count) mesh.SetUVs(0, nu);
            mesh.SetTriangles(nt, 0);
            // Otherwise normals are rebuilt from the triangle geometry.
            if (nn.Count == nv.Count) mesh.SetNormals(nn);
            else mesh.RecalculateNormals();
            mesh.RecalculateBounds();

            // Extents are in pivot space, which matches vehicle axes. The axis is vehicle X unless
            // Z is the smallest extent.
            Vector3 ext = mesh.bounds.extents;
            Vector3 axis = Vector3.right;
            if (ext.z < ext.x && ext.z < ext.y) axis = Vector3.forward;
            // A mesh flat in Y, under 72% of both the X and Z extents, gets no TrackDiscSpin and
            // stays still. For example, extents (0.2, 0.1, 0.4) give 0.1 < 0.144 and 0.1 < 0.288,
            // so it is thin.
            bool thin = ext.y < ext.x * 0.72f && ext.y < ext.z * 0.72f;

            GameObject meshGo = new GameObject("mesh");
            meshGo.transform.SetParent(pivot, false);
            meshGo.AddComponent<MeshFilter>().sharedMesh = mesh;
            MeshRenderer mr = meshGo.AddComponent<MeshRenderer>();
            if (mat != null) mr.sharedMaterial = mat;

            // Only non-thin pieces receive a spinner, with the side, radius and axis computed
            // above.
            if (!thin)
                wheelGo.AddComponent<TrackDiscSpin>().Init(left, radius, axis);
        }

        /// <summary>
        /// Tags track vertices close to each same-side `_jnt` hub and spins them in place around it.
        /// </summary>
        static int SpinTrackByHubs(Transform src, Transform vehicle, string label)
        {
            // Returns 0 when the mesh is unreadable, already has a TrackInPlaceSpin, no hubs
            // exist, there are fewer than 24 vertices, or fewer than 12 vertices are tagged.
            MeshFilter mf = src.GetComponentInChildren<MeshFilter>();
            if (mf == null || mf.sharedMesh == null || !mf.sharedMesh.isReadable) return 0;
            // The check includes inactive children, so repeated calls do not add a second spinner.
            if (src.GetComponentInChildren<TrackInPlaceSpin>(true) != null) return 0;
            List<Transform> hubs = CollectHubs(vehicle);
            if (hubs.Count == 0) return 0;
            // Reading mf.mesh gives this renderer its own mesh copy, and that copy is what the
            // spinner receives. The copy is made before the vertex and tag checks that can still
            // return 0.
            Mesh mesh = mf.mesh;
            mesh.MarkDynamic();
            Vector3[] verts = mesh.vertices;
            if (verts == null || verts.Length < 24) return 0;
            Vector3[] local = new Vector3[verts.Length];
            Vector3 sum = Vector3.zero;
            for (int i = 0; i < verts.Length; i++)
            {
                local[i] = vehicle.InverseTransformPoint(mf.transform.TransformPoint(verts[i]));
                sum += local[i];
            }
            // The side comes from the mean vertex X, so a mesh spanning both tracks is handled as
            // one side and only that side's hubs are used.
            bool left = sum.x / verts.Length < 0f;
            List<Vector3> jnt = new List<Vector3>();
            List<float> jntR = new List<float>();
            // Per-vertex hub index, with -1 for untagged. A vertex within range of two hubs keeps
            // the later one.
            int[] assign = new int[verts.Length];
            for (int i = 0; i < assign.Length; i++) assign[i] = -1;
            for (int h = 0; h < hubs.Count; h++)
            {
                Transform hub = hubs[h];
                if (hub == null) continue;
                bool hubLeft = hub.name.IndexOf("_track_L", StringComparison.Ordinal) >= 0;
                if (hubLeft != left) continue;
                Vector3 hubLocal = vehicle.InverseTransformPoint(hub.position);
                int ji = jnt.Count;
                // Hub centres given to the spinner are in the mesh's own local space, while
                // tagging below uses vehicle space.
                jnt.Add(mf.transform.InverseTransformPoint(hub.position));
                // Every hub gets the same radius, 0.34.
                jntR.Add(0.34f);
                // This is a squared Y/Z radius, so vertices within 0.3 of the hub qualify.
                float hubRadiusSq = 0.09f;
                for (int i = 0; i < local.Length; i++)
                {
                    float dy = local[i].y - hubLocal.y;
                    float dz = local[i].z - hubLocal.z;
                    if (dy * dy + dz * dz > hubRadiusSq) continue;
                    // Vertices more than 0.16 below the hub's height are left untagged.
                    if (local[i].y < hubLocal.y - 0.16f) continue;
                    assign[i] = ji;
                }
            }
            int tagged = 0;
            for (int i = 0; i < assign.Length; i++) if (assign[i] >= 0) tagged++;
            // The 12-vertex minimum counts tagged vertices across all hubs together.
            if (jnt.Count == 0 || tagged < 12) return 0;
            // The axis is vehicle right expressed in the mesh's local frame. It falls back to mesh
            // X if that direction collapses, for example under zero scale.
            Vector3 axis = mf.transform.InverseTransformDirection(vehicle.right);
            if (axis.sqrMagnitude < 0.0001f) axis = Vector3.right;
            else axis.Normalize();
            mf.gameObject.AddComponent<TrackInPlaceSpin>().Init(
                mesh, verts, jnt.ToArray(), jntR.ToArray(), assign, axis, left, null);
            Plugin.Log.LogInfo(string.Format("{0} track '{1}' hub wheels={2} left={3} verts={4}",
                label, src.name, jnt.Count, left, tagged));
            return jnt.Count;
        }

        /// <summary>
        /// Returns an empty list for a null vehicle. Otherwise it returns every descendant, the
        /// vehicle itself and inactive objects included, whose name contains '_track_L' or
        /// '_track_R' and ends with '_jnt'.
        /// </summary>
        static List<Transform> CollectHubs(Transform vehicle)
        {
            List<Transform> hubs = new List<Transform>();
            if (vehicle == null) return hubs;
            // The true argument includes inactive transforms.
            Transform[] all = vehicle.GetComponentsInChildren<Transform>(true);
            for (int i = 0; i < all.Length; i++)
            {
                Transform t = all[i];
                if (t == null) continue;
                string nm = t.name;
                // Names starting with WC_ are excluded even when they match the other two tests.
                if (nm.StartsWith("WC_", StringComparison.Ordinal)) continue;
                if (nm.IndexOf("_track_L", StringComparison.Ordinal) < 0
                    && nm.IndexOf("_track_R", StringComparison.Ordinal) < 0) continue;
                if (!nm.EndsWith("_jnt", StringComparison.Ordinal)) continue;
                hubs.Add(t);
            }
            return hubs;
        }

        /// <summary>
        /// Finds round vertex islands inside the track bands and spins them in place around
        /// merged hub centres; smaller shells at a hub stay static.
        /// </summary>
        static int SpinWheelIslands(Transform src, Transform vehicle, string label,
            List<TrackBand> bands, WheelCut cut, float rotatingShellMinRatio)
        {
            // Returns 0 without a warning when there is no mesh, and with a warning when the mesh
            // is unreadable.
            MeshFilter mf = src.GetComponentInChildren<MeshFilter>();
            if (mf == null || mf.sharedMesh == null) return 0;
            if (!mf.sharedMesh.isReadable)
            {
                Plugin.Log.LogWarning(label + " mesh '" + src.name + "' not readable");
                return 0;
            }
            // An existing TrackInPlaceSpin anywhere under src, inactive included, means this mesh
            // was already handled.
            if (src.GetComponentInChildren<TrackInPlaceSpin>(true) != null) return 0;
            // mf.mesh yields a per-renderer copy, which is what the spinner receives. MarkDynamic
            // marks it for frequent vertex updates.
            Mesh mesh = mf.mesh;
            mesh.MarkDynamic();
            Vector3[] verts = mesh.vertices;
            if (verts == null || verts.Length < 24) return 0;
            int[] tris = mesh.triangles;
            if (tris == null || tris.Length < 3) return 0;
            Vector3[] local = new Vector3[verts.Length];
            for (int i = 0; i < verts.Length; i++)
                local[i] = vehicle.InverseTransformPoint(mf.transform.TransformPoint(verts[i]));

            int[] assign = new int[verts.Length];
            for (int i = 0; i < assign.Length; i++) assign[i] = -1;
            // Union-find over vertex indices. Each triangle links its three vertices, so each root
            // identifies one connected island. Vertices that are not shared by index stay apart
            // even at identical positions.
            int[] parent = new int[verts.Length];
            for (int i = 0; i < parent.Length; i++) parent[i] = i;
            // The t + 2 bound ignores a trailing partial triangle.
            for (int t = 0; t + 2 < tris.Length; t += 3)
            {
                UnionVertices(parent, tris[t], tris[t + 1]);
                UnionVertices(parent, tris[t + 1], tris[t + 2]);
            }
            // Islands are keyed by root. Vertices referenced by no triangle never enter an island.
            Dictionary<int, HashSet<int>> islandsByRoot = new Dictionary<int, HashSet<int>>();
            for (int t = 0; t < tris.Length; t++)
            {
                int vi = tris[t];
                int root = FindVertexRoot(parent, vi);
                HashSet<int> set;
                if (!islandsByRoot.TryGetValue(root, out set))
                {
                    set = new HashSet<int>();
                    islandsByRoot[root] = set;
                }
                set.Add(vi);
            }

            List<WheelIsland> candidates = new List<WheelIsland>();
            foreach (KeyValuePair<int, HashSet<int>> kv in islandsByRoot)
            {
                HashSet<int> island = kv.Value;
                // Islands with fewer than 12 vertices are ignored.
                if (island.Count < 12) continue;
                Vector3 a = new Vector3(float.MaxValue, float.MaxValue, float.MaxValue);
                Vector3 b = new Vector3(float.MinValue, float.MinValue, float.MinValue);
                foreach (int vi in island)
                {
                    Vector3 p = local[vi];
                    a = Vector3.Min(a, p);
                    b = Vector3.Max(b, p);
                }
                Vector3 sz = b - a;
                Vector3 c = (a + b) * 0.5f;
                float minYZ = Mathf.Min(sz.y, sz.z);
                float maxYZ = Mathf.Max(sz.y, sz.z);
                // Mean of the half spans. For example, Y span 0.80 and Z span 0.76 give r 0.39.
                float r = (sz.y + sz.z) * 0.25f;
                if (r < cut.minRadius || r > cut.maxRadius) continue;
                // The smaller Y/Z span must be at least 72% of the larger one. 0.76/0.80 = 0.95
                // passes, while 0.50/0.80 = 0.625 fails.
                if (minYZ / Mathf.Max(0.001f, maxYZ) < 0.72f) continue;
                // Islands wider in X than the cut's maxX are rejected, which filters out long belt
                // pieces.
                if (sz.x > cut.maxX) continue;
                if (!IslandHasRoundOutline(local, island, c, r)) continue;
                bool left = c.x < 0f;
                // With no bands, every round island fits. Otherwise its centre must fall within a
                // same-side band's Y range ±0.08 and Z range ±0.15. Band X is not checked.
                bool fits = bands == null || bands.Count == 0;
                if (!fits)
                {
                    for (int bi = 0; bi < bands.Count; bi++)
                    {
                        TrackBand band = bands[bi];
                        if (band.left != left) continue;
                        if (c.y < band.minY - 0.08f || c.y > band.maxY + 0.08f) continue;
                        if (c.z < band.minZ - 0.15f || c.z > band.maxZ + 0.15f) continue;
                        fits = true;
                        break;
                    }
                }
                if (!fits) continue;
                candidates.Add(new WheelIsland { vertices = island, center = c, radius = r, left = left });
            }

            // Hub centres, radii and sides grow together and stay index-aligned.
            List<Vector3> jnt = new List<Vector3>();
            List<float> jntR = new List<float>();
            List<bool> jntLeft = new List<bool>();
            int[] candAssign = new int[candidates.Count];
            // Islands whose centre lies within 0.16 in Y/Z of an existing same-side hub join that
            // hub. Matching uses the hub's current centre, which may already have moved.
            for (int c = 0; c < candidates.Count; c++)
            {
                WheelIsland w = candidates[c];
                int ji = -1;
                for (int i = 0; i < jnt.Count; i++)
                {
                    if (jntLeft[i] != w.left) continue;
                    float dy = jnt[i].y - w.center.y;
                    float dz = jnt[i].z - w.center.z;
                    if (dy * dy + dz * dz > 0.16f * 0.16f) continue;
                    ji = i;
                    break;
                }
                if (ji < 0)
                {
                    ji = jnt.Count;
                    jnt.Add(w.center);
                    jntR.Add(w.radius);
                    jntLeft.Add(w.left);
                }
                else if (w.radius > jntR[ji])
                {
                    // The largest island at a hub sets its centre and radius, so concentric shells
                    // share the outer shell's centre.
                    jnt[ji] = w.center;
                    jntR[ji] = w.radius;
                }
                candAssign[c] = ji;
            }
            // Counts islands left unspinning by the shell filter.
            int staticShells = 0;
            for (int c = 0; c < candidates.Count; c++)
            {
                int ji = candAssign[c];
                WheelIsland w = candidates[c];
                // With a ratio set, islands smaller than ratio × hub radius keep tag -1. For
                // example, a ratio of 0.8 on a hub with r 0.40 leaves islands under 0.32 static.
                if (rotatingShellMinRatio > 0f && w.radius < jntR[ji] * rotatingShellMinRatio)
                {
                    staticShells++;
                    continue;
                }
                foreach (int vi in w.vertices) assign[vi] = ji;
            }
            // No round islands means no hubs. The mesh copy has been made but no spinner is added.
            if (jnt.Count == 0)
            {
                Plugin.Log.LogInfo(string.Format("{0} '{1}' authored wheels=0 islands={2}",
                    label, src.name, islandsByRoot.Count));
                return 0;
            }
            // Hub centres converted from vehicle space into the mesh's own local space, to match
            // the verts array given to the spinner.
            List<Vector3> jntLocal = new List<Vector3>(jnt.Count);
            for (int i = 0; i < jnt.Count; i++)
                jntLocal.Add(mf.transform.InverseTransformPoint(vehicle.TransformPoint(jnt[i])));
            // Vehicle right in mesh space, with mesh X as fallback when it collapses.
            Vector3 axis = mf.transform.InverseTransformDirection(vehicle.right);
            if (axis.sqrMagnitude < 0.0001f) axis = Vector3.right;
            axis.Normalize();
            int tagged = 0;
            for (int i = 0; i < assign.Length; i++) if (assign[i] >= 0) tagged++;
            // firstLeft is the first hub's side. The per-hub side array is also passed, so
            // mixed-side meshes keep each hub's side.
            bool firstLeft = jntLeft.Count > 0 && jntLeft[0];
            mf.gameObject.AddComponent<TrackInPlaceSpin>().Init(mesh, verts, jntLocal.ToArray(), jntR.ToArray(), assign, axis, firstLeft, jntLeft.ToArray());
            Plugin.Log.LogInfo(string.Format("{0} '{1}' authored wheels={2} round-islands={3}/{4} static-hubs={5} verts={6}/{7} r={8}",
                label, src.name, jnt.Count, candidates.Count, islandsByRoot.Count, staticShells,
                tagged, verts.Length, string.Join(",", jntR.ConvertAll(r => r.ToString("F2")).ToArray())));
            return jnt.Count;
        }

        /// <summary>
        /// Checks that the island has at least 10 outer vertices, meaning vertices at least 62% of
        /// the radius from the centre in Y/Z. Those vertices must fill at least 10 of 16 angular
        /// sectors, and no vertex may lie beyond 1.18 × radius.
        /// </summary>
        static bool IslandHasRoundOutline(Vector3[] local, HashSet<int> island, Vector3 center, float radius)
        {
            // Null islands, islands under 12 vertices and radii under 0.01 fail at once.
            if (island == null || island.Count < 12 || radius < 0.01f) return false;
            bool[] angleHit = new bool[16];
            float maxDist = 0f;
            int outer = 0;
            foreach (int vi in island)
            {
                float dy = local[vi].y - center.y;
                float dz = local[vi].z - center.z;
                float dist = Mathf.Sqrt(dy * dy + dz * dz);
                maxDist = Mathf.Max(maxDist, dist);
                if (dist < radius * 0.62f) continue;
                // Atan2 gives -π..π. Adding π and scaling maps it to 0..16, clamped so exactly π
                // lands in sector 15. For example, dy 0 and dz 1 give angle 0, which maps to
                // sector 8.
                int ang = Mathf.Clamp(Mathf.FloorToInt((Mathf.Atan2(dy, dz) + Mathf.PI) / (Mathf.PI * 2f) * 16), 0, 15);
                angleHit[ang] = true;
                outer++;
            }
            // The 1.18 bound applies to every vertex, inner ones included, so an island with a
            // stray far vertex fails.
            if (outer < 10 || maxDist > radius * 1.18f) return false;
            int angCount = 0;
            for (int a = 0; a < angleHit.Length; a++) if (angleHit[a]) angCount++;
            return angCount >= 10;
        }

        /// <summary>
        /// Walks up to the root, then points every node on the path straight at it. This keeps
        /// later lookups short.
        /// </summary>
        static int FindVertexRoot(int[] parent, int v)
        {
            int root = v;
            while (parent[root] != root) root = parent[root];
            // The second walk rewrites parents after the root is known, so no link is broken
            // mid-walk.
            while (parent[v] != v)
            {
                int next = parent[v];
                parent[v] = root;
                v = next;
            }
            return root;
        }

        /// <summary>
        /// Hangs b's root under a's root. No rank is kept, so path compression in FindVertexRoot
        /// keeps the trees shallow.
        /// </summary>
        static void UnionVertices(int[] parent, int a, int b)
        {
            int ra = FindVertexRoot(parent, a);
            int rb = FindVertexRoot(parent, b);
            if (ra != rb) parent[rb] = ra;
        }

        /// <summary>
        /// Returns the Y/Z distance at fraction p of the sorted distances, or 0 for fewer than 8
        /// indices. For example, 21 distances with p 0.9 pick index round(20 × 0.9) = 18.
        /// </summary>
        static float PercentileRadiusList(Vector3[] local, List<int> idx, Vector3 center, float p)
        {
            if (idx == null || idx.Count < 8) return 0f;
            List<float> dists = new List<float>(idx.Count);
            for (int i = 0; i < idx.Count; i++)
            {
                Vector3 p3 = local[idx[i]];
                float dy = p3.y - center.y;
                float dz = p3.z - center.z;
                dists.Add(Mathf.Sqrt(dy * dy + dz * dz));
            }
            dists.Sort();
            // The clamp keeps p outside 0..1 from indexing out of range.
            int k = Mathf.Clamp(Mathf.RoundToInt((dists.Count - 1) * p), 0, dists.Count - 1);
            return dists[k];
        }

        /// <summary>
        /// No cutting: finds wheel discs along each side band of the mesh and spins their vertices in place.
        /// </summary>
        static int SpinMeshInPlace(Transform src, Transform vehicle, string label,
            List<TrackBand> bands, int perSide, WheelCut cut)
        {
            // Same early exits as SpinWheelIslands: no mesh, an unreadable mesh with a warning, or
            // an existing spinner.
            MeshFilter mf = src.GetComponentInChildren<MeshFilter>();
            if (mf == null || mf.sharedMesh == null) return 0;
            if (!mf.sharedMesh.isReadable)
            {
                Plugin.Log.LogWarning(label + " mesh '" + src.name + "' not readable");
                return 0;
            }
            // Inactive children count, so a second call on the same mesh does nothing.
            if (src.GetComponentInChildren<TrackInPlaceSpin>(true) != null) return 0;
            Mesh mesh = mf.mesh;
            mesh.MarkDynamic();
            Vector3[] verts = mesh.vertices;
            if (verts == null || verts.Length < 24) return 0;
            Vector3[] local = new Vector3[verts.Length];
            for (int i = 0; i < verts.Length; i++)
                local[i] = vehicle.InverseTransformPoint(mf.transform.TransformPoint(verts[i]));
            // Search boxes come from this mesh's own bounds clipped by the track bands, not from
            // the bands alone.
            List<TrackBand> sideBands = SideBandsFromMesh(local, bands, cut);

            // Disc candidates at dense Z stations; larger radius wins, then more vertices.
            List<DiscCand> candidates = new List<DiscCand>();
            // Per-vertex disc index, -1 for untagged. This same array becomes the assignment given
            // to TrackInPlaceSpin.
            int[] passTag = new int[verts.Length];
            for (int i = 0; i < passTag.Length; i++) passTag[i] = -1;
            for (int tb = 0; tb < sideBands.Count; tb++)
            {
                TrackBand band = sideBands[tb];
                List<int> idx = new List<int>();
                for (int i = 0; i < local.Length; i++)
                {
                    if (!InBand(local[i], band)) continue;
                    idx.Add(i);
                }
                // A box holding fewer than 12 vertices is skipped.
                if (idx.Count < 12) continue;
                // Stations come from a smoothed Z histogram, capped at perSide + 8.
                List<Vector3> st = FindWheelStations(local, idx, perSide + 8, cut.peakSep);
                for (int si = 0; si < st.Count; si++)
                {
                    Vector3 c0 = st[si];
                    // Seed radius: the farthest box vertex below the box top that lies within 0.55
                    // in Z and 1.1 overall of the station.
                    float r0 = EstimateRadiusAlong(local, idx, c0, band.maxY, false);
                    if (r0 < cut.minRadius || r0 > cut.maxRadius) continue;
                    // Gathers from the whole mesh, not just the box, every vertex within 1.22 ×
                    // the seed radius in Y/Z and within xHalf in X.
                    HashSet<int> disc = CollectDiscAll(local, c0, r0 * 1.22f, cut.xHalf);
                    // Needs half of minDiscVerts and never fewer than 10. For example,
                    // minDiscVerts 40 needs 20 and minDiscVerts 12 needs 10.
                    if (disc.Count < Mathf.Max(10, cut.minDiscVerts / 2)) continue;
                    Vector3 c = MeanOf(local, disc);
                    // The radius is refined as the 90th-percentile Y/Z distance around the disc's
                    // vertex mean.
                    float r = PercentileRadius(local, disc, c, 0.90f);
                    if (r < cut.minRadius || r > cut.maxRadius) continue;
                    candidates.Add(new DiscCand { c = c, r = r, left = band.left, verts = disc.Count });
                }
            }
            // The larger radius ranks first, with more vertices breaking ties.
            candidates.Sort(delegate (DiscCand a, DiscCand b)
            {
                int rs = b.r.CompareTo(a.r);
                return rs != 0 ? rs : b.verts.CompareTo(a.verts);
            });
            List<DiscCand> pick = new List<DiscCand>();
            // This path caps each side at perSide + 2 and ignores faceMul.
            int maxSideFaces = perSide + 2;
            for (int i = 0; i < candidates.Count; i++)
            {
                DiscCand d = candidates[i];
                if (CountCandSide(pick, d.left) >= maxSideFaces) continue;
                if (IsDupCand(pick, d.c, cut)) continue;
                pick.Add(d);
            }
            List<Vector3> discLocals = new List<Vector3>();
            List<float> discRadiuses = new List<float>();
            List<bool> sideLeft = new List<bool>();
            List<Vector3> discLocalCenters = new List<Vector3>();
            for (int p = 0; p < pick.Count; p++)
            {
                DiscCand d = pick[p];
                int tagId = discLocals.Count;
                discLocals.Add(mf.transform.InverseTransformPoint(vehicle.TransformPoint(d.c)));
                discRadiuses.Add(d.r);
                sideLeft.Add(d.left);
                discLocalCenters.Add(d.c);
                float lim = d.r * 1.22f;
                float limSq = lim * lim;
                // Tags every vertex inside 1.22 r in Y/Z and xHalf in X of this disc's centre.
                for (int i = 0; i < local.Length; i++)
                {
                    float dy = local[i].y - d.c.y, dz = local[i].z - d.c.z;
                    if (dy * dy + dz * dz > limSq) continue;
                    if (Mathf.Abs(local[i].x - d.c.x) > cut.xHalf) continue;
                    // A vertex inside two discs' cylinders goes to the disc whose centre is nearer
                    // in Y/Z. Ties keep the earlier disc, which has the larger radius.
                    if (passTag[i] >= 0)
                    {
                        Vector3 tc = discLocalCenters[passTag[i]];
                        float pdy = local[i].y - tc.y;
                        float pdz = local[i].z - tc.z;
                        if (pdy * pdy + pdz * pdz <= dy * dy + dz * dz) continue;
                    }
                    passTag[i] = tagId;
                }
            }
            // If no disc survived, the whole mesh may still count as one wheel.
            if (discLocals.Count == 0)
            {
                TryWholeMeshAsWheel(local, verts.Length, mf, vehicle, cut,
                    discLocals, discRadiuses, sideLeft, passTag, discLocalCenters);
            }
            if (discLocals.Count == 0)
            {
                Plugin.Log.LogInfo(string.Format("{0} '{1}' in-place wheels=0 verts={2}",
                    label, src.name, verts.Length));
                return 0;
            }
            Vector3 axis = mf.transform.InverseTransformDirection(vehicle.right);
            if (axis.sqrMagnitude < 0.0001f) axis = Vector3.right;
            axis.Normalize();
            // The first disc's side is passed, along with every disc's side.
            bool left = sideLeft.Count > 0 && sideLeft[0];
            mf.gameObject.AddComponent<TrackInPlaceSpin>().Init(mesh, verts, discLocals.ToArray(),
                discRadiuses.ToArray(), passTag, axis, left, sideLeft.ToArray());
            Plugin.Log.LogInfo(string.Format("{0} '{1}' in-place wheels={2} axle={3} r={4}",
                label, src.name, discLocals.Count, axis,
                string.Join(",", discRadiuses.ConvertAll(r => r.ToString("F2")).ToArray())));
            return discLocals.Count;
        }

        /// <summary>
        /// Starts from the mesh's vehicle-space bounding box and narrows it in Y and Z. With bands,
        /// Y runs from the lowest band bottom − 0.12 to the highest belt top + 0.08, and Z extends
        /// 0.45 past the bands. The mesh's own bounds still cap both.
        /// </summary>
        static List<TrackBand> SideBandsFromMesh(Vector3[] local,
            List<TrackBand> tracks, WheelCut cut)
        {
            float ax0 = float.MaxValue, ax1 = float.MinValue;
            float ay0 = float.MaxValue, ay1 = float.MinValue;
            float az0 = float.MaxValue, az1 = float.MinValue;
            for (int i = 0; i < local.Length; i++)
            {
                ax0 = Mathf.Min(ax0, local[i].x); ax1 = Mathf.Max(ax1, local[i].x);
                ay0 = Mathf.Min(ay0, local[i].y); ay1 = Mathf.Max(ay1, local[i].y);
                az0 = Mathf.Min(az0, local[i].z); az1 = Mathf.Max(az1, local[i].z);
            }
            // The belt top uses each band's maxYFrac height, not its full height.
            if (tracks != null && tracks.Count > 0)
            {
                float lo = float.MaxValue, hi = float.MinValue;
                float zlo = float.MaxValue, zhi = float.MinValue;
                for (int i = 0; i < tracks.Count; i++)
                {
                    TrackBand t = tracks[i];
                    lo = Mathf.Min(lo, t.minY);
                    hi = Mathf.Max(hi, t.minY + (t.maxY - t.minY) * cut.maxYFrac);
                    zlo = Mathf.Min(zlo, t.minZ);
                    zhi = Mathf.Max(zhi, t.maxZ);
                }
                // Only a small margin above the track span.
                ay0 = Mathf.Max(ay0, lo - 0.12f);
                // Min and max against the mesh's own bounds mean the box never grows beyond the
                // mesh.
                ay1 = Mathf.Min(ay1, hi + 0.08f);
                az0 = Mathf.Max(az0, zlo - 0.45f);
                az1 = Mathf.Min(az1, zhi + 0.45f);
            }
            else
            {
                ay1 = ay0 + (ay1 - ay0) * cut.maxYFrac;
            }
            List<TrackBand> two = new List<TrackBand>(2);
            float span = ax1 - ax0;
            // A mesh wholly on one side, with max X below 0.10 or min X above -0.10, or narrower
            // than 1.15, becomes one box padded 0.08 in X.
            if (ax1 < 0.10f || ax0 > -0.10f || span < 1.15f)
            {
                bool left = (ax0 + ax1) * 0.5f < 0f;
                two.Add(new TrackBand { minX = ax0 - 0.08f, maxX = ax1 + 0.08f, minY = ay0, maxY = ay1, minZ = az0, maxZ = az1, left = left });
                return two;
            }
            // Otherwise two boxes overlap by 0.08 across X=0. For example, X from -1.6 to 1.6
            // gives a left box from -1.68 to 0.08 and a right box from -0.08 to 1.68.
            two.Add(new TrackBand { minX = ax0 - 0.08f, maxX = 0.08f, minY = ay0, maxY = ay1, minZ = az0, maxZ = az1, left = true });
            two.Add(new TrackBand { minX = -0.08f, maxX = ax1 + 0.08f, minY = ay0, maxY = ay1, minZ = az0, maxZ = az1, left = false });
            return two;
        }

        /// <summary>
        /// Histograms the band's vertices along Z and keeps smoothed local maxima above an
        /// eighth of the densest bin, at least minSep apart.
        /// </summary>
        static List<Vector3> FindWheelStations(Vector3[] local, List<int> idx, int maxK, float minSep)
        {
            // The Z range is taken only over the given indices.
            float minZ = float.MaxValue, maxZ = float.MinValue;
            for (int i = 0; i < idx.Count; i++)
            {
                float z = local[idx[i]].z;
                minZ = Mathf.Min(minZ, z);
                maxZ = Mathf.Max(maxZ, z);
            }
            float span = maxZ - minZ;
            // Runs shorter than 0.18 in Z give a single station at the vertex mean.
            if (span < 0.18f)
            {
                List<Vector3> one = new List<Vector3>();
                one.Add(Mean(local, idx));
                return one;
            }
            // About 0.05 per bin, clamped to 12..128. For example, a span of 4.0 gives 80 bins and
            // a span of 0.3 gives 12.
            int bins = Mathf.Clamp(Mathf.CeilToInt(span / 0.05f), 12, 128);
            int[] cnt = new int[bins];
            Vector3[] sum = new Vector3[bins];
            for (int i = 0; i < idx.Count; i++)
            {
                Vector3 p = local[idx[i]];
                // Scaling by bins - 1 puts maxZ exactly in the last bin.
                int bi = Mathf.Clamp(Mathf.FloorToInt((p.z - minZ) / span * (bins - 1)), 0, bins - 1);
                cnt[bi]++;
                sum[bi] += p;
            }
            // Each smoothed bin adds its neighbours' raw counts, which suppresses one-bin noise.
            int[] smooth = new int[bins];
            int densest = 1;
            for (int i = 0; i < bins; i++)
            {
                smooth[i] = cnt[i];
                if (i > 0) smooth[i] += cnt[i - 1];
                if (i < bins - 1) smooth[i] += cnt[i + 1];
                densest = Mathf.Max(densest, smooth[i]);
            }
            // For example, a densest smoothed value of 200 gives need 25. The floor of 4 applies
            // to small meshes.
            int need = Mathf.Max(4, densest / 8);
            List<Vector3> stations = new List<Vector3>();
            for (int i = 0; i < bins; i++)
            {
                // Edge bins can qualify here because lo and hi fall back to the bin itself.
                if (smooth[i] < need) continue;
                int lo = i == 0 ? i : i - 1, hi = i == bins - 1 ? i : i + 1;
                // Ties with neighbours pass, so a flat plateau yields several candidates that
                // minSep then thins.
                if (smooth[i] < smooth[lo] || smooth[i] < smooth[hi]) continue;
                if (cnt[i] < 1) continue;
                // The station is the mean of the raw bin's vertices, not the smoothed window.
                // Empty raw bins were skipped just above.
                Vector3 c = sum[i] / Mathf.Max(1, cnt[i]);
                bool sep = true;
                for (int j = 0; j < stations.Count; j++)
                {
                    if (Mathf.Abs(stations[j].z - c.z) < minSep) { sep = false; break; }
                }
                if (!sep) continue;
                stations.Add(c);
                // Bins are scanned from low Z, so when maxK is reached any higher-Z stations are
                // not considered.
                if (stations.Count >= maxK) break;
            }
            // The result is sorted by Z for callers.
            stations.Sort(delegate (Vector3 a, Vector3 b) { return a.z.CompareTo(b.z); });
            return stations;
        }

        /// <summary>
        /// Treats the whole mesh as one disc centred at its vertex mean, when each of its Y and Z
        /// spans is at most 1.35 and half the larger span is inside the cut's radius window. For
        /// example, spans 0.9 and 0.85 give r 0.45.
        /// </summary>
        static void TryWholeMeshAsWheel(Vector3[] local, int n, MeshFilter mf, Transform vehicle,
            WheelCut cut, List<Vector3> centers, List<float> radii, List<bool> sideLeft,
            int[] assign, List<Vector3> localCenters)
        {
            float minX = float.MaxValue, maxX = float.MinValue;
            float minY = float.MaxValue, maxY = float.MinValue;
            float minZ = float.MaxValue, maxZ = float.MinValue;
            Vector3 mean = Vector3.zero;
            for (int i = 0; i < n; i++)
            {
                mean += local[i];
                minX = Mathf.Min(minX, local[i].x); maxX = Mathf.Max(maxX, local[i].x);
                minY = Mathf.Min(minY, local[i].y); maxY = Mathf.Max(maxY, local[i].y);
                minZ = Mathf.Min(minZ, local[i].z); maxZ = Mathf.Max(maxZ, local[i].z);
            }
            float dy = maxY - minY, dz = maxZ - minZ;
            // Either span over 1.35 leaves every list unchanged.
            if (dy > 1.35f || dz > 1.35f) return;
            float r = Mathf.Max(dy, dz) * 0.5f;
            if (r < cut.minRadius || r > cut.maxRadius) return;
            // The centre is the vertex mean, not the box midpoint.
            Vector3 c = mean / Mathf.Max(1, n);
            int ti = centers.Count;
            centers.Add(mf.transform.InverseTransformPoint(vehicle.TransformPoint(c)));
            radii.Add(r);
            sideLeft.Add(c.x < 0f);
            localCenters.Add(c);
            for (int i = 0; i < n; i++) assign[i] = ti;
        }

        /// <summary>
        /// From vehicle right, forward and up in mesh space plus mesh X, Y and Z, picks the
        /// direction along which tagged vertices vary least. verts are mesh-local positions.
        /// </summary>
        static Vector3 ThinAxis(Transform meshXf, Transform vehicle, int[] assign, Vector3[] verts)
        {
            // A degenerate vehicle axis is filtered out by the length check below.
            Vector3[] cand = new[]
            {
                meshXf.InverseTransformDirection(vehicle.right),
                meshXf.InverseTransformDirection(vehicle.forward),
                meshXf.InverseTransformDirection(vehicle.up),
                Vector3.right, Vector3.up, Vector3.forward,
            };
            Vector3 best = Vector3.right;
            float bestV = float.MaxValue;
            for (int a = 0; a < cand.Length; a++)
            {
                Vector3 ax = cand[a];
                if (ax.sqrMagnitude < 0.0001f) continue;
                ax.Normalize();
                float mean = 0f; int cnt = 0;
                for (int i = 0; i < verts.Length; i++)
                {
                    // Only tagged vertices count, and the mean and variance each stop after the
                    // first 500.
                    if (assign[i] < 0) continue;
                    mean += Vector3.Dot(verts[i], ax);
                    cnt++;
                    // The cap bounds the cost on large meshes. Both loops meet the same first 500
                    // tagged vertices, so mean and variance use one sample.
                    if (cnt >= 500) break;
                }
                // Axes with fewer than 8 tagged vertices are skipped. If all are skipped, mesh X
                // is returned.
                if (cnt < 8) continue;
                mean /= cnt;
                float v = 0f; cnt = 0;
                for (int i = 0; i < verts.Length; i++)
                {
                    if (assign[i] < 0) continue;
                    float d = Vector3.Dot(verts[i], ax) - mean;
                    v += d * d;
                    cnt++;
                    if (cnt >= 500) break;
                }
                v /= Mathf.Max(1, cnt);
                if (v < bestV) { bestV = v; best = ax; }
            }
            if (best.sqrMagnitude < 0.0001f) return Vector3.right;
            return best.normalized;
        }

        /// <summary>
        /// Density peaks along Z, or along X when alongX is set, using fixed 0.07 bins clamped to
        /// 8..96. A bin must reach max(8, densest / 5) raw vertices and be a local maximum.
        /// </summary>
        static List<Vector3> FindPeaksAlong(Vector3[] local, List<int> idx, int maxK, float minSep, bool alongX)
        {
            float minS = float.MaxValue, maxS = float.MinValue;
            for (int i = 0; i < idx.Count; i++)
            {
                float v = alongX ? local[idx[i]].x : local[idx[i]].z;
                minS = Mathf.Min(minS, v);
                maxS = Mathf.Max(maxS, v);
            }
            float span = maxS - minS;
            // A span under 0.15 returns one point at the vertex mean.
            if (span < 0.15f)
            {
                List<Vector3> one = new List<Vector3>();
                one.Add(Mean(local, idx));
                return one;
            }
            float bin = 0.07f;
            // For example, a span of 4.2 gives 60 bins and a span of 0.3 gives the minimum of 8.
            int bins = Mathf.Clamp(Mathf.CeilToInt(span / bin), 8, 96);
            int[] cnt = new int[bins];
            Vector3[] sum = new Vector3[bins];
            for (int i = 0; i < idx.Count; i++)
            {
                Vector3 p = local[idx[i]];
                float s = alongX ? p.x : p.z;
                // The bin is chosen by the selected axis, while sum keeps full 3D points so each
                // peak is a 3D mean.
                int bi = Mathf.Clamp(Mathf.FloorToInt((s - minS) / span * (bins - 1)), 0, bins - 1);
                cnt[bi]++;
                sum[bi] += p;
            }
            int maxC = 1;
            for (int i = 0; i < bins; i++) maxC = Mathf.Max(maxC, cnt[i]);
            // For example, a densest bin of 60 gives 12 and a densest bin of 20 gives 8.
            int minCnt = Mathf.Max(8, maxC / 5);
            List<Vector3> peaks = new List<Vector3>();
            // The first and last bins are never peaks because they lack a neighbour on one side.
            for (int i = 1; i < bins - 1; i++)
            {
                if (cnt[i] < minCnt) continue;
                if (!(cnt[i] >= cnt[i - 1] && cnt[i] >= cnt[i + 1])) continue;
                Vector3 c = sum[i] / Mathf.Max(1, cnt[i]);
                bool sep = true;
                for (int j = 0; j < peaks.Count; j++)
                {
                    float d = alongX ? Mathf.Abs(peaks[j].x - c.x) : Mathf.Abs(peaks[j].z - c.z);
                    if (d < minSep) { sep = false; break; }
                }
                if (!sep) continue;
                peaks.Add(c);
                if (peaks.Count >= maxK) break;
            }
            peaks.Sort(delegate(Vector3 a, Vector3 b) {
                return alongX ? a.x.CompareTo(b.x) : a.z.CompareTo(b.z);
            });
            return peaks;
        }

        /// <summary>
        /// Largest distance from the peak, measured in Y and the along axis, among vertices below
        /// yCut that lie within 0.55 along that axis and 1.1 overall.
        /// </summary>
        static float EstimateRadiusAlong(Vector3[] local, List<int> idx, Vector3 peak, float yCut, bool alongX)
        {
            float maxR = 0f;
            int cnt = 0;
            for (int i = 0; i < idx.Count; i++)
            {
                Vector3 p = local[idx[i]];
                if (p.y > yCut) continue;
                float along = alongX ? (p.x - peak.x) : (p.z - peak.z);
                // The 0.55 along-axis window keeps neighbouring wheels from inflating the radius.
                if (Mathf.Abs(along) > 0.55f) continue;
                float dy = p.y - peak.y;
                float d = Mathf.Sqrt(dy * dy + along * along);
                if (d > 1.1f) continue;
                maxR = Mathf.Max(maxR, d);
                cnt++;
            }
            // Fewer than 10 qualifying vertices give 0, which falls below any positive minRadius.
            if (cnt < 10) return 0f;
            // Results under 0.14 are raised to 0.14.
            return Mathf.Clamp(maxR, 0.14f, 1.25f);
        }

        /// <summary>Disc = all mass inside radius, grown along faces. Accepted only with full
        /// circle coverage and, when the cut asks for it, a wheel-like size.</summary>
        static bool TryFullDisc(Vector3[] local, int[] tris, List<int> idx, TrackBand band,
            Vector3 peak, WheelCut cut, out HashSet<int> disc, out Vector3 center, out float radius)
        {
            // Outputs are reset first, so a false return leaves a null disc, a zero centre and a
            // zero radius.
            disc = null;
            center = default(Vector3);
            radius = 0f;
            // The seed radius comes from the band's vertices only, up to the band top.
            float seed = EstimateRadiusAlong(local, idx, peak, band.maxY, false);
            if (seed < cut.minRadius || seed > cut.maxRadius) return false;
            // First pass: gathers from the whole mesh within 0.92 × the seed, then recentres on
            // the mean with the 82nd-percentile radius.
            HashSet<int> d0 = CollectDiscAll(local, peak, seed * 0.92f, cut.xHalf);
            if (d0.Count < cut.minDiscVerts) return false;
            Vector3 c0 = MeanOf(local, d0);
            // For example, if 100 vertices are gathered, r0 is the distance at sorted index
            // round(99 × 0.82) = 81.
            float r0 = PercentileRadius(local, d0, c0, 0.82f);
            if (r0 < cut.minRadius || r0 > cut.maxRadius) return false;
            // Second pass gathers within 1.08 × r0 of the new centre, then grows across triangles
            // out to 1.30 × r0. For example, r0 0.4 gives 0.432 and 0.52.
            disc = CollectDiscAll(local, c0, r0 * 1.08f, cut.xHalf);
            GrowDisc(local, tris, disc, c0, r0 * 1.30f, cut.xHalf);
            if (disc.Count < cut.minDiscVerts) return false;
            // Coverage is tested against r0, the radius before growth.
            if (!CoversFullCircle(local, disc, c0, r0)) return false;
            // Only cuts with shape set run the extent test.
            if (cut.shape && !DiscIsWheel(local, disc, cut)) return false;
            // The final centre and 88th-percentile radius are computed from the grown disc, and
            // that radius must still be inside the window.
            center = MeanOf(local, disc);
            radius = PercentileRadius(local, disc, center, 0.88f);
            if (radius < cut.minRadius || radius > cut.maxRadius) return false;
            return true;
        }

        /// <summary>
        /// Cylinder test over every vertex of the mesh: Y/Z distance within lim of the centre and X
        /// within xLim.
        /// </summary>
        static HashSet<int> CollectDiscAll(Vector3[] local, Vector3 center, float lim, float xLim)
        {
            float limSq = lim * lim;
            HashSet<int> set = new HashSet<int>();
            for (int i = 0; i < local.Length; i++)
            {
                float dy = local[i].y - center.y, dz = local[i].z - center.z;
                if (dy * dy + dz * dz > limSq) continue;
                if (Mathf.Abs(local[i].x - center.x) > xLim) continue;
                set.Add(i);
            }
            return set;
        }

        /// <summary>
        /// Grows the disc through triangles that have one or two member vertices. A neighbour
        /// vertex is accepted only if it lies inside the limit cylinder.
        /// </summary>
        static void GrowDisc(Vector3[] local, int[] tris, HashSet<int> disc, Vector3 center, float lim, float xLim)
        {
            float limSq = lim * lim;
            // At most 8 passes, ending early when a pass adds nothing.
            for (int pass = 0; pass < 8; pass++)
            {
                bool added = false;
                for (int f = 0; f < tris.Length; f += 3)
                {
                    int a = tris[f], b = tris[f + 1], c = tris[f + 2];
                    // Membership is checked once per triangle before any of its vertices is added.
                    int inc = (disc.Contains(a) ? 1 : 0) + (disc.Contains(b) ? 1 : 0) + (disc.Contains(c) ? 1 : 0);
                    // Triangles fully inside or fully outside the disc cannot add anything.
                    if (inc == 0 || inc == 3) continue;
                    if (TryAddDiscVert(local, disc, center, limSq, xLim, a)) added = true;
                    if (TryAddDiscVert(local, disc, center, limSq, xLim, b)) added = true;
                    if (TryAddDiscVert(local, disc, center, limSq, xLim, c)) added = true;
                }
                if (!added) break;
            }
        }

        /// <summary>
        /// Adds i when it is new and inside the cylinder, and reports whether it did.
        /// </summary>
        static bool TryAddDiscVert(Vector3[] local, HashSet<int> disc, Vector3 center,
            float limSq, float xLim, int i)
        {
            if (disc.Contains(i)) return false;
            float dy = local[i].y - center.y, dz = local[i].z - center.z;
            if (dy * dy + dz * dz > limSq) return false;
            if (Mathf.Abs(local[i].x - center.x) > xLim) return false;
            disc.Add(i);
            return true;
        }

        /// <summary>
        /// Marks triangles for removal and copies the ones whose centroid falls in the inner spin
        /// cylinder into discTris. keep is not read here, only cleared.
        /// </summary>
        static void CarveCylinder(Vector3[] local, int[] tris, bool[] keep, List<int> discTris,
            Vector3 center, float spinR, float killR, float xLim)
        {
            float spinRSq = spinR * spinR;
            float killRSq = killR * killR;
            for (int t = 0; t < tris.Length; t += 3)
            {
                int a = tris[t], b = tris[t + 1], c = tris[t + 2];
                Vector3 pa = local[a], pb = local[b], pc = local[c];
                Vector3 cent = (pa + pb + pc) * (1f / 3f);
                float cdy = cent.y - center.y, cdz = cent.z - center.z;
                // Membership in the wheel is decided by the triangle's centroid, not by its
                // vertices.
                bool centInSpin = (cdy * cdy + cdz * cdz) <= spinRSq
                    && Mathf.Abs(cent.x - center.x) <= xLim;
                bool touched = centInSpin
                    || InCyl(pa, center, killRSq, xLim) || InCyl(pb, center, killRSq, xLim)
                    || InCyl(pc, center, killRSq, xLim);
                if (!touched) continue;
                // Triangles touched only through the outer kill cylinder are removed but not
                // copied, leaving a gap around the wheel.
                if (centInSpin)
                {
                    discTris.Add(a); discTris.Add(b); discTris.Add(c);
                }
                // Removal applies to every touched triangle.
                keep[t / 3] = false;
            }
        }

        /// <summary>
        /// Inclusive cylinder test with the radius given squared.
        /// </summary>
        static bool InCyl(Vector3 p, Vector3 center, float rSq, float xLim)
        {
            float dy = p.y - center.y, dz = p.z - center.z;
            if (dy * dy + dz * dz > rSq) return false;
            return Mathf.Abs(p.x - center.x) <= xLim;
        }

        /// <summary>Delete belt faces whose verts sit in the cylinder of any taken disc.</summary>
        static int SweepLeftover(Vector3[] local, int[] tris, bool[] keep, List<Vector3> taken,
            List<float> takenR, WheelCut cut)
        {
            // Nothing to sweep when no wheel was taken.
            if (taken == null || taken.Count == 0) return 0;
            int removed = 0;
            // The X tolerance widens to 1.12 × xHalf.
            float xCap = cut.xHalf * 1.12f;
            for (int t = 0; t < keep.Length; t++)
            {
                if (!keep[t]) continue;
                int a = tris[t * 3], b = tris[t * 3 + 1], c = tris[t * 3 + 2];
                for (int k = 0; k < taken.Count; k++)
                {
                    // The radius is 1.42 × the wheel's radius, so r 0.4 gives 0.568. If takenR is
                    // shorter than taken, maxRadius × 1.42 is used.
                    float sweepRadius = k < takenR.Count ? takenR[k] * 1.42f : cut.maxRadius * 1.42f;
                    float rSq = sweepRadius * sweepRadius;
                    if (InCyl(local[a], taken[k], rSq, xCap) ||
                        InCyl(local[b], taken[k], rSq, xCap) ||
                        InCyl(local[c], taken[k], rSq, xCap))
                    {
                        keep[t] = false;
                        removed++;
                        break;
                    }
                }
            }
            return removed;
        }

        /// <summary>
        /// Plain vertex mean. An empty set returns the zero vector.
        /// </summary>
        static Vector3 MeanOf(Vector3[] local, HashSet<int> idx)
        {
            Vector3 m = Vector3.zero;
            foreach (int i in idx) m += local[i];
            return m / Mathf.Max(1, idx.Count);
        }

        /// <summary>
        /// Same percentile rule as PercentileRadiusList, over a set instead of a list.
        /// </summary>
        static float PercentileRadius(Vector3[] local, HashSet<int> idx, Vector3 center, float p)
        {
            List<float> dists = new List<float>(idx.Count);
            foreach (int i in idx)
            {
                float dy = local[i].y - center.y, dz = local[i].z - center.z;
                dists.Add(Mathf.Sqrt(dy * dy + dz * dz));
            }
            // Fewer than 8 vertices give 0, which fails any positive radius window.
            if (dists.Count < 8) return 0f;
            dists.Sort();
            int k = Mathf.Clamp(Mathf.RoundToInt((dists.Count - 1) * p), 0, dists.Count - 1);
            return dists[k];
        }

        /// <summary>Needs vertices in at least half of eight angular bins around the centre and a
        /// Y and Z span of at least 1.05 times the radius.</summary>
        static bool CoversFullCircle(Vector3[] local, HashSet<int> disc, Vector3 center, float radius)
        {
            // Eight 45-degree sectors around the centre in the Y/Z plane.
            int bins = 8;
            int[] cnt = new int[bins];
            float minY = float.MaxValue, maxY = float.MinValue;
            float minZ = float.MaxValue, maxZ = float.MinValue;
            foreach (int i in disc)
            {
                Vector3 p = local[i];
                minY = Mathf.Min(minY, p.y); maxY = Mathf.Max(maxY, p.y);
                minZ = Mathf.Min(minZ, p.z); maxZ = Mathf.Max(maxZ, p.z);
                float dy = p.y - center.y, dz = p.z - center.z;
                // Vertices within 0.2 of the centre (0.04 squared) skip the sector count but still
                // widen the spans.
                if (dy * dy + dz * dz < 0.04f) continue;
                // Same Atan2 mapping as IslandHasRoundOutline, with 8 sectors, and k is clamped by
                // hand.
                int k = Mathf.FloorToInt((Mathf.Atan2(dy, dz) + Mathf.PI) / (Mathf.PI * 2f) * bins);
                if (k < 0) k = 0;
                if (k > bins - 1) k = bins - 1;
                cnt[k]++;
            }
            int used = 0;
            for (int b = 0; b < bins; b++) if (cnt[b] > 0) used++;
            if (used < 4) return false;
            // For example, a radius of 0.4 needs Y and Z spans of at least 0.42 each.
            if (maxY - minY < radius * 1.05f) return false;
            if (maxZ - minZ < radius * 1.05f) return false;
            return true;
        }

        /// <summary>Rejects discs whose X, Y or Z extent falls outside the cut's wheel size range.</summary>
        static bool DiscIsWheel(Vector3[] local, HashSet<int> disc, WheelCut cut)
        {
            // The spans cover every vertex in the disc.
            float minX = float.MaxValue, maxX = float.MinValue;
            float minY = float.MaxValue, maxY = float.MinValue;
            float minZ = float.MaxValue, maxZ = float.MinValue;
            foreach (int i in disc)
            {
                Vector3 p = local[i];
                minX = Mathf.Min(minX, p.x); maxX = Mathf.Max(maxX, p.x);
                minY = Mathf.Min(minY, p.y); maxY = Mathf.Max(maxY, p.y);
                minZ = Mathf.Min(minZ, p.z); maxZ = Mathf.Max(maxZ, p.z);
            }
            float sx = maxX - minX, sy = maxY - minY, sz = maxZ - minZ;
            if (sx < cut.minX || sx > cut.maxX) return false;
            if (sy < cut.minY || sy > cut.maxY) return false;
            // The lower Z limit is fixed at 0.32 rather than read from the cut.
            if (sz < 0.32f || sz > cut.maxZ) return false;
            return true;
        }

        /// <summary>
        /// Counts TrackDiscSpin components under vehicle, inactive included.
        /// </summary>
        static int CountSpinners(Transform vehicle)
        {
            TrackDiscSpin[] all = vehicle.GetComponentsInChildren<TrackDiscSpin>(true);
            if (all == null) return 0;
            return all.Length;
        }

        /// <summary>
        /// Destroys the GameObjects of TrackDiscSpin components past the first keep, in
        /// GetComponentsInChildren order. Destruction happens at the end of the frame.
        /// </summary>
        static void StripNewSpinners(Transform vehicle, int keep)
        {
            TrackDiscSpin[] all = vehicle.GetComponentsInChildren<TrackDiscSpin>(true);
            if (all == null) return;
            // If keep is at least the count, nothing is destroyed.
            for (int i = keep; i < all.Length; i++)
            {
                if (all[i] != null) UnityEngine.Object.Destroy(all[i].gameObject);
            }
        }

        /// <summary>
        /// Destroys every object in the hierarchy, root and inactive included, that carries one of
        /// the generated names below. Their children go with them.
        /// </summary>
        internal static void StripFakes(Transform root)
        {
            if (root == null) return;
            Transform[] all = root.GetComponentsInChildren<Transform>(true);
            for (int i = 0; i < all.Length; i++)
            {
                Transform t = all[i];
                if (t == null) continue;
                string n = t.name;
                // The track_wheel prefix covers pivots made by MakeSpinner, MakeLockedWheel and
                // SpinWholeIfCompact for non-sprockets. The track_sprocket pivot matches none of
                // these names.
                if (n == "road_wheel" || n == "road_wheel_hub" || n.StartsWith("track_wheel")
                    || n.StartsWith("m1a2_sprocket") || n.StartsWith("m3a3_sprocket"))
                    UnityEngine.Object.Destroy(t.gameObject);
            }
        }

        /// <summary>
        /// Copies disc-shaped triangle groups out of one mesh into new spinning pivots without
        /// editing the source mesh. It falls back to spinning the whole transform when the mesh is
        /// unreadable, small or yields no disc.
        /// </summary>
        static int ExtractFrom(Transform src, Transform vehicle, int maxDiscs, bool sprocket)
        {
            MeshFilter mf = src.GetComponentInChildren<MeshFilter>();
            MeshRenderer rend = src.GetComponentInChildren<MeshRenderer>();
            if (mf == null || mf.sharedMesh == null) return 0;
            Mesh mesh = mf.sharedMesh;
            if (!mesh.isReadable)
            {
                Plugin.Log.LogWarning("track mesh '" + src.name + "' not readable");
                // An unreadable mesh goes straight to the whole-part fallback.
                return SpinWholeIfCompact(src, vehicle, sprocket);
            }
            Vector3[] verts;
            try { verts = mesh.vertices; } catch { verts = null; }
            if (verts == null || verts.Length < 24) return SpinWholeIfCompact(src, vehicle, sprocket);
            int[] tris = mesh.triangles;
            Vector3[] norms = mesh.normals;
            Vector2[] uvs = mesh.uv;
            // Fewer than three triangles returns 0 without the fallback.
            if (tris == null || tris.Length < 9) return 0;
            Vector3[] local = new Vector3[verts.Length];
            float minX = float.MaxValue, maxX = float.MinValue;
            float minY = float.MaxValue, maxY = float.MinValue;
            float minZ = float.MaxValue, maxZ = float.MinValue;
            for (int i = 0; i < verts.Length; i++)
            {
                local[i] = vehicle.InverseTransformPoint(mf.transform.TransformPoint(verts[i]));
                minX = Mathf.Min(minX, local[i].x); maxX = Mathf.Max(maxX, local[i].x);
                minY = Mathf.Min(minY, local[i].y); maxY = Mathf.Max(maxY, local[i].y);
                minZ = Mathf.Min(minZ, local[i].z); maxZ = Mathf.Max(maxZ, local[i].z);
            }
            float bw = maxX - minX, bh = maxY - minY, bl = maxZ - minZ;
            // Meshes wider than 1.42 in X are skipped with a log line.
            if (bw > 1.42f)
            {
                Plugin.Log.LogInfo(string.Format("skip wide wheel mesh '{0}' w={1:F2}", src.name, bw));
                return 0;
            }
            // A part shorter than 0.2 along Z is spun as a whole.
            if (bl < 0.2f) return SpinWholeIfCompact(src, vehicle, sprocket);
            // Only one side, taken from the mesh's X midpoint, is processed, and every vertex is
            // used.
            List<bool> sides = new List<bool>();
            sides.Add((minX + maxX) * 0.5f < 0f);
            int made = 0;
            Material mat = rend != null ? rend.sharedMaterial : null;
            foreach (bool left in sides)
            {
                List<int> sideIdx = new List<int>(verts.Length);
                for (int i = 0; i < local.Length; i++) sideIdx.Add(i);
                if (sideIdx.Count < 20) continue;
                // Peaks must be 0.45 apart for sprockets and 0.32 apart otherwise.
                List<Vector3> peaks = FindPeaks(local, sideIdx, maxDiscs, sprocket ? 0.45f : 0.32f);
                if (peaks.Count == 0) continue;
                // The belt top sits at 95% of the height for sprockets and 72% otherwise. For
                // example, minY 0 and height 1.0 give 0.72 for a wheel.
                float beltTop = minY + bh * (sprocket ? 0.95f : 0.72f);
                for (int pi = 0; pi < peaks.Count; pi++)
                {
                    Vector3 peak = peaks[pi];
                    float r = EstimateRadius(local, sideIdx, peak, beltTop);
                    // Radii outside 0.12..0.88 are dropped. EstimateRadius already clamps to
                    // 0.14..0.80, so only its 0 result fails here.
                    if (r < 0.12f || r > 0.88f) continue;
                    HashSet<int> disc = new HashSet<int>();
                    for (int k = 0; k < sideIdx.Count; k++)
                    {
                        int i = sideIdx[k];
                        if (local[i].y > beltTop) continue;
                        float dy = local[i].y - peak.y, dz = local[i].z - peak.z;
                        // The squared limit is 1.18 r², so the reach is about 1.086 r.
                        if (dy * dy + dz * dz > r * r * 1.18f) continue;
                        disc.Add(i);
                    }
                    // Fewer than 14 vertices makes no disc.
                    if (disc.Count < 14) continue;
                    List<int> discTris = new List<int>();
                    for (int t = 0; t < tris.Length; t += 3)
                    {
                        int a = tris[t], b = tris[t + 1], c = tris[t + 2];
                        // Triangles with at least two disc vertices are copied, so the third
                        // vertex may lie outside the disc.
                        int inC = (disc.Contains(a) ? 1 : 0) + (disc.Contains(b) ? 1 : 0) + (disc.Contains(c) ? 1 : 0);
                        if (inC < 2) continue;
                        discTris.Add(a); discTris.Add(b); discTris.Add(c);
                    }
                    if (discTris.Count < 9) continue;
                    MakeSpinner(mf.transform, vehicle, verts, norms, uvs, discTris, peak, r, left, mat, made);
                    made++;
                }
            }
            if (made > 0) return made;
            // When nothing was found, sprockets and parts shorter than 1.35 in Z are spun as a
            // whole.
            if (sprocket || bl < 1.35f) return SpinWholeIfCompact(src, vehicle, sprocket);
            return 0;
        }

        /// <summary>Tiny drive-wheel meshes sometimes fail peak/disc extraction — spin whole part.</summary>
        static int SpinWholeIfCompact(Transform src, Transform vehicle, bool sprocket)
        {
            // Null inputs return 0.
            if (src == null || vehicle == null) return 0;
            // GetComponentInParent also checks src itself, so a part that already spins is not
            // wrapped again.
            if (src.GetComponentInParent<TrackDiscSpin>() != null) return 0;
            Bounds b = Encapsulate(src);
            // The world-space size is converted to vehicle space, and the absolute values are
            // taken because a rotated vehicle can flip signs.
            Vector3 lsz = vehicle.InverseTransformVector(b.size);
            lsz = new Vector3(Mathf.Abs(lsz.x), Mathf.Abs(lsz.y), Mathf.Abs(lsz.z));
            float maxYZ = Mathf.Max(lsz.y, lsz.z);
            // Non-sprockets larger than 1.35 in Y/Z are refused, and anything over 2.4 is refused.
            if (!sprocket && maxYZ > 1.35f) return 0;
            if (maxYZ > 2.4f) return 0;
            Vector3 local = vehicle.InverseTransformPoint(b.center);
            bool left = local.x < 0f;
            // For example, a larger Y/Z size of 1.0 gives 0.5, and 2.0 is clamped to 0.8.
            float spinR = Mathf.Clamp(Mathf.Max(lsz.y, lsz.z) * 0.5f, 0.14f, 0.8f);
            Transform pivot = new GameObject(sprocket ? "track_sprocket" : "track_wheel").transform;
            pivot.SetParent(vehicle, false);
            pivot.localPosition = local;
            pivot.localRotation = Quaternion.identity;
            // src is reparented keeping its world pose, so it now turns with the pivot.
            src.SetParent(pivot, true);
            // The axis is always vehicle X here, unlike the extent-based choice in MakeSpinner.
            pivot.gameObject.AddComponent<TrackDiscSpin>().Init(left, spinR, Vector3.right);
            return 1;
        }

        /// <summary>
        /// Z-only peak search with the same rules as FindPeaksAlong.
        /// </summary>
        static List<Vector3> FindPeaks(Vector3[] local, List<int> idx, int maxK, float minSep)
        {
            float minZ = float.MaxValue, maxZ = float.MinValue;
            float minY = float.MaxValue, maxY = float.MinValue;
            for (int i = 0; i < idx.Count; i++)
            {
                Vector3 p = local[idx[i]];
                minZ = Mathf.Min(minZ, p.z); maxZ = Mathf.Max(maxZ, p.z);
                minY = Mathf.Min(minY, p.y); maxY = Mathf.Max(maxY, p.y);
            }
            float span = maxZ - minZ;
            // A span under 0.15 returns one point at the vertex mean.
            if (span < 0.15f)
            {
                return new List<Vector3> { Mean(local, idx) };
            }
            float bin = 0.07f;
            int bins = Mathf.Clamp(Mathf.CeilToInt(span / bin), 8, 96);
            int[] cnt = new int[bins];
            Vector3[] sum = new Vector3[bins];
            for (int i = 0; i < idx.Count; i++)
            {
                Vector3 p = local[idx[i]];
                int bi = Mathf.Clamp(Mathf.FloorToInt((p.z - minZ) / span * (bins - 1)), 0, bins - 1);
                cnt[bi]++;
                sum[bi] += p;
            }
            int maxC = 1;
            for (int i = 0; i < bins; i++) maxC = Mathf.Max(maxC, cnt[i]);
            int minCnt = Mathf.Max(8, maxC / 5);
            List<Vector3> peaks = new List<Vector3>();
            for (int i = 1; i < bins - 1; i++)
            {
                if (cnt[i] < minCnt) continue;
                if (!(cnt[i] >= cnt[i - 1] && cnt[i] >= cnt[i + 1])) continue;
                Vector3 c = sum[i] / Mathf.Max(1, cnt[i]);
                bool sep = true;
                for (int j = 0; j < peaks.Count; j++)
                {
                    if (Mathf.Abs(peaks[j].z - c.z) < minSep) { sep = false; break; }
                }
                if (!sep) continue;
                peaks.Add(c);
                if (peaks.Count >= maxK) break;
            }
            peaks.Sort(delegate(Vector3 a, Vector3 b) { return a.z.CompareTo(b.z); });
            return peaks;
        }

        /// <summary>
        /// Same as EstimateRadiusAlong along Z, with the upper clamp at 0.80.
        /// </summary>
        static float EstimateRadius(Vector3[] local, List<int> idx, Vector3 peak, float yCut)
        {
            float maxR = 0f;
            int cnt = 0;
            for (int i = 0; i < idx.Count; i++)
            {
                Vector3 p = local[idx[i]];
                if (p.y > yCut) continue;
                if (Mathf.Abs(p.z - peak.z) > 0.55f) continue;
                float dy = p.y - peak.y, dz = p.z - peak.z;
                float d = Mathf.Sqrt(dy * dy + dz * dz);
                if (d > 1.1f) continue;
                maxR = Mathf.Max(maxR, d);
                cnt++;
            }
            if (cnt < 10) return 0f;
            // Fewer than 10 vertices give 0. Otherwise the result lies in 0.14..0.80.
            return Mathf.Clamp(maxR, 0.14f, 0.80f);
        }

        /// <summary>
        /// Vertex mean over the index list. An empty list returns the zero vector.
        /// </summary>
        static Vector3 Mean(Vector3[] local, List<int> idx)
        {
            Vector3 m = Vector3.zero;
            for (int i = 0; i < idx.Count; i++) m += local[idx[i]];
            return m / Mathf.Max(1, idx.Count);
        }

        /// <summary>
        /// Same re-indexing, pivot placement and axis choice as MakeLockedWheel, with track_disc
        /// and track_wheel names.
        /// </summary>
        static void MakeSpinner(Transform meshXf, Transform vehicle, Vector3[] verts,
            Vector3[] norms, Vector2[] uv, List<int> tris, Vector3 localCenter, float radius,
            bool left, Material mat, int index)
        {
            Dictionary<int, int> map = new Dictionary<int, int>();
            List<Vector3> nv = new List<Vector3>();
            List<Vector3> nn = new List<Vector3>();
            List<Vector2> nu = new List<Vector2>();
            List<int> nt = new List<int>(tris.Count);
            for (int k = 0; k < tris.Count; k++)
            {
                int vi = tris[k];
                int ni;
                if (!map.TryGetValue(vi, out ni))
                {
                    ni = nv.Count;
                    map[vi] = ni;
                    nv.Add(vehicle.InverseTransformPoint(meshXf.TransformPoint(verts[vi])) - localCenter);
                    if (norms != null && vi < norms.Length)
                        nn.Add(vehicle.InverseTransformDirection(meshXf.TransformDirection(norms[vi])));
                    if (uv != null && vi < uv.Length) nu.Add(uv[vi]);
                }
                nt.Add(ni);
            }
            // Positions are relative to localCenter, so they sit back in place under the pivot.
            Mesh mesh = new Mesh { name = "track_disc_" + index };
            mesh.SetVertices(nv);
            if (nn.Count == nv.Count) mesh.SetNormals(nn);
            if (nu.Count == nv.Count) mesh.SetUVs(0, nu);
            mesh.SetTriangles(nt, 0);
            mesh.RecalculateBounds();
            // Normals are rebuilt only when some source normal was missing.
            if (nn.Count != nv.Count) mesh.RecalculateNormals();
            GameObject wheelGo = new GameObject("track_wheel_" + index);
            Transform pivot = wheelGo.transform;
            pivot.SetParent(vehicle, false);
            pivot.localPosition = localCenter;
            pivot.localRotation = Quaternion.identity;
            GameObject meshGo = new GameObject("mesh");
            meshGo.transform.SetParent(pivot, false);
            meshGo.AddComponent<MeshFilter>().sharedMesh = mesh;
            MeshRenderer mr = meshGo.AddComponent<MeshRenderer>();
            if (mat != null) mr.sharedMaterial = mat;
            Vector3 ext = mesh.bounds.extents;
            Vector3 axis = Vector3.right;
            // The axis is picked from mesh extents in pivot space: vehicle X unless Z is the
            // smallest extent.
            if (ext.z < ext.x && ext.z < ext.y) axis = Vector3.forward;
            // Parts flat in Y get no spinner but keep their pivot and mesh.
            bool thin = ext.y < ext.x * 0.72f && ext.y < ext.z * 0.72f;
            if (!thin)
                wheelGo.AddComponent<TrackDiscSpin>().Init(left, radius, axis);
        }

        /// <summary>
        /// Builds a new mesh from the original vertex arrays and the kept triangles, and assigns it
        /// as sharedMesh so the source asset stays as it was.
        /// </summary>
        static void RewriteRemainder(MeshFilter mf, Mesh src, Vector3[] verts, Vector3[] norms,
            Vector2[] uv, int[] tris, bool[] keep)
        {
            List<int> newTris = new List<int>();
            for (int t = 0; t < keep.Length; t++)
            {
                if (!keep[t]) continue;
                newTris.Add(tris[t * 3]);
                newTris.Add(tris[t * 3 + 1]);
                newTris.Add(tris[t * 3 + 2]);
            }
            // Fewer than three kept triangles disables the renderer instead of assigning a mesh.
            if (newTris.Count < 9)
            {
                if (mf.GetComponent<Renderer>() != null) mf.GetComponent<Renderer>().enabled = false;
                return;
            }
            // The full vertex array is kept, so removed triangles leave unreferenced vertices
            // behind.
            Mesh dup = new Mesh { name = src.name + "_nowheels" };
            dup.vertices = verts;
            // Normals and UVs are copied only when their lengths match the vertex count.
            if (norms != null && norms.Length == verts.Length) dup.normals = norms;
            if (uv != null && uv.Length == verts.Length) dup.uv = uv;
            dup.triangles = newTris.ToArray();
            dup.RecalculateBounds();
            mf.sharedMesh = dup;
        }

        /// <summary>
        /// World bounds of every renderer under root, inactive included.
        /// </summary>
        static Bounds Encapsulate(Transform root)
        {
            Renderer[] rs = root.GetComponentsInChildren<Renderer>(true);
            // With no renderers, it returns a unit box at the root's position.
            if (rs == null || rs.Length == 0)
                return new Bounds(root.position, Vector3.one);
            Bounds b = rs[0].bounds;
            for (int i = 1; i < rs.Length; i++)
            {
                if (rs[i] == null) continue;
                b.Encapsulate(rs[i].bounds);
            }
            return b;
        }
    }
}
