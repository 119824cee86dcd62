/*
 * Tests ResourceCatalog, which stores a set of ids as one newline-joined save record, and
 * ActorEquipmentRecords, which resolves duplicate weapons held by an actor from their item
 * records. Both are expected to throw InvalidDataException on data they cannot interpret, rather
 * than guess.
 */
using System.Collections.Generic;
using System.IO;
using Xunit;

namespace OpenCierzo.Tests
{
    public class RecordTests
    {
        [Fact]
        public void ResourceCatalogRoundTripsSortedAndRejectsBadData()
        {
            var records = new List<BasicSaveData> { new BasicSaveData(ResourceCatalog.RecordId, "old") };
            // Writing replaces the existing record instead of adding a second one.
            ResourceCatalog.Write(records, new[] { "b-2", "a_1" });
            Assert.Single(records);
            // The ids are stored sorted, so "a_1" comes before "b-2", and joined with newlines.
            Assert.Equal("a_1\nb-2", records[0].SyncData);
            Assert.Equal(new HashSet<string> { "a_1", "b-2" }, ResourceCatalog.Read(records));

            // An empty set removes the record completely, and reading with no record returns an
            // empty set.
            ResourceCatalog.Write(records, new string[0]);
            Assert.Empty(records);
            Assert.Empty(ResourceCatalog.Read(records));

            // A duplicate id, an id containing a space, a duplicate in the stored text, and two
            // catalog records each throw.
            Assert.Throws<InvalidDataException>(() => ResourceCatalog.Write(records, new[] { "x", "x" }));
            Assert.Throws<InvalidDataException>(() => ResourceCatalog.Write(records, new[] { "bad id" }));
            Assert.Throws<InvalidDataException>(() => ResourceCatalog.Read(new List<BasicSaveData> { new BasicSaveData(ResourceCatalog.RecordId, "a\na") }));
            Assert.Throws<InvalidDataException>(() => ResourceCatalog.Read(new List<BasicSaveData> {
                new BasicSaveData(ResourceCatalog.RecordId, "a"), new BasicSaveData(ResourceCatalog.RecordId, "b") }));
        }

        /// <summary>
        /// Builds a weapon item record. The acquire time is joined with default formatting, which
        /// for the whole numbers used here (10 and 20) has no decimal part.
        /// </summary>
        static BasicSaveData Weapon(string uid, string hierarchy, double acquired, bool pristine) =>
            new BasicSaveData(uid, "<Item><ID>2000100</ID><Hierarchy>" + hierarchy + "</Hierarchy><AquireTime>" + acquired +
                "</AquireTime><IsNew>" + (pristine ? "1" : "0") + "</IsNew><PreviousContainerUID>-</PreviousContainerUID></Item>");

        /// <summary>
        /// The one actor name and item id that the Weapon records use.
        /// </summary>
        static readonly Dictionary<string, HashSet<int>> Authored = new Dictionary<string, HashSet<int>> { ["Guard"] = new HashSet<int> { 2000100 } };

        [Fact]
        public void DuplicatePristineHeldWeaponsKeepTheEarliestCopy()
        {
            // Both copies are pristine and held by Guard, so the one acquired at 20 is discarded
            // and the one acquired at 10 stays equipped.
            var records = new ActorEquipmentRecords(new[] { Weapon("late", "2Guard", 20, true), Weapon("early", "2Guard", 10, true) }, Authored);
            Assert.Equal(new HashSet<string> { "late" }, records.Discarded);
            Assert.Equal("early", records.EquippedUID("Guard", 2000100));
        }

        [Fact]
        public void AmbiguousHeldCopiesPreserveTheSave()
        {
            // Non-pristine duplicates cannot be ordered and throw. A record that is not an Item
            // element also throws.
            Assert.Throws<InvalidDataException>(() => new ActorEquipmentRecords(new[] { Weapon("one", "2Guard", 10, false), Weapon("two", "2Guard", 20, false) }, Authored));
            Assert.Throws<InvalidDataException>(() => new ActorEquipmentRecords(new[] { new BasicSaveData("x", "<Other/>") }, Authored));
        }
    }
}
