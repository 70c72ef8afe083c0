/*
 * Builds the options overlay once, hidden, and shows it on demand. Build lays out a tab bar and
 * one page per entry of Tabs, and BuildPages fills the pages with rows. Each row adds to refresh a
 * closure that rewrites its text from the current setting. Open shows one page, lights its tab and
 * runs every closure; a click on a row changes its setting and runs them all again. Close hides
 * it, stamps ClosedFrame and calls the owner's callback.
 */
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;

namespace PelmeTec
{
    /// <summary>
    /// OPTIONS, over the title screen or the pause menu: one page per tab, every value read from and
    /// written to GameSettings, Sfx, VoiceSettings or the input reader, so all of it is kept in
    /// PlayerPrefs. Esc, the pad's B or BACK closes it.
    /// </summary>
    public class SettingsPanel : MonoBehaviour
    {
        /// <summary>
        /// Tab order is page order: tab button i, pages[i] and the pages[n] used in BuildPages
        /// share this index, so reordering here means reordering BuildPages too.
        /// </summary>
        static readonly string[] Tabs = { "GAME", "DISPLAY", "GRAPHICS", "AUDIO", "VOICE", "CONTROLS", "KEYS" };

        Action onClose;
        readonly List<ButtonHighlight> tabButtons = new List<ButtonHighlight>();
        readonly List<RectTransform> pages = new List<RectTransform>();
        /// <summary>
        /// One closure per shown value; Refresh runs them in the order the rows were built.
        /// </summary>
        readonly List<Action> refresh = new List<Action>();
        int tab;
        /// <summary>
        /// Only one row listens at a time, because Rebind refuses while a capture is running.
        /// </summary>
        int listening = -1;                      // the KEYS row waiting for a key

        public bool IsOpen => gameObject.activeSelf;
        /// <summary>The frame it last closed on, so the Esc that closed it doesn't also pause.</summary>
        public int ClosedFrame { get; private set; } = -1;

        /// <summary>A volume or gain multiplier as a percentage.</summary>
        public static string Pct(float mult) => Mathf.RoundToInt(mult * 100f) + "%";

        /// <summary>
        /// Returns the component on an inactive root, so nothing shows until Open is called.
        /// </summary>
        public static SettingsPanel Build(RectTransform parent, Action onClose)
        {
            var root = UI.Rect(parent, "Settings");
            UI.Stretch(root);
            var s = root.gameObject.AddComponent<SettingsPanel>();
            s.onClose = onClose;
            var dim = UI.Img(root, UiSprites.White, new Color(0, 0, 0, 0.5f), "Dim");
            UI.Stretch(dim.rectTransform);
            dim.raycastTarget = true;                 // nothing behind takes clicks
            var panel = UI.Rect(root, "Panel");
            UI.Place(panel, new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(1160, 800));
            UI.Stretch(UI.Panel(panel, CS.Paper, true).rectTransform);
            UI.Place(UI.Text(panel, "OPTIONS", 56, UI.Heavy, CS.Charcoal, TextAlignmentOptions.Center).rectTransform,
                new Vector2(0.5f, 1f), new Vector2(0, -18), new Vector2(1000, 70));

            var tabs = UI.Rect(panel, "Tabs");
            UI.Place(tabs, new Vector2(0.5f, 1f), new Vector2(0, -98), new Vector2(1110, 56));
            UI.HList(tabs, 8, TextAnchor.MiddleCenter);
            for (int i = 0; i < Tabs.Length; i++)
            {
                // A copy per pass, because the lambdas would otherwise share the one loop variable
                // and every tab would call Open(7), which Open ignores.
                int t = i;
                s.tabButtons.Add(UI.SmallButton(tabs, Tabs[i], () => s.Open(t), 150, 56).GetComponent<ButtonHighlight>());
                var page = UI.Rect(panel, Tabs[i]);
                UI.Place(page, new Vector2(0.5f, 1f), new Vector2(0, -176), new Vector2(1060, 520));
                s.pages.Add(page);
            }
            s.BuildPages();
            var back = UI.SmallButton(panel, "BACK", s.Close, 300, 64);
            UI.Place((RectTransform)back.transform, new Vector2(0.5f, 0f), new Vector2(0, 26), new Vector2(300, 64));
            root.gameObject.SetActive(false);
            return s;
        }

