using TMPro;
using UnityEngine;

namespace PelmeTec
{
    /// <summary>
    /// The crew code in the corner for as long as the session has one, so the host can read it out.
    /// Lives on its own canvas under the session object, which outlasts scene loads.
    /// </summary>
    public class CrewCodeBadge : MonoBehaviour
    {
        GameObject badge;
        TextMeshProUGUI text;
        string shown;

        public static void Create(Transform parent)
        {
            if (parent.GetComponentInChildren<CrewCodeBadge>(true)) return;     // one per session
            var canvas = UI.Canvas("CrewCodeBadge", 21);
            canvas.transform.SetParent(parent, false);
            var b = canvas.gameObject.AddComponent<CrewCodeBadge>();
            var rt = UI.Rect(canvas.transform, "Badge");
            UI.Place(rt, new Vector2(1f, 0f), new Vector2(-26f, 300f), new Vector2(300f, 48f));
            UI.Stretch(UI.Panel(rt, new Color(0.13f, 0.15f, 0.19f, 0.88f), true).rectTransform);
            b.text = UI.Text(rt, "", 24, UI.Bold, Color.white, TextAlignmentOptions.Center);
            UI.Stretch(b.text.rectTransform, 10, 0, 10, 0);
            b.badge = rt.gameObject;
        }

        void Update()
        {
            string code = NetSession.JoinCode;
            bool on = !string.IsNullOrEmpty(code);
            if (badge.activeSelf != on) badge.SetActive(on);
            if (on && code != shown) text.text = "CREW CODE  <color=#ffcc29>" + (shown = code) + "</color>";
        }
    }
}
