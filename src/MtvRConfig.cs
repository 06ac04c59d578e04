/*
 * Holds the fixed tuning values for the "mtvr" vehicle as compile-time constants, grouped by
 * concern: body physics, hull and wheel sizing, suspension, tire friction, drive limits, collision
 * damage, seats and exits, trunk, and lights. IsMtvR decides whether a vehicle id belongs to this
 * vehicle. DriveProfile copies a subset of the constants into a HumveeConfig.DriveProfile. The
 * class keeps no state, so these members can be read in any order.
 */
using UnityEngine;

namespace HmmwvMod
{
    internal static class MtvRConfig
    {
        internal const string VehicleId = "mtvr";
        internal const string DisplayName = "MTVR MK23";

        internal const float SpawnScale = 1f;
        internal const float TargetLength = 12f;
        /// <summary>
        /// Copied unchanged into DriveProfile.Mass, together with CenterOfMassY and AngularDamping.
        /// </summary>
        internal const float Mass = 12600f;
        internal const float CenterOfMassY = -0.24f;
        internal const float AngularDamping = 6f;
        internal const float CabinColliderHeight = 3.4f;

        internal const float HullWidthScale = 0.96f;
        internal const float HullLengthScale = 0.97f;
        internal const float MaxWidthFromTrack = 1.48f;
        internal const float EndCapWidthScale = 0.98f;
        internal const float EndCapLengthScale = 0.22f;
        internal const float BodyLengthFromWheelbase = 1.45f;
        internal const float VisualChassisLift = 0.08f;
        internal const float WheelGroundClearance = 0.02f;
        /// <summary>
        /// A ratio of zero; it is passed through to the drive profile like WheelGroundClearance.
        /// </summary>
        internal const float WheelExtraVisualLiftRatio = 0f;

        /// <summary>
        /// Wheel radius bounds; the minimum of 0.35 sits well below the maximum of 1.85.
        /// </summary>
        internal const float WheelRadiusMin = 0.35f;
        internal const float WheelRadiusMax = 1.85f;
        internal const float WheelRadiusTreadScale = 1f;
        internal const float WheelSuspensionDistance = 0.34f;
        internal const float WheelMass = 48f;
        internal const float WheelSpring = 480000f;
        internal const float WheelDamper = 26000f;
        internal const float WheelSpringTarget = 0.35f;
        internal const float WheelVerticalLift = 0.05f;

        internal const float SpawnGroundOffset = 0f;
        internal const float BodyColliderBottomClearance = 0.42f;

        /// <summary>Tuned for the heavier 12.6 t truck.</summary>
        internal const float MotorTorque = 11000f;
        internal const float LowEndBoostUntilKmh = 36f;
        internal const float LowEndTorqueMult = 3.35f;

        /// <summary>
        /// Forward and sideways tire grip use separate curves. Sideways grip peaks at a smaller
        /// slip (0.18) than forward grip (0.3), and both settle to the same asymptote value of
        /// 1.22.
        /// </summary>
        internal const float WheelFwdExtremumSlip = 0.3f;
        internal const float WheelFwdExtremumValue = 1.68f;
        internal const float WheelFwdAsymptoteSlip = 0.62f;
        internal const float WheelFwdAsymptoteValue = 1.22f;
        internal const float WheelFwdStiffness = 4.7f;
        internal const float WheelSideExtremumSlip = 0.18f;
        internal const float WheelSideExtremumValue = 1.52f;
        internal const float WheelSideAsymptoteSlip = 0.4f;
        internal const float WheelSideAsymptoteValue = 1.22f;
        internal const float WheelSideStiffness = 3.75f;

        /// <summary>
        /// Nearly twice MotorTorque (21000 against 11000).
        /// </summary>
        internal const float BrakeForce = 21000f;
        /// <summary>
        /// Written in km/h and divided by 3.6 to get m/s. For example, 105 / 3.6 ≈ 29.17 m/s.
        /// </summary>
        internal const float MaxSpeedMs = 105f / 3.6f;
        /// <summary>
        /// Given directly in m/s, unlike the forward limit. 7 m/s × 3.6 = 25.2 km/h.
        /// </summary>
        internal const float MaxReverseMs = 7f;
        internal const float ParkingBrakeTorqueMult = 3.8f;

