/*
 * Tests three pieces of actor handling: the lifecycle gate that holds back a captured actor's
 * callbacks, agent activation against a sampled navigation floor, and the paired visibility of a
 * guard's post and body views.
 */
using System;
using UnityEngine;
using UnityEngine.AI;
using Xunit;

namespace OpenCierzo.Tests
{
    public class ActorTests : Stage
    {
        [Fact]
        public void LifecycleHoldsCapturedCallbacksUntilStartedAndRunsEachOnce()
        {
            var lifecycle = new ActorLifecycle<string, string>();
            // An actor that was never captured is allowed any callback.
            Assert.True(lifecycle.Allow("free", "Awake", "Awake"));
            lifecycle.Capture("actor");
            // Once captured, the actor's Awake is refused and it cannot yet be enabled; inside
            // Invoke the same Allow call succeeds, and afterwards enabling is permitted.
            Assert.False(lifecycle.Allow("actor", "Awake", "Awake"));
            Assert.False(lifecycle.CanEnable("actor"));
            bool inner = false;
            lifecycle.Invoke("actor", "Awake", () => inner = lifecycle.Allow("actor", "Awake", "Awake"), "Awake");
            Assert.True(inner);
            Assert.True(lifecycle.CanEnable("actor"));
            // After Started is set, Awake is refused again while Start goes through.
            lifecycle.Started = true;
            Assert.False(lifecycle.Allow("actor", "Awake", "Awake"));
            Assert.True(lifecycle.Allow("actor", "Start", "Start"));
        }

        [Fact]
        public void AgentActivationBindsOnlyWithinTheTransferBandAndNeverMovesTheAgent()
        {
            NewScene("Agents");
            var data = new NavMeshData();
            // A 10 by 10 floor quad at height 0, split into two triangles, with one entry per
            // triangle in the last array.
            data.SetTriangles(new[] { new Vector3(-5, 0, -5), new Vector3(-5, 0, 5), new Vector3(5, 0, 5), new Vector3(5, 0, -5) }, new[] { 0, 1, 2, 0, 2, 3 }, new[] { 0, 0 });
            var instance = NavMesh.AddNavMeshData(data);
            try
            {
                var agent = With<NavMeshAgent>("Agent", null, new Vector3(0, .5f, 0));
                agent.enabled = false;
                // Samples within 3 units of the point, over all areas.
                AgentActivation.FloorSample sample = (Vector3 p, out NavMeshHit hit) => NavMesh.SamplePosition(p, out hit, 3f, -1);
                Assert.True(AgentActivation.Enable(agent, sample));
                Assert.True(agent.enabled);
                Assert.Equal(new Vector3(0, .5f, 0), agent.transform.position);

                // Two units above the floor, this agent is refused and is left disabled where it
                // stands.
                var far = With<NavMeshAgent>("Far", null, new Vector3(0, 2f, 0));
                Assert.False(AgentActivation.Enable(far, sample));
                Assert.False(far.enabled);
                Assert.Equal(new Vector3(0, 2f, 0), far.transform.position);
            }
            finally { instance.Remove(); }
        }

        [Fact]
        public void GuardVisibilityShowsExactlyOneViewAndKeepsAuthoredHiding()
        {
            NewScene("Guards");
            var post = new CityGuardVisibility(); var body = new CityGuardVisibility();
            var postRenderer = With<MeshRenderer>("Post"); var bodyRenderer = With<MeshRenderer>("Body");
            var hidden = With<MeshRenderer>("AuthoredHidden"); hidden.forceRenderingOff = true;
            // The authored-hidden renderer belongs to the post view, so showing and restoring that
            // view must both leave it forced off.
            post.Refresh(new Renderer[] { postRenderer, hidden }); body.Refresh(new Renderer[] { bodyRenderer });

            // ShowPair returns true when the post view ends up shown; the flag passed in picks the
            // post view for true and the body view for false.
            Assert.True(CityGuardVisibility.ShowPair(post, body, true));
            Assert.False(postRenderer.forceRenderingOff); Assert.True(bodyRenderer.forceRenderingOff); Assert.True(hidden.forceRenderingOff);
            Assert.False(CityGuardVisibility.ShowPair(post, body, false));
            Assert.True(postRenderer.forceRenderingOff); Assert.False(bodyRenderer.forceRenderingOff);

            // With neither view able to render, the post view stays shown.
            bodyRenderer.enabled = false; postRenderer.enabled = false;
            Assert.True(CityGuardVisibility.ShowPair(post, body, false));
            // Restore lifts the forcing on the post renderer, but the authored hiding stays.
            post.Restore();
            Assert.True(hidden.forceRenderingOff); Assert.False(postRenderer.forceRenderingOff);
        }
    }
}
