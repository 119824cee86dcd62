/*
 * Helpers that gate actor startup. AgentActivation tries to place a navmesh agent on a sampled
 * floor point and reports whether it lands on the mesh. ActorPaths matches hierarchy paths at or
 * below a few fixed roots. ActorLifecycle lets each callback through at most once per captured
 * target and, until Started is set, only inside an explicit Invoke for that target.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace OpenCierzo
{
    internal static class AgentActivation
    {
        internal delegate bool FloorSample(Vector3 position, out UnityEngine.AI.NavMeshHit hit);

        internal static bool Enable(UnityEngine.AI.NavMeshAgent agent, FloorSample sample)
        {
            // An agent already enabled on the mesh succeeds without being moved.
            if (agent.enabled && agent.isOnNavMesh) return true;
            var origin = agent.transform.position;
            agent.enabled = false;
            UnityEngine.AI.NavMeshHit surface;
            if (!sample(origin, out surface)) return false;

            var placement = surface.position - origin;
            // Refuses when ValidTransfer rejects the horizontal and vertical offset from the agent
            // to the sampled point.
            if (!TownRoutePolicy.ValidTransfer(new Vector2(placement.x, placement.z).magnitude, placement.y))
                return false;

            bool activated = false;
            try
            {
                agent.transform.position = surface.position;
                agent.enabled = true;
                activated = agent.isOnNavMesh;
                return activated;
            }
            finally
            {
                // Runs on every exit path. The transform always returns to its starting position,
                // so only the enabled state outlives the probe, and a failed attempt or an
                // exception leaves the agent disabled.
                agent.transform.position = origin;
                if (!activated) agent.enabled = false;
            }
        }
    }

    internal static class ActorPaths
    {
        internal static bool Contains(string path)
        {
            foreach (string control in new[] { "AISquadManagerStructure", "_CampingEvents_Holder",
                                               "_DefeatScenario_Holder", "_SideQuests_Holder/MichelAberdeen" })
                if (path == control || path.StartsWith(control + "/", StringComparison.Ordinal)) return true;
            return false;
        }
    }

    internal sealed class ActorLifecycle<T, M>
    {
        private readonly Dictionary<T, HashSet<M>> completed = new Dictionary<T, HashSet<M>>();
        private readonly HashSet<T> captured = new HashSet<T>();
        private readonly HashSet<T> awake = new HashSet<T>();
        private T invoking;
        private M method;
        private string phase;
        private bool explicitCall;
        internal bool Started, Restored, Ready;

        internal void Capture(T target) { captured.Add(target); }
        internal bool IsCaptured(T target) { return captured.Contains(target); }
        internal bool IsInvoking(T target, string callbackPhase)
        {
            return explicitCall && EqualityComparer<T>.Default.Equals(invoking, target) && phase == callbackPhase;
        }

        internal bool Allow(T target, M callback, string name)
        {
            if (!captured.Contains(target)) return true;
            // Until Started is set, a captured target's callback passes only within an explicit
            // Invoke for that same target whose method or phase name matches.
            if (!Started && !(explicitCall && EqualityComparer<T>.Default.Equals(invoking, target) &&
                              (EqualityComparer<M>.Default.Equals(method, callback) || phase == name))) return false;
            HashSet<M> callbacks;
            if (!completed.TryGetValue(target, out callbacks)) completed.Add(target, callbacks = new HashSet<M>());
            // HashSet.Add returns false for a repeat, so the same callback on the same target is
            // refused the second time.
            if (!callbacks.Add(callback)) return false;
            if (name == "Awake") awake.Add(target);
            return true;
        }

        /// <summary>
        /// A captured target may be enabled only once its Awake has been allowed, unless Started is
        /// already true.
        /// </summary>
        internal bool CanEnable(T target) { return !captured.Contains(target) || awake.Contains(target) || Started; }

        internal void Invoke(T target, M callback, Action action, string callbackPhase = null)
        {
            // Saves the prior context and restores it in finally, so nested Invoke calls unwind
            // correctly and an exception never leaves explicitCall set.
            var old = invoking;
            var oldMethod = method;
            var oldPhase = phase;
            var wasExplicit = explicitCall;
            invoking = target;
            method = callback;
            phase = callbackPhase;
            explicitCall = true;
            try { action(); }
            finally { invoking = old; method = oldMethod; phase = oldPhase; explicitCall = wasExplicit; }
        }
    }
}
