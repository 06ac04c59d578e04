using UnityEngine;
using Xunit;

namespace CarVehicleMod.Tests
{
    /// <summary>Issue 6: the MXT-MV and the M3A3 spawn, set up their running gear and take a driver.</summary>
    public class VehicleSetupTests
    {
        [Fact]
        public void Mxt_SpawnsOnFourWheelColliders_AndTakesADriver()
        {
            using var s = new Session();
            GameObject mxt = s.Spawn("MXT-MV");

            Assert.Equal(4, mxt.GetComponentsInChildren<WheelCollider>().Length);
            Assert.Contains("MXT stability COM=", s.Log);
            s.Board(s.Vehicle(), "attachpoint_driver", -2.5f); // the driver's door, left
            Assert.Contains("[HUD] Driver — WASD drive", s.Log);
            s.Run("key J", "frames 120", "hold W 30");
            Assert.All(mxt.GetComponentsInChildren<WheelCollider>(), w => Assert.True(w.motorTorque > 0f));
        }

        [Fact]
        public void M3a3_SpawnsOnTwelveTrackColliders_AndTakesADriver()
        {
            using var s = new Session();
            GameObject bradley = s.Spawn("M3A3 Bradley");

            Assert.Equal(12, bradley.GetComponentsInChildren<WheelCollider>().Length);
            Assert.Contains("Track drive: wheels=12", s.Log);
            Assert.Contains("M3A3 stability COM=", s.Log);
            s.Board(s.Vehicle(), "attachpoint_driver", -2.5f); // the driver's door, left
            Assert.Contains("[HUD] Driver", s.Log);
            s.Run("key J", "frames 120", "hold W 30");
            Assert.NotEqual(0f, bradley.GetComponent<HmmwvMod.HumveeVehicleController>().TrackSideLinearSpeed(true));
        }
    }
}
