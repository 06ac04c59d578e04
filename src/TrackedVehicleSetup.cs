/*
 * Turns an imported tracked-vehicle model into a drivable physics rig: it scales, orients and
 * recentres the visual, places evenly spaced wheel colliders along the detected track meshes (or
 * along the hull bounds when detection fails), then sizes hull box colliders, cabin bounds, centre
 * of mass and the spawn height from where those colliders ended up. Every per-vehicle value is
 * picked between two config classes, and any id that does not match the first is given the second
 * one's values. ApplySpawnScale should run before the rest, because the other methods measure the
 * visual's renderer bounds. The wheel array that SetupTrackColliders returns is the kind of input
 * the collider, bounds, centre-of-mass, ground-snap and anti-roll methods read. The only shared
 * state is the lazily built hull friction material.
 */
using UnityEngine;

namespace HmmwvMod
{
    internal static class TrackedVehicleSetup
    {
        internal const float TrackVisualSign = -1f;

        /// <summary>
        /// Created once and then reused by the hull boxes of every vehicle this class sets up.
        /// </summary>
        private static PhysicsMaterial _hullSkidMaterial;

        /// <summary>
        /// Builds the material on first access. With Minimum combine, a contact uses the lower of
        /// the two frictions unless the other surface's material uses a higher-priority combine
        /// mode. This lets the hull slide rather than stick when it scrapes terrain.
        /// </summary>
        private static PhysicsMaterial HullSkidMaterial
        {
            get
            {
                // Unity's overloaded null check is also true for a destroyed material, so a
                // destroyed one is rebuilt here.
                if (_hullSkidMaterial != null)
                {
                    return _hullSkidMaterial;
                }

                _hullSkidMaterial = new PhysicsMaterial("TrackedHullSkid")
                {
                    staticFriction = 0.15f,
                    dynamicFriction = 0.12f,
                    bounciness = 0f,
                    frictionCombine = PhysicsMaterialCombine.Minimum,
                    bounceCombine = PhysicsMaterialCombine.Minimum
                };
                return _hullSkidMaterial;
            }
        }

        internal static bool IsTracked(string vehicleId)
        {
            return M1A2Config.IsM1A2(vehicleId) || M3A3Config.IsM3A3(vehicleId);
        }

        /// <summary>
        /// Does nothing for a null visual. The steps must run in this order: scale, orient, fit
        /// length, recentre. Each later step measures the world bounds that the earlier steps
        /// produced.
        /// </summary>
        internal static void ApplySpawnScale(GameObject visual, string vehicleId)
        {
            if (visual == null)
            {
                return;
            }

            // Each ternary falls to the second config for any id that is not the first vehicle, so
            // an unrelated id gets the second vehicle's values.
            float scaleMul = M1A2Config.IsM1A2(vehicleId) ? M1A2Config.SpawnScale : M3A3Config.SpawnScale;
            float targetLength = M1A2Config.IsM1A2(vehicleId) ? M1A2Config.TargetLength : M3A3Config.TargetLength;
            string turretName = M1A2Config.IsM1A2(vehicleId) ? "Object_5" : "Object_17";
            string label = M1A2Config.IsM1A2(vehicleId) ? "M1A2 Abrams" : "M3A3 Bradley";
            Vector3 scale = visual.transform.localScale;
            // Handles models whose import scale sits on the first child instead of the root. For
            // example, a root at (1,1,1) with a child at (100,100,100) takes 100 as its scale, and
            // the child is reset to 1 so the scale is not applied twice.
            if (ApproximatelyOne(scale) && visual.transform.childCount > 0)
            {
                Transform inner = visual.transform.GetChild(0);
                Vector3 innerScale = inner.localScale;
                if (!ApproximatelyOne(innerScale) && innerScale.x > 0.01f)
                {
                    scale = innerScale;
                    inner.localScale = Vector3.one;
                }
            }

            // A near-zero or negative x scale is treated as no scale at all, so the multiply below
            // cannot collapse or mirror the model.
            if (scale.x < 0.01f)
            {
                scale = Vector3.one;
            }

            // Takes the largest component so the result is uniform. For example, (2, 2.5, 2) with
            // a spawn multiplier of 0.5 gives uniform 2.5 and a local scale of 1.25 on every axis.
            float uniform = Mathf.Max(scale.x, scale.y, scale.z);
            visual.transform.localScale = Vector3.one * (uniform * scaleMul);
            // Orienting comes first so that FitToTargetLength, which measures only the horizontal
            // X/Z extents, sees the hull lying flat rather than standing on end.
            OrientDriveAxes(visual.transform, turretName);
            FitToTargetLength(visual.transform, targetLength, label);
            RecenterOnAabb(visual.transform);
            Plugin.Log.LogInfo($"{label} scale → {visual.transform.localScale.x:F3}");
        }

