// M1117 Guardian — armoured 4×4 tuning.
using UnityEngine;

namespace HmmwvMod
{
    /// <summary>
    /// Holds the tuning constants; only the ones named in the DriveProfile initializer below are
    /// carried into the profile.
    /// </summary>
    internal static class M1117Config
    {
        internal const string VehicleId = "m1117";
        internal const string DisplayName = "M1117 Guardian";

        /// <summary>
        /// SpawnScale and TargetLength are not copied into DriveProfile.
        /// </summary>
        internal const float SpawnScale = 1.0f;
        internal const float TargetLength = 9.3f;
        /// <summary>
        /// Mass and CenterOfMassY are copied directly into the profile.
        /// </summary>
        internal const float Mass = 3600f;
        internal const float CenterOfMassY = -0.22f;

        internal const float AngularDamping = 7.5f;
        internal const float CollisionMinSpeedKmh = 0.25f;
        internal const float CollisionDamageMult = 30f;
        internal const float PushForceMult = 0.42f;
        internal const float CollisionEnterCooldown = 0.04f;
        internal const float CollisionStayCooldown = 0.05f;
        /// <summary>
        /// Zero is still copied into the profile, so readers get an explicit zero rather than the
        /// profile type's own default.
        /// </summary>
        internal const float StumpNudgeForce = 0f;

        /// <summary>
        /// The vegetation and stump damage values, minimum speeds and cooldowns in this group are
        /// all copied into DriveProfile.
        /// </summary>
        internal const float VegetationMinSpeedKmh = 0.12f;
        internal const float VegetationBaseDamage = 4200f;
        internal const float VegetationDamagePerKmh = 150f;
        internal const float VegetationHitCooldown = 0.05f;
        internal const float StumpMinSpeedKmh = 0.02f;
        internal const float StumpBaseDamage = 6200f;
        internal const float StumpHitCooldown = 0.05f;
        /// <summary>
        /// Copied into the profile as a fixed true.
        /// </summary>
        internal const bool BulldozeOnCollisionStay = true;
        /// <summary>
        /// None of the MobCrush constants are part of DriveProfile, so editing them does not change
        /// any profile built here.
        /// </summary>
        internal const float MobCrushMinSpeedKmh = 1.5f;
        internal const float MobCrushDamage = 9999f;
        internal const float MobCrushRadiusScale = 1.2f;
        internal const float MobCrushCooldown = 0.12f;

        /// <summary>
        /// MotorTorque and BrakeForce go into the profile. LowEndBoostUntilKmh and LowEndTorqueMult
        /// do not.
        /// </summary>
        internal const float MotorTorque = 5800f;
        internal const float LowEndBoostUntilKmh = 28f;
        internal const float LowEndTorqueMult = 2.7f;
        internal const float BrakeForce = 17000f;
        /// <summary>
        /// Given in metres per second: 28.055557 × 3.6 = 101.0 km/h, while the collision and
        /// vegetation thresholds are in km/h.
        /// </summary>
        internal const float MaxSpeedMs = 28.055557f;

        /// <summary>
        /// MaxReverseMs is copied into the profile; the parking brake, hull and collider values
        /// that follow are not.
        /// </summary>
        internal const float MaxReverseMs = 6.5f;
        internal const float ParkingBrakeTorqueMult = 3.4f;
        internal const float HullWidthScale = 0.94f;
        internal const float HullLengthScale = 0.97f;
        internal const float MaxWidthFromTrack = 1.12f;
        internal const float CabinColliderHeight = 2.05f;
        internal const float EndCapWidthScale = 0.98f;
        internal const float EndCapLengthScale = 0.24f;
        internal const float BodyLengthFromWheelbase = 1.55f;
        internal const float VisualChassisLift = 0.1f;
        /// <summary>
        /// Of the wheel values, only WheelGroundClearance and WheelExtraVisualLiftRatio are copied
        /// into DriveProfile.
        /// </summary>
        internal const float WheelGroundClearance = 0.03f;
        /// <summary>
        /// Zero is passed through to the profile explicitly.
        /// </summary>
        internal const float WheelExtraVisualLiftRatio = 0f;
        internal const float WheelRadiusMin = 0.35f;
        internal const float WheelRadiusMax = 1.85f;
        internal const float WheelRadiusTreadScale = 1f;
        internal const float WheelSuspensionDistance = 0.28f;
        internal const float WheelMass = 40f;
        internal const float WheelSpring = 420000f;
        internal const float WheelDamper = 34000f;
        internal const float WheelSpringTarget = 0.5f;
        internal const float WheelVerticalLift = 0.14f;
        internal const float SpawnGroundOffset = 0.02f;
        internal const float BodyColliderBottomClearance = 0.48f;

