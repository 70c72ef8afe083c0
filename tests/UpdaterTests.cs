/*
 * Points the updater at stub feeds stored beside the solution and boots the game. Because the feed
 * is read off the main thread, the tests poll the screen on real time. The last test checks
 * version ordering directly.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace PelmeTec.Tests
{
    public class UpdaterTests
    {
        static string Feed(string sub)
        {
            // Walks up from the test binaries' folder until it finds the one holding PelmeTec.sln,
            // then joins stubs/UpdateFeed/<sub>.
            string dir = AppContext.BaseDirectory;
            while (!File.Exists(Path.Combine(dir, "PelmeTec.sln"))) dir = Path.GetDirectoryName(dir);
            return Path.Combine(dir, "stubs", "UpdateFeed", sub);
        }

        // The updater reads its feed off the main thread: step frames on real time until the screen shows it.
        static void UntilScreen(string text)
        {
            var clock = Stopwatch.StartNew();
            // Each pass advances game frames and sleeps briefly so the background read can finish.
            // It gives up after 10 real seconds and lets the final assert report the failure.
            while (!UiDriver.Describe().Contains(text) && clock.Elapsed.TotalSeconds < 10) { Game.Run(0.05f); Thread.Sleep(5); }
            Assert.Contains(text, UiDriver.Describe());
        }

        [Fact]
        public void ADamagedPackageShowsTryAgainWithTheProblem()
        {
            Game.Boot();
            // The feed is stored in PlayerPrefs and picked up by a reboot that keeps data.
            PlayerPrefs.SetString("cs_update_feed", Feed("bad"));
            Game.Boot(keepData: true);
            UntilScreen("UPDATE AVAILABLE: v1.1.0");
            Game.Play("click UPDATE NOW");
            UntilScreen("[TRY AGAIN]");
            Assert.Equal(Updater.Phase.Failed, Updater.Instance.State);
            // The failure reason must mention the package's SHA-256 check.
            Assert.Contains("SHA-256", Updater.Instance.Problem);
            // A failed update must leave the game running rather than requesting a quit.
            Assert.False(EngineLoop.QuitRequested);
        }

        [Fact]
        public void WithNoFeedSetTheBannerNeverShows()
        {
            Game.Boot();
            Game.Run(1f);
            // With no feed stored, the updater stays Idle after a second of frames.
            Assert.Equal(Updater.Phase.Idle, Updater.Instance.State);
            Assert.DoesNotContain("UPDATE AVAILABLE", UiDriver.Describe());
        }

        [Theory]
        [InlineData("1.10.0", "1.9.0", 1)]
        [InlineData("1.0", "1.0.0", 0)]
        [InlineData("1.0.0", "1.1.0", -1)]
        public void VersionsCompareByNumber(string a, string b, int sign)
        {
            // Only the sign is checked. Parts compare as numbers, so 1.10.0 ranks above 1.9.0, and
            // 1.0 equals 1.0.0.
            Assert.Equal(sign, Math.Sign(Updater.CompareVersions(a, b)));
        }
    }
}
