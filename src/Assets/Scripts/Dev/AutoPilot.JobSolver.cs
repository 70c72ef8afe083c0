/*
 * Drives one job incident through to completion as a scripted run, checking and capturing
 * screenshots along the way. It parks the truck and shoots the site, then refuses the job if any
 * placement mark sits inside scenery or if truck-bed spawns are missing from the bed. Next it
 * loops stage by stage: on stage 0 a wheelbarrow demo, once per job a heavy-item drag, then each
 * task is handled by its kind, mostly by teleporting items with ServerRespawn or using targets
 * through UseTarget. Flags kept on the class (failed, bedShot, garyHome, garyOut and the various
 * "checked" flags) carry state between this coroutine and the checks it calls. After each stage's
 * tasks it waits for the stage to advance, and it fails the job if a stage never does.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace PelmeTec
{
    public partial class AutoPilot : MonoBehaviour
    {
        /// <summary>
        /// id names the job in logs and, padded to two digits, in capture names: id 7 gives
        /// "j07_site", "j07_bed" and so on.
        /// </summary>
        IEnumerator SolveJob(JobIncident job, int id)
        {
            // Park the truck beside the work so the shots show it where the job is.
            ParkTruckNear(job);
            // Real-time waits are used throughout, so the pacing doesn't depend on Time.timeScale.
            yield return new WaitForSecondsRealtime(1.2f);
            yield return SiteShot(job, $"j{id:00}_site");

            // A nested coroutine can't return a result, so each sub-check is followed by a look at
            // the shared failed flag.
            if (job is LivestockJob) { yield return AnimalsCheck(); if (failed) yield break; }

            Log($"job {id} {job.Def.Title}: {job.Stages.Length} stages, {job.Items.Count} items spawned");
            // Anything a placement mark stands inside is scenery; layers 9 and 10 are left out of the test.
            int sceneryMask = CS.WorldMask & ~(1 << CS.LayerInteractable) & ~(1 << CS.LayerVehicle);
            // Each entry reads "mark in collider", and the whole list is logged.
            var scenicMarks = new List<string>();
            foreach (var st in job.Stages)
                foreach (var t in st.Tasks)
                    if (t.Slots != null)
                        foreach (var s in t.Slots)
                        {
                            // A Unity null test, so destroyed or unassigned slot entries are
                            // skipped.
                            if (!s) continue;
                            // The probe is a 0.5 m sphere centred 0.9 m above the mark, so a mark
                            // at y=0 is tested from y=0.4 to y=1.4, which ignores the ground under
                            // it. The break stops at the first hit, so each mark is listed once at
                            // most.
                            foreach (var h in Physics.OverlapSphere(s.transform.position + Vector3.up * 0.9f, 0.5f, sceneryMask, QueryTriggerInteraction.Ignore))
                                // The job's own parts are the subject, not scenery — except its lights and lamps.
                                if (!h.transform.IsChildOf(job.transform) || h.name.Contains("Light") || h.name.Contains("Lamp")) { scenicMarks.Add($"{s.name} in {h.name}"); break; }
                        }
            Log($"job {id}: marks clear of scenery: {(scenicMarks.Count == 0 ? "all" : string.Join(", ", scenicMarks))}");
            // One bad mark is enough to stop the job before any stage runs.
            if (scenicMarks.Count > 0) { Fail($"job {id}: a placement mark stands inside scenery"); yield break; }

            // Truck-bed items must be in the bed; with Missing Tool, tools left in the yard don't count.
            var truck = WorkTruck.Instance;
            // Only bed spawns that have a prefab and whose MinCrew is met by the current player
            // count are expected, so a MinCrew 2 spec is skipped in a solo run.
            var loaded = job.Spawns == null ? new List<SpawnSpec>()
                : job.Spawns.Where(sp => sp.InTruckBed && sp.Prefab && NetworkPlayer.ByClient.Count >= sp.MinCrew).ToList();
            if (truck && loaded.Count > 0)
            {
                // A set of the Grabbable tags of those prefabs, with null tags dropped and
                // duplicates merged.
                var tags = new HashSet<string>(loaded.Select(sp => sp.Prefab.GetComponent<Grabbable>()?.Tag).Where(t => t != null));
                // Each spec counts for at least one item, so specs with Count 3 and Count 0 make
                // want = 4.
                int want = loaded.Sum(sp => Mathf.Max(1, sp.Count));
                // Counted by tag, not by spec, so any spawned job item with a matching tag inside
                // the bed zone (0.4 passed to Inside) counts toward have.
                int have = job.Items.Count(g => g && g.IsSpawned && tags.Contains(g.Tag) && IncidentBase.Inside(truck.BedZone, g.transform.position, 0.4f));
                // Under the Missing Tool mod, matching tools lying in the yard are taken off want
                // instead of being required in the bed.
                if ((SM.CurrentMods & ChaosMod.MissingTool) != 0)
                    want -= job.Items.Count(g => g && g.IsSpawned && g.Kind == GrabKind.Tool && tags.Contains(g.Tag) && ShiftManager.InYard(g.transform.position));
                Log($"job {id}: {have} of {want} truck-bed items in the bed");
                // The bed is shot from behind and to the right of the truck before the verdict, so
                // a failing run still leaves an image.
                yield return ShotFrom(truck.transform.position - truck.transform.forward * 6.5f + truck.transform.right * 3f + Vector3.up * 4.5f,
                    truck.BedPoint(0f, 0f, 0f), $"j{id:00}_bed");
                if (have < want) { Fail($"job {id}: a truck-bed item isn't in the bed"); yield break; }
            }

            // workShot lets only the first UseTarget of the job request a capture. carryShot
            // limits the heavy drag to one per job.
            bool workShot = false, carryShot = false;
            // Counts the passes in a row where a stage fails to advance. It is reset once a stage
            // completes.
            int guard = 0;
            // Stage.Value is read fresh on each pass, so a stage that advances on its own is
            // picked up here.
            while (job.Stage.Value < job.Stages.Length && !failed)
            {
                int s = job.Stage.Value;
                var stage = job.Stages[s];
                float stageStart = Time.realtimeSinceStartup;
                Log($"job {id} stage {s}: {stage.Objective}  [{job.ProgressText}]");

                // Wheelbarrow: load a few light items, push it, check they rode along, then tip it out.
                var barrow = s == 0 ? job.Items.FirstOrDefault(g => g && g.CarryContents) : null;
                if (barrow)
                {
                    // Anything already in hand is dropped first so the grab below can take the
                    // barrow.
                    if (Me.Held) { Me.DropRpc(); yield return new WaitForSecondsRealtime(0.3f); }
                    // Puts the barrow 1.4 m ahead of the player and 0.4 m up, facing the player's
                    // yaw.
                    barrow.ServerRespawn(Me.transform.position + Me.transform.forward * 1.4f + Vector3.up * 0.4f, Quaternion.Euler(0, Me.transform.eulerAngles.y, 0), true);
                    yield return new WaitForSecondsRealtime(0.8f);
                    // At most three light loose items: not barrows, not heavy, mass under 8.
                    var load = job.Items.Where(g => g && !g.CarryContents && !g.Heavy && g.Body.mass < 8f).Take(3).ToList();
                    // The world-space centre of the container zone's box.
                    var bc = barrow.ContainerZone.transform.TransformPoint(barrow.ContainerZone.center);
                    // Stacked inside the container zone.
                    for (int i = 0; i < load.Count; i++) { load[i].ServerRespawn(bc + Vector3.up * (0.3f + i * 0.3f), Quaternion.identity, true); yield return new WaitForSecondsRealtime(0.3f); }
                    yield return new WaitForSecondsRealtime(0.6f);
                    Me.GrabRpc(barrow.NetworkObject);
                    // Waits up to 5 s for the grab to register. On timeout the failed flag stops
                    // the job.
                    yield return Until(() => barrow.IsHeld, 5f, "grab wheelbarrow");
                    if (failed) yield break;
                    Vector3 b0 = barrow.transform.position;
                    var starts = load.Select(g => g.transform.position).ToList();
                    // Full forward input for 1.4 s. It must be cleared again, or the player keeps
                    // walking.
                    PlayerInputReader.MoveOverride = new Vector2(0f, 1f);
                    yield return new WaitForSecondsRealtime(1.4f);
                    PlayerInputReader.MoveOverride = null;
                    // Turns the camera 120° off the player's heading so the shot shows the barrow
                    // from the side.
                    PlayerCameraRig.Current.FrameYaw(Me.transform.eulerAngles.y - 120f, 18f, 6.5f);
                    yield return new WaitForSecondsRealtime(0.5f);
                    Capture($"j{id:00}_wheelbarrow");
                    // Distances are taken between Flat positions, the same as for the load below.
                    float pushed = Vector3.Distance(Flat(b0), Flat(barrow.transform.position));
                    int rode = 0;
                    for (int i = 0; i < load.Count; i++)
                        if (load[i] && Vector3.Distance(Flat(starts[i]), Flat(load[i].transform.position)) > pushed * 0.6f) rode++;
                    Log($"wheelbarrow moved {pushed:0.0} m, {rode}/{load.Count} items rode along");
                    // Then tip it out where it stands.
                    Me.ThrowRpc(Me.transform.forward, 1f);
                    yield return new WaitForSecondsRealtime(0.8f);
                    Log($"tipped out: {load.Count(g => g && !barrow.Contents().Contains(g.Body))}/{load.Count} out");
                    // The drop ensures the barrow is out of hand before the heavy-item step.
                    Me.DropRpc(); yield return new WaitForSecondsRealtime(0.3f);
                }

                // One heavy item per job is grabbed, dragged backwards and captured; with a second player the helper is logged.
                if (!carryShot)
                {
                    // The first heavy item that is neither locked nor held.
                    var heavy = job.Items.FirstOrDefault(g => g && g.Heavy && !g.Locked.Value && !g.IsHeld);
                    if (heavy)
                    {
                        // Set before the settling wait, so the drag is tried once per job even if
                        // it goes badly.
                        carryShot = true;
                        // Wait for it to settle before carrying it.
                        float settle = 0f, still = 0f;
                        // Polls every 0.1 s. still grows while the body is kinematic or slower
                        // than 0.2 m/s (sqrMagnitude 0.04), and resets on any faster motion. The
                        // loop stops after 0.5 s of stillness or 8 s in all.
                        while (still < 0.5f && settle < 8f)
                        {
                            still = (!heavy.Body.isKinematic && heavy.Body.linearVelocity.sqrMagnitude >= 0.04f) ? 0f : still + 0.1f;
                            settle += 0.1f; yield return new WaitForSecondsRealtime(0.1f);
                        }
                        // The shortest possible wait is about 0.5 s, so only slower landings are
                        // logged.
                        if (settle > 0.65f) Log($"heavy {heavy.DisplayName}: waited {settle:0.0}s for it to land at y={heavy.transform.position.y:0.00}");
                        // Too far from the job or up on something: put it back beside the job.
                        if (Vector3.Distance(Flat(heavy.transform.position), Flat(job.transform.position)) > 15f || heavy.transform.position.y > job.transform.position.y + 1.5f)
                            heavy.ServerRespawn(job.transform.position + job.transform.right * 3.5f + Vector3.up * 1.2f, Quaternion.Euler(0, job.transform.eulerAngles.y, 0), true);
                        yield return new WaitForSecondsRealtime(0.5f);
                        if (Me.Held) { Me.DropRpc(); yield return new WaitForSecondsRealtime(0.3f); }
                        // GripEnd is asked with a point NetLap behind the item along world -Z.
                        var nearGrip = heavy.GripEnd(heavy.transform.position + Vector3.back * NetLap);
                        // The player is put 0.9 m beyond that grip, away from the item's centre
                        // and 0.2 m up, facing the item, so the grab is in reach.
                        Me.Motor.Teleport(nearGrip + Flat(nearGrip - heavy.transform.position).normalized * 0.9f + Vector3.up * 0.2f,
                            Quaternion.LookRotation(Flat(heavy.transform.position - nearGrip)).eulerAngles.y);
                        yield return new WaitForSecondsRealtime(0.4f);
                        Me.GrabRpc(heavy.NetworkObject);
                        yield return new WaitForSecondsRealtime(0.8f);
                        // With two or more players, waits up to 4 s for a helper to join and logs
                        // the resulting speed multiplier.
                        if (NetworkPlayer.ByClient.Count > 1)
                        {
                            float helperWait = 0f;
                            while (!heavy.HasHelper && helperWait < 4f) { helperWait += 0.1f; yield return new WaitForSecondsRealtime(0.1f); }
                            Log($"heavy {heavy.DisplayName}: helper={(heavy.HasHelper ? heavy.Helper.DisplayName : "none")} speed x{heavy.SpeedMultiplier:0.00}");
                        }
                        Vector3 b0 = heavy.transform.position;
                        // Backward input for 1 s drags the item toward the player's back.
                        PlayerInputReader.MoveOverride = new Vector2(0f, -1f);
                        yield return new WaitForSecondsRealtime(1.0f);
                        PlayerInputReader.MoveOverride = null;
                        PlayerCameraRig.Current.FrameYaw(Me.transform.eulerAngles.y - 120f, 16f, 7.5f);
                        yield return new WaitForSecondsRealtime(0.6f);
                        // Spaces in the display name become underscores in the capture name.
                        Capture($"j{id:00}_drag_{heavy.DisplayName.Replace(' ', '_')}");
                        Log($"heavy {heavy.DisplayName}: held={heavy.IsHeld} dragged {Vector3.Distance(Flat(b0), Flat(heavy.transform.position)):0.0} m");
                        Me.DropRpc(); yield return new WaitForSecondsRealtime(0.4f);
                    }
                }

                // idx numbers the items moved by Deliver tasks in this stage and spreads their
                // drop spots. bedCount caps the items stacked on the truck bed at three.
                int idx = 0, bedCount = 0;
                foreach (var t in stage.Tasks)
                {
                    if (failed) yield break;
                    switch (t.Kind)
                    {
                        case TaskKind.Targets:
                        {
                            foreach (var m in t.Targets)
                            {
                                // Skips destroyed meters and meters that are already done.
                                if (!m || m.Done) continue;
                                if (CS.HasArg("-cs-latejoincheck")) { yield return LateJoinGate(job); if (failed) yield break; }
                                // The hands prompt is checked on the first active hand-tool target
                                // within use range.
                                if (!handsPromptChecked && m.RequiredTool == ToolType.Hands && m.UseRange > 0f && m.Active.Value)
                                {
                                    yield return HandsPromptCheck(m); if (failed) yield break;
                                }
                                // The hydrant's flush meter is run by Flush and never goes through
                                // UseTarget.
                                if (job is HydrantJob hydrant && m == hydrant.FlushMeter) { yield return Flush(hydrant, id); continue; }
                                // A meter with no use range can't be used by the player. It is
                                // polled every 0.25 s for up to 40 s to finish on its own, and the
                                // job fails with its progress if it doesn't.
                                if (m.UseRange <= 0f) { float w = 0; while (!m.Done && w < 40f) { w += 0.25f; yield return new WaitForSecondsRealtime(0.25f); } if (!m.Done) { Fail($"meter {m.name} stuck at {m.Progress.Value:0.00}"); yield break; } continue; }
                                // Hazard checks run only in a HazardRun, each once, and before the
                                // target they belong to is used.
                                if (HazardRun && !couchChecked && job is CouchJob couch && m == couch.Strap) { yield return LooseCouchCheck(couch, id); if (failed) yield break; }
                                if (HazardRun && !lidChecked && job is DumpsterJob dumpster && m == dumpster.Lid)
                                {
                                    yield return ShutInCheck(dumpster, id); if (failed) yield break;
                                    if (m.Done) continue;   // the check may have finished it
                                }
                                if (HazardRun && !splooshChecked && job is SinkholeJob sinkhole && m == sinkhole.Pump)
                                {
                                    yield return SplooshCheck(sinkhole, id); if (failed) yield break;
                                }
                                // The water-hammer stat is read before the use so HammerCheck can
                                // tell whether closing the valve raised it.
                                int hammersBefore = Stat(StatKind.WaterHammers);
                                yield return UseTarget(job, m, id, !workShot);
                                workShot = true;
                                if (failed) yield break;
                                if (HazardRun && !hammerChecked && job is HydrantJob closingHydrant && m == closingHydrant.CloseValve)
                                {
                                    yield return HammerCheck(closingHydrant, id, hammersBefore); if (failed) yield break;
                                }
                            }
                            break;
                        }
                        case TaskKind.Deliver:
                        {
                            if (HazardRun && !buryChecked && job is SinkholeJob sinkhole && t.Tag == "gravel") { yield return BuryCheck(sinkhole, id); if (failed) yield break; }
                            if (!binChecked && job is DumpsterJob bb && t.Tag == "rubbish") { yield return BinCheck(bb, id); if (failed) yield break; }
                            if (!penChecked && job is LivestockJob livestock && t.Tag == "animal") { yield return PenCheck(livestock); if (failed) yield break; }
                            if (!lampChecked && job is StreetlightJob sl && t.Tag == "bulb") { yield return LampCheck(sl); if (failed) yield break; }
                            // An empty Zones array is treated like none.
                            var zones = t.Zones != null && t.Zones.Length > 0 ? t.Zones : null;
                            // A snapshot, since respawning items while enumerating Tagged would
                            // change what it yields.
                            foreach (var g in Tagged(t.Tag).ToList())
                            {
                                if (g.Locked.Value) continue;
                                // A held item is released and given a frame before it is moved.
                                if (g.IsHeld) { g.ServerRelease(Vector3.zero, false); yield return null; }
                                // Items already in a zone or in the bed are skipped without using
                                // up a spread index.
                                if (zones != null && zones.Any(z => IncidentBase.Inside(z, g.transform.position))) continue;
                                if (t.TruckBed && IncidentBase.Inside(WorkTruck.Instance.BedZone, g.transform.position, 0.15f)) continue;
                                int k = idx++;
                                Vector3 dropPos; Quaternion dropRot = g.transform.rotation;
                                // Bed stacking applies only to a truck-bed task that also has
                                // zones, to heavy items or "junkbig", and to three items at most.
                                if (t.TruckBed && zones != null && bedCount < 3 && (g.Heavy || g.Tag == "junkbig"))
                                {
                                    // Heavy items and big junk go onto the truck bed, one behind the other.
                                    var cam = WorkTruck.Instance;
                                    bedCount++;
                                    // The bed spots sit at 0.7, 1.7 and 2.7 along BedPoint's third
                                    // axis.
                                    dropPos = cam.BedPoint(0f, 0f, 0.7f + (bedCount - 1f));
                                    dropRot = WorkTruck.Instance.transform.rotation;
                                }
                                else if (zones != null)
                                {
                                    // Only the first zone is used as the target.
                                    var z = zones[0];
                                    var c = z.transform.TransformPoint(z.center);
                                    // Drops sit at half the zone's height plus 0.4 m above its
                                    // centre. In a long zone (z over 1.4 × x) they spread along z
                                    // at (k%5−2) × 17% of the length, so a 10 m zone gets −3.4,
                                    // −1.7, 0, 1.7 and 3.4 m. Otherwise they spread along x at −1,
                                    // 0 or +1 times 14% of the width.
                                    var half = z.size * 0.14f;
                                    // A heavy whole-length item goes to the zone's centre; the rest spread along its longer side.
                                    dropPos = g.Heavy && t.WholeLength
                                        ? c
                                        : c + z.transform.rotation * (z.size.z > z.size.x * 1.4f
                                            ? new Vector3(0f, z.size.y * 0.5f + 0.4f, ((k % 5) - 2) * z.size.z * 0.17f)
                                            : new Vector3(((k % 3) - 1) * half.x, z.size.y * 0.5f + 0.4f, 0f));
                                    dropRot = z.transform.rotation;   // the zone's rotation; light items in a long zone lie on their side
                                    // A 90° turn about x lays a light item on its side.
                                    if (!g.Heavy && z.size.z > z.size.x * 1.4f) dropRot *= Quaternion.Euler(90f, 0, 0);
                                }
                                else { dropPos = BedDrop(k); dropRot = WorkTruck.Instance.transform.rotation; }
                                g.ServerRespawn(dropPos, dropRot, true);
                                // The 0.7 s wait lets each item land before the next one is
                                // placed.
                                yield return new WaitForSecondsRealtime(0.7f);
                            }
                            // bedShot is shared state, so only one such bed shot is taken, for the
                            // first truck-bed task without zones.
                            if (!bedShot && t.TruckBed && zones == null) { bedShot = true; yield return new WaitForSecondsRealtime(0.6f); yield return ShotFrom(WorkTruck.Instance.transform.position + WorkTruck.Instance.transform.right * 6f + Vector3.up * 5f - WorkTruck.Instance.transform.forward * 4f, WorkTruck.Instance.transform.position + Vector3.up, $"j{id:00}_bed"); }
                            break;
                        }
                        case TaskKind.Clear:
                        {
                            int k = 0;
                            // Pole debris gets the safe-zone check before clearing.
                            if (t.Tag == "poledebris") { yield return SafeZoneCheck(job, t, s); if (failed) yield break; }
                            // With -cs-pitcheck, PitCheck ends this job coroutine whatever its
                            // outcome.
                            if (t.Tag == "sinkdebris" && CS.HasArg("-cs-pitcheck") && job is SinkholeJob pj) { yield return PitCheck(pj); yield break; }
                            if (job is DrainJob dr) { yield return DrainHook(dr, id); }
                            // Every tagged item goes to successive BedDrop spots, released first
                            // if held.
                            foreach (var g in Tagged(t.Tag).ToList()) { if (g.IsHeld) g.ServerRelease(Vector3.zero, false); g.ServerRespawn(BedDrop(k++), WorkTruck.Instance.transform.rotation, true); yield return new WaitForSecondsRealtime(0.25f); }
                            break;
                        }
                        case TaskKind.Place:
                        {
                            {
                                // homes counts the cone marks, and packed counts the job's own
                                // spawned cones.
                                int homes = t.Slots.Count(x => x && x.AcceptTag == "cone");
                                int packed = job.Items.Count(g2 => g2 && g2.IsSpawned && g2.Tag == "cone");
                                if (homes > 0) Log($"job {id}: {homes} cone marks, {packed} cones of its own");
                                // One cone short is allowed: 4 marks with 3 cones pass, and 4 with
                                // 2 fail.
                                if (homes > 0 && packed < homes - 1) { Fail($"job {id} brings {packed} cones for {homes} marks"); yield break; }
                                // The cones a job needs must not be something the chainsaw can cut.
                                var spare = job.Items.FirstOrDefault(g2 => g2 && g2.IsSpawned && g2.Tag == "cone" && !g2.IsHeld);
                                if (homes > 0 && spare && CutPiece.CanCut(spare)) { Fail($"job {id}: the chainsaw can cut the cones it needs"); yield break; }
                            }
                            // On a pothole job Gary can stand in for a cone; counting is by slot.Occupant.
                            var used = new HashSet<Grabbable>(t.Slots.Where(x => x.Filled).Select(x => x.Occupant));
                            // used starts with the occupants of slots that are already filled, so
                            // no item is pulled out of a filled slot.
                            foreach (var sl in t.Slots)
                            {
                                if (sl.Filled) continue;
                                // Gary is offered only on a pothole job, only while garyHome is
                                // unset, and only if the slot accepts him and he isn't held.
                                var heavy = job is PotholeJob && garyHome == null && sl.Accepts(SM.GaryCone) && !SM.GaryCone.IsHeld ? SM.GaryCone : null;
                                // Otherwise the nearest item with the slot's tag is picked,
                                // skipping used, locked and pinned items that already sit in one
                                // of this task's slots.
                                Grabbable pick = heavy ? heavy : Tagged(sl.AcceptTag).OrderBy(x => Vector3.Distance(x.transform.position, sl.transform.position))
                                    .FirstOrDefault(x => !used.Contains(x) && !x.Locked.Value && !(x.Pinned && t.Slots.Any(o => o.Occupant == x)));
                                // A slot with no candidate is logged and left empty. The stage
                                // wait below then reports it.
                                if (!pick) { Log("no free '" + sl.AcceptTag + "' for " + sl.name); continue; }
                                used.Add(pick);
                                // Gary's position is kept so he can be sent back once the stage
                                // advances.
                                if (heavy) { garyHome = heavy.transform.position; garyOut = true; }
                                // Placed 5 cm above the slot so the item doesn't start inside it.
                                pick.ServerRespawn(sl.transform.position + Vector3.up * 0.05f, sl.transform.rotation, true);
                                yield return new WaitForSecondsRealtime(0.35f);
                                if (heavy)
                                {
                                    // Give it a moment, then check the slot counts Gary.
                                    yield return new WaitForSecondsRealtime(0.5f);
                                    Log($"job {id}: Gary on {sl.name}, counted as a cone {sl.Occupant == heavy}");
                                    if (sl.Occupant != heavy) { Fail("Gary didn't count as a cone"); yield break; }
                                }
                            }
                            break;
                        }
                        // Items whose up axis is tilted by about 31.8° or more (dot ≤ 0.85) are
                        // lifted 0.6 m and set level, keeping only their yaw.
                        case TaskKind.Upright:
                            foreach (var g in Tagged(t.Tag).ToList())
                                if (Vector3.Dot(g.transform.up, Vector3.up) <= 0.85f)
                                { g.ServerRespawn(g.transform.position + Vector3.up * 0.6f, Quaternion.Euler(0, g.transform.eulerAngles.y, 0), true); yield return new WaitForSecondsRealtime(0.3f); }
                            break;
                    }
                }

                float wait = 0;
                // Waits up to 6 s, in 0.2 s steps, for the stage to advance.
                while (job.Stage.Value == s && wait < 6f && !failed) { wait += 0.2f; yield return new WaitForSecondsRealtime(0.2f); }
                // Gary goes back only after the stage has advanced, 0.3 m above his stored spot.
                if (garyOut && job.Stage.Value != s) { garyOut = false; SM.GaryCone.ServerRespawn(garyHome.Value + Vector3.up * 0.3f, Quaternion.identity, true); }   // Gary goes back home
                if (job.Stage.Value == s)
                {
                    // Log what is still missing.
                    Log($"job {id} stage {s} not done yet: {job.ProgressText}");
                    foreach (var t in stage.Tasks)
                        if (t.Kind == TaskKind.Place)
                            foreach (var sl in t.Slots)
                            {
                                if (sl.Filled) continue;
                                // Nearest item with the tag, in any state, to show why the slot is
                                // still empty.
                                var near = Tagged(sl.AcceptTag).OrderBy(x => Vector3.Distance(x.transform.position, sl.transform.position)).FirstOrDefault();
                                Log(near
                                    ? $"  empty {sl.name}: nearest {near.name} d={Vector3.Distance(near.transform.position, sl.transform.position):0.00} up={Vector3.Dot(near.transform.up, Vector3.up):0.00} held={near.IsHeld} pos={near.transform.position} slot={sl.transform.position}"
                                    : $"  empty {sl.name}: no '{sl.AcceptTag}' items");
                            }
                    // The first zone of the first task in the stage that has zones.
                    var ok = stage.Tasks.Where(x => x.Zones != null && x.Zones.Length > 0).Select(x => x.Zones[0]).FirstOrDefault();
                    // On the second stuck pass only, each Deliver item's position is dumped
                    // against the zone and the zone is shot.
                    if (guard == 1 && ok)
                    {
                        var zc = ok.transform.TransformPoint(ok.center);
                        foreach (var d in stage.Tasks.Where(x => x.Kind == TaskKind.Deliver).SelectMany(x => Tagged(x.Tag)))
                            Log($"  {d.name} at {d.transform.position} inZone={IncidentBase.Inside(ok, d.transform.position)} zone={zc} size={ok.size}");
                        yield return ShotFrom(zc + new Vector3(6f, 6f, 5f), zc, $"j{id:00}_zone");
                    }
                    // The stage is re-run while guard stays within 6, so it gets seven tries in
                    // all before the job fails.
                    if (++guard <= 6) continue;
                    Fail($"job {id} stuck at stage {s}: {job.ProgressText}");
                    yield break;
                }
                // A completed stage resets the stuck count for the next one.
                guard = 0;
                Log($"job {id} stage {s} done in {Time.realtimeSinceStartup - stageStart:0.0}s");
                // On livestock jobs, every Animal in the scene is logged with its pen state and AI
                // state.
                if (job is LivestockJob)
                    foreach (var a0 in FindObjectsByType<Animal>(FindObjectsSortMode.None))
                        Log($"  {a0.name} inPen={a0.InPen} at {a0.transform.position:F1} {a0.AiState}");
                // A second site shot is taken once stage 0 is done.
                if (s == 0) yield return SiteShot(job, $"j{id:00}_stage1");
            }
            // Nothing should be left in hand when the next job starts.
            if (Me.Held) Me.DropRpc();
        }
    }
}
