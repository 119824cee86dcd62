/*
 * Builds combat-ready doubles of a city's authored guard NPCs and runs them against intruders on
 * one side of a seam plane, while the authored NPCs keep their dialogue. Prepare clones a clean
 * template body for each matching NPC, configures its equipment, AI states and targeting, and
 * records that NPC's colliders, obstacles and interaction triggers. Settled is polled until every
 * body is ready, and then Complete finishes startup. After that, Tick (throttled) chooses targets,
 * routes guards back to posts and resurrects them, while RemoteTick only mirrors activity and
 * visibility. Show switches each guard between its NPC and its combat body, and Restore puts the
 * NPC's recorded component states back; Suspend and Dispose rely on it.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.SceneManagement;

namespace OpenCierzo
{
    /// <summary>
    /// Owns the guard doubles, which are kept in a list for ordered iteration and in a body-keyed
    /// dictionary for hook lookups. Both are filled together in Prepare and cleared together in
    /// Dispose.
    /// </summary>
    internal sealed class CityDefense : IDisposable
    {
        /// <summary>
        /// Per-guard record pairing the authored NPC with its combat body, plus the snapshots
        /// needed to hand visibility back and forth.
        /// </summary>
        private sealed class Guard
        {
            internal SNPC Npc;
            internal Character Body;
            internal CharacterAI AI;
            internal AISCombatMelee Combat;
            internal CityGuardIdle Idle;
            /// <summary>
            /// Follows the NPC every Tick, so a post moves when the authored NPC moves.
            /// </summary>
            internal Vector3 Post;
            internal Quaternion Facing;
            internal Collider[] Solids;
            /// <summary>
            /// Parallel to Solids and holds each collider's enabled flag as captured in Prepare.
            /// Restore writes these back because Show always disables the colliders.
            /// </summary>
            internal bool[] SolidEnabled;
            internal NavMeshObstacle[] Obstacles;
            /// <summary>
            /// Parallel to Obstacles, captured in Prepare and used the same way.
            /// </summary>
            internal bool[] ObstacleEnabled;
            internal InteractionTriggerBase[] Interactions;
            /// <summary>
            /// Parallel to Interactions. A trigger that was disabled at capture stays disabled even
            /// while the NPC is shown.
            /// </summary>
            internal bool[] Interactive;
            internal Character Target;
            /// <summary>
            /// Set by Settled, and Tick ignores a guard until it is true.
            /// </summary>
            internal bool Settled;
            internal bool AtPost;
            /// <summary>
            /// Makes Complete run RestoreHead at most once per guard, even if Complete is called
            /// again.
            /// </summary>
            internal bool AppearanceReady;
            internal bool AnimationObserved;
            /// <summary>
            /// Zero means "not down". Tick stamps the first tick on which the body is dead and
            /// clears the stamp on resurrection.
            /// </summary>
            internal float DownSince;
            /// <summary>
            /// Zero until the first engagement, then set to one second later. The combat animation
            /// sample is logged once, when that time is reached.
            /// </summary>
            internal float AnimationCheckAt;
            /// <summary>
            /// Tracks the last fallback state that Show computed, so the handoff is logged only
            /// when the state changes.
            /// </summary>
            internal bool VisibilityFallback;
            /// <summary>
            /// The slot array built by EquipmentFor; Settled reconciles the live loadout against
            /// it.
            /// </summary>
            internal Equipment[] Equipment;
            internal CityGuardVisibility Original =
                new CityGuardVisibility();
            internal CityGuardVisibility CombatVisuals =
                new CityGuardVisibility();
            internal readonly CityGuardRecovery Recovery =
                new CityGuardRecovery();
        }

        private readonly List<Guard> guards = new List<Guard>();
        private readonly Dictionary<Character, Guard> byBody =
            new Dictionary<Character, Guard>();
        /// <summary>
        /// storage is kept inactive and holds the template and fresh clones, while runtime is the
        /// active parent of configured bodies. Dispose destroys both.
        /// </summary>
        private GameObject storage, template, runtime;
        private TownNavigation paths;
        private WorldActors actors;
        /// <summary>
        /// Together these define the seam plane. Dot(position - seam, outward) gives a signed
        /// distance, which the policy checks use.
        /// </summary>
        private Vector3 seam, outward;
        private Action<string> log;
        /// <summary>
        /// Unscaled time before which Tick does nothing.
        /// </summary>
        private float nextTick;
        /// <summary>
        /// Gates Tick, RemoteTick and FaceReturnPath. It is set only at the end of Complete and
        /// cleared by Suspend and Dispose.
        /// </summary>
        private bool completed;
        internal IEnumerable<string> IDs => guards.Select(g => (string)g.Body.UID);
        internal bool Owns(Character body) => body && byBody.ContainsKey(body);
        internal bool Owns(CharacterAI ai) => ai && Owns(ai.Character);
        /// <summary>
        /// Vacuously true for an empty list, but Prepare throws when no guards are found.
        /// </summary>
        internal bool Ready => completed && guards.All(g => g.Settled);

        /// <summary>
        /// Must run once before any other member. It throws on a duplicate UID, a missing AI root
        /// or combat state, a missing equipment prefab, zero guards, or a changed donor
        /// fingerprint.
        /// </summary>
        internal void Prepare(Scene city, WorldActors world,
            TownNavigation navigation, SceneNetworkViews network,
            Vector3 point, Vector3 direction,
            IEnumerable<CharacterSaveData> records, Action<string> report)
        {
            actors = world;
            paths = navigation;
            seam = point;
            outward = direction;
            log = report;
            storage = new GameObject("OpenCierzo_GuardTemplateStorage");
            SceneManager.MoveGameObjectToScene(storage, city);
            // Under an inactive parent, the template and each clone stay dormant until they are
            // configured and moved under runtime.
            storage.SetActive(false);
            // Taken before any cloning and compared after the loop, to prove that setup left the
            // donor source unchanged.
            var donorProof = CityGuardTemplate.Fingerprint(world.GuardSource);
            template = CityGuardTemplate.Create(world, storage.transform);

            runtime = new GameObject("OpenCierzo_CityDefenders");
            SceneManager.MoveGameObjectToScene(runtime, city);
            // ToDictionary throws if the saved records contain the same UID twice.
            var definitions = records.ToDictionary(r => r.UID);
            // Sorting by ordinal UID gives a stable guard order across runs and platforms.
            var npcs = city.GetRootGameObjects().SelectMany(r =>
                r.GetComponentsInChildren<SNPC>(true)).Where(n =>
                IsGuard(n.name)).OrderBy(n => (string)n.UID,
                StringComparer.Ordinal);
            foreach (var npc in npcs) {
                // The prefix keeps the combat body's UID apart from the NPC's own UID, and the
                // check refuses to register it a second time.
                string uid = "OCGuard_" + (string)npc.UID;
                if (CharacterManager.Instance.GetCharacter(uid)) throw new
                    InvalidOperationException(
                        "Duplicate city guard UID: " + uid);
                // Clone the clean template body rather than the live NPC
                // hierarchy; only the NPC's authored equipment is carried over.
                var body = UnityEngine.Object.Instantiate(template,
                    storage.transform, false);
                body.name = npc.name + "_Combat";
                var character = body.GetComponent<Character>();
                var ai = body.GetComponent<CharacterAI>();
                character.SetUID(uid);
                character.Faction = Character.Factions.Bandits;
                character.OwnerPlayerSys = null;
                character.NonSavable = false;
                character.DisableAfterInit = false;
                character.Lifetime = 0;
                character.SpawnAnimName = "";
                CityGuardAppearance.ClearDonorDefaults(character);
                if (!character.IsAI) throw new InvalidOperationException(
                    "City defender is missing native AI classification: " + uid);
                // Each network view gets a key made from the UID and a per-body counter. For
                // example, the second view on body OCGuard_X is reserved as "OCGuard_X:1".
                int networkSlot = 0;
                foreach (var view in body.GetComponentsInChildren<PhotonView>(true)) {
                    network.ReserveRuntime(view, uid + ":" + networkSlot++);
                }
                var starting = body.GetComponent<StartingEquipment>();
                starting.OverrideStartingEquipments = EquipmentFor(npc);
                starting.OverrideStartingEquipmentsTable = null;
                starting.StartingPouchItems = new List<ItemQuantity>();
                starting.DEPECATED_StartingPouch = new List<Item>();
                starting.DEPECATED_NbPerItemInPouch = new List<int>();
                // The chained assignment sets both currencies to zero.
                starting.SilverInPouch = starting.GoldInPouch = 0;
                starting.StartingSkills = new Skill[0];
                starting.StartingRecipes = new Recipe[0];

                // Do not inherit the recycled bandit's static-idle or aggressive
                // tracking states. Replace only the cloned defender's state root.
                var authoredRoot = body.GetComponentInChildren<AIRoot>(true);
                // Prefers an AI root already in the template's hierarchy and falls back to
                // instantiating the prefab under the body.
                if (!authoredRoot && ai.AIStatesPrefab) authoredRoot =
                    UnityEngine.Object.Instantiate(ai.AIStatesPrefab,
                        body.transform, false);
                if (!authoredRoot) throw new InvalidOperationException(
                    "Native humanoid melee AI root is missing.");
                var combat = authoredRoot.GetComponentInChildren<
                    AISCombatMelee>(true);
                if (!combat) throw new InvalidOperationException(
                    "Native humanoid melee combat state is missing.");
                CityGuardIdle idle;
                // Returns a new root built around the native melee state and hands back the idle
                // state that Tick switches to.
                var root = CityGuardAI.ReplaceRoot(authoredRoot, combat,
                    out idle);
                // Points the AI at the rebuilt root, not at the authored one.
                ai.AIStatesPrefab = root;
                ai.DistanceToUpdate = Vector2.zero;
                ai.UpdateAIWhenFar = true;
                ai.ImmuneToAIContagion = true;
                ai.InstantiateCharAIDisable = false;
                ai.DistToReachedTarget = 0.30f;

                combat.ContagionRange = 0;
                // Donor prefabs serialize explicitly required weapons. Clear
                // them so a defender still fights without startup gear.
                combat.RequiredWeapon = new Weapon[0];
                combat.ChaseTime = 600f;
                combat.OutOfSightRange = 500;
                combat.EndCombatEffectsTrans = null;
                var targeting = body.GetComponent<TargetingSystem>();
                // These allied factions are the same three that Intruder treats as the
                // friendly-faction case.
                targeting.StartAlliedFactions = new[] { Character.Factions.Bandits,
                    Character.Factions.Any, Character.Factions.NONE };
                targeting.AlliedToSameFaction = true;
                var guard = new Guard {
                    Npc = npc, Body = character, AI = ai, Combat = combat,
                    Idle = idle,
                    Post = npc.transform.position, Facing = npc.transform.rotation,
                    Equipment = starting.OverrideStartingEquipments,
                    Interactions = npc.GetComponentsInChildren
                        <InteractionTriggerBase>(true),
                    Solids = npc.GetComponentsInChildren<Collider>(true)
                        .Where(c => !c.isTrigger).ToArray(),
                    Obstacles = npc.GetComponentsInChildren<NavMeshObstacle>(true)
                };
                // Captures the NPC's renderers now, so that Show can hide the NPC. RefreshVisuals
                // recaptures them later.
                guard.Original.Refresh(npc.GetComponentsInChildren<Renderer>(true));
                // These three snapshots record each component's enabled state before Show starts
                // overriding it, so Restore can put it back.
                guard.Interactive = guard.Interactions.Select(
                    i => i.enabled).ToArray();
                guard.SolidEnabled = guard.Solids.Select(
                    c => c.enabled).ToArray();
                guard.ObstacleEnabled = guard.Obstacles.Select(
                    o => o.enabled).ToArray();
                guards.Add(guard);
                byBody.Add(character, guard);
                body.AddComponent<CityGuardMotion>();
                // Places the body at the post first. Reparenting with worldPositionStays=true then
                // keeps that world pose under runtime.
                body.transform.position = guard.Post;
                body.transform.rotation = guard.Facing;
                body.transform.SetParent(runtime.transform, true);
                body.SetActive(true);
                // Runs after SetActive(true), so initialization happens on an active body under
                // runtime.
                character.ProcessInit();
                CityGuardStartup.BindController(character, ai);

                // Saved data takes precedence; otherwise the body starts at full health.
                CharacterSaveData saved;
                if (definitions.TryGetValue(uid, out saved))
                    character.LoadCharSave(saved);
                else character.Stats.FullHealth();
                // Clamps health loaded from a save to the active maximum. For example, saved 300
                // with a maximum of 250 becomes 250.
                character.Stats.SetHealth(Math.Min(character.Stats.CurrentHealth,
                    character.Stats.ActiveMaxHealth));
                CityGuardAppearance.MatchSkin(npc, character);
                RefreshVisuals(guard);
                starting.InitWanted();
                Show(guard, true);
            }
            if (guards.Count == 0) throw new InvalidOperationException(
                "No authored Cierzo guard roles were found.");
            // Compared with the fingerprint taken before cloning.
            if (donorProof != CityGuardTemplate.Fingerprint(world.GuardSource))
                throw new InvalidOperationException(
                    "Guard setup changed the original bandit definition.");
            log("Guard donor audit passed: original bandit character, stats "
                + "and starting equipment unchanged.");
            log("City defenders prepared: " + guards.Count
                + " quest-dependent guard variants, native health and "
                + "equipment; original dialogue identities retained.");
        }

        /// <summary>
        /// Matching is ordinal and by prefix only, so any name starting with either prefix counts
        /// as a guard.
        /// </summary>
        internal static bool IsGuard(string name) =>
            name.StartsWith("HumanSNPC_CierzoGuard", StringComparison.Ordinal)
            // Burac at the carillon is defended like the city guards.
            || name.StartsWith("UNPC_BuracCarillonA", StringComparison.Ordinal);
        /// <summary>
        /// Equipment is read from the NPC's child transform names, not from an inventory. Any name
        /// whose first seven characters parse as digits in [2000000, 4000000) counts as an item ID.
        /// For example, "2100010_Sword" gives 2100010. NumberStyles.None rejects signs and
        /// whitespace, and the HashSet merges repeated IDs.
        /// </summary>
        private static Equipment[] EquipmentFor(SNPC npc)
        {
            var ids = new HashSet<int>();
            foreach (var transform in npc.GetComponentsInChildren<Transform>(true)) {
                int id; string name = transform.name;
                if (name.Length >= 7 && int.TryParse(name.Substring(0, 7),
                    NumberStyles.None, CultureInfo.InvariantCulture, out id)
                    && id >= 2000000 && id < 4000000) ids.Add(id);
            }
            // The "as Equipment" cast yields null for an ID that exists but is not equipment, so
            // those IDs also trip the check below.
            var equipment = ids.Select(id =>
                ResourcesPrefabManager.Instance.GetItemPrefab(id)
                as Equipment).ToList();
            if (equipment.Any(e => !e)) throw new InvalidOperationException(
                "An authored guard armor or weapon prefab is missing: " + npc.name);
            // Burac wields the native two-handed axe in place of the hand
            // weapons found on the authored body.
            if (npc.name.Contains("Burac")) {
                var axe = ResourcesPrefabManager.Instance.GetItemPrefab(2110000)
                    as Weapon;
                if (!axe || axe.Type != Weapon.WeaponType.Axe_2H)
                    throw new InvalidOperationException(
                        "Burac's native two-handed axe is unavailable.");
                // Every right-hand and left-hand item is removed before the axe is added.
                equipment.RemoveAll(e => e.EquipSlot ==
                    EquipmentSlot.EquipmentSlotIDs.RightHand ||
                    e.EquipSlot ==
                    EquipmentSlot.EquipmentSlotIDs.LeftHand);
                equipment.Add(axe);
            }
            // The final list and prefab 2140000 go to CityGuardEquipment.Slots, which builds the
            // slot array.
            return CityGuardEquipment.Slots(equipment,
                ResourcesPrefabManager.Instance.GetItemPrefab(2140000)
                as Weapon);
        }

        /// <summary>
        /// Stops at the first guard that is not ready and reports why. Guards earlier in the list
        /// stay Settled=true even when a later one fails. Each call re-runs every check and
        /// refreshes visibility, so the method can be polled until it returns true.
        /// </summary>
        internal bool Settled(out string reason)
        {
            foreach (var guard in guards) {
                // Throws rather than waiting if the body is destroyed or its UID now resolves to a
                // different character.
                if (!guard.Body || CharacterManager.Instance.GetCharacter(
                    guard.Body.UID) != guard.Body) throw new
                    InvalidOperationException(
                        "City defender registration failed.");
                if (!CityGuardReadiness.Initialized(guard.Body, out reason))
                    return false;
                if (!CityGuardLoadout.Reconcile(guard.Body, guard.Equipment)) {
                    reason = "city guard authored loadout " + guard.Body.UID;
                    return false;
                }
                if (!CityGuardAppearance.EquipmentReady(guard.Body,
                        guard.Equipment)) {
                    reason = "city guard equipment visuals "
                        + guard.Body.UID;
                    return false;
                }
                guard.Settled = true;
                RefreshVisuals(guard);
                Show(guard, true);
            }
            reason = null;
            return true;
        }

        /// <summary>
        /// Reads renderers again on every call, so renderers added after Prepare (for example,
        /// equipment visuals) are included.
        /// </summary>
        private static void RefreshVisuals(Guard g)
        {
            g.Original.Refresh(g.Npc.GetComponentsInChildren<Renderer>(true));
            g.CombatVisuals.Refresh(g.Body.GetComponentsInChildren<Renderer>(
                true));
        }

        /// <summary>
        /// Requires Settled to pass and then finishes each body. Setting completed last keeps every
        /// tick hook idle until all guards are finalized.
        /// </summary>
        internal void Complete()
        {
            string reason;
            if (!Settled(out reason)) throw new InvalidOperationException(
                "City defender startup incomplete: " + reason);
            foreach (var g in guards) {
                // With RequireReceiver, Unity reports an error if no component on the body handles
                // this message.
                g.Body.SendMessage("OnOverallLoadingDone",
                    SendMessageOptions.RequireReceiver);
                if (!g.AppearanceReady) {
                    CityGuardAppearance.RestoreHead(g.Npc, g.Body);
                    g.AppearanceReady = true;
                }
                log("Guard animation rig verified: " + g.Npc.name + "; "
                    + CityGuardAnimation.FinishRig(g.Body));
                RefreshVisuals(g);
                Show(g, true);
                // The body's active state mirrors the NPC's. A body whose NPC is inactive is
                // hidden, and the NPC's recorded state is restored.
                bool active = g.Npc.gameObject.activeInHierarchy;
                g.Body.gameObject.SetActive(active);
                if (!active) Restore(g);
                log("Guard appearance/loadout verified: " + g.Npc.name +
                    "; native AI=" + g.Body.IsAI + "; weapon=" +
                    (g.Body.CurrentWeapon ? g.Body.CurrentWeapon.ItemID.ToString()
                        : "sheathed") + "; native item visuals match equipment; health=" +
                    g.Body.Stats.CurrentHealth + "/" +
                    g.Body.Stats.ActiveMaxHealth);
                if (active) log("Guard visibility ready: " + g.Npc.name +
                    "; post " + g.Original.State +
                    "; combat " + g.CombatVisuals.State + "; post fallback=" +
                    g.VisibilityFallback);
            }
            completed = true;
            log("City defenders ready: " + guards.Count(g =>
                g.Npc.gameObject.activeInHierarchy) + " active quest roles; equipment slots, network views and native load finalization validated.");
        }

        /// <summary>
        /// Clears completed first so the tick hooks go idle, then hides every body and hands full
        /// control back to the NPCs.
        /// </summary>
        internal void Suspend()
        {
            completed = false;
            ResetRecovery();
            foreach (var guard in guards) {
                if (guard.Body) guard.Body.gameObject.SetActive(false);
                Restore(guard);
            }
        }

        /// <summary>
        /// False for a null body. Otherwise membership, liveness, activity, AI status,
        /// friendly-faction status and the signed seam distance go to CityDefensePolicy.Intruder,
        /// which makes the decision.
        /// </summary>
        internal bool Intruder(Character body)
        {
            if (!body) return false;
            var ai = body.GetComponent<CharacterAI>();
            return CityDefensePolicy.Intruder(actors.Contains(body),
                !body.IsDead, body.gameObject.activeInHierarchy,
                ai && body.IsAI, body.Faction == Character.Factions.Bandits
                    || body.Faction == Character.Factions.Any
                    || body.Faction == Character.Factions.NONE,
                Vector3.Dot(body.transform.position - seam, outward));
        }

        /// <summary>
        /// Targeting by anything other than an owned guard is never restricted; owned guards may
        /// target intruders only.
        /// </summary>
        internal bool TargetAllowed(TargetingSystem source, Character target)
        {
            var origin = source ? source.GetComponent<Character>() : null;
            return !Owns(origin) || Intruder(target);
        }

        /// <summary>
        /// Replaces only the outward component of a guard's move with what the policy allows and
        /// leaves tangential motion as it is. With unit outward: an outward component of 0.5 and an
        /// allowed value of 0.1 adds outward * -0.4, leaving 0.1.
        /// </summary>
        internal Vector3 Clamp(CharacterController controller, Vector3 move)
        {
            var body = controller ? controller.GetComponent<Character>() : null;
            if (!Owns(body)) return move;
            float outwardMove = Vector3.Dot(move, outward);
            float allowed = CityDefensePolicy.AllowedOutwardMove(
                Vector3.Dot(body.transform.position - seam, outward), outwardMove);
            return move + outward * (allowed - outwardMove);
        }

        /// <summary>
        /// Always returns true. It changes only owned guards' destinations; other agents are
        /// unchanged.
        /// </summary>
        internal bool Destination(CharacterAI ai, ref Vector3 position)
        {
            Guard g;
            if (!ai || !byBody.TryGetValue(ai.Character, out g)) return true;
            float penetration = Vector3.Dot(position - seam, outward);
            // Keep the AI's own destination outside the invisible seam plane.
            if (penetration > -0.8f) position -= outward * (penetration + 0.8f);
            // Once the current target stops being an intruder, the guard heads to its post
            // instead, overriding the clamped point.
            if (g.Target && !Intruder(g.Target)) position = g.Post;
            return true;
        }

        internal void FaceReturnPath(CharacterAI ai)
        {
            Guard guard;
            if (!completed || !ai || !ai.Character || !byBody.TryGetValue(
                    ai.Character, out guard)) return;
            if (CityGuardAnimation.Resume(guard.Body))
                log("City defender rig resumed after native pause: "
                    + guard.Npc.name
                    + "; ground cache refreshed; visibility mask retained.");
            // A next path point is supplied only while the navigation is recovering this AI;
            // otherwise null goes to the facing update.
            Vector3? next = paths.Recovering(ai)
                ? paths.MovementTarget(ai, guard.Post)
                : (Vector3?)null;
            CityGuardFacing.Update(ai, guard.Idle, guard.AtPost,
                guard.Post, guard.Facing, next);
        }

        /// <summary>
        /// A lighter loop than Tick: no targeting, routing or resurrection. It only mirrors NPC
        /// activity and visibility.
        /// </summary>
        internal void RemoteTick()
        {
            if (!completed) return;
            foreach (var guard in guards) {
                if (!guard.Npc || !guard.Body) continue;
                bool active = guard.Npc.gameObject.activeInHierarchy;
                if (guard.Body.gameObject.activeSelf != active)
                    guard.Body.gameObject.SetActive(active);
                if (!active) {
                    Restore(guard);
                    continue;
                }
                RefreshVisuals(guard);
                var position = guard.Body.transform.position;
                // The NPC is shown only while the body is alive and within 0.6 m of the NPC. The
                // value 0.36 is 0.6 squared.
                Show(guard, !guard.Body.IsDead && (position -
                    guard.Npc.transform.position).sqrMagnitude < 0.36f);
            }
        }

        internal void ResetRecovery()
        {
            foreach (var guard in guards) guard.Recovery.Reset();
        }

        /// <summary>
        /// Runs at most every 0.2 s of unscaled time. Intruders are gathered once per run and
        /// shared by all guards.
        /// </summary>
        internal void Tick()
        {
            // Before Complete, or after Suspend, recovery state is cleared each call so that
            // nothing builds up.
            if (!completed) { ResetRecovery(); return; }
            if (Time.unscaledTime < nextTick) return;
            nextTick = Time.unscaledTime + .2f;
            var enemies = actors.Combatants.Where(Intruder).ToArray();
            foreach (var guard in guards) {
                if (!guard.Settled || !guard.Npc || !guard.Body) {
                    guard.Recovery.Reset();
                    continue;
                }
                bool active = guard.Npc.gameObject.activeInHierarchy;
                if (guard.Body.gameObject.activeSelf != active)
                    guard.Body.gameObject.SetActive(active);
                if (!active) {
                    guard.Recovery.Reset();
                    Restore(guard);
                    continue;
                }
                guard.Post = guard.Npc.transform.position;
                guard.Facing = guard.Npc.transform.rotation;
                // Dead guards drop their target and show the combat body. They are resurrected
                // only once no intruders remain and they have been down more than 15 s.
                if (guard.Body.IsDead) {
                    guard.Recovery.Reset();
                    guard.Target = null;
                    Show(guard, false);
                    if (guard.DownSince == 0) guard.DownSince = Time.unscaledTime;
                    // Resurrect only after intruders are gone and the guard
                    // has been down for a while.
                    if (enemies.Length == 0 && Time.unscaledTime -
                        guard.DownSince > 15f) {
                        guard.Body.Resurrect();
                        guard.DownSince = 0f;
                        log("City defender recovered after the city was cleared: "
                            + guard.Npc.name);
                    }
                    continue;
                }
                paths.RestoreFallenGuard(guard.AI, guard.Post);
                paths.BindGuard(guard.AI);
                // Candidates are ordered nearest first. Choose also gets the current target, the
                // NPC's talking flag, the intruder test and a reachability test.
                var target = CityGuardTarget.Choose(guard.Target, guard.Npc.Talking,
                    enemies.OrderBy(c => (c.transform.position -
                        guard.Body.transform.position).sqrMagnitude),
                    Intruder, c => CanReach(guard, c));
                // 900 is 30 m squared. An intruder within 30 m of either the body or the post
                // counts as engaging.
                bool engaging = enemies.Any(c =>
                    (c.transform.position - guard.Body.transform.position)
                        .sqrMagnitude < 900f
                    || (c.transform.position - guard.Post).sqrMagnitude < 900f);
                paths.RestoreStrandedGuard(guard.AI, guard.Post,
                    CityDefensePolicy.QuietReturn(target || guard.AI.IsFighting,
                        guard.Npc.Talking, engaging), Time.unscaledTime);
                if (target) {
                    // Logs target switches, and logs the visual handoff only when the guard had no
                    // previous target.
                    if (guard.Target != target) log("City defender engaging intruder: "
                        + guard.Npc.name + " -> " + (string)target.UID);
                    if (!guard.Target) log("Guard combat visual handoff: "
                        + guard.Npc.name + "; "
                        + CityGuardAnimation.VisualState(guard.Body));
                    guard.Target = target;
                    guard.AtPost = false;
                    Show(guard, false);
                    if (!guard.AnimationObserved) {
                        if (guard.AnimationCheckAt == 0)
                            guard.AnimationCheckAt = Time.unscaledTime + 1f;
                        if (Time.unscaledTime >= guard.AnimationCheckAt) {
                            log("Guard native combat animation sample: "
                                + guard.Npc.name + "; " +
                                CityGuardAnimation.CombatState(guard.Body));
                            guard.AnimationObserved = true;
                        }
                    }
                    // Uses the first locking point owned by the target itself. If there is none,
                    // the target is recorded, but the combat state is not forced.
                    var point = target.GetComponentsInChildren<LockingPoint>()
                        .FirstOrDefault(p => p.OwnerChar == target);
                    if (point) {
                        guard.Combat.SetPreferredTarget(point, 0);
                        if (guard.AI.CurrentAiState != guard.Combat)
                            guard.AI.SwitchAiState(guard.Combat.StateID);
                    }
                } else {
                    if (guard.Target) {
                        guard.Target = null;
                        log("City defender returning to post: " + guard.Npc.name);
                    }
                    if (guard.AI.CurrentAiState != guard.Idle)
                        guard.AI.SwitchAiState(guard.Idle.StateID);
                    // The locking point is cleared so the guard does not keep aiming at the
                    // previous target while returning.
                    guard.Body.TargetingSystem.SetLockingPoint(null);
                    Vector3 floor;
                    bool hasFloor = paths.PostFloor(guard.Post, out floor);
                    if (!paths.AtPost(guard.AI, guard.Post)) {
                        guard.AtPost = false;
                        Show(guard, false);
                        guard.AI.ResetUniqueDestTime();
                        // Prefers the sampled floor point under the post and falls back to the raw
                        // post position.
                        guard.AI.SetDestination(hasFloor ? floor : guard.Post, false);
                        paths.Route(guard.AI, true);
                    } else {
                        guard.AtPost = true;
                        guard.AI.StopMovement();
                        paths.HoldGuard(guard.AI);
                        // Snaps to the NPC's facing, then shows the NPC in place of the combat
                        // body.
                        guard.Body.transform.rotation = guard.Facing;
                        Show(guard, true);
                    }
                }
                guard.Recovery.Apply(guard.Body, enemies.Length == 0,
                    guard.AtPost, Time.time);
            }
        }

        /// <summary>
        /// Both ends must sample onto the navmesh within 2 units and be joined by a complete path
        /// for the guard's agent type. Either sampling failure returns false at once.
        /// </summary>
        private bool CanReach(Guard guard, Character target)
        {
            if (guard.Npc.Talking) return false;
            NavMeshHit origin, destination;
            if (!paths.Sample(guard.Body.transform.position, out origin, 2)
                || !paths.Sample(target.transform.position, out destination, 2))
                return false;
            var path = new NavMeshPath();
            bool complete = NavMesh.CalculatePath(origin.position,
                destination.position, new NavMeshQueryFilter {
                    agentTypeID = paths.Type, areaMask = NavMesh.AllAreas
                }, path) && path.status == NavMeshPathStatus.PathComplete;
            return CityDefensePolicy.CanEngage(Intruder(target),
                guard.Npc.Talking, complete);
        }

        /// <summary>
        /// Refreshes renderers, then lets ShowPair reveal the NPC (original=true) or the combat
        /// body. Solids and obstacles are turned off in every case, and only Restore turns them
        /// back on.
        /// </summary>
        private void Show(Guard g, bool original)
        {
            RefreshVisuals(g);
            bool combatFacet = CityGuardVisibility.ShowPair(g.Original,
                g.CombatVisuals, original);
            // The fallback is true when the NPC is requested but ShowPair reports the combat facet
            // as false; it is logged only when it changes while showing the NPC.
            bool fallback = original && !combatFacet;
            if (fallback != g.VisibilityFallback) {
                g.VisibilityFallback = fallback;
                if (original) log("Guard post visibility handoff: " +
                    g.Npc.name + "; equipped combat body=" + fallback +
                    "; post " + g.Original.State +
                    "; combat " + g.CombatVisuals.State +
                    "; original dialogue retained.");
            }
            // Triggers stay usable only while the NPC is shown, and only if they were enabled when
            // captured.
            for (int i = 0; i < g.Interactions.Length; ++i)
                if (g.Interactions[i]) g.Interactions[i].enabled = original
                    && g.Interactive[i];
            foreach (var c in g.Solids) if (c) c.enabled = false;
            foreach (var o in g.Obstacles) if (o) o.enabled = false;
        }

        /// <summary>
        /// Returns visibility and every recorded enabled flag to its Prepare-time state. Destroyed
        /// components are skipped.
        /// </summary>
        private static void Restore(Guard g)
        {
            g.Original.Restore();
            g.CombatVisuals.Restore();
            for (int i = 0; i < g.Interactions.Length; ++i)
                if (g.Interactions[i]) g.Interactions[i].enabled =
                    g.Interactive[i];
            for (int i = 0; i < g.Solids.Length; ++i)
                if (g.Solids[i]) g.Solids[i].enabled = g.SolidEnabled[i];
            for (int i = 0; i < g.Obstacles.Length; ++i)
                if (g.Obstacles[i]) g.Obstacles[i].enabled =
                    g.ObstacleEnabled[i];
        }

        /// <summary>
        /// Restores the NPCs before destroying the bodies. Destroy is deferred until the end of the
        /// frame, so the runtime root is deactivated first to hide the bodies at once.
        /// </summary>
        public void Dispose()
        {
            foreach (var guard in guards) Restore(guard);
            if (runtime) { runtime.SetActive(false); UnityEngine.Object.Destroy(runtime); }
            if (storage) UnityEngine.Object.Destroy(storage);
            guards.Clear(); byBody.Clear(); completed = false;
        }
    }

}
