/*
 * Checks multiplayer sync in online Sessions by reading ZRoutedRpc's private m_functions table
 * with reflection. Tap wraps every registered handler to record the names of calls it handles.
 * FromPeer writes values into a ZPackage and invokes a handler as if peer 2 had sent it. Tests
 * then compare the recorded sequences, log lines and the objects named HumveeVehicle_ plus an
 * owner id. Tap wraps only the handlers present when it runs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HmmwvMod;
using UnityEngine;
using Xunit;

namespace CarVehicleMod.Tests
{
    /// <summary>Network sync under `--online` (the stand-in's ZRoutedRpc loops every call back to this machine).</summary>
    public class NetworkTests
    {
        /// <summary>
        /// Reads the private handler table by reflection. The cast fails if the field holds another
        /// dictionary type.
        /// </summary>
        private static Dictionary<string, Action<long, object[]>> Handlers() => (Dictionary<string, Action<long, object[]>>)typeof(ZRoutedRpc)
            .GetField("m_functions", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(ZRoutedRpc.instance);

        /// <summary>Records the name of each routed call once its handler has read it without error.</summary>
        private static List<string> Tap()
        {
            var calls = new List<string>();
            Dictionary<string, Action<long, object[]>> handlers = Handlers();
            // Copying the keys with ToList lets entries be replaced during the loop; writing while
            // enumerating Keys directly would throw.
            foreach (string name in handlers.Keys.ToList())
            {
                // Each pass captures its own original handler, so every wrapper calls the right
                // one.
                Action<long, object[]> handler = handlers[name];
                // The name is added only after the handler returns. A handler that throws leaves
                // no record.
                handlers[name] = (sender, args) => { handler(sender, args); calls.Add(name); };
            }
            // The list keeps filling as calls arrive; tests Clear it to start a new window of
            // calls.
            return calls;
        }

        /// <summary>A call that peer 2 sent, delivered to this machine's handler as the network does.</summary>
        private static void FromPeer(string name, params object[] values)
        {
            var pkg = new ZPackage();
            foreach (object v in values)
                switch (v) { case long l: pkg.Write(l); break; case int i: pkg.Write(i); break; case float f: pkg.Write(f); break; case bool b: pkg.Write(b); break; case string t: pkg.Write(t); break; }
            // The handler reads a new ZPackage built from the written bytes, as a received package
            // would be, with 2 as the sender id.
            Handlers()[name](2L, new object[] { new ZPackage(pkg.GetArray()) });
        }

        /// <summary>
        /// Returns null when no vehicle with that owner id exists.
        /// </summary>
        private static GameObject VehicleOf(long ownerId) => EngineLoop.FindAll("HumveeVehicle_" + ownerId).FirstOrDefault();

        private static IEnumerable<string> Collapsed(IEnumerable<string> calls) =>
            calls.Where(c => c != "Hmmwv_VehicleState").Aggregate(new List<string>(), (l, c) => { if (l.Count == 0 || l[l.Count - 1] != c) l.Add(c); return l; });

        [Fact]
        public void Online_SpawnStateSeatsTurretGunAndTrunk_GoThroughTheirHandlers()
        {
            using var s = new Session(online: true);
            Assert.Contains("Humvee multiplayer RPC registered.", s.Log);
            Assert.Contains("Humvee multiplayer: requested vehicle sync from peers.", s.Log);
            List<string> calls = Tap();

            s.Spawn("LAV-AD");
            s.Run("frames 60");
            // The first call routed after spawning is the spawn broadcast itself.
            Assert.Equal("Hmmwv_SpawnVehicle", calls[0]);
            Assert.Single(EngineLoop.RootObjects, g => g.name.StartsWith("HumveeVehicle_")); // its own spawn came back and was skipped
            Assert.InRange(calls.Count(c => c == "Hmmwv_VehicleState"), 17, 25);             // ~70 frames at 60 fps: every 50 ms (3 or 4 frames)

            calls.Clear();
            // Boards as gunner, aims and fires, then exits. It then opens the trunk from behind,
            // adds Wood and closes it with Escape.
            s.Run("at -1.85 0 3.9 90", "key E", "frames 10", "mouse 30 5", "frames 5", "key Mouse0", "frames 10", "key E", "frames 5",
                "at 0 0 2 0", "key E", "frames 3", "put Wood 5", "key Escape", "frames 5");
            Assert.Equal(new[] { "Hmmwv_SeatOccupy", "Hmmwv_Event", "Hmmwv_Turret", "Hmmwv_GunFire", "Hmmwv_Turret", "Hmmwv_ExitProtect",
                "Hmmwv_Event", "Hmmwv_SeatOccupy", "Hmmwv_TrunkSync" }, Collapsed(calls));
            Assert.Contains("Trunk sync sent owner=100100 stacks=1", s.Log);
        }

        [Fact]
        public void PeerJoining_GetsTheOwnedVehiclePushed_AndASyncRequest()
        {
            using var s = new Session(online: true);
            s.Spawn("HMMWV M998");
            List<string> calls = Tap();

            ZNet.instance.m_peers.Add(new ZNetPeer(3L, "Second"));
            s.Run("frames 100");

            Assert.Contains("Humvee multiplayer: peer count 1 → 2, pushing owned vehicles.", s.Log);
            Assert.Equal(new[] { "Hmmwv_SpawnVehicle", "Hmmwv_TrunkSync", "Hmmwv_SyncRequest" }, Collapsed(calls));
            Assert.Single(EngineLoop.RootObjects, g => g.name.StartsWith("HumveeVehicle_"));
        }

        [Fact]
        public void PeerVehicle_SpawnsFollowsItsStateHonksAndGoes_OwnVehicleKeepsItsAuthority()
        {
            using var s = new Session(online: true);
            GameObject own = s.Spawn("HMMWV M998");
            Vector3 ownAt = own.transform.position;

            // Peer 2 announces a humvee with id 200100 at x 10, z 10.
            FromPeer("Hmmwv_SpawnVehicle", 200100L, "humvee", 10f, 0f, 10f, 0f, 0f, 0f, 1f);
            s.Run("frames 2");
            GameObject peer = VehicleOf(200100L);
            Assert.Contains("Remote vehicle spawned netId=200100 def=humvee", s.Log);
            s.Run("at 0 0 2.5 0", "key E", "frames 2");
            ZNet.instance.SaveWorld(false);                      // with our trunk open: the peer's copy isn't sent
            Assert.Contains("Trunk sync sent owner=100100", s.Log);
            Assert.DoesNotContain("Trunk sync sent owner=200100", s.Log);
            s.Run("key Escape", "frames 2");

            foreach (long owner in new[] { 200100L, 100100L })
                FromPeer("Hmmwv_VehicleState", owner, 14f, 0f, 10f, 0f, 0f, 0f, 1f, 0f, 0f, 0f, 0f, 0f, 0f, true, false, true, 0f, false, false, false);
            s.Run("frames 2");
            Assert.Equal(new Vector3(14f, 0f, 10f), peer.transform.position);
            Assert.True(peer.GetComponent<Rigidbody>().isKinematic);
            Assert.Equal(ownAt, own.transform.position);

            FromPeer("Hmmwv_Event", 200100L, (int)HumveeNetEvent.Horn);
            // Reads the peer vehicle's private _hornSource by reflection to see the horn event
            // made it play.
            AudioSource horn = (AudioSource)typeof(HumveeHorn).GetField("_hornSource", BindingFlags.Instance | BindingFlags.NonPublic)
                .GetValue(peer.GetComponent<HumveeHorn>());
            Assert.True(horn.isPlaying);

            s.StandAt(peer, 0f, -1.6f);                          // the peer re-sends its spawn: its trunk is not dropped
            s.Run("key E", "frames 2", "put Wood 5", "key Escape", "frames 2");
            FromPeer("Hmmwv_SpawnVehicle", 200100L, "humvee", 14f, 0f, 10f, 0f, 0f, 0f, 1f);
            s.Run("frames 2");
            // No ItemDrop exists after the repeated spawn, so the Wood in the peer's trunk was not
            // spilled.
            Assert.Empty(UnityEngine.Object.FindObjectsOfType<ItemDrop>());

            // Hmmwv_RemoveVehicle is invoked directly with the raw id as its argument, not with a
            // package.
            Handlers()["Hmmwv_RemoveVehicle"](2L, new object[] { 200100L });
            s.Run("frames 1");
            Assert.Null(VehicleOf(200100L));
            Assert.NotNull(VehicleOf(100100L));
        }

        [Fact]
        public void PeerSeat_TakesTheDriverSeat_SoTheLocalPlayerGetsAPassengerSeat()
        {
            using var s = new Session(online: true);
            s.Spawn("HMMWV M998");
            // Seat index 0 of vehicle 100100 is reported occupied by player 2001, so boarding from
            // the driver's side gives a passenger seat.
            FromPeer("Hmmwv_SeatOccupy", 100100L, 0, 2001L, true);
            s.Run("at -1.2 0 4.1 90", "key E", "frames 2");
            Assert.DoesNotContain("[HUD] Driver", s.Log);
            Assert.Contains("[HUD] Passenger — [E] Exit", s.Log);
        }

        [Fact]
        public void PeerSeatedInOurVehicle_IsHiddenWithItsHealthBar_UntilItsReleaseComes()
        {
            using var s = new Session(online: true);
            s.Spawn("HMMWV M998");
            var go = new GameObject("Peer");
            go.AddComponent<Rigidbody>();
            Collider body = go.AddComponent<CapsuleCollider>();
            go.AddComponent<ZNetView>();
            // This player id matches the one in the seat messages below.
            go.AddComponent<Player>().m_playerID = 2001L;
            go.transform.position = new Vector3(2f, 0f, 0f);
            s.Run("frames 2");
            // The peer's health bar is an object named "EnemyHud " plus the peer's object name.
            GameObject healthBar = EngineLoop.FindAll("EnemyHud Peer").Single();
            Assert.True(healthBar.activeSelf);

            // Seat 1 taken by player 2001 hides that player's health bar and disables its
            // collider.
            FromPeer("Hmmwv_SeatOccupy", 100100L, 1, 2001L, true);
            s.Run("frames 2");
            Assert.False(healthBar.activeSelf);
            Assert.False(body.enabled);

            // The matching release message brings back both the health bar and the collider.
            FromPeer("Hmmwv_SeatOccupy", 100100L, 1, 2001L, false);
            s.Run("frames 2");
            Assert.True(healthBar.activeSelf);
            Assert.True(body.enabled);
        }

        [Fact]
        public void PeerMessages_ForAnUnknownVehicleOrAMissingPack_AskForSyncOrSayWhatIsMissing()
        {
            using var s = new Session(online: true);
            FromPeer("Hmmwv_VehicleState", 300100L, 1f, 0f, 1f, 0f, 0f, 0f, 1f, 0f, 0f, 0f, 0f, 0f, 0f, false, false, false, 0f, false, false, false);
            // State for a vehicle this machine does not know leads to a new sync request.
            Assert.Contains("Humvee multiplayer: state for unknown vehicle 300100, re-requesting sync.", s.Log);

            FromPeer("Hmmwv_SpawnVehicle", 400100L, "nosuchpack", 1f, 0f, 1f, 0f, 0f, 0f, 1f);
            Assert.Contains("Remote spawn FAILED netId=400100 def=nosuchpack", s.Log);
            // The HUD line names the missing pack, and no vehicle object is created for it.
            Assert.Contains("[HUD] Нет пака nosuchpack", s.Log);
            Assert.Null(VehicleOf(400100L));
        }
    }
}
