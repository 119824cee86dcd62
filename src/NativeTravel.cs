/*
 * Redirects travel into the outdoor regions so that the scene actually loaded is
 * "CierzoNewTerrain" at spawn 1 with offset 1.5, while remembering where the player should really
 * land. Capture stores the spawn-point list from a source scene's SpawnPointManager. Prepare then
 * rewrites the requested area, spawn and offset through its ref parameters and keeps the pending
 * arrival in static fields. RestoreArrival moves the player and clears that state, so Capture must
 * run again before the next Chersonese arrival.
 */
using System;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace OpenCierzo
{
    internal static class NativeTravel
    {
        private static int regionSpawn = -1;
        private static float offset;
        private static bool resumePose;
        private static string defeatArrival;
        private static Vector3 pose;
        private static Vector3 forward;
        private static Transform[] points;

        internal static SpawnPointManager SourceSpawnManager;
        /// <summary>
        /// True while any of the three arrival kinds (region spawn, resumed pose or defeat) is
        /// stored and not yet restored.
        /// </summary>
        internal static bool Pending { get { return regionSpawn >= 0 || resumePose || defeatArrival != null; } }
        internal static bool ResumingOutside
        {
            get { return defeatArrival == "ChersoneseNewTerrain" || (resumePose && WorldPersistence.IsOutside(pose)); }
        }

        internal static void Capture(Scene scene)
        {
            foreach (var root in scene.GetRootGameObjects())
            {
                var manager = root.GetComponentInChildren<SpawnPointManager>(true);
                if (manager)
                {
                    SourceSpawnManager = manager;
                    points = manager.SpawnPoints;
                    return;
                }
            }
            // The first SpawnPointManager found wins, searching roots in order and including
            // inactive children.
            throw new InvalidOperationException("Outdoor spawn point catalog is missing.");
        }

        internal static void Prepare(ref string area, ref int spawn, ref float spawnOffset, bool joined, Character player, bool nativeDefeat = false)
        {
            // The original area is kept only for a native defeat in one of the two terrains, so
            // RestoreArrival can report which one it was.
            defeatArrival = nativeDefeat && (area == "CierzoNewTerrain" || area == "ChersoneseNewTerrain") ? area : null;
            if (defeatArrival != null)
            {
                regionSpawn = -1;
                resumePose = false;
                area = "CierzoNewTerrain";
                spawn = 1;
                spawnOffset = 1.5f;
                return;
            }
            if (area == "ChersoneseNewTerrain")
            {
                // A negative index cannot select an entry from the captured points, so it is
                // rejected here rather than later.
                if (spawn < 0) throw new InvalidOperationException("A Chersonese arrival needs a native spawn index.");
                regionSpawn = spawn;
                offset = spawnOffset;
                resumePose = false;
                area = "CierzoNewTerrain";
                spawn = 1;
                spawnOffset = 1.5f;
                return;
            }
            regionSpawn = -1;
            // Only a joined Cierzo arrival with no spawn index and a live player resumes. The
            // current position and facing are saved for the later teleport, and area is left
            // unchanged.
            resumePose = joined && area == "CierzoNewTerrain" && spawn < 0 && player;
            if (resumePose)
            {
                pose = player.transform.position;
                forward = player.transform.forward;
                spawn = 1;
                spawnOffset = 1.5f;
            }
        }

        internal static bool? RestoreArrival(Character player, Scene region)
        {
            // The result is null when there was no defeat arrival, true for a defeat in Chersonese
            // and false for one in Cierzo.
            bool? defeat = defeatArrival == null ? (bool?)null : defeatArrival == "ChersoneseNewTerrain";
            if (regionSpawn >= 0)
            {
                // For example, with 3 captured points, index 3 is out of range and throws, as does
                // a destroyed transform.
                if (points == null || regionSpawn >= points.Length || !points[regionSpawn])
                    throw new InvalidOperationException("Outdoor arrival spawn was not found: " + regionSpawn);
                var spawn = points[regionSpawn];
                var facing = spawn.forward;
                // Facing is flattened to the horizontal. A spawn pointing straight up gives
                // (0,0,0), so it falls back to Vector3.forward before LookRotation uses it.
                facing.y = 0;
                SourceSpawnManager.InitSpawnTransGroups(regionSpawn);
                if (facing.sqrMagnitude < 0.001f) facing = Vector3.forward;
                // With offset 2 and facing (1,0,0), the target sits 2 units along x from the spawn
                // before Plugin.Ground is applied.
                player.Teleport(Plugin.Ground(spawn.position + facing.normalized * offset, region), Quaternion.LookRotation(facing));
            }
            else if (resumePose) player.Teleport(pose, Quaternion.LookRotation(forward));
            // All state is cleared even for a defeat arrival, which gets no teleport in this
            // method.
            regionSpawn = -1; resumePose = false; points = null; defeatArrival = null;
            return defeat;
        }
    }
}
