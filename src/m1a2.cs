/*
 * Defines the fixed tuning for the M1A2 tracked vehicle and passes it into a shared
 * tracked-vehicle setup. M1A2Config holds compile-time constants and readonly name arrays for hull
 * physics, track drive, collision damage, seating, lights, turret and commander stations, weapons,
 * wheel extraction, and the mesh names that route model parts to rig roles. Its DriveProfile
 * property copies a fixed subset of those constants into a new HumveeConfig.DriveProfile.
 * M1A2VehicleSetup is a set of one-line forwarders into TrackedVehicleSetup. Each forwarder passes
 * VehicleId as its only vehicle-identifying argument, so the setup steps learn which vehicle they
 * serve from that string.
 */
using UnityEngine;

namespace HmmwvMod
{
    /// <summary>
    /// M1A2 Abrams tank tuning, sim-scaled.
    /// Wheels ride the visible track path; bodyColliders carry mass and ballistic attitude.
    /// </summary>
    internal static class M1A2Config
    {
        /// <summary>
        /// IsM1A2 compares the normalized input to this value with ==, which is an exact ordinal
        /// match. The constant must therefore already be in whatever form NormalizeVehicleId
        /// returns. Every forwarder in M1A2VehicleSetup also passes this exact string, so keep its
        /// spelling as it stands.
        /// </summary>
        internal const string VehicleId = "m1a2_ambrams";
        internal const string DisplayName = "M1A2 Abrams";

        internal const float SpawnScale = 1.0f;
        internal const float TargetLength = 12.5f;

        // Heavy hull mass + low slung CoM (not a car chassis).
        internal const float Mass = 14000f;
        /// <summary>
        /// DriveProfile copies this value along with Mass, but not CenterOfMassAboveHub or
        /// CenterOfMassZ. The profile alone therefore carries no fore-aft centre-of-mass offset.
        /// </summary>
        internal const float CenterOfMassY = -0.10f;
        internal const float CenterOfMassAboveHub = 0.08f;
        internal const float CenterOfMassZ = -0.12f;
        /// <summary>
        /// This is the hull damping copied into DriveProfile. TrackHullAngularDamping, at 0.6, is a
        /// separate value and is not part of the profile.
        /// </summary>
        internal const float AngularDamping = 11.5f;
        internal const float AntiRollForce = 0f;
        internal const float RollDamping = 11.0f;
        internal const float PitchDamping = 7.0f;
        internal const float StayUprightAccel = 26f;
        internal const float MaxAngularVelocity = 2.45f;

        internal const float CabinColliderHeight = 1.85f;
        internal const float BodyWidthFromTrack = 1.08f;
        internal const float BodyLengthFromWheelbase = 1.02f;
        internal const float EndCapWidthScale = 0.78f;
        internal const float EndCapLengthScale = 0.18f;
        internal const float EndCapOffsetScale = 0.50f;
        internal const float BodyColliderBottomClearance = 0.78f;

        internal const float VisualChassisLift = 0.02f;
        internal const float WheelGroundClearance = 0.03f;
        /// <summary>
        /// This ratio and WheelGroundClearance are the only wheel constants copied into
        /// DriveProfile. The profile also hard-codes WheelVisualsStayOnHub to true.
        /// </summary>
        internal const float WheelExtraVisualLiftRatio = 0.02f;

        // Clean top/bottom symmetric open-mesh discs (both faces each station).
        internal const float WheelRadiusMin = 0.30f;
        /// <summary>
        /// WheelRadiusMin and WheelRadiusMax give a running-wheel range of 0.30 to 0.46. This is a
        /// different pair from WheelMinRadius and WheelMaxRadius (0.155 to 0.72) in the extraction
        /// block below, so don't edit one pair expecting the other to follow.
        /// </summary>
        internal const float WheelRadiusMax = 0.46f;
        // WheelCollider + visual slew are raycast (road-wheel) — not physical running
        // gear. Tracks stay kinematic on the path; physical rollers would drive you.
        internal const float WheelSuspensionDistance = 0.20f;
        internal const float WheelMass = 36f;
        internal const float WheelSpring = 150000f;
        internal const float WheelDamper = 34000f;
        internal const float WheelSpringTarget = 0.5f;
        internal const float WheelVerticalLift = 0.10f;
        internal const float SpawnGroundOffset = 0.10f;

        // Seven road wheels / side + belt.
        internal const int WheelsPerSide = 7;
        internal const float TrackContactInset = 0.16f;
        internal const float TrackScrollRepeats = 9f;

