/*
 * Checks what a seated player is shielded from, and what still gets through. Each test boards the
 * HMMWV driver seat with a sword equipped. It then throws hits, falls, noise, status effects,
 * sounds and input at the player and reads the player's state, some of it through private fields.
 * The first test also checks that the shield carries over briefly after leaving, then stops.
 * Another checks that a deadly turret hit both kills and frees the seat.
 */
using System.Reflection;
using HmmwvMod;
using UnityEngine;
using Xunit;

namespace CarVehicleMod.Tests
{
    /// <summary>The seated player is kept from damage, falls, noise, status effects and footsteps, and from moving.</summary>
    public class SeatedProtectionTests
    {
        /// <summary>
        /// Builds a hit of the given damage, typed EnemyHit unless another type is passed.
        /// </summary>
        private static HitData Hit(float damage, HitData.HitType type = HitData.HitType.EnemyHit)
        {
            var hit = new HitData { m_hitType = type };
            hit.m_damage.m_damage = damage;
            return hit;
        }

        /// <summary>
        /// Walks up the base types with DeclaredOnly, because GetField on the derived type does not
        /// return private fields declared in a base class. Null means the field was not found, or
        /// that it holds null.
        /// </summary>
        private static object Field(object o, string name)
        {
            for (System.Type t = o.GetType(); t != null; t = t.BaseType)
            {
                FieldInfo f = t.GetField(name, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.DeclaredOnly);
                if (f != null) return f.GetValue(o);
            }
            return null;
        }

        /// <summary>Up 30 m and down again: a fall the player's own loop turns into a deadly landing.</summary>
        private static void Fall(Session s, Player p)
        {
            Vector3 at = p.transform.position;
            // The two frames at height, then two more after the drop, let the host loop run once
            // with the player high and again back on the ground.
            p.transform.position = at + Vector3.up * 30f;
            s.Run("frames 2");
            p.transform.position = at;
            s.Run("frames 2");
        }

        /// <summary>Enters the HMMWV's driver seat with a sword in hand.</summary>
        private static (Session s, GameObject v) Seated()
        {
            // The session goes back undisposed, so each caller wraps it in using.
            var s = new Session();
            GameObject v = s.Spawn("HMMWV M998");
            s.Run("equip SwordIron", "at -1.2 0 4.1 90", "key E", "frames 5");
            return (s, v);
        }

        [Fact]
        public void Seated_NoDamageFallNoiseHarmfulEffectOrFootstep_ControlsHeld_ThenBrieflyAfterLeaving()
        {
            var (s, v) = Seated();
            using (s)
            {
                Player p = s.Player;
                // The footstep count is taken before any input, so later steps can be compared
                // with it.
                int steps = p.GetComponent<FootStep>().m_steps;
                s.Run("hit 30");
                Fall(s, p);
                p.AddNoise(50f);
                p.AddSE("Burning");
                v.transform.position += new Vector3(0f, 0f, 12f);   // carried 12 m
                // Mouse0 tries a sword swing and holding W tries to walk; both are expected to
                // have no effect while seated.
                s.Run("frames 5", "key Mouse0", "hold W 10");
                Assert.Equal(100f, p.GetHealth());
                Assert.False(p.IsDead());
                Assert.Equal(0f, p.GetNoiseRange());
                Assert.Empty(p.GetSEMan().GetStatusEffects());
                Assert.Equal(steps, p.GetComponent<FootStep>().m_steps);
                Assert.Null(Field(p, "m_currentAttack"));
                Assert.Equal(Vector3.zero, (Vector3)Field(p, "m_moveDir"));
                // The player's z follows the vehicle's 12 m move, so the player rides along
                // instead of staying behind.
                Assert.Equal(v.transform.position.z, p.transform.position.z, 1);

                s.Run("key E", "frames 10", "hit 30");              // out, 1.25 s of exit protection
                Fall(s, p);
                Assert.Equal(100f, p.GetHealth());
                // After 90 frames the exit protection has run out, and walking produces footsteps
                // again.
                s.Run("frames 90", "hold W 60");
                Assert.True(p.GetComponent<FootStep>().m_steps > steps);
                s.Run("hit 30");
                // With protection gone, the 30 damage lands in full: 100 − 30 = 70.
                Assert.Equal(70f, p.GetHealth());
                Fall(s, p);
                Assert.True(p.IsDead());
            }
        }

        [Fact]
        public void Seated_TurretHitsAndHarmlessEffectsStillLand_ADeadlyTurretHitFreesTheSeat()
        {
            var (s, v) = Seated();
            using (s)
            {
                Player p = s.Player;
                // All eight harmful effects are refused; only the harmless Rested is kept, so
                // exactly one effect remains.
                foreach (string harmful in new[] { "Burning", "Poison", "Frost", "Wet", "Lightning", "Smoked", "Tared", "Cold" })
                    p.AddSE(harmful);
                p.AddSE("Rested");
                Assert.Single(p.GetSEMan().GetStatusEffects());

                // A Turret-type hit passes the seat protection, and its 500 damage is well over
                // the player's 100 health.
                p.Damage(Hit(500f, HitData.HitType.Turret));
                s.Run("frames 2");
                Assert.True(p.IsDead());
                // Death must also release the seat and leave BlockDetach false, so the dead player
                // is not held in the vehicle.
                Assert.False(HumveeSeating.IsCharacterSeated(p));
                Assert.False(HumveeSeating.BlockDetach);
            }
        }

        [Fact]
        public void SoundsMadeByTheSeatedPlayer_AreSilenced_OthersPlay_WakeEffectsNever()
        {
            var (s, v) = Seated();
            using (s)
            {
                // Makes a one-second clip with a ZSFX whose private creator field is set by
                // reflection, so the plug-in can tell whose sound it is.
                AudioSource Sfx(string name, ZDOID creator)
                {
                    var go = new GameObject(name);
                    AudioSource source = go.AddComponent<AudioSource>();
                    source.clip = AudioClip.Create(name, 44100, 1, 44100, false);
                    ZSFX sfx = go.AddComponent<ZSFX>();
                    typeof(ZSFX).GetField("m_sfxCreator", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(sfx, creator);
                    return source;
                }
                AudioSource mine = Sfx("sfx_footstep", s.Player.GetZDOID());
                AudioSource other = Sfx("sfx_footstep", new ZDOID(7L, 99u));
                AudioSource wake = Sfx("hmmwv_wake_splash", ZDOID.None);
                // One frame lets the plug-in act: the seated player's own footstep is silenced,
                // another creator's plays, and the wake splash never plays.
                s.Run("frames 1");
                Assert.False(mine.isPlaying);
                Assert.True(other.isPlaying);
                Assert.False(wake.isPlaying);
                // The private ground-material lookup reports Default for the seated player.
                Assert.Equal(FootStep.GroundMaterial.Default, typeof(FootStep).GetMethod("GetGroundMaterial", BindingFlags.Instance | BindingFlags.NonPublic)
                    .Invoke(s.Player.GetComponent<FootStep>(), new object[] { s.Player, Vector3.zero }));
            }
        }

        [Fact]
        public void PlacingAVehicle_DoesNotSwingTheSword()
        {
            using var s = new Session();
            s.Run("equip SwordIron");
            s.Spawn("HMMWV M998");
            Assert.NotNull(s.Vehicle());
            // The Mouse0 click that placed the vehicle must not start an attack.
            Assert.Null(Field(s.Player, "m_currentAttack"));
            // A later plain Mouse0 does start one, which shows the sword itself can still swing.
            s.Run("key Mouse0");
            Assert.NotNull(Field(s.Player, "m_currentAttack"));
        }
    }
}
