/*
 * Turns a spawned vehicle model into a drivable rig. It first makes the visual's scale uniform. It
 * then finds four tires: by fixed child names first, then by scanning renderer sizes and shapes,
 * and finally by placing synthetic corners inside the overall bounds. For each tire it builds a
 * hub transform and a separate WheelCollider. The wheel positions returned by SetupWheelColliders
 * then drive the body, hood and trunk boxes, the cabin bounds and SnapToGround. Each of these
 * falls back to the visual's renderer bounds, or the root position, when too few wheels are given.
 */
using System.Collections.Generic;
using UnityEngine;

namespace HmmwvMod
{
    internal static class CougarVehicleSetup
    {
        /// <summary>
        /// Names tried first by FindKnownTires; each is matched case-insensitively anywhere under
        /// the visual root, including the root itself.
        /// </summary>
        private static readonly string[] KnownTireNames = new[] { "Object008", "Object034", "Object032", "Object035" };
        /// <summary>
        /// Moves any authored scale into one uniform root scale. If the root is about one and its
        /// first child carries a usable scale, that child scale is used and the child is reset to
        /// one, so the scale is not applied twice. The largest axis wins. For example, a child
        /// scale of (0.5, 0.4, 0.5) with SpawnScale 2 gives a root scale of 1.0 on every axis.
        /// </summary>
        internal static void ApplySpawnScale(GameObject visual)
        {
            if (visual == null) return;

            Vector3 authored = visual.transform.localScale;
            if (ApproximatelyOne(authored) && visual.transform.childCount > 0)
            {
                Transform child = visual.transform.GetChild(0);
                Vector3 child0 = child.localScale;
                if (!ApproximatelyOne(child0) && child0.x > 0.01f)
                {
                    authored = child0;
                    child.localScale = Vector3.one;
                }
            }

            // An x scale below 0.01, including zero or negative values, is replaced by one so the
            // result cannot collapse the model.
            if (authored.x < 0.01f)
                authored = Vector3.one;

            float meshAx = Mathf.Max(authored.x, Mathf.Max(authored.y, authored.z));
            visual.transform.localScale = Vector3.one * (meshAx * CougarConfig.SpawnScale);
            Plugin.Log.LogInfo($"Cougar scale: authored={meshAx:F2} × {CougarConfig.SpawnScale:F2} → {visual.transform.localScale.x:F3}");
        }

