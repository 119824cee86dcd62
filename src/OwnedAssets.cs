/*
 * Tracks Unity objects passed to Keep so that Release can destroy them all at once; null or
 * destroyed objects are skipped, and duplicates are stored only once.
 */
using System.Collections.Generic;
using UnityEngine;

namespace OpenCierzo
{
    internal static class OwnedAssets
    {
        private static readonly HashSet<Object> copies = new HashSet<Object>();
        internal static T Keep<T>(T asset) where T : Object { if (asset) copies.Add(asset); return asset; }
        internal static void Release()
        {
            foreach (var asset in copies) if (asset) Object.Destroy(asset);
            copies.Clear();
        }
    }
}
