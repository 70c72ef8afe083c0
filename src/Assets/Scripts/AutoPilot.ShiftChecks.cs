using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace PelmeTec
{
    public partial class AutoPilot : MonoBehaviour
    {
        // the townsfolk: knock one over, then watch it get up and stay where it lands
        private IEnumerator TownCheck()
        {
            List<string> bad = new List<string>();
            TownMayhem town = TownMayhem.Instance;
            PlayerCameraRig rig = PlayerCameraRig.Current;
            // Picks the nearest standing, knockable townsperson. With no town, or nobody who fits,
            // the check passes without testing.
            Civilian victim = town ? town.Civilians.Where(
                c => c && !c.IsWalker && c.CanKnock).OrderBy(
                c => Vector3.Distance(c.transform.position, Me.transform.position)).FirstOrDefault() : null;
            if (victim)
            {
                Vector3 home = victim.transform.position;
                Vector3 dir = Flat(UnityEngine.Random.insideUnitSphere).normalized;
                // A near-vertical random pick flattens to almost nothing, so +x is used instead.
                if (dir.sqrMagnitude < 0.1f) dir = Vector3.right;
                town.LocalKnock(victim, dir * 9f + Vector3.up * 5f, false);
                yield return new WaitForSecondsRealtime(1.5f);
                float flew = Flat2(victim.transform.position - home).magnitude;
                Face(victim.transform.position + Vector3.forward * 4f + Vector3.up * 0.2f, victim.transform.position, 18f, 8f);
                // Allows up to 14 s to get up, then up to CargoDriveMin seconds to get back within
                // 0.5 m of home.
                float t = 0f; while (t < 14f && victim.Down) { yield return new WaitForSecondsRealtime(0.25f); t += 0.25f; }
                // give them time to walk back to their spot before measuring
                t = 0f; while (t < CargoDriveMin && Flat2(victim.transform.position - home).magnitude > 0.5f) { yield return new WaitForSecondsRealtime(0.25f); t += 0.25f; }
                float d = Flat2(victim.transform.position - home).magnitude;
                Log($"town: {victim.name} bowled {flew:0.0} m from their spot; after getting up, {d:0.0} m from it");
                // Fails only when the knock moved them more than 2 m and they ended over 1 m from
                // their spot. A weak knock proves nothing either way.
                if (flew > 2f && d > 1f) bad.Add("a townsperson knocked off their spot stayed where they landed");
            }
            if (bad.Count > 0) Fail("town: " + string.Join("; ", bad));
        }

        // a stray stranded in the canal should be put back on dry land
        private IEnumerator StrayStrandCheck()
        {
            Stray stray = Stray.All.FirstOrDefault(s => s && s.IsSpawned && !s.Grab.IsHeld);
            WaterVolume water = WaterVolume.All.FirstOrDefault();
            if (!stray || !water) { Log("stray strand: no stray or canal, skipped"); yield break; }
            // Area's x and y map to world x and z. The stray goes in the middle, 0.2 m under the
            // surface.
            Vector3 mid = new Vector3(water.Area.center.x, water.SurfaceY - 0.2f, water.Area.center.y);
            stray.Grab.ServerRespawn(mid, Quaternion.identity, true);
            float t = 0f;
            // Polls every 0.5 s for up to 25 s.
            while (t < 25f && WaterVolume.At(stray.transform.position)) { yield return new WaitForSecondsRealtime(0.5f); t += 0.5f; }
            bool outOfWater = !WaterVolume.At(stray.transform.position);
            Log($"stray strand: {stray.name} dropped in the canal: " + (outOfWater ? $"out after {t:0} s, at {stray.transform.position:F1}" : "still in it after 25 s"));
            if (!outOfWater) Fail("a stray in the canal never got out");
        }

        // holding a tool and walking up to a bare-handed job spot: the prompt should say to put it down
        private IEnumerator HandsPromptCheck(ToolTarget t)
        {
            // Set before any early exit, so a skipped run still counts as checked.
            handsPromptChecked = true;
            if (Me.Held) { Me.DropRpc(); yield return new WaitForSecondsRealtime(0.4f); }
            Grabbable tool = FindObjectsByType<Tool>(FindObjectsSortMode.None).Select(x => x.GetComponent<Grabbable>()).FirstOrDefault(
                g => g && !g.IsHeld && !g.Locked.Value);
            if (!tool) { Log("hands prompt: no free tool, skipped"); yield break; }
            // The player stands on their own side of the target, at half its use range, capped at
            // 1 m.
            Vector3 spot = t.transform.position - Flat(t.transform.position - Me.transform.position).normalized * Mathf.Min(1f, t.UseRange * 0.5f);
            spot.y = GroundAt(spot) + 0.1f;
            yield return StandHolding(tool, spot, t.transform.position);
            if (failed) yield break;
            yield return new WaitForSecondsRealtime(0.3f);
            PlayerInteractor pi = Me.GetComponent<PlayerInteractor>();
            // The prompt is read while still holding the tool. UseTarget below is read after the
            // drop.
            string prompt = pi ? pi.PromptText : "";
            Log($"hands prompt: holding {tool.DisplayName} at {t.name}: '{prompt}'");
            Me.DropRpc();
            yield return new WaitForSecondsRealtime(0.4f);
            // Passes if the prompt starts with "DROP THE", or if the target becomes usable once
            // the hands are empty.
            if (pi && pi.UseTarget == null && !(prompt != null && prompt.StartsWith("DROP THE")))
                Fail("holding a tool at a bare-hands job spot doesn't say to put it down");
        }

        private IEnumerator PaycheckCheck()
        {
            GameHud h = GameHud.Instance;
            int gross = SM.GrossPay, take = SM.TakeHome, dmg = SM.Stats.Value.PropertyDamage;
            CrewRecord rec = SM.Record.Value;
            string results = h.ResultsTotalText ?? "", record = h.ResultsRecordText ?? "", inv = h.InvoiceText ?? "";
            Log($"paycheck: wages {ShiftManager.Money(gross)} - bill ${dmg:N0} = take-home {ShiftManager.Money(take)}; board '{results}'; record '{record}' (shifts {rec.Shifts}, best {rec.Best}, new {rec.NewBest}, streak {rec.Streak})");
            // Wages are TotalScore × PayPerPoint, and take-home is wages minus the damage bill,
            // which may be negative.
            if (gross != SM.TotalScore.Value * ShiftManager.PayPerPoint || take != gross - dmg) { Fail("paycheck: take-home isn't wages minus the bill"); yield break; }
            // With $1,200 wages and a $1,500 bill, the board must show YOU OWE and $300.
            if (!results.Contains(take < 0 ? "YOU OWE" : "TAKE-HOME") || !results.Contains($"${Mathf.Abs(take):N0}")) { Fail("paycheck: board doesn't show the take-home"); yield break; }
            if (take < 0 && SM.RatingText != "Please Return the Truck") { Fail($"paycheck: in the red but rated '{SM.RatingText}'"); yield break; }
            if (rec.Shifts < 1 || string.IsNullOrEmpty(record)) { Fail("paycheck: crew record not updated"); yield break; }
            // Any knock-out, or a negative take-home, must leave the streak at 0.
            if ((SM.Stats.Value.KnockOuts > 0 || take < 0) && rec.Streak != 0) { Fail("paycheck: incident didn't reset the streak"); yield break; }
            if (dmg > 0 && !inv.Contains("BILLED TO")) { Fail("paycheck: invoice has no blame split"); yield break; }
            // the side gigs: what everyone's job this shift was, straight off the network
            foreach (var p2 in NetworkPlayer.ByClient.Values.Where(x => x))
                Log($"side gig {p2.DisplayName}: '{SideGigs.Text(p2)}' {SideGigs.Progress(p2)} done={SideGigs.Done(p2)}");
            string crew = h.ResultsCrewText ?? "";
            if (!SideGigs.Has(Me) || !crew.Contains("Secret side gig")) { Fail("results: no side gig revealed"); yield break; }
            // the clock-out sting plays at the results screen
            Log($"music at clock-out: sting {Music.StingPlayed}, now {Music.Playing}");
            if (!Music.StingPlayed) { Fail("no clock-out sting"); yield break; }
            // the incident photos: a wall of stills of how the night went
            IReadOnlyList<IncidentPhotos.Photo> pics = IncidentPhotos.Photos;
            GameObject wall = GameObject.Find("IncidentPhotos");
            Log($"photos: {pics.Count} on the wall ({(wall && wall.activeInHierarchy ? "shown" : "hidden")}): {string.Join(" | ", pics.Select(p => $"{p.Caption} ({p.Weight})"))}");
            // Needs at least one photo and an IncidentPhotos object active in the hierarchy.
            if (pics.Count == 0 || !wall || !wall.activeInHierarchy) { Fail("no incident photos on the results board (the fire truck should have made one)"); yield break; }
            Log("paycheck PASS");
        }

        // the surprise supervisor: announced before she shows, then doubles the bill on a drag
        private IEnumerator SupervisorCheck()
        {
            // SupervisorDue turns non-negative once the visit is announced, and up to 600 s is
            // allowed for that.
            yield return Until(() => SM && SM.SupervisorDue.Value >= 0, 600f, "surprise supervisor announced");
            if (failed) yield break;
            Log($"supervisor announced: arriving in {SM.SupervisorIn:0.0}s, radio '{GameHud.Instance?.RadioText}'");
            yield return new WaitForSecondsRealtime(1f);
            Capture("supervisor_warning");
            // wait for her to show up, then let her catch a drag
            yield return Until(() => SM.SupervisorWatching, 15f, "surprise supervisor arrival");
            if (failed) yield break;
            int before = SM.Stats.Value.PropertyDamage;
            int extra = SM.SupervisorBilled.Value;
            // $500 of dents while she watches must bill $1,000 in all, with $500 of it booked as
            // her extra.
            SM.AddDamage(DamageKind.Dents, 500, Me, Me.transform.position + Me.transform.forward * 3f + Vector3.up * 1.5f);
            yield return new WaitForSecondsRealtime(0.5f);
            int billed = SM.Stats.Value.PropertyDamage - before;
            Log($"supervisor watching: $500 of dents billed ${billed:N0}, supervisor extra ${SM.SupervisorBilled.Value - extra:N0}");
            Capture("supervisor_watching");
            if (billed != 1000 || SM.SupervisorBilled.Value - extra != 500) { Fail("supervisor didn't double the bill"); yield break; }
            Log("supervisor PASS");
        }

        // each side gig's how-to, ticked on every note
        private IEnumerator GigHowCheck()
        {
            int dealt = Me.SideGig.Value;
            for (int g = 0; g < SideGigs.All.Length; g++)
            {
                Me.SideGig.Value = g;
                // Two frames let the HUD redraw the note for the newly set gig.
                yield return null;
                yield return null;
                string note = GameHud.Instance.GigNoteText ?? "";
                string h = SideGigs.How(Me, PlayerInputReader.Instance);
                Log($"gig how {g}: {SideGigs.All[g].Text} -> {h}");
                // A Never gig is always checked. Other gigs are checked only when not done.
                if (!SideGigs.Done(Me) || SideGigs.All[g].Never)   // a finished gig shows "done", not the how-to
                {
                    // Fails on an empty how-to, an unfilled {placeholder}, or text that doesn't
                    // appear on the note.
                    if (string.IsNullOrEmpty(h) || h.Contains("{") || !note.Contains(h)) { Fail($"gig {g} has no usable instructions on its note"); yield break; }
                    // the revive gig gets a screenshot of its note
                    if (SideGigs.All[g].Stat == PStat.Revived)
                    {
                        Capture("gig_note_slap");
                        yield return new WaitForSecondsRealtime(0.3f);
                    }
                }
            }
            // The dealt gig is restored only here. An early fail leaves the last tried gig set.
            Me.SideGig.Value = dealt;
            yield return null;
        }

        // a voluntary call-off takes two clicks and ends the job recorded as called off
        private IEnumerator CallOffCheck(int id, int pos)
        {
            GameHud hud = GameHud.Instance;
            // The call-off button is looked up in the pause menu, so the game is paused first.
            hud.SetPaused(true);
            yield return new WaitForSecondsRealtime(0.4f);
            Button bb = FindObjectsByType<Button>(FindObjectsSortMode.None).FirstOrDefault(x => x.name == "Btn_CALL OFF THIS JOB" && x.gameObject.activeInHierarchy);
            if (!bb) { hud.SetPaused(false); Fail($"call off: no button in the pause menu during a job"); yield break; }
            bb.onClick.Invoke();                                  // first click asks
            yield return new WaitForSecondsRealtime(0.3f);
            Capture("calloff_confirm");
            yield return new WaitForSecondsRealtime(0.3f);
            // The first click must only ask, so the job is still active after it.
            if (SM.State.Value != ShiftState.IncidentActive) { Fail($"call off: one click ended the job"); yield break; }
            bb.onClick.Invoke();                                  // second click: for real
            yield return Until(() => SM.State.Value == ShiftState.IncidentComplete, 5f, "call off ends the job");
            if (failed) yield break;
            yield return new WaitForSecondsRealtime(0.6f);
            Capture($"j{id:00}_calledoff");
            Log($"call off: job {id} banner '{hud.BannerText}', score {SM.Plan.Value.Score(pos)}, paused {hud.Paused}");
            // A called-off job must show this banner and score CalledOffScore at its plan
            // position.
            if (hud.BannerText != "JOB CALLED OFF" || SM.Plan.Value.Score(pos) != ShiftManager.CalledOffScore) { Fail($"call off: not recorded as called off"); yield break; }
        }

        // a small loose item of the job should be gettable again even with nobody around to do it
        private IEnumerator LostItemCheck(JobIncident job)
        {
            Vector3 site = job.WaypointPosition;
            // Takes the nearest loose objective item within 30 m of the site, measured flat.
            // Tools, animals, strays, bed items and anything pinned, locked or held are left out.
            Grabbable vanish = FindObjectsByType<Grabbable>(FindObjectsSortMode.None).Where(
                x => x && x.IsSpawned && x.IsObjective && x.Kind != GrabKind.Tool && !x.IsHeld && !x.InBed.Value && !x.Pinned && !x.Locked.Value &&
                     !x.GetComponent<Animal>() && !x.GetComponent<Stray>() && Flat2(x.transform.position - site).magnitude < 30f)
                .OrderBy(x => Vector3.Distance(x.transform.position, site)).FirstOrDefault();
            if (!vanish) { Log("lost item: no loose job item on this call, skipped"); yield break; }
            Vector3 dropped = Vector3.zero;
            foreach (float a in new[] { 0f, 90f, 180f, 270f, 45f, 135f })
            {
                Vector3 d = Quaternion.Euler(0, a, 0) * Vector3.forward;
                // Casts 120 m down from 60 m above a point 80 m out, in six directions. A hit
                // below -3 m counts as no ground.
                if (Physics.Raycast(site + d * 80f + Vector3.up * 60f, Vector3.down, out RaycastHit h, 120f, CS.WorldMask, QueryTriggerInteraction.Ignore) && h.point.y > -3f)
                { dropped = h.point + Vector3.up * 1f; break; }
            }
            // Vector3.zero here means no direction found ground.
            if (dropped == Vector3.zero) { Log("lost item: no ground 80 m out, skipped"); yield break; }
            vanish.ServerRespawn(dropped, vanish.transform.rotation, true);
            Log($"lost item: {vanish.DisplayName} sent {(Flat2(dropped - site)).magnitude:0} m from the site");
            // Polls every 0.25 s for up to 28 s.
            float t = 0f; while (t < 28f && Flat2(vanish.transform.position - site).magnitude > 30f) { yield return new WaitForSecondsRealtime(0.25f); t += 0.25f; }
            bool back = Flat2(vanish.transform.position - site).magnitude <= 30f;
            Log($"lost item: {vanish.DisplayName} back at the site {back} after {t:0.0} s, {Flat2(vanish.transform.position - site).magnitude:0.0} m from it");
            if (!back) { Fail("lost item never came back"); yield break; }
            // Passes only when the item returns between 18 and 28 s.
            if (t < 18f) { Fail("lost item came back too soon"); yield break; }
            yield return new WaitForSecondsRealtime(0.5f);
            Capture("lost_item_back");
        }

        // a client that shows up after a part of the job is done should see the part already finished
        private IEnumerator LateJoinGate(IncidentBase job)
        {
            // Runs once, and only after some finished part changes how the job looks.
            if (lateJoinDone) yield break;
            ToolTarget[] early = job.GetComponentsInChildren<ToolTarget>(true);
            bool partDone = early.Any(t => t.Done && (t.HideOnDone || t.ShrinkVisual || (t.Visual && t.HideVisualWhenDone)));
            if (!partDone) yield break;
            lateJoinDone = true;
            Log("late join: a part's finished, waiting for someone to join");
            string flag = CS.ArgValue("-cs-joinwhen", null);
            // Writing "go" to the file named by -cs-joinwhen is the cue that a part is finished.
            if (flag != null) File.WriteAllText(flag, "go");
            yield return Until(() => NetworkPlayer.ByClient.Count > 1, 400f, "a late joiner");
            if (failed) yield break;
            // After the joiner appears, it waits NetLap before the check goes on.
            yield return new WaitForSecondsRealtime(NetLap);   // the newcomer's props and overlay settle
        }

        // watch a building that's already finished: its parts should show finished to this client too
        private IEnumerator LateJoinClientCheck()
        {
            yield return Until(() => SM && Me && SM.Active && SM.Active.Running.Value, 400f, "joined a job under way");
            if (failed) yield break;
            // 4 s for the host's state to reach this client.
            yield return new WaitForSecondsRealtime(4f);   // the host's sync and the late-join catch-up land
            IncidentBase job = SM.Active;
            int done = 0, wrong = 0;
            ToolTarget someone = null;
            foreach (ToolTarget t in job.GetComponentsInChildren<ToolTarget>(true))
            {
                if (!t.Done) continue;
                done++;
                // The first done part that hides something is kept for a close-up shot.
                if (!someone && (t.HideOnDone || (t.Visual && t.HideVisualWhenDone))) someone = t;
                // A done part still counts as drawn if its HideOnDone object is active or its
                // hide-when-done visual is still active in the hierarchy.
                bool left = (t.HideOnDone && t.HideOnDone.activeSelf) || ((t.Visual && t.HideVisualWhenDone) && t.Visual.gameObject.activeInHierarchy);
                if (left) { wrong++; Log($"late join: {t.name} is done but still drawn"); }
            }
            Capture("late_join_site");
            if (someone) yield return ShotFrom(someone.transform.position + new Vector3(3.5f, 3f, -3.5f), someone.transform.position, "late_join_done_part");
            Log($"late join: {done} finished parts, {wrong} drawn as if not");
            // Results go only to the log, and the client quits either way.
            if (done == 0) Log("FAIL late join: nothing finished to look at");
            else if (wrong > 0) Log("FAIL late join: finished parts drawn as unfinished");
            else Log("PASS late join");
            yield return new WaitForSecondsRealtime(1f);
            Application.Quit();
        }

        // an item can't count itself into two slots
        private IEnumerator SlotCheck(JobIncident job)
        {
            JobTask t = job.Stages[0].Tasks.FirstOrDefault(x => x.Kind == TaskKind.Place);
            PlacementSlot a = null, b = null;
            // Keeps the first pair found that shares an accept tag and lies less than 2.6 m apart,
            // measured flat.
            if (t != null) foreach (PlacementSlot x in t.Slots) foreach (PlacementSlot y in t.Slots)
                    if (!a && x != y && x.AcceptTag == y.AcceptTag && Flat2(x.transform.position - y.transform.position).magnitude < 2.6f) { a = x; b = y; }
            Grabbable item = a ? Tagged(a.AcceptTag).FirstOrDefault(g => g && !g.IsHeld) : null;
            if (!item) { Log("slot check: no close pair of slots on this call, skipped"); yield break; }
            item.ServerRespawn(b.transform.position + Vector3.up * 0.1f, b.transform.rotation, true);
            yield return new WaitForSecondsRealtime(1.2f);
            // The count with the item sitting on b alone.
            int one = job.Counters.Value.P(0);
            Vector3 dir = Flat2(a.transform.position - b.transform.position).normalized;
            // A 1 m nudge toward a must neither raise the count nor leave both slots claiming the
            // item.
            item.ServerRespawn(b.transform.position + dir * 1f + Vector3.up * 0.1f, b.transform.rotation, true);
            yield return new WaitForSecondsRealtime(1.2f);
            int two = job.Counters.Value.P(0);
            Log($"slot check: one {item.DisplayName} on {b.name}: {one}; nudged 1 m toward {a.name}: {two} (occupants {(a.Occupant ? a.Occupant.name : "-")} / {(b.Occupant ? b.Occupant.name : "-")})");
            if (two > one || (a.Occupant && a.Occupant == b.Occupant)) { Fail($"slot check: one item filled two slots"); yield break; }
            // the same item lying flat on a slot: the host's count and a client's ghost should agree
            item.ServerRespawn(a.transform.position + Vector3.up * 0.3f, a.transform.rotation * Quaternion.Euler(0, 0, 90), true);
            yield return new WaitForSecondsRealtime(1.5f);
            // The item has lain on its side on a, rotated 90° about z and dropped from 0.3 m, for
            // 1.5 s.
            bool client = JobIncident.SlotFilledClient(a), fits = a.Occupant == item;
            Log($"slot check: {item.DisplayName} lying flat on {a.name}: host counts it {fits}, a client's ghost would show it filled {client}");
            // The client's view of the slot must match whether the host has this item as its
            // occupant.
            if (client != fits) { Fail("slot check: a client's ghost disagrees with the host's count"); yield break; }

            // a spare from a later stage sitting in the bed: the chainsaw can't touch it
            Grabbable spare = job.Items.FirstOrDefault(g => g && g.IsSpawned && g.Tag == "cone" && IncidentBase.Inside(WorkTruck.Instance.BedZone, g.transform.position, 0.4f));
            // Looks for a spare cone from the job within 0.4 m of the truck bed, which must not be
            // cuttable.
            if (spare)
            {
                bool cut = CutPiece.CanCut(spare);
                Log($"slot check: spare cone in the bed during stage {job.Stage.Value}: the chainsaw can cut it {cut}");
                if (cut) Fail("slot check: the spare cones for a later stage can be sawn up");
            }
        }
    }
}
