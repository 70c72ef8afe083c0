using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace PelmeTec
{
    /// <summary>
    /// The look of a built button: a primary one is safety yellow with dark text, the rest are
    /// dark with white text; the one the pad has selected grows a little.
    /// </summary>
    public class ButtonHighlight : MonoBehaviour
    {
        static readonly Color Normal = new Color(0.13f, 0.15f, 0.19f, 0.94f);

        Image bg, icon;
        TextMeshProUGUI label;
        bool primary;

        public bool Primary
        {
            get => primary;
            set => SetPrimary(value);
        }

        internal void Init(Image background, TextMeshProUGUI text, Image iconImage)
        {
            bg = background;
            label = text;
            icon = iconImage;
            SetPrimary(primary);
        }

        public void SetPrimary(bool on)
        {
            primary = on;
            if (!bg) return;
            bg.color = on ? CS.SafetyYellow : Normal;
            Color fg = on ? CS.Charcoal : Color.white;
            label.color = fg;
            if (icon) icon.color = fg;
        }

        void Update()
        {
            var es = EventSystem.current;
            float s = es && es.currentSelectedGameObject == gameObject ? 1.05f : 1f;
            if (transform.localScale.x != s) transform.localScale = Vector3.one * s;
        }
    }
}
