/*
 * Builds and drives several parts of the in-game HUD. It exposes the text of HUD elements as
 * read-only snapshots, fills the end-of-shift damage invoice and splits its cost per player,
 * builds the pause menu with its voice controls, runs the mic status pill, and forwards host-only
 * lobby actions to ShiftManager RPCs. The leave, quit and call-off buttons share one pattern: a
 * click handler stores an unscaled-time deadline in a field, and UpdateCallOff reads it each frame
 * to swap the label. BuildPause and BuildMicPill assign the fields that the refresh and update
 * methods read, so they must run first.
 */
using System.Collections.Generic;
using System.Text;
using TMPro;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.Rendering.Universal;
using UnityEngine.UI;

namespace PelmeTec
{
    public partial class GameHud : MonoBehaviour
    {
        // ——————————————————————————————————————————
        public bool Paused => paused;
        public Tips TipsUi => tips;
        public SettingsPanel SettingsUi => settings;

        /// <summary>
        /// Timed elements count as shown while their remaining time is positive; the other getters
        /// check activeSelf, and all of them return null when the element is not shown.
        /// </summary>
        public string ToastText => toastTime > 0 ? toast.text : null;
        public string CardObjectiveText => card.gameObject.activeSelf ? cardObjective.text : null;
        public string TimerText => timerPill.gameObject.activeSelf ? timerText.text : null;
        public string DamageMeterText => damageMeter.gameObject.activeSelf ? damageText.text : null;
        public string RadioText => radioTime > 0 ? radioText.text : null;
        public bool KnockedOutShown => koOverlay.gameObject.activeSelf;
        public string SnackChipText => snackChip.gameObject.activeSelf ? snackText.text : null;
        /// <summary>
        /// activeInHierarchy means a hidden parent also makes this false.
        /// </summary>
        public bool WriteUpShown => letter && letter.gameObject.activeInHierarchy;
        /// <summary>
        /// The results getters only check that the text object exists, so they return its text even
        /// while the results screen is hidden.
        /// </summary>
        public string GaryText => resultsGary ? resultsGary.text : null;
        public string ResultsJobsText => resultsBody ? resultsBody.text : null;
        public string ResultsTotalText => resultsTotal ? resultsTotal.text : null;
        public string ResultsRecordText => resultsRecord ? resultsRecord.text : null;
        public string InvoiceText => invoiceBody ? invoiceBody.text : null;
        public string ResultsCrewText => resultsCrew ? resultsCrew.text : null;
        public string BannerText => banner.gameObject.activeSelf ? bannerText.text : null;
        public string GigNoteText => gigNote.gameObject.activeSelf ? gigText.text : null;
        public string PayMeterText => damageMeter.gameObject.activeSelf ? payText.text : null;
        public string ResultsReadyText => resultsWait ? resultsWait.text : null;

