using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace OpenCierzo
{
    // Brings back the region's visible details past the seam that no other helper took: lights,
    // sound sources, animators, animations and particle systems, with the small scripts beside
    // them. Each detail object is moved into the town first (scripts left in the region scene stay
    // blocked as donors), then gets back the state it had at capture.
    internal sealed class OutdoorDetails
    {
        sealed class Detail
        {
            internal GameObject Object;
            internal readonly List<KeyValuePair<Behaviour, bool>> Behaviours = new List<KeyValuePair<Behaviour, bool>>();
            internal readonly List<KeyValuePair<AudioSource, bool>> Sounds = new List<KeyValuePair<AudioSource, bool>>();
            internal readonly List<AudioSource> Playing = new List<AudioSource>();
            internal readonly List<ParticleSystem> Particles = new List<ParticleSystem>();
            internal readonly List<KeyValuePair<MonoBehaviour, bool>> Scripts = new List<KeyValuePair<MonoBehaviour, bool>>();
        }
        // Objects holding these belong to the environment adapters that activate after this one.
        static readonly Type[] Environment = { typeof(SoundPlayer), typeof(WeatherFollowCharacter), typeof(WaterRender), typeof(WaterQuality), typeof(GroundSplashParticles), typeof(LightQuality) };
        readonly List<Detail> details = new List<Detail>();
        Scene region;

        internal void Capture(Scene scene)
        {
            region = scene;
            var byObject = new Dictionary<GameObject, Detail>();
            Func<Component, Detail> detail = c =>
            {
                Detail d;
                if (!byObject.TryGetValue(c.gameObject, out d)) { byObject.Add(c.gameObject, d = new Detail { Object = c.gameObject }); details.Add(d); }
                return d;
            };
            foreach (var root in scene.GetRootGameObjects())
            {
                // Only what is visible at capture counts as a detail.
                foreach (var c in root.GetComponentsInChildren<Behaviour>(false))
                    if (c is Light || c is Animator || c is Animation) detail(c).Behaviours.Add(new KeyValuePair<Behaviour, bool>(c, c.enabled));
                    else if (c is AudioSource)
                    {
                        detail(c).Sounds.Add(new KeyValuePair<AudioSource, bool>((AudioSource)c, c.enabled));
                        if (((AudioSource)c).isPlaying) detail(c).Playing.Add((AudioSource)c);
                    }
                foreach (var p in root.GetComponentsInChildren<ParticleSystem>(false))
                    if (p.isPlaying) detail(p).Particles.Add(p);
            }
            foreach (var d in details)
                foreach (var script in d.Object.GetComponents<MonoBehaviour>())
                    if (script && !Environment.Any(t => t.IsInstanceOfType(script))) d.Scripts.Add(new KeyValuePair<MonoBehaviour, bool>(script, script.enabled));
        }

        internal void Activate(Scene city, Vector3 seam, Vector3 outward, Action<MonoBehaviour> release, Action<string> log)
        {
            int lights = 0, sounds = 0, animators = 0, animations = 0, particles = 0, scripts = 0;
            foreach (var d in details)
            {
                var go = d.Object;
                // Another helper already moved it, or it stays on the town side of the seam.
                if (!go || go.scene != region || Vector3.Dot(go.transform.position - seam, outward) <= 5f) continue;
                if (go.GetComponentsInParent<MonoBehaviour>(true).Any(m => Environment.Any(t => t.IsInstanceOfType(m)))) continue;
                go.transform.SetParent(null, true);
                SceneManager.MoveGameObjectToScene(go, city);
                go.SetActive(true);
                foreach (var pair in d.Scripts.Where(p => p.Key)) release(pair.Key);
                foreach (var pair in d.Scripts.Where(p => p.Key)) { WorldResources.ReplayAwake(pair.Key); pair.Key.enabled = pair.Value; scripts++; }
                foreach (var pair in d.Behaviours.Where(p => p.Key))
                {
                    pair.Key.enabled = pair.Value;
                    if (pair.Key is Light) lights++; else if (pair.Key is Animator) animators++; else animations++;
                }
                foreach (var pair in d.Sounds.Where(p => p.Key)) { pair.Key.enabled = pair.Value; if (!pair.Value) continue; if (d.Playing.Contains(pair.Key)) pair.Key.Play(); sounds++; }
                foreach (var p in d.Particles.Where(p => p)) { p.Play(false); particles++; }
            }
            details.Clear();
            log("Outdoor details restored: " + lights + " lights, " + sounds + " sound sources, " + animators + " animators, " + animations + " animations, " + particles + " particle systems, " + scripts + " detail scripts.");
        }
    }
}
