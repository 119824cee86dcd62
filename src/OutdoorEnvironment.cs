using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace OpenCierzo
{
    // Brings back the region's environment scripts of the Start-gated types that
    // RegionalEnvironment leaves: plain sound emitters and light-quality scripts past the seam. It
    // owns them before release, adopts them into the town where their root was hidden, replays
    // Awake for those that were active and lets each native Start run once.
    internal sealed class OutdoorEnvironment
    {
        // The light on a script's object was turned off with the donor; it gets back its captured state.
        sealed class Captured { internal MonoBehaviour Script; internal Light Light; internal bool Enabled, Active, Lit; }
        readonly List<Captured> captured = new List<Captured>();
        readonly HashSet<MonoBehaviour> owned = new HashSet<MonoBehaviour>(), started = new HashSet<MonoBehaviour>();

        /// <summary>The path from the scene root, root name first, names joined by '/'.</summary>
        internal static string PathOf(Transform t)
        {
            var names = new List<string>();
            for (; t; t = t.parent) names.Add(t.name);
            names.Reverse();
            return string.Join("/", names.ToArray());
        }

        internal void Capture(Scene region)
        {
            foreach (var root in region.GetRootGameObjects())
            {
                // Sounds of weather followers belong to RegionalEnvironment.
                var followed = new HashSet<SoundPlayer>(root.GetComponentsInChildren<WeatherFollowCharacter>(true).SelectMany(f => f.GetComponentsInChildren<SoundPlayer>(true).Concat(new[] { f.Sound })).Where(s => s));
                foreach (var script in root.GetComponentsInChildren<MonoBehaviour>(true))
                    if (script && (script.GetType() == typeof(SoundPlayer) && !followed.Contains((SoundPlayer)script) || script is LightQuality))
                    {
                        var light = script.GetComponent<Light>();
                        captured.Add(new Captured { Script = script, Light = light, Enabled = script.enabled, Active = script.gameObject.activeInHierarchy, Lit = light && light.enabled });
                    }
            }
        }

        internal void Activate(Scene city, Vector3 seam, Vector3 outward, Action<MonoBehaviour> release, Action<string> log)
        {
            int sounds = 0, lights = 0, adopted = 0;
            foreach (var entry in captured)
            {
                var script = entry.Script;
                if (!script || owned.Contains(script) || Vector3.Dot(script.transform.position - seam, outward) <= 5f) continue;
                owned.Add(script);
                release(script);
                if (!script.transform.root.gameObject.activeSelf)
                {
                    script.transform.SetParent(null, true);
                    SceneManager.MoveGameObjectToScene(script.gameObject, city);
                    script.gameObject.SetActive(true);
                    adopted++;
                }
                if (entry.Active) WorldResources.ReplayAwake(script);
                script.enabled = entry.Enabled;
                if (entry.Light) entry.Light.enabled = entry.Lit;
                if (script is LightQuality) lights++; else sounds++;
            }
            captured.Clear();
            log("Outdoor environment scripts admitted: " + sounds + " sound emitters, " + lights + " light-quality scripts; " + adopted + " adopted into the town.");
        }

        internal bool Owns(MonoBehaviour script) { return owned.Contains(script); }
        // An owned script's native Start runs once; anything else is not this adapter's to refuse.
        internal bool AllowSoundStart(SoundPlayer component) { return AllowStart(component); }
        internal bool AllowStart(MonoBehaviour component) { return !owned.Contains(component) || started.Add(component); }
    }
}
