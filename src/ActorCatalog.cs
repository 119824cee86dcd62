/*
 * Builds the outdoor actor ID set from saved records plus a built-in list, and tests saved
 * characters against it.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace OpenCierzo
{
    internal static class ActorCatalog
    {
        internal const string Record = "Torletra.OpenCierzo.Actors.v1";

        internal static HashSet<string> Read(IEnumerable<BasicSaveData> rows)
        {
            var ids = ResourceCatalog.Read(rows.ToList(), Record);
            ids.UnionWith(KnownBuild.ActorIDs);
            return ids;
        }

        internal static bool Outdoor(CharacterSaveData c, HashSet<string> ids)
        {
            // Listed UIDs count as outdoor whatever their saved position.
            return ids.Contains(c.UID) || WorldPersistence.IsOutside(c.Position);
        }
    }
}
