/*
 * Keeps the fixed tuning values for one vehicle type in one place. They cover body mass and
 * balance, collider sizing, wheels and suspension, drive and braking, and collision and vegetation
 * damage. They also cover crushing, seating and reach, lights, floating and water drive, turret
 * and commander views, and the weapons with their ammunition. Numbers are const, and the vectors
 * and name arrays are static readonly, so nothing needs setting up before use. IsLavAd matches a
 * vehicle id to this type, and the DriveProfile property copies a subset of the numbers into a
 * fresh HumveeConfig.DriveProfile so they can be handed on as one object.
 */
using UnityEngine;

namespace HmmwvMod
{
    /// <summary>
    /// Const values are inlined at every use site at compile time, so editing a value here takes
    /// effect only once the code that reads it is rebuilt.
    /// </summary>
    internal static class LavAdConfig
    {
        /// <summary>
        /// IsLavAd compares the output of HumveeSounds.NormalizeVehicleId against this string with
        /// ==, which is an exact ordinal comparison, so this value must match that method's result
        /// for this vehicle character for character, including case.
        /// </summary>
        internal const string VehicleId = "lav-ad";
        internal const string DisplayName = "LAV-AD";

        /// <summary>1 = full body scale.</summary>
        internal const float SpawnScale = 1f;
        /// <summary>Hull length.</summary>
        internal const float TargetLength = 8.4f;
        /// <summary>
        /// Mass, CenterOfMassY and AngularDamping are copied into DriveProfile;
        /// CenterOfMassAboveHub and CenterOfMassZ are not part of that profile.
        /// </summary>
        internal const float Mass = 8500f;
        internal const float CenterOfMassY = -0.16f;
        internal const float CenterOfMassAboveHub = 0.04f;
        internal const float CenterOfMassZ = -0.06f;
        internal const float AngularDamping = 9.6f;

        /// <summary>
        /// None of this roll, pitch, upright and steering group is copied into DriveProfile.
        /// </summary>
        internal const float AntiRollForce = 34000f;
        internal const float RollDamping = 9.5f;
        internal const float PitchDamping = 5.5f;
        internal const float StayUprightAccel = 22f;
        internal const float SteerAngleScale = 0.7f;

        internal const float CabinColliderHeight = 1.62f;
        internal const float BodyWidthFromTrack = 1.18f;
        internal const float BodyLengthFromWheelbase = 1.06f;
        internal const float EndCapWidthScale = 0.72f;
        internal const float EndCapLengthScale = 0.16f;
        internal const float EndCapOffsetScale = 0.52f;
        internal const float BodyColliderBottomClearance = 0.68f;

        internal const float HullColliderLength = 7.75f;
        internal const float HullCenterOffsetZ = 0.20f;
        internal const float HullWidthFromTrack = 1.10f;
        internal const float HullColliderHeight = 1.25f;
        internal const float HullDeckSlice = 0.45f;
        internal const float HullDeckLengthFrac = 0.70f;

        internal const float VisualChassisLift = 0f;
        internal const float WheelVerticalLift = 0f;
        /// <summary>
        /// Of the lift and clearance values, only WheelGroundClearance and
        /// WheelExtraVisualLiftRatio travel in DriveProfile.
        /// </summary>
        internal const float WheelGroundClearance = 0.01f;
        internal const float WheelExtraVisualLiftRatio = 0f;
        /// <summary>
        /// WheelRadiusMin and WheelRadiusMax form a range from 0.36 to 0.62; keep Min below Max so
        /// any clamp between them stays well formed.
        /// </summary>
        internal const float WheelRadiusMin = 0.36f;
        internal const float WheelRadiusMax = 0.62f;
        internal const float WheelSuspensionDistance = 0.24f;
        internal const float WheelMass = 36f;
        internal const float WheelSpring = 128000f;
        internal const float WheelDamper = 32000f;
        internal const float WheelSpringTarget = 0.46f;
        internal const float SpawnGroundOffset = 0.02f;
        internal const float SecondAxleSteerScale = 0.62f;

        /// <summary>
        /// MotorTorque and BrakeForce go into DriveProfile; the low-end boost pair and
        /// ParkingBrakeTorqueMult do not.
        /// </summary>
        internal const float MotorTorque = 3600f;
        internal const float LowEndBoostUntilKmh = 18f;
        internal const float LowEndTorqueMult = 1.65f;
        internal const float BrakeForce = 18000f;
        /// <summary>
        /// 18.88889 m/s times 3.6 is 68 km/h, and MaxReverseMs of 7 m/s is 25.2 km/h; thresholds
        /// below that carry a Kmh suffix need the same factor of 3.6 when compared with these.
        /// </summary>
        internal const float MaxSpeedMs = 18.88889f;
        internal const float MaxReverseMs = 7f;
        internal const float ParkingBrakeTorqueMult = 3.5f;

