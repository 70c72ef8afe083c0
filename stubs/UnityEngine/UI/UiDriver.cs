// Stand-in for looking at and clicking the screen (the control surface host/ and tests use on UGUI/TextMeshPro), written here for the game's host; not the maker's code.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using TMPro;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    /// <summary>
    /// What a player sees and does on the screen-space canvases: their texts, buttons and input fields
    /// in drawing order (canvases by sortingOrder, then hierarchy order), a click on a button by its
    /// text, typing into the selected input field.
    /// </summary>
    public static class UiDriver
    {
        // One visible element: a text, a button (with its label) or an input field.
        struct Item
        {
            public string text;
            public Button button;
            public TMP_InputField field;
            public bool usable;
        }

        /// <summary>
        /// One line per visible element: texts as they read, buttons as [LABEL] ("(off)" when not interactable),
        /// fields as {text}; a blank button or field (a colour chip, an empty field) as #n, its place among the blank ones.
        /// </summary>
        public static string Describe()
        {
            var b = new StringBuilder();
            int blank = 0;
            foreach (var item in Visible())
            {
                string name = (item.button || item.field) && item.text.Length == 0 ? "#" + ++blank : item.text;
                if (item.button) b.Append('[').Append(name).Append(']').Append(item.usable ? "" : " (off)");
                else if (item.field) b.Append('{').Append(name).Append('}');
                else b.Append(item.text);
                b.Append('\n');
            }
            return b.ToString();
        }

        /// <summary>
        /// Clicks the visible, interactable button or input field whose text is label (case-insensitive); "label#n" is the
        /// n-th of that text on screen, "#n" the n-th blank one. A button fires; a field is selected for typing. False if none.
        /// </summary>
        public static bool Click(string label)
        {
            label = label.Trim();
            int n = 1, hash = label.LastIndexOf('#');
            if (hash >= 0 && int.TryParse(label.Substring(hash + 1), out int nth))
            {
                n = nth;
                label = label.Substring(0, hash).Trim();
            }
            foreach (var item in Visible())
                if ((item.button || item.field) && string.Equals(item.text, label, StringComparison.OrdinalIgnoreCase) && --n == 0)
                {
                    if (!item.usable) return false;
                    // As a pointer press: the button or field becomes the selected object, then a button fires.
                    var go = item.button ? item.button.gameObject : item.field.gameObject;
                    if (EventSystem.current) EventSystem.current.SetSelectedGameObject(go);
                    if (item.button) item.button.Press();
                    return true;
                }
            return false;
        }

        /// <summary>
        /// Types into the selected input field (or, when none is selected, into the only visible one, selecting it
        /// as a click into it would); "\n" submits. False if there is no field to type into.
        /// </summary>
        public static bool Type(string text)
        {
            var es = EventSystem.current;
            var selected = es && es.currentSelectedGameObject ? es.currentSelectedGameObject.GetComponent<TMP_InputField>() : null;
            if (!selected || !selected.isActiveAndEnabled || !selected.IsInteractable())
            {
                var fields = Visible().Where(i => i.field && i.usable).ToList();
                if (fields.Count != 1) return false;
                selected = fields[0].field;
                if (es) es.SetSelectedGameObject(selected.gameObject);
            }
            selected.Type(text);
            return true;
        }

        static List<Item> Visible()
        {
            var items = new List<Item>();
            var canvases = Object.FindObjectsByType<Canvas>(FindObjectsSortMode.None)
                .Where(c => c.isActiveAndEnabled && c.renderMode != RenderMode.WorldSpace && c.isRootCanvas)
                .OrderBy(c => c.sortingOrder);
            foreach (var c in canvases) Walk(c.transform, 1f, true, items);
            return items;
        }

        // Depth first in sibling order; a CanvasGroup's alpha and interactable carry down, a disabled canvas hides its subtree.
        static void Walk(Transform t, float alpha, bool usable, List<Item> items)
        {
            var go = t.gameObject;
            if (!go.activeInHierarchy) return;
            foreach (var c in go.components)
            {
                if (c is Canvas canvas && !canvas.enabled) return;
                if (c is CanvasGroup g && g.enabled)
                {
                    alpha *= g.alpha;
                    usable &= g.interactable;
                }
            }
            if (alpha <= 0.001f) return;
            var button = go.GetComponent<Button>();
            if (button && button.enabled)
            {
                var label = button.GetComponentInChildren<TMP_Text>();
                items.Add(new Item { button = button, text = label ? Line(label.Visible) : "", usable = usable && button.IsInteractable() });
                return;
            }
            var field = go.GetComponent<TMP_InputField>();
            if (field && field.enabled)
            {
                items.Add(new Item { field = field, text = Line(field.text), usable = usable && field.IsInteractable() });
                return;
            }
            var text = go.GetComponent<TMP_Text>();
            if (text && text.enabled && text.color.a * alpha > 0.001f && Line(text.Visible).Length > 0)
                items.Add(new Item { text = Line(text.Visible) });
            foreach (var child in t.children.ToArray()) Walk(child, alpha, usable, items);
        }

        static string Line(string s) => string.Join(" / ", s.Split('\n').Select(l => l.Trim()).Where(l => l.Length > 0));
    }
}
