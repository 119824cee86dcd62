/*
 * Keeps the game's own master loading picture showing the chosen area's name and splash art while
 * a load into Cierzo or Chersonese is held, and checks listed game files against SHA-256
 * fingerprints. Install patches native loading, fade and menu methods. Requested starts a hold
 * through the shared LoadingContext, and the LoadingFade prefixes then rewrite or block calls on
 * the master fade. FinishNative marks native completion only for the load that the latest sequence
 * number identifies. Ensure, Complete, Cancel and ReleaseForMenu let outside code start or end the
 * hold, and VerifiedBuild caches file stamps so unchanged files are not hashed again.
 */
using System;

namespace OpenCierzo
{
    // Takes over only the game's own master loading picture once the map name
    // and art are known. The shell remains from the load request through
    // native spawn preparation.
    static class LoadingPresentation
    {
        internal static bool Holding { get { return context.Holding; } }
        internal static string Area { get { return context.Area; } }
        /// <summary>
        /// Every patch reads this one context: Holding decides whether native calls are overridden,
        /// and Area picks the scene whose name and art are used.
        /// </summary>
        static readonly LoadingContext context = new LoadingContext();
        /// <summary>
        /// The loader and sequence captured by the latest request identify the current load;
        /// FinishNative sets nativeFinished only while both still match, so a superseded or aborted
        /// load cannot report completion.
        /// </summary>
        static NetworkLevelLoader nativeLoader;
        static int nativeSequence;
        static bool nativeFinished;
        /// <summary>
        /// Set when the story panel hides the loading picture; Stop then lets the native
        /// StopLoading run. Each request, Ensure, Complete, Cancel and release resets it.
        /// </summary>
        static bool storySuspended;
        internal static bool NativeReady
        {
            get
            {
                // Ready means the wrapped native routine finished for the loader that is still
                // current, overall loading is done, gameplay is neither loading nor paused, and no
                // prologue panel is showing.
                return nativeFinished && NetworkLevelLoader.Instance
                    && object.ReferenceEquals(nativeLoader, NetworkLevelLoader.Instance)
                    && nativeLoader.IsOverallLoadingDone && !nativeLoader.IsGameplayLoading
                    && !nativeLoader.IsGameplayPaused && MenuManager.Instance
                    && !MenuManager.Instance.IsProloguePanelDisplayed;
            }
        }

        static bool Eligible { get { return Plugin.SessionEligible; } }

        internal static void Install(HarmonyLib.Harmony h)
        {
            var loading = master;
            // Checking the field before any patch is applied means IsMaster and Ensure can rely on
            // it holding a LoadingFade.
            if (loading == null || loading.FieldType != typeof(LoadingFade)) throw new MissingFieldException("Native master loading screen");
            // Priority 800 equals Harmony's Priority.First, so request and abort prefixes run
            // ahead of other prefixes; 0 equals Priority.Last, so the fade rewrites set their ref
            // arguments after any other prefix.
            Hook(h, typeof(NetworkLevelLoader), "BaseLoadLevel", "Requested", 800);
            Hook(h, typeof(LoadingFade), "SetTitle", "Title", 0);
            Hook(h, typeof(LoadingFade), "SetBanner", "Banner", 0);
            Hook(h, typeof(LoadingFade), "ReportProgress", "Progress", 0);
            Hook(h, typeof(LoadingFade), "StopLoading", "Stop", 0);
            Hook(h, typeof(NetworkLevelLoader), "AbortLoadingAndReturnToMainMenu", "Abort", 800);
            Hook(h, typeof(MenuManager), "BackToMainMenu", "Abort", 800);
            // This postfix swaps the returned coroutine for the FinishNative wrapper; the
            // UpdateGameplayPaused postfix re-hides the pause screen after native code toggles it.
            Hook(h, typeof(NetworkLevelLoader), "FinishLoadLevel", "NativeRoutine", 0, true);
            Hook(h, typeof(NetworkLevelLoader), "UpdateGameplayPaused", "PauseScreen", 0, true);
            // The exact parameter list selects a single ShowProloguePanel overload, which is
            // patched directly rather than through Hook.
            var prologue = HarmonyLib.AccessTools.Method(typeof(MenuManager), "ShowProloguePanel",
                new[] { typeof(EventContextData.ContextScreen[]), typeof(UnityEngine.Events.UnityAction) });
            if (prologue == null || prologue.GetMethodBody() == null) throw new MissingMethodException("Native story screen");
            h.Patch(prologue, prefix: new HarmonyLib.HarmonyMethod(typeof(LoadingPresentation).GetMethod(
                "Story", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static)));
        }

