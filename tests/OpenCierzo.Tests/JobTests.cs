/*
 * Exercises the joined town-and-region world through xUnit facts that build scenes with the Stage
 * helpers and then drive the plug-in, either by stepping the engine frame by frame or by calling
 * its parts directly. Each fact then asserts on the resulting scene objects, log lines, saves and
 * input responses. ReadyGate is the shared setup for the interactive facts: it registers the gate,
 * the player and readiness in the World and then arms the plug-in. Dispose clears those
 * registrations, the interact button and the departure quest event, so a fact cannot start with
 * another fact's pressed button or granted permission.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

namespace OpenCierzo.Tests
{
    /// <summary>Jobs of the joined world, each through the plug-in's own code on a stand-in world; parts after the build verification are called directly.</summary>
    public class JobTests : Stage
    {
        /// <summary>
        /// Resets what ReadyGate and the gate fact leave behind before the base teardown. This
        /// covers the World keys for the player, the physical gate and the region offset, the
        /// interact button on slot 0, and the FirstDeparture event that grants passage through the
        /// gate.
        /// </summary>
        public override void Dispose()
        {
            World.Use<Character>("player", null); World.Use<HingedGate>("physicalGate", null);
            World.Use("regionOffset", Vector3.zero);
            ControlsInput.SetInteract(0, false);
            QuestEventManager.Instance.RemoveEvent(GatePermission.FirstDeparture);
            base.Dispose();
        }

        /// <summary>
        /// Advances the engine n frames, one Engine.Step each; an n of zero or less steps nothing.
        /// </summary>
        static void Frames(int n) { for (int i = 0; i < n; i++) Engine.Step(); }

        // The joined world's gate, ready and armed, with the local player beside it.
        static HingedGate ReadyGate(Vector3 player)
        {
            World.InstallGuards();
            NewScene(Plugin.City);
            var gate = PersistenceTests.Gate(Vector3.zero);
            // The plug-in finds the gate, the player and readiness under these World keys. The
            // teleport then places the player relative to the gate, which sits at the origin.
            World.Use("physicalGate", gate); World.Use("player", World.Player); World.Use("ready", true);
            World.Player.Teleport(player, Quaternion.identity);
            Plugin.Armed = true;
            return gate;
        }

        [Fact]
        public void TheGateOpensOnePressAHoldSwingsAndCanBeBlocked()
        {
            // The player stands three units in front of the gate, close enough that pressing
            // interact reaches it.
            var gate = ReadyGate(new Vector3(0, 0, -3));
            var notices = World.Player.CharacterUI.Notifications; int before = notices.Count;
            // A two-frame press without the FirstDeparture event leaves the gate shut and adds
            // exactly one notice, which names who to speak to.
            ControlsInput.SetInteract(0, true); Frames(2);
            Assert.False(gate.IsOpen);
            Assert.StartsWith("Speak to Burac Carillon", notices.Last());
            Assert.Equal(before + 1, notices.Count);
            // Releasing and waiting 20 frames ensures the next press begins from a released
            // button.
            ControlsInput.SetInteract(0, false); Frames(20);

            // Granting the FirstDeparture quest event is what lets the same press open the gate
            // this time.
            QuestEventManager.Instance.AddEvent(GatePermission.FirstDeparture);
            ControlsInput.SetInteract(0, true); Frames(3);
            Assert.True(gate.IsOpen);
            // The hinge is searched for by name across every Transform, and SingleOrDefault throws
            // if two exist. Assert.True relies on Unity's bool conversion, which is false for a
            // missing object.
            var hinge = UnityEngine.Object.FindObjectsOfType<Transform>().SingleOrDefault(t => t.name == "OpenCierzo_LeftDoorHinge");
            Assert.True(hinge);
            float early = hinge.localEulerAngles.y;
            // Three frames after the press, the leaf has only just begun to turn, between 0.5 and
            // 10 degrees. This shows the opening is animated rather than applied in a single
            // frame.
            Assert.InRange(early, .5f, 10f);
            Frames(120);
            Assert.True(gate.IsOpen);
            // After 120 more frames the swing has settled at 100 degrees, compared to one decimal
            // place.
            Assert.Equal(100f, hinge.localEulerAngles.y, 1);

            // Closing with the player in the left leaf's path stops the leaf.
            ControlsInput.SetInteract(0, false); Frames(20);
            World.Player.Teleport(new Vector3(-1.5f, 0, -1.06f), Quaternion.identity);
            ControlsInput.SetInteract(0, true); Frames(120);
            Assert.False(gate.IsOpen);
            Assert.Equal("Open Gate (Blocked)", gate.Prompt);
            // The leaf halts partway, between 40 and 80 degrees, instead of returning to zero. The
            // gate reports itself closed, and its prompt shows the blocked state.
            Assert.InRange(hinge.localEulerAngles.y, 40f, 80f);
        }

        [Fact]
        public void AMenuReturnWaitsForFallenItemsBeforeTheQuitSave()
        {
            var gate = ReadyGate(new Vector3(0, 0, -3));
            // The box is 100 by 100 and one unit thick, centred at y -0.5, so its top face lies at
            // y 0.
            var ground = With<BoxCollider>("Ground", null, new Vector3(0, -.5f, 0)); ground.size = new Vector3(100, 1, 100);
            var lantern = new GameObject("Lantern").AddComponent<Item>(); lantern.UID = "MenuLantern";
            Frames(1);
            // The lantern spends one frame at the origin and is then dropped to y -150, far below
            // the ground's top face, as an item that fell through the world.
            lantern.transform.position = new Vector3(2, -150, 2);
            Frames(2);
            string area = NetworkLevelLoader.Instance.LastLoadedLevelName; int before = World.Log.Count;
            NetworkLevelLoader.Instance.GoMainMenu();
            // The level name stays the same right after GoMainMenu, because the plug-in holds the
            // menu return while it recovers the fallen item.
            Assert.Equal(area, NetworkLevelLoader.Instance.LastLoadedLevelName);
            Assert.Contains(World.Log.Skip(before), l => l.StartsWith("Recovering fallen items before the native quit save"));
            // The plug-in finishes the recovery itself, then continues the menu return.
            Frames(10);
            // Ten frames later the lantern can be found through its UID and the plug-in reports
            // items safe to save. Only then does the log show the return continuing to the native
            // save.
            Assert.NotNull(ItemManager.Instance.GetItem("MenuLantern"));
            Assert.True(World.Plugin.ItemsSafeToSave);
            Assert.Contains(World.Log.Skip(before), l => l.StartsWith("Returning to the main menu; waiting for the native save"));

            // Leave the menu return finished for the tests that follow.
            Plugin.Armed = false;
            // An empty builder for the main menu scene gives the second, unarmed return a scene to
            // load.
            SceneManager.RegisterBuilder(Game.MainMenu, scene => { }, 0);
            NetworkLevelLoader.Instance.GoMainMenu();
            // Steps at most 600 frames until the last log line reads "Main menu ready" and loading
            // is done. The cap ends the loop if that never happens, and the assertion below then
            // fails.
            for (int i = 0; i < 600 && !(World.Log.Last().StartsWith("Main menu ready") && NetworkLevelLoader.Instance.IsOverallLoadingDone); i++) Engine.Step();
            Assert.StartsWith("Main menu ready", World.Log.Last());
        }

        [Fact]
        public void CrossingTheGateSwitchesTheRegionalEnvironmentWithHysteresis()
        {
            World.Start();
            var city = NewScene(Plugin.City);
            // The town's managers carry CierzoDay music and 0.2 cloud cover; the region's carry
            // ChersoneseDay and 0.8. This lets each switch be read from the town audio manager and
            // the weather singleton.
            var town = Managers("Town", GlobalAudioManager.Sounds.CierzoDay, 0.2f);
            var townSound = With<AmbienceSound>("Wind", Node("GlobalAmbience", Node("Cierzo_Ambiance").transform).transform);
            var region = NewScene("ChersoneseNewTerrain");
            Managers("Region", GlobalAudioManager.Sounds.ChersoneseDay, 0.8f);
            // The birds sound sits 30 units out in the region scene under Chersonese_Ambiance,
            // while the wind sits under the town's Cierzo_Ambiance.
            var birds = With<AmbienceSound>("Birds", Node("GlobalAmbience", Node("Chersonese_Ambiance").transform).transform, new Vector3(30, 0, 0));
            var environment = new RegionalEnvironment();
            environment.CaptureHost(city);
            environment.Capture(region);
            var log = new List<string>();
            // Activation at -5, on the town side, moves the birds into the city scene but leaves
            // them silent while the town wind plays.
            environment.Activate(city, -5f, s => { }, log.Add);
            Assert.Equal(GlobalAudioManager.Sounds.CierzoDay, town.AmbienceMusic);
            Assert.Equal(city, birds.gameObject.scene);
            Assert.False(birds.Playing); Assert.True(townSound.Playing);
            // Hysteresis, traced: at 1.5 the town stays, and at 2.5 the region's music, clouds and
            // birds take over. Coming back, -1.5 keeps the region and only -2.5 restores the town.
            // So the switch point going out lies between 1.5 and 2.5, and coming back between -1.5
            // and -2.5.
            environment.Update(1.5f);
            Assert.Equal(GlobalAudioManager.Sounds.CierzoDay, town.AmbienceMusic);
            environment.Update(2.5f);
            Assert.Equal(GlobalAudioManager.Sounds.ChersoneseDay, town.AmbienceMusic);
            Assert.Equal(.8f, WeatherManagerNew.Instance.CloudCoverage);
            Assert.True(birds.Playing); Assert.False(townSound.Playing);
            environment.Update(-1.5f);
            Assert.Equal(GlobalAudioManager.Sounds.ChersoneseDay, town.AmbienceMusic);
            environment.Update(-2.5f);
            Assert.Equal(GlobalAudioManager.Sounds.CierzoDay, town.AmbienceMusic);
            Assert.Equal(.2f, WeatherManagerNew.Instance.CloudCoverage);
        }

        /// <summary>
        /// Builds one scene's manager root named name plus "Managers". It holds environment
        /// conditions with one time-of-day entry at 6 and one season, a weather manager with one
        /// target weather at full progress and the given cloud cover, and a global audio manager
        /// playing the given music. The audio manager is returned so the fact can read which music
        /// is active.
        /// </summary>
        static GlobalAudioManager Managers(string name, GlobalAudioManager.Sounds music, float clouds)
        {
            var root = Node(name + "Managers");
            var conditions = root.AddComponent<EnvironmentConditions>();
            conditions.AtmoTOD.Add(new AtmosphereTOD { TOD = 6 });
            conditions.Seasons.Add(ScriptableObject.CreateInstance<Season>());
            var weather = root.AddComponent<WeatherManagerNew>();
            weather.TargetWeathers = new[] { new TargetWeather { Progress = 1 } };
            weather.CloudCoverage = clouds;
            var audio = root.AddComponent<GlobalAudioManager>();
            audio.AmbienceMusic = music;
            return audio;
        }

        [Fact]
        public void ARegionResetDropsOutdoorRecordsAndKeepsTheTowns()
        {
            World.InstallGuards();
            NewScene(Plugin.City);
            // The save keeps one item outside and one at (1400, 0, 1660), the position the map
            // fact also treats as inside the town. Its activator records hold the region reset
            // record, a town lever and Gatherable1.
            var save = new EnvironmentSave
            {
                AreaName = Plugin.City, GameTime = 500,
                ItemList = new List<BasicSaveData> { PersistenceTests.ItemRecord("OutdoorLoot", PersistenceTests.Outside), PersistenceTests.ItemRecord("TownLoot", new Vector3(1400, 0, 1660)) },
                InteractionActivatorList = new List<BasicSaveData> { new BasicSaveData(RegionReset.Record, "100"), new BasicSaveData("TownLever", "on"), new BasicSaveData("Gatherable1", "empty") },
            };
            // Marks Gatherable1 in the activator list as a region resource, so the reset is
            // expected to drop it along with the outdoor loot.
            ResourceCatalog.Write(save.InteractionActivatorList, new[] { "Gatherable1" });
            // Game time 500 against the reset record's 100 leaves 400 hours, past the 168-hour
            // reset interval, so applying the save triggers the region reset.
            EnvironmentConditions.GameTime = 500;
            AreaManager.Instance.ResetHours = 168f;
            int before = World.Log.Count;
            save.ApplyData(0);
            Assert.Contains(World.Log.Skip(before), l => l.StartsWith("Chersonese reached its native reset interval"));
            // The town item survives the reset, while the plug-in's saved outdoor items and
            // resource IDs are emptied.
            Assert.NotNull(ItemManager.Instance.GetItem("TownLoot"));
            Assert.Empty(WorldPersistence.SavedItems);
            Assert.Empty(WorldPersistence.SavedResourceIDs);
        }

        [Fact]
        public void TravelToARegionSpawnArrivesInTheTownAtThatSpawnAndWaitsWhileUnsafe()
        {
            World.InstallGuards();
            var region = NewScene("ChersoneseNewTerrain");
            var ground = With<BoxCollider>("Ground", null, new Vector3(0, -.5f, 0)); ground.size = new Vector3(200, 1, 200);
            var spawns = With<SpawnPointManager>("SpawnPoints");
            // Three spawn points at x 0, 10 and 20, each at z 5.
            spawns.SpawnPoints = Enumerable.Range(0, 3).Select(i => Node("Spawn" + i, spawns.transform, new Vector3(10 * i, 0, 5)).transform).ToArray();
            NativeTravel.Capture(region);
            string area = "ChersoneseNewTerrain"; int spawn = 2; float offset = 0f;
            // Prepare rewrites the travel target through its ref arguments: area 2 in the region
            // becomes the town with spawn index 1.
            NativeTravel.Prepare(ref area, ref spawn, ref offset, true, World.Player);
            Assert.Equal(Plugin.City, area);
            Assert.Equal(1, spawn);
            // Arrival puts the player at region spawn 2, (20, 0, 5), raised 0.2 above it to (20,
            // 0.2, 5), and records 2 as the last spawn used.
            NativeTravel.RestoreArrival(World.Player, region);
            Assert.Equal(new Vector3(20, .2f, 5), World.Player.transform.position);
            Assert.Equal(2, spawns.LastSpawnPointUsed);

            // While the joined world is not safe, the game's travel request is refused.
            Plugin.Armed = true;
            string last = NetworkLevelLoader.Instance.LastLoadedLevelName;
            NetworkLevelLoader.Instance.RequestSwitchArea("ChersoneseNewTerrain", 2, 0f);
            // The level name is unchanged and loading still reads done, so the refused request
            // neither started a load nor left one pending.
            Assert.Equal(last, NetworkLevelLoader.Instance.LastLoadedLevelName);
            Assert.True(NetworkLevelLoader.Instance.IsOverallLoadingDone);
        }

        [Fact]
        public void TheMapOutsideShowsTheRegionWithShiftedMarkers()
        {
            World.InstallGuards();
            var region = NewScene("ChersoneseNewTerrain");
            // The region's marker holder is nested under StaticMapMarkers/Holder, with one Camp
            // marker beneath it.
            var imported = With<StaticMapMarkerHolder>("StaticMapMarkers", Node("Holder", Node("StaticMapMarkers").transform).transform);
            var outdoorMarker = With<MapMarkerSimpleDisplay>("Camp", imported.transform);
            NewScene(Plugin.City);
            var display = With<MapDisplay>("Map");
            var town = With<StaticMapMarkerHolder>("TownMarkers");
            With<MapMarkerSimpleDisplay>("Gate", town.transform);
            // The town's own holder is registered directly with the display, so the display can be
            // checked for switching back to it.
            display.RegisterStaticMarkers(town);
            var markers = new RegionalMapMarkers();
            World.Use("mapMarkers", markers);
            markers.Capture(region);
            markers.Activate(s => { }, s => { });
            var marker = With<MapWorldMarker>("Marker", null, new Vector3(10, 0, 20));
            var scene = new MapDependingScene { MarkerScale = Vector2.one };
            // The region sits offset by (100, 0, 50) from the joined world.
            World.Use("player", World.Player); World.Use("ready", true); World.Use("regionOffset", new Vector3(100, 0, 50));
            Plugin.Armed = true;
            World.Player.Teleport(PersistenceTests.Outside, Quaternion.identity);
            // With the player outside, showing the map selects the region's scene name and its
            // imported holder, listing only the Camp marker.
            display.Show();
            Assert.Equal("ChersoneseNewTerrain", display.CurrentSceneName);
            Assert.Equal(imported, display.MarkerHolder);
            Assert.Equal(new[] { outdoorMarker }, display.Markers.ToArray());
            // CalculateMapPosition is non-public, so it is called by reflection with a marker
            // scale of one. The marker at world (10, 0, 20) minus the offset (100, 0, 50) gives
            // the map position (-90, -30).
            typeof(MapWorldMarker).GetMethod("CalculateMapPosition", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).Invoke(marker, new object[] { scene });
            Assert.Equal(new Vector2(-90, -30), marker.MapPosition);
            display.OnHide();
            // With the player back at the town position, the display returns to the town's holder,
            // and the imported holder is deactivated.
            World.Player.Teleport(new Vector3(1400, 0, 1660), Quaternion.identity);
            display.Show();
            Assert.Equal(Plugin.City, display.CurrentSceneName);
            Assert.Equal(town, display.MarkerHolder);
            Assert.False(imported.gameObject.activeSelf);
            // A fresh marker set is registered in place of the disposed one, so later facts do not
            // find this region's markers.
            markers.Dispose(); World.Use("mapMarkers", new RegionalMapMarkers());
        }

        [Fact]
        public void TheCoverageReportListsOwnersAndUnclaimedScripts()
        {
            World.Start();
            var region = NewScene("ChersoneseNewTerrain");
            var owned = With<SoundPlayer>("Owned");
            var loose = With<LightQuality>("Loose");
            var coverage = new WorldCoverage();
            coverage.Capture(region);
            // The ownership callback names an owner only for the Owned component; returning null
            // leaves the other component unclaimed.
            coverage.RememberOwnership(c => c == owned ? "regional environment adapter" : null);
            // A GUID in the temporary file name keeps separate runs from writing to the same file;
            // the file is deleted at the end.
            var file = Path.Combine(Path.GetTempPath(), "coverage-" + Guid.NewGuid().ToString("N") + ".tsv");
            var warnings = new List<string>();
            // Each captured script is written as a tab-separated line starting with its object and
            // type names and ending with its owner or "UNCLAIMED runtime script". Each unclaimed
            // script also raises one coverage-gap warning.
            coverage.Report(file, c => null, s => { }, warnings.Add);
            var lines = File.ReadAllLines(file);
            Assert.Contains(lines, l => l.StartsWith("Owned\tSoundPlayer") && l.EndsWith("regional environment adapter"));
            Assert.Contains(lines, l => l.StartsWith("Loose\tLightQuality") && l.EndsWith("UNCLAIMED runtime script"));
            Assert.Equal(new[] { "World coverage gap: LightQuality at Loose" }, warnings);
            File.Delete(file);
        }

        [Fact]
        public void SavingWaitsForTheWorldAndALostSaveIsRepairedFromTheLedger()
        {
            World.InstallGuards();
            NewScene(Plugin.City);
            Plugin.Armed = true;
            // The persistence layer is marked as still waiting for the world.
            WorldPersistence.Waiting = true;
            int written = SaveManager.Instance.SavesWritten;
            // None of these save calls writes a save while the world is waiting, and the
            // save-required flag does not remain set.
            SaveManager.Instance.Save(); SaveManager.Instance.SaveSync(); SaveManager.Instance.ForceSaveEnvironment();
            NetworkLevelLoader.Instance.Save(); NetworkLevelLoader.Instance.ForceSaveEnvironment();
            SaveManager.Instance.SetSaveRequired();
            Assert.Equal(written, SaveManager.Instance.SavesWritten);
            Assert.False(SaveManager.Instance.SaveRequired);
            // The per-instance save and prepare calls also report failure rather than saving.
            Assert.False(new SaveInstance(new CharacterSave()).Save());
            Assert.False(new SaveInstance(new CharacterSave()).PrepareSave());
            Assert.False(new CharacterSaveInstanceHolder().Save());

            // The ledger a save of the joined town carries repairs a later save that lost its records.
            var save = new EnvironmentSave { AreaName = Plugin.City, GameTime = 12, ItemList = new List<BasicSaveData> { PersistenceTests.ItemRecord("OutdoorLoot", PersistenceTests.Outside) },
                InteractionActivatorList = new List<BasicSaveData> { new BasicSaveData(RegionReset.Record, "12") } };
            // Capture stores a ledger of the save's records inside its activator list, where
            // RecoveryLedger.IsLedger can pick it out.
            RecoveryLedger.Capture(save);
            // A later save that lost the records is repaired from its ledger.
            var damaged = new EnvironmentSave { AreaName = Plugin.City, GameTime = save.GameTime, InteractionActivatorList = save.InteractionActivatorList.Where(r => RecoveryLedger.IsLedger(r)).ToList() };
            // The damaged save keeps only the ledger records, and repairing it restores two
            // records: the region reset record and the OutdoorLoot item.
            Assert.Equal(2, RecoveryLedger.RepairRecords(damaged));
            Assert.Contains(damaged.InteractionActivatorList, r => Equals(r.Identifier, RegionReset.Record));
            Assert.Equal("OutdoorLoot", damaged.ItemList.Single().Identifier);
            var other = new EnvironmentSave { AreaName = Plugin.City, GameTime = 13, InteractionActivatorList = damaged.InteractionActivatorList.Where(r => RecoveryLedger.IsLedger(r)).ToList() };
            // The same ledger inside a save whose game time is 13 rather than the captured 12 is
            // rejected with InvalidDataException.
            Assert.Throws<InvalidDataException>(() => RecoveryLedger.RepairRecords(other));
        }
    }
}
