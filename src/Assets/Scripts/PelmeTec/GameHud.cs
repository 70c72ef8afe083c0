/*
 * Drives the crew HUD each frame from the shift's networked state. Update reads the state once,
 * decides which panels and cursor mode apply, then hands off to per-panel updaters: the incident
 * card, the timer, the return card, the lobby, the damage/pay meter, the snack chip and the
 * knock-out overlay. Text is rebuilt only when a cached key passed to Changed differs. The
 * incident and return screens share the card, timer text and mod chip, so each one clears the
 * other's keys to force a repaint when the screen switches. SetPaused toggles the pause menu and,
 * on the host, asks ShiftManager to hold the shift.
 */
using TMPro;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.UI;

namespace PelmeTec
{
    // Everything the crew sees: lobby, incident card, timer + mods, supervisor
    // warning, damage and pay, banner, pause menu + settings.
    public partial class GameHud : MonoBehaviour
    {
        // ----- Pause / settings ---------------------------------------------------

        public void SetPaused(bool on)
        {
            paused = on;
            var nm = NetworkManager.Singleton;
            var sm = ShiftManager.Instance;
            // Only the host calls ServerHold. The flag is true only when pausing with at most one
            // connected client, so a pause with coworkers connected leaves the shift running.
            // Unpausing always passes false.
            if (sm && nm && nm.IsHost)
                sm.ServerHold(on && !(nm.ConnectedClientsIds.Count > 1));
            pause.gameObject.SetActive(on);
            if (steamFriends) steamFriends.Close();
            if (on)
            {
                // UiBlocking is set immediately here rather than waiting for the next Update,
                // which recomputes it from paused anyway.
                PlayerInputReader.UiBlocking = true;
                if (PlayerInteractor.Local) PlayerInteractor.Local.CancelWindUp();
                // The resume button becomes the pad navigator's preferred target, and the current
                // EventSystem selection is cleared so the menu does not open with a stale
                // selection.
                PadNavigator.Prefer = resumeButton.gameObject;
                if (EventSystem.current) EventSystem.current.SetSelectedGameObject(null);
                // Reopening starts with the call-off button disarmed.
                callOffArmedUntil = 0f;
                // The call-off button, mute rows and voice section are refreshed on open, so the
                // menu first shows current values.
                UpdateCallOff();
                RebuildMuteRows();
                RefreshPauseVoice();
            }
            else if (settings && settings.IsOpen) settings.Close();
        }

        // ----- Frame update -------------------------------------------------------

        // Text rebuilds on value change only: formatting allocates, so an unchanged
        // value skips it.
        private static bool Changed<T>(ref T? last, T now) where T : struct, System.IEquatable<T>
        {
            // A null key always reports a change. Example: with last null, the value is stored and
            // true returned; a later equal value returns false. Value tuples implement IEquatable,
            // so callers pass tuples like (0, def), and setting a key to null elsewhere forces the
            // next repaint.
            if (last.HasValue && last.Value.Equals(now)) return false;
            last = now;
            return true;
        }

        /// <summary>
        /// Packs whole minutes and seconds into one int so the key changes once per displayed
        /// second. For example, 125.7 s gives 2*100 + 5 = 205.
        /// </summary>
        private static int FmtKey(float s) => Mathf.FloorToInt(s / 60f) * 100 + Mathf.FloorToInt(s % 60f);

        // One cached upper-case street name per def, instead of a new string every frame.
        private string StreetUpper(IncidentDefinition d)
        {
            // Compares against the last def by reference. A different def recomputes ToUpper, and
            // the same def returns the cached string.
            if (d != streetDef) { streetDef = d; streetUpper = d.Street.ToUpper(); }
            return streetUpper;
        }