        /// <summary>
        /// Returns parallel arrays indexed by wheel, plus the mean clamped radius. The mean is 0.4
        /// when no wheel was built. Any candidate list of four or more is used as is.
        /// </summary>
        internal static (WheelCollider[] wheels, Transform[] hubs, bool[] isFront, float avgRadius) SetupWheelColliders(
            Transform root,
            Transform visualRoot)
        {
            var candidates = FindGroundTires(visualRoot, root);
            if (candidates.Count < 4)
            {
                Plugin.Log.LogWarning($"Cougar: tire detect got {candidates.Count}, using synthetic corners.");
                candidates = CreateSyntheticCorners(visualRoot, root);
            }

            var wheels = new List<WheelCollider>();
            var hubs = new List<Transform>();
            var isFront = new List<bool>();
            float rSum = 0f;

            for (int i = 0; i < candidates.Count; i++)
            {
                var w = candidates[i];
                Transform mesh = w.transform;
                // Synthetic corners carry no transform, so their center comes from the candidate's
                // root-local position instead of a renderer.
                if (mesh == null) Plugin.Log.LogInfo($"Cougar wheel '{w.label}' has no mesh transform — using candidate position.");

                float r = w.radius;
                // The clamped radius is the one used for the collider, the sink lift, the
                // suspension gap and the average.
                r = Mathf.Clamp(r, CougarConfig.WheelRadiusMin, CougarConfig.WheelRadiusMax);

                Vector3 meshCenter = mesh != null ? GetMeshCenter(mesh) : root.TransformPoint(w.localPos);
                float localX = root.InverseTransformPoint(meshCenter).x;

                // Front or rear comes from the candidate, and left or right from the sign of the
                // center's root-local x. For example, a front wheel at x = -0.9 is named
                // cougar_wheel_FL_jnt.
                var hub = new GameObject($"cougar_wheel_{(w.isFront ? "F" : "R")}{(localX < 0f ? "L" : "R")}_jnt");
                Transform hubT = hub.transform;
                hubT.SetParent(root, false);
                hubT.position = meshCenter;
                // Orients the hub to the vehicle's forward and up, so hub axes do not depend on
                // how the tire mesh was authored.
                hubT.rotation = Quaternion.LookRotation(root.forward, root.up);

                // worldPositionStays keeps the tire exactly where it was while making it follow
                // the hub.
                if (mesh != null) mesh.SetParent(hubT, true);

                // The collider lives on its own object under the root, not under the hub, so
                // moving or rotating the hub does not carry the collider with it.
                var wcGo = new GameObject("WC_" + hub.name);
                wcGo.transform.SetParent(root, false);
                Vector3 hubLocal = root.InverseTransformPoint(hubT.position);
                // Starts from the hub's world rotation expressed in root space;
                // AlignWheelColliderToBone then turns it so its axle matches the hub.
                wcGo.transform.localRotation = Quaternion.Inverse(root.rotation) * hubT.rotation;
                AlignWheelColliderToBone(wcGo.transform, hubT, root);

                var wc = wcGo.AddComponent<WheelCollider>();
                ApplyCougarWheelPhysics(wc, r);

                // Raises the collider above the hub by the sink lift, plus 5% of the radius, plus
                // a fixed 0.05. For example, with r = 0.5 and a lift of 0.02, it rises 0.095.
                float lift = ComputeWheelSinkLift(hubT, r, CougarConfig.WheelGroundClearance);
                float suspGap = r * 0.05f;
                wcGo.transform.localPosition = hubLocal + Vector3.up * (lift + suspGap + 0.05f);

                wheels.Add(wc);
                hubs.Add(hubT);
                isFront.Add(w.isFront);
                rSum += r;
                Plugin.Log.LogInfo($"Cougar WC '{hub.name}' local={wcGo.transform.localPosition} r={r:F3} sink={lift:F3} steer={w.isFront}");
            }

            return (wheels.ToArray(), hubs.ToArray(), isFront.ToArray(),
                wheels.Count > 0 ? rSum / wheels.Count : 0.4f);
        }

        /// <summary>
        /// Sizes three caller-supplied boxes in root-local space from the wheels' footprint: x and
        /// z extent plus mean height. Null wheel entries are skipped.
        /// </summary>
        internal static void ApplyBodyColliders(
            Transform root,
            BoxCollider body,
            BoxCollider hood,
            BoxCollider trunk,
            WheelCollider[] wheels,
            Transform visualRoot)
        {
            float minX = float.MaxValue, maxX = float.MinValue, minZ = float.MaxValue, maxZ = float.MinValue;
            float stance = 0f;
            int n = 0;
            if (wheels != null)
            {
                foreach (var w in wheels)
                {
                    if (w == null) continue;
                    Vector3 lp = root.InverseTransformPoint(w.transform.position);
                    minX = Mathf.Min(minX, lp.x); maxX = Mathf.Max(maxX, lp.x);
                    minZ = Mathf.Min(minZ, lp.z); maxZ = Mathf.Max(maxZ, lp.z);
                    stance += lp.y; n++;
                }
            }

            // With fewer than two usable wheels, the boxes are derived from renderer bounds. The
            // body gets 55% of the width, 55% of the height capped at 2.6, and 70% of the length.
            // Hood and trunk sit 35% of the body length ahead and behind and share one size.
            if (n < 2)
            {
                Bounds wb = Encapsulate(visualRoot);
                body.center = root.InverseTransformPoint(wb.center);
                body.size = new Vector3(wb.size.x * 0.55f, Mathf.Min(wb.size.y * 0.55f, 2.6f), wb.size.z * 0.7f);
                hood.center = body.center + Vector3.forward * body.size.z * 0.35f;
                hood.size = new Vector3(body.size.x * 0.95f, body.size.y * 0.9f, body.size.z * 0.35f);
                trunk.center = body.center - Vector3.forward * body.size.z * 0.35f;
                trunk.size = hood.size;
                return;
            }

            // The floors keep the boxes from collapsing when wheels line up. For example, two
            // wheels on one axle give a base length of 0, which is raised to 1.2.
            float trackW = Mathf.Max(0.8f, maxX - minX);
            float baseL = Mathf.Max(1.2f, maxZ - minZ);
            float cx = (minX + maxX) * 0.5f;
            float cz = (minZ + maxZ) * 0.5f;
            float stanceY = stance / n;

            float bw = trackW * CougarConfig.BodyWidthFromTrack;
            float bl = baseL * 1.35f;
            float endCapLength = bl * CougarConfig.EndCapLengthScale;
            float bodyH = CougarConfig.CabinColliderHeight;
            // The bottom edge is measured from the mean wheel-collider height, then the box center
            // is lifted by half the configured cabin height.
            float bottom = stanceY - 0.123f + CougarConfig.BodyColliderBottomClearance;
            float centerY = bottom + bodyH * 0.5f;
            body.center = new Vector3(cx, centerY, cz);
            body.size = new Vector3(bw, bodyH, bl);
            // Hood and trunk are placed symmetrically along z around the wheelbase center, each at
            // the same offset and size.
            float endCapOffset = bl * CougarConfig.EndCapOffsetScale * 0.5f;
            hood.center = new Vector3(cx, centerY, cz + endCapOffset);
            hood.size = new Vector3(bw * CougarConfig.EndCapWidthScale, bodyH * 0.92f, endCapLength);
            trunk.center = new Vector3(cx, centerY, cz - endCapOffset);
            trunk.size = new Vector3(bw * CougarConfig.EndCapWidthScale, bodyH * 0.92f, endCapLength);

            Plugin.Log.LogInfo($"Cougar colliders from wheels: body={body.size} center={body.center} track={trackW:F2} base={baseL:F2}");
        }

