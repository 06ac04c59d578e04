/*
 * Defines the fixed tuning for the M3A3 tracked vehicle as one static class of constants and
 * mesh-name arrays. It covers hull physics, track drive, collision and crush damage, crew and
 * passenger boarding, lamps, turret and CITV cameras, the cannon, coax and TOW weapons, smoke,
 * wheel extraction, and the mesh names that route model parts to rig roles. The DriveProfile
 * property copies the same subset of fields as the M1A2 into a new HumveeConfig.DriveProfile.
 * IsM3A3 recognizes this vehicle by comparing a normalized id with VehicleId. Everything else is
 * read directly as constants by other code.
 */
using UnityEngine;

namespace HmmwvMod
{
    /// <summary>
    /// M3A3 Bradley — same root/visual/track/wheel/seat architecture as M1A2,
    /// with its own tuning: 25 mm M242, coax M240C, TOW-2A/2B.
    /// </summary>
    internal static class M3A3Config
    {
        /// <summary>
        /// IsM3A3 matches the normalized input against this string with exact ordinal ==. The
        /// string must already be in the normalized form.
        /// </summary>
        internal const string VehicleId = "m3a3_bradley";
        internal const string DisplayName = "M3A3 Bradley";

        internal const float SpawnScale = 1.0f;
        internal const float TargetLength = 9.2f;

        // Lighter than the M1A2, sim-scaled.
        internal const float Mass = 9500f;
        /// <summary>
        /// Only this value and Mass reach DriveProfile. CenterOfMassAboveHub and CenterOfMassZ do
        /// not.
        /// </summary>
        internal const float CenterOfMassY = -0.12f;
        internal const float CenterOfMassAboveHub = 0.06f;
        internal const float CenterOfMassZ = -0.08f;
        internal const float AngularDamping = 10.2f;
        internal const float AntiRollForce = 0f;
        internal const float RollDamping = 10.0f;
        internal const float PitchDamping = 6.2f;
        internal const float StayUprightAccel = 24f;
        internal const float MaxAngularVelocity = 2.65f;

        internal const float CabinColliderHeight = 1.72f;
        internal const float BodyWidthFromTrack = 1.12f;
        internal const float BodyLengthFromWheelbase = 1.04f;
        internal const float EndCapWidthScale = 0.74f;
        internal const float EndCapLengthScale = 0.16f;
        internal const float EndCapOffsetScale = 0.50f;
        internal const float BodyColliderBottomClearance = 0.70f;
        // Hull and turret collider scaling; low deck box.
        internal const float HullColliderLengthScale = 0.92f;
        internal const float HullColliderWidthScale = 0.86f;
        /// <summary>
        /// These collider scales sit alongside HullColliderObjects and TurretColliderObjects
        /// further down. None of them are part of DriveProfile.
        /// </summary>
        internal const float TurretColliderScale = 0.72f;
        internal const float HullDeckSlice = 0.40f;
        internal const float HullDeckLengthFrac = 0.72f;

        internal const float VisualChassisLift = 0.02f;
        internal const float WheelGroundClearance = 0.03f;
        internal const float WheelExtraVisualLiftRatio = 0.02f;

        internal const float WheelRadiusMin = 0.26f;
        /// <summary>
        /// The running-wheel radius band is 0.26 to 0.42. This is separate from the extraction pair
        /// WheelMinRadius/WheelMaxRadius (0.1 to 0.72).
        /// </summary>
        internal const float WheelRadiusMax = 0.42f;
        // Raycast road wheels + visual slew — belt runtime does final grip.
        internal const float WheelSuspensionDistance = 0.18f;
        internal const float WheelMass = 30f;
        internal const float WheelSpring = 132000f;
        internal const float WheelDamper = 30000f;
        internal const float WheelSpringTarget = 0.5f;
        internal const float WheelVerticalLift = 0.09f;
        internal const float SpawnGroundOffset = 0.08f;

        // Six road wheels / side + belt.
        internal const int WheelsPerSide = 6;
        internal const float TrackContactInset = 0.14f;
        internal const float TrackScrollRepeats = 8f;

