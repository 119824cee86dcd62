/*
 * Stores a set of resource UIDs in a save record list as one BasicSaveData entry whose SyncData is
 * the IDs joined by newlines. Read and Write default to RecordId, and IsRecord recognises that
 * default entry.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace OpenCierzo
{
    internal static class ResourceCatalog
    {
        internal const string RecordId = "Torletra.OpenCierzo.Resources.v1";

        internal static HashSet<string> Read(List<BasicSaveData> records)
        {
            return Read(records, RecordId);
        }
        internal static HashSet<string> Read(List<BasicSaveData> records, string recordId)
        {
            var matches = records.Where(r => r != null && Equals(r.Identifier, recordId)).ToArray();
            // A missing record reads as an empty set, matching Write, which stores no record for
            // an empty set.
            if (matches.Length == 0) return new HashSet<string>();
            // Duplicate records, null data or more than 256 × 1024 characters are rejected.
            if (matches.Length != 1 || matches[0].SyncData == null || matches[0].SyncData.Length > 256 * 1024)
                throw new InvalidDataException("Invalid outdoor resource catalog.");
            var result = new HashSet<string>();
            // An empty string or a trailing newline yields an empty ID, which fails Valid and
            // throws.
            foreach (var id in matches[0].SyncData.Split('\n'))
                if (!Valid(id) || !result.Add(id)) throw new InvalidDataException("Invalid or duplicate outdoor resource UID.");
            return result;
        }

        internal static void Write(List<BasicSaveData> records, IEnumerable<string> source)
        {
            Write(records, source, RecordId);
        }
        internal static void Write(List<BasicSaveData> records, IEnumerable<string> source, string recordId)
        {
            // An ordinal sort makes output stable; for example, {"b","A"} is saved as "A\nb".
            var ids = source.OrderBy(s => s, StringComparer.Ordinal).ToArray();
            // Up to 4096 IDs are allowed, and all checks run before records is modified, so a
            // failure leaves it unchanged.
            if (ids.Length > 4096 || ids.Any(id => !Valid(id)) || ids.Distinct().Count() != ids.Length)
                throw new InvalidDataException("Cannot save invalid outdoor resource catalog.");
            records.RemoveAll(r => r != null && Equals(r.Identifier, recordId));
            if (ids.Length != 0) records.Add(new BasicSaveData(recordId, string.Join("\n", ids)));
        }

        internal static bool IsRecord(BasicSaveData record)
        {
            return record != null && Equals(record.Identifier, RecordId);
        }

        private static bool Valid(string id)
        {
            // IDs are 1 to 128 characters of letters, digits, underscores or hyphens, so none can
            // contain the newline separator.
            return !string.IsNullOrEmpty(id) && id.Length <= 128 && id.All(c => char.IsLetterOrDigit(c) || c == '_' || c == '-');
        }
    }
}
