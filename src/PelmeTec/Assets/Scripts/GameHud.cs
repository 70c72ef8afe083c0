/*
 * Drives the phase-tied HUD panels each frame from the ShiftManager and the current ShiftState:
 * each Update method shows or hides its panel by state and animates it from its own timer field
 * (dispatchAnim, completeAt, tallyStart). Text rebuilds go through Changed(ref key, value), so
 * strings are regenerated only when their inputs change, and the results body is rebuilt at most
 * once a second. On the results screen, UpdateTally must run before UpdateReveal, because it
 * stamps tallyStart, which UpdateReveal reads. UpdateReveal in turn pushes tallyDelay back, so the
 * take-home count waits until every line has printed. The wage pill's landing time is published
 * through payHoldUntil and heldWage for the wallet display.
 */
using System;
using System.Collections.Generic;
using System.Text;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;
using Unity.Netcode;
using PelmeTec;

namespace PelmeTec
{
    // Phase screens on the HUD: the dispatch card and countdown, the job banner with its flying wages,
    // the shift results, the interact prompt and the waypoint.
    public partial class GameHud
    {
        private void UpdateDispatch(ShiftManager sm, ShiftState state, IncidentBase inc)
        {
            // The card shows only while dispatching and while an incident exists; `inc` uses
            // Unity's object-to-bool check.
            bool show = state == ShiftState.Dispatching && inc;
            // dispatchAnim moves at 3 units per second, so a full slide in or out takes about a
            // third of a second.
            dispatchAnim = Mathf.MoveTowards(dispatchAnim, show ? 1f : 0f, Time.deltaTime * 3f);
            // The card is deactivated only once it has fully slid out, so the exit animation can
            // still play.
            dispatch.gameObject.SetActive(dispatchAnim > 0.001f);

            // Rebuild the text when the job or its chaos mods change.
            if (show && inc && Changed(ref dispatchKey, (inc, (int)sm.CurrentMods)))
            {
                // Rebuilt only when the (incident, mods) key changes, so these assignments do not
                // run every frame.
                dispatchTitle.text = inc.Def.Title;
                ChaosMod baked = sm.CurrentMods;
                // When a chaos mod is set, `x & (x - 1) == 0` tests for exactly one flag. For
                // example, 4 & 3 = 0 shows that mod's label, while 6 & 5 = 4 shows "CHAOS x2" from
                // the bit count.
                dispatchStreet.text = inc.Def.Street +
                    (baked == ChaosMod.None ? "" : "   <color=#d23c28><size=70%>+ " +
                        (System.Math.Abs((int)baked) > 0 && ((int)baked & ((int)baked - 1)) == 0
                            ? Chaos.Labels(baked) : "CHAOS x" + CountBits((int)baked)) + "</size></color>");
                // The radio copy is wrapped in typographic quotes.
                dispatchCopy.text = "“" + inc.Def.RadioCopy + "”";
                // The icon sprite is looked up by the definition's icon name.
                dispatchIcon.sprite = Icons.Get(inc.Def.IconName);
            }

            // Cubic ease-out, so e = 0.5 already at dispatchAnim ≈ 0.21 and the card decelerates
            // into place.
            float e = 1f - Mathf.Pow(1f - dispatchAnim, 3f);     // ease-out as it slides in
            // The card travels from 300 above the anchor to -120, tilting from 6° to -1° on the
            // way.
            dispatch.anchoredPosition = new Vector2(0f, Mathf.Lerp(300f, -120f, e));
            dispatch.localRotation = Quaternion.Euler(0f, 0f, Mathf.Lerp(6f, -1f, e));

            // Starting: countdown number.
            countdown.gameObject.SetActive(state == ShiftState.Starting);
            // The countdown number is shown only in the Starting phase; its text and sound are
            // driven below.
            if (state == ShiftState.Starting)
            {
                // Rounded up, so with a 3 s start, 0.4 s elapsed reads 3 and 2.5 s reads 1. Past 3
                // s the value ceils to 0 ("GO!"), and later negative values leave "GO!" in place.
                int n = Mathf.CeilToInt(sm.StartingDuration - sm.PhaseElapsed);
                string s = n > 0 ? n.ToString() : "GO!";
                // Because of the `n >= 0` check, the text and the countdown sound each change only
                // once per number, and never again after "GO!".
                if (countdown.text != s && n >= 0)     // 0 is the "GO!"
                {
                    countdown.text = s;
                    // "GO!" plays the same countdown sound at 1.5× pitch.
                    Sfx.Play(SfxId.Countdown, 0.8f, n > 0 ? 1f : 1.5f);
                }
                // A sawtooth that resets to 1 at each whole second of the phase, so each number
                // pops to 1.25× and shrinks back to 1.
                float pulse = 1f - Mathf.Repeat(sm.PhaseElapsed, 1f);
                countdown.transform.localScale = Vector3.one * (1f + pulse * 0.25f);
            }
        }

