// Stand-in for Unity's Input System package (the control surface host/ and tests play the devices with), written here for the game's host; not the maker's code.
namespace UnityEngine.InputSystem
{
    /// <summary>
    /// Plays the keyboard and mouse for host/ and tests. What is set here is seen from the next frame on
    /// (the devices latch at each frame start), as real input is.
    /// </summary>
    public static class InputDriver
    {
        public static void Press(Key key) => Keyboard.current[key].pending = 1f;

        public static void Release(Key key) => Keyboard.current[key].pending = 0f;

        /// <summary>Down for the next frame, up again the frame after.</summary>
        public static void Tap(Key key)
        {
            Press(key);
            InputSystem.tapped.Add(Keyboard.current[key]);
        }

        /// <summary>Moves the pointer to a screen position (pixels, origin bottom-left); the move is the next frame's delta.</summary>
        public static void MoveMouse(Vector2 position)
        {
            var m = Mouse.current;
            m.delta.pending += position - m.position.pending;
            m.position.pending = position;
        }

        /// <summary>Holds or lets go of "left", "right" or "middle".</summary>
        public static void MouseButton(string leftRightMiddle, bool down)
        {
            var m = Mouse.current;
            var button = leftRightMiddle.ToLowerInvariant() switch
            {
                "left" => m.leftButton,
                "right" => m.rightButton,
                "middle" => m.middleButton,
                _ => null,
            };
            if (button != null) button.pending = down ? 1f : 0f;
        }

        /// <summary>Every key and button up, the mouse at rest, added gamepads gone.</summary>
        public static void Reset()
        {
            InputSystem.Init();
            InputSystem.ResetDevices();
        }
    }
}
