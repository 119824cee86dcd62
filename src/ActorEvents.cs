/*
 * Keeps two sets of the game's camping-event and defeat-scenario containers, one for the town
 * scene and one for an outdoor region joined into it, and swaps which set the native managers use
 * as the player changes side. Harmony prefixes hold back native camping loading, defeat checks,
 * death checks and rest resumption while MustWait reports the joined world is not ready.
 * Transpilers reroute scene-name, current-area and spawn-manager reads in the defeat, camping and
 * travel code through this class. Prepare runs first with the imported actors and saved rows, then
 * Complete once the outdoor containers exist, replaying whatever was deferred. Save writes town
 * state into the native fields and outdoor state as extra activator rows, and Dispose restores the
 * town set and clears all state.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using UnityEngine;

namespace OpenCierzo
{
    // Complete saved native actor events and their interaction activators.
    internal static class ActorEvents
    {
        /// <summary>
        /// Identifiers of the extra rows kept in the save's interaction activator list; IsRecord
        /// matches all three so Save can replace them without touching other rows.
        /// </summary>
        internal const string CampingRecord = "Torletra.OpenCierzo.Camping.v1";
        internal const string DefeatRecord = "Torletra.OpenCierzo.Defeat.v1";
        internal const string SpawnRecord = "Torletra.OpenCierzo.Spawn.v1";
        /// <summary>
        /// Includes private and static members, so reflection reaches the managers' private fields
        /// and the private patch methods of this class.
        /// </summary>
        const BindingFlags All = BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;
        /// <summary>
        /// Set by Prepare and cleared by Dispose; its Contains checks decide which containers and
        /// camping events belong to the outdoor side.
        /// </summary>
        static WorldActors actors;
        /// <summary>
        /// The town pair is captured in Prepare before the outdoor content registers, the outdoor
        /// pair in Complete afterwards; Select installs one pair at a time.
        /// </summary>
        static CampingEventHolder townCamping, outdoorCamping;
        static DefeatScenariosContainer townDefeat, outdoorDefeat;
        /// <summary>
        /// Raw outdoor save strings read in Prepare and handed to the outdoor containers in
        /// Complete.
        /// </summary>
        static string camping, defeat;
        /// <summary>
        /// attached becomes true only in Complete and gates Outdoors, Update and Save; outside is
        /// the side currently selected; the deferred flags record native calls skipped by prefixes
        /// so Complete can replay them.
        /// </summary>
        static bool outside, attached, deferredCamping, deferredDefeat, deferredSelection;
        static SpawnPointManager spawnManager;
        /// <summary>
        /// Resolved when the class initializes, so a missing field makes the first use of this
        /// class fail instead of a later swap.
        /// </summary>
        static readonly FieldInfo CampHolder = Field(typeof(CampingEventManager), "m_campingEventHolder");
        static readonly FieldInfo DefeatHolder = Field(typeof(DefeatScenariosManager), "m_scerariosContainer");
        static readonly FieldInfo CampData = Field(typeof(CampingEventManager), "m_eventSaveData");
        static readonly FieldInfo CampLoaded = Field(typeof(CampingEventManager), "m_isSaveDataLoaded");
        static readonly FieldInfo DefeatData = Field(typeof(DefeatScenariosManager), "m_eventSaveData");
        static readonly FieldInfo DefeatLoaded = Field(typeof(DefeatScenariosManager), "m_isSaveDataLoaded");

        static FieldInfo Field(Type t, string name)
        {
            FieldInfo field = t.GetField(name, All);
            if (field == null)
                throw new MissingFieldException(t.FullName, name);
            return field;
        }

        /// <summary>
        /// Used as the RemoveAll predicate in Save, so old copies of these rows are dropped before
        /// fresh ones are added.
        /// </summary>
        internal static bool IsRecord(BasicSaveData r)
        {
            return Equals(r.Identifier, CampingRecord) || Equals(r.Identifier, DefeatRecord) || Equals(r.Identifier, SpawnRecord);
        }

        /// <summary>
        /// Each entry pairs a native method with a prefix of this class; a prefix returning false
        /// skips the native body. A missing target throws rather than leaving a partial set of
        /// hooks.
        /// </summary>
        internal static void Install(Harmony h)
        {
            CampingPresentation.Install(h);
            var hooks = new[]
            {
                new object[] { typeof(CampingEventManager), "OnGameplayLoadingDone", "CampingLoaded" },
                new object[] { typeof(CharacterManager), "UpdateRest", "RestResume" },
                new object[] { typeof(CharacterManager), "CheckPlayersDeath", "DeathCheck" },
                new object[] { typeof(DefeatScenariosManager), "StartDefeat", "DefeatSelection" },
                new object[] { typeof(DefeatScenariosManager), "CheckForLoadSceneDefeat", "DefeatLoadedHook" }
            };
            foreach (var hook in hooks)
            {
                MethodInfo method = AccessTools.Method((Type)hook[0], (string)hook[1]);
                if (method == null)
                    throw new MissingMethodException((string)hook[1]);
                h.Patch(method, new HarmonyMethod(typeof(ActorEvents).GetMethod((string)hook[2], All)));
            }
            // These two are postfixes, so they only observe what the native method already did.
            MethodInfo rest = AccessTools.Method(typeof(CharacterManager), "OnReceiveStartSleep");
            h.Patch(rest, null, new HarmonyMethod(typeof(ActorEvents).GetMethod("RestSelected", All)));
            MethodInfo camping = AccessTools.Method(typeof(CampingEvent), "OnActivate");
            h.Patch(camping, null, new HarmonyMethod(typeof(ActorEvents).GetMethod("CampingActivated", All)));
            // Every method with a body declared on these types, and on their nested types, gets
            // the RegionCalls transpiler.
            foreach (Type root in new[] { typeof(DefeatScenariosManager), typeof(CampingEventManager), typeof(MerchantFastTravel), typeof(DefeatScenarioRespawn), typeof(DefeatSpawn), typeof(DefeatPlayerSpawn), typeof(GC_LastSpawnPoint) })
                foreach (Type type in new[] { root }.Concat(root.GetNestedTypes(All)))
                    foreach (MethodInfo target in type.GetMethods(All | BindingFlags.DeclaredOnly).Where(m => !m.IsAbstract && m.GetMethodBody() != null))
                        h.Patch(target, null, null, new HarmonyMethod(typeof(ActorEvents).GetMethod("RegionCalls", All)));
            h.Patch(AccessTools.Method(typeof(Bag), "TeleportToSpawn"), null, null, new HarmonyMethod(typeof(ActorEvents).GetMethod("RegionCalls", All)));
        }

        /// <summary>
        /// Rewrites three reads in place: calls to the ActiveSceneName getter, calls to the
        /// CurrentArea getter and loads of SpawnPointManager.Instance become calls to SceneName,
        /// CurrentArea and SpawnManager here. The CurrentArea getter already has the AreaManager on
        /// the stack, which is why the replacement takes it as its argument; Call is used because
        /// each replacement is static.
        /// </summary>
        static IEnumerable<CodeInstruction> RegionCalls(IEnumerable<CodeInstruction> code)
        {
            MethodInfo scene = AccessTools.PropertyGetter(typeof(SceneManagerHelper), "ActiveSceneName");
            MethodInfo area = AccessTools.PropertyGetter(typeof(AreaManager), "CurrentArea");
            FieldInfo instance = AccessTools.Field(typeof(SpawnPointManager), "Instance");
            foreach (CodeInstruction i in code)
            {
                if (i.Calls(scene)) { i.opcode = OpCodes.Call; i.operand = typeof(ActorEvents).GetMethod("SceneName", All); }
                else if (i.Calls(area)) { i.opcode = OpCodes.Call; i.operand = typeof(ActorEvents).GetMethod("CurrentArea", All); }
                else if (i.opcode == OpCodes.Ldsfld && Equals(i.operand, instance)) { i.opcode = OpCodes.Call; i.operand = typeof(ActorEvents).GetMethod("SpawnManager", All); }
                yield return i;
            }
        }

        /// <summary>
        /// True only after Complete attached the outdoor containers, while the plugin is armed and
        /// the player is on the outdoor side.
        /// </summary>
        static bool Outdoors() { return attached && Plugin.Armed && outside; }

        static string SceneName()
        {
            // Outdoors, patched code sees the Chersonese scene name even though the active scene
            // is still the town one.
            return Outdoors() ? "ChersoneseNewTerrain" : SceneManagerHelper.ActiveSceneName;
        }

        static Area CurrentArea(AreaManager manager)
        {
            return Outdoors() ? manager.GetAreaFromSceneName("ChersoneseNewTerrain") : manager.CurrentArea;
        }

        static SpawnPointManager SpawnManager()
        {
            // The captured outdoor manager serves while outdoors and also between Prepare and
            // Complete, when actors is set but attached is not; otherwise, or if none was
            // captured, the scene's own instance is returned.
            return spawnManager && (Outdoors() || (actors != null && !attached)) ? spawnManager : SpawnPointManager.Instance;
        }

        /// <summary>
        /// Holds nothing outside an eligible session's town scene or with more than two local
        /// players; otherwise waits while the armed world is not ready, while loading or
        /// persistence holds before attachment, or while an outside resume or native travel is
        /// pending.
        /// </summary>
        static bool MustWait()
        {
            if (!Plugin.SessionEligible || SceneManagerHelper.ActiveSceneName != "CierzoNewTerrain")
                return false;
            if (SplitScreenManager.Instance && SplitScreenManager.Instance.LocalPlayerCount > 2)
                return false;
            return Plugin.Armed && !Plugin.Instance.WorldReady
                || (!attached && (LoadingPresentation.Holding || WorldPersistence.Waiting))
                || NativeTravel.ResumingOutside || WorldPersistence.ResumingOutside || NativeTravel.Pending;
        }

        internal static bool PendingNativeDefeat
        {
            // A defeat counts as pending only when the native managers would start or continue one
            // and MustWait is holding it back.
            get { return MustWait() && CharacterManager.Instance && !CharacterManager.Instance.HardcoreDeathTriggered && DefeatScenariosManager.Instance && (DefeatScenariosManager.Instance.LoadedSceneForDefeat || DefeatScenariosManager.Instance.BeingDefeated || CharacterManager.Instance.ShouldTriggerDefeat()); }
        }

        internal static bool CanInitialize(Character player)
        {
            // A dead player may still initialize when that death is a pending native defeat, so
            // the defeat can be handed off after restoration.
            return player && !player.CurrentSummon && (!player.IsDead || PendingNativeDefeat);
        }

        /// <summary>
        /// Unlike the other prefixes this one records nothing, so Complete does not replay it; the
        /// check runs again only when native code next calls it.
        /// </summary>
        static bool DeathCheck()
        {
            return !MustWait();
        }

        /// <summary>
        /// StartDefeat is skipped and flagged; Complete starts it later only if the defeat is still
        /// due.
        /// </summary>
        static bool DefeatSelection()
        {
            if (!MustWait()) return true;
            deferredSelection = true;
            return false;
        }

        static bool RestResume(CharacterManager __instance)
        {
            // Only the RecoverStaminaThenPass phase is held back; every other resting status runs
            // normally.
            return !(__instance.CurrentRestingStatus == CharacterManager.RestingStatus.RecoverStaminaThenPass && MustWait());
        }

        static void RestSelected(CharacterManager __instance, float __1, string __2)
        {
            // Cleared before the eligibility checks, so a rest outside the armed town scene also
            // drops an old notice.
            CampingNotice.Clear();
            if (!Plugin.Armed || !Plugin.PersistenceEligible || SceneManagerHelper.ActiveSceneName != "CierzoNewTerrain") return;
            CampingPresentation.Select(Outdoors(), __2);
            Plugin.Instance.LogEvent("Native camping selection: side=" + (Outdoors() ? "Chersonese" : "Cierzo") + "; hours="
                + __1.ToString(CultureInfo.InvariantCulture) + "; risk=" + __instance.AmbushProbabilityDisplayed + "%; event="
                + (String.IsNullOrEmpty(__2) ? "none" : __2) + ".");
        }

        static void CampingActivated(CampingEvent __instance)
        {
            // Only events owned by the imported outdoor actors, activated while outdoors, queue a
            // notice.
            if (!Outdoors() || actors == null || !actors.Contains(__instance)) return;
            CampingNotice.Queue(CharacterManager.Instance.GetFirstLocalCharacter(), __instance.UID);
            Plugin.Instance.LogEvent("Native camping event activated after joined-world restoration: " + __instance.name + "; UID=" + __instance.UID + ".");
        }

        static bool CampingLoaded()
        {
            // OnGameplayLoadingDone is skipped here and called again by Complete.
            if (!MustWait()) return true;
            deferredCamping = true;
            return false;
        }

        static bool DefeatLoadedHook()
        {
            // CheckForLoadSceneDefeat is skipped here and invoked again by Complete through
            // reflection.
            if (!MustWait()) return true;
            deferredDefeat = true;
            return false;
        }

        static string Read(IEnumerable<BasicSaveData> rows, string key)
        {
            // Returns null when the key is absent and throws on duplicates, so two competing rows
            // are never resolved by picking one.
            BasicSaveData[] matching = rows.Where(r => Equals(r.Identifier, key)).ToArray();
            if (matching.Length > 1)
                throw new InvalidOperationException("Duplicate regional event save: " + key);
            return matching.Length == 0 ? null : matching[0].SyncData;
        }

        /// <summary>
        /// Must run before the outdoor containers register, because the managers' current Holder
        /// and Container are taken as the town pair here. The native loaded flags are cleared until
        /// Select sets them again.
        /// </summary>
        internal static void Prepare(WorldActors imported, IEnumerable<BasicSaveData> saved)
        {
            CampingNotice.Clear();
            actors = imported;
            camping = Read(saved, CampingRecord);
            defeat = Read(saved, DefeatRecord);
            spawnManager = NativeTravel.SourceSpawnManager;
            if (!spawnManager)
                throw new InvalidOperationException("Outdoor event spawn points are missing.");
            string savedSpawn = Read(saved, SpawnRecord);
            if (savedSpawn != null)
            {
                int index;
                // The spawn row must be an integer inside SpawnPoints; with four spawn points "3"
                // is accepted while "4" or "-1" throws.
                if (!Int32.TryParse(savedSpawn, NumberStyles.Integer, CultureInfo.InvariantCulture, out index)
                    || index < 0 || index >= spawnManager.SpawnPoints.Length)
                    throw new InvalidOperationException("Invalid saved outdoor spawn index.");
                spawnManager.InitSpawnTransGroups(index);
            }
            townCamping = CampingEventManager.Instance.Holder;
            townDefeat = DefeatScenariosManager.Instance.Container;
            CampLoaded.SetValue(CampingEventManager.Instance, false);
            DefeatLoaded.SetValue(DefeatScenariosManager.Instance, false);
        }

        internal static void Complete(bool outdoor)
        {
            outdoorCamping = CampingEventManager.Instance.Holder;
            outdoorDefeat = DefeatScenariosManager.Instance.Container;
            // By now the managers hold the outdoor containers; both must exist and belong to the
            // imported actors or loading stops with an exception.
            if (!outdoorCamping || !outdoorDefeat || !actors.Contains(outdoorCamping) || !actors.Contains(outdoorDefeat))
                throw new InvalidOperationException("Native outdoor event containers were not registered.");
            // An empty or absent saved string leaves that outdoor container as the scene created
            // it.
            if (!String.IsNullOrEmpty(camping)) outdoorCamping.LoadEventSaveData(camping);
            if (!String.IsNullOrEmpty(defeat)) outdoorDefeat.LoadEventSaveData(defeat);
            attached = true;
            outside = outdoor;
            Select(outdoor);
            // RefreshMerchants runs with outside forced true so redirected reads report the
            // outdoor region; the finally block restores the real side even if it throws.
            outside = true;
            try { actors.RefreshMerchants(); }
            finally { outside = outdoor; }
            // Replays run only after Select installed the right containers, so native code acts on
            // the restored side.
            if (deferredCamping)
            {
                deferredCamping = false;
                CampingEventManager.Instance.OnGameplayLoadingDone();
            }
            if (deferredDefeat)
            {
                deferredDefeat = false;
                AccessTools.Method(typeof(DefeatScenariosManager), "CheckForLoadSceneDefeat").Invoke(DefeatScenariosManager.Instance, null);
                // The container now selected is passed on so the deferred defeat continues against
                // it.
                actors.ResumeDeferredDefeat(DefeatScenariosManager.Instance.Container);
            }
            if (deferredSelection)
            {
                deferredSelection = false;
                // Repeats the native conditions of PendingNativeDefeat, so a hardcore death, a
                // defeat already running or one no longer due is not started again.
                if (!CharacterManager.Instance.HardcoreDeathTriggered && !DefeatScenariosManager.Instance.LoadedSceneForDefeat
                    && !DefeatScenariosManager.Instance.BeingDefeated && CharacterManager.Instance.ShouldTriggerDefeat())
                    AccessTools.Method(typeof(DefeatScenariosManager), "StartDefeat").Invoke(DefeatScenariosManager.Instance, null);
            }
            Character player = CharacterManager.Instance.GetFirstLocalCharacter();
            if (player && player.IsDead && !CharacterManager.Instance.HardcoreDeathTriggered)
                Plugin.Instance.LogEvent("Joined-world defeat handoff: side=" + (outdoor ? "Chersonese" : "Cierzo")
                    + "; active=" + DefeatScenariosManager.Instance.BeingDefeated
                    + "; sceneArrival=" + DefeatScenariosManager.Instance.LoadedSceneForDefeat
                    + "; waiting=" + CharacterManager.Instance.IsWaitingForDefeat
                    + ". Native death detection now resumes at the restored position.");
        }

        static void Select(bool outdoor)
        {
            // Installs the chosen pair and a fresh ToSaveData snapshot of each (null when that
            // container is missing), then marks both managers loaded; Select(true) puts
            // outdoorCamping and its save string into the camping manager.
            CampHolder.SetValue(CampingEventManager.Instance, outdoor ? outdoorCamping : townCamping);
            DefeatHolder.SetValue(DefeatScenariosManager.Instance, outdoor ? outdoorDefeat : townDefeat);
            CampData.SetValue(CampingEventManager.Instance, (outdoor ? outdoorCamping : townCamping) ? (outdoor ? outdoorCamping : townCamping).ToSaveData() : null);
            DefeatData.SetValue(DefeatScenariosManager.Instance, (outdoor ? outdoorDefeat : townDefeat) ? (outdoor ? outdoorDefeat : townDefeat).ToSaveData() : null);
            CampLoaded.SetValue(CampingEventManager.Instance, true);
            DefeatLoaded.SetValue(DefeatScenariosManager.Instance, true);
        }

        internal static void Update(bool outdoor)
        {
            // No-op before Complete or when the side has not changed.
            if (!attached || outside == outdoor) return;
            outside = outdoor;
            Select(outdoor);
        }

        internal static void Save(EnvironmentSave save)
        {
            // Throws before Complete, since the outdoor containers and spawn manager may not exist
            // yet.
            if (!attached)
                throw new InvalidOperationException("Regional actor events have not finished loading.");
            // Town state goes into the native save fields and outdoor state into the three rows
            // below; the spawn row holds LastSpawnPointUsed, which Prepare validates and
            // reapplies.
            save.CampingEventSaveData = townCamping ? townCamping.ToSaveData() : String.Empty;
            save.DefeatScenarioSaveData = townDefeat ? townDefeat.ToSaveData() : String.Empty;
            save.InteractionActivatorList.RemoveAll(IsRecord);
            save.InteractionActivatorList.Add(new BasicSaveData(CampingRecord, outdoorCamping.ToSaveData()));
            save.InteractionActivatorList.Add(new BasicSaveData(DefeatRecord, outdoorDefeat.ToSaveData()));
            save.InteractionActivatorList.Add(new BasicSaveData(SpawnRecord, spawnManager.LastSpawnPointUsed.ToString(CultureInfo.InvariantCulture)));
        }

        internal static void ClearPending()
        {
            // Drops deferred replays without running them.
            deferredSelection = deferredDefeat = deferredCamping = false;
            CampingNotice.Clear();
            CampingPresentation.Clear();
        }

        internal static void Dispose()
        {
            CampingNotice.Clear();
            // Returns the native managers to the town containers before the references are
            // released, but only if Prepare ran.
            if (actors != null) Select(false);
            attached = outside = false;
            actors = null;
            outdoorCamping = townCamping = null;
            outdoorDefeat = townDefeat = null;
            defeat = camping = null;
            spawnManager = null;
        }
    }
}
