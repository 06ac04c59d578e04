/*
 * Turns an imported multi-axle truck model into a drivable vehicle. ApplySpawnScale makes the
 * visual's scale uniform, recentres it on its mesh bounds, and rotates it so its long axis faces
 * forward, its height faces up and its tires sit below the body; it then resizes it to the
 * configured length. SetupWheelColliders then finds the tires by node name, by a renderer-name
 * scan, or as six positions made up from the bounds. It hangs each tire on a new hub under the
 * vehicle root and adds a WheelCollider on a separate sibling object. The returned wheel and hub
 * arrays feed ApplyBodyColliders and GetCabinWorldBounds, which share ComputeHullBox, and
 * SnapToGround, which moves the root so the lowest tire meets the ground; GetExitLateral stands
 * apart and picks the side a seat occupant leaves by.
 */
using BepInEx.Logging;
using System;
using System.Collections.Generic;
using UnityEngine;

namespace HmmwvMod
{
    /// <summary>
    /// MTVR setup. Mesh wheels → hub joints + WheelColliders.
    /// </summary>
    static class MtvRVehicleSetup
    {
        /// <summary>
        /// Extra multiplier on the authored scale in ApplySpawnScale and on measured tire radii in
        /// MeasureWheelMeshRadius; at 1 it leaves both unchanged.
        /// </summary>
        const float UniformScale = 1f;
        const float TargetLength = MtvRConfig.TargetLength;
        /// <summary>
        /// Fraction of the tire radius added as extra upward offset to each WheelCollider; at 0
        /// that term is zero and only the sink lift and the configured vertical lift apply.
        /// </summary>
        const float WheelCenterRadiusFraction = 0f;
        /// <summary>
        /// Offset kept between the ground hit and the lowest tire bottom in SnapToGround.
        /// </summary>
        const float SpawnGroundClearance = MtvRConfig.SpawnGroundOffset;
        const float SpringRate = MtvRConfig.WheelSpring;
        const float Damper = MtvRConfig.WheelDamper;

        /// <summary>Driver door / outside driver side (left).</summary>
        internal static Vector3 GetExitLateral(
            Transform root,
            Vector3 seatWorld,
            int seatIndex,
            bool isDriver)
        {
            // With no root there is no vehicle frame, so world +X is returned as the exit
            // direction.
            if (root == null)
                return Vector3.right;

            Vector3 toSeat = seatWorld - root.position;
            toSeat.y = 0f;
            float lateral = Vector3.Dot(toSeat, root.right);
            float side = Mathf.Abs(lateral) > 0.08f ? (lateral >= 0f ? 1f : -1f) : -1f;

            // The seat rule sets the side: the driver and seats 0 and 2 exit along −root.right
            // (left), every other seat along +root.right.
            if (isDriver || seatIndex == 0 || seatIndex == 2)
                side = -1f;
            else
                side = 1f;

            // Flattened to horizontal; root.right is unit length, so it only drops below 0.1 when
            // the vehicle is rolled close to 90°, and world right or left is then used instead.
            Vector3 dir = root.right * side;
            dir.y = 0f;
            return dir.sqrMagnitude < 0.01f ? (side >= 0f ? Vector3.right : Vector3.left) : dir.normalized;
        }

        /// <summary>
        /// Order matters: recentring first puts the pivot at the mesh centre so the orienting
        /// rotations turn the model in place, and fitting comes last because it measures the larger
        /// horizontal span, which is the vehicle length only once the long axis lies flat.
        /// </summary>
        internal static void ApplySpawnScale(GameObject visual)
        {
            if (visual == null) return;

            Vector3 s = visual.transform.localScale;
            // When the visual sits at unit scale but its first child does not, the child's scale
            // is moved up to the visual and the child reset, so the combined scale is unchanged
            // but now lives on the visual; e.g. child 0.01 → visual 0.01, child 1.
            if (ApproximatelyOne(s) && visual.transform.childCount > 0)
            {
                Transform firstChild = visual.transform.GetChild(0);
                Vector3 ds = firstChild.localScale;
                if (!ApproximatelyOne(ds) && ds.x > 0.01f)
                {
                    s = ds;
                    firstChild.localScale = Vector3.one;
                }
            }

            // A near-zero or negative x scale falls back to 1 so the visual is not collapsed
            // before measuring.
            if (s.x < 0.01f) s = Vector3.one;

            // The largest component becomes a uniform scale, e.g. (0.02, 0.025, 0.02) → 0.025 on
            // all axes, which removes any non-uniform stretch before orienting.
            float uniform = Mathf.Max(s.x, s.y, s.z);
            visual.transform.localScale = Vector3.one * (uniform * UniformScale);
            RecenterOnAabb(visual.transform);
            OrientDriveAxes(visual.transform);
            FitToTargetLength(visual.transform);
            // Pushes the final transform into the physics scene so later raycasts and collider
            // placement use the new pose.
            Physics.SyncTransforms();

            Plugin.Log.LogInfo($"MTVR scale: authored={uniform:F2} × {UniformScale:F2} → {visual.transform.localScale.x:F3} AABB={Encapsulate(visual.transform).size}");
        }

        /// <summary>
        /// Tire node names looked up by FindKnownTires, OrientDriveAxes and TryHubsVisualLocal;
        /// wheel and wheel2 count as front, wheel3 as middle, the rest as rear.
        /// </summary>
        static readonly string[] KnownTireNames =
            { "wheel", "wheel2", "wheel3", "wheel4", "wheel5", "wheel6" };

