using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;
using Xunit;

namespace OpenCierzo.Tests
{
    public class ActorWorldTests : Stage
    {
        public override void Dispose()
        {
            ActorEvents.Dispose(); CampingNotice.Clear();
            Plugin.Armed = false; World.Use("actors", new WorldActors()); World.Use("ready", false);
            base.Dispose();
        }

        static Character Actor(string name, Transform squad)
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

        [Fact]
        public void TheRegionsSquadsAndCampingAreImportedStartedAndSwitchAtTheGate()
        {
            World.InstallGuards();
            var city = NewScene(Plugin.City);
            var hosts = Node("Managers");
            var campingManager = hosts.AddComponent<CampingEventManager>();
            var townCamping = Node("TownCamping", hosts.transform).AddComponent<CampingEventHolder>();
            campingManager.Holder = townCamping;
            var defeatManager = hosts.AddComponent<DefeatScenariosManager>();
            defeatManager.Container = Node("TownDefeat", hosts.transform).AddComponent<DefeatScenariosContainer>();
            Engine.Step();

            // The region is built as the engine loads it: its scripts wait as donors.
            Plugin.Armed = true;
            var region = NewScene("ChersoneseNewTerrain");
            var spawns = With<SpawnPointManager>("SpawnPoints", Node("Environment").transform);
            spawns.SpawnPoints = new[] { Node("Spawn0", spawns.transform).transform };
            var structure = Node("AISquadManagerStructure").transform;
            var manager = structure.gameObject.AddComponent<AISquadManager>();
            structure.gameObject.AddComponent<AISceneManager>();
            var entry = Node("Tree_Behavior_RegionCheck", structure);
            entry.AddComponent<NodeCanvas.BehaviourTrees.BehaviourTreeOwner>(); entry.AddComponent<NodeTreeWaitForLoading>();
            for (int s = 0, n = 0; s < 41; s++)
            {
                var squad = Node("Squad" + s, structure, new Vector3(100 + s, 0, 0));
                squad.AddComponent<AISquad>();
                for (int m = 0; m < (s < 35 ? 2 : 1); m++) Actor("Bandit" + n++, squad.transform);
            }
            for (int i = 0; i < 154; i++) Node("Point" + i, structure).AddComponent<AISquadSpawnPoint>();
            for (int i = 0; i < 3; i++) Node("Npc" + i, structure).AddComponent<SNPC>();
            var campingRoot = Node("_CampingEvents_Holder");
            var outdoorCamping = campingRoot.AddComponent<CampingEventHolder>();
            var ambush = Node("Ambush", campingRoot.transform).AddComponent<CampingEvent>();
            typeof(CampingEvent).GetField("m_uid", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(ambush, (UID)"BanditAmbush");
            var outdoorDefeat = Node("_DefeatScenario_Holder").AddComponent<DefeatScenariosContainer>();

            var actors = new WorldActors();
            World.Use("actors", actors);
            actors.Capture(region);
            NativeTravel.Capture(region);
            foreach (var root in region.GetRootGameObjects())
            {
                foreach (var script in root.GetComponentsInChildren<MonoBehaviour>(true)) World.Plugin.Quarantine(script);
                foreach (var resident in root.GetComponentsInChildren<Character>(true)) resident.gameObject.SetActive(false);
                if (root.name != "Environment") root.SetActive(false);
            }
            var release = (System.Action<MonoBehaviour>)System.Delegate.CreateDelegate(typeof(System.Action<MonoBehaviour>), World.Plugin,
                typeof(Plugin).GetMethod("ReleaseResourceScript", BindingFlags.Instance | BindingFlags.NonPublic));
            var log = new List<string>();
            ActorEvents.Prepare(actors, new List<BasicSaveData>());
            actors.Activate(city, release, null, log.Add);
            Engine.Step();
            actors.Complete(log.Add);
            ActorEvents.Complete(true);

            Assert.Equal(city, manager.gameObject.scene);
            Assert.Equal(city, outdoorCamping.gameObject.scene);
            Assert.True(actors.Ready);
            Assert.Equal(41, manager.SquadsInPlay.Count);
            Assert.Contains(log, l => l.StartsWith("Outdoor actor initialization finished: 41 registered squads, 154 active"));
            Assert.Equal(outdoorCamping, campingManager.Holder);
            Assert.Equal(outdoorDefeat, defeatManager.Container);
            ActorEvents.Update(false);
            Assert.Equal(townCamping, campingManager.Holder);
            ActorEvents.Update(true);
            Assert.Equal(outdoorCamping, campingManager.Holder);

            // A camping ambush outside queues the wake-up notice for the first player.
            World.Use("ready", true);
            UnityEngine.SceneManagement.SceneManager.SetActiveScene(city);
            typeof(CampingEvent).GetMethod("OnActivate", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(ambush, null);
            int before = World.Player.CharacterUI.Notifications.Count;
            CampingNotice.Tick();
            Assert.Equal("You were ambushed!", World.Player.CharacterUI.Notifications.Last());
            Assert.Equal(before + 1, World.Player.CharacterUI.Notifications.Count);
        }
    }
}