        // Weaker top speed, boosted low-speed launch.
        internal const float TrackPowerPerKg = 22f;
        /// <summary>
        /// The traction coefficient of 1.15 and TrackGripLong of 1.30 are both higher than the
        /// M1A2's 0.85 and 1.0.
        /// </summary>
        internal const float TrackTractionCoef = 1.15f;
        internal const float TrackGripLong = 1.30f;
        /// <summary>
        /// 20 km/h is about 5.56 m/s. Below that, TrackLowEndPowerMult 1.8 applies to
        /// TrackPowerPerKg 22 × Mass 9500 = 209,000.
        /// </summary>
        internal const float TrackLowEndUntilKmh = 20f;
        internal const float TrackLowEndPowerMult = 1.8f;
        /// <summary>
        /// A damage of 1e6 is far above StumpBaseDamage (8200) and VegetationBaseDamage (5600).
        /// None of the SuperBulldoze* constants are in DriveProfile.
        /// </summary>
        internal const float SuperBulldozeDamage = 1e6f;
        internal const float SuperBulldozeCooldown = 0.08f;
        /// <summary>
        /// 0.3 km/h is about 0.083 m/s.
        /// </summary>
        internal const float SuperBulldozeMinKmh = 0.3f;
        internal const float TrackGripLat = 0.52f;
        internal const float TrackSlipVel = 0.30f;
        internal const float TrackRollingResistance = 0.030f;
        internal const float TrackPivotYawRate = 1.2f;
        internal const float TrackMaxLatAccel = 6.2f;
        internal const float TrackSteerResponse = 4.0f;
        internal const float TrackBeltAccel = 12f;
        internal const float TrackCoastDecel = 1.0f;
        internal const float TrackReverseDecel = 4.0f;
        internal const float TrackBrakeDecel = 7.5f;
        internal const float TrackHullAngularDamping = 0.6f;
        internal const bool TrackReverseSteerLikeCar = false;

        internal const float MotorTorque = 2500f;
        internal const float LowEndBoostUntilKmh = 16.0f;
        /// <summary>
        /// MotorTorque is copied into DriveProfile, but the low-end pair is not. For example, 2500
        /// × 1.75 = 4375 below 16 km/h.
        /// </summary>
        internal const float LowEndTorqueMult = 1.75f;
        internal const float BrakeForce = 20000f;
        /// <summary>
        /// Stored as a literal in m/s: 16.944445 × 3.6 = 61.0 km/h.
        /// </summary>
        internal const float MaxSpeedMs = 16.944445f;
        /// <summary>
        /// 6.9444447 m/s × 3.6 = 25.0 km/h of reverse speed.
        /// </summary>
        internal const float MaxReverseMs = 6.9444447f;
        internal const float ParkingBrakeTorqueMult = 3.6f;

        internal const float CollisionMinSpeedKmh = 0.22f;
        internal const float CollisionDamageMult = 38f;
        /// <summary>
        /// PushForceMult and the collision thresholds around it are copied into DriveProfile.
        /// </summary>
        internal const float PushForceMult = 0.45f;
        internal const float CollisionEnterCooldown = 0.04f;
        internal const float CollisionStayCooldown = 0.05f;
        internal const float StumpNudgeForce = 0f;

        internal const float VegetationMinSpeedKmh = 0.10f;
        internal const float VegetationBaseDamage = 5600f;
        internal const float VegetationDamagePerKmh = 180f;
        internal const float VegetationHitCooldown = 0.05f;
        internal const float StumpMinSpeedKmh = 0.02f;
        internal const float StumpBaseDamage = 8200f;
        internal const float StumpHitCooldown = 0.05f;
        /// <summary>
        /// This flag is copied into DriveProfile. The MobCrush* values below are not.
        /// </summary>
        internal const bool BulldozeOnCollisionStay = true;
        internal const float MobCrushMinSpeedKmh = 1.4f;
        internal const float MobCrushDamage = 9999f;
        internal const float MobCrushRadiusScale = 1.28f;
        internal const float MobCrushCooldown = 0.11f;

        // Driver + power turret (gunner) + 2 dismounts rear hull.
        internal const float SeatHeightFromBottom = 0.30f;
        /// <summary>Hull walk-in board aim window.</summary>
        internal const float SeatInteractDistance = 4.1f;
        /// <summary>Boarding point height above the vehicle root.</summary>
        internal const float BoardHeightAboveRoot = 0.9f;
        /// <summary>
        /// The maximum height difference for boarding, paired with SeatInteractDistance above.
        /// </summary>
        internal const float SeatInteractMaxVertical = 3.0f;
        internal const int ExtraPassengerSeats = 2;
        /// <summary>Driver seat distance back from the hull nose (fraction of length).</summary>
        internal const float DriverSeatFromNoseFrac = 0.18f;
        /// <summary>Driver seat offset toward the left track (fraction of clear beam).</summary>
        internal const float DriverSeatSideFrac = 0.40f;
        internal const float LeftSign = -1f;
        internal const float BoardSternBack = 1.9f;
        internal const float BoardSideOffset = 2.55f;
        internal const float BoardReach = 2.2f;
        /// <summary>
        /// The passenger seat is placed from the stern, while the driver seat is placed from the
        /// nose through DriverSeatFromNoseFrac.
        /// </summary>
        internal const float PassengerSeatFromSternFrac = 0.18f;
        internal const float PassengerSeatSideFrac = 0.16f;

