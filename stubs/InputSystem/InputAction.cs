// Stand-in for Unity's Input System package (InputAction, bindings and composites), written here from the game's callers; not the maker's code.
using System;
using System.Collections.Generic;

namespace UnityEngine.InputSystem
{
    /// <summary>How an action reads its controls.</summary>
    public enum InputActionType { Value, Button }

    /// <summary>
    /// A named input read through bindings to device controls. While enabled it updates at each frame start:
    /// the most actuated binding drives it (a 2DVector composite reads its four parts as one vector).
    /// </summary>
    public sealed class InputAction : IDisposable
    {
        // A binding as Unity lists them: a composite takes one slot and its parts the slots after it.
        internal sealed class Binding
        {
            public string name;
            public string path;
            public string overridePath;
            public bool isComposite;
            public bool isPartOfComposite;
            public string effectivePath => overridePath ?? path;
        }

        internal readonly List<Binding> bindings = new List<Binding>();
        bool enabled, pressed, wasPressed;
        object value;

        // Value and Button actions read alike here: the most actuated control drives them.
        public InputAction(string name = null, InputActionType type = InputActionType.Value, string binding = null)
        {
            this.name = name;
            if (binding != null) AddBinding(binding);
        }

        public string name { get; }

        /// <summary>The control driving the action now (null while nothing actuates it).</summary>
        public InputControl activeControl { get; private set; }

        public void AddBinding(string path) => bindings.Add(new Binding { path = path });

        public CompositeSyntax AddCompositeBinding(string composite)
        {
            bindings.Add(new Binding { name = composite, path = composite, isComposite = true });
            return new CompositeSyntax(this);
        }

        /// <summary>Adds the named parts of the composite just added.</summary>
        public struct CompositeSyntax
        {
            readonly InputAction action;

            internal CompositeSyntax(InputAction action) => this.action = action;

            public CompositeSyntax With(string name, string binding)
            {
                action.bindings.Add(new Binding { name = name, path = binding, isPartOfComposite = true });
                return this;
            }
        }

        public void Enable()
        {
            if (enabled) return;
            InputSystem.Init();
            enabled = true;
            InputSystem.enabledActions.Add(this);
            // A control already held when enabling is not a fresh press.
            Update();
            wasPressed = pressed;
        }

        public void Disable()
        {
            if (!enabled) return;
            enabled = false;
            InputSystem.enabledActions.Remove(this);
            pressed = wasPressed = false;
            value = null;
            activeControl = null;
        }

        public void Dispose() => Disable();

        public TValue ReadValue<TValue>() where TValue : struct => value is TValue v ? v : default;

        public bool IsPressed() => pressed;

        public bool WasPressedThisFrame() => pressed && !wasPressed;

        // Each frame start: the binding pushed furthest drives the action.
        internal void Update()
        {
            InputControl best = null;
            float bestMagnitude = 0f;
            object bestValue = null;
            for (int i = 0; i < bindings.Count; i++)
            {
                var b = bindings[i];
                if (b.isPartOfComposite) continue;
                if (b.isComposite)
                {
                    Vector2 v = Vector2.zero;
                    InputControl strongest = null;
                    float strongestMagnitude = 0f;
                    for (int j = i + 1; j < bindings.Count && bindings[j].isPartOfComposite; j++)
                    {
                        foreach (var c in InputSystem.Controls(bindings[j].effectivePath))
                        {
                            float m = c.Magnitude;
                            if (m <= 0f) continue;
                            switch (bindings[j].name.ToLowerInvariant())
                            {
                                case "up": v.y += m; break;
                                case "down": v.y -= m; break;
                                case "left": v.x -= m; break;
                                case "right": v.x += m; break;
                            }
                            if (m > strongestMagnitude) { strongestMagnitude = m; strongest = c; }
                        }
                    }
                    // Unity's default 2DVector mode: digital, normalized (diagonals are not faster).
                    if (v.sqrMagnitude > 0f) v = v.normalized;
                    if (v.magnitude > bestMagnitude) { bestMagnitude = v.magnitude; best = strongest; bestValue = v; }
                    continue;
                }
                foreach (var c in InputSystem.Controls(b.effectivePath))
                    if (c.Magnitude > bestMagnitude) { bestMagnitude = c.Magnitude; best = c; bestValue = c.Value; }
            }
            wasPressed = pressed;
            pressed = bestMagnitude >= Controls.ButtonControl.PressPoint;
            activeControl = best;
            value = bestValue;
        }
    }
}
