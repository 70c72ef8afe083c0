// Stand-in for Unity's RectTransform (UI layout rectangle), written here from the game's callers; not the maker's code.
namespace UnityEngine
{
    /// <summary>
    /// A Transform with a rectangle placed in its parent's: anchors (fractions of the parent rect), pivot,
    /// sizeDelta and anchoredPosition (the pivot's offset from the anchors). Its localPosition follows them;
    /// a localPosition set directly moves anchoredPosition instead, as in Unity. A root screen-space canvas
    /// covers the screen: its rect is the screen in canvas units, centred, scaled by the canvas's scaleFactor.
    /// </summary>
    public sealed class RectTransform : Transform
    {
        Vector2 m_AnchorMin = new Vector2(0.5f, 0.5f);
        Vector2 m_AnchorMax = new Vector2(0.5f, 0.5f);
        Vector2 m_AnchoredPosition;
        Vector2 m_SizeDelta = new Vector2(100f, 100f);
        Vector2 m_Pivot = new Vector2(0.5f, 0.5f);
        // The localPosition last placed from the anchors; another value means it was set directly.
        Vector3 m_Placed;

        public Vector2 anchorMin { get => m_AnchorMin; set { Adopt(); m_AnchorMin = value; PlaceTree(); } }
        public Vector2 anchorMax { get => m_AnchorMax; set { Adopt(); m_AnchorMax = value; PlaceTree(); } }
        public Vector2 pivot { get => m_Pivot; set { Adopt(); m_Pivot = value; PlaceTree(); } }
        public Vector2 sizeDelta { get { FitRoot(); return m_SizeDelta; } set { Adopt(); m_SizeDelta = value; PlaceTree(); } }

        public Vector2 anchoredPosition
        {
            get { Adopt(); return m_AnchoredPosition; }
            set { Adopt(); m_AnchoredPosition = value; PlaceTree(); }
        }

        // Unity's definitions: the lower-left and upper-right corners relative to the anchors.
        public Vector2 offsetMin
        {
            get => anchoredPosition - sizeDelta * m_Pivot;
            set
            {
                Vector2 d = value - offsetMin;
                Adopt();
                m_SizeDelta -= d;
                m_AnchoredPosition += d * (Vector2.one - m_Pivot);
                PlaceTree();
            }
        }

        public Vector2 offsetMax
        {
            get => anchoredPosition + sizeDelta * (Vector2.one - m_Pivot);
            set
            {
                Vector2 d = value - offsetMax;
                Adopt();
                m_SizeDelta += d;
                m_AnchoredPosition += d * m_Pivot;
                PlaceTree();
            }
        }

        /// <summary>The rectangle in local space (relative to the pivot): the anchored span of the parent's rect plus sizeDelta.</summary>
        public Rect rect
        {
            get
            {
                FitRoot();
                Vector2 size = ParentRect().size * (m_AnchorMax - m_AnchorMin) + m_SizeDelta;
                return new Rect(-m_Pivot.x * size.x, -m_Pivot.y * size.y, size.x, size.y);
            }
        }

        /// <summary>Bottom-left, top-left, top-right, bottom-right in world space (screen pixels under a screen-space canvas).</summary>
        public void GetWorldCorners(Vector3[] fourCornersArray)
        {
            // Bring the chain up to date from the root down, as Unity's layout would have.
            var chain = new System.Collections.Generic.List<RectTransform>();
            for (Transform t = this; t != null; t = t.parent)
                if (t is RectTransform rt) chain.Insert(0, rt);
            foreach (var rt in chain)
            {
                rt.Adopt();
                rt.Place();
            }
            Rect r = rect;
            fourCornersArray[0] = TransformPoint(new Vector3(r.xMin, r.yMin, 0f));
            fourCornersArray[1] = TransformPoint(new Vector3(r.xMin, r.yMax, 0f));
            fourCornersArray[2] = TransformPoint(new Vector3(r.xMax, r.yMax, 0f));
            fourCornersArray[3] = TransformPoint(new Vector3(r.xMax, r.yMin, 0f));
        }

        Rect ParentRect() => parent is RectTransform p ? p.rect : new Rect(0f, 0f, 0f, 0f);

        // Where the anchors put the pivot before anchoredPosition is added, in the parent's local space.
        Vector2 AnchorReference()
        {
            Rect p = ParentRect();
            Vector2 lo = new Vector2(p.xMin + p.width * m_AnchorMin.x, p.yMin + p.height * m_AnchorMin.y);
            Vector2 hi = new Vector2(p.xMin + p.width * m_AnchorMax.x, p.yMin + p.height * m_AnchorMax.y);
            return lo + (hi - lo) * m_Pivot;
        }

        // A localPosition set directly (or kept by SetParent with worldPositionStays) moves anchoredPosition.
        void Adopt()
        {
            if (localPosition == m_Placed) return;
            Vector3 p = localPosition;
            m_AnchoredPosition = new Vector2(p.x, p.y) - AnchorReference();
            m_Placed = p;
        }

        void Place()
        {
            if (FitRoot()) return;
            Vector2 a = AnchorReference() + m_AnchoredPosition;
            localPosition = m_Placed = new Vector3(a.x, a.y, localPosition.z);
        }

        // After a change the rect's children move with it.
        void PlaceTree()
        {
            Place();
            foreach (var c in children)
                if (c is RectTransform rt)
                {
                    rt.Adopt();
                    rt.PlaceTree();
                }
        }

        // A root screen-space canvas spans the screen: centred on it, scaled by the canvas's scale factor.
        bool FitRoot()
        {
            if (parent != null || !gameObject) return false;
            var canvas = gameObject.GetComponent<Canvas>();
            if (canvas == null || canvas.renderMode == RenderMode.WorldSpace) return false;
            float s = canvas.scaleFactor;
            m_AnchorMin = m_AnchorMax = Vector2.zero;
            m_Pivot = new Vector2(0.5f, 0.5f);
            m_SizeDelta = new Vector2(Screen.width / s, Screen.height / s);
            m_AnchoredPosition = new Vector2(Screen.width / 2f, Screen.height / 2f);
            localPosition = m_Placed = new Vector3(Screen.width / 2f, Screen.height / 2f, 0f);
            localScale = new Vector3(s, s, s);
            return true;
        }
    }
}