        // Gas turbine (~1500 hp class, scaled to sim): standstill launch is weak;
        // speed comes from sustained belt power.
        internal const float TrackPowerPerKg = 26f;
        /// <summary>
        /// None of the Track* constants are copied into DriveProfile. Scaled by Mass,
        /// TrackPowerPerKg gives 26 × 14000 = 364,000 in whatever power unit the track runtime
        /// uses.
        /// </summary>
        internal const float TrackTractionCoef = 0.85f;
        internal const float TrackGripLong = 1.0f;
        internal const float TrackGripLat = 0.55f;
        internal const float TrackSlipVel = 0.30f;
        internal const float TrackRollingResistance = 0.030f;
        internal const float TrackPivotYawRate = 1.05f;
        internal const float TrackMaxLatAccel = 6.0f;
        internal const float TrackSteerResponse = 3.5f;
        internal const float TrackBeltAccel = 8f;
        internal const float TrackCoastDecel = 1.1f;
        internal const float TrackReverseDecel = 4.0f;
        internal const float TrackBrakeDecel = 8.0f;
        internal const float TrackHullAngularDamping = 0.6f;
        internal const bool TrackReverseSteerLikeCar = false;

        /// <summary>
        /// MotorTorque is copied into DriveProfile, but LowEndBoostUntilKmh and LowEndTorqueMult
        /// are not. As a worked number, 2800 × 1.85 = 5180 below 14 km/h, which is about 3.89 m/s.
        /// </summary>
        internal const float MotorTorque = 2800f;
        internal const float LowEndBoostUntilKmh = 14.0f;
        internal const float LowEndTorqueMult = 1.85f;
        internal const float BrakeForce = 24000f;
        /// <summary>
        /// This is stored as a literal in m/s: 18.61111 × 3.6 = 67.0 km/h. If you change the km/h
        /// target, recompute this value, because nothing derives it.
        /// </summary>
        internal const float MaxSpeedMs = 18.61111f;
        /// <summary>
        /// 8.8888889 m/s × 3.6 = 32.0 km/h of reverse speed, again stored as a literal.
        /// </summary>
        internal const float MaxReverseMs = 8.8888889f;
        /// <summary>
        /// This value is not part of DriveProfile.
        /// </summary>
        internal const float ParkingBrakeTorqueMult = 3.8f;

        internal const float CollisionMinSpeedKmh = 0.20f;
        internal const float CollisionDamageMult = 48f;
        internal const float PushForceMult = 0.55f;
        /// <summary>
        /// The enter and stay cooldowns are both copied into DriveProfile alongside the collision
        /// thresholds above.
        /// </summary>
        internal const float CollisionEnterCooldown = 0.04f;
        internal const float CollisionStayCooldown = 0.05f;
        internal const float StumpNudgeForce = 0f;

        internal const float VegetationMinSpeedKmh = 0.08f;
        internal const float VegetationBaseDamage = 7200f;
        internal const float VegetationDamagePerKmh = 220f;
        internal const float VegetationHitCooldown = 0.05f;
        internal const float StumpMinSpeedKmh = 0.02f;
        internal const float StumpBaseDamage = 9800f;
        internal const float StumpHitCooldown = 0.05f;
        /// <summary>
        /// This flag is copied into DriveProfile. The MobCrush* constants below are not.
        /// </summary>
        internal const bool BulldozeOnCollisionStay = true;
        internal const float MobCrushMinSpeedKmh = 1.2f;
        internal const float MobCrushDamage = 9999f;
        internal const float MobCrushRadiusScale = 1.4f;
        internal const float MobCrushCooldown = 0.1f;

        // Crew is sealed in the hull (no passenger compartment).
        internal const float SeatHeightFromBottom = 0.28f;
        internal const float SeatInteractDistance = 3.8f;
        internal const float SeatInteractMaxVertical = 3.2f;
        internal const int ExtraPassengerSeats = 0;

        internal const float ExhaustLocalX = 1.15f;
        internal const float ExhaustLocalY = 1.55f;
        internal const float ExhaustLocalZPastRearAxle = -0.35f;
        internal const float HeadlightPitchDown = 0.08f;
        internal const float HeadlightToeYawDeg = 0f;
        internal const float HeadlightDippedIntensity = 4.4f;
        internal const float HeadlightDippedRange = 120f;
        internal const float HeadlightDippedSpotAngle = 32f;
        internal const float HeadlightInnerSpotFrac = 0.70f;
        internal const float BrakeSpotIntensity = 2.4f;

