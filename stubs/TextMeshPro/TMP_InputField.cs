// Stand-in for TextMeshPro (TMP_InputField), written here from the game's callers; not the maker's code.
using System;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace TMPro
{
    /// <summary>
    /// A one-line text field. Setting text fires onValueChanged when it changes; characterLimit (0: none)
    /// cuts what is set or typed. Selecting the field starts an edit; typing (UiDriver.Type) adds characters
    /// one by one; a newline ends it with onSubmit then onEndEdit, and so does leaving the field (onEndEdit).
    /// </summary>
    public class TMP_InputField : Selectable, ISelectHandler, IDeselectHandler
    {
        [Serializable]
        public class OnChangeEvent : UnityEvent<string> { }

        [Serializable]
        public class SubmitEvent : UnityEvent<string> { }

        string m_Text = "";
        int m_CharacterLimit;
        [NonSerialized] bool editing;

        public OnChangeEvent onValueChanged { get; set; } = new OnChangeEvent();
        public SubmitEvent onEndEdit { get; set; } = new SubmitEvent();
        public SubmitEvent onSubmit { get; set; } = new SubmitEvent();

        /// <summary>The text shown in the field, kept equal to the field's text.</summary>
        public TMP_Text textComponent { get; set; }

        public string text
        {
            get => m_Text;
            set
            {
                string v = Limit(value ?? "");
                if (v == m_Text) return;
                m_Text = v;
                if (textComponent) textComponent.text = v;
                onValueChanged.Invoke(v);
            }
        }

        public int characterLimit
        {
            get => m_CharacterLimit;
            set
            {
                m_CharacterLimit = value;
                text = m_Text;
            }
        }

        string Limit(string s) => m_CharacterLimit > 0 && s.Length > m_CharacterLimit ? s.Substring(0, m_CharacterLimit) : s;

        // Selecting the field selects all its text, as Unity's focus does: the first keystroke replaces it.
        [NonSerialized] bool allSelected;

        public void OnSelect(BaseEventData eventData) => editing = allSelected = true;

        public void OnDeselect(BaseEventData eventData)
        {
            if (!editing) return;
            editing = false;
            onEndEdit.Invoke(m_Text);
        }

        // Keystrokes as the player types them into the selected field.
        internal void Type(string typed)
        {
            foreach (char c in typed)
            {
                if (c == '\n')
                {
                    editing = false;
                    onSubmit.Invoke(m_Text);
                    onEndEdit.Invoke(m_Text);
                }
                else
                {
                    if (allSelected) m_Text = "";
                    allSelected = false;
                    if (m_CharacterLimit <= 0 || m_Text.Length < m_CharacterLimit) text = m_Text + c;
                }
            }
        }
    }
}