        // ——————————————————————————————————————————
        void UpdateInvoice(ShiftManager sm, int propertyDamage)
        {
            float SW = root.rect.width, SH = root.rect.height;
            // The board's scale fits 1010 units of height into 88% of the screen and 1180 of width
            // into the screen minus 40, and it never scales up. At 1920×1080 that is min(1,
            // 950.4/1010 = 0.941, 1880/1180 = 1.59) = 0.941.
            float s = Mathf.Min(1f, SH * 0.88f / 1010f, (SW - 40) / 1180f);
            resultsBoard.localScale = Vector3.one * s;

            // The damage bill sits beside the board and shrinks when there is little room to its left.
            float invoiceScale = Mathf.Min(Mathf.Clamp((SW * 0.5f - 590 * s - 12) / 350, 0.55f, 1f), SH * 0.92f / 820);
            // At 1920×1080 with s = 0.941: (960 − 555.2 − 12)/350 = 1.12, which clamps to 1. The
            // height cap 993.6/820 = 1.21 does not bind, so the bill draws at full size.
            invoice.localScale = Vector3.one * invoiceScale;
            UpdatePhotos(s);
            // The vertical offset is multiplied by the bill's own scale, so a shrunken bill keeps
            // the same relative position.
            invoice.anchoredPosition = new Vector2(-18, 410 * invoiceScale);

            List<DamageLine> tally = new();
            foreach (var l in sm.Bill) tally.Add(l);          // biggest line first
            tally.Sort((a, b) => b.Total.CompareTo(a.Total));
            var sb = new StringBuilder();
            int total = 0;
            for (int i = 0; i < tally.Count; i++)
            {
                total += tally[i].Total;
                // With 16 or fewer lines every line is printed. With more, only the first 15 are
                // printed and the rest are folded into one summary line, so the bill never exceeds
                // 16 lines. Total still adds up every line.
                if (i < 15 || tally.Count <= 16)
                {
                    var kind = (DamageKind)tally[i].Kind;
                    // The ×N count is shown only for repeated kinds that have a positive catalog
                    // cost.
                    string mult = tally[i].Count > 1 && DamageCatalog.Cost(kind) > 0 ? $" <color=#6b7078>×{tally[i].Count}</color>" : "";
                    sb.Append($"{DamageCatalog.Label(kind)}{mult}<pos=70%>${tally[i].Total:N0}\n");
                }
            }
            if (tally.Count > 16)
            {
                int rest = 0;
                // Example: with 20 lines, indices 15 to 19 are summed here, and the label reads 20
                // − 16 + 1 = 5 other items.
                for (int i = 15; i < tally.Count; i++) rest += tally[i].Total;
                sb.Append($"<i>{tally.Count - 16 + 1} other items</i><pos=70%>${rest:N0}\n");
            }
            // Any damage not covered by the itemised lines becomes a Miscellaneous line. Example:
            // lines summing to $9,000 with propertyDamage 12,000 add $3,000 here, and the total
            // becomes 12,000.
            if (propertyDamage > total) sb.Append($"<i>Miscellaneous</i><pos=70%>${propertyDamage - total:N0}\n");
            total = Mathf.Max(total, propertyDamage);

            // The builder is empty only when there are no lines and no uncovered property damage.
            // Any non-empty bill gets the per-player section.
            if (sb.Length == 0) sb.Append("<i>Nothing broken.\nThe city is suspicious.</i>");
            else AppendBlame(sb, Mathf.Max(total, propertyDamage));
            invoiceBody.text = sb.ToString();
            // The body height is measured at the 300-unit text width and capped at 560. Example: H
            // = 200 gives a height of max(430, 470) = 470.
            float H = Mathf.Min(invoiceBody.GetPreferredValues(invoiceBody.text, 300f, 0).y, 560f);
            invoice.sizeDelta = new Vector2(340, Mathf.Max(430, 110 + H + 160));
            invoiceTotal.text = $"TOTAL<pos=52%>${total:N0}";
            // Checked in this order: a zero total, then a negative take-home, then totals under
            // 15,000, then everything else.
            invoiceStamp.text = total == 0 ? "SPOTLESS"
                : sm.TakeHome < 0 ? "PAYCHECK\nBOUNCED"
                : total < 15000 ? "DEDUCTED FROM\nYOUR PAYCHECK" : "SEE YOU IN\nCOURT";
        }

        // ——————————————————————————————————————————
        // Who signed for what — only interesting with more than one pair of hands around.
        static void AppendBlame(StringBuilder sb, int total)
        {
            // Each player's Damage stat is rounded and counted into billed. Only players with a
            // positive amount get a row, and destroyed entries are skipped.
            var rows = new List<(NetworkPlayer who, int cost)>();
            int billed = 0;
            foreach (var p in NetworkPlayer.ByClient.Values)
            {
                if (!p) continue;
                int d = Mathf.RoundToInt(p.Stats.Value[PStat.Damage]);
                billed += d;
                if (d > 0) rows.Add((p, d));
            }
            // If no one has a positive amount, the whole section is left out, even when the total
            // is non-zero.
            if (rows.Count == 0) return;
            rows.Sort((a, b) => b.cost.CompareTo(a.cost));
            sb.Append("<size=8>\n</size><b>BILLED TO</b>\n");
            foreach (var (p, d) in rows)
                sb.Append($"<color=#{ColorUtility.ToHtmlStringRGB(p.Color)}>■</color> {p.DisplayName.ToUpper()}<pos=70%>${d:N0}\n");
            // Cost not matched by player stats goes to one remainder line. Example: a total of
            // 12,000 with players at 7,000 and 3,000 leaves $2,000. When billed reaches or exceeds
            // the total, no remainder line appears.
            if (total - billed > 0) sb.Append($"<i>Act of God</i><pos=70%>${total - billed:N0}\n");
        }

