/*
 * Builds the logo card under a parent and returns its root: a safety-yellow badge with the name
 * stretched across it and, when tagline is true, an outlined white tagline beneath. Every size and
 * font size is multiplied by scale.
 */
using TMPro;
using UnityEngine;

namespace PelmeTec
{
    /// <summary>The logo card: the name on a safety-yellow badge, with the tagline under it if asked.</summary>
    public static class Logo
    {
        public static RectTransform Build(Transform parent, float scale, bool tagline)
        {
            var logo = UI.Rect(parent, "Logo");
            // The card is 190 tall with the tagline and 140 without. The badge fills the top 140,
            // which leaves 50 below for the 44-tall tagline.
            logo.sizeDelta = new Vector2(520f, tagline ? 190f : 140f) * scale;
            var badge = UI.Panel(logo, CS.SafetyYellow, true, "Badge");
            UI.Place(badge.rectTransform, new Vector2(0.5f, 1f), Vector2.zero, new Vector2(520f, 140f) * scale);
            var name = UI.Text(badge.rectTransform, "PELMETEC", 100f * scale, UI.Heavy, CS.Charcoal, TextAlignmentOptions.Center, "Name");
            UI.Stretch(name.rectTransform);
            name.characterSpacing = 4f;
            if (tagline)
            {
                var line = UI.Text(logo, "MUNICIPAL WORKS  •  CREW OF FOUR", 28f * scale, UI.Bold, Color.white, TextAlignmentOptions.Center, "Tagline");
                UI.Place(line.rectTransform, new Vector2(0.5f, 0f), Vector2.zero, new Vector2(520f, 44f) * scale);
                line.outlineWidth = 0.25f;
                line.outlineColor = new Color32(0, 0, 0, 220);
            }
            return logo;
        }
    }
}
