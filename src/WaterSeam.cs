using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace OpenCierzo
{
    // Trims the visible water surfaces (WaterRender) of both scenes along the gate seam, as the
    // ground is trimmed, and answers where the remaining water is: footstep depth, nearness for
    // water triggers, and submerged floors for town navigation.
    internal static class WaterSeam
    {
        // Kept surfaces as world-space triangles, three corners each.
        static readonly List<Vector3> surfaces = new List<Vector3>();
        internal static bool Ready { get; private set; }

        /// <summary>
        /// Hides the surfaces wholly behind the seam, cuts those straddling it and keeps the rest;
        /// the kept surfaces are recorded for the queries below.
        /// </summary>
        internal static void Trim(Scene scene, Vector3 seam, Vector3 keepNormal, Action<string> log)
        {
            int hidden = 0, cut = 0, kept = 0;
            foreach (var root in scene.GetRootGameObjects())
                foreach (var water in root.GetComponentsInChildren<WaterRender>(true))
                {
                    var filter = water.GetComponent<MeshFilter>(); var renderer = water.GetComponent<MeshRenderer>();
                    if (!filter || !renderer || !filter.sharedMesh || !renderer.enabled) continue;
                    int side = TerrainSeam.Side(renderer.bounds, seam, keepNormal);
                    if (side < 0) { renderer.enabled = false; hidden++; continue; }
                    if (side == 0) { filter.sharedMesh = TerrainSeam.Cut(filter.sharedMesh, filter.transform, seam, keepNormal); cut++; }
                    else kept++;
                    Record(filter.sharedMesh, filter.transform);
                }
            Ready = true;
            log("Water seam in " + scene.name + ": " + hidden + " surfaces hidden behind the gate, " + cut + " cut at the seam, " + kept + " kept.");
        }

        static void Record(Mesh mesh, Transform transform)
        {
            var vertices = mesh.vertices;
            for (int m = 0; m < mesh.subMeshCount; m++)
                foreach (int i in mesh.GetTriangles(m)) surfaces.Add(transform.TransformPoint(vertices[i]));
        }

        // The highest water surface over the point in XZ, if any.
        static bool Surface(Vector3 p, out float height)
        {
            height = float.NegativeInfinity;
            for (int i = 0; i + 2 < surfaces.Count; i += 3)
            {
                Vector3 a = surfaces[i], b = surfaces[i + 1], c = surfaces[i + 2];
                float h;
                if (SurfaceMath.Height(p.x, p.z, a.x, a.y, a.z, b.x, b.y, b.z, c.x, c.y, c.z, out h)) height = Mathf.Max(height, h);
            }
            return !float.IsNegativeInfinity(height);
        }

        /// <summary>Depth of water above the point; 0 where no kept surface covers it.</summary>
        internal static float DepthAt(Vector3 point)
        {
            float surface;
            return Surface(point, out surface) ? Mathf.Max(0f, surface - point.y) : 0f;
        }

        /// <summary>Whether a kept surface lies within 2.5 m across and 2 m up or down.</summary>
        internal static bool NearWater(Vector3 point)
        {
            for (int i = 0; i + 2 < surfaces.Count; i += 3)
            {
                Vector3 a = surfaces[i], b = surfaces[i + 1], c = surfaces[i + 2];
                if (SurfaceMath.Near(point.x, point.y, point.z, 2.5f, 2f, a.x, a.y, a.z, b.x, b.y, b.z, c.x, c.y, c.z)) return true;
            }
            return false;
        }

        /// <summary>Whether the point lies more than 5 cm under a kept surface.</summary>
        internal static bool Submerged(Vector3 point)
        {
            float surface;
            return Surface(point, out surface) && point.y < surface - .05f;
        }

        internal static void Clear() { surfaces.Clear(); Ready = false; }
    }
}
