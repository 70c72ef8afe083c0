// Stand-in for Unity's Input System package (Keyboard, Mouse, Gamepad devices), written here from the game's callers; not the maker's code.
using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine.InputSystem.Controls;
using UnityEngine.InputSystem.LowLevel;

namespace UnityEngine.InputSystem
{
    /// <summary>A device: its controls, whose state host/ and tests set and which latch at each frame start.</summary>
    public abstract class InputDevice
    {
        // Children before the controls made of them, so one pass in order latches them right.
        internal readonly List<InputControl> controls = new List<InputControl>();
        // The layout bindings name in angle brackets: "<Keyboard>/space".
        internal readonly string layout;

        internal InputDevice(string layout)
        {
            this.layout = layout;
            // Unity gives a repeated device name a number to keep names unique ("Gamepad1"). Here
            // every device keeps its layout's name unless AddDevice is given one, so two gamepads
            // are both named "Gamepad".
            name = layout;
        }

        public string name { get; internal set; }

        /// <summary>Makes this the device that Keyboard/Mouse/Gamepad.current answers.</summary>
        public void MakeCurrent() => OnMakeCurrent();

        internal virtual void OnMakeCurrent() { }
        internal virtual void OnRemoved() { }

        internal T Add<T>(T control) where T : InputControl
        {
            control.device = this;
            controls.Add(control);
            return control;
        }

        internal InputControl Find(string subPath)
        {
            foreach (var c in controls)
                if (string.Equals(c.subPath, subPath, StringComparison.OrdinalIgnoreCase)) return c;
            return null;
        }
    }

    /// <summary>The keyboard: one KeyControl per Key.</summary>
    public class Keyboard : InputDevice
    {
        static Keyboard s_Current;
        readonly Dictionary<Key, KeyControl> keys = new Dictionary<Key, KeyControl>();

        public Keyboard() : base("Keyboard")
        {
            foreach (Key k in Enum.GetValues(typeof(Key)))
                if (k != Key.None) keys[k] = Add(new KeyControl(ControlName(k), DisplayName(k)));
        }

        /// <summary>The keyboard (this stand-in machine always has one).</summary>
        public static Keyboard current
        {
            get
            {
                InputSystem.Init();
                return s_Current;
            }
        }

        public KeyControl this[Key key] => keys[key];

        public KeyControl cKey => keys[Key.C];
        public KeyControl kKey => keys[Key.K];
        public KeyControl qKey => keys[Key.Q];
        public KeyControl enterKey => keys[Key.Enter];
        public KeyControl escapeKey => keys[Key.Escape];
        public KeyControl leftAltKey => keys[Key.LeftAlt];
        public KeyControl rightAltKey => keys[Key.RightAlt];
        public KeyControl leftBracketKey => keys[Key.LeftBracket];
        public KeyControl rightBracketKey => keys[Key.RightBracket];

        internal override void OnMakeCurrent() => s_Current = this;

        internal override void OnRemoved()
        {
            if (s_Current == this) s_Current = null;
        }

        internal void Apply(KeyboardState state)
        {
            foreach (var kv in keys) kv.Value.pending = 0f;
            if (state.keys != null)
                foreach (var k in state.keys) keys[k].pending = 1f;
        }

        // Control names as Unity's keyboard layout has them: "leftShift", "f12", "1" for Digit1.
        static string ControlName(Key k)
        {
            string s = k.ToString();
            if (s.StartsWith("Digit")) return s.Substring(5);
            return char.ToLowerInvariant(s[0]) + s.Substring(1);
        }

        // "LeftShift" -> "Left Shift", "Digit1" -> "1", "F12" stays.
        static string DisplayName(Key k)
        {
            // The name is built from the enum name alone, so it never follows the keyboard layout.
            // In Unity a key's display name can follow the system layout.
            string s = k.ToString();
            if (s.StartsWith("Digit")) return s.Substring(5);
            var b = new StringBuilder();
            for (int i = 0; i < s.Length; i++)
            {
                if (i > 0 && char.IsUpper(s[i])) b.Append(' ');
                b.Append(s[i]);
            }
            return b.ToString();
        }
    }

