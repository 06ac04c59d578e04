/*
 * Runs two Sessions on the same folder to check that a quit writes the trunk file and that the
 * next start reads it back. A logout while seated must leave the player's physics and components
 * as they were before boarding. Seat state is read through HumveeSeating's static queries, and
 * Harmony's global patch list is searched for the plugin's GUID.
 */
using System.IO;
using System.Linq;
using HarmonyLib;
using HmmwvMod;
using UnityEngine;
using Xunit;

namespace CarVehicleMod.Tests
{
    /// <summary>Log-out and quit release the seats, save the trunks, remove the vehicles and unpatch Harmony.</summary>
    public class LogoutTests
    {
        /// <summary>
        /// The trunk save path is saves, then the host's world name, then trunk_100100.dat. The
        /// same id shows up as the vehicle owner in the network tests.
        /// </summary>
        private static string TrunkFile(Session s) => Path.Combine(s.Folder, "saves", CarVehicleMod.Example.Host.WorldName, "trunk_100100.dat");

        [Fact]
        public void Quit_WithTheTrunkOpen_SavesIt_AndUnpatchesHarmony()
        {
            using var s = new Session();
            s.Spawn("HMMWV M998");
            // Stands 2.5 m along the z axis, presses E to open the trunk and puts 7 Wood into it.
            s.Run("at 0 0 2.5 0", "key E", "frames 2", "put Wood 7", "frames 2");
            Assert.True(InventoryGui.IsVisible());
            // The size before is 0 if no file exists yet, so any growth after quitting proves the
            // trunk was written.
            long before = File.Exists(TrunkFile(s)) ? new FileInfo(TrunkFile(s)).Length : 0;

            s.Run("quit");
            Assert.True(new FileInfo(TrunkFile(s)).Length > before);
            Assert.Contains("Trunk saved 1 stack(s)", s.Log);
            // No patched method may still list the plugin's GUID among its Harmony owners.
            Assert.DoesNotContain(Harmony.GetAllPatchedMethods(), m => Harmony.GetPatchInfo(m).Owners.Contains(Plugin.PluginGuid));

            // The second Session reuses the first one's folder, so it finds the saved trunk.
            using var next = new Session(folder: s.Folder);
            next.Run("mouse 30 0");
            // A 30 unit mouse move turns the player to yaw 30, which shows the trunk left open did
            // not lock mouse look.
            Assert.Equal(30f, next.Player.transform.eulerAngles.y, 2);   // the trunk left open doesn't hold mouse look
            next.Spawn("HMMWV M998");
            Assert.Contains("Trunk loaded 1/1 stack(s) from save.", next.Log);
        }

        [Fact]
        public void Logout_WhileSeated_ReleasesTheSeat_AndRemovesTheVehicles()
        {
            using var s = new Session(online: true);
            s.Spawn("HMMWV M998");
            s.Run("at -1.2 0 4.1 90", "key E", "frames 2");
            Player p = s.Player;
            // The player stands at the driver's side facing yaw 90 and boards with E before
            // logging out.
            Assert.True(HumveeSeating.IsCharacterSeated(p));

            s.Run("logout");
            Assert.Null(s.Vehicle());
            Assert.False(HumveeSeating.IsCharacterSeated(p));
            Assert.False(HumveeSeating.HasAnyoneSeated());
            Assert.False(HumveeSeating.BlockDetach);
            // The seat release gives the player a non-kinematic rigidbody, an enabled collider and
            // enabled footsteps again.
            Assert.False(p.GetComponent<Rigidbody>().isKinematic);
            Assert.True(p.GetComponent<Collider>().enabled);
            Assert.True(p.GetComponent<FootStep>().enabled);
        }
    }
}