        // ——————————————————————————————————————————
        void BuildPause()
        {
            pause = UI.Rect(root, "Pause");
            UI.Stretch(pause);
            var dim = UI.Img(pause, UiSprites.White, new Color(0, 0, 0, 0.5f), "Dim");
            UI.Stretch(dim.rectTransform);
            // A full-screen raycast target keeps clicks from reaching anything behind the menu.
            dim.raycastTarget = true;

            // Two columns — your break on the left, the crew channel on the right.
            var panel = UI.Rect(pause, "Panel");
            UI.Place(panel, new Vector2(.5f, .5f), default, new Vector2(1000, 700));
            UI.Stretch(UI.Panel(panel, CS.Paper, true, "Panel").rectTransform);
            var col = UI.Rect(panel, "Col");
            // The left column is pivoted on its left edge, 40 units in. VoiceCol below mirrors it
            // from the right edge.
            UI.Place(col, new Vector2(0, .5f), new Vector2(40, 0), new Vector2(440, 620), new Vector2(0, .5f));
            UI.VList(col, 14, TextAnchor.UpperCenter);
            UI.Text(col, "ON BREAK", 60, UI.Heavy, CS.Charcoal, TextAlignmentOptions.Center, "Text")
              .gameObject.AddComponent<LayoutElement>().preferredHeight = 76;
            resumeButton = UI.BigButton(col, "RESUME", "check", () => SetPaused(false), 420, 76);
            resumeButton.GetComponent<ButtonHighlight>().Primary = true;
            UI.BigButton(col, "SETTINGS", "gear", () => settings.Open(-1), 420, 76);
            // Two presses; only the host sees it, and only while a job is running.
            callOffButton = UI.BigButton(col, "CALL OFF THIS JOB", "exit", CallOffClicked, 420, 76);
            // The label is kept so that UpdateCallOff can rewrite it while the button is armed.
            callOffLabel = callOffButton.transform.Find("Label").GetComponent<TextMeshProUGUI>();
            copyCodeButton = UI.BigButton(col, "COPY CREW CODE", "people2", CopyCrewCode, 420, 76);
            inviteButton = UI.BigButton(col, "INVITE FRIENDS", "people2", OpenInvites, 420, 76);
            // The host leaving kicks everyone to the title.
            leaveLabel = UI.BigButton(col, "LEAVE SESSION", "exit",
                () => HostLeave(ref leaveArmedUntil, () => NetSession.Instance?.ReturnToMenu()), 420, 76)
                .transform.Find("Label").GetComponent<TextMeshProUGUI>();
            // Without a NetSession the quit button falls back to closing the application directly.
            quitLabel = UI.BigButton(col, "QUIT TO DESKTOP", "exit",
                () => HostLeave(ref quitArmedUntil, () => { if (NetSession.Instance) NetSession.Instance.QuitGame(); else Application.Quit(); }),
                420, 76)
                .transform.Find("Label").GetComponent<TextMeshProUGUI>();

            UI.Place(UI.Img(panel, UiSprites.White, new Color(0, 0, 0, .12f), "Divider").rectTransform,
                new Vector2(.5f, .5f), default, new Vector2(3, 600));
            var vcol = UI.Rect(panel, "VoiceCol");
            UI.Place(vcol, new Vector2(1, .5f), new Vector2(-40, 0), new Vector2(440, 620), new Vector2(1, .5f));
            UI.VList(vcol, 14, TextAnchor.UpperCenter);
            UI.Text(vcol, "CREW VOICE", 44, UI.Heavy, CS.Charcoal, TextAlignmentOptions.Center, "Text")
              .gameObject.AddComponent<LayoutElement>().preferredHeight = 76;
            Lbl(vcol, "MICROPHONE");
            var modes = UI.Rect(vcol, "Modes");
            modes.gameObject.AddComponent<LayoutElement>().preferredHeight = 56;
            UI.HList(modes, 8, TextAnchor.MiddleCenter);
            for (int i = 0; i < VoiceSettings.ModeNames.Length; i++)
            {
                // Each closure gets a copy of the index; capturing i would give every button the
                // final loop value.
                int m = i;
                var b = UI.SmallButton(modes, VoiceSettings.ModeNames[i], () => SetVoiceMode((VoiceMode)m), 134, 56, false);
                b.transform.Find("Label").GetComponent<TextMeshProUGUI>().fontSize = 19;
                // Buttons are stored in ModeNames order, and RefreshPauseVoice treats each list
                // index as the matching VoiceMode value.
                pauseModeButtons.Add(b.GetComponent<ButtonHighlight>());
            }
            pauseVoiceKeys = UI.Text(vcol, "", 19, UI.Semi, CS.CharcoalSoft, TextAlignmentOptions.Center);
            pauseVoiceKeys.gameObject.AddComponent<LayoutElement>().preferredHeight = 24;
            // A live level bar for a working mic, so you can see yourself coming through before anyone
            // tells you that you're quiet.
            var meter = UI.Img(vcol, UiSprites.Rounded, new Color(0, 0, 0, .18f), "MicLevel");
            var ml = meter.gameObject.AddComponent<LayoutElement>(); ml.preferredHeight = 18; ml.preferredWidth = 420;
            pauseMicFill = UI.Img(meter.transform, UiSprites.White, CS.Go, "Fill");
            UI.Stretch(pauseMicFill.rectTransform, 3, 3, 3, 3);
            // A horizontal fill starting at 0 acts as the mic level bar; its fill is stored in
            // pauseMicFill.
            pauseMicFill.type = Image.Type.Filled; pauseMicFill.fillMethod = Image.FillMethod.Horizontal;
            pauseMicFill.fillAmount = 0;
            Lbl(vcol, "COWORKERS: MUTE / VOLUME");
            // The rows container starts empty; RebuildMuteRows fills it.
            voiceRows = UI.Rect(vcol, "MuteRows");
            UI.VList(voiceRows, 10, TextAnchor.UpperCenter);
            voiceRows.gameObject.AddComponent<LayoutElement>().preferredHeight = 200;

            // Without Steam, steamFriends stays null, so the invite button stays hidden and
            // OpenInvites does nothing.
            if (SteamPlatform.On) steamFriends = SteamFriendsPanel.Build(pause);

            pause.gameObject.SetActive(false);
        }

