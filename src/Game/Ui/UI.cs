using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace PelmeTec
{
    /// <summary>
    /// Builds every screen in code: canvases, rects, images, text, buttons, lists, fields and
    /// sliders, all in 1920x1080 canvas units. Images and text take no clicks unless a caller
    /// turns raycastTarget on.
    /// </summary>
    public static class UI
    {
        // The four faces; the font assets live under Resources/Fonts.
        static TMP_FontAsset bold, semi, heavy, marker;
        public static TMP_FontAsset Bold => bold ? bold : bold = Resources.Load<TMP_FontAsset>("Fonts/Bold SDF");
        public static TMP_FontAsset Semi => semi ? semi : semi = Resources.Load<TMP_FontAsset>("Fonts/SemiBold SDF");
        public static TMP_FontAsset Heavy => heavy ? heavy : heavy = Resources.Load<TMP_FontAsset>("Fonts/Heavy SDF");
        public static TMP_FontAsset Marker => marker ? marker : marker = Resources.Load<TMP_FontAsset>("Fonts/Marker SDF");

        static readonly Color ButtonBg = new Color(0.13f, 0.15f, 0.19f, 0.94f);

        /// <summary>A root overlay canvas, scaled from 1920x1080; its name is how the HUD sweeps find it.</summary>
        public static Canvas Canvas(string name, int sortingOrder)
        {
            var go = new GameObject(name, typeof(RectTransform));
            var c = go.AddComponent<Canvas>();
            c.renderMode = RenderMode.ScreenSpaceOverlay;
            c.sortingOrder = sortingOrder;
            var scaler = go.AddComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(1920, 1080);
            scaler.matchWidthOrHeight = 0.5f;
            go.AddComponent<GraphicRaycaster>();
            return c;
        }

        /// <summary>Canvas units per screen pixel.</summary>
        public static float CanvasScale(RectTransform canvasRoot) => 1f / canvasRoot.GetComponent<Canvas>().scaleFactor;

        public static RectTransform Rect(Transform parent, string name)
        {
            var go = new GameObject(name, typeof(RectTransform));
            go.transform.SetParent(parent, false);
            return (RectTransform)go.transform;
        }

        /// <summary>Pins a rect to one anchor point; the pivot is the anchor unless given.</summary>
        public static void Place(RectTransform rt, Vector2 anchor, Vector2 pos, Vector2 size, Vector2? pivot = null)
        {
            rt.anchorMin = rt.anchorMax = anchor;
            rt.pivot = pivot ?? anchor;
            rt.anchoredPosition = pos;
            rt.sizeDelta = size;
        }

        /// <summary>Fills the parent, inset by the given edges.</summary>
        public static void Stretch(RectTransform rt, float left = 0, float bottom = 0, float right = 0, float top = 0)
        {
            rt.anchorMin = Vector2.zero;
            rt.anchorMax = Vector2.one;
            rt.offsetMin = new Vector2(left, bottom);
            rt.offsetMax = new Vector2(-right, -top);
        }

        public static Image Img(Transform parent, Sprite sprite, Color color, string name = "Image")
        {
            var img = Rect(parent, name).gameObject.AddComponent<Image>();
            img.sprite = sprite;
            img.color = color;
            img.raycastTarget = false;
            return img;
        }

        /// <summary>One line, no wrap, unless the caller asks for wrapping.</summary>
        public static TextMeshProUGUI Text(Transform parent, string text, float size, TMP_FontAsset font, Color color,
            TextAlignmentOptions align = TextAlignmentOptions.MidlineLeft, string name = "Text")
        {
            var t = Rect(parent, name).gameObject.AddComponent<TextMeshProUGUI>();
            t.font = font;
            t.fontSize = size;
            t.color = color;
            t.alignment = align;
            t.textWrappingMode = TextWrappingModes.NoWrap;
            t.raycastTarget = false;
            t.text = text;
            return t;
        }

        /// <summary>A backing sheet, square or rounded.</summary>
        public static Image Panel(Transform parent, Color color, bool rounded = false, string name = "Panel")
            => Img(parent, rounded ? UiSprites.Rounded : UiSprites.White, color, name);

        /// <summary>A menu button with an icon and a label child named "Label".</summary>
        public static Button BigButton(Transform parent, string label, string icon, UnityAction onClick, float width, float height)
        {
            var b = MakeButton(parent, label, onClick, width, height);
            var ic = Img(b.transform, Icons.Get(icon), Color.white, "Icon");
            Place(ic.rectTransform, new Vector2(0f, 0.5f), new Vector2(16f, 0f), Vector2.one * height * 0.55f);
            var t = Label(b.transform, label, 30, height * 0.55f + 32f);
            b.GetComponent<ButtonHighlight>().Init(b.GetComponent<Image>(), t, ic);
            return b;
        }

        /// <summary>A text-only button; buy marks the call to action and lights it.</summary>
        public static Button SmallButton(Transform parent, string label, UnityAction onClick, float width, float height, bool buy = false)
        {
            var b = MakeButton(parent, label, onClick, width, height);
            var t = Label(b.transform, label, 24, 8f);
            t.alignment = TextAlignmentOptions.Center;
            var h = b.GetComponent<ButtonHighlight>();
            h.Init(b.GetComponent<Image>(), t, null);
            h.Primary = buy;
            return b;
        }

        // The button's own object: sized for a parent that places it or a list that lays it out.
        static Button MakeButton(Transform parent, string label, UnityAction onClick, float width, float height)
        {
            var rt = Rect(parent, "Btn_" + label);
            rt.sizeDelta = new Vector2(width, height);
            var le = rt.gameObject.AddComponent<LayoutElement>();
            le.preferredWidth = width;
            le.preferredHeight = height;
            var bg = rt.gameObject.AddComponent<Image>();
            bg.sprite = UiSprites.RoundedSmall;
            bg.color = ButtonBg;
            var b = rt.gameObject.AddComponent<Button>();
            b.targetGraphic = bg;
            b.onClick.AddListener(() => Sfx.Play(SfxId.Click));
            b.onClick.AddListener(onClick);
            rt.gameObject.AddComponent<ButtonHighlight>();
            return b;
        }

        static TextMeshProUGUI Label(Transform button, string label, float size, float left)
        {
            var t = Text(button, label, size, Bold, Color.white, TextAlignmentOptions.MidlineLeft, "Label");
            Stretch(t.rectTransform, left, 0, 8, 0);
            t.enableAutoSizing = true;
            t.fontSizeMin = 14;
            t.fontSizeMax = size;
            return t;
        }

        /// <summary>Stacks the children top to bottom at their preferred heights, full width.</summary>
        public static VerticalLayoutGroup VList(RectTransform parent, float spacing, TextAnchor align)
        {
            var g = parent.gameObject.AddComponent<VerticalLayoutGroup>();
            g.spacing = spacing;
            g.childAlignment = align;
            g.childControlWidth = g.childControlHeight = true;
            g.childForceExpandWidth = true;
            g.childForceExpandHeight = false;
            return g;
        }

        /// <summary>Lines the children up left to right at their preferred sizes.</summary>
        public static HorizontalLayoutGroup HList(RectTransform parent, float spacing, TextAnchor align)
        {
            var g = parent.gameObject.AddComponent<HorizontalLayoutGroup>();
            g.spacing = spacing;
            g.childAlignment = align;
            g.childControlWidth = g.childControlHeight = true;
            g.childForceExpandWidth = g.childForceExpandHeight = false;
            return g;
        }

        public static TMP_InputField Input(Transform parent, string text, float width, float height)
        {
            var rt = Rect(parent, "Input");
            rt.sizeDelta = new Vector2(width, height);
            var le = rt.gameObject.AddComponent<LayoutElement>();
            le.preferredWidth = width;
            le.preferredHeight = height;
            var bg = rt.gameObject.AddComponent<Image>();
            bg.sprite = UiSprites.RoundedSmall;
            bg.color = CS.OffWhite;
            var t = Text(rt, "", height * 0.45f, Semi, CS.Charcoal);
            Stretch(t.rectTransform, 16, 4, 16, 4);
            var f = rt.gameObject.AddComponent<TMP_InputField>();
            f.targetGraphic = bg;
            f.textComponent = t;
            f.text = text;
            return f;
        }

        /// <summary>A 0..1 slider: track, fill and handle.</summary>
        public static Slider Slider(Transform parent, float value, UnityAction<float> onChanged, float width)
        {
            var rt = Rect(parent, "Slider");
            rt.sizeDelta = new Vector2(width, 32f);
            var le = rt.gameObject.AddComponent<LayoutElement>();
            le.preferredWidth = width;
            le.preferredHeight = 32f;
            Stretch(Img(rt, UiSprites.RoundedSmall, new Color(0, 0, 0, 0.18f), "Track").rectTransform, 0, 10, 0, 10);
            var fill = Img(rt, UiSprites.RoundedSmall, CS.Go, "Fill");
            Stretch(fill.rectTransform, 0, 10, 0, 10);
            var handle = Img(rt, UiSprites.Circle, CS.Charcoal, "Handle");
            handle.rectTransform.sizeDelta = new Vector2(28f, 28f);
            handle.raycastTarget = true;
            var s = rt.gameObject.AddComponent<Slider>();
            s.fillRect = fill.rectTransform;
            s.handleRect = handle.rectTransform;
            s.targetGraphic = handle;
            s.minValue = 0f;
            s.maxValue = 1f;
            s.value = value;
            s.onValueChanged.AddListener(onChanged);
            return s;
        }

        /// <summary>
        /// Where an edge arrow for an off-screen point goes: on the ray from the screen centre
        /// toward the point, where it meets the screen inset by the margin (pixels). A point behind
        /// the camera (already mirrored by the caller) always lands on the edge. The angle turns an
        /// up-pointing arrow toward the point.
        /// </summary>
        public static Vector2 EdgeArrow(Vector2 screenPoint, bool behind, Vector2 marginPx, out float angleDeg)
        {
            var centre = new Vector2(Screen.width, Screen.height) * 0.5f;
            Vector2 d = screenPoint - centre;
            if (d.sqrMagnitude < 0.01f) d = new Vector2(0f, -1f);        // dead behind: point down, the way to turn round
            angleDeg = Mathf.Atan2(d.y, d.x) * Mathf.Rad2Deg - 90f;
            float hx = centre.x - marginPx.x, hy = centre.y - marginPx.y;
            float t = Mathf.Min(Mathf.Abs(d.x) > 0.001f ? hx / Mathf.Abs(d.x) : float.MaxValue,
                                Mathf.Abs(d.y) > 0.001f ? hy / Mathf.Abs(d.y) : float.MaxValue);
            if (!behind) t = Mathf.Min(t, 1f);
            return centre + d * t;
        }
    }
}
