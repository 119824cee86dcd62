// Stand-in for the game's assembly Assembly-CSharp: environment, weather and audio managers,
// interactions, quests and events, squads, areas, the level loader and menus, the map, the
// streamed terrain tiles, and the foliage and node-graph libraries the game ships. Plain state
// holders with the method shapes the plug-in patches.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.SceneManagement;

/// <summary>
/// Most lifecycle and action methods below only set a flag, count a call or store their argument,
/// and the bodies of other methods are left empty.
/// </summary>
[Serializable] public class AtmosphereTOD { public float TOD; }
public class AtmosphereConfig : ScriptableObject { public List<AtmosphereTOD> AtmoTOD = new List<AtmosphereTOD>(); }
public partial class Season : ScriptableObject { public int StartMonth, EndMonth; }
[Serializable] public class TargetWeather { public float Progress; }

public partial class EnvironmentConditions : MonoBehaviour
{
    public static EnvironmentConditions Instance;
    /// <summary>Game hours since the start; the host or a test advances it.</summary>
    public static double GameTime;
    int m_currentAtmoTODID;
    public bool SeasonsEnabled, SnowEnabled;
    public Vector2 MinMaxSnowQuantity;
    public List<Season> Seasons = new List<Season>();
    public float DefaultTemperature, TempMult = 1f;
    public List<AtmosphereTOD> AtmoTOD = new List<AtmosphereTOD>();
    public AtmosphereConfig AtmoTODConfig;
    public ReflectionProbe ReflectProbe;
    public int SeasonAreaID;
    public bool Refresh, RefreshAtmosphere;
    public float TimeOfDay => (float)(GameTime % 24.0);
    public readonly HashSet<string> UsedSoulSpots = new HashSet<string>();
    public void LoadSoulSpots(IEnumerable<string> used) { UsedSoulSpots.Clear(); UsedSoulSpots.UnionWith(used); }
    void Awake() { Instance = this; }
}
public partial class WeatherManagerNew : MonoBehaviour
{
    public static WeatherManagerNew Instance;
    public float SkyRayleight, SkyBrightness, SkyContrast, CloudCoverage, WeatherProgressSpeed, TimeToApplyStatus, TimeToApplySeasonStatus;
    public TargetWeather[] TargetWeathers = new TargetWeather[0];
    public WeatherFollowCharacter[] RainEffects = new WeatherFollowCharacter[0], SnowEffects = new WeatherFollowCharacter[0], SeasonEffects = new WeatherFollowCharacter[0];
    public bool HasPrecipitation;
    public string RainStatusToApply, SeasonStatusToApply;
    void Awake() { Instance = this; }
}
public partial class WeatherFollowCharacter : MonoBehaviour
{
    public SoundPlayer Sound;
    public bool Playing { get; private set; }
    public bool Started { get; private set; }
    [MethodImpl(MethodImplOptions.NoInlining)]
    void Start() { Started = true; }
    public void Play() { Playing = true; }
    public void Stop() { Playing = false; }
}
public partial class GroundSplashParticles : MonoBehaviour { public bool Started { get; private set; } [MethodImpl(MethodImplOptions.NoInlining)] void Start() { Started = true; } }
public partial class LightQuality : MonoBehaviour { public int Starts { get; private set; } [MethodImpl(MethodImplOptions.NoInlining)] void Start() { Starts++; } }
public partial class WaterRender : MonoBehaviour
{
    Bounds[] m_bounds = new Bounds[0];
    public BoxCollider[] BoundsColliders;
    [MethodImpl(MethodImplOptions.NoInlining)]
    void Start() { }
}
public partial class WaterQuality : MonoBehaviour
{
    public bool ForceOutsideRegion;
    public bool Awoken { get; private set; }
    public bool Started { get; private set; }
    [MethodImpl(MethodImplOptions.NoInlining)] void Awake() { Awoken = true; }
    [MethodImpl(MethodImplOptions.NoInlining)] void Start() { Started = true; }
}
public partial class GlobalAudioManager : MonoBehaviour
{
    public Sounds AmbienceMusic, AmbienceNightMusic;
}
public partial class Global
{
    public static GlobalAudioManager AudioManager;
    public const string HIGHLIGHT = "#E5C86A";
    public static string SetTextColor(string text, string color) => "<color=" + color + ">" + text + "</color>";
}
public partial class SoundPlayer : MonoBehaviour
{
    public int Starts { get; private set; }
    public bool Awoken { get; private set; }
    [MethodImpl(MethodImplOptions.NoInlining)] void Awake() { Awoken = true; }
    [MethodImpl(MethodImplOptions.NoInlining)] void Start() { Starts++; }
}
public partial class AmbienceSound : SoundPlayer
{
    public float StartTime = -1f, EndTime = -1f;
    public bool Locked;
    public bool Playing { get; private set; }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Play(bool fade) { Playing = true; }
    public void Stop(bool fade) { Playing = false; }
    [MethodImpl(MethodImplOptions.NoInlining)]
    protected virtual void OnUpdate() { }
    void Update() { OnUpdate(); }
}
public partial class AmbienceZone : AmbienceSound
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    protected override void OnUpdate() { }
}