        /// <summary>
        /// Returns early until a ShiftManager exists, so no panel below changes before then.
        /// </summary>
        private void Update()
        {
            var sm = ShiftManager.Instance;
            var input = PlayerInputReader.Instance;
            var local = NetworkPlayer.Local;
            if (!sm) return;
            var state = sm.State.Value;

            // Esc does nothing here while an action is being captured or the settings have it.
            if (input && input.PausePressed && !PlayerInputReader.Rebinding
                     && (!settings || !settings.IsOpen && settings.ClosedFrame != Time.frameCount))
            {
                // Friends panel first: Esc or B closes it back to the pause menu where it was opened.
                if (steamFriends && steamFriends.IsOpen) steamFriends.Close();
                else SetPaused(!paused);
            }
            if (paused) UpdateCallOff();
            // 18/s is a ~50 ms time constant.
            if (paused && pauseMicFill)
                pauseMicFill.fillAmount = Mathf.Lerp(pauseMicFill.fillAmount,
                    VoiceChat.Instance ? VoiceChat.Instance.LocalLevel : 0f, 1f - Mathf.Exp(-18f * Time.unscaledDeltaTime));

            // The debrief counts as open UI for the cursor and hides the compass, toast and emote
            // wheel.
            bool debrief = state == ShiftState.ShiftComplete;
            // Alt releases the cursor for clicking -- but only in the lobby: there are no menus in a shift.
            var kb = Keyboard.current;
            bool altHeld = state == ShiftState.Lobby && kb != null
                && (kb.leftAltKey.isPressed || kb.rightAltKey.isPressed);
            // When none of these is open, the cursor is locked and hidden, which also takes effect
            // the frame Alt is released in the lobby.
            bool uiOpen = paused || debrief || altHeld || (settings && settings.IsOpen);
            // One accessor, both reads of it: the movement lock and the cursor must agree in
            // the same frame.
            PlayerInputReader.UiBlocking = uiOpen;
            Cursor.lockState = uiOpen ? CursorLockMode.None : CursorLockMode.Locked;
            Cursor.visible = uiOpen;

            // These shortcuts are polled straight from the Input System devices rather than
            // through PlayerInputReader's actions, though the reader must still exist. They act
            // only in the lobby and only while unpaused.
            if (!paused && input && state == ShiftState.Lobby)
            {
                if (Keyboard.current != null)
                {
                    if (Keyboard.current.qKey.wasPressedThisFrame) ToggleReady();
                    if (Keyboard.current.enterKey.wasPressedThisFrame) StartShift();
                    if (Keyboard.current.leftBracketKey.wasPressedThisFrame) CycleMode(-1);
                    if (Keyboard.current.rightBracketKey.wasPressedThisFrame) CycleMode(1);
                    if (Keyboard.current.cKey.wasPressedThisFrame) ToggleChaos();
                    if (Keyboard.current.kKey.wasPressedThisFrame) ToggleClipboard();
                }
                var pad = Gamepad.current;
                // R3 starts and View toggles ready, matching the pad hints built in UpdateLobby.
                if (pad != null && pad.rightStickButton.wasPressedThisFrame) StartShift();
                if (pad != null && pad.selectButton.wasPressedThisFrame) ToggleReady();
            }

            // No compass over the pause menu or the debrief.
            if (compass)
            {
                bool yardMap = !paused && !debrief;
                // activeSelf is checked first so SetActive runs only on an actual change; the same
                // pattern repeats for the other toggled panels.
                if (compass.gameObject.activeSelf != yardMap) compass.gameObject.SetActive(yardMap);
            }

            var inc = sm.Active;
            // onIncident needs a live Active incident and one of three states. During Dispatching
            // the card stays hidden and only the timer pill shows.
            bool onIncident = inc && (state == ShiftState.Dispatching || state == ShiftState.IncidentActive || state == ShiftState.IncidentComplete);
            bool returning = state == ShiftState.ReturnToYard;

            card.gameObject.SetActive((onIncident && state != ShiftState.Dispatching) || returning);
            // Logo off the shift screens: the incident card / return card ride the top shelf alone.
            bool yardScreen = state == ShiftState.Lobby || paused;
            if (hudLogo.gameObject.activeSelf != yardScreen) hudLogo.gameObject.SetActive(yardScreen);
            // On yard screens the card sits at -200, below the logo; on shift screens it rides at
            // -22.
            card.anchoredPosition = new Vector2(26, yardScreen ? -200 : -22);
            timerPill.gameObject.SetActive(onIncident || returning);
            // Exactly one of these runs. UpdateCard calls UpdateTimer itself, while
            // UpdateReturnCard writes the timer text as a drive-home countdown.
            if (onIncident && card.gameObject.activeSelf)
                UpdateCard(sm, inc, sm.CanRead(local));
            else if (onIncident) UpdateTimer(sm, inc);
            else if (returning) UpdateReturnCard(sm);

            // Each of these decides its own visibility from state, local and paused, so they all
            // run every frame regardless of which card is up.
            UpdateLobby(sm, state);
            UpdateDispatch(sm, state, inc);
            UpdateBanner(sm, state);
            UpdateResults(sm, state);
            UpdatePrompt(local);
            UpdateMic(local);
            UpdateDamageMeter(sm, state);
            UpdateSnackChip(local);
            UpdateGigNote(local, state);
            // The wheel is ticked every frame with whether it may be used: a local player who is
            // on foot, conscious and not in a menu or the debrief.
            if (emoteWheel) emoteWheel.Tick(local && !local.Driving.Value && !local.KnockedOut && !paused && !debrief);
            UpdateKnockedOut(local);

            // radioTime counts down by scaled frame time; the line shows while it stays positive
            // and the menu is closed.
            radioTime -= Time.deltaTime;
            bool radioShow = radioTime > 0f && !paused;
            if (radioLine.gameObject.activeSelf != radioShow) radioLine.gameObject.SetActive(radioShow);

            // The waypoint targets the yard on the drive home and the incident during Dispatching
            // and IncidentActive; otherwise it gets null.
            UpdateWaypoint(returning ? ShiftManager.YardCenter
                : (inc && (state == ShiftState.IncidentActive || state == ShiftState.Dispatching)) ? inc.WaypointPosition : (Vector3?)null, local);
            UpdateHints(local, state);

            // The compass points at the call while it's live, and at the yard on the drive home.
            if (compass)
                compass.SetTarget(returning ? ShiftManager.YardCenter
                    : onIncident && state != ShiftState.IncidentComplete && inc ? inc.WaypointPosition : (Vector3?)null,
                    !returning && inc && inc.Def ? StreetUpper(inc.Def) : "MUNICIPAL YARD");

            // Each toast starts at 3 s, and the next queued one replaces it once 2 s or less
            // remain. With alpha clamped from toastTime, queued messages each stay fully opaque
            // for about 1 s. The last one fades out over its final second.
            toastTime -= Time.deltaTime;
            if (toastQueue.Count > 0 && toastTime <= 2f)
            {
                toast.text = toastQueue.Dequeue();
                toastTime = 3f;
            }
            toast.alpha = debrief ? 0f : Mathf.Clamp01(toastTime);
            // The dispatch panel takes precedence over the banner when both are up.
            toast.rectTransform.anchoredPosition = new Vector2(0f, dispatch.gameObject.activeSelf ? 90f : banner.gameObject.activeSelf ? 300f : 170f);
        }

