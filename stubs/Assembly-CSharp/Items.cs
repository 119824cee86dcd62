// Stand-in for the game's assembly Assembly-CSharp: items, containers, drops and the item
// manager, with a plain XML save form for the item records.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Xml;
using UnityEngine;

public partial class Item : MonoBehaviour
{
    public enum SaveTypes { Savable, SaveData, NonSavable }
    [SerializeField] int m_itemID;
    [SerializeField] string m_uid;
    bool m_initialized, m_uidRegistered;
    public int ItemID { get => m_itemID; set => m_itemID = value; }
    public string UID { get => m_uid; set => m_uid = value; }
    public SaveTypes SaveType = SaveTypes.Savable;
    public bool NonSavable, ScenePersistent;
    public bool IsFirstSyncDone { get; private set; }
    public ItemVisual CurrentVisual => GetComponentInChildren<ItemVisual>(true);
    public Item ParentContainer { get { var p = transform.parent; return p ? p.GetComponentInParent<Item>() : null; } }
    public Character OwnerCharacter => GetComponentInParent<Character>();
    public bool IsInWorld => !transform.parent || !ParentContainer && !OwnerCharacter;
    public string HolderUID { get; private set; }
    public void SetHolderUID(UID uid) { HolderUID = uid; }
    void Awake() { if (string.IsNullOrEmpty(m_uid)) m_uid = global::UID.Generate(); }
    void Start() { ProcessInit(); }
    public void ProcessInit()
    {
        if (m_initialized) return;
        m_initialized = true;
        if (!string.IsNullOrEmpty(HolderUID)) m_uid = HolderUID;
        if (ItemManager.Instance) { ItemManager.Instance.Register(this); m_uidRegistered = true; }
        IsFirstSyncDone = true;
    }
    /// <summary>The item's save record: XML with its ID, hierarchy and position.</summary>
    public BasicSaveData ToSaveData()
    {
        var parent = ParentContainer; var owner = OwnerCharacter;
        string hierarchy = parent ? "1" + parent.UID + ";" : owner ? "2" + (string)owner.UID : "0";
        var p = transform.position;
        return new BasicSaveData(UID, "<Item><ID>" + ItemID + "</ID><Hierarchy>" + hierarchy + "</Hierarchy><Position>" +
            string.Format(CultureInfo.InvariantCulture, "({0}, {1}, {2})", p.x, p.y, p.z) + "</Position></Item>");
    }
    /// <summary>The item's sync row: ID, UID, position, owner and hierarchy.</summary>
    public string ToSyncInfo()
    {
        var record = ToSaveData().SyncData; var p = transform.position; var owner = OwnerCharacter;
        string hierarchy = System.Text.RegularExpressions.Regex.Match(record, "<Hierarchy>(.*)</Hierarchy>").Groups[1].Value;
        return ItemID + "|" + UID + "|" + string.Format(CultureInfo.InvariantCulture, "{0};{1};{2}", p.x, p.y, p.z) + "|" + (owner ? (string)owner.UID : "") + "|" + hierarchy;
    }
    /// <summary>Items below this height have fallen out of the world.</summary>
    public const float FallLimit = -100f;
    void Update() { if (IsInWorld && transform.position.y < FallLimit) OnFellOutOfWorld(); }
    [MethodImpl(MethodImplOptions.NoInlining)]
    void OnFellOutOfWorld() { Destroy(gameObject); }
    /// <summary>Moves the item into a container (a pick-up puts it in the character's pouch).</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ChangeParentContainer(ItemContainer container) { transform.SetParent(container ? container.transform : null, true); }
    /// <summary>The UID of an item sync row "ID|UID|...".</summary>
    public static string GetItemUIDFromSyncInfo(string[] info) => info.Length > 1 ? info[1] : null;
    void OnDestroy() { ItemManager.Instance?.Unregister(this); }
}
public partial class Equipment : Item
{
    public EquipmentSlot.EquipmentSlotIDs EquipSlot;
    public bool TwoHanded;
}
public partial class Weapon : Equipment
{
    public enum WeaponType { Sword_1H, Axe_1H, Mace_1H, Sword_2H, Axe_2H, Mace_2H, Halberd_2H, Spear_2H, Bow, Shield }
    public WeaponType Type;
}
public partial class Armor : Equipment { }
public partial class Bag : Equipment
{
    /// <summary>A bag left behind returns to the area's spawn point.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void TeleportToSpawn() { var spawn = SpawnPointManager.Instance; if (spawn && spawn.SpawnPoints.Length > 0 && SceneManagerHelper.ActiveSceneName != null) transform.position = spawn.SpawnPoints[0].position; }
}
public partial class ItemContainer : Item { }
public partial class SelfFilledItemContainer : ItemContainer { [SerializeField] string m_questEventOnGather; }
public class ItemExtension : MonoBehaviour { }
public class ItemDropper : MonoBehaviour { }

