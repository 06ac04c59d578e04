/*
 * Builds and tunes the physics for a four-wheeled truck model. Its setup path finds four corner
 * tires (or places synthetic ones), hangs their meshes on new hub joints beside WheelColliders,
 * and sizes body colliders from a hull box. ComputeHullBox is the shared measure behind the body
 * colliders, the cabin bounds and the seat positions, and it reads the WheelCollider positions, so
 * those queries give the wheel-based box only after SetupWheelColliders has run. Measurements read
 * renderer bounds at call time, so they reflect whatever scale the visual has then. ApplyAntiRoll
 * and ApplyPitchStability add one call's worth of torque and force each time they run.
 */
using System.Collections.Generic;
using UnityEngine;

namespace HmmwvMod
{
    /// <summary>
    /// MXT-MV setup (4x4 truck). Tire meshes → hub joints + WheelColliders; hull box from the
    /// wheel stance; anti-roll bars per axle and braking pitch control. Numbers from <see cref="MxtConfig"/>.
    /// </summary>
    internal static class MxtVehicleSetup
    {
        /// <summary>
        /// When the root is at unit scale but its first child carries the authored scale, that
        /// scale moves up to the root and the child is reset, so it is applied once. Example: root
        /// (1,1,1), child (2,2,2) gives s = (2,2,2), the child becomes (1,1,1) and the root becomes
        /// 2 × SpawnScale before the length fit.
        /// </summary>
        internal static void ApplySpawnScale(GameObject visual)
        {
            if (visual == null) return;

            Vector3 s = visual.transform.localScale;
            if (ApproximatelyOne(s) && visual.transform.childCount > 0)
            {
                Transform inner = visual.transform.GetChild(0);
                Vector3 innerScale = inner.localScale;
                if (!ApproximatelyOne(innerScale) && innerScale.x > 0.01f)
                {
                    s = innerScale;
                    inner.localScale = Vector3.one;
                }
            }

            // An x scale under 0.01, negative included, counts as unscaled so the product below
            // cannot collapse the model.
            if (s.x < 0.01f) s = Vector3.one;

            // The largest axis is used, so a non-uniform authored scale becomes uniform.
            float uniform = Mathf.Max(s.x, s.y, s.z);
            visual.transform.localScale = Vector3.one * (uniform * MxtConfig.SpawnScale);
            // When the hull meshes can be measured and miss TargetLength by 2% or more, this
            // rescale overrides the SpawnScale product.
            FitToTargetLength(visual.transform);
            // Pushes the new scale to the physics scene so queries made before the next simulation
            // step see it.
            Physics.SyncTransforms();

            Plugin.Log.LogInfo($"MXT scale: authored={uniform:F2} × {MxtConfig.SpawnScale:F2} → {visual.transform.localScale.x:F3}");
        }

