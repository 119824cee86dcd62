/*
 * Tests the scene edits made when regions are joined. These cover the boundary collider audit and
 * the opening at the entrance, the hysteresis on an imported boundary, re-anchoring of
 * static-batched renderers under an offset, and outdoor navigation that links the town mesh
 * through the gate. Each test builds its own minimal scene objects and checks both the accepted
 * case and the refusal, which is an InvalidOperationException.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.AI;
using Xunit;

namespace OpenCierzo.Tests
{
    public class SceneTests : Stage
    {
        [Fact]
        public void BoundaryAuditAcceptsOnlyDisabledEntranceColliders()
        {
            NewScene("CierzoNewTerrain");
            var bounds = Node("MapBounds").transform;
            var entrance = With<BoxCollider>("Entrance", bounds);
            var wall = With<BoxCollider>("Wall", bounds, new Vector3(10, 0, 0));
            var audit = new BoundaryAudit(bounds, "Entrance");
            var log = new List<string>();
            // Verify refuses while the entrance collider is still enabled. OpenFront reports one
            // collider opened, after which Verify passes and logs the one remaining wall.
            Assert.Throws<InvalidOperationException>(() => audit.Verify(log.Add));
            Assert.Equal(1, BoundaryOpening.OpenFront(bounds, "Entrance", log.Add));
            audit.Verify(log.Add);
            Assert.Contains("1 non-entrance colliders", log.Last());
            // Moving the wall by 0.01 after the audit was created makes Verify refuse again.
            wall.transform.position += Vector3.up * .01f;
            Assert.Throws<InvalidOperationException>(() => audit.Verify(log.Add));
        }

        [Fact]
        public void ImportedBoundaryFollowsTheGateWithHysteresis()
        {
            NewScene("ChersoneseNewTerrain");
            // A cube of this size is accepted; the final check shows that a depth of 100 is
            // refused when the scope is constructed.
            var cube = With<BoxCollider>("Cube (41)"); cube.size = new Vector3(35, 260, 2950);
            var scope = new ImportedBoundaryScope(cube, s => { });
            // The collider stays on at -0.5 and turns off only at -1.5; once off, it stays off at
            // 0.9 and turns back on at 1.1.
            scope.Update(.5f); Assert.True(cube.enabled);
            scope.Update(-.5f); Assert.True(cube.enabled);
            scope.Update(-1.5f); Assert.False(cube.enabled);
            scope.Update(.9f); Assert.False(cube.enabled);
            scope.Update(1.1f); Assert.True(cube.enabled);
            cube.size = new Vector3(35, 260, 100);
            Assert.Throws<InvalidOperationException>(() => new ImportedBoundaryScope(cube, s => { }));
        }

        [Fact]
        public void BatchRelocationAnchorsOrphansAndRefusesForeignRoots()
        {
            var other = NewScene("Other");
            var foreign = Node("Foreign");
            var region = NewScene("ChersoneseNewTerrain");
            var root = Node("Environment");
            var rock = With<MeshRenderer>("Rock", root.transform, new Vector3(1, 0, 0)); rock.isPartOfStaticBatch = true;
            var offset = new Vector3(100, 2, -50);
            // A root from another scene makes the whole call throw, and the valid root is left
            // unmoved at the origin.
            Assert.Throws<InvalidOperationException>(() => StaticBatchRelocator.Relocate(region, new[] { root, foreign }, offset));
            Assert.Equal(Vector3.zero, root.transform.position);

            // Returns 1 for the one batched renderer. The new anchor root sits at the offset, and
            // the rock moves from (1, 0, 0) to (101, 2, -50).
            Assert.Equal(1, StaticBatchRelocator.Relocate(region, new[] { root }, offset));
            var anchor = region.GetRootGameObjects().Single(g => g.name == "OpenCierzo_StaticBatchAnchor");
            Assert.Equal(anchor.transform, rock.staticBatchRootTransform);
            Assert.Equal(offset, anchor.transform.position);
            Assert.Equal(new Vector3(101, 2, -50), rock.transform.position);
        }

        /// <summary>
        /// A NavMeshData rectangle made of two triangles, both with area 0.
        /// </summary>
        static NavMeshData Plane(string name, float x0, float x1, float z0, float z1)
        {
            var data = new NavMeshData { name = name };
            data.SetTriangles(new[] { new Vector3(x0, 0, z0), new Vector3(x0, 0, z1), new Vector3(x1, 0, z1), new Vector3(x1, 0, z0) }, new[] { 0, 1, 2, 0, 2, 3 }, new[] { 0, 0 });
            return data;
        }

        [Fact]
        public void OutdoorNavigationAttachesTheTranslatedRegionAndLinksTheOpenGate()
        {
            NewScene("CierzoNewTerrain");
            // The town mesh ends at x = -1.5, leaving a 3-unit gap at the gate.
            var town = NavMesh.AddNavMeshData(Plane("Town", -40, -1.5f, -10, 10));
            var navigation = new OutdoorNavigation();
            try
            {
                navigation.BeforeLoad();
                // This spans x from -498.5 to -300; Activate's offset of 500 puts it at 1.5 to
                // 200, which is why x = 100 can be sampled.
                var region = Plane("NavMesh", 1.5f - 500, 200 - 500, -10, 10);
                var log = new List<string>();
                navigation.Activate(new Vector3(500, 0, 0), Vector3.zero, Vector3.right, log.Add);
                // Six indices make the two triangles of the approach.
                Assert.Equal(6, navigation.JoinedApproach.indices.Length);
                Assert.True(NavMesh.SamplePosition(new Vector3(100, 0, 0), out _, .1f, -1));

                var path = new NavMeshPath();
                // With the gate closed, a path across the gap is only partial; with it open, the
                // path is complete.
                navigation.Update(false);
                NavMesh.CalculatePath(new Vector3(-20, 0, 0), new Vector3(20, 0, 0), -1, path);
                Assert.Equal(NavMeshPathStatus.PathPartial, path.status);
                navigation.Update(true);
                NavMesh.CalculatePath(new Vector3(-20, 0, 0), new Vector3(20, 0, 0), -1, path);
                Assert.Equal(NavMeshPathStatus.PathComplete, path.status);

                // The log ends with "1/1" for these two points, and a point at x = 400, beyond the
                // region, throws.
                navigation.ValidateSpawns(new[] { new Vector3(80, 0, 0), new Vector3(-20, 0, 0) }, log.Add);
                Assert.Contains("1/1", log.Last());
                Assert.Throws<InvalidOperationException>(() => navigation.ValidateSpawns(new[] { new Vector3(400, 0, 0) }, log.Add));
            }
            finally { navigation.Dispose(); town.Remove(); }
        }
    }
}
