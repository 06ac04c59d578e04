/*
 * Holds the C-130's tuning constants and key bindings in one static class, along with two helpers.
 * IsC130 decides whether a vehicle id names this aircraft. DriveProfile packs the ground-handling
 * subset of the constants into a HumveeConfig.DriveProfile. C130CargoWalk reads the cargo bay
 * width and speeds, and C130CockpitAudio reads the alert thresholds and the voice cooldown.
 */
using System;
using UnityEngine;

namespace HmmwvMod
{
    /// <summary>
    /// Lockheed C-130J Hercules — large craft with a rear ramp.
    /// </summary>
    internal static class C130Config
    {
        /// <summary>
        /// IsC130 compares ids against this value; it is the same text as the pack id that
        /// C130CockpitAudio loads its clips under.
        /// </summary>
        internal const string VehicleId = "c-130";
        internal const string DisplayName = "C-130 Hercules";

        // ---------------- Scale & physics
        internal const float SpawnScale = 1.22f;
        /// <summary>
        /// Long axis after scale (~34 m).
        /// </summary>
        internal const float TargetLength = 34.0f;
        /// <summary>
        /// At GravityMs2 the weight is 22000 × 9.81 ≈ 215,800, so MaxThrust (210,000) gives a
        /// thrust-to-weight ratio of about 0.97.
        /// </summary>
        internal const float Mass = 22000f;
        internal const float CenterOfMassY = 1.25f;
        internal const float CenterOfMassZ = 0.2f;
        internal const float AngularDamping = 2.4f;
        internal const float MaxAngularVelocity = 4.8f;
        internal const float VisualChassisLift = 0.04f;
        internal const float WheelGroundClearance = 0.03f;
        internal const float WheelExtraVisualLiftRatio = 0.0f;
        internal const float BellyClearance = 0.04f;
        /// <summary>
        /// Lies inside the WheelRadiusMin to WheelRadiusMax range of 0.55 to 0.85.
        /// </summary>
        internal const float GearRadius = 0.62f;
        internal const float WheelRadiusMin = 0.55f;
        internal const float WheelRadiusMax = 0.85f;
        internal const float WheelSuspensionDistance = 0.22f;
        internal const float WheelMass = 90f;
        /// <summary>Base WheelCollider spring before script-side gear-leg boost.</summary>
        internal const float WheelSpring = 145000f;
        internal const float WheelDamper = 78000f;
        internal const float WheelSpringTarget = 0.48f;
        internal const float WheelVerticalLift = 0.04f;
        // Do not embed into colliders — small positive gap only.
        internal const float SpawnGroundOffset = 0.06f;
        internal const float SpawnForwardPad = 8.0f;

        internal const float MotorTorque = 42000f;
        /// <summary>Low-speed torque boost (game HMMWV-style) so ground roll can reach rotation speed.</summary>
        internal const float LowEndBoostUntilKmh = 55f;
        /// <summary>
        /// The 55 km/h boost limit above is about 15.3 m/s, well under RotateMs (58 m/s).
        /// GroundThrustFrac applied to MaxThrust gives 0.92 × 210,000 = 193,200.
        /// </summary>
        internal const float LowEndTorqueMult = 2.1f;
        /// <summary>Fraction of MaxThrust applied along hull forward while on gear.</summary>
        internal const float GroundThrustFrac = 0.92f;
        /// <summary>
        /// The enter height (2.8) is above the exit height (1.6), which leaves a 1.2 band between
        /// the two thresholds.
        /// </summary>
        internal const float AirborneEnterAgl = 2.8f;
        internal const float AirborneExitAgl = 1.6f;
        internal const float AirborneFastAgl = 0.7f;
        internal const float BrakeForce = 28000f;
        /// <summary>
        /// DriveProfile passes this value as MaxSpeedMs, so the shared drive profile is capped at
        /// 95 m/s, while the flight envelope below reaches MaxSpeedMs (167).
        /// </summary>
        internal const float TaxiMaxSpeedMs = 95f; // ~342 km/h while on gear
        internal const float MaxReverseMs = 6f;

        // ---------------- Steering
        internal const float NoseSteerAngle = 52f;