        /// <summary>
        /// Returns parallel arrays in which index i of wheels, hubs and steer all refer to the same
        /// station. avgRadius is the mean station radius. Stations are ordered left side first,
        /// then right.
        /// </summary>
        internal static (WheelCollider[] wheels, Transform[] hubs, bool[] steer, float avgRadius) SetupTrackColliders(
            Transform root, Transform visualRoot, string vehicleId)
        {
            bool m1 = M1A2Config.IsM1A2(vehicleId);
            string[] names = m1 ? M1A2Config.TrackObjectNames : M3A3Config.TrackObjectNames;
            int perSide = m1 ? M1A2Config.WheelsPerSide : M3A3Config.WheelsPerSide;
            float radiusMin = m1 ? M1A2Config.WheelRadiusMin : M3A3Config.WheelRadiusMin;
            float radiusMax = m1 ? M1A2Config.WheelRadiusMax : M3A3Config.WheelRadiusMax;
            float susp = m1 ? M1A2Config.WheelSuspensionDistance : M3A3Config.WheelSuspensionDistance;
            float mass = m1 ? M1A2Config.WheelMass : M3A3Config.WheelMass;
            float spring = m1 ? M1A2Config.WheelSpring : M3A3Config.WheelSpring;
            float damper = m1 ? M1A2Config.WheelDamper : M3A3Config.WheelDamper;
            float target = m1 ? M1A2Config.WheelSpringTarget : M3A3Config.WheelSpringTarget;
            float lift = m1 ? M1A2Config.WheelVerticalLift : M3A3Config.WheelVerticalLift;
            float inset = m1 ? M1A2Config.TrackContactInset : M3A3Config.TrackContactInset;
            string label = m1 ? "m1a2" : "m3a3";

            // Detection yields exactly perSide stations for each side that has a track mesh. One
            // missing side leaves the count short, and that triggers the hull fallback below.
            var stations = BuildTrackStations(root, visualRoot, names, perSide, radiusMin, radiusMax, inset);
            if (stations.Count < perSide * 2)
            {
                Plugin.Log.LogWarning($"{label}: track detect got {stations.Count}, using hull fallback.");
                stations = BuildHullStations(root, visualRoot, perSide, radiusMin, radiusMax);
            }

            var wheels = new System.Collections.Generic.List<WheelCollider>(stations.Count);
            var hubs = new System.Collections.Generic.List<Transform>(stations.Count);
            var steer = new System.Collections.Generic.List<bool>(stations.Count);
            float radiusSum = 0f;

            for (int i = 0; i < stations.Count; i++)
            {
                TrackStation st = stations[i];
                var jnt = new GameObject($"{label}_track_{(st.left ? "L" : "R")}{i}_jnt");
                Transform hub = jnt.transform;
                // The hub is parented without keeping its world position and then placed from the
                // root-local station. It faces the root's forward and up, so its axes match the
                // root.
                hub.SetParent(root, false);
                hub.position = root.TransformPoint(st.local);
                hub.rotation = Quaternion.LookRotation(root.forward, root.up);

                var wcGo = new GameObject("WC_" + jnt.name);
                wcGo.transform.SetParent(root, false);
                // This local rotation equals the hub's rotation relative to the root, so the
                // collider starts aligned with its hub before the alignment call.
                wcGo.transform.localRotation = Quaternion.Inverse(root.rotation) * hub.rotation;
                CougarVehicleSetup.AlignWheelColliderToBone(wcGo.transform, hub, root);

                var wc = wcGo.AddComponent<WheelCollider>();
                ApplyTrackPhysics(wc, st.radius, susp, mass, spring, damper, target);
                // localPosition is assigned after the alignment call, so any position that call
                // left is replaced. The final height is the station height raised by lift plus 2%
                // of the radius. For example, lift 0.1 and radius 0.5 give 0.11 above the station.
                wcGo.transform.localPosition = st.local + Vector3.up * (lift + st.radius * 0.02f);

                wheels.Add(wc);
                hubs.Add(hub);
                // Only stations ahead of the root's local origin on z are flagged as steering.
                steer.Add(st.local.z > 0f);
                radiusSum += st.radius;

                Plugin.Log.LogInfo($"{label} track WC '{jnt.name}' local={st.local} r={st.radius:F3} left={st.left}");
            }

            TrackRoadWheels.Bind(root, visualRoot, vehicleId);
            BindTrackScroll(root, visualRoot, names, vehicleId);
            // When no collider was made, 0.4 is returned as the average radius so callers never
            // divide by zero.
            float avg = wheels.Count > 0 ? radiusSum / wheels.Count : 0.4f;
            return (wheels.ToArray(), hubs.ToArray(), steer.ToArray(), avg);
        }

        /// <summary>
        /// Sizes the main body box and two end caps from the spread of wheel-collider positions in
        /// root space. All three boxes share the low-friction hull material.
        /// </summary>
        internal static void ApplyBodyColliders(Transform root, BoxCollider body, BoxCollider hood, BoxCollider trunk,
            WheelCollider[] wheels, Transform visualRoot, string vehicleId)
        {
            bool m1 = M1A2Config.IsM1A2(vehicleId);
            float widthMul = m1 ? M1A2Config.BodyWidthFromTrack : M3A3Config.BodyWidthFromTrack;
            float lengthMul = m1 ? M1A2Config.BodyLengthFromWheelbase : M3A3Config.BodyLengthFromWheelbase;
            float baseOffset = m1 ? M1A2Config.BodyColliderBottomClearance : M3A3Config.BodyColliderBottomClearance;
            float bodyHeight = m1 ? M1A2Config.CabinColliderHeight : M3A3Config.CabinColliderHeight;
            float endCapLengthRatio = m1 ? M1A2Config.EndCapLengthScale : M3A3Config.EndCapLengthScale;
            float endCapOffsetRatio = m1 ? M1A2Config.EndCapOffsetScale : M3A3Config.EndCapOffsetScale;
            float capRatio = m1 ? M1A2Config.EndCapWidthScale : M3A3Config.EndCapWidthScale;
            string label = m1 ? "M1A2 Abrams" : "M3A3 Bradley";

            body.sharedMaterial = HullSkidMaterial;
            hood.sharedMaterial = HullSkidMaterial;
            trunk.sharedMaterial = HullSkidMaterial;

            float minX = float.MaxValue;
            float maxX = float.MinValue;
            float minZ = float.MaxValue;
            float maxZ = float.MinValue;
            float baseSum = 0f;
            int trackCount = 0;

            // Builds the root-local x/z extents and the summed height of every non-null wheel
            // collider.
            if (wheels != null)
            {
                foreach (WheelCollider wc in wheels)
                {
                    if (wc == null)
                    {
                        continue;
                    }

                    Vector3 lp = root.InverseTransformPoint(wc.transform.position);
                    minX = Mathf.Min(minX, lp.x);
                    maxX = Mathf.Max(maxX, lp.x);
                    minZ = Mathf.Min(minZ, lp.z);
                    maxZ = Mathf.Max(maxZ, lp.z);
                    baseSum += lp.y;
                    trackCount++;
                }
            }

            // With fewer than two usable wheels, there is no track spread to measure. The boxes
            // are then derived from the visual's world renderer bounds: the body gets 55% of the
            // width, half the height capped at 2.2, and 72% of the length. The hood and trunk are
            // shifted ±35% of the body length and are the same size.
            if (trackCount < 2)
            {
                Bounds vis = Encapsulate(visualRoot);
                body.center = root.InverseTransformPoint(vis.center);
                body.size = new Vector3(vis.size.x * 0.55f, Mathf.Min(vis.size.y * 0.5f, 2.2f), vis.size.z * 0.72f);
                hood.center = body.center + Vector3.forward * body.size.z * 0.35f;
                hood.size = new Vector3(body.size.x * 0.92f, body.size.y * 0.85f, body.size.z * 0.32f);
                trunk.center = body.center - Vector3.forward * body.size.z * 0.35f;
                trunk.size = hood.size;
                return;
            }

            // These floors stop a degenerate box when all wheels fall on one line. For example, if
            // every wheel sits on one side, the width of 0 becomes 0.8.
            float trackWidth = Mathf.Max(0.8f, maxX - minX);
            float wheelBase = Mathf.Max(1.4f, maxZ - minZ);
            float centerX = (minX + maxX) * 0.5f;
            float centerZ = (minZ + maxZ) * 0.5f;
            float baseY = baseSum / trackCount;

            // Width and length scale the measured span. For example, wheels spanning x −1.5 to 1.5
            // with a multiplier of 1.2 give a body 3.6 wide.
            float bodyWidth = trackWidth * widthMul;
            float bodyLength = wheelBase * lengthMul;
            // The hull bottom sits baseOffset above the mean wheel-collider height, and the box
            // centre is half the body height above that.
            float hullBottomY = baseY + baseOffset;
            float bodyCenterY = hullBottomY + bodyHeight * 0.5f;

            body.center = new Vector3(centerX, bodyCenterY, centerZ);
            body.size = new Vector3(bodyWidth, bodyHeight, bodyLength);

            float capLength = bodyLength * endCapLengthRatio;
            // The hood moves forward and the trunk backward by half of length × offset ratio. For
            // example, a length of 6 with a ratio of 0.5 shifts each by 1.5.
            float hoodShift = bodyLength * endCapOffsetRatio * 0.5f;
            float capH = bodyHeight * 0.46f;
            // The caps are 46% of the body height, and their bottom is 40% up the body. They
            // therefore span 40% to 86% of the body height, inside its upper part.
            float capY = hullBottomY + bodyHeight * 0.4f + capH * 0.5f;

            hood.center = new Vector3(centerX, capY, centerZ + hoodShift);
            hood.size = new Vector3(bodyWidth * capRatio, capH, capLength);

            trunk.center = new Vector3(centerX, capY, centerZ - hoodShift);
            trunk.size = new Vector3(bodyWidth * capRatio, capH, capLength);

            Plugin.Log.LogInfo($"{label} colliders from tracks: body={body.size} center={body.center} track={trackWidth:F2} base={wheelBase:F2}");
        }