        /// <summary>
        /// Returns parallel arrays in one index order (front-left, front-right, rear-left,
        /// rear-right on both paths) plus the mean wheel radius.
        /// </summary>
        internal static (WheelCollider[] wheels, Transform[] hubs, bool[] isFront, float avgRadius)
            SetupWheelColliders(Transform root, Transform visualRoot)
        {
            var tireMeshes = new List<Renderer>();
            var candidates = FindCornerTires(root, visualRoot, tireMeshes);
            // FindCornerTires returns an empty list unless each side has at least two tire meshes.
            if (candidates.Count < 4)
            {
                Plugin.Log.LogWarning($"MXT: tire detect got {candidates.Count}, using synthetic 4x4.");
                candidates = CreateSyntheticCorners(root, visualRoot);
            }

            var wheels = new List<WheelCollider>(candidates.Count);
            var hubs = new List<Transform>(candidates.Count);
            var front = new List<bool>(candidates.Count);
            float radiusSum = 0f;

            foreach (var c in candidates)
            {
                // Example: a front corner with negative local x becomes "mxt_wheel_FL_jnt"; x of
                // exactly zero counts as right.
                var hub = new GameObject($"mxt_wheel_{(c.isFront ? "F" : "R")}{(c.local.x < 0f ? "L" : "R")}_jnt").transform;
                hub.SetParent(root, false);
                hub.position = root.TransformPoint(c.local);
                hub.rotation = Quaternion.LookRotation(root.forward, root.up);

                // Tire, rim and hub meshes of this corner ride with the joint.
                foreach (var r in tireMeshes)
                {
                    // A tire mesh whose bounds centre lies within one wheel radius of this hub is
                    // reparented with its world pose kept; with radius 0.5 that is anything
                    // centred within 0.5 m. A mesh within reach of two hubs ends up on the later
                    // one.
                    if (r != null && (r.bounds.center - hub.position).sqrMagnitude < c.radius * c.radius)
                        r.transform.SetParent(hub, true);
                }

                // WheelCollider must NOT rotate with the hub; the hub is built square to the root already.
                var wcGo = new GameObject("WC_" + hub.name);
                wcGo.transform.SetParent(root, false);
                // The hub was built with the root's own rotation, so this works out to no local
                // rotation: the collider stays square to the root.
                wcGo.transform.localRotation = Quaternion.Inverse(root.rotation) * hub.rotation;

                var wc = wcGo.AddComponent<WheelCollider>();
                ApplyWheelPhysics(wc, c.radius, c.isFront);

                float sinkLift = CougarVehicleSetup.ComputeWheelSinkLift(hub, c.radius, MxtConfig.WheelGroundClearance);
                // The collider sits at the tire centre raised by the computed sink lift plus
                // WheelVerticalLift, while the hub joint stays at the tire centre.
                wcGo.transform.localPosition = c.local + Vector3.up * (sinkLift + MxtConfig.WheelVerticalLift);

                wheels.Add(wc);
                hubs.Add(hub);
                front.Add(c.isFront);
                radiusSum += c.radius;

                Plugin.Log.LogInfo($"MXT WC '{hub.name}' local={wcGo.transform.localPosition} r={c.radius:F3} steer={c.isFront}");
            }

            return (wheels.ToArray(), hubs.ToArray(), front.ToArray(),
                wheels.Count > 0 ? radiusSum / wheels.Count : MxtConfig.WheelRadiusMin);
        }

        /// <summary>
        /// The body takes the hull box; hood and trunk share one size, narrower by EndCapWidthScale
        /// and at 0.92 of the body height.
        /// </summary>
        internal static void ApplyBodyColliders(Transform root,
            BoxCollider body, BoxCollider hood, BoxCollider trunk,
            WheelCollider[] wheels, Transform visualRoot)
        {
            ComputeHullBox(root, wheels, visualRoot, out var center, out var size,
                out float visMinZ, out float visMaxZ, out float track, out float wheelbase, out int n);

            body.center = center;
            body.size = size;

            // Nose and tail caps: EndCapLengthScale of the hull length at each end.
            float capLen = (visMaxZ - visMinZ) * MxtConfig.EndCapLengthScale;
            // Centred 0.42 cap lengths inside the hull end, a cap reaches 0.08 cap lengths past
            // it. Example: capLen 1.0 puts the hood centre 0.42 behind the nose, its front face
            // 0.08 ahead of it and its rear face 0.92 behind it.
            hood.center = new Vector3(center.x, center.y, visMaxZ - capLen * 0.42f);
            hood.size = new Vector3(size.x * MxtConfig.EndCapWidthScale, size.y * 0.92f, capLen);
            trunk.center = new Vector3(center.x, center.y, visMinZ + capLen * 0.42f);
            trunk.size = hood.size;

            Plugin.Log.LogInfo($"MXT colliders hull: body={body.size} center={body.center} " +
                $"track={track:F2} base={wheelbase:F2} n={n} nose={visMaxZ:F2} tail={visMinZ:F2}");
        }

        /// <summary>Cabin (hull box) in world space — seats, trunk and overlap tests.</summary>
        internal static Bounds GetCabinWorldBounds(Transform root, WheelCollider[] wheels, Transform visualRoot)
        {
            ComputeHullBox(root, wheels, visualRoot, out var center, out var size,
                out _, out _, out _, out _, out _);
            return new Bounds(root.TransformPoint(center), HumveeVisualUtil.WorldSize(root, size));
        }