        // ---------------- Parking brake
        internal const float ParkingBrakeTorqueMult = 4.2f;

        // ---------------- Collision push (rigidbody)
        internal const float CollisionMinSpeedKmh = 0.35f;
        /// <summary>
        /// Every collision, vegetation and stump value from CollisionMinSpeedKmh to
        /// BulldozeOnCollisionStay is copied into DriveProfile. The steering, parking brake, mob
        /// crush and seat values are not.
        /// </summary>
        internal const float CollisionDamageMult = 55f;
        internal const float PushForceMult = 0.72f;
        internal const float CollisionEnterCooldown = 0.04f;
        internal const float CollisionStayCooldown = 0.05f;
        internal const float StumpNudgeForce = 0f;

        // ---------------- Terrain hits
        internal const float VegetationMinSpeedKmh = 0.12f;
        internal const float VegetationBaseDamage = 9000f;
        internal const float VegetationDamagePerKmh = 280f;
        internal const float VegetationHitCooldown = 0.05f;

        internal const float StumpMinSpeedKmh = 0.04f;
        internal const float StumpBaseDamage = 12000f;
        internal const float StumpHitCooldown = 0.05f;
        internal const bool BulldozeOnCollisionStay = true;

        // ---------------- Vehicle crush (mobs directly in the path)
        internal const float MobCrushMinSpeedKmh = 2f;
        internal const float MobCrushDamage = 9999f;
        internal const float MobCrushRadiusScale = 1.35f;
        internal const float MobCrushCooldown = 0.12f;
        /// <summary>Humvee-style fixed seat height above hull min Y (not belly blend —
        /// blend from belly put the pilot through the roof on a tall fuselage).</summary>
        internal const float SeatHeightFromBottom = 0.38f;
        internal const float SeatSideOffset = 0.62f;
        internal const float SeatFrontZ = 0.42f;
        internal const float SeatInteractDistance = 4.8f;
        internal const float SeatInteractMaxVertical = 5.4f;
        internal const float ExitSideDistance = 3.4f;
        internal const float ExitUp = 0.4f;

        // ---------------- Cargo bay (walk inside)
        internal const float CargoHalfWidth = 1.55f;
        /// <summary>
        /// CargoHalfWidth above limits the walker's hold-local x to ±1.55, a strip 3.1 wide. The
        /// walker's length limits of -8.5 to 6.5 are literals in C130CargoWalk, not constants here.
        /// </summary>
        internal const float CargoHalfHeight = 1.35f;
        internal const float CargoDeckHeight = 1.05f;
        internal const float CargoFloorThickness = 0.22f;
        /// <summary>
        /// Walking at 4.6 m/s is about 16.6 km/h and running at 7.2 m/s is about 25.9 km/h.
        /// C130CargoWalk normalises input, so diagonals move no faster.
        /// </summary>
        internal const float CargoWalkSpeed = 4.6f;
        internal const float CargoRunSpeed = 7.2f;
        /// <summary>
        /// Used by C130CargoWalk only when no ramp component exists: the player must be within this
        /// radius of a point 10 units behind the aircraft root.
        /// </summary>
        internal const float CargoEnterDistance = 5.4f;

        // Inputs
        internal const KeyCode RampKey = KeyCode.K;
        internal const KeyCode GearKey = KeyCode.Y;
        internal const KeyCode YawLeftKey = KeyCode.F;
        internal const KeyCode YawRightKey = KeyCode.R;
        internal const KeyCode PowerKey = KeyCode.H;
        internal const KeyCode AutopilotKey = KeyCode.U;

        internal const float AutopilotMinAgl = 18f;
        internal const float AutopilotHeadingGain = 0.045f;
        internal const float AutopilotBankLimit = 22f;
        internal const float AutopilotAltGain = 0.55f;
        internal const float AutopilotSpeedGain = 0.12f;