        /// <summary>
        /// Rotates the visual so its longest hub spread becomes local forward and its smallest
        /// becomes up. It then rolls the visual over if the tires sit above the body, and yaws it
        /// 180° if the authored front tires end up behind the rear ones. With fewer than four named
        /// tires the rotation is left as is.
        /// </summary>
        static void OrientDriveAxes(Transform visual)
        {
            if (!TryHubsVisualLocal(visual, out var hubs) || hubs.Count < 4) return;

            Vector3 min = hubs[0], max = hubs[0], avg = Vector3.zero;
            foreach (var h in hubs)
            {
                min = Vector3.Min(min, h);
                max = Vector3.Max(max, h);
                avg += h;
            }

            // Span of hub centres per visual-local axis; every component is non-negative, so plain
            // comparisons pick the longest (length), shortest (height) and remaining (track) axis.
            var span = max - min;
            int iL = ArgMaxAbs(span);
            int iH = ArgMinAbs(span);
            // Ties make both picks the same axis, e.g. span (2, 2, 2) gives 0 for both; height
            // then moves to the next axis (Y) and track becomes Z.
            if (iH == iL) iH = (iL + 1) % 3;
            int iW = 3 - iL - iH;

            Vector3 L = Axis(iL), H = Axis(iH), W = Axis(iW);
            // L, H and W are unit axes, so Cross(H, L) is ±W; H is negated when it gives −W so
            // that, after the inverse look rotation, +W lands on local +X.
            if (Vector3.Dot(Vector3.Cross(H, L), W) < 0f)
                H = -H;

            // The inverse look rotation maps local L onto forward and H onto up; multiplying on
            // the right of visual.rotation applies it in the model's own axes.
            var remap = Quaternion.Inverse(Quaternion.LookRotation(L, H));
            // Horizontal forward taken before the remap; the roll and the front/rear test below
            // both use it, falling back to world forward when the visual points straight up or
            // down.
            var fwd = Vector3.ProjectOnPlane(visual.forward, Vector3.up);
            if (fwd.sqrMagnitude < 0.0001f) fwd = Vector3.forward;
            fwd.Normalize();

            visual.rotation = visual.rotation * remap;
            Physics.SyncTransforms();

            var vb0 = Encapsulate(visual);
            float hubMeanY = 0f;
            int hubCount = 0;
            foreach (var name in KnownTireNames)
            {
                var t = FindChildByName(visual, name);
                if (t == null) continue;
                hubMeanY += GetMeshCenter(t).y;
                hubCount++;
            }

            if (hubCount > 0)
                hubMeanY /= hubCount;

            // Tire mesh centres above the body's bounds centre mean the model is upside down, so
            // it is rolled 180° about the horizontal forward and the bounds are measured again.
            bool hubsAboveHull = hubCount > 0 && hubMeanY > vb0.center.y;
            if (hubsAboveHull)
            {
                visual.Rotate(fwd, 180f, Space.World);
                Physics.SyncTransforms();
                vb0 = Encapsulate(visual);
                Plugin.Log.LogInfo("MTVR orient: roll 180 world, wheels were above hull");
            }

            float frontDot = 0f, rearDot = 0f;
            int nFront = 0, nRear = 0;
            foreach (var name in KnownTireNames)
            {
                var t = FindChildByName(visual, name);
                if (t == null) continue;
                // Each tire centre is projected onto forward from the visual pivot; names
                // IsAuthoredFrontTire accepts are front, every other found name counts as rear.
                float dot = Vector3.Dot(GetMeshCenter(t) - visual.position, fwd);
                if (IsAuthoredFrontTire(name))
                {
                    frontDot += dot;
                    nFront++;
                }
                else
                {
                    rearDot += dot;
                    nRear++;
                }
            }

            // A front average behind the rear average means the cab faces backwards; e.g. front
            // −2.5 against rear +1.8 triggers a 180° yaw about world up. Both groups need at least
            // one tire.
            if (nFront > 0 && nRear > 0 && (frontDot / nFront) < (rearDot / nRear))
            {
                visual.Rotate(Vector3.up, 180f, Space.World);
                Physics.SyncTransforms();
                Plugin.Log.LogInfo("MTVR orient: yaw 180 world, cab to spawn forward");
            }

            string nameL = AxisName(iL), nameW = AxisName(iW), nameH = AxisName(iH);
            Plugin.Log.LogInfo(
                $"MTVR orient local-span X={span.x:F2} Y={span.y:F2} Z={span.z:F2} " +
                $"length={nameL} track={nameW} height={nameH} remap={remap.eulerAngles} " +
                $"hubY={hubMeanY:F2} bodyY={vb0.center.y:F2} AABB={vb0.size}");
        }

        /// <summary>
        /// Collects named-tire mesh centres in visual-local space; a missing name is skipped, so
        /// any four of the six are enough for a true result.
        /// </summary>
        static bool TryHubsVisualLocal(Transform visual, out List<Vector3> pts)
        {
            pts = new List<Vector3>(6);
            foreach (var name in KnownTireNames)
            {
                var t = FindChildByName(visual, name);
                if (t == null) continue;
                pts.Add(visual.InverseTransformPoint(GetMeshCenter(t)));
            }

            return pts.Count >= 4;
        }

        static int ArgMaxAbs(Vector3 v)
        {
            if (v.x >= v.y && v.x >= v.z) return 0;
            if (v.y >= v.z) return 1;
            return 2;
        }

        static int ArgMinAbs(Vector3 v)
        {
            if (v.x <= v.y && v.x <= v.z) return 0;
            if (v.y <= v.z) return 1;
            return 2;
        }

        static Vector3 Axis(int i) => i == 0 ? Vector3.right : i == 1 ? Vector3.up : Vector3.forward;
        static string AxisName(int i) => i == 0 ? "X" : i == 1 ? "Y" : "Z";

        /// <summary>
        /// For each candidate, builds a hub joint at the mesh centre and a separate WheelCollider
        /// object, both children of root. Returns parallel arrays, where the same index is the same
        /// tire, plus the mean clamped radius. Centres and radii are measured in world space, so
        /// they reflect the scale and pose the visual has at call time.
        /// </summary>
        internal static (WheelCollider[] wheels, Transform[] hubs, bool[] isFront, float avgRadius)
            SetupWheelColliders(Transform root, Transform visualRoot)
        {
            var candidates = FindGroundTires(visualRoot, root);
            // Fewer than four tires, by name or by scan, counts as a failed detection and is
            // replaced by six positions derived from the visual's bounds.
            if (candidates.Count < 4)
            {
                Plugin.Log.LogWarning($"MTVR: tire detect got {candidates.Count}, using synthetic 6x6.");
                candidates = CreateSyntheticSix(visualRoot, root);
            }

            var wheelList = new List<WheelCollider>();
            var hubList = new List<Transform>();
            var frontList = new List<bool>();
            float sumRadius = 0f;

            for (int i = 0; i < candidates.Count; i++)
            {
                var c = candidates[i];
                var wheelT = c.transform;
                // Unity's overloaded == reports destroyed objects as null while the C# reference
                // is still set; such candidates are skipped. Synthetic candidates hold a real null
                // and go on to use their stored position and radius.
                if (wheelT == null && !ReferenceEquals(wheelT, null))
                {
                    Plugin.Log.LogWarning($"MTVR wheel '{c.label}' has no mesh — skip.");
                    continue;
                }

                Vector3 meshCenter = wheelT != null ? GetMeshCenter(wheelT) : root.TransformPoint(c.localPos);
                float radius = wheelT != null ? MeasureWheelMeshRadius(wheelT, meshCenter) : c.radius;
                // Both paths are clamped into the configured range here; the measured radius is
                // already clamped by MeasureWheelMeshRadius and the synthetic one when it is
                // created.
                if (radius < MtvRConfig.WheelRadiusMin) radius = MtvRConfig.WheelRadiusMin;
                radius = Mathf.Min(radius, MtvRConfig.WheelRadiusMax);

                var joint = new GameObject("mrtv_" + c.label + "_jnt");
                var jXf = joint.transform;
                jXf.SetParent(root, false);
                jXf.position = meshCenter;
                // The hub takes the root's forward and up rather than the tire's authored
                // rotation, so its local axes match the vehicle's.
                jXf.rotation = Quaternion.LookRotation(root.forward, root.up);
                // worldPositionStays true keeps the tire mesh where it was while it becomes a
                // child of the hub.
                if (wheelT != null) wheelT.SetParent(jXf, true);

                ParentCompanionMeshes(visualRoot, wheelT, jXf, c.label);

                // WheelCollider must NOT rotate with the hub.
                var wcGO = new GameObject("WC_" + c.label);
                wcGO.transform.SetParent(root, false);

                // Root-local hub centre captured here is the base the lifts are added to below.
                Vector3 spawnLocal = root.InverseTransformPoint(jXf.position);
                // Starts with the hub's orientation expressed relative to root.
                wcGO.transform.localRotation =
                    Quaternion.Inverse(root.rotation) * jXf.rotation;

                CougarVehicleSetup.AlignWheelColliderToBone(wcGO.transform, jXf, root);

                var wc = wcGO.AddComponent<WheelCollider>();
                ApplyWheelPhysics(wc, radius);

                float sinkLift = CougarVehicleSetup.ComputeWheelSinkLift(jXf, radius, MtvRConfig.WheelGroundClearance);
                float rideLift = radius * WheelCenterRadiusFraction;
                // localPosition is assigned after the alignment call, so the final position is the
                // hub centre raised by sink lift, ride lift and the configured vertical lift.
                wcGO.transform.localPosition = spawnLocal + Vector3.up * (sinkLift + rideLift + MtvRConfig.WheelVerticalLift);

                wheelList.Add(wc);
                hubList.Add(jXf);
                frontList.Add(c.isFront);
                sumRadius += radius;

                Plugin.Log.LogInfo($"MTVR WC '{c.label}' local={wcGO.transform.localPosition} r={radius:F3} steer={c.isFront}");
            }

            // 0.45 is the average radius returned when no collider was created.
            var result = (wheelList.ToArray(), hubList.ToArray(), frontList.ToArray(), wheelList.Count > 0 ? sumRadius / wheelList.Count : 0.45f);
            // Runs after every tire has been parented under its hub, so those tires count as
            // parented and are left alone.
            MountOrphanSpares(visualRoot, root, result.Item2, result.Item4);
            return result;
        }

