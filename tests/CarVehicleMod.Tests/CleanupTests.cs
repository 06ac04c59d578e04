/*
 * Tests the F3 cleanup through a Session. Items are dropped with script commands or built directly
 * as ItemDrop objects. The test presses F3 and advances frames, then reads the HUD log and the
 * sorted names of every ItemDrop still in the scene. Each "drop" command leaves one ItemDrop, as
 * the exact name arrays show.
 */
using System.Linq;
using UnityEngine;
using Xunit;

namespace CarVehicleMod.Tests
{
    public class CleanupTests
    {
        /// <summary>A dropped item that is not in the example's ObjectDB (e.g. a Greydwarf's loot), named as the game names drops.</summary>
        private static GameObject Loot(string prefab, Transform parent = null)
        {
            // The "(Clone)" suffix makes the name match drops made by "drop" commands, so Drops()
            // can compare both kinds the same way.
            var go = new GameObject(prefab + "(Clone)");
            go.transform.SetParent(parent, false);
            go.AddComponent<ItemDrop>();
            return go;
        }

        /// <summary>
        /// Sorting by name lets the assertions compare against fixed arrays whatever order the
        /// scene returns the objects in.
        /// </summary>
        private static string[] Drops() => Object.FindObjectsOfType<ItemDrop>().Select(d => d.name).OrderBy(n => n).ToArray();

        [Fact]
        public void F3_RemovesWoodStoneBerriesAndGreydwarfLoot_KeepsOtherItems_ReportsCount()
        {
            using var s = new Session();
            s.Run("drop Wood 3", "drop Stone 2", "drop Raspberry 4", "drop Coins 10", "drop SwordIron 1");
            Loot("GreydwarfEye");

            // The second F3 comes one frame after the first, while the first run has not finished,
            // so it must be refused with the "still running" line.
            s.Run("key F3", "frames 1", "key F3");
            Assert.Contains("[HUD] F3 CLEAN: still running — wait a moment", s.Log);
            s.Run("frames 10");

            // Four of the six drops go: Wood, Stone, Raspberry and the GreydwarfEye loot. Coins
            // and SwordIron stay.
            Assert.Contains("[HUD] F3 CLEAN: removed 4 |", s.Log);
            Assert.Equal(new[] { "Coins(Clone)", "SwordIron(Clone)" }, Drops());
        }

        [Fact]
        public void F3_SparesOtherTrophies_AndDropsHeldByAContainer_SaysNothingMatching()
        {
            using var s = new Session();
            Loot("TrophyDeer");
            // Wood is a matching name, but this drop sits under an object carrying a Container, so
            // the cleanup must keep it.
            Loot("Wood", new GameObject("Chest").AddComponent<Container>().transform);

            s.Run("key F3", "frames 10");

            // With nothing removable, the HUD reports "nothing matching" instead of a count.
            Assert.Contains("[HUD] F3 CLEAN: nothing matching", s.Log);
            Assert.Equal(new[] { "TrophyDeer(Clone)", "Wood(Clone)" }, Drops());
        }
    }
}
