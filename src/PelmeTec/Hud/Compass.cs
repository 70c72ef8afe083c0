/*
 * Builds and drives the compass HUD. Build creates the tape panel, eight point labels, a pin and a
 * name label under a root, and LateUpdate places them each frame from the active camera's yaw.
 * SetTarget only stores a position and a name; LateUpdate turns them into the pin's offset and a
 * name-and-distance label.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace PelmeTec
{
    /// <summary>
    /// The compass tape at the top right: the points of the compass slide by as the camera turns,
    /// and a pin marks where the current target lies, named underneath with its distance.
    /// </summary>
    public class Compass : MonoBehaviour
    {
        /// <summary>
        /// The x offset is DeltaAngle / 90 * Half. For example, at yaw 30 N sits at -63 px and E at
        /// 127 px.
        /// </summary>
        const float Half = 190f;                 // half the tape's width: 90 degrees either side
        /// <summary>
        /// Each point's bearing is its index times 45: N 0, E 90, S 180, W 270.
        /// </summary>
        static readonly string[] Points = { "N", "NE", "E", "SE", "S", "SW", "W", "NW" };

        readonly TextMeshProUGUI[] points = new TextMeshProUGUI[Points.Length];
        Image pin;
        TextMeshProUGUI label;
        Vector3? target;
        string targetName;
        (string name, int metres)? labelKey;

        public static Compass Build(RectTransform root)
        {
            var rt = UI.Rect(root, "Compass");
            UI.Place(rt, new Vector2(1f, 1f), new Vector2(-26f, -22f), new Vector2(Half * 2f + 20f, 56f));
            var c = rt.gameObject.AddComponent<Compass>();
            UI.Stretch(UI.Panel(rt, new Color(0.13f, 0.15f, 0.19f, 0.9f), true).rectTransform);
            for (int i = 0; i < Points.Length; i++)
            {
                // Even indices (N, E, S, W) get the larger font, and only N is yellow.
                c.points[i] = UI.Text(rt, Points[i], i % 2 == 0 ? 30 : 20, UI.Bold, i == 0 ? CS.SafetyYellow : Color.white, TextAlignmentOptions.Center);
                UI.Place(c.points[i].rectTransform, new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(60f, 50f));
            }
            c.pin = UI.Img(rt, Icons.Get("pin"), CS.SafetyOrange, "Pin");
            UI.Place(c.pin.rectTransform, new Vector2(0.5f, 0f), Vector2.zero, new Vector2(34f, 34f), new Vector2(0.5f, 0.5f));
            c.label = UI.Text(rt, "", 22, UI.Bold, Color.white, TextAlignmentOptions.TopRight, "Label");
            UI.Place(c.label.rectTransform, new Vector2(1f, 0f), new Vector2(0f, -8f), new Vector2(600f, 30f), new Vector2(1f, 1f));
            c.label.outlineWidth = 0.25f;
            c.label.outlineColor = new Color32(0, 0, 0, 220);
            return c;
        }

        /// <summary>Where the pin points, or nothing.</summary>
        public void SetTarget(Vector3? at, string name)
        {
            target = at;
            targetName = name;
        }

        void LateUpdate()
        {
            var cam = PlayerCameraRig.Current ? PlayerCameraRig.Current.Cam : Camera.main;
            if (!cam) return;
            Vector3 from = cam.transform.position;
            float yaw = cam.transform.eulerAngles.y;
            for (int i = 0; i < points.Length; i++)
            {
                float d = Mathf.DeltaAngle(yaw, i * 45f);
                // Points are hidden past 85 degrees, just short of the tape ends at 90.
                bool on = Mathf.Abs(d) < 85f;
                if (points[i].gameObject.activeSelf != on) points[i].gameObject.SetActive(on);
                points[i].rectTransform.anchoredPosition = new Vector2(d / 90f * Half, 0f);
            }

            bool has = target.HasValue;
            if (pin.gameObject.activeSelf != has) pin.gameObject.SetActive(has);
            if (label.gameObject.activeSelf != has) label.gameObject.SetActive(has);
            if (!has) { labelKey = null; return; }
            Vector3 to = target.Value - from;
            // Atan2(x, z) gives 0 along +z and 90 along +x, the same convention as the camera's
            // yaw, so their DeltaAngle is the pin's offset.
            float bearing = Mathf.Atan2(to.x, to.z) * Mathf.Rad2Deg;
            // Past the tape's ends the pin waits at the nearer end.
            pin.rectTransform.anchoredPosition = new Vector2(Mathf.Clamp(Mathf.DeltaAngle(yaw, bearing) / 90f * Half, -Half, Half), 0f);
            to.y = 0f;
            // Distance is measured flat and rounded, so 12.4 m shows as 12.
            var key = (targetName, Mathf.RoundToInt(to.magnitude));
            // The label text is rebuilt only when the name or the rounded metres change. Clearing
            // labelKey while there is no target forces a rebuild when a target returns.
            if (labelKey != key)
            {
                labelKey = key;
                label.text = targetName + "  •  " + key.Item2 + " m";
            }
        }
    }
}
