/*
 * Each test opens its own Session in a using block, so it is disposed when the test ends. The
 * tests drive the session with scripted commands (keys, held keys for a number of frames, plain
 * frame counts, teleports with "at") and then check three things: HUD lines in the session log,
 * text on the rendered screen, and the state of the spawned C-130's components. Board seats the
 * player, and Fly moves the aircraft into the air by hand.
 */
using System.Linq;
using HmmwvMod;
using UnityEngine;
using Xunit;

namespace CarVehicleMod.Tests
{
    /// <summary>The C-130 — pilot seat, power, autopilot, throttle, gear, ramp, cargo bay and its HUD.</summary>
    public class C130Tests
    {
        [Fact]
        public void Pilot_StartsEngines_CyclesPower_TaxisRetractsGear_OpensRamp_SeesInstruments()
        {
            using var s = new Session();
            GameObject v = Board(s, pilot: true);
            var c = v.GetComponent<HumveeVehicleController>();

            // J starts the engines and the 90 frames let them run up. One H press moves the power
            // preset on to T/O. Holding W for five frames then has to put drive torque on every
            // wheel.
            s.Run("key J", "frames 90", "key H", "frames 2", "hold W 5");
            Assert.Contains("[HUD] Pilot — W/S speed, Shift/Ctrl climb, A/D bank, F/R turn, [Y] gear, [K] ramp, [E] Exit", s.Log);
            Assert.Contains("[HUD] Engines ON — [H] T/O/MAX", s.Log);
            Assert.Contains("[HUD] POWER T/O — props 78%", s.Log);
            Assert.True(c.WheelColliders.All(w => w.motorTorque > 0f));
            s.Run("hold A 5");
            // Holding A for five frames must put the first wheel at a steer angle of -52.
            Assert.Equal(-52f, c.WheelColliders[0].steerAngle);

            // Y raises the gear and K opens the ramp, each with 150 frames to finish. L switches
            // the lights, which the nav light check below depends on.
            s.Run("key Y", "frames 150", "key K", "frames 150", "key L", "frames 30");
            Assert.Contains("[HUD] GEAR UP", s.Log);
            Assert.Contains("[HUD] Ramp OPEN — cargo bay", s.Log);
            Assert.True(c.WheelColliders.All(w => !w.enabled));
            Assert.Equal(1f, v.GetComponent<C130Ramp>().Open01);
            Assert.True(v.transform.Find("c130_nav_l").GetComponent<Light>().enabled);
            string screen = s.Screen();
            foreach (string text in new[] { "km/h  |  ALT m  |  V/S", "IAS  |  ALT  |  V/S  |  GS  |  HDG  |  G", "PWR T/O  [H]", "RAMP  |  K", "TAKEOFF: [J] [H] T/O" })
                Assert.Contains(text, screen);
        }

