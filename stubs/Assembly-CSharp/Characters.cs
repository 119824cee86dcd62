// Stand-in for the game's assembly Assembly-CSharp: characters, their AI, stats, inventory,
// equipment, visuals and UI, as plain state holders with the method shapes the plug-in patches.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.AI;

public struct UID : IEquatable<UID>
{
    readonly string value;
    public UID(string value) { this.value = value; }
    public static UID Generate() => new UID(Guid.NewGuid().ToString("N").Substring(0, 22));
    public bool IsNull => string.IsNullOrEmpty(value);
    public static implicit operator string(UID u) => u.value;
    public static implicit operator UID(string s) => new UID(s);
    public static bool operator ==(UID a, UID b) => a.value == b.value;
    public static bool operator !=(UID a, UID b) => a.value != b.value;
    public bool Equals(UID o) => value == o.value;
    public override bool Equals(object o) => o is UID u && Equals(u) || o is string s && s == value;
    public override int GetHashCode() => value?.GetHashCode() ?? 0;
    public override string ToString() => value;
}

public partial class PlayerSystem : MonoBehaviour { public int PlayerID; }

public partial class Character : MonoBehaviour
{
    public enum Factions { NONE, Player, Bandits, Deer, Hyena, Any }
    [SerializeField] UID m_uid;
    [SerializeField] string m_name = "";
    // The default armour spawned at initialisation, by item ID text.
    [SerializeField] string m_defaultHelmVisual = "", m_defaultBodyVisual = "", m_defaultFootVisual = "";
    public UID UID => m_uid;
    public string Name => m_name;
    public void SetUID(UID uid) { m_uid = uid; }
    public PlayerSystem OwnerPlayerSys { get; set; }
    public bool IsAI => OwnerPlayerSys == null;
    public Factions Faction = Factions.NONE;
    public CharacterStats Stats => GetComponent<CharacterStats>();
    public CharacterInventory Inventory => GetComponent<CharacterInventory>();
    public CharacterUI CharacterUI { get; set; }
    public CharacterVisuals Visuals => GetComponentInChildren<CharacterVisuals>(true);
    public CharacterVisualData VisualData = new CharacterVisualData();
    public Animator Animator => GetComponent<Animator>();
    public CharacterController CharacterController => GetComponent<CharacterController>();
    public CharacterAI CharacterControl => GetComponent<CharacterAI>();
    public TargetingSystem TargetingSystem => GetComponent<TargetingSystem>();
    public bool IsDead => Stats && Stats.CurrentHealth <= 0f;
    public bool Alive => !IsDead;
    public Character CurrentSummon;
    public Weapon CurrentWeapon => Inventory && Inventory.Equipment ? Inventory.Equipment.GetEquippedItem(EquipmentSlot.EquipmentSlotIDs.RightHand) as Weapon : null;
    public InteractionTriggerBase Interactable;
    public string PressText = "", HoldText = "";
    public Vector3 CenterPosition => transform.position + Vector3.up;
    public Vector3 LastPosOwnWorld;
    public float LastHurtTime = -999f;
    public float Lifetime = -1f;
    public bool NonSavable, DisableAfterInit;
    public string SpawnAnimName = "";
    public bool Initialized { get; private set; }
    public bool IsStartInitDone { get; private set; }
    public bool IsLateInitDone { get; private set; }
    public bool Ragdoll { get; private set; }