        /// <summary>
        /// Shows the job complete or called-off banner only in the IncidentComplete phase and runs
        /// the wage pill off its timer.
        /// </summary>
        private void UpdateBanner(ShiftManager sm, ShiftState state)
        {
            // Outside this phase the banner and the pill are hidden.
            bool show = state == ShiftState.IncidentComplete;
            banner.gameObject.SetActive(show);
            // Resetting completeAt to -1 means the next completion restarts the punch-in and the
            // pill flight.
            if (!show) { completeAt = -1f; if (wageFly.gameObject.activeSelf) wageFly.gameObject.SetActive(false); return; }

            // The first frame of the phase stamps the start time and clears the landed flag, so
            // the cash sound plays once per job.
            if (completeAt < 0f) { completeAt = Time.unscaledTime; wageLanded = false; }
            // Whether the job was called off chooses the banner's colour, title and subline.
            bool cl = sm.LastCalledOff;
            bannerBg.color = cl ? CS.CharcoalSoft : CS.Go;
            bannerText.text = cl ? "JOB CALLED OFF" : "JOB COMPLETE";
            // The key includes the formatted final time, so the subline is rebuilt only when a
            // shown value changes. The "FOR THE MESS" part appears only when care was lost.
            if (Changed(ref bannerKey, (cl, sm.CalledOffBy, sm.LastScore.Value, FmtKey(sm.IncidentFinalTime.Value))))
                bannerSub.text = cl ? sm.CalledOffBy + " CALLED IT  •  NO WAGES  •  " + Fmt(sm.IncidentFinalTime.Value)
                                    : "+" + ShiftManager.Money(sm.LastScore.Value * ShiftManager.PayPerPoint) + " WAGES  •  " + Fmt(sm.IncidentFinalTime.Value) +
                                      (sm.LastCareLost.Value > 0
                                           ? "  •  -" + ShiftManager.Money(sm.LastCareLost.Value * ShiftManager.PayPerPoint) + " FOR THE MESS" : "");

            // Punch-in: overshoot, snap back, then settle - not a straight scale-in.
            float u = Time.unscaledTime - completeAt;
            // From 0 to 0.18 s the scale falls linearly from 1.7 to 0.92. Up to 0.45 s it rises on
            // a quarter sine back to 1, then it holds at 1.
            float sc = u < 0.18f ? Mathf.Lerp(1.7f, 0.92f, u / 0.18f)
                     : u < 0.45f ? Mathf.Lerp(0.92f, 1f, Mathf.Sin((u - 0.18f) / 0.27f * Mathf.PI * 0.5f))
                     : 1f;
            // The banner scale is applied uniformly on all axes.
            banner.localScale = Vector3.one * sc;
            // A wobble of 4° that decays by exp(-4u) around a resting tilt of -3°; by about 1 s
            // the swing is under 0.1°.
            banner.localRotation = Quaternion.Euler(0f, 0f, Mathf.Sin(u * 18f) * 4f * Mathf.Exp(-u * 4f) - 3f);

            // The banner's elapsed time is passed on as the clock for the pill flight.
            UpdateWageFly(sm, u);
        }

        // On a job with wages (called off = no wages, so nothing to fly) the pay pill flies out of the
        // banner line and into the wallet. Driven off the banner timer, not wall-clock.
        //
        // The pill is positioned in root-local space: both targets are converted through root's inverse
        // so their coordinates compare directly.
        private void UpdateWageFly(ShiftManager sm, float t)
        {
            // The pill flies only when there are wages to pay, billing is on and the game is not
            // paused. Any of these failing also clears heldWage and payHoldUntil.
            bool any = !sm.LastCalledOff && sm.LastScore.Value > 0 && DamageCatalog.Billing && !paused;
            // The wage held back is score × PayPerPoint, or 0 when nothing flies.
            heldWage = any ? sm.LastScore.Value * ShiftManager.PayPerPoint : 0;
            if (!any)
            {
                payHoldUntil = 0f;
                if (wageFly.gameObject.activeSelf) wageFly.gameObject.SetActive(false);
                return;
            }

            // The wallet holds the wage back until the pill lands.
            payHoldUntil = completeAt + 0.9f + FlyTime;
            // The pill waits 0.9 s on the banner. At t = 0.9 + FlyTime / 2, p = 0.5.
            float p = (t - 0.9f) / FlyTime;      // 0 = at the banner, 1 = landed
            // The pill is visible only during the flight itself.
            bool on = p >= 0f && p < 1f;
            // SetActive is called only on a change of state.
            if (wageFly.gameObject.activeSelf != on) wageFly.gameObject.SetActive(on);
            // The landed flag makes the cash sound and the wallet punch fire once, on the first
            // frame at or past arrival.
            if (p >= 1f && !wageLanded) { wageLanded = true; payPunch = 1f; Sfx.Play(SfxId.Cash, HintFade, 1f); }
            // Before or after the flight, only the activation and landing logic above is needed.
            if (!on) return;

            // The text is compared before assignment, so it is set only when the wage string
            // differs.
            string show = "+" + ShiftManager.Money(sm.LastScore.Value * ShiftManager.PayPerPoint);
            if (wageFly.text != show) wageFly.text = show;

            // Both positions are moved into root-local space, so Lerp works between them whatever
            // the two parents are.
            Vector3 a = root.InverseTransformPoint(bannerSub.rectTransform.position);
            Vector3 b = root.InverseTransformPoint(payText.rectTransform.position);
            // Ease-in-out travel + a little upward arc at the midpoint, shrinking as it goes.
            float e = p * p * (3f - 2f * p);
            // sin(p·π) peaks at p = 0.5, lifting the midpoint 90 units above the straight path.
            Vector3 pos = Vector3.Lerp(a, b, e) + Vector3.up * Mathf.Sin(p * Mathf.PI) * 90f;
            wageFly.rectTransform.localPosition = pos;
            // The pill shrinks from 1.1× to 0.55× on the same eased curve.
            wageFly.rectTransform.localScale = Vector3.one * Mathf.Lerp(1.1f, 0.55f, e);
            // Over the last 15% of the flight alpha falls from 1 to 0; at p = 0.925 it is 0.5.
            wageFly.alpha = p > 0.85f ? Mathf.InverseLerp(1f, 0.85f, p) : 1f;        // fades as it dissolves into the wallet
        }