        [Fact]
        public void Autopilot_NeedsAirAndHeight_ReadsGroundUnderTheHull_StickUOrEngineOffDisengage()
        {
            using var s = new Session();
            GameObject v = Board(s, pilot: true);
            var flight = v.GetComponent<C130Flight>();
            // The aircraft is still on the ground, so an autopilot request must be refused.
            s.Run("key J", "frames 90", "key U", "frames 2");
            Assert.Contains("[HUD] AP denied — need air + AGL", s.Log);

            // At 10 m up the aircraft counts as airborne but is still too low, so U leaves the
            // autopilot off.
            Fly(s, v, 10f);
            Assert.True(flight.Airborne);
            s.Run("key U", "frames 2");
            Assert.False(flight.Autopilot);

            var belly = new GameObject("belly");   // a second own collider under the cargo floor
            belly.transform.SetParent(v.transform, false);
            belly.transform.localPosition = Vector3.down * 0.5f;
            belly.AddComponent<BoxCollider>();
            // The 30 extra metres put the hull 40 m up in all. At 70 m/s both IAS and GS read 252,
            // since 70 × 3.6 = 252 km/h.
            Fly(s, v, 30f);
            Assert.InRange(flight.AltitudeM, 40f, 41f);   // the ray passes the own colliders down to the ground
            Assert.Contains("252  |  41  |  +0.0  |  252", s.Screen());   // IAS, ALT, V/S, GS
            s.Run("key U", "frames 2");
            Assert.True(flight.Autopilot);
            Assert.Contains("[HUD] AUTOPILOT ON — hold HDG/ALT/SPD   [U] off", s.Log);
            // Stick input while the autopilot holds disengages it and names the cause.
            s.Run("hold A 2");
            Assert.Contains("[HUD] AUTOPILOT OFF (stick)", s.Log);
            // The first U turns the autopilot on and the second turns it off, so the last HUD line
            // is the plain OFF message.
            s.Run("key U", "frames 2", "key U", "frames 2");
            Assert.Contains("[HUD] AUTOPILOT OFF", s.Log.Split('\n').Last(l => l.StartsWith("[HUD]")));
            // With the autopilot engaged, J (the engine key) must drop it. EndsWith after TrimEnd
            // rules out a suffix such as "(stick)".
            s.Run("key U", "frames 2", "key J", "frames 5");
            Assert.False(flight.Autopilot);
            Assert.EndsWith("[HUD] AUTOPILOT OFF", s.Log.Split('\n').Last(l => l.StartsWith("[HUD]")).TrimEnd());
        }

        [Fact]
        public void Throttle_FollowsPowerPresetOnGround_WAndSNudgeItInTheAir_ShiftLiftsOffAtRotationSpeed()
        {
            using var s = new Session();
            GameObject v = Board(s, pilot: true);
            var flight = v.GetComponent<C130Flight>();
            s.Run("key J", "frames 90");
            // The presets are listed in the order H steps through them, starting from TAXI. The
            // fifth press comes back round to TAXI at 48%.
            foreach (string preset in new[] { "T/O — props 78%", "CRUISE — props 86%", "MAX — props 100%", "IDLE — props 18%", "TAXI — props 48%" })
            {
                s.Run("key H", "frames 2");
                Assert.Contains("[HUD] POWER " + preset, s.Log);
            }
            // On the ground, holding W must leave the throttle at the preset's 0.48.
            s.Run("hold W 30");
            Assert.Equal(0.48f, flight.Throttle01, 2);

            var rb = v.GetComponent<Rigidbody>();
            // 25 m/s with Shift held stays on the ground, and 30 m/s lifts off. The rotation speed
            // therefore lies between the two.
            rb.linearVelocity = v.transform.forward * 25f;
            s.Run("hold LeftShift 5");
            Assert.False(flight.Airborne);
            rb.linearVelocity = v.transform.forward * 30f;
            s.Run("hold LeftShift 5");
            Assert.True(flight.Airborne);

            Fly(s, v, 40f);
            // Once airborne, W raises the throttle into 0.8 to 0.86 over 30 frames, and S lowers
            // it into 0.1 to 0.16 over 60 frames.
            s.Run("hold W 30");
            Assert.InRange(flight.Throttle01, 0.8f, 0.86f);
            s.Run("hold S 60");
            Assert.InRange(flight.Throttle01, 0.1f, 0.16f);
        }

