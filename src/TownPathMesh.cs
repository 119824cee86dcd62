using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.Rendering;

namespace OpenCierzo
{
    internal static class TownPathMesh
    {
        internal static Mesh Town(NavMeshTriangulation source, Vector3 seam, Vector3 outward, int area)
        {
            var vertices = new List<Vector3>(source.vertices);
            var side = new List<float>();
            foreach (var vertex in vertices)
                side.Add(-Vector3.Dot(vertex - seam, outward) - 1f);
            var indices = new List<int>();
            // Adds a vertex interpolated between a and b at parameter t and returns its index. The
            // clipper calls this for every edge the cut crosses.
            var freshVertex = new Func<int, int, float, int>((a, b, t) =>
            {
                vertices.Add(Vector3.LerpUnclamped(vertices[a], vertices[b], t));
                return vertices.Count - 1;
            });
            for (int i = 0; i < source.indices.Length; i += 3)
            {
                // Triangles of other areas are skipped. Their vertices still stay in the list,
                // unreferenced.
                if (source.areas[i / 3] != area)
                    continue;
                TriangleClipper.Clip(side, source.indices[i], source.indices[i + 1], source.indices[i + 2], freshVertex, indices);
            }
            // Null means the area had no town-side floor. Passage throws instead, because the gate
            // floor is required.
            if (indices.Count == 0)
                return null;
            return Make(vertices, indices, "OpenCierzo_TownPaths_" + area);
        }

        internal static Mesh Passage(Vector3 seam, Vector3 outward, Func<Vector3, float?> ground)
        {
            // This is a horizontal unit vector across the gateway. It assumes outward is not
            // vertical, since a vertical outward would give a zero cross product.
            var right = Vector3.Cross(Vector3.up, outward).normalized;
            var vertices = new List<Vector3>();
            var indices = new List<int>();
            // The grid runs from 12 units inward to 14 units outward, 26 cells along, and 4 unit
            // cells across (two either side of the seam). Offsets scale with outward's length, so
            // outward must be unit length for these to be world units.
            for (int along = -12; along < 14; along++)
            {
                for (int across = -2; across < 2; across++)
                {
                    var quad = new[]
                    {
                        seam + outward * along + right * across,
                        seam + outward * (along + 1) + right * across,
                        seam + outward * (along + 1) + right * (across + 1),
                        seam + outward * along + right * (across + 1),
                    };
                    bool solid = true;
                    for (int vertex = 0; vertex < 4; vertex++)
                    {
                        float? height = ground(quad[vertex]);
                        // A quad is dropped whole if any corner finds no ground. This leaves gaps
                        // instead of a floor bent toward a missing height.
                        if (!height.HasValue)
                        {
                            solid = false;
                            break;
                        }
                        quad[vertex].y = height.Value;
                    }
                    if (!solid)
                        continue;
                    int first = vertices.Count;
                    vertices.AddRange(quad);
                    // Two triangles per quad share the first-to-third diagonal. The winding
                    // follows the corner order listed above.
                    indices.AddRange(new[] { first, first + 1, first + 2, first, first + 2, first + 3 });
                }
            }
            if (indices.Count == 0)
                throw new InvalidOperationException("The joined gate has no physical navigation floor.");
            return Make(vertices, indices, "OpenCierzo_GatePaths");
        }

        internal static Mesh Approach(NavMeshTriangulation source, Vector3 seam, Vector3 outward, int area)
        {
            var vertices = new List<Vector3>();
            var indices = new List<int>();
            var right = Vector3.Cross(Vector3.up, outward).normalized;
            for (int i = 0; i < source.indices.Length; i += 3)
            {
                if (source.areas[i / 3] != area)
                    continue;
                var polygon = new List<Vector3>
                {
                    source.vertices[source.indices[i]],
                    source.vertices[source.indices[i + 1]],
                    source.vertices[source.indices[i + 2]],
                };
                // Sutherland-Hodgman clipping: each pass keeps the part where the distance is
                // non-negative. These two passes keep the band from 1 unit inward of the seam to
                // 90 units outward.
                polygon = Clip(polygon, p => Vector3.Dot(p - seam, outward) + 1f);
                polygon = Clip(polygon, p => 90f - Vector3.Dot(p - seam, outward));
                // These two passes keep 45 units either side of the seam centre along the right
                // axis, so each piece lies inside a 91 by 90 rectangle.
                polygon = Clip(polygon, p => 45f - Vector3.Dot(p - seam, right));
                polygon = Clip(polygon, p => 45f + Vector3.Dot(p - seam, right));
                // A triangle wholly outside the window clips to nothing. One touching it at a
                // single edge or point can leave fewer than three vertices, and it is dropped.
                if (polygon.Count < 3)
                    continue;
                int first = vertices.Count;
                vertices.AddRange(polygon);
                // A clipped convex polygon is fanned from its first vertex, so a pentagon yields
                // three triangles.
                for (int corner = 1; corner < polygon.Count - 1; corner++)
                    indices.AddRange(new[] { first, first + corner, first + corner + 1 });
            }
            if (indices.Count == 0)
                return null;
            return Make(vertices, indices, "OpenCierzo_OutdoorApproach_" + area);
        }

