// Stand-in for the mod loader assembly BepInEx: the plug-in base class with its log, the plug-in
// attribute, the loader's paths, and the loader's part of the start (find the plug-in class in an
// assembly and add it to a game object).
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInPlugin : Attribute
    {
        public BepInPlugin(string guid, string name, string version) { GUID = guid; Name = name; Version = new Version(version); }
        public string GUID { get; }
        public string Name { get; }
        public Version Version { get; }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            var info = GetType().GetCustomAttribute<BepInPlugin>();
            Logger = new Logging.ManualLogSource(info?.Name ?? GetType().Name);
        }
        public Logging.ManualLogSource Logger { get; }
    }

    public static class Paths
    {
        /// <summary>The loader's folder beside the game; the host sets it.</summary>
        public static string BepInExRootPath { get; set; } = Path.Combine(Path.GetTempPath(), "BepInEx");
    }

    namespace Bootstrap
    {
        /// <summary>The loader's start: every [BepInPlugin] class of an assembly is added to the loader's object.</summary>
        public static class Chainloader
        {
            public static GameObject ManagerObject { get; private set; }
            public static BaseUnityPlugin[] LoadPlugins(string assemblyPath)
            {
                var assembly = Assembly.LoadFrom(assemblyPath);
                if (!ManagerObject) { ManagerObject = new GameObject("BepInEx_Manager"); UnityEngine.Object.DontDestroyOnLoad(ManagerObject); }
                return assembly.GetTypes().Where(t => typeof(BaseUnityPlugin).IsAssignableFrom(t) && !t.IsAbstract && t.GetCustomAttribute<BepInPlugin>() != null)
                    .Select(t => (BaseUnityPlugin)ManagerObject.AddComponent(t)).ToArray();
            }
        }
    }

    namespace Logging
    {
        public enum LogLevel { None = 0, Fatal = 1, Error = 2, Warning = 4, Message = 8, Info = 16, Debug = 32, All = 63 }
        public sealed class LogEventArgs : EventArgs
        {
            public LogEventArgs(object data, LogLevel level, ManualLogSource source) { Data = data; Level = level; Source = source; }
            public object Data { get; }
            public LogLevel Level { get; }
            public ManualLogSource Source { get; }
            public override string ToString() => $"[{Level,-7}:{Source.SourceName,10}] {Data}";
        }
        public sealed class ManualLogSource
        {
            /// <summary>Every source's entries; the loader's console listens here.</summary>
            public static event EventHandler<LogEventArgs> Entries;
            public static bool Console { get; set; } = true;
            public ManualLogSource(string name) { SourceName = name; }
            public string SourceName { get; }
            public event EventHandler<LogEventArgs> LogEvent;
            public void Log(LogLevel level, object data)
            {
                var e = new LogEventArgs(data, level, this);
                if (Console) System.Console.WriteLine(e);
                LogEvent?.Invoke(this, e); Entries?.Invoke(this, e);
            }
            public void LogInfo(object data) => Log(LogLevel.Info, data);
            public void LogWarning(object data) => Log(LogLevel.Warning, data);
            public void LogError(object data) => Log(LogLevel.Error, data);
        }
    }
}