        internal const float TrunkZoneDistance = 3.4f;
        /// <summary>
        /// TrunkPriorityDistance (2.2) sits inside TrunkZoneDistance (3.4). Keep it the smaller of
        /// the two if the zone is meant to contain the priority radius.
        /// </summary>
        internal const float TrunkPriorityDistance = 2.2f;
        internal const float TrunkCenterHalfWidth = 1.15f;
        internal const float TrunkRearZFrac = 0.92f;
        internal const float TrunkHeightFromBottom = 0.42f;

        // 120 mm turret (gunner) + 12.7 mm M2 AA (commander).
        internal const float TurretYawSpeed = 0.42f;
        /// <summary>
        /// Gun elevation spans −10° to +20°, a 30° arc.
        /// </summary>
        internal const float TurretPitchMin = -10f;
        internal const float TurretPitchMax = 20f;
        internal const float GunnerFov = 58f;
        /// <summary>
        /// The scope FOV of 28° is narrower than GunnerFov (58°), which gives roughly a 2× zoom by
        /// angle.
        /// </summary>
        internal const float ScopeFov = 28f;
        internal const float CommanderLookSpeed = 0.48f;
        internal const float CommanderPitchMin = -10f;
        /// <summary>
        /// The commander's upper limit of 65° is far above the gunner's 20°.
        /// </summary>
        internal const float CommanderPitchMax = 65f;
        internal const float CommanderFov = 62f;
        // Camera sits on top of the turret and pulls back/up so the model is not clipped.
        internal const float HatchCamRoofClearance = 0.22f;
        internal const float HatchCamBack = 0.35f;
        internal const float GunnerCamAlongFrac = 0.16f;
        internal const float GunnerCamHeight = 0.70f;
        internal const float GunnerCamBack = 0.92f;
        internal const float GunnerScopeAlongFrac = 0.24f;
        internal const float GunnerScopeHeight = 0.38f;
        internal const float GunnerScopeBack = 0.38f;
        internal const float GunnerCamNearClip = 0.08f;
        internal const float GunnerScopePastMuzzle = 0.45f;
        internal const float CmdCamAlongFrac = 0.18f;
        internal const float CmdCamHeight = 0.24f;
        internal const float CmdCamBack = 0.48f;
        internal const float CmdCamSide = -0.20f;
        internal const float CmdScopeAlongFrac = 0.28f;
        internal const float CmdScopeHeight = 0.16f;
        internal const float CmdScopeBack = 0.28f;
        internal const float CmdScopeSide = -0.10f;

        internal const string Weapon0Name = "120 mm APFSDS";
        internal const string IncendiaryName = "120 mm Incendiary";
        internal const string Weapon1Name = "7.62 mm M240";
        internal const string Optic0Name = "APFSDS";
        internal const string IncendiaryOptic = "HE-I";
        internal const string Optic1Name = "M240";
        internal const string CommanderWeaponName = "12.7 mm M2HB";

        // Main gun: ~7 s between rounds (12 s magazine reload). Armor-piercing
        // kinetic: direct hit, no blast.
        internal const float CannonInterval = 7f;
        internal const float CannonRange = 500f;
        internal const float CannonHitRadius = 0.42f;
        internal const float CannonDamage = 480f;
        /// <summary>
        /// 24 rounds at CannonInterval 7 s span (24 − 1) × 7 = 161 s from the first shot to the
        /// last.
        /// </summary>
        internal const int CannonReadyAmmo = 24;
        internal const float CannonReloadSeconds = 12f;
        /// <summary>
        /// At 165 per second, a round covers CannonRange 500 in about 3.0 s.
        /// </summary>
        internal const float ApfsdsSpeed = 165f;

