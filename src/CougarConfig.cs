using UnityEngine;

namespace HmmwvMod
{
    /// <summary>
    /// Cougar H (short wheelbase) — mine-protected CAV used by US forces in Iraq.
    /// Sits between HUMVEE and the wide MRAP-style vehicles in overall size.
    /// </summary>
    internal static class CougarConfig
    {
        /// <summary>
        /// Must stay equal to what HumveeSounds.NormalizeVehicleId returns for this vehicle;
        /// IsCougar compares against it unchanged.
        /// </summary>
        internal const string VehicleId = "cougar";
        internal const string DisplayName = "Cougar H";

        /// <summary>Scales remaining pieces/wheels to match the HMMWV hub footprint.</summary>
        internal const float SpawnScale = 0.48f;

        // --- Drive profile (heavier than HMMWV due to armoring) ---
        internal const float Mass = 4800f;
        internal const float CenterOfMassY = -0.12f;
        internal const float AngularDamping = 5.5f;

        internal const float CabinColliderHeight = 2.35f;
        internal const float EndCapWidthScale = 0.95f;
        internal const float EndCapLengthScale = 0.32f;
        internal const float EndCapOffsetScale = 0.72f;

        /// <summary>Body width from track width ratio (wide MRAP style hull).</summary>
        internal const float BodyWidthFromTrack = 1.62f;
        internal const float ExhaustLocalX = 1.05f;
        internal const float ExhaustLocalY = 1.55f;
        internal const float ExhaustLocalZPastFrontAxle = 0.70f;

        internal const float VisualChassisLift = 0.16f;
        internal const float WheelVerticalLift = 0.05f;
        internal const float WheelGroundClearance = 0.02f;
        internal const float WheelExtraVisualLiftRatio = 0.05f;

        internal const float WheelRadiusMin = 0.42f;
        /// <summary>
        /// Must stay above WheelRadiusMin so the allowed radius range is not empty.
        /// </summary>
        internal const float WheelRadiusMax = 0.82f;

        // --- Suspension / heavier wheels than HMMWV ---
        internal const float WheelSuspensionDistance = 0.30f;
        internal const float WheelMass = 45f;
        internal const float WheelSpring = 400000f;
        internal const float WheelDamper = 22000f;
        internal const float WheelSpringTarget = 0.35f;

        internal const float SpawnGroundOffset = 0f;

        // --- Higher hull + taller collider; seat uses Cougar config (below) ---
        internal const float RideHeightBoost = 0f;
        internal const float BodyColliderBottomClearance = 0.75f;

        // --- Mobility: heavier MRAP wants more peak torque than six HUMVEE wheels ---
        internal const float MotorTorque = 7000f;
        /// <summary>
        /// Only below this speed gets the extra kick — stops 55+ km/h from speed-walling.
        /// </summary>
        internal const float LowEndBoostUntilKmh = 28f;
        /// <summary>
        /// Applies only below LowEndBoostUntilKmh (28 km/h) per the note above, so raising it
        /// changes launch and climbing, not top speed.
        /// </summary>
        internal const float LowEndTorqueMult = 2.55f;
        internal const float BrakeForce = 18000f;
        /// <summary>
        /// 105 km/h ÷ 3.6 = 29.166668 m/s; keep the km/h note in step if this changes.
        /// </summary>
        internal const float MaxSpeedMs = 29.166668f; // 105 km/h
        internal const float MaxReverseMs = 7f;

        // --- Bulldozer pushback: body is mostly rigid though (heavy armor) ---
        internal const float CollisionMinSpeedKmh = 0.25f;
        internal const float CollisionDamageMult = 32f;
        internal const float PushForceMult = 0.38f;
        internal const float CollisionEnterCooldown = 0.04f;
        internal const float CollisionStayCooldown = 0.05f;
        /// <summary>
        /// Zero leaves stumps with no nudge, matching the no-pushback rule stated for stumps.
        /// </summary>
        internal const float StumpNudgeForce = 0f;

        /// <summary>Saplings: same chop as HUMVEE; doesn't kill HP but scrubs some speed.</summary>
        internal const float VegetationMinSpeedKmh = 0.12f;
        internal const float VegetationBaseDamage = 4800f;
        internal const float VegetationDamagePerKmh = 160f;
        internal const float VegetationHitCooldown = 0.05f;

        /// <summary>Tree stumps: instant destroy on contact (no pushback; wheels must clear).</summary>
        internal const float StumpMinSpeedKmh = 0.02f;
        internal const float StumpBaseDamage = 7200f;
        internal const float StumpHitCooldown = 0.05f;

        /// <summary>
        /// Passed into the drive profile, so collisions that stay in contact keep bulldozing, not
        /// just the first hit.
        /// </summary>
        internal const bool BulldozeOnCollisionStay = true;

