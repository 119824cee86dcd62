using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace OpenCierzo.Tests
{
    /// <summary>Builds stand-in scenes for a test and unloads every scene afterwards.</summary>
    public abstract class Stage : IDisposable
    {
        protected static Scene NewScene(string name)
        {
            var scene = SceneManager.CreateScene(name);
            SceneManager.SetActiveScene(scene);
            return scene;
        }

        protected static GameObject Node(string name, Transform parent = null, Vector3 position = default)
        {
            var go = new GameObject(name);
            if (parent) go.transform.SetParent(parent, false);
            go.transform.position = position;
            return go;
        }

        protected static T With<T>(string name, Transform parent = null, Vector3 position = default) where T : Component =>
            Node(name, parent, position).AddComponent<T>();

        /// <summary>A flat grid of triangles from (x0, z0) to (x1, z1) in steps of size, at height y.</summary>
        protected static Mesh Grid(float x0, float x1, float z0, float z1, float size, float y)
        {
            var vertices = new List<Vector3>(); var triangles = new List<int>();
            int nx = Mathf.RoundToInt((x1 - x0) / size), nz = Mathf.RoundToInt((z1 - z0) / size);
            for (int j = 0; j <= nz; j++) for (int i = 0; i <= nx; i++) vertices.Add(new Vector3(x0 + i * size, y, z0 + j * size));
            for (int j = 0; j < nz; j++)
                for (int i = 0; i < nx; i++)
                {
                    int a = j * (nx + 1) + i, b = a + 1, c = a + nx + 1, d = c + 1;
                    triangles.AddRange(new[] { a, c, b, b, c, d });
                }
            var mesh = new Mesh { name = "Grid" };
            mesh.SetVertices(vertices); mesh.SetTriangles(triangles, 0);
            return mesh;
        }

        /// <summary>A rendered, colliding ground tile with the mesh.</summary>
        protected static MeshFilter Tile(string name, Transform parent, Mesh mesh)
        {
            var filter = With<MeshFilter>(name, parent);
            filter.sharedMesh = mesh;
            filter.gameObject.AddComponent<MeshRenderer>();
            filter.gameObject.AddComponent<MeshCollider>().sharedMesh = mesh;
            return filter;
        }

        public virtual void Dispose()
        {
            // The joined world a test armed ends, and a fault it provoked is cleared, the way an
            // unload and a return to the main menu do.
            Plugin.Armed = false;
            WorldPersistence.EndSession();
            WorldPersistence.Faulted = false;
            OutdoorFoliage.Clear();
            if (Plugin.Instance) { World.Use("failed", false); World.Use("ready", false); }
            for (int i = SceneManager.sceneCount - 1; i >= 0; i--) SceneManager.UnloadScene(SceneManager.GetSceneAt(i));
        }
    }
}
