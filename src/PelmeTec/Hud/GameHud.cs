/*
 * Builds the in-game HUD as one screen-space canvas at startup and gives other code a few entry
 * points for showing short messages. Awake publishes the component through Instance. Start then
 * creates the canvas and builds every widget under root, and most widgets start hidden. The fields
 * hold references to the built elements, plus the timers and flags that Toast, RadioLine and
 * UpdateGigNote set. The nullable tuple keys let update code rebuild a text only when the inputs
 * it was made from have changed, as UpdateGigNote does with gigKey.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;

namespace PelmeTec
{
    /// <summary>
    /// Runtime-built HUD: timer, objective card, waypoint arrow + distance, dispatch card, action prompt,
    /// job banner, dispatcher radio line, knock-out overlay, snack chip, side-gig note.
    /// </summary>
    public partial class GameHud : MonoBehaviour
    {
        /// <summary>
        /// Awake assigns this, so it points at the most recently awakened GameHud. It is null until
        /// one has awoken.
        /// </summary>
        public static GameHud Instance { get; private set; }

        /// <summary>
        /// This is the canvas transform that Start creates, and every widget is parented under it.
        /// It is null until Start has run.
        /// </summary>
        public RectTransform Root => root;
        RectTransform root;

        // Objective card (top-left)
        RectTransform card;
        Image cardIcon;
        TextMeshProUGUI cardTitle, cardObjective, progressLabel;
        Image progressFill;
        RectTransform timerPill;
        TextMeshProUGUI timerText, modChip;
        RectTransform prompt;
        TextMeshProUGUI promptKey, promptText;
        Image promptRing;
        RectTransform waypoint;
        TextMeshProUGUI waypointDist;
        Image waypointArrow;
        RectTransform dispatch;
        TextMeshProUGUI dispatchTitle, dispatchStreet, dispatchCopy;
        Image dispatchIcon;
        float dispatchAnim;
        RectTransform banner;
        Image bannerBg;
        TextMeshProUGUI bannerText, bannerSub, countdown, wageFly;
        float payHoldUntil;
        float payPunch;
        int heldWage;
        /// <summary>
        /// These expose wageLanded and stampShown read-only, so outside code can poll them but only
        /// this class changes them.
        /// </summary>
        public bool WageLanded => wageLanded;
        public bool ResultsRevealed => stampShown;
        bool wageLanded;
        const float FlyFrom = 0.9f, FlyTime = 0.65f;

        // Results screen
        RectTransform results, resultsBoard;
        TextMeshProUGUI resultsBody, resultsTotal, resultsRating, resultsWait;
        TextMeshProUGUI resultsStats, resultsCrew;
        RectTransform invoice;
        TextMeshProUGUI invoiceBody, invoiceTotal, invoiceStamp;
        RectTransform photoWall;
        Button playAgain, resultsReadyButton;
        TextMeshProUGUI resultsReadyLabel;
        TextMeshProUGUI resultsHead, resultsRecord;
        TextMeshProUGUI resultsGary;
        float resultsNextBuild;

        float tallyTick;
        bool tallyDone;
        RectTransform resultsStamp;
        TextMeshProUGUI resultsStampText;
        int jobsShown, statsShown;
        bool crewShown, stampShown;
        const float LineGap = 0.14f, CrewAfter = 0.35f, StampAfter = 0.9f;

        // Lobby + pause
        RectTransform lobby, pause;
        Button startButton, readyButton, chaosButton, clipboardButton;
        Button copyCodeButton, inviteButton;
        SteamFriendsPanel steamFriends;
        Button callOffButton, resumeButton;
        Button modePrev, modeNext;
        TextMeshProUGUI startLabel, readyLabel, chaosLabel, clipboardLabel, lobbyHint, shiftModeText, shiftModeInfo, lobbySub;
        RectTransform hints;
        CanvasGroup hintsGroup;
        TextMeshProUGUI toast, callOffLabel;
        float callOffArmedUntil;
        SettingsPanel settings; Tips tips;
        float toastTime;

        const float PolaroidStep = 278f;

        Compass compass;
        RectTransform damageMeter, letter, radioLine, koOverlay, snackChip, gigNote;
        TextMeshProUGUI damageText, payText, letterText, radioText, koTitle, koSub, snackText, gigText;
        bool gigWasDone;
        string fitText, streetUpper;
        float fitExtra;
        IncidentDefinition streetDef;
        EmoteWheel emoteWheel;
        Image snackChipBg;
        RectTransform hudLogo;
        float damageShown, damagePunch, payShown;
        float radioTime;
        bool paused;
        float nextResultsReady;

        RectTransform micPill, voiceRows;
        Image micBg, micIcon, pauseMicFill;
        TextMeshProUGUI micText, pauseVoiceKeys; string micKeyLine;
        float leaveArmedUntil, quitArmedUntil;
        TextMeshProUGUI leaveLabel, quitLabel;

        // Change-gated text writes.
        (bool has, string type, int needed, int done)? bannerKey;
        (IncidentBase incident, int sim)? dispatchKey;
        (bool on, bool pulse, int calls)? micKeyKey;
        (int rng, IncidentDefinition def)? titleKey;
        (bool has, string text)? objectiveKey;
        (bool back, int n)? returnObjectiveKey;
        (int done, int need)? haulKey, chaosKey, clipboardKey, snackKey, koKey, lobbySubKey;
        (int boards, int seconds, int sim)? timerKey;
        (int chaos, int score, int sim)? modKey;
        (int mode, int players, int sim)? modeInfoKey;
        (int mode, int players, int sim)? lobbyHintKey;
        /// <summary>
        /// All of these keys start null. An update builds a snapshot tuple, passes it by ref to
        /// Changed, and rewrites its text only when Changed returns true, so unchanged frames skip
        /// the TextMeshPro rebuild.
        /// </summary>
        int? damageKey, payKey, distKey, totalKey;
        (int gig, bool done, int tick)? gigKey;

        (bool far, CrewRecord record)? recordKey;

        /// <summary>
        /// This falls back to 0 while hintsGroup is missing (before BuildHints has run, or after
        /// destruction), so callers never touch a null CanvasGroup.
        /// </summary>
        public float HintsAlpha => hintsGroup ? hintsGroup.alpha : 0f;
        const float HintShow = 5f, HintFade = 0.6f;
        const int HintLearned = 5;

        /// <summary>
        /// Awake runs before Start, so Instance is set before any widget exists. A caller arriving
        /// in that window is stopped by the null guards in Toast and RadioLine.
        /// </summary>
        void Awake() => Instance = this;

        void Start()
        {
            // root is the new canvas's own transform, cast so that RectTransform placement works
            // for everything parented under it.
            Canvas c = UI.Canvas("HUD", 20);
            root = (RectTransform)c.transform;

            // Build order = paint order.
            BuildObjectiveCard();
            // Later builds draw over earlier ones, so the lobby, the results screen and the pause
            // menu are built last and cover the in-shift widgets beneath them.
            BuildTimer();

            BuildDamageMeter();
            BuildPrompt();
            BuildRadioLine();
            BuildKnockedOut();
            BuildSnackChip();
            BuildGigNote();
            BuildWaypoint();
            BuildDispatch();
            BuildBanner();
            BuildHints();
            BuildMicPill();
            BuildLobby();
            BuildResults();
            BuildPause();

            // Edge markers go to the back of the paint order; the compass is built on top.
            ToolMarkers.Build(root).transform.SetSiblingIndex(0);
            // The compass is parented after every widget built above, so it draws over them. The
            // settings panel, tips, emote wheel and toast built next draw over the compass in
            // turn.
            compass = Compass.Build(root);

            // The settings panel is built with null as its second argument, in the same canvas as
            // the HUD.
            settings = SettingsPanel.Build(root, null);
            tips = Tips.Build(root);
            emoteWheel = EmoteWheel.Build(root);
            // The toast is created last, so it paints above every other HUD element, including the
            // settings panel and the pause menu.
            toast = UI.Text(root, "", 30, UI.Bold, Color.white, TextAlignmentOptions.Center, "Toast");
            // The toast is centered horizontally and raised 170 units above the middle of the
            // screen, in a 1200 by 60 box wide enough for one long line.
            UI.Place(toast.rectTransform, new Vector2(0.5f, 0.5f), new Vector2(0f, 170f), new Vector2(1200f, 60f));
            // The dark outline keeps the white text readable over a bright scene, because the
            // toast has no backing panel.
            toast.outlineWidth = 0.25f; toast.outlineColor = new Color32(0, 0, 0, 220);
        }

        /// <summary>
        /// Each shown toast sets toastTime to 3. While toastTime is above 2, a different message is
        /// held back instead of replacing the current one. For example, Toast("A") and then
        /// Toast("B") right away leaves A on screen and queues B. Calling Toast("A") again passes
        /// the gate, since its text matches, and resets toastTime to 3.
        /// </summary>
        public void Toast(string msg)
        {
            // This returns early when the toast has not been built yet or was destroyed, so early
            // callers are ignored rather than throwing.
            if (!toast) return;
            // While a toast is already up, don't clobber it: hold new lines (queue a few distinct ones)
            // for later.
            if (toastTime > 2f && toast.text != msg)
            {
                // The queue holds at most 3 distinct messages. A repeat or a fourth message is
                // dropped silently.
                if (toastQueue.Count < 3 && !toastQueue.Contains(msg)) toastQueue.Enqueue(msg);
                return;
            }
            toast.text = msg;
            toastTime = 3f;
        }

        /// <summary>
        /// This sets only the text and radioTime (5.5). It does not activate radioLine, which
        /// BuildRadioLine leaves inactive.
        /// </summary>
        public void RadioLine(string text)
        {
            if (!radioText) return;
            // The caller's text is wrapped in a yellow "DISPATCH:" rich-text prefix and curly
            // quotes, so callers pass the bare sentence only.
            radioText.text = "<color=#ffcc29>DISPATCH:</color>  “" + text + "”";
            radioTime = 5.5f;
        }

        void BuildObjectiveCard()
        {
            // Small logo above the card.
            RectTransform logo = hudLogo = Logo.Build(root, 0.5f, true);
            // The logo is pinned to the top-left corner with a top-left pivot, 26 units in and 20
            // down. The card below starts 200 down, leaving room for the logo above it.
            UI.Place(logo, new Vector2(0f, 1f), new Vector2(26f, -20f), logo.sizeDelta, new Vector2(0f, 1f));
            card = UI.Rect(root, "ObjectiveCard");
            UI.Place(card, new Vector2(0f, 1f), new Vector2(26f, -200f), new Vector2(500f, 330f), new Vector2(0f, 1f));
            UI.Stretch(UI.Panel(card, new Color(0.13f, 0.15f, 0.19f, 0.92f)).rectTransform);

            var header = UI.Text(card, "DISPATCH", 24, UI.Bold, new Color(0.45f, 0.75f, 1f), TextAlignmentOptions.TopLeft);
            UI.Place(header.rectTransform, new Vector2(0f, 1f), new Vector2(84f, -12f), new Vector2(380f, 30f), new Vector2(0f, 1f));
            header.characterSpacing = 3f;

            cardIcon = UI.Img(card, Icons.Get("trash"), new Color(0.45f, 0.75f, 1f), "Icon");
            UI.Place(cardIcon.rectTransform, new Vector2(0f, 1f), new Vector2(18f, -14f), new Vector2(56f, 56f), new Vector2(0f, 1f));
            // This title and the other literal strings in the card are starting text that later
            // updates replace.
            cardTitle = UI.Text(card, "TRASH SPILL — MARKET ST", 34, UI.Bold, Color.white, TextAlignmentOptions.TopLeft);
            UI.Place(cardTitle.rectTransform, new Vector2(0f, 1f), new Vector2(84f, -38f), new Vector2(400f, 40f), new Vector2(0f, 1f));
            // Auto-sizing between 22 and 34 lets a long incident title shrink to fit the 400-unit
            // box instead of overflowing it.
            cardTitle.enableAutoSizing = true; cardTitle.fontSizeMin = 22; cardTitle.fontSizeMax = 34;

            // Timeless objective sentence, which Objective.GetText still owns.
            cardObjective = UI.Text(card, "", 24, UI.Semi, new Color(0.85f, 0.87f, 0.9f), TextAlignmentOptions.TopLeft);
            UI.Place(cardObjective.rectTransform, new Vector2(0f, 1f), new Vector2(20f, -86f), new Vector2(460f, 32f), new Vector2(0f, 1f));
            // Wrapping lets a longer objective sentence run onto more lines in place of clipping
            // at 460 units.
            cardObjective.textWrappingMode = TextWrappingModes.Normal;

            // Checklist
            for (int i = 0; i < 5; i++)
            {
                var row = UI.Rect(card, "Row" + i);
                // Row i has its top at -124 - 56i inside the card: row 0 at -124, row 2 at -236
                // and row 4 at -348. Each row is 48 tall, which leaves 8-unit gaps.
                UI.Place(row, new Vector2(0f, 1f), new Vector2(16f, -124 - i * 56), new Vector2(468f, 48f), new Vector2(0f, 1f));
                var bg = UI.Img(row, UiSprites.RoundedSmall, CS.SafetyYellow, "Bg"); // recolored when done
                UI.Stretch(bg.rectTransform);
                var ring = UI.Img(row, UiSprites.Ring, CS.Charcoal, "Ring");
                UI.Place(ring.rectTransform, new Vector2(0f, 0.5f), new Vector2(14f, 0f), new Vector2(28f, 28f), new Vector2(0f, 0.5f));
                var tick = UI.Img(ring.transform, Icons.Get("check"), CS.Go, "Tick");
                UI.Place(tick.rectTransform, new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(34f, 34f));
                var label = UI.Text(row, "SHUT OFF WATER", 28, UI.Bold, CS.Charcoal, TextAlignmentOptions.MidlineLeft);
                UI.Stretch(label.rectTransform, left: 56, right: 10);
                // Rows are appended in order 0 to 4, so an index into checklist matches the row's
                // vertical position. Each entry keeps the background, tick and label that need to
                // change per item.
                checklist.Add((bg, tick, label));
            }

            progressLabel = UI.Text(card, "CLEANUP: 0/12", 26, UI.Bold, Color.white, TextAlignmentOptions.MidlineLeft);
            UI.Place(progressLabel.rectTransform, new Vector2(0f, 0f), new Vector2(20f, 40f), new Vector2(460f, 36f), new Vector2(0f, 0f));
            // The cleanup count can shrink from 26 down to 16 so longer labels stay on one line.
            progressLabel.enableAutoSizing = true; progressLabel.fontSizeMin = 16; progressLabel.fontSizeMax = 26;

            var barBg = UI.Img(card, UiSprites.RoundedSmall, new Color(1, 1, 1, 0.18f), "BarBg");
            UI.Place(barBg.rectTransform, new Vector2(0f, 0f), new Vector2(20f, 18f), new Vector2(460f, 18f), new Vector2(0f, 0f));
            progressFill = UI.Img(barBg.transform, UiSprites.White, CS.Go, "Fill");
            UI.Stretch(progressFill.rectTransform, 3f, 3f, 3f, 3f);
            // A filled, horizontal image lets code drive the bar with fillAmount from 0 to 1
            // without resizing the rect.
            progressFill.type = Image.Type.Filled;
            progressFill.fillMethod = Image.FillMethod.Horizontal;
        }

        void BuildTimer()
        {
            timerPill = UI.Rect(root, "Timer");
            // The timer sits top-center, 22 down, 300 by 64, with a top pivot so it hangs from the
            // screen edge.
            UI.Place(timerPill, new Vector2(0.5f, 1f), new Vector2(0f, -22f), new Vector2(300f, 64f), new Vector2(0.5f, 1f));
            UI.Stretch(UI.Panel(timerPill, new Color(0.13f, 0.15f, 0.19f, 0.9f)).rectTransform);
            var clockIcon = UI.Img(timerPill, Icons.Get("clock"), CS.SafetyYellow, "Image");
            UI.Place(clockIcon.rectTransform, new Vector2(0f, 0.5f), new Vector2(14f, 0f), new Vector2(40f, 40f), new Vector2(0f, 0.5f));
            timerText = UI.Text(timerPill, "00:00", 38, UI.Bold, Color.white, TextAlignmentOptions.Center);
            UI.Stretch(timerText.rectTransform, left: 50, right: 10);
            // Modifier line hanging just under the pill.
            modChip = UI.Text(timerPill, "", 22, UI.Bold, CS.SafetyYellow, TextAlignmentOptions.Top);
            // The chip is anchored at the pill's bottom edge with a top pivot, so it hangs 6 units
            // below the pill. At 700 wide it can hold a line much longer than the pill itself.
            UI.Place(modChip.rectTransform, new Vector2(0.5f, 0f), new Vector2(0f, -6f), new Vector2(700f, 30f), new Vector2(0.5f, 1f));
            modChip.outlineWidth = 0.25f; modChip.outlineColor = new Color32(0, 0, 0, 220);
        }

        // The day as money: take-home up, damages down.
        void BuildDamageMeter()
        {
            damageMeter = UI.Rect(root, "DamageMeter");
            // The meter is placed at -122, just below the timer pill, which ends at -86, so the
            // two stack at top-center without overlap.
            UI.Place(damageMeter, new Vector2(0.5f, 1f), new Vector2(0f, -122f), new Vector2(320f, 84f), new Vector2(0.5f, 1f));
            UI.Stretch(UI.Panel(damageMeter, CS.Paper).rectTransform);
            var payTag = UI.Text(damageMeter, "TAKE-HOME", 22, UI.Bold, CS.CharcoalSoft, TextAlignmentOptions.MidlineLeft);
            UI.Place(payTag.rectTransform, new Vector2(0f, 1f), new Vector2(16f, -4f), new Vector2(160f, 44f), new Vector2(0f, 1f));
            payTag.characterSpacing = 2f;
            payText = UI.Text(damageMeter, "$0", 32, UI.Heavy, PayGreen, TextAlignmentOptions.MidlineRight);
            UI.Place(payText.rectTransform, new Vector2(1f, 1f), new Vector2(-16f, -4f), new Vector2(200f, 44f), new Vector2(1f, 1f));
            UI.Place(UI.Img(damageMeter, UiSprites.White, new Color(0, 0, 0, 0.12f)).rectTransform,
                new Vector2(0.5f, 1f), new Vector2(0f, -48f), new Vector2(288f, 2f), new Vector2(0.5f, 1f));
            var dmgTag = UI.Text(damageMeter, "DAMAGES", 18, UI.Bold, CS.CharcoalSoft, TextAlignmentOptions.MidlineLeft);
            UI.Place(dmgTag.rectTransform, new Vector2(0f, 0f), new Vector2(16f, 2f), new Vector2(160f, 32f), new Vector2(0f, 0f));
            dmgTag.characterSpacing = 2f;
            damageText = UI.Text(damageMeter, "$0", 24, UI.Heavy, BillRed, TextAlignmentOptions.MidlineRight);
            UI.Place(damageText.rectTransform, new Vector2(1f, 0f), new Vector2(-16f, 2f), new Vector2(200f, 32f), new Vector2(1f, 0f));
            // It is built inactive, so it stays hidden until it is activated from outside this
            // method.
            damageMeter.gameObject.SetActive(false);
        }

        // Dispatcher radio line, low over the play area (lines fit one row).
        void BuildRadioLine()
        {
            radioLine = UI.Rect(root, "RadioLine");
            // The line is bottom-anchored 340 units up, which keeps it clear of widgets that sit
            // along the bottom edge, such as the gig note.
            UI.Place(radioLine, new Vector2(0.5f, 0f), new Vector2(0f, 340f), new Vector2(1100f, 60f), new Vector2(0.5f, 0f));
            UI.Stretch(UI.Panel(radioLine, new Color(0.1f, 0.12f, 0.15f, 0.88f)).rectTransform);
            UI.Place(UI.Img(radioLine, Icons.Get("radio"), CS.SafetyYellow, "Image").rectTransform,
                new Vector2(0f, 0.5f), new Vector2(14f, 0f), new Vector2(40f, 40f), new Vector2(0f, 0.5f));
            radioText = UI.Text(radioLine, "", 28, UI.Semi, Color.white, TextAlignmentOptions.MidlineLeft);
            UI.Stretch(radioText.rectTransform, left: 66, right: 16);
            // Auto-sizing between 18 and 28 keeps lines to a single row in the 1100-wide strip.
            radioText.enableAutoSizing = true; radioText.fontSizeMin = 18; radioText.fontSizeMax = 28;
            radioLine.gameObject.SetActive(false);
        }

        // Knocked-out overlay.
        void BuildKnockedOut()
        {
            koOverlay = UI.Rect(root, "KnockedOut");
            // The overlay is centered 150 above mid-screen. The 150-tall title fills its top, and
            // the subtitle starts at -150, so the two stack without overlap.
            UI.Place(koOverlay, new Vector2(0.5f, 0.5f), new Vector2(0f, 150f), new Vector2(1100f, 260f));
            koTitle = UI.Text(koOverlay, "OUT COLD", 130, UI.Heavy, CS.SafetyYellow, TextAlignmentOptions.Center);
            UI.Place(koTitle.rectTransform, new Vector2(0.5f, 1f), Vector2.zero, new Vector2(1100f, 150f), new Vector2(0.5f, 1f));
            koTitle.outlineWidth = 0.18f; koTitle.outlineColor = new Color32(20, 22, 26, 255);
            koSub = UI.Text(koOverlay, "", 34, UI.Bold, Color.white, TextAlignmentOptions.Top);
            UI.Place(koSub.rectTransform, new Vector2(0.5f, 1f), new Vector2(0f, -150f), new Vector2(1100f, 100f), new Vector2(0.5f, 1f));
            koSub.outlineWidth = 0.25f; koSub.outlineColor = new Color32(0, 0, 0, 220);
            koOverlay.gameObject.SetActive(false);
        }

        // Snack chip: a strip at the right edge, below the top-center meters.
        void BuildSnackChip()
        {
            snackChip = UI.Rect(root, "SnackChip");
            // The chip is anchored to the top-right corner with a matching pivot, 26 in from the
            // edge and 312 down.
            UI.Place(snackChip, new Vector2(1f, 1f), new Vector2(-26f, -312f), new Vector2(380f, 48f), new Vector2(1f, 1f));
            var bg = UI.Panel(snackChip, new Color(0.30f, 0.62f, 0.25f, 0.92f));
            UI.Stretch(bg.rectTransform);
            // The background panel is kept in a field, unlike the other panels built here, so it
            // stays reachable after the build.
            snackChipBg = bg;
            snackText = UI.Text(snackChip, "", 28, UI.Bold, Color.white, TextAlignmentOptions.Center);
            UI.Stretch(snackText.rectTransform, 10, right: 10);
            snackText.enableAutoSizing = true; snackText.fontSizeMin = 14; snackText.fontSizeMax = 28;
            snackChip.gameObject.SetActive(false);
        }

        // Today's secret side gig as a slightly tilted sticky note at the bottom-left.
        void BuildGigNote()
        {
            gigNote = UI.Rect(root, "SideGig");
            UI.Place(gigNote, new Vector2(0f, 0f), new Vector2(30f, 112f), new Vector2(400f, 118f), new Vector2(0f, 0f));
            gigNote.localRotation = Quaternion.Euler(0f, 0f, 2f);
            // The shadow is added before the paper, so the paper draws over it and only the offset
            // edge shows.
            UI.Stretch(UI.Img(gigNote, UiSprites.RoundedSmall, new Color(0, 0, 0, 0.25f), "Shadow").rectTransform, 5f, -5f, -5f, 5f);
            UI.Stretch(UI.Img(gigNote, UiSprites.RoundedSmall, new Color(1f, 0.87f, 0.33f), "Paper").rectTransform);
            gigText = UI.Text(gigNote, "", 22, UI.Marker, CS.Charcoal, TextAlignmentOptions.MidlineLeft);
            UI.Stretch(gigText.rectTransform, 14, 6, 14, 6);
            gigText.textWrappingMode = TextWrappingModes.Normal;
            gigText.enableAutoSizing = true; gigText.fontSizeMin = 14; gigText.fontSizeMax = 22;
            // No raycast target, so a click passes straight through it.
            foreach (Graphic g in gigNote.GetComponentsInChildren<Graphic>()) g.raycastTarget = false;
            // The note starts hidden, and UpdateGigNote is what toggles it each time it runs.
            gigNote.gameObject.SetActive(false);
        }

        // The note shows while there's a side gig during the shift; once done its progress turns green,
        // the how-to line drops and it gets a Pop + toast.
        void UpdateGigNote(NetworkPlayer local, ShiftState state)
        {
            // The note shows only in the four in-shift states, only when the local player has a
            // side gig, and never while paused.
            bool show = (state == ShiftState.Dispatching || state == ShiftState.IncidentActive
                || state == ShiftState.IncidentComplete || state == ShiftState.ReturnToYard)
                && SideGigs.Has(local) && !paused;
            // SetActive is called only when the wanted state differs, so repeated calls with the
            // same state do nothing.
            if (gigNote.gameObject.activeSelf != show) gigNote.gameObject.SetActive(show);
            // Hiding resets gigWasDone. If the note hides after the gig is done (by pausing, for
            // example) and then shows again, the done toast and pop sound play again.
            if (!show) { gigWasDone = false; return; }
            // A gig flagged Never never counts as done here, so it keeps the amber progress text
            // and the how-to line.
            bool done = SideGigs.Done(local) && !SideGigs.All[local.SideGig.Value].Never;
            // The last element changes four times a second. At 10.3 s it is 41 and at 10.5 s it is
            // 42, so the text is rebuilt at least every quarter second even when the gig and its
            // done state stay the same.
            var gigSnap = (local.SideGig.Value, done, Mathf.FloorToInt(Time.unscaledTime * 4));
            if (Changed(ref gigKey, gigSnap))
                gigText.text = "<size=70%>SECRET SIDE GIG (DON'T TELL)</size>\n" + SideGigs.Text(local) + "  <color=#" + (done ? "1f8c3d" : "8a5a00") + ">" + SideGigs.Progress(local) + "</color>"
                    + (done ? "" : "\n<size=62%>" + SideGigs.How(local, PlayerInputReader.Instance) + "</size>");
            // The toast and sound fire only on the transition from not-done to done, not on every
            // call while done.
            if (done && !gigWasDone) { Toast("SIDE GIG DONE. ACT NATURAL."); Sfx.Play(SfxId.Pop, 0.6f, 1.4f); }
            gigWasDone = done;
        }
    }
}