        /// <summary>
        /// Every collision, vegetation and stump value in these two groups, plus
        /// BulldozeOnCollisionStay, is copied into DriveProfile under the same name.
        /// </summary>
        internal const float CollisionMinSpeedKmh = 0.25f;
        internal const float CollisionDamageMult = 32f;
        internal const float PushForceMult = 0.38f;
        internal const float CollisionEnterCooldown = 0.04f;
        internal const float CollisionStayCooldown = 0.05f;
        /// <summary>
        /// Zero is passed on unchanged through DriveProfile.
        /// </summary>
        internal const float StumpNudgeForce = 0f;

        internal const float VegetationMinSpeedKmh = 0.12f;
        internal const float VegetationBaseDamage = 4800f;
        internal const float VegetationDamagePerKmh = 160f;
        internal const float VegetationHitCooldown = 0.05f;
        internal const float StumpMinSpeedKmh = 0.02f;
        internal const float StumpBaseDamage = 7200f;
        internal const float StumpHitCooldown = 0.05f;
        internal const bool BulldozeOnCollisionStay = true;

        /// <summary>
        /// The crush group is not part of DriveProfile.
        /// </summary>
        internal const float MobCrushMinSpeedKmh = 1.5f;
        internal const float MobCrushDamage = 9999f;
        internal const float MobCrushRadiusScale = 1.22f;
        internal const float MobCrushCooldown = 0.12f;

        internal const float SeatHeightFromBottom = 0.30f;
        internal const float SeatInteractDistance = 3.8f;
        internal const float BoardHeightAboveRoot = 0.9f;
        internal const float SeatInteractMaxVertical = 3f;
        internal const int ExtraPassengerSeats = 2;
        internal const float DriverSeatFromNoseFrac = 0.20f;
        internal const float DriverSeatSideFrac = 0.42f;

        internal const float LeftSign = -1f;

        internal const float BoardSternBack = 1.6f;
        internal const float BoardSideOffset = 1.85f;
        internal const float BoardReach = 2.1f;
        internal const float PassengerSeatFromSternFrac = 0.16f;
        internal const float PassengerSeatSideFrac = 0.18f;

        internal const float TrunkSideFrac = -0.62f;
        internal const float TrunkZoneDistance = 3.0f;
        internal const float TrunkPriorityDistance = 2.0f;
        internal const float TrunkCenterHalfWidth = 0.60f;
        internal const float TrunkRearZFrac = 0.92f;
        internal const float TrunkHeightFromBottom = 0.45f;

        internal const float ExhaustLocalX = -0.95f;
        internal const float ExhaustLocalY = 1.35f;
        internal const float ExhaustLocalZPastRearAxle = -0.55f;

        /// <summary>
        /// None of the float and water-drive values are copied into DriveProfile.
        /// </summary>
        internal const float FloatDraft = 0.62f;
        internal const float FloatSpring = 56000f;
        internal const float FloatDamper = 15000f;
        internal const float FloatLevelTorque = 24000f;
        internal const float FloatLevelAccel = 16f;
        internal const float FloatWaterDrag = 1.35f;
        internal const float WaterThrust = 82000f;
        internal const float WaterTurnTorque = 42000f;
        internal const float WaterSteerForce = 11000f;
        internal const float WaterMaxYaw = 0.55f;
        /// <summary>
        /// 3.3333335 m/s times 3.6 is 12 km/h, well under the 68 km/h of MaxSpeedMs.
        /// </summary>
        internal const float WaterMaxSpeedMs = 3.3333335f;
        internal const float SwimWaterReach = 2.8f;
        internal const float WaterjetSpinDegPerSec = 980f;
        internal const float WaterjetRearDepth = 1.4f;
        internal const float WaterjetMaxHeightFrac = 0.78f;
        internal const float WaterjetMinTrackFrac = 0.22f;
        internal const float WaterjetRadius = 0.22f;

        internal const float MaxAngularVelocity = 2.15f;

        internal const float HeadlightPitchDown = 0.08f;
        internal const float HeadlightBumperPastFrontAxle = 0.72f;
        internal const float HeadlightHeightAboveHub = 1.18f;
        internal const float HeadlightBeamStartForward = 0.03f;
        internal const float HeadlightTrackFraction = 0.93f;
        internal const float HeadlightToeYawDeg = 0f;