        /// <summary>Raycast under the truck and sit the tires on the terrain.</summary>
        internal static void SnapToGround(Transform root, WheelCollider[] wheels,
            Transform visualRoot = null, Transform[] hubs = null)
        {
            MtvRVehicleSetup.SnapToGround(root, wheels, visualRoot, hubs);

            // Raising the root by SpawnGroundOffset after the shared snap leaves the truck that
            // far above the snapped pose.
            Vector3 p = root.position;
            p.y += MxtConfig.SpawnGroundOffset;
            root.position = p;
            Physics.SyncTransforms();
            Plugin.Log.LogInfo($"MXT SnapToGround y={p.y:F2} offset={MxtConfig.SpawnGroundOffset:F2}");
        }

        /// <summary>Low centre of mass: just above the mean hub height, a little behind centre.</summary>
        internal static Vector3 ComputeCenterOfMass(Transform root, WheelCollider[] wheels)
        {
            float hubY = 0f;
            int n = 0;
            if (root != null && wheels != null)
            {
                foreach (var wc in wheels)
                {
                    if (wc == null) continue;
                    // WheelCollider heights include the sink and vertical lifts, so the mean here
                    // sits above the tire centres by that much.
                    hubY += root.InverseTransformPoint(wc.transform.position).y;
                    n++;
                }
            }

            // x stays zero on every path, on the root's centre line rather than the wheels' mean
            // x.
            if (n == 0)
                return new Vector3(0f, MxtConfig.CenterOfMassY, MxtConfig.CenterOfMassZ);

            return new Vector3(0f, hubY / n + MxtConfig.CenterOfMassAboveHub, MxtConfig.CenterOfMassZ);
        }

        /// <summary>Roll damping + one anti-roll bar per axle (the rear bar softer).</summary>
        internal static void ApplyAntiRoll(Rigidbody rb, WheelCollider[] wheels, bool[] isFront)
        {
            if (rb == null || rb.isKinematic || wheels == null) return;

            Vector3 localW = rb.transform.InverseTransformDirection(rb.angularVelocity);
            // Acceleration mode makes the roll damping independent of the body's mass.
            rb.AddRelativeTorque(new Vector3(0f, 0f, -localW.z * MxtConfig.RollDamping), ForceMode.Acceleration);

            ApplyAxleBar(rb, wheels, isFront, true, MxtConfig.AntiRollForce);
            ApplyAxleBar(rb, wheels, isFront, false, MxtConfig.AntiRollForce * MxtConfig.AntiRollRearScale);
        }

        /// <summary>Pitch damping (stiffer while braking) + anti-dive on the front axle under braking.</summary>
        internal static void ApplyPitchStability(Rigidbody rb, WheelCollider[] wheels, bool[] isFront, bool braking)
        {
            if (rb == null || rb.isKinematic || wheels == null) return;

            Vector3 localW = rb.transform.InverseTransformDirection(rb.angularVelocity);
            float damping = braking ? MxtConfig.BrakePitchDamping : MxtConfig.PitchDamping;
            // Torque opposing the pitch rate about local x, stiffer while braking.
            rb.AddRelativeTorque(new Vector3(-localW.x * damping, 0f, 0f), ForceMode.Acceleration);

            if (!braking) return;

            // Nose dive: front springs compress while the rear extends.
            float frontTravel = AxleTravel01(wheels, isFront, true, out int nFront);
            float rearTravel = AxleTravel01(wheels, isFront, false, out int nRear);
            // Needs a grounded wheel on each axle to compare travel.
            if (nFront == 0 || nRear == 0) return;

            // Positive when the rear hangs further than the front. Example: rear 0.7, front 0.4
            // gives dive 0.3 and force 0.3 × AntiDiveForce.
            float dive = rearTravel - frontTravel;
            if (dive <= 0f) return;

            float force = dive * MxtConfig.AntiDiveForce;
            for (int i = 0; i < wheels.Length; i++)
            {
                var wc = wheels[i];
                if (wc == null || !wc.GetGroundHit(out _)) continue;
                bool frontWheel = IsFront(isFront, i);
                // Front wheels are pushed up by force / nFront in all and rear wheels pulled down
                // by force / nRear in all, so the vertical forces sum to zero and only a pitch
                // torque remains; unlike the damping, this uses the default force mode, so mass
                // matters.
                float share = frontWheel ? force / nFront : -force / nRear;
                rb.AddForceAtPosition(wc.transform.up * share, wc.transform.position);
            }
        }

