// Stand-in for the game's assembly Assembly-CSharp: save records and the save manager. Saves are
// kept as XML (XmlSerializer) in memory, per character and area.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Xml.Serialization;
using UnityEngine;

/// <summary>
/// Gathers live game state into plain save records and keeps each area's environment as an XML
/// string in memory, per character UID. SaveManager.Save_Internal takes the first local character,
/// gets or creates that UID's holder, and the holder creates a CharacterSave on first use before
/// running SaveInstance.Save. That step copies the player's position, facing and area into PSave,
/// then builds an EnvironmentSave of the active scene and stores its XML under the area name,
/// replacing any earlier entry for that area. Loading goes the other way through Read and
/// ApplyData. Update starts a save each frame while SaveRequired is set and no save is running, so
/// a failed save is tried again on the next frame.
/// </summary>
[Serializable]
public class BasicSaveData
{
    public object Identifier;
    public string SyncData;
    public BasicSaveData() { }
    public BasicSaveData(object identifier, string syncData) { Identifier = identifier; SyncData = syncData; }
}

[Serializable]
public class CharacterSaveData
{
    public string UID;
    public bool NewSave, IsAiActive = true;
    public CharacterVisualData VisualData;
    public Vector3 Position, Forward;
    public float Health, EncounterTime;
    public int ManaPoint, Money;
    public List<BasicSaveData> StatusList = new List<BasicSaveData>();
    public CharacterSaveData() { }
    public CharacterSaveData(Character c)
    {
        UID = c.UID; IsAiActive = c.CharacterControl ? c.CharacterControl.enabled : false; VisualData = c.VisualData;
        Position = c.transform.position; Forward = c.transform.forward; Health = c.Stats ? c.Stats.CurrentHealth : 0f;
    }
}

[Serializable]
public class PlayerSaveData
{
    public string UID, AreaName;
    public bool NewSave;
    public Vector3 Position, Forward;
}

[Serializable]
public class EnvironmentSave
{
    public string AreaName;
    public double GameTime;
    public List<BasicSaveData> ItemList = new List<BasicSaveData>();
    public List<CharacterSaveData> CharList = new List<CharacterSaveData>();
    public List<BasicSaveData> InteractionActivatorList = new List<BasicSaveData>();
    public List<BasicSaveData> DropTablesList = new List<BasicSaveData>();
    public List<string> UsedSoulSpots = new List<string>();
    public string CampingEventSaveData, DefeatScenarioSaveData;

    /// <summary>Collects the active area's live state: world items, AI characters, interactions, drops, soul spots and events.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool PrepareSave()
    {
        AreaName = SceneManagerHelper.ActiveSceneName;
        GameTime = EnvironmentConditions.GameTime;
        ItemList = ItemManager.Instance ? ItemManager.Instance.WorldItems().Select(i => i.ToSaveData()).ToList() : new List<BasicSaveData>();
        CharList = CharacterManager.Instance ? CharacterManager.Instance.Characters.Values.Where(c => c && c.IsAI && !c.NonSavable).Select(c => new CharacterSaveData(c)).ToList() : new List<CharacterSaveData>();
        var scene = SceneInteractionManager.Instance;
        InteractionActivatorList = scene ? scene.SaveInteractableStates() : new List<BasicSaveData>();
        DropTablesList = scene ? scene.SaveDropTableStates() : new List<BasicSaveData>();
        UsedSoulSpots = scene ? scene.UsedSoulSpots.ToList() : new List<string>();
        CampingEventSaveData = CampingEventManager.Instance && CampingEventManager.Instance.Holder ? CampingEventManager.Instance.Holder.ToSaveData() : null;
        DefeatScenarioSaveData = DefeatScenariosManager.Instance && DefeatScenariosManager.Instance.Container ? DefeatScenariosManager.Instance.Container.ToSaveData() : null;
        return true;
    }