        /// <summary>
        /// Sizes three box colliders from the wheel layout and chassis meshes: body gets the hull
        /// box, while hood and trunk become equal-sized end caps placed at the nose (visMaxZ) and
        /// tail (visMinZ).
        /// </summary>
        internal static void ApplyBodyColliders(Transform root,
            BoxCollider body, BoxCollider hood, BoxCollider trunk,
            WheelCollider[] wheels, Transform visualRoot)
        {
            // Sentinel extremes; ComputeHullBox only reads them when at least two wheels were
            // counted.
            float minX = float.MaxValue, maxX = float.MinValue;
            float minZ = float.MaxValue, maxZ = float.MinValue;
            float sumY = 0f;
            int n = 0;

            if (wheels != null)
            {
                foreach (var w in wheels)
                {
                    if (w == null) continue;
                    Vector3 lp = root.InverseTransformPoint(w.transform.position);
                    minX = Mathf.Min(minX, lp.x);
                    maxX = Mathf.Max(maxX, lp.x);
                    minZ = Mathf.Min(minZ, lp.z);
                    maxZ = Mathf.Max(maxZ, lp.z);
                    sumY += lp.y;
                    n++;
                }
            }

            ComputeHullBox(root, wheels, visualRoot, n, minX, maxX, minZ, maxZ, sumY,
                out var center, out var size, out float visMinZ, out float visMaxZ,
                out float track, out float wheelbase);

            body.center = center;
            body.size = size;

            // End-cap length is a share of the visual length with a floor of 1.45. Example: if
            // length × EndCapLengthScale came to 1.2, tailSeg stays 1.45 and the hood centre sits
            // 0.609 inside visMaxZ, so the cap runs from 1.334 inside the nose to 0.116 past it.
            float tailSeg = Mathf.Max(1.45f, (visMaxZ - visMinZ) * MtvRConfig.EndCapLengthScale);
            hood.center = new Vector3(center.x, center.y, visMaxZ - tailSeg * 0.42f);
            hood.size = new Vector3(size.x * MtvRConfig.EndCapWidthScale, size.y * 0.92f, tailSeg);
            trunk.center = new Vector3(center.x, center.y, visMinZ + tailSeg * 0.42f);
            trunk.size = hood.size;

            Plugin.Log.LogInfo($"MTVR colliders hull: body={body.size} center={body.center} " +
                $"track={track:F2} base={wheelbase:F2} n={n} nose={visMaxZ:F2} tail={visMinZ:F2}");
        }

        /// <summary>Chassis bounds for overlap tests. Includes axles (never Encapsulate the full visual).</summary>
        internal static Bounds GetCabinWorldBounds(Transform root, WheelCollider[] wheels, Transform visualRoot)
        {
            // Same wheel gathering and hull computation as ApplyBodyColliders, so the box matches
            // the body collider's, with its centre moved from root-local to world space.
            float minX = float.MaxValue, maxX = float.MinValue;
            float minZ = float.MaxValue, maxZ = float.MinValue;
            float sumY = 0f;
            int n = 0;

            if (wheels != null)
            {
                foreach (var w in wheels)
                {
                    if (w == null) continue;
                    Vector3 lp = root.InverseTransformPoint(w.transform.position);
                    minX = Mathf.Min(minX, lp.x);
                    maxX = Mathf.Max(maxX, lp.x);
                    minZ = Mathf.Min(minZ, lp.z);
                    maxZ = Mathf.Max(maxZ, lp.z);
                    sumY += lp.y;
                    n++;
                }
            }

            ComputeHullBox(root, wheels, visualRoot, n, minX, maxX, minZ, maxZ, sumY,
                out var center, out var size, out _, out _, out _, out _);
            return new Bounds(root.TransformPoint(center), HumveeVisualUtil.WorldSize(root, size));
        }

