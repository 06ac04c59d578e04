/*
 * Holds the fixed tuning values for the MXT-MV vehicle variant: mass and center of mass, stability
 * damping, hull and wheel geometry, tire grip curves, motor and brake limits, collision and crush
 * damage, seat and trunk placement, and lighting. IsMxt decides whether a vehicle id belongs to
 * this variant by comparing the result of HumveeSounds.NormalizeVehicleId against a fixed set of
 * aliases. DriveProfile copies a subset of the constants into a newly built
 * HumveeConfig.DriveProfile on each read. No mutable state is kept: every value is a const except
 * the trunk collider size.
 */
namespace HmmwvMod
{
    internal static class MxtConfig
    {
        /// <summary>
        /// IsMxt compares the normalized input directly against this string, so a match on it
        /// requires the normalized id to equal exactly "mxt".
        /// </summary>
        internal const string VehicleId = "mxt";
        internal const string DisplayName = "MXT-MV";
        internal const float SpawnScale = 1.0f;

        internal const float TargetLength = 8.2f;
        /// <summary>
        /// Mass and CenterOfMassY are forwarded into DriveProfile, but CenterOfMassAboveHub and
        /// CenterOfMassZ are not copied there.
        /// </summary>
        internal const float Mass = 3200f;
        internal const float CenterOfMassY = -0.88f;
        internal const float CenterOfMassAboveHub = 0.10f;
        internal const float CenterOfMassZ = -0.16f;

        /// <summary>
        /// Of this stability group, only AngularDamping is copied into DriveProfile.
        /// </summary>
        internal const float AngularDamping = 8.4f;
        internal const float MaxAngularVelocity = 2.8f;
        internal const float AntiRollForce = 20000f;
        internal const float AntiRollRearScale = 0.82f;
        internal const float PitchDamping = 12f;
        internal const float BrakePitchDamping = 26f;
        internal const float RollDamping = 6f;
        internal const float AntiDiveForce = 14000f;
        /// <summary>
        /// The rear scale is about twice the front one (1.22 / 0.62 ≈ 1.97), so brake torque is
        /// weighted toward the rear axle.
        /// </summary>
        internal const float FrontBrakeTorqueScale = 0.62f;
        internal const float RearBrakeTorqueScale = 1.22f;

        internal const float ForceAppPointRadiusScale = 0.58f;
        internal const float FrontForceAppPointMult = 1.18f;

        internal const float CabinColliderHeight = 2.75f;
        internal const float HullWidthScale = 0.94f;
        internal const float HullLengthScale = 0.96f;
        internal const float MaxWidthFromTrack = 1.38f;

        internal const float EndCapWidthScale = 0.94f;
        internal const float EndCapLengthScale = 0.28f;
        internal const float BodyLengthFromWheelbase = 1.45f;

        internal const float VisualChassisLift = 0.04f;
        internal const float WheelGroundClearance = 0.02f;
        /// <summary>
        /// WheelExtraVisualLiftRatio and WheelGroundClearance are both passed through DriveProfile.
        /// The zero ratio here means no extra lift is requested by that path.
        /// </summary>
        internal const float WheelExtraVisualLiftRatio = 0f;
        internal const float WheelRadiusMin = 0.32f;
        internal const float WheelRadiusMax = 0.95f;
        internal const float WheelRadiusTreadScale = 1.0f;
        internal const float WheelSuspensionDistance = 0.39f;
        internal const float WheelMass = 38f;
        internal const float WheelSpring = 320000f;
        internal const float WheelDamper = 28000f;
        internal const float WheelSpringTarget = 0.35f;
        internal const float WheelVerticalLift = 0.05f;
        internal const float SpawnGroundOffset = 0f;
        internal const float BodyColliderBottomClearance = 0.42f;

        internal const float MotorTorque = 4100f;
        internal const float LowEndBoostUntilKmh = 26f;
        internal const float LowEndTorqueMult = 2.3f;

        /// <summary>
        /// In both the forward and the sideways sets, the extremum slip is below the asymptote slip
        /// and the extremum value is above the asymptote value. For example, forward grip peaks at
        /// 1.55 at slip 0.32 and then settles to 1.15 at slip 0.65, the usual peaked shape of a
        /// Unity wheel friction curve.
        /// </summary>
        internal const float WheelFwdExtremumSlip = 0.32f;
        internal const float WheelFwdExtremumValue = 1.55f;
        internal const float WheelFwdAsymptoteSlip = 0.65f;
        internal const float WheelFwdAsymptoteValue = 1.15f;
        internal const float WheelFwdStiffness = 3.45f;
        internal const float WheelSideExtremumSlip = 0.22f;
        internal const float WheelSideExtremumValue = 1.32f;
        internal const float WheelSideAsymptoteSlip = 0.45f;
        internal const float WheelSideAsymptoteValue = 1.05f;
        internal const float WheelSideStiffness = 2.85f;