        // Body copy drives the card: grows when the text needs it, shrinks back when it
        // doesn't. Past the cap the text auto-sizes down instead.
        private float FitObjective()
        {
            // Measuring is costly, and the height only changes when the text does.
            if (cardObjective.text == fitText) return fitExtra;
            // The cache is keyed on the exact string, so any change to the text, even formatting
            // tags, triggers a new measurement.
            fitText = cardObjective.text;

            // Autosizing is turned off and the size reset to 23 before measuring, so the height is
            // measured at full size rather than at the size autosizing last chose.
            cardObjective.enableAutoSizing = false;
            cardObjective.fontSize = 23f;
            // Preferred height at width 460. A text measuring 56 keeps h = 56 with extra 24. One
            // measuring 90 is clamped to 60 and switches autosizing on between 15 and 23.
            float measured = cardObjective.GetPreferredValues(cardObjective.text, 460f, 0f).y;
            float h = Mathf.Clamp(measured, 32f, 60f);
            if (measured > 61f)
            {
                cardObjective.enableAutoSizing = true;
                cardObjective.fontSizeMin = 15f;
                cardObjective.fontSizeMax = 23f;
            }
            cardObjective.rectTransform.sizeDelta = new Vector2(460f, h);
            return fitExtra = h - 32f;
        }