        // The results screen: job lines, funny stats, crew titles, rating, write-up and invoice.
        private void UpdateResults(ShiftManager sm, ShiftState state)
        {
            // The results screen is active only in ShiftComplete.
            bool show = state == ShiftState.ShiftComplete;
            results.gameObject.SetActive(show);
            // Zeroing the build timer and setting tallyStart to -1 means the next results screen
            // rebuilds at once and replays the whole reveal.
            if (!show) { resultsNextBuild = 0f; tallyStart = -1f; return; }
            // UpdateTally runs first, because it initialises tallyStart, which UpdateReveal reads.
            UpdateTally(sm);
            UpdateReveal(sm);
            // Only the host gets PLAY AGAIN; clients get the ready toggle instead.
            bool host = NetworkManager.Singleton && NetworkManager.Singleton.IsHost;
            playAgain.gameObject.SetActive(host);
            resultsReadyButton.gameObject.SetActive(!host);
            // While unpaused, gamepad focus is steered to whichever button this player can use.
            if (!paused) PadNavigator.Prefer = (host ? playAgain : resultsReadyButton).gameObject;
            NetworkPlayer local = NetworkPlayer.Local;
            // The key hint follows the active device: VIEW on a gamepad, otherwise Q.
            string key = PlayerInputReader.Instance && PlayerInputReader.Instance.UsingGamepad ? "VIEW" : "Q";
            // The label shows the local player's networked ready state.
            string ready = (local && local.Ready.Value ? "READY!  [" : "READY  [") + key + "]";
            if (resultsReadyLabel.text != ready) resultsReadyLabel.text = ready;
            // Polled per frame; the current devices are never cached.
            var kb = Keyboard.current; var pad = Gamepad.current;
            // Clients can toggle ready with Q or the select button, except while controls are
            // being rebound.
            if (!host && !PlayerInputReader.Rebinding && ((kb != null && kb.qKey.wasPressedThisFrame) || (pad != null && pad.selectButton.wasPressedThisFrame)))
                ToggleReady();
            // The ready list has its own quarter-second throttle.
            UpdateResultsReady(host);
            // Everything below runs at most once a second. Only text content changes; the reveal
            // is done through maxVisibleLines, so rebuilding does not restart it.
            if (Time.unscaledTime < resultsNextBuild) return;
            resultsNextBuild = Time.unscaledTime + 1f;

            // Stats and plan are read once from the networked values for this rebuild.
            ShiftStats st = sm.Stats.Value;
            ShiftPlan plan = sm.Plan.Value;
            // Label on the left, value placed at 80% of the line.
            string L(string label, string value)  => label + "<pos=80%>" + value + "\n";

            // One line per planned job, in plan order.
            var b = new StringBuilder();
            for (int i = 0; i < plan.Count; i++)
            {
                int id = plan.Id(i);
                // A plan id with no matching incident falls back to "Job <id>".
                IncidentBase inc = id < sm.Incidents.Length ? sm.Incidents[id] : null;
                // The title is lowered first so ToTitleCase can recase all-caps titles.
                string name = inc && inc.Def ? System.Globalization.CultureInfo.InvariantCulture.TextInfo.ToTitleCase(inc.Def.Title.ToLower())
                                             : "Job " + id;
                // A positive score shows as money, CalledOffScore shows "Called off", and anything
                // else shows a dash.
                int s = plan.Score(i);
                // Each job line uses the L helper, so its value sits at the 80% column.
                b.Append(L(name, s > 0 ? ShiftManager.Money(s * ShiftManager.PayPerPoint) : s == ShiftManager.CalledOffScore ? "<color=#8a5a00>Called off</color>" : "—"));
            }
            // Haul pay is hauled count × HaulValue × PayPerPoint, and appears only when the shift
            // had anything to haul.
            if (sm.HaulTotal.Value > 0)
                b.Append(L("Cleanup Hauled Back", ShiftManager.Money(sm.Hauled.Value * ShiftManager.HaulValue * ShiftManager.PayPerPoint)));
            // The shelter bonus is a flat StrayBonus converted at PayPerPoint.
            if (sm.StraysRescued.Value) b.Append(L("Animal Shelter Bonus", ShiftManager.Money(ShiftManager.StrayBonus * ShiftManager.PayPerPoint)));
            // Damage is always listed, as a negative red line.
            b.Append(L("<color=#d22b1f>Damage Invoice</color>", $"<color=#d22b1f>-${st.PropertyDamage:N0}</color>"));
            // Then the job count and the haul figure.
            b.Append("<size=10>\n</size>").Append(L("Jobs Completed", $"{st.JobsCompleted}/{plan.Count}"));
            // The haul count line appears only when the shift had anything to haul.
            if (sm.HaulTotal.Value > 0) b.Append(L("Hauled Back", $"{sm.Hauled.Value}/{sm.HaulTotal.Value}"));
            // The assembled job lines replace the body text in one assignment.
            resultsBody.text = b.ToString();

            // Everything funny this shift, the top six by weight.
            var picks = new List<(string, string, float)>();
            // Weight is value × points, and zero values are dropped. For example, 3 truck hits
            // weigh 24, more than 20 objects thrown at 1 each.
            void Pick(string l, float val, string shown, float pts) { if (val > 0) picks.Add((l, shown, val * pts)); }
            Pick("Objects Thrown", st.ObjectsThrown, st.ObjectsThrown.ToString(), 1f);
            Pick("Longest Throw", st.LongestThrow, $"{st.LongestThrow:0.0} m", 0.4f);
            Pick("Missed Throws", st.BagsMissed, st.BagsMissed.ToString(), 2f);
            Pick("Coworkers Hit With Objects", st.CoworkersHitWithObjects, st.CoworkersHitWithObjects.ToString(), 6f);
            Pick("Coworkers Hit By Truck", st.PlayersHit, st.PlayersHit.ToString(), 8f);
            Pick("Cones Knocked Over", st.ConesKnocked, st.ConesKnocked.ToString(), 3f);
            Pick("Cones Relocated For No Reason", st.ConesMoved, st.ConesMoved.ToString(), 1f);
            Pick("Tools Dropped", st.ToolsDropped, st.ToolsDropped.ToString(), 2f);
            Pick("Truck Resets", st.TruckResets, st.TruckResets.ToString(), 8f);
            Pick("Horn Honks", st.HornHonks, st.HornHonks.ToString(), 0.8f);
            Pick("Times Entered Water Spray", st.SprayEntries, st.SprayEntries.ToString(), 5f);
            Pick("Coworkers Hosed Down", st.CoworkersSprayed, st.CoworkersSprayed.ToString(), 1.5f);
            Pick("Logs Rolled Back Into Road", st.LogsRolledBack, st.LogsRolledBack.ToString(), 7f);
            Pick("Wet Patch Footprints", st.Footprints, st.Footprints.ToString(), 3f);
            Pick("Incorrect Objects Loaded", st.WrongItemsLoaded, st.WrongItemsLoaded.ToString(), 5f);
            Pick("Signs Installed Questionably", st.SignsQuestionable, st.SignsQuestionable.ToString(), 9f);
            Pick("Heavy Things Dropped Mid-Carry", st.ObjectsDropped, st.ObjectsDropped.ToString(), 4f);
            Pick("Rim Shots", st.RimShots, st.RimShots.ToString(), 5f);
            Pick("Lid Slams", st.LidSlams, st.LidSlams.ToString(), 4f);
            Pick("Cleanup Left Out In Town", st.LeftBehind, st.LeftBehind.ToString(), 6f);
            // The tiny rate scales dollars into the same range; $2,500 of damage weighs 10.
            Pick("Property Damage", st.PropertyDamage, $"${st.PropertyDamage:N0}", 0.004f);
            // Any supervisor visit shows "LOW" rather than a count, weighted 30 per visit.
            Pick("Supervisor Confidence", st.SupervisorVisits, "LOW", 30f);
            Pick("Extra Billed Because The Supervisor Saw", sm.SupervisorBilled.Value, $"${sm.SupervisorBilled.Value:N0}", 0.02f);
            Pick("Hose Kicks", st.HoseKicks, st.HoseKicks.ToString(), 9f);
            Pick("Wheelbarrow Tips", st.WheelbarrowTips, st.WheelbarrowTips.ToString(), 8f);
            Pick("Workers Who Fell In The Hole", st.FallenIn, st.FallenIn.ToString(), 10f);
            Pick("Things That Fell In The Hole", st.ThingsFallenIn, st.ThingsFallenIn.ToString(), 4f);
            Pick("Animals That Escaped Again", st.AnimalsEscaped, st.AnimalsEscaped.ToString(), 7f);
            Pick("Animals Carried By Hand", st.AnimalsCarried, st.AnimalsCarried.ToString(), 5f);
            Pick("Wet Paint Footprints", st.PaintFootprints, st.PaintFootprints.ToString(), 4f);
            Pick("Workers Knocked Out Cold", st.KnockOuts, st.KnockOuts.ToString(), 9f);
            Pick("Coworkers Slapped Awake", st.Revives, st.Revives.ToString(), 6f);
            Pick("Questionable Snacks Eaten", st.SnacksEaten, st.SnacksEaten.ToString(), 5f);
            Pick("Workers Zapped By The Power Box", st.Shocked, st.Shocked.ToString(), 11f);
            Pick("Coworkers Buried In Gravel", st.Buried, st.Buried.ToString(), 11f);
            Pick("Coworkers Shut In The Dumpster", st.ShutIn, st.ShutIn.ToString(), 10f);
            Pick("Loads Lost Off The Back Of The Truck", st.LoadsLost, st.LoadsLost.ToString(), 8f);
            Pick("Storm Grates Launched By Water Hammer", st.WaterHammers, st.WaterHammers.ToString(), 9f);
            Pick("Pipes Wrenched With The Water Still On", st.PipeBlasts, st.PipeBlasts.ToString(), 9f);
            // Without a TownMayhem instance the count is 0, so the line is skipped.
            int bowled = TownMayhem.Instance ? TownMayhem.Instance.CiviliansKnocked : 0;
            Pick("Townsfolk Bowled Over", bowled, bowled.ToString(), 6f);
            // Sorted by weight, highest first.
            picks.Sort((a, b) => b.Item3.CompareTo(a.Item3));
            var w = new StringBuilder();
            // At most six lines are shown.
            for (int i = 0; i < picks.Count && i < 6; i++) w.Append(L(picks[i].Item1, picks[i].Item2));
            // The fallback lines appear only when every stat was zero.
            if (picks.Count == 0) w.Append("Nothing funny happened.\nSuspicious.");
            resultsStats.text = w.ToString();

            // Builds the crew sheet: one header line per player, then an optional role line and a
            // side-gig line.
            var cb = new StringBuilder();
            // Each entry supplies the player, their title and their role lines.
            var crewNames = ShiftManager.Titles();
            // With 3 or more players, `tight` drops the role lines to keep the sheet short.
            bool tight = crewNames.Count > 2;        // the role line drops off a 3+ crew sheet so nobody's hidden
            foreach (var (p, title, lines) in crewNames)
            {
                // The player's colour is inlined as a hex colour tag before their name.
                string col = ColorUtility.ToHtmlStringRGB(p.Color);
                cb.Append($"<color=#{col}>■</color> <b>{p.DisplayName.ToUpper()}</b><pos=45%><color=#1f2328>{title}</color>\n");
                if (!tight) cb.Append($"<size=19><pos=45%>{lines}</size>\n");
                // The side-gig line appears only for players who have one; it is green when done,
                // otherwise red with its progress.
                if (SideGigs.Has(p))
                {
                    bool done = SideGigs.Done(p);
                    cb.Append($"<size=19><pos=6%><color=#{(done ? "1f8c3d" : "b3261e")}>Secret side gig: {SideGigs.Text(p)}  "
                              + $"{(done ? "- DONE" : "- NOPE (" + SideGigs.Progress(p) + ")")}</color></size>\n");
                }
            }

            resultsCrew.text = cb.ToString();
            // Any write-up reason other than None switches the heading, rating and letter to the
            // terminated versions.
            bool fired = sm.WrittenUp.Value != WriteUpReason.None;
            resultsHead.text = fired ? "SHIFT TERMINATED" : "SHIFT COMPLETE";
            // When fired, the rating text is fixed and the computed RatingText is not shown.
            resultsRating.text = "CITY RATING:\n“" + (fired ? "Please Don't Come Back" : sm.RatingText) + "”";
            letter.gameObject.SetActive(fired);
            // The letter text is set only when the letter is visible.
            if (fired) letterText.text = sm.WriteUpLetter;
            resultsGary.text = sm.GaryLine;
            // The damage total is passed on to the invoice.
            UpdateInvoice(sm, st.PropertyDamage);
        }