        /// <summary>
        /// The lookup ignores case; an unknown name gives -1, which Open takes as keep the last
        /// tab.
        /// </summary>
        public int TabIndex(string name) => Array.IndexOf(Tabs, name.ToUpperInvariant());

        /// <summary>Opens on a tab; -1 keeps the last one.</summary>
        public void Open(int t)
        {
            if (t >= 0 && t < Tabs.Length) tab = t;
            gameObject.SetActive(true);
            transform.SetAsLastSibling();                 // over whatever page opened it
            for (int i = 0; i < pages.Count; i++)
            {
                pages[i].gameObject.SetActive(i == tab);
                tabButtons[i].SetPrimary(i == tab);
            }
            // Hands the pad the open tab's button, so PadNavigator selects it when nothing is
            // selected.
            PadNavigator.Prefer = tabButtons[tab].gameObject;
            // Values may have changed since the panel was last shown, so every row rereads them on
            // open.
            Refresh();
        }

        public void Close()
        {
            // Without this guard, a second Close would call onClose again.
            if (!IsOpen) return;
            gameObject.SetActive(false);
            // Set before onClose runs, so the callback already sees this frame's number.
            ClosedFrame = Time.frameCount;
            onClose?.Invoke();
        }

        void Refresh()
        {
            foreach (var r in refresh) r();
        }

        void Update()
        {
            // The Esc that cancels a key capture is the capture's, not ours.
            if (PlayerInputReader.Rebinding) return;
            var kb = Keyboard.current;
            var pad = Gamepad.current;
            // Update runs only while the root is active, so these keys close the panel only while
            // it is open.
            if ((kb != null && kb.escapeKey.wasPressedThisFrame) || (pad != null && pad.buttonEast.wasPressedThisFrame)) Close();
        }

        // ---------------- pages ----------------

