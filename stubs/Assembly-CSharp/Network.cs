// Stand-in for the network layer the game ships inside Assembly-CSharp (global PhotonNetwork,
// PhotonView, the non-public NetworkingPeer). Offline unless the host or a test opens a room;
// events between peers in this process are delivered by the frame loop. The other peer is played
// by the caller through SendFromRemote and Outbox.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public enum ReceiverGroup { Others, All, MasterClient }
public class RaiseEventOptions { public int[] TargetActors; public ReceiverGroup Receivers; }
public class PhotonPlayer { public int ID; public bool IsMasterClient => PhotonNetwork.masterClient != null && PhotonNetwork.masterClient.ID == ID; }
public delegate void EventCallback(byte eventCode, object content, int senderId);

/// <summary>An event one peer raised: its code, content and the actors it was addressed to (empty for everyone else).</summary>
public sealed class NetworkEvent { public byte Code; public object Content; public int Sender; public int[] Targets; public ReceiverGroup Receivers; }

public static class PhotonNetwork
{
    public const int MAX_VIEW_IDS = 1000;
    static readonly List<NetworkEvent> inbox = new List<NetworkEvent>();
    public static readonly List<NetworkEvent> Outbox = new List<NetworkEvent>();
    public static bool offlineMode { get; set; } = true;
    public static bool inRoom { get; private set; }
    public static PhotonPlayer player { get; private set; } = new PhotonPlayer { ID = 1 };
    public static PhotonPlayer masterClient { get; private set; } = player;
    public static PhotonPlayer[] playerList { get; private set; } = { player };
    public static bool isMasterClient => !inRoom || masterClient.ID == player.ID;
    public static event EventCallback OnEventCall;
    internal static readonly NetworkingPeer networkingPeer = new NetworkingPeer();

    static PhotonNetwork() { Engine.FrameEnd += Deliver; }

    /// <summary>Joins this process to a room: its own actor number, the master client's, and the others'.</summary>
    public static void EnterRoom(int localId, int masterId, params int[] others)
    {
        offlineMode = false; inRoom = true; player = new PhotonPlayer { ID = localId };
        playerList = new[] { localId, masterId }.Concat(others).Distinct().Select(id => id == localId ? player : new PhotonPlayer { ID = id }).ToArray();
        masterClient = playerList.First(p => p.ID == masterId);
    }
    public static void LeaveRoom() { inRoom = false; offlineMode = true; player = masterClient = new PhotonPlayer { ID = 1 }; playerList = new[] { player }; inbox.Clear(); Outbox.Clear(); }
    [MethodImpl(MethodImplOptions.NoInlining)] public static bool CreateRoom(string name) { EnterRoom(1, 1); return true; }
    [MethodImpl(MethodImplOptions.NoInlining)] public static bool JoinRoom(string name) { EnterRoom(2, 1); return true; }
    [MethodImpl(MethodImplOptions.NoInlining)] public static bool JoinRandomRoom() => JoinRoom(null);
    [MethodImpl(MethodImplOptions.NoInlining)] public static bool JoinOrCreateRoom(string name) => CreateRoom(name);
    [MethodImpl(MethodImplOptions.NoInlining)] public static bool ReJoinRoom(string name) => JoinRoom(name);
    [MethodImpl(MethodImplOptions.NoInlining)] public static bool ReconnectAndRejoin() => JoinRoom(null);

    /// <summary>Sends an event to the other peers; it leaves through <see cref="Outbox"/>.</summary>
    public static bool RaiseEvent(byte eventCode, object content, bool sendReliable, RaiseEventOptions options)
    {
        if (!inRoom) return false;
        Outbox.Add(new NetworkEvent { Code = eventCode, Content = content, Sender = player.ID, Targets = options?.TargetActors ?? new int[0], Receivers = options?.Receivers ?? ReceiverGroup.Others });
        return true;
    }
    /// <summary>The other peer's side: an event it sends reaches this peer at the end of the frame.</summary>
    public static void SendFromRemote(int senderId, byte eventCode, object content) => inbox.Add(new NetworkEvent { Code = eventCode, Content = content, Sender = senderId, Targets = new[] { player.ID } });
    static void Deliver()
    {
        var due = inbox.ToArray(); inbox.Clear();
        foreach (var e in due) if (inRoom) OnEventCall?.Invoke(e.Code, e.Content, e.Sender);
    }
}

