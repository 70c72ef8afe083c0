/*
 * Builds a small world-space canvas above a parent transform, with a dim background ring and a
 * colored radial fill drawn over it. Create wires up all the components and leaves the ring fully
 * transparent. The owner must call Set every frame, because both the fill amount and the fade step
 * only change inside Set. LateUpdate turns the ring toward the player camera, or toward the main
 * camera if there is no player camera.
 */
using UnityEngine;
using UnityEngine.UI;

namespace PelmeTec
{
    /// <summary>Small world-space radial progress ring.</summary>
    public class ProgressRing : MonoBehaviour
    {
        Image fill, back;
        CanvasGroup group;
        /// <summary>
        /// Current faded opacity, kept apart from the group so that each Set call steps it toward a
        /// target and then copies it across.
        /// </summary>
        float alpha;

        public static ProgressRing Create(Transform parent, Color color)
        {
            var go = new GameObject("ProgressRing", typeof(RectTransform));
            go.transform.SetParent(parent, false);
            go.transform.localPosition = Vector3.up * 1.5f;
            var canvas = go.AddComponent<Canvas>();
            canvas.renderMode = RenderMode.WorldSpace;
            canvas.sortingOrder = 50;
            var rt = (RectTransform)go.transform;
            rt.sizeDelta = new Vector2(100, 100);
            // A 100-unit rect scaled by 0.009 comes out about 0.9 world units wide.
            rt.localScale = Vector3.one * 0.009f;
            var ring = go.AddComponent<ProgressRing>();
            ring.group = go.AddComponent<CanvasGroup>();
            // The back ring is created first so the fill, added after it, draws on top.
            ring.back = UI.Img(rt, UiSprites.Ring, new Color(0, 0, 0, 0.45f), "Image");
            UI.Stretch(ring.back.rectTransform, 0f, 0f, 0f, 0f);
            ring.fill = UI.Img(rt, UiSprites.Ring, color, "Image");
            UI.Stretch(ring.fill.rectTransform, 0f, 0f, 0f, 0f);
            ring.fill.type = Image.Type.Filled;
            ring.fill.fillMethod = Image.FillMethod.Radial360;
            ring.fill.fillOrigin = (int)Image.Origin360.Top;
            ring.fill.fillClockwise = true;
            ring.group.alpha = 0;
            return ring;
        }

        public void Set(bool visible, float progress)
        {
            fill.fillAmount = progress;
            float target = visible ? 1f : 0f;
            if (visible && PlayerCameraRig.Current)
            {
                float d = Vector3.Distance(PlayerCameraRig.Current.transform.position, transform.position);
                // Full opacity within 12 units, fading to none at 22 and beyond; at a distance of
                // 17 the target is 0.5.
                target = Mathf.InverseLerp(22f, 12f, d);
            }
            // At 4 per second, a full fade in or out takes 0.25 s.
            alpha = Mathf.MoveTowards(alpha, target, Time.deltaTime * 4f);
            group.alpha = alpha;
        }

        void LateUpdate()
        {
            var cam = PlayerCameraRig.Current ? PlayerCameraRig.Current.transform : (Camera.main ? Camera.main.transform : null);
            // Facing away from the camera points the canvas front at it, so the ring reads
            // correctly.
            if (cam) transform.rotation = Quaternion.LookRotation(transform.position - cam.position);
        }
    }
}