        private void UpdateCard(ShiftManager sm, IncidentBase inc, bool canRead)
        {
            var def = inc.Def;
            // The (0, def) key cannot equal the return card's (1, null), so switching screens
            // always repaints the title.
            if (Changed(ref titleKey, (0, def)))
                cardTitle.text = def.Title + " — " + StreetUpper(def);
            cardIcon.sprite = Icons.Get(def.IconName);

            // The card shows the call's own instructions and checklist.
            bool haveClip = sm.ClipboardHolder;
            // Without the right to read, the objective names the clipboard holder, or SOMEONE when
            // there is none, instead of the call's own text.
            string objective = canRead ? inc.CurrentObjective
                : $"<color=#ffcc29>{(sm.ClipboardHolder ? sm.ClipboardHolder.DisplayName.ToUpper() : "SOMEONE")} HAS THE CLIPBOARD.</color> Ask them what's next.";
            returnObjectiveKey = null;                      // the return screen swaps this text
            // The key holds haveClip as well as the text, so gaining or losing a holder repaints
            // even when the objective string is unchanged.
            if (Changed(ref objectiveKey, (haveClip, objective)))
                cardObjective.text = (haveClip && canRead ? "<color=#ffcc29>YOU HAVE THE CLIPBOARD.</color> " : "") + objective;
            for (int i = 0; i < checklist.Count; i++)
            {
                var (box, tick, label) = checklist[i];
                // A row is hidden through its parent if it lies past the definition's checklist or
                // if the player can't read; when the player can't read, every row is hidden.
                bool show = canRead && i < def.Checklist.Length;
                box.transform.parent.gameObject.SetActive(show);
                if (!show) continue;
                int state = inc.ChecklistState(i);
                label.text = def.Checklist[i];
                // State 2 turns the box green, shows the tick and dims the label; 1 is yellow; any
                // other value is grey.
                box.color = state == 2 ? new Color(0.78f, 0.9f, 0.78f)
                          : state == 1 ? CS.SafetyYellow
                          : CS.PanelGrey;
                tick.enabled = state == 2;
                label.color = state == 2 ? new Color(0.3f, 0.45f, 0.3f) : CS.Charcoal;
            }

            int shown = canRead ? def.Checklist.Length : 0;
            float extra = FitObjective();
            for (int i = 0; i < checklist.Count; i++)
                checklist[i].box.transform.parent.GetComponent<RectTransform>().anchoredPosition
                    = new Vector2(16f, -124f - extra - i * 56f);

            // Rows stack 56 apart below the objective, shifted by its extra height. With extra 24
            // and three items, rows land at -148, -204 and -260, and the card is 128+24+168+80 =
            // 400 tall.
            float height = 128f + extra + shown * 56f + 80f;
            card.sizeDelta = new Vector2(500f, height);

            haulKey = null;                                  // the return card rewrites its label next time
            progressLabel.text = inc.ProgressText;
            // Each frame closes Time.deltaTime*8 of the gap, about 13% per frame at 60 fps, so the
            // bar eases instead of jumping.
            progressFill.fillAmount = Mathf.Lerp(progressFill.fillAmount, inc.ProgressFraction, Time.deltaTime * 8f);
            UpdateTimer(sm, inc);
        }

        private void UpdateTimer(ShiftManager sm, IncidentBase inc)
        {
            float elapsed = sm.IncidentElapsed;
            float target = inc.Def.TargetTime;
            // Whole-second keys mean the text rebuilds at most once per displayed second. The
            // leading 0 keeps this key apart from the return countdown's (1, ...).
            if (Changed(ref timerKey, (0, FmtKey(elapsed), FmtKey(target))))
                timerText.text = Fmt(elapsed) + "  <size=26><color=#9aa3ad>/ " + Fmt(target) + "</color></size>";
            timerText.color = elapsed > target ? new Color(1f, 0.55f, 0.45f) : Color.white;

            float sup = sm.SupervisorIn;
            var mods = sm.CurrentMods;
            bool damagePass = sm.SupervisorWatching;
            // A supervisor countdown outranks the mods line; -1 in the key stands for no
            // countdown. An empty chip also lets the damage meter sit higher.
            if (Changed(ref modKey, (sup >= 0f ? Mathf.CeilToInt(sup) : -1, (int)mods, damagePass ? 1 : 0)))
                modChip.text = sup >= 0f ? $"<color=#ff6a4d>SUPERVISOR ARRIVING IN {Mathf.CeilToInt(sup)}</color>"
                             : mods == 0 ? ""
                             : "+ " + Chaos.Labels(mods) + (damagePass ? "  <color=#ff6a4d>(DAMAGE ×2)</color>" : "");
        }

