using System;
using System.IO;
using UnityEngine;

namespace OpenCierzo.Tests
{
    /// <summary>
    /// Writes a sparse stand-in pair of the game's level3 data files holding a gate model where
    /// GateData.Load reads it: a flat panel 7 m wide and 4.5 m tall in the gate's plane.
    /// </summary>
    internal static class GateFiles
    {
        const int Columns = 1229;

        internal static void Write(string folder, Transform gate)
        {
            // Row 0 at the foot, row 1 at the top; vertex (row, column) has source index row * Columns + column.
            var vertices = new byte[GateMeshRecipe.VertexBytes];
            for (int row = 0; row < 2; row++)
                for (int column = 0; column < Columns; column++)
                {
                    int o = (row * Columns + column) * 36;
                    var p = gate.TransformPoint(new Vector3(-3.5f + 7f * column / (Columns - 1), row * 4.5f, 0f));
                    var n = gate.TransformDirection(Vector3.forward); var t = gate.TransformDirection(Vector3.right);
                    Floats(vertices, o, p.x, p.y, p.z);
                    Halves(vertices, o + 12, n.x, n.y, n.z);
                    Halves(vertices, o + 20, t.x, t.y, t.z, 1f);
                    Halves(vertices, o + 28, column / (float)(Columns - 1), row, 0f, 0f);
                }
            // Every vertex is covered by one triangle a cell and a closing triangle; the rest
            // reuse vertices.
            var triangles = new System.Collections.Generic.List<int>();
            for (int c = 0; c < Columns - 1; c++) triangles.AddRange(new[] { c, c + 1, Columns + c });
            triangles.AddRange(new[] { Columns - 1, 2 * Columns - 1, 2 * Columns - 2 });
            for (int c = 0; triangles.Count < 4824; c++) triangles.AddRange(new[] { Columns + c, c + 1, Columns + c + 1 });
            using (var resS = File.Create(Path.Combine(folder, "level3.resS")))
            {
                resS.Position = GateMeshRecipe.VertexOffset;
                resS.Write(vertices, 0, vertices.Length);
            }
            using (var level = File.Create(Path.Combine(folder, "level3")))
            {
                int next = 0;
                for (int sub = 0; sub < GateMeshRecipe.IndexOffsets.Length; sub++)
                {
                    level.Position = GateMeshRecipe.IndexOffsets[sub];
                    var bytes = new byte[GateMeshRecipe.IndexCounts[sub] * 2];
                    for (int i = 0; i < GateMeshRecipe.IndexCounts[sub]; i++) BitConverter.GetBytes((ushort)triangles[next++]).CopyTo(bytes, i * 2);
                    level.Write(bytes, 0, bytes.Length);
                }
            }
        }

        static void Floats(byte[] b, int o, params float[] v) { for (int i = 0; i < v.Length; i++) BitConverter.GetBytes(v[i]).CopyTo(b, o + i * 4); }
        static void Halves(byte[] b, int o, params float[] v) { for (int i = 0; i < v.Length; i++) BitConverter.GetBytes(BitConverter.HalfToUInt16Bits((Half)v[i])).CopyTo(b, o + i * 2); }
    }
}
