/*
 * Drives spawned vehicles with key and hold commands. It checks state on HumveeVehicleController,
 * the WheelCollider torques and steer angles, and the dashboard drawn through GUI. Each test
 * boards a seat through Session.Board with a per-vehicle side offset. The engine needs J and about
 * 150 frames before it counts as running. Throttle, steering and braking reach the wheels only
 * from the driver seat, after cranking, with the parking brake released.
 */
using System.Linq;
using HmmwvMod;
using UnityEngine;
using Xunit;

namespace CarVehicleMod.Tests
{
    public class DrivingTests
    {
        // The wheel collider on the vehicle's child of that name.
        private static WheelCollider Wheel(GameObject v, string name) => v.transform.Find(name).GetComponent<WheelCollider>();

        // The RPM needle: the texture drawn three before the gauge's "x1000" label (needle, hub, ring).
        private static Rect RpmNeedle()
        {
            var frame = GUI.LastFrame.ToList();
            // Relies on the gauge drawing order. If no "x1000" label was drawn, FindIndex gives -1
            // and indexing at -4 throws.
            return frame[frame.FindIndex(r => r.Text == "x1000") - 3].Rect;
        }

        [Fact]
        public void Driver_EngineLightsParkingThrottleSteerBrake_ShowOnDashboard()
        {
            using var s = new Session();
            GameObject v = s.Spawn("HMMWV M998");
            var c = v.GetComponent<HumveeVehicleController>();
            s.Board(v, "attachpoint_driver", -1f);
            // The needle rect is captured with the engine off, so its change can be detected at
            // idle and again under throttle.
            Rect needleOff = RpmNeedle();
            foreach (string lamp in new[] { "Lights", "Engine", "Parking", "Brake", "km/h" })
                Assert.Contains(lamp, s.Screen());

            // The 150 frames cover the cranking period; the assertions after it require EngineOn
            // to be true.
            s.Run("key J", "frames 150");
            Assert.Contains("[HUD] Engine ON — WASD drive, [J] Stop, [H] Horn", s.Log);
            Assert.True(c.EngineOn);
            Rect needleIdle = RpmNeedle();
            Assert.NotEqual(needleOff, needleIdle);

            s.Run("key L", "key P", "frames 2");
            Assert.True(c.LightsOn);
            Assert.True(c.ParkingBrake);
            // The second P releases the parking brake. Ten held frames of W bring throttle to 1
            // and RPM above 2000.
            s.Run("key P", "hold W 10");
            Assert.False(c.ParkingBrake);
            Assert.Equal(1f, c.Throttle);
            Assert.True(c.RPM > 2000f);
            Assert.NotEqual(needleIdle, RpmNeedle());
            s.Run("hold A 2");
            // Full lock on this vehicle is -30 degrees left and +30 degrees right after two held
            // frames.
            Assert.Equal(-30f, c.CurrentSteerAngle);
            s.Run("hold D 2");
            Assert.Equal(30f, c.CurrentSteerAngle);
            s.Run("hold Space 2");
            Assert.True(c.IsBraking);

            s.Run("key J", "frames 2");
            Assert.Contains("[HUD] Engine off — [J] Start", s.Log);
            // RPM is back to exactly 0 within two frames of switching off.
            Assert.Equal(0f, c.RPM);
        }

        [Fact]
        public void Wheeled_LavAd_KeysReachTheWheelColliders_FrontAxleFullSteerSecondAxleLess()
        {
            using var s = new Session();
            GameObject v = s.Spawn("LAV-AD");
            // The LAV-AD's driver board point sits further out than the HMMWV's, hence -1.85
            // instead of -1.
            s.Board(v, "attachpoint_driver", -1.85f);
            s.Run("key J", "frames 150", "hold W 5");
            var wheels = v.GetComponentsInChildren<WheelCollider>();
            // All eight wheel colliders receive positive motor torque, so every wheel is driven.
            Assert.Equal(8, wheels.Length);
            Assert.All(wheels, w => Assert.True(w.motorTorque > 0f));

            s.Run("hold D 2");
            // The wheel named FL0 takes the full 21 degrees. FL2 takes 21 × 0.62 = 13.02 degrees,
            // checked to two decimals. RL4 does not steer at all.
            Assert.Equal(21f, Wheel(v, "WC_lavad_wheel_FL0_jnt").steerAngle, 2);
            Assert.Equal(21f * 0.62f, Wheel(v, "WC_lavad_wheel_FL2_jnt").steerAngle, 2);
            Assert.Equal(0f, Wheel(v, "WC_lavad_wheel_RL4_jnt").steerAngle);

            s.Run("hold S 5");
            // Holding S makes the motor torque negative on every wheel.
            Assert.All(wheels, w => Assert.True(w.motorTorque < 0f));
            s.Run("hold Space 30");
            // While braking, every wheel has brake torque and its motor torque is cut to exactly
            // zero.
            Assert.All(wheels, w => Assert.True(w.brakeTorque > 0f && w.motorTorque == 0f));
        }

        [Fact]
        public void NoDriveTorque_WhileCranking_Parked_EngineOff_OrFromAPassengerSeat()
        {
            using var s = new Session();
            GameObject v = s.Spawn("LAV-AD");
            var c = v.GetComponent<HumveeVehicleController>();
            WheelCollider fl = Wheel(v, "WC_lavad_wheel_FL0_jnt");

            // Boards Passenger1 from the right side. From there J does not start the engine, W
            // gives no torque and the speed readout is not drawn.
            s.Board(v, "Passenger1", 1.85f);
            s.Run("key J", "hold W 5");
            Assert.False(c.EngineOn);
            Assert.Equal(0f, fl.motorTorque);
            Assert.DoesNotContain("km/h", s.Screen());
            // E leaves the passenger seat before the driver seat is boarded.
            s.Run("key E", "frames 5");

            s.Board(v, "attachpoint_driver", -1.85f);
            s.Run("hold W 5");
            // In the driver seat with the engine still off, W gives no torque.
            Assert.Equal(0f, fl.motorTorque);
            s.Run("key J", "hold W 5");
            // One J press starts cranking, and while it cranks W still gives no torque.
            Assert.True(c.IsEngineCranking);
            Assert.Equal(0f, fl.motorTorque);
            // After cranking, P engages the parking brake: the wheel shows brake torque and no
            // motor torque despite 30 frames of W.
            s.Run("frames 150", "key P", "hold W 30");
            Assert.Equal(0f, fl.motorTorque);
            Assert.True(fl.brakeTorque > 0f);
            s.Run("key P", "hold W 30");
            // Releasing P lets the same W hold reach the wheel.
            Assert.True(fl.motorTorque > 0f);
        }
    }
}
