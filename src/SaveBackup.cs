/*
 * Keeps a checksummed copy of an area save inside that save, and on load adds back any records
 * that the native lists lost. Capture serializes a copy of the save to XML, hashes it, and stores
 * it as one ledger record in InteractionActivatorList. RepairRecords checks that record, then
 * merges it back by UID. ItemRecovery is then polled with a clock until every restored item is
 * present, and it gives up after a fixed time. SavedItemPlacement reads item XML to find parent
 * chains, GatePermission checks two quest events, and LoadingNotice draws the overlay shown while
 * this runs.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Xml;
using System.Xml.Serialization;
using HarmonyLib;

namespace OpenCierzo
{
    // Stored as a native BasicSaveData record while preserving the game's XML format.
    internal static class RecoveryLedger
    {
        /// <summary>
        /// IsLedger matches on this identifier. Capture keeps at most one such record per save, and
        /// RepairRecords rejects a save that has more than one.
        /// </summary>
        internal const string RecordId = "Torletra.OpenCierzo.Recovery.v1";
        /// <summary>
        /// The limit is 16,777,216 bytes of raw snapshot XML. Capture checks it when writing, and
        /// RepairRecords checks it again on decode and as the reader's character cap.
        /// </summary>
        private const int MaxBytes = 16 * 1024 * 1024;
        /// <summary>
        /// Built once and shared by Capture and RepairRecords, so both use the same XML shape for
        /// EnvironmentSave.
        /// </summary>
        private static readonly XmlSerializer Serializer = new XmlSerializer(typeof(EnvironmentSave));

        /// <summary>
        /// Every list on save must be non-null, because each one is copied or filtered. Any
        /// existing ledger record is left out of the snapshot, so a snapshot never contains the
        /// previous snapshot and its size does not grow with every save.
        /// </summary>
        internal static void Capture(EnvironmentSave save)
        {
            // The new lists hold the same record objects as the save. This is enough because the
            // clone is serialized at once and then thrown away.
            var clone = new EnvironmentSave
            {
                AreaName = save.AreaName,
                GameTime = save.GameTime,
                ItemList = new List<BasicSaveData>(save.ItemList),
                CharList = new List<CharacterSaveData>(save.CharList),
                InteractionActivatorList = save.InteractionActivatorList
                    .Where(r => !IsLedger(r)).ToList(),
                DropTablesList = new List<BasicSaveData>(save.DropTablesList)
            };
            byte[] bytes;
            using (var stream = new MemoryStream())
            {
                // Disposing the writer flushes it before ToArray runs. CloseOutput false leaves
                // the stream to the outer using block. UTF-8 without a byte order mark makes the
                // hashed bytes exactly the XML text.
                using (var writer = XmlWriter.Create(stream, new XmlWriterSettings
                {
                    Encoding = new UTF8Encoding(false),
                    CloseOutput = false
                })) Serializer.Serialize(writer, clone);
                bytes = stream.ToArray();
            }
            // The size check comes before the save is changed, so an oversized snapshot throws and
            // the old ledger record stays in place.
            if (bytes.Length > MaxBytes)
                throw new InvalidDataException("Recovery snapshot exceeds its size limit.");
            // The payload has the form "1|" + 64 lowercase hex characters + "|" + base64. Base64
            // never contains '|', so RepairRecords can split it into exactly three parts.
            string payload = "1|" + Hash(bytes) + "|" + Convert.ToBase64String(bytes);
            // The old record is removed before the new one is added, so the save keeps a single
            // ledger.
            save.InteractionActivatorList.RemoveAll(IsLedger);
            save.InteractionActivatorList.Add(new BasicSaveData(RecordId, payload));
        }

        /// <summary>
        /// Returns 0 when there is no ledger. Otherwise it returns how many records were appended
        /// across the four lists. Every check and merge runs before the four assignments at the
        /// end, so any InvalidDataException leaves save unchanged.
        /// </summary>
        internal static int RepairRecords(EnvironmentSave save)
        {
            var records = save.InteractionActivatorList.Where(IsLedger).ToArray();
            if (records.Length == 0) return 0;
            if (records.Length != 1)
                throw new InvalidDataException("Duplicate recovery ledger.");
            string payload = records[0].SyncData;
            // Base64 of the 16 MiB byte limit is about 22.4 million characters, so 33 MiB is above
            // any valid payload. Longer strings are rejected before decoding.
            if (payload == null || payload.Length > 33 * 1024 * 1024)
                throw new InvalidDataException("Invalid recovery snapshot length.");
            string[] parts = payload.Split('|');
            if (parts.Length != 3 || parts[0] != "1")
                throw new InvalidDataException("Unknown recovery snapshot version.");
            // Malformed base64 makes Convert throw FormatException here rather than
            // InvalidDataException.
            byte[] bytes = Convert.FromBase64String(parts[2]);
            // Capture writes the hash as lowercase hex, so an ordinal comparison is enough.
            if (bytes.Length > MaxBytes ||
                !string.Equals(parts[1], Hash(bytes), StringComparison.Ordinal))
                throw new InvalidDataException("Recovery snapshot checksum failed.");
            EnvironmentSave snapshot;
            // DTDs are prohibited, no resolver is used and the character count is capped, so the
            // snapshot XML cannot pull in outside content or grow past the byte limit.
            using (var stream = new MemoryStream(bytes, false))
            using (var reader = XmlReader.Create(stream, new XmlReaderSettings
            {
                DtdProcessing = DtdProcessing.Prohibit,
                XmlResolver = null,
                MaxCharactersInDocument = MaxBytes
            })) snapshot = (EnvironmentSave)Serializer.Deserialize(reader);
            // A ledger whose area name or game time differs from the save it sits in is refused
            // and not merged.
            if (snapshot.AreaName != save.AreaName || snapshot.GameTime != save.GameTime)
                throw new InvalidDataException("Recovery snapshot belongs to a different area or save time.");

            // Merge keeps every current record and appends only snapshot records with UIDs that
            // are not present yet. For example, current {A,B} and snapshot {B,C} give {A,B,C},
            // with B taken from current.
            var merged = Merge(save.ItemList, snapshot.ItemList);
            // The current ledger record stays in the merged activator list, while any ledger
            // inside the snapshot is dropped.
            var activators = Merge(save.InteractionActivatorList,
                snapshot.InteractionActivatorList.Where(r => !IsLedger(r)).ToList());
            var drops = Merge(save.DropTablesList, snapshot.DropTablesList);
            var characters = new List<CharacterSaveData>(save.CharList);
            // Characters are merged the same way as records, keyed by UID instead of Identifier.
            var ids = new HashSet<string>(characters.Select(c => c.UID));
            if (ids.Count != characters.Count)
                throw new InvalidDataException("Duplicate native character UID.");
            var incomingCharacters = new HashSet<string>();
            foreach (var character in snapshot.CharList)
            {
                // Every snapshot character needs a non-empty UID that appears only once.
                if (string.IsNullOrEmpty(character.UID) || !incomingCharacters.Add(character.UID))
                    throw new InvalidDataException("Invalid recovery character UID.");
                if (ids.Add(character.UID)) characters.Add(character);
            }
            // Merging only appends, so each difference is zero or more. For example, 2 items and 1
            // character restored give 3.
            int added = merged.Count - save.ItemList.Count +
                characters.Count - save.CharList.Count +
                activators.Count - save.InteractionActivatorList.Count +
                drops.Count - save.DropTablesList.Count;
            save.ItemList = merged;
            save.CharList = characters;
            save.InteractionActivatorList = activators;
            save.DropTablesList = drops;
            return added;
        }

        /// <summary>
        /// Throws on duplicate UIDs on either side, and on any record that Id rejects. Records
        /// already in current win over records from expected.
        /// </summary>
        private static List<BasicSaveData> Merge(List<BasicSaveData> current, List<BasicSaveData> expected)
        {
            var merged = new List<BasicSaveData>(current);
            var ids = new HashSet<string>(current.Select(Id));
            if (ids.Count != current.Count) throw new InvalidDataException("Duplicate native save UID.");
            var incoming = new HashSet<string>();
            foreach (var record in expected)
            {
                string id = Id(record);
                if (!incoming.Add(id)) throw new InvalidDataException("Duplicate recovery save UID.");
                if (ids.Add(id)) merged.Add(record);
            }
            return merged;
        }

        /// <summary>
        /// Identifier must be a non-empty string and SyncData must be non-null. An Identifier of
        /// any other type fails the cast and throws.
        /// </summary>
        private static string Id(BasicSaveData record)
        {
            string id = record == null ? null : record.Identifier as string;
            if (string.IsNullOrEmpty(id) || record.SyncData == null)
                throw new InvalidDataException("Invalid recovery record.");
            return id;
        }

        /// <summary>
        /// object.Equals is used, so an Identifier that is not a string never counts as the ledger.
        /// </summary>
        internal static bool IsLedger(BasicSaveData record)
        {
            return Equals(record.Identifier, RecordId);
        }

        /// <summary>
        /// Returns the SHA-256 hash as 64 lowercase hex characters without dashes.
        /// </summary>
        private static string Hash(byte[] bytes)
        {
            using (var sha = SHA256.Create())
                return BitConverter.ToString(sha.ComputeHash(bytes)).Replace("-", "").ToLowerInvariant();
        }
    }

    /// <summary>What a probe finds of an item that should be back.</summary>
    internal enum RestorePresence { Missing, Initializing, WrongContainer, Present }

    /// <summary>
    /// Tracks items that should reappear after loading. Keys are Identifier.ToString(), and parents
    /// holds each item's expected container id, or null when it has none.
    /// </summary>
    internal sealed class ItemRecovery
    {
        private readonly List<BasicSaveData> expected;
        private readonly Dictionary<string, string> parents = new Dictionary<string, string>();
        private readonly Dictionary<string, int> attempts = new Dictionary<string, int>();
        private readonly Dictionary<string, float> nextAttempt = new Dictionary<string, float>();
        private readonly float start;
        private readonly bool automaticRecovery;
        /// <summary>
        /// Describes the first missing item found by the latest Reconcile pass. It keeps this
        /// starting text until some item is found missing.
        /// </summary>
        internal string WaitingFor = "native item synchronization";

        /// <summary>
        /// The records are copied. Dictionary.Add throws on duplicate identifiers, and the first
        /// resubmission of any item is allowed only 4 seconds after now.
        /// </summary>
        internal ItemRecovery(List<BasicSaveData> records, float now, bool automaticRecovery = true)
        {
            expected = new List<BasicSaveData>(records);
            start = now;
            this.automaticRecovery = automaticRecovery;
            foreach (var record in expected)
            {
                string id = record.Identifier.ToString();
                parents.Add(id, SavedItemPlacement.ExpectedContainer(record));
                attempts.Add(id, 0);
                nextAttempt.Add(id, now + 4f);
            }
        }

        /// <summary>
        /// Stops waiting for this item, so it no longer blocks completion or the timeout.
        /// </summary>
        internal void Forget(string id)
        {
            expected.RemoveAll(r => r.Identifier.ToString() == id);
            parents.Remove(id);
            attempts.Remove(id);
            nextAttempt.Remove(id);
        }

        /// <summary>
        /// Returns true once probe reports Present for every tracked item. Missing items are
        /// resubmitted through restore, at most twice each, with 8 seconds between tries. For
        /// example, with start=10 a missing item is sent at 14 and at 22, never again, and at 65 a
        /// still missing item throws.
        /// </summary>
        internal bool Reconcile(float now, Func<string, string, RestorePresence> probe,
            Func<string, bool> parentExists, Action<List<BasicSaveData>> restore,
            bool canSubmit = true)
        {
            bool complete = true;
            var retry = new List<BasicSaveData>();
            foreach (var record in expected)
            {
                string id = record.Identifier.ToString();
                string parent = parents[id];
                RestorePresence presence = probe(id, parent);
                if (presence == RestorePresence.Present) continue;
                // Only the first missing item in list order is named in the message.
                if (complete)
                    WaitingFor = "item " + id + (parent == null ? "" : " in container " + parent);
                complete = false;
                // Items still Initializing are not resubmitted. An item with a container waits
                // until parentExists confirms that container.
                if (automaticRecovery && canSubmit && presence != RestorePresence.Initializing &&
                    now >= nextAttempt[id] && attempts[id] < 2 && (parent == null || parentExists(parent)))
                {
                    retry.Add(record);
                    attempts[id]++;
                    nextAttempt[id] = now + 8f;
                }
            }
            // All due items go to restore together, in one call per pass.
            if (retry.Count > 0) restore(retry);
            // The timeout applies even without automatic recovery. Only the wording of the message
            // changes.
            if (!complete && now - start >= 55f)
                throw new InvalidOperationException(
                    (automaticRecovery ? "Recovery could not restore " : "Normal loading did not restore ") +
                    WaitingFor + ". The previous save is protected.");
            return complete;
        }
    }

    internal static class SavedItemPlacement
    {
        /// <summary>
        /// Returns the ids of items that count as outside: items that end at an actor, or chains
        /// with no character owner in which any link is flagged Outside. The first pass parses
        /// every record, and the second pass walks each parent chain.
        /// </summary>
        internal static HashSet<string> OutdoorItems(List<BasicSaveData> items,
            HashSet<string> resourceIds = null, HashSet<string> actorIds = null)
        {
            var entries = new Dictionary<string, Entry>();
            foreach (var record in items)
            {
                // SyncData must contain an Item root element. It is parsed with DTDs prohibited
                // and a 16 MiB character cap.
                var xml = new XmlDocument { XmlResolver = null };
                using (var text = new StringReader(record.SyncData))
                using (var reader = XmlReader.Create(text, new XmlReaderSettings
                {
                    DtdProcessing = DtdProcessing.Prohibit,
                    XmlResolver = null,
                    MaxCharactersInDocument = 16L * 1024 * 1024
                })) xml.Load(reader);
                var node = xml["Item"];
                if (node == null) throw new InvalidDataException("Missing native Item save data.");
                var entry = new Entry();
                entry.Outside = resourceIds != null && resourceIds.Contains(record.Identifier.ToString());
                entry.ActorOwned = actorIds != null && actorIds.Contains(record.Identifier.ToString());
                string hierarchy = node["Hierarchy"] == null ? "" : node["Hierarchy"].InnerText;
                // A Hierarchy that starts with "1" names the parent before the first ';'. For
                // example, "1abc;x" gives parent "abc".
                if (hierarchy.StartsWith("1", StringComparison.Ordinal)) entry.Parent = hierarchy.Substring(1).Split(';')[0];
                string childId = record.Identifier.ToString();
                const string addOn = "_DefaultAddOn";
                // A parent-managed "X_DefaultAddOn" gets parent "X", replacing any parent taken
                // from Hierarchy. The length check keeps X non-empty.
                if (node["IsParentManaged"] != null && node["IsParentManaged"].InnerText == "1" &&
                    childId.Length > addOn.Length && childId.EndsWith(addOn, StringComparison.Ordinal))
                    entry.Parent = childId.Substring(0, childId.Length - addOn.Length);
                // Hierarchy values starting with "2", "3" or "4" end the chain walk. The id after
                // the digit is then checked against actorIds.
                entry.CharacterOwned = hierarchy.StartsWith("2", StringComparison.Ordinal) ||
                    hierarchy.StartsWith("3", StringComparison.Ordinal) ||
                    hierarchy.StartsWith("4", StringComparison.Ordinal);
                if (entry.CharacterOwned)
                    entry.ActorOwned |= actorIds != null &&
                        actorIds.Contains(hierarchy.Substring(1).Split(';')[0]);
                // Position is read as "(x, y, z)" using the invariant culture. An item is flagged
                // Outside when WorldPersistence.IsOutside returns true for it.
                if (node["Position"] != null && !string.IsNullOrEmpty(node["Position"].InnerText))
                {
                    string pos = node["Position"].InnerText.Trim().Trim('(', ')');
                    var parts = pos.Split(',');
                    if (parts.Length != 3) throw new InvalidDataException("Unexpected native item position.");
                    var vector = new UnityEngine.Vector3(Number(parts[0]), Number(parts[1]), Number(parts[2]));
                    entry.Outside |= WorldPersistence.IsOutside(vector);
                }
                // A duplicate Identifier throws here, because Dictionary.Add rejects repeated
                // keys.
                entries.Add(record.Identifier.ToString(), entry);
            }
            var outside = new HashSet<string>();
            foreach (string id in entries.Keys)
            {
                Entry entry = entries[id];
                bool outsideChain = entry.Outside;
                var seen = new HashSet<string> { id };
                // Follows Parent links until it reaches a character-owned entry or one with no
                // parent. The seen set turns a cycle into an exception instead of an endless loop.
                while (!entry.CharacterOwned && !string.IsNullOrEmpty(entry.Parent))
                {
                    if (!seen.Add(entry.Parent)) throw new InvalidDataException("Circular saved item hierarchy.");
                    Entry next;
                    if (!entries.TryGetValue(entry.Parent, out next))
                    {
                        // A parent missing from the saved items is retried without "_Content", so
                        // "abc_Content" resolves to "abc".
                        const string suffix = "_Content";
                        if (!entry.Parent.EndsWith(suffix, StringComparison.Ordinal) ||
                            !entries.TryGetValue(entry.Parent.Substring(0, entry.Parent.Length - suffix.Length), out next))
                        {
                            // The parent is not a saved item, so actor ownership depends on its id
                            // alone and the walk ends. This writes to the shared Entry object that
                            // is stored in entries.
                            entry.ActorOwned = ActorContainer(entry.Parent, actorIds);
                            break;
                        }
                    }
                    entry = next;
                    outsideChain |= entry.Outside;
                }
                // Ownership is decided from the last entry reached in the chain; the Outside flags
                // of the starting item and every ancestor count.
                if (entry.ActorOwned || (!entry.CharacterOwned && outsideChain)) outside.Add(id);
            }
            return outside;
        }

        /// <summary>
        /// True when id is an actor, or is "Pouch_" or "Stash_" followed by an actor id. For
        /// example, "Stash_abc" matches when "abc" is in actors.
        /// </summary>
        private static bool ActorContainer(string id, HashSet<string> actors)
        {
            if (actors == null) return false;
            if (actors.Contains(id)) return true;
            foreach (string prefix in new[] { "Pouch_", "Stash_" })
                if (id.StartsWith(prefix, StringComparison.Ordinal) &&
                    actors.Contains(id.Substring(prefix.Length))) return true;
            return false;
        }

        /// <summary>
        /// Uses the same "1"-prefixed Hierarchy rule as OutdoorItems. Returns null for items that
        /// are not inside a container.
        /// </summary>
        internal static string ExpectedContainer(BasicSaveData item)
        {
            var xml = new XmlDocument { XmlResolver = null };
            using (var text = new StringReader(item.SyncData))
            using (var reader = XmlReader.Create(text, new XmlReaderSettings
            {
                DtdProcessing = DtdProcessing.Prohibit,
                XmlResolver = null,
                MaxCharactersInDocument = 16L * 1024 * 1024
            })) xml.Load(reader);
            var hierarchy = xml["Item"]["Hierarchy"];
            string value = hierarchy == null ? "" : hierarchy.InnerText;
            if (!value.StartsWith("1", StringComparison.Ordinal)) return null;
            return value.Substring(1).Split(';')[0];
        }

        private sealed class Entry
        {
            internal string Parent;
            internal bool CharacterOwned, ActorOwned, Outside;
        }

        /// <summary>
        /// Parses with the invariant culture so "1.5" reads the same in every locale. Non-finite
        /// results are rejected.
        /// </summary>
        private static float Number(string text)
        {
            float value = float.Parse(text, NumberStyles.Float, CultureInfo.InvariantCulture);
            if (float.IsInfinity(value) || float.IsNaN(value))
                throw new InvalidDataException("Invalid native item position.");
            return value;
        }
    }

    internal static class GatePermission
    {
        internal const string FirstDeparture = "_zOO3Vi6eEG8pIE2lZpYJw";
        internal const string BuracApproval = "lwFR3kEkyEWqlMH8swTnxQ";

        /// <summary>
        /// False when QuestEventManager has no live instance. Otherwise it is true when either
        /// quest event has been recorded.
        /// </summary>
        internal static bool Allowed
        {
            get
            {
                var manager = QuestEventManager.Instance;
                return manager && (manager.HasQuestEvent(FirstDeparture) ||
                    manager.HasQuestEvent(BuracApproval));
            }
        }
    }

    /// <summary>
    /// The constructor builds the overlay, SetPhase updates its text and bar, and Hide removes it.
    /// After Hide, the later calls do nothing.
    /// </summary>
    internal sealed class LoadingNotice
    {
        private UnityEngine.GameObject root;
        private UnityEngine.UI.Text phaseText;
        private UnityEngine.RectTransform fill;

        internal LoadingNotice(CharacterUI ui, UnityEngine.Transform owner)
        {
            // Reuse the game's own interaction-prompt text so the font matches the rest of the UI.
            var display = (InteractionDisplay)AccessTools.Field(typeof(CharacterUI),
                "m_interactionPanel").GetValue(ui);
            if (!display)
                throw new InvalidOperationException(
                    "Missing native interaction display for loading message.");
            // Each lookup reads a private field through reflection. A missing object throws before
            // any overlay object is created.
            var press = (InputDisplay)AccessTools.Field(typeof(InteractionDisplay),
                "m_interactionPress").GetValue(display);
            if (!press) throw new InvalidOperationException(
                "Missing native interaction prompt for loading message.");
            var source = (UnityEngine.UI.Text)AccessTools.Field(typeof(InputDisplay),
                "m_lblActionText").GetValue(press);
            if (!source || !source.font) throw new InvalidOperationException(
                "Missing native prompt font for loading message.");
            // If building fails partway, Hide destroys whatever was created and the exception is
            // rethrown.
            try
            {
                root = new UnityEngine.GameObject("OpenCierzo_LoadingNotice",
                    typeof(UnityEngine.RectTransform), typeof(UnityEngine.Canvas),
                    typeof(UnityEngine.UI.CanvasScaler));
                root.transform.SetParent(owner, false);
                var canvas = root.GetComponent<UnityEngine.Canvas>();
                canvas.renderMode = UnityEngine.RenderMode.ScreenSpaceOverlay;
                // This sorting order sits close to the top of Unity's canvas range, which ends at
                // 32767, so the overlay draws above other canvases.
                canvas.sortingOrder = 32000;
                var scaler = root.GetComponent<UnityEngine.UI.CanvasScaler>();
                scaler.uiScaleMode = UnityEngine.UI.CanvasScaler.ScaleMode.ScaleWithScreenSize;
                // Layout uses 1920x1080 units, and a match of 0.5 blends width-based and
                // height-based scaling.
                scaler.referenceResolution = new UnityEngine.Vector2(1920f, 1080f);
                scaler.matchWidthOrHeight = 0.5f;

                var back = new UnityEngine.GameObject("PhaseBackdrop",
                    typeof(UnityEngine.RectTransform), typeof(UnityEngine.UI.Image));
                back.transform.SetParent(root.transform, false);
                var backRect = back.GetComponent<UnityEngine.RectTransform>();
                backRect.anchorMin = backRect.anchorMax = backRect.pivot =
                    new UnityEngine.Vector2(0.5f, 0.5f);
                // The backdrop spans y -140 to +70. That covers the title at +15, the phase text
                // at -50 and the bar at -105.
                backRect.anchoredPosition = new UnityEngine.Vector2(0f, -35f);
                backRect.sizeDelta = new UnityEngine.Vector2(1000f, 210f);
                var backImage = back.GetComponent<UnityEngine.UI.Image>();
                backImage.color = new UnityEngine.Color(0f, 0f, 0f, 0.72f);
                // Every element has raycasts off, so the overlay never takes clicks.
                backImage.raycastTarget = false;

                var title = new UnityEngine.GameObject("LoadingText", typeof(UnityEngine.RectTransform),
                    typeof(UnityEngine.UI.Text), typeof(UnityEngine.UI.Outline));
                title.transform.SetParent(root.transform, false);
                var titleRect = title.GetComponent<UnityEngine.RectTransform>();
                titleRect.anchorMin = titleRect.anchorMax = titleRect.pivot =
                    new UnityEngine.Vector2(0.5f, 0.5f);
                titleRect.anchoredPosition = new UnityEngine.Vector2(0f, 15f);
                titleRect.sizeDelta = new UnityEngine.Vector2(980f, 90f);
                var titleText = title.GetComponent<UnityEngine.UI.Text>();
                titleText.font = source.font;
                titleText.fontStyle = source.fontStyle;
                titleText.fontSize = 56;
                titleText.alignment = UnityEngine.TextAnchor.MiddleCenter;
                titleText.color = UnityEngine.Color.white;
                // Rich text is on so any markup that SetTextColor adds to the title is rendered.
                titleText.supportRichText = true;
                titleText.raycastTarget = false;
                titleText.text = Global.SetTextColor("Open Cities", Global.HIGHLIGHT) + " Loading...";
                var titleOutline = title.GetComponent<UnityEngine.UI.Outline>();
                titleOutline.effectColor = new UnityEngine.Color(0f, 0f, 0f, 1f);
                titleOutline.effectDistance = new UnityEngine.Vector2(2f, -2f);
                titleOutline.useGraphicAlpha = true;

                var text = new UnityEngine.GameObject("PhaseText", typeof(UnityEngine.RectTransform),
                    typeof(UnityEngine.UI.Text), typeof(UnityEngine.UI.Outline));
                text.transform.SetParent(root.transform, false);
                var textRect = text.GetComponent<UnityEngine.RectTransform>();
                textRect.anchorMin = textRect.anchorMax = textRect.pivot =
                    new UnityEngine.Vector2(0.5f, 0.5f);
                textRect.anchoredPosition = new UnityEngine.Vector2(0f, -50f);
                textRect.sizeDelta = new UnityEngine.Vector2(950f, 50f);
                phaseText = text.GetComponent<UnityEngine.UI.Text>();
                phaseText.font = source.font;
                phaseText.fontStyle = source.fontStyle;
                phaseText.fontSize = 25;
                phaseText.alignment = UnityEngine.TextAnchor.MiddleCenter;
                phaseText.color = UnityEngine.Color.white;
                phaseText.raycastTarget = false;
                var outline = text.GetComponent<UnityEngine.UI.Outline>();
                outline.effectColor = new UnityEngine.Color(0f, 0f, 0f, 1f);
                outline.effectDistance = new UnityEngine.Vector2(1f, -1f);

                var track = new UnityEngine.GameObject("ProgressTrack", typeof(UnityEngine.RectTransform),
                    typeof(UnityEngine.UI.Image));
                track.transform.SetParent(root.transform, false);
                var rect = track.GetComponent<UnityEngine.RectTransform>();
                rect.anchorMin = rect.anchorMax = rect.pivot = new UnityEngine.Vector2(0.5f, 0.5f);
                rect.anchoredPosition = new UnityEngine.Vector2(0f, -105f);
                rect.sizeDelta = new UnityEngine.Vector2(730f, 6f);
                var trackImage = track.GetComponent<UnityEngine.UI.Image>();
                trackImage.color = new UnityEngine.Color(0.25f, 0.23f, 0.19f, 1f);
                trackImage.raycastTarget = false;
                var progress = new UnityEngine.GameObject("ProgressFill", typeof(UnityEngine.RectTransform),
                    typeof(UnityEngine.UI.Image));
                progress.transform.SetParent(track.transform, false);
                // The fill runs from the left edge of the track to anchorMax.x. With zero offsets,
                // progress 0.5 gives 365 of the track's 730 units.
                fill = progress.GetComponent<UnityEngine.RectTransform>();
                fill.anchorMin = new UnityEngine.Vector2(0f, 0f);
                fill.anchorMax = new UnityEngine.Vector2(0f, 1f);
                fill.offsetMin = fill.offsetMax = UnityEngine.Vector2.zero;
                var fillImage = progress.GetComponent<UnityEngine.UI.Image>();
                fillImage.color = new UnityEngine.Color(0.78f, 0.6f, 0.31f, 1f);
                fillImage.raycastTarget = false;
                SetPhase("Preparing the world...", 0f);
                // Forces layout now so the first frame already shows the overlay.
                UnityEngine.Canvas.ForceUpdateCanvases();
            }
            catch { Hide(); throw; }
        }

        /// <summary>
        /// Progress is clamped to the range 0 to 1. Text is assigned only when it changes, and
        /// Unity's null checks make calls after Hide do nothing.
        /// </summary>
        internal void SetPhase(string phase, float progress)
        {
            if (phaseText && phaseText.text != phase) phaseText.text = phase;
            if (fill) fill.anchorMax = new UnityEngine.Vector2(
                UnityEngine.Mathf.Clamp01(progress), 1f);
        }

        internal void Hide()
        {
            if (!root) return;
            // Destroy takes effect only at the end of the frame, so the root is deactivated first
            // to hide it at once. Setting root to null makes repeat calls return early.
            root.SetActive(false);
            UnityEngine.Object.Destroy(root);
            root = null;
        }
    }
}