        /// <summary>
        /// Repeats the main-box calculation of ApplyBodyColliders and returns it as world bounds,
        /// so the two methods must change together. With fewer than two wheels, it returns the
        /// visual's renderer bounds instead.
        /// </summary>
        internal static Bounds GetCabinWorldBounds(Transform root, WheelCollider[] wheels, Transform visualRoot, string vehicleId)
        {
            bool m1 = M1A2Config.IsM1A2(vehicleId);
            float widthMul = m1 ? M1A2Config.BodyWidthFromTrack : M3A3Config.BodyWidthFromTrack;
            float lengthMul = m1 ? M1A2Config.BodyLengthFromWheelbase : M3A3Config.BodyLengthFromWheelbase;
            float baseOffset = m1 ? M1A2Config.BodyColliderBottomClearance : M3A3Config.BodyColliderBottomClearance;
            float bodyHeight = m1 ? M1A2Config.CabinColliderHeight : M3A3Config.CabinColliderHeight;

            float minX = float.MaxValue;
            float maxX = float.MinValue;
            float minZ = float.MaxValue;
            float maxZ = float.MinValue;
            float baseSum = 0f;
            int trackCount = 0;

            if (wheels != null)
            {
                foreach (WheelCollider wc in wheels)
                {
                    if (wc == null)
                    {
                        continue;
                    }

                    Vector3 lp = root.InverseTransformPoint(wc.transform.position);
                    minX = Mathf.Min(minX, lp.x);
                    maxX = Mathf.Max(maxX, lp.x);
                    minZ = Mathf.Min(minZ, lp.z);
                    maxZ = Mathf.Max(maxZ, lp.z);
                    baseSum += lp.y;
                    trackCount++;
                }
            }

            if (trackCount < 2)
            {
                return Encapsulate(visualRoot);
            }

            float trackWidth = Mathf.Max(0.8f, maxX - minX);
            float wheelBase = Mathf.Max(1.4f, maxZ - minZ);
            var localCenter = new Vector3(
                (minX + maxX) * 0.5f,
                baseSum / trackCount + baseOffset + bodyHeight * 0.5f,
                (minZ + maxZ) * 0.5f);
            Vector3 worldCenter = root.TransformPoint(localCenter);
            Vector3 size = HumveeVisualUtil.WorldSize(root, new Vector3(
                trackWidth * widthMul,
                bodyHeight,
                wheelBase * lengthMul));
            return new Bounds(worldCenter, size);
        }

        /// <summary>
        /// Returns a root-local centre of mass. x is always 0 and z comes from config. y is the
        /// mean wheel-collider height plus a lift. For example, wheels at y 0.3 and 0.5 with a lift
        /// of 0.6 give y 1.0. With a null root or no usable wheels, a fixed config y is used
        /// instead.
        /// </summary>
        internal static Vector3 ComputeCenterOfMass(Transform root, WheelCollider[] wheels, string vehicleId)
        {
            bool m1 = M1A2Config.IsM1A2(vehicleId);
            float lift = m1 ? M1A2Config.CenterOfMassAboveHub : M3A3Config.CenterOfMassAboveHub;
            float forward = m1 ? M1A2Config.CenterOfMassZ : M3A3Config.CenterOfMassZ;
            float fallbackY = m1 ? M1A2Config.CenterOfMassY : M3A3Config.CenterOfMassY;

            float bottomY = 0f;
            int count = 0;
            if (root != null && wheels != null)
            {
                foreach (WheelCollider wc in wheels)
                {
                    if (wc == null)
                    {
                        continue;
                    }

                    bottomY += root.InverseTransformPoint(wc.transform.position).y;
                    count++;
                }
            }

            if (count == 0)
            {
                return new Vector3(0f, fallbackY, forward);
            }

            bottomY /= count;
            return new Vector3(0f, bottomY + lift, forward);
        }

