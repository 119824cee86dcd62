/*
 * Snapshots every component under a scene's root objects, with its hierarchy path, type name and
 * authored active and enabled flags, and later writes a tab-separated comparison against the
 * components' runtime state. Capture must run first. RememberOwnership can store integration
 * owners while the components still exist. Report gives each entry a reason: the live ownership
 * callback first, then any remembered owner, then the fixed exception rules. It then logs totals,
 * warns about at most twenty unclaimed active scripts and empties the snapshot.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace OpenCierzo
{
    // Records the authored Outdoor graph of a copied scene so it can later be
    // compared with the components that runtime integrations claim.
    internal sealed class WorldCoverage
    {
        /// <summary>
        /// One captured component; Path, Type and the flags keep their authored values even if the
        /// component is destroyed later.
        /// </summary>
        private sealed class Entry
        {
            internal Component Component;
            internal string Path, Type, Owner;
            internal bool Active;
            /// <summary>
            /// Null means the component has no enabled switch, because it is not a Behaviour,
            /// Renderer or Collider.
            /// </summary>
            internal bool? Enabled;
        }

        private readonly List<Entry> entries = new List<Entry>();

        // Dormant components authored for another Cierzo variant, developer helpers
        // or editor/physical metadata; they are not part of this prototype.
        private static readonly HashSet<string> Helpers = new HashSet<string>
        {
            "AdvancedMover", "Decal", "WaterSource", "WorldItems", "GizmoMarker",
            "GrassPlacer", "GrassPlacerAuto", "UBER_MaterialPresetCollectionReference",
            "ArmorVisualExtra", "SnowRemover"
        };

        // Environmental state consumers whose atmosphere, clock and shader state
        // the host owns.
        private static readonly HashSet<string> Atmosphere = new HashSet<string>
        {
            "EnvironmentConditions", "WeatherManagerNew", "Season",
            "UBER_GlobalParams", "LargeTerrainData", "TreeProximity",
            "ReflectionProbeQuality"
        };

        /// <summary>
        /// Uses Unity's object truth test, so a failed cast or a destroyed object falls through to
        /// the next type.
        /// </summary>
        private static bool? Enabled(Component c)
        {
            Behaviour b = c as Behaviour;
            if (b) return b.enabled;
            Renderer r = c as Renderer;
            if (r) return r.enabled;
            Collider collider = c as Collider;
            return collider ? (bool?)collider.enabled : null;
        }

        /// <summary>
        /// Clears any earlier snapshot first. Passing true includes inactive children, and the null
        /// test skips missing or destroyed components.
        /// </summary>
        internal void Capture(Scene scene)
        {
            entries.Clear();
            foreach (GameObject root in scene.GetRootGameObjects())
                foreach (Component c in root.GetComponentsInChildren<Component>(true))
                    if (c) entries.Add(new Entry { Component = c, Path = OutdoorEnvironment.PathOf(c.transform), Type = c.GetType().FullName, Active = c.gameObject.activeInHierarchy, Enabled = Enabled(c) });
        }

        /// <summary>
        /// The first matching rule wins and null means no exception applies. Inactivity is tested
        /// before the disabled flag, so an inactive object's disabled component reports "authored
        /// inactive variant". Example: path "Environment/Assets/Cierzo/Wall" on an active, enabled
        /// component returns "duplicate city representation".
        /// </summary>
        internal static string ExceptionReason(string path, string type, bool active, bool? enabled)
        {
            if (!active) return "authored inactive variant";
            if (enabled == false) return "authored disabled component";
            if (Under(path, "Interactions/NormalCierzo") || Under(path, "Interactions/DestroyedCierzo") || Under(path, "Environment/Assets/Cierzo")) return "duplicate city representation";
            if (Under(path, "Environment/MapBounds/Easter")) return "developer warp helper";
            if (type.StartsWith("Editor", StringComparison.Ordinal) || Helpers.Contains(type)) return "editor, metadata or dormant helper";
            if (path == "MenuManager" && (type == "Rewired.InputManager" || type == "LocalizationManager" || type == "SplitScreenManager" || type == "MenuManager")) return "host menu, localization and input authority";
            if (path == "StaticMapMarkers" && (type == "UnityEngine.UI.CanvasScaler" || type == "UnityEngine.UI.GraphicRaycaster" || type == "UnityEngine.UI.Image")) return "host map canvas authority";
            if ((Under(path, "NetworkEntity") || Under(path, "Main Camera") || path == "AudioManager" || path == "Thread Manager")) return "host global authority";
            if (Under(path, "Environment/Sky Dome Custom") || Atmosphere.Contains(type)) return "host atmosphere, clock and shader authority";
            if (type.StartsWith("uNature.", StringComparison.Ordinal)) return "host foliage adapter";
            if (type == "TerrainManager" || type == "TerrainMeshQualityManager") return "host terrain quality and imported detail adapter";
            if (type == "SpawnPointManager") return "native travel arrival adapter";
            if (type == "FPSDisplay") return "duplicate diagnostics";
            if (type == "PhotonView") return "host network authority (solo build)";
            return null;
        }

        /// <summary>
        /// Appending "/" keeps a sibling such as "Main Camera2" from matching "Main Camera".
        /// </summary>
        private static bool Under(string path, string root) { return path == root || path.StartsWith(root + "/", StringComparison.Ordinal); }

        internal void RememberOwnership(Func<Component, string> ownership)
        {
            // Only non-null answers are stored, so an earlier owner survives a later null.
            // Destroyed components are skipped.
            foreach (Entry e in entries) if (e.Component) { string owner = ownership(e.Component); if (owner != null) e.Owner = owner; }
        }

        internal void Report(string file, Func<Component, string> ownership, Action<string> log, Action<string> warn)
        {
            // Full-state log. A MonoBehaviour is a coverage gap only when its
            // authored object and component were both active and enabled and
            // no integration claimed it.
            var lines = new List<string> { "authored_path\ttype\tauthored_active\tauthored_enabled\truntime_present\truntime_active\truntime_enabled\tintegration" };
            var gaps = new List<string>();
            int scripts = 0;
            foreach (Entry e in entries)
            {
                // False once the component has been destroyed since Capture.
                bool present = e.Component;
                string owner = present ? ownership(e.Component) : null;
                // A live owner overrides a remembered one, and both override the exception rules.
                string reason = owner ?? e.Owner ?? ExceptionReason(e.Path, e.Type, e.Active, e.Enabled);
                bool script = e.Component is MonoBehaviour;
                if (script) scripts++;
                if (reason == null)
                {
                    // Judge authored data by its own captured flags.
                    if (script && e.Active && e.Enabled != false) { reason = "UNCLAIMED runtime script"; gaps.Add(e.Type + " at " + e.Path); }
                    else reason = present ? "authored engine geometry or data" : "removed by geometry join";
                }
                // For a component that no longer exists, the runtime active and enabled columns
                // are left empty.
                lines.Add(e.Path + "\t" + e.Type + "\t" + e.Active + "\t" + Flag(e.Enabled) + "\t" + present + "\t" + (present ? e.Component.gameObject.activeInHierarchy.ToString() : "") + "\t" + (present ? Flag(Enabled(e.Component)) : "") + "\t" + reason);
            }
            File.WriteAllLines(file, lines.ToArray());
            log("World coverage: " + entries.Count + " authored components, " + scripts + " scripts compared with runtime ownership; " + gaps.Count + " unclaimed active scripts. Full state comparison: " + file);
            foreach (string g in gaps.Take(20)) warn("World coverage gap: " + g);
            // After this, a second Report without a new Capture writes only the header line.
            entries.Clear();
        }

        /// <summary>
        /// A component with no enabled switch prints as an empty column rather than True or False.
        /// </summary>
        private static string Flag(bool? value) { return value.HasValue ? value.Value.ToString() : ""; }
    }
}
