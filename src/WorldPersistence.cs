/*
 * Keeps saving blocked while one area's world state is restored around the game's own save and
 * load. Harmony prefixes on every save entry point call AllowSave, so saving stops while a restore
 * is waiting or after any fault. Choosing a save for "CierzoNewTerrain" records the player's pose;
 * if that pose is outside, the player is first placed at a fixed point. During
 * EnvironmentSave.ApplyData, outdoor items and actors are held back in pending. BeginRestore then
 * loads them, and PollRestore runs until items and actors are synced, then moves players back and
 * sets Ready. After that, EnvironmentPrepared writes catalog records into each prepared save and
 * keeps a copy in retained.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace OpenCierzo
{
    internal static class WorldPersistence
    {
        /// <summary>
        /// Read-only switch for the recovery ledger. It decides whether BeforeEnvironment repairs
        /// records, whether ItemRecovery retries, and whether EnvironmentPrepared captures the
        /// ledger or strips it from the save.
        /// </summary>
        internal static readonly bool RecoveryEnabled = true;
        /// <summary>
        /// Identifiers of the extra records stored in InteractionActivatorList. The gate record
        /// carries "open" or "closed" in SyncData, and the other two hold ID sets read and written
        /// through ResourceCatalog.
        /// </summary>
        internal const string GateRecord = "Torletra.OpenCierzo.Gate.v1", FixtureRecord = "Torletra.OpenCierzo.Fixtures.v1", LooseRecord = "Torletra.OpenCierzo.LooseSources.v1";
        /// <summary>
        /// Waiting means a restore is under way and blocks saves. Ready means PollRestore finished.
        /// Within this class only Stop sets Faulted, and nothing here resets it, so one fault
        /// blocks saving for the rest of the process.
        /// </summary>
        internal static volatile bool Waiting, Ready, Faulted;
        /// <summary>
        /// The native record whose Position may have been overwritten by SelectPlayer.
        /// RestoreSelectedData writes savedPosition and savedForward back into it.
        /// </summary>
        private static PlayerSaveData selectedPlayer;
        private static Vector3 savedPosition, savedForward;
        private static bool resumeOutside;
        /// <summary>
        /// pending holds the records still to be restored and is cleared when PollRestore
        /// completes. retained is a separate copy that KeepUnloadedRecords merges into the next
        /// save.
        /// </summary>
        private static WorldRecords pending, retained;
        /// <summary>
        /// BeginRestore sets itemsSubmitted. charactersApplied marks the single PollRestore pass
        /// that checks outdoor actors.
        /// </summary>
        private static bool itemsSubmitted, charactersApplied;
        private static ItemRecovery recovery;
        /// <summary>
        /// Original pose of each local player when there is more than one, keyed by UID. The first
        /// pose stored for a UID is kept.
        /// </summary>
        private sealed class LocalPose { internal PlayerSaveData Data; internal Vector3 Position, Forward; }
        private static readonly Dictionary<string, LocalPose> localPoses = new Dictionary<string, LocalPose>();
        /// <summary>
        /// Used by Hook to find this class's private static hook methods by name.
        /// </summary>
        private static readonly BindingFlags All = BindingFlags.Static | BindingFlags.NonPublic;
        internal static string RestoreWaitReason = "native item synchronization";
        internal static bool ResumingOutside { get { return resumeOutside; } }
        /// <summary>
        /// False whenever a fault or restore is pending. When not armed, saving is otherwise
        /// allowed. When armed, the restore and all three plugin readiness flags must be true: for
        /// example, Ready with ActorsReady false still returns false.
        /// </summary>
        internal static bool AllowSave() {
            return !Faulted && !Waiting && (!Plugin.Armed ||
                (Ready && Plugin.Instance.WorldReady && Plugin.Instance.ActorsReady && Plugin.Instance.ItemsSafeToSave));
        }
        internal static void EndSession() {
            // Puts the true pose back into the native save data before the selection is dropped,
            // so a substituted position is never left behind.
            RestoreSelectedData();
            retained = pending = null; recovery = null; resumeOutside = charactersApplied = itemsSubmitted = Ready = Waiting = false;
            RegionReset.Clear();
        }
        internal static void Install(Harmony harmony) {
            // Each listed save method, on each of its declared overloads, gets the SaveAllowed
            // prefix; a Harmony prefix returning false skips the original call. A name with no
            // declared overload throws, so installation fails instead of leaving a save path
            // unguarded.
            foreach (Type type in new[] { typeof(SaveManager), typeof(SaveInstance), typeof(CharacterSaveInstanceHolder), typeof(NetworkLevelLoader) }) {
                string[] names = type == typeof(SaveManager) ? new[] { "Save", "SaveSync", "Save_Internal", "ForceSaveEnvironment", "SetSaveRequired" }
                    : type == typeof(SaveInstance) ? new[] { "Save", "PrepareSave" }
                    : type == typeof(NetworkLevelLoader) ? new[] { "Save", "ForceSaveEnvironment" }
                    : new[] { "Save" };
                foreach (string name in names) {
                    MethodInfo[] overloads = type.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
                        .Where(m => m.Name == name).ToArray();
                    if (overloads.Length == 0)
                        throw new InvalidOperationException("Missing save hook: " + type.Name + "." + name);
                    foreach (MethodInfo overload in overloads)
                        harmony.Patch(overload, prefix: Hook("SaveAllowed"));
                }
            }
            // Postfix that sees the chosen CharacterSave as __result.
            Patch(harmony, typeof(CharacterSaveInstanceHolder), "ChooseCharacterSaveInstance", null, "Selected");
            // Prefix that picks a player when no selection came through
            // ChooseCharacterSaveInstance.
            Patch(harmony, typeof(CharacterSave), "ApplyLoadedSaveToChar", "LoadingPlayer", null);
            // The finalizer also runs when ApplyData throws, which the postfix does not.
            Patch(harmony, typeof(EnvironmentSave), "ApplyData", "BeforeEnvironment", "AfterEnvironment", "EnvironmentFinally");
            Patch(harmony, typeof(EnvironmentSave), "PrepareSave", null, "EnvironmentPrepared");
        }
        private static HarmonyMethod Hook(string name) {
            return name == null ? null : new HarmonyMethod(typeof(WorldPersistence).GetMethod(name, All));
        }
        private static void Patch(Harmony harmony, Type type, string method, string before, string after, string final = null) {
            MethodInfo target = AccessTools.Method(type, method);
            // GetMethodBody is null for a method without an IL body, which Harmony cannot patch,
            // so that case is reported like a missing method.
            if (target == null || target.GetMethodBody() == null)
                throw new InvalidOperationException("Missing persistence hook: " + type.Name + "." + method);
            // Hook turns a null name into a null HarmonyMethod, so unused prefix, postfix or
            // finalizer slots are left empty.
            harmony.Patch(target, prefix: Hook(before), postfix: Hook(after), finalizer: Hook(final));
        }
        private static bool SaveAllowed() { return AllowSave(); }
        /// <summary>
        /// Runs on each character choice while not armed. It undoes any earlier substitution,
        /// resets all restore state, and then selects the new save. With several local players,
        /// earlier local poses are kept so that each player's pose accumulates.
        /// </summary>
        private static void Selected(CharacterSave __result) {
            if (Plugin.Armed) return;
            RestoreSelectedData(!Plugin.HasMultipleLocalPlayers);
            LoadingPresentation.RememberSave(__result == null ? null : __result.PSave);
            retained = pending = null; recovery = null; itemsSubmitted = charactersApplied = false; RegionReset.Clear();
            Ready = Waiting = false;
            if (__result != null) SelectPlayer(__result.PSave);
        }
        private static void LoadingPlayer(CharacterSave __instance) { if (!Plugin.Armed && selectedPlayer == null) SelectPlayer(__instance.PSave); }
        private static void SelectPlayer(PlayerSaveData data) {
            // Only a loaded save in "CierzoNewTerrain" with persistence eligible takes part; new
            // saves and other areas are left untouched.
            if (data == null || data.NewSave || data.AreaName != "CierzoNewTerrain" || !Plugin.PersistenceEligible) return;
            // Set before validation, so an invalid pose leaves saving blocked both by Waiting and
            // by the fault from Stop.
            Waiting = true;
            if (Plugin.HasMultipleLocalPlayers && !localPoses.ContainsKey(data.UID))
                localPoses.Add(data.UID, new LocalPose { Data = data, Position = data.Position, Forward = data.Forward });
            selectedPlayer = data;
            savedPosition = data.Position;
            savedForward = data.Forward;
            // A NaN or infinite component would make IsOutside and the later teleport meaningless,
            // so the load is stopped.
            if (!Finite(savedPosition) || !Finite(savedForward)) {
                Stop("The saved position is invalid.", null);
                return;
            }
            resumeOutside = IsOutside(savedPosition);
            if (resumeOutside) {
                // The real pose stays in savedPosition and is applied by PollRestore once the
                // outdoor world has been restored.
                data.Position = new Vector3(1436.28f, 9f, 1662.37f);
                Plugin.Instance.SetStatus("Outdoor save selected. Restoring the joined world before returning to your saved position.");
            }
        }
        /// <summary>
        /// Checks which side of a fixed line a position lies on, ignoring y. The two coefficients
        /// form a unit vector, so the value is a signed distance. For example, a point 10 units
        /// greater in x than the reference, with equal z, gives 9.63 and is outside. The reference
        /// point itself gives 0 and is not.
        /// </summary>
        internal static bool IsOutside(Vector3 position) {
            return (position.x - 1443.984117f) * .96306515f
                 - (position.z - 1660.216553f) * .26927066f > 0f;
        }
        private static bool Finite(Vector3 v) {
            return !float.IsNaN(v.x) && !float.IsNaN(v.y) && !float.IsNaN(v.z) &&
                   !float.IsInfinity(v.x) && !float.IsInfinity(v.y) && !float.IsInfinity(v.z);
        }
        /// <summary>
        /// Holds the list references of one EnvironmentSave, not copies, together with ID sets read
        /// from the catalog records in its activator list. Snapshot makes independent lists.
        /// </summary>
        internal sealed class WorldRecords {
            internal readonly List<BasicSaveData> Items, Activators, DropTables;
            internal readonly List<CharacterSaveData> Characters;
            internal List<BasicSaveData> DeferredItems;
            internal List<CharacterSaveData> DeferredCharacters;
            internal readonly bool GateOpen;
            internal readonly HashSet<string> ResourceIDs, FixtureIDs, LooseIDs, ActorIDs;
            internal readonly List<string> UsedSoulSpots;
            /// <summary>
            /// The lists as they were before RegionReset.Prepare changed them. RestoreLists prefers
            /// these.
            /// </summary>
            internal WorldRecords Original;
            /// <summary>
            /// PrepareInteractionStates uses this once to replay activator and drop-table states.
            /// </summary>
            internal bool ReplayStates;
            internal readonly bool HasRegionalClock;
            internal WorldRecords(EnvironmentSave save, bool? gate = null) {
                Items = save.ItemList; Characters = save.CharList;
                Activators = save.InteractionActivatorList; DropTables = save.DropTablesList;
                // With no gate argument, the saved gate record decides; a missing record counts as
                // closed.
                GateOpen = gate == null
                    ? Activators.Any(r => object.Equals(r.Identifier, GateRecord) && r.SyncData == "open")
                    : gate.Value;
                ResourceIDs = ResourceCatalog.Read(Activators);
                FixtureIDs = ResourceCatalog.Read(Activators, FixtureRecord);
                LooseIDs = ResourceCatalog.Read(Activators, LooseRecord);
                ActorIDs = ActorCatalog.Read(Activators);
                // Copied so that a null list becomes empty and later edits do not touch the native
                // save.
                UsedSoulSpots = new List<string>(save.UsedSoulSpots ?? new List<string>());
                HasRegionalClock = RegionReset.HasClock(Activators);
            }
            internal void RestoreLists(EnvironmentSave save) {
                // Puts the native object's lists back as they were, undoing the filtering and any
                // RegionReset changes.
                WorldRecords s = Original ?? this;
                save.ItemList = s.Items;
                save.CharList = s.Characters;
                save.InteractionActivatorList = s.Activators;
                save.DropTablesList = s.DropTables;
                save.UsedSoulSpots = s.UsedSoulSpots;
            }
            internal WorldRecords OutdoorSnapshot(bool? gate = null) {
                // Outdoor items are picked using resource and loose IDs; the activator, drop-table
                // and soul-spot filters use all four ID sets.
                HashSet<string> outdoor = SavedItemPlacement.OutdoorItems(Items, new HashSet<string>(ResourceIDs.Concat(LooseIDs)), ActorIDs);
                HashSet<string> ids = new HashSet<string>(ResourceIDs.Concat(LooseIDs).Concat(FixtureIDs).Concat(ActorIDs));
                // The catalog records are kept by the filter, so the new instance reads the same
                // ID sets again. The gate record is not kept, which is why the gate state is
                // passed in.
                var snapshot = new WorldRecords(new EnvironmentSave {
                    ItemList = Items.Where(r => outdoor.Contains(r.Identifier.ToString())).ToList(),
                    CharList = Characters.Where(c => ActorCatalog.Outdoor(c, ActorIDs)).ToList(),
                    InteractionActivatorList = Activators.Where(r =>
                        ids.Contains(r.Identifier.ToString()) || ResourceCatalog.IsRecord(r) ||
                        r.Identifier.Equals(FixtureRecord) || r.Identifier.Equals(LooseRecord) ||
                        r.Identifier.Equals(ActorCatalog.Record) || ActorEvents.IsRecord(r) || r.Identifier.Equals(RegionReset.Record)).ToList(),
                    DropTablesList = DropTables.Where(r => RegionReset.BelongsTo(r, ids)).ToList(),
                    UsedSoulSpots = UsedSoulSpots.Where(id => RegionReset.Owned(id, ids)).ToList()
                }, gate);
                // The deferred lists are the same list objects as Items and Characters, not
                // copies.
                snapshot.DeferredItems = snapshot.Items;
                snapshot.DeferredCharacters = snapshot.Characters;
                return snapshot;
            }
            /// <summary>
            /// Copies the lists but shares the record objects inside them. The result has no
            /// Original and no deferred lists.
            /// </summary>
            internal WorldRecords Snapshot() {
                EnvironmentSave copy = new EnvironmentSave {
                    ItemList = new List<BasicSaveData>(Items),
                    CharList = new List<CharacterSaveData>(Characters),
                    InteractionActivatorList = new List<BasicSaveData>(Activators),
                    DropTablesList = new List<BasicSaveData>(DropTables),
                    UsedSoulSpots = new List<string>(UsedSoulSpots)
                };
                return new WorldRecords(copy);
            }
            /// <summary>
            /// Adds saved characters that are not currently loaded and are not already in the save.
            /// It also adds activators, drop tables and soul spots the new save lacks, so records
            /// of unloaded content survive the save.
            /// </summary>
            internal void KeepUnloadedRecords(EnvironmentSave save) {
                var present = new HashSet<string>(save.CharList.Select(c => c.UID));
                foreach (CharacterSaveData historic in Characters) {
                    if (!CharacterManager.Instance.Characters.ContainsKey(historic.UID) && present.Add(historic.UID))
                        save.CharList.Add(historic);
                }
                MergeMissing(save.InteractionActivatorList, Activators);
                MergeMissing(save.DropTablesList, DropTables);
                if (save.UsedSoulSpots == null) save.UsedSoulSpots = new List<string>();
                foreach (string id in UsedSoulSpots)
                    if (!save.UsedSoulSpots.Contains(id)) save.UsedSoulSpots.Add(id);
            }
            /// <summary>
            /// Catalog, gate, event, region, ledger and resource records are skipped because
            /// EnvironmentPrepared writes them fresh. known.Add lets each identifier in only once,
            /// and the current save's record wins.
            /// </summary>
            private static void MergeMissing(List<BasicSaveData> current, List<BasicSaveData> old) {
                var known = new HashSet<string>(current.Select(r => r.Identifier.ToString()));
                foreach (BasicSaveData record in old)
                    if (!record.Identifier.Equals(GateRecord) && !record.Identifier.Equals(FixtureRecord) &&
                        !record.Identifier.Equals(LooseRecord) && !record.Identifier.Equals(ActorCatalog.Record) && !ActorEvents.IsRecord(record) && !record.Identifier.Equals(RegionReset.Record) && !RecoveryLedger.IsLedger(record) && !ResourceCatalog.IsRecord(record) && known.Add(record.Identifier.ToString()))
                        current.Add(record);
            }
        }
        /// <summary>
        /// Prefix on ApplyData. __0 is its first argument, passed on to RegionReset.Prepare.
        /// __state carries the records to the postfix and finalizer.
        /// </summary>
        private static void BeforeEnvironment(EnvironmentSave __instance, out WorldRecords __state, double __0 = 0) {
            __state = null;
            if (Plugin.Armed || __instance.AreaName != "CierzoNewTerrain" || !Plugin.PersistenceEligible) return;
            Waiting = true;
            try {
                int repaired = RecoveryEnabled ? RecoveryLedger.RepairRecords(__instance) : 0;
                if (repaired != 0) Plugin.Instance.SetStatus("Recovery ledger restored " + repaired + " missing native save records.");
                // Taken before Prepare, so the unprepared lists can be put back afterwards.
                var original = new WorldRecords(__instance);
                RegionReset.Prepare(__instance, __0);
                __state = new WorldRecords(__instance) { Original = original };
                HashSet<string> actorIds = __state.ActorIDs;
                HashSet<string> outdoors = SavedItemPlacement.OutdoorItems(__state.Items, new HashSet<string>(__state.ResourceIDs.Concat(__state.LooseIDs)), __state.ActorIDs);
                __state.DeferredItems = __state.Items.Where(r => outdoors.Contains(r.Identifier.ToString())).ToList();
                __state.DeferredCharacters = __state.Characters.Where(c => ActorCatalog.Outdoor(c, actorIds)).ToList();
                // The native load sees only indoor items and actors; the outdoor ones are held in
                // the deferred lists and loaded by BeginRestore.
                __instance.ItemList = __state.Items.Where(r => !outdoors.Contains(r.Identifier.ToString())).ToList();
                __instance.CharList = __state.Characters.Where(c => !ActorCatalog.Outdoor(c, actorIds)).ToList();
            }
            catch (Exception e) { Stop("Saved world placement could not be read. Saving remains blocked.", e); throw; }
        }
        /// <summary>
        /// On success, pending is only kept when a regional clock record exists, and it is then
        /// reduced to the outdoor snapshot, which keeps the saved gate state. On failure the whole
        /// __state is kept. retained gets a separate copy so later edits to pending do not reach
        /// the records merged into the next save.
        /// </summary>
        private static void AfterEnvironment(EnvironmentSave __instance, bool __result, WorldRecords __state) {
            if (__state == null) return;
            // Restored before pending is chosen, so the native object always keeps its original
            // lists after a normal return.
            __state.RestoreLists(__instance);
            pending = __result ? (__state.HasRegionalClock ? __state.OutdoorSnapshot(__state.GateOpen) : null) : __state;
            if (pending != null) pending.ReplayStates = __result;
            retained = pending == null ? null : pending.Snapshot();
        }
        /// <summary>
        /// Also restores the lists when ApplyData throws. Returning the exception unchanged lets it
        /// propagate.
        /// </summary>
        private static Exception EnvironmentFinally(EnvironmentSave __instance, WorldRecords __state, Exception __exception) {
            if (__state != null) __state.RestoreLists(__instance);
            if (__exception != null && __state != null) Stop("Native world loading failed; saving remains blocked.", __exception);
            return __exception;
        }
        /// <summary>
        /// Needs the gate and the player in the world. itemsSubmitted is set even with nothing
        /// pending, so PollRestore can still finish and reposition players.
        /// </summary>
        internal static void BeginRestore(Character player, HingedGate gate) {
            if (Faulted) throw new InvalidOperationException("A previous save-load error prevents world restoration.");
            Waiting = true; Ready = false;
            // With several local players, the selected UID may belong to another local player.
            if (selectedPlayer != null && selectedPlayer.UID != player.UID &&
                (!Plugin.HasMultipleLocalPlayers || Plugin.FindLocalPlayer(selectedPlayer.UID) == null))
                throw new InvalidOperationException("The selected save belongs to a different character.");
            if (pending != null) {
                recovery = new ItemRecovery(pending.Items, Time.realtimeSinceStartup, RecoveryEnabled);
                // A saved open gate is reopened only if GatePermission allows it.
                gate.Restore(pending.GateOpen && GatePermission.Allowed);
                Plugin.Instance.SetStatus("Restoring " + pending.DeferredItems.Count +
                    " outdoor item records, including container contents.");
                if (pending.DeferredItems.Count > 0) ItemManager.Instance.LoadItems(pending.DeferredItems, false);
            }
            itemsSubmitted = true;
        }
        /// <summary>
        /// Builds the restore from a host's save. The outdoor filter drops the gate record, so it
        /// is copied back into pending's activators for later replay. retained is cleared.
        /// </summary>
        internal static void AcceptCoop(EnvironmentSave save) {
            if (!CoopSession.Guest || Plugin.Armed) throw new InvalidOperationException("Co-op snapshot cannot replace a live or host world.");
            WorldRecords source = new WorldRecords(save);
            WorldRecords outdoor = source.OutdoorSnapshot(source.GateOpen);
            pending = outdoor; retained = null; pending.ReplayStates = true;
            pending.Activators.AddRange(save.InteractionActivatorList.Where(r => object.Equals(r.Identifier, GateRecord)));
            recovery = null;
            itemsSubmitted = charactersApplied = false;
            Waiting = true; Ready = false;
        }
        internal static void PrepareInteractionStates() {
            // Runs at most once per pending set, because ReplayStates is cleared after the replay.
            if (pending == null || !pending.ReplayStates) return;
            SceneInteractionManager.Instance.LoadInteractableStates(pending.Activators);
            SceneInteractionManager.Instance.LoadDropTableStates(pending.DropTables);
            pending.ReplayStates = false;
        }
        /// <summary>
        /// With nothing pending, each property returns a new empty collection.
        /// </summary>
        internal static IEnumerable<string> SavedResourceIDs { get { return pending == null ? new HashSet<string>() : pending.ResourceIDs; } }
        internal static IEnumerable<string> SavedFixtureIDs { get { return pending == null ? new HashSet<string>() : pending.FixtureIDs; } }
        internal static IEnumerable<string> SavedLooseIDs { get { return pending == null ? new HashSet<string>() : pending.LooseIDs; } }
        internal static IEnumerable<string> SavedSoulSpots { get { return pending == null ? new List<string>() : pending.UsedSoulSpots; } }
        /// <summary>
        /// Prefers the deferred subset; the full list is used only when no deferred list was set.
        /// </summary>
        internal static IEnumerable<CharacterSaveData> SavedCharacters { get { return pending == null ? new List<CharacterSaveData>() : pending.DeferredCharacters ?? pending.Characters; } }
        internal static IEnumerable<BasicSaveData> SavedItems { get { return pending == null ? new List<BasicSaveData>() : pending.DeferredItems ?? pending.Items; } }
        /// <summary>
        /// Removes items from both pending lists, which may be one list object, and from retained's
        /// separate copy. The removed items are then neither loaded again nor merged into the next
        /// save.
        /// </summary>
        internal static void DiscardRepeatedEquipment(HashSet<string> ids) {
            if (pending == null || ids.Count == 0) return;
            pending.Items.RemoveAll(r => ids.Contains(r.Identifier.ToString()));
            pending.DeferredItems.RemoveAll(r => ids.Contains(r.Identifier.ToString()));
            if (retained != null) retained.Items.RemoveAll(r => ids.Contains(r.Identifier.ToString()));
        }
        internal static IEnumerable<BasicSaveData> SavedEventStates {
            get { return pending == null ? new List<BasicSaveData>() : pending.Activators; }
        }
        /// <summary>
        /// Called repeatedly and returns false until every step passes in order: items submitted,
        /// recovery reconciled, items synced, actors settled, and outdoor actors verified. The
        /// final call moves players and sets Ready.
        /// </summary>
        internal static bool PollRestore(Character player) {
            RestoreWaitReason = "native item synchronization";
            if (!itemsSubmitted) return false;
            if (recovery != null) {
                // Reconcile gets the probe, an existence check, the retry loader and the sync
                // state; when it is not done, its WaitingFor becomes the reason shown.
                if (!recovery.Reconcile(Time.realtimeSinceStartup,
                        ProbeItem,
                        id => ItemManager.Instance.GetItem(id) != null, RetryItems,
                        ItemManager.Instance.IsAllItemSynced)) {
                    RestoreWaitReason = recovery.WaitingFor; return false;
                }
            }
            if (!ItemManager.Instance.IsAllItemSynced) return false;
            if (!Plugin.Instance.ActorsSettled(out RestoreWaitReason)) return false;
            // Takes one extra poll. After actors settle, any outdoor actor UID still unregistered
            // throws; otherwise the next call goes on to repositioning.
            if (pending != null && !charactersApplied) {
                string[] missing = pending.DeferredCharacters.Where(c =>
                    pending.ActorIDs.Contains(c.UID) &&
                    CharacterManager.Instance.GetCharacter(c.UID) == null).Select(c => c.UID).ToArray();
                if (missing.Length > 0) throw new InvalidOperationException("Saved outdoor actors were not registered: " + string.Join(", ", missing));
                charactersApplied = true;
                return false;
            }
            if (selectedPlayer != null && selectedPlayer.UID == player.UID && resumeOutside) {
                // Only the horizontal facing is used. A saved forward of (0,1,0) flattens to zero,
                // which is under .001, so Vector3.forward is used instead.
                Vector3 f = savedForward; f.y = 0;
                if (f.sqrMagnitude < .001f) f = Vector3.forward;
                player.Teleport(savedPosition, Quaternion.LookRotation(f));
                player.LastPosOwnWorld = savedPosition;
            }
            foreach (LocalPose pose in localPoses.Values) {
                Character local = Plugin.FindLocalPlayer(pose.Data.UID);
                // The Unity bool conversion skips local players that are missing or destroyed.
                // Only poses on the outside side are reapplied.
                if (local && IsOutside(pose.Position)) {
                    Vector3 f = pose.Forward; f.y = 0;
                    if (f.sqrMagnitude < .001f) f = Vector3.forward;
                    local.Teleport(pose.Position, Quaternion.LookRotation(f));
                    local.LastPosOwnWorld = pose.Position;
                }
            }
            // Writes the true poses back into the native save data before the teleported positions
            // could be saved.
            RestoreSelectedData();
            Plugin.Instance.SetStatus("World restored: " + (pending == null ? 0 : pending.Items.Count) + " native world-item records; " +
                (pending == null ? 0 : pending.Characters.Count) + " actor records. Final world setup continues before saving is enabled.");
            // retained survives, so the next prepared save can still merge records that were not
            // loaded.
            pending = null; recovery = null;
            Waiting = false; Ready = true;
            return true;
        }
        /// <summary>
        /// Checked in order: not loaded, first sync pending, then container. A null parent skips
        /// the container check.
        /// </summary>
        internal static RestorePresence ProbeItem(string id, string parent) {
            Item live = ItemManager.Instance.GetItem(id);
            if (!live) return RestorePresence.Missing;
            if (!live.IsFirstSyncDone) return RestorePresence.Initializing;
            if (parent != null && (!live.ParentContainer || live.ParentContainer.UID != parent)) return RestorePresence.WrongContainer;
            return RestorePresence.Present;
        }
        private static void RetryItems(List<BasicSaveData> records) {
            Plugin.Instance.SetStatus("Recovery retry for " + records.Count + " missing or detached world items, preserving original IDs and saved state.");
            ItemManager.Instance.LoadItems(records, false);
        }
        /// <summary>
        /// Restores and drops the selected player. With clearLocals false, the local poses and
        /// their substituted positions stay for the next selection.
        /// </summary>
        private static void RestoreSelectedData(bool clearLocals = true) {
            if (selectedPlayer != null) { selectedPlayer.Position = savedPosition; selectedPlayer.Forward = savedForward; }
            selectedPlayer = null; resumeOutside = false;
            if (clearLocals) {
                foreach (LocalPose pose in localPoses.Values) { pose.Data.Position = pose.Position; pose.Data.Forward = pose.Forward; }
                localPoses.Clear();
            }
        }
        /// <summary>
        /// Postfix on PrepareSave, run only by the authority after a completed restore. The order
        /// matters: unloaded records are merged first, then the catalog records are written.
        /// </summary>
        private static void EnvironmentPrepared(EnvironmentSave __instance) {
            if (!Plugin.Armed || !Ready || __instance.AreaName != "CierzoNewTerrain" || !CoopSession.Authority) return;
            try {
                if (retained != null) retained.KeepUnloadedRecords(__instance);
                // Any old gate record is removed before the current state is added, so only one is
                // saved.
                __instance.InteractionActivatorList.RemoveAll(r => object.Equals(r.Identifier, GateRecord));
                __instance.InteractionActivatorList.Add(new BasicSaveData(GateRecord, Plugin.Instance.GateIsOpen ? "open" : "closed"));
                ResourceCatalog.Write(__instance.InteractionActivatorList, Plugin.Instance.ResourceIDs);
                ResourceCatalog.Write(__instance.InteractionActivatorList, Plugin.Instance.FixtureIDs, FixtureRecord);
                ResourceCatalog.Write(__instance.InteractionActivatorList, Plugin.Instance.LooseIDs, LooseRecord);
                ResourceCatalog.Write(__instance.InteractionActivatorList, Plugin.Instance.ActorIDs, ActorCatalog.Record);
                ActorEvents.Save(__instance);
                RegionReset.Save(__instance);
                if (RecoveryEnabled) RecoveryLedger.Capture(__instance);
                else __instance.InteractionActivatorList.RemoveAll(RecoveryLedger.IsLedger);
                // A copy, so later edits to this save's lists do not change what the next save
                // merges.
                retained = new WorldRecords(__instance).Snapshot();
            }
            catch (Exception e) { Stop("World save preparation failed; saving remains blocked.", e); throw; }
        }
        /// <summary>
        /// Sets a fault that blocks every later save through AllowSave.
        /// </summary>
        internal static void Stop(string message, Exception error) { Faulted = true; Ready = false; Plugin.Instance.Fail(message, error); }
    }
}
