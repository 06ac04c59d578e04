/*
 * Exercises the LAV-AD turret from the gunner seat: mouse aim, the 25 mm gun, and the Stinger
 * selected with C, both fired with the left mouse button. It also covers smoke canisters on J, the
 * Stinger reload and splash damage. Targets are Characters on box colliders placed relative to the
 * vehicle. Missiles and effects are counted by object name through EngineLoop.FindAll, and ammo,
 * smoke and reload readouts come from the screen text.
 */
using System.Linq;
using CarVehicleMod.Example;
using HmmwvMod;
using UnityEngine;
using Xunit;

namespace CarVehicleMod.Tests
{
    public class LavAdTurretTests
    {
        /// <summary>Spawns the LAV-AD and takes the gunner's seat from its board point (left side, abreast the seat).</summary>
        private static GameObject Gunner(Session s)
        {
            GameObject v = s.Spawn("LAV-AD");
            // Boards at 1.85 m to the left and 0.02 m along the hull, the gunner's point. The
            // smoke test converts the same point to world space.
            s.Board(v, -1.85f, 0.02f);
            return v;
        }

        /// <summary>A creature standing in the world: a box collider with a Character.</summary>
        private static Character Creature(string name, Vector3 at, Vector3 size, float health = 1000f)
        {
            var go = new GameObject(name);
            go.transform.position = at;
            go.AddComponent<BoxCollider>().size = size;
            var c = go.AddComponent<Character>();
            // Current and maximum health are both set, so the default 1000 leaves room to see
            // partial damage without a kill.
            c.m_health = c.m_maxHealth = health;
            return c;
        }

        private static int Count(string name) => EngineLoop.FindAll(name).Count();

        [Fact]
        public void Gunner_AimsFiresBothWeapons_HitsWhatItMeets()
        {
            using var s = new Session();
            GameObject v = Gunner(s);
            // The target stands 30 m ahead and 2 m up, with a 3 × 3 m face toward the vehicle.
            Character target = Creature("Greydwarf", v.transform.position + new Vector3(0f, 2f, 30f), new Vector3(3f, 3f, 1f));
            Assert.Contains("[HUD] Gunner — mouse aim, LMB fire", s.Log);
            Assert.Contains("25 mm GAU-12/U", s.Screen());

            s.Run("mouse 40 10");
            // Moving the mouse by 40 and 10 turns the turret to a yaw of 24.8 degrees, read from
            // the object's inspected fields.
            Assert.Contains("_yaw = 24.8", Host.Inspect(v.name));

            s.Run("hold Mouse0 20");
            // Twenty held frames of fire take the gun counter from 385 to 375 rounds.
            Assert.Contains("375 / 385", s.Screen());
            Assert.True(Count("gun_fx_smoke") > 0);
            // Each muzzle smoke particle renderer must have a material assigned.
            Assert.All(EngineLoop.FindAll("gun_fx_smoke"), g => Assert.NotNull(g.GetComponent<ParticleSystemRenderer>().sharedMaterial));
            // The gun hurts the target but leaves it alive.
            Assert.InRange(target.GetHealth(), 1f, 999f);

            float afterGau = target.GetHealth();
            // C switches to the Stinger. One click launches one missile, leaving 7 of 8.
            s.Run("key C", "key Mouse0", "frames 2");
            Assert.Contains("7 / 8", s.Screen());
            Assert.Equal(1, Count("stinger_fly"));
            s.Run("frames 40");
            Assert.Equal(0, Count("stinger_fly"));
            // The Stinger hit costs the target more than 300 health on top of the gun damage.
            Assert.True(target.GetHealth() < afterGau - 300f);
        }

