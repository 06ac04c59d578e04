/*
 * Builds a spawned vehicle's physics and gameplay components in a fixed order: a Rigidbody tuned
 * from the drive profile, wheel colliders, a main body box with hood and trunk caps, the
 * controller and seating, then type-specific and shared add-ons, and finally a ground snap. Each
 * step tests the vehicle id against the per-type config predicates in the same order, Cougar
 * through C-130, and the first match hands that step to the type's own setup class. Ids that match
 * none fall through to the Humvee code here, which measures wheel bones and body renderers in the
 * root's local space to size the colliders. Add-ons that are optional sit in their own try blocks,
 * so a failure there is only logged.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace HmmwvMod;

internal static class HumveeVehicleSetup
{
    /// <summary>
    /// Returns the controller, or null if any step outside the inner try blocks throws. Components
    /// added before the failure are not removed here, so callers must check for null.
    /// </summary>
    internal static HumveeVehicleController Setup(
        GameObject            vehicleRoot,
        GameObject            visual,
        long                  ownerId,
        string                vehicleId = "humvee")
    {
        try
        {
            // Empty or null ids are treated as the default Humvee, so the config predicates and
            // components below always receive a non-empty id.
            if (string.IsNullOrEmpty(vehicleId))
                vehicleId = "humvee";


            // These flags are tested as if-chains in the same order everywhere below. If an id
            // matched more than one predicate, the earliest one (Cougar first) would win in every
            // step consistently.
            bool isCougar = CougarConfig.IsCougar(vehicleId);
            bool isMxt = MxtConfig.IsMxt(vehicleId);
            bool isM1117 = M1117Config.IsM1117(vehicleId);
            bool isMtvR = MtvRConfig.IsMtvR(vehicleId);
            bool isLavAd = LavAdConfig.IsLavAd(vehicleId);
            bool isM1A2 = M1A2Config.IsM1A2(vehicleId);
            bool isM3A3 = M3A3Config.IsM3A3(vehicleId);
            bool isC130 = C130Config.IsC130(vehicleId);
            // The drive profile supplies mass and angular damping. Continuous dynamic detection
            // keeps a heavy, fast body from tunnelling through thin geometry, and interpolation
            // smooths its rendered motion between physics steps.
            var profile   = HumveeConfig.GetDriveProfile(vehicleId);
            var rb        = vehicleRoot.AddComponent<Rigidbody>();
            rb.mass                   = profile.Mass;
            rb.interpolation          = RigidbodyInterpolation.Interpolate;
            rb.collisionDetectionMode = CollisionDetectionMode.ContinuousDynamic;
            rb.angularDamping         = profile.AngularDamping;

            // Body bounds are taken in world space before any collider is removed or the visual is
            // lifted. For the Humvee path they are the fallback hull size, and for every path they
            // are the first value of bounds.
            var bounds = CalculateBodyBounds(visual.transform);
            // Object.Destroy is deferred to the end of the frame, so the stripped components still
            // exist for the rest of this call.
            StripColliders(visual.transform);
            StripEmbeddedContainers(visual.transform);

            // Одна основная коробка — без тяжёлого MeshCollider.
            var boxColl   = vehicleRoot.AddComponent<BoxCollider>();
            // Both values are in the root's local space. bottomLocalY is used only as the body
            // floor when no wheel collider was created.
            var centerLoc = vehicleRoot.transform.InverseTransformPoint(bounds.center);
            float bottomLocalY = vehicleRoot.transform.InverseTransformPoint(bounds.min).y;

            // Each per-type helper returns the wheel colliders, their source bones, a front-axle
            // flag per wheel and the average wheel radius. These arrays are index-aligned, and the
            // controller relies on that alignment.
            var (wc, wheelBones, wheelFront, avgWheelRadius) = isCougar
                ? CougarVehicleSetup.SetupWheelColliders(vehicleRoot.transform, visual.transform)
                : isMxt
                    ? MxtVehicleSetup.SetupWheelColliders(vehicleRoot.transform, visual.transform)
                    : isM1117
                        ? M1117VehicleSetup.SetupWheelColliders(vehicleRoot.transform, visual.transform)
                        : isMtvR
                            ? MtvRVehicleSetup.SetupWheelColliders(vehicleRoot.transform, visual.transform)
                            : isLavAd
                                ? LavAdVehicleSetup.SetupWheelColliders(vehicleRoot.transform, visual.transform)
                                : isM1A2
                                    ? M1A2VehicleSetup.SetupWheelColliders(vehicleRoot.transform, visual.transform)
                                    : isM3A3
                                        ? M3A3VehicleSetup.SetupWheelColliders(vehicleRoot.transform, visual.transform)
                                        : isC130
                                            ? C130VehicleSetup.SetupWheelColliders(vehicleRoot.transform, visual.transform)
                                            : SetupHumveeWheelColliders(vehicleRoot.transform, visual.transform);

            // The lift moves only the visual mesh relative to the root; the wheel colliders were
            // placed above from bone positions before this shift. The Humvee path applies no lift
            // here.
            if (isCougar)
            {
                // Кугуар: подъём визуала кузова на 0.16 м.
                var vis = visual.transform.localPosition;
                vis.y += CougarConfig.VisualChassisLift;
                visual.transform.localPosition = vis;
                Plugin.Log.LogInfo($"Cougar visual chassis lift +{CougarConfig.VisualChassisLift:F2}m");
            }
            else if (isMxt)
            {
                // MXT — небольшой подъём визуала кузова.
                var vis = visual.transform.localPosition;
                vis.y += MxtConfig.VisualChassisLift;
                visual.transform.localPosition = vis;
                Plugin.Log.LogInfo($"MXT visual chassis lift +{MxtConfig.VisualChassisLift:F2}m");
            }
            else if (isM1117)
            {
                // M1117 ASV — низкий бронекорпус.
                var vis = visual.transform.localPosition;
                vis.y += M1117Config.VisualChassisLift;
                visual.transform.localPosition = vis;
                Plugin.Log.LogInfo($"M1117 visual chassis lift +{M1117Config.VisualChassisLift:F2}m");
            }
            else if (isMtvR)
            {
                // MTVR — грузовой.
                var vis = visual.transform.localPosition;
                vis.y += MtvRConfig.VisualChassisLift;
                visual.transform.localPosition = vis;
                Plugin.Log.LogInfo($"MTVR visual chassis lift +{MtvRConfig.VisualChassisLift:F2}m");
            }
            else if (isLavAd)
            {
                // LAV-AD — без подъёма.
                var vis = visual.transform.localPosition;
                vis.y += LavAdConfig.VisualChassisLift;
                visual.transform.localPosition = vis;
                Plugin.Log.LogInfo($"LAV-AD visual chassis lift +{LavAdConfig.VisualChassisLift:F2}m");
            }
            else if (isM1A2)
            {
                var vis = visual.transform.localPosition;
                vis.y += M1A2Config.VisualChassisLift;
                visual.transform.localPosition = vis;
                Plugin.Log.LogInfo($"M1A2 visual chassis lift +{M1A2Config.VisualChassisLift:F2}m");
            }
            else if (isM3A3)
            {
                var vis = visual.transform.localPosition;
                vis.y += M3A3Config.VisualChassisLift;
                visual.transform.localPosition = vis;
                Plugin.Log.LogInfo($"M3A3 visual chassis lift +{M3A3Config.VisualChassisLift:F2}m");
            }
            else if (isC130)
            {
                var vis = visual.transform.localPosition;
                vis.y += C130Config.VisualChassisLift;
                visual.transform.localPosition = vis;
                Plugin.Log.LogInfo($"C-130 visual chassis lift +{C130Config.VisualChassisLift:F2}m");
            }

            // Both caps are created for every vehicle type. The per-type ApplyBodyColliders, or
            // the Humvee block below, sizes all three boxes.
            var hoodCap  = vehicleRoot.AddComponent<BoxCollider>();
            var trunkCap = vehicleRoot.AddComponent<BoxCollider>();

            if (isCougar)
            {
                CougarVehicleSetup.ApplyBodyColliders(vehicleRoot.transform, boxColl, hoodCap, trunkCap, wc, visual.transform);
                // For non-Humvee types, bounds is replaced by a cabin box from the type helper.
                // Seating and the trunk then receive that box instead of the whole visual.
                bounds = CougarVehicleSetup.GetCabinWorldBounds(vehicleRoot.transform, wc, visual.transform);
            }
            else if (isMxt)
            {
                MxtVehicleSetup.ApplyBodyColliders(vehicleRoot.transform, boxColl, hoodCap, trunkCap, wc, visual.transform);
                bounds = MxtVehicleSetup.GetCabinWorldBounds(vehicleRoot.transform, wc, visual.transform);
            }
            else if (isM1117)
            {
                M1117VehicleSetup.ApplyBodyColliders(vehicleRoot.transform, boxColl, hoodCap, trunkCap, wc, visual.transform);
                bounds = M1117VehicleSetup.GetCabinWorldBounds(vehicleRoot.transform, wc, visual.transform);
            }
            else if (isMtvR)
            {
                MtvRVehicleSetup.ApplyBodyColliders(vehicleRoot.transform, boxColl, hoodCap, trunkCap, wc, visual.transform);
                bounds = MtvRVehicleSetup.GetCabinWorldBounds(vehicleRoot.transform, wc, visual.transform);
            }
            else if (isLavAd)
            {
                LavAdVehicleSetup.ApplyBodyColliders(vehicleRoot.transform, boxColl, hoodCap, trunkCap, wc, visual.transform);
                bounds = LavAdVehicleSetup.GetCabinWorldBounds(vehicleRoot.transform, wc, visual.transform);
            }
            else if (isM1A2)
            {
                M1A2VehicleSetup.ApplyBodyColliders(vehicleRoot.transform, boxColl, hoodCap, trunkCap, wc, visual.transform);
                bounds = M1A2VehicleSetup.GetCabinWorldBounds(vehicleRoot.transform, wc, visual.transform);
            }
            else if (isM3A3)
            {
                M3A3VehicleSetup.ApplyBodyColliders(vehicleRoot.transform, boxColl, hoodCap, trunkCap, wc, visual.transform);
                bounds = M3A3VehicleSetup.GetCabinWorldBounds(vehicleRoot.transform, wc, visual.transform);
            }
            else if (isC130)
            {
                C130VehicleSetup.ApplyBodyColliders(vehicleRoot.transform, boxColl, hoodCap, trunkCap, wc, visual.transform);
                bounds = C130VehicleSetup.GetCabinWorldBounds(vehicleRoot.transform, wc, visual.transform);
            }
            else
            {
                Transform vr = vehicleRoot.transform;
                // Default values come from the world-space bounds converted to local space. They
                // are kept only if TryHumveeLocalBodyAabb fails, which happens when it finds no
                // body renderer or a span of 0.4 m or less.
                float localMaxY    = vr.InverseTransformPoint(bounds.max).y;
                // Коллайдер — по геометрии корпуса (без багажника, антенн и колёс);
                // ширина ограничена колеёй, низ — от колёс, верх — по корпусу.
                float hullW        = bounds.size.x;   // поперёк
                float hullFootD    = bounds.size.z;   // вдоль оси
                float hullCenterX  = centerLoc.x;
                float visualHullZMin = vr.InverseTransformPoint(bounds.min).z;
                float visualHullZMax = vr.InverseTransformPoint(bounds.max).z;

                // The local AABB uses mesh-space corners and includes inactive renderers, so it
                // stays tight when the root is rotated. A world AABB would grow with yaw.
                if (TryHumveeLocalBodyAabb(vr, visual.transform, out Vector3 hullMin, out Vector3 hullMax))
                {
                    hullW = hullMax.x - hullMin.x;
                    hullFootD = hullMax.z - hullMin.z;
                    hullCenterX = (hullMin.x + hullMax.x) * 0.5f;
                    visualHullZMin = hullMin.z;
                    visualHullZMax = hullMax.z;
                    localMaxY = hullMax.y;
                }

                float trackWidth = MeasureHumveeWheelTrack(vr, wc);
                // Tracks of 0.4 m or less, including 0 when fewer than two wheels exist, are
                // ignored. For example, wheels at local x -0.9 and 0.9 give a 1.8 m track, and the
                // hull width is capped at 1.8 times BodyColliderMaxTrackWidth.
                if (trackWidth > 0.4f)
                    hullW = Mathf.Min(hullW, trackWidth * HumveeConfig.BodyColliderMaxTrackWidth);
                float hullCenterZ = (visualHullZMax + visualHullZMin) * 0.5f;
                float hullHalfFoot = (visualHullZMax - visualHullZMin) * 0.5f;
                float bodyFloorY = bottomLocalY;
                // The floor comes first from the first wheel bone's axle height, then from the
                // first wheel collider. If no colliders exist, the visual's bottom is used
                // instead.
                if (wc.Length > 0)
                {
                    if (wheelBones != null && wheelBones.Length > 0 && wheelBones[0] != null)
                        bodyFloorY = vr.InverseTransformPoint(wheelBones[0].position).y;
                    else if (wc[0] != null)
                        bodyFloorY = vr.InverseTransformPoint(wc[0].transform.position).y;
                }

                // The body box begins one average wheel radius above the axle, roughly at tyre
                // top, so the box does not overlap the wheel colliders. For example, an axle at
                // local y 0.40 with radius 0.35 gives a bottom of 0.75.
                float hullBodyBottom = bodyFloorY + avgWheelRadius;
                // The height is clamped to at least 0.5 m. Continuing the example, a hull top of
                // 1.90 gives a height of 1.15 and a box centre at 0.75 + 0.575 = 1.325.
                float bodyHeight = Mathf.Max(localMaxY - hullBodyBottom, 0.5f);
                // The result reduces to the body height times BodyColliderHeightScale, with a
                // floor of 0.45 m.
                float mainBoxHeight = Mathf.Max(hullBodyBottom + bodyHeight * HumveeConfig.BodyColliderHeightScale - hullBodyBottom, 0.45f);
                float mainCenterY = hullBodyBottom + bodyHeight * 0.5f;

                // Капот / багажник: накладки спереди и сзади, смещённые на 70% полудлины корпуса.
                float capLength    = hullHalfFoot * HumveeConfig.EndCapLengthScale;
                // Caps sit symmetrically on the hull's Z centre, with +Z as the hood and -Z as the
                // trunk. For example, a 4.8 m hull (half 2.4) puts each cap 2.4 ×
                // EndCapOffsetScale from the centre.
                float capOffsetZ = hullHalfFoot * HumveeConfig.EndCapOffsetScale;

                boxColl.center  = new Vector3(hullCenterX, mainCenterY, hullCenterZ);
                boxColl.size    = new Vector3(hullW * HumveeConfig.BodyColliderWidthScale, mainBoxHeight, hullFootD * HumveeConfig.BodyColliderLengthScale);

                hoodCap.center  = new Vector3(hullCenterX, mainCenterY, hullCenterZ + capOffsetZ);
                // The caps are 4% shorter than the main box but share its centre height, so they
                // end slightly inside its top and bottom faces.
                hoodCap.size    = new Vector3(hullW * HumveeConfig.EndCapWidthScale, mainBoxHeight * 0.96f, capLength);

                trunkCap.center = new Vector3(hullCenterX, mainCenterY, hullCenterZ - capOffsetZ);
                trunkCap.size   = new Vector3(hullW * HumveeConfig.EndCapWidthScale, mainBoxHeight * 0.96f, capLength);

                Plugin.Log.LogInfo(
                    $"Colliders: body {boxColl.size} (local hull {hullW:F2}x{hullFootD:F2} " +
                    $"track={trackWidth:F2}) hood/trunk cap {hoodCap.size.z:F2}m");
            }

            // The controller must be initialised before seating, because seating takes it as an
            // argument. The back-reference Seating is assigned only after seating is initialised.
            var controller = vehicleRoot.AddComponent<HumveeVehicleController>();
            controller.Initialize(ownerId, wc, wheelBones, wheelFront, vehicleId);

            var seating = vehicleRoot.AddComponent<HumveeSeating>();
            seating.Initialize(controller, ownerId, bounds, vehicleId);
            controller.Seating = seating;

            // These add-ons are each wrapped separately, so a failing turret does not prevent the
            // buoyancy or waterjet components from being added.
            if (isLavAd)
            {
                try
                {
                    var turret = vehicleRoot.AddComponent<LavAdTurret>();
                    turret.Initialize(controller, visual.transform);
                }
                catch (Exception ex) { Plugin.Log.LogWarning($"LAV-AD turret: {ex.Message}"); }

                try
                {
                    var buoy = vehicleRoot.AddComponent<LavAdBuoyancy>();
                    buoy.Initialize(controller, visual.transform);
                }
                catch (Exception ex) { Plugin.Log.LogWarning($"LAV-AD float: {ex.Message}"); }

                try
                {
                    var jets = vehicleRoot.AddComponent<LavAdWaterjets>();
                    jets.Initialize(controller, visual.transform);
                }
                catch (Exception ex) { Plugin.Log.LogWarning($"LAV-AD waterjets: {ex.Message}"); }
            }
            else if (isM1A2 || isM3A3)
            {
                try
                {
                    var tank = vehicleRoot.AddComponent<TankTurret>();
                    tank.Initialize(controller, visual.transform);
                }
                catch (Exception ex) { Plugin.Log.LogWarning($"Tank turret: {ex.Message}"); }
            }
            else if (isC130)
            {
                try { vehicleRoot.AddComponent<C130Flight>().Initialize(controller, visual.transform); }
                catch (Exception ex) { Plugin.Log.LogWarning($"C-130 flight: {ex.Message}"); }

                try { vehicleRoot.AddComponent<C130Ramp>().Initialize(controller, visual.transform); }
                catch (Exception ex) { Plugin.Log.LogWarning($"C-130 ramp: {ex.Message}"); }

                try { vehicleRoot.AddComponent<C130CargoWalk>().Initialize(controller); }
                catch (Exception ex) { Plugin.Log.LogWarning($"C-130 cargo walk: {ex.Message}"); }

                try { vehicleRoot.AddComponent<C130Gear>().Initialize(controller, visual.transform); }
                catch (Exception ex) { Plugin.Log.LogWarning($"C-130 gear: {ex.Message}"); }

                try { vehicleRoot.AddComponent<C130CockpitAudio>().Initialize(controller); }
                catch (Exception ex) { Plugin.Log.LogWarning($"C-130 cockpit audio: {ex.Message}"); }

                try { vehicleRoot.AddComponent<C130Hud>().Initialize(controller); }
                catch (Exception ex) { Plugin.Log.LogWarning($"C-130 HUD: {ex.Message}"); }

                try { vehicleRoot.AddComponent<C130Lights>().Initialize(controller, visual.transform); }
                catch (Exception ex) { Plugin.Log.LogWarning($"C-130 lights: {ex.Message}"); }
            }

            // The shared add-ons are added for every type; the C-130 skips only the dashboard,
            // exhaust, trunk and headlights.
            try { vehicleRoot.AddComponent<HumveeDestructible>().Initialize(controller); }
            catch (Exception ex) { Plugin.Log.LogWarning($"Destructible: {ex.Message}"); }

            try { vehicleRoot.AddComponent<HumveeEngineAudio>().Initialize(controller, vehicleId); }
            catch (Exception ex) { Plugin.Log.LogWarning($"Audio: {ex.Message}"); }

            try { vehicleRoot.AddComponent<HumveeDoorAudio>().Initialize(vehicleId); }
            catch (Exception ex) { Plugin.Log.LogWarning($"Door audio: {ex.Message}"); }

            try
            {
                if (!isC130)
                {
                    var dash = vehicleRoot.AddComponent<HumveeDashboard>();
                    dash.Initialize(controller);
                    dash.SetSeating(seating);
                }
            }
            catch (Exception ex) { Plugin.Log.LogWarning($"Dashboard: {ex.Message}"); }

            if (!isC130) // C-130 — без выхлопа/багажника
            {
                try { vehicleRoot.AddComponent<HumveeExhaust>().Initialize(controller, visual.transform); }
                catch (Exception ex) { Plugin.Log.LogWarning($"Exhaust: {ex.Message}"); }
            }

            if (!isC130)
            {
                try { vehicleRoot.AddComponent<HumveeTrunk>().Initialize(ownerId, bounds, vehicleId, visual.transform); }
                catch (Exception ex) { Plugin.Log.LogWarning($"Trunk: {ex.Message}"); }
            }

            // Snapping runs after all colliders and add-ons exist. The Humvee version disables
            // every collider under the root during its ray, so the vehicle cannot hit itself.
            if (isCougar)
                CougarVehicleSetup.SnapToGround(vehicleRoot.transform, wc, visual.transform, wheelBones);
            else if (isMxt)
                MxtVehicleSetup.SnapToGround(vehicleRoot.transform, wc, visual.transform, wheelBones);
            else if (isM1117)
                M1117VehicleSetup.SnapToGround(vehicleRoot.transform, wc, visual.transform, wheelBones);
            else if (isMtvR)
                MtvRVehicleSetup.SnapToGround(vehicleRoot.transform, wc, visual.transform, wheelBones);
            else if (isLavAd)
                LavAdVehicleSetup.SnapToGround(vehicleRoot.transform, wc, visual.transform, wheelBones);
            else if (isM1A2)
                M1A2VehicleSetup.SnapToGround(vehicleRoot.transform, wc, visual.transform, wheelBones);
            else if (isM3A3)
                M3A3VehicleSetup.SnapToGround(vehicleRoot.transform, wc, visual.transform, wheelBones);
            else if (isC130)
                C130VehicleSetup.SnapToGround(vehicleRoot.transform, wc, visual.transform, wheelBones);
            else
                SnapHumveeToGround(vehicleRoot.transform, wc);

            // The snap moved the root, so the earlier world-space bounds are stale. They are
            // recomputed from the visual before the headlights, which take world bounds, are
            // placed.
            bounds = CalculateBodyBounds(visual.transform);
            HumveeVisualUtil.EnableShadowsRecursive(visual);

            try { if (!isC130) vehicleRoot.AddComponent<HumveeHeadlights>().Initialize(controller, visual.transform, bounds); }
            catch (Exception ex) { Plugin.Log.LogWarning($"Headlights: {ex.Message}"); }

            try { vehicleRoot.AddComponent<HumveeWheelEffects>().Initialize(controller); }
            catch (Exception ex) { Plugin.Log.LogWarning($"WheelEffects: {ex.Message}"); }

            try { vehicleRoot.AddComponent<HumveeWaterStall>().Initialize(controller, visual.transform); }
            catch (Exception ex) { Plugin.Log.LogWarning($"WaterStall: {ex.Message}"); }

            Plugin.Log.LogInfo($"Wheels ready: {wc.Length} for '{vehicleId}'");
            Plugin.Log.LogInfo($"Visual AABB size={bounds.size} for '{vehicleId}'");
            Plugin.Log.LogInfo("Vehicle setup complete.");

            return controller;
        }
        catch (Exception ex)
        {
            // The full exception, including the stack, is logged rather than only the message,
            // because this path leaves the vehicle half-built.
            Plugin.Log.LogError($"Vehicle setup failed: {ex}");
            return null;
        }
    }

    /// <summary>
    /// Only the C-130 has a post-attach step; every other id is a no-op here, as is a null visual.
    /// </summary>
    internal static void FinalizeVisualAfterAttach(GameObject visual, string vehicleId)
    {
        if (visual == null) return;
        if (C130Config.IsC130(vehicleId))
            C130VehicleSetup.FinalizeAfterAttach(visual);
    }

    /// <summary>
    /// Unlike Setup, a null id is not replaced with the Humvee default. It is passed straight to
    /// the predicates, and when none matches the uniform Humvee scale is applied.
    /// </summary>
    internal static void ApplySpawnScale(GameObject visual,
        string vehicleId = null)
    {
        if (visual == null) return;

        if (CougarConfig.IsCougar(vehicleId))
        {
            CougarVehicleSetup.ApplySpawnScale(visual);
            return;
        }
        if (MxtConfig.IsMxt(vehicleId))
        {
            MxtVehicleSetup.ApplySpawnScale(visual);
            return;
        }
        if (M1117Config.IsM1117(vehicleId))
        {
            M1117VehicleSetup.ApplySpawnScale(visual);
            return;
        }
        if (MtvRConfig.IsMtvR(vehicleId))
        {
            MtvRVehicleSetup.ApplySpawnScale(visual);
            return;
        }
        if (LavAdConfig.IsLavAd(vehicleId))
        {
            LavAdVehicleSetup.ApplySpawnScale(visual);
            return;
        }
        if (M1A2Config.IsM1A2(vehicleId))
        {
            M1A2VehicleSetup.ApplySpawnScale(visual);
            return;
        }
        if (M3A3Config.IsM3A3(vehicleId))
        {
            M3A3VehicleSetup.ApplySpawnScale(visual);
            return;
        }
        if (C130Config.IsC130(vehicleId))
        {
            C130VehicleSetup.ApplySpawnScale(visual);
            return;
        }
        // The scale is uniform on all three axes, so wheel and body measurements made later in
        // world space already include it.
        visual.transform.localScale = Vector3.one * HumveeConfig.SpawnScale;
        Plugin.Log.LogInfo($"Humvee spawn scale → {visual.transform.localScale}");
    }

    // ------------------------------------------------------------------ //
    //  Все 4 колеса (передние + задние)
    // ------------------------------------------------------------------ //
    private static (WheelCollider[] colliders, Transform[] bones, bool[] isFront, float wheelRadius)
        SetupHumveeWheelColliders(Transform root, Transform visualRoot)
    {
        // Front wheels are marked by "_01_" in the bone name. Order in this array sets collider
        // index order, so index 0 is the front-left wheel when that bone is found.
        string[] names =
        {
            "left_wheel_01_jnt",
            "right_wheel_01_jnt",
            "left_wheel_02_jnt",
            "right_wheel_02_jnt"
        };

        var colliders = new List<WheelCollider>();
        var bones     = new List<Transform>();
        var isFront   = new List<bool>();
        float sumRadius = 0f;
        int   radiusCount = 0;

        // Inactive transforms are included, so a hidden wheel bone is still found. When several
        // transforms share a name, the first in hierarchy order is used.
        var all = visualRoot.GetComponentsInChildren<Transform>(true);

        foreach (var wName in names)
        {
            Transform wBone = null;
            foreach (var t in all)
                if (t.name == wName) { wBone = t; break; }

            // A missing bone is skipped, so the returned arrays can hold fewer than four entries
            // but remain index-aligned.
            if (wBone == null)
            {
                Plugin.Log.LogWarning($"Wheel '{wName}' not found");
                continue;
            }

            bool front = wName.Contains("_01_");
            float radius = MeasureWheelMeshRadius(wBone);
            // Radii under 0.15 m are treated as a failed measurement and replaced with 0.35 m.
            // MeasureWheelMeshRadius also returns 0.35 when the bone has no renderers.
            if (radius < 0.15f) radius = 0.35f; // fallback HMMWV 37"

            var wcObj = new GameObject("WC_" + wName);
            wcObj.transform.SetParent(root, false);

            Vector3 localPos = root.InverseTransformPoint(wBone.position);
            // This local rotation gives the collider the bone's world orientation.
            // AlignWheelColliderToBone then starts from that orientation when it turns the
            // collider's right axis onto the axle.
            wcObj.transform.localRotation = Quaternion.Inverse(root.rotation) * wBone.rotation;
            AlignWheelColliderToBone(wcObj.transform, wBone, root);

            var wc = wcObj.AddComponent<WheelCollider>();
            wc.radius = radius;

            // sinkLift = opposite of sinkDown: keeps the mesh above the terrain
            float sinkLift = ComputeWheelSinkLift(wBone, wc.radius);
            float targetRestLift  = wc.radius * 0.2f;
            // The rest lift is 20% of the radius; for r = 0.35 that is 0.07 m. It is added to the
            // sink lift and the config lift, along local up from the bone's position.
            wcObj.transform.localPosition = localPos + Vector3.up * (sinkLift + targetRestLift + HumveeConfig.WheelVerticalLift);

            // 28 cm suspension travel
            wc.suspensionDistance = 0.28f;
            // The spring and damper are tuned together with the 0.28 m travel. A target position
            // of 0.52 sets the rest point a little past the middle of that travel.
            wc.mass               = 30f;

            var spring          = wc.suspensionSpring;
            spring.spring       = 35000f;
            spring.damper       = 4500f;
            spring.targetPosition = 0.52f;
            wc.suspensionSpring = spring;

            var fwd          = wc.forwardFriction;
            // Forward grip peaks at slip 0.4 and falls to half at 0.8, scaled by stiffness 1.5.
            fwd.extremumSlip  = 0.4f;
            fwd.extremumValue = 1.0f;
            fwd.asymptoteSlip = 0.8f;
            fwd.asymptoteValue= 0.5f;
            fwd.stiffness     = 1.5f;
            wc.forwardFriction = fwd;

            var side          = wc.sidewaysFriction;
            // Lateral grip peaks earlier, at slip 0.25, and keeps 75% at 0.5 with stiffness 2.0.
            // Sideways sliding is therefore resisted more than wheelspin.
            side.extremumSlip  = 0.25f;
            side.extremumValue = 1.0f;
            side.asymptoteSlip = 0.5f;
            side.asymptoteValue= 0.75f;
            side.stiffness     = 2.0f;
            wc.sidewaysFriction = side;

            colliders.Add(wc);
            bones.Add(wBone);
            isFront.Add(front);
            sumRadius += radius;
            radiusCount++;

            Plugin.Log.LogInfo($"WheelCollider '{wName}' r={radius:F3} sinkLift={sinkLift:F3} front={front}");
        }

        // The average counts only wheels that were found. With none, 0.35 m is returned so that
        // body-floor sums stay finite.
        return (colliders.ToArray(), bones.ToArray(), isFront.ToArray(),
            radiusCount > 0 ? sumRadius / radiusCount : 0.35f);
    }

    // ------------------------------------------------------------------ //
    //  UPRIGHT. Humvee: автоориентация вверх + землю снизу (не центр AABB мира).
    // ------------------------------------------------------------------ //
    private static void SnapHumveeToGround(Transform root, WheelCollider[] wheels)
    {
        // Only yaw is kept, so a vehicle spawned tilted is stood upright before the ground is
        // measured.
        float yaw = root.eulerAngles.y;
        root.rotation = Quaternion.Euler(0f, yaw, 0f);

        var colliders = root.GetComponentsInChildren<Collider>(true);
        // The saved flags restore each collider's previous enabled state. A collider that was
        // already disabled stays disabled after the ray.
        var saved     = new bool[colliders.Length];
        for (int i = 0; i < colliders.Length; i++)
        {
            saved[i] = colliders[i] != null && colliders[i].enabled;
            if (colliders[i] != null) colliders[i].enabled = false;
        }

        // The ray starts 20 m above the root and travels 80 m, so it finds ground up to 60 m
        // below. It tests all layers and ignores triggers.
        bool hit = Physics.Raycast(
            root.position + Vector3.up * 20f,
            Vector3.down, out var hitInfo, 80f,
            ~0, QueryTriggerInteraction.Ignore);

        for (int i = 0; i < colliders.Length; i++)
            if (colliders[i] != null)
                colliders[i].enabled = saved[i];

        // With no hit the vehicle is left upright where it was.
        if (!hit) return;

        float bottomY = root.position.y;
        if (wheels != null && wheels.Length > 0)
        {
            // The lowest wheel bottom, the centre minus the radius, becomes the contact point. For
            // example, ground at 10.0 and a bottom at 12.3 move the root down by 2.3 m plus
            // SpawnGroundOffset.
            bottomY = float.MaxValue;
            foreach (var wc in wheels)
            {
                if (wc == null) continue;
                bottomY = Mathf.Min(bottomY, wc.transform.position.y - wc.radius);
            }
        }

        Vector3 pos = root.position;
        pos.y += hitInfo.point.y - bottomY + HumveeConfig.SpawnGroundOffset;
        root.position = pos;
        // SyncTransforms pushes the new pose to the physics scene immediately, so colliders are at
        // the snapped height before the next simulation step.
        Physics.SyncTransforms();
        Plugin.Log.LogInfo(
            $"Humvee SnapToGround y={pos.y:F2} ground={hitInfo.point.y:F2} bottom={bottomY:F2}");
    }

    private static void AlignWheelColliderToBone(
        Transform wcTransform, Transform wheelBone, Transform vehicleRoot)
    {
        var vehicleForward = vehicleRoot.forward;

        // Ось колеса — ось вращения (поперёк машины)
        var axleDir = GetWheelAxleDirection(wheelBone, vehicleForward);

        // WheelCollider локальный axis = wc.transform.right.
        // Делаем его совпадающим с осью колеса в мире.
        var q = Quaternion.FromToRotation(wcTransform.right, axleDir) * wcTransform.rotation;

        // Если вперёд колеса смотрит против машины — поворачиваем на 180° вокруг оси.
        var qForward = q * Vector3.forward;
        // A 180-degree turn about the axle keeps the axle unchanged but reverses forward, so the
        // collider's forward always has a non-negative dot with the vehicle's forward.
        if (Vector3.Dot(qForward, vehicleForward) < 0f)
            q = Quaternion.AngleAxis(180f, axleDir) * q;

        wcTransform.rotation = q;
    }

    private static Vector3 GetWheelAxleDirection(Transform wheelBone, Vector3 vehicleForward)
    {
        // Из локальных осей кости берём ту, что меньше всего направлена вдоль машины, —
        // это ось вращения.
        var r = wheelBone.right;
        // The bone axis least aligned with the vehicle's forward is taken as the axle. Because the
        // comparison is strict, ties keep the earlier axis, so right wins over up and up wins over
        // forward.
        var worstDot = Mathf.Abs(Vector3.Dot(r.normalized, vehicleForward));
        var axis = r;

        var candidates = new[]
        {
            wheelBone.up,
            wheelBone.forward
        };

        foreach (var c in candidates)
        {
            float dot = Mathf.Abs(Vector3.Dot(c.normalized, vehicleForward));
            // For example, if right scores 0.02 and up and forward both score 0.70, right is kept.
            if (dot < worstDot)
            {
                worstDot = dot;
                axis = c;
            }
        }

        return axis.normalized;
    }

    private static float MeasureWheelMeshRadius(Transform wheelBone)
    {
        // Only active renderers are found, because no includeInactive flag is passed. The bounds
        // are world-space, so they already include spawn scale and rotation.
        var meshRenderers = wheelBone.GetComponentsInChildren<Renderer>();
        if (meshRenderers.Length == 0) return 0.35f;

        var bounds = meshRenderers[0].bounds;
        for (int i = 1; i < meshRenderers.Length; i++)
            bounds.Encapsulate(meshRenderers[i].bounds);

        // Радиус — наибольшая полуось AABB колеса
        Vector3 ext = bounds.extents;
        // The largest half-extent is used, so a wheel with extents (0.20, 0.45, 0.45) gives a
        // radius of 0.45 whichever world axis the axle lies on.
        return Mathf.Max(ext.y, ext.x, ext.z);
    }

    /// <summary>
    /// Насколько поднять WheelCollider, чтобы меш колеса не тонул в земле.
    /// Возвращает неотрицательное число.
    /// </summary>
    private static float ComputeWheelSinkLift(Transform wheelBone, float colliderRadius)
    {
        var meshRenderers = wheelBone.GetComponentsInChildren<Renderer>();
        // Without a mesh, the wheel is lifted by a fixed 12% of the collider radius.
        if (meshRenderers.Length == 0) return colliderRadius * 0.12f;

        var bounds = meshRenderers[0].bounds;
        for (int i = 1; i < meshRenderers.Length; i++)
            bounds.Encapsulate(meshRenderers[i].bounds);

        float meshBottom = bounds.min.y;
        // World-space depth that the mesh extends below the WC bottom
        float worldExtraDepth = (wheelBone.position.y - colliderRadius) - meshBottom + HumveeConfig.WheelGroundClearance;

        // World-space radius of the mesh (half-height)
        float meshRadius = (bounds.max.y - bounds.min.y) * 0.5f;

        // Raise by the sink depth plus part of the excess of mesh radius over collider radius.
        float minLift        = Mathf.Max(0f, worldExtraDepth);
        float gapAboveWCBottom = Mathf.Max(0f, meshRadius - colliderRadius);

        // Only 65% of the extra mesh radius is added. Continuing the example, a mesh half-height
        // of 0.45 gives a gap of 0.05 and a total lift of 0.07 + 0.0325 = 0.1025.
        return Mathf.Max(0f, minLift + gapAboveWCBottom * 0.65f);
    }

    /// <summary>Кузов без багажника на крыше, антенн, колёс и мелочи.</summary>
    private static bool IsHumveeBodyColliderRenderer(Renderer r)
    {
        if (r == null) return false;
        // Names are matched case-insensitively by substring, so any renderer whose name contains
        // one of these words anywhere is excluded from body sizing.
        string n = r.name.ToLowerInvariant();
        return !n.Contains("rack") && !n.Contains("antenna") && !n.Contains("rope")
            && !n.Contains("net") && !n.Contains("mount") && !n.Contains("wheel")
            && !n.Contains("mirror") && !n.Contains("spare");
    }

    /// <summary>Колея = разброс колёс по X в локальных координатах корня.</summary>
    private static float MeasureHumveeWheelTrack(Transform root, WheelCollider[] wheels)
    {
        if (root == null || wheels == null) return 0f;
        float minX = float.MaxValue, maxX = float.MinValue;
        int n = 0;
        foreach (var wc in wheels)
        {
            if (wc == null) continue;
            var local = root.InverseTransformPoint(wc.transform.position);
            minX = Mathf.Min(minX, local.x);
            maxX = Mathf.Max(maxX, local.x);
            n++;
        }

        // At least two non-null wheels are needed; otherwise 0 is returned, which the caller
        // treats as unknown.
        return n >= 2 ? maxX - minX : 0f;
    }

    private static bool TryHumveeLocalBodyAabb(Transform root, Transform visual,
        out Vector3 min, out Vector3 max)
    {
        min = new Vector3(float.MaxValue, float.MaxValue, float.MaxValue);
        max = new Vector3(float.MinValue, float.MinValue, float.MinValue);
        if (root == null || visual == null) return false;

        // Inactive renderers are included here, unlike CalculateBodyBounds, so hidden body parts
        // still shape the collider.
        var renderers = visual.GetComponentsInChildren<Renderer>(true);
        bool any = false;
        foreach (var r in renderers)
        {
            if (!IsHumveeBodyColliderRenderer(r)) continue;
            EncapsulateRendererInRoot(root, r, ref min, ref max, ref any);
        }

        // The box is rejected if no body renderer was found or if its width or length is 0.4 m or
        // less, which keeps degenerate boxes from replacing the fallback bounds.
        return any && max.x - min.x > 0.4f && max.z - min.z > 0.4f;
    }

    internal static void EncapsulateRendererInRoot(Transform root, Renderer r,
        ref Vector3 min, ref Vector3 max, ref bool any)
    {
        Bounds local;
        Transform meshSpace;
        // Skinned meshes use the shared mesh bounds in the renderer's own transform space. Bounds
        // that come from a mesh are transformed corner by corner, which stays tight under
        // rotation.
        if (r is SkinnedMeshRenderer smr && smr.sharedMesh != null)
        {
            local = smr.sharedMesh.bounds;
            meshSpace = smr.transform;
        }
        else
        {
            var mf = r.GetComponent<MeshFilter>();
            if (mf != null && mf.sharedMesh != null)
            {
                local = mf.sharedMesh.bounds;
                meshSpace = mf.transform;
            }
            else
            {
                // Нет mesh — только AABB мира.
                EncapsulateWorldAabbCorners(root, r.bounds, ref min, ref max);
                // The any flag is set even on this fallback, so a renderer without a mesh still
                // counts as found.
                any = true;
                return;
            }
        }

        var lmin = local.min;
        var lmax = local.max;
        // Bit 0 of i picks x, bit 1 picks y and bit 2 picks z between min and max. For example, i
        // = 5 gives (max.x, min.y, max.z), so the eight values cover every corner once.
        for (int i = 0; i < 8; i++)
        {
            var lp = new Vector3(
                (i & 1) == 0 ? lmin.x : lmax.x,
                (i & 2) == 0 ? lmin.y : lmax.y,
                (i & 4) == 0 ? lmin.z : lmax.z);
            var p = root.InverseTransformPoint(meshSpace.TransformPoint(lp));
            min = Vector3.Min(min, p);
            max = Vector3.Max(max, p);
            any = true;
        }
    }

    private static void EncapsulateWorldAabbCorners(Transform root, Bounds world,
        ref Vector3 min, ref Vector3 max)
    {
        var wmin = world.min;
        var wmax = world.max;
        for (int i = 0; i < 8; i++)
        {
            var wp = new Vector3(
                (i & 1) == 0 ? wmin.x : wmax.x,
                (i & 2) == 0 ? wmin.y : wmax.y,
                (i & 4) == 0 ? wmin.z : wmax.z);
            // A world AABB is already axis-aligned to the world, so converting its corners to root
            // space can make the result larger than the mesh when the root is rotated.
            var p = root.InverseTransformPoint(wp);
            min = Vector3.Min(min, p);
            max = Vector3.Max(max, p);
        }
    }

    private static Bounds CalculateBodyBounds(Transform root)
    {
        // Only active renderers are counted, and the result is a world-space union. With no body
        // renderer, every renderer is used through CalculateBounds.
        var renderers = root.GetComponentsInChildren<Renderer>();
        Bounds? bodyBounds = null;
        foreach (var r in renderers)
        {
            if (!IsHumveeBodyColliderRenderer(r)) continue;
            if (bodyBounds == null) bodyBounds = r.bounds;
            else { var b = bodyBounds.Value; b.Encapsulate(r.bounds); bodyBounds = b; }
        }
        return bodyBounds ?? CalculateBounds(root);
    }
    private static Bounds CalculateBounds(Transform root)
    {
        var renderers = root.GetComponentsInChildren<Renderer>();
        if (renderers.Length == 0)
            return new Bounds(root.position, Vector3.one);

        var bounds = renderers[0].bounds;
        for (int i = 1; i < renderers.Length; i++)
            bounds.Encapsulate(renderers[i].bounds);

        return bounds;
    }

    private static void StripColliders(Transform root)
    {
        int count = 0;
        // Inactive children are included, so hidden colliders on the visual are removed too.
        foreach (var c in root.GetComponentsInChildren<Collider>(true))
        {
            UnityEngine.Object.Destroy(c);
            count++;
        }
        if (count > 0)
            Plugin.Log.LogInfo($"Stripped {count} colliders from visual.");
    }

    private static void StripEmbeddedContainers(Transform root)
    {
        int count = 0;
        // Container components anywhere under the visual are destroyed, including inactive ones.
        // As with colliders, Destroy takes effect only at the end of the frame.
        foreach (var c in root.GetComponentsInChildren<Container>(true))
        {
            UnityEngine.Object.Destroy(c);
            count++;
        }
        if (count > 0)
            Plugin.Log.LogInfo(
                $"Stripped {count} embedded Container(s) from visual.");
    }
}
