/*
 * Show creates one overlay canvas on first use, with this component on it. Each call then adds a
 * text tag, recorded with its world spot and the time it was made. Every frame LateUpdate projects
 * each tag to the screen, lifts it, fades it, and destroys it after Life seconds.
 */
using System.Collections.Generic;
using TMPro;
using UnityEngine;

namespace PelmeTec
{
    /// <summary>Floating damage tags: "-$1,200  TRAFFIC LIGHT" rises from the spot of the damage
    /// and fades. Each client draws its own on an overlay canvas, "DamagePopupCanvas".</summary>
    public class DamagePopup : MonoBehaviour
    {
        const float Life = 1.8f;
        /// <summary>
        /// If the canvas is destroyed, for example by a scene load, this reads as false and the
        /// next Show builds a new one.
        /// </summary>
        static DamagePopup instance;
        readonly List<(TextMeshProUGUI text, Vector3 at, float born)> tags = new List<(TextMeshProUGUI, Vector3, float)>();

        /// <summary>
        /// Kinds billed by the hit cost 0 here, so their tag shows only the label and no price.
        /// </summary>
        public static void Show(Vector3 at, DamageKind kind) =>
            Show(at, DamageCatalog.Label(kind).ToUpperInvariant(), DamageCatalog.Cost(kind));

        public static void Show(Vector3 at, string label, int cost)
        {
            if (!instance)
            {
                var canvas = new GameObject("DamagePopupCanvas").AddComponent<Canvas>();
                canvas.renderMode = RenderMode.ScreenSpaceOverlay;
                canvas.sortingOrder = 40;
                instance = canvas.gameObject.AddComponent<DamagePopup>();
            }
            var t = new GameObject("Tag").AddComponent<TextMeshProUGUI>();
            t.transform.SetParent(instance.transform, false);
            t.rectTransform.sizeDelta = new Vector2(640f, 60f);
            t.font = UI.Heavy;
            t.fontSize = 30f;
            t.color = new Color(1f, 0.42f, 0.3f);
            t.alignment = TextAlignmentOptions.Center;
            t.raycastTarget = false;
            // N0 groups thousands with the current culture's separator, so 1200 gives "-$1,200".
            t.text = cost > 0 ? $"-${cost:N0}  {label}" : label;
            instance.tags.Add((t, at, Time.time));
            // Places the new tag at once, so it doesn't show at its default spot for a frame.
            instance.LateUpdate();
        }

        void LateUpdate()
        {
            var cam = Camera.main;
            // Walks backwards so that RemoveAt doesn't skip the next tag.
            for (int i = tags.Count - 1; i >= 0; i--)
            {
                var (t, at, born) = tags[i];
                float age = Time.time - born;
                if (!t || age > Life)
                {
                    if (t) Destroy(t.gameObject);
                    tags.RemoveAt(i);
                    continue;
                }
                // Rising off the spot, fading over the last part of its life.
                Vector3 s = cam ? cam.WorldToScreenPoint(at + Vector3.up * age * 0.8f) : Vector3.back;
                // A z of 0 or less means the point is behind the camera, so the tag is hidden.
                // With no camera, Vector3.back has a z of -1 and hides every tag.
                if (t.gameObject.activeSelf != s.z > 0f) t.gameObject.SetActive(s.z > 0f);
                t.rectTransform.position = new Vector3(s.x, s.y, 0f);
                // Alpha stays at 1 until 60% of Life (1.08 s), then falls linearly to 0 at 1.8 s.
                // At 1.44 s it is 0.5.
                t.alpha = 1f - Mathf.Clamp01((age - Life * 0.6f) / (Life * 0.4f));
            }
        }
    }
}