        /// <summary>
        /// Copies per-vehicle drive constants into a Tuning value. Only the second branch sets the
        /// low-end power fields, so the first vehicle keeps whatever defaults Tuning gives them.
        /// </summary>
        internal static TrackDrive.Tuning GetTrackTuning(string vehicleId)
        {
            if (M1A2Config.IsM1A2(vehicleId))
            {
                return new TrackDrive.Tuning
                {
                    PowerPerKg = M1A2Config.TrackPowerPerKg,
                    TractionCoef = M1A2Config.TrackTractionCoef,
                    GripLong = M1A2Config.TrackGripLong,
                    GripLat = M1A2Config.TrackGripLat,
                    SlipVel = M1A2Config.TrackSlipVel,
                    RollingResistance = M1A2Config.TrackRollingResistance,
                    PivotYawRate = M1A2Config.TrackPivotYawRate,
                    MaxLatAccel = M1A2Config.TrackMaxLatAccel,
                    SteerResponse = M1A2Config.TrackSteerResponse,
                    BeltAccel = M1A2Config.TrackBeltAccel,
                    CoastDecel = M1A2Config.TrackCoastDecel,
                    ReverseDecel = M1A2Config.TrackReverseDecel,
                    BrakeDecel = M1A2Config.TrackBrakeDecel,
                    HullAngularDamping = M1A2Config.TrackHullAngularDamping,
                    MaxSpeedMs = M1A2Config.MaxSpeedMs,
                    MaxReverseMs = M1A2Config.MaxReverseMs,
                    ReverseSteerLikeCar = false
                };
            }

            return new TrackDrive.Tuning
            {
                PowerPerKg = M3A3Config.TrackPowerPerKg,
                TractionCoef = M3A3Config.TrackTractionCoef,
                GripLong = M3A3Config.TrackGripLong,
                GripLat = M3A3Config.TrackGripLat,
                SlipVel = M3A3Config.TrackSlipVel,
                RollingResistance = M3A3Config.TrackRollingResistance,
                PivotYawRate = M3A3Config.TrackPivotYawRate,
                MaxLatAccel = M3A3Config.TrackMaxLatAccel,
                SteerResponse = M3A3Config.TrackSteerResponse,
                BeltAccel = M3A3Config.TrackBeltAccel,
                CoastDecel = M3A3Config.TrackCoastDecel,
                ReverseDecel = M3A3Config.TrackReverseDecel,
                BrakeDecel = M3A3Config.TrackBrakeDecel,
                HullAngularDamping = M3A3Config.TrackHullAngularDamping,
                MaxSpeedMs = M3A3Config.MaxSpeedMs,
                MaxReverseMs = M3A3Config.MaxReverseMs,
                ReverseSteerLikeCar = false,
                LowEndUntilMs = 5.555556f,
                LowEndPowerMult = M3A3Config.TrackLowEndPowerMult
            };
        }

        /// <summary>
        /// Returns early for a null or kinematic body or a null wheel array. Damping and
        /// self-righting use ForceMode.Acceleration, so their effect does not depend on mass.
        /// </summary>
        internal static void ApplyAntiRoll(Rigidbody rb, WheelCollider[] wheels, string vehicleId)
        {
            if (rb == null || rb.isKinematic || wheels == null)
            {
                return;
            }

            bool m1 = M1A2Config.IsM1A2(vehicleId);
            float rollDamp = m1 ? M1A2Config.RollDamping : M3A3Config.RollDamping;
            float pitchDamp = m1 ? M1A2Config.PitchDamping : M3A3Config.PitchDamping;
            float selfRight = m1 ? M1A2Config.StayUprightAccel : M3A3Config.StayUprightAccel;
            float antiRollStrength = m1 ? M1A2Config.AntiRollForce : M3A3Config.AntiRollForce;

            Vector3 avLocal = rb.transform.InverseTransformDirection(rb.angularVelocity);
            // Works in body space so that only pitch (x) and roll (z) spin are opposed. Yaw spin
            // is left free for steering.
            rb.AddRelativeTorque(new Vector3(-avLocal.x * pitchDamp, 0f, -avLocal.z * rollDamp), ForceMode.Acceleration);

            float tilt = Vector3.Angle(rb.transform.up, Vector3.up);
            // Self-righting acts only between 16° and 100° of tilt. Its strength ramps linearly
            // from 0 at 16° to full at 55° and holds to 100°; for example, 35.5° gives half
            // strength. Past 100° no righting torque is added.
            if (tilt > 16f && tilt < 100f)
            {
                Vector3 uprightAxis = Vector3.Cross(rb.transform.up, Vector3.up);
                // Avoids normalising a zero axis when the body's up is parallel to world up.
                if (uprightAxis.sqrMagnitude > 0.000001f)
                {
                    float strength = Mathf.InverseLerp(16f, 55f, tilt) * selfRight;
                    rb.AddTorque(uprightAxis.normalized * strength, ForceMode.Acceleration);
                }
            }

            // Groups wheels into axles by body-local z. A wheel joins the first group whose first
            // member's z is within 0.42; otherwise it starts a new group keyed on its own z.
            var axleGroups = new System.Collections.Generic.List<System.Collections.Generic.List<WheelCollider>>(6);
            var axleZ = new System.Collections.Generic.List<float>(6);
            for (int i = 0; i < wheels.Length; i++)
            {
                WheelCollider wc = wheels[i];
                if (wc == null)
                {
                    continue;
                }

                float z = rb.transform.InverseTransformPoint(wc.transform.position).z;
                int idx = -1;
                for (int g = 0; g < axleZ.Count; g++)
                {
                    if (Mathf.Abs(axleZ[g] - z) < 0.42f)
                    {
                        idx = g;
                        break;
                    }
                }

                if (idx < 0)
                {
                    axleZ.Add(z);
                    axleGroups.Add(new System.Collections.Generic.List<WheelCollider> { wc });
                }
                else
                {
                    axleGroups[idx].Add(wc);
                }
            }

            for (int a = 0; a < axleGroups.Count; a++)
            {
                WheelCollider left = null;
                WheelCollider right = null;
                // Keeps the last wheel found on each side of x = 0. Groups lacking either side are
                // skipped, and only one left/right pair per group receives force.
                foreach (WheelCollider wc in axleGroups[a])
                {
                    float x = rb.transform.InverseTransformPoint(wc.transform.position).x;
                    if (x < 0f)
                    {
                        left = wc;
                    }
                    else
                    {
                        right = wc;
                    }
                }

                if (left == null || right == null)
                {
                    continue;
                }

                // Travel is 1 for a wheel in the air. diff grows when the left side is more
                // extended than the right: the left wheel is then pushed down its up axis and the
                // right one up, which levels the hull. Force is applied only at grounded wheels.
                float compL = SuspensionTravel01(left, out bool gl);
                float compR = SuspensionTravel01(right, out bool gr);
                float diff = (compL - compR) * antiRollStrength;
                if (gl)
                {
                    rb.AddForceAtPosition(left.transform.up * -diff, left.transform.position);
                }

                if (gr)
                {
                    rb.AddForceAtPosition(right.transform.up * diff, right.transform.position);
                }
            }
        }

