using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace OpenCierzo
{
    // WorldResources restores the resources it moves, but not the particle systems the region
    // shutdown stopped. This records the systems that were playing and plays again those under
    // moved resources that are still present and active.
    internal sealed class ResourceEffects
    {
        readonly List<ParticleSystem> playing = new List<ParticleSystem>();

        internal void Capture(Scene scene)
        {
            foreach (var root in scene.GetRootGameObjects())
                playing.AddRange(root.GetComponentsInChildren<ParticleSystem>(true).Where(p => p.isPlaying));
        }

        internal void Activate(Func<Component, bool> contains, Action<string> log)
        {
            int played = 0;
            foreach (var particles in playing)
                if (particles && particles.gameObject.activeInHierarchy && contains(particles)) { particles.Play(false); played++; }
            playing.Clear();
            log("Outdoor resource effects restarted: " + played + " particle systems.");
        }
    }
}
