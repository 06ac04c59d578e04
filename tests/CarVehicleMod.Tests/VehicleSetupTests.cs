using System.Globalization;
using UnityEngine;
using Xunit;

namespace CarVehicleMod.Tests
{
    /// <summary>Issue 6: the MXT-MV and the M3A3 spawn, set up their running gear and take a driver.</summary>
    public class VehicleSetupTests
    {
        private static void EnterDriverSeat(Session s)
        {
            Transform root = s.Vehicle().transform;
            // at the driver's door (left), a step ahead of the seats behind it
            Vector3 p = root.Find("attachpoint_driver").position - root.right * 2.5f + root.forward * 0.6f;
            s.Run(string.Format(CultureInfo.InvariantCulture, "at {0} 0 {1} 90", p.x, p.z), "key E", "frames 3");
        }

        [Fact]
        public void Mxt_SpawnsOnFourWheelColliders_AndTakesADriver()
        {
            using var s = new Session();
            GameObject mxt = s.Spawn("MXT-MV");

            Assert.Equal(4, mxt.GetComponentsInChildren<WheelCollider>().Length);
            Assert.Contains("MXT stability COM=", s.Log);
            EnterDriverSeat(s);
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
            EnterDriverSeat(s);
            Assert.Contains("[HUD] Driver", s.Log);
            s.Run("key J", "frames 120", "hold W 30");
            Assert.NotEqual(0f, bradley.GetComponent<HmmwvMod.HumveeVehicleController>().TrackSideLinearSpeed(true));
        }
    }
}