        /// <summary>
        /// The seat, light and trunk constants that follow are not part of DriveProfile.
        /// </summary>
        internal const float SeatHeightFromBottom = 0.32f;
        internal const float SeatChassisLiftScale = 0.5f;
        internal const float SeatSideOffset = 0.55f;
        internal const float SeatFrontZ = 0.68f;
        internal const float SeatRearZ = 0.18f;
        internal const float SeatRearSideOffset = 0.48f;
        internal const float RearSeatApproachDot = 0.22f;
        internal const float SeatInteractDistance = 3.3f;
        internal const float SeatInteractMaxVertical = 3.2f;

        internal const float HeadlightHeightFrac = 0.45f;
        internal const float HeadlightTrackFrac = 0.30f;
        internal const float HeadlightPastNose = 0.10f;
        internal const float HeadlightPitchDown = 0.18f;
        internal const float HeadlightToeYawDeg = -11f;
        internal const float HeadlightDippedIntensity = 4.4f;
        internal const float HeadlightDippedRange = 140f;
        internal const float HeadlightDippedSpotAngle = 34f;
        internal const float HeadGlowIntensity = 1.6f;
        internal const float HeadGlowRange = 1.1f;

        internal const float TailHeightFrac = 0.87f;
        internal const float TailTrackFrac = 0.95f;
        internal const float TailInsetFromSternFrac = 0.03f;
        internal const float TailOutsideBack = 0.10f;
        internal const float TailOutsideOutboard = 0.08f;
        internal const float TailRunningIntensity = 2.7f;
        internal const float TailLightRange = 1.7f;
        internal const float BrakeSpotIntensity = 1.85f;
        internal const float BrakeSpotRange = 1.25f;
        internal const float BrakeSpotAngle = 30f;
        internal const float BrakePointIntensity = 2.35f;
        internal const float BrakePointRange = 1.0f;
        internal const float TailEmissionOn = 0.25f;
        internal const float TailEmissionBrake = 0.15f;
        internal const float TailEmissionOnBrake = 0.32f;

        internal const float TurnSignalHeightFrac = 0.47f;
        internal const float TurnSignalTrackFrac = 0.60f;
        internal const float TurnSignalPastNose = 0.08f;
        internal const float TurnSignalRange = 1.35f;
        internal const float TurnSignalIntensity = 2.55f;
        internal const float RearAmberOutboard = 0.38f;
        internal const float RearAmberUp = 0.22f;
        internal const float RearAmberForward = 0.16f;
        internal const float RearAmberRange = 1.05f;
        internal const float RearAmberIntensity = 0.7f;

        internal const float TrunkRearZFrac = 0.90f;
        internal const float TrunkHeightFromBottom = 0.48f;
        /// <summary>
        /// Declared static readonly because a Vector3 cannot be a const.
        /// </summary>
        internal static readonly Vector3 TrunkColliderSize = new Vector3(3.0f, 1.55f, 2.2f);
        internal const float TrunkZoneDistance = 3.4f;
        internal const float TrunkPriorityDistance = 2.9f;
        internal const float TrunkCenterHalfWidth = 1.0f;

        /// <summary>
        /// Compares the normalised input against VehicleId, so it matches only when
        /// HumveeSounds.NormalizeVehicleId returns exactly "m1117".
        /// </summary>
        internal static bool IsM1117(string vehicleId)
        {
            return HumveeSounds.NormalizeVehicleId(vehicleId) == VehicleId;
        }

        /// <summary>
        /// Builds a new profile on every read from the constants above, with WheelVisualsStayOnHub
        /// fixed to true. Profile members not named here keep the DriveProfile type's own defaults.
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