        // The take-home counts from gross pay to the net once the lines have printed, then the record line lands.
        private void UpdateTally(ShiftManager sm)
        {
            // A negative tallyStart marks a fresh results screen; every reveal and tally field is
            // reset here together.
            if (tallyStart < 0f)
            {
                tallyStart = Time.unscaledTime;
                tallyDone = false;
                tallyTick = 0f;
                tallyDoneAt = -1f;
                // An initial delay of 0.8 s, which UpdateReveal extends each frame to cover the
                // line reveal.
                tallyDelay = 0.8f;
                jobsShown = statsShown = 0;
                crewShown = stampShown = false;
            }

            // The count starts at gross pay and runs to take-home.
            int gross = sm.GrossPay, net = sm.TakeHome;
            float since = Time.unscaledTime - tallyStart - tallyDelay;
            // The count takes 2.2 s once the delay has passed. If gross equals net there is
            // nothing to count, so it jumps straight to done.
            float t = since < 0f ? 0f : gross == net ? 1f : Mathf.Clamp01(since / 2.2f);
            float eased = 1f - Mathf.Pow(1f - t, 3f);

            // Cubic ease-out between the two amounts. For example, gross 1200 and net 800 at eased
            // 0.5 shows 1000.
            int shown = Mathf.RoundToInt(Mathf.Lerp(gross, net, eased));
            // Green is someone getting PAID - a docked paycheck is red even when it didn't go negative.
            if (Changed(ref totalKey, shown))
                resultsTotal.text = $"{(shown < 0 ? "YOU OWE" : "TAKE-HOME")}<pos=56%><color=#{(shown < 0 ? "d22b1f" : "1f8c3d")}>${Mathf.Abs(shown):N0}</color>";

            // While counting, a click plays at most every 0.07 s, falling in pitch from 1.5 to
            // 0.8.
            if (t > 0f && t < 1f && Time.unscaledTime > tallyTick)
            {
                tallyTick = Time.unscaledTime + 0.07f;
                Sfx.Play(SfxId.Click, 0.45f, Mathf.Lerp(1.5f, 0.8f, t));    // dial slows down as it lands
            }

            CrewRecord rec = sm.Record.Value;
            // Runs once, on the first frame the count finishes, and records the landing time used
            // by the pop and by UpdateReveal.
            if (t >= 1f && !tallyDone)
            {
                tallyDone = true;
                tallyDoneAt = Time.unscaledTime;
                Sfx.Play(SfxId.Thunk, 0.9f, rec.NewBest ? 1.25f : 0.85f);           // lands like a stapled receipt
                // The extra fanfare plays only when an earlier best was beaten, not on the first
                // recorded shift.
                if (rec.NewBest && rec.HadBest) Sfx.Play(SfxId.Complete, 0.7f, 1f);
            }
            float land = tallyDone ? Time.unscaledTime - tallyDoneAt : -1f;
            // A 0.3 s pop from 1.12× back to 1×.
            float pop = land >= 0f && land < 0.3f ? 1f - land / 0.3f : 0f;
            resultsTotal.rectTransform.localScale = Vector3.one * (1f + 0.12f * pop);

            // The colour is set every frame; the text is rebuilt only when tallyDone or the record
            // changes.
            resultsRecord.color = rec.NewBest ? new Color(0.8f, 0.16f, 0.12f) : CS.CharcoalSoft;
            if (!Changed(ref recordKey, (tallyDone, rec))) return;
            string streak = $"Days without an incident: {rec.Streak}";
            // The text stays empty until the count lands. After that, a new best takes priority,
            // then the existing best, then just the streak.
            resultsRecord.text = !tallyDone ? ""
                : rec.NewBest ? (rec.HadBest ? "NEW CREW RECORD! (old best " + ShiftManager.Money(rec.PrevBest) + ")" : "FIRST SHIFT ON RECORD") + "  •  " + streak
                : rec.HasBest ? "Crew best: " + ShiftManager.Money(rec.Best) + "  •  " + streak : streak;
        }

