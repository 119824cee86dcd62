/*
 * Records candidate fixture hierarchies from a region scene, then moves the selected ones into a
 * city scene and replays their native initialization through reflection. Capture must run first,
 * while the region still holds its native state; it fills a private candidate list that Activate
 * consumes and then clears. Activate assigns imported UIDs, moves the holders, and restores
 * enabled flags and calls Awake, Start and LateInit in a fixed staged order, handing each admitted
 * script to the release callback. BeginQuestChecks later starts the waiter trees and replays
 * particles, and Dispose stops waiters and graph owners once. Owns, Contains, AllowLifecycle and
 * the other queries let outside code ask whether a component belongs to the moved set.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;
using UnityEngine.SceneManagement;
using NodeCanvas.BehaviourTrees;
using NodeCanvas.DialogueTrees;
using NodeCanvas.Framework;

namespace OpenCierzo
{
    internal sealed class WorldFixtures
    {
        /// <summary>
        /// Private native fields that Activate reads and writes by reflection; if any lookup
        /// returns null, Activate throws before it selects or changes anything.
        /// </summary>
        private static readonly FieldInfo TriggerUID = typeof(InteractionTriggerBase).GetField("m_UID", BindingFlags.NonPublic | BindingFlags.Instance);
        private static readonly FieldInfo StartPos = typeof(Contraption).GetField("m_startPos", BindingFlags.NonPublic | BindingFlags.Instance);
        private static readonly FieldInfo EndPos = typeof(Contraption).GetField("m_endPos", BindingFlags.NonPublic | BindingFlags.Instance);

        /// <summary>
        /// Filled by Capture and consumed by Activate, which clears it at the end, so a second
        /// Activate has nothing to move unless Capture runs again.
        /// </summary>
        private readonly List<Candidate> candidates = new List<Candidate>();
        /// <summary>
        /// Every script handed to the release callback in Activate; Owns, IsWaterTrigger,
        /// BeginQuestChecks and Dispose all work from this set.
        /// </summary>
        private readonly HashSet<MonoBehaviour> admitted = new HashSet<MonoBehaviour>();
        /// <summary>
        /// For each admitted script, the lifecycle methods that AllowLifecycle has already let
        /// through once.
        /// </summary>
        private readonly Dictionary<MonoBehaviour, HashSet<MethodBase>> initialized = new Dictionary<MonoBehaviour, HashSet<MethodBase>>();
        /// <summary>
        /// Instance IDs of the moved holder GameObjects; Contains walks a component's ancestors
        /// against this set.
        /// </summary>
        private readonly HashSet<int> roots = new HashSet<int>();
        /// <summary>
        /// Imported UIDs produced by Activate; adding one that is already present throws.
        /// </summary>
        private readonly HashSet<string> ids = new HashSet<string>();
        /// <summary>
        /// Instance IDs of every transform under a Character or SNPC, or under a proxy path,
        /// recorded in Capture even when inactive.
        /// </summary>
        private readonly HashSet<int> forbiddenActivation = new HashSet<int>();
        /// <summary>
        /// Particle systems captured as playing or play-on-awake, kept until BeginQuestChecks
        /// replays them once.
        /// </summary>
        private readonly List<ParticleSystem> initialParticles = new List<ParticleSystem>();
        /// <summary>
        /// Set by Dispose; afterwards BeginQuestChecks does nothing and owned waiters may not start
        /// quests.
        /// </summary>
        private bool stopping;

        internal IEnumerable<string> IDs { get { return ids; } }
        internal bool Owns(MonoBehaviour c) { return admitted.Contains(c); }
        /// <summary>
        /// Non-owned waiters are always allowed; an owned waiter is refused only once Dispose has
        /// set stopping.
        /// </summary>
        internal bool AllowQuestStart(NodeTreeWaitForLoading waiter) { return !stopping || !Owns(waiter); }
        /// <summary>
        /// A null or destroyed target converts to false, so it is never suppressed.
        /// </summary>
        internal bool SuppressActivation(GameObject target) { return target && forbiddenActivation.Contains(target.GetInstanceID()); }
        internal bool IsWaterTrigger(Component c) { return c is GatherWaterInteractionTrigger && admitted.Contains((MonoBehaviour)c); }
        internal bool Contains(Component c)
        {
            if (!c)
                return false;
            // Starts at the component's own transform, so a component sitting directly on a moved
            // root also counts.
            for (Transform t = c.transform; t; t = t.parent)
                if (roots.Contains(t.gameObject.GetInstanceID()))
                    return true;
            return false;
        }
        /// <summary>
        /// Non-owned components always pass. For an owned one, HashSet.Add returns true only the
        /// first time a given method is seen: asking for Start twice gives true, then false.
        /// </summary>
        internal bool AllowLifecycle(MonoBehaviour c, MethodBase method)
        {
            if (!Owns(c))
                return true;
            HashSet<MethodBase> methods;
            if (!initialized.TryGetValue(c, out methods))
                initialized.Add(c, methods = new HashSet<MethodBase>());
            return methods.Add(method);
        }

        private static bool Allowed(MonoBehaviour c)
        {
            Type t = c.GetType();
            // Exact type comparisons reject subclasses, while the "is" tests accept them; a
            // subclass of InteractionTriggerBase passes only if it is a
            // GatherWaterInteractionTrigger.
            return t == typeof(InteractionActivator) ||
                   c is GatherWaterInteractionTrigger ||
                   t == typeof(InteractionTriggerBase) || t == typeof(InteractionTriggerToggle) ||
                   t == typeof(InteractionToggleContraption) ||
                   c is GatherWaterInteraction || c is DrinkWaterInteraction || c is OwnItemInteractionCondition ||
                   c is Contraption || c is EnvironmentTrap || c is TrapTrigger ||
                   c is Effect || t == typeof(TriggerColliderFlag) || c is HighlightSlot ||
                   c is CorruptionSourceBox || c is SoulSpot || c is TemperatureSource ||
                   t == typeof(DungeonSpearTrapFix) || c is NPCInteraction || c is ItemVisual ||
                   c is DialogueStarter || c is DialogueActorLocalize || c is DialogueActor || c is GraphOwner || c is Blackboard ||
                   c is DialogueInteractionCondition || c is InteractionActivatorCommutator ||
                   c is InteractionTriggerSendNotification ||
                   c is NodeTreeWaitForLoading || c is InteractionSwitchArea ||
                   c is LightFlicker || c is LightQuality ||
                   c is DisableParticlesWhenFar || c is CampingZone;
        }
        // Dialogue, guards and companions remain native NPC behaviours. Object
        // state inside character presentations stays outside this admitted set.
        private static bool UnderCharacter(Transform t)
        {
            // Checks the transform itself and then every ancestor up to the scene root.
            for (; t; t = t.parent)
                if (t.GetComponent<Character>() || t.GetComponent<SNPC>())
                    return true;
            return false;
        }
        private static bool Proxy(Transform t)
        {
            string path = OutdoorEnvironment.PathOf(t);
            // The slash in the prefix tests keeps a sibling whose name merely begins with the same
            // text from matching; only the exact path or its descendants count.
            return path == "Interactions/NormalCierzo" ||
                   path.StartsWith("Interactions/NormalCierzo/", StringComparison.Ordinal) ||
                   path == "Interactions/DestroyedCierzo" ||
                   path.StartsWith("Interactions/DestroyedCierzo/", StringComparison.Ordinal);
        }

        /// <summary>
        /// Must run while the region scene still holds its native state: enabled flags, active state
        /// and playing particles are recorded here and later replayed.
        /// </summary>
        internal void Capture(Scene scene)
        {
            // Three passes per root object add holders here; nested duplicates are removed
            // afterwards.
            var fixtureHolders = new HashSet<GameObject>();
            foreach (GameObject root in scene.GetRootGameObjects())
            {
                // Includes inactive objects, so forbidden activation also covers parts that are
                // currently hidden.
                foreach (Transform t in root.GetComponentsInChildren<Transform>(true))
                    if (UnderCharacter(t) || Proxy(t))
                        forbiddenActivation.Add(t.gameObject.GetInstanceID());
                foreach (MonoBehaviour c in root.GetComponentsInChildren<MonoBehaviour>(true))
                {
                    // Only enabled components on active objects qualify, and nothing under a
                    // character or on a path listed in ActorPaths.
                    if (!c.enabled || !c.gameObject.activeInHierarchy ||
                        UnderCharacter(c.transform) || ActorPaths.Contains(OutdoorEnvironment.PathOf(c.transform)))
                        continue;
                    string p = OutdoorEnvironment.PathOf(c.transform);
                    // For these two fountain sources the parent object becomes the holder, so the
                    // whole fountain moves together rather than the source alone.
                    if (c is WaterSource && (p == "Interactions/Gatherables/mdl_env_propStoneBlockSculptOptimFountain_c (1)/WaterSourceTemplate" ||
                        p == "Interactions/Gatherables/mdl_env_propStoneBlockSculptOptimFountain_c (2)/WaterSourceTemplate"))
                        fixtureHolders.Add(c.transform.parent.gameObject);
                    // For these prefix matches the component's own GameObject is the holder.
                    if ((c is WaterSource && p.StartsWith("Interactions/water_gatherables/", StringComparison.Ordinal)) ||
                        (c is SoulSpot && p.StartsWith("Interactions/SoulSpots/", StringComparison.Ordinal)) ||
                        (c is CorruptionSourceBox && p.StartsWith("Interactions/Hazard/CorruptionZones/Corruption_", StringComparison.Ordinal)) ||
                        (c is TemperatureSource && p.StartsWith("Environment/Assets/Props/", StringComparison.Ordinal)) ||
                        (c is EnvironmentTrap && p.StartsWith("Interactions/TrapBandits/SpearTrap", StringComparison.Ordinal)))
                        fixtureHolders.Add(c.gameObject);
                }
                // Switches, movable devices, daily lifecycle state and dynamic castle
                // actors are intentionally excluded. The native ActorPaths table owns
                // every ordinary dialogue prop below those protected regions.
                foreach (Transform t in root.GetComponentsInChildren<Transform>(true))
                    if (t.gameObject.activeInHierarchy && !ActorPaths.Contains(OutdoorEnvironment.PathOf(t)) &&
                        (OutdoorEnvironment.PathOf(t) == "Interactions/GateVigilKey" ||
                         OutdoorEnvironment.PathOf(t) == "Interactions/GateLeverTemplate_D6Exit" ||
                         OutdoorEnvironment.PathOf(t) == "Interactions/LeverFake" ||
                         OutdoorEnvironment.PathOf(t) == "Interactions/CommutatorD6Exit" ||
                         OutdoorEnvironment.PathOf(t) == "Interactions/COWPillar" ||
                         OutdoorEnvironment.PathOf(t) == "Interactions/Loot/Artifact" ||
                         OutdoorEnvironment.PathOf(t) == "Interactions/TotemWorkshop" ||
                         OutdoorEnvironment.PathOf(t) == "_SideQuests_Holder/UNPC_ArgensonStashA" ||
                         OutdoorEnvironment.PathOf(t) == "_SideQuests_Holder/UNPC_VanasseTomb" ||
                         OutdoorEnvironment.PathOf(t) == "C_DLC/EliteBrandHero" ||
                         t.GetComponent<GraphOwner>() is BehaviourTreeOwner ||
                         (t.GetComponent<InteractionSwitchArea>() && !Proxy(t) && OutdoorEnvironment.PathOf(t) != "Environment/AreaSwitches/0_AreaSwitchCierzo") ||
                         (t.GetComponent<CampingZone>() && OutdoorEnvironment.PathOf(t).StartsWith("_CampingEvents_Holder/CampingZones/", StringComparison.Ordinal))))
                        fixtureHolders.Add(t.gameObject);
            }
            // Preserve nested templates: keep dialogue/order below one holder, then
            // remove a holder that lies below another admitted holder.
            GameObject[] parentCandidates = fixtureHolders.ToArray();
            // IsChildOf is also true for the transform itself, hence the parent != candidate test.
            // If both A and A/B were collected, B is dropped and A kept, and B's scripts are still
            // collected through A below.
            fixtureHolders.RemoveWhere(candidate => parentCandidates.Any(parent =>
                parent != candidate && candidate.transform.IsChildOf(parent.transform)));
            foreach (GameObject holder in fixtureHolders)
            {
                // Only scripts that still exist, are not under a character and pass Allowed are
                // admitted; other scripts under the holder are left to their native owners.
                MonoBehaviour[] scripts = holder.GetComponentsInChildren<MonoBehaviour>(true)
                    .Where(s => s && !UnderCharacter(s.transform) && Allowed(s)).ToArray();
                // Snapshot taken now and replayed in Activate: enabled flags of behaviours and
                // colliders, which scripts are active in the hierarchy, and which particles are
                // active and either playing or play-on-awake.
                candidates.Add(new Candidate {
                    Root = holder,
                    Scripts = scripts,
                    Behaviours = holder.GetComponentsInChildren<Behaviour>(true)
                        .Where(b => b && !UnderCharacter(b.transform)).ToDictionary(b => b, b => b.enabled),
                    Colliders = holder.GetComponentsInChildren<Collider>(true)
                        .Where(c => !UnderCharacter(c.transform)).ToDictionary(c => c, c => c.enabled),
                    InitiallyActive = new HashSet<MonoBehaviour>(scripts.Where(s => s.gameObject.activeInHierarchy)),
                    Particles = holder.GetComponentsInChildren<ParticleSystem>(true)
                        .Where(p => !UnderCharacter(p.transform) && p.gameObject.activeInHierarchy && (p.isPlaying || p.main.playOnAwake)).ToArray(),
                });
            }
        }

        private static MethodInfo Lifecycle(Type type, string name)
        {
            // DeclaredOnly returns just the methods each level declares, so the loop climbs from
            // the concrete type and returns the most derived parameterless match; MonoBehaviour
            // itself is never searched, and null means no level declares one.
            for (; type != null && type != typeof(MonoBehaviour); type = type.BaseType)
            {
                MethodInfo method = type.GetMethod(name, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly,
                    null, Type.EmptyTypes, null);
                if (method != null)
                    return method;
            }
            return null;
        }
        private static void Invoke(MonoBehaviour script, string name)
        {
            // A missing method is a silent no-op; an exception thrown inside the target reaches
            // the caller wrapped by reflection.
            MethodInfo method = Lifecycle(script.GetType(), name);
            if (method != null)
                method.Invoke(script, null);
        }
        private static string Imported(string kind, string source)
        {
            // Each kind gets its own prefix, so a trigger and a soul spot sharing a source value
            // still yield different IDs.
            return WorldResources.ImportedUID("ChersoneseNewTerrain.Fixture." + kind, source);
        }

        internal void Activate(Scene city, Vector3 seam, Vector3 outward, Vector3 offset,
            Action<MonoBehaviour> release, Action<string> log, IEnumerable<string> savedIDs,
            IEnumerable<string> usedSouls)
        {
            if (TriggerUID == null || StartPos == null || EndPos == null)
                throw new InvalidOperationException("Native fixture fields are missing.");
            // A holder is moved only if it still exists and is activeSelf, and it either carries a
            // waiter or projects more than 5 along outward from the seam. With the seam at the
            // origin and outward (1,0,0), a root at x=7 gives 7 and is moved; one at x=4 is not
            // unless it has a waiter.
            Candidate[] selected = candidates.Where(c => c.Root && c.Root.activeSelf
                && (c.Scripts.Any(s => s is NodeTreeWaitForLoading) ||
                    Vector3.Dot(c.Root.transform.position - seam, outward) > 5f)).ToArray();
            // Every UID is computed, checked for duplicates and matched against the saved IDs
            // before any UID is assigned or any holder is moved.
            var identified = new Dictionary<MonoBehaviour, string>();
            foreach (Candidate c in selected)
                foreach (MonoBehaviour script in c.Scripts)
                {
                    string kind = null;
                    string uid = null;
                    if (script is EventActivator) { uid = (string)((EventActivator)script).UID; kind = "Activator"; }
                    else if (script is InteractionTriggerBase) { uid = (string)((InteractionTriggerBase)script).Uid; kind = "Trigger"; }
                    else if (script is SoulSpot) { uid = (string)((SoulSpot)script).UID; kind = "Soul"; }
                    if (kind != null)
                    {
                        // With no native UID, the hierarchy path, a newline and the full type name
                        // stand in as the source value.
                        if (string.IsNullOrEmpty(uid))
                            uid = OutdoorEnvironment.PathOf(script.transform) + "\n" + script.GetType().FullName;
                        string id = Imported(kind, uid);
                        if (!ids.Add(id))
                            throw new InvalidOperationException("Duplicate outdoor fixture UID: " + id);
                        identified.Add(script, id);
                    }
                }
            // Each saved ID must match one produced in this pass; a null savedIDs is treated as
            // empty.
            foreach (string saved in savedIDs ?? new string[0])
                if (!ids.Contains(saved))
                    throw new InvalidOperationException("Saved outdoor fixture was not found: " + saved);
            // Activators and soul spots accept the ID through SetHolderUID, while triggers receive
            // it through the reflected private field.
            foreach (KeyValuePair<MonoBehaviour, string> pair in identified)
            {
                MonoBehaviour script = pair.Key;
                if (script is EventActivator)
                    ((EventActivator)script).SetHolderUID((UID)pair.Value);
                else if (script is InteractionTriggerBase)
                    TriggerUID.SetValue(script, (UID)pair.Value);
                else
                    ((SoulSpot)script).SetHolderUID((UID)pair.Value);
            }
            // These tallies feed only the closing log line.
            int waters = 0, corruption = 0, souls = 0, contraptions = 0;
            foreach (Candidate c in selected)
            {
                // Unity moves only root objects between scenes, so the holder is first detached
                // and keeps its world position.
                c.Root.transform.SetParent(null, true);
                SceneManager.MoveGameObjectToScene(c.Root, city);
                // Registering the root lets Contains recognise every descendant from now on.
                roots.Add(c.Root.GetInstanceID());
                initialParticles.AddRange(c.Particles);
                foreach (MonoBehaviour s in c.Scripts)
                {
                    admitted.Add(s);
                    // Admitted before release runs, so Owns is already true when the callback sees
                    // the script.
                    release(s);
                }
                // Native outdoor commutators normally lease their activators from
                // a hidden dummy during the city scene. Outdoors that dummy has no
                // activator and can hold every leased switch indefinitely.
                foreach (InteractionActivatorCommutator commutator in c.Scripts.OfType<InteractionActivatorCommutator>())
                    commutator.UseFirstActivatorAsSynchroniser = false;
                // NodeCanvas' importer caches the source reference. Rebind here so
                // a fixture cannot retain a city/DLC runner from another boundary.
                foreach (GraphOwner owner in c.Scripts.OfType<GraphOwner>())
                    if (owner.graph)
                        owner.graph.Deserialize();
                // Native MergeModel can clear the node-graph payload while retaining
                // typed values. Apply Unity's ordinary field load after that serializer.
                foreach (Blackboard blackboard in c.Scripts.OfType<Blackboard>())
                    ((ISerializationCallbackReceiver)blackboard).OnAfterDeserialize();
                // Fixed contraptions store their end points separately from the transform, so both
                // are shifted by offset: start (10,0,0) plus offset (100,0,0) becomes (110,0,0).
                foreach (Contraption contraption in c.Scripts.OfType<Contraption>())
                    if (contraption.PosType == Contraption.PositionType.FIXED)
                    {
                        StartPos.SetValue(contraption, (Vector3)StartPos.GetValue(contraption) + offset);
                        EndPos.SetValue(contraption, (Vector3)EndPos.GetValue(contraption) + offset);
                    }
                // Native quest/boss sources are intentionally initially disabled.
                // Preserve those states; load enabled visual/light state on sources
                // such as the water ornaments without enabling disabled companions.
                foreach (KeyValuePair<Behaviour, bool> state in c.Behaviours)
                    if (state.Key && !(state.Key is GraphOwner) && !(state.Key is NodeTreeWaitForLoading) &&
                        (state.Key is Animation || state.Key is Animator || state.Key is Light ||
                         (state.Key is MonoBehaviour && Owns((MonoBehaviour)state.Key))))
                        state.Key.enabled = state.Value;
                // Preserve native construction order for an inactive holder. Some
                // traps' Awake instantiates its paired native Start component.
                foreach (MonoBehaviour s in c.Scripts.OrderBy(s => s is GraphOwner ? 0 : s is NodeTreeWaitForLoading ? 1 : 2))
                    if (s && c.InitiallyActive.Contains(s))
                        Invoke(s, "Awake");
                // The native waiter requires Start while its runner remains
                // disabled. Its distinct Quest callback is released one frame later.
                foreach (KeyValuePair<Behaviour, bool> state in c.Behaviours)
                    if (state.Key && (state.Key is GraphOwner || state.Key is NodeTreeWaitForLoading))
                        state.Key.enabled = state.Value;
                // Colliders get their captured flags after Awake and before any Start, so triggers
                // start with their native collision state.
                foreach (KeyValuePair<Collider, bool> state in c.Colliders)
                    if (state.Key) state.Key.enabled = state.Value;
                // BehaviourTreeOwner.Start enables its runner and DefaultGraph controls portals.
                foreach (MonoBehaviour s in c.Scripts.Where(s => !(s is EventActivator) && !(s is InteractionTriggerBase) && !(s is TrapTrigger)))
                    if (s && s.gameObject.activeInHierarchy) Invoke(s, "Start");
                // Event activators and proximity triggers resolve the DefaultGraph.
                foreach (EventActivator s in c.Scripts.OfType<EventActivator>())
                    if (s && s.gameObject.activeInHierarchy) Invoke(s, "Start");
                // Interaction triggers and trap triggers start last, after the activators have run
                // Start.
                foreach (MonoBehaviour s in c.Scripts.Where(s => s is InteractionTriggerBase || s is TrapTrigger))
                    if (s && s.gameObject.activeInHierarchy) Invoke(s, "Start");
                // LateInit runs only after every Start stage, so contraptions see fully started
                // triggers and activators.
                foreach (Contraption contraption in c.Scripts.OfType<Contraption>())
                    if (contraption && contraption.gameObject.activeInHierarchy) Invoke(contraption, "LateInit");
                foreach (EventActivator activator in c.Scripts.OfType<EventActivator>())
                    if (activator && activator.gameObject.activeInHierarchy)
                    {
                        // Clear NodeCanvas' Awake callback so its killed MonoBehaviour
                        // cannot execute an invalid delayed Invoke.
                        activator.CancelInvoke("LateInit");
                        Invoke(activator, "LateInit");
                    }
                // Water triggers, heat or corruption sources, soul spots and contraptions are
                // counted per holder for the summary.
                waters += c.Scripts.Count(s => s is GatherWaterInteractionTrigger);
                corruption += c.Scripts.Count(s => s is CorruptionSourceBox || s is TemperatureSource);
                souls += c.Scripts.Count(s => s is SoulSpot);
                contraptions += c.Scripts.Count(s => s is Contraption);
            }
            // Skipped when no EnvironmentConditions instance exists; a null usedSouls loads an
            // empty list.
            if (EnvironmentConditions.Instance)
                EnvironmentConditions.Instance.LoadSoulSpots(new List<string>(usedSouls ?? new string[0]));
            // Clearing drops the snapshots, so the holders cannot be selected or moved a second
            // time.
            candidates.Clear();
            log("Outdoor fixtures: " + waters + " water sources, " + corruption + " heat/corruption sources, " + souls +
                " soul spots, " + contraptions + " native gate/trap mechanisms; " + admitted.Count(s => s is NPCInteraction) +
                " non-character dialogue props, " + admitted.Count(s => s is InteractionSwitchArea) + " travel points.");
        }
        /// <summary>
        /// Meant to run after Activate; it does nothing once Dispose has set stopping.
        /// </summary>
        internal void BeginQuestChecks()
        {
            if (stopping) return;
            // Quest/boss graph starts are separate from the NodeTree waiter's Start. The
            // waiter's quest condition therefore needs its native StartTree() callback.
            foreach (NodeTreeWaitForLoading waiter in admitted.OfType<NodeTreeWaitForLoading>())
                if (waiter && waiter.enabled)
                {
                    // Only enabled owned waiters are started; the owner on the same object is then
                    // given one UpdateBehaviour call.
                    Invoke(waiter, "StartTree");
                    GraphOwner owner = waiter.GetComponent<GraphOwner>();
                    if (owner) owner.UpdateBehaviour();
                }
            // Torch/effect holders may become active after their Awake; a native
            // ParticleSystem has no OnEnable callback that can replay them.
            foreach (ParticleSystem p in initialParticles)
                if (p && p.gameObject.activeInHierarchy) p.Play(false);
            // Cleared so each captured particle system is replayed at most once.
            initialParticles.Clear();
        }
        /// <summary>
        /// Runs once: the stopping flag makes later calls no-ops and also blocks AllowQuestStart
        /// and BeginQuestChecks for owned waiters.
        /// </summary>
        internal void Dispose()
        {
            if (stopping) return;
            stopping = true;
            // Stop before releasing from AreaManager. For example, the water proof
            // waiter is parented to this relocated hierarchy until destruction.
            foreach (NodeTreeWaitForLoading waiter in admitted.OfType<NodeTreeWaitForLoading>())
                if (waiter)
                {
                    // Cancels any pending StartTree invocation before disabling the waiter, so no
                    // delayed start can fire afterwards.
                    waiter.CancelInvoke("StartTree");
                    waiter.enabled = false;
                }
            // Graph owners are stopped and disabled after the waiters, covering every admitted
            // owner whether or not it had a waiter.
            foreach (GraphOwner owner in admitted.OfType<GraphOwner>())
                if (owner)
                {
                    owner.StopBehaviour(true);
                    owner.enabled = false;
                }
        }

        /// <summary>
        /// Per-holder snapshot made by Capture and replayed by Activate: the root, its admitted
        /// scripts, captured enabled flags for behaviours and colliders, scripts active at capture,
        /// and particles to replay.
        /// </summary>
        private sealed class Candidate
        {
            internal GameObject Root;
            internal MonoBehaviour[] Scripts;
            internal Dictionary<Behaviour, bool> Behaviours;
            internal Dictionary<Collider, bool> Colliders;
            internal HashSet<MonoBehaviour> InitiallyActive;
            internal ParticleSystem[] Particles;
        }
    }
}
