// Stand-in for Unity's Input System package (the InputSystem class: devices, state events, the per-frame update), written here from the game's callers; not the maker's code.
using System;
using System.Collections.Generic;
using UnityEngine.InputSystem.Controls;
using UnityEngine.InputSystem.LowLevel;

namespace UnityEngine.InputSystem
{
    /// <summary>
    /// The devices and their update: at each frame start (EngineLoop.FrameStarted) the state set since the
    /// last frame latches, listening rebinds take the control just pressed, then enabled actions update.
    /// </summary>
    public static class InputSystem
    {
        static bool ready;
        internal static readonly List<InputDevice> devices = new List<InputDevice>();
        internal static readonly List<InputAction> enabledActions = new List<InputAction>();
        internal static readonly List<InputActionRebindingExtensions.RebindingOperation> rebinds = new List<InputActionRebindingExtensions.RebindingOperation>();
        // Buttons tapped by InputDriver: down for the next frame, up again the frame after.
        internal static readonly List<ButtonControl> tapped = new List<ButtonControl>();
        // Unadded devices of each layout, so bindings show a display name with no gamepad plugged in.
        static readonly List<InputDevice> templates = new List<InputDevice>();

        // The stand-in desktop has a keyboard and a mouse from the start.
        internal static void Init()
        {
            if (ready) return;
            ready = true;
            EngineLoop.FrameStarted += Update;
            EngineLoop.Resetting += () =>
            {
                // Every object is gone: nothing listens any more.
                ResetDevices();
                rebinds.Clear();
                foreach (var a in enabledActions.ToArray()) a.Disable();
            };
            AddDevice(new Keyboard());
            AddDevice(new Mouse());
            templates.Add(new Keyboard());
            templates.Add(new Mouse());
            templates.Add(new Gamepad());
        }

        public static TDevice AddDevice<TDevice>(string name = null) where TDevice : InputDevice
        {
            Init();
            var device = (TDevice)Activator.CreateInstance(typeof(TDevice), true);
            if (name != null) device.name = name;
            AddDevice(device);
            return device;
        }

        static void AddDevice(InputDevice device)
        {
            devices.Add(device);
            device.MakeCurrent();
        }

        public static void RemoveDevice(InputDevice device)
        {
            devices.Remove(device);
            device.OnRemoved();
        }

        /// <summary>Sets the device's whole state; it is seen from the next frame on, as Unity processes queued events then.</summary>
        public static void QueueStateEvent<TState>(InputDevice device, TState state, double time = -1)
            where TState : struct, IInputStateTypeInfo
        {
            Init();
            if (device is Gamepad pad && state is GamepadState g) pad.Apply(g);
            else if (device is Keyboard kb && state is KeyboardState k) kb.Apply(k);
            device.MakeCurrent();
        }

        static void Update()
        {
            foreach (var d in devices)
                foreach (var c in d.controls) c.Latch();
            foreach (var b in tapped) b.pending = 0f;
            tapped.Clear();
            foreach (var op in rebinds.ToArray()) op.Poll();
            foreach (var a in enabledActions.ToArray()) a.Update();
        }

        /// <summary>The controls a binding path names ("&lt;Keyboard&gt;/space", "&lt;Gamepad&gt;/dpad/up"; "&lt;Mouse&gt;" alone names all of them).</summary>
        internal static IEnumerable<InputControl> Controls(string path)
        {
            foreach (var d in devices)
                foreach (var c in d.controls)
                    if (Matches(c, path)) yield return c;
        }

        internal static bool Matches(InputControl c, string path)
        {
            if (string.IsNullOrEmpty(path) || path[0] != '<') return false;
            int close = path.IndexOf('>');
            if (close < 0 || !string.Equals(path.Substring(1, close - 1), c.device.layout, StringComparison.OrdinalIgnoreCase)) return false;
            if (close + 1 >= path.Length) return true;
            return string.Equals(path.Substring(close + 2), c.subPath, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>The display name of the control a path names, whether or not such a device is connected.</summary>
        internal static string DisplayName(string path)
        {
            Init();
            foreach (var d in templates)
                foreach (var c in d.controls)
                    if (Matches(c, path)) return c.displayName;
            return path ?? "";
        }

        internal static string PathOf(InputControl c) => "<" + c.device.layout + ">/" + c.subPath;

        // Devices back to a keyboard and a mouse at rest.
        internal static void ResetDevices()
        {
            foreach (var d in devices.ToArray())
                if (!(d is Keyboard) && !(d is Mouse)) RemoveDevice(d);
            foreach (var d in devices)
                foreach (var c in d.controls) c.Clear();
            tapped.Clear();
        }
    }
}
