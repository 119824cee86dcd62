/*
 * Checks how OutdoorTerrain treats streamed region tiles once the seam at x 0 is trimmed. Tiles
 * straddling or beyond the seam are kept and released, while the tile entirely behind it is
 * discarded. Each Tick cuts meshes the terrain manager sends for kept tiles to x ≥ 0, and consumes
 * sends for discarded tiles without rendering them. The region's scripts are quarantined before
 * the trim, and the finally block disarms the plug-in, restores the previous registration and
 * clears the live seam.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Xunit;

namespace OpenCierzo.Tests
{
    public class OutdoorTerrainTests : Stage
    {
        static TerrainMeshRenderControl Streamed(string name, Transform parent, Mesh mesh)
        {
            var tile = Tile(name, parent, mesh);
            return tile.gameObject.AddComponent<TerrainMeshRenderControl>();
        }

        [Fact]
        public void KeptRegionTilesStreamCutMeshesAndHiddenTilesGetNothing()
        {
            World.InstallGuards();
            NewScene("CierzoNewTerrain");
            var cityTerrain = Node("Terrain").transform; Tile("TownTile", cityTerrain, Grid(-16, 0, -16, 16, 4, 0f));
            var region = NewScene("ChersoneseNewTerrain");
            var regionTerrain = Node("Terrain").transform;
            // Behind spans x -40 to -20, wholly on the town side; Straddling spans -8 to 8; Front
            // spans 30 to 50, wholly on the region side.
            var behind = Streamed("Behind", regionTerrain, Grid(-40, -20, -16, 16, 4, 0f));
            var straddling = Streamed("Straddling", regionTerrain, Grid(-8, 8, -16, 16, 4, 0f));
            var front = Streamed("Front", regionTerrain, Grid(30, 50, -16, 16, 4, 0f));
            var manager = With<TerrainManager>("TerrainManager");
            var terrain = new OutdoorTerrain();
            var previous = World.Get<OutdoorTerrain>("outdoorTerrain");
            World.Use("outdoorTerrain", terrain);
            try
            {
                terrain.Capture(region);
                // The region shutdown, then the trim of the joined world.
                foreach (var script in region.GetRootGameObjects().SelectMany(r => r.GetComponentsInChildren<MonoBehaviour>(true))) World.Plugin.Quarantine(script);
                var join = new GroundJoin(cityTerrain, regionTerrain, Vector3.zero, Vector3.right);
                Plugin.Armed = true;
                TerrainSeam.Trim(regionTerrain, Vector3.zero, Vector3.right, World.Plugin.Quarantine, join);
                var released = new List<MonoBehaviour>();
                terrain.Tick();
                terrain.Activate(released.Add, s => { });
                Assert.True(terrain.Owns(straddling) && terrain.Owns(front));
                Assert.True(terrain.Discarded(behind) && !terrain.Owns(behind));
                // Only the kept tiles are released, Straddling then Front, in that order.
                Assert.Equal(new MonoBehaviour[] { straddling, front }, released);

                var sent = Grid(-8, 8, -16, 16, 2, 0f);
                var lost = Grid(-40, -20, -16, 16, 2, 0f);
                var behindMesh = behind.Rendered;
                manager.Enqueue(straddling, sent); manager.Enqueue(behind, lost);
                terrain.Tick();
                var rendered = straddling.Rendered;
                // The mesh sent for Straddling is replaced by a cut copy that starts at x 0. The
                // mesh sent for Behind is consumed without changing what it renders, leaving the
                // queue empty.
                Assert.NotEqual(sent, rendered);
                Assert.True(rendered.bounds.min.x >= -1e-4f);
                Assert.Equal(behindMesh, behind.Rendered);
                Assert.Equal(0, manager.Pending);
            }
            finally
            {
                Plugin.Armed = false;
                // Disposing twice in a row must not throw.
                terrain.Dispose(); terrain.Dispose();
                World.Use("outdoorTerrain", previous);
                LiveTerrainSeam.Clear();
            }
        }
    }
}