        // Cockpit alert thresholds.
        internal const float AlertBankDeg = 45f;
        /// <summary>
        /// Sink rate fires at any height once the aircraft is airborne and falling faster than 12
        /// m/s. The bank alert compares the absolute roll, so 45 applies to either side.
        /// </summary>
        internal const float AlertSinkMs = -12f;
        internal const float AlertPullUpAgl = 55f;
        /// <summary>
        /// Pull-up needs both conditions together, below 55 and sinking faster than 8 m/s. Terrain
        /// at 35 only needs a sink faster than 3 m/s.
        /// </summary>
        internal const float AlertPullUpSinkMs = -8f;
        internal const float AlertTerrainAgl = 35f;
        /// <summary>
        /// Serves as both the minimums trigger and the lower edge of the altitude-callout band, so
        /// it has to stay below AlertAltCallAgl (120) for that band to exist.
        /// </summary>
        internal const float AlertMinimumsAgl = 45f;
        internal const float AlertAltCallAgl = 120f;
        /// <summary>
        /// The gear alert also needs a sink faster than 1.5 m/s, and it checks the gear's actual
        /// retracted state.
        /// </summary>
        internal const float AlertGearUnsafeAgl = 90f;
        /// <summary>
        /// Seconds after a voice line during which any lower-priority line is refused.
        /// </summary>
        internal const float AlertVoiceCooldown = 4.5f;

        // Rear ramp — lower panel angle (hull X).
        internal const float RampOpenAngle = -28f;
        /// <summary>Upper ramp leaf open angle.</summary>
        internal const float RampUpperOpenAngle = 48f;
        internal const float RampAnimTime = 2.2f;
        // Landing gear — retract up + fold.
        internal const float GearRetractTime = 1.85f;
        internal const float GearRetractUp = 1.55f;
        internal const float GearNoseAft = 0.85f;
        internal const float GearMainInboard = 1.05f;
        internal const float GearNoseFoldDeg = -75f;
        internal const float GearMainFoldDeg = 70f;
        internal const float GearDoorOpenDeg = 90f;
        internal const float GearNoseDoorOpenDeg = 95f;
        internal const float GearDoorLead = 0.16f;

        internal const string GearNoseName = "c130_gear_nose";
        internal const string GearMainLName = "c130_gear_main_l";
        internal const string GearMainRName = "c130_gear_main_r";
        internal const string GearDoorLName = "c130_gear_door_l";
        internal const string GearDoorRName = "c130_gear_door_r";
        internal const string GearNoseDoorLName = "c130_gear_nose_door_l";
        internal const string GearNoseDoorRName = "c130_gear_nose_door_r";

        // Power preset: IDLE, TAXI, TAKEOFF, CRUISE, MAX
        internal const int PowerModeCount = 5;
        /// <summary>
        /// PowerPreset and PowerNames are parallel arrays indexed by power mode; for example, index
        /// 2 holds 0.78 and is labelled "T/O". Both have PowerModeCount (5) entries, so a new mode
        /// means extending all three together.
        /// </summary>
        internal static readonly float[] PowerPreset = { 0.18f, 0.48f, 0.78f, 0.86f, 1.0f };
        internal static readonly string[] PowerNames = { "IDLE", "TAXI", "T/O", "CRUISE", "MAX" };

        // ---------------- Flight speed envelope (m/s)
        internal const float StallMs = 55f;       // ~198 km/h — below this onset scales in
        /// <summary>
        /// RotateMs is only 3 m/s above StallMs (55).
        /// </summary>
        internal const float RotateMs = 58f;      // ~209 km/h — rotation / liftoff speed
        internal const float CruiseMs = 150f;     // ~540 km/h
        /// <summary>
        /// 167 × 3.6 = 601.2 km/h; the overspeed alert in C130CockpitAudio fires at 158.65, which
        /// is 95% of this.
        /// </summary>
        internal const float MaxSpeedMs = 167f;   // ~600 km/h WOT MAX

        internal const float RotatePitch = 11f;
        internal const float MaxClimbPitchDeg = 18f;
        internal const float RotateLiftWeight = 1.05f;
        internal const float ClimbKeyLift = 3.1f;
        internal const float DescendKeyLiftMul = 1.55f;
        internal const float ClimbKeyPitch = 38f;
        // Third-person camera distance.
        internal const float CameraMaxDistance = 48f;