        /// <summary>
        /// Uses the same wheel footprint as ApplyBodyColliders, widened by 1.45 and lengthened by
        /// 1.25, with the bottom 0.2 below the mean wheel height. The result is in world space. For
        /// example, wheels at x = ±0.9 and z = ±1.6 give a local width of 2.61 and a length of 4.0.
        /// </summary>
        internal static Bounds GetCabinWorldBounds(Transform root, WheelCollider[] wheels, Transform visualRoot)
        {
            float minX = float.MaxValue, maxX = float.MinValue, minZ = float.MaxValue, maxZ = float.MinValue;
            float stance = 0f;
            int n = 0;
            if (wheels != null)
            {
                foreach (var w in wheels)
                {
                    if (w == null) continue;
                    Vector3 lp = root.InverseTransformPoint(w.transform.position);
                    minX = Mathf.Min(minX, lp.x); maxX = Mathf.Max(maxX, lp.x);
                    minZ = Mathf.Min(minZ, lp.z); maxZ = Mathf.Max(maxZ, lp.z);
                    stance += lp.y; n++;
                }
            }

            // Without two wheels, the world bounds of all active renderers are returned unchanged.
            if (n < 2)
                return Encapsulate(visualRoot);

            stance /= n;
            float cx = (minX + maxX) * 0.5f;
            float cz = (minZ + maxZ) * 0.5f;
            float width = Mathf.Max(0.8f, maxX - minX) * 1.45f;
            float l = Mathf.Max(1.2f, maxZ - minZ) * 1.25f;
            float h = CougarConfig.CabinColliderHeight;
            float y = stance - 0.2f;
            Vector3 localCenter = new Vector3(cx, y + h * 0.5f, cz);
            Vector3 worldCenter = root.TransformPoint(localCenter);
            Vector3 localSize = new Vector3(width, h, l);
            return new Bounds(worldCenter, HumveeVisualUtil.WorldSize(root, localSize));
        }

