// Stand-in for Unity's UnityEngine.CoreModule (ColorUtility), written here from the game's callers; not the maker's code.
namespace UnityEngine
{
    /// <summary>Colour to HTML hex text (for rich-text colour tags).</summary>
    public static class ColorUtility
    {
        /// <summary>"RRGGBB" in upper-case hex, channels rounded as Color32 rounds them.</summary>
        public static string ToHtmlStringRGB(Color color)
        {
            Color32 c = color;
            return c.r.ToString("X2") + c.g.ToString("X2") + c.b.ToString("X2");
        }
    }
}
