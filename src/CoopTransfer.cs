/*
 * Defers co-op item sync for guests until the world is ready, moves a world snapshot between
 * peers, and orders the steps of leaving a session. A Harmony prefix in CoopInboundSync passes
 * incoming item sync text through CoopItemQueue, which holds back rows nested under actors or
 * under rows it already holds; Release later replays them through the same native method.
 * CoopSnapshot converts the native environment save and a network view map to serializable rows
 * and back, with CoopRow and CoopActor converting single records. CoopTransfer rebuilds a snapshot
 * string from numbered fragments, and SessionExit orders pause, unload release and rebuild across
 * a scene change.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using UnityEngine;

namespace OpenCierzo
{
    internal sealed class CoopItemQueue
    {
        /// <summary>
        /// Known actor UIDs; any UID starting with "OCGuard_" also counts as an actor without being
        /// listed.
        /// </summary>
        private readonly HashSet<string> actors;
        private readonly Dictionary<string, Entry> pending = new Dictionary<string, Entry>();

        internal CoopItemQueue(IEnumerable<string> ids) { actors = new HashSet<string>(ids); }
        internal int Count { get { return pending.Count; } }
        internal void Clear() { pending.Clear(); }

        private bool Actor(string uid)
        {
            return uid.StartsWith("OCGuard_", StringComparison.Ordinal) || actors.Contains(uid);
        }
        /// <summary>
        /// The first character of the hierarchy is skipped, and the text up to the first ';' is the
        /// parent UID. A row waits when that parent is an actor, an actor's Pouch_ or Stash_
        /// container, a held row, or the "_Content" holder of a held row: "Bag7_Content" drops its
        /// 8-character suffix and checks "Bag7". Strings shorter than 2 characters never wait.
        /// </summary>
        private bool Deferred(string hierarchy)
        {
            if (string.IsNullOrEmpty(hierarchy) || hierarchy.Length < 2) return false;
            string parent = hierarchy.Substring(1).Split(';')[0];
            if (Actor(parent)) return true;
            foreach (string prefix in new[] { "Pouch_", "Stash_" })
                if (parent.StartsWith(prefix, StringComparison.Ordinal) && Actor(parent.Substring(prefix.Length))) return true;
            if (pending.ContainsKey(parent)) return true;
            return parent.EndsWith("_Content", StringComparison.Ordinal) &&
                   pending.ContainsKey(parent.Substring(0, parent.Length - 8));
        }
        /// <summary>
        /// Returns the text without its waiting rows and stores each waiting row under the key that
        /// uid extracts from its '|' fields. DELETE keys leave the queue first, so a deleted item
        /// is not replayed.
        /// </summary>
        internal string Filter(string text, int kind, string owner, Func<string[], string> uid)
        {
            if (string.IsNullOrEmpty(text)) return text;
            var finished = new List<string>();
            var fields = text.Split('~');
            foreach (string row in fields)
                if (row.StartsWith("DELETE", StringComparison.Ordinal))
                    foreach (string key in row.Substring(6).Split(';')) pending.Remove(key);

            // Several passes are needed because holding a row can make a child that came earlier
            // in the text wait. Releasing a row (Remove returning true) can also free its
            // children. Passes stop when one changes nothing, or after 32. A new key sets
            // progress, but storing an existing key again does not.
            bool progress = true;
            for (int step = 0; progress && step < 32; step++)
            {
                progress = false;
                foreach (string row in fields)
                {
                    if (string.IsNullOrEmpty(row) || row == "DONE" || row.StartsWith("DELETE", StringComparison.Ordinal)) continue;
                    var record = row.Split('|');
                    // Rows with fewer than 5 fields have no hierarchy field and pass through.
                    if (record.Length < 5) continue;
                    string key = uid(record);
                    if (!Deferred(record[4])) { progress |= pending.Remove(key); continue; }
                    if (string.IsNullOrEmpty(key)) throw new InvalidOperationException("Missing co-op item identity.");
                    if (!pending.ContainsKey(key)) progress = true;
                    // The trailing '~' lets the stored row replay as a complete one-record sync
                    // string; a later row with the same key replaces it.
                    pending[key] = new Entry { Data = row + "~", Kind = kind, Owner = owner };
                    if (pending.Count > 8192) throw new InvalidOperationException("Too many deferred co-op inventory records.");
                }
            }
            // Rebuilds the output in its original order from rows that do not wait after the
            // passes. Empty, DONE and DELETE rows are kept unchanged.
            foreach (string row in fields)
            {
                if (string.IsNullOrEmpty(row) || row == "DONE" || row.StartsWith("DELETE", StringComparison.Ordinal)) { finished.Add(row); continue; }
                var r = row.Split('|');
                if (r.Length < 5 || !Deferred(r[4])) finished.Add(row);
            }
            return string.Join("~", finished.ToArray());
        }
        /// <summary>
        /// Empties the queue so that each held entry is replayed once.
        /// </summary>
        internal Entry[] Drain()
        {
            var result = pending.Values.ToArray();
            pending.Clear();
            return result;
        }
        internal sealed class Entry { internal string Data; internal int Kind; internal string Owner; }
    }

    internal static class CoopInboundSync
    {
        /// <summary>
        /// Once ready is set, incoming sync passes through untouched until Reset.
        /// </summary>
        private static bool ready;
        /// <summary>
        /// True while Release calls the patched method, so the prefix skips its own replays.
        /// </summary>
        private static bool replaying;
        private static System.Reflection.MethodInfo receive;
        private static readonly CoopItemQueue queue = new CoopItemQueue(KnownBuild.ActorIDs);

        internal static void Install(HarmonyLib.Harmony h)
        {
            // Release invokes this same MethodInfo to replay the held rows.
            receive = HarmonyLib.AccessTools.Method(typeof(ItemManager), "OnReceiveItemSync", new[] { typeof(string), typeof(ItemManager.ItemSyncType), typeof(string) });
            if (receive == null) throw new MissingMethodException("Native item receive synchronization");
            h.Patch(receive, prefix: new HarmonyLib.HarmonyMethod(typeof(CoopInboundSync).GetMethod("Filter", System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic)));
        }
        /// <summary>
        /// The prefix returns void, so the native method still runs with the rewritten first
        /// argument. On any error the session is failed and the whole message becomes an empty
        /// string.
        /// </summary>
        private static void Filter(ref string __0, ItemManager.ItemSyncType __1, string __2)
        {
            if (ready || replaying || !CoopSession.Guest || SceneManagerHelper.ActiveSceneName != "CierzoNewTerrain") return;
            try { __0 = queue.Filter(__0, (int)__1, __2, Item.GetItemUIDFromSyncInfo); }
            catch (Exception ex) { Plugin.Instance.Fail("Co-op inventory setup failed. Reconnect before continuing.", ex); __0 = string.Empty; }
        }
        internal static void Release()
        {
            // Setting both flags before the loop lets every replayed row and any later message
            // through. The finally block clears replaying even if an invocation throws.
            ready = true; replaying = true;
            try { foreach (var e in queue.Drain()) receive.Invoke(ItemManager.Instance, new object[] { e.Data, (ItemManager.ItemSyncType)e.Kind, e.Owner }); }
            finally { replaying = false; }
        }
        /// <summary>
        /// Drops the held rows and turns filtering back on for a new session.
        /// </summary>
        internal static void Reset() { queue.Clear(); ready = replaying = false; }
    }

    [Serializable] internal sealed class CoopRow
    {
        /// <summary>
        /// number records whether Identifier was an int, so Native can restore the same key type
        /// from its string form.
        /// </summary>
        public string id; public string data; public bool number;
        internal static CoopRow From(BasicSaveData r) { return new CoopRow { id = r.Identifier.ToString(), data = r.SyncData, number = r.Identifier is int }; }
        internal BasicSaveData Native() { return new BasicSaveData(number ? int.Parse(id, CultureInfo.InvariantCulture) : (object)id, data); }
    }
    [Serializable] internal sealed class CoopActor
    {
        public string uid; public bool fresh; public bool active;
        public CharacterVisualData visual;
        public Vector3 position; public Vector3 forward;
        public float health; public float encounter;
        public int mana; public int money;
        public CoopRow[] statuses;
        internal static CoopActor From(CharacterSaveData r)
        {
            return new CoopActor { uid = r.UID, fresh = r.NewSave, active = r.IsAiActive,
                visual = r.VisualData,
                position = r.Position, forward = r.Forward, health = r.Health, encounter = r.EncounterTime,
                mana = r.ManaPoint, money = r.Money,
                statuses = (r.StatusList ?? new List<BasicSaveData>()).Select(CoopRow.From).ToArray() };
        }
        internal CharacterSaveData Native()
        {
            // Rejects an empty UID and a NaN or infinite health, position or forward before
            // building the native record. A null status array becomes an empty list.
            if (string.IsNullOrEmpty(uid) || float.IsNaN(health) || float.IsInfinity(health) || !Finite(position) || !Finite(forward)) throw new InvalidOperationException("Invalid co-op actor state.");
            return new CharacterSaveData { UID = uid, NewSave = fresh, IsAiActive = active, VisualData = visual,
                Position = position, Forward = forward, Health = health, EncounterTime = encounter,
                ManaPoint = mana, Money = money, StatusList = (statuses ?? new CoopRow[0]).Select(r => r.Native()).ToList() };
        }
        private static bool Finite(Vector3 v) { return !float.IsNaN(v.x) && !float.IsInfinity(v.x) && !float.IsNaN(v.y) && !float.IsInfinity(v.y) && !float.IsNaN(v.z) && !float.IsInfinity(v.z); }
    }
    [Serializable] internal sealed class CoopSnapshot
    {
        public string version; public string epoch;
        public string[] viewKeys; public int[] viewIDs;
        public CoopRow[] items; public CoopActor[] actors;
        public CoopRow[] activators; public CoopRow[] drops; public string[] souls;
        internal static CoopSnapshot Capture(string epoch, Dictionary<string, int> map)
        {
            var env = new EnvironmentSave(); env.PrepareSave();
            // Ordinal sorting gives a fixed order; viewIDs[i] is the ID for viewKeys[i].
            var keys = map.Keys.OrderBy(k => k, StringComparer.Ordinal).ToArray();
            return new CoopSnapshot { version = CoopSession.Version, epoch = epoch, viewKeys = keys,
                viewIDs = keys.Select(k => map[k]).ToArray(),
                items = env.ItemList.Select(CoopRow.From).ToArray(),
                actors = env.CharList.Select(CoopActor.From).ToArray(),
                activators = env.InteractionActivatorList.Select(CoopRow.From).ToArray(),
                drops = env.DropTablesList.Select(CoopRow.From).ToArray(),
                souls = (env.UsedSoulSpots ?? new List<string>()).ToArray() };
        }
        /// <summary>
        /// Validates the snapshot and rebuilds the key-to-ID map. It throws on a version mismatch,
        /// a missing array, unequal lengths or more than 1000 keys. Every key must be non-empty and
        /// unique, and every ID unique and within 1 to MAX_VIEW_IDS minus 1.
        /// </summary>
        internal Dictionary<string, int> Map()
        {
            if (version != CoopSession.Version || string.IsNullOrEmpty(epoch) || viewKeys == null || viewIDs == null || viewKeys.Length != viewIDs.Length || viewKeys.Length > 1000 || items == null || actors == null || activators == null || drops == null)
                throw new InvalidOperationException("Invalid or incompatible co-op snapshot.");
            var map = new Dictionary<string, int>();
            var ids = new HashSet<int>();
            for (int i = 0; i < viewKeys.Length; i++)
            {
                if (string.IsNullOrEmpty(viewKeys[i]) || map.ContainsKey(viewKeys[i]) || viewIDs[i] < 1 || viewIDs[i] >= PhotonNetwork.MAX_VIEW_IDS || !ids.Add(viewIDs[i])) throw new InvalidOperationException("Conflicting co-op network identities.");
                map.Add(viewKeys[i], viewIDs[i]);
            }
            return map;
        }
        /// <summary>
        /// Reads the item, actor, activator and drop arrays with no null check, and Map is what
        /// rejects nulls; a null souls array becomes an empty list.
        /// </summary>
        internal EnvironmentSave Native()
        {
            return new EnvironmentSave { AreaName = "CierzoNewTerrain",
                ItemList = items.Select(r => r.Native()).ToList(),
                CharList = actors.Select(r => r.Native()).ToList(),
                InteractionActivatorList = activators.Select(r => r.Native()).ToList(),
                DropTablesList = drops.Select(r => r.Native()).ToList(),
                UsedSoulSpots = new List<string>(souls ?? new string[0]) };
        }
    }
    internal sealed class CoopTransfer
    {
        /// <summary>
        /// 384 chunks of 24000 could total 9,216,000 characters, so the 8,388,608 cap can apply
        /// before the chunk limit does.
        /// </summary>
        internal const int ChunkChars = 24000, MaxChunks = 384, MaxChars = 8388608;
        private string request, world; private string[] parts; private int received, chars;
        internal void Clear() { request = world = null; parts = null; received = chars = 0; }
        /// <summary>
        /// Returns null until every fragment of the set has arrived, then the fragments joined in
        /// index order. A nonce other than expected is ignored. The first accepted fragment fixes
        /// nonce, epoch and count, and a later disagreement throws. For example, with count 3,
        /// fragments arriving as indexes 2, 0, 1 return null, null, then the joined text.
        /// </summary>
        internal string Add(string expected, string nonce, string epoch, int index, int count, string value)
        {
            if (nonce != expected) return null;
            if (string.IsNullOrEmpty(epoch) || count < 1 || count > MaxChunks || index < 0 || index >= count || value == null || value.Length > ChunkChars)
                throw new InvalidOperationException("Invalid co-op snapshot fragment.");
            if (parts == null) { request = nonce; world = epoch; parts = new string[count]; }
            if (request != nonce || world != epoch || parts.Length != count) throw new InvalidOperationException("Co-op world changed during setup; reconnect.");
            // An identical repeat is ignored and not counted; a different value for a filled index
            // throws.
            if (parts[index] != null) { if (parts[index] != value) throw new InvalidOperationException("Conflicting co-op fragment."); return null; }
            if (chars + value.Length > MaxChars) throw new InvalidOperationException("Co-op snapshot exceeds the transfer limit.");
            parts[index] = value; chars += value.Length;
            // Fragments stay stored after the join, so Clear must run before another transfer.
            if (++received != count) return null;
            var b = new System.Text.StringBuilder(chars);
            foreach (string p in parts) b.Append(p);
            return b.ToString();
        }
    }
    /// <summary>
    /// RequestMenu pauses only once. BeforeUnload calls release once per unload, and only while an
    /// area change or a menu request is pending. Arrived rebuilds after an unload; at the main menu
    /// it resets the fault and clears the menu request, which otherwise stays pending.
    /// </summary>
    internal sealed class SessionExit
    {
        internal bool MenuPending { get; private set; }
        internal bool Unloading { get; private set; }
        internal void RequestMenu(Action pause) { if (MenuPending) return; MenuPending = true; pause(); }
        internal void BeforeUnload(bool areaPending, Action release)
        {
            if (Unloading || (!areaPending && !MenuPending)) return;
            Unloading = true; release();
        }
        internal void Arrived(bool mainMenu, Action rebuild, Action resetFault)
        {
            if (Unloading) { rebuild(); Unloading = false; }
            if (MenuPending) { if (mainMenu) { resetFault(); MenuPending = false; } }
        }
    }
}