        // Line count of a text, not counting a trailing newline.
        private static int Lines(string text)
        {
            // Null or empty text counts as zero lines.
            if (string.IsNullOrEmpty(text)) return 0;
            int n = 1;
            // The loop stops one character early, so a final '\n' adds no line: "a\nb\n" counts 2.
            for (int i = 0; i < text.Length - 1; i++) if (text[i] == '\n') n++;
            return n;
        }

        /// <summary>
        /// Reveals the results step by step from tallyStart: job lines, then stat lines, then,
        /// after the count lands, the crew, the stamp and the rating.
        /// </summary>
        private void UpdateReveal(ShiftManager sm)
        {
            // Seconds since the results opened; tallyStart was set by UpdateTally earlier this
            // frame.
            float p = Time.unscaledTime - tallyStart;

            // One line (and its tick) every LineGap.
            int jobsWant = Mathf.Clamp(Mathf.FloorToInt((p - 0.25f) / LineGap) + 1, 0, Lines(resultsBody.text));
            // The stat lines start 0.15 s after the last job line is due.
            float statsAt = 0.25f + Lines(resultsBody.text) * LineGap + 0.15f;
            int statsWant = Mathf.Clamp(Mathf.FloorToInt((p - statsAt) / LineGap) + 1, 0, Lines(resultsStats.text));
            // Until the count finishes, the tally delay keeps moving, so the count starts 0.2 s
            // after the last stat line whatever the line counts are.
            if (!tallyDone) tallyDelay = statsAt + Lines(resultsStats.text) * LineGap + 0.2f;

            // A click plays whenever a new line appears; stat lines click higher than job lines.
            if (jobsWant > jobsShown || statsWant > statsShown)
                Sfx.Play(SfxId.Click, 0.5f, statsWant > statsShown ? 1.25f : 1.05f);
            jobsShown = jobsWant;
            statsShown = statsWant;
            resultsBody.maxVisibleLines = Mathf.Max(jobsShown, 0);
            resultsStats.maxVisibleLines = Mathf.Max(statsShown, 0);

            // The verdict lands the moment the pay stops counting.
            float land = tallyDone ? Time.unscaledTime - tallyDoneAt : -1f;

            // The crew sheet appears CrewAfter seconds after the count lands, with one stamp
            // sound.
            bool crewDue = land >= CrewAfter;
            if (crewDue && !crewShown) { crewShown = true; Sfx.Play(SfxId.Stamp, HintFade, 1.15f); }
            // The crew fades in over 0.15 s while shrinking from 1.25× to 1×.
            float crew = crewDue ? Mathf.Clamp01((land - CrewAfter) / 0.15f) : 0f;
            resultsCrew.alpha = crew;
            resultsCrew.rectTransform.localScale = Vector3.one * Mathf.Lerp(1.25f, 1f, crew);

            // The stamp lands last, 0.9 s after the pay stops counting.
            bool stampDue = land >= 0.9f;
            if (stampDue && !stampShown)
            {
                stampShown = true;
                Sfx.Play(SfxId.Stamp, 1f, 1f);
                bool fired = sm.WrittenUp.Value != WriteUpReason.None;
                // Drop under the job lines, not into a fixed slot.
                float stampY = -298f - Mathf.Min(resultsBody.textBounds.size.y, 480f);
                resultsStamp.anchoredPosition = new Vector2(300f, Mathf.Clamp(stampY - 70f, -790f, -560f));
                resultsStampText.text = fired ? "TERMINATED"
                    : sm.TakeHome < 0 ? "PAY DOCKED"
                    : sm.Stats.Value.JobsCompleted < sm.Plan.Value.Count ? "INCOMPLETE"
                    : sm.ShiftWasSpotless ? "SPOTLESS" : "APPROVED";
            }
            if (resultsStamp.gameObject.activeSelf != stampDue) resultsStamp.gameObject.SetActive(stampDue);
            // Over 0.12 s the stamp shrinks from 2.4× to 1× on a squared curve, so it speeds up
            // into the page.
            float drop = stampDue ? Mathf.Clamp01((land - 0.9f) / 0.12f) : 0f;
            if (stampDue)
                resultsStamp.localScale = Vector3.one * Mathf.Lerp(2.4f, 1f, drop * drop);

            // The page takes the impact once the stamp has landed.
            float impact = stampDue ? Mathf.Clamp01(1f - (land - 0.9f - 0.12f) / 0.3f) * (drop >= 1f ? 1f : 0f) : 0f;
            // The board shakes only after the stamp fully lands: a 0.7° oscillation at 60 rad/s
            // fading out over 0.3 s.
            resultsBoard.localRotation = Quaternion.Euler(0f, 0f, Mathf.Sin((land - 0.9f) * 60f) * 0.7f * impact);
            // The rating and the Gary line fade in along with the stamp drop.
            float fade = stampDue ? drop : 0f;
            resultsRating.alpha = fade;
            resultsGary.alpha = fade;
        }

