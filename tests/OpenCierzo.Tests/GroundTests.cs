/*
 * Tests joining the town and region terrain at the seam plane x = 0. GroundJoin is built from both
 * terrain roots, then each side is validated and trimmed with its own outward direction. SeamLine
 * and At sample each trimmed tile's profile along the seam, so the two floors can be compared
 * point by point. Further tests cover refusing floors too far apart, the fractions at which seam
 * edges split, cutting water and fitting path meshes to a floor collider.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Xunit;

namespace OpenCierzo.Tests
{
    public class GroundTests : Stage
    {
        // The seam's (lateral, height) polyline of a trimmed tile: its indexed vertices on the seam.
        static List<Vector2> SeamLine(MeshFilter tile)
        {
            var v = tile.sharedMesh.vertices;
            return tile.sharedMesh.triangles.Distinct().Select(i => tile.transform.TransformPoint(v[i])).Where(p => Mathf.Abs(p.x) < 1e-3f)
                .Select(p => new Vector2(p.z, p.y)).OrderBy(p => p.x).ToList();
        }
        /// <summary>
        /// Interpolates on the first segment whose end z reaches the query. A query before the
        /// first point is extrapolated from the first segment, and one past the last point throws.
        /// </summary>
        static float At(List<Vector2> line, float z)
        {
            for (int i = 1; i < line.Count; i++)
                if (z <= line[i].x + 1e-4f) return Mathf.LerpUnclamped(line[i - 1].y, line[i].y, (z - line[i - 1].x) / (line[i].x - line[i - 1].x));
            throw new InvalidOperationException("Outside the seam line");
        }

        [Fact]
        public void TownAndRegionFloorsMeetAtTheSeamWithoutAStep()
        {
            var city = NewScene("CierzoNewTerrain");
            var cityTerrain = Node("Terrain").transform;
            var town = Tile("TownTile", cityTerrain, Grid(-18, 18, -16, 16, 4, 0f));
            NewScene("ChersoneseNewTerrain");
            var regionTerrain = Node("Terrain").transform;
            // The town floor is flat at height 0 and the region floor at 0.6.
            var region = Tile("RegionTile", regionTerrain, Grid(-15, 15, -15, 15, 3, .6f));

            var join = new GroundJoin(cityTerrain, regionTerrain, Vector3.zero, Vector3.right);
            TerrainSeam.Validate(cityTerrain, Vector3.zero, Vector3.left, join);
            TerrainSeam.Trim(cityTerrain, Vector3.zero, Vector3.left, c => { }, join);
            TerrainSeam.Trim(regionTerrain, Vector3.zero, Vector3.right, c => { }, join);

            var townLine = SeamLine(town); var regionLine = SeamLine(region);
            // The floors meet halfway between them: (0 + 0.6) / 2 = 0.3.
            Assert.Equal(.3f, At(townLine, 0f), 4);
            // Each line's points must lie on the other line within 10 m of the centre, so neither
            // side leaves a step.
            foreach (var p in townLine.Where(p => p.x > -10f && p.x < 10f)) Assert.Equal(p.y, At(regionLine, p.x), 4);
            foreach (var p in regionLine.Where(p => p.x > -10f && p.x < 10f)) Assert.Equal(p.y, At(townLine, p.x), 4);
            // Far from the seam each floor keeps its own height.
            Assert.Contains(town.sharedMesh.vertices, p => p.x < -10f && p.y == 0f);
            // The trimmed town tile ends at the seam and nothing is left beyond x 0.
            Assert.True(town.sharedMesh.bounds.max.x <= 1e-4f);
        }

        [Fact]
        public void FloorsTooFarApartAreRefused()
        {
            NewScene("CierzoNewTerrain");
            var cityTerrain = Node("Terrain").transform; Tile("TownTile", cityTerrain, Grid(-8, 8, -16, 16, 4, 0f));
            NewScene("ChersoneseNewTerrain");
            // Floors 4 m apart are too far to blend, so the join is refused.
            var regionTerrain = Node("Terrain").transform; Tile("RegionTile", regionTerrain, Grid(-8, 8, -16, 16, 4, 4f));
            Assert.Throws<InvalidOperationException>(() => new GroundJoin(cityTerrain, regionTerrain, Vector3.zero, Vector3.right));
        }

        [Fact]
        public void SeamEdgesSplitAtTheLateralGridInOrder()
        {
            // From 0 to 3, the grid crossings at 1 and 2 give the fractions 1/3 and 2/3; the
            // endpoints are not included.
            var forward = SeamIntervals.Fractions(0f, 3f).ToArray();
            Assert.Equal(new[] { Math.Round(1d / 3, 5), Math.Round(2d / 3, 5) }, forward.Select(f => Math.Round(f, 5)).ToArray());
            var reverse = SeamIntervals.Fractions(.5f, 3.5f).ToArray();
            var mirrored = SeamIntervals.Fractions(3.5f, .5f).ToArray();
            Assert.Equal(3, mirrored.Length);
            // Going from 3.5 down to 0.5 crosses 3, 2 and 1, giving the forward fractions 1/6, 1/2
            // and 5/6 reversed and mirrored as 1 - f.
            Assert.Equal(reverse.Reverse().Select(f => Math.Round(1 - f, 5)).ToArray(), mirrored.Select(f => Math.Round(f, 5)).ToArray());
            Assert.Empty(SeamIntervals.Fractions(2f, 2f));
        }

        [Fact]
        public void WaterBehindTheSeamIsCutAway()
        {
            var region = NewScene("ChersoneseNewTerrain");
            var water = With<WaterRender>("Water");
            water.gameObject.AddComponent<MeshFilter>().sharedMesh = Grid(-10, 10, -10, 10, 5, 1f);
            water.gameObject.AddComponent<MeshRenderer>();
            var log = new List<string>();
            try
            {
                // The water is flat at height 1 and spans x -10 to 10; only its part at x >= 0 may
                // stay.
                WaterSeam.Trim(region, Vector3.zero, Vector3.right, log.Add);
                var mesh = water.GetComponent<MeshFilter>().sharedMesh; var v = mesh.vertices;
                Assert.All(mesh.triangles, i => Assert.True(v[i].x >= -1e-4f));
                Assert.True(WaterSeam.Submerged(new Vector3(5, 0, 0)));
                Assert.False(WaterSeam.Submerged(new Vector3(-5, 0, 0)));
                Assert.False(WaterSeam.Submerged(new Vector3(5, 2, 0)));
                // Depth is the surface height 1 minus the query height 0.
                Assert.Equal(1f, WaterSeam.DepthAt(new Vector3(5, 0, 0)), 4);
                // A point just behind the seam and near the surface still counts as near water.
                Assert.True(WaterSeam.NearWater(new Vector3(-1, 1, 0)));
                Assert.Contains("1 cut at the seam", log.Single());
            }
            finally { WaterSeam.Clear(); }
        }

        [Fact]
        public void TownPathsFollowTheFloorCollider()
        {
            NewScene("CierzoNewTerrain");
            // The top of the box is at 0.2 + 0.4 / 2 = 0.4.
            var floor = With<BoxCollider>("Floor", null, new Vector3(0, .2f, 0)); floor.size = new Vector3(10, .4f, 10);
            var path = Grid(-2, 2, -2, 2, 2, 0f);
            var unused = path.vertices.Length;
            // Each vertex is probed with a ray from 2 m above it, going down 4 m. A hit returns
            // the surface height, and a miss returns null.
            TownFloorMesh.Align(path, p =>
            {
                RaycastHit hit;
                return Physics.Raycast(p + Vector3.up * 2f, Vector3.down, out hit, 4f) ? hit.point.y : (float?)null;
            });
            Assert.All(path.vertices, p => Assert.Equal(.4f, p.y, 4));
            // The bounds must be recalculated after the move, so their centre sits at 0.4 too.
            Assert.Equal(.4f, path.bounds.center.y, 4);
        }
    }
}
