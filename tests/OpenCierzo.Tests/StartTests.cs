/*
 * Runs the start the way the host does it, through World.Start and then a town load. The join is
 * expected to stop at the build verification with the notice Stopped, hold the loading picture at
 * 0.95, and block saving. A return to the main menu then clears the fault. A second town load and
 * a second menu return show the same behavior, with no fault left at the end.
 */
using System.Linq;
using UnityEngine;
using Xunit;

namespace OpenCierzo.Tests
{
    /// <summary>The start as the host does it: the loader adds the plug-in, the game loads the town.</summary>
    public class StartTests : Stage
    {
        /// <summary>
        /// The exact notice the player must receive when the join stops.
        /// </summary>
        const string Stopped = "Open Cierzo: Test could not start. No area was loaded. Restart before retrying.";

        /// <summary>
        /// Steps one frame at a time, up to frames, and returns true on the first frame where until
        /// holds.
        /// </summary>
        static bool Run(int frames, System.Func<bool> until)
        {
            for (int i = 0; i < frames; i++) { Engine.Step(); if (until()) return true; }
            return false;
        }

        /// <summary>
        /// The main menu is counted as ready only when the last log line says so and the level
        /// loader reports that loading is done.
        /// </summary>
        static bool MainMenuReady() => World.Log.Last().StartsWith("Main menu ready") && NetworkLevelLoader.Instance.IsOverallLoadingDone;

        [Fact]
        public void TheJoinStopsAtTheBuildVerificationAndAMenuReturnClearsTheFault()
        {
            World.Start();
            Assert.Contains(World.Log, l => l.StartsWith("Open Cierzo 1.2.0 loaded."));
            Assert.DoesNotContain(World.Log, l => l.StartsWith("Save hooks could not be installed"));
            var notices = World.Player.CharacterUI.Notifications;
            int before = notices.Count;

            Game.LoadTown();
            bool noticeShown = false; float held = 0f;
            // Up to 600 frames until a new notification arrives, recording the loading progress
            // seen while the plug-in's notice object exists.
            Assert.True(Run(600, () =>
            {
                // While the plug-in holds the game's loading picture, it stays up at 0.95.
                if (World.Plugin.transform.Find("OpenCierzo_LoadingNotice")) { noticeShown = true; if (MenuManager.Instance.MasterLoading.IsActive) held = MenuManager.Instance.MasterLoading.Progress; }
                return notices.Count > before;
            }));
            Assert.True(noticeShown);
            Assert.Equal(.95f, held);
            Assert.False(MenuManager.Instance.MasterLoading.IsActive);
            Assert.Equal("Cierzo", MenuManager.Instance.MasterLoading.Title);
            Assert.Equal(Stopped, notices.Last());
            Assert.Contains(World.Log, l => l.Contains("Joined load phase") && l.EndsWith("Preparing the world..."));
            // Saving is refused while the fault stands and allowed again after the menu return.
            Assert.False(SaveManager.Instance.SaveSync());

            NetworkLevelLoader.Instance.GoMainMenu();
            Assert.True(Run(300, MainMenuReady));
            Assert.True(SaveManager.Instance.SaveSync());

            // The next town load tries again, and a last menu return leaves no fault behind.
            NetworkLevelLoader.Instance.LoadLevel(Game.Town, 0);
            Assert.True(Run(600, () => notices.Count > before + 1));
            Assert.Equal(Stopped, notices.Last());
            NetworkLevelLoader.Instance.GoMainMenu();
            Assert.True(Run(300, MainMenuReady));
            Assert.False(WorldPersistence.Faulted);
        }
    }
}