        [Fact]
        public void Copilot_WorksGearAndRamp_NotPowerOrAutopilot_NobodyOutside()
        {
            using var s = new Session();
            GameObject v = Board(s, pilot: false);
            // The copilot presses gear, ramp, power and autopilot keys. Only gear and ramp may
            // answer: no POWER or AP line may appear.
            s.Run("key Y", "frames 2", "key K", "frames 2", "key H", "key U", "frames 2");
            Assert.Contains("[HUD] Copilot — [Y] gear, [K] ramp, [L] lights, [E] Exit", s.Log);
            Assert.Contains("[HUD] GEAR UP", s.Log);
            Assert.Contains("[HUD] Ramp OPEN — cargo bay", s.Log);
            Assert.DoesNotContain("POWER", s.Log);
            Assert.DoesNotContain("AP denied", s.Log);
            // The power preset is untouched, so the copilot's screen still shows TAXI.
            Assert.Contains("PWR TAXI  [H]", s.Screen());

            // After the copilot leaves, Y and K do nothing. The gear stays commanded up and the
            // ramp stays open.
            s.Run("key E", "frames 30", "key Y", "key K", "frames 2");
            Assert.DoesNotContain("GEAR DOWN", s.Log);
            Assert.DoesNotContain("Ramp CLOSED", s.Log);
            Assert.DoesNotContain("PWR", s.Screen());
            Assert.True(v.GetComponent<C130Gear>().CommandUp);
            Assert.True(v.GetComponent<C130Ramp>().IsOpen);
        }

        [Fact]
        public void CargoBay_OpenRampLetsThePlayerWalkIn_AndOutAtTheRamp()
        {
            using var s = new Session();
            GameObject v = s.Spawn("C-130 Hercules");
            Transform hold = v.transform.Find("c130_cargo_hold");
            hold.localPosition += Vector3.back * 10f;   // where a full-size hull puts the bay: well behind the cockpit seats
            Transform player = s.Player.transform;

            // With the ramp closed, standing at this spot offers no cargo bay prompt, and E leaves
            // the player unparented.
            s.Run("at 0 0 -1.3 0", "frames 2", "key E", "frames 2");
            Assert.DoesNotContain("[E] Cargo bay", s.Screen());
            Assert.Null(player.parent);

            // The player boards the pilot seat, opens the ramp with K, and leaves with E. Walking
            // back to the same spot must now show the prompt.
            s.Run("at -2 0 4.4 0", "key E", "frames 30", "key K", "frames 10", "key E", "frames 60", "at 0 0 -1.3 0", "frames 2");
            Assert.Contains("[E] Cargo bay", s.Screen());
            s.Run("key E", "frames 2");
            Assert.Contains("[HUD] Cargo — WASD walk, Shift run, [E] at ramp to exit", s.Log);
            // Once inside, the player is a child of the cargo hold transform, so walking is
            // measured in the hold's space.
            Assert.Same(hold, player.parent);
            float z = player.position.z;
            // Sixty frames of W must move the player between 4 and 5 m along z.
            s.Run("hold W 60");
            Assert.InRange(player.position.z - z, 4f, 5f);
            // After walking on to the ramp, E must unparent the player and drop them 8 m behind
            // the aircraft's origin on z.
            s.Run("hold W 120", "key E", "frames 2");
            Assert.Null(player.parent);
            Assert.Equal(v.transform.position.z - 8f, player.position.z, 1);
        }

        /// <summary>Spawns the C-130 and takes the pilot's (left) or copilot's (right) seat once the placed
        /// aircraft has settled (the first 1.25 s it stays kinematic from its ground snap).</summary>
        private static GameObject Board(Session s, bool pilot)
        {
            GameObject v = s.Spawn("C-130 Hercules");
            // The 90 frames let the aircraft settle before boarding. The pilot seat is at x -2 and
            // the copilot seat at x 2, both 4.4 forward. The 30 frames after E let the seat take
            // the player.
            s.Run("frames 90", pilot ? "at -2 0 4.4 0" : "at 2 0 4.4 0", "key E", "frames 30");
            return v;
        }

        /// <summary>Puts the aircraft higher by the given metres, flying 70 m/s ahead (nothing simulates flight here).</summary>
        private static void Fly(Session s, GameObject v, float up)
        {
            v.transform.position += Vector3.up * up;
            v.GetComponent<Rigidbody>().linearVelocity = v.transform.forward * 70f;
            // Ten frames let the flight component read the new height and speed before the caller
            // checks it.
            s.Run("frames 10");
        }
    }
}
