/*
 * Holds the HMMWV's constants: ids, keys, collider and seat geometry, driving and damage tuning,
 * and sound levels. The drive-related values are gathered into a DriveProfile. GetDriveProfile
 * chooses a profile by vehicle id by asking each other vehicle config in turn; the first match
 * wins and the HMMWV profile is the fallback. DriveProfile is a struct and HumveeDriveProfile
 * builds a new one on every read, so a caller can change what it gets without touching any other
 * copy.
 */
using UnityEngine;

namespace HmmwvMod
{
    internal static class HumveeConfig
    {
        /// <summary>
        /// Same string as HumveeAssets.BundleFileName.
        /// </summary>
        internal const string VehicleId = "humvee";
        internal const string DisplayName = "HMMWV M998";

        internal const float SpawnScale = 0.35f;
        internal const KeyCode MenuKey = KeyCode.F1;
        internal const KeyCode CleanupKey = KeyCode.F3;
        internal const float CleanupRadius = 800f;
        internal const int CleanupMaxPerPress = 12000;
        internal const int CleanupPerFrame = 250;
        internal const KeyCode InteractKey = KeyCode.E;

        internal const KeyCode EngineKey = KeyCode.J;
        internal const KeyCode HornKey = KeyCode.H;
        internal const KeyCode LightsKey = KeyCode.L;
        internal const KeyCode ParkingBrakeKey = KeyCode.P;

        internal const float DriveDistance = 8f;
        internal const int TrunkWidth = 6;
        internal const int TrunkHeight = 3;
        internal const float BodyColliderWidthScale = 0.94f;
        internal const float BodyColliderLengthScale = 0.9f;
        /// <summary>
        /// Tied to the body width scale, so changing that also changes the end caps.
        /// </summary>
        internal const float EndCapWidthScale = BodyColliderWidthScale;
        internal const float EndCapLengthScale = 0.4f;
        internal const float EndCapOffsetScale = 0.7f;
        internal const float BodyColliderMaxTrackWidth = 1.12f;
        internal const float BodyColliderHeightScale = 0.52f;
        internal const float SeatSideOffset = 0.36f;
        internal const float SeatHeightFactor = 0.48f;
        internal const float SeatInteractDistance = 1.9f;
        internal const float SeatInteractMaxVertical = 1.35f;
        internal const float TrunkZoneDistance = 3f;
        internal const float TrunkPriorityDistance = 2.4f;

        internal const float Mass = 1500f;
        internal const float CenterOfMassY = -0.30f;
        internal const float WheelVerticalLift = 0.04f;
        internal const float WheelGroundClearance = 0.02f;
        internal const float WheelExtraVisualLiftRatio = 0.20f;
        /// <summary>
        /// Tied to WheelVerticalLift; changing the lift moves the spawn offset too.
        /// </summary>
        internal const float SpawnGroundOffset = WheelVerticalLift;
        /// <summary>
        /// This torque, not MotorForce or ReverseForce, is what the HMMWV profile passes as
        /// MotorTorque.
        /// </summary>
        internal const float WheelMotorTorque = 1400f;
        internal const float MotorForce = 4500f;
        internal const float BrakeForce = 6000f;
        internal const float ReverseForce = 2000f;
        /// <summary>
        /// 113 km/h turned into m/s: 113 × 5/18 ≈ 31.39, since 1 km/h is 1000 m per 3600 s.
        /// </summary>
        internal const float MaxSpeed = 113f * (5f / 18f);
        /// <summary>
        /// Fed to MaxReverseMs next to MaxSpeed's m/s value; 6 m/s is 21.6 km/h.
        /// </summary>
        internal const float MaxReverseSpeed = 6f;
        internal const float LowEndBoostUntilKmh = 22f;
        internal const float LowEndTorqueMult = 2.2f;
        internal const float SteerTorque = 3500f;
        internal const float MaxSteerAngle = 30f;
        internal const float GroundCheckDist = 1.5f;
        internal const float AntiRollForce = 5000f;

        internal const float MaxRPM = 5000f;
        internal const float IdleRPM = 800f;

        /// <summary>
        /// Passed on as CollisionMinSpeedKmh in the profile.
        /// </summary>
        internal const float CollisionMinSpeed = 0.6f;
        internal const float CollisionDamageMultiplier = 10f;
        internal const float VegetationMinSpeedKmh = 0.6f;
        internal const float VegetationBaseDamage = 2200f;
        internal const float VegetationDamagePerKmh = 48f;
        internal const int WorldBreakToolTier = 4;
        internal const float VegetationHitCooldown = 0.18f;
        internal const float StumpMinSpeedKmh = 0.12f;
        internal const float StumpBaseDamage = 2800f;
        internal const float StumpHitCooldown = 0.12f;

