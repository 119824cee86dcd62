/*
 * Takes selected items from a loaded scene, moves them into the city scene under stable save UIDs,
 * and restarts their components in a controlled order. Capture runs first and snapshots each
 * qualifying item's scripts and enabled, collider and rigidbody states; Activate then filters
 * those snapshots by position, checks every UID, and restores the states before calling
 * ProcessInit and running loot and interaction startup through ResourceLootStartup. Contains,
 * AllowLootStart and AllowInteractionStart answer, for other code, whether a component belongs to
 * an activated item and may start. Initialized is polled until every activated item and its loot
 * is ready, and Validate checks the final result against the expected saved UIDs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace OpenCierzo
{
    /// <summary>
    /// Activates native authored outdoor resources without registering a second item.
    /// </summary>
    internal sealed class WorldResources
    {
        /// <summary>
        /// Snapshot of one captured item, taken while its own scene still holds it, so that
        /// Activate can restore the same enabled and physics states after moving it.
        /// </summary>
        private sealed class Candidate
        {
            internal Item Item;
            internal bool Loose;
            internal string SourceUID;
            internal string SceneName;
            internal string SaveUID;
            internal MonoBehaviour[] Scripts;
            /// <summary>
            /// Enabled flag of every non-null Behaviour under the item, keyed by component, as it
            /// was at capture time.
            /// </summary>
            internal Dictionary<Behaviour, bool> Behaviours;
            internal Dictionary<Collider, bool> Colliders;
            /// <summary>
            /// Instance IDs of scripts whose GameObject was active in the hierarchy at capture;
            /// only these get their Awake replayed.
            /// </summary>
            internal HashSet<int> AwakeObjects;
            /// <summary>
            /// Each array holds isKinematic at index 0 and detectCollisions at index 1.
            /// </summary>
            internal Dictionary<Rigidbody, bool[]> Bodies;
        }

        /// <summary>
        /// Looked up once; Capture refuses to run when this field cannot be found.
        /// </summary>
        private static readonly FieldInfo QuestOnGather =
            typeof(SelfFilledItemContainer).GetField("m_questEventOnGather", BindingFlags.Instance | BindingFlags.NonPublic);
        /// <summary>
        /// Components of loose items that already exist in the save; their source objects are
        /// deactivated rather than imported.
        /// </summary>
        private readonly HashSet<Component> retiredSources = new HashSet<Component>();
        private readonly List<Candidate> candidates = new List<Candidate>();
        private readonly List<Item> active = new List<Item>();
        /// <summary>
        /// Instance IDs of the GameObjects of activated items, used by Contains to test whole
        /// hierarchies.
        /// </summary>
        private readonly HashSet<int> roots = new HashSet<int>();
        /// <summary>
        /// Save UIDs of non-loose activated items; looseIDs holds the loose ones, so the two sets
        /// never share an entry from the same candidate.
        /// </summary>
        private readonly HashSet<string> ids = new HashSet<string>();
        private readonly HashSet<string> looseIDs = new HashSet<string>();
        private readonly ResourceLootStartup lootStartup = new ResourceLootStartup();
        /// <summary>
        /// Describes the first item still pending, as written by Initialized.
        /// </summary>
        internal string WaitingFor = "resource initialization";

        internal bool RetiredSource(Component c)
        {
            return retiredSources.Contains(c);
        }

        internal IEnumerable<string> IDs { get { return ids; } }

        internal IEnumerable<string> LooseIDs { get { return looseIDs; } }

        /// <summary>
        /// Adds candidates without clearing earlier ones, so several scenes can be captured before
        /// one Activate call.
        /// </summary>
        internal void Capture(Scene scene)
        {
            if (QuestOnGather == null) throw new InvalidOperationException("Missing native resource quest-event field.");
            foreach (GameObject root in scene.GetRootGameObjects())
            {
                foreach (Item item in root.GetComponentsInChildren<Item>(true))
                {
                    // Matches only a plain Item with ItemID 9200010 that has an InteractionHelp
                    // and sits at the exact path or a numbered copy such as
                    // "Interactions/9200010_Message (2)".
                    bool sign = item.GetType() == typeof(Item) && item.ItemID == 9200010 &&
                        item.GetComponentsInChildren<InteractionHelp>(true).Length > 0 &&
                        (OutdoorEnvironment.PathOf(item.transform) == "Interactions/9200010_Message" ||
                         OutdoorEnvironment.PathOf(item.transform).StartsWith(
                             "Interactions/9200010_Message (", StringComparison.Ordinal));
                    bool native = item.GetType() == typeof(Gatherable) || item.GetType() == typeof(TreasureChest);
                    // Loose items are ordinary items that are neither scene-persistent nor marked
                    // non-savable and live under the loot region path.
                    bool loose = !sign && !native && !item.ScenePersistent && !item.NonSavable &&
                        OutdoorEnvironment.PathOf(item.transform).StartsWith(
                            "Interactions/Loot/Region/", StringComparison.Ordinal);
                    if (!native && !loose && !sign) continue;
                    // Disabled or inactive items and anything held under a Character are not
                    // captured.
                    if (!item.enabled || !item.gameObject.activeInHierarchy || item.GetComponentInParent<Character>() != null) continue;
                    MonoBehaviour[] scripts = item.GetComponentsInChildren<MonoBehaviour>(true);
                    // Hierarchies containing a second Item are skipped entirely, so an activated
                    // root never carries a nested item with its own registration.
                    if (scripts.Any(delegate(MonoBehaviour s) { return s != null && s is Item && s != item; })) continue;
                    // SourceUID keys loose items by path plus UID, so two loose items sharing a
                    // UID at different paths stay distinct; a sign with no UID falls back to its
                    // path alone.
                    candidates.Add(new Candidate
                    {
                        Item = item,
                        Loose = loose,
                        SourceUID = loose ? OutdoorEnvironment.PathOf(item.transform) + "\n" + item.UID : sign && string.IsNullOrEmpty(item.UID) ? OutdoorEnvironment.PathOf(item.transform) : item.UID,
                        SceneName = scene.name,
                        Scripts = scripts,
                        Behaviours = item.GetComponentsInChildren<Behaviour>(true).Where(delegate(Behaviour b){return b != null;}).ToDictionary(
                            delegate(Behaviour b){return b;},
                            delegate(Behaviour b){return b.enabled;}),
                        Colliders = item.GetComponentsInChildren<Collider>(true).ToDictionary(
                            delegate(Collider c){return c;},
                            delegate(Collider c){return c.enabled;}),
                        Bodies = item.GetComponentsInChildren<Rigidbody>(true).ToDictionary(
                            delegate(Rigidbody r){return r;},
                            delegate(Rigidbody r){return new bool[] { r.isKinematic, r.detectCollisions };}),
                        AwakeObjects = new HashSet<int>(scripts.Where(delegate(MonoBehaviour s){ return s != null && s.gameObject.activeInHierarchy; }).Select(delegate(MonoBehaviour s){ return s.GetInstanceID(); }))
                    });
                }
            }
        }

        /// <summary>
        /// Consumes all captured candidates and throws before moving anything if any UID check
        /// fails, because every check loop runs ahead of the activation loop.
        /// </summary>
        internal void Activate(Scene city, Vector3 seam, Vector3 outward, Action<MonoBehaviour> release,
            Action<string> log, IEnumerable<string> savedIDs = null, IEnumerable<string> savedLooseIDs = null)
        {
            Candidate[] found = candidates.Where(delegate(Candidate c)
            {
                // Keeps items more than 5 units past the seam along outward; with seam at the
                // origin and outward (1,0,0), an item at x = 7 passes and one at x = 3 is dropped
                // (the margin scales with outward's length).
                return c.Item != null && c.Item.gameObject.activeSelf &&
                    Vector3.Dot(c.Item.transform.position - seam, outward) > 5f;
            }).ToArray();
            HashSet<string> saved = new HashSet<string>(
                savedIDs == null ? new string[0] : savedIDs);
            HashSet<string> savedLoose = new HashSet<string>(
                savedLooseIDs == null ? new string[0] : savedLooseIDs);
            HashSet<string> sources = new HashSet<string>();
            foreach (Candidate candidate in found)
            {
                // The scene name is part of the key, so the same source UID in two captured scenes
                // is allowed.
                if (string.IsNullOrEmpty(candidate.SourceUID) ||
                    !sources.Add(candidate.SceneName + "\n" + candidate.SourceUID))
                    throw new InvalidOperationException(
                        "Outdoor source resource UID is missing or duplicated: " + candidate.SourceUID);
                // A candidate already registered under its own UID means the native game
                // initialized it, which Activate treats as an error.
                if (ItemManager.Instance.GetItem(candidate.Item.UID) == candidate.Item)
                    throw new InvalidOperationException(
                        "Outdoor resource initialized before isolation: " + candidate.SourceUID);
                // Loose items always get a hashed UID; non-loose items keep their source UID only
                // when the save already lists it, otherwise they get a hash of scene and source
                // UID.
                string uid = candidate.Loose
                    ? ImportedUID(candidate.SceneName + ".LooseItem", candidate.SourceUID)
                    : saved.Contains(candidate.SourceUID)
                        ? candidate.SourceUID
                        : ImportedUID(candidate.SceneName, candidate.SourceUID);
                candidate.SaveUID = uid;
                // Throws on a UID repeated in this run or already known to ItemManager; a saved
                // loose item is the one case allowed to be registered already.
                if (!(candidate.Loose ? looseIDs : ids).Add(uid) ||
                    (!candidate.Loose || !savedLoose.Contains(uid)) &&
                    ItemManager.Instance.GetItem(uid) != null)
                    throw new InvalidOperationException(
                        "Outdoor save UID is already registered: " + uid);
                if (!candidate.Loose && !candidate.Item.ScenePersistent)
                    throw new InvalidOperationException(
                        "Outdoor resource is not scene-persistent: " + uid);
                if (candidate.Loose && candidate.Item.NonSavable)
                    throw new InvalidOperationException(
                        "Outdoor loose item is not savable: " + uid);
            }
            // Every UID the save lists must match a candidate handled now, because ids also holds
            // everything activated earlier.
            foreach (string uid in saved)
                if (!ids.Contains(uid))
                    throw new InvalidOperationException(
                        "Saved outdoor resource was not found: " + uid);
            foreach (string uid in savedLoose)
                if (!looseIDs.Contains(uid))
                    throw new InvalidOperationException(
                        "Saved outdoor loose-item source was not found: " + uid);
            foreach (Candidate candidate in found)
            {
                Item item = candidate.Item;
                // A loose item already present in the save is not imported again: its source is
                // hidden and its components are marked retired for RetiredSource.
                if (candidate.Loose && savedLoose.Contains(candidate.SaveUID))
                {
                    foreach (Component c in item.GetComponentsInChildren<Component>(true))
                        if (c != null) retiredSources.Add(c);
                    item.gameObject.SetActive(false);
                    continue;
                }
                // The save UID is set before ProcessInit so that registration happens under that
                // UID, which the check after ProcessInit relies on.
                item.SetHolderUID((UID)candidate.SaveUID);
                item.transform.SetParent(null, true);
                SceneManager.MoveGameObjectToScene(item.gameObject, city);
                // Only the root's ID is stored; Contains walks parents to cover children.
                roots.Add(item.gameObject.GetInstanceID());
                // Only scripts on the Allowed list are handed to release, and their Awake is
                // replayed only after all of them have been released.
                MonoBehaviour[] scripts = candidate.Scripts.Where(delegate(MonoBehaviour s){ return s != null && Allowed(s); }).ToArray();
                foreach (MonoBehaviour script in scripts) release(script);
                foreach (MonoBehaviour script in scripts)
                    if (candidate.AwakeObjects.Contains(script.GetInstanceID())) ReplayAwake(script);
                // Only animation, audio, non-directional non-area lights and allowed scripts get
                // their captured enabled flag back; other behaviours keep their current state.
                foreach (KeyValuePair<Behaviour, bool> state in candidate.Behaviours)
                    if (state.Key != null && (state.Key is Animator || state.Key is Animation ||
                                              state.Key is AudioSource ||
                                              state.Key is Light &&
                                              ((Light)state.Key).type != LightType.Directional &&
                                              ((Light)state.Key).type != LightType.Area ||
                                              state.Key is MonoBehaviour &&
                                              Allowed((MonoBehaviour)state.Key)))
                        state.Key.enabled = state.Value;
                foreach (KeyValuePair<Collider, bool> state in candidate.Colliders)
                    if (state.Key != null) state.Key.enabled = state.Value;
                foreach (KeyValuePair<Rigidbody, bool[]> state in candidate.Bodies)
                    if (state.Key != null)
                    {
                        state.Key.isKinematic = state.Value[0];
                        state.Key.detectCollisions = state.Value[1];
                    }
                // Runs after states are restored, so initialization sees the colliders and bodies
                // as they were authored.
                item.ProcessInit();
                if (ItemManager.Instance.GetItem(item.UID) != item)
                    throw new InvalidOperationException("Outdoor resource registration failed: " + item.UID);
                // Release the authored loot components and run their startup here.
                Dropable[] loot = item.GetComponentsInChildren<Dropable>(false);
                // Inactive loot components are excluded here, and every loot component is released
                // before any startup runs.
                DropTable[] tables = item.GetComponentsInChildren<DropTable>(false);
                foreach (Dropable generator in loot) release(generator);
                foreach (DropTable table in tables) release(table);
                foreach (Dropable generator in loot) lootStartup.Run(generator);
                foreach (DropTable table in tables) lootStartup.Run(table);

                // Release each interaction component and run its startup.
                foreach (InteractionActivator activator in item.GetComponentsInChildren<InteractionActivator>(false))
                {
                    release(activator);
                    lootStartup.Run(activator);
                }
                foreach (InteractionTriggerBase trigger in item.GetComponentsInChildren<InteractionTriggerBase>(false))
                {
                    release(trigger);
                    lootStartup.Run(trigger);
                }
                // active is never cleared, so counts and checks later include items from earlier
                // Activate calls.
                active.Add(item);
            }
            // Clearing means a later Activate without a new Capture finds no candidates.
            candidates.Clear();
            if (active.Count == 0) throw new InvalidOperationException("No supported outdoor resources were activated.");
            // Counts come from the whole active list; the loose count matches items whose UID is
            // in looseIDs.
            log("Outdoor resources activated: " + active.Count(delegate(Item i) { return i is Gatherable; }) +
                " gatherables, " + active.Count(delegate(Item i) { return i is TreasureChest; }) +
                " native chests, " + active.Count(delegate(Item i) { return i.ItemID == 9200010; }) +
                " readable boards, " + active.Count(delegate(Item i) { return looseIDs.Contains(i.UID); }) +
                " initial loose items (" + looseIDs.Count + " tracked sources). Native gathering " +
                "quest events and achievements retained.");
        }

        /// <summary>
        /// Deterministic for the same scene and source UID: the first 16 bytes of the SHA-256
        /// digest become 24 Base64 characters, the two '=' pads are trimmed to leave 22, and '+'
        /// and '/' are swapped for '-' and '_'.
        /// </summary>
        internal static string ImportedUID(string scene, string sourceUID)
        {
            // Use a cryptographic digest, not string.GetHashCode: that object-hash value may vary
            // between .NET processes and would identify a different item on the next launch.
            using (System.Security.Cryptography.SHA256 sha = System.Security.Cryptography.SHA256.Create())
            {
                byte[] hash = sha.ComputeHash(System.Text.Encoding.UTF8.GetBytes(
                    "Outwardz.OpenCierzo.Resource.v1\n" + scene + "\n" + sourceUID));
                return Convert.ToBase64String(hash, 0, 16).TrimEnd('=').Replace('+','-').Replace('/','_');
            }
        }

        /// <summary>
        /// Walks from the component up through its parents, returning true if any ancestor is an
        /// activated root; null gives false.
        /// </summary>
        internal bool Contains(Component component)
        {
            if (component == null) return false;
            Transform t = component.transform;
            while (t != null)
            {
                if (roots.Contains(t.gameObject.GetInstanceID())) return true;
                t = t.parent;
            }
            return false;
        }

        internal bool AllowLootStart(MonoBehaviour helper)
        {
            // Components outside activated items always may start; inside, ResourceLootStartup
            // decides.
            return !Contains(helper) || lootStartup.AllowNativeStart(helper);
        }

        internal bool AllowInteractionStart(MonoBehaviour helper, MethodBase method)
        {
            // Only the Start method of interaction activators and triggers inside activated items
            // is gated; every other call passes.
            if (method.Name == "Start" && (helper is InteractionActivator || helper is InteractionTriggerBase) &&
                Contains(helper))
                return lootStartup.AllowNativeStart(helper);
            return true;
        }

        /// <summary>
        /// Throws on the first problem; items with ItemID 9200010 must have exactly one enabled
        /// InteractionHelp with a help key and exactly one trigger with a collider.
        /// </summary>
        internal void Validate(IEnumerable<string> expected)
        {
            foreach (string uid in expected)
                if (!ids.Contains(uid))
                    throw new InvalidOperationException("Saved outdoor resource was not activated: " + uid);
            foreach (Item item in active)
            {
                if (item == null || ItemManager.Instance.GetItem(item.UID) != item)
                    throw new InvalidOperationException("Outdoor resource did not initialize: " +
                        (item == null ? "destroyed object" : item.UID));
                if (item.ItemID == 9200010)
                {
                    InteractionHelp[] help = item.GetComponentsInChildren<InteractionHelp>(false);
                    InteractionTriggerBase[] trigger = item.GetComponentsInChildren<InteractionTriggerBase>(false);
                    if (help.Length != 1 || string.IsNullOrEmpty(help[0].HelpLocKey) || !help[0].enabled ||
                        trigger.Length != 1 || trigger[0].InteractionCollider == null)
                        throw new InvalidOperationException("Outdoor sign interaction did not initialize: " + item.UID);
                }
            }
        }

        /// <summary>
        /// Returns false at the first item, loot generator or drop table still pending, setting
        /// WaitingFor to describe it; a destroyed item throws instead of waiting.
        /// </summary>
        internal bool Initialized()
        {
            foreach (Item item in active)
            {
                if (item == null) throw new InvalidOperationException("An outdoor resource was destroyed during initialization.");
                WaitingFor = item.UID;
                if (!item.IsFirstSyncDone)
                    return false;
                foreach (Dropable generator in item.GetComponentsInChildren<Dropable>(false))
                    if (!generator.Initialized)
                    {
                        // The generator's name, UID and enabled flag are included so a stalled
                        // wait can be told apart in logs.
                        WaitingFor = item.UID + " loot generator [" + generator.name + ", uid=" + generator.UID + ", enabled=" + generator.enabled + "]";
                        return false;
                    }
                foreach (DropTable table in item.GetComponentsInChildren<DropTable>(false))
                    if (!table.InitDone)
                    {
                        WaitingFor = item.UID + " drop table [" + table.name + ", uid=" + table.UID + ", enabled=" + table.enabled + "]";
                        return false;
                    }
            }
            return true;
        }

        private static bool Allowed(MonoBehaviour script)
        {
            // InteractionTriggerBase and InteractionActivator match only by exact type, so their
            // subclasses are excluded, while the other entries also admit subclasses.
            return script is Item || script is ItemVisual || script is ItemStats || script is Dropable ||
                   script is ItemDropper || script is ItemExtension || script.GetType() == typeof(InteractionTriggerBase) ||
                   script.GetType() == typeof(InteractionActivator) || script is TagSource ||
                   script is RigidbodySuspender || script is TriggerColliderFlag ||
                   script is DeployableColliderDetection || script is InteractionHelp ||
                   script is AchievementOnGather;
        }

        // Invoke only the depth-order method that the scene deferred. This avoids replaying Start.
        internal static void ReplayAwake(MonoBehaviour script)
        {
            // Starts at the runtime type and climbs toward MonoBehaviour, invoking the first
            // parameterless Awake declared on the way; a base class Awake runs only if the derived
            // one calls it.
            Type type = script.GetType();
            while (type != null && type != typeof(MonoBehaviour))
            {
                MethodInfo method = type.GetMethod("Awake",
                    BindingFlags.Instance | BindingFlags.Public |
                    BindingFlags.NonPublic | BindingFlags.DeclaredOnly,
                    null, Type.EmptyTypes, null);
                if (method != null)
                {
                    method.Invoke(script, null);
                    return;
                }
                type = type.BaseType;
            }
        }
    }
}