        /// <summary>
        /// Keeps only yaw before measuring, so pitch or roll cannot skew the wheel heights used
        /// below.
        /// </summary>
        internal static void SnapToGround(
            Transform root,
            WheelCollider[] wheels,
            Transform visualRoot = null,
            Transform[] hubs = null)
        {
            root.rotation = Quaternion.Euler(0f, root.eulerAngles.y, 0f);

            // Disables every collider on the vehicle, including those on inactive children, so the
            // ray cannot hit the vehicle itself. The stored states are restored whether or not the
            // ray hits.
            Collider[] cols = root.GetComponentsInChildren<Collider>(true);
            var states = new bool[cols.Length];
            for (int i = 0; i < cols.Length; i++)
            {
                states[i] = cols[i] != null && cols[i].enabled;
                if (cols[i] != null) cols[i].enabled = false;
            }
            // Casts from 20 above the root for 80 units, so ground up to 60 below the root is
            // found. It tests all layers and ignores triggers.
            bool hit = Physics.Raycast(root.position + Vector3.up * 20f, Vector3.down, out var ray, 80f, ~0, QueryTriggerInteraction.Ignore);
            for (int i = 0; i < cols.Length; i++)
            {
                if (cols[i] != null) cols[i].enabled = states[i];
            }
            if (!hit) return;

            // The lowest point is the lowest hub minus its wheel's radius. Hubs and wheels are
            // paired by index up to the shorter array, and a null wheel is counted with radius
            // 0.5.
            float bottomY = float.MaxValue;
            if (hubs != null && wheels != null)
            {
                int nHub = Mathf.Min(hubs.Length, wheels.Length);
                for (int i = 0; i < nHub; i++)
                {
                    if (hubs[i] == null) continue;
                    float r = wheels[i] != null ? wheels[i].radius : 0.5f;
                    bottomY = Mathf.Min(bottomY, hubs[i].position.y - r);
                }
            }
            // float.MaxValue is the "nothing found" marker. If no hub contributed, the
            // wheel-collider transforms are used, and after that the root position.
            if (bottomY > 1e8f && wheels != null)
            {
                foreach (var w in wheels)
                {
                    if (w == null) continue;
                    bottomY = Mathf.Min(bottomY, w.transform.position.y - w.radius);
                }
            }
            if (bottomY > 1e8f) bottomY = root.position.y;

            Vector3 p = root.position;
            const float groundClearance = 0f;
            // Moves the root by the gap between the ground and the lowest point. For example,
            // ground at 2.0 and a bottom at 2.4 lowers the root by 0.4.
            p.y += ray.point.y - bottomY + groundClearance;
            root.position = p;
            // Pushes the moved transform into the physics scene so later queries in the same frame
            // see the new position.
            Physics.SyncTransforms();
            Plugin.Log.LogInfo($"Cougar SnapToGround y={p.y:F2} ground={ray.point.y:F2} bottom={bottomY:F2} hit={ray.collider?.name}");
        }

        /// <summary>
        /// Returns the lowest renderer-bounds y among the named tires that exist, or float.MaxValue
        /// when none has a renderer.
        /// </summary>
        private static float GetKnownTireBottomY(Transform visualRoot)
        {
            float minY = float.MaxValue;
            foreach (string name in KnownTireNames)
            {
                Transform t = FindChildByName(visualRoot, name);
                if (t == null) continue;
                Renderer ren = t.GetComponentInChildren<Renderer>();
                if (ren == null) continue;
                minY = Mathf.Min(minY, ren.bounds.min.y);
            }
            return minY;
        }

        /// <summary>
        /// Accepts the named tires only when all four were found. Otherwise it scans every renderer
        /// for disc-shaped parts near the ground. It returns fewer than four candidates unchanged
        /// so the caller can switch to synthetic corners.
        /// </summary>
        private static List<WheelCand> FindGroundTires(Transform visualRoot, Transform vehicleRoot)
        {
            var known = FindKnownTires(visualRoot, vehicleRoot);
            if (known.Count == 4)
            {
                Plugin.Log.LogInfo("Cougar tires: known Object008/032/034/035");
                return known;
            }

            Bounds body = Encapsulate(visualRoot);
            float bodySize = Mathf.Max(0.01f, body.size.magnitude);
            var list = new List<WheelCand>();

            foreach (Renderer r in visualRoot.GetComponentsInChildren<Renderer>(true))
            {
                if (r == null) continue;
                string n = r.name.ToLowerInvariant();
                // Renderers whose lowercased names contain any of these substrings are never
                // treated as tires.
                if (n.Contains("spare") || n.Contains("antenna") || n.Contains("flag") ||
                    n.Contains("glass") || n.Contains("steklo") || n.Contains("mirror") ||
                    n.Contains("bag") || n.Contains("vesch") || n.Contains("mesh_0056") ||
                    n.Contains("mesh_0058") || n.Contains("mesh_375"))
                    continue;

                Bounds mb = r.bounds;
                float diag = mb.size.magnitude;
                // A tire's bounds diagonal must lie between 3% and 28% of the whole vehicle's. For
                // example, a 6.0 vehicle diagonal allows 0.18 to 1.68.
                if (diag < bodySize * 0.03f || diag > bodySize * 0.28f) continue;

                float sx = mb.size.x, sy = mb.size.y, sz = mb.size.z;
                float maxE = Mathf.Max(sx, Mathf.Max(sy, sz));
                float minE = Mathf.Min(sx, Mathf.Min(sy, sz));
                // A tire must be at least 0.05 across, and its thinnest side must be at most 55%
                // of its widest.
                if (maxE < 0.05f || minE > maxE * 0.55f) continue;
                // Rejects shapes that are long only along x, with both y and z under 35% of the
                // largest extent.
                if (sy < maxE * 0.35f && sz < maxE * 0.35f) continue;

                Vector3 lp = vehicleRoot.InverseTransformPoint(mb.center);
                // The radius is the larger of the half-height and the smaller horizontal
                // half-extent.
                float radius = Mathf.Max(mb.extents.y, Mathf.Min(mb.extents.x, mb.extents.z));

                list.Add(new WheelCand
                {
                    transform = r.transform,
                    localX = lp.x,
                    localZ = lp.z,
                    minY = mb.min.y,
                    radius = radius,
                    localPos = lp,
                    label = r.name,
                    isFront = false
                });
            }

            if (list.Count < 4)
            {
                Plugin.Log.LogWarning($"Cougar tire candidates: {list.Count}");
                return list;
            }

            // Sorting by lowest point puts the ground-touching parts first. Anything whose bottom
            // is within the tolerance of the lowest one is kept. For example, a 2.5-high body
            // gives a tolerance of 0.15.
            list.Sort((a, b) => a.minY.CompareTo(b.minY));
            float ground = list[0].minY;
            float tol = Mathf.Max(0.08f, body.size.y * 0.06f);
            var grounded = new List<WheelCand>();
            foreach (var t in list)
            {
                if (t.minY <= ground + tol) grounded.Add(t);
            }

            // If fewer than four parts touch the ground, every scanned candidate is used instead.
            if (grounded.Count < 4)
                grounded = list;

            return PickFourCorners(grounded);
        }

