/*
 * Marks dropped tools on the HUD so players can find them again. Each late frame it scans every
 * Tool object and remembers any that is held. For each remembered tool that lies at least Near
 * metres from the local player, it places a pooled Image. The image is a wrench over the tool when
 * it is on screen, or an edge arrow from UI.EdgeArrow when it is off screen or behind the camera.
 * Build must run first to set root and Instance.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace PelmeTec
{
    /// <summary>
    /// Lost tools: a tool that has been in someone's hands and now lies more than a few steps from
    /// you gets a marker, over it while it's on screen, an edge arrow pointing the way when not.
    /// </summary>
    public class ToolMarkers : MonoBehaviour
    {
        public static ToolMarkers Instance { get; private set; }

        const float Near = 12f;                  // closer than this you can see it yourself

        RectTransform root;
        readonly List<Image> markers = new List<Image>();
        /// <summary>
        /// Entries are added but never removed here, so a tool stays marked after every later drop.
        /// </summary>
        readonly HashSet<Tool> handled = new HashSet<Tool>();

        /// <summary>Markers on screen now.</summary>
        public int Visible { get; private set; }

        public static ToolMarkers Build(RectTransform root)
        {
            var rt = UI.Rect(root, "ToolMarkers");
            UI.Stretch(rt);
            var m = Instance = rt.gameObject.AddComponent<ToolMarkers>();
            m.root = root;
            return m;
        }

        void OnDestroy()
        {
            if (Instance == this) Instance = null;
        }

        void LateUpdate()
        {
            var cam = PlayerCameraRig.Current ? PlayerCameraRig.Current.Cam : null;
            var local = NetworkPlayer.Local;
            int n = 0;
            if (cam && local)
            {
                float scale = UI.CanvasScale(root);
                // The margin is divided by scale, the same factor that multiplies p when it is
                // placed, so the margin and marker positions agree.
                Vector2 margin = new Vector2(40f, 40f) / scale;
                foreach (var tool in FindObjectsByType<Tool>(FindObjectsSortMode.None))
                {
                    if (tool.GetComponent<Grabbable>().IsHeld) { handled.Add(tool); continue; }
                    if (!handled.Contains(tool) || Vector3.Distance(local.transform.position, tool.transform.position) < Near) continue;
                    Vector3 sp = cam.WorldToScreenPoint(tool.transform.position + Vector3.up * 1.2f);
                    bool behind = sp.z < 0f;
                    // A point behind the camera is mirrored through the screen centre so the arrow
                    // points the right way: (100, 50) on 1920×1080 becomes (1820, 1030).
                    Vector2 p = behind ? new Vector2(Screen.width - sp.x, Screen.height - sp.y) : new Vector2(sp.x, sp.y);
                    bool off = behind || p.x < margin.x || p.x > Screen.width - margin.x || p.y < margin.y || p.y > Screen.height - margin.y;
                    float angle = 0f;
                    if (off) p = UI.EdgeArrow(p, behind, margin, out angle);
                    var m = Marker(n++);
                    m.sprite = Icons.Get(off ? "arrow" : "wrench");
                    m.rectTransform.anchoredPosition = p * scale;
                    m.rectTransform.localRotation = Quaternion.Euler(0f, 0f, angle);
                }
            }
            // Leftover markers are hidden, not destroyed. With no camera or local player, n stays
            // 0 and all of them hide.
            for (int i = n; i < markers.Count; i++)
                if (markers[i].gameObject.activeSelf) markers[i].gameObject.SetActive(false);
            Visible = n;
        }

        Image Marker(int i)
        {
            // Indices arrive in order 0, 1, 2…, so the pool grows by one at a time.
            if (i == markers.Count)
            {
                var m = UI.Img(transform, null, CS.SafetyOrange, "Marker");
                // Bottom-left anchors make anchoredPosition measure from the canvas corner, like
                // screen coordinates.
                m.rectTransform.anchorMin = m.rectTransform.anchorMax = Vector2.zero;
                m.rectTransform.sizeDelta = new Vector2(44f, 44f);
                markers.Add(m);
            }
            if (!markers[i].gameObject.activeSelf) markers[i].gameObject.SetActive(true);
            return markers[i];
        }
    }
}
