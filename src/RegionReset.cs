/*
 * Keeps the game time of the last visit to an outdoor region as a save record, and on load wipes
 * outdoor state once the area's reset interval has passed. Prepare reads the stored clock, asks
 * AreaManager whether the area has expired, removes catalogued outdoor items, characters,
 * activator rows, drop tables and soul spots, then writes the clock again. Save writes the static
 * lastVisit back into the save before it is stored. lastVisit is shared between these calls: NaN
 * means unset, and Save then falls back to the save's own GameTime.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using UnityEngine;

namespace OpenCierzo {
    internal static class RegionReset {
        internal const string Record = "Torletra.OpenCierzo.RegionVisit.v1";
        private static double lastVisit = double.NaN;

        internal static void Clear() { lastVisit = double.NaN; }

        internal static void Visit() { lastVisit = EnvironmentConditions.GameTime; }

        internal static bool HasClock(IEnumerable<BasicSaveData> records) {
            return records.Any(r => object.Equals(r.Identifier, Record));
        }

        /// <summary>
        /// If no clock row exists, the save's own GameTime is used. A duplicate row, or a value
        /// that is unparsable, NaN or infinite, throws instead.
        /// </summary>
        private static double Read(EnvironmentSave save) {
            BasicSaveData[] rows = save.InteractionActivatorList.Where(r => object.Equals(r.Identifier, Record)).ToArray();
            if (rows.Length == 0) return save.GameTime;
            double value;
            if (rows.Length != 1 || !double.TryParse(rows[0].SyncData,
                NumberStyles.Float, CultureInfo.InvariantCulture, out value)
                || double.IsNaN(value) || double.IsInfinity(value))
                throw new InvalidDataException("Invalid outdoor region visit clock.");
            return value;
        }

        internal static void Prepare(EnvironmentSave save, double suppliedTime) {
            // A supplied time of zero means none was given, so the later clock is used. For
            // example, save 100 and current 80 give 100.
            double now = suppliedTime != 0.0 ? suppliedTime
                : Math.Max(save.GameTime, EnvironmentConditions.GameTime);
            lastVisit = Read(save);
            // Resuming outside only re-arms the clock at now and skips the reset.
            if (NativeTravel.ResumingOutside) { lastVisit = now; return; }
            // The elapsed value is passed as lastVisit minus now, which is negative when time has
            // advanced. For example, last 50 and now 120 give -70.
            if (!AreaManager.Instance.IsAreaExpired("ChersoneseNewTerrain", (float)(lastVisit - now))) return;

            HashSet<string> resources = ResourceCatalog.Read(save.InteractionActivatorList);
            HashSet<string> loose = ResourceCatalog.Read(save.InteractionActivatorList,
                WorldPersistence.LooseRecord);
            HashSet<string> fixtures = ResourceCatalog.Read(save.InteractionActivatorList,
                WorldPersistence.FixtureRecord);
            HashSet<string> actors = ActorCatalog.Read(save.InteractionActivatorList);
            // Every catalogued id is collected here. Drop tables and soul spots are matched
            // against these ids through Owned's prefix rules, not by exact match.
            HashSet<string> ids = new HashSet<string>(resources.Concat(loose).Concat(fixtures).Concat(actors));
            HashSet<string> outdoor = SavedItemPlacement.OutdoorItems(save.ItemList,
                new HashSet<string>(resources.Concat(loose)), actors);
            save.ItemList = save.ItemList.Where(r => !outdoor.Contains(r.Identifier.ToString())).ToList();
            save.CharList = save.CharList.Where(c => !ActorCatalog.Outdoor(c, actors)).ToList();
            // Removes the rows for catalogued ids, and also the catalog, clock and ledger records
            // themselves. The clock is written again after the filtering.
            save.InteractionActivatorList = save.InteractionActivatorList.Where(r =>
                !ids.Contains(r.Identifier.ToString()) && !ResourceCatalog.IsRecord(r)
                && !object.Equals(r.Identifier, WorldPersistence.LooseRecord)
                && !object.Equals(r.Identifier, WorldPersistence.FixtureRecord)
                && !object.Equals(r.Identifier, ActorCatalog.Record)
                && !ActorEvents.IsRecord(r)
                && !object.Equals(r.Identifier, Record)
                && !RecoveryLedger.IsLedger(r)).ToList();
            save.DropTablesList = save.DropTablesList.Where(r => !BelongsTo(r, ids)).ToList();
            save.UsedSoulSpots = (save.UsedSoulSpots ?? new List<string>()).Where(id => !Owned(id, ids)).ToList();
            // Arm the next elapsed interval from this completed world reset.
            lastVisit = now; Write(save.InteractionActivatorList, now);
            Plugin.Instance.SetStatus("Chersonese reached its native reset interval; outdoor resources and ordinary world drops reset. Town records are preserved.");
        }

        internal static bool BelongsTo(BasicSaveData row, HashSet<string> ids) {
            return Owned(row.Identifier.ToString(), ids);
        }

        /// <summary>
        /// An id is owned on an exact match, or when it starts with a source plus an underscore. A
        /// MerchantPouch_X source also owns MerchantDrop_ ids ending in _X, so "MerchantPouch_7"
        /// owns "MerchantDrop_a_7".
        /// </summary>
        internal static bool Owned(string id, HashSet<string> ids) {
            return ids.Contains(id) || ids.Any(source => id.StartsWith(source + "_", StringComparison.Ordinal)
                || (source.StartsWith("MerchantPouch_", StringComparison.Ordinal)
                    && id.StartsWith("MerchantDrop_", StringComparison.Ordinal)
                    && id.EndsWith("_" + source.Substring("MerchantPouch_".Length), StringComparison.Ordinal)));
        }

        internal static void Save(EnvironmentSave save) {
            if (double.IsNaN(lastVisit)) lastVisit = save.GameTime;
            Write(save.InteractionActivatorList, lastVisit);
        }

        private static void Write(List<BasicSaveData> rows, double value) {
            // Removing before adding keeps exactly one clock row, which Read requires. The "R"
            // format round-trips the double.
            rows.RemoveAll(r => object.Equals(r.Identifier, Record));
            rows.Add(new BasicSaveData(Record, value.ToString("R", CultureInfo.InvariantCulture)));
        }
    }
}