    void Awake() { if (m_uid.IsNull) m_uid = UID.Generate(); CharacterManager.Instance?.AddCharacter(this); }
    void Start() { ProcessInit(); Invoke("LateInit", 0f); }
    void OnDestroy() { CharacterManager.Instance?.RemoveCharacter(this); }
    /// <summary>The start initialisation: the inventory gets its pouch.</summary>
    public void ProcessInit()
    {
        if (Inventory && !Inventory.Pouch) { var pouch = new GameObject("Pouch").AddComponent<ItemContainer>(); pouch.transform.SetParent(transform, false); pouch.UID = "Pouch_" + (string)m_uid; }
        Initialized = IsStartInitDone = true;
    }
    void OnOverallLoadingDone() { }
    public void LateInit() { IsLateInitDone = true; }
    public void Teleport(Vector3 position, Quaternion rotation)
    {
        var cc = CharacterController; bool on = cc && cc.enabled; if (on) cc.enabled = false;
        transform.SetPositionAndRotation(position, rotation); if (on) cc.enabled = true;
    }
    public void Resurrect() { if (Stats) Stats.SetHealth(Stats.ActiveMaxHealth); SetRagdollActive(false); }
    public void SetRagdollActive(bool active) { Ragdoll = active; }
    public void LoadCharSave(CharacterSaveData data)
    {
        if (data == null) return;
        SetUID(data.UID); Teleport(data.Position, Quaternion.LookRotation(data.Forward.sqrMagnitude > 0 ? data.Forward : Vector3.forward));
        if (Stats) Stats.SetHealth(data.Health);
        if (data.VisualData != null) VisualData = data.VisualData;
    }
    public void ClearMostRelevantInteractableIndex() { Interactable = null; }
    public void WeaponChanged() { }
    public void LeftHandChanged() { }
    public void UpdateSlopeCast() { }
    [MethodImpl(MethodImplOptions.NoInlining)]
    void UpdateSlopeRotation() { var cc = CharacterController; if (cc && cc.enabled && !cc.isGrounded) cc.Move(Physics.gravity * Time.deltaTime); }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnInteractButtonDown() { if (Interactable && Interactable.CanBeTriggered) Interactable.TryActivateBasicAction(this); }
    void Update() { UpdateSlopeRotation(); }
}

public partial class CharacterStats : MonoBehaviour
{
    [SerializeField] float m_maxHealth = 100f;
    public float StartingHealth = -1f, BaseMaxHealth = 100f;
    [SerializeField] float m_health = 100f;
    public float CurrentHealth => m_health;
    public float ActiveMaxHealth => m_maxHealth;
    public void SetHealth(float v) { m_health = Mathf.Clamp(v, 0f, m_maxHealth); }
    public void AffectHealth(float v) { SetHealth(m_health + v); }
    public void FullHealth() { m_health = m_maxHealth; }
}

public partial class CharacterManager : MonoBehaviour
{
    public enum RestingStatus { NotResting, Resting, RecoverStaminaThenPass }
    public static CharacterManager Instance;
    public readonly Dictionary<string, Character> Characters = new Dictionary<string, Character>();
    public RestingStatus CurrentRestingStatus;
    public bool HardcoreDeathTriggered, IsWaitingForDefeat;
    public int AmbushProbabilityDisplayed;
    void Awake() { Instance = this; }
    internal void AddCharacter(Character c) { Characters[c.UID] = c; }
    internal void RemoveCharacter(Character c) { if (Characters.TryGetValue(c.UID, out var k) && k == c) Characters.Remove(c.UID); }
    public Character GetCharacter(string uid) => Characters.TryGetValue(uid, out var c) ? c : null;
    public Character GetFirstLocalCharacter() => SplitScreenManager.Instance ? SplitScreenManager.Instance.LocalPlayers.Select(p => p.AssignedCharacter).FirstOrDefault(c => c) : null;
    public Character GetWorldHostCharacter() => GetFirstLocalCharacter();
    public bool ShouldTriggerDefeat() => Characters.Values.Where(c => c && c.OwnerPlayerSys != null).All(c => c.IsDead) && Characters.Values.Any(c => c && c.OwnerPlayerSys != null);
    void UpdateRest() { }
    void CheckPlayersDeath() { if (ShouldTriggerDefeat() && DefeatScenariosManager.Instance) DefeatScenariosManager.Instance.BeingDefeated = true; }
    void OnReceiveStartSleep(int ambushRisk, float hours, string ambushEvent) { AmbushProbabilityDisplayed = ambushRisk; }
}

public class SplitPlayer { public Character AssignedCharacter; public int RewiredID; }

public partial class SplitScreenManager : MonoBehaviour
{
    public static SplitScreenManager Instance;
    public readonly List<SplitPlayer> LocalPlayers = new List<SplitPlayer>();
    public int LocalPlayerCount => LocalPlayers.Count;
    void Awake() { Instance = this; }
    public void AddLocalPlayer(SplitPlayer player) { LocalPlayers.Add(player); }
}