        internal const float HeadlightDippedIntensity = 6.0f;
        internal const float HeadlightDippedRange = 90f;
        internal const float HeadlightDippedSpotAngle = 42f;
        internal const float HeadGlowIntensity = 1.6f;
        internal const float HeadGlowRange = 1.6f;
        internal const float HeadLensSize = 0.15f;
        internal const float HeadlightInnerSpotFrac = 0.70f;

        internal const float TurnSignalIntensity = 1.55f;
        internal const float TurnSignalRange = 2.4f;

        // --- Turret + weapons ---
        internal const float TurretYawSpeed = 0.62f;
        /// <summary>
        /// Turret pitch limits run from 2 to 85, while the commander limits below run from -28 to
        /// 52; each pair needs Min below Max.
        /// </summary>
        internal const float TurretPitchMin = 2f;
        internal const float TurretPitchMax = 85f;
        /// <summary>Turret optic field of view.</summary>
        internal const float GunnerFov = 60f;
        internal const float ScopeFov = 45f;

        // Commander CITV — 360° look.
        internal const float CommanderLookSpeed = 0.55f;
        internal const float CommanderPitchMin = -28f;
        internal const float CommanderPitchMax = 52f;
        internal const float CommanderFov = 65f;

        internal const float HatchCamRoofClearance = 0.14f;
        internal const float HatchCamBack = 0.22f;
        internal const float HatchCamLookDown = 6f;
        internal const float CommanderCamSide = 0.55f;

        // GAU-12/U.
        internal const float GauRpm = 2200f;
        /// <summary>
        /// A const expression, so it follows GauRpm on rebuild: 60 / 2200 is about 0.0273 seconds
        /// between rounds.
        /// </summary>
        internal const float GauInterval = 60f / GauRpm;
        internal const float GauRange = 400f;
        internal const float GauHitRadius = 0.22f;
        internal const float GauDamage = 34f;
        internal const float GauSpinDegPerSec = 13200f;
        /// <summary>
        /// LavAdGunnerHud shows this as the magazine size on the first weapon row whenever the mag0
        /// it receives is zero or negative; StingerReadyAmmo plays the same role for the second
        /// row.
        /// </summary>
        internal const int GauReadyAmmo = 385;
        internal const float WeaponReloadSeconds = 11f;

        // FIM-92 Stinger.
        internal const float StingerInterval = 1.35f;
        internal const float StingerRange = 500f;
        internal const float StingerDamage = 260f;
        internal const float StingerSpeed = 56f;
        internal const float StingerSplash = 3.8f;
        internal const float StingerHitRadius = 0.42f;
        internal const int StingerReadyAmmo = 8;

        internal const int SmokeGrenadeCount = 8;
        internal const float SmokeGrenadeCooldown = 1.35f;
        internal const float SmokeCloudSeconds = 15f;
        internal const float SmokeBankKickDeg = 32f;

        internal const string TurretObject = "Object_5";
        internal const string GunObject = "Object_36";
        internal const string MissileObject = "Object_35";
        internal const string SmokeObject = "Object_2";
        internal const string RearHullObject = "Object_25";
        internal const string JerrycanObject = "Object_28";
        internal const string FrontLampObject = "Object_11";
        internal const string FrontLampGlassObject = "Object_29";

        /// <summary>
        /// Vector3 is a struct and cannot be const, so these sizes are static readonly and set once
        /// when the class is initialised.
        /// </summary>
        internal static readonly Vector3 TurretColliderSize = new Vector3(2.2f, 1.3f, 2f);
        internal static readonly Vector3 TrunkColliderSize = new Vector3(1.1f, 0.85f, 0.5f);

        /// <summary>
        /// readonly fixes only the array reference; the six entries stay writable, so callers
        /// should only read them.
        /// </summary>
        internal static readonly string[] WheelObjectNames = new string[]
        {
            "Object_14", "Object_15", "Object_16",
            "Object_17", "Object_18", "Object_19"
        };

        internal static readonly string[] DuplicateTireObjects = new string[]
        {
            "Object_12", "Object_13"
        };

        /// <summary>
        /// Returns true only when the normalized id equals VehicleId exactly; how null or odd input
        /// is treated depends on HumveeSounds.NormalizeVehicleId.
        /// </summary>
        internal static bool IsLavAd(string vehicleId)
        {
            return HumveeSounds.NormalizeVehicleId(vehicleId) == VehicleId;
        }

        /// <summary>
        /// Each read builds a new DriveProfile, so edits made to one result never reach the next
        /// read. WheelVisualsStayOnHub is fixed to true here rather than taken from a constant, and
        /// any DriveProfile member not listed keeps the default its type gives it.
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
                    WheelVisualsStayOnHub = true
                };
            }
        }
    }
}