        // Incendiary mode — own 16-round magazine. Direct hit into a blast
        // + persistent burn.
        internal const float IncendiaryInterval = 7f;
        /// <summary>
        /// At IncendiarySpeed 88, this 420 range takes about 4.8 s to cover.
        /// </summary>
        internal const float IncendiaryRange = 420f;
        internal const float IncendiaryHitRadius = 0.55f;
        /// <summary>Kinetic body damage on a direct hit (sim-scaled).</summary>
        internal const float IncendiaryDamage = 160f;
        /// <summary>Extra fire/burn starter damage applied by the blast.</summary>
        internal const float IncendiaryFireDamage = 140f;
        internal const float IncendiarySplash = 6.8f;
        internal const float IncendiarySpeed = 88f;
        internal const int IncendiaryReadyAmmo = 16;
        internal const float IncendiaryReloadSeconds = 12f;
        /// <summary>
        /// This is a separate 12 s value from the two magazine reload times, which are also 12 s.
        /// </summary>
        internal const float AmmoChangeSeconds = 12f;
        internal const float BurnSeconds = 12f;
        internal const float BurnRadius = 5.8f;
        /// <summary>
        /// BurnSeconds 12 divided by BurnTick 0.4 gives 30 ticks. At BurnTickDamage 32, that is 30
        /// × 32 = 960 burn damage in total.
        /// </summary>
        internal const float BurnTick = 0.4f;
        internal const float BurnTickDamage = 32f;
        /// <summary>
        /// This is an integer weapon code. Keep it consistent wherever network messages carry it.
        /// </summary>
        internal const int NetWeaponIncendiary = 4;

        // Coaxial 7.62 mm M240 (gunner).
        internal const float MgRpm = 485f;
        /// <summary>
        /// Stored as a literal equal to 60 / MgRpm: 60 / 485 = 0.12371134 s. If you change MgRpm,
        /// update this value too.
        /// </summary>
        internal const float MgInterval = 0.12371134f;
        internal const float MgRange = 450f;
        internal const float MgHitRadius = 0.30f;
        internal const float MgDamage = 36f;
        /// <summary>
        /// 200 rounds at 0.1237 s span about 199 × 0.1237 ≈ 24.6 s of continuous fire.
        /// </summary>
        internal const int MgReadyAmmo = 200;
        internal const float MgReloadSeconds = 10f;

        // 12.7 mm M2 HB (commander AA).
        internal const float CmdMgRpm = 500f;
        /// <summary>
        /// Equal to 60 / CmdMgRpm: 60 / 500 = 0.12 s.
        /// </summary>
        internal const float CmdMgInterval = 0.12f;
        internal const float CmdMgRange = 350f;
        internal const float CmdMgHitRadius = 0.24f;
        internal const float CmdMgDamage = 22f;
        internal const int CmdMgReadyAmmo = 250;
        internal const float CmdMgReloadSeconds = 8f;

        internal const float MissileInterval = 2.6f;
        internal const float MissileRange = 520f;
        internal const float MissileDamage = 420f;
        internal const float MissileSpeed = 45f;
        internal const float MissileSplash = 4.6f;
        internal const float MissileHitRadius = 0.45f;
        internal const int MissileReadyAmmo = 6;
        internal const float MissileReloadSeconds = 16f;

        // Smoke grenade launchers on right / left turret banks.
        internal const int SmokeGrenadeCount = 10;
        /// <summary>
        /// Two banks of 5 make up SmokeGrenadeCount 10. Keep count = 2 × SmokePerBank if both are
        /// edited.
        /// </summary>
        internal const int SmokePerBank = 5;
        internal const float SmokeGrenadeCooldown = 0f;
        internal const float SmokeCloudSeconds = 15f;
        internal const float SmokeBankKickDeg = 32f;

        // ---- Wheel / track export extraction ----
        internal const int WheelFacesPerStation = 2;
        internal const float WheelXHalf = 0.95f;
        internal const float WheelDupX = 0.14f;
        internal const float WheelPeakSep = 0.38f;
        /// <summary>
        /// Extraction accepts disc radii from 0.155 to 0.72. This is wider than the
        /// WheelRadiusMin/Max band used for the running wheels.
        /// </summary>
        internal const float WheelMinRadius = 0.155f;
        internal const float WheelMaxRadius = 0.72f;
        internal const int WheelMinDiscVerts = 28;
        internal const float WheelDupDist = 0.36f;
        /// <summary>
        /// The shape test is on here and off for the M3A3.
        /// </summary>
        internal const bool WheelShapeTest = true;
        // Road wheels run ~0.1 m along the hull; a span-filled track link reads wider.
        internal const float WheelMinXSpan = 0.10f;
        /// <summary>
        /// The span limits run from 0.10 to 1.10 along X, 0.38 to 1.20 along Y, and at most 1.50
        /// along Z.
        /// </summary>
        internal const float WheelMaxXSpan = 1.10f;
        internal const float WheelMinYSpan = 0.38f;
        internal const float WheelMaxYSpan = 1.20f;
        internal const float WheelMaxZSpan = 1.50f;
        internal const float WheelMaxYFrac = 0.70f;
        internal const float WheelRotatingShellMinRadiusRatio = 0.62f;

