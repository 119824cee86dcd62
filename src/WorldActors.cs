/*
 * Moves a region's authored actor hierarchies from a captured scene into the city scene and drives
 * their Unity lifecycle by hand. Capture snapshots each authored tree's active, enabled, physics
 * and particle state and registers every MonoBehaviour with an ActorLifecycle gate. Activate
 * restores those snapshots, reconciles saved hand equipment and invokes Awake, OnEnable and Start
 * in a fixed order. Complete runs the late initialization passes once Settled reports nothing
 * pending. Meanwhile the Allow* predicates let callers hold back engine messages to captured
 * components until the Started, Restored and Ready flags permit them. Tick runs the region entry
 * quest and first spawn check while outdoors, and Dispose or Suspend hand control back to the host
 * managers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using NodeCanvas.Framework;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.SceneManagement;

namespace OpenCierzo
{
    /// <summary>Brings the region's authored actors, squads and actor events into the town scene
    /// and replays their native startup once their saved states are restored.</summary>
    internal sealed class WorldActors : IDisposable
    {
        /// <summary>
        /// Top-level captured objects. Capture drops any candidate lying under another one, so no
        /// root sits inside another root's tree.
        /// </summary>
        private readonly List<GameObject> roots = new List<GameObject>();
        /// <summary>
        /// Instance IDs of roots, so Contains can test each ancestor of an object with a set
        /// lookup.
        /// </summary>
        private readonly HashSet<int> rootIDs = new HashSet<int>();
        // Runtime spawns during town combat can add new roots/components to these
        // authored collections; snapshots keep activation and restoration faithful.
        private readonly Dictionary<GameObject, bool> active =
            new Dictionary<GameObject, bool>();
        /// <summary>
        /// Enabled flag of every captured Behaviour at capture time. Activate reapplies these, and
        /// OriginalBehaviour reads them; its indexer throws for a Behaviour that was never
        /// captured, such as one added at runtime.
        /// </summary>
        private readonly Dictionary<Behaviour, bool> behaviours =
            new Dictionary<Behaviour, bool>();
        private readonly Dictionary<Collider, bool> colliders =
            new Dictionary<Collider, bool>();
        /// <summary>
        /// Kinematic and collision flags per captured Rigidbody, reapplied to the originals in
        /// Activate and copied onto other bodies by RestoreOriginalBody.
        /// </summary>
        private readonly Dictionary<Rigidbody, Body> bodies =
            new Dictionary<Rigidbody, Body>();
        /// <summary>
        /// Holds only systems that were playing or set to play on awake inside an active hierarchy
        /// at capture; Complete plays them once actors are ready.
        /// </summary>
        private readonly List<ParticleSystem> particles =
            new List<ParticleSystem>();
        /// <summary>
        /// Every captured MonoBehaviour in capture order; Activate prunes destroyed entries before
        /// native startup begins.
        /// </summary>
        private readonly List<MonoBehaviour> scripts = new List<MonoBehaviour>();
        /// <summary>
        /// Gate shared by the Allow* predicates and Invoke. Its Started, Restored and Ready flags
        /// advance through Activate and Complete and fall back in Dispose and Suspend.
        /// </summary>
        private readonly ActorLifecycle<MonoBehaviour, MethodBase> lifecycle =
            new ActorLifecycle<MonoBehaviour, MethodBase>();
        /// <summary>
        /// Persistent IDs owned by captured actors: character UIDs and merchant pouch IDs from
        /// Capture, plus event activator and soul spot UIDs added in Complete.
        /// </summary>
        private readonly HashSet<string> ids = new HashSet<string>();
        private static readonly BindingFlags Private = BindingFlags.Instance |
            BindingFlags.NonPublic;
        /// <summary>
        /// Used soul records passed to Activate, held until Complete can apply them after the soul
        /// spots exist.
        /// </summary>
        private List<string> usedSouls = new List<string>();
        internal readonly HashSet<string> DiscardedEquipment = new HashSet<string>();
        /// <summary>
        /// hostSquads and hostPresets are the singletons present before Activate and are handed
        /// back by Dispose; manager and presets are the captured ones.
        /// </summary>
        private AISquadManager hostSquads, manager;
        private AISceneManager hostPresets, presets;
        /// <summary>
        /// spawnGameplay opens the captured manager's Update, spawnStarted latches after its first
        /// spawn check, and questOutside records that the entry quest ran during the current
        /// outdoor stay.
        /// </summary>
        private bool hostSquadsEnabled, spawnGameplay, spawnStarted, questOutside;
        /// <summary>
        /// True only while Tick is running the region entry tree, which AllowRegionEntry blocks at
        /// every other time.
        /// </summary>
        private bool runningRegionEntry;
        /// <summary>
        /// Set by the first Dispose call; from then on AllowRegionEntry refuses every captured
        /// waiter.
        /// </summary>
        private bool stopping;
        private NodeTreeWaitForLoading regionEntry;
        private AISquad[] authoredSquads;
        /// <summary>
        /// Spawn points that were active under the captured manager at capture, used as the
        /// expected set for the native spawn table and for SpawnPositions.
        /// </summary>
        private AISquadSpawnPoint[] spawnPoints;

        /// <summary>
        /// Scene path of the waiter Capture singles out as the region entry; Complete skips it and
        /// Tick starts it.
        /// </summary>
        internal const string RegionEntryPath =
            "AISquadManagerStructure/Tree_Behavior_RegionCheck";

        /// <summary>
        /// Snapshot of the two Rigidbody flags that Activate and RestoreOriginalBody reapply.
        /// </summary>
        private sealed class Body
        {
            internal bool Kinematic;
            internal bool Collisions;
        }

        /// <summary>
        /// Looks up a private instance field of AISquadManager and throws MissingFieldException
        /// instead of returning null, so later GetValue calls never receive a null FieldInfo.
        /// </summary>
        private static FieldInfo SquadField(string name)
        {
            var result = typeof(AISquadManager).GetField(name, Private);
            if (result == null)
                throw new MissingFieldException("AISquadManager", name);

            return result;
        }
        internal bool Ready => lifecycle.Ready;
        internal IEnumerable<string> IDs => ids;

        /// <summary>
        /// True for a scene path listed in ActorPaths; such an object is captured together with its
        /// whole tree.
        /// </summary>
        internal static bool SourcePath(string path) => ActorPaths.Contains(path);

        internal bool Contains(Component c) => c && Contains(c.gameObject);

        /// <summary>
        /// Walks from g up through its parents and reports whether g or any ancestor is a captured
        /// root; a null or destroyed object is never contained. Example: a weapon under a captured
        /// character's hand bone is contained because the walk eventually reaches a captured root.
        /// </summary>
        internal bool Contains(GameObject g)
        {
            if (!g) return false;
            for (var t = g.transform; t; t = t.parent) {
                if (rootIDs.Contains(t.gameObject.GetInstanceID()))
                    return true;
            }

            return false;
        }

        internal bool Owns(MonoBehaviour c) => Contains(c as Component);

        /// <summary>
        /// Live captured characters that carry a CharacterAI component.
        /// </summary>
        internal IEnumerable<Character> Combatants =>
            scripts.OfType<Character>()
                .Where(c => c && c.GetComponent<CharacterAI>());

        /// <summary>
        /// Returns the first captured character whose name starts with the given prefix. It works
        /// only before actor startup: once Started is set it throws, and First throws if no
        /// character matches.
        /// </summary>
        internal Character GuardSource
        {
            get
            {
                if (lifecycle.Started)
                    throw new InvalidOperationException(
                        "Guard template requested after actor initialization.");
                return scripts.OfType<Character>()
                    .First(c => c && c.name.StartsWith("NewBanditEquip_StandardBasic",
                        StringComparison.Ordinal));
            }
        }

        /// <summary>
        /// Capture-time enabled flag of a captured Behaviour; the indexer throws for one that was
        /// not captured.
        /// </summary>
        internal bool OriginalBehaviour(Behaviour component) => behaviours[component];

        internal bool OriginalCollider(Collider component) => colliders[component];

        /// <summary>
        /// Copies only the two captured flags of source onto copy. Source must be a captured
        /// Rigidbody, or the lookup throws.
        /// </summary>
        internal void RestoreOriginalBody(Rigidbody source, Rigidbody copy)
        {
            var original = bodies[source];
            copy.isKinematic = original.Kinematic;
            copy.detectCollisions = original.Collisions;
        }

        /// <summary>
        /// Any waiter outside the captured trees always passes. Captured waiters are refused once
        /// Dispose has begun stopping, and the region entry waiter is also refused at any time Tick
        /// is not running it.
        /// </summary>
        internal bool AllowRegionEntry(NodeTreeWaitForLoading waiter) =>
            (!stopping || !Contains(waiter)) &&
            (waiter != regionEntry || runningRegionEntry);

        /// <summary>
        /// Components outside captured trees always pass; captured ones defer to the lifecycle
        /// gate, keyed by the method's name.
        /// </summary>
        internal bool AllowLifecycle(MonoBehaviour c, MethodBase m) =>
            !Contains(c) || lifecycle.Allow(c, m, m.Name);

        // Mirror each MonoBehaviour lifecycle. Captured actors cannot tick or react
        // to physics before their saved characters, inventory, and AI have returned.
        internal bool AllowMessage(Component c, string name)
        {
            // Messages to components outside captured trees are never filtered.
            if (!Contains(c)) return true;
            // A captured CharacterStats may Reset only after startup or while the gate is inside
            // that same component's Awake.
            if (name == "Reset" && c is CharacterStats) {
                return lifecycle.Started ||
                    lifecycle.IsInvoking(c as MonoBehaviour, "Awake");
            }
            // OnEnable follows the gate's decision for this particular component.
            if (name == "OnEnable")
                return lifecycle.CanEnable(c as MonoBehaviour);
            // Teardown callbacks are refused until Activate has set Started.
            if (name == "OnDisable" || name == "OnDestroy")
                return lifecycle.Started;
            // Physics contacts are refused until Complete has set Ready.
            if (name.StartsWith("OnTrigger", StringComparison.Ordinal) ||
                name.StartsWith("OnCollision", StringComparison.Ordinal))
                return Ready;

            // Update, LateUpdate and FixedUpdate are held until Ready.
            if (name == "Update" || name == "LateUpdate" ||
                name == "FixedUpdate") {
                // The captured squad manager also needs Tick to have found the player outdoors.
                if (c == manager) return Ready && spawnGameplay;
                // Items and starting equipment may update once saved states are restored, one
                // stage before Ready.
                if (c is Item || c is StartingEquipment)
                    return lifecycle.Restored;
                return Ready;
            }

            // Every other lifecycle callback belongs to initialization, so
            // returning to the pool cannot restart it.
            return lifecycle.Started;
        }

        /// <summary>
        /// Searches from the runtime type up to, but excluding, MonoBehaviour for a parameterless
        /// instance method of any visibility declared at that level. The most derived declaration
        /// wins, and Unity base members are never returned; the result is null when none exists.
        /// </summary>
        private static MethodInfo Method(Type type, string name)
        {
            for (; type != null && type != typeof(MonoBehaviour);
                 type = type.BaseType) {
                var m = type.GetMethod(name,
                    BindingFlags.Public | BindingFlags.NonPublic |
                    BindingFlags.Instance | BindingFlags.DeclaredOnly,
                    null, Type.EmptyTypes, null);
                if (m != null) return m;
            }

            return null;
        }

        /// <summary>
        /// Calls a named parameterless lifecycle method through the gate, which receives the
        /// MethodInfo and the name. A missing method or destroyed component makes this a silent
        /// no-op. A result that is an IEnumerator, such as a coroutine Start, is run with
        /// Plugin.Instance.StartCoroutine.
        /// </summary>
        private void Invoke(MonoBehaviour component, string name)
        {
            if (!component) return;
            var method = Method(component.GetType(), name);
            if (method == null) return;
            lifecycle.Invoke(component, method, () => {
                var result = method.Invoke(component, null);
                var co = result as System.Collections.IEnumerator;
                if (co != null) Plugin.Instance.StartCoroutine(co);
            }, name);
        }

        internal void Capture(Scene scene)
        {
            // Include a target holder only to reach its named actor descendants; a
            // complete tree is captured once rather than also as a parent.
            var authored = new HashSet<GameObject>();
            // Candidates come from three sources: roots named by a source path, the side quest
            // holder path at any depth, and every character whose own path is not a source path.
            foreach (var root in scene.GetRootGameObjects()) {
                if (SourcePath(root.name)) authored.Add(root);
                foreach (var transform in root.GetComponentsInChildren<Transform>(true)) {
                    if (OutdoorEnvironment.PathOf(transform) ==
                            "_SideQuests_Holder/MichelAberdeen")
                        authored.Add(transform.gameObject);
                }
                foreach (var actor in root.GetComponentsInChildren<Character>(true)) {
                    if (!SourcePath(OutdoorEnvironment.PathOf(actor.transform)))
                        authored.Add(actor.gameObject);
                }
            }

            // The candidates are copied first so the predicate reads a fixed list, and any
            // candidate lying inside another candidate is dropped. Example: a character under a
            // source-path root is added on its own and then removed, because that root already
            // covers it.
            var parents = authored.ToArray();
            authored.RemoveWhere(g => parents.Any(p =>
                p != g && g.transform.IsChildOf(p.transform)));

            foreach (var g in authored) {
                roots.Add(g);
                rootIDs.Add(g.GetInstanceID());
                // Each object belongs to exactly one remaining tree, so Add meets no repeated key
                // within one capture.
                foreach (var t in g.GetComponentsInChildren<Transform>(true))
                    active.Add(t.gameObject, t.gameObject.activeSelf);

                foreach (var b in g.GetComponentsInChildren<Behaviour>(true))
                    behaviours.Add(b, b.enabled);

                foreach (var c in g.GetComponentsInChildren<Collider>(true))
                    colliders.Add(c, c.enabled);

                foreach (var body in g.GetComponentsInChildren<Rigidbody>(true)) {
                    bodies.Add(body, new Body {
                        Kinematic = body.isKinematic,
                        Collisions = body.detectCollisions
                    });
                }

                foreach (var particle in g.GetComponentsInChildren<ParticleSystem>(true)) {
                    if ((particle.isPlaying || particle.main.playOnAwake) &&
                            particle.gameObject.activeInHierarchy)
                        particles.Add(particle);
                }

                foreach (var script in g.GetComponentsInChildren<MonoBehaviour>(true)) {
                    scripts.Add(script);
                    lifecycle.Capture(script);
                }
            }

            // Single throws unless there is exactly one captured squad manager, exactly one preset
            // manager, and exactly one waiter at RegionEntryPath.
            manager = scripts.OfType<AISquadManager>().Single();
            presets = scripts.OfType<AISceneManager>().Single();
            regionEntry = scripts.OfType<NodeTreeWaitForLoading>().Single(w =>
                OutdoorEnvironment.PathOf(w.transform) == RegionEntryPath);
            if (!regionEntry.GetComponent<GraphOwner>())
                throw new InvalidOperationException("Native outdoor entry quest graph is missing.");

            authoredSquads = scripts.OfType<AISquad>().ToArray();
            // Inactive spawn points are excluded here, so they take part in neither the count
            // check below nor the table comparison in Complete.
            spawnPoints = manager.GetComponentsInChildren<AISquadSpawnPoint>(true)
                .Where(p => p.gameObject.activeInHierarchy).ToArray();
            // Capture rejects a scene whose character, squad, dialogue NPC or active spawn point
            // counts differ from these fixed values, before any actor is moved.
            if (scripts.OfType<Character>().Count() != 76 ||
                    scripts.OfType<AISquad>().Count() != 41 ||
                    scripts.OfType<SNPC>().Count() != 3) {
                throw new InvalidOperationException(
                    "Authored outdoor actor inventory differs from the inspected scene.");
            }
            if (spawnPoints.Length != 154)
                throw new InvalidOperationException("Authored outdoor spawn point inventory differs from the inspected scene.");

            // Every character UID must be non-empty and unique among captured characters.
            foreach (var c in scripts.OfType<Character>()) {
                var uid = (string)c.UID;
                if (string.IsNullOrEmpty(uid) || !ids.Add(uid))
                    throw new InvalidOperationException("Missing or duplicate outdoor character UID: " + uid);
            }
            // Each merchant pouch is recorded as its holder UID behind a fixed prefix.
            foreach (var m in scripts.OfType<Merchant>())
                ids.Add("MerchantPouch_" + (string)m.HolderUID);
        }

        internal void Activate(Scene city, Action<MonoBehaviour> release,
            IEnumerable<CharacterSaveData> saved, Action<string> log,
            IEnumerable<string> savedSouls = null,
            IEnumerable<BasicSaveData> savedItems = null)
        {
            // A null savedSouls or saved argument becomes an empty collection; ToDictionary throws
            // if two saves share a UID.
            usedSouls = new List<string>(savedSouls ?? new string[0]);
            var saves = (saved ?? new CharacterSaveData[0]).ToDictionary(r => r.UID);
            // The native manager coexists with town combat. Preserve that state and
            // keep area-specific presets owned by this inactive subgroup. Combat is
            // suspended until the outdoor scene's own first spawn check has run.
            foreach (var c in scripts.OfType<Character>()) {
                // Activation aborts before anything moves if the character manager already knows
                // any captured UID.
                if (CharacterManager.Instance.GetCharacter((string)c.UID))
                    throw new InvalidOperationException(
                        "Outdoor actor UID already registered: " + (string)c.UID);
            }
            hostSquads = AISquadManager.Instance;
            hostPresets = AISceneManager.Instance;
            // A host manager that already owns squads aborts activation. A host manager without
            // squads is disabled, and its previous enabled flag is kept for Dispose.
            if (hostSquads && hostSquads.GetComponentsInChildren<AISquad>(true).Length != 0)
                throw new InvalidOperationException(
                    "Unexpected town combat squads; their manager must not be replaced.");
            if (hostSquads) {
                hostSquadsEnabled = hostSquads.enabled;
                hostSquads.enabled = false;
            }

            foreach (var root in roots)
                if (root.scene != city) {
                    // Detaching first makes the object a scene root, which MoveGameObjectToScene
                    // requires; its world position is kept.
                    root.transform.SetParent(null, true);
                    SceneManager.MoveGameObjectToScene(root, city);
                }

            // The caller's release callback sees every script after the move and before any state
            // is restored.
            foreach (var script in scripts) release(script);

            // Snapshots are reapplied in this order: activation, rigidbody flags, collider flags,
            // then behaviour flags. NavMeshAgents keep whatever enabled state they have now.
            foreach (var activeState in active)
                if (activeState.Key) activeState.Key.SetActive(activeState.Value);

            foreach (var b in bodies)
                if (b.Key) {
                    b.Key.isKinematic = b.Value.Kinematic;
                    b.Key.detectCollisions = b.Value.Collisions;
                }
            foreach (var c in colliders)
                if (c.Key) c.Key.enabled = c.Value;

            foreach (var behaviour in behaviours)
                if (behaviour.Key && !(behaviour.Key is NavMeshAgent))
                    behaviour.Key.enabled = behaviour.Value;
            // Graphs and blackboards are deserialized by hand before any Awake runs.
            foreach (var graph in scripts.OfType<GraphOwner>())
                if (graph.graph) graph.graph.Deserialize();
            foreach (var blackboard in scripts.OfType<Blackboard>())
                ((ISerializationCallbackReceiver)blackboard).OnAfterDeserialize();

            // Only items with an owning character take part. An owner is reconciled only when its
            // save exists and is not a new save; sourceEquipped maps that owner's UID to the item
            // IDs it carries. Example: an owner saved with items 1 and 2 maps to {1, 2}, while an
            // owner with no save is left out and its items stay untouched.
            var characterItems = scripts.OfType<Item>()
                .Where(i => ActorEquipmentRestore.Owner(i)).ToArray();
            var sourceEquipped = new Dictionary<string, HashSet<int>>();
            foreach (var item in characterItems) {
                var owner = (string)ActorEquipmentRestore.Owner(item).UID;
                CharacterSaveData saveData;
                if (saves.TryGetValue(owner, out saveData) && !saveData.NewSave) {
                    HashSet<int> items;
                    if (!sourceEquipped.TryGetValue(owner, out items))
                        sourceEquipped.Add(owner, items = new HashSet<int>());
                    items.Add(item.ItemID);
                }
            }
            // The records combine saved item data with that map. Discarded records accumulate in
            // DiscardedEquipment, and each reconciled item is prepared with the UID the records
            // assign to its owner and ItemID.
            var equipmentRecords =
                new ActorEquipmentRecords(savedItems ?? new BasicSaveData[0], sourceEquipped);
            DiscardedEquipment.UnionWith(equipmentRecords.Discarded);
            foreach (var item in characterItems) {
                var owner = (string)ActorEquipmentRestore.Owner(item).UID;
                if (sourceEquipped.ContainsKey(owner))
                    ActorEquipmentRestore.Prepare(item,
                        equipmentRecords.EquippedUID(owner, item.ItemID));
            }
            // Entries destroyed by this point are pruned, so the startup loops see only live
            // components.
            scripts.RemoveAll(s => !s);
            particles.RemoveAll(p => !p);
            log("Outdoor hand equipment reconciled before native startup; " +
                DiscardedEquipment.Count +
                " repeated default weapon records excluded from this load.");

            // Awake runs first for the squad manager and the preset manager, then for active
            // characters.
            Invoke(manager, "Awake");
            Invoke(presets, "Awake");
            foreach (var c in scripts.OfType<Character>())
                if (c.gameObject.activeInHierarchy) Invoke(c, "Awake");

            // The remaining active scripts, excluding characters and both managers and squads,
            // wake in this order: graph owners, then waiters, then everything else, with squad
            // members last.
            foreach (var script in scripts.Where(s =>
                        !(s is Character) && !(s is AISquadManager) &&
                        !(s is AISceneManager) && !(s is AISquad)).OrderBy(s =>
                            s is GraphOwner ? 0 : s is NodeTreeWaitForLoading ? 1 :
                            s is AISquadMember ? 3 : 2)) {
                if (script.gameObject.activeInHierarchy)
                    Invoke(script, "Awake");
            }
            // Every character needs stats with finite health. Health must also be above zero when
            // StartingHealth is positive, or when it is negative and BaseMaxHealth is positive.
            // Example: StartingHealth 100 with CurrentHealth 0 throws, while StartingHealth 0
            // checks only for NaN or infinity.
            foreach (var c in scripts.OfType<Character>()) {
                var stats = c.Stats;
                if (!stats || float.IsNaN(stats.CurrentHealth) ||
                        float.IsInfinity(stats.CurrentHealth) ||
                        ((stats.StartingHealth > 0f ||
                          (stats.StartingHealth < 0f &&
                           stats.BaseMaxHealth > 0f)) &&
                         stats.CurrentHealth <= 0f))
                    throw new InvalidOperationException(
                        "Native outdoor actor vitals did not initialize: " +
                        (string)c.UID);
            }
            // Native CharacterStats initializes each instance in Awake, after its
            // placed-prefab Reset. Calling Reset here would reinitialize its MaxStat
            // modifiers and multiply health on every entry. Awake's conditional
            // StartingHealth write restores current health without that half-applied
            // reinitialization.
            // A squad's movement helper is a sibling component. Initialize the root's
            // ordinary squad data first so its awake callback finds that helper.
            foreach (var squad in scripts.OfType<AISquad>())
                if (squad.gameObject.activeInHierarchy) Invoke(squad, "Awake");

            // Started is set before OnEnable runs; from here AllowMessage also admits teardown and
            // the other initialization messages.
            lifecycle.Started = true;
            foreach (var script in scripts)
                if (script && script.enabled && script.gameObject.activeInHierarchy)
                    Invoke(script, "OnEnable");

            // Start runs for enabled, active scripts except characters, items, starting equipment,
            // camping and defeat holders, with graph owners first and waiters second.
            foreach (var script in scripts.Where(s =>
                        !(s is Character) && !(s is Item) &&
                        !(s is StartingEquipment) &&
                        !(s is CampingEventHolder) &&
                        !(s is DefeatScenariosContainer)).OrderBy(s =>
                            s is GraphOwner ? 0 : s is NodeTreeWaitForLoading ? 1 : 2)) {
                if (script && script.enabled && script.gameObject.activeInHierarchy)
                    Invoke(script, "Start");
            }
            // Each character starts and then loads its save, if one exists, regardless of its
            // enabled or active state. Saved state therefore lands after native Start and before
            // items and starting equipment start.
            foreach (var c in scripts.OfType<Character>()) {
                Invoke(c, "Start");
                if (saves.TryGetValue((string)c.UID, out CharacterSaveData data))
                    c.LoadCharSave(data);
            }
            foreach (var item in scripts.OfType<Item>()) {
                if (item && item.enabled && item.gameObject.activeInHierarchy)
                    Invoke(item, "Start");
            }
            // StartingEquipment starts only after every character has loaded its save, and
            // InitWanted follows each Start.
            foreach (var c in scripts.OfType<Character>()) {
                var equipment = c.GetComponent<StartingEquipment>();
                if (equipment) {
                    Invoke(equipment, "Start");
                    equipment.InitWanted();
                }
            }

            // Restored opens Update for items and equipment; camping and defeat holders start only
            // after that.
            lifecycle.Restored = true;
            foreach (var camp in scripts.OfType<CampingEventHolder>())
                Invoke(camp, "Start");
            foreach (var holder in scripts.OfType<DefeatScenariosContainer>())
                Invoke(holder, "Start");

            log(
                "Outdoor actors initialized: 76 characters, 41 " +
                "authored squads, 3 dialogue NPC variants; native saved character " +
                "states applied before starting equipment.");
        }

        /// <summary>
        /// Meant to be polled; reason names the first actor or merchant still pending. A destroyed
        /// character, or a UID registered to a different instance, throws instead of waiting.
        /// </summary>
        internal bool Settled(out string reason)
        {
            foreach (var c in scripts.OfType<Character>()) {
                if (!c)
                    throw new InvalidOperationException(
                        "An authored outdoor character was destroyed during startup.");
                if (CharacterManager.Instance.GetCharacter(
                        (string)c.UID) != c) {
                    throw new InvalidOperationException(
                        "Outdoor actor registration differs from its authored identity: " +
                        (string)c.UID);
                }
                // Waits while a character's Start has not finished or its inventory or pouch is
                // missing.
                if (!c.IsStartInitDone || !c.Inventory ||
                        !c.Inventory.Pouch) {
                    reason = "actor inventory " + (string)c.UID;
                    return false;
                }
                var equipment = c.GetComponent<StartingEquipment>();
                // Reads StartingEquipment's private initialized flag. If the flag is unset, saves
                // are restored and items are loaded and synced, one Update is run directly and the
                // flag is read again. The reason string reports which of those conditions held.
                if (equipment && !(bool)typeof(StartingEquipment).GetField(
                        "m_initialized", BindingFlags.NonPublic |
                        BindingFlags.Instance).GetValue(equipment)) {
                    var items = ItemManager.Instance;
                    if (lifecycle.Restored && items && items.SceneLoaded &&
                            items.IsAllItemSynced)
                        Invoke(equipment, "Update");
                    if (equipment && !(bool)typeof(StartingEquipment).GetField(
                            "m_initialized", BindingFlags.NonPublic |
                            BindingFlags.Instance).GetValue(equipment)) {
                        reason = "actor equipment " + (string)c.UID +
                            " (active=" + c.gameObject.activeInHierarchy +
                            ", helper enabled=" + equipment.enabled +
                            ", scene loaded=" + ((bool)items &&
                            items.SceneLoaded) + ", items synced=" +
                            ((bool)items && items.IsAllItemSynced) + ")";
                        return false;
                    }
                    if (!items || !items.IsAllItemSynced) {
                        reason = "actor equipment item synchronization " +
                            (string)c.UID;
                        return false;
                    }
                }
            }

            // Every live merchant needs its pouch before startup counts as settled.
            foreach (var merchant in scripts.OfType<Merchant>()) {
                if (merchant && !merchant.MerchantPouch) {
                    reason = "outdoor merchant pouch";
                    return false;
                }
            }
            reason = null;
            return true;
        }

        /// <summary>
        /// Completes startup once Settled passes. It verifies that the native squad and spawn
        /// tables match what Capture found, runs the deferred late passes, and sets Ready.
        /// </summary>
        internal void Complete(Action<string> log)
        {
            string reason;
            if (!Settled(out reason))
                throw new InvalidOperationException("Outdoor actor startup incomplete: " + reason);
            // m_allSquads is read by reflection and its Values are enumerated. That set must equal
            // the captured squads regardless of order, and the manager must report every squad
            // initialized.
            var registered = SquadField("m_allSquads").GetValue(manager);
            var values = (IEnumerable<AISquad>)registered.GetType().GetProperty(
                "Values").GetValue(registered, null);
            if (!new HashSet<AISquad>(values).SetEquals(authoredSquads) ||
                    !manager.AllSquadInitialized)
                throw new InvalidOperationException(
                    "Native outdoor squad registration or member initialization is incomplete.");
            // Observe, rather than assume, that native initialization retained the
            // authored spawn table; exact identity proves this saved session is the
            // complete outdoor grid and not a leftover town preset.
            var registeredPoints = (AISquadSpawnPoint[])SquadField(
                "m_spawnPoints").GetValue(manager);
            // The native spawn table must hold exactly the captured active points; a null table
            // also fails.
            if (registeredPoints == null ||
                    !new HashSet<AISquadSpawnPoint>(registeredPoints).SetEquals(
                        spawnPoints)) {
                throw new InvalidOperationException(
                    "Native outdoor spawn scheduler did not capture its authored points.");
            }
            // Each squad needs at least one member, and every member must have its AI and
            // character and point back to this squad.
            foreach (var squad in authoredSquads) {
                if (squad.MemberCount == 0 || squad.Members.Any(m =>
                        !m.CharAI || !m.Character || m.CharAI.AISquad != squad)) {
                    throw new InvalidOperationException(
                        "Native outdoor squad member cache is incomplete: " +
                        squad.name);
                }
            }

            // Native initialization could not do its ordinary pass before actors
            // existed and is not rerun by the next outdoor scene. Do that pass once at
            // the gate: first make nonterritorial squads ready for encounter exits,
            // then establish each authored territorial squad's home grid.
            Invoke(manager, "CheckSquadsDisable");
            Invoke(manager, "LateInit");
            // Invoke reports nothing, so success is read from the manager's private late-init
            // flag.
            if (!(bool)SquadField("m_lateInitDone").GetValue(manager))
                throw new InvalidOperationException(
                    "Native outdoor squad late initialization did not finish.");
            // LateInit runs only for characters that have not done it, and every live character
            // then gets the overall-loading callback.
            foreach (var actor in scripts.OfType<Character>().Where(a => a)) {
                if (!actor.IsLateInitDone) actor.LateInit();
                Invoke(actor, "OnOverallLoadingDone");
            }

            foreach (var activator in scripts.OfType<EventActivator>())
                if (activator && activator.gameObject.activeInHierarchy) {
                    // A LateInit already scheduled with Invoke is cancelled and run now, so it
                    // does not also fire later; the activator's UID joins ids.
                    activator.CancelInvoke("LateInit");
                    Invoke(activator, "LateInit");
                    var uid = (string)activator.UID;
                    if (!string.IsNullOrEmpty(uid)) ids.Add(uid);
                }

            foreach (var soul in scripts.OfType<SoulSpot>()) {
                if (soul) {
                    // Native SoulSpot.Init only publishes an unconstrained spot into
                    // its zone. Its MapMagic-dependent disable/visual flow fires while
                    // overworld grids are being created and, for an indoor capture, can
                    // seed defaults before this scene's authentic data is available.
                    soul.Init();
                    // Each non-empty soul spot UID joins ids.
                    var uid = (string)soul.UID;
                    if (!string.IsNullOrEmpty(uid)) ids.Add(uid);
                }
            }
            // Every captured actor and soul was created with real persistent IDs.
            // Restore the base-game used-soul records only now, after those spots
            // exist, and before any prompt, dialogue, or reward is searched.
            if (EnvironmentConditions.Instance)
                EnvironmentConditions.Instance.LoadSoulSpots(usedSouls);

            // Every enabled waiter except the region entry one starts its tree here and has its
            // graph updated once; Tick starts the region entry waiter.
            foreach (var waiter in scripts.OfType<NodeTreeWaitForLoading>())
                if (waiter && waiter.enabled && waiter != regionEntry) {
                    Invoke(waiter, "StartTree");
                    var graph = waiter.GetComponent<GraphOwner>();
                    if (graph) graph.UpdateBehaviour();
                }

            // Play(false) starts only the recorded system, not its children; a child plays only if
            // it was recorded itself.
            foreach (var particle in particles)
                if (particle && particle.gameObject.activeInHierarchy)
                    particle.Play(false);

            // Ready is set last, so any exception above leaves it false.
            lifecycle.Ready = true;
            log.Invoke("Outdoor actor initialization finished: " +
                authoredSquads.Length + " registered squads, " +
                spawnPoints.Length + " active native spawn points; native reserve/static pass completed. Encounter spawning starts after final outdoor arrival.");
        }

        /// <summary>
        /// Current world positions of the captured active spawn points, read again on each
        /// enumeration.
        /// </summary>
        internal IEnumerable<Vector3> SpawnPositions =>
            spawnPoints.Select(p => p.transform.position);

        internal void Tick(bool outdoor, Action<string> log)
        {
            // This tick belongs to the GameManager scene loader's external polling.
            // The overall-loading and pause flags are exactly what cue native entry
            // quests and start its squad scheduler; the load is not yet final here.
            spawnGameplay = Ready && outdoor;
            // Leaving the outdoors clears questOutside, so the entry quest runs again on the next
            // outdoor stay.
            if (!outdoor) questOutside = false;
            // Nothing runs before Ready, while loading is unfinished, while gameplay is paused, or
            // on a client that is not the Photon master.
            if (!spawnGameplay || !NetworkLevelLoader.Instance.IsOverallLoadingDone ||
                NetworkLevelLoader.Instance.IsGameplayPaused ||
                !PhotonNetwork.isMasterClient)
                return;

            if (!questOutside) {
                var graph = regionEntry.GetComponent<GraphOwner>();
                if (!graph || !regionEntry.enabled)
                    throw new InvalidOperationException(
                        "Native outdoor entry quest graph is unavailable.");
                // runningRegionEntry lets AllowRegionEntry pass the region entry waiter for this
                // call only, and finally clears it even on an exception. If an exception occurs,
                // questOutside stays false and the next tick retries.
                runningRegionEntry = true;
                try {
                    graph.StopBehaviour(true);
                    Invoke(regionEntry, "StartTree");
                    graph.UpdateBehaviour();
                    questOutside = true;
                } finally {
                    runningRegionEntry = false;
                }
                log("Native outdoor arrival quest checks completed at the player's outdoor position.");
            }
            if (spawnStarted) return;

            // Native entrance already ran its one-time quest pass before the world
            // players replaced the host player's city scene record. Do not cue it again:
            // the next native manager tick performs the persisted/first spawn check.
            Invoke(manager, "Update");
            // Each qualifying tick drives one manager Update and reads the private first-spawn
            // flag. Once that flag is set, spawnStarted latches and this polling stops.
            spawnStarted = (bool)SquadField("m_firstSpawnDone").GetValue(manager);
            if (spawnStarted)
                log("Outdoor native spawn scheduler started. " + Diagnostics());
        }

        /// <summary>
        /// One-line summary of squad counts, living actors, enabled AI and navigation agents on the
        /// NavMesh, used for logging.
        /// </summary>
        internal string Diagnostics() =>
            "squads in play=" + manager.SquadsInPlay.Count +
            ", reserve=" + manager.SquadsInReserve.Count +
            ", living reserve squads=" + manager.SquadsInReserve.Count(
                s => s && s.SquadAlive(false)) +
            ", alive actors total=" + scripts.OfType<Character>().Count(
                c => c && c.Alive) +
            ", alive active actors=" +
                scripts.OfType<Character>().Count(c => c &&
                    c.gameObject.activeInHierarchy && c.Alive) +
            ", enabled AI=" + scripts.OfType<CharacterAI>().Count(ai =>
                ai && ai.enabled && ai.gameObject.activeInHierarchy) +
            ", navigation-bound agents=" + behaviours.Keys.OfType<NavMeshAgent>().Count(a =>
                a && a.enabled && a.gameObject.activeInHierarchy && a.isOnNavMesh) + ", first spawn checked=" +
            spawnStarted + ", random spawning=" + manager.RandomSpawnEnabled + ".";

        internal void RefreshMerchants()
        {
            // Destination lists are gathered when city fast travel is entered. The
            // outdoor scene's first shop UI can occur before later scripts finish, so
            // use only the native method for presented content; do not inject anything.
            foreach (var merchant in scripts.OfType<MerchantFastTravel>())
                if (merchant && merchant.enabled)
                    merchant.RefreshTravelDestinations();
        }

        /// <summary>
        /// Runs deferred defeat activation for the captured scenarios, plus those under selected
        /// when one is given. A scenario is chosen by reading its private loading registration
        /// flag.
        /// </summary>
        internal void ResumeDeferredDefeat(DefeatScenariosContainer selected = null)
        {
            // A missing field throws instead of silently skipping every scenario.
            var registration = typeof(DefeatScenario).GetField(
                "m_registeredGameplayLoadingDoneEvent",
                BindingFlags.NonPublic | BindingFlags.Instance);
            if (registration == null)
                throw new MissingFieldException("DefeatScenario loading registration");
            var defeats = scripts.OfType<DefeatScenario>().Concat(
                selected ? selected.GetComponentsInChildren<DefeatScenario>(true)
                    : new DefeatScenario[0]).Distinct();
            foreach (var defeat in defeats) {
                // Only scenarios whose loading-done registration is already gone are resumed;
                // the native event still runs the registered ones. The selected container can add
                // its own scenarios, and Distinct keeps any scenario from running twice.
                if (defeat && !((bool)registration.GetValue(defeat))) {
                    // The host instance that received the save update defers activation
                    // while a remote party is active. Its registration is already gone,
                    // so run only the guarded, idempotent outdoor activation after this
                    // scene's own saved load has become the authoritative gameplay state.
                    Invoke(defeat, "OnGameplayLoadingDone");
                    Invoke(defeat, "OnOverallLoadingDone");
                }
            }
        }

        /// <summary>
        /// The first call sets stopping, then stops and disables every captured waiter and graph;
        /// later calls skip that part. Every call clears Ready and returns each singleton to its
        /// host only if it still points at the captured instance. The host manager's enabled flag
        /// is also restored.
        /// </summary>
        public void Dispose()
        {
            if (!stopping) {
                stopping = true;
                foreach (var waiter in scripts.OfType<NodeTreeWaitForLoading>())
                    if (waiter) {
                        // A pending scheduled StartTree is cancelled before the waiter is
                        // disabled.
                        waiter.CancelInvoke("StartTree");
                        waiter.enabled = false;
                    }
                foreach (var graph in scripts.OfType<GraphOwner>())
                    if (graph) {
                        graph.StopBehaviour(true);
                        graph.enabled = false;
                    }
            }
            lifecycle.Ready = false;
            if (AISquadManager.Instance == manager)
                AISquadManager.Instance = hostSquads;
            if (AISceneManager.Instance == presets)
                AISceneManager.Instance = hostPresets;
            if (hostSquads)
                hostSquads.enabled = hostSquadsEnabled;
        }

        /// <summary>
        /// Closes spawning, clears both Ready and Restored, and deactivates each live root. Unlike
        /// Dispose, it leaves singletons, graphs and the host manager untouched.
        /// </summary>
        internal void Suspend()
        {
            spawnGameplay = false;
            lifecycle.Ready = lifecycle.Restored = false;
            foreach (var g in roots) if (g) g.SetActive(false);
        }
    }
}
