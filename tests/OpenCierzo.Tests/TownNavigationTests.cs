/*
 * Checks that an enemy in the joined town routes on TownNavigation's agent type across the gate,
 * and is handed back to the default outdoor type once it is beyond the gate. The town and region
 * scenes each get Environment, MapBounds and a colliding floor tile. A town navmesh is registered
 * before BeforeLoad and an outdoor navmesh after it. The triangles that the outdoor mesh adds are
 * passed to Begin, and Poll is driven until it reports ready.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.AI;
using Xunit;

namespace OpenCierzo.Tests
{
    public class TownNavigationTests : Stage
    {
        /// <summary>
        /// A NavMeshData built from a Grid of 5-unit cells. Every triangle gets area 0, one entry
        /// per three indices.
        /// </summary>
        internal static NavMeshData Plane(float x0, float x1, float z0, float z1)
        {
            var grid = Grid(x0, x1, z0, z1, 5, 0f);
            var data = new NavMeshData { name = "NavMesh" };
            data.SetTriangles(grid.vertices, grid.triangles, new int[grid.triangles.Length / 3]);
            return data;
        }

        [Fact]
        public void AnEnemyInTheTownRoutesOnTheTownPathsAndReturnsToTheOutdoorMeshBeyondTheGate()
        {
            World.InstallGuards();
            var city = NewScene(Plugin.City);
            var cityEnvironment = Node("Environment").transform;
            Node("MapBounds", cityEnvironment);
            var cityAssets = Node("Assets", cityEnvironment).transform;
            // The town floor spans x from -40 to 20 and the region floor spans -20 to 120, so the
            // two overlap around the gate at the origin.
            Tile("TownFloor", Node("Terrain", cityAssets).transform, Grid(-40, 20, -30, 30, 5, 0f));
            var region = NewScene("ChersoneseNewTerrain");
            var regionEnvironment = Node("Environment").transform;
            Node("MapBounds", regionEnvironment);
            Tile("RegionFloor", Node("Terrain", Node("Assets", regionEnvironment).transform).transform, Grid(-20, 120, -60, 60, 5, 0f));
            var townMesh = NavMesh.AddNavMeshData(Plane(-40, 0, -30, 30));
            var navigation = new TownNavigation();
            NavMeshDataInstance outdoorMesh = default;
            try
            {
                navigation.BeforeLoad();
                // Triangulating before and after the outdoor mesh is added isolates the outdoor
                // triangles, which are the ones passed to Begin.
                var before = NavMesh.CalculateTriangulation();
                outdoorMesh = NavMesh.AddNavMeshData(Plane(0, 120, -60, 60));
                var exterior = NavigationTriangles.Added(before, NavMesh.CalculateTriangulation());
                var log = new List<string>();
                navigation.Begin(city, region, Vector3.zero, Vector3.right, exterior, log.Add);
                bool ready = false;
                for (int i = 0; i < 10 && !ready; i++) { Engine.Step(); ready = navigation.Poll(); }
                Assert.True(ready);

                UnityEngine.SceneManagement.SceneManager.SetActiveScene(city);
                // The body stays inactive while its components are added, so they start up
                // together when it is activated.
                var body = new GameObject("Bandit"); body.SetActive(false);
                body.transform.position = new Vector3(-10, 0, 0);
                body.AddComponent<CharacterStats>();
                var agent = body.AddComponent<NavMeshAgent>();
                var ai = body.AddComponent<CharacterAI>();
                body.AddComponent<Character>();
                body.SetActive(true);
                Engine.Step(); Engine.Step();
                // A destination at x = 100 must give a complete path on the town type that ends
                // beyond x = 75.
                ai.SetDestination(new Vector3(100, 0, 0), false);
                navigation.Route(ai, true);
                Assert.Equal(navigation.Type, agent.agentTypeID);
                Assert.True(agent.hasPath);
                Assert.Equal(NavMeshPathStatus.PathComplete, agent.pathStatus);
                Assert.True(agent.path.corners.Last().x > 75f);

                // Beyond the gate's outdoor collar the enemy is handed back to the outdoor mesh.
                body.transform.position = new Vector3(90, 0, 0);
                // At x = 90 the agent is switched back to type 0.
                navigation.Route(ai, true);
                Assert.Equal(0, agent.agentTypeID);
            }
            finally { navigation.Dispose(); townMesh.Remove(); outdoorMesh.Remove(); }
        }
    }
}
