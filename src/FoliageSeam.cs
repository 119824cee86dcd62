/*
 * Masks the city's runtime grass at the join. For each foliage manager instance whose 512-unit
 * tile reaches the seam, it copies the grass density map and zeroes the pixels beyond the seam and
 * in a corridor around the gate path. It then swaps a rebuilt map into the instance's private
 * field by reflection. The foliage mesh manager is told to rebuild afterwards, and the number of
 * replaced maps is returned.
 */
using System;
using System.Reflection;
using uNature.Core.FoliageClasses;
using uNature.Core.Utility;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace OpenCierzo
{
    internal static class FoliageSeam
    {
        // Clear the city's runtime grass beyond the seam and along the gate path.
        internal static int Trim(Scene city, Vector3 seam, Vector3 outward,
                                 Action<string> log)
        {
            // The grass map is only reachable through this private field. Throwing when it is
            // absent stops the join instead of leaving the grass unmasked.
            FieldInfo grassField = typeof(FoliageManagerInstance).GetField("_grassMap",
                BindingFlags.Instance | BindingFlags.NonPublic);
            if (grassField == null)
                throw new MissingFieldException("FoliageManagerInstance._grassMap");
            int changed = 0;
            // This is the horizontal unit vector across the gate line, used to measure how far a
            // pixel sits to the side.
            Vector3 right = Vector3.Cross(Vector3.up, outward).normalized;
            foreach (GameObject root in city.GetRootGameObjects())
            foreach (FoliageManagerInstance instance in root.GetComponentsInChildren
                     <FoliageManagerInstance>(true))
            {
                Vector3 origin = instance.pos;
                // Each instance covers a 512 by 512 square starting at its position, so the bounds
                // are centred half a tile in.
                Bounds tile = new Bounds(origin + new Vector3(256f, 0f, 256f),
                    new Vector3(512f, 1f, 512f));
                // Tiles that Side reports as negative against a plane 15 units back from the seam
                // are skipped without touching their map.
                if (TerrainSeam.Side(tile, seam - outward * 15f, outward) < 0) continue;
                FoliageGrassMap grass = instance.grassMap;
                if (grass == null || !grass.map) continue;
                int size = grass.mapWidth;
                // The clone is edited rather than the original pixels, so the authored map is right
                // as it was.
                Color32[] pixels = (Color32[])grass.mapPixels.Clone();
                if (pixels.Length != size * size) throw new InvalidOperationException(
                    "Unexpected foliage map dimensions.");
                int cleared = 0;
                // World units per map pixel: a 256-pixel map gives scale 2, and pixel centres land
                // at (x + 0.5) * scale from the tile origin.
                float scale = 512f / size;
                for (int y = 0; y < size; y++)
                    for (int x = 0; x < size; x++)
                    {
                        Vector3 p = origin + new Vector3((x + .5f) * scale, 0f,
                            (y + .5f) * scale) - seam;
                        float along = Vector3.Dot(p, outward);
                        float across = Mathf.Abs(Vector3.Dot(p, right));
                        // A pixel is cleared when it lies past the seam, or in a corridor reaching
                        // 10 + 2*scale inward with half-width 18 + scale, or in a strip within 14
                        // of the seam with half-width 3.6 + scale. With scale 2, a pixel 12 units
                        // inward and 15 to the side is cleared by the corridor test.
                        if (along > 0f ||
                            (along > -10f - scale * 2f && across < 18f + scale) ||
                            (Mathf.Abs(along) < 14f && across < 3.6f + scale))
                        {
                            pixels[x + y * size] = new Color32(0, 0, 0, 0);
                            cleared++;
                        }
                    }
                // A map with nothing cleared keeps its original FoliageGrassMap and is not
                // counted.
                if (cleared == 0) continue;
                // The new texture is created linear with no mipmaps, and Apply keeps it readable.
                // Filter and wrap modes are copied so it samples like the original.
                Texture2D mask = OwnedAssets.Keep(new Texture2D(size, size,
                    TextureFormat.RGBA32, false, true));
                mask.name = "OpenCierzo_TemporaryGrassMask";
                mask.filterMode = grass.map.filterMode;
                mask.wrapMode = grass.map.wrapMode;
                mask.SetPixels32(pixels);
                mask.Apply(false, false);
                grassField.SetValue(instance, new FoliageGrassMap(mask, pixels, instance));
                changed++;
            }
            // These calls run once after all instances, even when none changed, so the meshes
            // rebuild from any swapped maps.
            FoliageMeshManager.MarkDensitiesDirty();
            FoliageMeshManager.RegenerateQueueInstances();
            log.Invoke("Masked cut-away grass and gate path on " + changed +
                " runtime foliage maps.");
            return changed;
        }
    }
}
