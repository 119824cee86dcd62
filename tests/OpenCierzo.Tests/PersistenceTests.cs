/*
 * Tests that a joined town's saved outdoor items, saved gate state and fallen items are held back
 * and then restored. Each test builds a scene named Plugin.City, applies an EnvironmentSave from
 * Saved, starts the restore with BeginRestore and drives frames through Poll until PollRestore
 * reports completion. WorldPersistence keeps its state in statics, so Stage.Dispose ends the
 * session between tests. Dispose here also removes the quest event that one test adds.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using UnityEngine;
using Xunit;

namespace OpenCierzo.Tests
{
    public class PersistenceTests : Stage
    {
        /// <summary>
        /// A fixed world point used as an outdoor spot; the first test expects OutdoorA to come
        /// back at exactly this position.
        /// </summary>
        internal static readonly Vector3 Outside = new Vector3(1500, 0, 1660);

        /// <summary>
        /// Builds an item save record as XML text. The position is formatted with the invariant
        /// culture so the decimal separator does not depend on the machine's locale; Outside
        /// becomes "(1500, 0, 1660)". Loose items keep the default hierarchy, while the first test
        /// passes "1TownChest;" and expects the item to end up parented under TownChest.
        /// </summary>
        internal static BasicSaveData ItemRecord(string uid, Vector3 p, string hierarchy = "0") =>
            new BasicSaveData(uid, "<Item><ID>4100000</ID><Hierarchy>" + hierarchy + "</Hierarchy><Position>" +
                string.Format(CultureInfo.InvariantCulture, "({0}, {1}, {2})", p.x, p.y, p.z) + "</Position></Item>");

        /// <summary>
        /// Builds a gate object with a LOD0 child renderer that has four material slots, writes
        /// GateFiles for it under Application.dataPath, and wraps its transform in a HingedGate.
        /// </summary>
        internal static HingedGate Gate(Vector3 position)
        {
            var gate = Node("mdl_env_buildingWoodWallGateA", null, position);
            var model = With<MeshRenderer>("mdl_env_buildingWoodWallGateA_LOD0", gate.transform);
            model.sharedMaterials = Enumerable.Range(0, 4).Select(i => new Material((Shader)null)).ToArray();
            GateFiles.Write(Application.dataPath, gate.transform);
            return new HingedGate(gate.transform);
        }

        // The host's save of the joined town: two outdoor items, the region clock and the gate.
        static EnvironmentSave Saved(string gate) => new EnvironmentSave
        {
            AreaName = Plugin.City, GameTime = 10,
            ItemList = new List<BasicSaveData> { ItemRecord("OutdoorA", Outside), ItemRecord("OutdoorB", Outside + Vector3.forward) },
            InteractionActivatorList = new List<BasicSaveData> { new BasicSaveData(RegionReset.Record, "10"), new BasicSaveData(WorldPersistence.GateRecord, gate) },
        };

        /// <summary>
        /// Advances the engine by step seconds up to frames times and returns true on the first
        /// frame PollRestore reports done, or false if it never does. For example, Poll(.5f, 7)
        /// covers 3.5 seconds.
        /// </summary>
        static bool Poll(float step, int frames)
        {
            for (int i = 0; i < frames; i++) { Engine.Step(step); if (WorldPersistence.PollRestore(World.Player)) return true; }
            return false;
        }

        /// <summary>
        /// The gate test adds FirstDeparture, so it is removed here before the base cleanup;
        /// otherwise later tests would run with the gate permission already granted.
        /// </summary>
        public override void Dispose() { QuestEventManager.Instance.RemoveEvent(GatePermission.FirstDeparture); base.Dispose(); }

        [Fact]
        public void SavedOutdoorItemsAreDeferredAndRestoredWithoutRetries()
        {
            World.InstallGuards();
            NewScene(Plugin.City);
            EnvironmentConditions.GameTime = 10;
            var save = Saved("closed");
            // An item placed outside but stored in a town chest is deferred too.
            save.ItemList.Add(ItemRecord("TownChest", Vector3.zero));
            // Placed at Outside but stored inside TownChest, which sits at the origin, so only its
            // hierarchy links it to the chest.
            save.ItemList.Add(ItemRecord("OutdoorC", Outside, "1TownChest;"));
            // ApplyData succeeds and keeps all four records in the list, yet the outdoor items are
            // not spawned until the restore runs.
            Assert.True(save.ApplyData(0));
            Assert.Equal(4, save.ItemList.Count);
            Assert.Null(ItemManager.Instance.GetItem("OutdoorA"));
            Assert.Null(ItemManager.Instance.GetItem("OutdoorC"));
            Assert.True(WorldPersistence.Waiting);
            // Saving stays blocked while the restore is pending.
            Assert.False(WorldPersistence.AllowSave());
            // Marks the log length so that only lines written after this point are searched for
            // retries.
            int before = World.Log.Count;
            WorldPersistence.BeginRestore(World.Player, Gate(Vector3.zero));
            // Twenty steps of 0.1 s is 2 seconds, which is under the four-second retry point, so
            // every item must arrive on the first submission.
            Assert.True(Poll(.1f, 20));
            Assert.Equal(Outside, ItemManager.Instance.GetItem("OutdoorA").transform.position);
            Assert.NotNull(ItemManager.Instance.GetItem("OutdoorB"));
            Assert.Equal(ItemManager.Instance.GetItem("TownChest").transform, ItemManager.Instance.GetItem("OutdoorC").transform.parent);
            Assert.DoesNotContain(World.Log.Skip(before), l => l.StartsWith("Recovery retry"));
            Assert.True(WorldPersistence.Ready);
            Assert.True(WorldPersistence.AllowSave());
        }

        [Fact]
        public void AMissingItemIsSubmittedAgainAtFourSeconds()
        {
            World.InstallGuards();
            NewScene(Plugin.City);
            EnvironmentConditions.GameTime = 10;
            Saved("closed").ApplyData(0);
            WorldPersistence.BeginRestore(World.Player, Gate(Vector3.zero));
            // Destroying OutdoorB right after the restore begins leaves exactly one item missing.
            UnityEngine.Object.DestroyImmediate(ItemManager.Instance.GetItem("OutdoorB").gameObject);
            float start = Time.realtimeSinceStartup; int before = World.Log.Count;
            // Seven steps of 0.5 s reach 3.5 s, so the restore must not finish and must not retry
            // yet.
            Assert.False(Poll(.5f, 7));
            Assert.DoesNotContain(World.Log.Skip(before), l => l.StartsWith("Recovery retry"));
            // Up to ten more half-second steps must complete the restore, with a retry logged for
            // the one missing item.
            Assert.True(Poll(.5f, 10));
            Assert.Contains(World.Log.Skip(before), l => l.StartsWith("Recovery retry for 1 missing"));
            Assert.True(Time.realtimeSinceStartup - start >= 4f);
            Assert.NotNull(ItemManager.Instance.GetItem("OutdoorB"));
        }

        [Fact]
        public void AGateSavedOpenOpensOnlyWithThePermission()
        {
            World.InstallGuards();
            NewScene(Plugin.City);
            EnvironmentConditions.GameTime = 10;
            Saved("open").ApplyData(0);
            var gate = Gate(Vector3.zero);
            WorldPersistence.BeginRestore(World.Player, gate);
            Assert.False(gate.IsOpen);
            // Ending the session lets the same gate be restored again from a fresh save in the
            // second half of the test.
            WorldPersistence.EndSession();

            QuestEventManager.Instance.AddEvent(GatePermission.FirstDeparture);
            Saved("open").ApplyData(0);
            WorldPersistence.BeginRestore(World.Player, gate);
            Assert.True(gate.IsOpen);
        }

        [Fact]
        public void AFallenItemComesBackUnderItsUIDBeforeSavingResumes()
        {
            World.InstallGuards();
            NewScene(Plugin.City);
            // A 100 by 100 box whose top face lies at y = 0.
            var ground = With<BoxCollider>("Ground", null, new Vector3(0, -.5f, 0)); ground.size = new Vector3(100, 1, 100);
            var recovery = World.Get<DroppedItemRecovery>("droppedItems");
            // Sets the plug-in's private ready flag so that recovery runs; the finally block
            // resets it and clears the recovery.
            World.Use("ready", true);
            try
            {
                var item = new GameObject("Lantern").AddComponent<Item>(); item.UID = "Lantern1"; item.ItemID = 5100000;
                var pick = new GameObject("Stone").AddComponent<Item>(); pick.UID = "Stone1";
                // One frame with the items in place before either one falls.
                Engine.Step();
                // Drops the lantern 150 units below the ground.
                item.transform.position = new Vector3(3, -150, 4);
                Engine.Step(); Engine.Step();
                Assert.False(World.Plugin.ItemsSafeToSave);
                Assert.Null(ItemManager.Instance.GetItem("Lantern1"));
                // Up to five ticks, each followed by a frame, stopping as soon as saving is
                // allowed again.
                for (int i = 0; i < 5 && !World.Plugin.ItemsSafeToSave; i++) { recovery.Tick(World.Plugin.SetStatus); Engine.Step(); }
                Assert.True(World.Plugin.ItemsSafeToSave);
                var back = ItemManager.Instance.GetItem("Lantern1");
                // The x and z values are kept, and the item is expected to sit 0.2 above the
                // ground's top face.
                Assert.Equal(new Vector3(3, .2f, 4), back.transform.position);

                // A fallen item that is picked up before it is back stops blocking.
                pick.transform.position = new Vector3(0, -150, 0);
                Engine.Step(); Engine.Step();
                Assert.False(World.Plugin.ItemsSafeToSave);
                recovery.Tick(World.Plugin.SetStatus);
                // After one tick, moving the stone into a container is enough to clear the block
                // without waiting for its recovery.
                ItemManager.Instance.GetItem("Stone1").ChangeParentContainer(null);
                Assert.True(World.Plugin.ItemsSafeToSave);
            }
            finally { World.Use("ready", false); recovery.Clear(); }
        }
    }
}
