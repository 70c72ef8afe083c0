using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Xunit;

namespace PelmeTec.Tests
{
    public class BootTests
    {
        [Fact]
        public void BootLoadsTheTitleScreenAndQuitEndsTheRun()
        {
            Game.Boot();
            Assert.Equal(CS.MenuScene, SceneManager.GetActiveScene().name);
            Assert.Contains("[HOST GAME]", UiDriver.Describe());
            // This is checked before the click, so the later true can come only from QUIT.
            Assert.False(EngineLoop.QuitRequested);
            Game.Play("wait soon", "mouse 5 up");   // mistyped lines are reported and skipped
            Game.Play("click QUIT");
            Assert.True(EngineLoop.QuitRequested);
        }

        [Fact]
        public void HostPortFallsBackToTheDefaultWithoutTheFlag()
        {
            // The test runner passes no -cs-port, so the host listens on the game's port.
            Assert.Null(CS.ArgValue("-cs-port"));
            Assert.Equal(CS.DefaultPort, CS.HostPort);
        }
    }
}
