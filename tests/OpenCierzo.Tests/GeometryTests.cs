/*
 * Unit tests that need no stage. They cover clipping a triangle against a plane, cutting town
 * paths to the town side, diffing navmesh triangulations, decoding half floats and the grass band
 * rule.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.AI;
using Xunit;

namespace OpenCierzo.Tests
{
    public class GeometryTests
    {
        [Fact]
        public void ClipperReusesAVertexOnThePlaneAndDropsAnOutsideTriangle()
        {
            var output = new List<int>(); var calls = new List<(int, int, float)>();
            // The signed distances are 0, 1 and -1. Vertex 0 lies on the plane and is reused,
            // while edge 1 to 2 is cut at t = 1 / (1 - (-1)) = 0.5, giving the new index 3.
            TriangleClipper.Clip(new[] { 0f, 1f, -1f }, 0, 1, 2, (a, b, t) => { calls.Add((a, b, t)); return 3; }, output);
            Assert.Equal(new[] { 0, 1, 3 }, output);
            Assert.Equal(new[] { (1, 2, .5f) }, calls);

            output.Clear();
            TriangleClipper.Clip(new[] { -1f, -2f, -.5f }, 0, 1, 2, (a, b, t) => { calls.Add((a, b, t)); return 9; }, output);
            Assert.Empty(output);
            // calls is not cleared, so Single shows that the fully outside triangle made no new
            // cut.
            Assert.Single(calls);
        }

        [Fact]
        public void TownPathsKeepOnlyTheTownSideOfTheArea()
        {
            // The first triangle lies between x -6 and -4. The second crosses from x -4 to 3. The
            // third, which has area 3, reaches x -20.
            var source = new NavMeshTriangulation
            {
                vertices = new[] { new Vector3(-6, 0, 0), new Vector3(-4, 0, 2), new Vector3(-4, 0, -2), new Vector3(3, 0, 0), new Vector3(-3, 0, 4), new Vector3(-20, 0, 0) },
                indices = new[] { 0, 1, 2, 2, 4, 3, 0, 5, 1 },
                areas = new[] { 0, 0, 3 },
            };
            var mesh = TownPathMesh.Town(source, Vector3.zero, Vector3.right, 0);
            var v = mesh.vertices; var used = mesh.triangles.Distinct().Select(i => v[i]).ToArray();
            // The kept vertices end at x -1, 1 m inside the origin, and new vertices sit on that
            // line; the area-3 triangle is left out.
            Assert.All(used, p => Assert.True(p.x <= -1f + 1e-4f));
            Assert.Contains(used, p => Mathf.Abs(p.x + 1f) < 1e-4f);
            Assert.DoesNotContain(used, p => p.x < -10f);
            // With the origin at x -30, nothing lies on the town side, so no mesh is returned.
            Assert.Null(TownPathMesh.Town(source, new Vector3(-30, 0, 0), Vector3.right, 0));
        }

        [Fact]
        public void AddedTrianglesIgnoreWindingAndMatchDuplicatesOneForOne()
        {
            Vector3 a = new Vector3(0, 0, 0), b = new Vector3(1, 0, 0), c = new Vector3(0, 0, 1), d = new Vector3(1, 0, 1);
            var before = new NavMeshTriangulation { vertices = new[] { a, b, c }, indices = new[] { 0, 1, 2 }, areas = new[] { 0 } };
            // After lists triangle a, b, c twice with different winding, plus the new b, d, c.
            // Because before held only one copy, one copy counts as added.
            var after = new NavMeshTriangulation { vertices = new[] { a, b, c, d }, indices = new[] { 1, 2, 0, 0, 1, 2, 1, 3, 2 }, areas = new[] { 0, 0, 0 } };
            var added = NavigationTriangles.Added(before, after);
            Assert.Equal(new[] { 0, 1, 2, 1, 3, 2 }, added.indices);
            Assert.Equal(2, added.areas.Length);
        }

        [Fact]
        public void HalfFloatsAndGrassBands()
        {
            // IEEE half bits: 0x3C00 is 1, 0xC000 is -2, 0x0001 is the smallest subnormal 2^-24,
            // and 0x7C00 (infinity) must be rejected.
            Assert.Equal(1f, GateData.Half(0x3C00));
            Assert.Equal(-2f, GateData.Half(0xC000));
            Assert.Equal(Mathf.Pow(2, -24), GateData.Half(0x0001));
            Assert.Throws<InvalidDataException>(() => GateData.Half(0x7C00));
            Assert.False(FoliageJoinMath.KeepGrass(3f, 50f, 3f, 10f));
            Assert.True(FoliageJoinMath.KeepGrass(13f, 0f, 3f, 10f));
            Assert.False(FoliageJoinMath.KeepGrass(12.9f, 20.9f, 3f, 10f));
            Assert.True(FoliageJoinMath.KeepGrass(4f, -21f, 3f, 10f));
        }
    }
}