        void SetVoiceMode(VoiceMode m)
        {
            VoiceSettings.Mode = m; RefreshPauseVoice();
        }

        void RefreshPauseVoice()
        {
            // Only the button whose index equals the current mode is highlighted.
            for (int i = 0; i < pauseModeButtons.Count; i++) pauseModeButtons[i].SetPrimary((int)VoiceSettings.Mode == i);
            var input = PlayerInputReader.Instance;
            if (input) pauseVoiceKeys.text = "HOLD " + input.Key(Act.Talk) + " TO TALK  •  HOLD " + input.Key(Act.Radio) + " FOR CREW RADIO";
            copyCodeButton.gameObject.SetActive(!string.IsNullOrEmpty(NetSession.JoinCode));
            // Invites show only when the friends panel was built and a Steam lobby is active.
            inviteButton.gameObject.SetActive(steamFriends && SteamPlatform.InLobby);
        }

        /// <summary>
        /// True only on the server while more than one client is connected, which counts the host's
        /// own client.
        /// </summary>
        static bool HostWithCrew => NetworkManager.Singleton && NetworkManager.Singleton.IsServer && NetworkManager.Singleton.ConnectedClientsIds.Count > 1;

        // A host with company asks twice; a solo host, or anyone else, is obeyed at once.
        void HostLeave(ref float armedUntil, System.Action go)
        {
            // The first press from a host with a crew arms the button for 4 seconds of unscaled
            // time and does nothing else. A press inside that window falls through and acts.
            if (HostWithCrew && Time.unscaledTime >= armedUntil) { armedUntil = Time.unscaledTime + 4f; return; }
            // Clearing the deadline means the next use asks twice again.
            armedUntil = 0;
            go();
        }