        // Who's up for another shift, refreshed four times a second.
        private void UpdateResultsReady(bool host)
        {
            // The ready list is rebuilt at most every 0.25 s.
            if (Time.unscaledTime < nextResultsReady) return;
            nextResultsReady = Time.unscaledTime + 0.25f;

            int ready = 0, total = 0;
            var sb = new StringBuilder();
            foreach (var p in NetworkPlayer.ByClient.Values)
            {
                // Entries that are missing or owned by client 0 are skipped, so the counts and
                // names cover only the other players.
                if (!p || p.OwnerClientId == 0) continue;
                total++;
                if (p.Ready.Value) ready++;
                string col = ColorUtility.ToHtmlStringRGB(p.Color);
                sb.Append(sb.Length > 0 ? "  " : "").Append($"<color=#{col}>■</color>" + p.DisplayName.ToUpper() + (p.Ready.Value ? " READY" : ""));
            }
            // With no other players, the host sees the solo hint and a client sees nothing.
            if (total == 0) resultsWait.text = host ? "Solo shift. PLAY AGAIN whenever." : "";
            else resultsWait.text = $"<b>{(host ? $"UP FOR ANOTHER: {ready}/{total}" : "WAITING FOR THE HOST")}</b>\n<size=85%>{sb}</size>";
        }