        /// <summary>
        /// This X value is negative, unlike the M1A2's +1.15, so the exhaust sits on the opposite
        /// side of the local x axis.
        /// </summary>
        internal const float ExhaustLocalX = -1.05f;
        internal const float ExhaustLocalY = 1.42f;
        internal const float ExhaustLocalZPastRearAxle = -0.40f;
        internal const float HeadlightPitchDown = 0.10f;
        internal const float HeadlightToeYawDeg = 0f;
        internal const float HeadlightDippedIntensity = 6f;
        internal const float HeadlightDippedRange = 90f;
        /// <summary>Wide headlight floodbeam (outer cone).</summary>
        internal const float HeadlightDippedSpotAngle = 42f;
        /// <summary>Lamp position on the bumper (fraction of hull width, per side).</summary>
        internal const float TailSideFrac = 0.5f;
        /// <summary>Taillamp height above the deck (fraction of hull mass height).</summary>
        internal const float TailHeightFrac = 0.76f;
        internal const float HeadlightTrackFraction = 0.9f;
        internal const float HeadlightHeightAboveHub = 0.95f;
        internal const float HeadlightBeamStartForward = 0.06f;
        internal const float HeadGlowIntensity = 1.6f;
        internal const float HeadGlowRange = 1.6f;
        internal const float HeadLensSize = 0.16f;
        internal const float TailLensSize = 0.12f;
        internal const float TailRunningIntensity = 2.6f;
        internal const float TailLightRange = 4.5f;
        /// <summary>
        /// At 0.70, the inner cone is 70% of HeadlightDippedSpotAngle 42°, about 29.4°, if it is
        /// applied as a simple fraction.
        /// </summary>
        internal const float HeadlightInnerSpotFrac = 0.70f;
        internal const float BrakeSpotIntensity = 2.2f;

        internal const float TrunkZoneDistance = 3.2f;
        internal const float TrunkPriorityDistance = 2.1f;
        /// <summary>
        /// TrunkSideFrac is negative (−0.62), so the trunk zone is offset toward the negative-x
        /// side. The M1A2 has no such offset.
        /// </summary>
        internal const float TrunkCenterHalfWidth = 0.65f;
        internal const float TrunkSideFrac = -0.62f;
        internal const float TrunkRearZFrac = 0.90f;
        internal const float TrunkHeightFromBottom = 0.40f;

        // 25 mm turret (gunner).
        internal const float TurretYawSpeed = 0.55f;
        /// <summary>
        /// Gun elevation spans −9° to +59°, a 68° arc, compared with the M1A2's 30°.
        /// </summary>
        internal const float TurretPitchMin = -9f;
        internal const float TurretPitchMax = 59f;
        internal const float GunnerFov = 52f;
        internal const float ScopeFov = 18f;

        // Commander CITV.
        internal const float CommanderLookSpeed = 0.52f;
        /// <summary>
        /// CITV pitch spans −30° to +60°, a 90° arc.
        /// </summary>
        internal const float CommanderPitchMin = -30f;
        internal const float CommanderPitchMax = 60f;
        internal const float CommanderFov = 48f;
        /// <summary>
        /// The scope FOV of 16° is a third of CommanderFov (48°).
        /// </summary>
        internal const float CommanderScopeFov = 16f;
        internal const float CitvCamUp = 0.42f;
        internal const float CitvScopeCamUp = 0.38f;
        // Stand on hull top (under hatch).
        internal const float HatchCamRoofClearance = 0.18f;
        internal const float HatchCamBack = 0.28f;
        internal const float GunnerCamAlongFrac = 1.0f;
        internal const float GunnerCamHeight = 0f;
        internal const float GunnerCamBack = 0.10f;
        internal const float GunnerScopeAlongFrac = 1.0f;
        internal const float GunnerScopeHeight = 0f;
        internal const float GunnerScopeBack = 0.04f;
        internal const float GunnerCamNearClip = 0.03f;

        internal const string Weapon0Name = "25 mm M242";
        internal const string CoaxName = "7.62 mm M240C";
        internal const string TowLauncherName = "BGM-71 TOW";
        internal const string Weapon1Name = "BGM-71 TOW-2A";
        internal const string Weapon2Name = "BGM-71 TOW-2B";
        internal const string Optic0Name = "IBAS M242";
        internal const string CoaxOptic = "IBAS M240C";
        internal const string Optic1Name = "TOW-2A";
        internal const string Optic2Name = "TOW-2B";
        /// <summary>
        /// This integer weapon code is distinct from NetWeaponCoax (6). Keep both consistent
        /// wherever network messages carry them.
        /// </summary>
        internal const int NetWeaponTow2B = 5;