        /// <summary>
        /// Driver, passenger, two rear passengers. Rows from the cabin box; the door meshes, where the model
        /// has them, give the side walls the seats sit in from.
        /// </summary>
        internal static bool TryGetSeatLocals(Transform root, out Vector3[] locals)
        {
            locals = null;
            if (root == null) return false;

            // Without this child the hull box falls back to the wheel-stance estimate.
            Transform visual = root.Find("HumveeVisual");
            var wheels = root.GetComponentsInChildren<WheelCollider>(true);
            ComputeHullBox(root, wheels, visual, out var center, out var size,
                out _, out _, out _, out _, out int n);
            // Fewer than two wheel colliders give no stance to place rows from.
            if (n < 2) return false;

            // Seat height is the box bottom plus SeatHeightFromBottom of the height (at least 0.5
            // m of it), plus a share of VisualChassisLift.
            float seatY = center.y - size.y * 0.5f + Mathf.Max(0.5f, size.y) * MxtConfig.SeatHeightFromBottom
                + MxtConfig.VisualChassisLift * MxtConfig.SeatChassisLiftScale;
            float halfW = size.x * 0.5f;
            float halfL = size.z * 0.5f;
            float frontZ = center.z + halfL * MxtConfig.SeatFrontZ;
            float rearZ = center.z + halfL * MxtConfig.SeatRearZ;

            float left = halfW * MxtConfig.SeatSideOffset;
            float right = left;
            bool doors = false;
            if (visual != null)
            {
                float sumL = 0f, sumR = 0f;
                int nL = 0, nR = 0;
                foreach (var r in HumveeVisualUtil.FindRenderers(visual, "door"))
                {
                    // Signed distance of a door's centre from the cabin centre; left doors add
                    // their distance as a positive value.
                    float x = root.InverseTransformPoint(r.bounds.center).x - center.x;
                    if (x < 0f) { sumL -= x; nL++; }
                    else { sumR += x; nR++; }
                }

                // Both sides need door meshes; then each side uses the mean door distance pulled
                // inward by SeatDoorInwardFrac but no nearer than SeatDoorMinX. Example: left
                // doors at -0.9 and -1.1 with a fraction of 0.2 give 1.0 × 0.8 = 0.8.
                if (nL > 0 && nR > 0)
                {
                    left = Mathf.Max(MxtConfig.SeatDoorMinX, sumL / nL * (1f - MxtConfig.SeatDoorInwardFrac));
                    right = Mathf.Max(MxtConfig.SeatDoorMinX, sumR / nR * (1f - MxtConfig.SeatDoorInwardFrac));
                    doors = true;
                }
            }

            // Order is left front (the driver), right front, left rear, right rear; negative x is
            // left.
            locals = new[]
            {
                new Vector3(center.x - left, seatY, frontZ),
                new Vector3(center.x + right, seatY, frontZ),
                new Vector3(center.x - left, seatY, rearZ),
                new Vector3(center.x + right, seatY, rearZ),
            };
            Plugin.Log.LogInfo($"MXT seats from {(doors ? "doors" : "cabin")} n={locals.Length} driver={locals[0]}");
            return true;
        }

        private struct WheelCand
        {
            internal Vector3 local;
            internal float radius;
            internal bool isFront;
            /// <summary>
            /// Used only in log lines.
            /// </summary>
            internal string label;
        }

