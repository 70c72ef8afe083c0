/*
 * Creates the HUD's widget hierarchy under root and keeps references to the pieces that change
 * later: texts, images, buttons with their labels, and the hintRows and roster lists. Each Build
 * method must run once, after root exists. The hint and lobby builders append to their lists
 * rather than replacing them, so a second call would double the rows. The dispatch card, banner
 * and wage text start hidden, and the hint tray starts fully transparent. SetHints is the only
 * method here that runs after building: it fills the tray rows that BuildHints created and hides
 * the rest.
 */
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace PelmeTec
{
    // Layout scaffolding for GameHud: builds the HUD's child widgets (prompt,
    // waypoint, dispatch popup, banner, hint tray and lobby panel).
    public partial class GameHud
    {
        /// <summary>
        /// Builds the interaction prompt: a dark bar with a circular key badge on its left, a
        /// progress ring around that badge, and the action text beside it.
        /// </summary>
        private void BuildPrompt()
        {
            prompt = UI.Rect(root, "Prompt");
            UI.Place(prompt, new Vector2(0.5f, 0f), new Vector2(0f, 250f), new Vector2(520, 70), new Vector2(0.5f, 0f));
            UI.Stretch(UI.Panel(prompt, new Color(0.10f, 0.12f, 0.15f, 0.88f)).rectTransform, 0, 0, 0, 0);
            var key = UI.Img(prompt, UiSprites.Circle, Color.white, "KeyBg");
            UI.Place(key.rectTransform, new Vector2(0f, 0.5f), new Vector2(10f, 0f), new Vector2(56f, 56f), new Vector2(0f, 0.5f));
            // The ring is 70 across, larger than the 56 badge it sits on, so it shows as a border
            // around the key.
            promptRing = UI.Img(key.transform, UiSprites.Ring, CS.SafetyYellow, "HoldRing");
            UI.Place(promptRing.rectTransform, new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(70, 70));
            // A Filled image with Radial360 and a Top origin draws only the share of the circle
            // given by fillAmount, from 0 to 1, starting at twelve o'clock. This lets the ring
            // show progress.
            promptRing.type = Image.Type.Filled;
            promptRing.fillMethod = Image.FillMethod.Radial360;
            promptRing.fillOrigin = (int)Image.Origin360.Top;
            // The key letter is a child of the circle, so it is centred on the badge rather than
            // on the bar.
            promptKey = UI.Text(key.transform, "E", 28f, UI.Bold, CS.Charcoal, TextAlignmentOptions.Center);
            UI.Stretch(promptKey.rectTransform, 0, 0, 0, 0);
            promptText = UI.Text(prompt, "PICK UP", 32f, UI.Bold, Color.white, TextAlignmentOptions.MidlineLeft);
            UI.Stretch(promptText.rectTransform, 82, 0, 20, 0);
        }

        private void BuildWaypoint()
        {
            waypoint = UI.Rect(root, "Waypoint");
            waypoint.sizeDelta = new Vector2(80, 110);
            // The shadow is created before the pin and is offset by 3 right and 3 down. Later
            // siblings draw on top in Unity UI, so the orange pin covers the shadow and only a
            // dark edge shows.
            var shadow = UI.Img(waypoint, Icons.Get("pin"), new Color(0f, 0f, 0f, 0.4f), "Shadow");
            UI.Place(shadow.rectTransform, new Vector2(0.5f, 1f), new Vector2(3f, -3f), new Vector2(64, 64), new Vector2(0.5f, 1f));
            var pin = UI.Img(waypoint, Icons.Get("pin"), CS.SafetyOrange, "Pin");
            UI.Place(pin.rectTransform, new Vector2(0.5f, 1f), Vector2.zero, new Vector2(64, 64), new Vector2(0.5f, 1f));
            // The distance label sits at the bottom of the 80x110 waypoint rect and the pin at its
            // top, so the two do not overlap.
            waypointDist = UI.Text(waypoint, "120 m", 26f, UI.Bold, Color.white, TextAlignmentOptions.Center);
            UI.Place(waypointDist.rectTransform, new Vector2(0.5f, 0f), new Vector2(0f, 10f), new Vector2(160, 34), new Vector2(0.5f, 0f));
            waypointDist.outlineWidth = 0.25f;
            waypointDist.outlineColor = new Color32(0, 0, 0, 220);
            // Edge arrow lives on root, not inside the waypoint.
            waypointArrow = UI.Img(root, Icons.Get("arrow"), CS.SafetyOrange, "EdgeArrow");
            waypointArrow.rectTransform.sizeDelta = new Vector2(54, 54);
        }

        /// <summary>
        /// Builds the dispatch card: a yellow header strip, then an icon, a title, a street line
        /// and wrapped body copy, all placed from the card's top-left.
        /// </summary>
        private void BuildDispatch()
        {
            dispatch = UI.Rect(root, "DispatchPopup");
            UI.Place(dispatch, new Vector2(0.5f, 1f), new Vector2(0f, -120f), new Vector2(760, 250), new Vector2(0.5f, 1f));
            UI.Stretch(UI.Panel(dispatch, CS.Paper).rectTransform, 0, 0, 0, 0);
            var head = UI.Img(dispatch, UiSprites.Rounded, CS.SafetyYellow, "Header");
            UI.Place(head.rectTransform, new Vector2(0f, 1f), Vector2.zero, new Vector2(760, 64), new Vector2(0f, 1f));
            var headIcon = UI.Img(head.transform, Icons.Get("radio"), CS.Charcoal);
            UI.Place(headIcon.rectTransform, new Vector2(0f, 0.5f), new Vector2(18f, 0f), new Vector2(46, 46), new Vector2(0f, 0.5f));
            var headText = UI.Text(head.transform, "CITY DISPATCH  •  CREW 12", 32f, UI.Bold, CS.Charcoal);
            UI.Stretch(headText.rectTransform, 74, 0, 10, 0);
            headText.characterSpacing = 2f;
            dispatchIcon = UI.Img(dispatch, Icons.Get("tree"), CS.Charcoal, "Icon");
            UI.Place(dispatchIcon.rectTransform, new Vector2(0f, 1f), new Vector2(24f, -84f), new Vector2(84, 84), new Vector2(0f, 1f));
            dispatchTitle = UI.Text(dispatch, "FALLEN TREE", 54f, UI.Heavy, CS.Charcoal, TextAlignmentOptions.TopLeft);
            UI.Place(dispatchTitle.rectTransform, new Vector2(0f, 1f), new Vector2(128f, -74f), new Vector2(600, 60), new Vector2(0f, 1f));
            dispatchStreet = UI.Text(dispatch, "Maple Street", 32f, UI.Bold, CS.SafetyOrange, TextAlignmentOptions.TopLeft);
            UI.Place(dispatchStreet.rectTransform, new Vector2(0f, 1f), new Vector2(130f, -132f), new Vector2(600, 40), new Vector2(0f, 1f));
            // The body copy starts empty. With Normal wrapping it breaks lines within its 712
            // width instead of running past the card.
            dispatchCopy = UI.Text(dispatch, "", 26f, UI.Semi, CS.CharcoalSoft, TextAlignmentOptions.TopLeft);
            UI.Place(dispatchCopy.rectTransform, new Vector2(0f, 1f), new Vector2(24f, -178f), new Vector2(712, 64), new Vector2(0f, 1f));
            dispatchCopy.textWrappingMode = TextWrappingModes.Normal;
            // The card is fully built but starts inactive, so nothing shows until it is turned on.
            dispatch.gameObject.SetActive(false);
        }

        /// <summary>
        /// Builds the job-complete banner, the floating wage text and the large countdown number.
        /// </summary>
        private void BuildBanner()
        {
            banner = UI.Rect(root, "Banner");
            UI.Place(banner, new Vector2(0.5f, 0.5f), new Vector2(0f, 180f), new Vector2(700, 170));
            bannerBg = UI.Panel(banner, CS.Go);
            UI.Stretch(bannerBg.rectTransform, 0, 0, 0, 0);
            banner.localRotation = Quaternion.Euler(0f, 0f, -3f);   // hand-stamped feel
            bannerText = UI.Text(banner, "JOB COMPLETE", 72f, UI.Heavy, Color.white, TextAlignmentOptions.Center);
            UI.Place(bannerText.rectTransform, new Vector2(0.5f, 1f), new Vector2(0f, -10f), new Vector2(680, 90), new Vector2(0.5f, 1f));
            bannerText.outlineWidth = 0.15f;
            bannerText.outlineColor = new Color32(20, 60, 25, 255);
            bannerSub = UI.Text(banner, "+$9,500 WAGES", 36f, UI.Bold, Color.white, TextAlignmentOptions.Center);
            UI.Place(bannerSub.rectTransform, new Vector2(0.5f, 0f), new Vector2(0f, 14f), new Vector2(680, 50), new Vector2(0.5f, 0f));
            banner.gameObject.SetActive(false);
            // The wage text is a child of root and not of the banner. It is therefore not hidden
            // along with the banner, and it does not inherit the banner's -3 degree tilt.
            wageFly = UI.Text(root, "", 44f, UI.Heavy, new Color(0.55f, 1f, 0.50f), TextAlignmentOptions.Center, "WageFly");
            UI.Place(wageFly.rectTransform, new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(500, 60));
            wageFly.outlineWidth = 0.25f;
            wageFly.outlineColor = new Color32(20, 60, 25, 255);
            // With raycastTarget off, the text never blocks pointer clicks on widgets beneath it.
            wageFly.raycastTarget = false;
            wageFly.gameObject.SetActive(false);
            // Unlike the banner and the wage text, the countdown is not deactivated here, so it
            // stays visible after building until other code hides it.
            countdown = UI.Text(root, "3", 200f, UI.Heavy, CS.SafetyYellow, TextAlignmentOptions.Center, "Countdown");
            UI.Place(countdown.rectTransform, new Vector2(0.5f, 0.5f), new Vector2(0f, 120f), new Vector2(900, 260));
            countdown.outlineWidth = 0.18f;
            countdown.outlineColor = new Color32(20, 22, 26, 255);
        }

        // Bottom-right key-hint tray: a vertical stack of "[KEY] ACTION" rows.
        private void BuildHints()
        {
            hints = UI.Rect(root, "Hints");
            // The CanvasGroup fades the whole tray at once. Alpha 0 with raycasts and interaction
            // off makes the tray invisible and lets clicks pass through while it is built.
            hintsGroup = hints.gameObject.AddComponent<CanvasGroup>();
            hintsGroup.alpha = 0f;
            hintsGroup.blocksRaycasts = false;
            hintsGroup.interactable = false;
            UI.Place(hints, new Vector2(1f, 0f), new Vector2(-24f, 24f), new Vector2(300, 260), new Vector2(1f, 0f));
            // The vertical list does not control child widths, so each row keeps its own 240 width
            // and lines up on the right.
            UI.VList(hints, 8f, TextAnchor.LowerRight).childControlWidth = false;
            // Five rows are built, which caps the number of hints SetHints can show.
            for (int i = 0; i < 5; i++)
            {
                var row = UI.Rect(hints, "Hint" + i);
                row.sizeDelta = new Vector2(240, 46);
                // The layout group reads these preferred sizes when it stacks the rows. Each row
                // is 46 tall, with an 8 gap between rows.
                var le = row.gameObject.AddComponent<LayoutElement>();
                le.preferredHeight = 46; le.preferredWidth = 240;
                var bg = UI.Img(row, UiSprites.RoundedSmall, new Color(0.10f, 0.12f, 0.15f, 0.82f), "Bg");
                UI.Stretch(bg.rectTransform, 0, 0, 0, 0);
                var key = UI.Img(row, UiSprites.RoundedSmall, CS.OffWhite, "Key");
                UI.Place(key.rectTransform, new Vector2(0f, 0.5f), new Vector2(6f, 0f), new Vector2(58, 36), new Vector2(0f, 0.5f));
                var keyText = UI.Text(key.transform, "E", 24f, UI.Bold, CS.Charcoal, TextAlignmentOptions.Center);
                UI.Stretch(keyText.rectTransform, 0, 0, 0, 0);
                var actionText = UI.Text(row, "PICK UP", 24f, UI.Bold, Color.white);
                UI.Stretch(actionText.rectTransform, 74, 0, 6, 0);
                // Auto-sizing shrinks long labels instead of clipping them: the action text goes
                // from 24 down to 15, and the key text down to 13.
                actionText.enableAutoSizing = true; actionText.fontSizeMin = 15f; actionText.fontSizeMax = 24f;
                keyText.enableAutoSizing = true; keyText.fontSizeMin = 13f; keyText.fontSizeMax = 24f;
                // Tuple order is (key text, action text, row). SetHints relies on it through
                // Item1, Item2 and Item3.
                hintRows.Add((keyText, actionText, row));
            }
        }

        // Swap the visible hint rows to (key, action) pairs; unused rows hide.
        private void SetHints(params (string key, string action)[] rows)
        {
            // Only rows that BuildHints created are touched. Extra pairs beyond five are ignored,
            // and calling this before BuildHints does nothing.
            for (int i = 0; i < hintRows.Count; i++)
            {
                // Example: SetHints(("E","PICK UP"),("Q","READY")) shows rows 0 and 1 and hides
                // rows 2 to 4. A call with no arguments hides every row. Hidden rows keep their
                // old text, and Unity layout groups skip inactive children, so the shown rows
                // close up.
                bool on = i < rows.Length;
                hintRows[i].Item3.gameObject.SetActive(on);
                if (on) { hintRows[i].Item1.text = rows[i].key; hintRows[i].Item2.text = rows[i].action; }
            }
        }

        /// <summary>
        /// Builds the lobby clipboard: a header, four crew slots, a shift-mode selector, chaos and
        /// clipboard toggles, a hint line, and the ready and start buttons.
        /// </summary>
        private void BuildLobby()
        {
            lobby = UI.Rect(root, "Lobby");
            UI.Place(lobby, new Vector2(0f, 1f), new Vector2(26f, -205f), new Vector2(520, 750), new Vector2(0f, 1f));
            UI.Stretch(UI.Panel(lobby, CS.Paper).rectTransform, 0, 0, 0, 0);
            var clip = UI.Img(lobby, UiSprites.RoundedSmall, new Color(0.55f, 0.57f, 0.60f), "Clip");
            UI.Place(clip.rectTransform, new Vector2(0.5f, 1f), new Vector2(0f, 16f), new Vector2(170, 40), new Vector2(0.5f, 1f));
            var header = UI.Text(lobby, "CREW ROSTER", 48f, UI.Heavy, CS.Charcoal, TextAlignmentOptions.TopLeft);
            UI.Place(header.rectTransform, new Vector2(0f, 1f), new Vector2(28f, -34f), new Vector2(460, 56), new Vector2(0f, 1f));
            // The subtitle is stored in lobbySub and also held in the local sub for the placement
            // and sizing calls below.
            var sub = lobbySub = UI.Text(lobby, "WORK ORDER #0001  •  MUNICIPAL YARD", 22f, UI.Semi, CS.CharcoalSoft, TextAlignmentOptions.TopLeft);
            UI.Place(sub.rectTransform, new Vector2(0f, 1f), new Vector2(30f, -92f), new Vector2(460, 30), new Vector2(0f, 1f));
            sub.enableAutoSizing = true; sub.fontSizeMin = 14f; sub.fontSizeMax = 22f;
            // There is one slot per crew member, four in all. The roster list receives them in
            // slot order.
            for (int i = 0; i < 4; i++)
            {
                var row = UI.Rect(lobby, "Crew" + i);
                // Each slot sits 66 below the last: slot 0 at -136 and slot 3 at -334. With
                // 56-tall rows this leaves a 10 gap.
                UI.Place(row, new Vector2(0f, 1f), new Vector2(24f, -136 - i * 66), new Vector2(472, 56), new Vector2(0f, 1f));
                UI.Stretch(UI.Img(row, UiSprites.RoundedSmall, new Color(0f, 0f, 0f, 0.06f)).rectTransform, 0, 0, 0, 0);
                // PlayerColors is indexed 0 to 3 here, so it must hold at least four colours or
                // this throws.
                var swatch = UI.Img(row, UiSprites.RoundedSmall, CS.PlayerColors[i], "Swatch");
                UI.Place(swatch.rectTransform, new Vector2(0f, 0.5f), new Vector2(10f, 0f), new Vector2(36, 36), new Vector2(0f, 0.5f));
                var name = UI.Text(row, "— OPEN SLOT —", 30f, UI.Bold, CS.Charcoal);
                UI.Stretch(name.rectTransform, 60, 0, 140, 0);
                var status = UI.Text(row, "", 26f, UI.Bold, CS.Go, TextAlignmentOptions.MidlineRight);
                UI.Stretch(status.rectTransform, 300, 0, 14, 0);
                // Roster tuples are (swatch, name, status). Names start as the open-slot text and
                // status starts empty.
                roster.Add((swatch, name, status));
            }
            var shift = UI.Rect(lobby, "ShiftMode");
            UI.Place(shift, new Vector2(0f, 0f), new Vector2(24f, 238f), new Vector2(472, 92), new Vector2(0f, 0f));
            UI.Stretch(UI.Img(shift, UiSprites.RoundedSmall, new Color(1f, 0.8f, 0.16f, 0.9f)).rectTransform, 0, 0, 0, 0);
            shiftModeText = UI.Text(shift, "RANDOM SHIFT", 32f, UI.Heavy, CS.Charcoal, TextAlignmentOptions.Top);
            UI.Stretch(shiftModeText.rectTransform, 60, 40, 60, 8);
            shiftModeInfo = UI.Text(shift, "", 20f, UI.Semi, CS.CharcoalSoft, TextAlignmentOptions.Bottom);
            UI.Stretch(shiftModeInfo.rectTransform, 60, 10, 60, 50);
            shiftModeInfo.enableAutoSizing = true; shiftModeInfo.fontSizeMin = 14f; shiftModeInfo.fontSizeMax = 20f;
            // The two arrows step the shift mode back and forward by one through CycleMode.
            modePrev = UI.SmallButton(shift, "<", () => CycleMode(-1), 48, 72);
            UI.Place(modePrev.transform as RectTransform, new Vector2(0f, 0.5f), new Vector2(8f, 0f), new Vector2(48, 72), new Vector2(0f, 0.5f));
            modeNext = UI.SmallButton(shift, ">", () => CycleMode(1), 48, 72);
            UI.Place(modeNext.transform as RectTransform, new Vector2(1f, 0.5f), new Vector2(-8f, 0f), new Vector2(48, 72), new Vector2(1f, 0.5f));
            chaosButton = UI.SmallButton(lobby, "CHAOS: OFF  [C]", () => ToggleChaos(), 232, 50);
            UI.Place(chaosButton.transform as RectTransform, new Vector2(0f, 0f), new Vector2(24f, 178f), new Vector2(232, 50), new Vector2(0f, 0f));
            clipboardButton = UI.SmallButton(lobby, "ONE CLIPBOARD: ON  [K]", () => ToggleClipboard(), 232, 50);
            UI.Place(clipboardButton.transform as RectTransform, new Vector2(1f, 0f), new Vector2(-24f, 178f), new Vector2(232, 50), new Vector2(1f, 0f));
            lobbyHint = UI.Text(lobby, "Explore the yard. Hop in the truck. Throw a cone.", 22f, UI.Semi,
                CS.CharcoalSoft, TextAlignmentOptions.TopLeft);
            UI.Place(lobbyHint.rectTransform, new Vector2(0f, 0f), new Vector2(28f, 100f), new Vector2(470, 70), new Vector2(0f, 0f));
            lobbyHint.textWrappingMode = TextWrappingModes.Normal;
            lobbyHint.enableAutoSizing = true; lobbyHint.fontSizeMin = 14f; lobbyHint.fontSizeMax = 22f;
            readyButton = UI.SmallButton(lobby, "READY  [Q]", () => ToggleReady(), 220, 64);
            UI.Place(readyButton.transform as RectTransform, new Vector2(0f, 0f), new Vector2(24f, 26f), new Vector2(220, 64), new Vector2(0f, 0f));
            startButton = UI.SmallButton(lobby, "START SHIFT  [ENTER]", () => StartShift(), 240, 64, true);
            // Each button's label is the first TextMeshProUGUI found under it. These references
            // let other code rewrite the captions, such as the OFF/ON state.
            startLabel = startButton.GetComponentInChildren<TextMeshProUGUI>();
            readyLabel = readyButton.GetComponentInChildren<TextMeshProUGUI>();
            chaosLabel = chaosButton.GetComponentInChildren<TextMeshProUGUI>();
            clipboardLabel = clipboardButton.GetComponentInChildren<TextMeshProUGUI>();
            UI.Place(startButton.transform as RectTransform, new Vector2(1f, 0f), new Vector2(-24f, 26f), new Vector2(240, 64), new Vector2(1f, 0f));
        }
    }
}
