using PelmeTec.Host;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;

namespace PelmeTec.Tests
{
    /// <summary>PlayerInputReader's actions, played through the stand-in keyboard and mouse on the title screen.</summary>
    public class InputTests
    {
        [Fact]
        public void KeysAndButtonsReadAsTheirActions()
        {
            Game.Boot();
            var input = PlayerInputReader.Instance;
            InputDriver.Press(Key.Space);
            // JumpPressed holds only on the first frame that sees the press.
            EngineLoop.Frame(Program.FrameTime);
            Assert.True(input.JumpPressed);            // the press frame
            EngineLoop.Frame(Program.FrameTime);
            Assert.False(input.JumpPressed);           // held on, no longer a press
            Assert.True(input.JumpHeld);

            // A composite (WASD) and a mouse button, held.
            InputDriver.Press(Key.W);
            InputDriver.Press(Key.LeftShift);
            InputDriver.MouseButton("left", true);
            // Several frames are run, since held values don't depend on the frame count.
            Game.Run(0.1f);
            // W alone is the composite's up. LeftShift reads as Sprint and the left button as
            // UseHeld.
            Assert.Equal(new Vector2(0f, 1f), input.Move);
            Assert.True(input.Sprint && input.UseHeld);
            InputDriver.Release(Key.W);
            InputDriver.MouseButton("left", false);
            Game.Run(0.1f);
            Assert.Equal(Vector2.zero, input.Move);
            Assert.False(input.UseHeld);
        }

        [Fact]
        public void ARebindTakesTheNextKeyAndSurvivesARestart()
        {
            Game.Boot();
            Game.Play("click OPTIONS", "click KEYS", "click SPACE", "key K tap");   // JUMP / BRAKE, then K
            // After the restart, the binding can only come from the saved settings.
            Game.Boot(keepData: true);
            Game.Play("key K down");
            Assert.True(PlayerInputReader.Instance.JumpHeld);
            // Space, the old key, no longer jumps.
            Game.Play("key K up", "key Space down");
            Assert.False(PlayerInputReader.Instance.JumpHeld);
        }
    }
}