        /// <summary>
        /// Levels the vehicle to its yaw, casts a ray down from 20 units above the root, and raises
        /// or lowers the root so the lowest tire bottom sits SpawnGroundClearance above the hit.
        /// </summary>
        internal static void SnapToGround(Transform root, WheelCollider[] wheels,
            Transform visualRoot = null, Transform[] hubs = null)
        {
            float yaw = root.eulerAngles.y;
            root.rotation = Quaternion.Euler(0f, yaw, 0f);

            // Every collider under the root, inactive ones included, is disabled for the cast so
            // the ray cannot hit the vehicle itself; the previous enabled states are restored
            // right after.
            var ownColliders = root.GetComponentsInChildren<Collider>(true);
            var wasEnabled = new bool[ownColliders.Length];
            for (int i = 0; i < ownColliders.Length; i++)
            {
                wasEnabled[i] = ownColliders[i] != null && ownColliders[i].enabled;
                if (ownColliders[i] != null)
                    ownColliders[i].enabled = false;
            }

            // Starting 20 above and reaching 80 down covers ground from 20 above to 60 below the
            // root.
            bool hit = Physics.Raycast(root.position + Vector3.up * 20f, Vector3.down,
                out var hitInfo, 80f, ~0, QueryTriggerInteraction.Ignore);

            for (int i = 0; i < ownColliders.Length; i++)
            {
                if (ownColliders[i] != null)
                    ownColliders[i].enabled = wasEnabled[i];
            }

            // With no ground in range the position stays unchanged, though the rotation has
            // already been levelled.
            if (!hit) return;

            float groundBottom = float.MaxValue;
            if (hubs != null && wheels != null)
            {
                // Hubs and wheels are paired by index; each tire bottom is the hub centre minus
                // its WheelCollider radius, or 0.5 when that collider is missing.
                int count = Mathf.Min(hubs.Length, wheels.Length);
                for (int i = 0; i < count; i++)
                {
                    if (hubs[i] == null) continue;
                    float radius = wheels[i] != null ? wheels[i].radius : 0.5f;
                    groundBottom = Mathf.Min(groundBottom, hubs[i].position.y - radius);
                }
            }

            // float.MaxValue still in place means no hub was usable, so the WheelCollider
            // transforms are tried next, then the root's own height.
            if (groundBottom > 1e8f && wheels != null)
            {
                foreach (var w in wheels)
                {
                    if (w == null) continue;
                    groundBottom = Mathf.Min(groundBottom, w.transform.position.y - w.radius);
                }
            }

            if (groundBottom > 1e8f)
                groundBottom = root.position.y;

            var p = root.position;
            // Example: a ground hit at 2.0, a lowest tire bottom at 1.3 and a clearance of 0.1
            // lift the root by 0.8.
            p.y += hitInfo.point.y - groundBottom + SpawnGroundClearance;
            root.position = p;
            Physics.SyncTransforms();

            Plugin.Log.LogInfo($"MTVR SnapToGround y={p.y:F2} ground={hitInfo.point.y:F2} bottom={groundBottom:F2} hit={hitInfo.collider?.name}");
        }

        /// <summary>
        /// Detected or synthetic tire; synthetic ones have a null transform and rely on localPos
        /// (root-local) and radius instead.
        /// </summary>
        struct WheelCand
        {
            internal Transform transform;
            internal bool isFront, isMid;
            internal float localX, localZ, minY, radius;
            internal Vector3 localPos;
            internal string label;
        }

        /// <summary>
        /// With four or more of the known names found, axles are classified from those. Otherwise
        /// each renderer whose lowercase name passes the exclusions and IsDriveWheelName becomes a
        /// candidate. Fewer than four are returned unclassified for the caller to replace.
        /// </summary>
        static List<WheelCand> FindGroundTires(Transform visualRoot, Transform vehicleRoot)
        {
            var named = FindKnownTires(visualRoot, vehicleRoot);
            if (named.Count >= 4)
            {
                Plugin.Log.LogInfo($"MTVR tires by name: {named.Count}");
                return ClassifyAxles(named);
            }

            // Mesh fallback — exclude spare, steering ring, antenna, glass.
            var candidates = new List<WheelCand>();
            foreach (var r in visualRoot.GetComponentsInChildren<Renderer>(true))
            {
                if (r == null) continue;
                string low = r.name.ToLowerInvariant();
                if (low.Contains("spare") || low.Contains("suspension") ||
                    low.Contains("glass") || low.Contains("soldier") ||
                    low.Contains("hatch") || low.Contains("antenna")) continue;
                if (!IsDriveWheelName(low)) continue;

                var b = r.bounds;
                Vector3 loc = vehicleRoot.InverseTransformPoint(b.center);
                // For an upright tire the vertical extent is the radius and the smaller horizontal
                // extent is the half-width, so max(y, min(x, z)) keeps the radius, e.g. extents
                // (0.25, 0.55, 0.55) → 0.55.
                float rad = Mathf.Max(b.extents.y, Mathf.Min(b.extents.x, b.extents.z));
                candidates.Add(new WheelCand { transform = r.transform,
                    localX = loc.x, localZ = loc.z, minY = b.min.y, radius = rad,
                    localPos = loc, label = r.name });
            }

            Plugin.Log.LogInfo($"MTVR tire scan: {candidates.Count}");
            if (candidates.Count < 4) return candidates;
            return ClassifyAxles(candidates);
        }

        /// <summary>Drive FBX wheel bones — not spare_wheel, not steering bone.</summary>
        static bool IsDriveWheelName(string n)
        {
            // Accepts wheel and wheel1 outright, then wheel followed by digits up to 8 characters
            // in total: wheel12 passes, while wheel1234 and wheelhub do not. Callers pass
            // lowercase names.
            if (string.IsNullOrEmpty(n) || n.Contains("spare") || n.Contains("steering"))
                return false;
            if (n == "wheel" || n == "wheel1") return true;
            if (!n.StartsWith("wheel") || n.Length > 8) return false;
            string suf = n.Substring(5);
            return suf.Length > 0 && int.TryParse(suf, out _);
        }

        /// <summary>
        /// Looks up each known name depth-first under the visual and skips names without a renderer
        /// beneath them; positions are root-local mesh centres.
        /// </summary>
        static List<WheelCand> FindKnownTires(Transform visualRoot, Transform vehicleRoot)
        {
            var list = new List<WheelCand>();
            foreach (var name in KnownTireNames)
            {
                var t = FindChildByName(visualRoot, name);
                if (t == null) continue;
                var r = t.GetComponentInChildren<Renderer>();
                if (r == null) continue;
                Vector3 meshCenter = GetMeshCenter(t);
                Vector3 local = vehicleRoot.InverseTransformPoint(meshCenter);
                var ext = r.bounds.extents;
                list.Add(new WheelCand
                {
                    transform = t,
                    localX = local.x,
                    localZ = local.z,
                    minY = r.bounds.min.y,
                    radius = Mathf.Max(ext.y, Mathf.Min(ext.x, ext.z)),
                    localPos = local,
                    label = name
                });
            }
            return list;
        }

        /// <summary>FBX names only — no mesh-center heuristics on axles.</summary>
        static bool IsAuthoredFrontTire(string label)
        {
            // Trimmed, case-insensitive match; wheel1 is accepted as front too, alongside the
            // listed wheel and wheel2.
            if (string.IsNullOrEmpty(label)) return false;
            string n = label.Trim().ToLowerInvariant();
            return n == "wheel" || n == "wheel1" || n == "wheel2";
        }

        static bool IsAuthoredMidTire(string label)
        {
            if (string.IsNullOrEmpty(label)) return false;
            return label.Trim().ToLowerInvariant() == "wheel3";
        }

