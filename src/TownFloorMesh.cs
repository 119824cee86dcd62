using System;
using System.Collections.Generic;
using UnityEngine;

namespace OpenCierzo
{
    // Re-heights the town's path mesh onto its real floor, so the baked town paths follow the
    // collision the guards and enemies walk on.
    internal static class TownFloorMesh
    {
        /// <summary>
        /// Moves each vertex the triangles use to the floor height the delegate finds there
        /// (vertices without a floor keep theirs); triangles are kept and bounds recalculated.
        /// </summary>
        internal static void Align(Mesh path, Func<Vector3, float?> floor)
        {
            var vertices = path.vertices;
            var used = new HashSet<int>();
            for (int m = 0; m < path.subMeshCount; m++) used.UnionWith(path.GetTriangles(m));
            foreach (int i in used)
            {
                float? height = floor(vertices[i]);
                if (height.HasValue) vertices[i].y = height.Value;
            }
            path.vertices = vertices;
            path.RecalculateBounds();
        }
    }
}