        /// <summary>Tire meshes by name; the outermost front and rear on each side are the four corners.</summary>
        private static List<WheelCand> FindCornerTires(Transform root, Transform visualRoot, List<Renderer> tireMeshes)
        {
            var left = new List<WheelCand>();
            var right = new List<WheelCand>();
            foreach (var r in HumveeVisualUtil.FindRenderers(visualRoot, "wheel", "tire", "tyre"))
            {
                string n = r.name.ToLowerInvariant();
                // Spare and steering wheels match the tire words but are not road wheels.
                if (n.Contains("spare") || n.Contains("steering")) continue;

                Bounds b = r.bounds;
                var c = new WheelCand
                {
                    local = root.InverseTransformPoint(b.center),
                    radius = Mathf.Clamp((b.center.y - b.min.y) * MxtConfig.WheelRadiusTreadScale,
                        MxtConfig.WheelRadiusMin, MxtConfig.WheelRadiusMax),
                    label = r.name,
                };
                // Every matched mesh is kept for reparenting, including ones that do not become
                // corners.
                tireMeshes.Add(r);
                if (c.local.x < 0f) left.Add(c); else right.Add(c);
            }

            var corners = new List<WheelCand>(4);
            if (left.Count < 2 || right.Count < 2)
                return corners;

            // Sorted by descending z: the first entry is the frontmost and the last the rearmost;
            // any tires between are not corners.
            left.Sort((a, b) => b.local.z.CompareTo(a.local.z));
            right.Sort((a, b) => b.local.z.CompareTo(a.local.z));
            var fl = left[0]; var rl = left[left.Count - 1];
            var fr = right[0]; var rr = right[right.Count - 1];
            fl.isFront = true; fr.isFront = true;
            corners.Add(fl); corners.Add(fr); corners.Add(rl); corners.Add(rr);
            Plugin.Log.LogInfo($"MXT tires bound: {fl.label}/{fr.label}/{rl.label}/{rr.label} of {tireMeshes.Count}");
            return corners;
        }

        private static List<WheelCand> CreateSyntheticCorners(Transform root, Transform visualRoot)
        {
            Bounds body = HumveeVisualUtil.CalculateBounds(visualRoot);
            Vector3 c = root.InverseTransformPoint(body.center);
            // Example: bounds 2.5 × 2.4 × 6 give a half track of 0.95, a half wheelbase of 2.16
            // and a radius of 0.264 before clamping, with the centres one radius above the bounds
            // bottom.
            float halfT = body.size.x * 0.38f;
            float halfL = body.size.z * 0.36f;
            float r = Mathf.Clamp(body.size.y * 0.11f, MxtConfig.WheelRadiusMin, MxtConfig.WheelRadiusMax);
            float y = root.InverseTransformPoint(new Vector3(body.center.x, body.min.y + r, body.center.z)).y;

            var list = new List<WheelCand>(4);
            void Add(float x, float z, bool isFront, string label) =>
                list.Add(new WheelCand { local = new Vector3(c.x + x, y, c.z + z), radius = r, isFront = isFront, label = label });

            Add(-halfT, halfL, true, "synth_FL");
            Add(halfT, halfL, true, "synth_FR");
            Add(-halfT, -halfL, false, "synth_RL");
            Add(halfT, -halfL, false, "synth_RR");
            Plugin.Log.LogInfo($"MXT synthetic wheels r={r:F3}");
            return list;
        }

        private static void ApplyWheelPhysics(WheelCollider wc, float radius, bool isFront)
        {
            wc.radius = radius;
            wc.suspensionDistance = MxtConfig.WheelSuspensionDistance;
            wc.mass = MxtConfig.WheelMass;

            // suspensionSpring is a struct copy, so it only takes effect once assigned back;
            // Friction works on copies the same way.
            var spring = wc.suspensionSpring;
            spring.spring = MxtConfig.WheelSpring;
            spring.damper = MxtConfig.WheelDamper;
            spring.targetPosition = MxtConfig.WheelSpringTarget;
            wc.suspensionSpring = spring;

            wc.forwardFriction = Friction(wc.forwardFriction, MxtConfig.WheelFwdExtremumSlip, MxtConfig.WheelFwdExtremumValue,
                MxtConfig.WheelFwdAsymptoteSlip, MxtConfig.WheelFwdAsymptoteValue, MxtConfig.WheelFwdStiffness);
            wc.sidewaysFriction = Friction(wc.sidewaysFriction, MxtConfig.WheelSideExtremumSlip, MxtConfig.WheelSideExtremumValue,
                MxtConfig.WheelSideAsymptoteSlip, MxtConfig.WheelSideAsymptoteValue, MxtConfig.WheelSideStiffness);

            // Tire forces act nearer the centre of mass (less roll / pitch leverage); the steer axle higher still.
            wc.forceAppPointDistance = radius * MxtConfig.ForceAppPointRadiusScale
                * (isFront ? MxtConfig.FrontForceAppPointMult : 1f);
        }