public partial class PhotonView : MonoBehaviour
{
    [SerializeField] int m_viewID;
    public int viewID { get => m_viewID; set { if (m_viewID == value) return; PhotonNetwork.networkingPeer.Unregister(this); m_viewID = value; if (value > 0 && isActiveAndEnabled) PhotonNetwork.networkingPeer.RegisterPhotonView(this); } }
    /// <summary>The actor number of the player who owns the view.</summary>
    public int ownerId = 1;
    void Awake() { if (m_viewID > 0) PhotonNetwork.networkingPeer.RegisterPhotonView(this); }
    void OnDestroy() { PhotonNetwork.networkingPeer.Unregister(this); }
    public static PhotonView Find(int id) => PhotonNetwork.networkingPeer.Get(id);
}

internal sealed class NetworkingPeer
{
    readonly Dictionary<int, PhotonView> views = new Dictionary<int, PhotonView>();
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RegisterPhotonView(PhotonView view)
    {
        if (view.viewID <= 0) return;
        if (views.TryGetValue(view.viewID, out var other) && other && other != view) { Debug.LogError("PhotonView ID duplicate found: " + view.viewID); return; }
        views[view.viewID] = view;
    }
    internal void Unregister(PhotonView view) { if (views.TryGetValue(view.viewID, out var v) && v == view) views.Remove(view.viewID); }
    internal PhotonView Get(int id) => views.TryGetValue(id, out var v) && v ? v : null;
}

namespace uNature.Core.FoliageClasses
{
    public class FoliageGrassMap
    {
        public Texture2D map;
        public Color32[] mapPixels;
        public int mapWidth;
        public FoliageManagerInstance owner;
        public FoliageGrassMap(Texture2D map, Color32[] pixels, FoliageManagerInstance owner) { this.map = map; mapPixels = pixels; mapWidth = map ? map.width : 0; this.owner = owner; }
    }
    public class FoliageHeightMap { public Texture2D map; }
    public class FoliageWorldMaps { public FoliageHeightMap heightMapFast; }
    public partial class FoliageManagerInstance : MonoBehaviour
    {
        [SerializeField] Vector3 _pos;
        FoliageGrassMap _grassMap;
        FoliageWorldMaps _worldMaps;
        public FoliageCore_Chunk attachedTo;
        public Dictionary<int, Mesh> meshInstances = new Dictionary<int, Mesh>();
        public Vector3 pos => _pos;
        public FoliageGrassMap grassMap => _grassMap;
        /// <summary>Sets the authored maps, as the foliage asset load does.</summary>
        public void SetMaps(FoliageGrassMap grass, FoliageWorldMaps world) { _grassMap = grass; _worldMaps = world; }
    }
    public partial class FoliageCore_Chunk : MonoBehaviour
    {
        [SerializeField] Vector3 worldPosition;
        FoliageManagerInstance attachedFoliageInstance;
        bool foliageInstancedAttached;
    }
    public partial class FoliageCore_MainManager : MonoBehaviour { public static FoliageCore_MainManager instance; void Awake() { instance = this; } }
    public static class FoliageMeshManager
    {
        public static int Regenerations { get; private set; }
        public static bool DensitiesDirty { get; private set; }
        public static void RegenerateQueueInstances() { Regenerations++; }
        public static void MarkDensitiesDirty() { DensitiesDirty = true; }
    }
}
namespace uNature.Core.Utility
{
    public static class UNStandaloneUtility
    {
        /// <summary>The chunk and its neighbours, nine in all (missing ones are null); the cache is reused when large enough.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static uNature.Core.FoliageClasses.FoliageCore_Chunk[] GetFoliageChunksNeighbors(uNature.Core.FoliageClasses.FoliageCore_Chunk chunk, uNature.Core.FoliageClasses.FoliageCore_Chunk[] cache)
        {
            var result = cache != null && cache.Length >= 9 ? cache : new uNature.Core.FoliageClasses.FoliageCore_Chunk[9];
            result[4] = chunk; return result;
        }
    }
}
