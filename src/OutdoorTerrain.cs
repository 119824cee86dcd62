using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace OpenCierzo
{
    // Lets the region's kept terrain tiles stream again. The region's terrain manager stays a
    // blocked donor; after activation this adapter runs its streaming step itself, so each mesh it
    // sends to an owned tile passes the SetMeshToRender guard and LiveTerrainSeam.Adapt. Tiles the
    // trim hid, or that were authored not to render, are discarded and stay blocked.
    internal sealed class OutdoorTerrain : IDisposable
    {
        const BindingFlags All = BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;
        static readonly MethodInfo StreamStep = typeof(TerrainManager).GetMethod("StreamTiles", All);
        // The static patch reads these: the region's managers and whether Tick is streaming.
        static readonly HashSet<TerrainManager> regionManagers = new HashSet<TerrainManager>();
        static bool driving;

        sealed class Authored { internal TerrainMeshRenderControl Tile; internal bool Script, Renders; }
        readonly List<Authored> captured = new List<Authored>();
        readonly List<TerrainManager> managers = new List<TerrainManager>();
        readonly HashSet<MonoBehaviour> owned = new HashSet<MonoBehaviour>(), discarded = new HashSet<MonoBehaviour>();
        bool active;

        internal static void Install(Harmony h)
        {
            if (StreamStep == null || StreamStep.GetMethodBody() == null) throw new InvalidOperationException("Missing native terrain streaming hook: TerrainManager.StreamTiles");
            h.Patch(StreamStep, prefix: new HarmonyMethod(typeof(OutdoorTerrain).GetMethod(nameof(Stream), All)));
        }
        // The region's managers stream only when Tick drives them.
        static bool Stream(TerrainManager __instance) { return driving || !regionManagers.Contains(__instance); }

        internal void Capture(Scene region)
        {
            foreach (var root in region.GetRootGameObjects())
            {
                foreach (var tile in root.GetComponentsInChildren<TerrainMeshRenderControl>(true))
                {
                    var renderer = tile.GetComponent<MeshRenderer>();
                    captured.Add(new Authored { Tile = tile, Script = tile.enabled, Renders = renderer && renderer.enabled && tile.gameObject.activeInHierarchy });
                }
                foreach (var manager in root.GetComponentsInChildren<TerrainManager>(true)) { managers.Add(manager); regionManagers.Add(manager); }
            }
        }

        internal void Activate(Action<MonoBehaviour> release, Action<string> log)
        {
            foreach (var entry in captured)
            {
                var tile = entry.Tile;
                if (!tile) continue;
                var renderer = tile.GetComponent<MeshRenderer>();
                if (!entry.Renders || !renderer || !renderer.enabled) { discarded.Add(tile); continue; }
                // Owned before release, so guards reached by the release already see the owner.
                owned.Add(tile);
                release(tile);
                tile.enabled = entry.Script;
            }
            active = true;
            log("Native terrain streaming adapter: " + owned.Count + " region tiles streaming, " + discarded.Count + " hidden or non-rendering tiles discarded, " + managers.Count + " streaming managers driven.");
        }

        internal bool Owns(MonoBehaviour c) { return owned.Contains(c); }
        internal bool Discarded(MonoBehaviour c) { return discarded.Contains(c); }

        internal void Tick()
        {
            if (!active || owned.Count == 0) return;
            driving = true;
            try { foreach (var manager in managers) if (manager) StreamStep.Invoke(manager, null); }
            catch (TargetInvocationException e) { throw e.InnerException ?? e; }
            finally { driving = false; }
        }

        public void Dispose()
        {
            foreach (var manager in managers) regionManagers.Remove(manager);
            regionManagers.RemoveWhere(m => !m);
            managers.Clear(); captured.Clear(); owned.Clear(); discarded.Clear(); active = false;
        }
    }
}
