/*
 * Checks the M3A3 Bradley's gunner and commander stations. Each test boards from the flank at a
 * seat's z, places box-collider targets ahead and fires with Mouse0. C steps the weapon through
 * cannon, coax, TOW-2A and TOW-2B. Assertions read ammo text on screen, counts of named effect
 * objects, target health and TOW end points parsed from the log. Separate tests cover TOW
 * guidance, one missile in flight and reloading, and the commander's sight, which has no gun.
 */
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using CarVehicleMod.Example;
using HmmwvMod;
using UnityEngine;
using Xunit;

namespace CarVehicleMod.Tests
{
    public class TankTurretTests
    {
        /// <summary>Spawns the M3A3 and boards the seat at local z from its side (gunner left, commander right).</summary>
        private static GameObject Board(Session s, float side, float seatZ)
        {
            GameObject v = s.Spawn("M3A3 Bradley");
            s.Board(v, side * 2.55f, seatZ);
            return v;
        }

        private static GameObject Gunner(Session s) => Board(s, -1f, 0.01f);

        /// <summary>
        /// A 5000-health Character with a box collider, so hits register and damage is easy to
        /// measure.
        /// </summary>
        private static Character Creature(Vector3 at, Vector3 size)
        {
            var go = new GameObject("Troll");
            go.transform.position = at;
            go.AddComponent<BoxCollider>().size = size;
            var c = go.AddComponent<Character>();
            c.m_health = c.m_maxHealth = 5000f;
            return c;
        }

        private static int Count(string name) => EngineLoop.FindAll(name).Count();

        /// <summary>Where the last TOW of that kind ended, from its log line.</summary>
        private static Vector3 TowEnd(Session s, string kind)
        {
            // Takes the last "ended at (x, y, z)" line for that kind, and parses it with the
            // invariant culture so '.' stays the decimal point. Last throws if no TOW has ended.
            Match m = Regex.Matches(s.Log, kind + @" ended at \(([-\d.]+), ([-\d.]+), ([-\d.]+)\)").Cast<Match>().Last();
            float F(int i) => float.Parse(m.Groups[i].Value, CultureInfo.InvariantCulture);
            return new Vector3(F(1), F(2), F(3));
        }

        [Fact]
        public void Gunner_FiresCannonCoaxTow_Scope_Smoke_HitsWhatItMeets()
        {
            using var s = new Session();
            GameObject v = Gunner(s);
            // The target is 40 m straight ahead and 2 m up, a 4 × 4 m face 1 m deep.
            Character target = Creature(v.transform.position + new Vector3(0f, 2f, 40f), new Vector3(4f, 4f, 1f));
            Assert.Contains("[HUD] Gunner — mouse aim, LMB fire", s.Log);
            Assert.Contains("25 mm M242", s.Screen());

            // One cannon round takes 300 to 299 and leaves a flash, a casing and a tracer, and the
            // target loses health.
            s.Run("key Mouse0");
            Assert.Contains("299 / 300", s.Screen());
            Assert.Equal(1, Count("gun_fx_flash"));
            Assert.Equal(1, Count("gun_fx_casing"));
            Assert.Equal(1, Count("tank_tracer"));
            float h = target.GetHealth();
            Assert.True(h < 5000f);

            s.Run("frames 20", "key C", "key Mouse0", "frames 1");
            Assert.Contains("799 / 800", s.Screen());
            Assert.True(target.GetHealth() < h);

            h = target.GetHealth();
            // The second C selects the TOW: one of two tubes remains, with 11 rounds shown.
            s.Run("frames 10", "key C", "key Mouse0", "frames 1");
            Assert.Contains("1 / 2    11 rds", s.Screen());
            Assert.Equal(1, Count("stinger_fly"));
            s.Run("frames 60");
            Assert.Equal(0, Count("stinger_fly"));
            // The TOW ends 38–40 m out, at the target's near face.
            Assert.InRange(TowEnd(s, "TOW-2A").z, v.transform.position.z + 38f, v.transform.position.z + 40f);
            Assert.True(target.GetHealth() < h - 400f);

            s.Run("key Z", "frames 1");
            Assert.Contains("[Z] optic ON", s.Screen());
            Assert.Contains("TOW-2A  ARMED", s.Screen());
            Assert.Equal(18f, Camera.main.fieldOfView);

            // J fires two smoke canisters. A negative product of their local x values means one
            // went left and one went right.
            s.Run("key J", "frames 1");
            float[] x = EngineLoop.FindAll("gun_fx_smoke_canister").Select(g => v.transform.InverseTransformPoint(g.transform.position).x).ToArray();
            Assert.Equal(2, x.Length);
            Assert.True(x[0] * x[1] < 0f, "the two canisters leave from opposite sides");
        }