        /// <summary>
        /// Builds candidates only for named tires that exist and have a renderer. Only a full set
        /// of four is sorted into corners.
        /// </summary>
        private static List<WheelCand> FindKnownTires(Transform visualRoot, Transform vehicleRoot)
        {
            var list = new List<WheelCand>();
            foreach (string name in KnownTireNames)
            {
                Transform t = FindChildByName(visualRoot, name);
                if (t == null) continue;
                Renderer r = t.GetComponentInChildren<Renderer>();
                if (r == null) continue;
                Bounds mb = r.bounds;
                Vector3 lp = vehicleRoot.InverseTransformPoint(mb.center);
                list.Add(new WheelCand
                {
                    transform = t,
                    localX = lp.x,
                    localZ = lp.z,
                    minY = mb.min.y,
                    radius = Mathf.Max(mb.extents.y, Mathf.Min(mb.extents.x, mb.extents.z)),
                    localPos = lp,
                    label = name,
                    isFront = false
                });
            }
            if (list.Count != 4) return list;
            return PickFourCorners(list);
        }

        /// <summary>
        /// Splits candidates by the sign of local x, with x = 0 counted as left. Each side is
        /// sorted by z, largest first, so front is the most forward and rear the most rearward. For
        /// example, left wheels at z = 1.6, 0 and -1.6 keep 1.6 and -1.6 and drop the middle one.
        /// If either side has fewer than two, the input is returned with every isFront false.
        /// </summary>
        private static List<WheelCand> PickFourCorners(List<WheelCand> candidates)
        {
            var left = new List<WheelCand>();
            var right = new List<WheelCand>();
            foreach (var t in candidates)
            {
                if (t.localX <= 0f) left.Add(t); else right.Add(t);
            }
            left.Sort((a, b) => b.localZ.CompareTo(a.localZ));
            right.Sort((a, b) => b.localZ.CompareTo(a.localZ));
            if (left.Count < 2 || right.Count < 2)
            {
                Plugin.Log.LogWarning($"Cougar corners L={left.Count} R={right.Count}");
                return candidates;
            }

            var fl = left[0]; var rl = left[left.Count - 1];
            var fr = right[0]; var rr = right[right.Count - 1];
            // WheelCand is a struct, so these assignments change only the copies placed in the
            // returned list.
            fl.isFront = true; fr.isFront = true;
            rl.isFront = false; rr.isFront = false;
            Plugin.Log.LogInfo($"Cougar tires bound: {fl.label}/{fr.label}/{rl.label}/{rr.label}");
            return new List<WheelCand> { fl, fr, rl, rr };
        }