public partial class InteractionTriggerBase : MonoBehaviour
{
    [SerializeField] UID m_UID;
    bool m_canBeTriggered = true;
    public UID Uid => m_UID;
    public Collider InteractionCollider;
    public bool CanBeTriggered { [MethodImpl(MethodImplOptions.NoInlining)] get => m_canBeTriggered && enabled; set => m_canBeTriggered = value; }
    public int Activations { get; private set; }
    public int Starts { get; private set; }
    [MethodImpl(MethodImplOptions.NoInlining)]
    void Start() { Starts++; }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool TryActivateBasicAction(Character c) { if (!CanBeTriggered) return false; ActivateBasicAction(c); return true; }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ActivateBasicAction(Character c) { Activations++; foreach (var a in GetComponents<InteractionActivator>()) a.Activate(c); }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void StartHolding(Character c) { }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool TryActivateHoldAction(Character c) => CanBeTriggered;
}
public partial class InteractionActivator : MonoBehaviour { public int Activations { get; private set; } public int Starts { get; private set; } [MethodImpl(MethodImplOptions.NoInlining)] void Start() { Starts++; } public virtual void Activate(Character c) { Activations++; } }
/// <summary>A node-graph owner that runs its graph on an event; its Awake queues LateInit.</summary>
public class EventActivator : NodeCanvas.Framework.GraphOwner
{
    [SerializeField] UID m_uid; public UID UID => m_uid; public string HolderUID { get; private set; } public void SetHolderUID(UID uid) { HolderUID = uid; }
    public int LateInits { get; private set; }
    void Awake() { Invoke("LateInit", 0f); }
    void LateInit() { LateInits++; }
}
public partial class SoulSpot : MonoBehaviour { [SerializeField] UID m_uid; public UID UID => m_uid; public bool Initialized { get; private set; } public string HolderUID { get; private set; } public void Init() { Initialized = true; } public void SetHolderUID(UID uid) { HolderUID = uid; } }
public partial class Contraption : MonoBehaviour
{
    public enum PositionType { FIXED, MOVING }
    [SerializeField] Vector3 m_startPos, m_endPos;
    public PositionType PosType;
    public Vector3 StartPosition { get => m_startPos; set => m_startPos = value; }
    public int Starts { get; private set; }
    [MethodImpl(MethodImplOptions.NoInlining)]
    void Start() { Starts++; }
}
public partial class Merchant : MonoBehaviour { [SerializeField] UID m_holderUID; public UID HolderUID => m_holderUID; public ItemContainer MerchantPouch; }
public partial class MerchantFastTravel : MonoBehaviour { public int Refreshes { get; private set; } public void RefreshTravelDestinations() { Refreshes++; } }
public partial class InteractionActivatorCommutator : MonoBehaviour { public bool UseFirstActivatorAsSynchroniser = true; }
public partial class CentralGatherableAccessPoint : MonoBehaviour { public Collider InteractionCollider; }
public partial class InteractionHelp : MonoBehaviour { public string HelpLocKey; }
public class TriggerColliderFlag : MonoBehaviour { }
public class RigidbodySuspender : MonoBehaviour { }
public class GC_LastSpawnPoint : MonoBehaviour { }
public partial class NodeTreeWaitForLoading : MonoBehaviour
{
    public int TreeStarts { get; private set; }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void StartTree() { TreeStarts++; var owner = GetComponent<NodeCanvas.Framework.GraphOwner>(); if (owner) owner.StartBehaviour(); }
    void Start() { Invoke("StartTree", 0f); }
}

