using System;
using System.Collections.Generic;

namespace OpenCierzo
{
    // Sutherland-Hodgman of one convex triangle against a plane given by per-vertex signed
    // distances. The callback keeps the source-mesh-specific vertex copying on the caller's side;
    // this code owns only the planar topology and collapses the duplicate endpoint created by
    // clipping on a vertex.
    internal static class TriangleClipper
    {
        /// <summary>
        /// Keeps the side where the distance is 0 or more. The edge callback gets the start vertex,
        /// the end vertex and t in [0,1] measured from the start, and returns the index of the new
        /// vertex. Triangles go into output as index triples with the input winding.
        /// </summary>
        internal static void Clip(IList<float> distances, int a, int b, int c,
                                   Func<int, int, float, int> edge, List<int> output)
        {
            var v = new[] { a, b, c };
            // Clipping a triangle by one plane leaves at most four corners: two kept vertices plus
            // two crossings.
            var poly = new int[4];
            int n = 0;
            // The walk starts on the closing edge c→a, so every edge is visited exactly once.
            int previous = c;
            float previousDistance = distances[c];
            for (int k = 0; k < 3; k++)
            {
                int current = v[k];
                float currentDistance = distances[current];
                // A crossing exists only when the two endpoints fall on different sides of the
                // plane, and a distance of exactly 0 counts as inside.
                if ((previousDistance >= 0f) != (currentDistance >= 0f))
                {
                    // The divisor cannot be zero here because the two signs differ. For example,
                    // distances of 2 and -1 give t = 2/3 along previous→current.
                    float t = previousDistance / (previousDistance - currentDistance);
                    // When t lands exactly on an endpoint, the existing vertex is reused instead
                    // of creating a duplicate through the callback.
                    int emitted = t == 0f ? previous : t == 1f ? current : edge(previous, current, t);
                    // Skips a vertex equal to the one just added, which happens when a crossing
                    // lands on a vertex that is also kept.
                    if (n == 0 || poly[n - 1] != emitted) poly[n++] = emitted;
                }
                if (currentDistance >= 0f)
                {
                    if (n == 0 || poly[n - 1] != current) poly[n++] = current;
                }
                previous = current;
                previousDistance = currentDistance;
            }
            // Removes the wrap-around duplicate between the last and first corner.
            if (n > 1 && poly[n - 1] == poly[0]) n--;
            // Fans the polygon from its first corner. If fewer than three distinct corners remain,
            // for example when the whole triangle lies outside, nothing is emitted.
            for (int i = 1; i + 1 < n; i++)
            {
                output.Add(poly[0]);
                output.Add(poly[i]);
                output.Add(poly[i + 1]);
            }
        }
    }
}