        /// <summary>
        /// Returns how far the contact lies below the fully compressed position, as a fraction of
        /// suspension distance: 0 is fully compressed and 1 is fully extended or airborne. For
        /// example, a hit 0.7 below the collider with radius 0.5 and suspension 0.4 gives 0.2 / 0.4
        /// = 0.5. The divisor is floored at 0.05.
        /// </summary>
        internal static float SuspensionTravel01(WheelCollider wc, out bool grounded)
        {
            grounded = wc.GetGroundHit(out WheelHit hit);
            if (!grounded)
            {
                return 1f;
            }

            Vector3 lp = wc.transform.InverseTransformPoint(hit.point);
            float dist = -lp.y - wc.radius;
            return Mathf.Clamp01(dist / Mathf.Max(0.05f, wc.suspensionDistance));
        }

        internal static void SnapToGround(Transform root, WheelCollider[] wheels, Transform visualRoot,
            Transform[] hubs, string vehicleId)
        {
            float groundClear = M1A2Config.IsM1A2(vehicleId) ? M1A2Config.SpawnGroundOffset : M3A3Config.SpawnGroundOffset;
            string label = M1A2Config.IsM1A2(vehicleId) ? "M1A2 Abrams" : "M3A3 Bradley";

            // Levels the root while keeping its yaw. This happens even when the raycast below then
            // misses.
            float yaw = root.eulerAngles.y;
            root.rotation = Quaternion.Euler(0f, yaw, 0f);
            // Every collider under the root, including inactive ones, is disabled during the cast
            // so the ray cannot hit the vehicle itself. Each collider's previous enabled state is
            // then restored.
            var cols = root.GetComponentsInChildren<Collider>(true);
            var wasEnabled = new bool[cols.Length];
            for (int i = 0; i < cols.Length; i++)
            {
                wasEnabled[i] = cols[i] != null && cols[i].enabled;
                if (cols[i] != null)
                {
                    cols[i].enabled = false;
                }
            }

            // The ray starts 20 above the root and reaches 80, so it finds ground between 20 above
            // and 60 below the root, on all layers, ignoring triggers.
            bool hit = Physics.Raycast(root.position + Vector3.up * 20f, Vector3.down, out RaycastHit groundHit, 80f, ~0,
                QueryTriggerInteraction.Ignore);
            for (int i = 0; i < cols.Length; i++)
            {
                if (cols[i] != null)
                {
                    cols[i].enabled = wasEnabled[i];
                }
            }

            if (!hit)
            {
                return;
            }

            // Finds the lowest world point of the rig. It first tries each hub minus its wheel
            // radius, then each wheel transform minus radius and a track clearance, then the
            // visual's renderer bottom, then the root's own y. A value above 1e8 means the earlier
            // source found nothing.
            float minBottom = float.MaxValue;
            float trackClear = M1A2Config.IsM1A2(vehicleId) ? 0.1f : 0.09f;
            if (hubs != null && wheels != null)
            {
                int nh = Mathf.Min(hubs.Length, wheels.Length);
                for (int i = 0; i < nh; i++)
                {
                    if (hubs[i] == null || wheels[i] == null)
                    {
                        continue;
                    }

                    minBottom = Mathf.Min(minBottom, hubs[i].position.y - wheels[i].radius);
                }
            }

            if (minBottom > 1e8f && wheels != null)
            {
                foreach (WheelCollider wc in wheels)
                {
                    if (wc != null)
                    {
                        minBottom = Mathf.Min(minBottom, wc.transform.position.y - wc.radius - trackClear);
                    }
                }
            }

            if (minBottom > 1e8f && visualRoot != null)
            {
                minBottom = Encapsulate(visualRoot).min.y;
            }

            if (minBottom > 1e8f)
            {
                minBottom = root.position.y;
            }

            Vector3 p = root.position;
            // Lifts or lowers the root so the lowest point lands groundClear above the hit. For
            // example, ground 2.0, bottom 1.5 and clearance 0.05 move the root up by 0.55.
            p.y += (groundHit.point.y - minBottom) + groundClear;
            root.position = p;
            // Pushes the new pose to the physics scene so raycasts and contacts made after this
            // see it at once.
            Physics.SyncTransforms();
            Plugin.Log.LogInfo($"{label} SnapToGround y={p.y:F2} ground={groundHit.point.y:F2} bottom={minBottom:F2}");
        }

