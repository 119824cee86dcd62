/*
 * Loads a gate mesh from fixed offsets in the game's level data files, opens the colliders of one
 * map boundary, and joins the region's authored grass tiles to the city foliage renderer.
 * GateData.Load reads one vertex block and four index lists described by GateMeshRecipe, decodes
 * half floats with Half and renumbers vertices in first-use order. OutdoorFoliage needs Capture
 * before Join: Capture records which tiles were enabled, Join takes only those, and Append then
 * hands the joined chunks to callers while Ready is set. Clear resets that shared static state.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using uNature.Core.FoliageClasses;
using uNature.Core.Utility;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace OpenCierzo
{
    /// <summary>
    /// IndexOffsets, IndexCounts and BaseVertices are parallel arrays with one entry per submesh.
    /// VertexBytes equals VertexCount times the 36-byte stride Load reads (63632 × 36 = 2290752).
    /// </summary>
    internal static class GateMeshRecipe
    {
        // Location of the gate mesh inside the game's level3 data files.
        internal const long VertexOffset = 43340104;
        internal const int VertexBytes = 2290752;
        internal const int VertexCount = 63632;
        internal static readonly int[] IndexOffsets =
            { 52937630, 52937942, 52947086, 52947182 };
        internal static readonly int[] IndexCounts = { 156, 4572, 48, 48 };
        /// <summary>
        /// Added to every index of its submesh before the range check; with all zeros the indices
        /// are used as read.
        /// </summary>
        internal static readonly int[] BaseVertices = { 0, 0, 0, 0 };
    }

    /// <summary>
    /// One 15-float array per kept vertex, and one index array per submesh whose entries point into
    /// Vertices.
    /// </summary>
    internal sealed class GateData
    {
        internal readonly List<float[]> Vertices = new List<float[]>();
        internal readonly List<int[]> Triangles = new List<int[]>();

        /// <summary>
        /// Decodes an IEEE half-precision value: one sign bit, five exponent bits and ten fraction
        /// bits. A normal value is (1024 + fraction) × 2^(exponent − 25), so 0x3C00 (exponent 15,
        /// fraction 0) gives 1024 × 2^−10 = 1. Exponent 0 gives the subnormal fraction × 2^−24.
        /// </summary>
        internal static float Half(ushort value)
        {
            int sign = value >> 15 == 0 ? 1 : -1, exponent = value >> 10 & 31,
                fraction = value & 1023;
            // Exponent 31 encodes infinity or NaN, which the gate data must not contain.
            if (exponent == 31) throw new InvalidDataException(
                "Non-finite gate vertex attribute.");
            return (float)(sign * Math.Pow(2, exponent == 0 ? -24 : exponent - 25) *
                           (exponent == 0 ? fraction : 1024 + fraction));
        }

        /// <summary>
        /// Reads the whole vertex block into memory, then walks each submesh's 16-bit indices and
        /// decodes a source vertex the first time any index references it. It throws on a short
        /// read, an out-of-range index, a non-finite value or an unexpected vertex total.
        /// </summary>
        internal static GateData Load(string folder)
        {
            byte[] data;
            using (BinaryReader r = new BinaryReader(File.OpenRead(
                Path.Combine(folder, "level3.resS"))))
            {
                r.BaseStream.Position = GateMeshRecipe.VertexOffset;
                data = r.ReadBytes(GateMeshRecipe.VertexBytes);
                // ReadBytes returns fewer bytes at end of file instead of throwing, so the length
                // is checked here.
                if (data.Length != GateMeshRecipe.VertexBytes)
                    throw new EndOfStreamException("Gate vertex data is incomplete.");
            }
            GateData result = new GateData();
            // Maps a source vertex index to its position in result.Vertices. A vertex shared by
            // several triangles or submeshes is therefore decoded once, and the output holds only
            // referenced vertices, numbered in first-use order.
            Dictionary<int, int> map = new Dictionary<int, int>();
            using (BinaryReader r = new BinaryReader(File.OpenRead(Path.Combine(folder,
                "level3"))))
            {
                for (int sub = 0; sub < GateMeshRecipe.IndexCounts.Length; sub++)
                {
                    r.BaseStream.Position = GateMeshRecipe.IndexOffsets[sub];
                    int[] tri = new int[GateMeshRecipe.IndexCounts[sub]];
                    for (int i = 0; i < tri.Length; i++)
                    {
                        // BinaryReader reads indices as little-endian unsigned 16-bit values; the
                        // range check keeps source × 36 inside data.
                        int source = r.ReadUInt16() + GateMeshRecipe.BaseVertices[sub];
                        if (source < 0 || source >= GateMeshRecipe.VertexCount)
                            throw new InvalidDataException("Invalid gate index.");
                        int local;
                        if (!map.TryGetValue(source, out local))
                        {
                            local = map.Count;
                            map.Add(source, local);
                            // Each vertex takes 36 bytes: three 32-bit floats at offset 0, then
                            // three half floats at 12, four at 20 and four at 28, which fill v[0]
                            // to v[13]. Bytes 18 and 19 are not read, and v[14] stays 0.
                            int o = source * 36;
                            float[] v = new float[15];
                            for (int c = 0; c < 3; c++)
                                v[c] = BitConverter.ToSingle(data, o + c * 4);
                            for (int c = 0; c < 3; c++)
                                v[3 + c] = Half(BitConverter.ToUInt16(
                                    data, o + 12 + c * 2));
                            for (int c = 0; c < 4; c++)
                                v[6 + c] = Half(BitConverter.ToUInt16(
                                    data, o + 20 + c * 2));
                            for (int c = 0; c < 4; c++)
                                v[10 + c] = Half(BitConverter.ToUInt16(
                                    data, o + 28 + c * 2));
                            // Half already rejects non-finite halves, so this check mostly catches
                            // the three 32-bit floats.
                            foreach (float f in v)
                                if (float.IsNaN(f) || float.IsInfinity(f))
                                    throw new InvalidDataException(
                                        "Invalid gate data.");
                            result.Vertices.Add(v);
                        }
                        tri[i] = local;
                    }
                    result.Triangles.Add(tri);
                }
            }
            // Any other total of distinct referenced vertices rejects the whole load.
            if (result.Vertices.Count != 2458)
                throw new InvalidDataException("Unexpected gate geometry.");
            return result;
        }
    }

    internal static class BoundaryOpening
    {
        // Disabling the colliders leaves the inspected map-boundary object in
        // place and clears only the physical barriers at the gate.
        internal static int OpenFront(Transform root, string inspectedName,
                                     Action<string> log)
        {
            int changed = 0;
            // Transform.Find searches only below root, by child name or slash path. A missing
            // boundary throws before any collider changes.
            Transform boundary = root.Find(inspectedName);
            if (!boundary)
                throw new InvalidOperationException(
                    "Missing inspected entrance boundary: " + inspectedName);
            // Includes colliders on inactive children. Only enabled ones are switched off and
            // counted, so a second call returns 0.
            foreach (Collider c in boundary.GetComponentsInChildren<Collider>(true))
                if (c.enabled)
                {
                    c.enabled = false;
                    changed++;
                }
            log.Invoke("Opened " + changed + " entrance boundary colliders at " +
                       root.gameObject.scene.name + "/MapBounds/" + inspectedName +
                       "; other boundaries unchanged.");
            return changed;
        }
    }

    internal static class OutdoorFoliage
    {
        /// <summary>
        /// Chunks from the last successful Join. Append places them after the first nine entries;
        /// the array is empty until a Join succeeds and again after Clear.
        /// </summary>
        private static FoliageCore_Chunk[] imported =
            new FoliageCore_Chunk[0];
        /// <summary>
        /// Set only at the end of a Join that succeeds; Append does nothing while it is false.
        /// </summary>
        internal static bool Ready;
        // Instance IDs of the tiles enabled as authored, read before the donor quarantine.
        private static readonly HashSet<int> authored = new HashSet<int>();

        /// <summary>
        /// Must run before Join. Each call clears the set and rebuilds it.
        /// </summary>
        internal static void Capture(Scene region)
        {
            authored.Clear();
            foreach (GameObject root in region.GetRootGameObjects())
            foreach (FoliageManagerInstance tile in root.GetComponentsInChildren
                     <FoliageManagerInstance>(true))
                if (tile.enabled) authored.Add(tile.GetInstanceID());
        }

        internal static void Clear()
        {
            Ready = false;
            authored.Clear();
            imported = new FoliageCore_Chunk[0];
        }

        /// <summary>
        /// Throws MissingFieldException instead of returning null, so Join fails before it touches
        /// any tile when a field name is absent.
        /// </summary>
        private static FieldInfo Field(Type t, string name)
        {
            FieldInfo f = t.GetField(name, BindingFlags.Instance | BindingFlags.NonPublic |
                                      BindingFlags.Public);
            if (f == null) throw new MissingFieldException(t.FullName, name);
            return f;
        }

        // Attach the region's authored outdoor grass tiles to the city
        // renderer at their own positions, reusing the original maps with
        // the grass across the gate seam masked.
        internal static void Join(Scene region, Vector3 seam, Vector3 outward,
                                  Action<string> log)
        {
            if (Ready) throw new InvalidOperationException(
                "Outdoor foliage is already joined.");
            FieldInfo posField = Field(typeof(FoliageManagerInstance), "_pos");
            FieldInfo grassField = Field(typeof(FoliageManagerInstance), "_grassMap");
            FieldInfo mapField = Field(typeof(FoliageManagerInstance), "_worldMaps");
            FieldInfo worldField = Field(typeof(FoliageCore_Chunk), "worldPosition");
            FieldInfo attachedField = Field(typeof(FoliageCore_Chunk),
                "attachedFoliageInstance");
            FieldInfo openField = Field(typeof(FoliageCore_Chunk),
                "foliageInstancedAttached");
            FoliageCore_MainManager main = FoliageCore_MainManager.instance;
            if (!main) throw new InvalidOperationException(
                "City foliage renderer is missing.");
            List<FoliageCore_Chunk> joined = new List<FoliageCore_Chunk>();
            foreach (GameObject root in region.GetRootGameObjects())
            foreach (FoliageManagerInstance tile in root.GetComponentsInChildren
                     <FoliageManagerInstance>(true))
            {
                // Tiles disabled as authored are skipped. Any enabled tile without a grass map or
                // height map aborts the whole join.
                if (!authored.Contains(tile.GetInstanceID())) continue;
                FoliageGrassMap regionGrass = (FoliageGrassMap)grassField.GetValue(tile);
                FoliageWorldMaps regionMaps = (FoliageWorldMaps)mapField.GetValue(tile);
                if (regionGrass == null || !regionGrass.map || regionMaps == null ||
                    regionMaps.heightMapFast == null || !regionMaps.heightMapFast.map)
                    throw new InvalidOperationException("Missing authored outdoor foliage maps: " +
                        tile.name);
                FoliageCore_Chunk sourceChunk = tile.attachedTo;
                if (!sourceChunk) throw new InvalidOperationException(
                    "Outdoor foliage tile has no chunk: " + tile.name);
                // Mask pass: each grass-map pixel stands for a square of scale world units
                // measured from the tile origin. Pixels rejected by KeepGrass are zeroed.
                Vector3 origin = tile.transform.position;
                Vector3 right = Vector3.Cross(Vector3.up, outward);
                // Cloning the Color32 array copies the pixel values, so masking leaves the
                // original map's pixel array untouched.
                Color32[] pixels = (Color32[])regionGrass.mapPixels.Clone();
                int size = regionGrass.mapWidth;
                if (pixels.Length != size * size) throw new InvalidOperationException(
                    "Unexpected outdoor grass map size.");
                // For a 256-pixel map, scale is 2: pixel (0, 0) is centred at origin + (1, 0, 1),
                // and the margin passed to KeepGrass is 3.
                float scale = 512f / size;
                for (int y = 0; y < size; y++)
                    for (int x = 0; x < size; x++)
                    {
                        // p is measured from the seam. Its dot product with outward is the
                        // distance past the seam; its dot product with right is the sideways
                        // offset.
                        Vector3 p = origin + new Vector3((x + .5f) * scale, 0,
                            (y + .5f) * scale) - seam;
                        if (FoliageJoinMath.KeepGrass(Vector3.Dot(p, outward),
                                Vector3.Dot(p, right), scale * 1.5f, 10f)) continue;
                        // Cleared pixels become transparent black.
                        pixels[x + y * size] = new Color32(0, 0, 0, 0);
                    }
                Texture2D maskTexture = Copy(regionGrass.map, pixels,
                    "OpenCierzo_OutdoorGrass");
                grassField.SetValue(tile, new FoliageGrassMap(maskTexture,
                    pixels, tile));
                // Both positions are set from the transforms, and the chunk is marked as having
                // this tile attached.
                posField.SetValue(tile, origin);
                worldField.SetValue(sourceChunk, sourceChunk.transform.position);
                attachedField.SetValue(sourceChunk, tile);
                openField.SetValue(sourceChunk, true);
                if (tile.meshInstances == null) throw new InvalidOperationException(
                    "Outdoor grass GPU meshes unavailable.");
                joined.Add(sourceChunk);
            }
            // Join throws when no enabled tile was captured in the region, and in that case Ready
            // stays false.
            if (joined.Count == 0) throw new InvalidOperationException(
                "No authored outdoor foliage tiles found.");
            imported = joined.ToArray();
            Ready = true;
            FoliageMeshManager.RegenerateQueueInstances();
            log.Invoke("Joined " + joined.Count +
                " authored outdoor grass tiles to the city renderer, with original " +
                "height maps, translated tile positions and the gate seam masked.");
        }

        /// <summary>
        /// Builds a linear RGBA32 texture with the original's size and no mipmaps, and copies its
        /// filter and wrap modes. Apply(false, false) uploads the pixels without mipmaps and leaves
        /// the texture readable.
        /// </summary>
        private static Texture2D Copy(Texture2D original, Color32[] pixels, string name)
        {
            Texture2D masked = OwnedAssets.Keep(new Texture2D(original.width,
                original.height, TextureFormat.RGBA32, false, true));
            masked.name = name;
            masked.filterMode = original.filterMode;
            masked.wrapMode = original.wrapMode;
            masked.SetPixels32(pixels);
            masked.Apply(false, false);
            return masked;
        }

        /// <summary>
        /// Sets to null any cache whose length is not exactly nine, including an array already
        /// expanded by Append.
        /// </summary>
        internal static void PrepareCache(ref FoliageCore_Chunk[] cache)
        {
            if (cache != null && cache.Length != 9) cache = null;
        }

        /// <summary>
        /// Copies up to the first nine entries of result, then every joined chunk after them; with
        /// two joined chunks, result becomes 11 long. A result shorter than nine leaves null slots
        /// before index 9.
        /// </summary>
        internal static void Append(ref FoliageCore_Chunk[] result)
        {
            if (!Ready || result == null) return;
            FoliageCore_Chunk[] expanded =
                new FoliageCore_Chunk[9 + imported.Length];
            Array.Copy(result, expanded, Math.Min(9, result.Length));
            Array.Copy(imported, 0, expanded, 9, imported.Length);
            result = expanded;
        }
    }

    internal static class FoliageJoinMath
    {
        /// <summary>
        /// Keeps a pixel only when it lies more than margin past the seam and is either beyond the
        /// seam band (seamWidth + margin) or at least 18 + margin to the side. With margin 3 and
        /// seamWidth 10: distance 5 with lateral 4 is cleared, distance 20 is kept, and any
        /// negative distance is cleared.
        /// </summary>
        internal static bool KeepGrass(float distance, float lateral, float margin,
                                       float seamWidth)
        {
            return distance > margin &&
                (distance >= seamWidth + margin || Math.Abs(lateral) >= 18f + margin);
        }
    }
}