/// <summary>The area's saved interaction states: each activator UID with its state text.</summary>
public partial class SceneInteractionManager : MonoBehaviour
{
    public static SceneInteractionManager Instance;
    public readonly Dictionary<string, string> Interactables = new Dictionary<string, string>();
    public readonly Dictionary<string, string> DropTables = new Dictionary<string, string>();
    public HashSet<string> UsedSoulSpots = new HashSet<string>();
    void Awake() { Instance = this; }
    public List<BasicSaveData> SaveInteractableStates() => Interactables.Select(p => new BasicSaveData(p.Key, p.Value)).ToList();
    public List<BasicSaveData> SaveDropTableStates() => DropTables.Select(p => new BasicSaveData(p.Key, p.Value)).ToList();
    public void LoadInteractableStates(List<BasicSaveData> records) { foreach (var r in records) Interactables[r.Identifier.ToString()] = r.SyncData; }
    public void LoadDropTableStates(List<BasicSaveData> records) { foreach (var r in records) DropTables[r.Identifier.ToString()] = r.SyncData; }
}
public partial class QuestEventManager : MonoBehaviour
{
    public static QuestEventManager Instance;
    readonly HashSet<string> events = new HashSet<string>();
    void Awake() { Instance = this; }
    public void AddEvent(string uid) => events.Add(uid);
    public void RemoveEvent(string uid) => events.Remove(uid);
    public bool HasQuestEvent(string uid) => events.Contains(uid);
}

public class Area
{
    readonly string name, scene; readonly Sprite splash;
    public Area(string scene, string name, Sprite splash) { this.scene = scene; this.name = name; this.splash = splash; }
    public string SceneName => scene;
    public string GetName() => name;
    public Sprite GetSplashScreen() => splash;
}
public partial class AreaManager : MonoBehaviour
{
    public static AreaManager Instance;
    public readonly List<Area> Areas = new List<Area>();
    /// <summary>Game hours after which an area resets.</summary>
    public float ResetHours = 168f;
    void Awake() { Instance = this; }
    public Area CurrentArea { [MethodImpl(MethodImplOptions.NoInlining)] get => GetAreaFromSceneName(SceneManagerHelper.ActiveSceneName); }
    public Area GetAreaFromSceneName(string scene) => Areas.FirstOrDefault(a => a.SceneName == scene);
    /// <summary>Whether an area left that many game hours ago (the argument is negative) has expired.</summary>
    public bool IsAreaExpired(string scene, float hoursSince) => -hoursSince >= ResetHours;
}
public class SceneManagerHelper : MonoBehaviour
{
    public static string ActiveSceneName { [MethodImpl(MethodImplOptions.NoInlining)] get => SceneManager.GetActiveScene().name; }
}
public partial class SpawnPointManager : MonoBehaviour
{
    public static SpawnPointManager Instance;
    public Transform[] SpawnPoints = new Transform[0];
    public int LastSpawnPointUsed;
    void Awake() { if (!Instance) Instance = this; }
    public void InitSpawnTransGroups(int index) { LastSpawnPointUsed = index; }
}

