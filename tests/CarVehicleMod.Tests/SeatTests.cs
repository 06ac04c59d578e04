/*
 * Checks boarding and leaving seats with E, by placing the player at offsets in a vehicle's own
 * frame and pressing E. Each test reads the HUD log for the seat's role text and the screen for
 * the CREW list. It also covers reach limits, rear seats boarding only from the stern, and exit
 * protection, which lasts longer when the vehicle moves faster.
 */
using HmmwvMod;
using UnityEngine;
using Xunit;

namespace CarVehicleMod.Tests
{
    public class SeatTests
    {
        // The named seat's position in the vehicle's own frame.
        private static Vector3 Local(GameObject v, string seat) => v.transform.InverseTransformPoint(v.transform.Find(seat).position);

        [Fact]
        public void E_BesideDriverDoor_TakesDriverSeat_ShowsCrew_EAgainLeavesBesideWithExitProtection()
        {
            using var s = new Session();
            GameObject v = s.Spawn("HMMWV M998");
            Vector3 driver = Local(v, "attachpoint_driver");
            // Standing 0.8 m to the left of the driver seat and 0.1 m ahead of it puts the driver
            // seat in reach, so the prompt names it.
            s.StandAt(v, driver.x - 0.8f, driver.z + 0.1f);
            Assert.Contains("[E] Driver", s.Screen());

            s.Run("key E", "frames 2");
            Assert.Contains("[HUD] Driver — WASD drive, [J] Engine, [E] Exit", s.Log);
            Assert.True(HumveeSeating.IsLocalPlayerInDriverSeatNow());
            Assert.Contains("CREW", s.Screen());
            Assert.Contains("DRIVER  Player", s.Screen());

            // A second E leaves the seat and puts the player down 2–4 m from the vehicle's origin,
            // measured flat on x and z.
            s.Run("key E", "frames 3");
            Assert.False(HumveeSeating.IsLocalPlayerSeatedNow());
            Assert.DoesNotContain("CREW", s.Screen());
            Vector3 from = v.transform.position, at = s.Player.transform.position;
            Assert.InRange(new Vector2(at.x - from.x, at.z - from.z).magnitude, 2f, 4f);
            Assert.True(HumveeSeating.IsExitProtected(s.Player));
            // For a vehicle at rest, protection lasts 1.25 s, and 90 frames are expected to
            // outlast it.
            s.Run("frames 90");
            Assert.False(HumveeSeating.IsExitProtected(s.Player));
        }

        [Fact]
        public void E_TakesNearestFreeSeatWithItsRole_GunnerCommanderPilotCopilot()
        {
            using (var s = new Session())
            {
                GameObject v = s.Spawn("M3A3 Bradley");
                // x = −2.55 is the left flank. Entering and leaving the driver seat first puts the
                // driver text in the log before the gunner boards.
                s.StandAt(v, -2.55f, Local(v, "attachpoint_driver").z + 0.1f);
                s.Run("key E", "frames 2", "key E", "frames 5");
                s.StandAt(v, -2.55f, Local(v, "attachpoint_gunner").z - 0.05f);
                s.Run("key E", "frames 2");
                Assert.Contains("[HUD] Driver — WASD tracks, [J] Engine, [E] Exit", s.Log);
                Assert.Contains("[HUD] Gunner — mouse aim, LMB fire, [Z] Scope, [C] Weapon, [J] Smoke, [E] Exit", s.Log);
                Assert.Contains("GUNNER  Player", s.Screen());
                Assert.Contains("COMMANDER  —", s.Screen());
                s.Run("key E", "frames 5");
                // The right flank at +2.55 on the commander seat's z takes the commander seat.
                s.StandAt(v, 2.55f, Local(v, "attachpoint_commander").z);
                s.Run("key E", "frames 2");
                Assert.Contains("[HUD] Commander — mouse aim, LMB fire, [Z] Scope, [C] Weapon, [E] Exit", s.Log);
            }
            using (var s = new Session())
            {
                GameObject v = s.Spawn("C-130 Hercules");
                // On the C-130, the attach point named commander is the seat that reports itself
                // as Copilot.
                Vector3 copilot = Local(v, "attachpoint_commander");
                s.StandAt(v, copilot.x + 1.5f, copilot.z);
                s.Run("key E", "frames 2");
                Assert.Contains("[HUD] Copilot — [Y] gear, [K] ramp, [L] lights, [E] Exit", s.Log);
                Assert.Contains("COPILOT  Player", s.Screen());
                Assert.Contains("PILOT  —", s.Screen());
            }
        }

        [Fact]
        public void E_OutOfReach_OrAtTheFlankOfARearSeat_TakesNoSeat()
        {
            using var s = new Session();
            GameObject v = s.Spawn("M1117 Guardian");
            var seating = v.GetComponent<HumveeSeating>();
            Vector3 rear = Local(v, "Passenger2");

            // Six metres behind the rear seat is beyond every seat's reach, so no prompt shows and
            // E seats nobody.
            s.StandAt(v, rear.x, rear.z - 6f);
            s.Run("key E", "frames 2");
            Assert.False(seating.IsLocalPlayerSeated());
            Assert.DoesNotContain("[E] Driver", s.Screen());
            Assert.DoesNotContain("[E] Passenger", s.Screen());

            // Within reach (3.3 m) of the rear seat but at its flank, past the front seats' reach: rear seats board from the stern only.
            s.StandAt(v, rear.x - 3.25f, rear.z);
            s.Run("key E", "frames 2");
            Assert.False(seating.IsLocalPlayerSeated());
            // E at the flank also must not fall through to the trunk.
            Assert.DoesNotContain("Trunk opened", s.Log);
            Assert.DoesNotContain("[HUD] Passenger", s.Log);
        }

        [Fact]
        public void ExitProtection_LastsLongerTheFasterTheVehicle_UpToACap()
        {
            // At rest the protection is 1.25 s; at 40 it gains 1.6 s to 2.85 s. At 200 it stops at
            // 3.25 s, two seconds over the base, which is the cap.
            Assert.Equal(1.25f, HumveeSeating.ComputeExitProtectionSeconds(0f), 3);
            Assert.Equal(1.25f + 1.6f, HumveeSeating.ComputeExitProtectionSeconds(40f), 3);
            Assert.Equal(3.25f, HumveeSeating.ComputeExitProtectionSeconds(200f), 3);
        }
    }
}
