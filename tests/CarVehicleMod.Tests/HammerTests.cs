/*
 * Tests dismantling a spawned vehicle by pressing E with the hammer equipped while looking at the
 * hull. The HUD prompt shows, the vehicle disappears and its trunk contents stay in the world as a
 * ground drop. The second test keeps the vehicle in place with a different tool, with another
 * Player's input, and with the look turned away.
 */
using System.IO;
using System.Linq;
using HmmwvMod;
using UnityEngine;
using Xunit;

namespace CarVehicleMod.Tests
{
    public class HammerTests
    {
        // Session.Spawn leaves the player where it stood, the vehicle 4 m ahead, looking 25° down;
        // `mouse 0 5` raises the look onto the hull.
        [Fact]
        public void HammerE_AtTheVehicle_DismantlesIt_TrunkItemsLeftOnTheGround()
        {
            using var s = new Session();
            GameObject v = s.Spawn("HMMWV M998");
            // Five Wood go into the trunk, so the drop left after dismantling can be checked for
            // the whole stack.
            v.GetComponent<HumveeTrunk>().Container.GetInventory().AddItem("Wood", 5, 1, 0, 0L, "");

            s.Run("equip Hammer", "mouse 0 5", "frames 2");
            Assert.Contains("Hammer — [E] Dismantle", s.Screen());
            s.Run("key E", "frames 2");

            Assert.Null(s.Vehicle());
            Assert.Contains("Vehicle dismantled with hammer.", s.Log);
            ItemDrop wood = Object.FindObjectsOfType<ItemDrop>().Single(d => d.name == "Wood(Clone)");
            // The full stack of 5 survives as a single ItemDrop.
            Assert.Equal(5, wood.m_itemData.m_stack);
        }

        [Fact]
        public void OtherTool_AnotherCharactersSwing_OrLookingAway_DismantleNothing()
        {
            using var s = new Session();
            GameObject v = s.Spawn("HMMWV M998");

            s.Run("equip SwordIron", "mouse 0 5", "frames 2");
            Assert.DoesNotContain("Dismantle", s.Screen());
            s.Run("key E", "frames 2");
            Assert.NotNull(s.Vehicle());

            s.Run("equip Hammer", "mouse 0 5", "frames 2");       // facing it, hammer in hand: another character's swing is not ours
            // A second Player gets control input with a swing while the local player faces the
            // hull. That swing must not dismantle anything.
            new GameObject("Other").AddComponent<Player>().SetControls(Vector3.zero, true, true, false, false, false, false, false, false, false, false, false);
            s.Run("frames 2");
            Assert.NotNull(s.Vehicle());

            // Moves to the origin facing yaw 180, away from the vehicle, so neither the prompt nor
            // E applies.
            s.Run("at 0 0 0 180", "frames 2");
            Assert.DoesNotContain("Dismantle", s.Screen());
            s.Run("key E", "frames 2");
            Assert.NotNull(s.Vehicle());
            Assert.DoesNotContain("dismantled", s.Log);
        }
    }
}
