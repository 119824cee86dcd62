// Stand-in for the engine assembly UnityEngine: objects, the hierarchy, components and the
// MonoBehaviour lifecycle.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    [Flags] public enum HideFlags { None = 0, HideInHierarchy = 1, HideInInspector = 2, DontSaveInEditor = 4, NotEditable = 8, DontSaveInBuild = 16, DontUnloadUnusedAsset = 32, DontSave = 52, HideAndDontSave = 61 }
    public enum SendMessageOptions { RequireReceiver, DontRequireReceiver }

    public class Object
    {
        static int nextId;
        int id = ++nextId;
        internal bool destroyed;
        internal static readonly List<WeakReference<Object>> assets = new List<WeakReference<Object>>();
        public Object() { if (!(this is Component) && !(this is GameObject)) assets.Add(new WeakReference<Object>(this)); }
        string objectName = "";
        public virtual string name { get => objectName; set => objectName = value ?? ""; }
        public int GetInstanceID() => id;

        static bool IsNull(Object o) => o is null || o.destroyed;
        public static implicit operator bool(Object o) => !IsNull(o);
        public static bool operator ==(Object a, Object b) { bool an = IsNull(a), bn = IsNull(b); return an || bn ? an && bn : ReferenceEquals(a, b); }
        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object o) => o is Object other ? this == other : o is null && IsNull(this);
        public override int GetHashCode() => id;
        public override string ToString() => name + " (" + GetType().FullName + ")";

        // Destroy takes effect at the end of the frame, as in the engine.
        public static void Destroy(Object o) { if (o) Engine.QueueDestroy(o); }
        /// <summary>
        /// The delay is ignored in this stub, so the object is queued for the end of the current
        /// frame; Unity waits the given number of seconds first.
        /// </summary>
        public static void Destroy(Object o, float delay) => Destroy(o);
        public static void DestroyImmediate(Object o) { if (o) o.DestroyNow(); }
        /// <summary>
        /// allowAssets is ignored in this stub, so an asset is destroyed either way; Unity refuses
        /// to destroy an asset unless it is true.
        /// </summary>
        public static void DestroyImmediate(Object o, bool allowAssets) => DestroyImmediate(o);
        public static void DontDestroyOnLoad(Object o)
        {
            var go = o as GameObject ?? (o as Component)?.gameObject;
            if (go) SceneManager.MoveGameObjectToScene(go.transform.root.gameObject, SceneManager.DontDestroyScene);
        }
        internal virtual void DestroyNow() { destroyed = true; }

        public static T Instantiate<T>(T original) where T : Object => (T)Instantiate((Object)original);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => Instantiate(original, parent, false);
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object => (T)Clone(original, parent, worldPositionStays, null);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object => (T)Clone(original, null, true, Tuple.Create(position, rotation));
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object
        {
            var copy = (T)Clone(original, parent, true, Tuple.Create(position, rotation));
            return copy;
        }
        public static Object Instantiate(Object original) => Clone(original, null, true, null);

        static Object Clone(Object original, Transform parent, bool stays, Tuple<Vector3, Quaternion> pose)
        {
            if (!original) throw new ArgumentException("The Object you want to instantiate is null.");
            var go = original as GameObject ?? (original as Component)?.gameObject;
            if (go == null) { var copy = original.CopyAsset(); copy.name = original.name + "(Clone)"; return copy; }
            var map = new Dictionary<Object, Object>();
            var root = GameObject.CloneTree(go, map);
            root.name = go.name + "(Clone)";
            var t = root.transform;
            if (parent) t.SetParent(parent, false);
            else SceneManager.AddRoot(root, SceneManager.GetActiveScene());
            if (pose != null) { t.position = pose.Item1; t.rotation = pose.Item2; }
            else if (parent && stays) { t.position = go.transform.position; t.rotation = go.transform.rotation; }
            else if (!parent) { t.localPosition = go.transform.position; t.localRotation = go.transform.rotation; }
            foreach (var c in map.Values.OfType<Component>()) GameObject.Remap(c, map);
            Engine.Refresh(root);
            return map[original];
        }

        internal virtual Object CopyAsset() { var copy = (Object)MemberwiseClone(); copy.id = ++nextId; copy.destroyed = false; assets.Add(new WeakReference<Object>(copy)); return copy; }
        internal Object ShallowCopy() { var copy = (Object)MemberwiseClone(); copy.id = ++nextId; return copy; }

        public static T FindObjectOfType<T>() where T : Object => FindObjectsOfType<T>().FirstOrDefault();
        public static T[] FindObjectsOfType<T>() where T : Object => FindObjectsOfType(typeof(T)).Cast<T>().ToArray();
        /// <summary>
        /// Only components are collected here, so asking for typeof(GameObject) gives an empty
        /// array in this stub; Unity returns the active game objects.
        /// </summary>
        public static Object[] FindObjectsOfType(Type type) =>
            SceneManager.LoadedRoots().SelectMany(r => r.GetComponentsInChildren(type, false)).Select(c => type == typeof(GameObject) ? (Object)c.gameObject : c).ToArray();
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        internal int sceneHandle;
        bool active = true;

        public GameObject() : this("New Game Object") { }
        public GameObject(string name) : this(name, true) { }
        public GameObject(string name, params Type[] types) : this(name, true) { foreach (var t in types) AddComponent(t); }
        internal GameObject(string name, bool register)
        {
            this.name = name;
            var t = new Transform { owner = this };
            components.Add(t);
            if (register) SceneManager.AddRoot(this, SceneManager.GetActiveScene());
        }

        public Transform transform => (Transform)components[0];
        public GameObject gameObject => this;
        public bool activeSelf => active;
        public bool activeInHierarchy => !destroyed && active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);
        public void SetActive(bool value) { if (active == value) return; active = value; Engine.Refresh(this); }
        public int layer { get; set; }
        /// <summary>
        /// Any string is accepted as a tag, and CompareTag just compares strings; Unity rejects a
        /// tag that is not defined in the project.
        /// </summary>
        public string tag { get; set; } = "Untagged";
        public bool isStatic { get; set; }
        public bool CompareTag(string t) => tag == t;
        public Scene scene => new Scene(transform.root.gameObject.sceneHandle);

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type type)
        {
            if (typeof(Transform).IsAssignableFrom(type)) return ReplaceTransform(type);
            var c = (Component)Activator.CreateInstance(type, true);
            c.owner = this;
            components.Add(c);
            if (c is MonoBehaviour mb) Engine.Track(mb);
            Engine.Refresh(this);
            return c;
        }
        // A RectTransform takes the place of the plain transform, keeping its pose and links.
        Transform ReplaceTransform(Type type)
        {
            var old = transform; if (type.IsInstanceOfType(old)) return old;
            var t = (Transform)Activator.CreateInstance(type, true); t.owner = this;
            t.localPosition = old.localPosition; t.localRotation = old.localRotation; t.localScale = old.localScale;
            t.parentTransform = old.parentTransform; foreach (var c in old.children) { t.children.Add(c); c.parentTransform = t; }
            if (old.parentTransform) old.parentTransform.children[old.parentTransform.children.IndexOf(old)] = t;
            components[0] = t; old.destroyed = true; return t;
        }
        public T GetComponent<T>() => (T)(object)GetComponent(typeof(T));
        public Component GetComponent(Type type) => components.FirstOrDefault(c => c && type.IsInstanceOfType(c));
        public Component GetComponent(string type) => components.FirstOrDefault(c => c && c.GetType().Name == type);
        public bool TryGetComponent<T>(out T c) { c = GetComponent<T>(); return c != null && !c.Equals(null); }
        public T[] GetComponents<T>() => components.Where(c => c && c is T).Cast<T>().ToArray();
        public Component[] GetComponents(Type type) => components.Where(c => c && type.IsInstanceOfType(c)).ToArray();
        public T GetComponentInChildren<T>() => GetComponentInChildren<T>(false);
        public T GetComponentInChildren<T>(bool includeInactive) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();
        public Component GetComponentInChildren(Type type, bool includeInactive = false) => GetComponentsInChildren(type, includeInactive).FirstOrDefault();
        public T[] GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);
        public T[] GetComponentsInChildren<T>(bool includeInactive) => GetComponentsInChildren(typeof(T), includeInactive).Cast<T>().ToArray();
        public void GetComponentsInChildren<T>(bool includeInactive, List<T> result) { result.Clear(); result.AddRange(GetComponentsInChildren<T>(includeInactive)); }
        public Component[] GetComponentsInChildren(Type type, bool includeInactive = false)
        {
            var list = new List<Component>(); Collect(this, type, includeInactive, list); return list.ToArray();
        }
        static void Collect(GameObject go, Type type, bool includeInactive, List<Component> list)
        {
            if (!go || !includeInactive && !go.activeInHierarchy) return;
            foreach (var c in go.components) if (c && type.IsInstanceOfType(c)) list.Add(c);
            foreach (var child in go.transform.children.ToArray()) Collect(child.gameObject, type, includeInactive, list);
        }
        public T GetComponentInParent<T>() => GetComponentInParent<T>(false);
        public T GetComponentInParent<T>(bool includeInactive) => GetComponentsInParent<T>(includeInactive).FirstOrDefault();
        public T[] GetComponentsInParent<T>(bool includeInactive = false)
        {
            var list = new List<T>();
            for (var t = transform; t; t = t.parent) if (includeInactive || t.gameObject.activeInHierarchy) list.AddRange(t.gameObject.GetComponents<T>());
            return list.ToArray();
        }
        public void SendMessage(string method, SendMessageOptions options = SendMessageOptions.RequireReceiver)
        {
            bool found = false;
            foreach (var mb in components.OfType<MonoBehaviour>().ToArray())
                if (Engine.Message(mb, method, true)) found = true;
            if (!found && options == SendMessageOptions.RequireReceiver) Debug.LogError("SendMessage " + method + " has no receiver!");
        }

        internal override void DestroyNow()
        {
            if (destroyed) return;
            foreach (var child in transform.children.ToArray()) child.gameObject.DestroyNow();
            foreach (var c in components.ToArray()) if (!(c is Transform)) c.DestroyNow();
            if (transform.parent) transform.parent.children.Remove(transform); else SceneManager.RemoveRoot(this);
            components[0].destroyed = true;
            base.DestroyNow();
        }

        internal static GameObject CloneTree(GameObject src, Dictionary<Object, Object> map)
        {
            var go = new GameObject(src.name, false) { active = src.active, layer = src.layer, tag = src.tag, isStatic = src.isStatic };
            map[src] = go; map[src.transform] = go.transform;
            go.transform.localPosition = src.transform.localPosition; go.transform.localRotation = src.transform.localRotation; go.transform.localScale = src.transform.localScale;
            foreach (var c in src.components)
            {
                if (c is Transform || !c) continue;
                var copy = c.CloneComponent(go);
                go.components.Add(copy); map[c] = copy;
                if (copy is MonoBehaviour mb) Engine.Track(mb);
            }
            foreach (var child in src.transform.children)
            {
                var cc = CloneTree(child.gameObject, map);
                cc.transform.parentTransform = go.transform; go.transform.children.Add(cc.transform);
            }
            return go;
        }

        internal static void Remap(Component c, Dictionary<Object, Object> map)
        {
            for (var t = c.GetType(); t != null && t != typeof(Component) && t != typeof(Behaviour) && t != typeof(MonoBehaviour); t = t.BaseType)
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (f.IsInitOnly) continue;
                    var v = f.GetValue(c);
                    if (v is Object o) { if (map.TryGetValue(o, out var n)) f.SetValue(c, n); }
                    else if (v is Array a && typeof(Object).IsAssignableFrom(a.GetType().GetElementType()))
                    {
                        var copy = (Array)a.Clone();
                        for (int i = 0; i < copy.Length; i++) if (copy.GetValue(i) is Object e && map.TryGetValue(e, out var n)) copy.SetValue(n, i);
                        f.SetValue(c, copy);
                    }
                    else if (v is IList l && v.GetType().IsGenericType && typeof(Object).IsAssignableFrom(v.GetType().GetGenericArguments()[0]))
                    {
                        var copy = (IList)Activator.CreateInstance(v.GetType());
                        foreach (var e in l) copy.Add(e is Object eo && map.TryGetValue(eo, out var n) ? n : e);
                        f.SetValue(c, copy);
                    }
                }
        }
    }

    public class Component : Object
    {
        internal GameObject owner;
        public GameObject gameObject => owner;
        public Transform transform => owner?.transform;
        public override string name { get => owner != null ? owner.name : base.name; set { if (owner != null) owner.name = value; else base.name = value; } }
        public string tag { get => gameObject.tag; set => gameObject.tag = value; }
        public bool CompareTag(string t) => gameObject.tag == t;
        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public Component GetComponent(Type type) => gameObject.GetComponent(type);
        public bool TryGetComponent<T>(out T c) => gameObject.TryGetComponent(out c);
        public T[] GetComponents<T>() => gameObject.GetComponents<T>();
        public Component[] GetComponents(Type type) => gameObject.GetComponents(type);
        public T GetComponentInChildren<T>() => gameObject.GetComponentInChildren<T>();
        public T GetComponentInChildren<T>(bool includeInactive) => gameObject.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>() => gameObject.GetComponentsInChildren<T>();
        public T[] GetComponentsInChildren<T>(bool includeInactive) => gameObject.GetComponentsInChildren<T>(includeInactive);
        public void GetComponentsInChildren<T>(bool includeInactive, List<T> result) => gameObject.GetComponentsInChildren(includeInactive, result);
        public Component[] GetComponentsInChildren(Type type, bool includeInactive = false) => gameObject.GetComponentsInChildren(type, includeInactive);
        public T GetComponentInParent<T>() => gameObject.GetComponentInParent<T>();
        public T GetComponentInParent<T>(bool includeInactive) => gameObject.GetComponentInParent<T>(includeInactive);
        public T[] GetComponentsInParent<T>(bool includeInactive = false) => gameObject.GetComponentsInParent<T>(includeInactive);
        public void SendMessage(string method, SendMessageOptions options = SendMessageOptions.RequireReceiver) => gameObject.SendMessage(method, options);

        internal virtual Component CloneComponent(GameObject target)
        {
            var copy = (Component)ShallowCopy();
            copy.owner = target;
            return copy;
        }
        internal override void DestroyNow()
        {
            if (destroyed) return;
            if (this is MonoBehaviour mb) Engine.Destroying(mb);
            owner?.components.Remove(this);
            base.DestroyNow();
        }
    }

    public class Behaviour : Component
    {
        bool enabledFlag = true;
        public bool enabled
        {
            get => enabledFlag;
            set { if (enabledFlag == value) return; enabledFlag = value; if (this is MonoBehaviour mb && gameObject) Engine.Refresh(mb); }
        }
        public bool isActiveAndEnabled => enabledFlag && gameObject && gameObject.activeInHierarchy;
    }

    public class YieldInstruction { }
    public sealed class WaitForEndOfFrame : YieldInstruction { }
    public sealed class WaitForSeconds : YieldInstruction { internal readonly float seconds; public WaitForSeconds(float seconds) { this.seconds = seconds; } }
    public sealed class WaitForSecondsRealtime : YieldInstruction { internal readonly float seconds; public WaitForSecondsRealtime(float seconds) { this.seconds = seconds; } }
    public sealed class Coroutine : YieldInstruction
    {
        internal readonly Stack<IEnumerator> stack = new Stack<IEnumerator>();
        internal object waiting;
        internal float resumeAt;
        internal int frame;
        internal bool done;
        internal MonoBehaviour owner;
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool awoken, started, onEnabled;
        internal readonly List<Coroutine> coroutines = new List<Coroutine>();
        internal readonly List<KeyValuePair<string, float>> invokes = new List<KeyValuePair<string, float>>();

        public Coroutine StartCoroutine(IEnumerator routine)
        {
            // In this stub an inactive object makes this throw; Unity logs the error and returns
            // null.
            if (!gameObject || !gameObject.activeInHierarchy) throw new InvalidOperationException("Coroutine couldn't be started because the game object '" + name + "' is inactive!");
            var c = new Coroutine { owner = this };
            c.stack.Push(routine);
            coroutines.Add(c);
            Engine.Advance(c);
            return c;
        }
        public void StopAllCoroutines() { foreach (var c in coroutines) c.done = true; coroutines.Clear(); }
        public void Invoke(string method, float delay) => invokes.Add(new KeyValuePair<string, float>(method, Time.time + delay));
        public bool IsInvoking(string method) => invokes.Any(i => i.Key == method);
        public void CancelInvoke(string method) => invokes.RemoveAll(i => i.Key == method);
        public void CancelInvoke() => invokes.Clear();

        internal override Component CloneComponent(GameObject target)
        {
            var copy = (MonoBehaviour)base.CloneComponent(target);
            copy.awoken = copy.started = copy.onEnabled = false;
            typeof(MonoBehaviour).GetField(nameof(coroutines), BindingFlags.Instance | BindingFlags.NonPublic).SetValue(copy, new List<Coroutine>());
            typeof(MonoBehaviour).GetField(nameof(invokes), BindingFlags.Instance | BindingFlags.NonPublic).SetValue(copy, new List<KeyValuePair<string, float>>());
            return copy;
        }
    }
}