        /// <summary>
        /// Marks front and middle tires and returns the list. If at least two candidates carry
        /// front names, naming alone decides. Otherwise the tires are split into two sides across
        /// the length axis and ordered front to back on each side.
        /// </summary>
        static List<WheelCand> ClassifyAxles(List<WheelCand> candidates)
        {
            if (candidates == null || candidates.Count == 0) return candidates;

            int named = 0;
            for (int i = 0; i < candidates.Count; i++)
            {
                var c = candidates[i];
                if (c.label != null && c.label.StartsWith("wheel", StringComparison.OrdinalIgnoreCase))
                {
                    c.isFront = IsAuthoredFrontTire(c.label);
                    c.isMid = IsAuthoredMidTire(c.label);
                    candidates[i] = c;
                    if (c.isFront) named++;
                }
            }
            if (named >= 2)
            {
                Plugin.Log.LogInfo($"MTVR axles: steer by name (wheel, wheel2) nFront={named}");
                return candidates;
            }

            float rangeX = 0f, rangeZ = 0f;
            float minX = float.MaxValue, maxX = float.MinValue;
            float minZ = float.MaxValue, maxZ = float.MinValue;
            foreach (var c in candidates)
            {
                minX = Mathf.Min(minX, c.localX); maxX = Mathf.Max(maxX, c.localX);
                minZ = Mathf.Min(minZ, c.localZ); maxZ = Mathf.Max(maxZ, c.localZ);
            }
            rangeX = maxX - minX;
            rangeZ = maxZ - minZ;

            // The length axis is whichever root-local axis spreads the tires more; ties go to Z.
            bool zIsLength = (rangeZ >= rangeX);
            float lateralMid = zIsLength ? (minX + maxX) * 0.5f : (minZ + maxZ) * 0.5f;

            float AlongLength(WheelCand c) => zIsLength ? c.localZ : c.localX;
            float LateralPos(WheelCand c) => zIsLength ? c.localX : c.localZ;

            var sideA = new List<WheelCand>();
            var sideB = new List<WheelCand>();
            foreach (var c in candidates)
            {
                // Tires exactly on the lateral midpoint go to side A.
                if (LateralPos(c) <= lateralMid)
                    sideA.Add(c);
                else
                    sideB.Add(c);
            }

            // First tire on each side (highest along-length) = steered front axle.
            sideA.Sort((a, b) => AlongLength(b).CompareTo(AlongLength(a)));
            sideB.Sort((a, b) => AlongLength(b).CompareTo(AlongLength(a)));

            var result = new List<WheelCand>();
            void AddSide(List<WheelCand> side, bool frontForFirst)
            {
                for (int i = 0; i < side.Count; i++)
                {
                    var c = side[i];
                    // Per side the first tire is front, and the second is middle only when the
                    // side has three or more: z = 3, 0, −3 gives front, middle, rear, while two
                    // tires give front and rear. This overwrites any flags set from names above.
                    c.isFront = frontForFirst && i == 0;
                    c.isMid = !c.isFront && i == 1 && side.Count >= 3;
                    result.Add(c);
                }
            }

            AddSide(sideA, true);
            AddSide(sideB, true);

            Plugin.Log.LogInfo($"MTVR axles: L={sideA.Count} R={sideB.Count} lengthAxis={(zIsLength ? "Z" : "X")} spanL={rangeZ:F2}/{rangeX:F2}");
            return result;
        }

        /// <summary>
        /// Fallback 6×6 layout from the visual's world bounds: tires at ±38% of width and at +40%,
        /// 0 and −40% of length, radius 12% of height (clamped), centres one radius above the
        /// bounds bottom. Example: size (2.5, 3, 8) puts tires at x ±0.95, z 3.2/0/−3.2 with an
        /// unclamped radius of 0.36.
        /// </summary>
        static List<WheelCand> CreateSyntheticSix(Transform visualRoot, Transform vehicleRoot)
        {
            var body = Encapsulate(visualRoot);
            var center = vehicleRoot.InverseTransformPoint(body.center);
            float x = body.size.x * 0.38f;
            float z = body.size.z * 0.40f;
            float radius = Mathf.Clamp(body.size.y * 0.12f, MtvRConfig.WheelRadiusMin, MtvRConfig.WheelRadiusMax);
            float y = vehicleRoot.InverseTransformPoint(
                new Vector3(body.center.x, body.min.y + radius, body.center.z)).y;

            var list = new List<WheelCand>(6);
            void Add(float lx, float lz, bool front, bool mid, string label)
            {
                list.Add(new WheelCand
                {
                    localX = lx, localZ = lz,
                    localPos = new Vector3(center.x + lx, y, center.z + lz),
                    radius = radius, isFront = front, isMid = mid,
                    label = label, minY = body.min.y
                });
            }

            Add(-x, z, true, false, "synth_FL");
            Add( x, z, true, false, "synth_FR");
            Add(-x, 0, false, true, "synth_ML");
            Add( x, 0, false, true, "synth_MR");
            Add(-x, -z, false, false, "synth_RL");
            Add( x, -z, false, false, "synth_RR");
            Plugin.Log.LogWarning($"MTVR synthetic 6x6 r={radius:F3} (named wheels missing)");
            return list;
        }

        /// <summary>
        /// JointSpring and WheelFrictionCurve are structs, so each is copied, changed and written
        /// back; changing the copy alone would not reach the collider.
        /// </summary>
        static void ApplyWheelPhysics(WheelCollider wc, float radius)
        {
            wc.radius = radius;
            wc.suspensionDistance = MtvRConfig.WheelSuspensionDistance;
            wc.mass = MtvRConfig.WheelMass;

            var spring = wc.suspensionSpring;
            spring.spring = SpringRate;
            spring.damper = Damper;
            spring.targetPosition = MtvRConfig.WheelSpringTarget;
            wc.suspensionSpring = spring;

            var fwd = wc.forwardFriction;
            fwd.extremumSlip = MtvRConfig.WheelFwdExtremumSlip;
            fwd.extremumValue = MtvRConfig.WheelFwdExtremumValue;
            fwd.asymptoteSlip = MtvRConfig.WheelFwdAsymptoteSlip;
            fwd.asymptoteValue = MtvRConfig.WheelFwdAsymptoteValue;
            fwd.stiffness = MtvRConfig.WheelFwdStiffness;
            wc.forwardFriction = fwd;

            var side = wc.sidewaysFriction;
            side.extremumSlip = MtvRConfig.WheelSideExtremumSlip;
            side.extremumValue = MtvRConfig.WheelSideExtremumValue;
            side.asymptoteSlip = MtvRConfig.WheelSideAsymptoteSlip;
            side.asymptoteValue = MtvRConfig.WheelSideAsymptoteValue;
            side.stiffness = MtvRConfig.WheelSideStiffness;
            wc.sidewaysFriction = side;
            // Forces act 0.28 radius up from the base of the resting wheel.
            wc.forceAppPointDistance = radius * 0.28f;
        }

