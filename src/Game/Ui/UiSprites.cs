using UnityEngine;

namespace PelmeTec
{
    /// <summary>
    /// The plain shapes every screen is built from, drawn once into textures at first use:
    /// white square, rounded rects, disc, ring, hollow frame and a paper sheet.
    /// </summary>
    public static class UiSprites
    {
        static Sprite white, rounded, roundedSmall, circle, ring, frame, edge;

        public static Sprite White => white ? white : white = Make("UI_White", 4, p => -1f);
        public static Sprite Rounded => rounded ? rounded : rounded = Make("UI_Rounded", 64, p => Box(p, 32f, 32f, 18f));
        public static Sprite RoundedSmall => roundedSmall ? roundedSmall : roundedSmall = Make("UI_RoundedSmall", 32, p => Box(p, 16f, 16f, 8f));
        public static Sprite Circle => circle ? circle : circle = Make("UI_Circle", 128, p => p.magnitude - 63f);
        public static Sprite Ring => ring ? ring : ring = Make("UI_Ring", 128, p => Mathf.Abs(p.magnitude - 55f) - 8f);
        public static Sprite Frame => frame ? frame : frame = Make("UI_Frame", 64, p => Mathf.Abs(Box(p, 32f, 32f, 10f) + 5f) - 5f);
        // Paper: a square sheet whose edge wanders by a pixel, like a cut sheet.
        public static Sprite Edge => edge ? edge : edge = Make("UI_Edge", 64,
            p => Mathf.Max(Mathf.Abs(p.x), Mathf.Abs(p.y)) - 31f + Mathf.Sin(p.x * 1.7f + p.y * 2.3f) * 0.8f);

        // Signed distance to a rounded box of half size (hx, hy) and corner radius r, about the centre.
        static float Box(Vector2 p, float hx, float hy, float r)
        {
            Vector2 d = new Vector2(Mathf.Abs(p.x) - hx + r, Mathf.Abs(p.y) - hy + r);
            return new Vector2(Mathf.Max(d.x, 0), Mathf.Max(d.y, 0)).magnitude + Mathf.Min(Mathf.Max(d.x, d.y), 0) - r;
        }

        // White pixels, alpha from the signed distance (pixels, negative inside) for a soft one-pixel edge.
        static Sprite Make(string name, int size, System.Func<Vector2, float> sdf)
        {
            var px = new Color[size * size];
            for (int y = 0; y < size; y++)
                for (int x = 0; x < size; x++)
                {
                    var p = new Vector2(x + 0.5f - size * 0.5f, y + 0.5f - size * 0.5f);
                    px[y * size + x] = new Color(1f, 1f, 1f, Mathf.Clamp01(0.5f - sdf(p)));
                }
            var tex = new Texture2D(size, size, TextureFormat.RGBA32, false) { name = name };
            tex.wrapMode = TextureWrapMode.Clamp;
            tex.filterMode = FilterMode.Bilinear;
            tex.SetPixels(px);
            tex.Apply();
            return Sprite.Create(tex, new Rect(0, 0, size, size), Vector2.one * 0.5f, 100f);
        }
    }
}