        void BuildPages()
        {
            // pages[0] to pages[6] follow the order of Tabs.
            var game = List(pages[0]);
            Toggle(game, "FIRST-TIME TIPS", () => GameSettings.ShowTips, v => GameSettings.ShowTips = v);
            Toggle(game, "CAMERA SHAKE", () => GameSettings.CameraShake, v => GameSettings.CameraShake = v);
            Stepper(game, "FIELD OF VIEW", () => GameSettings.Fov, v => GameSettings.Fov = v, 5f, v => Mathf.RoundToInt(v) + "°");

            var display = List(pages[1]);
            Choice(display, "WINDOW MODE", () => GameSettings.WindowModeNames[GameSettings.WindowModeIndex],
                () => GameSettings.SetWindowMode(GameSettings.WindowModes[(GameSettings.WindowModeIndex + 1) % GameSettings.WindowModes.Length]));
            Choice(display, "RESOLUTION", () => GameSettings.CurrentSize.x + " x " + GameSettings.CurrentSize.y, () =>
            {
                var sizes = GameSettings.Resolutions;
                int i = Array.IndexOf(sizes, GameSettings.CurrentSize);
                // IndexOf gives -1 for a size not in the list, so the click goes to entry 0; from
                // the last entry it also wraps to 0.
                GameSettings.SetDisplay(sizes[(i + 1) % sizes.Length], GameSettings.CurrentMode);
            });
            Toggle(display, "VSYNC", () => GameSettings.VSync, v => GameSettings.VSync = v);
            Choice(display, "FRAME CAP", () => GameSettings.FrameCapNames[CapIndex()],
                () => GameSettings.FrameCap = GameSettings.FrameCaps[(CapIndex() + 1) % GameSettings.FrameCaps.Length]);

            var graphics = List(pages[2]);
            Choice(graphics, "QUALITY", () => GameSettings.QualityName(GameSettings.Quality),
                () => GameSettings.Quality = (GameSettings.Quality + 1) % QualitySettings.names.Length);
            Stepper(graphics, "RENDER SCALE", () => GameSettings.RenderScale, v => GameSettings.RenderScale = v, 0.1f, Pct);
            Toggle(graphics, "DEPTH OF FIELD", () => GameSettings.DepthOfField, v => GameSettings.DepthOfField = v);

            var audio = List(pages[3]);
            // Master volume is clamped to 0..1 here, so 1.0 plus a step stays at 100%.
            Stepper(audio, "MASTER VOLUME", () => Sfx.MasterVolume, v => Sfx.MasterVolume = Mathf.Clamp01(v), 0.1f, Pct);
            Stepper(audio, "EFFECTS", () => GameSettings.Effects, v => { GameSettings.Effects = v; Sfx.EffectsChanged(); }, 0.1f, Pct);
            Stepper(audio, "MUSIC", () => GameSettings.Music, v => GameSettings.Music = v, 0.1f, Pct);
            Stepper(audio, "DISPATCH RADIO", () => GameSettings.Dispatch, v => GameSettings.Dispatch = v, 0.1f, Pct);

            var voice = List(pages[4]);
            var modes = Row(voice, "MICROPHONE");
            for (int i = 0; i < VoiceSettings.ModeNames.Length; i++)
            {
                int m = i;
                // Choosing a mode refreshes the whole panel, so the highlight moves to the new
                // mode's button.
                var b = UI.SmallButton(modes, VoiceSettings.ModeNames[i], () => { VoiceSettings.Mode = (VoiceMode)m; Refresh(); }, 190, 48)
                    .GetComponent<ButtonHighlight>();
                // A mode button is lit only while its mode is the current VoiceSettings.Mode.
                refresh.Add(() => b.SetPrimary((int)VoiceSettings.Mode == m));
            }
            Stepper(voice, "VOICE VOLUME", () => VoiceSettings.Volume, v => VoiceSettings.Volume = v, 0.1f, Pct);
            var keys = UI.Text(voice, "", 24, UI.Semi, CS.CharcoalSoft, TextAlignmentOptions.MidlineLeft);
            keys.gameObject.AddComponent<LayoutElement>().preferredHeight = 40;
            refresh.Add(() =>
            {
                var input = PlayerInputReader.Instance;
                // Read fresh on each refresh, so a rebinding made on the KEYS page shows here;
                // blank when there is no input reader.
                keys.text = input ? "HOLD " + input.Key(Act.Talk) + " TO TALK  •  HOLD " + input.Key(Act.Radio) + " FOR CREW RADIO" : "";
            });

            var controls = List(pages[5]);
            Stepper(controls, "MOUSE SENSITIVITY", () => GameSettings.MouseSensitivity, v => GameSettings.MouseSensitivity = v, 0.1f, v => v.ToString("0.0"));
            Stepper(controls, "PAD SENSITIVITY", () => GameSettings.PadSensitivity, v => GameSettings.PadSensitivity = v, 0.1f, v => v.ToString("0.0"));
            Toggle(controls, "INVERT LOOK", () => GameSettings.InvertY, v => GameSettings.InvertY = v);

            // Keys: two columns of rebindable rows, then the reset.
            var left = UI.Rect(pages[6], "Left");
            UI.Place(left, new Vector2(0f, 1f), Vector2.zero, new Vector2(520, 520), new Vector2(0f, 1f));
            UI.VList(left, 6, TextAnchor.UpperLeft);
            var right = UI.Rect(pages[6], "Right");
            UI.Place(right, new Vector2(1f, 1f), Vector2.zero, new Vector2(520, 520), new Vector2(1f, 1f));
            UI.VList(right, 6, TextAnchor.UpperLeft);
            var rows = PlayerInputReader.Rebindable;
            for (int i = 0; i < rows.Length; i++)
            {
                int r = i;
                // Rows 0 to 8 fill the left column and the rest fill the right; labels narrow to
                // 290 so two columns fit.
                var b = UI.SmallButton(Row(i < 9 ? left : right, rows[i].label, 290), "", () => Rebind(r), 200, 48);
                var label = b.transform.Find("Label").GetComponent<TextMeshProUGUI>();
                refresh.Add(() =>
                {
                    var input = PlayerInputReader.Instance;
                    // While this row is listening it prompts for a key; otherwise it shows the
                    // slot's binding, or nothing without an input reader.
                    label.text = listening == r ? "PRESS A KEY" : input ? input.SlotLabel(rows[r].act, rows[r].index) : "";
                });
            }
            // The reset is an unlabeled last row in the right column; after it, every row rereads
            // its binding.
            UI.SmallButton(Row(right, "", 290), "RESET KEYS", () =>
            {
                if (PlayerInputReader.Instance) PlayerInputReader.Instance.ResetBindings();
                Refresh();
            }, 200, 48);
        }

