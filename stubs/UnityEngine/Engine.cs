// Stand-in for the engine assembly UnityEngine: the frame loop that the host and tests drive,
// time, the application, logging and the message calls of the lifecycle.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    /// <summary>The engine's player loop: the host and tests call <see cref="Step"/> once a frame.</summary>
    public static class Engine
    {
        static readonly List<MonoBehaviour> behaviours = new List<MonoBehaviour>();
        static readonly List<Object> destroyQueue = new List<Object>();
        static readonly List<Coroutine> endOfFrame = new List<Coroutine>();
        static readonly Dictionary<(Type, string), MethodInfo> messages = new Dictionary<(Type, string), MethodInfo>();
        internal static int suspended;
        /// <summary>Runs once a frame after the updates: the stand-in network layer delivers its events here.</summary>
        public static event Action FrameEnd;

        public static void Step(float deltaTime = 1f / 60f)
        {
            Time.Advance(deltaTime);
            foreach (var mb in behaviours.ToArray())
            {
                if (!Live(mb) || mb.started) continue;
                mb.started = true; Message(mb, "Start");
            }
            foreach (var mb in behaviours.ToArray()) if (Live(mb) && mb.started) Message(mb, "Update");
            foreach (var mb in behaviours.ToArray())
            {
                if (!Live(mb)) continue;
                foreach (var inv in mb.invokes.Where(i => i.Value <= Time.time).ToArray()) { mb.invokes.Remove(inv); Message(mb, inv.Key, true); }
                // Any other yielded value, such as 0 or a plain object, keeps the coroutine
                // waiting for good here, because only null, a finished AsyncOperation, an elapsed
                // wait or a finished inner coroutine resumes it; Unity resumes after such values
                // on the next frame.
                foreach (var c in mb.coroutines.ToArray()) if (c.frame == Time.frameCount) continue; else if (c.waiting == null || c.waiting is AsyncOperation op && op.isDone || c.resumeAt > 0 && Time.time >= c.resumeAt || c.waiting is Coroutine inner && inner.done) Advance(c);
            }
            foreach (var mb in behaviours.ToArray()) if (Live(mb) && mb.started) Message(mb, "LateUpdate");
            AsyncOperation.Tick();
            FrameEnd?.Invoke();
            foreach (var c in endOfFrame.ToArray()) { endOfFrame.Remove(c); if (!c.done && c.owner && c.owner.gameObject.activeInHierarchy) Advance(c); }
            foreach (var o in destroyQueue.ToArray()) o.DestroyNow();
            destroyQueue.Clear();
            behaviours.RemoveAll(b => b.destroyed);
        }

        static bool Live(MonoBehaviour mb) => !mb.destroyed && mb.awoken && mb.enabled && mb.gameObject && mb.gameObject.activeInHierarchy;

        internal static void Track(MonoBehaviour mb) => behaviours.Add(mb);
        internal static void QueueDestroy(Object o) { if (!destroyQueue.Contains(o)) destroyQueue.Add(o); }

        internal static void Destroying(MonoBehaviour mb)
        {
            if (mb.onEnabled) { mb.onEnabled = false; Message(mb, "OnDisable"); }
            if (mb.awoken) Message(mb, "OnDestroy");
            mb.StopAllCoroutines();
        }

        internal static void Refresh(GameObject go)
        {
            if (suspended > 0 || !go) return;
            foreach (var mb in go.GetComponentsInChildren<MonoBehaviour>(true)) Refresh(mb);
        }

        internal static void Refresh(MonoBehaviour mb)
        {
            if (suspended > 0 || mb.destroyed) return;
            bool active = mb.gameObject.activeInHierarchy;
            if (active && !mb.awoken) { mb.awoken = true; Message(mb, "Awake"); if (mb.destroyed) return; }
            if (active && mb.enabled && !mb.onEnabled) { mb.onEnabled = true; Message(mb, "OnEnable"); }
            else if ((!active || !mb.enabled) && mb.onEnabled) { mb.onEnabled = false; Message(mb, "OnDisable"); }
            if (!active) { foreach (var c in mb.coroutines) c.done = true; mb.coroutines.Clear(); }
        }

        /// <summary>Calls a message method of any visibility that the behaviour's class declares; true if it had one.</summary>
        internal static bool Message(MonoBehaviour mb, string name, bool parameterless = true)
        {
            var t = mb.GetType();
            if (!messages.TryGetValue((t, name), out var m))
            {
                for (var k = t; k != null && m == null; k = k.BaseType)
                    m = k.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                messages[(t, name)] = m;
            }
            if (m == null) return false;
            try
            {
                var result = m.Invoke(mb, null);
                if (result is IEnumerator routine && mb.gameObject.activeInHierarchy) mb.StartCoroutine(routine);
            }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException ?? e); }
            return true;
        }

        internal static void Advance(Coroutine c)
        {
            c.waiting = null; c.resumeAt = 0; c.frame = Time.frameCount;
            while (!c.done && c.stack.Count > 0)
            {
                var top = c.stack.Peek();
                bool more;
                try { more = top.MoveNext(); }
                catch (Exception e) { Debug.LogException(e); c.done = true; break; }
                if (!more) { c.stack.Pop(); continue; }
                var y = top.Current;
                if (y is IEnumerator nested) { c.stack.Push(nested); continue; }
                if (y is WaitForEndOfFrame) { endOfFrame.Add(c); c.waiting = y; return; }
                if (y is WaitForSeconds w) { c.resumeAt = Time.time + w.seconds; c.waiting = y; return; }
                // Realtime waits count scaled Time.time here, so with timeScale 0.5 a 1-second
                // WaitForSecondsRealtime lasts 2 stepped seconds; Unity's waits real time,
                // unaffected by timeScale.
                if (y is WaitForSecondsRealtime wr) { c.resumeAt = Time.time + wr.seconds; c.waiting = y; return; }
                c.waiting = y; return;
            }
            c.done = true; c.owner?.coroutines.Remove(c);
        }

        /// <summary>Builds a scene's content with the lifecycle held until the whole content exists, as a scene load does.</summary>
        internal static void Build(Action build, Scene scene)
        {
            suspended++;
            try { build(); }
            finally { suspended--; }
            foreach (var root in scene.GetRootGameObjects()) Refresh(root);
        }
    }

    public static class Time
    {
        public static int frameCount { get; private set; }
        public static float time { get; private set; }
        public static float deltaTime { get; private set; }
        public static float unscaledTime { get; private set; }
        public static float unscaledDeltaTime { get; private set; }
        public static float realtimeSinceStartup { get; private set; }
        public static float timeScale { get; set; } = 1f;
        /// <summary>
        /// realtimeSinceStartup and unscaledTime advance by the step's given delta, not by
        /// wall-clock time as in Unity.
        /// </summary>
        internal static void Advance(float dt)
        {
            frameCount++; unscaledDeltaTime = dt; deltaTime = dt * timeScale;
            unscaledTime += dt; realtimeSinceStartup += dt; time += deltaTime;
        }
    }

    public static class Application
    {
        /// <summary>The game's data folder; the host sets it.</summary>
        public static string dataPath { get; set; } = "";
        public static bool isPlaying => true;
        public static string version { get; set; } = "";
    }

    public static class Debug
    {
        public static void Log(object message) => Console.WriteLine("[Unity] " + message);
        public static void LogWarning(object message) => Console.WriteLine("[Unity warning] " + message);
        public static void LogError(object message) => Console.WriteLine("[Unity error] " + message);
        public static void LogException(Exception e) => Console.WriteLine("[Unity exception] " + e);
    }

    public static class Resources
    {
        /// <summary>
        /// Components and game objects are found only under scene roots, inactive ones included;
        /// Unity's call also returns prefabs and other loaded assets that are in no scene.
        /// </summary>
        public static T[] FindObjectsOfTypeAll<T>() where T : Object =>
            typeof(Component).IsAssignableFrom(typeof(T)) || typeof(T) == typeof(GameObject) ? InScenes<T>()
            : Object.assets.Select(w => w.TryGetTarget(out var o) ? o : null).OfType<T>().Where(o => o).ToArray();
        static T[] InScenes<T>() where T : Object =>
            SceneManager.AllRoots().SelectMany(r => r.GetComponentsInChildren(typeof(T), true)).Select(c => typeof(T) == typeof(GameObject) ? (Object)c.gameObject : c).OfType<T>().ToArray();
    }

    public class AsyncOperation : YieldInstruction
    {
        static readonly List<AsyncOperation> pending = new List<AsyncOperation>();
        internal Action complete;
        int frames;
        public bool isDone { get; private set; }
        public float progress { get; private set; }
        public bool allowSceneActivation { get; set; } = true;
        public int priority { get; set; }
        public event Action<AsyncOperation> completed;
        internal AsyncOperation(Action complete, int frames) { this.complete = complete; this.frames = frames; pending.Add(this); }
        internal static void Tick()
        {
            foreach (var op in pending.ToArray())
            {
                // Operations finish after a set count of Tick frames, with progress rising 0.3 a
                // frame up to 0.9, not after real loading work as in Unity; with
                // allowSceneActivation false they hold at 0.9 as Unity's do.
                if (--op.frames > 0) { op.progress = Mathf.Min(.9f, op.progress + .3f); continue; }
                if (!op.allowSceneActivation) { op.progress = .9f; continue; }
                pending.Remove(op); op.complete?.Invoke(); op.progress = 1f; op.isDone = true; op.completed?.Invoke(op);
            }
        }
    }
}
