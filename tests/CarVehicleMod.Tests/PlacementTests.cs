/*
 * Checks vehicle placement by driving the plug-in through scripted Session commands. Each test
 * then reads back the placement bar on screen, the captured log and the scene's root objects. The
 * flow is the same in every test: F1 opens the garage, clicking Spawn brings up a ghost, mouse
 * moves aim it, and Mouse0 places it or is refused with a reason. Other tests cover Mouse1 and
 * Escape cancelling, and the per-type and 20-vehicle spawn limits.
 */
using System.Linq;
using HmmwvMod;
using UnityEngine;
using Xunit;

namespace CarVehicleMod.Tests
{
    public class PlacementTests
    {
        [Fact]
        public void Spawn_ShowsGhostReady_WheelTurnsIt_Mouse0PlacesTheVehicleThere()
        {
            using var s = new Session();
            // Pitching the look down 25° aims the ghost at level ground in reach; 30 frames give
            // the bar time to settle on READY.
            s.Run("key F1", "frames 2", "click Spawn", "mouse 0 -25", "frames 30");
            Assert.Contains("HMMWV M998 — READY", s.Screen());
            GameObject ghost = EngineLoop.FindAll("VehiclePlacementGhost").Single();
            Assert.NotNull(ghost.transform.Find("humvee_model"));

            // One scroll step turns the ghost. Its position is read before Mouse0 so the placed
            // vehicle can be compared with where the ghost stood.
            s.Run("scroll 1", "frames 2");
            Vector3 at = ghost.transform.position;
            s.Run("key Mouse0", "frames 5");

            GameObject v = s.Vehicle();
            // The first vehicle's name is the player ID times 100, so one player's vehicles get
            // their own block of numbers.
            Assert.Equal("HumveeVehicle_" + (s.Player.GetPlayerID() * 100), v.name);
            Assert.Equal(at.x, v.transform.position.x, 2);
            Assert.Equal(at.z, v.transform.position.z, 2);
            // From the starting yaw, the single scroll step above is expected to leave the vehicle
            // turned 15°.
            Assert.Equal(15f, v.transform.eulerAngles.y, 1);
            foreach (string c in new[] { "HumveeVehicleController", "HumveeSeating", "HumveeHeadlights", "HumveeEngineAudio", "HumveeTrunk", "HumveeHorn" })
                Assert.NotNull(v.GetComponent(c));
            Assert.Contains("HMMWV M998 spawned — [E] Enter, F1 garage, rear [E] Trunk", s.Screen());
            // A successful placement also removes the ghost, so only the vehicle remains.
            Assert.Empty(EngineLoop.FindAll("VehiclePlacementGhost"));
        }

        [Fact]
        public void PlacementBar_SaysWhyNot_Mouse0IsRefused_Mouse1AndEscapeCancel()
        {
            using var s = new Session();
            // A pitch of only 2.5° down puts the aim point far out, past placement reach.
            s.Run("key F1", "frames 2", "click Spawn", "mouse 0 -2.5", "frames 30");
            Assert.Contains("TOO FAR", s.Screen());
            // Mouse0 at an invalid spot is refused: the HUD message is logged and no vehicle
            // appears.
            s.Run("key Mouse0", "frames 2");
            Assert.Contains("[HUD] Too far", s.Log);
            Assert.Null(s.Vehicle());

            s.Run("mouse 0 -70", "frames 5"); // at the player's own feet
            Assert.Contains("SOMEONE IS IN THE WAY", s.Screen());
            s.Run("key Mouse1", "frames 2");
            Assert.Contains("[HUD] Spawn cancelled", s.Log);
            Assert.Empty(EngineLoop.FindAll("VehiclePlacementGhost"));

            // Escape straight after clicking Spawn must also drop the ghost without placing
            // anything.
            s.Run("key F1", "frames 2", "click Spawn", "frames 2", "key Escape", "frames 2");
            Assert.Empty(EngineLoop.FindAll("VehiclePlacementGhost"));
            Assert.Null(s.Vehicle());
        }

        [Fact]
        public void PlacementBar_SaysTooSteep_OnARocksSide_AndBlocked_OnTheGroundBesideIt()
        {
            using var s = new Session();
            var rock = new GameObject("Rock");
            rock.transform.position = new Vector3(0f, 1f, 6f);
            // The 2 m box centred at (0, 1, 6) spans z 5 to 7 and rises to y 2, in front of the
            // player's start.
            rock.AddComponent<BoxCollider>().size = new Vector3(2f, 2f, 2f);

            s.Run("key F1", "frames 2", "click Spawn", "mouse 0 -10", "frames 5");
            Assert.Contains("HMMWV M998 — TOO STEEP", s.Screen());  // the aim meets the rock's side
            s.Run("mouse 0 -15", "frames 5");                      // the ground short of it, under the footprint
            Assert.Contains("HMMWV M998 — SOMETHING IS IN THE WAY", s.Screen());
        }

        [Fact]
        public void SecondSpawnOfAType_IsRefused_OthersGetTheirOwnSlot_UpTo20()
        {
            using var s = new Session();
            s.Spawn("HMMWV M998");
            HumveeVehicleDef hmmwv = HumveeGarage.VehicleDefs.First(d => d.Id == "humvee");
            // Calling the spawner directly with the already spawned definition bypasses the garage
            // UI, and it is still refused.
            HumveeSpawner.Instance.SpawnFromGarage(s.Player, hmmwv, new Vector3(10f, 0f, 10f), Quaternion.identity);
            Assert.Contains("[HUD] HMMWV M998 already spawned — DESPAWN first", s.Log);

            s.Run("at 0 0 -20 0", "mouse 0 25", "frames 2"); // level the look again: Spawn looks down once more
            s.Spawn("LAV-AD");
            long player = s.Player.GetPlayerID();
            var names = EngineLoop.RootObjects.Where(g => g.name.StartsWith("HumveeVehicle_")).Select(g => g.name);
            // The second type takes the next slot, player × 100 + 1, after the first at player ×
            // 100.
            Assert.Equal(new[] { "HumveeVehicle_" + (player * 100), "HumveeVehicle_" + (player * 100 + 1) }, names);

            // The 2 real vehicles plus 18 registered fillers bring the count to the 20 cap without
            // spawning more vehicles.
            var fillers = Enumerable.Range(0, 18).Select(i => new GameObject("filler" + i)).ToList();
            fillers.ForEach(HumveeGarage.RegisterLocalSpawn);
            // The finally block unregisters the fillers even when an assertion fails, so they stop
            // counting toward the garage's total.
            try
            {
                s.Run("key F1", "frames 2");
                Assert.Contains("spawned 20/20", s.Screen());
                s.Run("key Escape", "frames 2");
                s.Spawn("MXT-MV");
                Assert.Contains("[HUD] Max 20 vehicles — DESPAWN one first.", s.Log);
            }
            finally { fillers.ForEach(HumveeGarage.UnregisterLocalSpawn); }
        }
    }
}
