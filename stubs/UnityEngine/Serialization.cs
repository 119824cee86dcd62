// Stand-in for the engine assembly UnityEngine: JSON of serialized fields (public fields and
// [SerializeField] ones), events, attributes.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.Json;

namespace UnityEngine
{
    /// <summary>
    /// Imitates Unity's serialization attributes, JsonUtility and UnityEvent: JSON is written and
    /// read by reflecting over public or [SerializeField] instance fields, base classes first,
    /// stopping at the engine's own base types.
    /// </summary>
    [AttributeUsage(AttributeTargets.Field)] public sealed class SerializeField : Attribute { }
    [AttributeUsage(AttributeTargets.Field)] public sealed class HideInInspector : Attribute { }
    /// <summary>
    /// The tooltip, range and header arguments are dropped here, whereas Unity's attributes keep
    /// them in public readonly fields.
    /// </summary>
    [AttributeUsage(AttributeTargets.Field)] public sealed class TooltipAttribute : Attribute { public TooltipAttribute(string t) { } }
    [AttributeUsage(AttributeTargets.Field)] public sealed class RangeAttribute : Attribute { public RangeAttribute(float a, float b) { } }
    [AttributeUsage(AttributeTargets.Field)] public sealed class HeaderAttribute : Attribute { public HeaderAttribute(string t) { } }
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)] public sealed class RequireComponent : Attribute { public RequireComponent(Type t) { } }
    [AttributeUsage(AttributeTargets.Class)] public sealed class DisallowMultipleComponent : Attribute { }
    [AttributeUsage(AttributeTargets.Class)] public sealed class ExecuteInEditMode : Attribute { }
    [AttributeUsage(AttributeTargets.Class)] public sealed class AddComponentMenu : Attribute { public AddComponentMenu(string m) { } }

    public interface ISerializationCallbackReceiver { void OnBeforeSerialize(); void OnAfterDeserialize(); }

    public static class JsonUtility
    {
        static IEnumerable<FieldInfo> Fields(Type t)
        {
            var list = new List<FieldInfo>();
            for (var k = t; k != null && k != typeof(object) && k != typeof(Object) && k != typeof(Component) && k != typeof(Behaviour) && k != typeof(MonoBehaviour); k = k.BaseType)
                list.InsertRange(0, k.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
                    .Where(f => !f.IsNotSerialized && !f.IsInitOnly && (f.IsPublic || f.GetCustomAttribute<SerializeField>() != null)));
            return list;
        }
        static bool Serializable(Type t) => t.IsPrimitive || t.IsEnum || t == typeof(string) || typeof(Object).IsAssignableFrom(t) || t.IsArray && Serializable(t.GetElementType())
            || t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>) && Serializable(t.GetGenericArguments()[0]) || (t.IsValueType || t.IsSerializable) && !t.IsGenericType && !typeof(Delegate).IsAssignableFrom(t);

        public static string ToJson(object o) => ToJson(o, false);
        /// <summary>
        /// The pretty flag is ignored here, so the output is always compact, unlike Unity, which
        /// indents it when the flag is true.
        /// </summary>
        public static string ToJson(object o, bool pretty)
        {
            if (o == null) return "";
            if (o is ISerializationCallbackReceiver r) r.OnBeforeSerialize();
            var sb = new StringBuilder(); WriteObject(sb, o); return sb.ToString();
        }
        static void WriteObject(StringBuilder sb, object o)
        {
            sb.Append('{'); bool first = true;
            foreach (var f in Fields(o.GetType()))
            {
                if (!Serializable(f.FieldType)) continue;
                if (!first) sb.Append(','); first = false;
                sb.Append('"').Append(f.Name).Append("\":"); WriteValue(sb, f.GetValue(o), f.FieldType);
            }
            sb.Append('}');
        }
        static void WriteValue(StringBuilder sb, object v, Type t)
        {
            if (typeof(Object).IsAssignableFrom(t)) { sb.Append("{\"instanceID\":").Append(v is Object uo && uo ? uo.GetInstanceID() : 0).Append('}'); return; }
            if (t == typeof(string)) { sb.Append(JsonSerializer.Serialize((string)v ?? "")); return; }
            if (t == typeof(bool)) { sb.Append((bool)v ? "true" : "false"); return; }
            if (t.IsEnum) { sb.Append(Convert.ToInt64(v).ToString(CultureInfo.InvariantCulture)); return; }
            if (t.IsPrimitive) { sb.Append(Convert.ToString(v, CultureInfo.InvariantCulture)); return; }
            if (v is IList list)
            {
                var et = t.IsArray ? t.GetElementType() : t.GetGenericArguments()[0];
                sb.Append('['); for (int i = 0; i < list.Count; i++) { if (i > 0) sb.Append(','); WriteValue(sb, list[i], et); } sb.Append(']'); return;
            }
            if (v == null) { if (t.IsArray || t.IsGenericType) sb.Append("[]"); else WriteObject(sb, Activator.CreateInstance(t, true)); return; }
            WriteObject(sb, v);
        }

        public static T FromJson<T>(string json) => (T)FromJson(json, typeof(T));
        public static object FromJson(string json, Type t)
        {
            if (string.IsNullOrEmpty(json)) return null;
            var o = Activator.CreateInstance(t, true);
            using (var doc = JsonDocument.Parse(json)) ReadObject(doc.RootElement, o);
            if (o is ISerializationCallbackReceiver r) r.OnAfterDeserialize();
            return o;
        }
        static void ReadObject(JsonElement e, object o)
        {
            if (e.ValueKind != JsonValueKind.Object) throw new ArgumentException("JSON parse error: an object was expected.");
            foreach (var f in Fields(o.GetType()))
                if (Serializable(f.FieldType) && !typeof(Object).IsAssignableFrom(f.FieldType) && e.TryGetProperty(f.Name, out var v)) f.SetValue(o, ReadValue(v, f.FieldType));
        }
        static object ReadValue(JsonElement v, Type t)
        {
            if (t == typeof(string)) return v.ValueKind == JsonValueKind.Null ? null : v.GetString();
            if (t == typeof(bool)) return v.GetBoolean();
            if (t.IsEnum) return Enum.ToObject(t, v.GetInt64());
            if (t.IsPrimitive) return Convert.ChangeType(v.GetDouble(), t, CultureInfo.InvariantCulture);
            if (t.IsArray || t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>))
            {
                var et = t.IsArray ? t.GetElementType() : t.GetGenericArguments()[0];
                var items = v.ValueKind == JsonValueKind.Array ? v.EnumerateArray().Select(x => ReadValue(x, et)).ToList() : new List<object>();
                if (t.IsArray) { var a = Array.CreateInstance(et, items.Count); for (int i = 0; i < items.Count; i++) a.SetValue(items[i], i); return a; }
                var l = (IList)Activator.CreateInstance(t); foreach (var x in items) l.Add(x); return l;
            }
            var o = Activator.CreateInstance(t, true); ReadObject(v, o); return o;
        }
    }
}

namespace UnityEngine.Events
{
    public delegate void UnityAction();
    public delegate void UnityAction<T0>(T0 a);
    public delegate void UnityAction<T0, T1>(T0 a, T1 b);
    public abstract class UnityEventBase { }
    public class UnityEvent : UnityEventBase
    {
        readonly List<UnityAction> calls = new List<UnityAction>();
        public void AddListener(UnityAction a) => calls.Add(a);
        public void RemoveListener(UnityAction a) => calls.Remove(a);
        public void RemoveAllListeners() => calls.Clear();
        public void Invoke() { foreach (var c in calls.ToArray()) c(); }
    }
    public class UnityEvent<T0> : UnityEventBase
    {
        readonly List<UnityAction<T0>> calls = new List<UnityAction<T0>>();
        public void AddListener(UnityAction<T0> a) => calls.Add(a);
        public void RemoveListener(UnityAction<T0> a) => calls.Remove(a);
        public void RemoveAllListeners() => calls.Clear();
        public void Invoke(T0 v) { foreach (var c in calls.ToArray()) c(v); }
    }
}