        /// <summary>
        /// Returns seat positions in root-local space, in the order driver, commander, passenger,
        /// then any extra seats. Returns false only for a null root. Extents come from the renderer
        /// bounds of the visual, or of the root when the visual is null.
        /// </summary>
        internal static bool TryGetSeatLocals(Transform vehicleRoot, Transform visual, string vehicleId,
            out Vector3[] locals)
        {
            locals = null;
            if (vehicleRoot == null)
            {
                return false;
            }

            Transform src = visual != null ? visual : vehicleRoot;
            Bounds b = Encapsulate(src);
            Vector3 min = vehicleRoot.InverseTransformPoint(b.min);
            Vector3 max = vehicleRoot.InverseTransformPoint(b.max);
            Vector3 center = vehicleRoot.InverseTransformPoint(b.center);

            bool m1 = M1A2Config.IsM1A2(vehicleId);
            float deckRatio = m1 ? M1A2Config.SeatHeightFromBottom : M3A3Config.SeatHeightFromBottom;
            int extraSeats = m1 ? M1A2Config.ExtraPassengerSeats : M3A3Config.ExtraPassengerSeats;
            string turretName = m1 ? "Object_5" : "Object_17";

            // Seat height is the bottom plus the height (floored at 0.45) times a deck ratio. For
            // example, a bottom of 0 and a top of 3 with a ratio of 0.4 give 1.2.
            float seatY = min.y + Mathf.Max(0.45f, max.y - min.y) * deckRatio;
            float halfX = Mathf.Max(0.4f, (max.x - min.x) * 0.5f);
            float halfZ = Mathf.Max(0.6f, (max.z - min.z) * 0.5f);
            // The default driver sits 32% of the half-width toward negative x and 12% of the
            // half-length forward of the centre.
            var driver = new Vector3(center.x - halfX * 0.32f, seatY, center.z + halfZ * 0.12f);

            float cabinBackZ = min.z;
            float hullCenterX = center.x;
            float hullHalfWidth = halfX;
            float hullLength = halfZ * 2f;
            Vector3 hullMin = Vector3.zero;
            Vector3 hullMax = Vector3.zero;
            // Only the second vehicle tries the hull-collider union. When it succeeds, the driver,
            // the stern reference and the extra seats all use the hull extents instead of the
            // renderer bounds.
            bool useHullMetrics = !m1 && ArmorHullColliders.TryUnion(vehicleRoot, src, M3A3Config.HullColliderObjects,
                out hullMin, out hullMax);
            if (useHullMetrics)
            {
                cabinBackZ = hullMin.z;
                hullCenterX = (hullMin.x + hullMax.x) * 0.5f;
                hullHalfWidth = Mathf.Max(0.4f, (hullMax.x - hullMin.x) * 0.5f);
                hullLength = Mathf.Max(1.4f, hullMax.z - hullMin.z);
                driver = new Vector3(hullCenterX - hullHalfWidth * M3A3Config.DriverSeatSideFrac, seatY, hullMax.z - hullLength * M3A3Config.DriverSeatFromNoseFrac);
            }

            // The commander sits 0.22 above the turret mesh centre when that child is found.
            // Otherwise the seat is 0.7 above seat height, near the centre.
            Transform turret = FindChildByName(src, turretName);
            Vector3 commander;
            if (turret != null)
            {
                commander = vehicleRoot.InverseTransformPoint(GetMeshCenter(turret));
                commander.y += 0.22f;
            }
            else
            {
                commander = new Vector3(center.x, seatY + 0.7f, center.z + halfZ * 0.02f);
            }

            Vector3 passenger = commander +
                                new Vector3((m1 ? 1f : 1f) * halfX * 0.18f, 0.08f, -0.18f);

            var list = new System.Collections.Generic.List<Vector3> { driver, commander, passenger };
            // Extra seats alternate sides starting with −1. In hull mode, the first extra mirrors
            // the driver across the hull centre at the driver's z, and later extras go at a fixed
            // fraction from the stern. Otherwise, seats come in pairs stepping back with integer
            // division: i = 0 and 1 sit 22% of the half-length behind the centre, i = 2 and 3 sit
            // 50%.
            for (int i = 0; i < extraSeats; i++)
            {
                float side = i % 2 == 0 ? -1f : 1f;
                if (useHullMetrics)
                {
                    if (i == 0)
                    {
                        list.Add(new Vector3(hullCenterX - side * hullHalfWidth * 0.4f, seatY, driver.z));
                    }
                    else
                    {
                        list.Add(new Vector3(hullCenterX, seatY, cabinBackZ + hullLength * M3A3Config.PassengerSeatFromSternFrac));
                    }
                }
                else
                {
                    float backT = 0.22f + (i / 2) * 0.28f;
                    list.Add(new Vector3(center.x + side * halfX * 0.28f, seatY, center.z - halfZ * backT));
                }
            }

            locals = list.ToArray();
            return true;
        }

        /// <summary>
        /// Depth-first, pre-order, case-insensitive search that includes the root itself. The first
        /// match wins, and null or empty input returns null.
        /// </summary>
        internal static Transform FindChildByName(Transform root, string name)
        {
            if (root == null || string.IsNullOrEmpty(name))
            {
                return null;
            }

            if (string.Equals(root.name, name, System.StringComparison.OrdinalIgnoreCase))
            {
                return root;
            }

            for (int i = 0; i < root.childCount; i++)
            {
                Transform found = FindChildByName(root.GetChild(i), name);
                if (found != null)
                {
                    return found;
                }
            }

            return null;
        }

        /// <summary>
        /// Uses the world bounds centre of the first renderer on or under t, including inactive
        /// ones. It falls back to t's position, or to zero when t is null.
        /// </summary>
        internal static Vector3 GetMeshCenter(Transform t)
        {
            var r = t != null ? t.GetComponentInChildren<Renderer>(true) : null;
            return r != null ? r.bounds.center : (t != null ? t.position : Vector3.zero);
        }

        /// <summary>
        /// One wheel-collider placement: its root-local centre, its radius, and which side it
        /// belongs to.
        /// </summary>
        private struct TrackStation
        {
            internal Vector3 local;
            internal float radius;
            internal float trackWidth;
            internal bool left;
        }

        /// <summary>
        /// For each side of the root (split at local x = 0), picks the named mesh with the largest
        /// world z × y bounds area, so a tall, long belt beats small parts. A name resolving to an
        /// already-seen transform is skipped. A side with no match gets no stations.
        /// </summary>
        private static System.Collections.Generic.List<TrackStation> BuildTrackStations(Transform root, Transform visual,
            string[] names, int perSide, float rMin, float rMax, float inset)
        {
            Transform left = null;
            Transform right = null;
            float bestLeft = -1f;
            float bestRight = -1f;

            var used = new System.Collections.Generic.HashSet<Transform>();
            foreach (string name in names)
            {
                Transform t = FindChildByName(visual, name);
                if (t == null || !used.Add(t))
                {
                    continue;
                }

                Bounds b = Encapsulate(t);
                Vector3 center = root.InverseTransformPoint(b.center);
                float footprint = Mathf.Abs(b.size.z) * Mathf.Abs(b.size.y);
                if (center.x < 0f)
                {
                    if (footprint > bestLeft)
                    {
                        bestLeft = footprint;
                        left = t;
                    }
                }
                else if (footprint > bestRight)
                {
                    bestRight = footprint;
                    right = t;
                }
            }

            var list = new System.Collections.Generic.List<TrackStation>(perSide * 2);
            AddSideStations(list, root, left, true, perSide, rMin, rMax, inset);
            AddSideStations(list, root, right, false, perSide, rMin, rMax, inset);
            return list;
        }

