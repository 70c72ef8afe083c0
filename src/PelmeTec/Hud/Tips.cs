using TMPro;
using UnityEngine;

namespace PelmeTec
{
    /// <summary>
    /// First-time tips: a card at the right edge the first time each situation comes up this run
    /// (the yard, carrying, driving, a live job, out cold), with the player's own keys in it.
    /// Off with the TIPS setting.
    /// </summary>
    public class Tips : MonoBehaviour
    {
        const float ShowFor = 8f, Settle = 2f;

        RectTransform card;
        TextMeshProUGUI text;
        readonly bool[] shown = new bool[5];
        float until, seen;

        /// <summary>The tip on screen, or null.</summary>
        public string Showing { get; private set; }

        public static Tips Build(RectTransform root)
        {
            var t = root.gameObject.AddComponent<Tips>();
            t.card = UI.Rect(root, "Tip");
            UI.Place(t.card, new Vector2(1f, 0.5f), new Vector2(-26f, 80f), new Vector2(420f, 130f));
            UI.Stretch(UI.Img(t.card, UiSprites.RoundedSmall, CS.SafetyYellow, "Bg").rectTransform);
            t.text = UI.Text(t.card, "", 24, UI.Semi, CS.Charcoal, TextAlignmentOptions.MidlineLeft);
            UI.Stretch(t.text.rectTransform, 18, 10, 18, 10);
            t.text.textWrappingMode = TextWrappingModes.Normal;
            t.text.enableAutoSizing = true; t.text.fontSizeMin = 14; t.text.fontSizeMax = 24;
            t.card.gameObject.SetActive(false);
            return t;
        }

        void Update()
        {
            if (Showing != null && (Time.unscaledTime > until || !GameSettings.ShowTips)) Hide();
            var local = NetworkPlayer.Local;
            var sm = ShiftManager.Instance;
            var input = PlayerInputReader.Instance;
            if (Showing != null || !GameSettings.ShowTips || !local || !sm || !input) { seen = 0f; return; }
            int tip = local.KnockedOut ? 4
                : local.Driving.Value ? 2
                : local.Held ? 1
                : sm.State.Value == ShiftState.IncidentActive ? 3
                : sm.State.Value == ShiftState.Lobby ? 0 : -1;
            // A situation has to last a moment before it gets a tip.
            seen = tip >= 0 && !shown[tip] ? seen + Time.unscaledDeltaTime : 0f;
            if (seen < Settle) return;
            shown[tip] = true;
            string K(Act a) => input.Key(a);
            Show(tip switch
            {
                0 => $"TIP: walk the yard while the crew gathers. {K(Act.Vehicle)} by the truck gets you behind the wheel.",
                1 => $"TIP: {K(Act.Use)} throws what you carry, {K(Act.Interact)} puts it down.",
                2 => $"TIP: {K(Act.Horn)} honks to call the crew; they ride in the bed.",
                3 => "TIP: the card at the top left says what the job needs. Tick it off together.",
                _ => $"TIP: mash {K(Act.Jump)} to come to sooner, or wait for a coworker.",
            });
        }

        void Show(string tip)
        {
            Showing = text.text = tip;
            until = Time.unscaledTime + ShowFor;
            card.gameObject.SetActive(true);
        }

        void Hide()
        {
            Showing = null;
            card.gameObject.SetActive(false);
        }
    }
}
