/*
 * Hosts a LAN session on the game's port and connects local clients with hand-made connection
 * data, checking which ones the host approves. A second test boots with standard output captured
 * to read the Steam start-up line.
 */
using System;
using System.IO;
using System.Text;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

namespace PelmeTec.Tests
{
    /// <summary>NetSession's approval rules on a LAN host, and Steam's absence at boot.</summary>
    public class NetTests
    {
        [Fact]
        public void TheHostRefusesAnotherVersionAndAFifthCrewMember()
        {
            Game.Boot();
            Assert.True(NetSession.Instance.Host(CS.HostPort));   // the -cs-autohost path
            Game.Until(() => ShiftManager.Instance && SceneManager.GetActiveScene().name == CS.TownScene, 10f, "the town");
            var nm = NetworkManager.Singleton;

            // The connection data carries a version string, and a mismatch is refused with a
            // reason naming both versions.
            var stale = nm.ConnectLocalClient(Encoding.UTF8.GetBytes("cs-version:0.9.0"));
            Assert.False(stale.Approved);
            Assert.StartsWith($"Version mismatch: the host is on {Application.version}, you're on 0.9.0.", stale.Reason);

            // Three workers on the host's own version make a crew of four; a fifth is turned away.
            byte[] same = nm.NetworkConfig.ConnectionData;
            for (int i = 0; i < 3; i++) Assert.True(nm.ConnectLocalClient(same).Approved);
            var fifth = nm.ConnectLocalClient(same);
            Assert.False(fifth.Approved);
            Assert.StartsWith("Crew is full.", fifth.Reason);
            // The count includes the host, so the refused fifth client is not among them.
            Assert.Equal(4, nm.ConnectedClientsIds.Count);
        }

        [Fact]
        public void SteamIsOffWithoutASteamClient()
        {
            var log = new StringWriter();
            var stdout = Console.Out;
            // Boot output is captured so the Steam status line can be checked after boot.
            Console.SetOut(log);
            // The finally block restores the console even if boot throws, so later tests still
            // write to the real output.
            try { Game.Boot(); }
            finally { Console.SetOut(stdout); }
            Assert.False(SteamPlatform.On);
            Assert.Contains("[Steam] off (k_ESteamAPIInitResult_NoSteamClient: Steam is not running); online play uses crew codes", log.ToString());
        }
    }
}
