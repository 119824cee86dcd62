using System;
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

        public virtual void Dispose()
        {
            for (int i = SceneManager.sceneCount - 1; i >= 0; i--) SceneManager.UnloadScene(SceneManager.GetSceneAt(i));
        }
    }
}