        static void Hook(HarmonyLib.Harmony h, System.Type type, string name, string prefix, int priority,
            bool postfix = false)
        {
            var method = HarmonyLib.AccessTools.Method(type, name);
            // A method with no IL body cannot be patched, so it counts as missing as well.
            if (method == null || method.GetMethodBody() == null) throw new MissingMethodException(type.Name, name);
            var replacement = new HarmonyLib.HarmonyMethod(typeof(LoadingPresentation).GetMethod(prefix,
                System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static));
            // NativeRoutine assigns an IEnumerator to __result, so any other return type stops
            // installation.
            if (name == "FinishLoadLevel" && method.ReturnType != typeof(System.Collections.IEnumerator))
                throw new InvalidOperationException("Native loading coroutine changed.");
            replacement.priority = priority;
            if (postfix) h.Patch(method, postfix: replacement);
            else h.Patch(method, prefix: replacement);
        }

        internal static void RememberSave(PlayerSaveData data)
        {
            // A null save counts as fresh and not outside, so LoadingContext stores no outside
            // flag for it.
            context.RememberSave(data == null ? null : data.AreaName,
                data != null && WorldPersistence.IsOutside(data.Position), data == null || data.NewSave);
        }

        static void Requested(string ___m_lastLoadedLevelName, bool ___m_loadingLevel, int __0)
        {
            // Returns when the native loader is already loading, or when armed but travel is not
            // allowed, leaving the sequence and context untouched.
            if (___m_loadingLevel || Plugin.Armed && !Plugin.Instance.CanTravel) return;
            // Bumping the sequence invalidates any FinishNative wrapper still running for an
            // earlier load.
            nativeSequence++;
            nativeFinished = false;
            storySuspended = false;
            nativeLoader = NetworkLevelLoader.Instance;
            var player = CharacterManager.Instance ? CharacterManager.Instance.GetFirstLocalCharacter() : null;
            // The outside flag comes from the live first local character and is only used for
            // joined sessions; the first BaseLoadLevel argument is passed as the spawn index.
            context.Request(___m_lastLoadedLevelName, __0, Plugin.Armed,
                player && WorldPersistence.IsOutside(player.transform.position), Eligible);
        }

        static void NativeRoutine(NetworkLevelLoader __instance, ref System.Collections.IEnumerator __result)
        {
            // The sequence is captured when the coroutine is created, so the wrapper can later
            // tell whether its load is still current.
            __result = FinishNative(__result, __instance, nativeSequence);
        }

        static System.Collections.IEnumerator FinishNative(System.Collections.IEnumerator routine,
            NetworkLevelLoader loader, int sequence)
        {
            try
            {
                while (routine.MoveNext()) yield return routine.Current;
                if (sequence == nativeSequence && ReferenceEquals(loader, nativeLoader))
                {
                    nativeFinished = true;
                    if (context.Holding) Plugin.Instance.SetStatus("Native loading and resume callbacks completed. Preparing Open Cities.");
                }
            }
            finally
            {
                // Disposing the wrapper early also runs this block, so the native routine is
                // disposed on every exit.
                var disposable = routine as IDisposable;
                if (disposable != null) disposable.Dispose();
            }
        }

        static void Story(EventContextData.ContextScreen[] __0)
        {
            // Only a non-empty set of story screens during a held load suspends the picture;
            // hiding it first keeps the dialogue visible.
            if (!Eligible || !context.Holding || __0 == null || __0.Length == 0) return;
            storySuspended = true;
            Plugin.Instance.ClearLoadingNotice();
            MenuManager.Instance.HideMasterLoadingScreen();
        }

        // Some native callbacks still toggle this popup while a single
        // offline local player is loading; hide that stranded duplicate.
        static void PauseScreen()
        {
            // Acts only on an offline session with exactly one local player during a held load.
            if (!Eligible || !context.Holding || !SplitScreenManager.Instance
                || SplitScreenManager.Instance.LocalPlayerCount != 1
                || !PhotonNetwork.offlineMode || !MenuManager.Instance) return;
            var screen = MenuManager.Instance.GamePausedScreen;
            if (screen && screen.IsDisplayed) screen.Hide();
        }

        static bool IsMaster(LoadingFade fade)
        {
            // The master is read by reflection on each call, so only the current MenuManager's
            // picture is overridden and other LoadingFade instances pass through.
            return MenuManager.Instance && object.ReferenceEquals(master.GetValue(MenuManager.Instance), fade);
        }

        static bool Override(LoadingFade fade)
        {
            // Losing eligibility drops the hold at once, so later callbacks stop overriding.
            if (!Eligible) { context.Clear(); return false; }
            return context.Holding && IsMaster(fade);
        }

