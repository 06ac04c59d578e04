/*
 * Tests the vehicle trunk: opening it with E from behind the HMMWV, saving its contents to a
 * per-owner file in the session's saves folder, restoring them in a new Session over that folder,
 * dropping them on despawn, and telling E beside the vehicle (which seats the player) from E at
 * the rear. Helpers read the trunk inventory, build the save path from the controller's OwnerId
 * and read the Int32 stack count at the start of the file.
 */
using System;
using System.IO;
using System.Linq;
using HmmwvMod;
using UnityEngine;
using Xunit;

namespace CarVehicleMod.Tests
{
    public class TrunkTests
    {
        private static Inventory Trunk(GameObject v) => v.GetComponent<HumveeTrunk>().Container.GetInventory();

        /// <summary>
        /// The path lies inside the session folder, so a second Session opened on the same folder
        /// finds it.
        /// </summary>
        private static string SaveFile(Session s, GameObject v) => Path.Combine(s.Folder, "saves", "Midgard",
            $"trunk_{v.GetComponent<HumveeVehicleController>().OwnerId}.dat");

        /// <summary>Stack count written at the head of a trunk save.</summary>
        private static int SavedStacks(string file) => BitConverter.ToInt32(File.ReadAllBytes(file), 0);

        /// <summary>Stands the player one metre behind the trunk point, facing the vehicle.</summary>
        private static void AtRear(Session s, GameObject v)
        {
            Vector3 p = v.GetComponent<HumveeTrunk>().TrunkPoint.position - v.transform.forward;
            // Invariant formatting keeps '.' as the decimal separator in the command string
            // whatever the current culture.
            s.Run(FormattableString.Invariant($"at {p.x} 0 {p.z} {v.transform.eulerAngles.y}"));
        }

        [Fact]
        public void RearE_OpensTrunk_ItemsSavedOnClose_ComeBackNextSession_DespawnDropsThem()
        {
            string folder, file;
            using (var s = new Session())
            {
                GameObject v = s.Spawn("HMMWV M998");
                AtRear(s, v);
                s.Run("key E");
                Assert.True(InventoryGui.IsVisible());
                Assert.Equal("Vehicle Trunk", InventoryGui.instance.m_containerName.text);
                s.Run("put Wood 5", "key Escape");
                file = SaveFile(s, v);
                // Closing the GUI with Escape has already written the file: 5 Wood make one stack.
                Assert.Equal(1, SavedStacks(file));
                folder = s.Folder;
            }

            using (var s = new Session(folder: folder))
            {
                GameObject v = s.Spawn("HMMWV M998");
                // Spawning alone restores the trunk, with no GUI step.
                Assert.Equal(5, Trunk(v).CountItems("$item_wood"));
                Assert.Contains("[HUD] Trunk restored: 1 item stack(s).", s.Log);

                s.Run("key F1", "frames 2", "click Despawn", "frames 2");
                Assert.Contains("[HUD] HMMWV M998 despawned", s.Log);
                Assert.Null(s.Vehicle());
                // Single fails unless exactly one Wood drop exists; it carries all 5 and the save
                // file is gone.
                ItemDrop wood = UnityEngine.Object.FindObjectsOfType<ItemDrop>().Single(d => d.name == "Wood(Clone)");
                Assert.Equal(5, wood.m_itemData.m_stack);
                Assert.False(File.Exists(file));
            }
        }

        [Fact]
        public void EmptyTrunk_IsWrittenFromTheGui_ButWorldSaveKeepsThePreviousSave()
        {
            using var s = new Session();
            GameObject v = s.Spawn("HMMWV M998");
            AtRear(s, v);
            s.Run("key E", "put Wood 5", "key Escape");
            string file = SaveFile(s, v);

            Trunk(v).RemoveAll();
            ZNet.instance.SaveWorld(false);
            // A world save with an empty inventory leaves the old one-stack file and logs the
            // skip.
            Assert.Equal(1, SavedStacks(file));
            Assert.Contains("Trunk save skipped (empty inventory)", s.Log);

            s.Run("key E", "key Escape");
            // Closing the GUI writes even an empty trunk, so the count drops to 0.
            Assert.Equal(0, SavedStacks(file));
        }

        [Fact]
        public void E_BesideTheVehicle_TakesTheSeat_AndOutOfReach_OpensNothing()
        {
            using var s = new Session();
            GameObject v = s.Spawn("HMMWV M998");
            HumveeTrunk trunk = v.GetComponent<HumveeTrunk>();

            Vector3 side = v.transform.position + v.transform.right * 1f;
            s.Run(FormattableString.Invariant($"at {side.x} 0 {side.z}"));
            // One metre right of the origin still counts as near the trunk, yet E takes the seat
            // instead of opening the GUI.
            Assert.True(trunk.IsNearTrunkZone(s.Player));
            s.Run("key E", "frames 2");
            Assert.False(InventoryGui.IsVisible());
            Assert.True(HumveeSeating.IsLocalPlayerSeatedNow());
            // A second E, so the player is not seated before moving away.
            s.Run("key E", "frames 2");

            // Four metres behind the trunk point: E neither opens the trunk nor seats the player.
            Vector3 far = trunk.TrunkPoint.position - v.transform.forward * 4f;
            s.Run(FormattableString.Invariant($"at {far.x} 0 {far.z} {v.transform.eulerAngles.y}"), "key E", "frames 2");
            Assert.False(InventoryGui.IsVisible());
            Assert.False(HumveeSeating.IsLocalPlayerSeatedNow());
        }
    }
}
