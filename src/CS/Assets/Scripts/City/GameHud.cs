/*
 * Builds the end-of-shift results screen once, as a hidden tree of UI objects, and later fills its
 * Polaroid photos. BuildResults lays a dimming overlay and a clipboard board under `results`. The
 * board holds the score, record, body, highlights, crew and rating text, the play-again, menu and
 * ready buttons, and a hidden write-up letter and verdict stamp. It then calls BuildInvoice and
 * BuildPhotos, which attach the invoice and the photo wall to the same `results` root beside the
 * board. The text and transform references go into fields of the partial class; UpdatePhotos reads
 * IncidentPhotos.Photos and needs BuildPhotos to have run first.
 */
using TMPro;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Rendering.Universal;

namespace PelmeTec
{
    public partial class GameHud : MonoBehaviour
    {
        /// <summary>
        /// Creation order is drawing order here: in Unity UI a later sibling draws over an earlier
        /// one, so the dim goes first, then the board, then the board's contents, then the invoice
        /// and photos. `root` must already exist when this runs.
        /// </summary>
        void BuildResults()
        {
            // Every later piece hangs off `results`, including the invoice and photo wall, so it
            // must be assigned before BuildInvoice and BuildPhotos run at the end.
            results = UI.Rect(root, "Results");
            UI.Stretch(results, 0, 0, 0, 0);
            // A 45% black image stretched over the whole results root darkens the game behind the
            // board; it is created before the board so the board draws above it.
            UI.Stretch(UI.Img(results, UiSprites.White, new Color(0, 0, 0, 0.45f), "Dim").rectTransform, 0, 0, 0, 0);

            var board = UI.Rect(results, "Clipboard");
            UI.Place(board, new Vector2(0.5f, 0.5f), new Vector2(0, -6), new Vector2(1180, 1010));
            resultsBoard = board;
            UI.Stretch(UI.Panel(board, new Color(0.55f, 0.38f, 0.22f), rounded: true, "Panel").rectTransform, 0, 0, 0, 0);
            UI.Stretch(UI.Img(board, UiSprites.RoundedSmall, CS.Paper, "Paper").rectTransform, 26, 110, 26, 60);
            // clip at the top
            UI.Place(UI.Img(board, UiSprites.RoundedSmall, new Color(0.7f, 0.72f, 0.75f), "Clip").rectTransform,
                new Vector2(0.5f, 1), new Vector2(0, 14), new Vector2(240, 86), new Vector2(0.5f, 1));
            resultsHead = UI.Text(board, "SHIFT COMPLETE", 72, UI.Heavy, CS.Charcoal,
                TextAlignmentOptions.Top, "Text");
            UI.Place(resultsHead.rectTransform, new Vector2(0.5f, 1), new Vector2(0, -84), new Vector2(1000, 84), new Vector2(0.5f, 1));
            UI.Place(UI.Img(board, UiSprites.White, new Color(0, 0, 0, 0.15f), "Image").rectTransform,
                new Vector2(0.5f, 1), new Vector2(0, -174), new Vector2(1060, 3), new Vector2(0.5f, 1));

            // The left column stacks downward with each block starting just below the one before.
            // The total spans -190 to -246 (56 tall), the record spans -246 to -292 (46 tall), and
            // the body starts at -298.
            resultsTotal = UI.Text(board, "", 44, UI.Bold, CS.Charcoal, TextAlignmentOptions.TopLeft, "Text");
            UI.Place(resultsTotal.rectTransform, new Vector2(0, 1), new Vector2(66, -190), new Vector2(500, 56), new Vector2(0, 1));
            resultsRecord = UI.Text(board, "", 26, UI.Marker, new Color(0.8f, 0.16f, 0.12f), TextAlignmentOptions.TopRight, "Text");
            UI.Place(resultsRecord.rectTransform, new Vector2(0, 1), new Vector2(66, -246), new Vector2(500, 46), new Vector2(0, 1));
            resultsRecord.alignment = TextAlignmentOptions.TopLeft;
            // TextMeshPro auto-sizing shrinks the record text from 26 down to 16 when a long line
            // would not fit its 500×46 box.
            resultsRecord.enableAutoSizing = true; resultsRecord.fontSizeMin = 16; resultsRecord.fontSizeMax = 26;
            resultsBody = UI.Text(board, "", 26, UI.Semi, CS.CharcoalSoft, TextAlignmentOptions.TopLeft, "Text");
            UI.Place(resultsBody.rectTransform, new Vector2(0, 1), new Vector2(66, -298), new Vector2(500, 480), new Vector2(0, 1));
            resultsBody.lineSpacing = 4; resultsBody.enableAutoSizing = true; resultsBody.fontSizeMin = 14; resultsBody.fontSizeMax = 28;

            // right: shift math
            UI.Place(UI.Img(board, UiSprites.White, new Color(0, 0, 0, 0.12f), "Image").rectTransform,
                new Vector2(0.5f, 1), new Vector2(0, -196), new Vector2(3, 560), new Vector2(0.5f, 1));
            // The right column hangs off the board's horizontal centre, 28 units right of the thin
            // divider line drawn at that centre.
            UI.Place(UI.Text(board, "SHIFT HIGHLIGHTS", 30, UI.Bold, CS.Charcoal, TextAlignmentOptions.TopLeft, "Text").rectTransform,
                new Vector2(0.5f, 1), new Vector2(28, -194), new Vector2(500, 40), new Vector2(0, 1));
            // The stats text keeps a fixed 26 size with no auto-size, so its 230-tall box ends at
            // -468, just above the crew heading at -490.
            resultsStats = UI.Text(board, "", 26, UI.Semi, CS.CharcoalSoft, TextAlignmentOptions.TopLeft, "Text");
            UI.Place(resultsStats.rectTransform, new Vector2(0.5f, 1), new Vector2(28, -238), new Vector2(510, 230), new Vector2(0, 1));
            resultsStats.lineSpacing = 4;

            // crew report: under the highlights
            UI.Place(UI.Text(board, "CREW EVALUATIONS", 30, UI.Bold, CS.Charcoal, TextAlignmentOptions.TopLeft, "Text").rectTransform,
                new Vector2(0.5f, 1), new Vector2(28, -490), new Vector2(500, 40), new Vector2(0, 1));
            // Crew lines can vary in number, so this block auto-sizes from 24 down to 12 to stay
            // inside its 250-tall box.
            resultsCrew = UI.Text(board, "", 24, UI.Semi, CS.CharcoalSoft, TextAlignmentOptions.TopLeft, "Text");
            UI.Place(resultsCrew.rectTransform, new Vector2(0.5f, 1), new Vector2(28, -534), new Vector2(510, 250), new Vector2(0, 1));
            resultsCrew.lineSpacing = 2; resultsCrew.enableAutoSizing = true; resultsCrew.fontSizeMin = 12; resultsCrew.fontSizeMax = 24;
            // Anchored at the board's bottom-right with a bottom-centre pivot, so the 3-degree
            // tilt turns the rating around its lower middle.
            resultsRating = UI.Text(board, "", 40, UI.Marker, new Color(0.8f, 0.16f, 0.12f), TextAlignmentOptions.Center, "Text");
            UI.Place(resultsRating.rectTransform, new Vector2(1, 0), new Vector2(-360, 146), new Vector2(620, 92), new Vector2(0.5f, 0));
            resultsRating.rectTransform.localRotation = Quaternion.Euler(0, 0, 3);
            resultsRating.textWrappingMode = TextWrappingModes.Normal;   // one liner or two, never three
            resultsRating.enableAutoSizing = true; resultsRating.fontSizeMin = 20; resultsRating.fontSizeMax = 34;

            // buttons at the bottom
            playAgain = UI.SmallButton(board, "PLAY AGAIN", () => ShiftManager.Instance?.HostPlayAgain(), 260, 70, buy: true);
            UI.Place(playAgain.transform as RectTransform, new Vector2(0.5f, 0), new Vector2(-140, 26), new Vector2(260, 70));
            // Passes null to ReturnToMenu and, like PLAY AGAIN, does nothing when
            // NetSession.Instance is null.
            UI.Place(UI.SmallButton(board, "MAIN MENU", () => NetSession.Instance?.ReturnToMenu(null), 260, 70).transform as RectTransform,
                new Vector2(0.5f, 0), new Vector2(140, 26), new Vector2(260, 70));
            // READY toggle, in the same spot as PLAY AGAIN
            resultsReadyButton = UI.SmallButton(board, "READY  [Q]", ToggleReady, 260, 70);
            // Uses the same placement arguments as playAgain, and because it is created later it
            // draws over PLAY AGAIN whenever both are active.
            UI.Place(resultsReadyButton.transform as RectTransform, new Vector2(0.5f, 0), new Vector2(-140, 26), new Vector2(260, 70));
            // Depends on SmallButton giving the button a child named "Label" with a
            // TextMeshProUGUI; if Find returns null, the GetComponent call throws.
            resultsReadyLabel = resultsReadyButton.transform.Find("Label").GetComponent<TextMeshProUGUI>();
            // Sits at the board's bottom-left beside the buttons; white text with auto-size 21
            // down to 14 and wrapping lets longer waiting lists fit in two lines.
            resultsWait = UI.Text(board, "", 21, UI.Semi, Color.white, TextAlignmentOptions.MidlineLeft, "Text");
            UI.Place(resultsWait.rectTransform, new Vector2(0, 0), new Vector2(34, 26), new Vector2(300, 70), new Vector2(0, 0));
            resultsWait.textWrappingMode = TextWrappingModes.Normal;        // "WAITING ON: 2 players" wraps
            resultsWait.enableAutoSizing = true; resultsWait.fontSizeMin = 14; resultsWait.fontSizeMax = 21;
            // Anchored bottom-left above the wait text at y 118 and tilted 2 degrees; auto-size
            // keeps longer lines inside 440×50.
            resultsGary = UI.Text(board, "", 28, UI.Marker, CS.Charcoal, TextAlignmentOptions.MidlineLeft, "Text");
            UI.Place(resultsGary.rectTransform, new Vector2(0, 0), new Vector2(60, 118), new Vector2(440, 50), new Vector2(0, 0));
            resultsGary.enableAutoSizing = true; resultsGary.fontSizeMin = 16; resultsGary.fontSizeMax = 28;
            resultsGary.rectTransform.localRotation = Quaternion.Euler(0, 0, 2);

            // the WRITE UP letter, under the result
            letter = UI.Rect(board, "WriteUpLetter");
            // The letter sits almost exactly over the left-column body (50,-300 against 66,-298).
            // Because it is created after that text, it covers the body whenever it is shown.
            UI.Place(letter, new Vector2(0, 1), new Vector2(50, -300), new Vector2(560, 380), new Vector2(0, 1));
            letter.localRotation = Quaternion.Euler(0, 0, -3);
            // The shadow is an offset copy of the letter's rounded shape at 30% black, drawn
            // before the paper so it peeks out from behind.
            UI.Stretch(UI.Img(letter, UiSprites.RoundedSmall, new Color(0, 0, 0, 0.3f), "Shadow").rectTransform, 8, -8, -8, 8);
            UI.Stretch(UI.Img(letter, UiSprites.RoundedSmall, new Color(1f, 0.98f, 0.9f), "Paper").rectTransform, 0, 0, 0, 0);
            letterText = UI.Text(letter, "", 24, UI.Semi, CS.Charcoal, TextAlignmentOptions.TopLeft, "Text");
            UI.Stretch(letterText.rectTransform, 26, 70, 26, 22);
            letterText.textWrappingMode = TextWrappingModes.Normal;
            letterText.enableAutoSizing = true; letterText.fontSizeMin = 14; letterText.fontSizeMax = 24;
            // The big WRITTEN UP mark sits near the letter's bottom and is rotated 12 degrees on
            // top of the letter's own -3.
            var cp = UI.Text(letter, "WRITTEN UP", 64, UI.Heavy, new Color(0.82f, 0.12f, 0.1f, 0.85f), TextAlignmentOptions.Center, "Text");
            UI.Place(cp.rectTransform, new Vector2(0.5f, 0), new Vector2(40, 40), new Vector2(460, 80), new Vector2(0.5f, 0));
            cp.rectTransform.localRotation = Quaternion.Euler(0, 0, 12);
            // The letter starts hidden; nothing in this method shows it.
            letter.gameObject.SetActive(false);

            // rubber stamp for the verdict
            resultsStamp = UI.Rect(board, "VerdictStamp");
            // A centre pivot makes the -9 degree tilt rotate the stamp about its own middle, not
            // about a corner.
            UI.Place(resultsStamp, new Vector2(0, 1), new Vector2(300, -640), new Vector2(330, 92), new Vector2(0.5f, 0.5f));
            resultsStamp.localRotation = Quaternion.Euler(0, 0, -9);
            var red = new Color(0.8f, 0.14f, 0.1f, 0.78f);
            var rim = UI.Img(resultsStamp, UiSprites.Frame, red, "Rim");
            // Sliced drawing keeps the frame sprite's borders a fixed thickness while the 330×92
            // rectangle stretches between them.
            rim.type = Image.Type.Sliced; UI.Stretch(rim.rectTransform, 0, 0, 0, 0);
            resultsStampText = UI.Text(resultsStamp, "APPROVED", 52, UI.Heavy, red, TextAlignmentOptions.Center, "Text");
            UI.Stretch(resultsStampText.rectTransform, 14, 6, 14, 6);
            resultsStampText.enableAutoSizing = true; resultsStampText.fontSizeMin = 24; resultsStampText.fontSizeMax = 52;
            resultsStampText.characterSpacing = 4f;
            // Turning raycastTarget off stops the stamp from catching pointer events meant for
            // anything under it. This must run before the SetActive(false) below, because
            // GetComponentsInChildren() without includeInactive skips inactive objects.
            foreach (var g in resultsStamp.GetComponentsInChildren<Graphic>()) g.raycastTarget = false;
            resultsStamp.gameObject.SetActive(false);

            // the rest is flavor: invoice over there, photos lean on the desk edge
            BuildInvoice();
            BuildPhotos();

            // demo only: a little note leading to the full game
            if (Demo.Build) BuildFullGameNote(board);

            // The whole screen is built hidden; showing it is left to other code in the class.
            results.gameObject.SetActive(false);
        }