        private static List<Vector3> Clip(List<Vector3> polygon, Func<Vector3, float> distance)
        {
            var result = new List<Vector3>();
            if (polygon.Count == 0)
                return result;
            var previous = polygon[polygon.Count - 1];
            float before = distance(previous);
            foreach (var current in polygon)
            {
                float after = distance(current);
                // An edge that crosses zero gets the crossing point added. before / (before -
                // after) is the zero point: with before 2 and after -6 it gives t = 0.25.
                if ((before >= 0) != (after >= 0))
                    result.Add(Vector3.LerpUnclamped(previous, current, before / (before - after)));
                if (after >= 0)
                    result.Add(current);
                previous = current;
                before = after;
            }
            return result;
        }

        private static Mesh Make(List<Vector3> vertices, List<int> indices, string name)
        {
            var mesh = OwnedAssets.Keep(new Mesh());
            mesh.name = name;
            // UInt32 indices allow more than 65535 vertices. Clipped navigation data of a whole
            // area can exceed that.
            mesh.indexFormat = IndexFormat.UInt32;
            mesh.SetVertices(vertices);
            mesh.SetTriangles(indices, 0);
            mesh.RecalculateBounds();
            return mesh;
        }
    }

    internal static class TownRoutePolicy
    {
        /// <summary>Whether an actor uses the continuous town mesh: always behind the seam, and in
        /// front of it only within a band around the gate, which is wider for an actor already on
        /// the town mesh.</summary>
        internal static bool UseContinuousTown(bool town, float side, float goalSide, float across)
        {
            // Anything behind the seam (inward) always uses the continuous town path.
            if (side < 0)
                return true;
            // Starting outdoors, it is used only toward a goal on the town side and within 64 by
            // 38 of the seam. Town starts get the wider 76 by 43.
            if (!town)
                return goalSide <= 0 && side < 64f && across < 38f;
            return side < 76f && across < 43f;
        }

        /// <summary>Decides whether this step should use the town floor: always deep inside the
        /// seam, at the handoff only toward a town-side destination, and otherwise as the actor
        /// is bound now.</summary>
        internal static bool UseTown(bool town, float side, float destinationSide, bool atHandoff)
        {
            // Deeper than 1 unit inside the seam matches the town mesh's 1 unit cut, so the town
            // floor is always used there.
            if (side < -1)
                return true;
            if (atHandoff)
                return destinationSide <= 0;
            return town;
        }

        /// <summary>Whether a route this step should lead through the handoff point, which is
        /// needed whenever the destination lies on the other side of the seam.</summary>
        internal static bool NeedsHandoff(bool town, float destinationSide)
        {
            // From town the handoff is needed for outdoor destinations, and from outdoors for
            // town-side destinations.
            return town ? destinationSide > 0 : destinationSide <= 0;
        }

        /// <summary>A sampled navigation point stands for a position only within this band, across
        /// and in height; either test alone would accept a point far off in the other.</summary>
        internal static bool ValidTransfer(float planarDistance, float heightDifference)
        {
            return planarDistance <= 0.6f && Math.Abs(heightDifference) <= 0.6f;
        }

        internal static bool ValidFooting(float planarDistance, float heightDifference)
        {
            return planarDistance <= 0.8f && Math.Abs(heightDifference) <= 0.8f;
        }

        /// <summary>Arrival at a recovery target: the planar distance left beyond the arrival
        /// distance must be small, while height uses the wider footing band.</summary>
        internal static bool RecoveryArrived(float planarDistance, float heightDifference)
        {
            return planarDistance <= 0.25f && Math.Abs(heightDifference) <= 0.8f;
        }

        /// <summary>Standing at a post is measured from the floor found under the post, across
        /// and in height.</summary>
        internal static bool AtPost(float planarDistance, float floorHeightDifference)
        {
            // A cutoff of 0.65 sits between the 0.6 transfer band and the 0.8 footing band.
            return planarDistance <= 0.65f && Math.Abs(floorHeightDifference) <= 0.8f;
        }
    }
}