        private static void AddSideStations(System.Collections.Generic.List<TrackStation> list, Transform root,
            Transform track, bool left, int perSide, float rMin, float rMax, float inset)
        {
            if (track == null || perSide < 1)
            {
                return;
            }

            // Uses the track's root-local mesh bounds, so a rotated root still yields a length
            // along its own z.
            Bounds lb = LocalBounds(root, track);
            Vector3 min = lb.min;
            Vector3 max = lb.max;
            float xCenter = (min.x + max.x) * 0.5f;
            float zMin = Mathf.Min(min.z, max.z);
            float zMax = Mathf.Max(min.z, max.z);
            float len = Mathf.Max(0.8f, zMax - zMin);
            // Trims each end by len × inset, clamped to at least 0.35 and at most 28% of the
            // length. For example, length 8 with an inset of 0.1 trims 0.8 from each end.
            float pad = Mathf.Clamp(len * inset, 0.35f, len * 0.28f);
            zMin += pad;
            zMax -= pad;

            // The radius is 22% of the track height within the config range; for example, a
            // 1.2-high track gives 0.264. The centre sits one radius above the track bottom so the
            // wheel touches it.
            float radius = Mathf.Clamp(Mathf.Abs(max.y - min.y) * 0.22f, rMin, rMax);
            float yCenter = Mathf.Min(min.y, max.y) + radius;
            float width = Mathf.Max(0.18f, Mathf.Abs(max.x - min.x));

            for (int i = 0; i < perSide; i++)
            {
                // Spreads stations evenly from end to end. For example, 4 per side gives t = 0,
                // 1/3, 2/3 and 1; a single station goes in the middle.
                float t = perSide == 1 ? 0.5f : (float)i / (perSide - 1);
                list.Add(new TrackStation
                {
                    local = new Vector3(xCenter, yCenter, Mathf.Lerp(zMin, zMax, t)),
                    radius = radius,
                    trackWidth = width,
                    left = left
                });
            }
        }

        /// <summary>
        /// The fallback used when track meshes are not found. It places two rows at ±38% of the
        /// visual width (at least 0.6), 0.6 in from each end, with a radius of 12% of the height.
        /// Left (negative x) stations are added first, matching the detected order.
        /// </summary>
        private static System.Collections.Generic.List<TrackStation> BuildHullStations(Transform root, Transform visual,
            int perSide, float rMin, float rMax)
        {
            Bounds vb = Encapsulate(visual);
            Vector3 min = root.InverseTransformPoint(vb.min);
            Vector3 max = root.InverseTransformPoint(vb.max);
            float xSpan = Mathf.Max(0.6f, (max.x - min.x) * 0.38f);
            float zMin = min.z + 0.6f;
            float zMax = max.z - 0.6f;
            float radius = Mathf.Clamp((max.y - min.y) * 0.12f, rMin, rMax);
            float yCenter = min.y + radius;
            var list = new System.Collections.Generic.List<TrackStation>(perSide * 2);
            for (int side = 0; side < 2; side++)
            {
                float x = side == 0 ? -xSpan : xSpan;
                for (int i = 0; i < perSide; i++)
                {
                    float t = perSide == 1 ? 0.5f : (float)i / (perSide - 1);
                    list.Add(new TrackStation
                    {
                        local = new Vector3(x, yCenter, Mathf.Lerp(zMin, zMax, t)),
                        radius = radius,
                        trackWidth = 0.42f,
                        left = side == 0
                    });
                }
            }

            return list;
        }

        /// <summary>
        /// Sets both friction stiffnesses to zero, so these colliders give suspension support but
        /// no friction force of their own. The suspension and friction values are structs, so each
        /// is read, changed and assigned back.
        /// </summary>
        private static void ApplyTrackPhysics(WheelCollider wc, float radius, float susp, float mass, float spring,
            float damper, float target)
        {
            wc.radius = radius;
            wc.suspensionDistance = susp;
            wc.wheelDampingRate = 1.5f;
            wc.mass = mass;
            JointSpring s = wc.suspensionSpring;
            s.spring = spring;
            s.damper = damper;
            s.targetPosition = target;
            wc.suspensionSpring = s;
            WheelFrictionCurve ff = wc.forwardFriction;
            ff.stiffness = 0f;
            wc.forwardFriction = ff;
            WheelFrictionCurve fs = wc.sidewaysFriction;
            fs.stiffness = 0f;
            wc.sidewaysFriction = fs;
        }

        /// <summary>
        /// Scales the whole visual uniformly so its longest horizontal world extent equals the
        /// target. It is skipped for meshes under 0.5 long or when already within 2%. For example,
        /// 9.0 fitted to 7.9 multiplies the scale by about 0.878.
        /// </summary>
        private static void FitToTargetLength(Transform visual, float target, string label)
        {
            Bounds b = Encapsulate(visual);
            float meshLen = Mathf.Max(b.size.x, b.size.z);
            if (meshLen < 0.5f)
            {
                return;
            }

            float ratio = target / meshLen;
            if (Mathf.Abs(ratio - 1f) < 0.02f)
            {
                return;
            }

            visual.localScale *= ratio;
            Physics.SyncTransforms();
            Plugin.Log.LogInfo($"{label} fit length {meshLen:F2} → {target:F2}");
        }

        /// <summary>
        /// Chooses a horizontal heading from the visual's forward, then from its negative up, then
        /// world forward. It looks along that heading and pitches −90° about local x. Two
        /// corrections may follow: a 180° yaw when the turret test reports the nose backwards, and
        /// a 180° roll about the heading when the named track meshes average more than 0.08 above
        /// the bounds centre.
        /// </summary>
        private static void OrientDriveAxes(Transform visual, string turretName)
        {
            Vector3 fwd = Vector3.ProjectOnPlane(visual.forward, Vector3.up);
            if (fwd.sqrMagnitude < 0.0001f)
            {
                fwd = Vector3.ProjectOnPlane(-visual.up, Vector3.up);
            }

            if (fwd.sqrMagnitude < 0.0001f)
            {
                fwd = Vector3.forward;
            }

            fwd.Normalize();
            Quaternion baseRot = Quaternion.LookRotation(fwd, Vector3.up);
            visual.rotation = baseRot * Quaternion.Euler(-90f, 0f, 0f);
            Physics.SyncTransforms();

            float nose = NoseAlongSpawn(visual, fwd, turretName);
            if (nose < 0f)
            {
                visual.rotation = Quaternion.AngleAxis(180f, Vector3.up) * visual.rotation;
                Physics.SyncTransforms();
            }

            Bounds b = Encapsulate(visual);
            if (TryAverageTrackWorldY(visual, out float trackY) && trackY > b.center.y + 0.08f)
            {
                visual.rotation = Quaternion.AngleAxis(180f, fwd) * visual.rotation;
                Physics.SyncTransforms();
            }
        }

        /// <summary>
        /// Positive when the turret mesh centre lies behind the bounds centre along the heading;
        /// that orientation is kept and a negative result triggers the yaw flip. With no turret
        /// found it returns 1, so no flip happens.
        /// </summary>
        private static float NoseAlongSpawn(Transform visual, Vector3 fwd, string turretName)
        {
            Bounds b = Encapsulate(visual);
            Transform turret = FindChildByName(visual, turretName);
            if (turret != null)
            {
                return -Vector3.Dot(GetMeshCenter(turret) - b.center, fwd);
            }

            return 1f;
        }