        /// <summary>
        /// The minimum speeds are in km/h. Stumps react at the lowest speed (0.02), then vegetation
        /// (0.1), then general collisions (0.25).
        /// </summary>
        internal const float CollisionMinSpeedKmh = 0.25f;
        internal const float CollisionDamageMult = 34f;
        internal const float PushForceMult = 0.48f;
        internal const float CollisionEnterCooldown = 0.04f;
        internal const float CollisionStayCooldown = 0.05f;
        /// <summary>
        /// Zero, and passed through to DriveProfile as is.
        /// </summary>
        internal const float StumpNudgeForce = 0f;
        internal const float VegetationMinSpeedKmh = 0.1f;
        internal const float VegetationBaseDamage = 5500f;
        internal const float VegetationDamagePerKmh = 180f;
        internal const float VegetationHitCooldown = 0.05f;
        internal const float StumpMinSpeedKmh = 0.02f;
        internal const float StumpBaseDamage = 8000f;
        internal const float StumpHitCooldown = 0.05f;

        /// <summary>
        /// A bool constant. Like the float constants, it is copied into the drive profile.
        /// </summary>
        internal const bool BulldozeOnCollisionStay = true;

        /// <summary>Heavy chassis — one-shot mobs on solid contacts.</summary>
        internal const float MobCrushMinSpeedKmh = 1.5f;
        internal const float MobCrushDamage = 9999f;
        internal const float MobCrushRadiusScale = 1.2f;
        internal const float MobCrushCooldown = 0.12f;

        /// <summary>
        /// Declared static readonly rather than const because C# does not allow const for a struct
        /// such as Vector3.
        /// </summary>
        internal static readonly Vector3 TrunkColliderSize = new Vector3(3.45f, 1.5f, 2.05f);

        internal const float SeatHeightFromBottom = 0.32f;

        internal const float SeatChassisLiftScale = 0.5f;

        internal const float SeatSideOffset = 0.22f;

        /// <summary>
        /// The front seat sits at 0.42 and the rear at 0.62. SeatRearSideOffset gives the lateral
        /// offset paired with the rear value.
        /// </summary>
        internal const float SeatFrontZ = 0.42f;
        internal const float SeatRearZ = 0.62f;

        /// <summary>Outward lateral offset at <see cref="SeatRearZ"/> (seat corner).</summary>
        internal const float SeatRearSideOffset = 0.42f;

        internal const float RearSeatApproachDot = 0.22f;
        /// <summary>
        /// Horizontal and vertical interaction limits share the same value of 3.9.
        /// </summary>
        internal const float SeatInteractDistance = 3.9f;

        internal const float SeatInteractMaxVertical = 3.9f;

        internal const float ExitSideDistance = 2.55f;
        internal const float ExitUp = 0.88f;
        internal const float ExitRearExtra = 0.2f;
        internal const float ExitPushStep = 0.55f;
        internal const float ExitClearRadius = 0.55f;

        internal const float TrunkRearZFrac = 0.94f;
        internal const float TrunkHeightFromBottom = 0.38f;
        internal const float TrunkZoneDistance = 3.5f;
        /// <summary>
        /// Smaller than TrunkZoneDistance (2.8 against 3.5), so it marks an inner band within that
        /// zone.
        /// </summary>
        internal const float TrunkPriorityDistance = 2.8f;
        internal const float TrunkCenterHalfWidth = 1.22f;

        internal const float HeadlightHeightFrac = 0.22f;
        internal const float HeadlightTrackFrac = 0.38f;
        internal const float HeadlightCabWidthFrac = 0.52f;
        internal const float HeadlightPastNose = 0.1f;
        internal const float HeadlightPitchDown = 0.24f;
        /// <summary>
        /// The only negative value among the headlight settings; the sign sets the direction of the
        /// yaw.
        /// </summary>
        internal const float HeadlightToeYawDeg = -10f;
        internal const float HeadlightDippedIntensity = 4.4f;
        internal const float HeadlightDippedRange = 140f;
        internal const float HeadlightDippedSpotAngle = 40f;
        internal const float LensGlowIntensity = 2.6f;
        internal const float LensGlowRange = 1.7f;