public partial class DefeatScenariosManager : MonoBehaviour
{
    public static DefeatScenariosManager Instance;
    [SerializeField] DefeatScenariosContainer m_scerariosContainer;
    string m_eventSaveData; bool m_isSaveDataLoaded;
    public bool LoadedSceneForDefeat, BeingDefeated;
    public DefeatScenariosContainer Container { get => m_scerariosContainer; set => m_scerariosContainer = value; }
    void Awake() { Instance = this; }
    [MethodImpl(MethodImplOptions.NoInlining)] void StartDefeat() { BeingDefeated = true; }
    [MethodImpl(MethodImplOptions.NoInlining)] void CheckForLoadSceneDefeat() { if (LoadedSceneForDefeat) StartDefeat(); }
}
public partial class DefeatScenariosContainer : MonoBehaviour
{
    public string State = "";
    void Start() { if (DefeatScenariosManager.Instance) DefeatScenariosManager.Instance.Container = this; }
    public string ToSaveData() => State;
    public void LoadEventSaveData(string data) { State = data; }
}
/// <summary>A defeat outcome: from its start it holds a registration for the gameplay-loading-done event, which an answer clears.</summary>
public class DefeatScenario : MonoBehaviour
{
    bool m_registeredGameplayLoadingDoneEvent;
    public int LoadingDoneAnswers { get; private set; }
    void Start() { m_registeredGameplayLoadingDoneEvent = true; }
    void OnGameplayLoadingDone() { m_registeredGameplayLoadingDoneEvent = false; LoadingDoneAnswers++; }
}
public partial class CampingEventManager : MonoBehaviour
{
    public static CampingEventManager Instance;
    [SerializeField] CampingEventHolder m_campingEventHolder;
    string m_eventSaveData; bool m_isSaveDataLoaded;
    public EventContextData DefaultEventOccuredData = new EventContextData();
    public CampingEventHolder Holder { get => m_campingEventHolder; set => m_campingEventHolder = value; }
    void Awake() { Instance = this; }
    [MethodImpl(MethodImplOptions.NoInlining)] public void OnGameplayLoadingDone() { if (m_isSaveDataLoaded && Holder) Holder.LoadEventSaveData(m_eventSaveData); }
}
public partial class CampingEventHolder : MonoBehaviour
{
    public string State = "";
    /// <summary>The area's holder registers with the camping manager when it starts.</summary>
    void Start() { if (CampingEventManager.Instance) CampingEventManager.Instance.Holder = this; }
    public string ToSaveData() => State;
    public void LoadEventSaveData(string data) { State = data; }
}
public partial class CampingEvent : MonoBehaviour
{
    [SerializeField] UID m_uid;
    public UID UID => m_uid;
    public int Activations { get; private set; }
    [MethodImpl(MethodImplOptions.NoInlining)] void OnActivate() { Activations++; }
}
public class EventContextData
{
    public class ContextScreen { public string LocKey; }
    public ContextScreen[] ContextScreens = new ContextScreen[0];
}

public partial class AISquadManager : MonoBehaviour
{
    public static AISquadManager Instance;
    bool m_lateInitDone, m_firstSpawnDone;
    readonly Dictionary<string, AISquad> m_allSquads = new Dictionary<string, AISquad>();
    AISquadSpawnPoint[] m_spawnPoints = new AISquadSpawnPoint[0];
    public bool AllSquadInitialized = true, RandomSpawnEnabled = true;
    public List<AISquad> SquadsInPlay = new List<AISquad>(), SquadsInReserve = new List<AISquad>();
    void Awake() { if (!Instance) Instance = this; }
    /// <summary>Registers the squads and spawn points under it, then spawns once.</summary>
    void Start()
    {
        foreach (var squad in GetComponentsInChildren<AISquad>(true)) { m_allSquads[(string)squad.UID ?? squad.name] = squad; (squad.gameObject.activeSelf ? SquadsInPlay : SquadsInReserve).Add(squad); }
        m_spawnPoints = GetComponentsInChildren<AISquadSpawnPoint>(false);
        m_lateInitDone = true; m_firstSpawnDone = RandomSpawnEnabled;
    }
}
public partial class AISquad : MonoBehaviour
{
    [SerializeField] UID m_uid;
    public UID UID => m_uid;
    public List<AISquadMember> Members = new List<AISquadMember>();
    void Awake() { Members = GetComponentsInChildren<AISquadMember>(true).ToList(); }
    public int MemberCount => Members.Count;
    public bool SquadAlive(bool all) => all ? Members.All(m => m && m.Character && m.Character.Alive) : Members.Any(m => m && m.Character && m.Character.Alive);
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void PositionMembersAround(Vector3 center) { foreach (var m in Members) if (m) m.transform.position = m.CampingPositionForSpawn(center); }
}
public partial class AISquadMember : MonoBehaviour
{
    public Character Character => GetComponent<Character>();
    public CharacterAI CharAI => GetComponent<CharacterAI>();
    [MethodImpl(MethodImplOptions.NoInlining)]
    public Vector3 CampingPositionForSpawn(Vector3 center) => UnityEngine.AI.NavMesh.SamplePosition(center, out var hit, 5f, UnityEngine.AI.NavMesh.AllAreas) ? hit.position : center;
    [MethodImpl(MethodImplOptions.NoInlining)]
    Vector3 RandomNavMeshPos(Vector3 center, float radius) => UnityEngine.AI.NavMesh.SamplePosition(center + Vector3.forward * radius, out var hit, radius, UnityEngine.AI.NavMesh.AllAreas) ? hit.position : center;
}
public partial class AISceneManager : MonoBehaviour { public static AISceneManager Instance; void Awake() { if (!Instance) Instance = this; } }