        // Yellow sticky at the board's corner.
        void BuildFullGameNote(RectTransform board)
        {
            var f = UI.Rect(board, "FullGameNote");
            // Anchored to the board's top-right with a top-right pivot; the positive 34,34 offset
            // pushes the note past that corner so it overhangs the board.
            UI.Place(f, new Vector2(1, 1), new Vector2(34, 34), new Vector2(330, 200), new Vector2(1, 1));
            f.localRotation = Quaternion.Euler(0, 0, 4);
            UI.Stretch(UI.Img(f, UiSprites.Edge, new Color(0, 0, 0, 0.25f), "Shadow").rectTransform, 6, -6, -6, 6);
            UI.Stretch(UI.Img(f, UiSprites.Edge, new Color(1f, 0.89f, 0.33f), "Paper").rectTransform, 0, 0, 0, 0);
            // The size tags scale relative to the base size of 30, so the middle line renders at
            // about 18.6 and the last at about 23.4.
            var t = UI.Text(f, "LIKED THE SHIFT?\n<size=62%>The full game opens the whole town: 22 calls, the north side and chaos modifiers.</size>\n<size=78%><color=#b8321e>COMING TO STEAM</color></size>",
                30, UI.Heavy, CS.Charcoal, TextAlignmentOptions.Center, "Text");
            UI.Stretch(t.rectTransform, 16, 14, 16, 12);
            t.textWrappingMode = TextWrappingModes.Normal;
        }