        internal const float MobCrushMinSpeedKmh = 1.5f;
        /// <summary>
        /// Set far above normal hit damage so a crush always counts as a kill once the speed and
        /// radius checks pass.
        /// </summary>
        internal const float MobCrushDamage = 9999f;
        internal const float MobCrushRadiusScale = 1.25f;
        internal const float MobCrushCooldown = 0.12f;

        // --- Seats — raised to match taller hull and higher ride height ---
        internal const float SeatHeightFromBottom = 0.28f;
        internal const float SeatChassisLiftScale = 0.55f;
        internal const float SeatSideOffset = 0.28f;
        internal const float SeatFrontZ = 0.18f;
        internal const float SeatRearZ = 0.82f;
        internal const float SeatRearSideOffset = 0.22f;
        internal const float SeatInteractDistance = 3f;
        internal const float SeatInteractMaxVertical = 2.6f;
        /// <summary>
        /// If this is a dot product of unit vectors, 0.45 accepts approaches within about 63° of
        /// the reference direction.
        /// </summary>
        internal const float RearSeatApproachDot = 0.45f;

        // --- Trunk: rear storage behind back seats (same as Pinzgauer/Humvee) ---
        internal const float TrunkSideX = 1.05f;
        internal const float TrunkSideZ = 0.55f;
        internal const float TrunkSideY = 0.22f;
        internal const float TrunkSideYAboveHub = 0.55f;
        internal const float TrunkZoneDistance = 2.8f;
        internal const float TrunkPriorityDistance = 2.4f;
        internal const float TrunkMaxForwardPastPack = 0.85f;
        internal const float TrunkMaxRearPastPack = 0.7f;
        internal const float TrunkMaxVerticalDelta = 2.2f;
        /// <summary>
        /// Vector3 is not a compile-time constant, so this has to be static readonly rather than
        /// const.
        /// </summary>
        internal static readonly Vector3 TrunkSideColliderSize = new Vector3(1.15f, 1.6f, 1.5f);

        // --- Headlights — MRAP bar across nose, higher than HUMVEE ---
        // Height midpoint used to sit at ~31% of body height, which placed rays
        // at chassis mid-line and made white planks from side angles.
        internal const float HeadlightHeightFrac = 0.26f;
        internal const float HeadlightNoseWidthFrac = 0.56f;
        /// <summary>
        /// Kept equal to HeadlightHousingTrackFrac so the light sources line up with their
        /// housings.
        /// </summary>
        internal const float HeadlightTrackFrac = 0.72f;
        internal const float HeadlightHousingTrackFrac = 0.72f;
        internal const float HeadlightPastNose = 0.12f;
        /// <summary>Degrees below horizontal — toe floor a little off-road instead of level.</summary>
        internal const float HeadlightPitchDown = 0.22f;
        internal const float HeadlightToeYawDeg = 0f;

        // MRAP lights throw more / wider than the small Humvee sealed-beams.
        // Slight cone warmth — readable outdoors without flood-lighting the ground.
        internal const float HeadlightDippedIntensity = 5f;
        internal const float HeadlightDippedRange = 140f;
        internal const float HeadlightDippedSpotAngle = 30f;
        internal const float HeadlightInnerSpotFrac = 0.55f;

        // Headlamp glow luminous from near around the lamp when headlights are on
        internal const float HeadGlowIntensity = 2.2f;
        internal const float HeadGlowRange = 1.25f;

        // --- Turn signals — MRAP indicators pushed further out on wider hull ---
        internal const float TurnSignalInboard = 0.55f;
        internal const float TurnSignalOutboard = 0.78f;
        internal const float TurnSignalUp = 0.02f;
        internal const float TurnSignalForward = 0.10f;
        internal const float TurnSignalRange = 1.12f;
        internal const float TurnSignalIntensity = 1.25f;

        // --- Parking brake: harder than HUMVEE (heavier hull + bigger contact patch) ---
        internal const float ParkingBrakeTorqueMult = 3.5f;

        /// <summary>
        /// The incoming id is normalized before the comparison but VehicleId is not, so VehicleId
        /// must already be in normalized form or this never returns true.
        /// </summary>
        internal static bool IsCougar(string vehicleId) =>
            HumveeSounds.NormalizeVehicleId(vehicleId) == VehicleId;

        /// <summary>
        /// Builds a fresh profile on every read, so changes made to the returned instance never
        /// persist. Only the members assigned here reach the shared drive code. Values such as
        /// LowEndTorqueMult, the wheel springs and the seat offsets are not copied in, so code that
        /// needs them must read CougarConfig directly. WheelVisualsStayOnHub is fixed to false for
        /// this vehicle.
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