public static class ControlsInput
{
    static readonly Dictionary<int, bool> interact = new Dictionary<int, bool>(), quickSlot = new Dictionary<int, bool>();
    /// <summary>Set by the input stand-in's caller (a test or the host): whether the player holds interact.</summary>
    public static void SetInteract(int player, bool held) => interact[player] = held;
    public static bool InteractHold(int player) => interact.TryGetValue(player, out var v) && v;
    public static bool QuickSlotToggled(int player) => quickSlot.TryGetValue(player, out var v) && v;
}

public partial class CharacterUI : MonoBehaviour
{
    [SerializeField] InteractionDisplay m_interactionPanel;
    [SerializeField] Character m_targetCharacter;
    [SerializeField] bool m_isInputReady = true;
    public readonly List<string> Notifications = new List<string>();
    public bool IsMenuFocused, IsDialogueInProgress, IsChatPanelFocused, IsInputFieldFocused;
    public Character TargetCharacter { get => m_targetCharacter; set => m_targetCharacter = value; }
    public InteractionDisplay InteractionPanel { get => m_interactionPanel; set => m_interactionPanel = value; }
    public void ShowInfoNotification(string text) { Notifications.Add(text); }
    [MethodImpl(MethodImplOptions.NoInlining)]
    void UpdateInteractDisplay()
    {
        if (!m_isInputReady || !m_interactionPanel || !m_targetCharacter) return;
        if (m_targetCharacter.Interactable) { m_interactionPanel.SetValues(m_targetCharacter.PressText, m_targetCharacter.HoldText); m_interactionPanel.Show(); }
        else m_interactionPanel.Hide();
    }
    void Update() { UpdateInteractDisplay(); }
}

public partial class InteractionDisplay : MonoBehaviour
{
    [SerializeField] InputDisplay m_interactionPress;
    [SerializeField] InputDisplay m_interactionBag;
    [SerializeField] InputDisplay m_interactionDrag;
    [SerializeField] Panel m_itemPreviewPanel;
    public InputDisplay Press { get => m_interactionPress; set => m_interactionPress = value; }
    public string PressText { get; private set; } = "";
    public string HoldText { get; private set; } = "";
    public float ProgressRatio { get; private set; }
    public bool StartDone { get; private set; }
    public bool IsDisplayed { get; private set; }
    void Start() { StartDone = true; }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetValues(string press, string hold) { PressText = press; HoldText = hold; if (m_interactionPress) m_interactionPress.SetText(press); }
    public void InteractButton(bool hold) { }
    public void SetProgressRatio(float ratio) { ProgressRatio = ratio; }
    public void Show() { IsDisplayed = true; }
    public void Hide() { IsDisplayed = false; }
}
public partial class InputDisplay : MonoBehaviour
{
    [SerializeField] UnityEngine.UI.Text m_lblActionText;
    public UnityEngine.UI.Text Label { get => m_lblActionText; set => m_lblActionText = value; }
    public bool Shown { get; private set; } = true;
    public void SetText(string text) { if (m_lblActionText) m_lblActionText.text = text; }
    public void Hide() { Shown = false; }
}
public partial class Panel : MonoBehaviour { public bool IsDisplayed { get; private set; } public void Show() { IsDisplayed = true; } public void Hide() { IsDisplayed = false; } }

public partial class CharacterAI : MonoBehaviour
{
    [SerializeField] Character m_character;
    [SerializeField] NavMeshAgent m_navMeshAgent;
    [SerializeField] AIState[] m_aiStates = new AIState[0];
    Vector3 m_currentDestination, m_currentMoveTarget;
    AIState m_currentState;
    public Character Character => m_character;
    public NavMeshAgent NavMeshAgent => m_navMeshAgent;
    public bool NavMeshAgentValid => m_navMeshAgent && m_navMeshAgent.enabled && m_navMeshAgent.isOnNavMesh;
    public AIState CurrentAiState => m_currentState;
    public Vector3 CurrentDestination => m_currentDestination;
    public Vector3 CurrentLookTarget;
    public AIRoot AIStatesPrefab;
    public AISquad AISquad => GetComponent<AISquadMember>() ? GetComponentInParent<AISquad>() : null;
    public bool IsFighting => m_currentState is AISCombat;
    public float DistToReachedTarget = .5f, SpeedModif = 1f, TurnModif = 1f;
    public Vector2 DistanceToUpdate = new Vector2(40, 60);
    public bool IgnoreSpawnAnim, ImmuneToAIContagion, InstantiateCharAIDisable = true, UpdateAIWhenFar;

