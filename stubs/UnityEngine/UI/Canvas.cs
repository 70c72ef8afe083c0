// Stand-in for Unity's UGUI canvas types (Canvas, CanvasGroup, CanvasScaler, GraphicRaycaster), written here from the game's callers; not the maker's code.
using System;
using UnityEngine.EventSystems;

namespace UnityEngine
{
    /// <summary>Where a canvas is drawn.</summary>
    public enum RenderMode { ScreenSpaceOverlay, ScreenSpaceCamera, WorldSpace }

    /// <summary>Where text or children sit in their rectangle.</summary>
    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }

    /// <summary>The root of a UI: screen-space ones cover the screen (see RectTransform), world-space ones sit in the scene.</summary>
    [RequireComponent(typeof(RectTransform))]
    public sealed class Canvas : Behaviour
    {
        public RenderMode renderMode { get; set; }
        public int sortingOrder { get; set; }

        /// <summary>No canvas above this one.</summary>
        public bool isRootCanvas => transform.parent == null || transform.parent.GetComponentInParent<Canvas>(true) == null;

        /// <summary>Screen pixels per canvas unit: the CanvasScaler's when it has an enabled one, else 1.</summary>
        public float scaleFactor
        {
            get
            {
                var scaler = GetComponent<UI.CanvasScaler>();
                return scaler != null && scaler.enabled ? scaler.Factor() : 1f;
            }
        }
    }

    /// <summary>Fades and locks a UI subtree: alpha multiplies its graphics; interactable and blocksRaycasts gate its controls.</summary>
    public sealed class CanvasGroup : Behaviour
    {
        public float alpha { get; set; } = 1f;
        public bool interactable { get; set; } = true;
        public bool blocksRaycasts { get; set; } = true;
    }
}

namespace UnityEngine.UI
{
    /// <summary>Sets its canvas's scale factor from the screen size.</summary>
    [RequireComponent(typeof(Canvas))]
    public sealed class CanvasScaler : UIBehaviour
    {
        public enum ScaleMode { ConstantPixelSize, ScaleWithScreenSize, ConstantPhysicalSize }

        public ScaleMode uiScaleMode { get; set; }
        public Vector2 referenceResolution { get; set; } = new Vector2(800f, 600f);
        public float matchWidthOrHeight { get; set; }

        // Unity's rule for ScaleWithScreenSize: the width and height ratios blend in log space; other modes keep 1.
        internal float Factor()
        {
            if (uiScaleMode != ScaleMode.ScaleWithScreenSize) return 1f;
            float w = Screen.width / referenceResolution.x, h = Screen.height / referenceResolution.y;
            double log = (1 - matchWidthOrHeight) * Math.Log(w, 2) + matchWidthOrHeight * Math.Log(h, 2);
            return (float)Math.Pow(2, log);
        }
    }

    /// <summary>Lets pointer clicks reach the canvas's graphics.</summary>
    [RequireComponent(typeof(Canvas))]
    public class GraphicRaycaster : UIBehaviour
    {
    }
}