        // ---------- incident photos (Polaroids on the desk) ----------
        void BuildPhotos()
        {
            photoWall = UI.Rect(results, "IncidentPhotos");
            // The wall is anchored to the screen's left-middle and first sized for three frames;
            // UpdatePhotos later resizes its height to the photo count.
            UI.Place(photoWall, new Vector2(0, 0.5f), new Vector2(18, 0), new Vector2(330, PolaroidStep * 3), new Vector2(0, 0.5f));
            // Exactly three frames are built here, and UpdatePhotos never adds more, so at most
            // three photos are ever shown.
            for (int i = 0; i < 3; i++)
            {
                var frame = UI.Rect(photoWall, "Polaroid" + i);
                // Frames alternate sideways and step down by PolaroidStep. For example, i=0 sits
                // at x -6, y -8; i=1 at x 8, y -PolaroidStep-8; i=2 at x -6, y -2*PolaroidStep-8.
                UI.Place(frame, new Vector2(0.5f, 1), new Vector2(i % 2 == 0 ? -6 : 8, -i * PolaroidStep - 8),
                    new Vector2(310, 262), new Vector2(0.5f, 1));
                frame.localRotation = Quaternion.Euler(0, 0, i == 0 ? 3.5f : i == 1 ? -2.5f : 2f);
                UI.Stretch(UI.Img(frame, UiSprites.Edge, new Color(0, 0, 0, 0.3f), "Shadow").rectTransform, 6, -6, -6, 6);
                UI.Stretch(UI.Img(frame, UiSprites.Edge, new Color(0.98f, 0.97f, 0.94f), "Paper").rectTransform, 0, 0, 0, 0);
                // A RawImage is used because the photo arrives as a plain Texture, which is
                // assigned directly in UpdatePhotos with no sprite needed.
                var go = new GameObject("Shot", typeof(RectTransform), typeof(RawImage));
                go.transform.SetParent(frame, false);
                var shot = go.GetComponent<RawImage>();
                UI.Place(shot.rectTransform, new Vector2(0.5f, 1), new Vector2(0, -12), new Vector2(286, 161), new Vector2(0.5f, 1));
                var rim = UI.Img(frame, UiSprites.Frame, new Color(0.98f, 0.97f, 0.94f), "Rim");
                // w is the rim thickness. The rim is 286+12 by 161+12 (298×173) and starts 6
                // higher at y -6, so it overlaps the shot by 6 on every side.
                rim.type = Image.Type.Sliced; float w = 6;
                UI.Place(rim.rectTransform, new Vector2(0.5f, 1), new Vector2(0, -12 + w),
                    new Vector2(286 + w * 2, 161 + w * 2), new Vector2(0.5f, 1));
                // The tape's positive y of 12 lifts it above the frame's top edge so it appears to
                // hold the photo up.
                var tape = UI.Img(frame, UiSprites.Edge, new Color(1, 1, 1, 0.6f), "Tape");
                UI.Place(tape.rectTransform, new Vector2(0.5f, 1), new Vector2(0, 12), new Vector2(96, 26), new Vector2(0.5f, 1));
                tape.rectTransform.localRotation = Quaternion.Euler(0, 0, -4);
                var cap = UI.Text(frame, "", 24, UI.Marker, CS.Charcoal, TextAlignmentOptions.Center, "Text");
                UI.Place(cap.rectTransform, new Vector2(0.5f, 0), new Vector2(0, 8), new Vector2(286, 76), new Vector2(0.5f, 0));
                cap.textWrappingMode = TextWrappingModes.Normal;
                cap.enableAutoSizing = true; cap.fontSizeMin = 14; cap.fontSizeMax = 24;
                // UpdatePhotos looks each frame up by index in this list, so index i always shows
                // photo i.
                polaroids.Add((frame, shot, cap));
            }
            // Done while the wall is still active so that GetComponentsInChildren finds every
            // graphic before the wall is hidden below.
            foreach (var g in photoWall.GetComponentsInChildren<Graphic>()) g.raycastTarget = false;
            photoWall.gameObject.SetActive(false);
        }