public partial class LoadingFade : MonoBehaviour
{
    public string Title { get; private set; }
    public Sprite Banner { get; private set; }
    public float Progress { get; private set; }
    public bool IsActive { get; private set; }
    [MethodImpl(MethodImplOptions.NoInlining)] public void SetTitle(string title) { Title = title; }
    [MethodImpl(MethodImplOptions.NoInlining)] public void SetBanner(Sprite banner) { Banner = banner; }
    [MethodImpl(MethodImplOptions.NoInlining)] public void ReportProgress(float progress) { Progress = progress; }
    [MethodImpl(MethodImplOptions.NoInlining)] public void StopLoading() { IsActive = false; }
    public void StartLoading() { IsActive = true; Progress = 0f; }
}
public partial class MenuManager : MonoBehaviour
{
    public static MenuManager Instance;
    [SerializeField] LoadingFade m_masterLoading;
    public Panel GamePausedScreen;
    public bool IsProloguePanelDisplayed { get; private set; }
    public LoadingFade MasterLoading { get => m_masterLoading; set => m_masterLoading = value; }
    void Awake() { Instance = this; }
    public void ShowMasterLoadingScreen(string title, Sprite banner) { m_masterLoading.SetTitle(title); m_masterLoading.SetBanner(banner); m_masterLoading.StartLoading(); }
    public void HideMasterLoadingScreen() { m_masterLoading.StopLoading(); }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ShowProloguePanel(EventContextData.ContextScreen[] screens, UnityEngine.Events.UnityAction done) { IsProloguePanelDisplayed = screens != null && screens.Length > 0; if (!IsProloguePanelDisplayed) done?.Invoke(); }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void BackToMainMenu() { NetworkLevelLoader.Instance.GoMainMenu(); }
}