        /// <summary>
        /// The first estimate is the drop from the hub centre to the tire's lowest world point,
        /// used when it is at least 0.175. Otherwise the first mesh's bounds are used: the smallest
        /// world extent is taken as the tire half-width and the other two are averaged. Example:
        /// extents (0.3, 0.6, 0.62) → (1.52 − 0.3) / 2 = 0.61.
        /// </summary>
        static float MeasureWheelMeshRadius(Transform wheelBone, Vector3 center)
        {
            float contactY = GetTireWorldContactY(wheelBone);
            // float.MaxValue from GetTireWorldContactY means no mesh was measured.
            if (contactY < 1e8f)
            {
                float above = (center.y - contactY) * UniformScale;
                if (above >= 0.175f)
                    return Mathf.Clamp(above, MtvRConfig.WheelRadiusMin, MtvRConfig.WheelRadiusMax);
            }

            var mf = wheelBone.GetComponentInChildren<MeshFilter>(true);
            if (mf == null || mf.sharedMesh == null) return MtvRConfig.WheelRadiusMin;
            var ext = mf.sharedMesh.bounds.extents;
            Vector3 lossy = mf.transform.lossyScale;
            Vector3 worldExt = new Vector3(Mathf.Abs(ext.x * lossy.x), Mathf.Abs(ext.y * lossy.y), Mathf.Abs(ext.z * lossy.z));
            float cross = Mathf.Min(worldExt.x, Mathf.Min(worldExt.y, worldExt.z));
            float radius = (worldExt.x + worldExt.y + worldExt.z - cross) * 0.5f;
            return Mathf.Clamp(radius * UniformScale, MtvRConfig.WheelRadiusMin, MtvRConfig.WheelRadiusMax);
        }

        /// <summary>
        /// Lowest world Y across the tire's MeshFilters, skipping parts named like antennas,
        /// canvas, glass and similar. Skinned meshes are used only when no MeshFilter gave a value,
        /// and float.MaxValue comes back when nothing was measured.
        /// </summary>
        static float GetTireWorldContactY(Transform t)
        {
            float minY = float.MaxValue;
            if (t == null) return minY;
            foreach (var mf in t.GetComponentsInChildren<MeshFilter>(true))
            {
                if (mf == null || mf.sharedMesh == null) continue;
                if (IsNonTireContactName(mf.name) || IsNonTireContactName(mf.gameObject.name))
                    continue;
                minY = Mathf.Min(minY, MeshWorldMinY(mf.sharedMesh, mf.transform));
            }

            if (minY > 1e8f)
            {
                foreach (var smr in t.GetComponentsInChildren<SkinnedMeshRenderer>(true))
                {
                    if (smr == null || smr.sharedMesh == null) continue;
                    if (IsNonTireContactName(smr.name) || IsNonTireContactName(smr.gameObject.name))
                        continue;
                    minY = Mathf.Min(minY, MeshWorldMinY(smr.sharedMesh, smr.transform));
                }
            }

            return minY;
        }

        /// <summary>
        /// Exact per-vertex minimum for readable meshes of 1 to 12000 vertices. Larger or
        /// unreadable meshes fall back to the bounds centre minus the same radius estimate
        /// MeasureWheelMeshRadius uses, which assumes a round tire.
        /// </summary>
        static float MeshWorldMinY(Mesh mesh, Transform xf)
        {
            float minY = float.MaxValue;
            if (mesh == null || xf == null) return minY;
            if (mesh.isReadable)
            {
                var verts = mesh.vertices;
                int n = verts.Length;
                if (n > 0 && n <= 12000)
                {
                    for (int i = 0; i < n; i++)
                        minY = Mathf.Min(minY, xf.TransformPoint(verts[i]).y);
                    return minY;
                }
            }

            var b = mesh.bounds;
            var worldCenter = xf.TransformPoint(b.center);
            var ext = b.extents;
            var lossy = xf.lossyScale;
            var worldExt = new Vector3(
                Mathf.Abs(ext.x * lossy.x),
                Mathf.Abs(ext.y * lossy.y),
                Mathf.Abs(ext.z * lossy.z));
            float minAxis = Mathf.Min(worldExt.x, Mathf.Min(worldExt.y, worldExt.z));
            float tyreR = (worldExt.x + worldExt.y + worldExt.z - minAxis) * 0.5f;
            return worldCenter.y - tyreR;
        }

        /// <summary>
        /// Substring match on the lowercase name; null or empty names count as tire parts.
        /// </summary>
        static bool IsNonTireContactName(string name)
        {
            if (string.IsNullOrEmpty(name)) return false;
            string low = name.ToLowerInvariant();
            return low.Contains("antenna") || low.Contains("anthena") ||
                   low.Contains("whip") || low.Contains("aerial") ||
                   low.Contains("canvas") || low.Contains("tent") ||
                   low.Contains("turret") || low.Contains("glass") ||
                   low.Contains("hatch");
        }

        /// <summary>
        /// World centre of the first mesh found depth-first, inactive children included: MeshFilter
        /// bounds, then SkinnedMeshRenderer shared-mesh bounds, then any renderer's world bounds,
        /// and finally the transform position.
        /// </summary>
        static Vector3 GetMeshCenter(Transform t)
        {
            var mf = t.GetComponentInChildren<MeshFilter>(true);
            if (mf != null && mf.sharedMesh != null)
                return mf.transform.TransformPoint(mf.sharedMesh.bounds.center);
            var smr = t.GetComponentInChildren<SkinnedMeshRenderer>(true);
            if (smr != null && smr.sharedMesh != null)
                return smr.transform.TransformPoint(smr.sharedMesh.bounds.center);
            var r = t.GetComponentInChildren<Renderer>(true);
            return r != null ? r.bounds.center : t.position;
        }

        /// <summary>
        /// Builds the hull box in root-local space. Wheels supply track, wheelbase and a centre.
        /// When TryHullLocalAabb succeeds, the chassis mesh box replaces centre and size, with
        /// width kept near the track. Height comes from config, and the box starts
        /// BodyColliderBottomClearance above the mean wheel height.
        /// </summary>
        static void ComputeHullBox(Transform root, WheelCollider[] wheels, Transform visualRoot, int n,
            float minX, float maxX, float minZ, float maxZ, float sumY,
            out Vector3 center, out Vector3 size, out float visMinZ, out float visMaxZ,
            out float track, out float wheelbase)
        {
            // Example: wheels at x ±1.0 and z from −3.0 to 3.5 give track 2.0, wheelbase 6.5 and
            // centre (0, 0.25); with fewer than two wheels these are 0.
            track = n >= 2 ? Mathf.Max(0.8f, maxX - minX) : 0f;
            wheelbase = n >= 2 ? Mathf.Max(1.2f, maxZ - minZ) : 0f;
            float cx = n >= 2 ? (minX + maxX) * 0.5f : 0f;
            float cz = n >= 2 ? (minZ + maxZ) * 0.5f : 0f;
            float meanY = n > 0 ? sumY / n : 0.45f;

            // Defaults of 2.4 wide and 7.5 long apply when the wheel spread is too small to use.
            float sx = track > 0.4f ? track * 1.08f : 2.4f;
            float sz = wheelbase > 0.4f ? wheelbase * MtvRConfig.BodyLengthFromWheelbase : 7.5f;
            visMinZ = cz - sz * 0.5f;
            visMaxZ = cz + sz * 0.5f;

            if (TryHullLocalAabb(root, visualRoot, out var vmin, out var vmax))
            {
                float aabbW = vmax.x - vmin.x;
                float aabbL = vmax.z - vmin.z;
                cx = (vmin.x + vmax.x) * 0.5f;
                cz = (vmin.z + vmax.z) * 0.5f;
                visMinZ = vmin.z;
                visMaxZ = vmax.z;
                sx = aabbW * MtvRConfig.HullWidthScale;
                sz = aabbL * MtvRConfig.HullLengthScale;
                if (track > 0.4f)
                {
                    // The upper limit is applied before the lower one, so 0.98 × track wins if
                    // MaxWidthFromTrack falls below it.
                    sx = Mathf.Min(sx, track * MtvRConfig.MaxWidthFromTrack);
                    sx = Mathf.Max(sx, track * 0.98f);
                }
            }

            float sy = MtvRConfig.CabinColliderHeight;
            float bottom = meanY + MtvRConfig.BodyColliderBottomClearance;
            center = new Vector3(cx, bottom + sy * 0.5f, cz);
            size = new Vector3(sx, sy, sz);
        }