        [Fact]
        public void Tow_FollowsTheSight_ToWhereItMeetsTheGround()
        {
            using var s = new Session();
            GameObject v = Gunner(s);
            // C twice selects TOW-2A, and 20 frames later the missile is still in flight.
            s.Run("key C", "frames 1", "key C", "key Mouse0", "frames 20");
            Assert.Equal(1, Count("stinger_fly"));

            // The hull dips its nose 6°: the sight line now meets the ground some 25 m out.
            v.transform.rotation = Quaternion.Euler(6f, 0f, 0f);
            s.Run("frames 90");
            Assert.Equal(0, Count("stinger_fly"));
            Vector3 end = TowEnd(s, "TOW-2A");
            // The missile ends on the ground, within 0.3 m of y 0, 15–60 m ahead.
            Assert.InRange(end.y, -0.3f, 0.3f);
            Assert.InRange(end.z - v.transform.position.z, 15f, 60f);
        }

        [Fact]
        public void Tow2B_FliesOverTheSightLine_BurstsOverTheTarget()
        {
            using var s = new Session();
            GameObject v = Gunner(s);
            Character target = Creature(v.transform.position + new Vector3(0f, 2f, 90f), new Vector3(4f, 4f, 1f));
            // Three presses of C reach the TOW-2B; 60 frames into its flight it is flying above 8
            // m.
            s.Run("key C", "frames 1", "key C", "frames 1", "key C", "key Mouse0", "frames 60");
            Assert.Contains("BGM-71 TOW", s.Screen());
            GameObject tow = EngineLoop.FindAll("stinger_fly").Single();
            Assert.True(tow.transform.position.y > 8f, "a TOW-2B rides high over the line");

            s.Run("frames 60");
            // The missile object is destroyed, so Unity's object-to-bool conversion gives false.
            Assert.False(tow);
            Vector3 end = TowEnd(s, "TOW-2B");
            // It ends 88–90 m out, above the target 90 m ahead, and takes more than 380 health.
            Assert.InRange(end.z - v.transform.position.z, 88f, 90f);
            Assert.True(target.GetHealth() < 5000f - 380f);
        }

        [Fact]
        public void Tow_OneInFlightAtATime_TwoTubes_ThenReload()
        {
            using var s = new Session();
            Gunner(s);
            // A second Mouse0 while the first TOW flies is refused: still 1 of 2 tubes and a
            // single missile in the air.
            s.Run("key C", "frames 1", "key C", "key Mouse0", "frames 60", "key Mouse0", "frames 1");
            Assert.Contains("1 / 2    11 rds", s.Screen());
            Assert.Equal(1, Count("stinger_fly"));

            // Once the first has ended, Mouse0 launches the second and the tubes read RELOAD.
            // Firing again during reload adds no missile.
            s.Run("frames 600", "key Mouse0", "frames 1");
            Assert.Contains("TOW-2A ended at", s.Log);
            Assert.Contains("RELOAD", s.Screen());
            s.Run("frames 60", "key Mouse0", "frames 1");
            Assert.Contains("RELOAD", s.Screen());
            Assert.Equal(1, Count("stinger_fly"));
            s.Run("frames 300");
            // After reloading both tubes read full, and the round count has dropped by one per
            // launch, from 11 to 10.
            Assert.Contains("2 / 2    10 rds", s.Screen());
        }

        [Fact]
        public void Commander_LooksThroughTheCitv_UpIsUp_NoGun()
        {
            using var s = new Session();
            // Boarding from the right at z −0.17 takes the commander seat.
            Board(s, 1f, -0.17f);
            Assert.Contains("[HUD] Commander —", s.Log);
            Assert.Contains("CITV  look 360°", s.Screen());

            // Looking up shows a heading of 016 and no range. After looking down, the sight meets
            // the ground and a distance in metres appears.
            s.Run("mouse 30 10", "frames 1");
            Assert.Contains("016", s.Screen());
            Assert.Contains("---- m", s.Screen());
            s.Run("mouse 0 -30", "frames 1");
            Assert.Matches(@"\b\d+ m\b", s.Screen());
            Assert.DoesNotContain("---- m", s.Screen());

            // Holding Mouse0 fires nothing from this seat, and Z switches the sight to binoculars.
            s.Run("hold Mouse0 10", "key Z", "frames 1");
            Assert.Equal(0, Count("gun_fx_flash") + Count("tank_tracer"));
            Assert.Contains("[Z] binoculars ON", s.Screen());
        }
    }
}
