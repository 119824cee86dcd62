/*
 * Scopes a navmesh query filter to the members of an owned camping squad while native squad
 * placement runs, snaps each spawned member onto that filtered surface, binds their AI and logs
 * their state. It also defers a post-rest ambush message and rewrites the rest context screens for
 * outdoor encounters. In CampingSpawn, the placement prefix stores a Placement in a static field.
 * The per-member postfix and Filter read that field, the placement postfix binds actors and starts
 * a verification coroutine, and the finalizer restores the previous value. CampingNotice is fed by
 * Queue and polled by Tick, while CampingPresentation is armed by Select and read by the prologue
 * panel prefix.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using UnityEngine.AI;

namespace OpenCierzo
{
    // Native AI squad assignment may briefly use a camping/rest sample. Keep that
    // native search inside the ordinary town placement's query/cost set for the
    // synchronous handoff.
    internal static class CampingSpawn
    {
        /// <summary>
        /// Covers every visibility and static/instance combination so the private static patch
        /// methods below can be found by name.
        /// </summary>
        private const BindingFlags All = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static;
        /// <summary>
        /// The placement for the PositionMembersAround call in progress, or null; Begin stashes the
        /// prior value in Harmony state and End puts it back, so nested calls unwind correctly.
        /// </summary>
        private static Placement current;

        internal static void Install(Harmony harmony)
        {
            // Both native methods are resolved by name and parameter types; if either is missing,
            // installation throws before anything is patched.
            MethodInfo target = AccessTools.Method(typeof(AISquad), "PositionMembersAround", new[] { typeof(Vector3) });
            MethodInfo sample = AccessTools.Method(typeof(AISquadMember), "CampingPositionForSpawn", new[] { typeof(Vector3) });
            if (target == null || sample == null)
            {
                throw new MissingMethodException("Native camping placement");
            }
            // Harmony runs prefix, original, postfix, then finalizer, so Positioned still sees
            // current before End restores it, and End runs even when the original throws.
            harmony.Patch(target,
                prefix: new HarmonyMethod(typeof(CampingSpawn).GetMethod("Begin", All)),
                postfix: new HarmonyMethod(typeof(CampingSpawn).GetMethod("Positioned", All)),
                finalizer: new HarmonyMethod(typeof(CampingSpawn).GetMethod("End", All)));
            harmony.Patch(sample,
                postfix: new HarmonyMethod(typeof(CampingSpawn).GetMethod("Placed", All)));
        }

        /// <summary>
        /// The member set is copied when the call begins, so members added later are not treated as
        /// part of this placement.
        /// </summary>
        private static void Begin(AISquad __instance, Vector3 __0, out Placement __state)
        {
            __state = current;
            // Clearing first means a call for a squad the plugin does not own never inherits an
            // outer placement.
            current = null;
            if (!Plugin.Instance || !Plugin.Instance.OwnsCampingSquad(__instance)) return;
            NavMeshQueryFilter filter;
            if (!Plugin.Instance.CampingQueryFilter(__0, out filter)) return;
            // Masking with 1 keeps only the bit for area index 0 of whatever the plugin's filter
            // allowed; if that bit was absent the mask becomes 0.
            filter.areaMask = filter.areaMask & 1;
            // This tightly scoped search runs only between the instance's
            // native PositionMembersAround begin and postfix on its camping frame.
            current = new Placement
            {
                Squad = __instance,
                Center = __0,
                Filter = filter,
                Members = new HashSet<AISquadMember>(__instance.Members)
            };
        }

        /// <summary>
        /// Returning __exception unchanged lets Harmony rethrow any failure of the original; null
        /// means it completed.
        /// </summary>
        private static Exception End(Exception __exception, Placement __state)
        {
            current = __state;
            return __exception;
        }

        /// <summary>
        /// Hands the scoped filter only to an owner that is an AISquadMember in the current
        /// snapshot; any other object, or no active placement, gets default and false.
        /// </summary>
        internal static bool Filter(object owner, out NavMeshQueryFilter filter)
        {
            filter = default(NavMeshQueryFilter);
            AISquadMember member = owner as AISquadMember;
            if (current == null || !member || !current.Members.Contains(member)) return false;
            filter = current.Filter;
            return true;
        }

        /// <summary>
        /// After the native camping sample, re-samples within 2 units on the filtered surface and
        /// lifts the hit half a unit, e.g. a hit at (10,3,5) teleports to (10,3.5,5). With no hit,
        /// the actor is teleported to where it already stands, keeping its rotation.
        /// </summary>
        private static void Placed(AISquadMember __instance)
        {
            NavMeshQueryFilter filter;
            if (!Filter(__instance, out filter) || !__instance.Character) return;
            Character actor = __instance.Character;
            Vector3 position = actor.transform.position;
            NavMeshHit own;
            if (Plugin.Instance.TownSample(position, out own, 2f, filter))
                position = own.position + Vector3.up * .5f;
            actor.Teleport(position, actor.transform.rotation);
        }

        private static void Positioned(AISquad __instance)
        {
            Placement placement = current;
            // Only the squad whose prefix created this placement binds actors; other calls find
            // null or a different squad and return.
            if (placement == null || placement.Squad != __instance) return;
            foreach (AISquadMember member in placement.Members)
            {
                // Dead, missing or inactive members are skipped for binding but still appear in
                // the report.
                if (member && member.Character && member.Character.Alive && member.gameObject.activeInHierarchy)
                    Plugin.Instance.BindCampingActor(member.CharAI, placement.Filter);
            }
            Report(placement, "placed");
            // The coroutine is hosted on the plugin instance because this static class has no
            // object to run it on.
            Plugin.Instance.StartCoroutine(Verify(placement));
        }

        private static IEnumerator Verify(Placement placement)
        {
            // Waits for one second of unpaused play in unscaled time, giving up after 30 real
            // seconds; if gameplay stays paused throughout, playing stays 0 and the report says
            // still paused.
            float started = Time.realtimeSinceStartup, playing = 0;
            while (Time.realtimeSinceStartup - started < 30 && playing < 1)
            {
                // Stops silently once the plugin is gone or no longer owns the squad, since the
                // placement no longer applies.
                if (!Plugin.Instance || !Plugin.Instance.OwnsCampingSquad(placement.Squad)) yield break;
                if (NetworkLevelLoader.Instance && !NetworkLevelLoader.Instance.IsGameplayPaused)
                    playing += Time.unscaledDeltaTime;
                yield return null;
            }
            if (Plugin.Instance && Plugin.Instance.OwnsCampingSquad(placement.Squad))
                Report(placement, playing >= 1 ? "resumed" : "still paused");
        }

        /// <summary>
        /// Writes one log line per member that still exists; navigation is true only for an enabled
        /// agent on a navmesh, and surface falls back to -1 without an agent.
        /// </summary>
        private static void Report(Placement placement, string phase)
        {
            foreach (AISquadMember member in placement.Members)
            {
                if (!member || !member.Character) continue;
                Character actor = member.Character;
                CharacterAI ai = member.CharAI;
                NavMeshAgent nav = ai ? ai.NavMeshAgent : null;
                Plugin.Instance.LogEvent(
                    "Native camping member " + phase + ": squad=" + placement.Squad.UID
                    + "; actor=" + actor.UID + "; position=" + actor.transform.position
                    + "; camp=" + placement.Center + "; distance="
                    + Vector3.Distance(actor.transform.position, placement.Center).ToString("F1")
                    + "; alive=" + actor.Alive + "; active=" + actor.gameObject.activeInHierarchy
                    + "; AI=" + (ai && ai.enabled)
                    + "; navigation=" + (nav && nav.enabled && nav.isOnNavMesh)
                    + "; surface=" + (nav ? nav.agentTypeID : -1)
                    + "; visible renderers=" + actor.GetComponentsInChildren<Renderer>(false)
                        .Count(r => r && r.enabled && !r.forceRenderingOff) + ".");
            }
        }

        /// <summary>
        /// Snapshot of one placement call: the squad, the center passed to it, the masked filter
        /// and the members present when it began.
        /// </summary>
        private sealed class Placement
        {
            internal AISquad Squad;
            internal Vector3 Center;
            internal NavMeshQueryFilter Filter;
            internal HashSet<AISquadMember> Members;
        }
    }

    // Discovery gives immediate feedback; the actual notification waits until the
    // rest transition has visibly ended and ordinary walking control has returned.
    internal static class CampingNotice
    {
        /// <summary>
        /// recipient and eventId identify the pending ambush notice; announced marks it as
        /// attempted so Tick speaks at most once per queued event.
        /// </summary>
        private static Character recipient;
        private static string eventId;
        private static bool announced;

        internal static void Clear()
        {
            recipient = null;
            eventId = null;
            announced = false;
        }

        /// <summary>
        /// Queuing the same player and UID again leaves announced as it is, so a repeated discovery
        /// does not repeat the message; a different UID or player restarts it.
        /// </summary>
        internal static void Queue(Character player, string uid)
        {
            if (!player || player.IsDead || string.IsNullOrEmpty(uid) || uid == "NoEvent") return;
            if (ReferenceEquals(player, recipient) && uid == eventId) return;
            recipient = player;
            eventId = uid;
            announced = false;
        }

        /// <summary>
        /// Polled repeatedly; the first group of checks drops the notice when the context stops
        /// being a single living local player in Cierzo, while the second only makes it wait.
        /// </summary>
        internal static void Tick()
        {
            if (!recipient) return;
            if (!Plugin.Armed || !Plugin.PersistenceEligible
                || SceneManagerHelper.ActiveSceneName != "CierzoNewTerrain"
                || !SplitScreenManager.Instance || SplitScreenManager.Instance.LocalPlayerCount != 1
                || !CharacterManager.Instance
                || !ReferenceEquals(CharacterManager.Instance.GetFirstLocalCharacter(), recipient)
                || recipient.IsDead)
            {
                Clear();
                return;
            }
            // Settlement, loading, the prologue panel, and the rest transition
            // must all be finished before speaking.
            if (announced || !Plugin.Instance.WorldReady || Plugin.Loading || LoadingPresentation.Holding
                || !NetworkLevelLoader.Instance || !NetworkLevelLoader.Instance.IsOverallLoadingDone
                || NetworkLevelLoader.Instance.IsGameplayLoading || NetworkLevelLoader.Instance.IsGameplayPaused
                || !MenuManager.Instance || MenuManager.Instance.IsProloguePanelDisplayed
                || CharacterManager.Instance.CurrentRestingStatus != CharacterManager.RestingStatus.NotResting
                || !recipient.CharacterUI)
                return;
            // Set before showing, so a UI call that throws is logged once rather than retried
            // every tick.
            announced = true;
            try
            {
                recipient.CharacterUI.ShowInfoNotification("You were ambushed!");
                Plugin.Instance.LogEvent("Camping wake-up notification shown: ambush; UID=" + eventId + ".");
            }
            catch (Exception exception)
            {
                Plugin.Instance.LogEvent("Camping wake-up notification could not be shown: " + exception);
            }
        }
    }

    // Presentation only: native selection, spawn, six-hour rest, and wake resume.
    internal static class CampingPresentation
    {
        /// <summary>
        /// True only for an outdoor selection with a real event UID; Screens does nothing while it
        /// is false.
        /// </summary>
        private static bool encounter;

        internal static void Select(bool outdoor, string uid)
        {
            encounter = outdoor && !string.IsNullOrEmpty(uid)
                && uid != "NoEvent" && uid != "DungeonCampEvent";
        }

        internal static void Clear() { encounter = false; }

        internal static void Install(Harmony harmony)
        {
            MethodInfo prologue = AccessTools.Method(typeof(MenuManager), "ShowProloguePanel",
                new[] { typeof(EventContextData.ContextScreen[]), typeof(UnityEngine.Events.UnityAction) });
            if (prologue == null) throw new MissingMethodException("Native camping context screen");
            harmony.Patch(prologue,
                prefix: new HarmonyMethod(typeof(CampingPresentation).GetMethod("Screens", BindingFlags.Static | BindingFlags.NonPublic)));
        }

        /// <summary>
        /// As a prefix, this may replace the panel's screen array through ref before the native
        /// panel reads it.
        /// </summary>
        private static void Screens(ref EventContextData.ContextScreen[] __0)
        {
            if (!encounter || !Plugin.Armed || !Plugin.PersistenceEligible
                || SceneManagerHelper.ActiveSceneName != "CierzoNewTerrain" || !SplitScreenManager.Instance
                || SplitScreenManager.Instance.LocalPlayerCount != 1 || __0 == null) return;
            // For a selected outdoor encounter, present the native ambush context
            // in place of only the fallback sentinel screens.
            if (!__0.Any(s => s != null && (s.LocKey == "Camping_NoEvent" || s.LocKey == "PearlBirds"))) return;
            // Only arrays holding at least one sentinel screen reach here; all others were
            // returned untouched above.
            CampingEventManager manager = CampingEventManager.Instance;
            EventContextData native = manager == null ? null : manager.DefaultEventOccuredData;
            EventContextData.ContextScreen[] replacement = native == null ? null : native.ContextScreens;
            if (replacement == null || replacement.Length == 0) return; // native problem, never placeholder
            // Each sentinel screen expands into the full native array while other entries, null
            // included, keep their place, e.g. [A, Camping_NoEvent, B] with native [X, Y] becomes
            // [A, X, Y, B].
            __0 = __0.SelectMany(s => s != null && (s.LocKey == "Camping_NoEvent" || s.LocKey == "PearlBirds")
                ? replacement : new[] { s }).ToArray();
            Plugin.Instance.LogEvent("Camping rest page corrected to native ambush context for selected outdoor encounter.");
        }
    }
}