        // Damage bill and take-home pay: both count toward their live values.
        private void UpdateDamageMeter(ShiftManager sm, ShiftState state)
        {
            int billed = sm.Stats.Value.PropertyDamage;
            int home = sm.TakeHome;
            // The meter is also hidden during Starting and while paused.
            bool show = (billed > 0 || sm.GrossPay > 0) && DamageCatalog.Billing && state != ShiftState.Starting && !paused;
            if (damageMeter.gameObject.activeSelf != show) damageMeter.gameObject.SetActive(show);
            // While unscaled time is before payHoldUntil, the shown pay is capped at take-home
            // minus heldWage.
            bool held = Time.unscaledTime < payHoldUntil;
            // While hidden, both counters snap to their targets, so reappearing does not replay a
            // count from stale values.
            if (!show) { damageShown = billed; payShown = held ? home - heldWage : home; return; }

            // A rise in the bill punches the meter.
            if (billed > damageShown + 0.5f && damagePunch <= 0.05f) damagePunch = 1f;
            // Speed is the larger of 400/s and four times the gap: a 1000 jump starts at 4000/s
            // and slows near the end. Small changes move at 400/s, and so does any drop, since a
            // negative gap falls back to 400.
            damageShown = Mathf.MoveTowards(damageShown, billed, Mathf.Max(400f, (billed - damageShown) * 4f) * Time.deltaTime);
            // While the wage is held back, pay never climbs past the amount without it.
            if (held) payShown = Mathf.Min(payShown, home - heldWage);
            else payShown = Mathf.MoveTowards(payShown, home, Mathf.Max(400f, Mathf.Abs(home - payShown) * 4f) * Time.deltaTime);

            int dShown = Mathf.RoundToInt(damageShown);
            if (Changed(ref damageKey, dShown))
                damageText.text = $"${dShown:N0}";
            // Drops lower when the timer pill shows a mod chip.
            damageMeter.anchoredPosition = new Vector2(0f, timerPill.gameObject.activeSelf && !string.IsNullOrEmpty(modChip.text) ? -130f : -96f);
            int pShown = Mathf.RoundToInt(payShown);
            if (Changed(ref payKey, pShown))
                payText.text = ShiftManager.Money(pShown);
            // Red once the bill has eaten the wage.
            payText.color = pShown < 0 ? BillRed : PayGreen;
            // The damage punch decays in about a third of a second of scaled time, peaking at 1.18
            // scale and ±3 degrees of wobble.
            damagePunch = Mathf.MoveTowards(damagePunch, 0f, Time.deltaTime * 3f);
            damageMeter.localScale = Vector3.one * (1f + damagePunch * 0.18f);
            // Slight shake on the way up makes the bill feel expensive.
            damageMeter.localRotation = Quaternion.Euler(0f, 0f, Mathf.Sin(Time.time * 40f) * 3f * damagePunch);
            // payPunch decays on unscaled time, so it settles even when time scale is zero; its
            // scale peaks at 1.3.
            payPunch = Mathf.MoveTowards(payPunch, 0f, Time.unscaledDeltaTime * 3f);
            payText.rectTransform.localScale = Vector3.one * (1f + payPunch * 0.3f);
        }

        private void UpdateSnackChip(NetworkPlayer local)
        {
            bool show = local && local.ActiveSnack != Snack.None && !paused;
            if (snackChip.gameObject.activeSelf != show) snackChip.gameObject.SetActive(show);
            if (!show) return;
            // Rounds up, so 0.2 s remaining still shows 1.
            int left = Mathf.CeilToInt(local.SnackLeft);
            if (Changed(ref snackKey, ((int)local.ActiveSnack, left)))
                snackText.text = $"{Snack.Label(local.ActiveSnack)}  {left}";
            // Snacks at or past EnergyDrink in enum order get the red chip; earlier ones are
            // green.
            snackChipBg.color = local.ActiveSnack >= Snack.EnergyDrink ? new Color(0.72f, 0.2f, 0.16f, 0.92f) : new Color(0.3f, 0.62f, 0.25f, 0.92f);
        }

        private void UpdateKnockedOut(NetworkPlayer local)
        {
            bool show = local && local.KnockedOut && !paused;
            if (koOverlay.gameObject.activeSelf != show) koOverlay.gameObject.SetActive(show);
            if (!show) return;
            int n = 0;
            // Counts live player objects, skipping destroyed entries, only to pick the hint: with
            // anyone else present it offers the slap or truck-bed rescue.
            foreach (var p in NetworkPlayer.ByClient.Values) if (p) n++;
            int left = Mathf.CeilToInt(local.KoLeft);
            if (Changed(ref koKey, (left, n > 1 ? 1 : 0)))
                koSub.text = $"SEEING STARS  •  {left}\n<size=75%>" + (n > 1 ? "A COWORKER CAN SLAP YOU AWAKE, OR THROW YOU IN THE TRUCK BED" : "WALK IT OFF") + "</size>";
            koOverlay.localRotation = Quaternion.Euler(0f, 0f, Mathf.Sin(Time.time * 2.2f) * 4f);
            koTitle.transform.localScale = Vector3.one * (1f + Mathf.Sin(Time.time * 5f) * 0.03f);
        }

