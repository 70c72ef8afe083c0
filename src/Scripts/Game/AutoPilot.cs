/*
 * Scripted coroutines that drive a player through game jobs. They log what they see, take captures
 * and decide PASS or FAIL. DrainHook fishes a drain clear and checks that the junk stays on the
 * curb, and Flush aims a hose at a hydrant drain until its meter fills. ClientRun is the
 * client-side loop: it follows the host, joins in carries and checks replicated HUD, state and
 * results before quitting. Every coroutine checks the shared `failed` flag after its waits and
 * stops once it is set; the small helpers at the end are lane, bill and quantile queries.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Unity.Netcode;
using UnityEngine;

namespace PelmeTec
{
    public partial class AutoPilot : MonoBehaviour
    {
        /// <summary>
        /// Takes the hook, faces it and fishes in 0.1 s bursts for up to 60 s or until the hook
        /// goes inactive. It then waits, snapshots the junk and watches it for 3 s before judging
        /// whether it stayed put.
        /// </summary>
        IEnumerator DrainHook(DrainJob dj, int id)
        {
            yield return GrabTool(ToolType.Hook);
            if (failed) yield break;
            var hook = dj.Hook;
            Face(StandFor(hook, dj), hook.transform.position, 20f, 7f);
            yield return new WaitForSecondsRealtime(0.35f);
            var no = dj.NetworkObject;
            // UseToolRpc addresses the target by its index among every ToolTarget under the
            // network object, inactive ones included, so the index must come from the same `true`
            // search; a hook that isn't found gives -1.
            var idx = System.Array.IndexOf(no.GetComponentsInChildren<ToolTarget>(true), hook);
            var time = 0f;
            var fished = 0;
            // Fish until the drain is clear; each piece that comes up is put out on the curb.
            while (hook.Active.Value && time < 60f && !failed) {
                // A new piece is detected only by the tagged junk count rising across one burst.
                // If two pieces surface in the same burst, `fished` still goes up by one.
                var before = Tagged("junk").Count();
                Me.UseToolRpc(no, idx, 0.1f);
                time += 0.1f;
                yield return new WaitForSecondsRealtime(0.1f);
                if (Tagged("junk").Count() > before) {
                    fished++;
                    yield return new WaitForSecondsRealtime(0.6f);
                    // The curb point is 1.6 m out along the flattened forward of JunkOut. Each
                    // piece gets up to 0.4 m of random jitter plus 0.4 m of lift so the pieces
                    // don't spawn inside each other.
                    var curb = dj.JunkOut.position + Flat(dj.JunkOut.forward).normalized * 1.6f;
                    // ToList takes the set before any respawn, so pieces moved out of the zone
                    // aren't re-queried mid-loop.
                    foreach (var piece in Tagged("junk").Where(g => IncidentBase.Inside(dj.DrainZone, g.transform.position, 0.3f)).ToList())
                        piece.ServerRespawn(curb + Random.insideUnitSphere * 0.4f + Vector3.up * 0.4f, Random.rotation, true);
                }
            }
            Log($"hooked {fished} pieces of junk");
            // The 1.5 s pause lets respawned pieces settle before their start positions are
            // recorded, so landing isn't counted as drift.
            yield return new WaitForSecondsRealtime(1.5f);
            var junk = Tagged("junk").ToList();
            var startAt = junk.ToDictionary(g => g, g => g.transform.position);
            Capture($"j{id:00}_junk_on_curb");
            // Traffic can drive through the junk, so note how close it came before judging drift.
            var nearestCar = float.MaxValue;
            // Takes about 30 samples over 3 s of the closest horizontal distance between any
            // traffic car and any piece that still exists.
            for (var w = 0f; w < 3f; w += 0.1f) {
                foreach (var car in FindObjectsByType<TrafficCar>(FindObjectsSortMode.None))
                    foreach (var piece in junk)
                        if (piece)
                            nearestCar = Mathf.Min(nearestCar, Vector3.Distance(Flat(car.transform.position), Flat(piece.transform.position)));
                yield return new WaitForSecondsRealtime(0.1f);
            }
            Log($"junk watch: nearest traffic car came within {nearestCar:0.0} m of the junk");
            // A piece counts as vanished if the Unity object is destroyed or no longer spawned on
            // the network.
            var vanished = junk.Count(g => !g || !g.IsSpawned);
            // Drift is the largest horizontal move among surviving pieces. DefaultIfEmpty makes it
            // 0 when none survive, so Max doesn't throw on an empty sequence.
            var drift = junk.Where(g => g && g.IsSpawned)
                .Select(g => Vector3.Distance(Flat(startAt[g]), Flat(g.transform.position)))
                .DefaultIfEmpty(0f).Max();
            Log($"junk on the curb: {junk.Count} pieces, {vanished} vanished, max drift {drift:0.00} m");
            // Drift over 0.6 m is excused only if a car came within 4 m. Drift 0.9 with a car at 3
            // m is just logged, and that excuse also covers any vanished pieces; drift 0.9 with
            // the nearest car at 10 m fails. Drift 0.3 with one vanished piece also fails.
            if (drift > 0.6f && nearestCar < 4f)
                Log($"junk drift {drift:0.00} m: a traffic car drove through it, not counted");
            else if (vanished > 0 || drift > 0.6f)
                Fail($"drain junk didn't stay put ({vanished} vanished, drift {drift:0.00} m)");
        }

        /// <summary>
        /// Drops anything held, teleports beside the drain, respawns the hose in front of the
        /// player and grabs it. It then holds it until the flush meter reports Done or the time
        /// runs out.
        /// </summary>
        IEnumerator Flush(HydrantJob hj, int id)
        {
            if (Me.Held) {
                Me.DropRpc();
                yield return new WaitForSecondsRealtime(0.3f);
            }
            var hose = Tagged("hose").FirstOrDefault();
            if (!hose) { Fail("no hose nozzle"); yield break; }
            var drain = hj.DrainPoint.position;
            // The stand point is 4 m from the drain on the outlet's side, measured horizontally.
            // Its height comes from the hydrant's base plus 0.3 m rather than from the drain.
            var stand = drain + Flat(hj.Outlet.position - drain).normalized * 4f;
            stand.y = hj.transform.position.y + 0.3f;
            var yaw = Quaternion.LookRotation(Flat(drain - stand)).eulerAngles.y;
            Me.Motor.Teleport(stand, yaw);
            Log($"flush stand={stand} me={Me.transform.position} drain={drain} ring={hj.FlushMeter.Active.Value}");
            // The ring check runs after the teleport so the log above shows where the player ended
            // up even when the check fails.
            if (!hj.FlushMeter.Active.Value) { Fail("flush: no ring marking the drain to aim at"); yield break; }
            // The hose appears 0.8 m toward the drain and 1 m up, already pointing at the drain,
            // so the grab needs no turning.
            hose.ServerRespawn(stand + Flat(drain - stand).normalized * 0.8f + Vector3.up, Quaternion.LookRotation(Flat(drain - stand)), true);
            yield return new WaitForSecondsRealtime(0.4f);
            Me.GrabRpc(hose.NetworkObject);
            yield return Until(() => hose.IsHeld, 5f, "grab hose");
            if (failed) yield break;
            Log($"flush grabbed: me={Me.transform.position} fwd={Me.transform.forward}");
            PlayerCameraRig.Current.FrameYaw(Me.transform.eulerAngles.y - 120f, 16f, 8f);
            var t = 0f;
            var lastP = 0f;
            var stuck = 0f;
            // The time limit scales with the job: with FlushSeconds 8 the loop gives up after 20
            // s.
            while (!hj.FlushMeter.Done && t < hj.FlushSeconds * 2.5f && !failed) {
                t += 0.2f;
                yield return new WaitForSecondsRealtime(0.2f);
                // `stuck` grows 0.2 per tick while progress doesn't rise and resets on any gain.
                // After more than 1.2 s of no gain the player is put back on the spot.
                stuck = hj.FlushMeter.Progress.Value > lastP ? 0f : stuck + 0.2f;
                lastP = hj.FlushMeter.Progress.Value;
                // No progress for a while: step back onto the spot and take the hose again.
                if (stuck > 1.2f) {
                    stuck = 0f;
                    Me.Motor.Teleport(stand, yaw);
                    if (!hose.IsHeldBy(Me.OwnerClientId)) Me.GrabRpc(hose.NetworkObject);
                }
                // `t` is a sum of 0.2 steps and isn't exact, so these tests use a 0.1 window
                // rather than equality. The capture fires once near 2 s, and the aim log fires
                // when `t` lands near a multiple of 3.
                if (Mathf.Abs(t - 2f) < 0.1f) Capture($"j{id:00}_flush");
                if (Mathf.Abs(t % 3f) < 0.1f) {
                    var toDrain = hj.DrainPoint.position - hose.transform.position;
                    // `along` is how far the drain lies along the nozzle's forward. `miss` is its
                    // sideways offset from that aim line.
                    Log($"flush t={t:0} held={hose.IsHeldBy(Me.OwnerClientId)} dist={toDrain.magnitude:0.0} along={Vector3.Dot(toDrain, hose.transform.forward):0.0} miss={Vector3.ProjectOnPlane(toDrain, hose.transform.forward).magnitude:0.0} me={Me.transform.position} meFwd={Me.transform.forward} p={hj.FlushMeter.Progress.Value:0.00}");
                }
            }
            // The hose is dropped whether or not the flush finished.
            if (!hj.FlushMeter.Done) Fail($"flush stalled at {hj.FlushMeter.Progress.Value:0.00}");
            Me.DropRpc();
        }

        /// <summary>
        /// A command-line flag can route the client into one dedicated check instead. Otherwise the
        /// main loop runs until the shift completes, and the results branch quits the application.
        /// </summary>
        IEnumerator ClientRun()
        {
            if (CS.HasArg("-cs-latejoincheck")) { yield return LateJoinClientCheck(); yield break; }
            if (CS.HasArg("-cs-cargocheck")) { yield return CargoClientCheck(); yield break; }
            if (CS.HasArg("-cs-dodgecheck")) { yield return DodgeClient(); yield break; }
            if (CS.HasArg("-cs-netcheck")) { yield return NetCheckClient(); yield break; }
            if (CS.HasArg("-cs-straynetcheck")) { yield return StrayNetClient(); yield break; }
            if (CS.HasArg("-cs-expect-refusal")) { yield return RefusalCheck(); yield break; }
            if (CS.HasArg("-cs-qolcheck")) { yield return QolClientCheck(); yield break; }

            yield return Until(() => SM && Me, 60f, "client joined + spawned");
            if (failed) yield break;
            Log($"client spawned as color {Me.ColorIndex.Value}; players={NetworkPlayer.ByClient.Count}");
            // The client with color 1 also runs the chainsaw check alongside this loop.
            if (Me.ColorIndex.Value == 1) StartCoroutine(ChainsawClientCheck(2));
            StartCoroutine(HolidayClientCheck());
            // `lastIdx` of -1 and `clientStage` of -99 differ from any real value, so the first
            // pass always logs the current state.
            var last = SM.State.Value;
            var lastIdx = -1;
            var clientStage = -99;
            var stageLogAt = 0f;
            var t = 0f;
            var nextFollow = 0f;
            var slot = Me.ColorIndex.Value;
            var holdFollowUntil = 0f;
            var sawHoist = false;
            var sawKo = false;
            var sawCard = false;
            var beat = 0f;
            var nm = NetworkManager.Singleton;
            // The handler logs the disconnect reason so a dropped client explains itself in the
            // log.
            if (nm)
                nm.OnClientDisconnectCallback += cid =>
                    Log($"client disconnected (id {cid}): '{nm.DisconnectReason}' connected={nm.IsConnectedClient}");

            // `t` grows by only one frame's unscaled delta per pass, so time spent in the waits
            // inside the loop doesn't count toward the 600 s limit.
            while (t < 600f) {
                if (t > beat) {
                    beat = t + 15f;
                    Log($"client heartbeat t={t:0} connected={nm && nm.IsConnectedClient} sm={(SM ? SM.State.Value.ToString() : "null")} me={(bool)Me}");
                }
                // Don't pull the player back while it's flying, knocked out or carried.
                if (Me && (Me.Motor.Launched || Me.KnockedOut))
                    holdFollowUntil = Mathf.Max(holdFollowUntil, Time.time + 1.5f);
                // The knockout capture is taken once per run, 1.2 s after the first knockout.
                if (Me && Me.KnockedOut && !sawKo) {
                    sawKo = true;
                    yield return new WaitForSecondsRealtime(1.2f);
                    Capture("client_ko");
                }
                // Runs once, on the first active incident. A client without the clipboard must see
                // "HAS THE CLIPBOARD" on its card. A timer that reads the same 2.2 s apart is only
                // logged as FAIL, not passed to Fail.
                if (SM && SM.State.Value == ShiftState.IncidentActive && !sawCard) {
                    sawCard = true;
                    yield return new WaitForSecondsRealtime(1.5f);
                    Log("client card: '" + GameHud.Instance?.CardObjectiveText + "'");
                    if (SM.ClipboardHolder && SM.ClipboardHolder != Me && GameHud.Instance) {
                        if (!(GameHud.Instance.CardObjectiveText ?? "").Contains("HAS THE CLIPBOARD"))
                            Fail("client reads the job without the clipboard");
                    }
                    var timerBefore = GameHud.Instance?.TimerText;
                    yield return new WaitForSecondsRealtime(2.2f);
                    var timerAfter = GameHud.Instance?.TimerText;
                    Log("client timer: '" + timerBefore + "' then '" + timerAfter + "'");
                    if (SM.State.Value == ShiftState.IncidentActive && timerBefore == timerAfter)
                        Log("FAIL client: the job timer is frozen without the clipboard");
                    Capture("client_clipboard");
                }
                // While carried, following stays paused until 4 s after the carry, so the client
                // isn't teleported out of the host's arms.
                if (Me && Me.IsCarried) {
                    holdFollowUntil = Time.time + 4f;
                    if (!sawHoist) {
                        sawHoist = true;
                        yield return new WaitForSecondsRealtime(0.6f);
                        Capture("client_hoisted");
                    }
                }

                // Keep near the host, on a spot of our own, so both show up in the stills.
                if (SM && Time.time > nextFollow && Time.time > holdFollowUntil
                    && NetworkPlayer.ByClient.TryGetValue(0ul, out var host) && host && !host.Driving.Value) {
                    nextFollow = Time.time + 0.6f;
                    var fwd = Flat(host.transform.forward).normalized;
                    var right = Vector3.Cross(Vector3.up, fwd);
                    // Offsets are set by slot. Slot 1 goes 3.2 m ahead and 2.4 m left of the host,
                    // slot 2 goes 4.2 m ahead and 2.6 m right, and any other slot 6 m ahead and
                    // 0.4 m right. Cross(up, fwd) gives the host's right.
                    var offset = slot == 1 ? fwd * 3.2f - right * 2.4f
                        : slot == 2 ? fwd * 4.2f + right * 2.6f
                        : fwd * 6f + right * 0.4f;
                    var spot = host.transform.position + offset;
                    // The spot is open only if a 0.6 m capsule from 0.8 to 2 m above it hits
                    // nothing on the world mask. Players are left out of that mask so the host
                    // doesn't block its own spot.
                    var open = !Physics.CheckCapsule(spot + Vector3.up * 0.8f, spot + Vector3.up * 2f, 0.6f,
                        CS.WorldMask & ~(1 << CS.LayerPlayer), QueryTriggerInteraction.Ignore);
                    var byTruck = WorkTruck.Instance && Vector3.Distance(WorkTruck.Instance.transform.position, host.transform.position) < 9f;
                    var yard = LobbyFence.YardRect;
                    // In the lobby, spots within 1.5 m of the yard edge are skipped. YardRect's y
                    // axis stands for world z.
                    var atFence = SM.State.Value == ShiftState.Lobby
                        && (spot.x < yard.xMin + 1.5f || spot.x > yard.xMax - 1.5f || spot.z < yard.yMin + 1.5f || spot.z > yard.yMax - 1.5f);
                    // Teleports only if the client is more than 2.5 m from the spot, and turns it
                    // back toward the host, offset 25° by slot.
                    if (open && !byTruck && !atFence && Vector3.Distance(Me.transform.position, spot) > 2.5f)
                        Me.Motor.Teleport(spot + Vector3.up * 0.3f, Quaternion.LookRotation(-fwd).eulerAngles.y + (slot == 1 ? 25 : -25));

                    // Picks the first heavy, helpable object whose HolderClientId is 0, the same
                    // id used above to find the host.
                    var duo = FindObjectsByType<Grabbable>(FindObjectsSortMode.None)
                        .FirstOrDefault(g => g.Heavy && g.CanHelp && g.HolderClientId.Value == 0ul);
                    if (!Me.Held && duo && slot == 1) {
                        // Take the other end of whatever heavy thing the host is lifting.
                        var grip = duo.GripEnd(host.transform.position);
                        // The far end mirrors the grip through the object's centre. For a centre
                        // at (0,0,0) and a grip at (1,0,0), the far end is (-1,0,0); the client
                        // stands 0.8 m beyond it, 0.3 m up, facing the grip.
                        var otherEnd = duo.transform.position * 2f - grip;
                        var from = otherEnd + Flat(otherEnd - grip).normalized * 0.8f + Vector3.up * 0.3f;
                        Me.Motor.Teleport(from, Quaternion.LookRotation(Flat(grip - otherEnd)).eulerAngles.y);
                        yield return new WaitForSecondsRealtime(0.6f);
                        var waited = 0f;
                        // Retries the grab every 0.4 s for up to 2 s and stops early once the
                        // object no longer accepts help.
                        while (!duo.IsHeldBy(Me.OwnerClientId) && waited < 2f && duo.CanHelp) {
                            Me.GrabRpc(duo.NetworkObject);
                            waited += 0.4f;
                            yield return new WaitForSecondsRealtime(0.4f);
                        }
                        Log("client helper grab " + (duo.IsHeldBy(Me.OwnerClientId) ? "OK" : "FAILED") + " on " + duo.DisplayName);
                        yield return new WaitForSecondsRealtime(2.5f);
                        Capture("client_duo_" + duo.DisplayName.Replace(' ', '_'));
                        Me.DropRpc();
                    } else if (!Me.Held && SM.State.Value == ShiftState.IncidentActive && SM.IncidentIndex.Value == 0) {
                        var trash = FindObjectsByType<Grabbable>(FindObjectsSortMode.None)
                            .FirstOrDefault(x => x.Kind == GrabKind.Trash && !x.IsHeld && Vector3.Distance(x.transform.position, Me.transform.position) < 4f);
                        if (trash) Me.GrabRpc(trash.NetworkObject);
                    } else if (!Me.Held && Random.value < 0.5f) {
                        Me.TriggerEmote(Random.Range(0, Emotes.Count));
                    }
                }

                // Without a shift manager nothing below can run, so the loop only advances time.
                if (!SM) {
                    yield return null;
                    t += Time.unscaledDeltaTime;
                    continue;
                }
                // A stage change schedules its log 1.5 s later so ProgressText has had time to
                // reflect the new stage.
                if (SM.Active is JobIncident job && job.Stage.Value != clientStage) {
                    clientStage = job.Stage.Value;
                    stageLogAt = Time.time + 1.5f;
                }
                if (stageLogAt > 0f && Time.time > stageLogAt && SM.Active) {
                    stageLogAt = 0f;
                    Log($"client job stage {clientStage}: {SM.Active.ProgressText}");
                }
                if (SM.State.Value != last || SM.IncidentIndex.Value != lastIdx) {
                    last = SM.State.Value;
                    lastIdx = SM.IncidentIndex.Value;
                    Log($"client sees state {last} incident {lastIdx} progress {(SM.Active ? SM.Active.ProgressText : "-")} score {SM.TotalScore.Value}");
                    if (last == ShiftState.IncidentActive) {
                        yield return new WaitForSecondsRealtime(3f);
                        Capture("incident" + lastIdx);
                    }
                    // The slot-1 client walks up to the nearest free trash on the first incident.
                    // It stands 1.6 m on its −z side facing +z, grabs and waits up to 4 s for the
                    // hold. It then throws toward +z so the host's thrown-object stat can be
                    // checked.
                    if (last == ShiftState.IncidentActive && lastIdx == 0 && slot == 1) {
                        var nearest = FindObjectsByType<Grabbable>(FindObjectsSortMode.None)
                            .Where(x => x.Kind == GrabKind.Trash && !x.IsHeld)
                            .OrderBy(x => Vector3.Distance(x.transform.position, Me.transform.position))
                            .FirstOrDefault();
                        if (nearest) {
                            Me.Motor.Teleport(nearest.transform.position - Vector3.forward * 1.6f, 0f);
                            yield return new WaitForSecondsRealtime(0.5f);
                            Me.GrabRpc(nearest.NetworkObject);
                            var waited = 0f;
                            while (!nearest.IsHeld && waited < 4f) {
                                waited += 0.1f;
                                yield return new WaitForSecondsRealtime(0.1f);
                            }
                            Log($"client grab {(nearest.IsHeld ? "OK" : "FAILED")} holder={nearest.HolderClientId.Value} me={Me.OwnerClientId}");
                            yield return new WaitForSecondsRealtime(0.6f);
                            Capture("client_carry");
                            Me.ThrowRpc(Vector3.forward, 1f);
                            yield return new WaitForSecondsRealtime(1f);
                            Log($"client throw done; host stat objectsThrown={SM.Stats.Value.ObjectsThrown}");
                        }
                    }
                    // At shift end the client logs the totals and the invoice, then waits up to 12
                    // s for the results reveal. It captures, prints PASS or FAIL and quits.
                    if (last == ShiftState.ShiftComplete) {
                        var jobs = SM.Stats.Value.JobsCompleted;
                        var total = SM.TotalScore.Value;
                        Log($"client results total={total} jobs={jobs}");
                        var billed = 0;
                        foreach (var line in SM.Bill) billed += line.Total;
                        var down = StreetPole.All.Count(p => p.Fallen);
                        Log($"client invoice {SM.Bill.Count} lines ${billed:N0} (property damage ${SM.Stats.Value.PropertyDamage:N0}), {down} poles/trees/fences down here, replicated {TownMayhem.Instance?.Fallen.Count}");
                        var waited = 0f;
                        while ((!GameHud.Instance || !GameHud.Instance.ResultsRevealed) && waited < 12f) {
                            yield return new WaitForSecondsRealtime(0.25f);
                            waited += 0.25f;
                        }
                        yield return new WaitForSecondsRealtime(0.6f);
                        Capture("results");
                        // Called-off jobs count as accounted for. With a 5-job plan, 4 completed
                        // and 1 called off, this is PASS; with 3 completed and 1 called off, it is
                        // FAIL.
                        var skipped = Enumerable.Range(0, SM.Plan.Value.Count).Count(i => SM.Plan.Value.Score(i) == ShiftManager.CalledOffScore);
                        Log(jobs + skipped == SM.Plan.Value.Count ? "PASS" : "FAIL client jobs mismatch");
                        yield return new WaitForSecondsRealtime(1f);
                        Application.Quit();
                        yield break;
                    }
                }
                t += Time.unscaledDeltaTime;
                yield return null;
            }
        }

        /// <summary>
        /// Sums the Total of every bill line whose Kind is ThrownObjects, compared as a byte; no
        /// matching lines gives 0.
        /// </summary>
        int ThrownObjectsBilled()
        {
            var total = 0;
            foreach (var line in SM.Bill)
                if (line.Kind == (byte)DamageKind.ThrownObjects) total += line.Total;
            return total;
        }

        /// <summary>
        /// Anything under the truck never blocks. A collider with no Grabbable above it blocks, and
        /// a grabbable one blocks only if it is Heavy.
        /// </summary>
        bool BlocksLane(Collider c)
        {
            if (c.transform.IsChildOf(Truck.transform)) return false;
            var g = c.GetComponentInParent<Grabbable>();
            return g is null || g.Heavy;
        }

        /// <summary>
        /// Returns the element at index floor(q·(Count−1)), clamped to the list. It doesn't sort,
        /// so `v` must already be sorted for a real quantile. Five items with q = 0.9 give index 3,
        /// and an empty list throws.
        /// </summary>
        internal static float Quantile(List<float> v, float q)
            => v[Mathf.Clamp((int)(q * (v.Count - 1)), 0, v.Count - 1)];

        /// <summary>
        /// Clear means no non-trigger player or interactable collider overlaps the fixed
        /// axis-aligned box. The box is centred at (-146, 1.5, -24) with half-extents 6 × 1.4 ×
        /// 2.5.
        /// </summary>
        internal static bool TruckSpotClear()
            => !Physics.CheckBox(new Vector3(-146f, 1.5f, -24f), new Vector3(6f, 1.4f, 2.5f), Quaternion.identity,
                (1 << CS.LayerPlayer) | (1 << CS.LayerInteractable), QueryTriggerInteraction.Ignore);

        /// <summary>
        /// Per-object tracking record. `loggedY` starts as NaN, so it compares unequal to any value
        /// until it is first set.
        /// </summary>
        class StraySample
        {
            public Vector3 last;
            public float still;
            public Transform[] bones;
            public float loggedY = float.NaN;
        }
    }
}
