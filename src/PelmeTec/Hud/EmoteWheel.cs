using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace PelmeTec
{
    /// <summary>
    /// Hold the emote key: a wheel of emotes opens mid-screen and the camera stops turning; push the
    /// mouse or the right stick toward one and let go to play it. Let go in the middle to cancel.
    /// </summary>
    public class EmoteWheel : MonoBehaviour
    {
        public static EmoteWheel Instance { get; private set; }
        /// <summary>The wheel is up; the camera ignores look input meanwhile.</summary>
        public static bool Open { get; private set; }

        /// <summary>
        /// Radius is how far each chip sits from the centre, in UI units. An aim shorter than
        /// DeadZone picks nothing. Reach caps the summed mouse or stick movement, so turning to
        /// another emote never means first undoing a long push.
        /// </summary>
        const float Radius = 160f, DeadZone = 14f, Reach = 60f;

        RectTransform wheel;
        Image[] slices;
        TextMeshProUGUI centre;
        Vector2 aim;
        int picked = -1;
        bool testing;

        public static EmoteWheel Build(RectTransform root)
        {
            var rt = UI.Rect(root, "EmoteWheel");
            // The square is the chip ring plus margin: 160 * 2 + 140 = 460, so the 132-wide chips
            // at Radius stay inside it.
            UI.Place(rt, new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(Radius * 2f + 140f, Radius * 2f + 140f));
            var w = Instance = rt.gameObject.AddComponent<EmoteWheel>();
            w.wheel = rt;
            UI.Stretch(UI.Img(rt, UiSprites.Circle, new Color(0.1f, 0.12f, 0.15f, 0.75f), "Bg").rectTransform);
            w.slices = new Image[Emotes.Count];
            for (int i = 0; i < Emotes.Count; i++)
            {
                var chip = w.slices[i] = UI.Img(rt, UiSprites.RoundedSmall, new Color(1, 1, 1, 0.12f), "Emote" + i);
                UI.Place(chip.rectTransform, new Vector2(0.5f, 0.5f), Direction(i) * Radius, new Vector2(132f, 50f));
                var t = UI.Text(chip.transform, Emotes.Names[i], 22, UI.Bold, Color.white, TextAlignmentOptions.Center);
                UI.Stretch(t.rectTransform, 6, 0, 6, 0);
                t.enableAutoSizing = true; t.fontSizeMin = 12; t.fontSizeMax = 22;
            }
            w.centre = UI.Text(rt, "", 26, UI.Heavy, CS.SafetyYellow, TextAlignmentOptions.Center);
            UI.Place(w.centre.rectTransform, new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(200f, 60f));
            // Starts hidden. Show turns it on.
            rt.gameObject.SetActive(false);
            return w;
        }

        // Emote 0 at the top, the rest clockwise.
        static Vector2 Direction(int i)
        {
            // Angle counted clockwise from straight up. With 8 emotes, i = 2 gives 0 degrees,
            // which points right.
            float a = (90f - i * 360f / Emotes.Count) * Mathf.Deg2Rad;
            return new Vector2(Mathf.Cos(a), Mathf.Sin(a));
        }

        /// <summary>Every frame from the HUD; allowed is false while driving, out cold, paused or in the debrief.</summary>
        public void Tick(bool allowed)
        {
            // While the test desk holds the wheel open, key input is ignored, so the pick stays
            // put until TestRelease.
            if (testing) return;
            var input = PlayerInputReader.Instance;
            // With no input reader, held is false, so an open wheel is closed.
            bool held = allowed && input && input.EmoteHeld;
            if (held && !Open) Show(-1);
            else if (!held && Open)
            {
                // If the key is let go while still allowed, the picked emote plays. Losing
                // permission while holding, for example by starting to drive or going down, closes
                // the wheel with nothing played.
                if (allowed) Fire();
                else Hide();
            }
            if (!Open) return;
            // Aim is the look movement summed since the wheel opened, so it measures the push, not
            // the pointer position. Show zeroes it.
            aim += input.Look;
            if (aim.magnitude > Reach) aim = aim.normalized * Reach;
            if (aim.magnitude > DeadZone)
            {
                // Turns the aim into degrees clockwise from the top, the same way Direction lays
                // out the chips. For example, with 8 emotes, an aim straight right gives 90, and
                // 90 / 45 rounds to 2, so emote 2 is picked.
                float a = 90f - Mathf.Atan2(aim.y, aim.x) * Mathf.Rad2Deg;
                // Rounding takes the nearest chip. The % folds a round-up past the last chip back
                // to 0: with 8 emotes, 350 / 45 = 7.78 rounds to 8, which becomes 0.
                Pick(Mathf.RoundToInt(Mathf.Repeat(a, 360f) / (360f / Emotes.Count)) % Emotes.Count);
            }
            else Pick(-1);
        }

        /// <summary>Opens the wheel with an emote picked, as if held and aimed (test desk).</summary>
        public void TestOpen(int id)
        {
            testing = true;
            Show(id);
        }

        /// <summary>Lets go of a TestOpen wheel: the picked emote plays.</summary>
        public void TestRelease()
        {
            testing = false;
            Fire();
        }

        void Show(int id)
        {
            Open = true;
            aim = Vector2.zero;
            wheel.gameObject.SetActive(true);
            Pick(id);
        }

        void Pick(int id)
        {
            picked = id;
            for (int i = 0; i < slices.Length; i++)
                slices[i].color = i == id ? CS.SafetyYellow : new Color(1, 1, 1, 0.12f);
            // The centre label is blank when nothing is picked.
            centre.text = id >= 0 ? Emotes.Names[id] : "";
        }

        void Fire()
        {
            // With no pick, or no local player, letting go only closes the wheel.
            if (picked >= 0 && NetworkPlayer.Local) NetworkPlayer.Local.TriggerEmote(picked);
            Hide();
        }

        void Hide()
        {
            Open = false;
            picked = -1;
            wheel.gameObject.SetActive(false);
        }

        void OnDestroy()
        {
            // Open is static, so it is cleared only by the live instance. Otherwise the camera
            // could stay frozen after the wheel is gone.
            if (Instance == this) { Instance = null; Open = false; }
        }
    }
}