        /// <summary>
        /// Averages the world mesh-centre height of whichever listed children exist. Returns false
        /// when none is found.
        /// </summary>
        private static bool TryAverageTrackWorldY(Transform visual, out float y)
        {
            y = 0f;
            int n = 0;
            float sum = 0f;
            foreach (string name in new[] { "Object_3", "Object_8", "Object_6", "Object_21" })
            {
                Transform t = FindChildByName(visual, name);
                if (t == null)
                {
                    continue;
                }

                sum += GetMeshCenter(t).y;
                n++;
            }

            if (n == 0)
            {
                return false;
            }

            y = sum / n;
            return true;
        }

        /// <summary>
        /// Shifts every direct child by the bounds-centre offset, expressed in the visual's local
        /// space, so the renderer bounds centre lands on the visual's pivot. Offsets under 0.1 are
        /// left alone.
        /// </summary>
        private static void RecenterOnAabb(Transform visual)
        {
            Bounds b = Encapsulate(visual);
            Vector3 localCenter = visual.InverseTransformPoint(b.center);
            if (localCenter.sqrMagnitude < 0.01f)
            {
                return;
            }

            for (int i = 0; i < visual.childCount; i++)
            {
                var c = visual.GetChild(i);
                c.localPosition -= localCenter;
            }

            Physics.SyncTransforms();
        }

        private static void BindTrackBeltLoop(Transform vehicle, Transform visual, string[] names, string vehicleId)
        {
            string label = M1A2Config.IsM1A2(vehicleId) ? "M1A2 Abrams" : "M3A3 Bradley";
            foreach (string name in names)
            {
                Transform t = FindChildByName(visual, name);
                if (t == null)
                {
                    continue;
                }

                Bounds b = Encapsulate(t);
                bool left = vehicle.InverseTransformPoint(b.center).x < 0f;
                TrackBeltLoop.TryBind(t, vehicle, left, label);
            }
        }

        /// <summary>
        /// Reuses an existing scroll component or adds one. Renderers under each named track are
        /// split by side relative to the visual. The belt length is the largest world horizontal
        /// extent seen, and never less than 1.
        /// </summary>
        private static void BindTrackScroll(Transform vehicle, Transform visual, string[] names, string vehicleId)
        {
            var scroll = visual.GetComponent<TrackedScroll>();
            if (scroll == null)
            {
                scroll = visual.gameObject.AddComponent<TrackedScroll>();
            }

            var left = new System.Collections.Generic.List<Renderer>();
            var right = new System.Collections.Generic.List<Renderer>();
            float beltLen = 1f;
            string label = M1A2Config.IsM1A2(vehicleId) ? "M1A2 Abrams" : "M3A3 Bradley";

            foreach (string name in names)
            {
                Transform t = FindChildByName(visual, name);
                if (t == null)
                {
                    continue;
                }

                Bounds b = Encapsulate(t);
                beltLen = Mathf.Max(beltLen, Mathf.Max(b.size.z, b.size.x));
                bool isLeft = visual.InverseTransformPoint(b.center).x < 0f;
                foreach (Renderer r in t.GetComponentsInChildren<Renderer>(true))
                {
                    if (r == null)
                    {
                        continue;
                    }

                    if (isLeft)
                    {
                        left.Add(r);
                    }
                    else
                    {
                        right.Add(r);
                    }
                }
            }

            float scrollRepeats = M1A2Config.IsM1A2(vehicleId) ? M1A2Config.TrackScrollRepeats : M3A3Config.TrackScrollRepeats;
            scroll.Bind(left.ToArray(), right.ToArray(), beltLen, scrollRepeats);
            Plugin.Log.LogInfo($"{label} track scroll L={left.Count} R={right.Count} len={beltLen:F2}");
        }

        /// <summary>
        /// Transforms all eight corners of each mesh's own bounds into the given space, which gives
        /// a tighter box than converting a world AABB. With no meshes, it re-centres the world
        /// renderer bounds but keeps their world-axis size.
        /// </summary>
        internal static Bounds LocalBounds(Transform space, Transform t)
        {
            bool first = false;
            Bounds local = default;
            foreach (MeshFilter mf in t.GetComponentsInChildren<MeshFilter>(true))
            {
                if (mf == null || mf.sharedMesh == null)
                {
                    continue;
                }

                Bounds mb = mf.sharedMesh.bounds;
                for (int c = 0; c < 8; c++)
                {
                    // Bits 0, 1 and 2 of c choose the −/+ extent on x, y and z, so c = 0..7 covers
                    // every corner once.
                    Vector3 corner = mb.center + Vector3.Scale(mb.extents,
                        new Vector3((c & 1) == 0 ? -1f : 1f, (c & 2) == 0 ? -1f : 1f, (c & 4) == 0 ? -1f : 1f));
                    Vector3 lp = space.InverseTransformPoint(mf.transform.TransformPoint(corner));
                    if (!first)
                    {
                        local = new Bounds(lp, Vector3.zero);
                        first = true;
                    }
                    else
                    {
                        local.Encapsulate(lp);
                    }
                }
            }

            if (first)
            {
                return local;
            }

            Bounds w = Encapsulate(t);
            return new Bounds(space.InverseTransformPoint(w.center), w.size);
        }

        /// <summary>
        /// Returns the world AABB union of every renderer under root, including inactive ones. With
        /// none, it returns a unit box at the root position, so callers always get usable bounds.
        /// </summary>
        internal static Bounds Encapsulate(Transform root)
        {
            Renderer[] rs = root.GetComponentsInChildren<Renderer>(true);
            if (rs == null || rs.Length == 0)
            {
                return new Bounds(root.position, Vector3.one);
            }

            Bounds b = rs[0].bounds;
            for (int i = 1; i < rs.Length; i++)
            {
                if (rs[i] != null)
                {
                    b.Encapsulate(rs[i].bounds);
                }
            }

            return b;
        }

        /// <summary>
        /// True only when every component is within 0.02 of 1.
        /// </summary>
        private static bool ApproximatelyOne(Vector3 v)
        {
            return Mathf.Abs(v.x - 1f) < 0.02f && Mathf.Abs(v.y - 1f) < 0.02f && Mathf.Abs(v.z - 1f) < 0.02f;
        }
    }
}
