// Stand-in for Unity's UGUI controls (Selectable, Button, Slider), written here from the game's callers; not the maker's code.
using System;
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    /// <summary>A control the player can use: interactable unless switched off here or by a CanvasGroup above it.</summary>
    [RequireComponent(typeof(RectTransform))]
    public class Selectable : UIBehaviour
    {
        public bool interactable { get; set; } = true;
        public Graphic targetGraphic { get; set; }

        public bool IsInteractable()
        {
            if (!interactable) return false;
            for (var t = transform; t != null; t = t.parent)
                foreach (var c in t.gameObject.components)
                    if (c is CanvasGroup g && g.enabled && !g.interactable) return false;
            return true;
        }
    }

    /// <summary>A button: onClick fires on a click (UiDriver.Click) or a submit while selected.</summary>
    public class Button : Selectable, ISubmitHandler
    {
        [Serializable]
        public class ButtonClickedEvent : UnityEvent { }

        public ButtonClickedEvent onClick { get; set; } = new ButtonClickedEvent();

        // As Unity's Button.Press: only an active, interactable button answers.
        internal void Press()
        {
            if (!isActiveAndEnabled || !IsInteractable()) return;
            onClick.Invoke();
        }

        public void OnSubmit(BaseEventData eventData) => Press();
    }

    /// <summary>A value between minValue and maxValue; onValueChanged fires when it changes.</summary>
    public class Slider : Selectable
    {
        [Serializable]
        public class SliderEvent : UnityEvent<float> { }

        float m_Value;

        public float minValue { get; set; }
        public float maxValue { get; set; } = 1f;
        public SliderEvent onValueChanged { get; set; } = new SliderEvent();
        public RectTransform fillRect { get; set; }
        public RectTransform handleRect { get; set; }

        public float value
        {
            get => m_Value;
            set
            {
                float v = Mathf.Clamp(value, minValue, maxValue);
                if (v == m_Value) return;
                m_Value = v;
                Show();
                onValueChanged.Invoke(v);
            }
        }

        // As Unity's left-to-right slider: the fill spans up to the value, the handle sits at it.
        void Show()
        {
            float t = maxValue > minValue ? (m_Value - minValue) / (maxValue - minValue) : 0f;
            if (fillRect)
            {
                fillRect.anchorMin = Vector2.zero;
                fillRect.anchorMax = new Vector2(t, 1f);
            }
            if (handleRect)
            {
                handleRect.anchorMin = new Vector2(t, 0f);
                handleRect.anchorMax = new Vector2(t, 1f);
            }
        }
    }
}