    void Awake() { RetrieveComponents(); }
    void RetrieveComponents()
    {
        m_character = GetComponent<Character>(); m_navMeshAgent = GetComponent<NavMeshAgent>();
        m_aiStates = GetComponentsInChildren<AIState>(true);
        foreach (var s in m_aiStates) s.SetCharacterAI(this);
        if (m_currentState == null && m_aiStates.Length > 0) m_currentState = m_aiStates[0];
    }
    public void SwitchAiState(int id)
    {
        var next = m_aiStates.FirstOrDefault(s => s && s.StateID == id);
        if (!next || next == m_currentState) return;
        if (m_currentState) m_currentState.ExitState();
        m_currentState = next; next.EnterState();
    }
    public void ResetUniqueDestTime() { }
    public void StopMovement() { m_currentDestination = transform.position; if (NavMeshAgentValid) m_navMeshAgent.ResetPath(); }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetDestination(Vector3 position, bool unique)
    {
        m_currentDestination = position;
        if (m_navMeshAgent && m_navMeshAgent.isOnNavMesh) m_navMeshAgent.SetDestination(position);
    }
    [MethodImpl(MethodImplOptions.NoInlining)]
    void Update()
    {
        if (!m_character || !m_navMeshAgent) return;
        if (m_character.IsDead) { m_navMeshAgent.isStopped = true; return; }
        // The agent comes back once the character stands over navigation again.
        if (!m_navMeshAgent.enabled)
        {
            if (NavMesh.SamplePosition(transform.position, out _, 1f, m_navMeshAgent.areaMask)) m_navMeshAgent.enabled = true;
            else return;
        }
        if (m_currentState) m_currentState.UpdateState();
        UpdateMovement();
        var controller = m_character.CharacterController;
        if (controller)
        {
            var step = m_currentMoveTarget - transform.position; step.y = 0f;
            float max = m_navMeshAgent.speed * SpeedModif * Time.deltaTime;
            if (step.magnitude > max) step = step.normalized * max;
            controller.Move(step);
        }
    }
    [MethodImpl(MethodImplOptions.NoInlining)]
    void UpdateMovement()
    {
        if (!NavMeshAgentValid) { m_currentMoveTarget = transform.position; return; }
        var from = transform.position;
        if (Vector3.Distance(from, m_currentDestination) <= DistToReachedTarget) { m_currentMoveTarget = from; return; }
        m_currentMoveTarget = m_navMeshAgent.steeringTarget;
        var simulated = m_navMeshAgent.nextPosition;
        if ((simulated - from).sqrMagnitude > 4f) m_navMeshAgent.Warp(from);
        else m_navMeshAgent.nextPosition = from;
    }
    [MethodImpl(MethodImplOptions.NoInlining)]
    void UpdateSimpleMovement()
    {
        if (m_navMeshAgent && !m_navMeshAgent.enabled && m_character && m_character.Alive) m_navMeshAgent.enabled = true;
    }
}

