/*
 * Tests how region scene content is carried into the town once the region is shut down. PathOf
 * names objects from their scene root. OutdoorEnvironment adopts scripts that lie far enough past
 * the seam and starts each of them once, while OutdoorDetails brings back the captured audio and
 * light state. ResourceEffects replays particles only under roots that are active again. Each
 * system follows the same order: Capture on the region, World.ShutDown, then Activate on the city
 * with the seam origin and outward direction.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

namespace OpenCierzo.Tests
{
    public class EnvironmentTests : Stage
    {
        [Fact]
        public void PathsStartAtTheSceneRoot()
        {
            NewScene("Paths");
            var root = Node("StaticMapMarkers");
            var leaf = Node("StaticMapMarkers", Node("Holder", root.transform).transform);
            // Paths begin at the scene root without the scene name, and repeated names are kept as
            // they are.
            Assert.Equal("StaticMapMarkers/Holder/StaticMapMarkers", OutdoorEnvironment.PathOf(leaf.transform));
            Assert.Equal("StaticMapMarkers", OutdoorEnvironment.PathOf(root.transform));
        }

        [Fact]
        public void EnvironmentScriptsPastTheSeamAreAdoptedAndStartOnce()
        {
            World.InstallGuards();
            var city = NewScene("CierzoNewTerrain");
            var region = NewScene("ChersoneseNewTerrain");
            Node("Environment");
            var props = Node("Chersonese_Props").transform;
            var far = With<SoundPlayer>("Birds", props, new Vector3(20, 0, 0));
            var light = With<LightQuality>("Lamp", props, new Vector3(30, 0, 0));
            // "Wind" at x 2 is past the seam but close to it, and the test expects it not to be
            // adopted, unlike the emitters at x 20 and 30.
            var near = With<SoundPlayer>("Wind", props, new Vector3(2, 0, 0));
            var lamp = light.gameObject.AddComponent<Light>();
            var campfire = With<AudioSource>("Campfire", props, new Vector3(25, 0, 0)); campfire.Play();
            // One source is playing and one is disabled, so Activate must restore both states.
            var horn = With<AudioSource>("Horn", props, new Vector3(26, 0, 0)); horn.enabled = false;
            var details = new OutdoorDetails();
            var environment = new OutdoorEnvironment();
            var previous = World.Get<OutdoorEnvironment>("outdoorEnvironment");
            // The shared instance is swapped for this test's own and put back in finally.
            World.Use("outdoorEnvironment", environment);
            Plugin.Armed = true;
            try
            {
                details.Capture(region);
                environment.Capture(region);
                World.ShutDown(region);
                var log = new List<string>();
                // Details are activated first and environment second, so their summaries land at
                // log[0] and log[1].
                details.Activate(city, Vector3.zero, Vector3.right, World.Release(), log.Add);
                environment.Activate(city, Vector3.zero, Vector3.right, World.Release(), log.Add);
                // Two steps give adopted scripts the chance to run Awake and Start.
                Engine.Step(); Engine.Step();
                Assert.True(environment.Owns(far) && environment.Owns(light) && !environment.Owns(near));
                Assert.Equal(city, far.gameObject.scene); Assert.Equal(city, light.gameObject.scene);
                Assert.True(far.Awoken);
                Assert.Equal(1, far.Starts); Assert.Equal(1, light.Starts); Assert.Equal(0, near.Starts);
                // Calling Start directly a second time must leave the count at 1.
                typeof(SoundPlayer).GetMethod("Start", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(far, null);
                Assert.Equal(1, far.Starts);
                // Only "Birds" and "Lamp" were adopted, which gives one sound emitter and one
                // light-quality script.
                Assert.Contains("1 sound emitters, 1 light-quality scripts", log[1]);
                // The details and the lamp come back as they were captured.
                Assert.True(campfire.enabled && campfire.isPlaying); Assert.False(horn.enabled);
                Assert.Contains("0 lights, 1 sound sources", log[0]);
                Assert.True(lamp.enabled);
            }
            finally { Plugin.Armed = false; World.Use("outdoorEnvironment", previous); }
        }

        [Fact]
        public void ParticlesPlayAgainOnlyUnderMovedResources()
        {
            // Two roots past the seam, each with a playing particle system; after shutdown, only
            // "Gatherable" is switched back on.
            var region = NewScene("ChersoneseNewTerrain");
            var moved = Node("Gatherable", null, new Vector3(20, 0, 0));
            var retired = Node("LooseItem", null, new Vector3(25, 0, 0));
            var sparks = With<ParticleSystem>("Sparks", moved.transform); sparks.Play();
            var smoke = With<ParticleSystem>("Smoke", retired.transform); smoke.Play();
            var effects = new ResourceEffects();
            effects.Capture(region);
            World.ShutDown(region);
            moved.SetActive(true);
            var log = new List<string>();
            // The filter accepts both roots, yet "Smoke" must stay stopped because its root is
            // still inactive.
            effects.Activate(c => c.transform.root == moved.transform || c.transform.root == retired.transform, log.Add);
            Assert.True(sparks.isPlaying);
            Assert.False(smoke.isPlaying);
            Assert.Contains("1 particle systems", log.Single());
        }
    }
}
