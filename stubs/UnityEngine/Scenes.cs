// Stand-in for the engine assembly UnityEngine: named scenes with root objects, additive loading
// from builders that the host or a test registers, and the engine's private load callbacks.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;

namespace UnityEngine.SceneManagement
{
    /// <summary>
    /// Scenes are handles into a static table. Loads run builders registered by name instead of
    /// reading scene files, unloads destroy the roots, and load and unload events fire through the
    /// two private callbacks.
    /// </summary>
    public enum LoadSceneMode { Single, Additive }

    public struct Scene : IEquatable<Scene>
    {
        readonly int handle;
        internal Scene(int handle) { this.handle = handle; }
        internal SceneManager.Data data => SceneManager.Get(handle);
        internal int handle_ => handle;
        public string name => data?.name;
        /// <summary>
        /// The path is always built from the name under Assets/Scenes, whereas Unity returns the
        /// scene's real asset path.
        /// </summary>
        public string path => data == null ? null : "Assets/Scenes/" + data.name + ".unity";
        public bool isLoaded => data != null && data.loaded;
        public int buildIndex => data?.buildIndex ?? -1;
        public bool IsValid() => data != null;
        public GameObject[] GetRootGameObjects() => data == null ? new GameObject[0] : data.roots.Where(r => r).ToArray();
        public void GetRootGameObjects(List<GameObject> roots) { roots.Clear(); roots.AddRange(GetRootGameObjects()); }
        public static bool operator ==(Scene a, Scene b) => a.handle == b.handle;
        public static bool operator !=(Scene a, Scene b) => a.handle != b.handle;
        public bool Equals(Scene o) => handle == o.handle;
        public override bool Equals(object o) => o is Scene s && Equals(s);
        public override int GetHashCode() => handle;
        public override string ToString() => name;
    }

    public static class SceneManager
    {
        internal sealed class Data { public string name; public bool loaded; public int buildIndex = -1; public readonly List<GameObject> roots = new List<GameObject>(); }
        static readonly Dictionary<int, Data> scenes = new Dictionary<int, Data>();
        static readonly Dictionary<string, Action<Scene>> builders = new Dictionary<string, Action<Scene>>();
        static readonly Dictionary<string, int> buildIndices = new Dictionary<string, int>();
        static int nextHandle = 1, active;

        public static event Action<Scene, LoadSceneMode> sceneLoaded;
        public static event Action<Scene> sceneUnloaded;
        public static event Action<Scene, Scene> activeSceneChanged;

        internal static Data Get(int handle) => scenes.TryGetValue(handle, out var d) ? d : null;
        internal static Scene DontDestroyScene { get { var s = GetSceneByName("DontDestroyOnLoad"); return s.IsValid() ? s : CreateScene("DontDestroyOnLoad"); } }

        /// <summary>Registers what a scene holds: the stand-in for its file. A load runs the builder into the new scene.</summary>
        public static void RegisterBuilder(string name, Action<Scene> build, int buildIndex = -1) { builders[name] = build; buildIndices[name] = buildIndex; }

        public static int sceneCount => scenes.Values.Count(d => d.loaded && d.name != "DontDestroyOnLoad");
        public static Scene GetSceneAt(int i) => new Scene(scenes.Where(p => p.Value.loaded && p.Value.name != "DontDestroyOnLoad").ElementAt(i).Key);
        public static Scene CreateScene(string name)
        {
            int h = nextHandle++; scenes[h] = new Data { name = name, loaded = true };
            if (active == 0 && name != "DontDestroyOnLoad") active = h;
            return new Scene(h);
        }
        /// <summary>
        /// Unity always has an active scene. Here, a scene named Untitled is created on demand when
        /// none is active.
        /// </summary>
        public static Scene GetActiveScene() { if (active == 0 || Get(active) == null) active = CreateScene("Untitled").handle_; return new Scene(active); }
        public static bool SetActiveScene(Scene s)
        {
            if (!s.isLoaded) return false;
            var old = GetActiveScene(); active = s.handle_; activeSceneChanged?.Invoke(old, s); return true;
        }
        public static Scene GetSceneByName(string name) => new Scene(scenes.FirstOrDefault(p => p.Value.name == name).Key);
        public static void MoveGameObjectToScene(GameObject go, Scene scene)
        {
            if (go.transform.parent) throw new ArgumentException("Gameobject is not a root in a scene");
            RemoveRoot(go); AddRoot(go, scene);
        }

        public static AsyncOperation LoadSceneAsync(string name, LoadSceneMode mode)
        {
            if (!builders.TryGetValue(name, out var build)) { Debug.LogError("Scene '" + name + "' couldn't be loaded."); return null; }
            return new AsyncOperation(() => Load(name, mode, build), 3);
        }
        public static AsyncOperation LoadSceneAsync(string name) => LoadSceneAsync(name, LoadSceneMode.Single);
        static void Load(string name, LoadSceneMode mode, Action<Scene> build)
        {
            if (mode == LoadSceneMode.Single)
                foreach (var h in scenes.Where(p => p.Value.loaded && p.Value.name != "DontDestroyOnLoad").Select(p => p.Key).ToArray()) Unload(new Scene(h));
            int handle = nextHandle++;
            var data = new Data { name = name, buildIndex = buildIndices.TryGetValue(name, out var index) ? index : -1 };
            scenes[handle] = data;
            var scene = new Scene(handle);
            Engine.Build(() => { int previous = active; active = handle; try { build(scene); } finally { active = previous; } }, scene);
            data.loaded = true;
            if (mode == LoadSceneMode.Single || Get(active) == null) SetActiveScene(scene);
            Internal_SceneLoaded(scene, mode);
        }
        public static AsyncOperation UnloadSceneAsync(string name) { var s = GetSceneByName(name); return s.IsValid() ? UnloadSceneAsync(s) : null; }
        public static AsyncOperation UnloadSceneAsync(Scene s) => new AsyncOperation(() => Unload(s), 1);
        public static bool UnloadScene(Scene s) { if (!s.IsValid()) return false; Unload(s); return true; }
        static void Unload(Scene s)
        {
            var data = s.data; if (data == null) return;
            foreach (var r in data.roots.ToArray()) if (r) r.DestroyNow();
            data.loaded = false;
            Internal_SceneUnloaded(s);
            scenes.Remove(s.handle_);
            if (active == s.handle_) active = scenes.FirstOrDefault(p => p.Value.loaded && p.Value.name != "DontDestroyOnLoad").Key;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        static void Internal_SceneLoaded(Scene scene, LoadSceneMode mode) { sceneLoaded?.Invoke(scene, mode); }
        [MethodImpl(MethodImplOptions.NoInlining)]
        static void Internal_SceneUnloaded(Scene scene) { sceneUnloaded?.Invoke(scene); }

        internal static void AddRoot(GameObject go, Scene scene) { go.sceneHandle = scene.handle_; var d = scene.data; if (d != null && !d.roots.Contains(go)) d.roots.Add(go); }
        internal static void RemoveRoot(GameObject go) { Get(go.sceneHandle)?.roots.Remove(go); }
        internal static IEnumerable<GameObject> LoadedRoots() => scenes.Values.Where(d => d.loaded).SelectMany(d => d.roots.ToArray()).Where(r => r);
        internal static IEnumerable<GameObject> AllRoots() => scenes.Values.SelectMany(d => d.roots.ToArray()).Where(r => r);
    }
}
