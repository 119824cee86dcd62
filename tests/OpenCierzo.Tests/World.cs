using System.Collections.Generic;
using System.IO;
using System.Reflection;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace OpenCierzo.Tests
{
    /// <summary>The game as the host starts it, once per test run: the loader adds the plug-in, the game its managers and player.</summary>
    internal static class World
    {
        static Character player;
        static bool guards;
        internal static readonly List<string> Log = new List<string>();

        internal static Character Player { get { Start(); return player; } }
        internal static Plugin Plugin { get { Start(); return Plugin.Instance; } }

        internal static void Start()
        {
            if (player) return;
            ManualLogSource.Console = false;
            ManualLogSource.Entries += (s, e) => Log.Add(e.Data == null ? "" : e.Data.ToString());
            player = Game.Start(Directory.CreateTempSubdirectory("cierzo-test").FullName, Directory.CreateTempSubdirectory("bepinex-test").FullName);
        }

        /// <summary>What StartPreload installs after the game-build verification, called directly.</summary>
        internal static void InstallGuards()
        {
            Start();
            if (guards) return;
            guards = true;
            var patches = new Harmony("tests.guards");
            Guards.Install(patches);
            DroppedItemRecovery.Install(patches);
        }

        /// <summary>What PrepareRegion does to the donor: scripts quarantined, sounds, lights, particles and residents stopped, every root but Environment hidden.</summary>
        internal static void ShutDown(UnityEngine.SceneManagement.Scene region)
        {
            foreach (var root in region.GetRootGameObjects())
            {
                foreach (var script in root.GetComponentsInChildren<MonoBehaviour>(true)) Plugin.Quarantine(script);
                foreach (var sound in root.GetComponentsInChildren<AudioSource>(true)) { sound.Stop(); sound.enabled = false; }
                foreach (var light in root.GetComponentsInChildren<Light>(true)) light.enabled = false;
                foreach (var particles in root.GetComponentsInChildren<ParticleSystem>(true)) particles.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
                foreach (var resident in root.GetComponentsInChildren<Character>(true)) resident.gameObject.SetActive(false);
                if (root.name != "Environment") root.SetActive(false);
            }
        }

        /// <summary>The plug-in's release of a donor script to a helper.</summary>
        internal static System.Action<MonoBehaviour> Release() =>
            (System.Action<MonoBehaviour>)System.Delegate.CreateDelegate(typeof(System.Action<MonoBehaviour>), Plugin, typeof(Plugin).GetMethod("ReleaseResourceScript", BindingFlags.Instance | BindingFlags.NonPublic));

        /// <summary>A helper instance of the plug-in's session, for tests that hand it their own.</summary>
        internal static void Use<T>(string field, T value) =>
            typeof(Plugin).GetField(field, BindingFlags.Instance | BindingFlags.NonPublic).SetValue(Plugin, value);
        internal static T Get<T>(string field) =>
            (T)typeof(Plugin).GetField(field, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(Plugin);
    }
}
