/*
 * Checks the LAV-AD's swim mode and engine flooding from the driver seat. The tests use the host's
 * water commands and Z/J keys, then read LavAdBuoyancy flags, the controller's engine state and
 * HUD log lines. Z arms swimming only in water. A roof under water stalls the engine after a delay
 * and blocks restarts, unless swimming was armed first. Leaving the water disarms swimming a short
 * while later.
 */
using HmmwvMod;
using UnityEngine;
using Xunit;

namespace CarVehicleMod.Tests
{
    public class SwimTests
    {
        /// <summary>Spawns the LAV-AD and takes the driver's seat from its board point.</summary>
        private static GameObject Driver(Session s)
        {
            GameObject v = s.Spawn("LAV-AD");
            // Boarding at z 0.99 takes the driver seat; 0.02 takes the gunner seat.
            s.Board(v, -1.85f, 0.99f);
            return v;
        }

        [Fact]
        public void Z_OnlyInWater_ArmsSwimming_AndTurnsItOff()
        {
            using var s = new Session();
            GameObject v = Driver(s);
            var buoy = v.GetComponent<LavAdBuoyancy>();
            // On dry ground Z is refused with a HUD message and swimming stays off.
            s.Run("key Z", "frames 2");
            Assert.Contains("[HUD] Swim — only in water", s.Log);
            Assert.False(buoy.SwimArmed);

            s.Run("water 1", "key Z", "frames 10");
            Assert.Contains("[HUD] Swim ON — waterjets, WASD paddle, [Z] off", s.Log);
            Assert.True(buoy.SwimArmed && buoy.IsFloating);
            Assert.True(v.GetComponent<HumveeVehicleController>().AmphibiousWaterborne);

            s.Run("key Z", "frames 2");
            Assert.Contains("[HUD] Swim OFF", s.Log);
            Assert.False(buoy.SwimArmed || buoy.IsFloating);
        }

        [Fact]
        public void FloodedRoof_StallsTheEngine_AndBlocksTheRestart()
        {
            using var s = new Session();
            GameObject v = Driver(s);
            var controller = v.GetComponent<HumveeVehicleController>();
            s.Run("key J", "frames 2", "water 5", "frames 60");
            // After 60 frames under 5 the engine still runs, so flooding is not immediate.
            Assert.True(controller.EngineOn);
            Assert.DoesNotContain("Engine flooded", s.Log);

            s.Run("frames 100");
            Assert.Contains("[HUD] Engine flooded — roof under water. Clear the roof, then [J]", s.Log);
            Assert.False(controller.EngineOn);

            // While the roof stays under water, J cannot restart the engine.
            s.Run("key J", "frames 2");
            Assert.Contains("[HUD] Engine flooded — cannot start until the roof is above water", s.Log);
            Assert.False(controller.EngineOn);
        }

        [Fact]
        public void Swimming_KeepsTheEngineDry_AndEndsOnDryLand()
        {
            using var s = new Session();
            GameObject v = Driver(s);
            var buoy = v.GetComponent<LavAdBuoyancy>();
            // Swimming is armed at water 1, before the level rises to 5, and the engine then stays
            // dry for 200 frames.
            s.Run("water 1", "key Z", "frames 2", "key J", "frames 2", "water 5", "frames 200");
            Assert.True(v.GetComponent<HumveeVehicleController>().EngineOn);
            Assert.DoesNotContain("Engine flooded", s.Log);

            s.Run("water off", "frames 30");
            // Thirty frames after the water is removed, swimming is still armed. By sixty it has
            // switched itself off.
            Assert.True(buoy.SwimArmed);
            s.Run("frames 30");
            Assert.False(buoy.SwimArmed);
        }
    }
}
