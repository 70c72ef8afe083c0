// Stand-in for TextMeshPro (TMP_Text, TextMeshProUGUI, TextMeshPro, TMP_FontAsset), written here from the game's callers; not the maker's code.
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.UI;

namespace TMPro
{
    /// <summary>Where text sits in its rect (TextMeshPro's values: horizontal bits | vertical bits).</summary>
    public enum TextAlignmentOptions
    {
        TopLeft = 257, Top = 258, TopRight = 260,
        Left = 513, Center = 514, Right = 516,
        BottomLeft = 1025, Bottom = 1026, BottomRight = 1028,
        MidlineLeft = 8193, MidlineRight = 8196,
    }

    /// <summary>Whether text wraps at the rect's width.</summary>
    public enum TextWrappingModes { NoWrap, Normal }

    /// <summary>
    /// A text. The stand-in draws nothing; its sizes are estimated from the text: each character about
    /// 0.55 of the font size wide, each line 1.2 font sizes tall, words wrapped at the width when wrapping is on.
    /// </summary>
    public abstract class TMP_Text : Graphic
    {
        const float CharWidth = 0.55f, LineHeight = 1.2f;

        public string text { get; set; } = "";
        public TMP_FontAsset font { get; set; }
        public float fontSize { get; set; } = 36f;
        public bool enableAutoSizing { get; set; }
        public float fontSizeMin { get; set; } = 18f;
        public float fontSizeMax { get; set; } = 72f;
        public TextAlignmentOptions alignment { get; set; } = TextAlignmentOptions.TopLeft;
        public TextWrappingModes textWrappingMode { get; set; } = TextWrappingModes.Normal;
        public float characterSpacing { get; set; }
        public float lineSpacing { get; set; }
        public float outlineWidth { get; set; }
        public Color32 outlineColor { get; set; } = new Color32(0, 0, 0, 255);
        public int maxVisibleCharacters { get; set; } = 99999;
        public int maxVisibleLines { get; set; } = 99999;

        public float alpha
        {
            get => color.a;
            set
            {
                var c = color;
                c.a = value;
                color = c;
            }
        }

        /// <summary>The width of the longest line, unwrapped.</summary>
        public float preferredWidth => Measure(text, 0f).x;

        /// <summary>The height of the text wrapped at the rect's width.</summary>
        public float preferredHeight => Measure(text, rectTransform.rect.width).y;

        /// <summary>The size the text takes wrapped at width (0: no limit).</summary>
        public Vector2 GetPreferredValues(string text, float width, float height) => Measure(text, width);

        /// <summary>The rendered text's box, centred in the rect.</summary>
        public Bounds textBounds
        {
            get
            {
                Rect r = rectTransform.rect;
                Vector2 size = Measure(text, r.width);
                return new Bounds(new Vector3(r.center.x, r.center.y, 0f), new Vector3(size.x, size.y, 0f));
            }
        }

        float EffectiveSize => enableAutoSizing ? fontSizeMax : fontSize;

        Vector2 Measure(string s, float width)
        {
            float size = EffectiveSize;
            float charW = size * (CharWidth + characterSpacing / 100f);
            float lineH = size * (LineHeight + lineSpacing / 100f);
            bool wrap = width > 0f && textWrappingMode == TextWrappingModes.Normal;
            int lines = 0;
            float widest = 0f;
            foreach (string line in Plain(s ?? "").Split('\n'))
            {
                if (!wrap)
                {
                    lines++;
                    widest = Math.Max(widest, line.Length * charW);
                    continue;
                }
                // Greedy word wrap: a word that does not fit starts the next line.
                float run = 0f;
                lines++;
                foreach (string word in line.Split(' '))
                {
                    float w = word.Length * charW;
                    float withSpace = run > 0f ? run + charW + w : w;
                    if (run > 0f && withSpace > width)
                    {
                        widest = Math.Max(widest, run);
                        lines++;
                        run = w;
                    }
                    else run = withSpace;
                }
                widest = Math.Max(widest, run);
            }
            lines = Math.Min(lines, maxVisibleLines);
            return new Vector2(widest, lines * lineH);
        }

        static readonly Regex Tag = new Regex("<[^<>]*>");

        /// <summary>The text as read: rich-text tags dropped (a &lt;pos&gt; tab becomes a space).</summary>
        internal static string Plain(string s) => Tag.Replace(s, m => m.Value.StartsWith("<pos=") ? " " : "");

        /// <summary>What is shown: the plain text up to maxVisibleCharacters.</summary>
        internal string Visible
        {
            get
            {
                string p = Plain(text ?? "");
                return p.Length > maxVisibleCharacters ? p.Substring(0, Math.Max(0, maxVisibleCharacters)) : p;
            }
        }
    }

    /// <summary>A text on a canvas.</summary>
    public class TextMeshProUGUI : TMP_Text { }

    /// <summary>A text in the world (on a sign or a truck).</summary>
    public class TextMeshPro : TMP_Text { }

    /// <summary>
    /// A font. The stand-in's fonts hold the Latin-1 characters (U+0020-U+007E, U+00A0-U+00FF), as a
    /// default TextMeshPro atlas for a Latin game does.
    /// </summary>
    public class TMP_FontAsset : ScriptableObject
    {
        static bool Covered(char c) => (c >= ' ' && c <= '~') || (c >= '\u00A0' && c <= '\u00FF');

        public bool HasCharacters(string text, out List<char> missingCharacters, bool searchFallbacks = false, bool tryAddCharacter = false)
        {
            missingCharacters = new List<char>();
            foreach (char c in text)
                if (!Covered(c) && c != '\n' && !missingCharacters.Contains(c)) missingCharacters.Add(c);
            return missingCharacters.Count == 0;
        }
    }
}