    /// <summary>Applies the saved state to the loaded area; the argument is the time since the save.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool ApplyData(double timeSinceSave)
    {
        if (ItemManager.Instance) ItemManager.Instance.LoadItems(ItemList, false);
        if (CharacterManager.Instance) foreach (var c in CharList) CharacterManager.Instance.GetCharacter(c.UID)?.LoadCharSave(c);
        var scene = SceneInteractionManager.Instance;
        if (scene) { scene.LoadInteractableStates(InteractionActivatorList); scene.LoadDropTableStates(DropTablesList); scene.UsedSoulSpots = new HashSet<string>(UsedSoulSpots ?? new List<string>()); }
        if (!string.IsNullOrEmpty(CampingEventSaveData) && CampingEventManager.Instance && CampingEventManager.Instance.Holder) CampingEventManager.Instance.Holder.LoadEventSaveData(CampingEventSaveData);
        if (!string.IsNullOrEmpty(DefeatScenarioSaveData) && DefeatScenariosManager.Instance && DefeatScenariosManager.Instance.Container) DefeatScenariosManager.Instance.Container.LoadEventSaveData(DefeatScenarioSaveData);
        return true;
    }
}

/// <summary>One character's saves: the player data and the XML of each area's environment.</summary>
public class CharacterSave
{
    static readonly XmlSerializer Environment = new XmlSerializer(typeof(EnvironmentSave));
    public PlayerSaveData PSave = new PlayerSaveData { NewSave = true };
    public readonly Dictionary<string, string> Areas = new Dictionary<string, string>();
    public void Write(EnvironmentSave save) { using (var w = new StringWriter()) { Environment.Serialize(w, save); Areas[save.AreaName] = w.ToString(); } }
    public EnvironmentSave Read(string area) { if (!Areas.TryGetValue(area, out var xml)) return null; using (var r = new StringReader(xml)) return (EnvironmentSave)Environment.Deserialize(r); }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ApplyLoadedSaveToChar(Character character)
    {
        if (PSave.NewSave || !character) return;
        character.Teleport(PSave.Position, Quaternion.LookRotation(PSave.Forward.sqrMagnitude > 0 ? PSave.Forward : Vector3.forward));
    }
}

public class SaveInstance
{
    public CharacterSave CharSave;
    public SaveInstance(CharacterSave save) { CharSave = save; }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool PrepareSave()
    {
        var player = CharacterManager.Instance ? CharacterManager.Instance.GetFirstLocalCharacter() : null;
        if (player) { CharSave.PSave.UID = player.UID; CharSave.PSave.Position = player.transform.position; CharSave.PSave.Forward = player.transform.forward; CharSave.PSave.AreaName = SceneManagerHelper.ActiveSceneName; CharSave.PSave.NewSave = false; }
        return true;
    }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Save()
    {
        if (!PrepareSave()) return false;
        var env = new EnvironmentSave();
        if (!env.PrepareSave()) return false;
        CharSave.Write(env); return true;
    }
}

public class CharacterSaveInstanceHolder
{
    public readonly List<CharacterSave> Saves = new List<CharacterSave>();
    public string CharacterUID;
    public CharacterSave CurrentSave { get; private set; }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public CharacterSave ChooseCharacterSaveInstance(int index) { CurrentSave = index >= 0 && index < Saves.Count ? Saves[index] : null; return CurrentSave; }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Save() { if (CurrentSave == null) Saves.Add(CurrentSave = new CharacterSave()); return new SaveInstance(CurrentSave).Save(); }
}

public partial class SaveManager : MonoBehaviour
{
    public static SaveManager Instance;
    public readonly Dictionary<string, CharacterSaveInstanceHolder> Holders = new Dictionary<string, CharacterSaveInstanceHolder>();
    public bool SaveInProgress { get; private set; }
    public bool SaveRequired { get; private set; }
    public int SavesWritten { get; private set; }
    void Awake() { Instance = this; }
    public CharacterSaveInstanceHolder HolderFor(string uid) { if (!Holders.TryGetValue(uid, out var h)) Holders[uid] = h = new CharacterSaveInstanceHolder { CharacterUID = uid }; return h; }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetSaveRequired() { SaveRequired = true; }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Save() { Save_Internal(); }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool SaveSync() => Save_Internal();
    [MethodImpl(MethodImplOptions.NoInlining)]
    bool Save_Internal()
    {
        var player = CharacterManager.Instance ? CharacterManager.Instance.GetFirstLocalCharacter() : null;
        if (!player) return false;
        SaveInProgress = true;
        try { if (!HolderFor(player.UID).Save()) return false; SavesWritten++; SaveRequired = false; return true; }
        finally { SaveInProgress = false; }
    }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ForceSaveEnvironment() { Save_Internal(); }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Reset() { SaveRequired = false; }
    void Update() { if (SaveRequired && !SaveInProgress) Save_Internal(); }
}