public partial class Dropable : MonoBehaviour
{
    [SerializeField] string m_uid;
    public string UID { get => m_uid; set => m_uid = value; }
    public bool Initialized { get; private set; }
    [MethodImpl(MethodImplOptions.NoInlining)]
    void Start() { Initialized = true; }
}
public partial class DropTable : MonoBehaviour
{
    [SerializeField] string m_uid;
    public string UID { get => m_uid; set => m_uid = value; }
    public bool InitDone { get; private set; }
    [MethodImpl(MethodImplOptions.NoInlining)]
    void Start() { InitDone = true; }
}

public partial class ResourcesPrefabManager : MonoBehaviour
{
    public static ResourcesPrefabManager Instance;
    public readonly Dictionary<int, Item> Prefabs = new Dictionary<int, Item>();
    void Awake() { Instance = this; }
    public Item GetItemPrefab(int id) => Prefabs.TryGetValue(id, out var p) ? p : null;
}

public partial class ItemManager : MonoBehaviour
{
    public static ItemManager Instance;
    readonly Dictionary<string, Item> items = new Dictionary<string, Item>();
    public bool IsAllItemSynced { get; set; } = true;
    public bool SceneLoaded { get; set; } = true;
    public const byte SyncEvent = 201;
    void Awake() { Instance = this; PhotonNetwork.OnEventCall += OnEvent; }
    void OnDestroy() { PhotonNetwork.OnEventCall -= OnEvent; }
    void OnEvent(byte code, object content, int sender) { if (code == SyncEvent && content is object[] d) OnReceiveItemSync((string)d[0], (ItemSyncType)(int)d[1], (string)d[2]); }
    /// <summary>The host's sync of the area's world items to one player, ended by DONE.</summary>
    public void SyncItemsToPlayer(int player) => SendItemSyncToPlayer(player, string.Join("~", WorldItems().Select(i => i.ToSyncInfo()).Concat(new[] { "DONE" })), ItemSyncType.World, "");
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SendItemSyncToPlayer(int player, string data, ItemSyncType type, string owner)
    {
        if (string.IsNullOrEmpty(data)) return;
        PhotonNetwork.RaiseEvent(SyncEvent, new object[] { data, (int)type, owner }, true, new RaiseEventOptions { TargetActors = new[] { player } });
    }
    internal void Register(Item item) { if (!string.IsNullOrEmpty(item.UID)) items[item.UID] = item; }
    internal void Unregister(Item item) { if (item.UID != null && items.TryGetValue(item.UID, out var i) && i == item) items.Remove(item.UID); }
    /// <summary>Items that a save of the area holds: all but those carried by players.</summary>
    public IEnumerable<Item> WorldItems() => items.Values.Where(i => i && (!i.OwnerCharacter || i.OwnerCharacter.IsAI)).ToArray();
    public Item GetItem(string uid) => uid != null && items.TryGetValue(uid, out var i) && i ? i : null;
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DestroyItem(string uid) { var i = GetItem(uid); if (i) { items.Remove(uid); Destroy(i.gameObject); } }
    /// <summary>Re-creates or updates items from their save records, under their own UIDs.</summary>
    public void LoadItems(List<BasicSaveData> records, bool clear)
    {
        foreach (var record in records)
        {
            var xml = new XmlDocument { XmlResolver = null }; xml.LoadXml(record.SyncData);
            var node = xml["Item"]; string uid = record.Identifier.ToString();
            var item = GetItem(uid);
            if (!item)
            {
                int.TryParse(node["ID"]?.InnerText, out int id);
                var prefab = ResourcesPrefabManager.Instance ? ResourcesPrefabManager.Instance.GetItemPrefab(id) : null;
                item = prefab ? Instantiate(prefab) : new GameObject("Item_" + id).AddComponent<Item>();
                item.ItemID = id; item.UID = uid; Register(item);
            }
            string hierarchy = node["Hierarchy"]?.InnerText ?? "";
            if (hierarchy.StartsWith("1", StringComparison.Ordinal)) { var parent = GetItem(hierarchy.Substring(1).Split(';')[0]); if (parent) item.transform.SetParent(parent.transform, false); }
            var pos = node["Position"]?.InnerText;
            if (!string.IsNullOrEmpty(pos) && !hierarchy.StartsWith("1", StringComparison.Ordinal))
            {
                var parts = pos.Trim().Trim('(', ')').Split(',').Select(s => float.Parse(s, CultureInfo.InvariantCulture)).ToArray();
                item.transform.position = new Vector3(parts[0], parts[1], parts[2]);
            }
        }
    }
    public readonly List<string> Received = new List<string>();
    [MethodImpl(MethodImplOptions.NoInlining)]
    void OnReceiveItemSync(string data, ItemSyncType type, string owner) { if (!string.IsNullOrEmpty(data)) Received.Add(data); }
}
public partial class Gatherable : SelfFilledItemContainer { }
public partial class TreasureChest : SelfFilledItemContainer { }
