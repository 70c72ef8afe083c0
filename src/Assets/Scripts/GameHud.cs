/*
 * Builds the HUD's control-prompt hints and moves a screen point clear of HUD panels, and holds
 * the state for the checklist, roster, polaroids, pay tally, toasts and voice rows. UpdateHints
 * maps the local player to a mode and a situation code. It counts how often each situation has
 * been entered so that only early visits restart the hint panel's visible window. It rebuilds the
 * rows only when a cached key reports a change, which also happens each new whole second. AvoidHud
 * pushes a point out of up to three HUD rectangles in turn.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Unity.Collections;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace PelmeTec
{
    public partial class GameHud : MonoBehaviour
    {
        private bool? hintPad = null; // nullable → first pass always counts as a device switch
        /// <summary>
        /// Situation key with no time part, so a show is counted once per situation change and not
        /// every second.
        /// </summary>
        private (
            int mode,
            Grabbable held,
            int rider,
            bool helper,
            bool pad
        )? hintShowKey;
        /// <summary>
        /// Same as hintShowKey plus the whole second, so the hint rows are rebuilt at least once a
        /// second even when nothing else changes.
        /// </summary>
        private (
            int mode,
            Grabbable held,
            int rider,
            bool helper,
            bool pad,
            int second
        )? hintKey;
        /// <summary>
        /// Static scratch buffer for GetWorldCorners, shared by every instance; index 0 is
        /// bottom-left and index 2 is top-right in Unity's corner order.
        /// </summary>
        private static readonly Vector3[] corners = new Vector3[4];

        private Vector2 AvoidHud(Vector2 screen, float canvasScale)
        {
            // Padding is in canvas units, so at canvasScale 2 it becomes 40 on each side and 55
            // below; the top edge gets no padding.
            float pad = 80f / canvasScale,
                pad2 = 110f / canvasScale;
            // Passes run logo, card, compass in that order, and each pass tests the point as
            // already moved by the earlier ones.
            for (int pass = 0; pass < 3; pass++)
            {
                RectTransform t =
                    pass == 0
                        ? hudLogo
                        : pass == 1
                            ? (card.gameObject.activeSelf ? card : null)
                            : (
                                compass
                                    ? (RectTransform)compass.transform
                                    : null
                            );
                if (!t || !t.gameObject.activeInHierarchy)
                    continue;
                t.GetWorldCorners(corners);
                float l = corners[0].x - pad,
                    r = corners[2].x + pad,
                    b = corners[0].y - pad2,
                    topEdge = corners[2].y;
                // Only points strictly inside the padded box are moved; a point on an edge counts
                // as outside.
                if (screen.x <= l || screen.x >= r || screen.y <= b || screen.y >= topEdge)
                    continue;
                float dl = screen.x - l,
                    dr = r - screen.x,
                    db = screen.y - b;
                // When the padded box starts within one pad of a screen edge, exiting on that side
                // would leave the point near the screen border, so that side is ruled out.
                if (l < pad)
                    dl = float.MaxValue;
                if (r > Screen.width - pad)
                    dr = float.MaxValue;
                // Takes the shortest exit and never pushes upward; a tie between down and a side
                // goes down. Example: x=100, y=300 with l=90, r=400, b=250 gives dl=10, dr=300,
                // db=50, so x becomes 90.
                if (db <= dl && db <= dr)
                    screen.y = b;
                else if (dl < dr)
                    screen.x = l;
                else
                    screen.x = r;
            }
            return screen;
        }

        // ---------------- Prompt hints -------------

        private void UpdateHints(NetworkPlayer local, ShiftState state)
        {
            PlayerInputReader input = PlayerInputReader.Instance;
            string K(Act a) => input.Key(a); // key labels track the player's rebinds
            // Mode codes are 0 none, 1 driving, 2 knocked out, 3 hoisted, 4 hoisting, 5 holding, 6
            // on foot; the priority matches the branch chain below.
            int mode =
                !local || !input
                    ? 0
                    : local.Driving.Value
                        ? 1
                        : local.KnockedOut
                            ? 2
                            : local.Hoisted
                                ? 3
                                : local.Hoisting
                                    ? 4
                                    : local.Held
                                        ? 5
                                        : 6;
            Grabbable held = mode == 5 ? local.Held : null;
            int riders =
                mode == 1 && WorkTruck.Instance ? WorkTruck.Instance.RiderCount() : 0;
            // Modes 2 and 3 keep the hints fully opaque and always restart the window.
            bool hoistedOrDropping = mode == 2 || mode == 3;
            bool pad = input && input.UsingGamepad;
            if (hintPad != pad) // device switched: start the show over like a first visit
            {
                hintPad = pad;
                hintShows.Clear();
            }
            if (
                Changed(
                    ref hintShowKey,
                    (mode, held, riders, held && held.HasHelper, pad)
                )
            )
            {
                // Item kinds are 0 empty, 1 tool, 2 heavy alone, 3 heavy with helper, 4 snack, 5
                // other.
                int heldKind =
                    !held ? 0
                    : held.GetComponent<Tool>() ? 1
                    : held.Heavy ? (held.HasHelper ? 3 : 2)
                    : held.GetComponent<Snack>() ? 4
                    : 5;
                // The +8 rider flag only appears in mode 1, where held is null, so codes never
                // collide. For example, driving with riders gives 24, and holding a heavy item
                // with a helper gives 83.
                int sit = mode * 16 + heldKind + (riders > 0 ? 8 : 0);
                hintShows.TryGetValue(sit, out int prior);
                // The first five entries into a situation restart the visible window, and later
                // entries let the panel stay faded.
                if (hoistedOrDropping || prior < 5) // panic prompts never hide
                    hintsShownAt = Time.unscaledTime;
                hintShows[sit] = prior + 1;
            }
            // Alpha stays 1 for five seconds after hintsShownAt and then falls linearly to 0 over
            // HintFade seconds; while hintsShownAt is negative infinity, it clamps to 0.
            hintsGroup.alpha = hoistedOrDropping
                ? 1f
                : Mathf.Clamp01((hintsShownAt + 5f + HintFade - Time.unscaledTime) / HintFade);
            if (
                !Changed(
                    ref hintKey,
                    (
                        mode,
                        held,
                        riders,
                        held && held.HasHelper,
                        input && input.UsingGamepad,
                        Mathf.FloorToInt(Time.unscaledTime)
                    )
                )
            )
                return;

            // An empty SetHints call clears the rows when there is no local player or input
            // reader.
            if (mode == 0)
            {
                SetHints();
                return;
            }
            // These branches read the player directly and follow the same priority as the mode
            // codes.
            if (local.Driving.Value)
            {
                // The rider count itself fills the key column.
                if (riders > 0)
                    SetHints(
                        (riders.ToString(), riders == 1 ? "RIDER IN THE BED" : "RIDERS IN THE BED"),
                        (K(Act.Move), "DRIVE"),
                        (K(Act.Jump), "BRAKE"),
                        (K(Act.Horn), "HORN"),
                        (K(Act.Vehicle), "EXIT TRUCK")
                    );
                else
                    SetHints(
                        (K(Act.Move), "DRIVE"),
                        (K(Act.Jump), "BRAKE"),
                        (K(Act.Horn), "HORN: CALL THE CREW"),
                        (K(Act.Vehicle), "EXIT TRUCK")
                    );
            }
            else if (local.KnockedOut)
                SetHints(
                    (K(Act.Jump), "MASH: COME TO"),
                    (K(Act.Talk), "YELL FOR HELP")
                );
            else if (local.Hoisted)
                SetHints(
                    (K(Act.Jump), "WRIGGLE FREE"),
                    (K(Act.Emote), "HOLD: EMOTES")
                );
            else if (local.Hoisting)
                SetHints(
                    (K(Act.Use), "THROW"),
                    (K(Act.Interact), "PUT DOWN"),
                    (K(Act.Sprint), "SPRINT")
                );
            else if (local.Held)
            {
                Tool tool = local.Held.GetComponent<Tool>();
                if (tool)
                    SetHints(
                        (K(Act.Use), "USE " + Tool.Name(tool.Type)),
                        (K(Act.Secondary), "THROW"),
                        (K(Act.Interact), "DROP"),
                        (K(Act.Sprint), "SPRINT")
                    );
                else if (local.Held.Heavy) // clumsiness teaching
                    SetHints(
                        (K(Act.Interact), local.Held.HasHelper ? "LET GO" : "DROP"),
                        (K(Act.Secondary), "SHOVE"),
                        ("!", local.Held.HasHelper ? "TURN TOGETHER" : "NEEDS A HELPER")
                    );
                else if (local.Held.GetComponent<Snack>())
                    SetHints(
                        (K(Act.Use), "EAT"),
                        (K(Act.Secondary), "THROW"),
                        (K(Act.Interact), "DROP")
                    );
                else
                    SetHints(
                        (K(Act.Use), "THROW"),
                        (K(Act.Interact), "DROP"),
                        (K(Act.Sprint), "SPRINT")
                    );
            }
            else
                SetHints(
                    (K(Act.Interact), "PICK UP"),
                    (K(Act.Vehicle), "DRIVE"),
                    (K(Act.Jump), "JUMP"),
                    (K(Act.Sprint), "SPRINT"),
                    (K(Act.Emote), "HOLD: EMOTES")
                );
        }

        /// <summary>
        /// One row per checklist entry, made up of a tick box, its panel and its label.
        /// </summary>
        private readonly List<(
            Image box,
            Image panel,
            TextMeshProUGUI lbl
        )> checklist = new List<(Image, Image, TextMeshProUGUI)>();
        private float completeAt = -1f;
        private readonly List<(Image swatch, TextMeshProUGUI name, TextMeshProUGUI ready)> roster =
            new List<(Image, TextMeshProUGUI, TextMeshProUGUI)>();
        private readonly List<(RectTransform frame, RawImage shot, TextMeshProUGUI cap)> polaroids =
            new List<(RectTransform, RawImage, TextMeshProUGUI)>();
        /// <summary>
        /// Tally timers start at -1, and tallyDelay holds 0.8 seconds.
        /// </summary>
        private float tallyStart = -1f;
        private float tallyDelay = 0.8f;
        private float tallyDoneAt = -1f;
        private static readonly Color PayGreen = new Color(0.13f, 0.55f, 0.24f);
        private static readonly Color BillRed = new Color(0.86f, 0.17f, 0.12f);

        /// <summary>
        /// Maps a situation code to the number of times it has been entered; it is cleared whenever
        /// the input device switches.
        /// </summary>
        private readonly Dictionary<int, int> hintShows = new Dictionary<int, int>();
        /// <summary>
        /// Negative infinity makes the hint alpha 0 until the first counted show.
        /// </summary>
        private float hintsShownAt = float.NegativeInfinity;

        private readonly List<(
            TextMeshProUGUI key,
            TextMeshProUGUI lbl,
            RectTransform wrap
        )> hintRows = new List<(TextMeshProUGUI, TextMeshProUGUI, RectTransform)>();
        private readonly List<ButtonHighlight> pauseModeButtons = new List<ButtonHighlight>();
        private readonly Queue<string> toastQueue = new Queue<string>();

        /// <summary>
        /// Zero and negative values add nothing; positive ones are stored as v times weight. For
        /// example, v 3 with weight 2.5 stores 7.5.
        /// </summary>
        private static void AddPick(string label, float v, string fmt, float weight, ref PickList a)
        {
            if (v > 0f)
                a.picks.Add((label, fmt, v * weight));
        }

        /// <summary>
        /// Four cached roster slots; a null slot never equals a real key, so each slot draws on its
        /// first pass.
        /// </summary>
        private readonly (NetworkPlayer who, FixedString32Bytes n, bool muted, bool down)?[] rosterKeys = new (
            NetworkPlayer,
            FixedString32Bytes,
            bool,
            bool
        )?[4];

        /// <summary>
        /// Ties one player to its mute button label and volume percent text.
        /// </summary>
        private sealed class VoiceRow
        {
            public NetworkPlayer who;
            public TextMeshProUGUI lbl;
            public TextMeshProUGUI pct;

            /// <summary>
            /// The label names the action a click would take, not the current state.
            /// </summary>
            public string MuteLabel() =>
                (VoiceSettings.IsMuted(who) ? "UNMUTE " : "MUTE ") + who.DisplayName.ToUpper();

            /// <summary>
            /// Flips the stored mute state first, so the label read afterward already reflects it.
            /// </summary>
            public void ToggleMute()
            {
                VoiceSettings.SetMuted(who, !VoiceSettings.IsMuted(who));
                lbl.text = MuteLabel();
            }

            public void SetVolume(float v)
            {
                // slider value is doubled: 0.5 reads as normal volume
                VoiceSettings.SetPlayerVolume(who, v * 2f);
                // The percent shows the doubled value that was stored, so a slider at 0.5 reads as
                // the volume of 1.
                pct.text = SettingsPanel.Pct(v * 2f);
            }
        }

        /// <summary>
        /// Auto layout lets the runtime arrange the fields; the struct wraps one list that AddPick
        /// appends to by ref.
        /// </summary>
        [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Auto)]
        private struct PickList
        {
            public List<(string label, string fmt, float cash)> picks;
        }
    }
}
