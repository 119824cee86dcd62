/*
 * Physically joins a city scene and a region scene at a seam point so the walk through the city
 * gate is continuous. Build first checks the map bounds, both terrains and the gate floor heights.
 * It then hides the region's copy of the town, trims terrain, water, props and city grass around
 * the seam, and removes unsupported scenery and trees near the entrance. Finally it opens the
 * front boundaries and wraps the gate in a HingedGate. Scene-specific calls get outward for the
 * region and -outward for the city.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace OpenCierzo
{
    internal static class WorldJoin
    {
        /// <summary>
        /// Hierarchy path of the city gate. Build finds it here, spares it during backdrop and prop
        /// pruning, and hands it to HingedGate.
        /// </summary>
        internal const string GatePath = "Environment/Assets/Buildings/Deck/Walls/mdl_env_cierzoWallAssets/mdl_env_buildingWoodWallGateA";

        // Prepare a normal hollow entrance. No hidden teleport surfaces,
        // barriers or gate instancing are introduced.
        internal static HingedGate Build(Scene city, Scene region, Vector3 seam,
            Vector3 outward, Action<MonoBehaviour> quarantine, Action<string> log)
        {
            // The audits are created before OpenFront changes the MapBounds, and their Verify
            // calls run near the end.
            BoundaryAudit cityBounds = new BoundaryAudit(
                Plugin.Find(city, "Environment/MapBounds"), "Cube (2)");
            BoundaryAudit regionBounds = new BoundaryAudit(
                Plugin.Find(region, "Environment/MapBounds"), "Cube (76)");
            Transform cityTerrain = Plugin.Find(city, "Environment/Assets/Terrain");
            Transform regionTerrain = Plugin.Find(region, "Environment/Assets/Terrain");
            // One GroundJoin is shared by the validation and trimming of both terrains, each given
            // the normal facing its own side.
            GroundJoin join = new GroundJoin(cityTerrain, regionTerrain, seam, outward);
            TerrainSeam.Validate(cityTerrain, seam, -outward, join);
            TerrainSeam.Validate(regionTerrain, seam, outward, join);

            Transform gate = Plugin.Find(city, GatePath);
            // Ground is sampled 6 units to either side of the seam. A height gap over 5 units
            // throws before the town root is disabled or anything is trimmed.
            Vector3 cityGround = Plugin.Ground(seam - outward * 6f, city);
            Vector3 regionGround = Plugin.Ground(seam + outward * 6f, region);

            if (Mathf.Abs(cityGround.y - regionGround.y) > 5f)
                throw new InvalidOperationException(
                    "The joined gate floors are too far apart in height: " +
                    cityGround.y + " / " + regionGround.y);

            // Suspend only the duplicate town root held by the region scene.
            Plugin.Find(region, "Environment/Assets/Cierzo")
                .gameObject.SetActive(false);

            int cityTiles = TerrainSeam.Trim(cityTerrain, seam, -outward,
                quarantine, join);
            int regionTiles = TerrainSeam.Trim(regionTerrain, seam, outward,
                quarantine, join);
            WaterSeam.Trim(city, seam, -outward, log);
            WaterSeam.Trim(region, seam, outward, log);
            // Pushes transform changes to physics before the backdrop and tree checks, which
            // raycast against the terrain colliders.
            Physics.SyncTransforms();
            PruneTownBackdrop(Plugin.Find(city, "Environment/Assets"),
                cityTerrain, regionTerrain, gate, seam, outward, log);
            PruneProps(Plugin.Find(city, "Environment/Assets"), cityTerrain,
                gate, seam, -outward, cityGround.y);
            // The region pass gets no gate, so only its terrain is excluded.
            PruneProps(Plugin.Find(region, "Environment/Assets"), regionTerrain,
                null, seam, outward, regionGround.y);
            RemoveFloatingTrees(Plugin.Find(city, "Environment/Assets"),
                cityTerrain, regionTerrain, seam, outward, log);
            RemoveFloatingTrees(Plugin.Find(region, "Environment/Assets"),
                cityTerrain, regionTerrain, seam, outward, log);

            BoundaryOpening.OpenFront(Plugin.Find(city, "Environment/MapBounds"),
                "Cube (2)", log);
            BoundaryOpening.OpenFront(Plugin.Find(region, "Environment/MapBounds"),
                "Cube (76)", log);
            FoliageSeam.Trim(city, seam, outward, log);
            HingedGate interactiveGate = new HingedGate(gate);

            cityBounds.Verify(log);
            regionBounds.Verify(log);
            Physics.SyncTransforms();
            log.Invoke("Physical join built: city terrain tiles=" + cityTiles +
                "; region terrain tiles=" + regionTiles + "; seam=" + seam +
                "; original textured ground blended across entrance. " +
                "Automatic gate teleporting is disabled.");
            return interactiveGate;
        }

        /// <summary>
        /// Deactivates tree and wooden-wall LOD groups within 150 units of the seam horizontally
        /// (22500 is 150 squared) and no more than 12 units on the city side. Trees past the seam
        /// and walls more than 12 past it go outright. The rest go only if their LOD 0 bounds start
        /// over 2 units above the terrain: a bounds minimum of 105.5 over ground at 103 gives 2.50
        /// and removal.
        /// </summary>
        private static void PruneTownBackdrop(Transform assets,
            Transform cityTerrain, Transform regionTerrain, Transform gate,
            Vector3 seam, Vector3 outward, Action<string> log)
        {
            int changed = 0;
            // Remove the original town's visible tree/wall LOD groups beyond
            // the joined entrance. Supported front walls are retained.
            foreach (LODGroup group in assets.GetComponentsInChildren<LODGroup>(true))
            {
                Transform t = group.transform;
                // Inactive groups, the gate and anything under the gate are never touched.
                if (!t.gameObject.activeInHierarchy || t == gate || t.IsChildOf(gate)) continue;
                string n = t.name.ToLowerInvariant();
                bool tree = n.Contains("tree");
                bool wall = n.Contains("buildingwoodwall");
                if (!tree && !wall) continue;
                Vector3 offset = t.position - seam; offset.y = 0f;
                float side = Vector3.Dot(offset, outward);
                if (offset.sqrMagnitude > 22500f || side < -12f)
                    continue;
                bool detachedGroup = tree ? side > 0f : side > 12f;
                string reason = "city backdrop beyond joined entrance";
                if (!detachedGroup)
                {
                    LOD[] lods = group.GetLODs();
                    bool any = false; Bounds b = new Bounds();
                    // Only LOD 0 renderers form the bounds and null entries are skipped; with no
                    // renderer the group stays.
                    if (lods.Length > 0) foreach (Renderer r in lods[0].renderers)
                        if (r) { if (!any) { b = r.bounds; any = true; } else b.Encapsulate(r.bounds); }
                    float ground;
                    if (any && TerrainHeight(t.position, cityTerrain, regionTerrain, out ground) &&
                        b.min.y - ground > 2f)
                    {
                        detachedGroup = true;
                        reason = "unsupported base " + (b.min.y - ground).ToString("F2") +
                            "m above joined terrain";
                    }
                }
                if (detachedGroup)
                {
                    log.Invoke("Removed scenery group " + t.name + " at " +
                        t.position + ": " + reason);
                    t.gameObject.SetActive(false); changed++;
                }
            }
            log.Invoke("Town backdrop cleanup removed " + changed +
                " tree/wall groups; gate and supported front walls retained.");
        }
        /// <summary>
        /// Casts from 300 units above the point down through 600 units on all layers, ignoring
        /// triggers. It keeps the highest hit on either terrain hierarchy whose normal has y above
        /// 0.3, which rejects steep faces. It returns false when nothing qualifies, and callers
        /// then keep the object.
        /// </summary>
        private static bool TerrainHeight(Vector3 point, Transform cityTerrain,
            Transform regionTerrain, out float height)
        {
            height = float.NegativeInfinity;
            foreach (RaycastHit hit in Physics.RaycastAll(point + Vector3.up * 300f,
                         Vector3.down, 600f, -1, QueryTriggerInteraction.Ignore))
            {
                if (!hit.collider ||
                    (!hit.collider.transform.IsChildOf(cityTerrain) &&
                     !hit.collider.transform.IsChildOf(regionTerrain)) ||
                    hit.normal.y <= .3f) continue;
                height = Mathf.Max(height, hit.point.y);
            }
            return !float.IsNegativeInfinity(height);
        }

        /// <summary>
        /// Tests trees within 50 units of the seam horizontally and no more than 22 units along
        /// outward on either side. It deactivates object trees whose combined renderer bounds start
        /// more than 0.3 above terrain, and drops terrain tree instances whose base is that high.
        /// </summary>
        private static void RemoveFloatingTrees(Transform assets,
            Transform cityTerrain, Transform regionTerrain, Vector3 seam,
            Vector3 outward, Action<string> log)
        {
            HashSet<Transform> processed = new HashSet<Transform>();
            int removed = 0, checkedObjectTrees = 0;
            foreach (MeshRenderer renderer in assets.GetComponentsInChildren<MeshRenderer>(true))
            {
                Transform root = null;
                // Walks up toward assets for a tree-named node that is not a plain "tree" or
                // "trees" container and not a group. A name containing "lod" is recorded but the
                // walk goes on, so an LOD child resolves to the tree above it.
                for (Transform t = renderer.transform; t && t != assets; t = t.parent)
                {
                    string n = t.name.ToLowerInvariant();
                    if (!n.Contains("tree") || n == "trees" || n == "tree" ||
                        n.Contains("group")) continue;
                    root = t;
                    if (!n.Contains("lod")) break;
                }
                LODGroup group = renderer.GetComponentInParent<LODGroup>();
                // When a tree root was found, an LODGroup above the renderer becomes the unit to
                // test instead.
                if (root && group) root = group.transform;
                if (!root || !root.gameObject.activeInHierarchy ||
                    !processed.Add(root)) continue;
                Vector3 offset = root.position - seam; offset.y = 0f;
                if (offset.sqrMagnitude > 2500f ||
                    Mathf.Abs(Vector3.Dot(offset, outward)) > 22f) continue;
                checkedObjectTrees++;
                bool any = false; Bounds bounds = new Bounds();
                foreach (Renderer r in root.GetComponentsInChildren<Renderer>(true))
                    if (!any) { bounds = r.bounds; any = true; }
                    else bounds.Encapsulate(r.bounds);
                float ground;
                if (any && TerrainHeight(root.position, cityTerrain,
                        regionTerrain, out ground) && bounds.min.y - ground > .3f)
                {
                    log.Invoke("Removed floating tree " + root.name + " at " +
                        root.position + "; root gap=" +
                        (bounds.min.y - ground).ToString("F2"));
                    root.gameObject.SetActive(false); removed++;
                }
            }
            // Native Terrain tree instances need the same support test.
            foreach (TerrainCollider collider in assets.GetComponentsInChildren<TerrainCollider>(true))
            {
                TerrainData data = collider.terrainData;
                if (!data) continue;
                TreeInstance[] trees = data.treeInstances;
                List<TreeInstance> retained = new List<TreeInstance>();
                foreach (TreeInstance tree in trees)
                {
                    // Tree positions are normalized to the terrain, so scaling by data.size and
                    // transforming by the terrain's transform gives the world base point.
                    Vector3 p = collider.transform.TransformPoint(
                        Vector3.Scale(tree.position, data.size));
                    Vector3 offset = p - seam; offset.y = 0f;
                    bool near = offset.sqrMagnitude <= 2500f &&
                        Mathf.Abs(Vector3.Dot(offset, outward)) <= 22f;
                    float ground;
                    if (near && TerrainHeight(p, cityTerrain, regionTerrain, out ground) &&
                        p.y - ground > .3f)
                    {
                        log.Invoke("Removed floating terrain tree at " + p +
                            "; root gap=" + (p.y - ground).ToString("F2"));
                        removed++;
                    }
                    else retained.Add(tree);
                }
                // The instance array is written back only when at least one tree was dropped.
                if (retained.Count != trees.Length)
                    data.treeInstances = retained.ToArray();
            }
            log.Invoke("Entrance tree check in " + assets.gameObject.scene.name +
                ": checked " + checkedObjectTrees + " object trees; removed " +
                removed + " floating object/terrain trees.");
        }
        /// <summary>
        /// True for anything under the terrain. When a gate is given, it is also true for anything
        /// under the gate's grandparent, so that whole hierarchy is spared.
        /// </summary>
        private static bool Excluded(Transform t, Transform terrain, Transform gate)
        {
            return t.IsChildOf(terrain) || (gate && t.IsChildOf(gate.parent.parent));
        }
        private static void PruneProps(Transform assets, Transform terrain,
                                       Transform gate, Vector3 seam, Vector3 keepNormal, float floor)
        {
            // World-axis box centred on the seam, spanning floor + 0.2 to floor + 3.2 in height,
            // 15 units along x and 5 along z. It is not rotated to follow keepNormal.
            Bounds doorwayBand = new Bounds(
                new Vector3(seam.x, floor + 1.7f, seam.z),
                new Vector3(15f, 3f, 5f));
            // Renderers that Side places on the discarded side are hidden, while their objects
            // stay active.
            foreach (Renderer r in assets.GetComponentsInChildren<Renderer>(true))
                if (!Excluded(r.transform, terrain, gate) &&
                    TerrainSeam.Side(r.bounds, seam, keepNormal) < 0)
                    r.enabled = false;
            foreach (Collider c in assets.GetComponentsInChildren<Collider>(true))
            {
                if (Excluded(c.transform, terrain, gate)) continue;
                // Colliders past the seam go; on the kept side only solid
                // colliders that rise into the doorway band are removed.
                if (TerrainSeam.Side(c.bounds, seam, keepNormal) < 0)
                {
                    c.enabled = false;
                    continue;
                }
                if (c.isTrigger) continue;
                Bounds bounds = c.bounds;
                if (!bounds.Intersects(doorwayBand)) continue;
                // Colliders topping out within 0.3 of the floor are kept, so floor-level surfaces
                // survive the band test.
                if (c.bounds.max.y <= floor + .3f) continue;
                c.enabled = false;
                // A removed blocker also has its renderers hidden, inactive ones included, so it
                // is not left visible without collision.
                foreach (Renderer r in c.GetComponentsInChildren<Renderer>(true))
                    r.enabled = false;
            }
        }
    }
}