    /// <summary>The mouse: position, motion since the last frame, scroll and three buttons.</summary>
    public class Mouse : InputDevice
    {
        static Mouse s_Current;

        /// <summary>
        /// Only three buttons here. Unity's mouse also has forward and back buttons, which no
        /// binding path can name in this stub.
        /// </summary>
        public Mouse() : base("Mouse")
        {
            position = Add(new Vector2Control("position", "Position"));
            delta = Add(new Vector2Control("delta", "Delta") { accumulates = true });
            scroll = Add(new Vector2Control("scroll", "Scroll") { accumulates = true });
            leftButton = Add(new ButtonControl("leftButton", "Left Button"));
            rightButton = Add(new ButtonControl("rightButton", "Right Button"));
            middleButton = Add(new ButtonControl("middleButton", "Middle Button"));
        }

        /// <summary>The mouse (this stand-in machine always has one).</summary>
        public static Mouse current
        {
            get
            {
                InputSystem.Init();
                return s_Current;
            }
        }

        public Vector2Control position { get; }
        public Vector2Control delta { get; }
        public Vector2Control scroll { get; }
        public ButtonControl leftButton { get; }
        public ButtonControl rightButton { get; }
        public ButtonControl middleButton { get; }

        internal override void OnMakeCurrent() => s_Current = this;

        internal override void OnRemoved()
        {
            if (s_Current == this) s_Current = null;
        }
    }

    /// <summary>A gamepad: face buttons, shoulders, triggers, sticks and d-pad.</summary>
    public class Gamepad : InputDevice
    {
        static Gamepad s_Current;
        readonly Dictionary<GamepadButton, ButtonControl> buttons = new Dictionary<GamepadButton, ButtonControl>();

        public Gamepad() : base("Gamepad")
        {
            dpad = new DpadControl();
            buttons[GamepadButton.DpadUp] = Add(dpad.up);
            buttons[GamepadButton.DpadDown] = Add(dpad.down);
            buttons[GamepadButton.DpadLeft] = Add(dpad.left);
            buttons[GamepadButton.DpadRight] = Add(dpad.right);
            Add(dpad);
            buttons[GamepadButton.North] = buttonNorth = Add(new ButtonControl("buttonNorth", "Button North"));
            buttons[GamepadButton.East] = buttonEast = Add(new ButtonControl("buttonEast", "Button East"));
            buttons[GamepadButton.South] = buttonSouth = Add(new ButtonControl("buttonSouth", "Button South"));
            buttons[GamepadButton.West] = buttonWest = Add(new ButtonControl("buttonWest", "Button West"));
            buttons[GamepadButton.LeftStick] = leftStickButton = Add(new ButtonControl("leftStickPress", "Left Stick Press"));
            buttons[GamepadButton.RightStick] = rightStickButton = Add(new ButtonControl("rightStickPress", "Right Stick Press"));
            buttons[GamepadButton.LeftShoulder] = leftShoulder = Add(new ButtonControl("leftShoulder", "Left Shoulder"));
            buttons[GamepadButton.RightShoulder] = rightShoulder = Add(new ButtonControl("rightShoulder", "Right Shoulder"));
            buttons[GamepadButton.Start] = startButton = Add(new ButtonControl("start", "Start"));
            buttons[GamepadButton.Select] = selectButton = Add(new ButtonControl("select", "Select"));
            leftTrigger = Add(new ButtonControl("leftTrigger", "Left Trigger"));
            rightTrigger = Add(new ButtonControl("rightTrigger", "Right Trigger"));
            leftStick = Add(new StickControl("leftStick", "Left Stick"));
            rightStick = Add(new StickControl("rightStick", "Right Stick"));
        }