        internal const float CannonRpm = 200f;
        /// <summary>
        /// Equal to 60 / CannonRpm: 60 / 200 = 0.30 s. This is stored, not derived.
        /// </summary>
        internal const float CannonInterval = 0.30f;
        internal const float CannonRange = 400f;
        internal const float CannonHitRadius = 0.24f;
        internal const float CannonDamage = 42f;
        /// <summary>
        /// 300 rounds at 0.30 s span 299 × 0.30 = 89.7 s of continuous fire.
        /// </summary>
        internal const int CannonReadyAmmo = 300;
        internal const float CannonReloadSeconds = 11f;

        internal const float MissileInterval = 3.6f;
        internal const float MissileRange = 480f;
        internal const float MissileDamage = 440f;
        internal const float MissileSpeed = 46f;
        internal const float MissileSplash = 3.4f;
        internal const float MissileHitRadius = 0.42f;
        internal const int MissileReadyAmmo = 12;
        /// <summary>
        /// The 12 ready missiles divide evenly over the 2 tubes.
        /// </summary>
        internal const int MissileTubes = 2;
        internal const float MissileReloadSeconds = 16f;
        internal const float TowSteerRate = 7.2f;
        internal const float TowGuideDelay = 0.14f;
        /// <summary>
        /// TOW-2B trades lower damage (380 against MissileDamage 440) for a larger splash (5.8
        /// against 3.4).
        /// </summary>
        internal const float Tow2BDamage = 380f;
        internal const float Tow2BSplash = 5.8f;
        internal const float Tow2BLoft = 9.5f;

        internal const float CoaxRpm = 650f;
        /// <summary>
        /// Equal to 60 / CoaxRpm: 60 / 650 = 0.092307694 s. Update it whenever CoaxRpm changes.
        /// </summary>
        internal const float CoaxInterval = 0.092307694f;
        internal const float CoaxRange = 400f;
        internal const float CoaxHitRadius = 0.22f;
        internal const float CoaxDamage = 28f;
        /// <summary>
        /// 800 rounds at 0.0923 s span about 73.7 s of continuous fire.
        /// </summary>
        internal const int CoaxReadyAmmo = 800;
        internal const float CoaxReloadSeconds = 8f;
        internal const int NetWeaponCoax = 6;

        internal const int SmokeGrenadeCount = 8;
        /// <summary>
        /// This class has no SmokePerBank constant. The count of 8 stands alone here.
        /// </summary>
        internal const float SmokeGrenadeCooldown = 1.35f;
        internal const float SmokeCloudSeconds = 15f;
        internal const float SmokeBankKickDeg = 38f;

        // ---- Wheel / track export extraction ----
        internal const int WheelFacesPerStation = 1;
        internal const float WheelXHalf = 0.7f;
        internal const float WheelDupX = 0.55f;
        internal const float WheelPeakSep = 0.5f;
        internal const float WheelMinRadius = 0.1f;
        internal const float WheelMaxRadius = 0.72f;
        internal const int WheelMinDiscVerts = 24;
        internal const float WheelDupDist = 0.5f;
        /// <summary>
        /// The shape test is off here and on for the M1A2.
        /// </summary>
        internal const bool WheelShapeTest = false;
        internal const float WheelMinXSpan = 0.08f;
        internal const float WheelMaxXSpan = 1.1f;
        internal const float WheelMinYSpan = 0.28f;
        internal const float WheelMaxYSpan = 1.30f;
        internal const float WheelMaxZSpan = 1.60f;
        /// <summary>
        /// This limit of 0.82 is higher than the M1A2's 0.70.
        /// </summary>
        internal const float WheelMaxYFrac = 0.82f;
        internal const float WheelRotatingShellMinRadiusRatio = 0.62f;

