using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace OpenCierzo
{
    // Blends the town's and the region's ground across the gate seam. Inside a band around the
    // seam every ground vertex is pulled onto one shared height profile, the mean of the two
    // floors at the seam, fading back to its own height at the band's edge. The profile bends only
    // on a fixed lateral grid, so the town's and the region's seam edges get vertices at the same
    // places and meet without a step. All heights are sampled once, before anything is trimmed.
    internal sealed class GroundJoin
    {
        // The band reaches Depth units either side of the seam and HalfWidth units along it; the
        // profile has a node every Step units of lateral position.
        internal const float Step = 1f, HalfWidth = 12f, Depth = 6f, MaxStep = 3f;
        const int Nodes = (int)(2 * HalfWidth / Step) + 1;
        readonly Vector3 seam, outward, right;
        readonly float[] profile = new float[Nodes];
        // Original floor heights on the band grid: rows from -Depth to +Depth outward, columns
        // along the lateral nodes; the town floor inside the seam, the region floor outside.
        readonly float[,] floor = new float[Nodes, (int)(2 * Depth / Step) + 1];

        internal GroundJoin(Transform cityTerrain, Transform regionTerrain, Vector3 seam, Vector3 outward)
        {
            outward.y = 0f;
            this.seam = seam; this.outward = outward.normalized;
            right = Vector3.Cross(Vector3.up, this.outward).normalized;
            for (int i = 0; i < Nodes; i++)
            {
                float lateral = i * Step - HalfWidth;
                float city = Sample(cityTerrain, Point(lateral, 0f)), region = Sample(regionTerrain, Point(lateral, 0f));
                // Floors that do not meet at the seam are refused before either scene changes.
                if (Mathf.Abs(city - region) > MaxStep)
                    throw new InvalidOperationException("Town and region floors do not meet at the gate: " + city + " / " + region + " at lateral " + lateral + ".");
                profile[i] = (city + region) * .5f;
                for (int j = 0; j < floor.GetLength(1); j++)
                {
                    float d = j * Step - Depth;
                    floor[i, j] = d < 0f ? Sample(cityTerrain, Point(lateral, d)) : d > 0f ? Sample(regionTerrain, Point(lateral, d)) : profile[i];
                }
            }
        }

        Vector3 Point(float lateral, float distance) { return seam + right * lateral + outward * distance; }

        // The highest upward-facing hit on the terrain below the point.
        static float Sample(Transform terrain, Vector3 point)
        {
            float height;
            if (!Highest(terrain, point, out height))
                throw new InvalidOperationException("No ground under the gate seam at " + point + " in " + terrain.gameObject.scene.name + ".");
            return height;
        }
        static bool Highest(Transform terrain, Vector3 point, out float height)
        {
            height = float.NegativeInfinity;
            foreach (RaycastHit hit in Physics.RaycastAll(new Vector3(point.x, point.y + 300f, point.z), Vector3.down, 600f, ~0, QueryTriggerInteraction.Ignore))
                if (hit.collider && hit.collider.transform.IsChildOf(terrain) && hit.normal.y > .3f) height = Mathf.Max(height, hit.point.y);
            return !float.IsNegativeInfinity(height);
        }

        /// <summary>The ground height of the scene's terrain at the point.</summary>
        internal static float AtGate(Scene scene, Vector3 point)
        {
            return Sample(Plugin.Find(scene, "Environment/Assets/Terrain"), point);
        }

        /// <summary>Position along the seam line, from XZ alone.</summary>
        internal float Lateral(Vector3 world) { return Vector3.Dot(world - seam, right); }
        float Distance(Vector3 world) { return Vector3.Dot(world - seam, outward); }

        /// <summary>Whether the bounds reach the blend band.</summary>
        internal bool Intersects(Bounds bounds)
        {
            float minD = float.PositiveInfinity, maxD = float.NegativeInfinity, minL = float.PositiveInfinity, maxL = float.NegativeInfinity;
            for (int corner = 0; corner < 4; corner++)
            {
                var p = new Vector3((corner & 1) == 0 ? bounds.min.x : bounds.max.x, seam.y, (corner & 2) == 0 ? bounds.min.z : bounds.max.z);
                float d = Distance(p), l = Lateral(p);
                minD = Mathf.Min(minD, d); maxD = Mathf.Max(maxD, d); minL = Mathf.Min(minL, l); maxL = Mathf.Max(maxL, l);
            }
            return minD < Depth && maxD > -Depth && minL < HalfWidth && maxL > -HalfWidth;
        }

        // The shared profile, linear between grid nodes; outside the band laterally it holds the
        // end value, but the weight there is zero.
        float Profile(float lateral)
        {
            float f = Mathf.Clamp((lateral + HalfWidth) / Step, 0f, Nodes - 1);
            int i = Mathf.Min((int)f, Nodes - 2);
            return Mathf.LerpUnclamped(profile[i], profile[i + 1], f - i);
        }

        // 1 on the seam inside the band, easing to 0 at the band's depth and lateral edges.
        static float Weight(float distance, float lateral)
        {
            float across = 1f - Mathf.SmoothStep(0f, 1f, Mathf.Abs(distance) / Depth);
            float along = 1f - Mathf.SmoothStep(0f, 1f, (Mathf.Abs(lateral) - (HalfWidth - 2f * Step)) / (2f * Step));
            return Mathf.Abs(distance) >= Depth || Mathf.Abs(lateral) >= HalfWidth ? 0f : across * along;
        }

        float Blend(Vector3 world, float own)
        {
            float lateral = Lateral(world);
            return Mathf.LerpUnclamped(own, Profile(lateral), Weight(Distance(world), lateral));
        }

        /// <summary>
        /// Moves the mesh's vertices in the band onto the shared profile; the result depends on
        /// world positions only. Bounds come from the indexed vertices, as in TerrainSeam.Cut.
        /// </summary>
        internal void Deform(Mesh mesh, Transform tile)
        {
            var vertices = mesh.vertices;
            for (int i = 0; i < vertices.Length; i++)
            {
                var world = tile.TransformPoint(vertices[i]);
                float height = Blend(world, world.y);
                if (height != world.y) vertices[i] = tile.InverseTransformPoint(new Vector3(world.x, height, world.z));
            }
            mesh.vertices = vertices;
            bool first = true; var bounds = new Bounds();
            for (int m = 0; m < mesh.subMeshCount; m++)
                foreach (int i in mesh.GetTriangles(m))
                {
                    if (first) { bounds = new Bounds(vertices[i], Vector3.zero); first = false; }
                    else bounds.Encapsulate(vertices[i]);
                }
            mesh.bounds = bounds;
        }

        /// <summary>
        /// True where the blended mesh supplies the ground, with its height. A blind collider (the
        /// town's) cannot be compared with the blend and gives way over the whole band; another
        /// collider keeps its ground where the blend leaves it within a centimetre.
        /// </summary>
        internal bool Height(Vector3 world, bool blind, out float height)
        {
            float lateral = Lateral(world), distance = Distance(world);
            height = 0f;
            if (Weight(distance, lateral) <= 0f) return false;
            float own = Floor(lateral, distance);
            height = Blend(world, own);
            return blind || Mathf.Abs(height - own) > .01f;
        }

        // Bilinear over the sampled band grid.
        float Floor(float lateral, float distance)
        {
            float fx = Mathf.Clamp((lateral + HalfWidth) / Step, 0f, Nodes - 1), fy = Mathf.Clamp((distance + Depth) / Step, 0f, floor.GetLength(1) - 1);
            int x = Mathf.Min((int)fx, Nodes - 2), y = Mathf.Min((int)fy, floor.GetLength(1) - 2);
            return Mathf.LerpUnclamped(Mathf.LerpUnclamped(floor[x, y], floor[x + 1, y], fx - x), Mathf.LerpUnclamped(floor[x, y + 1], floor[x + 1, y + 1], fx - x), fy - y);
        }
    }

    // Where a seam edge crosses the lateral grid that GroundJoin's profile bends on.
    internal static class SeamIntervals
    {
        /// <summary>
        /// The fractions strictly inside (0,1), increasing from ta, at which an edge from lateral
        /// ta to lateral tb crosses a grid node inside the band; none for a degenerate edge.
        /// </summary>
        internal static IEnumerable<float> Fractions(float ta, float tb)
        {
            var result = new List<float>();
            float span = tb - ta;
            if (Mathf.Abs(span) < 1e-6f) return result;
            float low = Mathf.Max(Mathf.Min(ta, tb), -GroundJoin.HalfWidth), high = Mathf.Min(Mathf.Max(ta, tb), GroundJoin.HalfWidth);
            for (float g = Mathf.Ceil(low / GroundJoin.Step) * GroundJoin.Step; g <= high; g += GroundJoin.Step)
            {
                float f = (g - ta) / span;
                if (f > 1e-6f && f < 1f - 1e-6f) result.Add(f);
            }
            if (span < 0f) result.Reverse();
            return result;
        }
    }
}