/// <summary>
/// The game's level loader: a request fades to the loading picture, unloads the old area, loads
/// the new scene, applies the selected save and reports progress, then lets play continue.
/// </summary>
public partial class NetworkLevelLoader : MonoBehaviour
{
    public static NetworkLevelLoader Instance;
    public const string MainMenu = "MainMenu_Empty";
    string m_lastLoadedLevelName = "";
    int m_lastLoadedLevelIndex = -1;
    bool m_loadingLevel, m_continueAfterLoading;
    public bool IsOverallLoadingDone { get; private set; } = true;
    public bool IsGameplayLoading { get; private set; }
    public bool IsGameplayPaused { get; set; }
    public bool IsSaveInProgress => SaveManager.Instance && SaveManager.Instance.SaveInProgress;
    public bool AllPlayerDoneLoading { get; private set; }
    /// <summary>The game's setting to wait for the player's confirmation after a load.</summary>
    public bool WaitForContinue { get; set; }
    public string LastLoadedLevelName => m_lastLoadedLevelName;
    public int SpawnPoint { get; private set; } = -1;
    void Awake() { Instance = this; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RequestSwitchArea(string area, int spawn, float delay) { m_lastLoadedLevelName = area; BaseLoadLevel(spawn, delay, false); }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void LoadLevel(string area, int spawn) { m_lastLoadedLevelName = area; BaseLoadLevel(spawn, 0f, false); }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void LoadLevelFromSave(string area) { m_lastLoadedLevelName = area; BaseLoadLevel(-1, 0f, true); }
    [MethodImpl(MethodImplOptions.NoInlining)]
    void BaseLoadLevel(int spawn, float delay, bool fromSave)
    {
        if (m_loadingLevel) return;
        m_loadingLevel = true; IsOverallLoadingDone = false; IsGameplayLoading = true; AllPlayerDoneLoading = false; m_continueAfterLoading = false;
        SpawnPoint = spawn; m_lastLoadedLevelIndex = -1;
        var menu = MenuManager.Instance;
        if (menu) { var area = AreaManager.Instance ? AreaManager.Instance.GetAreaFromSceneName(m_lastLoadedLevelName) : null; menu.ShowMasterLoadingScreen(area?.GetName() ?? m_lastLoadedLevelName, area?.GetSplashScreen()); }
        OnFadeDone();
    }
    [MethodImpl(MethodImplOptions.NoInlining)]
    void OnFadeDone() { StartCoroutine(FinishLoadLevel()); }
    [MethodImpl(MethodImplOptions.NoInlining)]
    IEnumerator FinishLoadLevel()
    {
        var op = SceneManager.LoadSceneAsync(m_lastLoadedLevelName, LoadSceneMode.Single);
        if (op == null) { m_loadingLevel = false; IsGameplayLoading = false; IsOverallLoadingDone = true; yield break; }
        var fade = MenuManager.Instance ? MenuManager.Instance.MasterLoading : null;
        while (!op.isDone) { if (fade) fade.ReportProgress(op.progress * .5f); yield return null; }
        ApplySave();
        IsGameplayLoading = false; AllPlayerDoneLoading = true;
        // With the game's "press to continue" setting the picture stays until told to go on.
        do { if (fade) fade.ReportProgress(1f); yield return null; } while (WaitForContinue && fade && fade.IsActive && !m_continueAfterLoading);
        if (fade) fade.StopLoading();
        m_loadingLevel = false; IsOverallLoadingDone = true;
        foreach (var manager in FindObjectsOfType<CampingEventManager>()) manager.SendMessage("OnGameplayLoadingDone", SendMessageOptions.DontRequireReceiver);
    }
    void ApplySave()
    {
        var player = CharacterManager.Instance ? CharacterManager.Instance.GetFirstLocalCharacter() : null;
        // A character save applies to gameplay levels only, not to the main menu.
        if (!player || !SaveManager.Instance || m_lastLoadedLevelName == MainMenu) return;
        var save = SaveManager.Instance.HolderFor(player.UID).CurrentSave;
        if (save == null) return;
        save.ApplyLoadedSaveToChar(player);
        save.Read(m_lastLoadedLevelName)?.ApplyData(0);
    }
    public void SetContinueAfterLoading() { m_continueAfterLoading = true; }
    [MethodImpl(MethodImplOptions.NoInlining)]
    void UpdateGameplayPaused() { }
    void Update() { UpdateGameplayPaused(); }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void GoMainMenu() { m_lastLoadedLevelName = MainMenu; BaseLoadLevel(-1, 0f, false); }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void AbortLoadingAndReturnToMainMenu() { StopAllCoroutines(); m_loadingLevel = false; GoMainMenu(); }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Save() { if (SaveManager.Instance) SaveManager.Instance.Save(); }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ForceSaveEnvironment() { if (SaveManager.Instance) SaveManager.Instance.ForceSaveEnvironment(); }
}

public partial class MapDisplay : MonoBehaviour
{
    public static MapDisplay Instance;
    [SerializeField] StaticMapMarkerHolder m_staticMarkerHolder;
    [SerializeField] List<MapMarkerSimpleDisplay> m_staticMarkers = new List<MapMarkerSimpleDisplay>();
    void Awake() { Instance = this; }
    public StaticMapMarkerHolder MarkerHolder => m_staticMarkerHolder;
    public IReadOnlyList<MapMarkerSimpleDisplay> Markers => m_staticMarkers;
    /// <summary>The scene whose map is open.</summary>
    public string CurrentSceneName { get; private set; }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Show() { CurrentSceneName = FetchMap(); }
    [MethodImpl(MethodImplOptions.NoInlining)]
    string FetchMap() => SceneManagerHelper.ActiveSceneName;
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnHide() { CurrentSceneName = null; }
    public void RegisterStaticMarkers(StaticMapMarkerHolder holder) { m_staticMarkerHolder = holder; m_staticMarkers.AddRange(holder.GetComponentsInChildren<MapMarkerSimpleDisplay>(true)); }
}
public partial class StaticMapMarkerHolder : MonoBehaviour { }
public partial class MapMarkerSimpleDisplay : MonoBehaviour { }
public class MapDependingScene
{
    public Area Area;
    public Texture2D MapAssociated;
    public string TextAssociated;
    public Vector2 MarkerOffset, MarkerScale = Vector2.one;
    public float Rotation;
}
public partial class MapWorldMarker : MonoBehaviour
{
    public Vector2 MapPosition { get; private set; }
    [MethodImpl(MethodImplOptions.NoInlining)]
    Vector2 CalculateMapPosition(MapDependingScene scene) { var p = transform.position; MapPosition = new Vector2(p.x * scene.MarkerScale.x, p.z * scene.MarkerScale.y) + scene.MarkerOffset; return MapPosition; }
}

/// <summary>A streamed terrain tile: the stream sends meshes and the tile renders the latest.</summary>
public partial class TerrainMeshRenderControl : MonoBehaviour
{
    public Mesh Rendered => GetComponent<MeshFilter>() ? GetComponent<MeshFilter>().sharedMesh : null;
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetMeshToRender(Mesh mesh) { var f = GetComponent<MeshFilter>(); if (f) f.sharedMesh = mesh; }
    [MethodImpl(MethodImplOptions.NoInlining)]
    internal void ReceiveMeshAsset(Mesh mesh) { SetMeshToRender(mesh); }
    [MethodImpl(MethodImplOptions.NoInlining)]
    void ReceiveGameObjectAsset(GameObject asset) { }
}

/// <summary>The streaming terrain: meshes read from the area's stream go to their tiles, a batch a frame.</summary>
public partial class TerrainManager : MonoBehaviour
{
    readonly List<KeyValuePair<TerrainMeshRenderControl, Mesh>> pending = new List<KeyValuePair<TerrainMeshRenderControl, Mesh>>();
    /// <summary>What the stream has read for a tile; it is sent on the next streaming step.</summary>
    public void Enqueue(TerrainMeshRenderControl tile, Mesh mesh) => pending.Add(new KeyValuePair<TerrainMeshRenderControl, Mesh>(tile, mesh));
    public int Pending => pending.Count;
    void Update() { StreamTiles(); }
    [MethodImpl(MethodImplOptions.NoInlining)]
    void StreamTiles()
    {
        var batch = pending.ToArray(); pending.Clear();
        foreach (var entry in batch) if (entry.Key) entry.Key.ReceiveMeshAsset(entry.Value);
    }
}

public partial class UILocalize : MonoBehaviour { }

namespace NodeCanvas.Framework
{
    /// <summary>
    /// NodeCanvas deserializes a graph's serialized data in Deserialize; here it only sets
    /// Deserialized to true.
    /// </summary>
    public abstract class Graph : ScriptableObject { public bool Deserialized { get; private set; } public void Deserialize() { Deserialized = true; } }
    public abstract class GraphOwner : MonoBehaviour
    {
        public Graph graph;
        public bool isRunning { get; private set; }
        public int Updates { get; private set; }
        public int Starts { get; private set; }
        [MethodImpl(MethodImplOptions.NoInlining)]
        void Start() { Starts++; }
        /// <summary>
        /// In NodeCanvas StartBehaviour starts the owner's graph running. This stub only sets
        /// isRunning, and it never touches the graph field.
        /// </summary>
        public void StartBehaviour() { isRunning = true; }
        /// <summary>
        /// The resetGraph argument is ignored here. NodeCanvas stops the graph and can reset it,
        /// but this stub only clears isRunning.
        /// </summary>
        public void StopBehaviour(bool resetGraph) { isRunning = false; }
        /// <summary>
        /// In NodeCanvas UpdateBehaviour ticks the running graph. This stub only counts the calls.
        /// </summary>
        public void UpdateBehaviour() { Updates++; }
    }
    public abstract class Task { public Component agent; }
    public abstract class ActionTask : Task { public bool Ended { get; private set; } [MethodImpl(MethodImplOptions.NoInlining)] protected virtual void OnExecute() { } public void EndAction() { Ended = true; } }
}
namespace NodeCanvas.Tasks.Actions
{
    public class SetObjectActive : NodeCanvas.Framework.ActionTask
    {
        public bool Active;
        [MethodImpl(MethodImplOptions.NoInlining)]
        protected override void OnExecute() { agent.gameObject.SetActive(Active); EndAction(); }
    }
}
namespace NodeCanvas.BehaviourTrees { public partial class BehaviourTreeOwner : NodeCanvas.Framework.GraphOwner { } }
namespace NodeCanvas.DialogueTrees { public partial class DialogueTreeController : NodeCanvas.Framework.GraphOwner { } }
