// Stand-in for Unity's Input System package (controls: buttons, axes, sticks, keys), written here from the game's callers; not the maker's code.

namespace UnityEngine.InputSystem
{
    /// <summary>One input of a device (a key, a button, a stick), found by its path below the device.</summary>
    public abstract class InputControl
    {
        internal InputControl(string subPath, string displayName)
        {
            this.subPath = subPath;
            this.displayName = displayName;
        }

        public string displayName { get; }
        public InputDevice device { get; internal set; }

        // Path below the device as bindings write it after "<Layout>/", e.g. "dpad/up".
        internal readonly string subPath;

        // How far the control is pushed at this frame and at the frame before.
        internal abstract float Magnitude { get; }
        internal abstract float PreviousMagnitude { get; }
        internal abstract object Value { get; }
        // A control made of others (the d-pad) is not offered to rebinding itself.
        internal virtual bool IsLeaf => true;

        // Frame start: what was set since the last frame becomes the current state.
        internal abstract void Latch();
        internal abstract void Clear();
    }
}

namespace UnityEngine.InputSystem.Controls
{
    /// <summary>A single float input (a trigger, or the base of a button).</summary>
    public class AxisControl : InputControl
    {
        internal float pending, current, previous;

        internal AxisControl(string subPath, string displayName) : base(subPath, displayName) { }

        public float ReadValue() => current;

        internal override float Magnitude => System.Math.Abs(current);
        internal override float PreviousMagnitude => System.Math.Abs(previous);
        internal override object Value => current;

        internal override void Latch()
        {
            previous = current;
            current = pending;
        }

        internal override void Clear() => pending = current = previous = 0f;
    }

    /// <summary>A button: pressed at half travel or more, with per-frame edges.</summary>
    public class ButtonControl : AxisControl
    {
        internal const float PressPoint = 0.5f;

        internal ButtonControl(string subPath, string displayName) : base(subPath, displayName) { }

        public bool isPressed => current >= PressPoint;
        public bool wasPressedThisFrame => current >= PressPoint && previous < PressPoint;
    }

    /// <summary>A keyboard key.</summary>
    public class KeyControl : ButtonControl
    {
        internal KeyControl(string subPath, string displayName) : base(subPath, displayName) { }
    }

    /// <summary>A two-axis input (a stick, the mouse position or delta).</summary>
    public class Vector2Control : InputControl
    {
        internal Vector2 pending, current, previous;
        // Mouse delta and scroll sum the motion since the last frame, then start again from zero.
        internal bool accumulates;

        internal Vector2Control(string subPath, string displayName) : base(subPath, displayName) { }

        public Vector2 ReadValue() => current;

        internal override float Magnitude => current.magnitude;
        internal override float PreviousMagnitude => previous.magnitude;
        internal override object Value => current;

        internal override void Latch()
        {
            previous = current;
            current = pending;
            if (accumulates) pending = Vector2.zero;
        }

        internal override void Clear() => pending = current = previous = Vector2.zero;
    }

    /// <summary>An analog stick.</summary>
    public class StickControl : Vector2Control
    {
        internal StickControl(string subPath, string displayName) : base(subPath, displayName) { }
    }

    /// <summary>The d-pad: four buttons read together as a vector.</summary>
    public class DpadControl : Vector2Control
    {
        internal DpadControl() : base("dpad", "D-Pad")
        {
            up = new ButtonControl("dpad/up", "D-Pad Up");
            down = new ButtonControl("dpad/down", "D-Pad Down");
            left = new ButtonControl("dpad/left", "D-Pad Left");
            right = new ButtonControl("dpad/right", "D-Pad Right");
        }

        public ButtonControl up { get; }
        public ButtonControl down { get; }
        public ButtonControl left { get; }
        public ButtonControl right { get; }

        internal override bool IsLeaf => false;

        // The buttons latch first (the device lists them before the pad); the vector follows them.
        internal override void Latch()
        {
            previous = current;
            current = new Vector2(right.current - left.current, up.current - down.current);
        }
    }
}