public partial class AIState : MonoBehaviour
{
    [SerializeField] protected CharacterAI m_characterAI;
    [SerializeField] int m_stateID;
    public int StateID { get => m_stateID; set => m_stateID = value; }
    public bool ForceNotCombat;
    internal void SetCharacterAI(CharacterAI ai) { m_characterAI = ai; }
    public virtual void EnterState() { }
    public virtual void ExitState() { }
    public virtual void UpdateState() { }
}
public partial class AIRoot : MonoBehaviour { }
public class AICondition : MonoBehaviour { }
public class AISCombat : AIState
{
    public float ChaseTime = 30f, OutOfSightRange = 30f, ContagionRange = 10f;
    public Transform EndCombatEffectsTrans;
    public Weapon[] RequiredWeapon = new Weapon[0];
    public LockingPoint PreferredPoint { get; private set; }
    public Vector3 PreferredTarget => PreferredPoint ? PreferredPoint.transform.position : transform.position;
    public void SetPreferredTarget(LockingPoint point, float time) { PreferredPoint = point; }
    [MethodImpl(MethodImplOptions.NoInlining)]
    protected void Defense()
    {
        if (!m_characterAI || !NavMesh.SamplePosition(transform.position - transform.forward * 2f, out var hit, 3f, NavMesh.AllAreas)) return;
        m_characterAI.SetDestination(hit.position, false);
    }
    public override void UpdateState() { UpdateMed(); }
    [MethodImpl(MethodImplOptions.NoInlining)]
    protected virtual void UpdateMed()
    {
        if (m_characterAI && NavMesh.SamplePosition(PreferredTarget, out var hit, 2f, NavMesh.AllAreas)) m_characterAI.SetDestination(hit.position, false);
    }
}
public partial class AISCombatMelee : AISCombat
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    protected override void UpdateMed()
    {
        if (m_characterAI && NavMesh.SamplePosition(PreferredTarget, out var hit, 2f, NavMesh.AllAreas)) m_characterAI.NavMeshAgent.SetDestination(hit.position);
    }
}
public partial class AISCombatRanged : AISCombat { }
public partial class AISCombatMeleeHound : AISCombatMelee { }
public partial class AISCombatFlee : AISCombat
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    protected override void UpdateMed()
    {
        var away = transform.position + (transform.position - PreferredTarget).normalized * 10f;
        var path = new NavMeshPath();
        if (m_characterAI && NavMesh.CalculatePath(transform.position, away, NavMesh.AllAreas, path)) m_characterAI.SetDestination(away, false);
    }
}
public partial class AISWander : AIState
{
    public float Radius = 10f;
    [MethodImpl(MethodImplOptions.NoInlining)]
    void NewWanderPoint()
    {
        var p = transform.position + UnityEngine.Quaternion.Euler(0, Time.frameCount * 37 % 360, 0) * Vector3.forward * Radius;
        if (m_characterAI && NavMesh.SamplePosition(p, out var hit, Radius, NavMesh.AllAreas) && !NavMesh.Raycast(transform.position, hit.position, out _, NavMesh.AllAreas))
            m_characterAI.SetDestination(hit.position, false);
    }
}
public partial class AISSuspicious : AIState { }

public partial class TargetingSystem : MonoBehaviour
{
    public bool AlliedToSameFaction;
    public Character.Factions[] StartAlliedFactions = new Character.Factions[0];
    public LockingPoint LockingPoint { get; private set; }
    public void SetLockingPoint(LockingPoint point) { LockingPoint = point; }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool IsTargetable(Character target)
    {
        var self = GetComponent<Character>();
        return target && target.Alive && (!self || target.Faction != self.Faction || !AlliedToSameFaction) && !StartAlliedFactions.Contains(target.Faction);
    }
}
public partial class LockingPoint : MonoBehaviour { public Character OwnerChar => GetComponentInParent<Character>(); }

