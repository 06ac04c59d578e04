/*
 * Checks rebinding the LAV-AD gunner's smoke key from the on-screen SMOKE button. A click puts it
 * into a waiting state, and the next keyboard key is stored in the session's cfg. Mouse buttons do
 * not bind, Escape cancels, and no smoke fires while it waits.
 */
using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;

namespace CarVehicleMod.Tests
{
    public class SmokeKeyTests
    {
        private static void Gunner(Session s)
        {
            // This board point beside the LAV-AD takes the gunner seat, which has the smoke
            // launcher.
            s.Board(s.Spawn("LAV-AD"), -1.85f, 0.02f);
        }

        private static string Cfg(Session s) => File.ReadAllText(Path.Combine(s.Folder, "config", "com.example.carvehiclemod.cfg"));

        private static int Canisters() => EngineLoop.FindAll("gun_fx_smoke_canister").Count();

        [Fact]
        public void ClickSmoke_PressKey_StoresItInTheCfg_AndTheNewKeyFires()
        {
            using var s = new Session();
            Gunner(s);
            s.Run("click SMOKE", "frames 1");
            Assert.Contains("SMOKE  press key", s.Screen());

            s.Run("key K", "frames 1");
            Assert.Contains("SmokeKey = K", Cfg(s));
            Assert.Contains("[K] grenade  click=bind", s.Screen());

            s.Run("key J", "frames 1");
            // The old key J no longer fires, while the new key K launches a pair of canisters.
            Assert.Equal(0, Canisters());
            s.Run("key K", "frames 1");
            Assert.Equal(2, Canisters());
        }

        [Fact]
        public void Rebind_EscapeCancels_MouseButtonsDontBind_NoSmokeWhileWaiting()
        {
            using var s = new Session();
            Gunner(s);
            // Mouse1 is ignored while waiting, so the prompt still asks for a key.
            s.Run("click SMOKE", "frames 1", "key Mouse1", "frames 1");
            Assert.Contains("SMOKE  press key", s.Screen());

            s.Run("key Escape", "frames 1");
            Assert.Contains("[J] grenade  click=bind", s.Screen());
            Assert.Contains("SmokeKey = J", Cfg(s));

            // J pressed while waiting leaves J bound and throws no canister.
            s.Run("click SMOKE", "frames 1", "key J", "frames 1");
            Assert.Equal(0, Canisters());
            Assert.Contains("[J] grenade  click=bind", s.Screen());
        }
    }
}