        [Fact]
        public void Smoke_GunnerOnly_TwoAPress_CooldownThenEmpty()
        {
            using var s = new Session();
            GameObject v = s.Spawn("LAV-AD");
            // The driver's board point is 0.99 m along the hull on the same side, turned into a
            // world position.
            Vector3 driver = v.transform.TransformPoint(new Vector3(-1.85f, 0f, 0.99f));
            // As driver, J starts the engine instead of firing smoke, so no canister appears.
            s.Run($"at {driver.x:F2} 0 {driver.z:F2}", "frames 2", "key E", "frames 5", "key J", "frames 2");
            Assert.Contains("[HUD] Driver —", s.Log);
            Assert.Equal(0, Count("gun_fx_smoke_canister"));

            Vector3 gunner = v.transform.TransformPoint(new Vector3(-1.85f, 0f, 0.02f));
            s.Run("key E", "frames 5", $"at {gunner.x:F2} 0 {gunner.z:F2}", "frames 2", "key E", "frames 5");
            // Two J presses one frame apart as gunner.
            s.Run("key J", "frames 1", "key J", "frames 1");
            Assert.Equal(2, Count("gun_fx_smoke_canister"));
            // Waiting 85 frames before each further press lets the smoke cooldown pass before J is
            // pressed again.
            for (int i = 0; i < 3; i++) s.Run("frames 85", "key J");
            s.Run("frames 90");
            Assert.Equal(8, Count("gun_fx_smoke_cloud"));
            // By now the smoke counter is empty, 0 of 10.
            Assert.Contains("SMOKE  0/10", s.Screen());
            s.Run("key J", "frames 90");
            // With no smoke left, J adds no cloud.
            Assert.Equal(8, Count("gun_fx_smoke_cloud"));
        }

        [Fact]
        public void Stinger_ReloadsAfterTheEighth_AndHoldsFireMeanwhile()
        {
            using var s = new Session();
            Gunner(s);
            // Holding fire for 600 frames with the Stinger selected spends all eight missiles and
            // starts the reload. Just after, the timer reads 10 point something.
            s.Run("key C", "hold Mouse0 600", "frames 1");
            Assert.Contains("RELOAD  10.", s.Screen());
            int flying = Count("stinger_fly");
            s.Run("hold Mouse0 120", "frames 1");
            // 120 more held frames take the timer to 8 point something. No new missile launches
            // meanwhile, so the flying count cannot grow.
            Assert.Contains("RELOAD  8.", s.Screen());
            Assert.True(Count("stinger_fly") <= flying);
            s.Run("frames 520");
            // After 520 further frames the reload finishes and the magazine reads 8 of 8.
            Assert.Contains("8 / 8", s.Screen());
        }

        [Fact]
        public void Stinger_Splash_SparesTheGunner_HarmsABystander_CoverStopsRounds()
        {
            using var s = new Session();
            GameObject v = Gunner(s);
            Vector3 p = v.transform.position;
            // An unnamed box collider 3.8 m ahead and 2.5 m up stands between the turret and the
            // target behind it.
            new GameObject("Rock").AddComponent<BoxCollider>().transform.position = p + new Vector3(0f, 2.5f, 3.8f);
            Character behind = Creature("Behind", p + new Vector3(0f, 2f, 30f), new Vector3(3f, 3f, 1f));
            // The bystander stands 2 m to the side and 3.5 m ahead, close to the rock, within
            // reach of a blast there.
            Character bystander = Creature("Bystander", p + new Vector3(2f, 1f, 3.5f), new Vector3(1f, 2f, 1f));

            s.Run("hold Mouse0 20");
            // The gun rounds stop at the rock, so the creature behind keeps full health.
            Assert.Equal(1000f, behind.GetHealth());

            s.Run("key C", "key Mouse0", "frames 10");
            // The missile meets the rock within 10 frames and is gone.
            Assert.Equal(0, Count("stinger_fly"));
            Assert.True(bystander.GetHealth() < 1000f);
            // The blast spares the gunner, who stays at maximum health, and harms the bystander.
            // The creature behind is still untouched.
            Assert.Equal(s.Player.GetMaxHealth(), s.Player.GetHealth());
            Assert.Equal(1000f, behind.GetHealth());
        }
    }
}
