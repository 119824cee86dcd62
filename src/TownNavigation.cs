/*
 * Builds and runs a separate navigation mesh for city defenders, and moves each defender's nav
 * agent between that mesh and the map's ordinary one. The required call order is BeforeLoad
 * (snapshots the current triangulation), then Begin (turns the snapshot, an exterior triangulation
 * and a gate passage into build sources and starts an asynchronous bake), then Poll until it
 * returns true (attaches the mesh, proves a path through the gate and adds a gate obstacle). Most
 * per-actor methods do nothing until Poll has set ready. Route, Transfer, Recover and the
 * guard-restoring methods share per-character state in the actors dictionary, and Dispose restores
 * every town-bound agent's original type.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.SceneManagement;

namespace OpenCierzo
{
    // Outside the town a defender keeps the map's normal nav agent; inside
    // Cierzo he receives a separate town agent type bound to a mesh built from
    // the authored town paths. The original triangulation is only read.
    internal sealed class TownNavigation : IDisposable
    {
        /// <summary>
        /// Snapshot taken by BeforeLoad and read by Begin, which clears it once the bake has
        /// started.
        /// </summary>
        private NavMeshTriangulation original;
        private NavMeshData data;
        private NavMeshDataInstance instance;
        /// <summary>
        /// Pending asynchronous bake; Poll waits for it and Dispose cancels it if it is still
        /// running.
        /// </summary>
        private AsyncOperation operation;
        private GameObject gateObject;
        private NavMeshObstacle gateBlock;
        /// <summary>
        /// Gate frame: seam is a point on the gate and outward a direction pointing away from the
        /// town, so a positive dot product of (position - seam) with outward means outside.
        /// </summary>
        private Vector3 seam;
        private Vector3 outward;
        /// <summary>
        /// Outdoor points 55 m and 82 m beyond the seam, sampled by Poll; Route sends actors to
        /// them when their goal lies across the gate.
        /// </summary>
        private Vector3 approach;
        private Vector3 exit;
        /// <summary>
        /// Each of the three arrays holds the city scene's object at index 0 and the region scene's
        /// object at index 1, as set up in Begin.
        /// </summary>
        private Transform[] floors;
        private Transform[] geometry;
        private Transform[] barriers;
        private bool ready;
        /// <summary>
        /// Set while this class itself issues a destination request, so Route returns at once
        /// instead of re-entering.
        /// </summary>
        private bool routing;
        private Action<string> log;
        private readonly Dictionary<CharacterAI, Actor> actors = new Dictionary<CharacterAI, Actor>();
        /// <summary>
        /// -1 means no agent type has been registered; Begin sets it and Dispose resets it.
        /// </summary>
        private int townType = -1;

        internal int Type { get { return townType; } }

        /// <summary>
        /// Must run before Begin. It rejects a snapshot with no indices, or one whose area count is
        /// not one per triangle (areas.Length * 3 must equal indices.Length).
        /// </summary>
        internal void BeforeLoad()
        {
            original = NavMesh.CalculateTriangulation();
            if (original.indices == null || original.indices.Length == 0 ||
                original.areas.Length * 3 != original.indices.Length)
                throw new InvalidOperationException("Cierzo's authored navigation snapshot is missing.");
        }

        internal void Begin(Scene city, Scene region, Vector3 point, Vector3 direction,
                            NavMeshTriangulation exterior, Action<string> report)
        {
            // Begin registers a new agent type, so a second call without Dispose would leave two
            // registrations.
            if (townType != -1) throw new InvalidOperationException("Town navigation already started.");
            seam = point; outward = direction; log = report;
            // CreateSettings registers a new agent type, and its ID becomes the town type; the
            // bake settings are then copied from agent type 0 and given that ID.
            NavMeshBuildSettings settings = NavMesh.CreateSettings(); townType = settings.agentTypeID;
            NavMeshBuildSettings build = NavMesh.GetSettingsByID(0); build.agentTypeID = townType;
            // Zero radius, a 0.1 m voxel and no minimum region area keep narrow and small town
            // polygons from being eroded or dropped during the bake.
            build.agentRadius = 0f;
            build.agentSlope = 50f;
            build.overrideVoxelSize = true; build.voxelSize = 0.1f;
            build.minRegionArea = 0f;
            floors = new[] { Plugin.Find(city, "Environment/Assets/Terrain"), Plugin.Find(region, "Environment/Assets/Terrain") };
            geometry = new[] { Plugin.Find(city, "Environment/Assets"), Plugin.Find(region, "Environment/Assets") };
            barriers = new[] { Plugin.Find(city, "Environment/MapBounds"), Plugin.Find(region, "Environment/MapBounds") };
            List<NavMeshBuildSource> sources = new List<NavMeshBuildSource>(); Bounds bounds = new Bounds(); bool haveBounds = false;

            foreach (int area in original.areas.Distinct())
            {
                // Area 1 is the navigation system's built-in Not Walkable area, so it contributes
                // no path source.
                if (area == 1) continue;
                Mesh path = TownPathMesh.Town(original, seam, outward, area);
                if (!path) continue;
                // The authored polygons are graph topology, but prop meshes
                // and thick wall volumes must not be data sources. Re-height the
                // same polygons from the real city floor colliders.
                TownFloorMesh.Align(path, CityFloor);
                // Each retained area becomes its own mesh source, so the bake keeps the authored
                // area index per polygon.
                AddSource(sources, path, area, ref bounds, ref haveBounds);
            }
            // Nothing was kept from the snapshot, so there is nothing to bake; Begin fails rather
            // than build an empty mesh.
            if (sources.Count == 0) throw new InvalidOperationException("No retained Cierzo paths remain after the geometry join.");

            // The gate-square Chersonese cell is the only outdoor bridge into
            // Cierzo; do not graft the wider cell.
            foreach (int area in exterior.areas.Distinct())
            {
                // Not Walkable exterior areas are skipped here as well.
                if (area == 1) continue;
                Mesh approachPath = TownPathMesh.Approach(exterior, seam, outward, area);
                if (approachPath) AddSource(sources, approachPath, area, ref bounds, ref haveBounds);
            }

            // The real city door is a separate, closable prop. Do not bridge it
            // as authored town topology. Instead keep a continuous passage
            // through the gate, heighted from the terrain floors.
            Mesh passage = TownPathMesh.Passage(seam, outward, p =>
            {
                // The ray starts 4 m above the sample and reaches 6 m below it. Hits are tried
                // highest first, and only terrain-floor colliders with a normal.y above 0.4 count,
                // so the top usable ground wins. When nothing qualifies, the callback returns
                // null.
                foreach (RaycastHit hit in Physics.RaycastAll(p + Vector3.up * 4f, Vector3.down, 10f, ~0, QueryTriggerInteraction.Ignore)
                         .OrderByDescending(h => h.point.y))
                    if (hit.collider && floors.Any(t => hit.collider.transform.IsChildOf(t)) && hit.normal.y > .4f)
                        return hit.point.y;
                return null;
            });
            // The gate passage is added with area 0.
            AddSource(sources, passage, 0, ref bounds, ref haveBounds);
            // Expand grows the size by 4 on each axis, which gives a 2 m margin on every side of
            // the encapsulated vertices.
            bounds.Expand(4f);

            data = OwnedAssets.Keep(new NavMeshData(townType));
            // The bake runs asynchronously; Poll checks isDone on the returned operation.
            operation = NavMeshBuilder.UpdateNavMeshDataAsync(data, build, sources, bounds);
            if (operation == null) throw new InvalidOperationException("Town path conversion did not start.");
            // The snapshot is no longer needed once the sources exist, so the stored triangulation
            // is cleared.
            original = default(NavMeshTriangulation);
            log("Preparing continuous Cierzo combat paths: authored scenery clearance retained; " +
                "polygon heights aligned to real collision; oversized prop AABB blockers removed. Bake slope=" +
                build.agentSlope + ", step=" + build.agentClimb + ", extra radius=" + build.agentRadius + ".");
        }

        /// <summary>
        /// Used by TownFloorMesh.Align to re-height path polygons. The ray covers 2 m above to 2 m
        /// below the point, and hits are ordered by vertical closeness, so the city collider
        /// nearest the polygon's own height is used, not the topmost one. A normal.y of only 0.05
        /// is accepted, so nearly vertical faces still count here. Null means no usable city
        /// surface.
        /// </summary>
        private float? CityFloor(Vector3 point)
        {
            // Sample only the city's own scenery surfaces, not the MapBounds
            // wall volumes and not water.
            foreach (RaycastHit hit in Physics.RaycastAll(point + Vector3.up * 2f, Vector3.down, 4f, ~0, QueryTriggerInteraction.Ignore)
                         .OrderBy(h => Math.Abs(h.point.y - point.y)))
                if (hit.collider && hit.collider.transform.IsChildOf(geometry[0]) &&
                    hit.normal.y > .05f &&
                    !OutdoorEnvironment.PathOf(hit.collider.transform).ToLowerInvariant().Contains("water")) return hit.point.y;
            // No matching city collider was found within 2 m above or below the point.
            return null;
        }

        /// <summary>
        /// Adds one mesh as a build source in world space and widens the running bounds. The first
        /// referenced vertex seeds a zero-size box, and every later one is encapsulated. A mesh
        /// with no triangles adds a source but leaves the bounds unchanged.
        /// </summary>
        private static void AddSource(List<NavMeshBuildSource> sources, Mesh mesh, int area,
                                      ref Bounds bounds, ref bool haveBounds)
        {
            sources.Add(new NavMeshBuildSource { shape = NavMeshBuildSourceShape.Mesh, sourceObject = mesh,
                transform = Matrix4x4.identity, area = area });
            Vector3[] points = mesh.vertices;
            foreach (int index in mesh.triangles)
                if (!haveBounds) { bounds = new Bounds(points[index], Vector3.zero); haveBounds = true; }
                else bounds.Encapsulate(points[index]);
        }

        /// <summary>
        /// Samples the town mesh in every area. It does not check ready, so Poll can use it before
        /// the mesh is declared ready.
        /// </summary>
        internal bool Sample(Vector3 point, out NavMeshHit hit, float range)
        {
            return Sample(point, out hit, range, new NavMeshQueryFilter { agentTypeID = townType, areaMask = ~0 });
        }

        internal bool Sample(Vector3 point, out NavMeshHit hit, float range, NavMeshQueryFilter filter)
        {
            // A navigation hit counts only if physical floor is also found within 0.8 m vertically
            // under the sampled position. A mesh polygon without real ground beneath it is
            // rejected.
            return NavMesh.SamplePosition(point, out hit, range, filter) && Supported(hit.position);
        }

        // The world floor beneath the bound foot must be physical ground.
        private bool Supported(Vector3 point)
        {
            Vector3 floor;
            // The cast spans 1 m above to 1 m below the point, and a floor counts when it lies
            // within 0.8 m of the point's height.
            return PhysicalFloor(point, out floor, 1f, .8f);
        }

        // Gather the nearest piece of physical floor geometry within the
        // tolerance; static geometry does not include the trigger MapBounds
        // volumes. Steep, water and submerged floors are rejected.
        private bool PhysicalFloor(Vector3 point, out Vector3 floor, float range, float tolerance)
        {
            // The ray runs from range above to range below the point; for example, point.y = 10
            // and range = 1 covers y 11 down to 9. Only the vertically nearest environment hit
            // inside the tolerance is judged. If that hit is steeper than 50 degrees (normal.y
            // below about 0.643), watery or submerged, the result is false even when another
            // acceptable hit exists. floor is left on the judged hit either way.
            floor = point;
            foreach (RaycastHit hit in Physics.RaycastAll(point + Vector3.up * range, Vector3.down,
                     range * 2f, ~0, QueryTriggerInteraction.Ignore).OrderBy(h => Math.Abs(h.point.y - point.y)))
            {
                if (!hit.collider || !geometry.Any(t => hit.collider.transform.IsChildOf(t))) continue;
                if (Math.Abs(hit.point.y - point.y) > tolerance) continue;
                floor = hit.point;
                return hit.normal.y >= (float)Math.Cos(50 * Math.PI / 180d) - .0001f &&
                       !OutdoorEnvironment.PathOf(hit.collider.transform).ToLowerInvariant().Contains("water") &&
                       !WaterSeam.Submerged(floor);
            }
            // No environment collider lies within the cast span and tolerance.
            return false;
        }

        // The physical floor at a guard's post, moved onto the nearby town
        // path when that spot is close, level and reachable in a straight line.
        internal bool PostFloor(Vector3 post, out Vector3 floor)
        {
            // It returns false before the mesh is ready or when no physical floor exists within 2
            // m of the post. Otherwise it returns true, with floor as the physical floor, possibly
            // replaced by the nearby town-path floor.
            floor = post;
            if (!ready || !PhysicalFloor(post, out floor, 2f, 2f)) return false;
            NavMeshHit local;
            if (Sample(floor, out local, 1.5f))
            {
                Vector3 delta = local.position - floor;
                float vertical = Math.Abs(local.position.y - floor.y);
                Vector3 walkable;
                // The switch is accepted only within 1.5 m horizontally and 0.6 m vertically, on
                // real floor within 0.6 m of the post floor's height, and with a clear straight
                // line between them.
                if (new Vector2(delta.x, delta.z).magnitude <= 1.5f && vertical <= .6f &&
                    PhysicalFloor(local.position, out walkable, .8f, .6f) &&
                    Math.Abs(walkable.y - floor.y) <= .6f && ClearPost(floor, walkable))
                    floor = walkable;
            }
            return true;
        }

        // Indoor cells abut at wall seams. A bounded straight check from the
        // post floor to the target floor prevents "around the wall" moves.
        private bool ClearPost(Vector3 from, Vector3 to)
        {
            // Two checks must pass: a ray 0.8 m above the floor must reach the target without
            // touching environment or map-bound colliders, and floor must exist under each step.
            Vector3 span = to - from;
            float distance = (float)Math.Sqrt(span.sqrMagnitude);
            if (distance < .01f) return true;
            foreach (RaycastHit hit in Physics.RaycastAll(from + Vector3.up * .8f, span.normalized,
                                                          distance, ~0, QueryTriggerInteraction.Ignore))
                if (Solid(hit.collider)) return false;
            // Floor is checked every 0.25 m. For example, 1.0 m gives 4 slices at 0.25, 0.5, 0.75
            // and 1.0 m; the start point itself is not rechecked.
            int slices = Math.Max(1, (int)Math.Ceiling(distance / .25f));
            for (int i = 1; i <= slices; i++)
                if (!PhysicalFloor(Vector3.LerpUnclamped(from, to, i / (float)slices), out _, .8f, .6f)) return false;
            return true;
        }

        // A guard who has fallen well below his post and stands on no physical
        // floor is returned to the validated post floor. No health or loaded
        // guard data are changed.
        internal bool RestoreFallenGuard(CharacterAI ai, Vector3 post)
        {
            // Only living characters whose UID starts with "OCGuard_" are candidates.
            if (!ready || !ai || !ai.Character || ai.Character.IsDead ||
                !((string)ai.Character.UID).StartsWith("OCGuard_", StringComparison.Ordinal)) return false;
            Vector3 body = ai.transform.position;
            Vector3 floor, postFloor;
            // The guard must have no physical floor within 2 m of his body, and his post must
            // resolve to a floor.
            if (PhysicalFloor(body, out floor, 2f, 2f) || !PostFloor(post, out postFloor)) return false;
            // Require a definite downward valley, not an ordinary step.
            Vector3 sameFoot = new Vector3(body.x, postFloor.y, body.z);
            NavMeshHit local;
            // Floor is searched within 4 m of the post floor's height, directly above the body,
            // and must be more than 5 m above the body. For example, with the post floor at y 20
            // and the body at y 12, floor found at 19.5 is 7.5 m higher and passes. The post floor
            // must also sample onto the town mesh.
            if (!PhysicalFloor(sameFoot, out floor, 4f, 4f) || floor.y - body.y <= 5f ||
                !Sample(postFloor, out local, 1.5f)) return false;
            NavMeshAgent agent = ai.NavMeshAgent;
            if (!agent) return false;
            // The agent is disabled before teleporting so it cannot snap the body back. Transferring
            // the guard onto the town mesh again, tracked or not, then re-enables it there.
            agent.enabled = false;
            ai.Character.Teleport(postFloor + Vector3.up * .05f, ai.transform.rotation);
            Actor state;
            // Recovery and blocked state from before the fall no longer apply at the post.
            if (actors.TryGetValue(ai, out state)) state.Recovering = state.Blocked = state.Escape = false;
            ai.Character.UpdateSlopeCast();
            // A tracked guard is rebound to the town mesh directly. An untracked one goes through
            // BindGuard, which registers him with his current agent type as the original.
            if (state != null) Transfer(ai, state, true); else BindGuard(ai);
            log("Fallen city defender returned to a validated post floor: " + ai.Character.UID +
                "; previous=" + body + "; restored=" + ai.transform.position +
                "; identity, wounds and equipment retained.");
            return true;
        }

        // Return the town filter only for a target on the town side of the
        // gate that samples onto the town mesh; otherwise the ordinary mesh.
        internal bool CampingFilter(Vector3 center, out NavMeshQueryFilter filter)
        {
            // The default filter uses agent type 0. It is replaced by the town type only when the
            // policy says the point belongs to the town and the town mesh can be sampled within 3
            // m of it.
            filter = new NavMeshQueryFilter { agentTypeID = 0, areaMask = ~0 };
            if (!ready) return false;
            Vector3 right = Vector3.Cross(Vector3.up, outward);
            float along = Vector3.Dot(center - seam, outward);
            // The point serves as both body and goal, with the gate-relative distance along the
            // gate as the lateral term, and the current-side argument is passed as true.
            bool town = TownRoutePolicy.UseContinuousTown(true, along, along,
                            Math.Abs(Vector3.Dot(center - seam, right)));
            NavMeshHit camp;
            if (town && Sample(center, out camp, 3f)) filter.agentTypeID = townType;
            // True only means the filter is usable; a false return means the mesh is not ready and
            // the caller got the default filter.
            return true;
        }

        internal bool BindCamping(CharacterAI ai, NavMeshQueryFilter filter)
        {
            // An untracked character is registered with his current agent type remembered as the
            // original, then moved to whichever type the filter names.
            if (!ready || !ai || !ai.NavMeshAgent || !ai.Character || ai.Character.IsDead) return false;
            Actor state;
            if (!actors.TryGetValue(ai, out state))
            {
                state = new Actor { OriginalType = ai.NavMeshAgent.agentTypeID };
                actors.Add(ai, state);
            }
            return Transfer(ai, state, filter.agentTypeID == townType);
        }

        internal bool AtPost(CharacterAI ai, Vector3 post)
        {
            Vector3 floor;
            // Both the post floor and the body's own support must be valid before the offset is
            // judged.
            if (!ai || !PostFloor(post, out floor) || !Supported(ai.transform.position)) return false;
            Vector3 rest = floor - ai.transform.position;
            // The offset is passed as a horizontal distance and a signed height, the post floor's
            // height minus the body's.
            return TownRoutePolicy.AtPost(new Vector2(rest.x, rest.z).magnitude, rest.y);
        }

        internal void HoldGuard(CharacterAI ai)
        {
            Actor state;
            // Clears recovery, blocked and escape flags without changing the agent's type or
            // position.
            if (actors.TryGetValue(ai, out state)) state.Recovering = state.Blocked = state.Escape = false;
        }

        // A guard that stays far from his post, sampled continuously, for 20
        // seconds without closing on the same home floor is returned to it.
        // Combat, dialogue or a nearby threat reset the wait.
        internal bool RestoreStrandedGuard(CharacterAI ai, Vector3 post, bool safe, float now)
        {
            Actor state;
            // Only characters already tracked are considered.
            if (!ready || !ai || !actors.TryGetValue(ai, out state)) return false;
            if (!safe || !ai.enabled || !ai.gameObject.activeInHierarchy || !ai.Character ||
                ai.Character.IsDead || !((string)ai.Character.UID).StartsWith("OCGuard_", StringComparison.Ordinal))
            {
                // Any unsafe or ineligible state may log a throttled report, then clears the
                // timing so the 20-second window starts over.
                ReturnReport(ai, state, post, now, "combat, dialogue or nearby threat");
                state.ReturnLast = -1f; state.ReturnQuiet = 0f; return false;
            }
            Vector3 home;
            NavMeshHit reach;
            // The post must resolve to a floor whose town-mesh landing passes the transfer check;
            // otherwise a teleport would have nowhere valid to bind.
            if (!PostFloor(post, out home) || !Sample(home, out reach, 1.5f) ||
                !TownRoutePolicy.ValidTransfer(
                    new Vector2(reach.position.x - home.x, reach.position.z - home.z).magnitude,
                    reach.position.y - home.y))
            {
                ReturnReport(ai, state, post, now, "post has no safe navigation landing");
                state.ReturnLast = -1f; state.ReturnQuiet = 0f; return false;
            }
            Vector3 body = ai.transform.position;
            Vector2 span = new Vector2(body.x - home.x, body.z - home.z);
            float distance = span.magnitude;
            // The elapsed time since the previous call; the first call after a reset counts as 0.
            float sample = state.ReturnLast < 0f ? 0f : now - state.ReturnLast;
            state.ReturnLast = now;
            // Near the post, a broken observation, a changed home or a metre of
            // progress restarts the quiet window.
            if (distance < 5f || Math.Abs(body.y - home.y) < 3f || sample < 0f || sample > 1f ||
                (state.ReturnHome - home).sqrMagnitude > .25f || state.ReturnBest - distance >= 1f)
            {
                state.ReturnHome = home; state.ReturnBest = distance; state.ReturnQuiet = 0f; return false;
            }
            state.ReturnQuiet += sample;
            // The window is not yet 20 seconds long.
            if (state.ReturnQuiet < 20f) return false;
            NavMeshAgent agent = ai.NavMeshAgent;
            if (!agent) return false;
            // As in RestoreFallenGuard, the agent is disabled so the teleport is not undone before
            // Transfer rebinds it to the town mesh.
            agent.enabled = false;
            ai.Character.Teleport(home + Vector3.up * .05f, ai.transform.rotation);
            state.Recovering = state.Blocked = state.Escape = false;
            state.ReturnLast = -1f; state.ReturnQuiet = 0f;
            ai.Character.UpdateSlopeCast();
            Transfer(ai, state, true);
            log("Stranded city defender restored after 20 locally quiet seconds without return progress: " + ai.Character.UID +
                "; previous=" + body + "; home=" + home + "; same identity, wounds and equipment retained.");
            return true;
        }

        private void ReturnReport(CharacterAI ai, Actor state, Vector3 post, float now, string reason)
        {
            // Reports only for a live, recovering actor whose height differs from the post by at
            // least 3 m. Each actor logs at most once every 10 seconds.
            if (!state.Recovering || !ai.Character || ai.Character.IsDead || Math.Abs(ai.transform.position.y - post.y) < 3f ||
                now < state.NextReturnReport) return;
            state.NextReturnReport = now + 10f;
            log("Stranded defender return waiting: " + ai.Character.UID + "; reason=" + reason +
                "; body=" + ai.transform.position + "; post=" + post + ".");
        }

        private bool Solid(Collider collider)
        {
            // Environment assets and map-bound volumes of either scene count as obstacles; null
            // roots are skipped.
            return collider && (geometry.Any(t => t && collider.transform.IsChildOf(t)) ||
                                barriers.Any(t => t && collider.transform.IsChildOf(t)));
        }

        private bool ClearRecovery(CharacterAI ai, Vector3 to)
        {
            // The route counts as clear only if the body shape sweeps to the target without
            // touching a solid and floor is found every 0.5 m with no height jump beyond the slope
            // allowance.
            Vector3 from = ai.transform.position; Vector3 span = to - from; float distance = (float)Math.Sqrt(span.sqrMagnitude);
            if (distance < .01f) return true;
            CharacterController body = ai.GetComponent<CharacterController>();
            bool characterSized = body && body.enabled;
            if (characterSized)
            {
                Bounds shape = body.bounds;
                // For example, a controller box of 0.6 x 1.8 x 0.6 gives a radius of max(0.15,
                // 0.27) = 0.27 and a half height of 0.9 - 0.27 = 0.63.
                float characterRadius = Math.Max(.15f, Math.Max(shape.size.x, shape.size.z) * .45f);
                float halfHeight = Math.Max(0f, shape.size.y * .5f - characterRadius);
                Vector3 upper = shape.center + Vector3.up * halfHeight;
                Vector3 lower = shape.center - Vector3.up * halfHeight;
                // The lower sphere is raised by the step offset plus 0.05, capped at the capsule's
                // full height between the spheres, so ordinary steps and floor contact are not
                // counted as blocking.
                lower += Vector3.up * Math.Min(body.stepOffset + .05f, halfHeight * 2f);
                // A swept capsule checks the route; its resting overlap at the
                // target checks an obstacle starting exactly at 'to'.
                foreach (RaycastHit hit in Physics.CapsuleCastAll(lower, upper, characterRadius, span.normalized,
                             distance, ~0, QueryTriggerInteraction.Ignore))
                    if (Solid(hit.collider)) return false;
                // The overlap test is the same capsule moved by span, so it sits at the target
                // position.
                foreach (Collider hit in Physics.OverlapCapsule(lower + span, upper + span,
                             characterRadius, ~0, QueryTriggerInteraction.Ignore))
                    if (Solid(hit)) return false;
            }
            else
                foreach (RaycastHit hit in Physics.RaycastAll(from + Vector3.up * .8f, span.normalized,
                             distance, ~0, QueryTriggerInteraction.Ignore))
                    if (Solid(hit.collider)) return false;
            // Recapture foot height at small intervals; the floor guard below
            // rejects every height jump.
            float floorY = from.y;
            // Slices are 0.5 m. For example, a 2 m horizontal move gives 4 slices of 0.5 m, and
            // each slice may rise or drop 0.35 + 0.5 * tan 50 degrees, about 0.95 m, from the last
            // found floor.
            int slices = Math.Max(1, (int)Math.Ceiling(distance / .5f));
            float segment = new Vector2(to.x - from.x, to.z - from.z).magnitude / slices;
            for (int i = 1; i <= slices; i++)
            {
                Vector3 point = Vector3.LerpUnclamped(from, to, i / (float)slices);
                bool supported = false;
                // Each slice casts from 0.75 m above to 0.75 m below the interpolated point,
                // taking hits nearest in height first.
                foreach (RaycastHit hit in Physics.RaycastAll(point + Vector3.up * .75f, Vector3.down, 1.5f,
                             ~0, QueryTriggerInteraction.Ignore).OrderBy(h => Math.Abs(h.point.y - point.y)))
                {
                    if (!hit.collider || !geometry.Any(t => hit.collider.transform.IsChildOf(t))) continue;
                    // Faces steeper than 50 degrees are skipped here, so a steeper hit does not
                    // count as floor.
                    if (hit.normal.y < (float)Math.Cos(50 * Math.PI / 180d)) continue;
                    if (OutdoorEnvironment.PathOf(hit.collider.transform).ToLowerInvariant().Contains("water") ||
                        WaterSeam.Submerged(hit.point)) continue;
                    // The first acceptable floor decides the slice; a jump beyond the allowance
                    // fails the whole route instead of trying a farther hit.
                    if (Math.Abs(hit.point.y - floorY) > .35f + segment * (float)Math.Tan(50 * Math.PI / 180d)) return false;
                    floorY = hit.point.y; supported = true; break;
                }
                // A slice with no acceptable floor under it fails the route.
                if (!supported) return false;
            }
            return true;
        }

        /// <summary>
        /// Used for recovery candidates, for keeping an escape target, and for deciding whether
        /// recovery has ended.
        /// </summary>
        private bool RecoveryFloor(Vector3 point, NavMeshQueryFilter filter)
        {
            // A blocked guard's replacement may not cross a wall or fall beyond
            // the gate. Every nearby lateral point must remain physically
            // supported on the searched world floor.
            if (!Supported(point) || !Supported(point + new Vector3(.4f, 0, 0)) ||
                !Supported(point - new Vector3(.4f, 0, 0)) ||
                !Supported(point + new Vector3(0, 0, .4f)) ||
                !Supported(point - new Vector3(0, 0, .4f))) return false;
            NavMeshHit local;
            // The sample uses the caller's filter, so the actor's own area mask applies.
            if (!Sample(point, out local, .8f, filter)) return false;
            Vector3 delta = local.position - point;
            if (!TownRoutePolicy.ValidTransfer(new Vector2(delta.x, delta.z).magnitude, delta.y)) return false;
            // A point next to the wall may still straddle a mesh edge; require
            // free navigation in every direction around it.
            for (int i = 0; i < 8; i++)
            {
                // Eight directions 45 degrees apart, each 0.6 m from the sampled point.
                double angle = i * Math.PI / 4d;
                Vector3 sideways = local.position + new Vector3((float)Math.Cos(angle) * .6f,
                    0f, (float)Math.Sin(angle) * .6f);
                NavMeshHit edge;
                // NavMesh.Raycast returns true when it meets a mesh edge before the end point, so
                // any edge within 0.6 m rejects the candidate.
                if (NavMesh.Raycast(local.position, sideways, out edge, filter)) return false;
            }
            return true;
        }

        private void Recover(CharacterAI ai, Actor state)
        {
            // The first call of a recovery episode always searches and logs. Later calls search at
            // most once per second of unscaled time.
            bool fresh = !state.Recovering;
            // Entering recovery clears any blocked goal and resets the character's destination
            // timing.
            state.Recovering = true; state.Blocked = false; ai.ResetUniqueDestTime();
            if (!fresh && Time.unscaledTime < state.NextRecovery) return;
            state.NextRecovery = Time.unscaledTime + 1f;
            Vector3 body = ai.transform.position;
            NavMeshQueryFilter filter = new NavMeshQueryFilter { agentTypeID = townType, areaMask = ai.NavMeshAgent.areaMask };
            // A candidate must move the body at least 0.25 m beyond the character's arrival
            // distance and at least 0.75 m. For example, an arrival distance of 1 requires 1.25 m.
            float needed = Math.Max(.25f, Math.Max(ai.DistToReachedTarget, ai.NavMeshAgent.stoppingDistance));
            Vector3 remaining = state.Recovery - body;
            // Keep an explicit escape target that is still valid and not yet
            // reached rather than resampling around the current body.
            if (!fresh && state.Escape)
            {
                if (new Vector2(remaining.x, remaining.z).magnitude > .25f &&
                    RecoveryFloor(state.Recovery, filter) && ClearRecovery(ai, state.Recovery)) return;
            }
            // When no candidate is accepted, the recovery point stays at the body with no escape,
            // and MovementTarget then holds the actor in place.
            state.Recovery = body; state.Escape = false;
            // Prefer the shortest safe candidate. Rings out to six metres
            // preserve a path to the target through narrow doorways.
            float best = float.MaxValue;
            // Ring 0 samples around the body within 6 m; rings 1 to 3 sample 8 points at 2, 4 and
            // 6 m with a 2 m radius each, for 25 candidates in all.
            for (int ring = 0; ring <= 3; ring++)
                for (int i = 0; i < (ring == 0 ? 1 : 8); i++)
                {
                    double angle = i * Math.PI / 4d;
                    Vector3 ask = body + new Vector3((float)Math.Cos(angle) * ring * 2, 0, (float)Math.Sin(angle) * ring * 2);
                    NavMeshHit hit;
                    // A candidate must lie on supported town mesh, pass RecoveryFloor, and have
                    // physical floor within 0.6 m.
                    if (!Sample(ask, out hit, ring == 0 ? 6f : 2f, filter) || !RecoveryFloor(hit.position, filter) ||
                        !PhysicalFloor(hit.position, out var recoveryFloor, .8f, .6f)) continue;
                    // Keep the candidate at the body's own height above its
                    // physical floor.
                    if (PhysicalFloor(body, out var resting, 2f, 2f))
                        recoveryFloor.y += body.y - resting.y;
                    // The candidate must move between the minimum and 6 m horizontally, stay
                    // within 3 m in height, and pass the swept route check from the body.
                    Vector3 step = recoveryFloor - body;
                    float movement = new Vector2(step.x, step.z).magnitude;
                    if (movement > 6f || Math.Abs(step.y) > 3f || movement < Math.Max(.75f, needed + .25f) ||
                        !ClearRecovery(ai, recoveryFloor)) continue;
                    NavMeshHit chase;
                    // When the current destination samples onto the town mesh, the candidate must
                    // have a complete path to it; otherwise no path test is made.
                    if (Sample(ai.CurrentDestination, out chase, 3f, filter))
                    {
                        NavMeshPath test = new NavMeshPath();
                        if (!NavMesh.CalculatePath(hit.position, chase.position, filter, test) ||
                            test.status != NavMeshPathStatus.PathComplete) continue;
                    }
                    float squaredOffset = step.sqrMagnitude;
                    // Squared distance is compared, so the nearest acceptable candidate wins, with
                    // earlier rings kept on ties.
                    if (squaredOffset >= best) continue;
                    best = squaredOffset; state.Recovery = recoveryFloor; state.Escape = true;
                }
            if (fresh)
                log("Combat terrain recovery: " + ai.Character.UID + "; " +
                    (best < float.MaxValue ? "clear physical town floor selected" : "waiting for a clear physical town floor") +
                    "; body=" + body + "; escape=" + state.Recovery +
                    "; chase=" + ai.CurrentDestination + "; native movement and saved health retained.");
        }

        /// <summary>
        /// True only for a live, tracked actor currently in recovery after the mesh is ready.
        /// </summary>
        internal bool Recovering(CharacterAI ai)
        {
            Actor state;
            return ready && ai && ai.Character && !ai.Character.IsDead &&
                   actors.TryGetValue(ai, out state) && state.Recovering;
        }

        internal Vector3 MovementTarget(CharacterAI ai, Vector3 requested)
        {
            Actor state;
            // Untracked or dead actors, and any actor before the mesh is ready, keep the requested
            // target unchanged.
            if (!ready || !ai || !ai.Character || ai.Character.IsDead || !actors.TryGetValue(ai, out state)) return requested;
            if (state.Recovering)
            {
                Vector3 recovery = state.Recovery;
                Vector3 offset;
                if (state.Escape)
                {
                    // The escape target is returned at the body's own height while it is more than
                    // 0.25 m away horizontally; once closer, the body's position is returned.
                    offset = recovery - ai.transform.position; recovery.y = ai.transform.position.y;
                    if (new Vector2(offset.x, offset.z).magnitude > .25f) return recovery;
                }
                // Without an escape target he holds his place while native
                // combat continues.
                return ai.transform.position;
            }
            NavMeshAgent agent = ai.NavMeshAgent;
            // Off the town mesh, an unblocked actor keeps his target. On it, he also needs an
            // enabled agent on the mesh with a path that is not invalid; otherwise he holds his
            // position.
            if (!state.Blocked && (!state.Town || agent && agent.enabled && agent.isOnNavMesh && agent.hasPath && agent.pathStatus != NavMeshPathStatus.PathInvalid))
                return requested;
            return ai.transform.position;
        }

        internal bool DestinationAgentValid(CharacterAI ai, bool nativeValid)
        {
            Actor state;
            // Outside tracked, live, ready actors the native answer stands.
            if (!ready || !ai || !ai.Character || ai.Character.IsDead || !actors.TryGetValue(ai, out state)) return nativeValid;
            // Recovery always reports an invalid destination agent.
            if (state.Recovering) return false;
            // A guard on the town mesh can fail the ordinary check even though
            // he stands on valid town footing; accept that footing only.
            if (nativeValid || !state.Town) return nativeValid;
            NavMeshAgent agent = ai.NavMeshAgent;
            if (!agent || !agent.enabled || !agent.isOnNavMesh) return false;
            Vector3 body = ai.transform.position;
            // The agent's next position must be within 0.8 m of the body horizontally, and the
            // body must be supported and sample onto the town mesh within 1.5 m, before the
            // footing offset is judged.
            Vector3 predicted = agent.nextPosition - body;
            NavMeshHit foot;
            if (new Vector2(predicted.x, predicted.z).magnitude >= .8f || !Supported(body) ||
                !Sample(body, out foot, 1.5f)) return false;
            return TownRoutePolicy.ValidFooting(new Vector2(foot.position.x - body.x, foot.position.z - body.z).magnitude,
                foot.position.y - body.y);
        }

        internal bool RequestDestination(CharacterAI ai, NavMeshAgent agent, Vector3 destination)
        {
            Actor state;
            // Anyone not tracked on the town mesh, recovering, or with an agent that is not the
            // character's own, enabled and on the mesh gets a plain SetDestination.
            if (!ready || !ai || !ai.Character || ai.Character.IsDead || !actors.TryGetValue(ai, out state) ||
                !state.Town || state.Recovering || agent != ai.NavMeshAgent || !agent.enabled || !agent.isOnNavMesh)
                return agent.SetDestination(destination);
            // A guard out of combat returning to his post is driven on a
            // computed town path. A blocked goal is reported without warping.
            if (!ai.IsFighting && ((string)ai.Character.UID).StartsWith("OCGuard_", StringComparison.Ordinal))
            {
                Vector3 posted = ai.CurrentDestination;
                // Within the one-second refresh, a goal that moved no more than 0.3 m (0.09
                // squared) keeps the existing path, and only the blocked flag is updated from it.
                if (state.ReturnPath && Time.unscaledTime < state.NextPathRefresh)
                {
                    Vector3 held = state.PathGoal - posted;
                    if (held.sqrMagnitude <= .09f) { state.Blocked = !agent.hasPath || agent.pathStatus != NavMeshPathStatus.PathComplete; return true; }
                }
                state.ReturnPath = true;
                // A continuous return remains one owned native command; it is
                // refreshed at most once a second.
                state.NextPathRefresh = Time.unscaledTime + 1f;
                state.PathGoal = posted;
                NavMeshPath route = new NavMeshPath();
                NavMeshQueryFilter filter = new NavMeshQueryFilter { agentTypeID = townType, areaMask = agent.areaMask };
                NavMeshHit start, foot;
                // The blocked flag is set unless the body and the goal both sample onto supported
                // town mesh within 1.5 m, the goal's footing passes the policy, and a complete
                // path exists between them.
                state.Blocked = !(Sample(ai.transform.position, out start, 1.5f, filter) &&
                    Sample(posted, out foot, 1.5f, filter) &&
                    TownRoutePolicy.ValidFooting(new Vector2(foot.position.x - posted.x, foot.position.z - posted.z).magnitude,
                        foot.position.y - posted.y) &&
                    NavMesh.CalculatePath(start.position, foot.position, filter, route) &&
                    route.status == NavMeshPathStatus.PathComplete);
                if (!state.Blocked) state.Blocked = !agent.SetPath(route);
                // A blocked goal clears the agent's path rather than leaving an old route active.
                // The call still returns true, so callers treat the request as handled.
                if (state.Blocked) agent.ResetPath();
                return true;
            }
            // Any other town destination request clears the return-path mode.
            state.ReturnPath = false;
            // Do not turn every route validation into another path request
            // while one is pending or an unchanged complete path is fresh.
            if (agent.pathPending) return true;
            // A fresh complete path toward a destination no more than 0.3 m from the new one is
            // reused.
            if (agent.hasPath && agent.pathStatus == NavMeshPathStatus.PathComplete &&
                Time.unscaledTime < state.NextPathRefresh &&
                (agent.destination - destination).sqrMagnitude <= .09f) return true;
            bool accepted = agent.SetDestination(destination);
            // The refresh timer starts only when the agent accepted the request.
            if (accepted) state.NextPathRefresh = Time.unscaledTime + 1f;
            return accepted;
        }

        /// <summary>
        /// Diagnostic text only; escape shows the stored recovery point even when no escape target
        /// is set.
        /// </summary>
        internal string MotionState(CharacterAI ai)
        {
            Actor state;
            if (!actors.TryGetValue(ai, out state)) return "untracked";
            return "town=" + state.Town + "; recovering=" + state.Recovering + "; blockedGoal=" + state.Blocked +
                "; escape=" + state.Recovery;
        }

        private Vector3 OutdoorFloor(float along)
        {
            // The point lies along outward from the seam; its height is the highest region-terrain
            // hit with normal.y above 0.4 within 120 m above or below, or the seam's own height
            // when nothing is hit.
            Vector3 start = seam + outward * along;
            foreach (RaycastHit hit in Physics.RaycastAll(start + Vector3.up * 120f, Vector3.down, 240f,
                                                          ~0, QueryTriggerInteraction.Ignore).OrderByDescending(h => h.point.y))
                if (hit.collider && hit.collider.transform.IsChildOf(floors[1]) && hit.normal.y > .4f)
                { start.y = hit.point.y; break; }
            return start;
        }

        internal bool Poll()
        {
            // Once ready, later calls return true at once.
            if (ready) return true;
            if (operation == null || !operation.isDone) return false;
            instance = NavMesh.AddNavMeshData(data);
            if (!instance.valid) throw new InvalidOperationException("Town combat paths could not be attached.");
            NavMeshHit inside, outside, end;
            // The town mesh must be found 7 m inside the seam within 3 m, and at 55 m and 82 m
            // outside within 6 m; otherwise setup fails.
            if (!Sample(seam - outward * 7f, out inside, 3f) ||
                !Sample(OutdoorFloor(55f), out outside, 6f) || !Sample(OutdoorFloor(82f), out end, 6f))
                throw new InvalidOperationException("Town combat paths do not reach the gate and outdoor transfer collar.");
            NavMeshPath test = new NavMeshPath();
            NavMeshQueryFilter filter = new NavMeshQueryFilter { agentTypeID = townType, areaMask = ~0 };
            // The inside and 55 m points must be linked by a complete town-mesh path with the gate
            // obstacle not yet present.
            if (!NavMesh.CalculatePath(inside.position, outside.position, filter, test) ||
                test.status != NavMeshPathStatus.PathComplete)
                throw new InvalidOperationException("The physical gate floor did not produce a continuous town-to-outdoor path: " +
                                                     test.status + "; inside=" + inside.position + "; outside=" + outside.position + "; end=" + end.position + ".");
            approach = outside.position; exit = end.position;

            // Keep a route through the gate while it is open. A closed gate is
            // a carving navigation obstacle.
            gateObject = new GameObject("OpenCierzo_ClosedGateNavigation");
            SceneManager.MoveGameObjectToScene(gateObject, SceneManager.GetSceneByName("CierzoNewTerrain"));
            gateObject.transform.position = seam + Vector3.up * 2f;
            gateObject.transform.rotation = Quaternion.LookRotation(outward);
            gateBlock = gateObject.AddComponent<NavMeshObstacle>();
            gateBlock.shape = NavMeshObstacleShape.Box;
            gateBlock.size = new Vector3(6f, 8f, 1.2f);
            gateBlock.carving = true;
            // Carving is allowed while moving, so enabling the obstacle takes effect without
            // waiting for it to count as stationary.
            gateBlock.carveOnlyStationary = false;
            // Ready is set last, so the per-actor methods stay inactive until the gate path and
            // obstacle exist.
            ready = true;
            log("Continuous town combat navigation ready; surface transfers occur outside the city, away from the gate.");
            return true;
        }

        internal void Update(bool gateOpen)
        {
            // Before Poll succeeds there is no gate obstacle, so this does nothing.
            if (ready && gateBlock) gateBlock.enabled = !gateOpen;
        }

        internal bool BindGuard(CharacterAI ai)
        {
            if (!ready || !ai || !ai.NavMeshAgent) return false;
            Actor state;
            if (!actors.TryGetValue(ai, out state))
            {
                state = new Actor { OriginalType = ai.NavMeshAgent.agentTypeID };
                actors.Add(ai, state);
            }
            // An actor recovering from a terrain collision is not reclassified.
            return !state.Recovering && (state.Town || Transfer(ai, state, true));
        }

        private bool Transfer(CharacterAI ai, Actor state, bool town)
        {
            NavMeshAgent agent = ai.NavMeshAgent;
            // keepFooting is the body position to be restored after the agent is bound.
            int target = town ? townType : state.OriginalType; Vector3 keepFooting = ai.transform.position;
            // Binding to the town requires physical floor under the body. Returning to the
            // original type has no such check.
            if (town && !Supported(keepFooting)) return false;
            NavMeshHit local;
            NavMeshQueryFilter filter = new NavMeshQueryFilter { agentTypeID = target, areaMask = agent.areaMask };
            // Town binding uses the support-checked Sample; the original type uses a plain 1.5 m
            // SamplePosition.
            if (!(town ? Sample(keepFooting, out local, 1.5f, filter)
                       : NavMesh.SamplePosition(keepFooting, out local, 1.5f, filter))) return false;
            Vector3 error = local.position - keepFooting;
            if (!TownRoutePolicy.ValidTransfer(new Vector2(error.x, error.z).magnitude, error.y)) return false;
            // Prove the body has a clear way to the town polygon before
            // changing agent type.
            Vector3 contained = local.position; contained.y = keepFooting.y;
            // Horizontal offsets above 5 cm need a clear body route to the mesh point at the
            // body's own height.
            if (town && new Vector2(error.x, error.z).magnitude > .05f &&
                !ClearRecovery(ai, contained)) return false;
            bool wasEnabled = agent.enabled;
            // The agent is disabled while its type changes, then re-enabled and warped with the
            // body moved onto the sampled point.
            agent.enabled = false; agent.agentTypeID = target;
            bool warped;
            try
            {
                ai.transform.position = local.position;
                agent.enabled = true;
                warped = agent.Warp(local.position);
            }
            finally { ai.transform.position = keepFooting; }
            if (!warped)
            {
                // On a failed warp the agent returns to the type matching the actor's current side
                // and its previous enabled state, and the actor's flags are left untouched.
                agent.enabled = false; agent.agentTypeID = state.Town ? townType : state.OriginalType; agent.enabled = wasEnabled; return false;
            }
            state.Town = town; state.Recovering = state.Blocked = state.Escape = false; ai.ResetUniqueDestTime(); routing = true;
            // The routing flag stops this destination refresh from calling back into Route.
            try { ai.SetDestination(ai.CurrentDestination, false); } finally { routing = false; }
            log("Combat navigation bound: " + ai.Character.UID + " -> " + (town ? "Cierzo" : "Chersonese") +
                "; body=" + keepFooting + "; floor=" + local.position + "; body position retained.");
            return true;
        }

        internal void Route(CharacterAI ai, bool destinationChanged)
        {
            // Skips when not ready, during this class's own destination request, or for an
            // inactive or disabled character.
            if (!ready || routing || !ai || !ai.enabled || !ai.gameObject.activeInHierarchy) return;
            Character character = ai.Character; NavMeshAgent agent = ai.NavMeshAgent;
            if (!character || character.IsDead || !character.IsStartInitDone || !character.IsLateInitDone || !agent) return;
            Actor state;
            if (!actors.TryGetValue(ai, out state)) { state = new Actor { OriginalType = agent.agentTypeID }; actors.Add(ai, state); }
            float now = Time.unscaledTime;
            // Without a destination change, each actor is evaluated at most every 0.2 s of
            // unscaled time.
            if (!destinationChanged && now < state.NextCheck) return; state.NextCheck = now + .2f;
            Vector3 body = ai.transform.position, wanted = ai.CurrentDestination;
            Vector3 right = Vector3.Cross(Vector3.up, outward);
            // The outward distance past the seam: positive values are outside the town. For
            // example, a body 10 m beyond the gate gives 10.
            float bodyOutward = Vector3.Dot(body - seam, outward);
            float wantedOutward = Vector3.Dot(wanted - seam, outward);
            // Lateral is the unsigned distance along the gate line from the seam.
            float lateral = Math.Abs(Vector3.Dot(body - seam, right));
            // One along-gate border decides whether the body and its goal use
            // the continuous town mesh.
            bool town = TownRoutePolicy.UseContinuousTown(state.Town, bodyOutward, wantedOutward, lateral);
            if (town && !destinationChanged) character.UpdateSlopeCast();
            // Recovery ends only when an escape exists, the arrival test passes with the
            // horizontal distance reduced by the arrival distance, the body rests on a valid
            // recovery floor, and the transfer back to the town mesh succeeds. Otherwise the
            // search continues.
            if (town && state.Recovering)
            {
                Vector3 rest = state.Recovery - body;
                float arrival = Math.Max(ai.DistToReachedTarget, agent.stoppingDistance);
                NavMeshQueryFilter local = new NavMeshQueryFilter { agentTypeID = townType, areaMask = agent.areaMask };
                // Recovery ends only once the escape target is reached on a
                // valid floor and the actor binds to the town mesh again.
                if (!state.Escape || !TownRoutePolicy.RecoveryArrived(
                                Math.Max(0f, new Vector2(rest.x, rest.z).magnitude - arrival), rest.y) ||
                    !RecoveryFloor(body, local) || !Transfer(ai, state, true)) { Recover(ai, state); return; }
            }
            NavMeshHit physical;
            // A town-side actor is (re)bound when he changes side, his agent is off or off the
            // mesh, or his footing fails the checks. Recovery starts only when that binding fails.
            if (town && (town != state.Town || !agent.enabled || !agent.isOnNavMesh || !Supported(body) || !Sample(body, out physical, 1.5f) ||
                         !TownRoutePolicy.ValidFooting(new Vector2(physical.position.x - body.x, physical.position.z - body.z).magnitude, physical.position.y - body.y))
                         && !Transfer(ai, state, true)) { Recover(ai, state); return; }
            // Leaving the town needs a successful transfer back to the original type; on failure,
            // routing waits for the next check.
            if (!town && state.Town && !Transfer(ai, state, false)) return;

            // && binds tighter than ||: an off-town actor whose goal is at or inside the seam is
            // sent to the 55 m approach point, and a town actor whose goal lies more than 75 m out
            // is sent to the 82 m exit point. For example, a goal 90 m out selects exit.
            bool needsExit = !state.Town && wantedOutward <= 0f || state.Town && wantedOutward > 75f;
            // An off-town actor with an outside goal is left to native routing.
            if (!state.Town && !needsExit) return;
            // An agent that is enabled here but not on a mesh is switched off again.
            if (!agent.enabled) { agent.enabled = true; if (!agent.isOnNavMesh) { agent.enabled = false; return; } }
            if (!agent.isOnNavMesh) return;
            Vector3 destination = needsExit ? (state.Town ? exit : approach) : wanted;
            NavMeshHit hit;
            NavMeshQueryFilter filter = new NavMeshQueryFilter { agentTypeID = agent.agentTypeID, areaMask = agent.areaMask };
            // When the destination does not sample within 3 m, the existing path counts as
            // unblocked only if it is complete and ends on supported floor within 0.75 m
            // horizontally and 0.8 m vertically of the destination.
            if (!Sample(destination, out hit, 3f, filter))
            {
                Vector3 heldFoot = agent.destination - destination;
                state.Blocked = !agent.hasPath || agent.pathStatus != NavMeshPathStatus.PathComplete ||
                                new Vector2(heldFoot.x, heldFoot.z).magnitude > .75f || Math.Abs(heldFoot.y) > .8f || !Supported(agent.destination);
                return;
            }
            state.Blocked = false;
            if (needsExit || state.Town && ai.IsFighting) ai.ResetUniqueDestTime();
            routing = true; try { RequestDestination(ai, agent, hit.position); } finally { routing = false; }
        }

        // Path queries for an actor bound to the town, or recovering on it,
        // use the town agent type.
        internal bool Filter(CharacterAI ai, out NavMeshQueryFilter filter)
        {
            filter = default(NavMeshQueryFilter);
            Actor state;
            // Only tracked actors that are on the town mesh or recovering get a filter; false
            // leaves the default filter.
            if (!ready || !ai || !actors.TryGetValue(ai, out state) || (!state.Town && !state.Recovering) || !ai.NavMeshAgent) return false;
            filter.agentTypeID = townType; filter.areaMask = ai.NavMeshAgent.areaMask; return true;
        }

        public void Dispose()
        {
            // A bake still in progress is cancelled before its data are released.
            if (operation != null && !operation.isDone && data) NavMeshBuilder.Cancel(data);
            NavMeshAgent agent;
            foreach (KeyValuePair<CharacterAI, Actor> item in actors)
                if (item.Key && item.Value.Town)
                {
                    agent = item.Key.NavMeshAgent;
                    // Each town-bound agent gets its original type back, with its enabled state
                    // kept as it was.
                    if (agent) { bool enabled = agent.enabled; agent.enabled = false; agent.agentTypeID = item.Value.OriginalType; agent.enabled = enabled; }
                }
            actors.Clear();
            if (gateObject) { gateObject.SetActive(false); UnityEngine.Object.Destroy(gateObject); }
            if (instance.valid) instance.Remove();
            // Removing the registered type and resetting townType to -1 lets Begin run again after
            // BeforeLoad.
            if (townType != -1) NavMesh.RemoveSettings(townType);
            townType = -1; ready = false; operation = null; data = null; floors = geometry = barriers = null; original = default(NavMeshTriangulation);
        }

        /// <summary>
        /// Per-character navigation state: the original agent type, throttling times in unscaled
        /// seconds, side and recovery flags, the current recovery or escape point, and the
        /// stranded-return window; ReturnLast of -1 marks that no previous observation exists.
        /// </summary>
        private sealed class Actor
        {
            internal int OriginalType;
            /// <summary>
            /// Earliest time Route evaluates this actor again without a destination change.
            /// </summary>
            internal float NextCheck;
            internal float NextRecovery;
            internal float NextPathRefresh;
            internal float NextReturnReport;
            /// <summary>
            /// Seconds accumulated in the current stranded-return window; ReturnBest is the
            /// horizontal distance when the window started.
            /// </summary>
            internal float ReturnQuiet;
            internal float ReturnBest;
            internal bool Town;
            internal bool Recovering;
            internal bool Blocked;
            /// <summary>
            /// True when Recovery holds a selected escape target; false when Recovery only marks
            /// where the search started.
            /// </summary>
            internal bool Escape;
            /// <summary>
            /// True while a non-fighting guard is driven on an explicitly computed town path;
            /// PathGoal is that path's requested goal.
            /// </summary>
            internal bool ReturnPath;
            internal Vector3 Recovery;
            internal Vector3 ReturnHome;
            internal Vector3 PathGoal;
            internal float ReturnLast = -1f;
        }
    }
}
