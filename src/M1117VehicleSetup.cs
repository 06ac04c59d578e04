/*
 * Prepares an imported vehicle model for driving in Unity. ApplySpawnScale settles the visual's
 * scale and recenters it. It then turns the visual so the long axis of the hub layout runs along
 * its forward direction, with the wheels below the hull and the steer tires ahead, and fits it to
 * a configured length. SetupWheelColliders finds four or more tires (by fixed names, by a name
 * scan, or by making four placeholders), wraps each in a joint transform under the vehicle root
 * and adds a tuned WheelCollider beside it. The collider arrays it returns feed
 * ApplyBodyColliders, GetCabinWorldBounds and SnapToGround, and the seat fallback searches for the
 * joint names it creates. No static state is kept besides a read-only name table; each step reads
 * and writes the transform hierarchy, so it depends on the poses left by the steps before it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace HmmwvMod
{
    internal static class M1117VehicleSetup
    {
        /// <summary>
        /// A null visual is ignored. Recentering runs before orienting, so the rotations pivot
        /// about the center of the drivable bounds. Fitting runs last, so it measures the final
        /// pose.
        /// </summary>
        internal static void ApplySpawnScale(GameObject visual)
        {
            if (visual == null)
            {
                return;
            }

            Vector3 authored = visual.transform.localScale;
            // An authored scale near 1 on the root, with a scaled first child, is read as the
            // child holding the real scale. Example: root (1,1,1) with child (2,2,2) gives
            // authored 2; the child is reset to 1 and the root becomes 2 × SpawnScale.
            if (ApproximatelyOne(authored) && visual.transform.childCount > 0)
            {
                Transform child = visual.transform.GetChild(0);
                Vector3 childScale = child.localScale;
                if (!ApproximatelyOne(childScale) && childScale.x > 0.01f)
                {
                    authored = childScale;
                    child.localScale = Vector3.one;
                }
            }

            // An x scale under 0.01 (collapsed or negative) falls back to 1, so the multiply below
            // cannot produce a zero-sized visual.
            if (authored.x < 0.01f)
            {
                authored = Vector3.one;
            }

            // Taking the largest component makes the scale uniform: (0.9, 1.0, 1.1) becomes 1.1 on
            // every axis, which removes any authored stretch.
            float uniform = Mathf.Max(authored.x, authored.y, authored.z);
            visual.transform.localScale = Vector3.one * (uniform * M1117Config.SpawnScale);
            RecenterOnAabb(visual.transform);
            OrientDriveAxes(visual.transform);
            FitToTargetLength(visual.transform);
            Plugin.Log.LogInfo($"M1117 scale: authored={uniform:F2} × {M1117Config.SpawnScale:F2} → {visual.transform.localScale.x:F3} AABB={Encapsulate(visual.transform).size}");
        }

        /// <summary>Length / track / height from the four hubs; remap to Unity so driver-front is +Z and body is upright.</summary>
        private static void OrientDriveAxes(Transform visual)
        {
            // All four named hubs are needed; without them the visual keeps its current rotation.
            if (!TryHubsVisualLocal(visual, out List<Vector3> hubPositions) || hubPositions.Count < 4)
            {
                return;
            }

            Vector3 min = hubPositions[0];
            Vector3 max = hubPositions[0];
            Vector3 sum = Vector3.zero;
            foreach (Vector3 p in hubPositions)
            {
                min = Vector3.Min(min, p);
                max = Vector3.Max(max, p);
                sum += p;
            }

            // Example: hubs spanning X 2.0, Y 0.05 and Z 3.5 give length = Z (index 2), height = Y
            // (index 1) and track = X (index 0).
            Vector3 span = max - min;
            int iLen = ArgMaxAbs(span);
            int iHt = ArgMinAbs(span);
            // Both indices match only when all three spans are equal; both helpers then return 0.
            // Height takes the next axis so the three indices stay distinct.
            if (iHt == iLen)
            {
                iHt = (iLen + 1) % 3;
            }

            // The indices 0, 1 and 2 sum to 3, so this gives the remaining axis.
            int iTr = 3 - iLen - iHt;

            Vector3 nLen = Axis(iLen);
            Vector3 nHt = Axis(iHt);
            Vector3 nTr = Axis(iTr);
            // Flips the height axis when height × length points against the track axis, which
            // decides which side counts as up. In the example above, Cross(up, forward) is +X,
            // matching track, so nothing flips. A model left upside down is caught by the
            // wheel-height check below.
            if (Vector3.Dot(Vector3.Cross(nHt, nLen), nTr) < 0f)
            {
                nHt = -nHt;
            }

            // LookRotation maps +Z to nLen and +Y to nHt, so its inverse takes the hub length axis
            // to +Z and the height axis to +Y. In the example above the remap is identity.
            Quaternion remap = Quaternion.Inverse(Quaternion.LookRotation(nLen, nHt));
            // Taken before the remap, so this is the old forward flattened onto the ground plane.
            // A forward pointing straight up or down falls back to world +Z.
            Vector3 drivePlanar = Vector3.ProjectOnPlane(visual.forward, Vector3.up);
            if (drivePlanar.sqrMagnitude < 0.0001f)
            {
                drivePlanar = Vector3.forward;
            }

            drivePlanar.Normalize();
            // Post-multiplying applies the remap in local space. Local nLen therefore ends up
            // along the previous visual.forward, so the hull's heading matches drivePlanar.
            visual.rotation = visual.rotation * remap;
            // Pushes the changed transform to the physics scene right away.
            Physics.SyncTransforms();

            Bounds bodyBounds = Encapsulate(visual);
            float wheelY = 0f;
            int wheelN = 0;
            foreach (string name in new[] { "wheel", "wheel2", "wheel3", "wheel4" })
            {
                Transform t = FindChildByName(visual, name);
                if (t == null)
                {
                    continue;
                }

                // Averages the world-space tire mesh centers, to compare them with the hull's
                // bounds center.
                wheelY += GetMeshCenter(t).y;
                wheelN++;
            }

            if (wheelN > 0)
            {
                wheelY /= wheelN;
            }

            // Tires sitting on average above the hull center mean the model is upside down.
            // Rolling 180° about the drive heading keeps the heading and turns the model right
            // side up; the bounds are then re-read for the log.
            if (wheelN > 0 && wheelY > bodyBounds.center.y)
            {
                visual.Rotate(drivePlanar, 180f, Space.World);
                Physics.SyncTransforms();
                bodyBounds = Encapsulate(visual);
                Plugin.Log.LogInfo("M1117 orient: roll 180 world, wheels were above hull");
            }

            // Sums each tire's offset along the heading, split by name: wheel, wheel1 and wheel2
            // count as front, and every other name (wheel3, wheel4) as rear.
            float frontFwd = 0f;
            float rearFwd = 0f;
            int fn = 0;
            int rn = 0;
            foreach (string name in new[] { "wheel", "wheel2", "wheel3", "wheel4" })
            {
                Transform t = FindChildByName(visual, name);
                if (t == null)
                {
                    continue;
                }

                Vector3 rel = GetMeshCenter(t) - visual.position;
                float along = Vector3.Dot(rel, drivePlanar);
                bool front = IsAuthoredFrontTire(name);
                if (front)
                {
                    frontFwd += along;
                    fn++;
                }
                else
                {
                    rearFwd += along;
                    rn++;
                }
            }

            // If the steer tires sit behind the rear ones on average, a 180° yaw about world up
            // puts them ahead. This needs at least one tire in each group.
            if (fn > 0 && rn > 0 && frontFwd / fn < rearFwd / rn)
            {
                visual.Rotate(Vector3.up, 180f, Space.World);
                Physics.SyncTransforms();
                Plugin.Log.LogInfo("M1117 orient: yaw 180 world, cab to spawn forward");
            }

            Plugin.Log.LogInfo($"M1117 orient local-span X={span.x:F2} Y={span.y:F2} Z={span.z:F2} " +
                               $"length={AxisName(iLen)} track={AxisName(iTr)} height={AxisName(iHt)} " +
                               $"remap={remap.eulerAngles} hubY={wheelY:F2} bodyY={bodyBounds.center.y:F2} AABB={bodyBounds.size}");
        }

        /// <summary>
        /// Collects the mesh centers of the four named tires in the visual's local space, so the
        /// spans follow the authored axes whatever the visual's world rotation. Returns true only
        /// when all four are found.
        /// </summary>
        private static bool TryHubsVisualLocal(Transform visual, out List<Vector3> pts)
        {
            pts = new List<Vector3>(6);
            foreach (string name in new[] { "wheel", "wheel2", "wheel3", "wheel4" })
            {
                Transform t = FindChildByName(visual, name);
                if (t == null)
                {
                    continue;
                }

                pts.Add(visual.InverseTransformPoint(GetMeshCenter(t)));
            }

            return pts.Count >= 4;
        }

        /// <summary>
        /// Index of the largest component as given; ties favor X, then Y. The spans passed here are
        /// max − min, so they are never negative.
        /// </summary>
        private static int ArgMaxAbs(Vector3 v)
        {
            if (v.x >= v.y && v.x >= v.z)
            {
                return 0;
            }

            return v.y >= v.z ? 1 : 2;
        }

        /// <summary>
        /// Index of the smallest component; ties favor X, then Y.
        /// </summary>
        private static int ArgMinAbs(Vector3 v)
        {
            if (v.x <= v.y && v.x <= v.z)
            {
                return 0;
            }

            return v.y <= v.z ? 1 : 2;
        }

        /// <summary>
        /// 0 maps to X, 1 to Y and any other index to Z. AxisName uses the same mapping for log
        /// text.
        /// </summary>
        private static Vector3 Axis(int i)
        {
            switch (i)
            {
                case 1:
                    return Vector3.up;
                case 0:
                    return Vector3.right;
                default:
                    return Vector3.forward;
            }
        }

        private static string AxisName(int i)
        {
            switch (i)
            {
                case 1:
                    return "Y";
                case 0:
                    return "X";
                default:
                    return "Z";
            }
        }

        /// <summary>
        /// Returns parallel arrays, where entry i of the collider, hub and front-flag arrays
        /// describes the same tire, plus the mean radius (0.45 if no collider was made). Example:
        /// radii 0.50, 0.50, 0.52 and 0.52 average to 0.51.
        /// </summary>
        internal static (WheelCollider[] wc, Transform[] hub, bool[] front, float radius) SetupWheelColliders(Transform root, Transform visualRoot)
        {
            List<WheelCand> wheels = FindGroundTires(visualRoot, root);
            // With fewer than four detected tires, the whole list is replaced by four placeholders
            // and the tires found are discarded.
            if (wheels.Count < 4)
            {
                Plugin.Log.LogWarning($"M1117: tire detect got {wheels.Count}, using synthetic 4x4.");
                wheels = CreateSyntheticFour(visualRoot, root);
            }

            List<WheelCollider> colliders = new List<WheelCollider>();
            List<Transform> hubs = new List<Transform>();
            List<bool> isFront = new List<bool>();
            float radiusSum = 0f;

            for (int i = 0; i < wheels.Count; i++)
            {
                WheelCand w = wheels[i];
                Transform wheelT = w.transform;
                // Skipping an entry leaves no gap in the output, because all three lists are
                // filled together below.
                if (wheelT == null)
                {
                    Plugin.Log.LogWarning($"M1117 wheel '{w.label}' has no mesh — skip.");
                    continue;
                }

                Vector3 axlePos = GetMeshCenter(wheelT);
                // Synthetic placeholders carry no renderer, so they keep the radius chosen when
                // they were built. Real tires are measured from their mesh.
                float measured = wheelT.GetComponentInChildren<Renderer>(true) != null ? MeasureWheelMeshRadius(wheelT, axlePos) : w.radius;
                float R = measured < M1117Config.WheelRadiusMin ? M1117Config.WheelRadiusMin : measured;
                R = Mathf.Min(R, M1117Config.WheelRadiusMax);

                // The joint sits at the axle center with the root's orientation. The tire is
                // reparented under it with its world pose kept, so turning the joint spins the
                // tire about its own center. Joint names follow m1117_<label>_jnt, which
                // TrySeatsFromFrontAxle searches for.
                GameObject jointGo = new GameObject("m1117_" + w.label + "_jnt");
                Transform joint = jointGo.transform;
                joint.SetParent(root, false);
                joint.localRotation = Quaternion.identity;
                joint.position = axlePos;
                wheelT.SetParent(joint, true);
                // Moves nearby tire and hub meshes under the same joint so they turn with the
                // tire.
                ParentCompanionMeshes(visualRoot, wheelT, joint, w.label);

                // The collider is parented to the root, not the joint, so motion applied to the
                // joint never moves the collider.
                GameObject wcGo = new GameObject("WC_" + w.label);
                wcGo.transform.SetParent(root, false);
                wcGo.transform.localRotation = Quaternion.identity;
                WheelCollider wc = wcGo.AddComponent<WheelCollider>();
                wc.radius = R;
                float effectiveRadius = R * M1117Config.WheelRadiusTreadScale;
                float suspLift = effectiveRadius * 0.0f;
                // The collider is placed at the axle position in root space and raised by
                // WheelVerticalLift.
                Vector3 rootLocal = root.InverseTransformPoint(axlePos);
                wcGo.transform.localPosition = rootLocal + Vector3.up * (suspLift + M1117Config.WheelVerticalLift);
                ApplyWheelPhysics(wc, R);

                colliders.Add(wc);
                hubs.Add(joint);
                isFront.Add(w.isFront);
                radiusSum += R;
                Plugin.Log.LogInfo($"M1117 WC '{w.label}' local={wcGo.transform.localPosition} r={R:F3} steer={w.isFront}");
            }

            // Spares are handled after all joints exist, so a tire already moved under a hub is
            // never taken for a spare.
            MountOrphanSpares(visualRoot, root, hubs.ToArray(), radiusSum > 0f && colliders.Count > 0 ? radiusSum / colliders.Count : 0.45f);
            return (colliders.ToArray(), hubs.ToArray(), isFront.ToArray(), colliders.Count > 0 ? radiusSum / colliders.Count : 0.45f);
        }

        /// <summary>Ground hull from wheel span + body height above axles — not full-tire AABB.</summary>
        internal static void ApplyBodyColliders(
            Transform root,
            BoxCollider body,
            BoxCollider hood,
            BoxCollider trunk,
            WheelCollider[] wheels,
            Transform visualRoot)
        {
            // Builds the root-local extent of the wheel collider positions. A null array or null
            // entries lower n, and ComputeHullBox falls back to defaults when n is below 2.
            float minX = float.MaxValue;
            float maxX = float.MinValue;
            float minZ = float.MaxValue;
            float maxZ = float.MinValue;
            float sumY = 0f;
            int n = 0;
            if (wheels != null)
            {
                foreach (WheelCollider wc in wheels)
                {
                    if (wc == null)
                    {
                        continue;
                    }

                    Vector3 loc = root.InverseTransformPoint(wc.transform.position);
                    minX = Mathf.Min(minX, loc.x);
                    maxX = Mathf.Max(maxX, loc.x);
                    minZ = Mathf.Min(minZ, loc.z);
                    maxZ = Mathf.Max(maxZ, loc.z);
                    sumY += loc.y;
                    n++;
                }
            }

            ComputeHullBox(root, wheels, visualRoot, n, minX, maxX, minZ, maxZ, sumY, out Vector3 center, out Vector3 size, out float visMinZ, out float visMaxZ, out float track, out float wheelbase);
            body.center = center;
            body.size = size;
            // End caps are at least 1.35 long. Example: nose 3.0, tail −3.0 and noseLen 1.35 put
            // the hood center at 3.0 − 0.567 = 2.433, spanning 1.758 to 3.108; the trunk mirrors
            // this at the tail.
            float noseLen = Mathf.Max(1.35f, (visMaxZ - visMinZ) * M1117Config.EndCapLengthScale);
            hood.center = new Vector3(center.x, center.y, visMaxZ - noseLen * 0.42f);
            // The caps share the body's center height, at 0.92 of its height and EndCapWidthScale
            // of its width.
            hood.size = new Vector3(size.x * M1117Config.EndCapWidthScale, size.y * 0.92f, noseLen);
            trunk.center = new Vector3(center.x, center.y, visMinZ + noseLen * 0.42f);
            // The trunk takes the hood's size, so both caps are identical boxes.
            trunk.size = hood.size;
            Plugin.Log.LogInfo($"M1117 colliders hull: body={body.size} center={body.center} track={track:F2} base={wheelbase:F2} n={n} nose={visMaxZ:F2} tail={visMinZ:F2}");
        }

        /// <summary>Collider-derived cabin box in world space (authoritative seat volume).</summary>
        internal static Bounds GetCabinWorldBounds(Transform root, WheelCollider[] wheels, Transform visualRoot)
        {
            // Gathers the wheel extent the same way as ApplyBodyColliders, so for the same inputs
            // this box matches the body collider built there.
            float minX = float.MaxValue;
            float maxX = float.MinValue;
            float minZ = float.MaxValue;
            float maxZ = float.MinValue;
            float sumY = 0f;
            int n = 0;
            if (wheels != null)
            {
                foreach (WheelCollider wc in wheels)
                {
                    if (wc == null)
                    {
                        continue;
                    }

                    Vector3 loc = root.InverseTransformPoint(wc.transform.position);
                    minX = Mathf.Min(minX, loc.x);
                    maxX = Mathf.Max(maxX, loc.x);
                    minZ = Mathf.Min(minZ, loc.z);
                    maxZ = Mathf.Max(maxZ, loc.z);
                    sumY += loc.y;
                    n++;
                }
            }

            ComputeHullBox(root, wheels, visualRoot, n, minX, maxX, minZ, maxZ, sumY, out Vector3 center, out Vector3 size, out _, out _, out _, out _);
            // The center is converted with TransformPoint, while the size goes through
            // HumveeVisualUtil.WorldSize.
            Vector3 worldCenter = root.TransformPoint(center);
            return new Bounds(worldCenter, HumveeVisualUtil.WorldSize(root, size));
        }

        /// <summary>Interior ride heights first; front-axle fallback only if the interior is missing.</summary>
        internal static bool TryGetSeatLocals(Transform root, out Vector3[] locals)
        {
            // A null root returns false, with locals left null.
            locals = null;
            if (root == null)
            {
                return false;
            }

            // Transform.Find with a plain name checks only the direct children of root.
            Transform visual = root.Find("HumveeVisual");
            if (visual != null && TrySeatsFromInterior(root, visual, out locals))
            {
                return true;
            }

            return TrySeatsFromFrontAxle(root, out locals);
        }

        /// <summary>
        /// Builds a root-local box around every renderer that looks like cabin interior, inactive
        /// ones included. A renderer counts if its material name contains "interior" in any case,
        /// or its name contains interior, cabin or salon. Four seats are then placed inside the
        /// box.
        /// </summary>
        private static bool TrySeatsFromInterior(Transform root, Transform visual, out Vector3[] locals)
        {
            locals = null;
            bool any = false;
            Vector3 boundsMin = new Vector3(float.MaxValue, float.MaxValue, float.MaxValue);
            Vector3 boundsMax = new Vector3(float.MinValue, float.MinValue, float.MinValue);

            foreach (Renderer r in visual.GetComponentsInChildren<Renderer>(true))
            {
                if (r == null)
                {
                    continue;
                }

                string matName = r.sharedMaterial != null ? r.sharedMaterial.name : "";
                string rn = r.name.ToLowerInvariant();
                bool interior = matName.IndexOf("interior", StringComparison.OrdinalIgnoreCase) >= 0
                                || rn.Contains("interior")
                                || rn.Contains("cabin")
                                || rn.Contains("salon");
                if (!interior)
                {
                    continue;
                }

                EncapsulateRendererInRoot(root, r, ref boundsMin, ref boundsMax, ref any);
            }

            // Rejects an interior narrower than 0.4 along X or shorter than 0.5 along Z.
            if (!any || boundsMax.z - boundsMin.z < 0.5f || boundsMax.x - boundsMin.x < 0.4f)
            {
                return false;
            }

            // Example: interior x −0.9..0.9, y 0.5..2.0, z −1..2 gives cx 0, seatY 0.5 + max(0.35,
            // 0.51) = 1.01, cz 0.5, half max(0.42, 0.504) = 0.504 and spread max(0.28, 0.66) =
            // 0.66. The +Z pair sits at z 1.16 and the −Z pair at −0.16.
            float cx = (boundsMin.x + boundsMax.x) * 0.5f;
            float seatY = boundsMin.y + Mathf.Max(0.35f, (boundsMax.y - boundsMin.y) * 0.34f);
            float cz = (boundsMin.z + boundsMax.z) * 0.5f;
            float half = Mathf.Max(0.42f, (boundsMax.x - boundsMin.x) * 0.28f);
            float spread = Mathf.Max(0.28f, (boundsMax.z - boundsMin.z) * 0.22f);
            // Seat order: 0 is left on the +Z side (logged as the driver), 1 right +Z, 2 left −Z
            // and 3 right −Z.
            locals = new[]
            {
                new Vector3(cx - half, seatY, cz + spread),
                new Vector3(cx + half, seatY, cz + spread),
                new Vector3(cx - half, seatY, cz - spread),
                new Vector3(cx + half, seatY, cz - spread),
            };
            Plugin.Log.LogInfo($"M1117 seats from interior n=4 driver={locals[0]}");
            return true;
        }

        /// <summary>
        /// Places seats from the wheel joints made by SetupWheelColliders (or m1200_ joints named
        /// the same way), falling back to WC_ wheel colliders.
        /// </summary>
        private static bool TrySeatsFromFrontAxle(Transform root, out Vector3[] locals)
        {
            locals = null;
            List<Vector3> frontHubs = new List<Vector3>();
            List<Vector3> rearHubs = new List<Vector3>();
            foreach (Transform t in root.GetComponentsInChildren<Transform>(true))
            {
                if (t == null)
                {
                    continue;
                }

                string n = t.name.ToLowerInvariant();
                if (!n.StartsWith("m1117_wheel") && !n.StartsWith("m1200_wheel"))
                {
                    continue;
                }

                if (!n.EndsWith("_jnt"))
                {
                    continue;
                }

                Vector3 local = root.InverseTransformPoint(t.position);
                // "m1117_wheel_jnt" contains "wheel_jnt" but "m1117_wheel2_jnt" does not, hence
                // the separate checks. Joints with any other number count as neither front nor
                // rear.
                bool front = n.Contains("wheel_jnt") || n.Contains("wheel2_jnt") || n.Contains("wheel1_jnt");
                bool rear = n.Contains("wheel3_jnt") || n.Contains("wheel4_jnt");
                if (front)
                {
                    frontHubs.Add(local);
                }

                if (rear)
                {
                    rearHubs.Add(local);
                }
            }

            // Collider names are tried only when the joints gave fewer than two front hubs. Their
            // matches are added to whatever the joints already found.
            if (frontHubs.Count < 2)
            {
                foreach (WheelCollider wc in root.GetComponentsInChildren<WheelCollider>(true))
                {
                    if (wc == null)
                    {
                        continue;
                    }

                    string n = wc.name.ToLowerInvariant();
                    Vector3 local = root.InverseTransformPoint(wc.transform.position);
                    if (n.Contains("wc_wheel2") || n == "wc_wheel" || n == "wc_wheel1")
                    {
                        frontHubs.Add(local);
                    }

                    if (n.Contains("wc_wheel3") || n.Contains("wc_wheel4"))
                    {
                        rearHubs.Add(local);
                    }
                }
            }

            // At least two front positions are needed to estimate the center and track.
            if (frontHubs.Count < 2)
            {
                return false;
            }

            float cx = 0f;
            float cy = 0f;
            float fz = 0f;
            foreach (Vector3 v in frontHubs)
            {
                cx += v.x;
                cy += v.y;
                fz += v.z;
            }

            cx /= frontHubs.Count;
            cy /= frontHubs.Count;
            fz /= frontHubs.Count;

            // Without rear hubs, rz equals fz, so forward counts as positive and the second row
            // sits on the front axle.
            float rz = fz;
            if (rearHubs.Count > 0)
            {
                rz = 0f;
                foreach (Vector3 v in rearHubs)
                {
                    rz += v.z;
                }

                rz /= rearHubs.Count;
            }

            // Example: front hubs at x ±1.0, y 0.5, z 1.6 and rear at z −1.6 give forwardSign +1,
            // driverZ 2.05, seatY 1.12, half 2.0, sideOff clamp(0.76) = 0.76 and passengerZ 0.
            float forwardSign = fz >= rz ? 1f : -1f;
            float driverZ = fz + forwardSign * 0.45f;
            float seatY = cy + 0.62f;
            float half = 0f;
            foreach (Vector3 v in frontHubs)
            {
                // Twice the largest offset from center, which is the full track for a symmetric
                // pair.
                half = Mathf.Max(half, Mathf.Abs(v.x - cx) * 2f);
            }

            float sideOff = Mathf.Clamp(half * 0.38f, 0.48f, 1.05f);
            float passengerZ = (fz + rz) * 0.5f;
            locals = new[]
            {
                new Vector3(cx - sideOff, seatY, driverZ),
                new Vector3(cx + sideOff, seatY, driverZ),
                new Vector3(cx - sideOff, seatY, passengerZ),
                new Vector3(cx + sideOff, seatY, passengerZ),
            };
            Plugin.Log.LogInfo($"M1117 seats from axles n=4 driver={locals[0]} track={half:F2}");
            return true;
        }

        /// <summary>Raycast under hull, sit tire bottoms on terrain. Optional hub transforms give the tire mesh contact height.</summary>
        internal static void SnapToGround(Transform root, WheelCollider[] wheels, Transform visualRoot = null, Transform[] hubs = null)
        {
            // Only yaw is kept, clearing pitch and roll. This happens even if the ray later
            // misses.
            float yaw = root.eulerAngles.y;
            root.rotation = Quaternion.Euler(0f, yaw, 0f);

            // Every collider under the root, inactive and trigger ones included, is disabled for
            // the cast so the ray cannot hit the vehicle itself. The previous enabled states are
            // restored straight after.
            Collider[] cols = root.GetComponentsInChildren<Collider>(true);
            bool[] wasEnabled = new bool[cols.Length];
            for (int i = 0; i < cols.Length; i++)
            {
                wasEnabled[i] = cols[i] != null && cols[i].enabled;
                if (cols[i] != null)
                {
                    cols[i].enabled = false;
                }
            }

            // Casts from 20 above the root origin for 80, so ground from 20 above to 60 below the
            // origin can be found. Mask −1 covers every layer, and triggers are ignored.
            bool hit = Physics.Raycast(root.position + Vector3.up * 20f, Vector3.down,
                out RaycastHit groundHit, 80f, -1, QueryTriggerInteraction.Ignore);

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

            // float.MaxValue marks "nothing measured"; the 1e8 comparisons test for that marker.
            float lowest = float.MaxValue;
            if (hubs != null)
            {
                foreach (Transform h in hubs)
                {
                    if (h == null)
                    {
                        continue;
                    }

                    float bottom = GetTireWorldContactY(h);
                    if (bottom < 1e8f)
                    {
                        lowest = Mathf.Min(lowest, bottom);
                    }
                }
            }

            // Collider bottoms (center minus radius) are used only when no hub mesh gave a height;
            // the root origin is used if neither did.
            if (lowest > 1e8f && wheels != null)
            {
                foreach (WheelCollider wc in wheels)
                {
                    if (wc == null)
                    {
                        continue;
                    }

                    lowest = Mathf.Min(lowest, wc.transform.position.y - wc.radius);
                }
            }

            if (lowest > 1e8f)
            {
                lowest = root.position.y;
            }

            Vector3 p = root.position;
            // Moves the root so the lowest tire point rests on the hit point, plus
            // SpawnGroundOffset. Example: ground 10.0 and tire bottom 10.7 lower the root by 0.7
            // before the offset.
            p.y += groundHit.point.y - lowest + M1117Config.SpawnGroundOffset;
            root.position = p;
            Physics.SyncTransforms();
            Plugin.Log.LogInfo($"M1117 SnapToGround y={p.y:F2} ground={groundHit.point.y:F2} tireY={lowest:F2} wcLift={M1117Config.WheelVerticalLift:F2} hit={groundHit.collider?.name}");
        }

        /// <summary>
        /// Working record for one tire candidate. localPos is in the vehicle root's space, minY is
        /// a world-space renderer bottom, and isFront and isMid are set by ClassifyAxles or
        /// directly for placeholders.
        /// </summary>
        private struct WheelCand
        {
            internal Transform transform;
            internal bool isFront;
            internal bool isMid;
            internal float localX;
            internal float localZ;
            internal float minY;
            internal float radius;
            internal Vector3 localPos;
            internal string label;
        }

        /// <summary>
        /// Looks up the four fixed names first. Otherwise it scans every renderer, inactive
        /// included, whose lowercase name passes IsDriveWheelName and contains none of spare,
        /// suspension, glass, soldier, hatch or antenna.
        /// </summary>
        private static List<WheelCand> FindGroundTires(Transform visualRoot, Transform vehicleRoot)
        {
            List<WheelCand> named = FindKnownTires(visualRoot, vehicleRoot);
            if (named.Count >= 4)
            {
                Plugin.Log.LogInfo($"M1117 tires by name: {named.Count}");
                return ClassifyAxles(named);
            }

            List<WheelCand> scannedTires = new List<WheelCand>();
            foreach (Renderer r in visualRoot.GetComponentsInChildren<Renderer>(true))
            {
                if (r == null)
                {
                    continue;
                }

                string low = r.name.ToLowerInvariant();
                if (low.Contains("spare") || low.Contains("suspension") || low.Contains("glass")
                    || low.Contains("soldier") || low.Contains("hatch") || low.Contains("antenna"))
                {
                    continue;
                }

                if (!IsDriveWheelName(low))
                {
                    continue;
                }

                Bounds b = r.bounds;
                Vector3 loc = vehicleRoot.InverseTransformPoint(b.center);
                // Radius guess: the larger of the vertical half-extent and the smaller horizontal
                // one. World extents (0.2, 0.5, 0.5) give 0.5.
                float rad = Mathf.Max(b.extents.y, Mathf.Min(b.extents.x, b.extents.z));
                scannedTires.Add(new WheelCand
                {
                    transform = r.transform,
                    localX = loc.x,
                    localZ = loc.z,
                    minY = b.min.y,
                    radius = rad,
                    localPos = loc,
                    label = r.name,
                });
            }

            Plugin.Log.LogInfo($"M1117 tire scan: {scannedTires.Count}");
            // Fewer than four tires are returned unclassified; the caller then swaps in synthetic
            // wheels.
            return scannedTires.Count < 4 ? scannedTires : ClassifyAxles(scannedTires);
        }

        /// <summary>Drive hubs only: wheel, wheel1–wheel999 — not spare/steering.</summary>
        private static bool IsDriveWheelName(string n)
        {
            // Expects lowercase input. Accepts "wheel", "wheel1", or "wheel" followed by one to
            // three characters that int.TryParse reads as a number: "wheel12" passes, while
            // "wheel_l" and "wheel1000" (length 9) do not.
            if (string.IsNullOrEmpty(n) || n.Contains("spare") || n.Contains("steering"))
            {
                return false;
            }

            if (n == "wheel" || n == "wheel1")
            {
                return true;
            }

            if (!n.StartsWith("wheel") || n.Length > 8)
            {
                return false;
            }

            string suf = n.Substring(5);
            return suf.Length > 0 && int.TryParse(suf, out _);
        }

        /// <summary>
        /// The same four names that the orientation code loops over.
        /// </summary>
        private static readonly string[] KnownTireNames = { "wheel", "wheel2", "wheel3", "wheel4" };

        /// <summary>
        /// FindChildByName returns the first depth-first match, compared case-insensitively.
        /// GetComponentInChildren without includeInactive skips inactive renderers, so a hidden
        /// tire is left out.
        /// </summary>
        private static List<WheelCand> FindKnownTires(Transform visualRoot, Transform vehicleRoot)
        {
            List<WheelCand> list = new List<WheelCand>();
            foreach (string name in KnownTireNames)
            {
                Transform t = FindChildByName(visualRoot, name);
                if (t == null)
                {
                    continue;
                }

                Renderer r = t.GetComponentInChildren<Renderer>();
                if (r == null)
                {
                    continue;
                }

                Vector3 world = GetMeshCenter(t);
                Vector3 loc = vehicleRoot.InverseTransformPoint(world);
                Vector3 ext = r.bounds.extents;
                list.Add(new WheelCand
                {
                    transform = t,
                    localX = loc.x,
                    localZ = loc.z,
                    minY = r.bounds.min.y,
                    radius = Mathf.Max(ext.y, Mathf.Min(ext.x, ext.z)),
                    localPos = loc,
                    label = name,
                });
            }

            return list;
        }

        /// <summary>Humvee convention: wheel, wheel2 steer; wheel3 is 2×2 mid; wheel4 rear.</summary>
        private static bool IsAuthoredFrontTire(string label)
        {
            if (string.IsNullOrEmpty(label))
            {
                return false;
            }

            var n = label.Trim().ToLowerInvariant();
            return n == "wheel" || n == "wheel1" || n == "wheel2";
        }

        /// <summary>
        /// Only "wheel3", after trimming and lowercasing, counts as mid.
        /// </summary>
        private static bool IsAuthoredMidTire(string label)
        {
            if (string.IsNullOrEmpty(label))
            {
                return false;
            }

            return label.Trim().ToLowerInvariant() == "wheel3";
        }

        /// <summary>
        /// Authored names decide first: entries labeled wheel... are marked front or mid by name,
        /// and two or more named fronts return the list unchanged, in order. Otherwise geometry
        /// decides.
        /// </summary>
        private static List<WheelCand> ClassifyAxles(List<WheelCand> candidates)
        {
            if (candidates == null || candidates.Count == 0)
            {
                return candidates;
            }

            int named = 0;
            for (int i = 0; i < candidates.Count; i++)
            {
                WheelCand c = candidates[i];
                if (string.IsNullOrEmpty(c.label) || !c.label.StartsWith("wheel", StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                c.isFront = IsAuthoredFrontTire(c.label);
                c.isMid = IsAuthoredMidTire(c.label);
                candidates[i] = c;
                if (c.isFront)
                {
                    named++;
                }
            }

            if (named >= 2)
            {
                Plugin.Log.LogInfo($"M1117 axles: steer by name (wheel, wheel2) nFront={named}");
                return candidates;
            }

            float minX = float.MaxValue;
            float maxX = float.MinValue;
            float minZ = float.MaxValue;
            float maxZ = float.MinValue;
            float spanX;
            float spanZ;

            foreach (WheelCand c in candidates)
            {
                minX = Mathf.Min(minX, c.localX);
                maxX = Mathf.Max(maxX, c.localX);
                minZ = Mathf.Min(minZ, c.localZ);
                maxZ = Mathf.Max(maxZ, c.localZ);
            }

            spanX = maxX - minX;
            spanZ = maxZ - minZ;

            // The longer span is taken as the length axis; ties favor Z.
            bool zIsLength = spanZ >= spanX;
            float mid = zIsLength ? (minX + maxX) * 0.5f : (minZ + maxZ) * 0.5f;
            float Along(WheelCand c) => zIsLength ? c.localZ : c.localX;
            float Across(WheelCand c) => zIsLength ? c.localX : c.localZ;

            List<WheelCand> left = new List<WheelCand>();
            List<WheelCand> right = new List<WheelCand>();
            foreach (WheelCand c in candidates)
            {
                // mid is the midpoint across the vehicle; entries exactly on it go to the left
                // list.
                if (Across(c) <= mid)
                {
                    left.Add(c);
                }
                else
                {
                    right.Add(c);
                }
            }

            // Sorts by descending position along the length axis, so index 0 on each side is the
            // tire furthest toward +Z (or +X).
            left.Sort((a, b) => Along(b).CompareTo(Along(a)));
            right.Sort((a, b) => Along(b).CompareTo(Along(a)));

            List<WheelCand> result = new List<WheelCand>();
            // The first tire on a side becomes front; the second becomes mid when the side has
            // three or more. Example: tires at x ±1, z ±1.6 make Z the length axis with mid x 0,
            // and the z 1.6 tire on each side becomes front. The result lists the left side, then
            // the right.
            void MarkSide(List<WheelCand> side, bool frontForFirst)
            {
                for (int i = 0; i < side.Count; i++)
                {
                    WheelCand c = side[i];
                    c.isFront = frontForFirst && i == 0;
                    c.isMid = !c.isFront && i == 1 && side.Count >= 3;
                    result.Add(c);
                }
            }

            MarkSide(left, true);
            MarkSide(right, true);
            Plugin.Log.LogInfo($"M1117 axles: L={left.Count} R={right.Count} lengthAxis={(zIsLength ? "Z" : "X")} spanL={spanZ:F2}/{spanX:F2}");
            return result;
        }

        /// <summary>
        /// Guesses wheels from the world bounds of active renderers. Example: body size (2.4, 2.0,
        /// 6.0) gives halfTrack 0.912, halfLen 2.4 and radius 0.24 before clamping. The offsets are
        /// applied around the body center in root space, with +Z as front.
        /// </summary>
        private static List<WheelCand> CreateSyntheticFour(Transform visualRoot, Transform vehicleRoot)
        {
            Bounds body = Encapsulate(visualRoot);
            Vector3 lc = vehicleRoot.InverseTransformPoint(body.center);
            float halfTrack = body.size.x * 0.38f;
            float halfLen = body.size.z * 0.40f;
            float radius = Mathf.Clamp(body.size.y * 0.12f, M1117Config.WheelRadiusMin, M1117Config.WheelRadiusMax);
            // The axle height is the point one radius above the body bottom, converted into root
            // space.
            float axleY = vehicleRoot.InverseTransformPoint(new Vector3(body.center.x, body.min.y + radius, body.center.z)).y;

            List<WheelCand> list = new List<WheelCand>(4);
            void Add(float x, float z, bool front, string label)
            {
                Vector3 localPos = new Vector3(lc.x + x, axleY, lc.z + z);
                // Each placeholder is an empty GameObject under the vehicle root. With no mesh
                // under it, GetMeshCenter later returns its position.
                Transform placeholder = new GameObject(label).transform;
                placeholder.SetParent(vehicleRoot, false);
                placeholder.localPosition = localPos;
                list.Add(new WheelCand
                {
                    transform = placeholder,
                    localX = x,
                    localZ = z,
                    localPos = localPos,
                    radius = radius,
                    isFront = front,
                    isMid = false,
                    label = label,
                    minY = body.min.y,
                });
            }

            Add(-halfTrack, halfLen, true, "synth_FL");
            Add(halfTrack, halfLen, true, "synth_FR");
            Add(-halfTrack, -halfLen, false, "synth_RL");
            Add(halfTrack, -halfLen, false, "synth_RR");
            Plugin.Log.LogWarning($"M1117 synthetic 4x4 r={radius:F3} (named wheels missing)");
            return list;
        }

        /// <summary>
        /// JointSpring and WheelFrictionCurve are structs returned by value, so each is copied,
        /// edited and assigned back; the assignment is what applies the change.
        /// </summary>
        private static void ApplyWheelPhysics(WheelCollider wc, float radius)
        {
            wc.radius = radius;
            wc.suspensionDistance = M1117Config.WheelSuspensionDistance;
            wc.mass = M1117Config.WheelMass;
            JointSpring s = wc.suspensionSpring;
            s.spring = M1117Config.WheelSpring;
            s.damper = M1117Config.WheelDamper;
            s.targetPosition = M1117Config.WheelSpringTarget;
            wc.suspensionSpring = s;
            // The force application point scales with the radius, at 30% of it.
            wc.forceAppPointDistance = radius * 0.30f;
            wc.wheelDampingRate = 1f;
            // Substep settings: 15 substeps below a speed of 30 and 18 above it.
            wc.ConfigureVehicleSubsteps(30f, 15, 18);

            // Forward grip peaks at 1.5 at slip 0.30 and settles to 1.1 beyond 0.62, with
            // stiffness 3.8. Sideways grip peaks earlier (1.3 at 0.20, 1.05 beyond 0.42), with
            // stiffness 2.8.
            WheelFrictionCurve f = wc.forwardFriction;
            f.extremumSlip = 0.30f;
            f.extremumValue = 1.5f;
            f.asymptoteSlip = 0.62f;
            f.asymptoteValue = 1.1f;
            f.stiffness = 3.8f;
            wc.forwardFriction = f;

            WheelFrictionCurve s2 = wc.sidewaysFriction;
            s2.extremumSlip = 0.20f;
            s2.extremumValue = 1.3f;
            s2.asymptoteSlip = 0.42f;
            s2.asymptoteValue = 1.05f;
            s2.stiffness = 2.8f;
            wc.sidewaysFriction = s2;
        }

        /// <summary>
        /// First tries the vertical distance from the axle center to the lowest tire point, scaled
        /// by WheelRadiusTreadScale; results under 0.175 are not used. The fallback drops the
        /// smallest scaled mesh extent and averages the other two: (0.2, 0.5, 0.5) gives 0.5 before
        /// tread scaling and clamping. A missing mesh yields WheelRadiusMin.
        /// </summary>
        private static float MeasureWheelMeshRadius(Transform wheelBone, Vector3 center)
        {
            float tireWorldBottom = GetTireWorldContactY(wheelBone);
            if (tireWorldBottom < 1e8f)
            {
                float measured = (center.y - tireWorldBottom) * M1117Config.WheelRadiusTreadScale;
                if (measured >= 0.175f)
                {
                    return Mathf.Clamp(measured, M1117Config.WheelRadiusMin, M1117Config.WheelRadiusMax);
                }
            }

            MeshFilter mf = wheelBone.GetComponentInChildren<MeshFilter>(true);
            if (mf == null || mf.sharedMesh == null)
            {
                return M1117Config.WheelRadiusMin;
            }

            Vector3 local = mf.sharedMesh.bounds.extents;
            Vector3 scale = mf.transform.lossyScale;
            Vector3 ext = new Vector3(
                Mathf.Abs(local.x * scale.x),
                Mathf.Abs(local.y * scale.y),
                Mathf.Abs(local.z * scale.z));
            float minExt = Mathf.Min(ext.x, Mathf.Min(ext.y, ext.z));
            float others = (ext.x + ext.y + ext.z - minExt) * 0.5f;
            return Mathf.Clamp(others * M1117Config.WheelRadiusTreadScale, M1117Config.WheelRadiusMin, M1117Config.WheelRadiusMax);
        }

        /// <summary>
        /// Measures around the bone's own mesh center.
        /// </summary>
        private static float MeasureWheelMeshRadius(Transform wheelBone)
        {
            return MeasureWheelMeshRadius(wheelBone, GetMeshCenter(wheelBone));
        }

        /// <summary>
        /// Finds the lowest world Y of the meshes under t, inactive included, skipping parts with
        /// antenna, gun, glass or hatch names. Skinned meshes are consulted only when no MeshFilter
        /// gave a height; float.MaxValue means none was found.
        /// </summary>
        private static float GetTireWorldContactY(Transform t)
        {
            float lowest = float.MaxValue;
            if (t == null)
            {
                return lowest;
            }

            foreach (MeshFilter mf in t.GetComponentsInChildren<MeshFilter>(true))
            {
                if (mf == null || mf.sharedMesh == null)
                {
                    continue;
                }

                if (IsNonTireContactName(mf.name) || IsNonTireContactName(mf.gameObject.name))
                {
                    continue;
                }

                lowest = Mathf.Min(lowest, MeshWorldMinY(mf.sharedMesh, mf.transform));
            }

            if (lowest > 1e8f)
            {
                foreach (SkinnedMeshRenderer sk in t.GetComponentsInChildren<SkinnedMeshRenderer>(true))
                {
                    if (sk == null || sk.sharedMesh == null)
                    {
                        continue;
                    }

                    if (IsNonTireContactName(sk.name) || IsNonTireContactName(sk.gameObject.name))
                    {
                        continue;
                    }

                    lowest = Mathf.Min(lowest, MeshWorldMinY(sk.sharedMesh, sk.transform));
                }
            }

            return lowest;
        }

        /// <summary>
        /// Case-insensitive substring test; a null or empty name is not excluded.
        /// </summary>
        private static bool IsNonTireContactName(string name)
        {
            if (string.IsNullOrEmpty(name))
            {
                return false;
            }

            string lower = name.ToLowerInvariant();
            return lower.Contains("antenna") || lower.Contains("anthena") || lower.Contains("whip")
                   || lower.Contains("aerial") || lower.Contains("turret") || lower.Contains("gun")
                   || lower.Contains("mgun") || lower.Contains("glass") || lower.Contains("hatch");
        }

        /// <summary>Lowest world Y of a mesh; bakes lossyScale into the bounds when vertices cannot be read.</summary>
        private static float MeshWorldMinY(Mesh mesh, Transform xf)
        {
            float lowest = float.MaxValue;
            if (mesh == null || xf == null)
            {
                return lowest;
            }

            // Read-only meshes (common on Valheim assets) cannot be sampled by world vertices.
            if (mesh.isReadable)
            {
                Vector3[] verts = mesh.vertices;
                int n = verts.Length;
                // Meshes with more than 12000 vertices, like unreadable ones, take the bounds
                // estimate below.
                if (n > 0 && n <= 12000)
                {
                    for (int i = 0; i < n; i++)
                    {
                        lowest = Mathf.Min(lowest, xf.TransformPoint(verts[i]).y);
                    }
                    return lowest;
                }
            }

            // Treats the smallest world extent as the tire's width and averages the other two as
            // the radius. Example: center y 1.0 with extents (0.2, 0.5, 0.5) gives a bottom of
            // 0.5. Only lossyScale is applied to the extents, not xf's rotation.
            Bounds b = mesh.bounds;
            Vector3 worldCenter = xf.TransformPoint(b.center);
            Vector3 ext = b.extents;
            Vector3 scale = xf.lossyScale;
            Vector3 wext = new Vector3(
                Mathf.Abs(ext.x * scale.x),
                Mathf.Abs(ext.y * scale.y),
                Mathf.Abs(ext.z * scale.z));
            float minExt = Mathf.Min(wext.x, Mathf.Min(wext.y, wext.z));
            float others = (wext.x + wext.y + wext.z - minExt) * 0.5f;
            return worldCenter.y - others;
        }

        /// <summary>
        /// Returns the world-space center of the local bounds of the first mesh under t (t itself
        /// and inactive children included). Falls back to a skinned mesh, then renderer world
        /// bounds, then t's position.
        /// </summary>
        private static Vector3 GetMeshCenter(Transform t)
        {
            MeshFilter mf = t.GetComponentInChildren<MeshFilter>(true);
            if (mf != null && mf.sharedMesh != null)
            {
                return mf.transform.TransformPoint(mf.sharedMesh.bounds.center);
            }

            SkinnedMeshRenderer sk = t.GetComponentInChildren<SkinnedMeshRenderer>(true);
            if (sk != null && sk.sharedMesh != null)
            {
                return sk.transform.TransformPoint(sk.sharedMesh.bounds.center);
            }

            Renderer r = t.GetComponentInChildren<Renderer>(true);
            return r != null ? r.bounds.center : t.position;
        }

        /// <summary>
        /// Without a usable hull AABB, the box comes from the wheels. With two or more wheels,
        /// track and wheelbase are at least 0.8 and 1.2 and the box centers on the wheel extent.
        /// Otherwise center x and z are 0, width 2.2 and length 6.5. baseY is the mean wheel
        /// height, or 0.45 with no wheels.
        /// </summary>
        private static void ComputeHullBox(
            Transform root,
            WheelCollider[] wheels,
            Transform visualRoot,
            int n,
            float minX,
            float maxX,
            float minZ,
            float maxZ,
            float sumY,
            out Vector3 center,
            out Vector3 size,
            out float visMinZ,
            out float visMaxZ,
            out float track,
            out float wheelbase)
        {
            track = n >= 2 ? Mathf.Max(0.8f, maxX - minX) : 0f;
            wheelbase = n >= 2 ? Mathf.Max(1.2f, maxZ - minZ) : 0f;
            float cx = n >= 2 ? (minX + maxX) * 0.5f : 0f;
            float cz = n >= 2 ? (minZ + maxZ) * 0.5f : 0f;
            float baseY = n > 0 ? sumY / n : 0.45f;
            // Example: wheels at x ±1.0 give track 2.0 and width 2.12.
            float w = track > 0.4f ? track * 1.06f : 2.2f;
            float l = wheelbase > 0.4f ? wheelbase * M1117Config.BodyLengthFromWheelbase : 6.5f;
            visMinZ = cz - l * 0.5f;
            visMaxZ = cz + l * 0.5f;

            // A usable hull AABB replaces the center, length and width. Width is then kept within
            // [0.98 × track, MaxWidthFromTrack × track], and since the lower bound is applied last
            // it wins if the two cross.
            if (TryHullLocalAabb(root, visualRoot, out Vector3 vMin, out Vector3 vMax))
            {
                float visL = vMax.z - vMin.z;
                float visW = vMax.x - vMin.x;
                cx = (vMin.x + vMax.x) * 0.5f;
                cz = (vMin.z + vMax.z) * 0.5f;
                visMinZ = vMin.z;
                visMaxZ = vMax.z;
                w = visW * M1117Config.HullWidthScale;
                l = visL * M1117Config.HullLengthScale;
                if (track > 0.4f)
                {
                    w = Mathf.Min(w, track * M1117Config.MaxWidthFromTrack);
                    w = Mathf.Max(w, track * 0.98f);
                }
            }

            // Height comes only from config. The box bottom sits BodyColliderBottomClearance above
            // the mean wheel height, not at the visual's bottom.
            float h = M1117Config.CabinColliderHeight;
            float bottomY = baseY + M1117Config.BodyColliderBottomClearance;
            center = new Vector3(cx, bottomY + h * 0.5f, cz);
            size = new Vector3(w, h, l);
        }

        /// <summary>
        /// Null counts as non-hull. Wheels, tires, spares, mirrors, antennas, turrets and guns are
        /// excluded by name.
        /// </summary>
        private static bool IsNonHullRenderer(Renderer r)
        {
            if (r == null)
            {
                return true;
            }

            string low = r.name.ToLowerInvariant();
            return low.Contains("antenna") || low.Contains("anthena") || low.Contains("antena")
                   || low.Contains("whip") || low.Contains("aerial")
                   || low.Contains("mirror")
                   || low.Contains("wheel") || low.Contains("tire") || low.Contains("turret")
                   || low.Contains("gun") || low.Contains("mgun") || low.Contains("spare");
        }

        /// <summary>
        /// Returns the AABB in root's local space, and only succeeds when it exceeds 0.4 in both X
        /// and Z.
        /// </summary>
        private static bool TryHullLocalAabb(Transform root, Transform visual, out Vector3 min, out Vector3 max)
        {
            min = new Vector3(float.MaxValue, float.MaxValue, float.MaxValue);
            max = new Vector3(float.MinValue, float.MinValue, float.MinValue);
            if (root == null || visual == null)
            {
                return false;
            }

            bool any = false;
            foreach (Renderer r in visual.GetComponentsInChildren<Renderer>(true))
            {
                if (IsNonHullRenderer(r))
                {
                    continue;
                }

                EncapsulateRendererInRoot(root, r, ref min, ref max, ref any);
            }

            return any && (max.x - min.x) > 0.4f && (max.z - min.z) > 0.4f;
        }

        /// <summary>
        /// Transforms the eight corners of the mesh-local bounds into root space, which stays tight
        /// when the mesh is rotated relative to root. Renderers without a mesh use their world AABB
        /// corners. The bits of i pick min or max per axis: i = 5 (binary 101) gives (max.x, min.y,
        /// max.z).
        /// </summary>
        private static void EncapsulateRendererInRoot(Transform root, Renderer r, ref Vector3 min, ref Vector3 max, ref bool any)
        {
            Bounds b;
            Transform bt;
            if (r is SkinnedMeshRenderer sk && sk.sharedMesh != null)
            {
                b = sk.sharedMesh.bounds;
                bt = sk.transform;
            }
            else
            {
                MeshFilter mf = r.GetComponent<MeshFilter>();
                if (mf != null && mf.sharedMesh != null)
                {
                    b = mf.sharedMesh.bounds;
                    bt = mf.transform;
                }
                else
                {
                    Bounds wb = r.bounds;
                    Vector3 wmin = wb.min;
                    Vector3 wmax = wb.max;
                    for (int i = 0; i < 8; i++)
                    {
                        Vector3 worldCorner = new Vector3(
                            (i & 1) == 0 ? wmin.x : wmax.x,
                            (i & 2) == 0 ? wmin.y : wmax.y,
                            (i & 4) == 0 ? wmin.z : wmax.z);
                        Vector3 local = root.InverseTransformPoint(worldCorner);
                        min = Vector3.Min(min, local);
                        max = Vector3.Max(max, local);
                    }

                    any = true;
                    return;
                }
            }

            Vector3 bmin = b.min;
            Vector3 bmax = b.max;
            for (int i = 0; i < 8; i++)
            {
                Vector3 corner = new Vector3(
                    (i & 1) == 0 ? bmin.x : bmax.x,
                    (i & 2) == 0 ? bmin.y : bmax.y,
                    (i & 4) == 0 ? bmin.z : bmax.z);
                Vector3 rootLocal = root.InverseTransformPoint(bt.TransformPoint(corner));
                min = Vector3.Min(min, rootLocal);
                max = Vector3.Max(max, rootLocal);
                any = true;
            }
        }

        /// <summary>
        /// Depth-first search that checks root itself first, compares case-insensitively and
        /// includes inactive children. The first match wins, so later duplicates are never
        /// returned.
        /// </summary>
        private static Transform FindChildByName(Transform root, string name)
        {
            if (root == null)
            {
                return null;
            }

            if (string.Equals(root.name, name, StringComparison.OrdinalIgnoreCase))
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
        /// World AABB of active renderers only (the default GetComponentsInChildren). With none,
        /// returns a 1-unit box at root's position.
        /// </summary>
        private static Bounds Encapsulate(Transform root)
        {
            Renderer[] rs = root.GetComponentsInChildren<Renderer>();
            if (rs.Length == 0)
            {
                return new Bounds(root.position, Vector3.one);
            }

            Bounds b = rs[0].bounds;
            for (int i = 1; i < rs.Length; i++)
            {
                b.Encapsulate(rs[i].bounds);
            }

            return b;
        }

        /// <summary>
        /// Null counts as excluded.
        /// </summary>
        private static bool IsAntennaOrTurretRenderer(Renderer r)
        {
            if (r == null)
            {
                return true;
            }

            string n = r.name.ToLowerInvariant();
            return n.Contains("antenna") || n.Contains("anthena") || n.Contains("antena") || n.Contains("whip")
                   || n.Contains("aerial") || n.Contains("turret") || n.Contains("gun") || n.Contains("mgun");
        }

        /// <summary>
        /// Includes inactive GameObjects but skips disabled renderer components and antenna, turret
        /// or gun names. Falls back to Encapsulate when nothing qualifies.
        /// </summary>
        private static Bounds EncapsulateDriveable(Transform root)
        {
            Renderer[] rs = root.GetComponentsInChildren<Renderer>(true);
            Bounds b = default;
            bool any = false;
            foreach (Renderer r in rs)
            {
                if (r == null || !r.enabled || IsAntennaOrTurretRenderer(r))
                {
                    continue;
                }

                if (!any)
                {
                    b = r.bounds;
                    any = true;
                }
                else
                {
                    b.Encapsulate(r.bounds);
                }
            }

            return any ? b : Encapsulate(root);
        }

        /// <summary>
        /// Shifts each direct child by the bounds-center offset so the visual's origin lands on the
        /// center. Example: a center at local (0, 0.8, 0.3) moves every child by (0, −0.8, −0.3).
        /// Offsets under 0.1 (0.01 squared) are left alone.
        /// </summary>
        private static void RecenterOnAabb(Transform visual)
        {
            Bounds b = EncapsulateDriveable(visual);
            Vector3 localBefore = visual.InverseTransformPoint(b.center);
            if (localBefore.sqrMagnitude < 0.01f)
            {
                return;
            }

            for (int i = 0; i < visual.childCount; i++)
            {
                visual.GetChild(i).localPosition -= localBefore;
            }

            Physics.SyncTransforms();
        }

        /// <summary>
        /// Example: hull length 5.0 multiplies the scale by TargetLength / 5.0. Lengths under 0.5
        /// are ignored, and changes under 2% are skipped.
        /// </summary>
        private static void FitToTargetLength(Transform visual)
        {
            if (!TryMeasureHullWorld(visual, out float len, out _, out _, out _))
            {
                Bounds fb = EncapsulateDriveable(visual);
                len = Mathf.Max(fb.size.x, fb.size.z);
            }

            if (len < 0.5f)
            {
                return;
            }

            float k = M1117Config.TargetLength / len;
            if (Mathf.Abs(k - 1f) < 0.02f)
            {
                return;
            }

            visual.localScale *= k;
            Physics.SyncTransforms();
            Plugin.Log.LogInfo($"M1117 fit hull length {len:F2} → {M1117Config.TargetLength:F2}");
        }

        /// <summary>
        /// Uses the visual as its own root, so the AABB is in visual-local units. Each side is then
        /// multiplied by the visual's localScale (floored at 0.01), and the longer of X and Z is
        /// the length.
        /// </summary>
        private static bool TryMeasureHullWorld(Transform visual, out float len, out float wid, out float height, out bool zIsLength)
        {
            len = wid = height = 0f;
            zIsLength = true;
            if (!TryHullLocalAabb(visual, visual, out Vector3 vMin, out Vector3 vMax))
            {
                return false;
            }

            float lx = vMax.x - vMin.x;
            float hy = vMax.y - vMin.y;
            float lz = vMax.z - vMin.z;
            if (Mathf.Max(lx, lz) < 0.5f)
            {
                return false;
            }

            zIsLength = lz >= lx;
            Vector3 scale = visual.localScale;
            float wx = lx * Mathf.Max(0.01f, Mathf.Abs(scale.x));
            float wy = hy * Mathf.Max(0.01f, Mathf.Abs(scale.y));
            float wz = lz * Mathf.Max(0.01f, Mathf.Abs(scale.z));
            len = zIsLength ? wz : wx;
            wid = zIsLength ? wx : wz;
            height = wy;
            return true;
        }

        /// <summary>Spare outside any hub subtree — park on cargo/roof.</summary>
        private static void MountOrphanSpares(Transform visualRoot, Transform root, Transform[] hubs, float radius)
        {
            // Needs at least two hubs, and below that at least two non-null ones.
            if (visualRoot == null || root == null || hubs == null || hubs.Length < 2)
            {
                return;
            }

            float minLocalX = float.MaxValue;
            float maxLocalX = float.MinValue;
            float minLocalZ = float.MaxValue;
            float maxLocalZ = float.MinValue;
            float sumY = 0f;
            int n = 0;
            foreach (Transform h in hubs)
            {
                if (h == null)
                {
                    continue;
                }

                Vector3 loc = root.InverseTransformPoint(h.position);
                minLocalX = Mathf.Min(minLocalX, loc.x);
                maxLocalX = Mathf.Max(maxLocalX, loc.x);
                minLocalZ = Mathf.Min(minLocalZ, loc.z);
                maxLocalZ = Mathf.Max(maxLocalZ, loc.z);
                sumY += loc.y;
                n++;
            }

            if (n < 2)
            {
                return;
            }

            sumY /= n;
            float mountR = Mathf.Max(M1117Config.WheelRadiusMin, radius);
            // Mount point in root space. Example: radius 0.5 gives x = maxX − 0.05, y = mean hub
            // height + 0.775 and z = maxZ − 1.3.
            Vector3 mountLocal = new Vector3(
                maxLocalX - mountR * 0.10f,
                sumY + mountR * 1.55f,
                maxLocalZ - mountR * 2.6f);

            foreach (Renderer r in visualRoot.GetComponentsInChildren<Renderer>(true))
            {
                if (r == null)
                {
                    continue;
                }

                Transform t = r.transform;
                bool underHub = false;
                foreach (Transform hub in hubs)
                {
                    if (hub == null)
                    {
                        continue;
                    }

                    // A tire already under a hub, moved there with its wheel, is left alone.
                    if (t == hub || t.IsChildOf(hub))
                    {
                        underHub = true;
                        break;
                    }
                }

                if (underHub || !LooksLikeSpareTire(r))
                {
                    continue;
                }

                Vector3 rootLocal = root.InverseTransformPoint(GetMeshCenter(t));
                // Only spares within 1.2 of the root origin horizontally (1.44 = 1.2²), or more
                // than 1.15 above the mean hub height, are moved; others stay where they are.
                bool nearOrigin = rootLocal.x * rootLocal.x + rootLocal.z * rootLocal.z < 1.44f;
                bool onRoof = rootLocal.y > sumY + 1.15f;
                if (!nearOrigin && !onRoof)
                {
                    continue;
                }

                // The spare is reparented to the visual keeping its world pose, then only its
                // position changes; its rotation stays.
                t.SetParent(visualRoot, true);
                t.position = root.TransformPoint(mountLocal);
                Plugin.Log.LogInfo($"M1117 spare '{r.name}' moved off origin → {mountLocal}");
            }
        }

        /// <summary>
        /// Matches a name starting with "tire" or a shared material name containing "tire".
        /// </summary>
        private static bool LooksLikeSpareTire(Renderer r)
        {
            if (r.name.ToLowerInvariant().StartsWith("tire"))
            {
                return true;
            }

            Material m = r.sharedMaterial;
            return m != null && m.name.ToLowerInvariant().Contains("tire");
        }

        /// <summary>Tire / hub geometry near the wheel must move with the tire bone.</summary>
        private static void ParentCompanionMeshes(Transform visualRoot, Transform wheelT, Transform hub, string wheelLabel)
        {
            // Null arguments make this a no-op.
            if (visualRoot == null || wheelT == null || hub == null)
            {
                return;
            }

            Vector3 wheelCenter = GetMeshCenter(wheelT);
            string suffix = "";
            // Takes the suffix from the label: "wheel3" gives "3" and "wheel" gives "".
            string lab = wheelLabel != null ? wheelLabel.Trim().ToLowerInvariant() : "";
            if (lab.StartsWith("wheel") && lab.Length > 5)
            {
                suffix = lab.Substring(5);
            }

            foreach (Renderer r in visualRoot.GetComponentsInChildren<Renderer>(true))
            {
                if (r == null)
                {
                    continue;
                }

                Transform t = r.transform;
                // Skips the tire itself and anything already under this hub.
                if (t == wheelT || t == hub || t.IsChildOf(hub))
                {
                    continue;
                }

                string low = r.name.ToLowerInvariant();
                if (low.Contains("steering") || low.Contains("glass") || low.Contains("gunner") || low.Contains("hatch") || low.Contains("spare") || low.Contains("turret"))
                {
                    continue;
                }

                float d = (GetMeshCenter(t) - wheelCenter).sqrMagnitude;
                // 0.3025 is 0.55², so only meshes within 0.55 of the wheel center qualify.
                if (d >= 0.3025f)
                {
                    continue;
                }

                bool pair = low == "tire" + suffix
                            || low == "hub" + suffix
                            || (suffix.Length == 0 && (low == "tire" || low == "hub"));
                // Any name starting with tire or hub passes, which covers the exact
                // tire/hub+suffix names too. A nearby "tire2" can therefore join the hub of
                // "wheel".
                bool fallback = low.StartsWith("tire") || low.StartsWith("hub");
                if (!pair && !fallback)
                {
                    continue;
                }

                // The world pose is kept, so the mesh stays in place and now follows the joint.
                t.SetParent(hub, true);
            }
        }

        /// <summary>
        /// True when all three components are within 0.02 of 1.
        /// </summary>
        private static bool ApproximatelyOne(Vector3 v)
        {
            return Mathf.Abs(v.x - 1f) < 0.02f && Mathf.Abs(v.y - 1f) < 0.02f && Mathf.Abs(v.z - 1f) < 0.02f;
        }
    }
}
