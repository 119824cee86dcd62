/*
 * Builds a joined world, made of a town scene holding the camping and defeat managers plus an
 * outdoor region whose squads, spawn points and event holders are captured, shut down and
 * activated into the town. The tests then check the import, the switching of event holders, and a
 * save and load round trip. Build drives the same call order on every use. The static state it
 * touches (World registrations, ActorEvents, CampingNotice) is reset in Dispose, so tests do not
 * see each other's world.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;
using Xunit;

namespace OpenCierzo.Tests
{
    public class ActorWorldTests : Stage
    {
        /// <summary>
        /// Tears down the static event state and queued notices and registers a fresh, empty
        /// WorldActors before the base teardown, so a following test starts without this test's
        /// actors.
        /// </summary>
        public override void Dispose()
        {
            ActorEvents.Dispose(); CampingNotice.Clear();
            World.Use("actors", new WorldActors());
            base.Dispose();
        }

        /// <summary>
        /// Creates a bandit under the given squad at the squad's position, with a Pouch child
        /// holding its item container; its UID is the name prefixed with Outdoor_, which is how the
        /// tests later look characters up.
        /// </summary>
        internal static Character Actor(string name, Transform squad)
        {
            var go = Node(name, squad, squad.position);
            go.AddComponent<CharacterStats>();
            go.AddComponent<CharacterInventory>();
            Node("Pouch", go.transform).AddComponent<ItemContainer>();
            go.AddComponent<StartingEquipment>();
            go.AddComponent<AISquadMember>();
            go.AddComponent<CharacterAI>();
            var c = go.AddComponent<Character>(); c.SetUID("Outdoor_" + name);
            return c;
        }

        /// <summary>
        /// Handles to one built world for the tests to inspect; Log gathers every message that
        /// Activate and Complete report.
        /// </summary>
        internal sealed class ActorWorld
        {
            internal UnityEngine.SceneManagement.Scene City, Region;
            internal WorldActors Actors;
            internal AISquadManager Manager;
            internal CampingEventManager CampingManager;
            internal DefeatScenariosManager DefeatManager;
            internal CampingEventHolder TownCamping, OutdoorCamping;
            internal DefeatScenariosContainer OutdoorDefeat;
            internal DefeatScenario Defeat;
            internal CampingEvent Ambush;
            internal readonly List<string> Log = new List<string>();
        }

        // The town's event managers and the region's 76 actors in 41 squads, imported and
        // completed as FinishPreload does, with the saved characters applied.
        internal static ActorWorld Build(IEnumerable<CharacterSaveData> saved = null, System.Action<int, Character> customize = null, System.Action<UnityEngine.SceneManagement.Scene> town = null, System.Action<Transform> regionEnvironment = null, System.Action<ActorWorld> beforeActivate = null)
        {
            // The optional callbacks hook in at fixed points: town runs on the city once its
            // managers exist, regionEnvironment on the region's Environment node, customize on
            // each new actor with its running index, and beforeActivate after the region is
            // released but before the saved events are prepared.
            var w = new ActorWorld();
            World.InstallGuards();
            w.City = NewScene(Plugin.City);
            var hosts = Node("Managers");
            w.CampingManager = hosts.AddComponent<CampingEventManager>();
            w.TownCamping = Node("TownCamping", hosts.transform).AddComponent<CampingEventHolder>();
            // The town manager starts out pointing at the town holder; the gate test expects it to
            // switch to the outdoor one.
            w.CampingManager.Holder = w.TownCamping;
            w.DefeatManager = hosts.AddComponent<DefeatScenariosManager>();
            w.DefeatManager.Container = Node("TownDefeat", hosts.transform).AddComponent<DefeatScenariosContainer>();
            town?.Invoke(w.City);
            Engine.Step();

            // The region is built as the engine loads it: its scripts wait as donors.
            Plugin.Armed = true;
            w.Region = NewScene("ChersoneseNewTerrain");
            var environment = Node("Environment").transform;
            regionEnvironment?.Invoke(environment);
            var spawns = With<SpawnPointManager>("SpawnPoints", environment);
            spawns.SpawnPoints = new[] { Node("Spawn0", spawns.transform).transform, Node("Spawn1", spawns.transform).transform };
            var structure = Node("AISquadManagerStructure").transform;
            w.Manager = structure.gameObject.AddComponent<AISquadManager>();
            structure.gameObject.AddComponent<AISceneManager>();
            var entry = Node("Tree_Behavior_RegionCheck", structure);
            entry.AddComponent<NodeCanvas.BehaviourTrees.BehaviourTreeOwner>(); entry.AddComponent<NodeTreeWaitForLoading>();
            // Squads 0 to 34 get two members and squads 35 to 40 get one, so 35 times 2 plus 6
            // gives 76 actors, named Bandit0 to Bandit75.
            for (int s = 0, n = 0; s < 41; s++)
            {
                var squad = Node("Squad" + s, structure, new Vector3(1600 + s, 0, 1660));
                squad.AddComponent<AISquad>();
                for (int m = 0; m < (s < 35 ? 2 : 1); m++, n++) { var actor = Actor("Bandit" + n, squad.transform); customize?.Invoke(n, actor); }
            }
            // 154 active spawn points plus one inactive one, matching the 154 active that the log
            // line is expected to report.
            for (int i = 0; i < 154; i++) Node("Point" + i, structure).AddComponent<AISquadSpawnPoint>();
            Node("ClosedPoint", structure).AddComponent<AISquadSpawnPoint>().gameObject.SetActive(false);
            for (int i = 0; i < 3; i++) Node("Npc" + i, structure).AddComponent<SNPC>();
            var campingRoot = Node("_CampingEvents_Holder");
            w.OutdoorCamping = campingRoot.AddComponent<CampingEventHolder>();
            w.Ambush = Node("Ambush", campingRoot.transform).AddComponent<CampingEvent>();
            // The UID sits in a private field, so it is set by reflection.
            typeof(CampingEvent).GetField("m_uid", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(w.Ambush, (UID)"BanditAmbush");
            w.OutdoorDefeat = Node("_DefeatScenario_Holder").AddComponent<DefeatScenariosContainer>();
            w.Defeat = Node("Robbed", w.OutdoorDefeat.transform).AddComponent<DefeatScenario>();

            // The new WorldActors is registered under actors before it and NativeTravel capture
            // the region; only then is the region shut down and its release taken for activation.
            w.Actors = new WorldActors();
            World.Use("actors", w.Actors);
            w.Actors.Capture(w.Region);
            NativeTravel.Capture(w.Region);
            World.ShutDown(w.Region);
            var release = World.Release();
            beforeActivate?.Invoke(w);
            // Saved event states are prepared first. The actors are then activated into the city
            // with the saved characters, the engine is stepped once, and completion runs for
            // actors and then for events; the city is made active again at the end.
            ActorEvents.Prepare(w.Actors, WorldPersistence.SavedEventStates);
            w.Actors.Activate(w.City, release, saved, w.Log.Add);
            Engine.Step();
            w.Actors.Complete(w.Log.Add);
            ActorEvents.Complete(true);
            UnityEngine.SceneManagement.SceneManager.SetActiveScene(w.City);
            return w;
        }

        [Fact]
        public void TheRegionsSquadsAndCampingAreImportedStartedAndSwitchAtTheGate()
        {
            // A defeat arriving in the town is held back while the world loads.
            var w = Build(beforeActivate: b =>
            {
                UnityEngine.SceneManagement.SceneManager.SetActiveScene(b.City);
                b.DefeatManager.LoadedSceneForDefeat = true;
                // With a defeat flagged on scene load, the private check is called directly while
                // the world is still loading.
                typeof(DefeatScenariosManager).GetMethod("CheckForLoadSceneDefeat", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(b.DefeatManager, null);
                Assert.False(b.DefeatManager.BeingDefeated);
            });
            // A scenario still registered is left to the native event; one whose registration
            // the host already cleared is resumed.
            Assert.Equal(0, w.Defeat.LoadingDoneAnswers);
            typeof(DefeatScenario).GetField("m_registeredGameplayLoadingDoneEvent", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(w.Defeat, false);
            w.Actors.ResumeDeferredDefeat(w.DefeatManager.Container);
            Assert.Equal(1, w.Defeat.LoadingDoneAnswers);
            Assert.Equal(w.City, w.Manager.gameObject.scene);
            Assert.Equal(w.City, w.OutdoorCamping.gameObject.scene);
            Assert.True(w.Actors.Ready);
            Assert.Equal(41, w.Manager.SquadsInPlay.Count);
            // The 41 squads and the 154 active spawn points built above.
            Assert.Contains(w.Log, l => l.StartsWith("Outdoor actor initialization finished: 41 registered squads, 154 active"));
            Assert.Equal(w.OutdoorCamping, w.CampingManager.Holder);
            Assert.Equal(w.OutdoorDefeat, w.DefeatManager.Container);
            // The flag passed to Update selects the holder: false restores the town's, true the
            // outdoor one.
            ActorEvents.Update(false);
            Assert.Equal(w.TownCamping, w.CampingManager.Holder);
            ActorEvents.Update(true);
            Assert.Equal(w.OutdoorCamping, w.CampingManager.Holder);

            // A camping ambush outside queues the wake-up notice for the first player.
            World.Use("ready", true);
            typeof(CampingEvent).GetMethod("OnActivate", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(w.Ambush, null);
            int before = World.Player.CharacterUI.Notifications.Count;
            CampingNotice.Tick();
            Assert.Equal("You were ambushed!", World.Player.CharacterUI.Notifications.Last());
            Assert.Equal(before + 1, World.Player.CharacterUI.Notifications.Count);
        }

        [Fact]
        public void ASaveOfTheJoinedTownWritesItsRecordsAndItsLoadRestoresTheOutdoorActors()
        {
            var w = Build();
            // The player arrived at the region's second spawn point.
            NativeTravel.SourceSpawnManager.LastSpawnPointUsed = 1;
            var wounded = CharacterManager.Instance.GetCharacter("Outdoor_Bandit0");
            wounded.Stats.SetHealth(40f);
            var save = Save();
            var ids = save.InteractionActivatorList.Select(r => r.Identifier.ToString()).ToList();
            // Each of these four record identifiers must appear among the saved interaction
            // activators, alongside at least one event record.
            foreach (var record in new[] { WorldPersistence.GateRecord, ActorCatalog.Record, RegionReset.Record, RecoveryLedger.RecordId })
                Assert.Contains(record, ids);
            Assert.Contains(save.InteractionActivatorList, r => ActorEvents.IsRecord(r));
            // One character record per bandit, which makes 76.
            Assert.Equal(76, save.CharList.Count);

            // Loading that save defers the outdoor actors until the joined world is rebuilt.
            Load(w, save);
            Assert.Equal(76, WorldPersistence.SavedCharacters.Count());
            // Rebuilding with the saved characters restores the wounded bandit's 40 health, while
            // the untouched bandit reads 100.
            var rebuilt = Build(WorldPersistence.SavedCharacters);
            Assert.Equal(40f, CharacterManager.Instance.GetCharacter("Outdoor_Bandit0").Stats.CurrentHealth);
            Assert.Equal(100f, CharacterManager.Instance.GetCharacter("Outdoor_Bandit1").Stats.CurrentHealth);
            Assert.Equal(1, NativeTravel.SourceSpawnManager.LastSpawnPointUsed);

            // A second save of the loaded world keeps the spawn index and loads again.
            Load(rebuilt, Save());
            Build(WorldPersistence.SavedCharacters);
            Assert.Equal(1, NativeTravel.SourceSpawnManager.LastSpawnPointUsed);
        }

        /// <summary>
        /// Both ready flags are raised before PrepareSave.
        /// </summary>
        static EnvironmentSave Save()
        {
            World.Use("ready", true); WorldPersistence.Ready = true;
            var save = new EnvironmentSave();
            save.PrepareSave();
            return save;
        }

        /// <summary>
        /// Ends the session, unloads both scenes and opens a fresh city before the save's game time
        /// is restored and its data applied.
        /// </summary>
        static void Load(ActorWorld w, EnvironmentSave save)
        {
            ActorEvents.Dispose(); Plugin.Armed = false; World.Use("ready", false); WorldPersistence.EndSession();
            foreach (var scene in new[] { w.City, w.Region }) UnityEngine.SceneManagement.SceneManager.UnloadScene(scene);
            NewScene(Plugin.City);
            EnvironmentConditions.GameTime = save.GameTime;
            save.ApplyData(0);
        }
    }
}