        // ---- Asset-map partition: TURRET = Object_5, GUN = Object_15 (tube).
        // Explicit per-mesh routing. Gunner MG is Object_12. ----
        internal const string TurretObject = "Object_5";
        /// <summary>
        /// The barrel appears in both StationParts and GunPitchParts, so it follows turret yaw and
        /// gun elevation together.
        /// </summary>
        internal const string GunObject = "Object_15";
        // Bore-sight / coax anchor — unused; GUN is used instead.
        internal const string CoaxObject = "";
        /// <summary>
        /// The gunner MG mesh is listed in GunnerMgParts, StationParts and PeelHullParts.
        /// </summary>
        internal const string GunnerMgObject = "Object_12";
        /// <summary>
        /// StationParts also lists this mesh by its literal name "Object_2" rather than through
        /// this constant. Renaming one without the other splits them.
        /// </summary>
        internal const string CommanderMgObject = "Object_2";
        /// <summary>
        /// The smoke launcher mesh is also listed in StationParts, so it follows turret yaw.
        /// </summary>
        internal const string SmokeObject = "Object_27";

        internal static readonly Vector3 TrunkColliderSize = new Vector3(1.6f, 0.9f, 0.55f);

        /// <summary>
        /// Two belt meshes are listed here.
        /// </summary>
        internal static readonly string[] TrackObjectNames = { "Object_3", "Object_8" };
        /// <summary>Evenly spaced rigid road wheels / sprockets — fixed to the belt.</summary>
        internal static readonly string[] RoadWheelObjectNames =
        {
            "Object_38", "Object_36", "Object_37", "Object_39"
        };
        /// <summary>
        /// This is an empty array rather than null, so callers can iterate it without a null check.
        /// </summary>
        internal static readonly string[] SprocketObjectNames = new string[0];
        /// <summary>
        /// Object_16 appears in no other list in this class.
        /// </summary>
        internal static readonly string[] HideMeshes = { "Object_16" };
        /// <summary>Parts that move with the turret yaw (gun pitch is separate).</summary>
        internal static readonly string[] StationParts =
        {
            TurretObject, GunObject,
            "Object_7", "Object_4", "Object_6", "Object_9", "Object_10", "Object_2",
            "Object_12",
            "Object_13", "Object_14", "Object_18", "Object_19", "Object_20",
            "Object_21", "Object_22", "Object_23", "Object_24", "Object_25",
            "Object_26", "Object_27",
            "Object_30", "Object_31", "Object_32", "Object_33", "Object_44",
            "Object_45", "Object_46",
        };
        /// <summary>Moves with barrel elevation.</summary>
        internal static readonly string[] GunPitchParts =
        {
            GunObject, "Object_7",
        };
        /// <summary>
        /// Every entry here is also in StationParts, so the commander MG follows turret yaw in
        /// addition to its own motion.
        /// </summary>
        internal static readonly string[] CommanderMgParts =
        {
            CommanderMgObject, "Object_30", "Object_31", "Object_32",
        };
        /// <summary>
        /// Every entry here is also in StationParts. Object_12, Object_22 and Object_26 are also in
        /// PeelHullParts.
        /// </summary>
        internal static readonly string[] GunnerMgParts =
        {
            GunnerMgObject, "Object_22", "Object_26",
        };
        /// <summary>
        /// Hull detail parts to strip before rigging.
        /// </summary>
        internal static readonly string[] PeelHullParts =
        {
            "Object_14", "Object_22", "Object_26", "Object_30", "Object_7",
            GunnerMgObject,
        };

        /// <summary>
        /// Normalizes the input through HumveeSounds.NormalizeVehicleId, then tests it for exact
        /// equality with VehicleId.
        /// </summary>
        internal static bool IsM1A2(string vehicleId)
        {
            return HumveeSounds.NormalizeVehicleId(vehicleId) == VehicleId;
        }