        // ---- Asset-map partition (Unity meshes) ----
        // Turret 17; gun 9; coax 8; launcher 19; CITV 18; muzzle 2.
        internal const string TurretObject = "Object_17";
        /// <summary>
        /// The gun appears in StationParts by its literal name "Object_9" and in GunPitchParts
        /// through this constant.
        /// </summary>
        internal const string GunObject = "Object_9";
        /// <summary>
        /// The muzzle appears in both StationParts and GunPitchParts, so it follows turret yaw and
        /// barrel elevation.
        /// </summary>
        internal const string GunMuzzleObject = "Object_2";
        /// <summary>
        /// The coax is listed in StationParts and GunPitchParts, so it elevates with the main gun.
        /// </summary>
        internal const string CoaxObject = "Object_8";
        /// <summary>
        /// The launcher mesh (Object_19) and TowInternalObject (Object_12) are both in
        /// StationParts, so they follow turret yaw.
        /// </summary>
        internal const string MissileObject = "Object_19";
        internal const string TowInternalObject = "Object_12";
        /// <summary>
        /// The CITV mesh is in both StationParts and CitvParts.
        /// </summary>
        internal const string CitvObject = "Object_18";
        /// <summary>
        /// The smoke mesh is also in StationParts.
        /// </summary>
        internal const string SmokeObject = "Object_15";
        internal const float TurretYawAabbShiftX = 0f;
        /// <summary>
        /// The turret yaw bounds are shifted only along Z, by 0.15. The X shift is zero.
        /// </summary>
        internal const float TurretYawAabbShiftZ = 0.15f;
        /// <summary>
        /// The race search band covers radii from 0.5 to 1.1 with a band of 0.12.
        /// </summary>
        internal const float TurretRaceRadiusMin = 0.5f;
        internal const float TurretRaceRadiusMax = 1.1f;
        internal const float TurretRaceBand = 0.12f;

        /// <summary>Hull collider source meshes.</summary>
        internal static readonly string[] HullColliderObjects = { "Object_32", "Object_33" };
        /// <summary>Turret collider source mesh.</summary>
        internal static readonly string[] TurretColliderObjects = { "Object_16" };
        /// <summary>
        /// HeadGlassObjects holds only Object_13, which is a subset of these two lamp meshes.
        /// </summary>
        internal static readonly string[] FrontLampObjects = { "Object_10", "Object_13" };
        /// <summary>Only Object_13 is coherent clear-lens plastic.</summary>
        internal static readonly string[] HeadGlassObjects = { "Object_13" };
        /// <summary>Daylight emissive for the clear lens (not drive-light bloom).</summary>
        internal static readonly Color HeadGlassGlow = new Color(1.6f, 1.5f, 1.2f);
        /// <summary>Clear-overlay tint for the lens.</summary>
        internal static readonly Color HeadGlassOverlay = new Color(1f, 0.96f, 0.82f, 0.95f);
        /// <summary>
        /// The box is 1.45 × 0.85 × 0.5, slightly smaller on every axis than the M1A2's 1.6 × 0.9 ×
        /// 0.55.
        /// </summary>
        internal static readonly Vector3 TrunkColliderSize = new Vector3(1.45f, 0.85f, 0.5f);

        /// <summary>
        /// Track belt meshes.
        /// </summary>
        internal static readonly string[] TrackObjectNames = { "Object_3", "Object_6" };
        /// <summary>Evenly spaced rigid road wheels / sprockets — fixed to the belt.</summary>
        internal static readonly string[] RoadWheelObjectNames =
        {
            "Object_20", "Object_21", "Object_22", "Object_23"
        };
        /// <summary>
        /// This is an empty array rather than null, so callers can iterate it safely without a null
        /// check.
        /// </summary>
        internal static readonly string[] SprocketObjectNames = new string[0];
        /// <summary>Parts that yaw with the turret — real power turret/gun shell.</summary>
        internal static readonly string[] StationParts =
        {
            "Object_17",
            "Object_16", "Object_15",
            "Object_14", "Object_19", "Object_18", "Object_12", "Object_11",
            "Object_9", "Object_8", "Object_7", "Object_4", GunMuzzleObject,
        };
        /// <summary>Barrel elevation: gun, muzzle, coax.</summary>
        internal static readonly string[] GunPitchParts =
        {
            GunObject, GunMuzzleObject, CoaxObject,
        };
        /// <summary>CITV at Object_18 — slews with the turret.</summary>
        internal static readonly string[] CitvParts = { CitvObject, "Object_7" };
        /// <summary>Hull deck mesh hidden (visual only).</summary>
        internal static readonly string[] HideMeshes = { "Object_5" };

        /// <summary>
        /// Normalizes through HumveeSounds.NormalizeVehicleId, then tests exact equality with
        /// VehicleId.
        /// </summary>
        internal static bool IsM3A3(string vehicleId)
        {
            return HumveeSounds.NormalizeVehicleId(vehicleId) == VehicleId;
        }

        /// <summary>
        /// Returns a new DriveProfile on each get, filled with the same field list as the M1A2
        /// profile. WheelVisualsStayOnHub is fixed to true; track, seating, weapon and light tuning
        /// stay outside the profile.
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
}