        void CallOffClicked()
        {
            var p = NetworkPlayer.Local;
            if (!p) return;
            // Unlike leave and quit, call-off always needs two presses within 4 seconds, crew or
            // not. The second press sends the RPC and closes the pause menu.
            if (Time.unscaledTime < callOffArmedUntil) { callOffArmedUntil = 0; p.CallOffJobRpc(); SetPaused(false); return; }
            callOffArmedUntil = Time.unscaledTime + 4;
        }

        void UpdateCallOff()
        {
            if (leaveLabel)
            {
                string leaveText = Time.unscaledTime < leaveArmedUntil ? "SURE? ENDS IT FOR EVERYONE" : "LEAVE SESSION";
                // Labels are written only when the text changes, not on every frame.
                if (leaveLabel.text != leaveText) leaveLabel.text = leaveText;
            }
            if (quitLabel)
            {
                string quitText = Time.unscaledTime < quitArmedUntil ? "SURE? ENDS IT FOR EVERYONE" : "QUIT TO DESKTOP";
                if (quitLabel.text != quitText) quitLabel.text = quitText;
            }
            var sm = ShiftManager.Instance;
            // The call-off button is visible only to the host while an incident is active.
            bool running = sm && sm.State.Value == ShiftState.IncidentActive
                && NetworkManager.Singleton && NetworkManager.Singleton.IsHost;
            if (callOffButton.gameObject.activeSelf != running) callOffButton.gameObject.SetActive(running);

            bool armed = Time.unscaledTime < callOffArmedUntil;
            string text = armed ? "SURE? NO PAY FOR IT" : "CALL OFF THIS JOB";
            // Returning when the text is unchanged means the highlight is touched only when the
            // armed state flips.
            if (callOffLabel.text == text) return;
            callOffLabel.text = text;
            callOffButton.GetComponent<ButtonHighlight>().SetPrimary(armed);
        }

        // Pauses first if needed, then opens the Steam friends panel.
        public void OpenInvites()
        {
            if (!steamFriends || !SteamPlatform.InLobby) return;
            if (!paused) SetPaused(true);
            steamFriends.Open();
        }

        public void CopyCrewCode()
        {
            // With no join code there is nothing to copy, and no toast appears.
            if (string.IsNullOrEmpty(NetSession.JoinCode)) return;
            GUIUtility.systemCopyBuffer = NetSession.JoinCode;
            Toast("CREW CODE " + NetSession.JoinCode + " COPIED");
        }