        /// <summary>
        /// Builds a new DriveProfile on every get, so a caller that edits the returned object does
        /// not affect other callers. Only the listed fields are filled; track, seating, light and
        /// weapon tuning stay in this class.
        /// </summary>
        internal static HumveeConfig.DriveProfile DriveProfile
        {
            get
            {
                return new HumveeConfig.DriveProfile
                {
                    Mass = Mass,
                    CenterOfMassY = CenterOfMassY,
                    MotorTorque = MotorTorque,
                    BrakeForce = BrakeForce,
                    MaxSpeedMs = MaxSpeedMs,
                    MaxReverseMs = MaxReverseMs,
                    CollisionMinSpeedKmh = CollisionMinSpeedKmh,
                    CollisionDamageMult = CollisionDamageMult,
                    PushForceMult = PushForceMult,
                    VegetationMinSpeedKmh = VegetationMinSpeedKmh,
                    VegetationBaseDamage = VegetationBaseDamage,
                    VegetationDamagePerKmh = VegetationDamagePerKmh,
                    VegetationHitCooldown = VegetationHitCooldown,
                    StumpMinSpeedKmh = StumpMinSpeedKmh,
                    StumpBaseDamage = StumpBaseDamage,
                    StumpHitCooldown = StumpHitCooldown,
                    AngularDamping = AngularDamping,
                    CollisionEnterCooldown = CollisionEnterCooldown,
                    CollisionStayCooldown = CollisionStayCooldown,
                    StumpNudgeForce = StumpNudgeForce,
                    BulldozeOnCollisionStay = BulldozeOnCollisionStay,
                    WheelExtraVisualLiftRatio = WheelExtraVisualLiftRatio,
                    WheelGroundClearance = WheelGroundClearance,
                    WheelVisualsStayOnHub = true,
                };
            }
        }
    }

    /// <summary>
    /// Each method is a single forward to TrackedVehicleSetup with M1A2Config.VehicleId appended.
    /// Results and side effects come entirely from the shared setup.
    /// </summary>
    internal static class M1A2VehicleSetup
    {
        internal static void ApplySpawnScale(GameObject visual)
        {
            TrackedVehicleSetup.ApplySpawnScale(visual, M1A2Config.VehicleId);
        }

        /// <summary>
        /// Forwards to SetupTrackColliders and returns its tuple unchanged: wheel colliders, hub
        /// transforms, per-wheel steer flags and average radius.
        /// </summary>
        internal static (WheelCollider[] wheels, Transform[] hubs, bool[] steer, float avgRadius) SetupWheelColliders(
            Transform root,
            Transform visualRoot)
        {
            return TrackedVehicleSetup.SetupTrackColliders(root, visualRoot, M1A2Config.VehicleId);
        }

        /// <summary>
        /// Passes the body, hood and trunk boxes plus the wheel colliders from SetupWheelColliders,
        /// so wheel setup has to run first.
        /// </summary>
        internal static void ApplyBodyColliders(
            Transform root,
            BoxCollider body,
            BoxCollider hood,
            BoxCollider trunk,
            WheelCollider[] wheels,
            Transform visualRoot)
        {
            TrackedVehicleSetup.ApplyBodyColliders(root, body, hood, trunk, wheels, visualRoot, M1A2Config.VehicleId);
        }

        /// <summary>
        /// Returns the shared setup's cabin bounds for this vehicle id, in world space.
        /// </summary>
        internal static Bounds GetCabinWorldBounds(Transform root, WheelCollider[] wheels, Transform visualRoot)
        {
            return TrackedVehicleSetup.GetCabinWorldBounds(root, wheels, visualRoot, M1A2Config.VehicleId);
        }

        /// <summary>
        /// Returns a position computed by the shared setup from the root and the wheels.
        /// </summary>
        internal static Vector3 ComputeCenterOfMass(Transform root, WheelCollider[] wheels)
        {
            return TrackedVehicleSetup.ComputeCenterOfMass(root, wheels, M1A2Config.VehicleId);
        }

        /// <summary>
        /// Forwards the rigidbody and wheels. Note that AntiRollForce in M1A2Config is 0.
        /// </summary>
        internal static void ApplyAntiRoll(Rigidbody rb, WheelCollider[] wheels)
        {
            TrackedVehicleSetup.ApplyAntiRoll(rb, wheels, M1A2Config.VehicleId);
        }

        /// <summary>
        /// Needs the hubs array from SetupWheelColliders in addition to the wheels.
        /// </summary>
        internal static void SnapToGround(
            Transform root,
            WheelCollider[] wheels,
            Transform visualRoot,
            Transform[] hubs)
        {
            TrackedVehicleSetup.SnapToGround(root, wheels, visualRoot, hubs, M1A2Config.VehicleId);
        }

        /// <summary>
        /// Follows the Try pattern: the bool result reports success, and locals is the out array of
        /// seat positions.
        /// </summary>
        internal static bool TryGetSeatLocals(Transform vehicleRoot, Transform visual, out Vector3[] locals)
        {
            return TrackedVehicleSetup.TryGetSeatLocals(vehicleRoot, visual, M1A2Config.VehicleId, out locals);
        }
    }
}
