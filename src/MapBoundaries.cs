/*
 * Checks and scopes map boundary colliders. BoundaryAudit snapshots every collider under a bounds
 * root when it is built. Verify then throws unless the same colliders keep their placement and
 * activation, the entrance colliders are disabled and all others keep their enabled flag.
 * ImportedBoundaryScope guards one specific imported box collider and toggles it with hysteresis
 * from a signed gate distance. It never enables the collider if it started disabled.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace OpenCierzo
{
    internal sealed class BoundaryAudit
    {
        private sealed class State { internal bool Enabled, Active; internal Vector3 Position, Scale; internal Quaternion Rotation; }
        private readonly Transform root, entrance;
        private readonly Dictionary<Collider, State> original = new Dictionary<Collider, State>();

        internal BoundaryAudit(Transform bounds, string entranceName)
        {
            root = bounds;
            entrance = bounds.Find(entranceName);
            // Construction fails when the entrance child is absent, so Verify always has an
            // entrance to test against.
            if (!entrance) throw new InvalidOperationException("Entrance boundary missing for audit.");
            // Passing true includes colliders on inactive objects, so they are recorded too.
            foreach (var c in root.GetComponentsInChildren<Collider>(true))
                original.Add(c, new State { Enabled = c.enabled, Active = c.gameObject.activeInHierarchy,
                    Position = c.transform.position, Scale = c.transform.lossyScale, Rotation = c.transform.rotation });
        }

        internal void Verify(Action<string> log)
        {
            var current = root.GetComponentsInChildren<Collider>(true);
            // Equal counts plus every current collider being in the snapshot together rule out
            // both added and removed colliders.
            if (current.Length != original.Count) throw new InvalidOperationException("Map boundary collider count changed.");
            int kept = 0, entranceCount = 0;
            foreach (var c in current)
            {
                State state;
                if (!original.TryGetValue(c, out state)) throw new InvalidOperationException("A replacement map boundary was added.");
                // Colliders on the entrance or any of its descendants must be disabled, and their
                // recorded enabled state is not compared.
                bool isEntrance = c.transform == entrance || c.transform.IsChildOf(entrance);
                // Unity's Vector3 and Quaternion equality operators allow tiny float differences,
                // so only a real move or rotation throws here.
                if (c.transform.position != state.Position || c.transform.rotation != state.Rotation ||
                    c.transform.lossyScale != state.Scale || c.gameObject.activeInHierarchy != state.Active)
                    throw new InvalidOperationException("Map boundary moved or activation changed: " + c.name);
                if (isEntrance) { if (c.enabled) throw new InvalidOperationException("Entrance boundary remained enabled."); entranceCount++; }
                else
                {
                    if (c.enabled != state.Enabled) throw new InvalidOperationException("Non-entrance boundary was changed: " + c.name);
                    kept++;
                }
            }
            log("Base-join boundary audit (before imported-boundary scoping) " + root.gameObject.scene.name + ": " + kept + " non-entrance colliders retain pre-join state/position; " +
                entranceCount + " entrance colliders disabled; zero replacement boundaries.");
        }
    }

    internal sealed class ImportedBoundaryScope
    {
        private readonly BoxCollider boundary;
        private readonly bool originalEnabled;
        private readonly Action<string> log;
        private bool initialized, outside;

        internal ImportedBoundaryScope(BoxCollider collider, Action<string> logger)
        {
            // Requires the expected scene, the expected name and a solid, non-trigger box.
            // Anything else throws before any state is stored.
            if (!collider || collider.gameObject.scene.name != "ChersoneseNewTerrain" || collider.name != "Cube (41)" || collider.isTrigger)
                throw new InvalidOperationException("Confirmed Chersonese boundary Cube (41) is missing or unexpected.");
            Vector3 size = collider.bounds.size;
            // World-space size must fall within fixed per-axis ranges: a size of (35, 260, 2950)
            // passes, while one 50 wide throws.
            if (size.x < 30 || size.x > 40 || size.y < 250 || size.y > 280 || size.z < 2900 || size.z > 3000)
                throw new InvalidOperationException("Confirmed imported boundary has unexpected dimensions: " + size);
            boundary = collider;
            originalEnabled = collider.enabled;
            log = logger;
        }

        internal void Update(float signedGateDistance)
        {
            // On the first call the side comes from the sign alone. After that the previous side
            // holds while the distance stays within ±1, a 2-unit hysteresis band. For example, a
            // first call at 0.5 gives outside, a later -0.5 keeps outside, and -1.5 switches to
            // inside.
            bool target = initialized ? outside : signedGateDistance > 0;
            if (signedGateDistance > 1) target = true;
            else if (signedGateDistance < -1) target = false;
            bool wanted = originalEnabled && target;
            // Writes and logs only on the first call, on a side change, or when something else
            // altered the enabled flag, so steady frames stay quiet.
            if (!initialized || outside != target || boundary.enabled != wanted)
            {
                boundary.enabled = wanted;
                log("Imported boundary scope: Chersonese/Environment/MapBounds/Cube (41) " +
                    (target ? (originalEnabled ? "restored to original enabled state outside town" : "kept originally disabled outside town") :
                     "inactive inside Cierzo") + "; original geometry retained; Cierzo boundaries unchanged.");
            }
            initialized = true;
            outside = target;
        }
    }
}