public partial class CharacterInventory : MonoBehaviour
{
    public CharacterEquipment Equipment => GetComponent<CharacterEquipment>();
    public ItemContainer Pouch => GetComponentInChildren<ItemContainer>(true);
    public bool EquipInstantiate(Equipment prefab)
    {
        if (!prefab || !Equipment) return false;
        var slot = Equipment.GetMatchingSlot(prefab.EquipSlot); if (!slot) return false;
        var copy = UnityEngine.Object.Instantiate(prefab, slot.transform, false); copy.UID = UID.Generate();
        slot.EquippedItem = copy; return true;
    }
}
public partial class CharacterEquipment : MonoBehaviour
{
    public EquipmentSlot GetMatchingSlot(EquipmentSlot.EquipmentSlotIDs id) => GetComponentsInChildren<EquipmentSlot>(true).FirstOrDefault(s => s.SlotType == id);
    public Equipment GetEquippedItem(EquipmentSlot.EquipmentSlotIDs id) { var s = GetMatchingSlot(id); return s ? s.EquippedItem : null; }
}
public partial class EquipmentSlot : MonoBehaviour
{
    public enum EquipmentSlotIDs { Helmet, Chest, Legs, Foot, Hands, RightHand, LeftHand, Back, Quiver }
    [SerializeField] Equipment m_equippedItem;
    [SerializeField] Equipment m_lastEquippedItem, m_editorEquippedItem;
    public EquipmentSlotIDs SlotType;
    public Equipment EquippedItem { get => m_equippedItem; set => m_equippedItem = value; }
}
public partial class StartingEquipment : MonoBehaviour
{
    bool m_initialized;
    /// <summary>Equips the starting items once the item manager has synchronised.</summary>
    void Update() { if (!m_initialized && ItemManager.Instance && ItemManager.Instance.IsAllItemSynced) InitWanted(); }
    public Equipment[] OverrideStartingEquipments = new Equipment[0];
    public DropTable OverrideStartingEquipmentsTable;
    public List<ItemQuantity> StartingPouchItems = new List<ItemQuantity>();
    public List<Item> DEPECATED_StartingPouch = new List<Item>();
    public List<int> DEPECATED_NbPerItemInPouch = new List<int>();
    public Recipe[] StartingRecipes = new Recipe[0];
    public Skill[] StartingSkills = new Skill[0];
    public int SilverInPouch, GoldInPouch;
    public bool Initialized => m_initialized;
    public void InitWanted() { m_initialized = true; }
}
[Serializable] public class ItemQuantity { public Item Item; public int Quantity; }
public class Recipe : ScriptableObject { }
public class Skill : Item { }

public partial class CharacterVisuals : MonoBehaviour
{
    [SerializeField] Material m_skinMat;
    [SerializeField] ArmorVisuals[] m_editorDefaultVisuals = new ArmorVisuals[5];
    [SerializeField] ArmorVisuals[] m_editorEquippedVisuals = new ArmorVisuals[3];
    [SerializeField] ArmorVisuals[] m_equippedHelmVisuals, m_equippedBodyVisuals, m_equippedFootVisuals, m_defaultHelmVisuals, m_defaultBodyVisuals, m_defaultFootVisuals;
    [SerializeField] Transform m_head;
    public bool UseDefaultVisuals;
    public bool DefaultsInitialized { get; private set; }
    public void InitDefaultVisuals() { DefaultsInitialized = true; }
    public Transform Head { get => m_head; set => m_head = value; }
}
[Serializable] public class CharacterVisualData
{
    public int Gender, HeadVariationIndex, HairStyleIndex, HairColorIndex, SkinIndex;
    public CharacterVisualData() { }
    public CharacterVisualData(CharacterVisualData other) { if (other == null) return; Gender = other.Gender; HeadVariationIndex = other.HeadVariationIndex; HairStyleIndex = other.HairStyleIndex; HairColorIndex = other.HairColorIndex; SkinIndex = other.SkinIndex; }
}
public class VisualSlot : MonoBehaviour
{
    [SerializeField] Item m_currentItem;
    [SerializeField] ItemVisual m_currentVisual, m_editorCurrentVisuals;
    public bool StoreOnDisable = true;
}
public partial class ArmorVisuals : ItemVisual { }
public partial class ItemVisual : MonoBehaviour { public bool StoreOnDisable = true; public int ItemID; }
public class CharacterNoRootMotion : MonoBehaviour
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    void UpdateAnimation() { var a = GetComponent<Animator>(); var c = GetComponent<CharacterController>(); if (a && c && c.enabled) c.Move(a.deltaPosition); }
}
public class FootStepPlayer : MonoBehaviour
{
    public float LastDepth { get; private set; }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void FootStep(RaycastHit hit, int foot, float depth) { LastDepth = depth; }
}
public partial class SNPC : MonoBehaviour { [SerializeField] UID m_uid; public UID UID => m_uid; public bool Talking; }