        internal const float BrakeForce = 12000f;
        /// <summary>
        /// This value is in meters per second: 29.166668 × 3.6 ≈ 105 km/h. The speed thresholds
        /// below are in km/h, so convert before comparing them against it.
        /// </summary>
        internal const float MaxSpeedMs = 29.166668f;
        internal const float MaxReverseMs = 6.5f;
        internal const float ParkingBrakeTorqueMult = 3f;
        /// <summary>
        /// None of the crush values are copied into DriveProfile.
        /// </summary>
        internal const float MobCrushMinSpeedKmh = 1.5f;
        internal const float MobCrushDamage = 9999f;
        internal const float MobCrushRadiusScale = 1.15f;
        internal const float MobCrushCooldown = 0.12f;

        internal const float CollisionMinSpeedKmh = 0.5f;
        internal const float CollisionDamageMult = 14f;
        internal const float PushForceMult = 0.7f;
        internal const float CollisionEnterCooldown = 0.08f;
        internal const float CollisionStayCooldown = 0.10f;
        internal const float StumpNudgeForce = 1.2f;
        internal const float VegetationMinSpeedKmh = 0.5f;
        internal const float VegetationBaseDamage = 2800f;
        internal const float VegetationDamagePerKmh = 70f;
        internal const float VegetationHitCooldown = 0.12f;
        internal const float StumpMinSpeedKmh = 0.1f;
        internal const float StumpBaseDamage = 3500f;
        internal const float StumpHitCooldown = 0.1f;
        internal const bool BulldozeOnCollisionStay = true;

        /// <summary>
        /// The seat and trunk placement values are not part of DriveProfile.
        /// </summary>
        internal const float SeatHeightFromBottom = 0.42f;
        internal const float SeatChassisLiftScale = 0.5f;
        internal const float SeatSideOffset = 0.36f;
        internal const float SeatFrontZ = 0.42f;
        internal const float SeatRearZ = 0.14f;
        internal const float SeatInteractDistance = 3.8f;
        internal const float SeatInteractMaxVertical = 3.4f;
        internal const float SeatDoorInwardFrac = 0.16f;
        internal const float SeatDoorMinX = 0.34f;
        internal const float TrunkRearZFrac = 0.88f;
        internal const float TrunkHeightFromBottom = 0.42f;
        internal const float TrunkZoneDistance = 3.2f;
        internal const float TrunkPriorityDistance = 2.7f;
        internal const float TrunkCenterHalfWidth = 0.82f;

        /// <summary>
        /// None of the headlight, turn signal, tail or brake light values are copied into
        /// DriveProfile.
        /// </summary>
        internal const float HeadlightBumperPastFrontAxle = 0.72f;
        internal const float HeadlightHeightAboveHub = 0.85f;
        internal const float HeadlightBeamStartForward = 0.08f;
        internal const float HeadlightTrackFraction = 0.6f;
        internal const float HeadlightPitchDown = 0.55f;
        internal const float HeadlightToeYawDeg = 0f;
        internal const float HeadlightDippedIntensity = 4.4f;
        internal const float HeadlightDippedRange = 140f;
        internal const float HeadlightDippedSpotAngle = 36f;
        internal const float HeadGlowIntensity = 1.8f;
        internal const float HeadGlowRange = 1.2f;

        internal const float TurnSignalInboard = 0.08f;
        internal const float TurnSignalUp = 0.12f;
        internal const float TurnSignalForward = 0.08f;
        internal const float TurnSignalRange = 1.5f;
        internal const float TurnSignalIntensity = 1.4f;
        internal const float TailRunningIntensity = 1.8f;
        internal const float TailLightRange = 2.4f;
        internal const float BrakeSpotIntensity = 2.0f;
        internal const float BrakeSpotRange = 4.5f;
        internal const float BrakeSpotAngle = 55f;

        /// <summary>
        /// Normalizes the id first, so every comparison runs on the helper's output rather than on
        /// the raw string. It returns true when that output equals any listed alias: the short id,
        /// the hyphen, underscore and joined forms of the long name, or the hyphenated and joined
        /// forms of the display name. Any other result yields false.
        /// </summary>
        internal static bool IsMxt(string vehicleId)
        {
            string n = HumveeSounds.NormalizeVehicleId(vehicleId);
            return n == VehicleId
                || n == "international-mxt"
                || n == "international_mxt"
                || n == "internationalmxt"
                || n == VehicleId
                || n == "mxt-mv"
                || n == "mxtmv";
        }

        /// <summary>
        /// Expression-bodied property, so each read constructs a new DriveProfile from the
        /// constants and two reads never share one object. WheelVisualsStayOnHub is set to a
        /// literal false rather than a constant. Fields not assigned here keep whatever
        /// DriveProfile's own initialization gives them.
        /// </summary>
        internal static HumveeConfig.DriveProfile DriveProfile => new HumveeConfig.DriveProfile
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
            WheelVisualsStayOnHub = false,
        };

        /// <summary>
        /// A Vector3 cannot be a C# const, so this is static readonly instead and is built once
        /// during type initialization. Because Vector3 is a struct, each read hands the caller a
        /// copy. The components are 2.7 along x, 1.45 along y and 2.1 along z.
        /// </summary>
        internal static readonly UnityEngine.Vector3 TrunkColliderSize = new UnityEngine.Vector3(2.7f, 1.45f, 2.1f);
    }
}
