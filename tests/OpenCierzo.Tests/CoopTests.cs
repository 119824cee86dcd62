/*
 * Tests co-op messaging with the test itself acting as the remote peer on PhotonNetwork. On the
 * guest side, GuestRequest joins a room and reads the one outgoing request, and SendAsHost answers
 * it with the snapshot JSON in chunks tagged with the guest's nonce. On the host side, a remote
 * request must be answered with chunks sent only to the requester. A gate toggle must be honoured
 * only from the player who owns the character, and outdoor items must be held back until the guest
 * reports its world ready with the host's epoch. Dispose resets the session, leaves the room and
 * clears the gate.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

namespace OpenCierzo.Tests
{
    /// <summary>The test plays the other peer on the stand-in network.</summary>
    public class CoopTests : Stage
    {
        /// <summary>
        /// These event codes must match the ones CoopSession sends and handles; Sent filters the
        /// outgoing queue by them.
        /// </summary>
        const byte Request = 171, Chunk = 172, WorldReady = 173, Gate = 174, Toggling = 175;
        static CoopSession Coop => World.Get<CoopSession>("coop");
        static NetworkEvent[] Sent(byte code) => PhotonNetwork.Outbox.Where(e => e.Code == code).ToArray();

        public override void Dispose()
        {
            Coop.Reset(); PhotonNetwork.LeaveRoom(); World.Use<HingedGate>("physicalGate", null);
            base.Dispose();
        }

        /// <summary>
        /// Builds a snapshot with the fixed epoch "host-epoch" and the view map split into parallel
        /// key and ID arrays. It also adds a given number of outdoor item records spaced 1 m apart
        /// along x, so the JSON grows with the item count.
        /// </summary>
        static CoopSnapshot Snapshot(string version, Dictionary<string, int> map, int items)
        {
            return new CoopSnapshot
            {
                version = version, epoch = "host-epoch", viewKeys = map.Keys.ToArray(), viewIDs = map.Values.ToArray(),
                items = Enumerable.Range(0, items).Select(i => CoopRow.From(PersistenceTests.ItemRecord("Outdoor" + i, PersistenceTests.Outside + Vector3.right * i))).ToArray(),
                actors = new CoopActor[0], activators = new CoopRow[0], drops = new CoopRow[0], souls = new string[0],
            };
        }

        // The host's side: the snapshot as JSON in chunks, answering the guest's nonce.
        static int SendAsHost(CoopSnapshot snapshot, string nonce)
        {
            var text = JsonUtility.ToJson(snapshot);
            // Ceiling division: a text one character longer than two chunks needs 3.
            int count = (text.Length + CoopTransfer.ChunkChars - 1) / CoopTransfer.ChunkChars;
            // Every chunk carries the nonce, epoch, index, total count and its slice of text; only
            // the last slice can be shorter than ChunkChars.
            for (int i = 0; i < count; i++)
                PhotonNetwork.SendFromRemote(1, Chunk, new object[] { nonce, snapshot.epoch, i, count, text.Substring(i * CoopTransfer.ChunkChars, System.Math.Min(CoopTransfer.ChunkChars, text.Length - i * CoopTransfer.ChunkChars)) });
            Engine.Step();
            return count;
        }

        static string GuestRequest()
        {
            PhotonNetwork.EnterRoom(2, 1);
            Engine.Step();
            // Joining must produce exactly one request, addressed to the master client.
            var request = Sent(Request).Single();
            Assert.Equal(ReceiverGroup.MasterClient, request.Receivers);
            Assert.Equal(CoopSession.Version, ((object[])request.Content)[0]);
            // The second element is the nonce, which the host's chunks must echo back.
            return (string)((object[])request.Content)[1];
        }

        [Fact]
        public void AGuestWaitsForTheHostsWorldAndTakesItsNetworkMap()
        {
            World.Start();
            var city = NewScene(Plugin.City);
            var region = NewScene("ChersoneseNewTerrain");
            // The chest lives in the region scene with view ID 3; the map in the snapshot should
            // change it to 42.
            var chest = With<PhotonView>("Chest", Node("Interactions").transform); chest.viewID = 3;
            SceneManager.SetActiveScene(city);
            string nonce = GuestRequest();
            // Before any chunk arrives, the snapshot must not count as ready.
            Assert.False(Coop.SnapshotReady);
            var map = new Dictionary<string, int> { ["ChersoneseNewTerrain/Interactions/Chest#0"] = 42 };
            // 400 items make the JSON long enough to need more than one chunk, so reassembly is
            // exercised.
            Assert.True(SendAsHost(Snapshot("1.2.0", map, 400), nonce) > 1);
            Assert.True(Coop.SnapshotReady);

            Coop.PrepareGuest();
            World.Get<SceneNetworkViews>("networkViews").Prepare(city, region, s => { });
            // The region path key "ChersoneseNewTerrain/Interactions/Chest#0" has been resolved to
            // the chest and its ID applied.
            Assert.Equal(42, chest.viewID);
        }

        [Fact]
        public void ASnapshotOfAnotherVersionIsRefused()
        {
            World.Start();
            NewScene(Plugin.City);
            string nonce = GuestRequest();
            // "1.1.0" differs from the session version, which the host test below reads as
            // "1.2.0".
            SendAsHost(Snapshot("1.1.0", new Dictionary<string, int>(), 1), nonce);
            Assert.False(Coop.SnapshotReady);
            Assert.Contains("refused", World.Log.Last());
        }

        [Fact]
        public void TheHostAnswersWithItsWorldAndDecidesTheGate()
        {
            World.InstallGuards();
            NewScene(Plugin.City);
            PhotonNetwork.EnterRoom(1, 1, 2);
            World.Use("ready", true);
            var gate = PersistenceTests.Gate(Vector3.zero);
            World.Use("physicalGate", gate);
            PhotonNetwork.SendFromRemote(2, Request, new object[] { CoopSession.Version, "guest-nonce" });
            Engine.Step(); Engine.Step();
            var chunks = Sent(Chunk);
            Assert.NotEmpty(chunks);
            // Every chunk goes only to actor 2, the guest that sent the request.
            Assert.All(chunks, c => Assert.Equal(new[] { 2 }, c.Targets));
            var transfer = new CoopTransfer(); string json = null;
            // Add returns null until the last missing chunk arrives; the ?? keeps the first
            // complete result.
            foreach (var c in chunks) { var d = (object[])c.Content; json = transfer.Add("guest-nonce", (string)d[0], (string)d[1], (int)d[2], (int)d[3], (string)d[4]) ?? json; }
            var snapshot = JsonUtility.FromJson<CoopSnapshot>(json);
            Assert.Equal("1.2.0", snapshot.version);
            snapshot.Map();

            // The guest's own living character near the gate asks to open it.
            var guest = new GameObject("Guest"); guest.SetActive(false);
            guest.AddComponent<CharacterStats>(); guest.AddComponent<PhotonView>().ownerId = 2;
            var character = guest.AddComponent<Character>(); character.SetUID("GuestPlayer");
            character.OwnerPlayerSys = guest.AddComponent<PlayerSystem>();
            guest.SetActive(true);
            PhotonNetwork.SendFromRemote(2, Toggling, new object[] { "GuestPlayer" });
            Engine.Step();
            Assert.True(gate.IsOpen);
            // Opening the gate must also broadcast the gate state, with true as its first value.
            Assert.Equal(true, ((object[])Sent(Gate).Last().Content)[0]);

            // Another player's request for that character changes nothing.
            PhotonNetwork.SendFromRemote(3, Toggling, new object[] { "GuestPlayer" });
            Engine.Step();
            Assert.True(gate.IsOpen);
        }

        [Fact]
        public void DeferredItemsReachAGuestOnlyOnceItsWorldIsReady()
        {
            World.InstallGuards();
            NewScene(Plugin.City);
            PhotonNetwork.EnterRoom(1, 1, 2);
            World.Use("ready", true);
            var outdoor = new GameObject("Outdoor").AddComponent<Item>(); outdoor.UID = "OutdoorLoot"; outdoor.transform.position = PersistenceTests.Outside;
            var town = new GameObject("Town").AddComponent<Item>(); town.UID = "TownLoot";
            PhotonNetwork.SendFromRemote(2, Request, new object[] { CoopSession.Version, "guest-nonce" });
            Engine.Step(); Engine.Step();
            // The epoch is read from the host's own chunks, because WorldReady must echo it.
            string epoch = (string)((object[])Sent(Chunk).First().Content)[1];
            Plugin.Armed = true;

            ItemManager.Instance.SyncItemsToPlayer(2);
            // The first sync holds the town item and leaves out the one placed outdoors; item UIDs
            // appear wrapped in pipes.
            var first = (string)((object[])Sent(ItemManager.SyncEvent).Single().Content)[0];
            Assert.Contains("|TownLoot|", first);
            Assert.DoesNotContain("|OutdoorLoot|", first);

            PhotonNetwork.SendFromRemote(2, WorldReady, new object[] { epoch });
            Engine.Step();
            Assert.True(Coop.PeerReady(2));
            // Once the guest reports ready, a later sync includes the held-back outdoor item.
            Assert.Contains("|OutdoorLoot|", (string)((object[])Sent(ItemManager.SyncEvent).Last().Content)[0]);
        }
    }
}
