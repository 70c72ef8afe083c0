// Stand-in for Unity's Input System package (binding display strings, overrides as JSON, interactive rebinding), written here from the game's callers; not the maker's code.
using System;
using System.Collections.Generic;
using System.Text.Encodings.Web;
using System.Text.Json;

namespace UnityEngine.InputSystem
{
    /// <summary>Binding overrides on an action: shown, saved and loaded as JSON, and taken from the next control pressed.</summary>
    public static class InputActionRebindingExtensions
    {
        /// <summary>The binding's control as a player reads it ("Space", "Left Button"); a composite joins its parts with "/".</summary>
        public static string GetBindingDisplayString(this InputAction action, int bindingIndex)
        {
            var b = action.bindings[bindingIndex];
            if (!b.isComposite) return InputSystem.DisplayName(b.effectivePath);
            var parts = new List<string>();
            for (int j = bindingIndex + 1; j < action.bindings.Count && action.bindings[j].isPartOfComposite; j++)
                parts.Add(InputSystem.DisplayName(action.bindings[j].effectivePath));
            return string.Join("/", parts);
        }

        public static void RemoveAllBindingOverrides(this InputAction action)
        {
            foreach (var b in action.bindings) b.overridePath = null;
        }

        /// <summary>The overridden bindings: {"bindings":[{"action":name,"id":binding index,"path":override}]}.</summary>
        public static string SaveBindingOverridesAsJson(this InputAction action)
        {
            // The binding's index stands in for Unity's binding GUID: it is the same on every run of the game.
            var list = new List<Dictionary<string, string>>();
            for (int i = 0; i < action.bindings.Count; i++)
                if (action.bindings[i].overridePath != null)
                    list.Add(new Dictionary<string, string> { ["action"] = action.name, ["id"] = i.ToString(), ["path"] = action.bindings[i].overridePath });
            // Paths stay readable ("<Keyboard>/k"), as Unity writes them.
            return JsonSerializer.Serialize(new Dictionary<string, object> { ["bindings"] = list },
                new JsonSerializerOptions { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping });
        }

        public static void LoadBindingOverridesFromJson(this InputAction action, string json, bool removeExisting = true)
        {
            using var doc = JsonDocument.Parse(json);
            if (removeExisting) action.RemoveAllBindingOverrides();
            foreach (var e in doc.RootElement.GetProperty("bindings").EnumerateArray())
            {
                if (e.TryGetProperty("action", out var name) && name.GetString() != action.name) continue;
                int i = int.Parse(e.GetProperty("id").GetString());
                if (i >= 0 && i < action.bindings.Count) action.bindings[i].overridePath = e.GetProperty("path").GetString();
            }
        }

        public static RebindingOperation PerformInteractiveRebinding(this InputAction action, int bindingIndex = -1)
            => new RebindingOperation(action, bindingIndex < 0 ? 0 : bindingIndex);

        /// <summary>
        /// Listens, once started, for the next control pressed on any device (among those matching the paths given,
        /// not excluded); it becomes the binding's override. A cancel control ends it without a change.
        /// </summary>
        public sealed class RebindingOperation : IDisposable
        {
            readonly InputAction action;
            readonly int bindingIndex;
            readonly List<string> include = new List<string>();
            readonly List<string> exclude = new List<string>();
            readonly List<string> cancel = new List<string>();
            Action<RebindingOperation> onComplete, onCancel;

            internal RebindingOperation(InputAction action, int bindingIndex)
            {
                this.action = action;
                this.bindingIndex = bindingIndex;
            }

            public RebindingOperation WithControlsHavingToMatchPath(string path) { include.Add(path); return this; }
            public RebindingOperation WithControlsExcluding(string path) { exclude.Add(path); return this; }
            public RebindingOperation WithCancelingThrough(string path) { cancel.Add(path); return this; }
            public RebindingOperation OnComplete(Action<RebindingOperation> callback) { onComplete = callback; return this; }
            public RebindingOperation OnCancel(Action<RebindingOperation> callback) { onCancel = callback; return this; }

            public RebindingOperation Start()
            {
                InputSystem.Init();
                if (!InputSystem.rebinds.Contains(this)) InputSystem.rebinds.Add(this);
                return this;
            }

            public void Cancel()
            {
                if (!InputSystem.rebinds.Remove(this)) return;
                onCancel?.Invoke(this);
            }

            public void Dispose() => InputSystem.rebinds.Remove(this);

            // Each frame start, after the devices latched: a control pushed past the press point this frame answers.
            internal void Poll()
            {
                foreach (var d in InputSystem.devices)
                    foreach (var c in d.controls)
                    {
                        if (!c.IsLeaf || c.Magnitude < Controls.ButtonControl.PressPoint || c.PreviousMagnitude >= Controls.ButtonControl.PressPoint) continue;
                        if (cancel.Exists(p => InputSystem.Matches(c, p)))
                        {
                            Cancel();
                            return;
                        }
                        if (include.Count > 0 && !include.Exists(p => InputSystem.Matches(c, p))) continue;
                        if (exclude.Exists(p => InputSystem.Matches(c, p))) continue;
                        action.bindings[bindingIndex].overridePath = InputSystem.PathOf(c);
                        InputSystem.rebinds.Remove(this);
                        onComplete?.Invoke(this);
                        return;
                    }
            }
        }
    }
}
