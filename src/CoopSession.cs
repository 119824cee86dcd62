/*
 * Exchanges one joined world between host and guests over Photon events. A guest in the city scene
 * sends Request with Version and a fresh nonce every RequestInterval seconds until it accepts or
 * refuses a snapshot. The host stores requests per sender and, once its world is ready and saving
 * is allowed, sends each requester the same cached JSON in chunks. The guest puts the chunks back
 * together, checks them in Accept, applies them in PrepareGuest and then reports WorldReady with
 * the epoch. That report makes the host release the item records CoopItemSync held for that peer,
 * which its Harmony prefix had taken out of native item sync.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace OpenCierzo
{
    // Two-player co-op: the host owns and saves the joined world; a guest asks for it, receives it
    // as a CoopSnapshot in CoopTransfer chunks and builds the same world with the host's network
    // IDs. The gate is one gate for both: the host decides and tells the guests. Messages go
    // through the game's network layer, to the master client or to one player.
    internal sealed class CoopSession : IDisposable
    {
        /// <summary>
        /// The host answers only a Request whose first field equals this string, so a guest on
        /// another version never gets a snapshot.
        /// </summary>
        internal const string Version = "1.2.0";
        /// <summary>
        /// Event codes that Receive dispatches on; every payload is an object array.
        /// </summary>
        const byte Request = 171, Chunk = 172, WorldReady = 173, Gate = 174, Toggling = 175;
        // A guest without an answer asks again after this many seconds.
        const float RequestInterval = 5f;
        readonly Plugin plugin;
        readonly CoopTransfer transfer = new CoopTransfer();
        readonly HashSet<int> readyPeers = new HashSet<int>();
        /// <summary>
        /// Latest nonce per requesting player; a repeated request overwrites the older one, so each
        /// player gets one answer per Tick.
        /// </summary>
        readonly Dictionary<int, string> requests = new Dictionary<int, string>();
        CoopSnapshot snapshot;
        /// <summary>
        /// epoch names the host's current world and must come back in WorldReady; text caches its
        /// JSON; a non-null refused stops the guest from asking again until Reset.
        /// </summary>
        string nonce, epoch, text, refused;
        float nextRequest;
        bool reported;

        /// <summary>
        /// Dispose must run to unsubscribe, or Receive keeps being called.
        /// </summary>
        internal CoopSession(Plugin plugin) { this.plugin = plugin; PhotonNetwork.OnEventCall += Receive; }

        internal static bool Supported { get { return SplitScreenManager.Instance && SplitScreenManager.Instance.LocalPlayerCount >= 1 && SplitScreenManager.Instance.LocalPlayerCount <= 2; } }
        /// <summary>
        /// True when not in a room, so offline play takes the host path.
        /// </summary>
        internal static bool Authority { get { return !PhotonNetwork.inRoom || PhotonNetwork.isMasterClient; } }
        internal static bool Guest { get { return PhotonNetwork.inRoom && !PhotonNetwork.isMasterClient; } }
        internal bool SnapshotReady { get { return Authority || snapshot != null; } }

        internal void Tick()
        {
            if (!PhotonNetwork.inRoom) return;
            if (Guest)
            {
                if (snapshot == null && refused == null && SceneManagerHelper.ActiveSceneName == Plugin.City && Time.realtimeSinceStartup >= nextRequest)
                {
                    // Each request gets a new nonce and an empty transfer; the nonce goes to
                    // transfer.Add with every chunk.
                    nonce = Guid.NewGuid().ToString("N"); transfer.Clear();
                    nextRequest = Time.realtimeSinceStartup + RequestInterval;
                    ToMaster(Request, Version, nonce);
                }
                // Sent once per snapshot, after the local world is ready.
                if (snapshot != null && !reported && plugin.WorldReady) { reported = true; ToMaster(WorldReady, snapshot.epoch); }
                return;
            }
            // The host answers once its world is ready and saving is allowed; every answer of this
            // world is the same text.
            if (requests.Count == 0 || !plugin.WorldReady || !WorldPersistence.AllowSave()) return;
            if (text == null)
            {
                // The JSON is built once and reused for every later request until Reset clears
                // text and epoch.
                epoch = epoch ?? Guid.NewGuid().ToString("N");
                text = JsonUtility.ToJson(CoopSnapshot.Capture(epoch, plugin.NetworkMap));
            }
            // Ceiling division: a text two and a half chunks long gives count 3, and the last
            // substring holds the remaining half chunk.
            int count = (text.Length + CoopTransfer.ChunkChars - 1) / CoopTransfer.ChunkChars;
            foreach (var request in requests)
                for (int i = 0; i < count; i++)
                    ToPlayer(request.Key, Chunk, request.Value, epoch, i, count, text.Substring(i * CoopTransfer.ChunkChars, Math.Min(CoopTransfer.ChunkChars, text.Length - i * CoopTransfer.ChunkChars)));
            // Each request is answered once; a guest that is still missing the world asks again
            // after the interval.
            requests.Clear();
        }

        void Receive(byte code, object content, int sender)
        {
            try
            {
                var data = content as object[];
                if (data == null) return;
                // A guest takes chunks and gate states only from the master client.
                if (Guest && sender == PhotonNetwork.masterClient.ID)
                {
                    if (code == Chunk) Accept(transfer.Add(nonce, (string)data[0], (string)data[1], (int)data[2], (int)data[3], (string)data[4]));
                    else if (code == Gate) plugin.SetGateState((bool)data[0]);
                }
                else if (Authority)
                {
                    if (code == Request && (string)data[0] == Version) requests[sender] = (string)data[1];
                    else if (code == WorldReady && (string)data[0] == epoch && readyPeers.Add(sender)) { CoopItemSync.Release(sender); ToPlayer(sender, Gate, plugin.GateIsOpen); }
                    else if (code == Toggling) ToggleFor(sender, (string)data[0]);
                }
            }
            catch (Exception e) { plugin.Fail("Co-op world exchange failed. Reconnect before continuing.", e); }
        }

        void Accept(string json)
        {
            if (json == null) return;
            var received = JsonUtility.FromJson<CoopSnapshot>(json);
            // An InvalidOperationException from Map or Native counts as a refusal; it stops
            // further requests instead of failing the session.
            try { received.Map(); received.Native(); }
            catch (InvalidOperationException e) { refused = e.Message; plugin.SetStatus("The host's Open Cierzo world was refused: " + e.Message + " Both players need version " + Version + "."); return; }
            snapshot = received;
        }

        // Only that guest's own living character near the gate may move it.
        void ToggleFor(int sender, string uid)
        {
            var user = CharacterManager.Instance ? CharacterManager.Instance.GetCharacter(uid) : null;
            var view = user ? user.GetComponent<PhotonView>() : null;
            // ownerId must equal the sender, so a guest cannot move the gate through someone
            // else's character.
            if (!user || !view || view.ownerId != sender || !user.Alive || !plugin.NearGate(user)) return;
            plugin.ToggleGate();
            ToOthers(Gate, plugin.GateIsOpen);
        }

        internal void PrepareGuest()
        {
            // On a guest this needs a received snapshot, so call it only once SnapshotReady is
            // true.
            if (Authority) return;
            WorldPersistence.AcceptCoop(snapshot.Native());
            plugin.SetNetworkMap(snapshot.Map());
        }

        internal void Toggle(Character user)
        {
            // A guest only asks; the host checks ownership, life and distance in ToggleFor.
            if (!Authority) { ToMaster(Toggling, (string)user.UID); return; }
            plugin.ToggleGate();
            if (PhotonNetwork.inRoom) ToOthers(Gate, plugin.GateIsOpen);
        }

        internal bool PeerReady(int id) { return !PhotonNetwork.inRoom || id == PhotonNetwork.player.ID || readyPeers.Contains(id); }

        static void ToMaster(byte code, params object[] data) { PhotonNetwork.RaiseEvent(code, data, true, new RaiseEventOptions { Receivers = ReceiverGroup.MasterClient }); }
        static void ToPlayer(int id, byte code, params object[] data) { PhotonNetwork.RaiseEvent(code, data, true, new RaiseEventOptions { TargetActors = new[] { id } }); }
        static void ToOthers(byte code, params object[] data) { PhotonNetwork.RaiseEvent(code, data, true, new RaiseEventOptions { Receivers = ReceiverGroup.Others }); }

        internal void Reset()
        {
            // nextRequest 0 makes a guest ask again on its next Tick.
            transfer.Clear(); snapshot = null; nonce = epoch = text = refused = null; nextRequest = 0f; reported = false;
            readyPeers.Clear(); requests.Clear(); CoopItemSync.Reset();
        }

        public void Dispose() { PhotonNetwork.OnEventCall -= Receive; }
    }

    // The host-side twin of CoopInboundSync: while a peer has not reported its joined world ready,
    // the host's item sync to it holds back the records of items the joined world defers, and
    // sends them once that peer is ready.
    internal static class CoopItemSync
    {
        /// <summary>
        /// Withheld sync records per peer ID, in the order they were filtered.
        /// </summary>
        static readonly Dictionary<int, List<CoopItemQueue.Entry>> held = new Dictionary<int, List<CoopItemQueue.Entry>>();
        static MethodInfo send;
        /// <summary>
        /// Set during Release so the replayed calls pass Filter unchanged.
        /// </summary>
        static bool releasing;

        internal static void Install(Harmony h)
        {
            send = AccessTools.Method(typeof(ItemManager), "SendItemSyncToPlayer", new[] { typeof(int), typeof(string), typeof(ItemManager.ItemSyncType), typeof(string) });
            if (send == null || send.GetMethodBody() == null) throw new MissingMethodException("Native item send synchronization");
            h.Patch(send, prefix: new HarmonyMethod(typeof(CoopItemSync).GetMethod(nameof(Filter), BindingFlags.Static | BindingFlags.NonPublic)));
        }

        /// <summary>
        /// Acts only on the host in the city, while the plugin is armed and the target peer has not
        /// reported ready.
        /// </summary>
        static void Filter(int __0, ref string __1, ItemManager.ItemSyncType __2, string __3)
        {
            if (releasing || string.IsNullOrEmpty(__1) || !Plugin.Armed || !CoopSession.Authority || SceneManagerHelper.ActiveSceneName != Plugin.City || Plugin.Instance.CoopPeerReady(__0)) return;
            var sent = new List<string>(); var kept = new List<string>();
            // Rows are split on '~' and fields on '|'; a row with fewer than five fields,
            // including the empty tail after a trailing '~', is always sent.
            foreach (string row in __1.Split('~'))
            {
                var record = row.Split('|');
                var item = record.Length < 5 ? null : ItemManager.Instance.GetItem(Item.GetItemUIDFromSyncInfo(record));
                if (item && Plugin.Instance.DeferCoopItem(item)) kept.Add(row); else sent.Add(row);
            }
            // With nothing deferred, the original data goes out untouched.
            if (kept.Count == 0) return;
            List<CoopItemQueue.Entry> list;
            if (!held.TryGetValue(__0, out list)) held.Add(__0, list = new List<CoopItemQueue.Entry>());
            // For "A~B~C~" with B deferred, this holds "B~" and the data becomes "A~C~".
            list.Add(new CoopItemQueue.Entry { Data = string.Join("~", kept.ToArray()) + "~", Kind = (int)__2, Owner = __3 });
            __1 = string.Join("~", sent.ToArray());
        }

        internal static void Release(int peer)
        {
            List<CoopItemQueue.Entry> list;
            if (!held.TryGetValue(peer, out list)) return;
            // Removed before replaying, so a peer's records are sent once.
            held.Remove(peer);
            releasing = true;
            try { foreach (var e in list) send.Invoke(ItemManager.Instance, new object[] { peer, e.Data, (ItemManager.ItemSyncType)e.Kind, e.Owner }); }
            finally { releasing = false; }
        }

        internal static void Reset() { held.Clear(); }
    }
}
