/*
 * Builds a town scene and a region scene with Stage helpers, then checks the physical join along a
 * seam through the origin facing +x. That join trims terrain on both sides, disables objects and
 * entrance colliders past the seam, hides the region's copy of the town and replaces the gate
 * model with a hinged gate. After the region shutdown, the grass join clears grass pixels on the
 * town side of the seam and keeps the rest. The fixture facts move region gatherables, a chest, a
 * sign and a lever into the town under derived UIDs. They then check that each of these starts
 * only once, including when Start is called again.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Xunit;

namespace OpenCierzo.Tests
{
    public class JoinTests : Stage
    {
        /// <summary>
        /// Walks a slash-separated path, reusing an existing child with each name or creating a new
        /// node. Without a parent, Find is not consulted, so the first name always becomes a new
        /// root. For example, "Assets/Terrain" under an environment node creates Assets and then
        /// Terrain, and a second call reuses both.
        /// </summary>
        static Transform Path(string path, Transform parent = null)
        {
            foreach (var name in path.Split('/')) parent = (parent ? parent.Find(name) : null) ?? Node(name, parent).transform;
            return parent;
        }

        [Fact]
        public void ThePhysicalJoinOpensTheEntranceTrimsTheTownAndBuildsAHingedGate()
        {
            World.Start();
            var city = NewScene(Plugin.City);
            var environment = Node("Environment").transform;
            var cityBounds = Path("MapBounds", environment);
            // The entrance collider sits at the seam; the wall collider, 40 units along z, must
            // stay enabled after the join.
            var cityEntrance = With<BoxCollider>("Cube (2)", cityBounds);
            var cityWall = With<BoxCollider>("Cube (3)", cityBounds, new Vector3(0, 0, 40));
            // The town tile spans x from -18 to 18 and the region tile from -15 to 15. After the
            // join the town keeps only x up to 0 and the region only x from 0, within 1e-4.
            var town = Tile("TownTile", Path("Assets/Terrain", environment), Grid(-18, 18, -16, 16, 4, 0f));
            // The house at x 10 lies on the region side of the seam, and its renderer and collider
            // are expected to end up disabled.
            var house = With<MeshRenderer>("House", Path("Assets/Buildings", environment), new Vector3(10, 1, 0));
            house.gameObject.AddComponent<MeshFilter>().sharedMesh = Grid(-1, 1, -1, 1, 1, 0f);
            var houseCollider = house.gameObject.AddComponent<BoxCollider>();
            // The "Environment/" prefix is stripped from the gate path so the path is rebuilt
            // under this scene's own Environment node.
            var gate = Path(WorldJoin.GatePath.Substring("Environment/".Length), environment);
            var model = With<MeshRenderer>("mdl_env_buildingWoodWallGateA_LOD0", gate);
            model.sharedMaterials = Enumerable.Range(0, 4).Select(i => new Material((Shader)null)).ToArray();
            GateFiles.Write(Application.dataPath, gate);
            With<uNature.Core.FoliageClasses.FoliageCore_MainManager>("FoliageRenderer");

            var region = NewScene("ChersoneseNewTerrain");
            var regionEnvironment = Node("Environment").transform;
            var regionEntrance = With<BoxCollider>("Cube (76)", Path("MapBounds", regionEnvironment));
            var ground = Tile("RegionTile", Path("Assets/Terrain", regionEnvironment), Grid(-15, 15, -15, 15, 3, .3f));
            var copy = Path("Assets/Cierzo", regionEnvironment).gameObject;
            // An authored 8x8 grass tile reaching from 256 units inside the gate to 256 units out.
            var grass = With<uNature.Core.FoliageClasses.FoliageManagerInstance>("GrassTile", Path("Assets/Foliage", regionEnvironment), new Vector3(-256, 0, -256));
            grass.attachedTo = With<uNature.Core.FoliageClasses.FoliageCore_Chunk>("GrassChunk", grass.transform);
            grass.SetMaps(new uNature.Core.FoliageClasses.FoliageGrassMap(new Texture2D(8, 8), Enumerable.Repeat(new Color32(9, 9, 9, 9), 64).ToArray(), grass),
                new uNature.Core.FoliageClasses.FoliageWorldMaps { heightMapFast = new uNature.Core.FoliageClasses.FoliageHeightMap { map = new Texture2D(8, 8) } });

            var log = new List<string>();
            // The join runs along the seam at the origin with normal +x. The callback it is given
            // disables whatever component is passed to it, and log lines are collected for the
            // audit checks.
            var hinged = WorldJoin.Build(city, region, Vector3.zero, Vector3.right, c => c.enabled = false, log.Add);

            Assert.False(house.enabled); Assert.False(houseCollider.enabled);
            Assert.True(town.sharedMesh.bounds.max.x <= 1e-4f);
            Assert.True(ground.sharedMesh.bounds.min.x >= -1e-4f);
            Assert.False(copy.activeSelf);
            Assert.False(cityEntrance.enabled); Assert.False(regionEntrance.enabled); Assert.True(cityWall.enabled);
            // One boundary audit is logged for each side of the join, two in all.
            Assert.Equal(2, log.Count(l => l.StartsWith("Base-join boundary audit")));
            Assert.False(hinged.IsOpen);
            Assert.Equal("Open Gate", hinged.Prompt);
            Assert.NotNull(gate.Find("OpenCierzo_LeftDoorHinge"));
            Assert.False(model.enabled);
            Assert.Contains(log, l => l.StartsWith("Physical join built"));

            // The grass join takes the tiles enabled as authored, after the donor quarantine.
            OutdoorFoliage.Capture(region);
            World.ShutDown(region);
            OutdoorFoliage.Join(region, Vector3.zero, Vector3.right, log.Add);
            // Each grass pixel covers 512 / 8 = 64 units. Pixel 0 covers x -256 to -192, on the
            // town side, and its alpha is cleared. Pixel 7 + 3 × 8 is column 7, covering x 192 to
            // 256 on the region side, and keeps its 9.
            Assert.Equal(0, grass.grassMap.mapPixels[0].a);
            Assert.Equal(9, grass.grassMap.mapPixels[7 + 3 * 8].a);
            Assert.Contains(log, l => l.StartsWith("Joined 1 authored outdoor grass tiles"));
        }
    }
}

namespace OpenCierzo.Tests
{
    public class OutdoorFixtureTests : Stage
    {
        /// <summary>
        /// Replaces the shared resource and fixture registrations with fresh ones, so later facts
        /// start without these imports.
        /// </summary>
        public override void Dispose() { World.Use("resources", new WorldResources()); World.Use("fixtures", new WorldFixtures()); base.Dispose(); }

        [Fact]
        public void GatherablesChestsSignsAndALeverPastTheSeamMoveIntoTheTownWithStableIDsAndStartOnce()
        {
            World.InstallGuards();
            var city = NewScene(Plugin.City);
            var region = NewScene("ChersoneseNewTerrain");
            Node("Environment");
            var interactions = Node("Interactions").transform;
            var bush = With<Gatherable>("Bush", Node("Gatherables", interactions).transform, new Vector3(20, 0, 0));
            bush.UID = "BushSource"; bush.ScenePersistent = true;
            var chest = With<TreasureChest>("Chest", interactions, new Vector3(22, 0, 0));
            chest.UID = "ChestSource"; chest.ScenePersistent = true;
            var chestTrigger = chest.gameObject.AddComponent<InteractionTriggerBase>();
            var chestActivator = chest.gameObject.AddComponent<InteractionActivator>();
            var sign = With<Item>("9200010_Message", interactions, new Vector3(24, 0, 0));
            sign.ItemID = 9200010; sign.ScenePersistent = true;
            sign.gameObject.AddComponent<InteractionHelp>().HelpLocKey = "Sign_Text";
            sign.gameObject.AddComponent<InteractionTriggerBase>().InteractionCollider = sign.gameObject.AddComponent<BoxCollider>();
            var lever = Node("GateLeverTemplate_D6Exit", interactions, new Vector3(30, 0, 0));
            var trigger = lever.AddComponent<InteractionTriggerBase>();
            // The trigger's private UID field is set by reflection, giving the lever a known
            // source UID.
            typeof(InteractionTriggerBase).GetField("m_UID", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).SetValue(trigger, (UID)"LeverSource");
            var contraption = lever.AddComponent<Contraption>();
            // The contraption starts fixed at x 30. After activation with the (-100, 0, 0) shift,
            // it is expected at (-70, 0, 0).
            contraption.PosType = Contraption.PositionType.FIXED; contraption.StartPosition = new Vector3(30, 0, 0);
            var leverEvent = lever.AddComponent<EventActivator>();
            typeof(EventActivator).GetField("m_uid", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).SetValue(leverEvent, (UID)"LeverEvent");
            var resources = new WorldResources(); var fixtures = new WorldFixtures();
            World.Use("resources", resources); World.Use("fixtures", fixtures);
            resources.Capture(region); fixtures.Capture(region);
            Plugin.Armed = true;
            World.ShutDown(region);
            // The region is shut down first. The release callback obtained afterwards is passed to
            // both activations.
            var release = World.Release();
            var log = new List<string>();
            resources.Activate(city, Vector3.zero, Vector3.right, release, log.Add);
            fixtures.Activate(city, Vector3.zero, Vector3.right, new Vector3(-100, 0, 0), release, log.Add, null, null);
            // Two engine steps give the moved objects frames in which to run their start methods.
            Engine.Step(); Engine.Step();

            // Imported UIDs are derived from the region name and the source UID. The lever's
            // trigger and activator use the ".Fixture.Trigger" and ".Fixture.Activator" prefixes
            // instead.
            string bushID = WorldResources.ImportedUID("ChersoneseNewTerrain", "BushSource");
            Assert.Equal(city, bush.gameObject.scene);
            Assert.Equal(bushID, bush.UID);
            Assert.Equal(bush, ItemManager.Instance.GetItem(bushID));
            Assert.Contains(bushID, World.Plugin.ResourceIDs);
            // The three resource IDs belong to the bush, the chest and the sign.
            Assert.Equal(3, World.Plugin.ResourceIDs.Count());
            Assert.Contains("1 gatherables, 1 native chests, 1 readable boards", log[0]);
            resources.Validate(new string[0]);
            Assert.Equal(1, chestTrigger.Starts); Assert.Equal(1, chestActivator.Starts);
            Assert.Equal(city, lever.scene);
            Assert.Equal(WorldResources.ImportedUID("ChersoneseNewTerrain.Fixture.Trigger", "LeverSource"), (string)trigger.Uid);
            Assert.Equal(new Vector3(-70, 0, 0), contraption.StartPosition);
            Assert.Equal(1, contraption.Starts);
            Assert.Equal(WorldResources.ImportedUID("ChersoneseNewTerrain.Fixture.Activator", "LeverEvent"), leverEvent.HolderUID);
            Assert.Equal(1, leverEvent.Starts); Assert.Equal(1, leverEvent.LateInits);
            // Calling the non-public Start again by reflection leaves the start count at 1.
            typeof(Contraption).GetMethod("Start", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).Invoke(contraption, null);
            Assert.Equal(1, contraption.Starts);
        }
    }
}
