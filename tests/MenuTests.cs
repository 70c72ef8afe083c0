/*
 * Boots the game with Game.Boot, drives the title screen with scripted clicks, key taps and typing
 * through Game.Play, and reads the screen back as text from UiDriver.Describe. Persistence tests
 * boot a second time with keepData, so anything not saved is lost before the checks. Online tests
 * wait with Game.Until under a time limit rather than asserting at once. The last tests call
 * WorkerLook's packing and colour lookups directly, without any UI.
 */
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace PelmeTec.Tests
{
    /// <summary>The title screen's jobs, played as the start plays them, and the look packing under CREW LOOK.</summary>
    public class MenuTests
    {
        [Fact]
        public void TitleScreenShowsItsButtonsAndTheVersion()
        {
            Game.Boot();
            string screen = UiDriver.Describe();
            // Buttons appear in the screen text wrapped in square brackets, so each label is
            // matched as "[LABEL]".
            foreach (var b in new[] { "[HOST GAME]", "[JOIN GAME]", "[CREW LOOK]", "[OPTIONS]", "[QUIT]" }) Assert.Contains(b, screen);
            Assert.Contains("v" + Application.version, screen);
        }

        [Fact]
        public void JoinWithNoCrewCodeAsksForOne()
        {
            Game.Boot();
            // The code field is left empty, so pressing JOIN must produce the prompt and not a
            // connection attempt.
            Game.Play("click JOIN GAME", "click JOIN");
            Assert.Contains("Enter the crew code from your host.", UiDriver.Describe());
        }

        [Fact]
        public void CrewLookIsKeptAcrossARestart()
        {
            Game.Boot();
            // The colour chips are blank buttons: #1-#6 the skin tones, #7-#13 the hats.
            Game.Play("click CREW LOOK", "click WOMAN", "click #3", "click #9", "click DONE");
            // keepData reboots without wiping saved data, so the look must come back from storage.
            Game.Boot(keepData: true);
            // WOMAN gives Body 1. Chip #3 is the third skin tone, index 2. Chip #9 is the third
            // hat chip (#7 to #13), also index 2.
            Assert.Equal(new WorkerLook { Body = 1, Skin = 2, Hat = 2 }, WorkerLook.Saved);
            Game.Play("click CREW LOOK");
            Assert.True(LookPreview.Instance.Bodies[1].gameObject.activeSelf);      // the turntable wears it
        }

        [Fact]
        public void OptionsVolumeAndKeyAreKeptAcrossARestart()
        {
            Game.Boot();
            // Clicking the E binding under KEYS and then tapping Q rebinds the action; the single
            // minus click lowers the master volume.
            Game.Play("click OPTIONS", "click AUDIO", "click -", "click KEYS", "click E", "key Q tap");
            Game.Boot(keepData: true);
            Game.Play("click OPTIONS", "click AUDIO");
            // The lowered volume must read 70% after the reboot, proving it was saved.
            Assert.Contains("MASTER VOLUME\n[-]\n70%\n", UiDriver.Describe());
            Game.Play("click KEYS");
            Assert.Contains("PICK UP / DROP\n[Q]\n", UiDriver.Describe());
        }

        [Fact]
        public void HostWithoutACloudProjectSaysOnlinePlayIsNotSetUp()
        {
            Game.Boot();
            Game.Play("click HOST GAME", "click HOST");
            // Hosting is asynchronous, so the refusal is awaited for up to 5 seconds.
            Game.Until(() => UiDriver.Describe().Contains("Online play not set up"), 5f, "the host's refusal");
        }

        [Fact]
        public void JoiningLocalhostDialsFailsAndTheTitleSaysWhy()
        {
            Game.Boot();
            Game.Play("click JOIN GAME", "click #1", "type localhost", "click JOIN");
            Assert.Contains("Calling localhost:7777", UiDriver.Describe());
            // The failed dial returns to the title screen, so both its buttons and the failure
            // text must be present, within 30 seconds.
            Game.Until(() => UiDriver.Describe().Contains("[HOST GAME]\n") && UiDriver.Describe().Contains("Failed to connect to server."),
                30f, "the failed call back on the title screen");
        }

        [Fact]
        public void F12WritesAScreenshotPng()
        {
            Game.Boot();
            string dir = Screenshots.Folder;
            // The folder may not exist before the first screenshot, so the baseline is then empty.
            string[] before = Directory.Exists(dir) ? Directory.GetFiles(dir) : new string[0];
            Game.Play("key F12 tap");
            // Single fails unless the tap added exactly one file.
            string shot = Directory.GetFiles(dir).Except(before).Single();
            byte[] head = File.ReadAllBytes(shot).Take(4).ToArray();
            // The file is deleted before the asserts, so a failed check leaves nothing behind.
            File.Delete(shot);
            // The first four bytes must match the start of the PNG signature.
            Assert.Equal(new byte[] { 0x89, (byte)'P', (byte)'N', (byte)'G' }, head);
            Assert.Contains("SCREENSHOT SAVED", UiDriver.Describe());
        }

        [Theory]
        [InlineData(0, -1, -1, 0)]          // AUTO: tone and hat by crew slot
        [InlineData(2, 5, 6, 0)]            // the last of each table
        [InlineData(1, 0, 3, 7)]            // with a costume id
        public void LookSurvivesPacking(int body, int skin, int hat, int costume)
        {
            var look = new WorkerLook { Body = body, Skin = skin, Hat = hat, Costume = costume };
            // Pack then Unpack must give back an equal look, including the negative AUTO values
            // and the highest table indices.
            Assert.Equal(look, WorkerLook.Unpack(look.Pack()));
        }

        [Fact]
        public void BadPackedLookComesBackInRange()
        {
            // Every nibble at its top and a negative costume: the last body, tone and hat, plain clothes.
            Assert.Equal(new WorkerLook { Body = 2, Skin = 5, Hat = 6, Costume = 0 }, WorkerLook.Unpack(-1));
        }

        [Fact]
        public void AutoLookTakesItsColoursFromTheCrewSlot()
        {
            var auto = WorkerLook.Unpack(0);
            Assert.Equal(WorkerLook.Auto, auto);
            // The auto look uses the crew slot as the tone index, slot 3 giving SkinTones[3], and
            // wraps the hat index by the table length, as with slot 9.
            Assert.Equal((Color)WorkerLook.SkinTones[3], auto.SkinColor(3));
            Assert.Equal((Color)WorkerLook.HatColors[9 % WorkerLook.HatColors.Length], auto.HatColor(9));
            var picked = new WorkerLook { Skin = 1, Hat = 4 };
            // A picked tone or hat ignores the slot argument completely.
            Assert.Equal((Color)WorkerLook.SkinTones[1], picked.SkinColor(3));
            Assert.Equal((Color)WorkerLook.HatColors[4], picked.HatColor(9));
        }
    }
}