        internal const float EngineBasePitch = 0.40f;
        internal const float EngineMaxPitch = 1.80f;
        internal const float EngineBaseVolume = 0.25f;
        internal const float EngineMaxVolume = 0.55f;
        internal const float EngineSynthWithCustomScale = 0.12f;
        internal const float DoorVolume = 0.25f;
        internal const float DoorPitch = 1.62f;
        internal const float ParkingBrakeVolume = 0.75f;

        /// <summary>
        /// Builds a fresh struct on each read. The damping, cooldown, push and nudge values are
        /// literals here, not constants above, and members such as MotorForce, SteerTorque and
        /// AntiRollForce are not part of it.
        /// </summary>
        internal static DriveProfile HumveeDriveProfile
        {
            get
            {
                return new DriveProfile
                {
                    Mass = Mass,
                    CenterOfMassY = CenterOfMassY,
                    MotorTorque = WheelMotorTorque,
                    BrakeForce = BrakeForce,
                    MaxSpeedMs = MaxSpeed,
                    MaxReverseMs = MaxReverseSpeed,
                    CollisionMinSpeedKmh = CollisionMinSpeed,
                    CollisionDamageMult = CollisionDamageMultiplier,
                    PushForceMult = 1f,
                    VegetationMinSpeedKmh = VegetationMinSpeedKmh,
                    VegetationBaseDamage = VegetationBaseDamage,
                    VegetationDamagePerKmh = VegetationDamagePerKmh,
                    VegetationHitCooldown = VegetationHitCooldown,
                    StumpMinSpeedKmh = StumpMinSpeedKmh,
                    StumpBaseDamage = StumpBaseDamage,
                    StumpHitCooldown = StumpHitCooldown,
                    AngularDamping = 3f,
                    CollisionEnterCooldown = 0.08f,
                    CollisionStayCooldown = 0.12f,
                    StumpNudgeForce = 2.5f,
                    BulldozeOnCollisionStay = true,
                    WheelExtraVisualLiftRatio = WheelExtraVisualLiftRatio,
                    WheelGroundClearance = WheelGroundClearance,
                    WheelVisualsStayOnHub = false
                };
            }
        }

        /// <summary>
        /// Checks run in this order and the first config that claims the id wins, so the order
        /// matters only for an id that two checks would both accept. Any id that none of them
        /// claims gets the HMMWV profile.
        /// </summary>
        internal static DriveProfile GetDriveProfile(string vehicleId)
        {
            if (CougarConfig.IsCougar(vehicleId))
            {
                return CougarConfig.DriveProfile;
            }

            if (MxtConfig.IsMxt(vehicleId))
            {
                return MxtConfig.DriveProfile;
            }

            if (M1117Config.IsM1117(vehicleId))
            {
                return M1117Config.DriveProfile;
            }

            if (MtvRConfig.IsMtvR(vehicleId))
            {
                return MtvRConfig.DriveProfile;
            }

            if (LavAdConfig.IsLavAd(vehicleId))
            {
                return LavAdConfig.DriveProfile;
            }

            if (M1A2Config.IsM1A2(vehicleId))
            {
                return M1A2Config.DriveProfile;
            }

            if (M3A3Config.IsM3A3(vehicleId))
            {
                return M3A3Config.DriveProfile;
            }

            if (C130Config.IsC130(vehicleId))
            {
                return C130Config.DriveProfile;
            }

            return HumveeDriveProfile;
        }

        /// <summary>
        /// A plain value type copied on assignment; a field not set in an initializer stays 0 or
        /// false.
        /// </summary>
        internal struct DriveProfile
        {
            internal float Mass;
            internal float CenterOfMassY;
            internal float MotorTorque;
            internal float BrakeForce;
            internal float MaxSpeedMs;
            internal float MaxReverseMs;
            internal float CollisionMinSpeedKmh;
            internal float CollisionDamageMult;
            internal float PushForceMult;
            internal float VegetationMinSpeedKmh;
            internal float VegetationBaseDamage;
            internal float VegetationDamagePerKmh;
            internal float VegetationHitCooldown;
            internal float StumpMinSpeedKmh;
            internal float StumpBaseDamage;
            internal float StumpHitCooldown;
            internal float AngularDamping;
            internal float CollisionEnterCooldown;
            internal float CollisionStayCooldown;
            internal float StumpNudgeForce;
            internal bool BulldozeOnCollisionStay;
            internal float WheelExtraVisualLiftRatio;
            internal float WheelGroundClearance;
            internal bool WheelVisualsStayOnHub;
        }
    }
}
