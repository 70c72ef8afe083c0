// Stand-in for Unity's UGUI layout components (layout groups, LayoutElement, ContentSizeFitter), written here from the game's callers; not the maker's code.
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    /// <summary>Stacks its children in a row or column. The stand-in holds the settings; nothing is laid out.</summary>
    [RequireComponent(typeof(RectTransform))]
    public abstract class HorizontalOrVerticalLayoutGroup : UIBehaviour
    {
        public float spacing { get; set; }
        public TextAnchor childAlignment { get; set; }
        public bool childControlWidth { get; set; } = true;
        public bool childControlHeight { get; set; } = true;
        public bool childForceExpandWidth { get; set; } = true;
        public bool childForceExpandHeight { get; set; } = true;
    }

    /// <summary>A column of children.</summary>
    public class VerticalLayoutGroup : HorizontalOrVerticalLayoutGroup { }

    /// <summary>A row of children.</summary>
    public class HorizontalLayoutGroup : HorizontalOrVerticalLayoutGroup { }

    /// <summary>The size a layout group should give this object (-1: none asked).</summary>
    [RequireComponent(typeof(RectTransform))]
    public class LayoutElement : UIBehaviour
    {
        public float preferredWidth { get; set; } = -1f;
        public float preferredHeight { get; set; } = -1f;
    }

    /// <summary>Sizes its rect to its content. The stand-in holds the settings.</summary>
    [RequireComponent(typeof(RectTransform))]
    public class ContentSizeFitter : UIBehaviour
    {
        public enum FitMode { Unconstrained, MinSize, PreferredSize }

        public FitMode verticalFit { get; set; }
    }
}