        private static WheelFrictionCurve Friction(WheelFrictionCurve c,
            float extremumSlip, float extremumValue, float asymptoteSlip, float asymptoteValue, float stiffness)
        {
            c.extremumSlip = extremumSlip;
            c.extremumValue = extremumValue;
            c.asymptoteSlip = asymptoteSlip;
            c.asymptoteValue = asymptoteValue;
            c.stiffness = stiffness;
            return c;
        }

        /// <summary>Hull box (root local) from the wheel stance, fitted to the hull meshes where there are any.</summary>
        private static void ComputeHullBox(Transform root, WheelCollider[] wheels, Transform visualRoot,
            out Vector3 center, out Vector3 size, out float visMinZ, out float visMaxZ,
            out float track, out float wheelbase, out int n)
        {
            float minX = float.MaxValue, maxX = float.MinValue;
            float minZ = float.MaxValue, maxZ = float.MinValue;
            float sumY = 0f;
            n = 0;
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

            // With two or more wheels the track is at least 0.8 and the wheelbase at least 1.2;
            // with fewer both are 0 and the defaults below apply.
            track = n >= 2 ? Mathf.Max(0.8f, maxX - minX) : 0f;
            wheelbase = n >= 2 ? Mathf.Max(1.2f, maxZ - minZ) : 0f;
            float cx = n >= 2 ? (minX + maxX) * 0.5f : 0f;
            float cz = n >= 2 ? (minZ + maxZ) * 0.5f : 0f;
            float meanY = n > 0 ? sumY / n : 0.45f;

            // Without hull meshes the box is 8% wider than the track (2.4 with none) and
            // BodyLengthFromWheelbase times the wheelbase long (TargetLength with none).
            float sx = track > 0.4f ? track * 1.08f : 2.4f;
            float sz = wheelbase > 0.4f ? wheelbase * MxtConfig.BodyLengthFromWheelbase : MxtConfig.TargetLength;
            visMinZ = cz - sz * 0.5f;
            visMaxZ = cz + sz * 0.5f;

            // Measured hull meshes take over the centre, ends and extents, with the width clamped
            // between 98% of the track and MaxWidthFromTrack times it.
            if (TryHullLocalAabb(root, visualRoot, out var vmin, out var vmax))
            {
                cx = (vmin.x + vmax.x) * 0.5f;
                cz = (vmin.z + vmax.z) * 0.5f;
                visMinZ = vmin.z;
                visMaxZ = vmax.z;
                sx = (vmax.x - vmin.x) * MxtConfig.HullWidthScale;
                sz = (vmax.z - vmin.z) * MxtConfig.HullLengthScale;
                if (track > 0.4f)
                    sx = Mathf.Clamp(sx, track * 0.98f, track * MxtConfig.MaxWidthFromTrack);
            }

            // Height and bottom never come from the meshes. Example: mean wheel height 0.4,
            // clearance 0.2 and height 1.5 give a centre y of 0.4 + 0.2 + 0.75 = 1.35.
            float sy = MxtConfig.CabinColliderHeight;
            float bottom = meanY + MxtConfig.BodyColliderBottomClearance;
            center = new Vector3(cx, bottom + sy * 0.5f, cz);
            size = new Vector3(sx, sy, sz);
        }

        /// <summary>Union of the hull meshes (no wheels, spares, antennas) in root local space.</summary>
        private static bool TryHullLocalAabb(Transform root, Transform visual, out Vector3 min, out Vector3 max)
        {
            min = new Vector3(float.MaxValue, float.MaxValue, float.MaxValue);
            max = new Vector3(float.MinValue, float.MinValue, float.MinValue);
            if (root == null || visual == null) return false;

            bool any = false;
            foreach (var r in visual.GetComponentsInChildren<Renderer>(true))
            {
                if (r == null || r is ParticleSystemRenderer || !IsHullRenderer(r)) continue;
                Bounds local = TrackedVehicleSetup.LocalBounds(root, r.transform);
                min = Vector3.Min(min, local.min);
                max = Vector3.Max(max, local.max);
                any = true;
            }

            // A span of 0.4 or less in x or z counts as no hull, as does having no hull renderer.
            return any && max.x - min.x > 0.4f && max.z - min.z > 0.4f;
        }