        private void UpdateReturnCard(ShiftManager sm)
        {
            // Keyed as (1, null), which no incident title key matches.
            if (Changed(ref titleKey, (1, (IncidentDefinition)null)))
                cardTitle.text = "RETURN TO THE YARD — MUNICIPAL YARD";
            cardIcon.sprite = Icons.Get("truck");
            // A non-negative ParkedSince switches the objective to the clock-out countdown.
            bool waiting = sm.ParkedSince.Value >= 0;
            objectiveKey = null;                            // normal screens rewrite this text
            // The second element is the countdown seconds while waiting and the outstanding haul
            // otherwise; the bool keeps 3 seconds from matching 3 items.
            if (Changed(ref returnObjectiveKey, (waiting, waiting ? Mathf.CeilToInt(sm.ClockOutLeft) : sm.HaulOutstanding)))
                cardObjective.text = waiting ? $"Clocking out in {Mathf.CeilToInt(sm.ClockOutLeft)}... drive off to keep hauling."
                : $"Truck the cleanup home ({ShiftManager.Money(500)} apiece, {sm.HaulOutstanding} left). Park in the yard to clock out.";

            foreach (var (box, _, _) in checklist) box.transform.parent.gameObject.SetActive(false);
            // With every row hidden, height is 128 + objective extra + 80, for example 208 for a
            // one-line objective.
            card.sizeDelta = new Vector2(500f, 128f + FitObjective() + 80f);

            if (Changed(ref haulKey, (sm.Hauled.Value, sm.HaulTotal.Value)))
                progressLabel.text = $"HAULED BACK: {sm.Hauled.Value}/{sm.HaulTotal.Value}";
            // A haul total of zero shows a full bar rather than dividing by zero.
            float frac = sm.HaulTotal.Value > 0 ? (float)sm.Hauled.Value / sm.HaulTotal.Value : 1f;
            progressFill.fillAmount = Mathf.Lerp(progressFill.fillAmount, frac, Time.deltaTime * 8f);

            // The timer pill doubles as the drive-home clock so the haul isn't endless.
            float left = Mathf.Max(0f, 240f - sm.PhaseElapsed);
            // For example, PhaseElapsed 200 leaves 40 s, key (1, 40, 0) and text 00:40, which
            // turns red below 30.
            if (Changed(ref timerKey, (1, FmtKey(left), 0)))
                timerText.text = Fmt(left) + "  <size=26><color=#9aa3ad>LEFT</color></size>";
            timerText.color = left < 30f ? new Color(1f, 0.55f, 0.45f) : Color.white;
            modKey = null;                                  // the incident timer rewrites its chip next time
            modChip.text = "";
        }

        /// <summary>
        /// Floors minutes and seconds, so 125.7 s shows 02:05, matching FmtKey's 205.
        /// </summary>
        private static string Fmt(float s) => $"{Mathf.FloorToInt(s / 60f):00}:{Mathf.FloorToInt(s % 60f):00}";