        /// <summary>
        /// fit is used as the board's scale when measuring free space. BuildPhotos must have run,
        /// since this reads photoWall and polaroids.
        /// </summary>
        void UpdatePhotos(float fit)
        {
            var shots = IncidentPhotos.Photos;
            // With no photos, the wall stays hidden and nothing else is touched.
            photoWall.gameObject.SetActive(shots.Count > 0);
            if (shots.Count == 0) return;
            // shrink when there isn't room for the wall beside the board
            float canvasW = root.rect.width, canvasH = root.rect.height;
            // 590 matches half of the board's 1180 width, so room is the gap from the board's
            // scaled edge to the screen edge, less 12. For example, a 1920-wide canvas with fit 1
            // gives 960-590-12 = 358.
            float room = canvasW * 0.5f - 590 * fit - 12;
            // The width term is clamped to 0.45–1, but the Min sits outside the clamp, so a tall
            // stack on a short canvas can push the scale below 0.45. Example: room 358 gives 1.02,
            // which clamps to 1. A 1280-wide canvas gives 38/350 ≈ 0.11, which clamps to 0.45.
            float scale = Mathf.Min(Mathf.Clamp(room / 350f, 0.45f, 1f),
                                    canvasH * 0.92f / (shots.Count * PolaroidStep + 20));
            photoWall.localScale = Vector3.one * scale;
            // The height follows the photo count, plus 20 of padding, matching the denominator
            // used for the height limit above.
            photoWall.sizeDelta = new Vector2(330, shots.Count * PolaroidStep + 20);
            // Frames beyond the photo count are hidden. If there are more photos than the three
            // frames, the extra photos are not shown.
            for (int i = 0; i < polaroids.Count; i++)
            {
                bool on = i < shots.Count;
                polaroids[i].frame.gameObject.SetActive(on);
                if (!on) continue;
                polaroids[i].shot.texture = shots[i].Tex;
                polaroids[i].cap.text = shots[i].Caption;
            }
        }