        // Read the loaded AreaManager lazily at each native callback.
        static Area NativeArea { get { return AreaManager.Instance == null ? null : AreaManager.Instance.GetAreaFromSceneName(context.Area); } }

        static void Title(LoadingFade __instance, ref string __0)
        {
            // When the area cannot be resolved, the native title is kept.
            if (Override(__instance)) { var area = NativeArea; if (area != null) __0 = area.GetName(); }
        }

        static void Banner(LoadingFade __instance, ref UnityEngine.Sprite __0)
        {
            if (Override(__instance))
            {
                var area = NativeArea;
                if (area != null)
                {
                    var sprite = area.GetSplashScreen();
                    // A missing splash leaves the native banner in place.
                    if (sprite) __0 = sprite;
                }
            }
        }

        static void Progress(LoadingFade __instance, ref float __0)
        {
            if (!Override(__instance)) return;
            // While held, a full report triggers continue-after-loading once all players finished,
            // gameplay is not loading and no prologue is shown; the value is then clamped, so 1.0
            // displays as 0.95 and 0.6 passes unchanged.
            if (__0 >= 1f && NetworkLevelLoader.Instance && !NetworkLevelLoader.Instance.IsGameplayLoading
                && NetworkLevelLoader.Instance.AllPlayerDoneLoading && MenuManager.Instance
                && !MenuManager.Instance.IsProloguePanelDisplayed)
                NetworkLevelLoader.Instance.SetContinueAfterLoading();
            if (__0 >= 1f) __0 = 0.95f;
        }

        static bool Stop(LoadingFade __instance)
        {
            // Returning false skips the native StopLoading; the master picture stays up only while
            // held with no story suspension or prologue panel, and every other fade stops
            // normally.
            if (!storySuspended && (!MenuManager.Instance || !MenuManager.Instance.IsProloguePanelDisplayed))
                return !Override(__instance);
            return true;
        }

        static void Abort() { ReleaseForMenu(); }
        internal static void ReleaseForMenu()
        {
            bool held = context.Holding;
            // Bumping the sequence and clearing nativeFinished keeps a native routine from the
            // abandoned load from reporting ready.
            context.Clear(); storySuspended = false; nativeSequence++; nativeFinished = false;
            Plugin.Instance.ClearLoadingNotice();
            if (held && MenuManager.Instance) MenuManager.Instance.HideMasterLoadingScreen();
        }

        // Sustain the native presentation for the chosen area.
        internal static void Ensure(string fallbackArea)
        {
            // The title story panel shares MenuManager's master loading
            // instance. Covering it would hide the dialogue.
            if (MenuManager.Instance && MenuManager.Instance.IsProloguePanelDisplayed) throw new InvalidOperationException("Native story screen has not finished.");
            // Clearing the suspension makes Stop block the native stop again once the picture is
            // re-covered.
            storySuspended = false;
            // A hold already started by Request keeps its Area, and fallbackArea is ignored.
            context.Ensure(fallbackArea);
            if (!MenuManager.Instance) throw new InvalidOperationException("Native loading screen is missing.");
            var fade = master.GetValue(MenuManager.Instance) as LoadingFade;
            if (!fade) throw new InvalidOperationException("Native loading picture is missing.");
            var area = NativeArea;
            if (area == null) throw new InvalidOperationException("Native loading area is missing: " + context.Area);
            var sprite = area.GetSplashScreen();
            if (!sprite) throw new InvalidOperationException("Native loading artwork is missing: " + context.Area);
            // These calls pass through the Title and Banner prefixes, which apply the same values
            // now that the context is held; Show runs only when the fade is inactive.
            fade.SetTitle(area.GetName());
            fade.SetBanner(sprite);
            if (!fade.IsActive) MenuManager.Instance.ShowMasterLoadingScreen(area.GetName(), sprite);
        }

        internal static void Complete()
        {
            bool held = context.Holding;
            context.Clear(); storySuspended = false;
            // Unlike Cancel, this hides the picture whenever a hold was active.
            if (held && MenuManager.Instance) MenuManager.Instance.HideMasterLoadingScreen();
        }

        internal static void Cancel()
        {
            bool held = context.Holding;
            context.Clear(); storySuspended = false;
            // Mid-load the picture is left to native code, whose StopLoading is no longer blocked
            // because Holding is now false.
            if (held && MenuManager.Instance && NetworkLevelLoader.Instance && NetworkLevelLoader.Instance.IsOverallLoadingDone)
                MenuManager.Instance.HideMasterLoadingScreen();
        }