        /// <summary>
        /// Places four wheels around the center of the renderer bounds. The half-track is 38% of
        /// the width, the half-wheelbase is 36% of the length, and the radius is 11% of the height,
        /// clamped. Each wheel sits one radius above the bounds bottom. For example, a 2.4 × 2.5 ×
        /// 5.6 box gives ±0.912, ±2.016 and an unclamped radius of 0.275.
        /// </summary>
        private static List<WheelCand> CreateSyntheticCorners(Transform visualRoot, Transform vehicleRoot)
        {
            Bounds body = Encapsulate(visualRoot);
            Vector3 c = vehicleRoot.InverseTransformPoint(body.center);
            float halfT = body.size.x * 0.38f;
            float halfL = body.size.z * 0.36f;
            float r = Mathf.Clamp(body.size.y * 0.11f, CougarConfig.WheelRadiusMin, CougarConfig.WheelRadiusMax);
            float y = vehicleRoot.InverseTransformPoint(new Vector3(body.center.x, body.min.y + r, body.center.z)).y;

            var list = new List<WheelCand>(4);
            void Add(float x, float z, bool front, string label)
            {
                list.Add(new WheelCand
                {
                    localX = x, localZ = z,
                    localPos = new Vector3(c.x + x, y, c.z + z),
                    radius = r, isFront = front, label = label,
                    minY = body.min.y
                });
            }
            Add(-halfT, halfL, true, "synth_FL");
            Add(halfT, halfL, true, "synth_FR");
            Add(-halfT, -halfL, false, "synth_RL");
            Add(halfT, -halfL, false, "synth_RR");
            Plugin.Log.LogInfo($"Cougar synthetic wheels r={r:F3}");
            return list;
        }

        /// <summary>
        /// JointSpring and WheelFrictionCurve are structs, so each one is copied out, edited and
        /// assigned back for the change to take effect.
        /// </summary>
        private static void ApplyCougarWheelPhysics(WheelCollider wc, float radius)
        {
            wc.radius = radius;
            wc.suspensionDistance = CougarConfig.WheelSuspensionDistance;
            wc.mass = CougarConfig.WheelMass;

            JointSpring spring = wc.suspensionSpring;
            spring.spring = CougarConfig.WheelSpring;
            spring.damper = CougarConfig.WheelDamper;
            spring.targetPosition = CougarConfig.WheelSpringTarget;
            wc.suspensionSpring = spring;

            WheelFrictionCurve fwd = wc.forwardFriction;
            fwd.extremumSlip = 0.3f;
            fwd.extremumValue = 1.55f;
            fwd.asymptoteSlip = 0.62f;
            fwd.asymptoteValue = 1.12f;
            fwd.stiffness = 4.1f;
            wc.forwardFriction = fwd;

            WheelFrictionCurve side = wc.sidewaysFriction;
            side.extremumSlip = 0.18f;
            side.extremumValue = 1.4f;
            side.asymptoteSlip = 0.4f;
            side.asymptoteValue = 1.1f;
            side.stiffness = 3.2f;
            wc.sidewaysFriction = side;
        }

        /// <summary>
        /// Rotates the collider so its local x, the axle a WheelCollider rolls around, lies along
        /// the bone's axle. If the resulting forward then points against the vehicle's forward, it
        /// is turned 180 degrees about the axle so the two agree.
        /// </summary>
        internal static void AlignWheelColliderToBone(Transform wcTransform, Transform wheelBone, Transform vehicleRoot)
        {
            Vector3 driveForward = vehicleRoot.forward;
            Vector3 axleWorld = GetWheelAxleDirection(wheelBone, driveForward);
            Quaternion target = Quaternion.FromToRotation(wcTransform.right, axleWorld) * wcTransform.rotation;
            Vector3 spinFwd = target * Vector3.forward;
            if (Vector3.Dot(spinFwd, driveForward) < 0f)
                target = Quaternion.AngleAxis(180f, axleWorld) * target;
            wcTransform.rotation = target;
        }