        // Damage invoice / ledger — the crew receives the bill.
        void BuildInvoice()
        {
            invoice = UI.Rect(results, "DamageInvoice");
            // Anchored to the screen's right-middle with a top-right pivot raised 420. The
            // 820-tall sheet therefore spans from 420 above the middle to 400 below, 18 in from
            // the right edge.
            UI.Place(invoice, new Vector2(1, 0.5f), new Vector2(-18, 420), new Vector2(340, 820), new Vector2(1, 1));
            invoice.localRotation = Quaternion.Euler(0, 0, -2.5f);
            UI.Stretch(UI.Img(invoice, UiSprites.Edge, new Color(0, 0, 0, 0.25f), "Shadow").rectTransform, 6, -6, -6, 6);
            UI.Stretch(UI.Img(invoice, UiSprites.Edge, new Color(1f, 0.99f, 0.95f), "Paper").rectTransform, 0, 0, 0, 0);
            UI.Place(UI.Img(invoice, UiSprites.Edge, new Color(0.8f, 0.16f, 0.12f), "Band").rectTransform,
                new Vector2(0.5f, 1), Vector2.zero, new Vector2(340, 12), new Vector2(0.5f, 1));
            UI.Place(UI.Text(invoice, "DAMAGE INVOICE", 36, UI.Heavy, CS.Charcoal, TextAlignmentOptions.Top, "Text").rectTransform,
                new Vector2(0.5f, 1), new Vector2(0, -24), new Vector2(310, 44), new Vector2(0.5f, 1));
            UI.Place(UI.Text(invoice, "Dept. of Public Works  •  Billed to: THE CREW", 17, UI.Semi, CS.CharcoalSoft, TextAlignmentOptions.Top, "Text").rectTransform,
                new Vector2(0.5f, 1), new Vector2(0, -68), new Vector2(310, 24), new Vector2(0.5f, 1));
            UI.Place(UI.Img(invoice, UiSprites.Edge, new Color(0, 0, 0, 0.35f), "Image").rectTransform,
                new Vector2(0.5f, 1), new Vector2(0, -97), new Vector2(300, 5), new Vector2(0.5f, 1));
            invoiceBody = UI.Text(invoice, "", 20, UI.Semi, CS.Charcoal, TextAlignmentOptions.TopLeft, "Text");
            // The item list is a 300×560 box below the header rule at -97; auto-size between 20
            // and 12 keeps long lists inside it.
            UI.Place(invoiceBody.rectTransform, new Vector2(0.5f, 1), new Vector2(0, -110), new Vector2(300, 560), new Vector2(0.5f, 1));
            invoiceBody.lineSpacing = 2;
            invoiceBody.enableAutoSizing = true; invoiceBody.fontSizeMin = 12; invoiceBody.fontSizeMax = 20;
            UI.Place(UI.Img(invoice, UiSprites.Edge, new Color(0, 0, 0, 0.35f), "Image").rectTransform,
                new Vector2(0.5f, 0), new Vector2(0, 131), new Vector2(300, 5), new Vector2(0.5f, 0));
            // The total and the red stamp text are anchored to the invoice's bottom and sit under
            // the lower rule at y 131.
            invoiceTotal = UI.Text(invoice, "", 32, UI.Heavy, CS.Charcoal, TextAlignmentOptions.TopLeft, "Text");
            UI.Place(invoiceTotal.rectTransform, new Vector2(0.5f, 0), new Vector2(0, 86), new Vector2(300, 40), new Vector2(0.5f, 0));
            invoiceStamp = UI.Text(invoice, "", 30, UI.Marker, new Color(0.8f, 0.16f, 0.12f, 0.85f), TextAlignmentOptions.Center, "Text");
            UI.Place(invoiceStamp.rectTransform, new Vector2(0.5f, 0), new Vector2(0, 16), new Vector2(320, 70), new Vector2(0.5f, 0));
            invoiceStamp.rectTransform.localRotation = Quaternion.Euler(0, 0, 7);
            invoiceStamp.textWrappingMode = TextWrappingModes.Normal;     // "RECOMMEND INSPECTOR RETRAINING"
            // The invoice is never deactivated here, so it appears whenever `results` is shown.
            // Its graphics ignore raycasts like the stamp and photos do.
            foreach (var g in invoice.GetComponentsInChildren<Graphic>()) g.raycastTarget = false;
        }
    }
}