        /// <summary>
        /// Mirrors, wheels, exhausts and similar add-ons stay out of the hull box; a null renderer
        /// also counts as non-hull.
        /// </summary>
        static bool IsNonHullRenderer(Renderer r)
        {
            if (r == null) return true;
            string n = r.name.ToLowerInvariant();
            return n.Contains("antenna") || n.Contains("whip") || n.Contains("aerial") ||
                   n.Contains("mirror") || n.Contains("wheel") || n.Contains("tire") ||
                   n.Contains("spare") || n.Contains("exhaust") || n.Contains("muffler");
        }

        /// <summary>Union of chassis mesh bounds in vehicle root local space (Y up, Z fwd).</summary>
        static bool TryHullLocalAabb(Transform root, Transform visual, out Vector3 min, out Vector3 max)
        {
            // Succeeds only when at least one renderer contributed and the box is wider and longer
            // than 0.4.
            min = new Vector3(float.MaxValue, float.MaxValue, float.MaxValue);
            max = new Vector3(float.MinValue, float.MinValue, float.MinValue);
            if (root == null || visual == null) return false;

            bool any = false;
            foreach (var r in visual.GetComponentsInChildren<Renderer>(true))
            {
                if (IsNonHullRenderer(r)) continue;
                EncapsulateRendererInRoot(root, r, ref min, ref max, ref any);
            }

            return any && max.x - min.x > 0.4f && max.z - min.z > 0.4f;
        }

        /// <summary>
        /// Grows the root-local min/max by the eight corners of a renderer's box. Mesh-local bounds
        /// taken through the mesh's own transform are preferred, since they stay tighter than
        /// world-axis renderer bounds when the mesh is rotated. Renderers without a mesh fall back
        /// to the world bounds.
        /// </summary>
        static void EncapsulateRendererInRoot(Transform root, Renderer r,
            ref Vector3 min, ref Vector3 max, ref bool any)
        {
            Bounds b;
            Transform xf;
            if (r is SkinnedMeshRenderer smr && smr.sharedMesh != null)
            {
                b = smr.sharedMesh.bounds;
                xf = smr.transform;
            }
            else
            {
                var mf = r.GetComponent<MeshFilter>();
                if (mf != null && mf.sharedMesh != null)
                {
                    b = mf.sharedMesh.bounds;
                    xf = mf.transform;
                }
                else
                {
                    var wb = r.bounds;
                    Vector3 wmin = wb.min, wmax = wb.max;
                    // Bits 0, 1 and 2 of i pick min or max for x, y and z, so i = 0..7 visits each
                    // corner once; e.g. i = 5 is (max.x, min.y, max.z).
                    for (int i = 0; i < 8; i++)
                    {
                        var p = new Vector3(
                            (i & 1) == 0 ? wmin.x : wmax.x,
                            (i & 2) == 0 ? wmin.y : wmax.y,
                            (i & 4) == 0 ? wmin.z : wmax.z);
                        var lp = root.InverseTransformPoint(p);
                        min = Vector3.Min(min, lp);
                        max = Vector3.Max(max, lp);
                    }
                    any = true;
                    return;
                }
            }

            Vector3 bmin = b.min, bmax = b.max;
            for (int i = 0; i < 8; i++)
            {
                var p = new Vector3(
                    (i & 1) == 0 ? bmin.x : bmax.x,
                    (i & 2) == 0 ? bmin.y : bmax.y,
                    (i & 4) == 0 ? bmin.z : bmax.z);
                var lp = root.InverseTransformPoint(xf.TransformPoint(p));
                min = Vector3.Min(min, lp);
                max = Vector3.Max(max, lp);
                any = true;
            }
        }

        /// <summary>
        /// Depth-first, pre-order, case-insensitive search that includes root itself; the first
        /// match wins, so a repeated name found later in the hierarchy is never returned.
        /// </summary>
        static Transform FindChildByName(Transform root, string name)
        {
            if (root == null) return null;
            if (string.Equals(root.name, name, StringComparison.OrdinalIgnoreCase)) return root;
            for (int i = 0; i < root.childCount; i++)
            {
                var found = FindChildByName(root.GetChild(i), name);
                if (found != null) return found;
            }
            return null;
        }

        /// <summary>
        /// World bounds of active renderers only, since inactive ones are excluded by the default
        /// GetComponentsInChildren; with none, a unit box at the root position.
        /// </summary>
        static Bounds Encapsulate(Transform root)
        {
            var r = root.GetComponentsInChildren<Renderer>();
            if (r.Length == 0) return new Bounds(root.position, Vector3.one);
            var b = r[0].bounds;
            for (int i = 1; i < r.Length; i++) b.Encapsulate(r[i].bounds);
            return b;
        }

        /// <summary>AABB of drivable meshes only (antenna whips excluded).</summary>
        static Bounds EncapsulateDriveable(Transform root)
        {
            // Includes renderers on inactive objects but skips disabled renderers and names such
            // as antenna, turret or gun. It starts from the first accepted renderer rather than a
            // default Bounds, so the world origin is not pulled in, and falls back to Encapsulate
            // when nothing qualifies.
            var renders = root.GetComponentsInChildren<Renderer>(true);
            var b = new Bounds();
            bool any = false;
            foreach (var r in renders)
            {
                if (r == null || !r.enabled) continue;
                string n = r.name.ToLowerInvariant();
                if (n.Contains("antenna") || n.Contains("anthena") || n.Contains("whip") ||
                    n.Contains("aerial") || n.Contains("turret") || n.Contains("gun")) continue;
                if (!any) { b = r.bounds; any = true; }
                else b.Encapsulate(r.bounds);
            }
            return any ? b : Encapsulate(root);
        }