        /// <summary>
        /// Resolved once when the type initializes; a null result is reported by Install.
        /// </summary>
        static readonly System.Reflection.FieldInfo master =
            HarmonyLib.AccessTools.Field(typeof(MenuManager), "m_masterLoading");
    }

    // Separate pure state from Unity objects.
    sealed class LoadingContext
    {
        internal bool Holding { get; private set; }
        internal string Area { get; private set; }
        /// <summary>
        /// Null means unknown; a value is set only from a non-fresh Cierzo save and is used by one
        /// request.
        /// </summary>
        internal bool? SavedOutside;

        internal void RememberSave(string area, bool outside, bool fresh)
        {
            // While held, the pending choice is left alone.
            if (Holding) return;
            SavedOutside = !fresh && area == "CierzoNewTerrain" ? (bool?)outside : null;
        }
        internal void Request(string destination, int spawn, bool joined,
            bool outside, bool eligible)
        {
            // A join copies the host while a fresh launch uses the saved
            // same-scene record.
            if (!eligible || (destination != "CierzoNewTerrain"
                && destination != "ChersoneseNewTerrain"))
            {
                Clear();
                return;
            }
            // Example: destination Cierzo, spawn -1, not joined, SavedOutside true gives
            // Chersonese; the same with spawn 0, or with SavedOutside null, gives Cierzo.
            Area = destination == "ChersoneseNewTerrain" ? "ChersoneseNewTerrain"
                : spawn < 0 && (joined ? outside : SavedOutside == true)
                ? "ChersoneseNewTerrain" : "CierzoNewTerrain";
            Holding = true;
            SavedOutside = null;
        }
        internal void Ensure(string area)
        {
            if (Holding) return;
            // Any other area name maps to Cierzo.
            Area = area == "ChersoneseNewTerrain" ? "ChersoneseNewTerrain" : "CierzoNewTerrain";
            Holding = true;
        }
        internal void Clear() { Holding = false; Area = null; SavedOutside = null; }
    }

     // Listed game files are hashed. Timestamps and sizes cache comparisons
     // inside one process; the hash remains authoritative.
     sealed class VerifiedBuild
     {
        /// <summary>
        /// The size, write time and expected hash observed when a file last passed.
        /// </summary>
        sealed class Stamp { internal long Size; internal long Ticks; internal string Expected; }
        readonly System.Collections.Generic.Dictionary<string, Stamp> verified =
            new System.Collections.Generic.Dictionary<string, Stamp>(System.StringComparer.OrdinalIgnoreCase);

        // Lowercase SHA-256 fingerprints follow a relative path separated
        // by a pipe.
        internal int Verify(string directory, System.Collections.Generic.IEnumerable<string> fingerprints)
        {
            int hashed = 0;
            // An empty list hashes nothing and returns 0.
            foreach (string inspected in fingerprints)
            {
                int split = inspected.IndexOf('|');
                // A missing pipe or an empty relative path is rejected.
                if (split <= 0) throw new InvalidOperationException("Invalid inspected file fingerprint.");
                string relative = inspected.Substring(0, split), expected = inspected.Substring(split + 1);
                // The full path is the cache key, and the dictionary ignores case, so differently
                // cased spellings share one entry.
                string path = System.IO.Path.GetFullPath(System.IO.Path.Combine(directory, relative));
                var file = new System.IO.FileInfo(path);
                if (!file.Exists) throw new System.IO.FileNotFoundException("Inspected game file is missing.", path);
                long size = file.Length, ticks = file.LastWriteTimeUtc.Ticks;
                Stamp seen;
                // A hit needs the same size, write time and expected hash; a new expected value
                // forces a fresh hash.
                if (verified.TryGetValue(path, out seen) && seen.Size == size
                    && seen.Ticks == ticks && seen.Expected == expected) continue;

                string actual;
                using (var stream = System.IO.File.OpenRead(path))
                using (var sha = System.Security.Cryptography.SHA256.Create())
                    actual = BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "").ToLowerInvariant();
                hashed++;
                file.Refresh();
                // A size or time change while hashing means the digest may mix two versions, so
                // the check fails.
                if (!file.Exists || file.Length != size || file.LastWriteTimeUtc.Ticks != ticks)
                    throw new InvalidOperationException("Game file changed during verification: " + relative);
                if (actual != expected) throw new InvalidOperationException("This game build differs from the inspected build: " + relative);
                // Only a passing file is cached, so a failed one is hashed again on the next call.
                verified[path] = new Stamp { Size = size, Ticks = ticks, Expected = expected };
            }
            // Counts files actually hashed; three unchanged entries on a second call return 0.
            return hashed;
        }
     }
}