        private void UpdateLobby(ShiftManager sm, ShiftState state)
        {
            bool show = state == ShiftState.Lobby;
            // When the state is Lobby, the roster and labels below keep updating while paused;
            // only the panel is hidden.
            lobby.gameObject.SetActive(show && !paused);
            if (!show) return;

            // Slot i shows the player whose ColorIndex is i, or an open slot. If two players share
            // an index, the last one enumerated from ByClient fills the slot.
            for (int i = 0; i < roster.Count; i++)
            {
                NetworkPlayer who = null;
                foreach (var p in NetworkPlayer.ByClient.Values)
                    if (p && p.ColorIndex.Value == i) who = p;
                roster[i].swatch.color = who ? CS.PlayerColors[i] : new Color(0, 0, 0, 0.12f);
                bool isMe = who && who.IsOwner;
                // The host is whichever player is owned by the server client id.
                bool isHost = who && who.OwnerClientId == NetworkManager.ServerClientId;
                // The name line rebuilds only when the player, name or role changes.
                ref var key = ref rosterKeys[i];
                // Each slot has its own key in rosterKeys, taken by ref so Changed updates the
                // stored entry.
                if (Changed(ref key, (who, who ? who.PlayerName.Value : default, isMe, isHost)))
                    roster[i].name.text = who ? who.DisplayName.ToUpper() + (isMe ? "  (YOU)" : "") + (isHost ? "  • HOST" : "") : "— OPEN SLOT —";
                roster[i].name.color = who ? CS.Charcoal : new Color(0, 0, 0, 0.3f);
                roster[i].ready.text = who ? (who.Ready.Value ? "READY" : "NOT READY") : "";
                roster[i].ready.color = who && who.Ready.Value ? CS.Go : new Color(0.75f, CrewAfter, 0.2f);
            }

            bool host = NetworkManager.Singleton && NetworkManager.Singleton.IsHost;
            startButton.gameObject.SetActive(host);

            var me = NetworkPlayer.Local;
            // Key hints follow the device in use.
            bool pad = PlayerInputReader.Instance && PlayerInputReader.Instance.UsingGamepad;
            string readyKey = pad ? "VIEW" : "Q", startKey = pad ? "R3" : "ENTER";
            string readySign = (me && me.Ready.Value ? "UNREADY  [" : "READY  [") + readyKey + "]";
            // Plain string comparison here rather than a key, since these signs are short and
            // rebuilt cheaply.
            if (readyLabel.text != readySign) readyLabel.text = readySign;
            string startSign = "START SHIFT  [" + startKey + "]";
            if (startLabel && startLabel.text != startSign) startLabel.text = startSign;

            if (Changed(ref lobbyHintKey, (host ? 1 : 0, pad ? 1 : 0, sm.DemoLimits.Value ? 1 : 0)))
                lobbyHint.text = (host
                    ? "Explore the yard, pick a work order, then " + (pad ? "click the right stick (R3)" : "ENTER") + " to start — nobody has to be ready."
                      + (pad ? "" : " Hold ALT to click this menu.")
                    : "Explore the yard while the host picks a work order." + (pad ? " VIEW to say you're ready." : " Hold ALT to click this menu."))
                  + (sm.DemoLimits.Value ? $"\n<color=#1f8c3d>Demo: {Demo.Jobs.Length} calls on the south side. The full game opens the whole town.</color>" : "");

            // Clamped so an out-of-range networked mode still indexes ShiftModes.
            int mode = Mathf.Clamp(sm.ShiftMode.Value, 0, ShiftManager.ShiftModes.Length - 1);
            shiftModeText.text = ShiftManager.ShiftModes[mode];
            // Mode info and the best-run line repaint only when they change, not per frame.
            var rec = sm.Record.Value;
            // Adding 100 under demo limits makes the same mode key differently, so toggling demo
            // repaints ModeInfo.
            if (Changed(ref modeInfoKey, (mode + (sm.DemoLimits.Value ? 100 : 0), rec.HasBest ? 1 : 0, rec.Best)))
                shiftModeInfo.text = sm.ModeInfo(mode)
                    + (rec.HasBest ? $"  <color=#1f8c3d>Best: {ShiftManager.Money(rec.Best)}</color>" : "");
            if (Changed(ref lobbySubKey, (rec.Shifts, rec.Streak)))
                lobbySub.text = $"WORK ORDER #{rec.Shifts + 1:0000}  •  DAYS WITHOUT AN INCIDENT: {rec.Streak}";
            // Only the host changes these.
            modePrev.gameObject.SetActive(host);
            modeNext.gameObject.SetActive(host);
            // hostv sits in both toggle keys, so gaining or losing host repaints the [C] and [K]
            // hints.
            int hostv = host ? 1 : 0;
            if (Changed(ref chaosKey, (sm.ChaosOn.Value ? 1 : 0, hostv)))
                chaosLabel.text = (sm.ChaosOn.Value ? "CHAOS: ON" : "CHAOS: OFF") + (host ? "  [C]" : "");
            chaosButton.interactable = host;
            // The demo has no chaos toggle.
            chaosButton.gameObject.SetActive(!sm.DemoLimits.Value);
            if (Changed(ref clipboardKey, (sm.ClipboardRule.Value ? 1 : 0, hostv)))
                clipboardLabel.text = (sm.ClipboardRule.Value ? "ONE CLIPBOARD: ON" : "ONE CLIPBOARD: OFF") + (host ? "  [K]" : "");
            // Clients see the clipboard state but cannot press the button.
            clipboardButton.interactable = host;
        }
    }
}