        internal const float TailRunningIntensity = 2.05f;
        internal const float TailLightRange = 1.35f;

        internal const float BrakeSpotIntensity = 1.5f;
        internal const float BrakeSpotRange = 1.1f;
        internal const float BrakeSpotAngle = 32f;

        internal const float TailBumperHeightFrac = 0.1f;
        internal const float TailYMaxHullFrac = 0.2f;

        internal const float TailHeightAboveHub = 0.22f;

        internal const float TailSpotPitchDown = 0.58f;
        internal const float TailPastStern = 0.22f;

        internal const float TailOvalTrackFrac = 0.68f;
        internal const float TailMarkerTrackFrac = 0.94f;

        internal const float TailStripTrackFrac = 0.26f;
        internal const float TailMarkerDrop = 0.04f;

        internal const float TailOvalIntensity = 2.0f;
        internal const float TailOvalRange = 0.9f;
        internal const float TailOvalSpotRange = 1f;
        internal const float TailOvalSpotAngle = 34f;

        internal const float TailStripIntensity = 1.7f;
        internal const float TailStripRange = 0.9f;

        internal const float TailMarkerIntensity = 1.45f;
        internal const float TailMarkerRange = 0.8f;
        internal const float TailBrakePointIntensity = 1.85f;
        internal const float TailBrakePointRange = 0.9f;
        /// <summary>
        /// Three separate emission levels: running only (0.18), brake only (0.1), and running plus
        /// brake (0.24).
        /// </summary>
        internal const float TailEmissionOn = 0.18f;
        internal const float TailEmissionBrake = 0.1f;
        internal const float TailEmissionOnBrake = 0.24f;

        internal const float TurnSignalOutboard = 0.22f;
        internal const float TurnSignalUp = 0.14f;
        internal const float TurnSignalForward = 0.06f;
        internal const float TurnSignalIntensity = 2.2f;
        internal const float TurnSignalRange = 1.4f;

        internal const float RearAmberOutboard = 0.16f;
        internal const float RearAmberUp = 0.08f;
        internal const float RearAmberIntensity = 1.1f;
        internal const float RearAmberRange = 1.4f;

        /// <summary>
        /// The first check compares against HumveeSounds.NormalizeVehicleId, and that call runs
        /// before the null or empty check. If it doesn't match, the id is trimmed, lowercased with
        /// invariant culture, and has underscores turned into hyphens, then it is accepted by
        /// prefix. For example, " MTVR_Mk23 " becomes "mtvr-mk23", which starts with "mtvr" and
        /// returns true.
        /// </summary>
        internal static bool IsMtvR(string vehicleId)
        {
            if (HumveeSounds.NormalizeVehicleId(vehicleId) == VehicleId)
            {
                return true;
            }

            // Any null or empty id that the normalized comparison did not accept returns false
            // here, before Trim could be called on it.
            if (string.IsNullOrEmpty(vehicleId))
            {
                return false;
            }

            string t = vehicleId.Trim().ToLowerInvariant().Replace('_', '-');
            // The second prefix, "mrtv", accepts ids that swap the middle letters. An id such as
            // "mrtv-x" passes even though it never equals VehicleId.
            return t.StartsWith(VehicleId) || t.StartsWith("mrtv");
        }

        /// <summary>
        /// Builds a new DriveProfile on every read, so a caller that changes the returned profile
        /// doesn't affect later reads. It does not carry the low-end boost, tire friction,
        /// suspension, seat, trunk, mob crush, or light values. WheelVisualsStayOnHub is set from
        /// the literal false rather than from a constant in this class.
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
            WheelVisualsStayOnHub = false
        };
    }
}