        /// <summary>
        /// Shifts every direct child by the offset from the pivot to the drivable bounds centre, in
        /// visual-local space, so the pivot ends up at that centre while the visual's own transform
        /// stays put. Offsets shorter than 0.1 are ignored.
        /// </summary>
        static void RecenterOnAabb(Transform visual)
        {
            var aabb = EncapsulateDriveable(visual);
            Vector3 offset = visual.InverseTransformPoint(aabb.center);
            if (offset.sqrMagnitude < 0.01f) return;
            for (int i = 0; i < visual.childCount; i++)
                visual.GetChild(i).localPosition -= offset;
            Physics.SyncTransforms();
        }

        /// <summary>Uniform scale so vehicle length (long horizontal span) hits TargetLength.</summary>
        static void FitToTargetLength(Transform visual)
        {
            // Spans below 0.5 are treated as unmeasurable, and fits within 2% of 1 are skipped.
            float target = TargetLength;

            var aabb = EncapsulateDriveable(visual);
            float measured = Mathf.Max(aabb.size.x, aabb.size.z);
            if (measured < 0.5f) return;

            // Example: a longer horizontal span of 10 against a target of 8 gives fit = 0.8,
            // applied uniformly to all axes.
            float fit = target / measured;
            if (Mathf.Abs(fit - 1f) < 0.02f) return;

            visual.localScale *= fit;
            Physics.SyncTransforms();

            var after = EncapsulateDriveable(visual);
            Plugin.Log.LogInfo($"MTVR fit length {measured:F2} → {target:F2} AABB={after.size}");
        }

        /// <summary>Wheel/tire meshes not parented to axle nodes hover at world origin — move next to spawn.</summary>
        static void MountOrphanSpares(Transform visualRoot, Transform root, Transform[] hubs, float radius)
        {
            // Moves loose spare-tire renderers to one mount point derived from the hub layout, and
            // needs at least two non-null hubs. A renderer moves only if it is not under a hub,
            // looks like a tire, and either its centre is within 1.35 horizontally of the root
            // origin or it sits more than 1.2 above the mean hub height.
            if (visualRoot == null || root == null || hubs == null || hubs.Length < 2) return;

            float minX = float.MaxValue, maxX = float.MinValue;
            float minZ = float.MaxValue, maxZ = float.MinValue;
            float sumY = 0f;
            int n = 0;
            foreach (var h in hubs)
            {
                if (h == null) continue;
                Vector3 lp = root.InverseTransformPoint(h.position);
                minX = Mathf.Min(minX, lp.x);
                maxX = Mathf.Max(maxX, lp.x);
                minZ = Mathf.Min(minZ, lp.z);
                maxZ = Mathf.Max(maxZ, lp.z);
                sumY += lp.y;
                n++;
            }
            if (n < 2) return;

            float meanY = sumY / n;
            float rad = Mathf.Max(0.35f, radius);
            // Passenger side (+X), behind the front axle.
            Vector3 mountLocal = new Vector3(maxX - rad * 0.08f, meanY + rad * 1.7f, maxZ - rad * 3.1f);

            foreach (var r in visualRoot.GetComponentsInChildren<Renderer>(true))
            {
                if (r == null) continue;
                var t = r.transform;
                bool parented = false;
                foreach (var h in hubs)
                {
                    if (h == null) continue;
                    if (t == h || t.IsChildOf(h)) { parented = true; break; }
                }
                if (parented || !LooksLikeSpareTire(r)) continue;

                Vector3 loc = root.InverseTransformPoint(GetMeshCenter(t));
                bool insideAxleArea = loc.x * loc.x + loc.z * loc.z < 1.35f * 1.35f;
                bool aboveRoller = loc.y > meanY + 1.2f;
                if (insideAxleArea || aboveRoller)
                {
                    // Reparented with its world pose kept and then placed; every qualifying
                    // renderer goes to the same point.
                    t.SetParent(visualRoot, true);
                    t.position = root.TransformPoint(mountLocal);
                    Plugin.Log.LogInfo($"MTVR spare '{r.name}' moved off origin → {mountLocal}");
                }
            }
        }

        /// <summary>
        /// A name starting with tire, or a shared material whose name contains tire, counts as a
        /// spare.
        /// </summary>
        static bool LooksLikeSpareTire(Renderer r)
        {
            if (r.name.ToLowerInvariant().StartsWith("tire")) return true;
            var m = r.sharedMaterial;
            return m != null && m.name.ToLowerInvariant().Contains("tire");
        }

        /// <summary>Tire / hub meshes sit next to the wheel mesh — parent so they ride with the suspension node.</summary>
        static void ParentCompanionMeshes(Transform visualRoot, Transform wheelT, Transform hub, string wheelLabel)
        {
            // Attaches renderers whose centre lies within 0.55 of the wheel's mesh centre to its
            // hub so they move with it. The label suffix selects matching names, e.g. wheel3 gives
            // idx 3 and matches tire3, hub3, hub02 or hub2. The last clause also accepts any name
            // starting with tire or hub, so within range that prefix is enough.
            if (visualRoot == null || wheelT == null || hub == null) return;

            Vector3 hubMeshCenter = GetMeshCenter(wheelT);
            string idx = "";
            string lbl = wheelLabel != null ? wheelLabel.Trim().ToLowerInvariant() : "";
            if (lbl.StartsWith("wheel") && lbl.Length > 5)
                idx = lbl.Substring(5);

            foreach (var r in visualRoot.GetComponentsInChildren<Renderer>(true))
            {
                if (r == null) continue;
                var t = r.transform;
                // Skips the wheel itself and anything already under this hub.
                if (t == wheelT || t == hub || t.IsChildOf(hub)) continue;

                string low = r.name.ToLowerInvariant();
                if (low.Contains("steering") || low.Contains("glass") || low.Contains("gunner") ||
                    low.Contains("hatch") || low.Contains("spare") || low.Contains("turret"))
                    continue;

                Vector3 meshC = GetMeshCenter(t);
                if ((meshC - hubMeshCenter).sqrMagnitude >= 0.55f * 0.55f)
                    continue;

                bool isCompanion =
                    (!string.IsNullOrEmpty(idx) && (low == "tire" + idx || low == "hub" + idx)) ||
                    (string.IsNullOrEmpty(idx) && (low == "tire" || low == "hub")) ||
                    (!string.IsNullOrEmpty(idx) && int.TryParse(idx, out int wheelNum) && wheelNum >= 2 &&
                     (low == "hub" + (wheelNum - 1).ToString("00") || low == "hub" + (wheelNum - 1))) ||
                    low.StartsWith("tire") || low.StartsWith("hub");

                if (!isCompanion) continue;
                t.SetParent(hub, true);
            }
        }

        /// <summary>
        /// Each component within 0.02 of 1.
        /// </summary>
        static bool ApproximatelyOne(Vector3 v) =>
            Mathf.Abs(v.x - 1f) < 0.02f &&
            Mathf.Abs(v.y - 1f) < 0.02f &&
            Mathf.Abs(v.z - 1f) < 0.02f;
    }
}