        /// <summary>The gamepad last added or used; null while none is connected.</summary>
        public static Gamepad current => s_Current;

        public ButtonControl buttonNorth { get; }
        public ButtonControl buttonEast { get; }
        public ButtonControl buttonSouth { get; }
        public ButtonControl buttonWest { get; }
        public ButtonControl leftStickButton { get; }
        public ButtonControl rightStickButton { get; }
        public ButtonControl leftShoulder { get; }
        public ButtonControl rightShoulder { get; }
        public ButtonControl startButton { get; }
        public ButtonControl selectButton { get; }
        public ButtonControl leftTrigger { get; }
        public ButtonControl rightTrigger { get; }
        public StickControl leftStick { get; }
        public StickControl rightStick { get; }
        public DpadControl dpad { get; }

        internal override void OnMakeCurrent() => s_Current = this;

        internal override void OnRemoved()
        {
            if (s_Current == this) s_Current = null;
        }

        internal void Apply(GamepadState state)
        {
            foreach (var kv in buttons) kv.Value.pending = (state.buttons & (1u << (int)kv.Key)) != 0 ? 1f : 0f;
            leftTrigger.pending = state.leftTrigger;
            rightTrigger.pending = state.rightTrigger;
            leftStick.pending = state.leftStick;
            rightStick.pending = state.rightStick;
        }
    }

    /// <summary>Keyboard keys, named as Unity names them.</summary>
    public enum Key
    {
        /// <summary>
        /// Fewer keys than Unity's Key enum: no meta, context-menu, numpad, NumLock, ScrollLock,
        /// PrintScreen or OEM keys. As a result, the numeric values from Escape on differ from
        /// Unity's.
        /// </summary>
        None, Space, Enter, Tab, Backquote, Quote, Semicolon, Comma, Period, Slash, Backslash, LeftBracket, RightBracket, Minus, Equals,
        A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Digit1, Digit2, Digit3, Digit4, Digit5, Digit6, Digit7, Digit8, Digit9, Digit0,
        LeftShift, RightShift, LeftAlt, RightAlt, LeftCtrl, RightCtrl,
        Escape, LeftArrow, RightArrow, UpArrow, DownArrow, Backspace, PageDown, PageUp, Home, End, Insert, Delete, CapsLock,
        F1, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
    }
}

namespace UnityEngine.InputSystem.LowLevel
{
    /// <summary>Marks a struct that InputSystem.QueueStateEvent takes as a device's whole state.</summary>
    public interface IInputStateTypeInfo { }

    /// <summary>Gamepad buttons, numbered as the bits of GamepadState.buttons.</summary>
    public enum GamepadButton
    {
        /// <summary>
        /// Unity's enum also has LeftTrigger and RightTrigger members and aliases such as A or Y.
        /// This one has neither, so WithButton cannot press a trigger; the float fields are the
        /// only way to set triggers here.
        /// </summary>
        DpadUp = 0, DpadDown = 1, DpadLeft = 2, DpadRight = 3, North = 4, East = 5, South = 6, West = 7,
        LeftStick = 8, RightStick = 9, LeftShoulder = 10, RightShoulder = 11, Start = 12, Select = 13,
    }

    /// <summary>A gamepad's whole state: buttons held, sticks and triggers.</summary>
    public struct GamepadState : IInputStateTypeInfo
    {
        public uint buttons;
        public Vector2 leftStick;
        public Vector2 rightStick;
        public float leftTrigger;
        public float rightTrigger;

        public GamepadState WithButton(GamepadButton button, bool value = true)
        {
            if (value) buttons |= 1u << (int)button;
            else buttons &= ~(1u << (int)button);
            return this;
        }
    }

    /// <summary>A keyboard's whole state: the keys held.</summary>
    public struct KeyboardState : IInputStateTypeInfo
    {
        internal Key[] keys;

        public KeyboardState(params Key[] pressed) => keys = pressed;
    }
}