        // ---------------- Aerodynamics (coarse sim)
        internal const float WingArea = 162f;
        internal const float AirDensity = 1.2f;
        internal const float Cl0 = 0.48f;
        internal const float ClPerRad = 4.8f;
        internal const float ClMax = 1.7f;
        internal const float Cd0 = 0.028f;
        internal const float InducedK = 0.042f;
        internal const float MaxThrust = 210000f;
        internal const float StaticThrustBonus = 0.10f;
        internal const float LevelFlightLift = 1.0f;
        internal const float LevelVsDamp = 2.6f;
        internal const float PitchRate = 0.85f;
        internal const float RollRate = 9.5f;
        internal const float YawRate = 2.4f;
        internal const float CoordYaw = 0.55f;
        internal const float AutoLevel = 0.10f;
        internal const float YawSnap = 1.35f;
        internal const float StickSmooth = 12f;
        internal const float RollSnap = 2.8f;
        internal const float AirThrottleRate = 0.7f;
        internal const float AirSpeedTrack = 0.85f;
        internal const float GroundSettleSpeedMs = 9f;
        internal const float GroundSettleVyDamp = 0.38f;
        internal const float GroundSettleAngDamp = 0.42f;
        internal const float GroundLiftScale = 0.18f;
        internal const float PropMaxRpm = 3800f;
        internal const float PropIdleFrac = 0.62f;
        internal const float VertArea = 38f;
        internal const float StallAoaRad = 0.28f;
        internal const float SideslipCl = 1.15f;
        internal const float DragAoaK = 0.10f;
        internal const float DragBetaK = 0.08f;
        internal const float PitchStability = 0.0065f;
        internal const float YawStability = 0.004f;
        internal const float Dihedral = 0.0012f;
        internal const float AeroDamp = 0.55f;
        internal const float MinThrustSpeedMs = 12f;
        internal const float EnginePowerW = 9.8e6f;
        internal const float DensityScaleH = 8800f;
        internal const float GravityMs2 = 9.81f;

        // ---------------- Engine RPM
        internal const float IdleRPM = 650f;
        internal const float MaxRPM = 4200f;

        // ---------------- Navigation lights
        internal const float NavLightRange = 14f;
        internal const float NavLightIntensity = 2.55f;
        internal const float BeaconIntensity = 3.15f;
        internal const float BeaconRange = 12f;
        internal const float BeaconHz = 1.15f;
        /// <summary>
        /// The beacon at 1.15 Hz has a period of about 0.87 s, and the strobe at 2.35 Hz about 0.43
        /// s.
        /// </summary>
        internal const float StrobeHz = 2.35f;
        internal const float StrobeIntensity = 3.8f;

        internal static float SpawnForwardDistance => 25.68f;

        /// <summary>
        /// The shared normaliser is tried first. Otherwise, null or empty returns false, and the id
        /// is trimmed, lower-cased and has underscores turned into hyphens. It then accepts the
        /// exact aliases or any id starting with "c-130" or "c130". For example, " C_130J " becomes
        /// "c-130j" and matches by prefix, "HERCULES" becomes "hercules" and matches exactly, and
        /// "herc" is rejected.
        /// </summary>
        internal static bool IsC130(string vehicleId)
        {
            if (HumveeSounds.NormalizeVehicleId(vehicleId) == VehicleId)
                return true;
            if (string.IsNullOrEmpty(vehicleId))
                return false;
            string id = vehicleId.Trim().ToLowerInvariant().Replace('_', '-');
            return id == "c130" || id == VehicleId || id == "c130j" ||
                   id == "hercules" || id.StartsWith(VehicleId) ||
                   id.StartsWith("c130");
        }

        /// <summary>
        /// Builds a new profile on every read, so a caller that changes its copy does not affect
        /// later reads. CenterOfMassZ, MaxAngularVelocity and the wheel spring settings are not
        /// part of it.
        /// </summary>
        internal static HumveeConfig.DriveProfile DriveProfile =>
            new HumveeConfig.DriveProfile
            {
                Mass = Mass,
                CenterOfMassY = CenterOfMassY,
                MotorTorque = MotorTorque,
                BrakeForce = BrakeForce,
                MaxSpeedMs = TaxiMaxSpeedMs,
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