        private static bool IsHullRenderer(Renderer r)
        {
            string n = r.name.ToLowerInvariant();
            return !HumveeHullMeasure.IsAntennaOrTurret(n) && !n.Contains("mirror") && !n.Contains("wheel")
                && !n.Contains("tire") && !n.Contains("tyre") && !n.Contains("spare");
        }

        /// <summary>Uniform scale so the hull length (long horizontal span) hits TargetLength.</summary>
        private static void FitToTargetLength(Transform visual)
        {
            if (!TryHullLocalAabb(visual, visual, out var min, out var max)) return;

            // The longer of the x and z spans in the visual's own space, times its scale. Example:
            // measured 8 with TargetLength 6 scales by 0.75.
            float measured = Mathf.Max(max.x - min.x, max.z - min.z) * visual.localScale.x;
            if (measured < 0.5f) return;

            float fit = MxtConfig.TargetLength / measured;
            if (Mathf.Abs(fit - 1f) < 0.02f) return;

            visual.localScale *= fit;
            Plugin.Log.LogInfo($"MXT fit length {measured:F2} → {MxtConfig.TargetLength:F2}");
        }

        /// <summary>Mean suspension extension (0 compressed … 1 hanging) of one axle's grounded wheels.</summary>
        private static float AxleTravel01(WheelCollider[] wheels, bool[] isFront, bool front, out int grounded)
        {
            float sum = 0f;
            grounded = 0;
            for (int i = 0; i < wheels.Length; i++)
            {
                var wc = wheels[i];
                if (wc == null || IsFront(isFront, i) != front) continue;
                float travel = TrackedVehicleSetup.SuspensionTravel01(wc, out bool onGround);
                if (!onGround) continue;
                sum += travel;
                grounded++;
            }

            // With no grounded wheel it reports fully hanging, but both callers here check the
            // count first.
            return grounded > 0 ? sum / grounded : 1f;
        }

        /// <summary>Anti-roll bar: push the hanging side down and the compressed side up.</summary>
        private static void ApplyAxleBar(Rigidbody rb, WheelCollider[] wheels, bool[] isFront, bool front, float stiffness)
        {
            WheelCollider left = null, right = null;
            for (int i = 0; i < wheels.Length; i++)
            {
                var wc = wheels[i];
                if (wc == null || IsFront(isFront, i) != front) continue;
                // The last wheel found on each side is used, so an axle with more than two wheels
                // uses only one per side.
                if (rb.transform.InverseTransformPoint(wc.transform.position).x < 0f) left = wc;
                else right = wc;
            }

            if (left == null || right == null) return;

            float lt = TrackedVehicleSetup.SuspensionTravel01(left, out bool lg);
            float rt = TrackedVehicleSetup.SuspensionTravel01(right, out bool rg);
            // Example: left travel 0.8, right 0.3, stiffness 1000 give force 500: the hanging left
            // is pushed down by 500 and the compressed right pushed up by 500.
            float force = (lt - rt) * stiffness;
            // Only a grounded wheel receives its share.
            if (lg)
                rb.AddForceAtPosition(left.transform.up * -force, left.transform.position);
            if (rg)
                rb.AddForceAtPosition(right.transform.up * force, right.transform.position);
        }

        /// <summary>
        /// A missing or short flag array makes the wheel count as rear.
        /// </summary>
        private static bool IsFront(bool[] isFront, int i) => isFront != null && i < isFront.Length && isFront[i];

        private static bool ApproximatelyOne(Vector3 v) =>
            Mathf.Abs(v.x - 1f) < 0.02f && Mathf.Abs(v.y - 1f) < 0.02f && Mathf.Abs(v.z - 1f) < 0.02f;
    }
}