        // One row per coworker: colour dot, name, volume, and mute as a toggle.
        void RebuildMuteRows()
        {
            // Destroy is deferred to the end of the frame, so the old rows disappear while the new
            // ones are added below.
            foreach (Transform c in voiceRows) Destroy(c.gameObject);
            var others = new List<NetworkPlayer>(NetworkPlayer.ByClient.Values);
            // The list leaves out destroyed entries and the local player, then is sorted by colour
            // index so the row order stays stable.
            others.RemoveAll(p => !p || p == NetworkPlayer.Local);
            others.Sort((a, b) => a.ColorIndex.Value.CompareTo(b.ColorIndex.Value));
            if (others.Count == 0)
            {
                UI.Text(voiceRows, "Nobody else on the crew yet.", 22, UI.Semi, CS.CharcoalSoft, TextAlignmentOptions.Center)
                  .gameObject.AddComponent<LayoutElement>().preferredHeight = 40;
                return;
            }
            foreach (var who in others)
            {
                // This local function captures the row's player and gives the label with a (MUTED)
                // suffix when that player is muted.
                string Mute() => VoiceSettings.IsMuted(who) ? who.DisplayName + " (MUTED)" : who.DisplayName;

                bool signedIn = who.UgsPlayerId.Value.Length > 0;
                var row = UI.Rect(voiceRows, "Row");
                row.gameObject.AddComponent<LayoutElement>().preferredHeight = 56;
                UI.HList(row, 8, TextAnchor.MiddleCenter);
                // The label is declared before the button so that the click lambda can reach it
                // once it is assigned after creation.
                TextMeshProUGUI lbl = null;
                var b = UI.SmallButton(row, Mute(), () =>
                {
                    // Muting sets the volume to 0; unmuting restores that player's UnmutePercent.
                    VoiceSettings.SetVolume(who, VoiceSettings.IsMuted(who) ? VoiceSettings.UnmutePercent(who) : 0);
                    if (lbl) lbl.text = Mute();
                }, 200, 56, false);
                lbl = b.transform.Find("Label").GetComponent<TextMeshProUGUI>();
                lbl.enableAutoSizing = true; lbl.fontSizeMin = 14; lbl.fontSizeMax = 22;
                UI.Stretch(lbl.rectTransform, 34, 0, 8, 0);
                // Coworkers with an empty UgsPlayerId get disabled mute and volume controls.
                b.interactable = signedIn;
                UI.Place(UI.Img(b.transform, UiSprites.Circle, who.Color, "Dot").rectTransform,
                    new Vector2(0, .5f), new Vector2(12, 0), new Vector2(18, 18), new Vector2(0, .5f));
                // Scoped: dragging one coworker's slider only writes that coworker's volume.
                TextMeshProUGUI pct = null;
                // The slider position is the stored volume halved, and each drag writes back twice
                // the position, rounded to an int.
                Slider s = UI.Slider(row, VoiceSettings.PlayerVolume(who) / 2f,
                    v =>
                    {
                        VoiceSettings.SetVolume(who, Mathf.RoundToInt(v * 2f));
                        if (pct) pct.text = SettingsPanel.Pct(VoiceSettings.PlayerVolume(who));
                    }, 148);
                s.interactable = signedIn;     // volume is keyed by the coworker's signed-in player id
                pct = UI.Text(row, SettingsPanel.Pct(VoiceSettings.PlayerVolume(who)),
                    22, UI.Bold, CS.Charcoal, TextAlignmentOptions.Right);
                pct.gameObject.AddComponent<LayoutElement>().preferredWidth = 56;
            }
        }

        // The pill says what the mic is doing in plain words.
        void BuildMicPill()
        {
            micPill = UI.Rect(root, "MicPill");
            // The pill is anchored bottom-left and starts hidden; UpdateMic shows it each frame
            // when voice is present.
            UI.Place(micPill, new Vector2(0, 0), new Vector2(256, 24), new Vector2(300, 50), new Vector2(0, 0));
            micBg = UI.Img(micPill, UiSprites.RoundedSmall, new Color(.1f, .12f, .15f, .82f), "Image");
            UI.Stretch(micBg.rectTransform);
            micIcon = UI.Img(micPill, Icons.Get("speaker"), Color.white, "Icon");
            UI.Place(micIcon.rectTransform, new Vector2(0, .5f), new Vector2(8, 0), new Vector2(40, 40), new Vector2(0, .5f));
            micText = UI.Text(micPill, "", 24, UI.Bold, Color.white, TextAlignmentOptions.Left);
            UI.Stretch(micText.rectTransform, 54, 0, 8, 0);
            micText.enableAutoSizing = true; micText.fontSizeMin = 14; micText.fontSizeMax = 24;
            micPill.gameObject.SetActive(false);
        }

