using System.Linq;
using HmmwvMod;
using UnityEngine;
using Xunit;

namespace CarVehicleMod.Tests
{
    /// <summary>The MXT-MV spawns, sets up its running gear and takes a driver (the M3A3: TrackDriveTests).</summary>
    public class VehicleSetupTests
    {
        [Fact]
        public void Mxt_SpawnsOnFourWheelColliders_AndTakesADriver()
        {
            using var s = new Session();
            GameObject mxt = s.Spawn("MXT-MV");

            WheelCollider[] wheels = mxt.GetComponentsInChildren<WheelCollider>();
            Assert.Equal(4, wheels.Length);
            // The mean local height of the hubs is the reference for the centre of mass.
            float hubY = wheels.Average(w => mxt.transform.InverseTransformPoint(w.transform.position).y);
            Vector3 com = mxt.GetComponent<Rigidbody>().centerOfMass;   // low: just above the hubs, a little behind centre
            Assert.Equal(hubY + MxtConfig.CenterOfMassAboveHub, com.y, 3);
            Assert.Equal(MxtConfig.CenterOfMassZ, com.z);
            Assert.DoesNotContain("MXT seats: door/cabin lookup failed", s.Log);   // the seats come from the cabin box
            // -2.5 puts the player at the left side, at the driver's door.
            s.Board(s.Vehicle(), "attachpoint_driver", -2.5f); // the driver's door, left
            Assert.Contains("[HUD] Driver — WASD drive", s.Log);
            s.Run("key J", "frames 120", "hold W 30");
            // All four wheels must get motor torque under throttle.
            Assert.All(mxt.GetComponentsInChildren<WheelCollider>(), w => Assert.True(w.motorTorque > 0f));
        }

        [Fact]
        public void M1117MtvrCougar_WithNoTiresFound_StandOnTheirSyntheticWheels()
        {
            foreach ((string name, int count) in new[] { ("M1117 Guardian", 4), ("MTVR MK23", 6), ("Cougar H", 4) })
            {
                // A fresh session for each vehicle, so only that vehicle's wheel colliders are
                // counted.
                using var s = new Session();
                Assert.Equal(count, s.Spawn(name).GetComponentsInChildren<WheelCollider>().Length);
            }
        }
    }
}
