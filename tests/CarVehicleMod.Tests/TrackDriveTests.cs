/*
 * Tests tracked drive at two levels: a full session where the M3A3 Bradley is boarded by key and
 * driven with WASD, P and Space, and direct calls to TrackDrive.Step on a bare hull whose two
 * wheel colliders hang in the air. The first test reads belt speeds through the vehicle
 * controller. The second compares BeltSpeed against the Tuning values returned for "m3a3_bradley".
 */
using HmmwvMod;
using UnityEngine;
using Xunit;

namespace CarVehicleMod.Tests
{
    public class TrackDriveTests
    {
        [Fact]
        public void M3A3_Driver_W_RunsBothBeltsUp_AOrDAlonePivots_PAndSpaceBringThemToRest()
        {
            using var s = new Session();
            GameObject v = s.Spawn("M3A3 Bradley");
            var c = v.GetComponent<HumveeVehicleController>();
            // Negates TrackSideLinearSpeed so that, as the asserts after holding W show, a belt
            // running forward reads positive.
            float Belt(bool left) => -c.TrackSideLinearSpeed(left);
            Vector3 driver = v.transform.InverseTransformPoint(v.transform.Find("attachpoint_driver").position);
            // The player stands at local x -2.55, 0.1 m ahead of the driver attach point along z,
            // before pressing E.
            Vector3 door = v.transform.TransformPoint(new Vector3(-2.55f, 0f, driver.z + 0.1f));
            s.Host.At(new Vector3(door.x, 0f, door.z), null);
            // E takes the seat and J starts the engine, then 150 frames pass before the HUD line
            // is checked.
            s.Run("key E", "frames 2", "key J", "frames 150");
            Assert.Contains("[HUD] Driver — WASD tracks, [J] Engine, [E] Exit", s.Log);

            s.Run("hold W 20");
            float first = Belt(true);
            s.Run("hold W 20");
            // Two holds in a row show the belt still gaining speed after the first 20 frames, not
            // already fixed.
            Assert.True(first > 0f && Belt(true) > first);
            Assert.Equal(Belt(true), Belt(false));

            s.Run("key P", "frames 60");
            Assert.Equal(0f, Belt(true));
            Assert.Equal(0f, Belt(false));
            // After the second P, throttle runs for 30 frames and holding Space for 60 brings the
            // belt back to exactly zero.
            s.Run("key P", "hold W 30", "hold Space 60");
            Assert.Equal(0f, Belt(true));

            // A alone pivots: the left belt runs backward and the right forward at equal magnitude
            // to 3 decimals; 60 idle frames separate A from D.
            s.Run("hold A 60");
            Assert.True(Belt(true) < 0f);
            Assert.Equal(-Belt(true), Belt(false), 3);
            s.Run("frames 60", "hold D 60");
            Assert.True(Belt(true) > 0f);
            Assert.Equal(-Belt(true), Belt(false), 3);
        }

        [Fact]
        public void Step_ThrottleLimitsSpeeds_SteerPivotsOrLimitsTheTurn_BrakeAndParkDecelerate()
        {
            using var s = new Session(); // the plug-in's log, which TrackDrive writes to
            var hull = new GameObject("hull");
            hull.transform.position = new Vector3(0f, 500f, 0f); // belts off the ground: no traction
            var rb = hull.AddComponent<Rigidbody>();
            WheelCollider Wheel(float x)
            {
                var g = new GameObject("wheel");
                g.transform.SetParent(hull.transform, false);
                g.transform.localPosition = new Vector3(x, 0f, 0f);
                return g.AddComponent<WheelCollider>();
            }
            TrackDrive.Tuning t = TrackedVehicleSetup.GetTrackTuning("m3a3_bradley");
            TrackDrive New() => new TrackDrive(rb, new[] { Wheel(-1f), Wheel(1f) }, t); // half track 1 m
            void Run(TrackDrive d, float seconds, float throttle, float steer, float brake = 0f, bool park = false)
            {
                // Fixed 0.02 s steps, so 0.5 s is 25 steps and 30 s is 1500.
                for (int i = 0; i < Mathf.RoundToInt(seconds / 0.02f); i++) d.Step(throttle, steer, brake, park, 0.02f);
            }

            // Throttle: both belts alike, up to the top speed forward and the reverse limit backward.
            var fwd = New();
            Run(fwd, 0.5f, 1f, 0f);
            // After 25 steps, full throttle has the belt between 4 and 5 m/s, not yet at top
            // speed.
            Assert.InRange(fwd.BeltSpeed(true), 4f, 5f); // power-limited above the low end
            Assert.Equal(fwd.BeltSpeed(true), fwd.BeltSpeed(false));
            Run(fwd, 30f, 1f, 0f);
            Assert.Equal(t.MaxSpeedMs, fwd.BeltSpeed(true), 3);
            var back = New();
            Run(back, 30f, -1f, 0f);
            Assert.Equal(-t.MaxReverseMs, back.BeltSpeed(false), 3);

            // Steer at standstill turns in place at the pivot rate; at speed the turn is held to MaxLatAccel.
            var pivot = New();
            Run(pivot, 2f, 0f, 1f);
            // With a 1 m half track, a belt speed in m/s equals the yaw rate in rad/s numerically.
            Assert.Equal(t.PivotYawRate, pivot.BeltSpeed(true), 3);
            Assert.Equal(-t.PivotYawRate, pivot.BeltSpeed(false), 3);
            // fwd is still at MaxSpeedMs here, so the turn limit is checked at top speed.
            Run(fwd, 2f, 1f, 1f);
            Assert.Equal(t.MaxLatAccel / t.MaxSpeedMs, fwd.BeltSpeed(true) - fwd.BeltSpeed(false), 3);

            // Brake and park slow the belts at BrakeDecel to rest, throttle or not.
            var brake = New();
            Run(brake, 30f, 1f, 0f);
            Run(brake, 1f, 1f, 0f, brake: 1f);
            // One second of full brake from top speed removes BrakeDecel × 1 s even with full
            // throttle held.
            Assert.Equal(t.MaxSpeedMs - t.BrakeDecel, brake.BeltSpeed(true), 2);
            Run(brake, 2f, 1f, 0f, brake: 1f);
            // Two more seconds end at exactly zero, not below it.
            Assert.Equal(0f, brake.BeltSpeed(true));
            Run(brake, 30f, 1f, 0f);
            // Back at top speed after 30 s, three seconds of park with full throttle stop the
            // belt.
            Run(brake, 3f, 1f, 0f, park: true);
            Assert.Equal(0f, brake.BeltSpeed(false));
        }
    }
}