        void UpdateMic(NetworkPlayer local)
        {
            var vc = VoiceChat.Instance;
            // The pill is hidden when there is no voice chat, no local player, or the game is
            // paused.
            bool show = vc && local && !paused;
            micPill.gameObject.SetActive(show);
            if (!show) return;
            var input = PlayerInputReader.Instance;
            if (!input) return;

            VoiceMode mode = VoiceSettings.Mode;
            string text; string icon = "speaker";
            Color bg = new(.1f, .12f, .15f, .82f); Color fg = Color.white;

            // The branches form a priority order: voice off, failed, connecting, no mic, radio,
            // talking, and finally the idle key hint. Only the first match sets the look.
            if (mode == VoiceMode.Off)
            {
                text = "VOICE OFF"; icon = "speaker_off"; fg = new Color(1, 1, 1, HintFade);
            }
            else if (vc.Failed)
            {
                // Voice never came up.
                text = "VOICE UNAVAILABLE"; icon = "speaker_off"; fg = new Color(1, 0.6f, 0.5f);
            }
            else if (!vc.IsLive)
            {
                text = "VOICE CONNECTING..."; fg = new Color(1, 1, 1, HintFade);
            }
            else if (VoiceChat.NoMicrophone)
            {
                text = "NO MIC  •  NODDING ALONG"; icon = "speaker_off";
            }
            else if (vc.OnRadio)
            {
                text = "ON THE RADIO"; icon = "radio"; bg = CS.SafetyOrange; fg = CS.Charcoal;
            }
            else if (vc.Transmitting && vc.IsSpeaking(local))
            {
                text = mode == VoiceMode.OpenMic ? "MIC OPEN  •  TALKING" : "TALKING";
                bg = CS.SafetyYellow; fg = CS.Charcoal;
            }
            else
            {
                text = MicKeyLine(input, mode == VoiceMode.OpenMic);
            }

            micText.text = text;
            micText.color = fg;
            micIcon.sprite = Icons.Get(icon); micIcon.color = fg;
            micBg.color = bg;
        }

        string MicKeyLine(PlayerInputReader input, bool open)
        {
            // Rebuilt when the mode or device changes, and otherwise at most once a second.
            var key = (open, input.UsingGamepad, Mathf.FloorToInt(Time.unscaledTime));
            if (Changed(ref micKeyKey, key))
                micKeyLine = open ? "MIC OPEN  •  " + input.Key(Act.Radio) + " RADIO" : "HOLD " + input.Key(Act.Talk) + " TO TALK";
            return micKeyLine;
        }

        static void Lbl(Transform parent, string s)
        {
            // This is a section heading with a fixed 30-unit row in the vertical list.
            UI.Text(parent, s, 26, UI.Bold, CS.CharcoalSoft, TextAlignmentOptions.Center)
              .gameObject.AddComponent<LayoutElement>().preferredHeight = 30;
        }

        // ————————————————————————— actions ————————————————————————
        void ToggleReady()
        {
            var p = NetworkPlayer.Local;
            // The local player's networked Ready flag is flipped directly.
            if (p) p.Ready.Value = !p.Ready.Value;
        }
        void ToggleChaos()
        {
            var sm = ShiftManager.Instance;
            // Clicks from anyone but the host are ignored; the toggle itself runs through the RPC.
            if (sm && NetworkManager.Singleton && NetworkManager.Singleton.IsHost) sm.ToggleChaosRpc();
        }
        void ToggleClipboard()
        {
            var sm = ShiftManager.Instance;
            if (sm && NetworkManager.Singleton && NetworkManager.Singleton.IsHost) sm.ToggleClipboardRpc();
        }

        /// <summary>
        /// Shifts v right and adds the low bit each step. Example: 0b1011 goes 1, 1, 0, 1, giving
        /// 3.
        /// </summary>
        static int CountBits(int v) { int n = 0; for (; v != 0; v >>= 1) n += v & 1; return n; }

        void CycleMode(int dir)
        {
            var sm = ShiftManager.Instance;
            // dir is passed through unchanged and picks the direction of the host's shift-mode
            // cycle.
            if (sm && NetworkManager.Singleton && NetworkManager.Singleton.IsHost) sm.CycleShiftModeRpc(dir);
        }

        void StartShift()
        {
            var sm = ShiftManager.Instance;
            // Only the host can start a shift; for other players this does nothing.
            if (sm && NetworkManager.Singleton && NetworkManager.Singleton.IsHost) sm.StartShiftRpc();
        }
    }
}
