/*
 * Moves a static marker holder from a captured source scene into the native MapDisplay and lets
 * the map swap between it and the display's own holder. Capture finds the single enabled, active
 * holder at a fixed path, snapshots every behaviour's enabled flag, and collects the marker,
 * localisation and UnityEngine.UI scripts to manage. Activate hands those scripts to a caller's
 * release callback, restores their flags, runs their Awake by reflection, registers the holder and
 * snapshots both marker lists. Select then swaps the holder field and list contents. Owns and
 * AllowLifecycle let outside code gate native lifecycle calls, and Dispose restores the host
 * holder and destroys the imported one.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace OpenCierzo
{
    // Imports exactly the source map's static authored markers for Chersonese.
    internal sealed class RegionalMapMarkers
    {
        private readonly HashSet<MonoBehaviour> scripts = new HashSet<MonoBehaviour>();
        /// <summary>
        /// For each managed script, this records the lifecycle methods that have already been let
        /// through once.
        /// </summary>
        private readonly Dictionary<MonoBehaviour, HashSet<MethodBase>> initialized =
            new Dictionary<MonoBehaviour, HashSet<MethodBase>>();
        private readonly HashSet<MonoBehaviour> initiallyActive = new HashSet<MonoBehaviour>();
        private Dictionary<Behaviour, bool> flags;
        private StaticMapMarkerHolder imported;
        private StaticMapMarkerHolder host;
        private MapMarkerSimpleDisplay[] importedMarkers;
        private MapMarkerSimpleDisplay[] hostMarkers;
        private MapDisplay display;
        private bool active;
        private static readonly BindingFlags Fields = BindingFlags.NonPublic | BindingFlags.Instance;
        private static readonly FieldInfo Holder = typeof(MapDisplay).GetField("m_staticMarkerHolder", Fields);
        private static readonly FieldInfo Markers = typeof(MapDisplay).GetField("m_staticMarkers", Fields);

        /// <summary>
        /// Ownership counts only between Activate and Dispose.
        /// </summary>
        internal bool Owns(MonoBehaviour c) { return active && scripts.Contains(c); }
        internal bool AllowLifecycle(MonoBehaviour c, MethodBase method)
        {
            if (!Owns(c)) return true;
            // The imported holder never gets native lifecycle calls; it is set up through
            // RegisterStaticMarkers in Activate instead.
            if (c == imported) return false;
            HashSet<MethodBase> done;
            if (!initialized.TryGetValue(c, out done))
                initialized.Add(c, done = new HashSet<MethodBase>());
            // HashSet.Add is false on a repeat, so a script's Awake passes the first time and is
            // blocked the second.
            return done.Add(method);
        }

        internal void Capture(Scene scene)
        {
            foreach (var root in scene.GetRootGameObjects())
                foreach (var map in root.GetComponentsInChildren<StaticMapMarkerHolder>(true))
                {
                    if (!map.enabled || !map.gameObject.activeInHierarchy ||
                        OutdoorEnvironment.PathOf(map.transform) != "StaticMapMarkers/Holder/StaticMapMarkers") continue;
                    // A second match throws, whether in this scene or in a later Capture before
                    // Dispose, because imported stays set.
                    if (imported) throw new InvalidOperationException("Ambiguous outdoor static map markers.");
                    imported = map;
                    // Flags are taken at capture time, skipping destroyed behaviours, and Activate
                    // restores some of them.
                    flags = map.GetComponentsInChildren<Behaviour>(true).Where(b => b)
                        .ToDictionary(b => b, b => b.enabled);
                    foreach (var script in flags.Keys.OfType<MonoBehaviour>())
                        if (script is StaticMapMarkerHolder || script is MapMarkerSimpleDisplay ||
                            script is UILocalize || script.GetType().Namespace == "UnityEngine.UI")
                        {
                            scripts.Add(script);
                            // Only scripts active in the hierarchy at capture get their Awake
                            // replayed in Activate.
                            if (script.gameObject.activeInHierarchy) initiallyActive.Add(script);
                        }
                }
        }

        internal void Activate(Action<MonoBehaviour> release, Action<string> log)
        {
            if (active) throw new InvalidOperationException("Outdoor map markers already admitted.");
            if (!imported || Holder == null || Markers == null || !MapDisplay.Instance)
                throw new InvalidOperationException("Native map marker bindings are unavailable.");
            display = MapDisplay.Instance;
            host = (StaticMapMarkerHolder)Holder.GetValue(display);
            var markers = (List<MapMarkerSimpleDisplay>)Markers.GetValue(display);
            // A copy is needed because the display's list itself is cleared and refilled below.
            hostMarkers = markers.ToArray();
            active = true;
            // Because active is set first, Owns already returns true for these scripts while
            // release runs.
            foreach (var script in scripts) release(script);
            // Only canvas groups and managed scripts get their captured flags back; other
            // behaviours keep their current state.
            foreach (var saved in flags) if (saved.Key && (saved.Key is CanvasGroup || scripts.Contains(saved.Key as MonoBehaviour)))
                    saved.Key.enabled = saved.Value;
            imported.enabled = false;
            foreach (var script in scripts.ToArray())
                if (script && script != imported && initiallyActive.Contains(script)) Awake(script);
            // UI components under the holder that were not captured are added now; scripts.Add
            // returning false skips ones already handled.
            foreach (var behaviour in imported.GetComponentsInChildren<MonoBehaviour>(true))
                if (behaviour && behaviour.GetType().Namespace == "UnityEngine.UI" && scripts.Add(behaviour))
                {
                    release(behaviour);
                    Awake(behaviour);
                }
            // The holder field and list are emptied first, so whatever the list holds after
            // RegisterStaticMarkers is taken as the imported set.
            Holder.SetValue(display, null);
            markers.Clear();
            try
            {
                imported.gameObject.SetActive(true);
                display.RegisterStaticMarkers(imported);
                var image = imported.GetComponent<Image>();
                if (image) UnityEngine.Object.Destroy(image);
            }
            catch
            {
                // The source array and map are restored if native registration fails.
                Holder.SetValue(display, host);
                markers.Clear();
                markers.AddRange(hostMarkers);
                imported.gameObject.SetActive(false);
                throw;
            }
            importedMarkers = markers.ToArray();
            // The map starts on the host markers until Select(true) is called.
            Select(false);
            log("Outdoor map ready: " + importedMarkers.Length + " native static markers; town markers retained independently.");
        }

        private static void Awake(MonoBehaviour script)
        {
            // This walks from the concrete type upward and invokes only the first declared
            // parameterless Awake it finds; if none exists, nothing runs.
            for (var type = script.GetType(); type != null && type != typeof(MonoBehaviour); type = type.BaseType)
            {
                var awake = type.GetMethod("Awake", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                if (awake != null) { awake.Invoke(script, null); return; }
            }
        }

        internal void Select(bool outside)
        {
            if (!active || !display) return;
            var markerHolder = outside ? imported : host;
            var previous = (StaticMapMarkerHolder)Holder.GetValue(display);
            // The previous holder is hidden only when another one replaces it.
            if (previous && previous != markerHolder) previous.gameObject.SetActive(false);
            Holder.SetValue(display, markerHolder);
            var markers = (List<MapMarkerSimpleDisplay>)Markers.GetValue(display);
            markers.Clear(); markers.AddRange(outside ? importedMarkers : hostMarkers);
            if (markerHolder) markerHolder.gameObject.SetActive(true);
            // This keeps the imported holder hidden while the host holder is selected.
            if (imported && imported != markerHolder) imported.gameObject.SetActive(false);
        }

        internal void Dispose()
        {
            if (active)
            {
                // The host holder is put back before the imported one is destroyed, so the display
                // is left referencing a live holder.
                Select(false);
                if (imported) UnityEngine.Object.Destroy(imported.gameObject);
            }
            // Everything is reset even if Activate never ran, so Capture can start fresh.
            active = false; scripts.Clear(); initialized.Clear(); flags = null;
            initiallyActive.Clear();
            imported = host = null; display = null; importedMarkers = hostMarkers = null;
        }
    }
}