        /// <summary>
        /// Picks the bone axis most nearly perpendicular to the vehicle's forward among right, up
        /// and forward. Right is kept unless another axis beats it by more than 0.001, so near-ties
        /// stay on right.
        /// </summary>
        private static Vector3 GetWheelAxleDirection(Transform wheelBone, Vector3 vehicleForward)
        {
            Vector3 bestWorld = wheelBone.right;
            float bestDot = Mathf.Abs(Vector3.Dot(bestWorld.normalized, vehicleForward));
            Vector3[] candidates = { wheelBone.up, wheelBone.forward };
            foreach (Vector3 cand in candidates)
            {
                float d = Mathf.Abs(Vector3.Dot(cand.normalized, vehicleForward));
                if (d < bestDot - 0.001f)
                {
                    bestDot = d;
                    bestWorld = cand;
                }
            }
            return bestWorld.normalized;
        }

        /// <summary>
        /// Measures how far the collider's bottom sits above the mesh's lowest point, plus
        /// clearance, and clamps it to between 0 and 8% of the radius. For example, r = 0.5, a hub
        /// at y = 1.0 and a mesh bottom at 0.48 give 0.02, under the 0.04 cap. It returns 0 when no
        /// mesh is found.
        /// </summary>
        internal static float ComputeWheelSinkLift(Transform wheelBone, float colliderRadius, float groundClearance)
        {
            float wheelMinY = GetMeshWorldMinY(wheelBone);
            if (wheelMinY > 1e8f) return 0f;
            float wcBottom = wheelBone.position.y - colliderRadius;
            return Mathf.Clamp(wcBottom - wheelMinY + groundClearance, 0f, colliderRadius * 0.08f);
        }

        /// <summary>
        /// Transforms all eight corners of each mesh's local bounds into world space, because a
        /// rotated mesh's lowest point can be any corner. Bits 1, 2 and 4 of the index choose min
        /// or max on x, y and z. It returns float.MaxValue when no mesh filter has a mesh.
        /// </summary>
        private static float GetMeshWorldMinY(Transform t)
        {
            float minY = float.MaxValue;
            foreach (MeshFilter mf in t.GetComponentsInChildren<MeshFilter>(true))
            {
                if (mf == null || mf.sharedMesh == null) continue;
                Bounds lb = mf.sharedMesh.bounds;
                for (int i = 0; i < 8; i++)
                {
                    Vector3 c = new Vector3(
                        (i & 1) == 0 ? lb.min.x : lb.max.x,
                        (i & 2) == 0 ? lb.min.y : lb.max.y,
                        (i & 4) == 0 ? lb.min.z : lb.max.z);
                    minY = Mathf.Min(minY, mf.transform.TransformPoint(c).y);
                }
            }
            return minY;
        }

        /// <summary>
        /// Falls back to the transform's own position when there is no renderer beneath it.
        /// </summary>
        private static Vector3 GetMeshCenter(Transform t)
        {
            Renderer r = t.GetComponentInChildren<Renderer>();
            return r != null ? r.bounds.center : t.position;
        }

        /// <summary>
        /// Depth-first and case-insensitive, returning the first match in child order, including
        /// the root itself.
        /// </summary>
        private static Transform FindChildByName(Transform root, string name)
        {
            if (root == null) return null;
            if (string.Equals(root.name, name, System.StringComparison.OrdinalIgnoreCase))
                return root;
            for (int i = 0; i < root.childCount; i++)
            {
                Transform hit = FindChildByName(root.GetChild(i), name);
                if (hit != null) return hit;
            }
            return null;
        }

        /// <summary>
        /// Only active renderers are included. With none, the result is a unit box at the root's
        /// position.
        /// </summary>
        private static Bounds Encapsulate(Transform root)
        {
            Renderer[] rs = root.GetComponentsInChildren<Renderer>();
            if (rs.Length == 0) return new Bounds(root.position, Vector3.one);
            Bounds b = rs[0].bounds;
            for (int i = 1; i < rs.Length; i++) b.Encapsulate(rs[i].bounds);
            return b;
        }

        /// <summary>
        /// Each axis must be within 0.02 of one.
        /// </summary>
        private static bool ApproximatelyOne(Vector3 v)
        {
            return Mathf.Abs(v.x - 1f) < 0.02f && Mathf.Abs(v.y - 1f) < 0.02f && Mathf.Abs(v.z - 1f) < 0.02f;
        }

        /// <summary>
        /// A value type, so any edit to a copy taken from a list does not reach the list.
        /// </summary>
        private struct WheelCand
        {
            internal Transform transform;
            internal bool isFront;
            internal float localX, localZ, minY, radius;
            internal Vector3 localPos;
            internal string label;
        }
    }
}