        // ---- [Q] prompt ----

        private void UpdatePrompt(NetworkPlayer local)
        {
            // The prompt appears only when the local interactor has prompt text and the game is
            // not paused.
            PlayerInteractor pi = PlayerInteractor.Local;
            bool show = pi && !string.IsNullOrEmpty(pi.PromptText) && !paused;
            prompt.gameObject.SetActive(show);
            if (!show) return;

            promptKey.text = pi.PromptKey;
            // Multi-character keys get a smaller font than single letters.
            promptKey.fontSize = pi.PromptKey.Length > 1 ? 20 : 30;   // "View" doesn't fit where "Q" does.
            promptText.text = pi.PromptText;
            // The ring fills with the interactor's hold progress.
            promptRing.fillAmount = pi.PromptHold;

            // Grow the card to a 110 px pad plus wherever the text ends.
            float want = 110f + promptText.preferredWidth;
            // The card width follows the text's preferred width, at a fixed 70 in height.
            prompt.sizeDelta = new Vector2(want, 70f);
        }

        // ---- waypoint ring ----

        // On-screen -> a ring at the target. Off-screen (or behind you) -> an edge arrow pointing the way,
        // so "where do I go" is always answerable with a glance.
        private void UpdateWaypoint(Vector3? target, NetworkPlayer local)
        {
            // With no camera rig, a missing target or no local player, both the ring and the arrow
            // are hidden.
            Camera cam = PlayerCameraRig.Current ? PlayerCameraRig.Current.Cam : null;
            if (target == null || !cam || !local)
            {
                waypoint.gameObject.SetActive(false);
                waypointArrow.gameObject.SetActive(false);
                return;
            }

            // Project a point held up above the target, not the spot on the ground.
            Vector3 lift = target.Value + Vector3.up * 5f;
            // The screen point's z is negative when the lifted point is behind the camera.
            Vector3 sp = cam.WorldToScreenPoint(lift);
            // The margins are divided by this canvas scale, and positions are multiplied back by
            // it when applied.
            float scale = UI.CanvasScale(root);
            bool behind = sp.z < 0f;

            Vector2 w = new Vector2(sp.x, sp.y);
            // For a point behind the camera the projected coordinates are mirrored through the
            // screen centre, so the arrow points to the side the target lies on.
            if (behind) w = new Vector2(Screen.width - w.x, Screen.height - w.y);

            Vector2 margin = new Vector2(90f, 120f) / scale;
            float groundClear = 170f / scale;   // room kept above the ring at the top of the screen
            // Only the left, right and bottom margins count as off-screen; the top is handled by
            // the clamp further down instead.
            bool offScreen = behind || w.x < margin.x || w.x > Screen.width - margin.x || w.y < margin.y;

            waypoint.gameObject.SetActive(!offScreen);
            waypointArrow.gameObject.SetActive(offScreen);

            // Off-screen: the arrow clamps to the nearest edge and points the way.
            if (offScreen)
            {
                // UI.EdgeArrow returns the clamped edge point and the arrow's angle, given the
                // behind flag and an edge inset.
                Vector2 edge = UI.EdgeArrow(w, behind, new Vector2(50f, 70f) / scale, out float angle);
                // Bottom-left anchors make anchoredPosition line up with the screen coordinates
                // computed above.
                waypointArrow.rectTransform.anchorMin = waypointArrow.rectTransform.anchorMax = Vector2.zero;
                waypointArrow.rectTransform.anchoredPosition = AvoidHud(edge, scale) * scale;
                waypointArrow.rectTransform.localRotation = Quaternion.Euler(0f, 0f, angle);
                return;
            }

            // Near the top of the screen the ring is clamped down so it keeps groundClear of room
            // above it.
            if (w.y > Screen.height - groundClear) w.y = Screen.height - groundClear;
            // The distance is measured to the target on the ground, not to the lifted point.
            float dist = Vector3.Distance(local.transform.position, target.Value);
            // The distance is rounded to whole metres.
            int m = Mathf.RoundToInt(dist);
            if (Changed(ref distKey, m))          // the readout only changes once a metre
                waypointDist.text = $"{m} m";

            waypoint.anchorMin = waypoint.anchorMax = Vector2.zero;
            waypoint.pivot = new Vector2(0.5f, 0.0f);      // anchored at its bottom edge
            // AvoidHud adjusts the screen point before it is scaled into canvas units.
            waypoint.anchoredPosition = AvoidHud(w, scale) * scale;
            // A ±6 unit bob on Time.time, so unlike the unscaled timers above it follows the
            // game's time scale.
            float bob = Mathf.Sin(Time.time * 4f) * 6f;
            waypoint.anchoredPosition += new Vector2(0f, bob);

            // Bigger the further it is, so far targets read as larger too, not just as a bigger number
            float t = Mathf.InverseLerp(6f, 20f, dist);
            waypoint.localScale = Vector3.one * (t <= 0f ? 0.7f : t <= 1f ? Mathf.Lerp(0.7f, 1f, t) : 0.7f);
        }
    }
}