        // The next key pressed (Esc keeps the old one) binds the row's slot.
        void Rebind(int row)
        {
            var input = PlayerInputReader.Instance;
            // Refused with no input reader or while another capture is running.
            if (!input || PlayerInputReader.Rebinding) return;
            listening = row;
            var (_, act, index) = PlayerInputReader.Rebindable[row];
            // When the capture ends, the callback clears listening and refreshes, so the row goes
            // from its prompt to the new binding.
            input.StartRebind(act, index, () => { listening = -1; Refresh(); });
            // Refreshes now, so the row shows PRESS A KEY while it waits.
            Refresh();
        }

        static int CapIndex()
        {
            // A frame cap not in FrameCaps reads as the last entry, so that entry's name shows and
            // the next click wraps to entry 0.
            int i = Array.IndexOf(GameSettings.FrameCaps, GameSettings.FrameCap);
            return i < 0 ? GameSettings.FrameCaps.Length - 1 : i;
        }

        // ---------------- rows ----------------

        static RectTransform List(RectTransform page)
        {
            UI.VList(page, 8, TextAnchor.UpperLeft);
            return page;
        }

        /// <summary>
        /// A 52-tall horizontal row that starts with a fixed-width label; callers add their
        /// controls after it.
        /// </summary>
        static RectTransform Row(RectTransform list, string label, float labelWidth = 420)
        {
            var row = UI.Rect(list, "Row");
            row.gameObject.AddComponent<LayoutElement>().preferredHeight = 52;
            UI.HList(row, 10, TextAnchor.MiddleLeft);
            var t = UI.Text(row, label, 26, UI.Bold, CS.Charcoal, TextAlignmentOptions.MidlineLeft);
            t.gameObject.AddComponent<LayoutElement>().preferredWidth = labelWidth;
            return row;
        }

        // A button showing the value; a click steps to the next one.
        void Choice(RectTransform list, string label, Func<string> value, Action next)
        {
            // After next() runs, every row rereads its value, this one included.
            var b = UI.SmallButton(Row(list, label), "", () => { next(); Refresh(); }, 320, 48);
            // Relies on the button from UI.SmallButton having a child named Label that holds its
            // text.
            var text = b.transform.Find("Label").GetComponent<TextMeshProUGUI>();
            refresh.Add(() => text.text = value());
        }

        /// <summary>
        /// Shows ON or OFF; a click writes the inverse of the current value.
        /// </summary>
        void Toggle(RectTransform list, string label, Func<bool> get, Action<bool> set)
            => Choice(list, label, () => get() ? "ON" : "OFF", () => set(!get()));

        // - value +, in steps (the setter clamps to its own range).
        void Stepper(RectTransform list, string label, Func<float> get, Action<float> set, float step, Func<float, string> show)
        {
            var row = Row(list, label);
            // Rounding snaps the value to the step grid: with step 0.1 and a value of 0.73, 7.3 -
            // 1 rounds to 6, giving 0.6. It also keeps float error in get() / step from pushing
            // the value off the grid.
            UI.SmallButton(row, "-", () => { set(Mathf.RoundToInt(get() / step - 1f) * step); Refresh(); }, 56, 48);
            var value = UI.Text(row, "", 26, UI.Bold, CS.Charcoal, TextAlignmentOptions.Center);
            value.gameObject.AddComponent<LayoutElement>().preferredWidth = 120;
            // The same for plus: a field of view of 72 with step 5 gives 14.4 + 1, which rounds to
            // 15, so 75.
            UI.SmallButton(row, "+", () => { set(Mathf.RoundToInt(get() / step + 1f) * step); Refresh(); }, 56, 48);
            refresh.Add(() => value.text = show(get()));
        }
    }
}
