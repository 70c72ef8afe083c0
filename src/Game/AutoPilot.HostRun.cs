/*
 * Drives a hosted test session from the title screen to quitting, as one coroutine. It checks the
 * title music, runs optional menu checks, hosts, audits idle job sites and waits for the expected
 * player count. It then either runs a single check chosen by a command-line flag, or runs the full
 * path: lobby checks, a truck-bed ride, a drive, and every planned job in order. That path ends
 * with results checks, an optional replay and a return to the menu. Each awaited step is followed
 * by a read of the shared `failed` flag, so any failure ends the run early. The static
 * `PlayerInputReader.MoveOverride` is set for scripted movement and cleared to null after each
 * use.
 */
using System.Collections;
using System.Linq;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.Rendering;
using Unity.Netcode;

namespace PelmeTec
{
    /// <summary>
    /// `-cs-host N`: host, wait for N players, solve the shift with the game's own scripts.
    /// </summary>
    public partial class AutoPilot : MonoBehaviour
    {
        private IEnumerator HostRun(ulong client = 0)
        {
            // All waits are realtime, so they are not stretched or frozen when `Time.timeScale`
            // changes, for example during the pause check further down.
            yield return new WaitForSecondsRealtime(3f);
            Capture("menu");
            Log("music on the title screen: " + Music.Playing);
            // The run stops here unless the track playing is exactly `Music.Menu`.
            if (Music.Playing != Music.Menu) { Fail("no title-screen music"); yield break; }
            yield return new WaitForSecondsRealtime(0.3f);
            // The QoL check has two halves: the menu half runs here, and the host half runs later
            // in the flag dispatch when the same flag is present.
            if (CS.HasArg("-cs-qolcheck"))
            {
                yield return QolMenuCheck();
                if (failed) yield break;
            }
            if (CS.HasArg("-cs-menucrewcheck"))
            {
                // The flag's value is parsed as a float, defaulting to "90"; a value that is not a
                // number makes `float.Parse` throw. This branch never hosts, and it logs PASS only
                // when nothing failed.
                yield return MenuCrewCheck(float.Parse(CS.ArgValue("-cs-menucrewcheck", "90")));
                if (!failed) Log("PASS");
                yield return new WaitForSecondsRealtime(1f);
                Application.Quit();
                yield break;
            }
            NetSession.Instance.Host(CS.HostPort);
            // Waits up to 30 s until both `SM` and `Me` test true as Unity objects; the `failed`
            // check right after is what stops the run on a timeout.
            yield return Until(() => SM && Me, 30f, "town + local player");
            if (failed) yield break;
            Log("hosted, player spawned");

            // an idle site must not show any of its job's dressing
            int dressed = 0;
            // Sorting by name keeps the log order the same from run to run.
            foreach (var site in FindObjectsByType<IncidentBase>(FindObjectsSortMode.None).OrderBy(x => x.name))
            {
                if (site.Running.Value) continue;
                // A null `ShowWhileRunning` array counts as empty, and destroyed entries drop out
                // through the Unity bool test. `activeSelf` reads only the object's own flag, so
                // an item under an inactive parent still counts as shown.
                var shown = (site.ShowWhileRunning ?? new GameObject[0]).Where(g => g && g.activeSelf).Select(g => g.name).ToList();
                // Tree cut-point rings and the drain puddle use `activeInHierarchy` instead, so
                // they count only when actually visible.
                if (site is TreeIncident tree)
                    shown.AddRange(tree.CutPoints.Where(c => c && c.Visual && c.Visual.gameObject.activeInHierarchy).Select(c => c.name + " ring"));
                if (site is DrainJob drain && drain.Puddle && drain.Puddle.gameObject.activeInHierarchy)
                    shown.Add("puddle");
                // The tally counts sites, not items: a site showing three items adds 1 to
                // `dressed`.
                if (shown.Count > 0)
                {
                    Log("idle site " + site.name + " shows job dressing: " + string.Join(", ", shown));
                    dressed++;
                }
            }
            Log($"idle sites: {dressed} showing job dressing");
            // The idle-site screenshots are skipped for the cargo, handling, dodge and car checks.
            if (!(CS.HasArg("-cs-cargocheck") || CS.HasArg("-cs-handlingcheck") || CS.HasArg("-cs-dodgecheck") || CS.HasArg("-cs-carcheck")))
            {
                foreach (var n in new[] { "Incident_FallenTree", "Incident_WaterLeak", "Job_RoadSign", "Job_Graffiti", "Job_Hydrant", "Job_StormDrain" })
                {
                    // Each name is looked up on its own; a site missing from the scene is skipped.
                    var site = FindObjectsByType<IncidentBase>(FindObjectsSortMode.None).FirstOrDefault(x => x.name == n);
                    if (!site) continue;
                    var at = site.WaypointPosition;
                    // The camera sits 8 m along -x, 4.5 m up and 7 m along -z from the waypoint,
                    // aimed 0.3 m above it.
                    yield return ShotFrom(at + new Vector3(-8f, 4.5f, -7f), at + Vector3.up * 0.3f, "idle_" + n);
                }
            }
            // The failure is raised only after the screenshots, so images of the offending sites
            // are still taken.
            if (dressed > 0) { Fail($"{dressed} idle job sites show their job dressing"); yield break; }

            // `expect` defaults to 1. Later, values above 1 enable the coworker checks, and
            // exactly 1 enables `KnockOutCheck`.
            int expect = int.Parse(CS.ArgValue("-cs-expect", "1"));
            yield return Until(() => NetworkPlayer.ByClient.Count >= expect, 90f, expect + " players");
            if (failed) yield break;
            yield return new WaitForSecondsRealtime(2.5f);

            // Only the first matching flag runs, so the order matters: with both `-cs-cargocheck`
            // and `-cs-carcheck` set, only the cargo check runs. The one-line branches end the
            // coroutine without logging PASS or quitting here.
            if (CS.HasArg("-cs-cargocheck")) { yield return CargoHostCheck(); yield break; }
            if (CS.HasArg("-cs-dodgecheck")) { yield return DodgeHost(); yield break; }
            if (CS.HasArg("-cs-carcheck"))
            {
                yield return CarCheck();
                if (!failed) Log("PASS");
                yield return new WaitForSecondsRealtime(1f);
                Application.Quit();
                yield break;
            }
            if (CS.HasArg("-cs-bumpgeocheck")) { yield return BumpGeometryCheck(); yield break; }
            if (CS.HasArg("-cs-netcheck")) { yield return NetCheckHost(); yield break; }
            if (CS.HasArg("-cs-hintcheck")) { yield return HintCheck(); yield break; }
            if (CS.HasArg("-cs-straynetcheck")) { yield return StrayNetHost(); yield break; }
            if (CS.HasArg("-cs-perchcheck")) { yield return PerchCheck(); yield break; }
            if (CS.HasArg("-cs-canalcheck")) { yield return CanalCheck(); yield break; }
            if (CS.HasArg("-cs-resultscheck")) { yield return ResultsLayoutCheck(); yield break; }
            if (CS.HasArg("-cs-writeupcheck")) { yield return WriteUpCheck(); yield break; }
            if (CS.HasArg("-cs-straycheck")) { yield return StrayCheck(); yield break; }
            if (CS.HasArg("-cs-jumpcheck")) { yield return JumpIntoBedCheck(); yield break; }
            if (CS.HasArg("-cs-qolcheck")) { yield return QolHostCheck(); yield break; }
            // These two flags end the host session while the crew is still connected: one quits
            // the application directly, the other goes through `NetSession.QuitGame`.
            if (CS.HasArg("-cs-hostclosecheck")) { Log("host close: window closed with the crew connected"); Application.Quit(); yield break; }
            if (CS.HasArg("-cs-hostleavecheck")) { Log("host leave: quitting with the crew connected"); NetSession.Instance.QuitGame(); yield break; }
            if (CS.HasArg("-cs-towncheck"))
            {
                yield return TownCheck();
                if (!failed) Log("PASS");
                yield return new WaitForSecondsRealtime(1f);
                Application.Quit();
                yield break;
            }
            // the practice pad: the trick tray by the truck and the three drills over at their targets
            if (CS.HasArg("-cs-padcheck"))
            {
                yield return PadCheck();
                if (!failed) Log("PASS");
                yield return new WaitForSecondsRealtime(1f);
                Application.Quit();
                yield break;
            }
            if (CS.HasArg("-cs-polishcheck"))
            {
                yield return PolishCheck();
                if (!failed) Log("PASS");
                yield return new WaitForSecondsRealtime(1f);
                Application.Quit();
                yield break;
            }
            if (CS.HasArg("-cs-handlingcheck"))
            {
                yield return HandlingCheck();
                if (!failed) Log("PASS");
                yield return new WaitForSecondsRealtime(1f);
                Application.Quit();
                yield break;
            }

            // The camera is placed at a fixed lobby point and faces the work truck.
            Face(new Vector3(-104, 0.2f, -21), WorkTruck.Instance.transform.position, 18f, 9f);
            yield return new WaitForSecondsRealtime(1.5f);
            Capture("lobby");
            yield return Until(() => Music.Playing == Music.Yard, 5f, "yard music in the lobby");
            if (failed) yield break;
            Log("music in the yard: " + Music.Playing);
            // On the full path `HandlingCheck` runs as part of the lobby sequence;
            // `-cs-handlingcheck` runs it alone and quits.
            yield return HandlingCheck();
            if (failed) yield break;

            // walk sideways along the lobby, so the capture shows motion
            var townStart = Me.transform.position;
            // The camera yaw is set 90° off the player's heading so a sideways walk crosses the
            // frame.
            PlayerCameraRig.Current.FrameYaw(Me.transform.eulerAngles.y - 90f, 6f, 6f);
            yield return new WaitForSecondsRealtime(0.2f);
            PlayerInputReader.MoveOverride = new Vector2(1, 0);
            yield return new WaitForSecondsRealtime(0.8f);
            for (int i = 0; i < 3; i++)
            {
                Capture("walk_side_" + i);
                yield return new WaitForSecondsRealtime(0.12f);
            }
            // The override is static input and stays in force until it is set back to null.
            PlayerInputReader.MoveOverride = null;
            yield return new WaitForSecondsRealtime(0.3f);
            // This picks the cone nearest the player by flat distance. `First` throws if the scene
            // has no cone.
            var gcone = FindObjectsByType<Grabbable>(FindObjectsSortMode.None).Where(x => x.Kind == GrabKind.Cone)
                .OrderBy(x => Flat2(x.transform.position - Me.transform.position).magnitude).First();
            // The cone is respawned 1.2 m in front of the player and 1 m up, so the grab has
            // something within reach.
            gcone.ServerRespawn(Me.transform.position + Me.transform.forward * 1.2f + Vector3.up, Quaternion.identity, true);
            yield return new WaitForSecondsRealtime(0.4f);
            Me.GrabRpc(gcone.NetworkObject);
            yield return new WaitForSecondsRealtime(0.8f);
            yield return InspectGrip("carry");
            Me.DropRpc();
            // The start point is taken again after the drop, so the walk distance measures only
            // the second, leftward walk of about 1.6 s.
            townStart = Me.transform.position;
            PlayerInputReader.MoveOverride = new Vector2(-1, 0);
            yield return new WaitForSecondsRealtime(1.2f);
            yield return new WaitForSecondsRealtime(0.4f);
            PlayerInputReader.MoveOverride = null;
            yield return new WaitForSecondsRealtime(0.3f);
            // The distance is measured on the flat plane, so height changes do not count toward
            // the 3 m minimum.
            float d = Vector3.Distance(Flat(townStart), Flat(Me.transform.position));
            Log($"walked {d:0.0} m grounded={Me.Motor.Grounded}");
            if (d < 3f) { Fail("player did not walk"); yield break; }
            yield return LobbyFenceCheck();
            if (failed) yield break;
            yield return MarqueeCheck();
            if (failed) yield break;
            yield return TownsfolkThrowCheck();
            if (failed) yield break;
            // The position and yaw are saved here, and the player is teleported back to them after
            // the ragdoll-to-`GaryCheck` checks, so later checks start from the same place.
            townStart = Me.transform.position;
            var townYaw = Me.transform.eulerAngles.y;
            yield return RagdollCheck();
            if (failed) yield break;
            yield return MouthCheck();
            if (failed) yield break;
            if (expect == 1)
            {
                // The knock-out check runs only in a solo session.
                yield return KnockOutCheck();
                if (failed) yield break;
            }
            yield return SnackCheck();
            if (failed) yield break;
            yield return CursedToolCheck();
            if (failed) yield break;
            yield return EmoteCheck();
            if (failed) yield break;
            yield return GaryCheck();
            if (failed) yield break;
            Me.Motor.Teleport(townStart + Vector3.up * 0.2f, townYaw);
            yield return new WaitForSecondsRealtime(1f);

            // The coworker checks need more than one player. The `failed` checks after them run
            // either way, which is harmless.
            if (expect > 1) yield return VoicePanelCheck();
            if (failed) yield break;
            if (expect > 1) yield return CoworkerLookCheck();
            if (failed) yield break;
            yield return HolidayCheck();
            if (failed) yield break;
            if (expect > 1) yield return CoworkerThrowCheck();
            if (failed) yield break;
            yield return ChainsawCheck();
            if (failed) yield break;
            yield return WasherHoseCheck();
            if (failed) yield break;
            if (expect > 1)
            {
                yield return TruckHitsCoworkerCheck();
                if (failed) yield break;
            }
            if (expect > 1)
            {
                yield return CoworkerKoCheck();
                if (failed) yield break;
            }

            var truck = WorkTruck.Instance;
            Face(new Vector3(-132, 0.2f, -33), new Vector3(-120, 0, -33), 20f, 8f);
            yield return new WaitForSecondsRealtime(1.2f);

            // clear loose props off the truck's spot before it is put there
            foreach (var col in Physics.OverlapBox(new Vector3(-146, 1.5f, -24), new Vector3(6, 1.4f, 2.5f), Quaternion.identity, 1 << CS.LayerInteractable, QueryTriggerInteraction.Ignore))
            {
                if (col.attachedRigidbody && col.attachedRigidbody.TryGetComponent<Grabbable>(out var loose) && !loose.IsHeld && loose.IsSpawned)
                    loose.ServerRespawn(new Vector3(-146, 1f, -31) + Random.insideUnitSphere * 1.5f, loose.transform.rotation, true);
            }
            yield return new WaitForSecondsRealtime(0.3f);
            // The props are already cleared, so `TruckSpotClear` is given up to 8 s for whatever
            // else occupies the spot to leave.
            yield return Until(TruckSpotClear, 8f, "truck spot clear of crew");
            if (failed)
            {
                // On a timeout, the same box is queried again with the player layer added. Each
                // blocker is logged by its rigidbody's name where it has one, and the coroutine
                // ends without teleporting the truck.
                var inWay = Physics.OverlapBox(new Vector3(-146, 1.5f, -24), new Vector3(6, 1.4f, 2.5f), Quaternion.identity, (1 << CS.LayerPlayer) | (1 << CS.LayerInteractable), QueryTriggerInteraction.Ignore);
                Log(string.Format("truck spot: in the way {0}; truck at {1:F1}",
                    string.Join(", ", inWay.Select(c => string.Format("{0} at {1:F1}", c.attachedRigidbody ? c.attachedRigidbody.name : c.name, c.transform.position))),
                    WorkTruck.Instance.transform.position));
                yield break;
            }
            // The truck goes onto the cleared spot with a yaw of 90°.
            truck.ServerTeleport(new Vector3(-146, 0.3f, -24), Quaternion.Euler(0, 90, 0));
            yield return new WaitForSecondsRealtime(1f);

            // stand in the truck's flat bed while it cruises: the rider has to stay with it
            var bedZone = truck.transform.Find("BedZone").GetComponent<BoxCollider>();
            // `BedZone` must exist under the truck, or `Find` returns null and `GetComponent`
            // throws. The player is placed 0.6 m below the zone's centre, converted to world
            // space.
            Me.Motor.Teleport(truck.transform.TransformPoint(bedZone.center + Vector3.down * 0.6f),
                truck.transform.eulerAngles.y);
            yield return new WaitForSecondsRealtime(0.8f);
            const float bedRideSeconds = 1.6f;
            Vector3 bedTruckStart = truck.transform.position, bedStartGary = Me.transform.position;
            var bedAnim = Me.GetComponent<PlayerAnimation>();
            float peakRide = 0, peakSeatSpeed = 0;
            // Each iteration is one physics step. The truck's velocity is forced to 5 m/s forward
            // while its vertical velocity is kept, so 1.6 s covers about 8 m.
            for (float e = 0; e < bedRideSeconds; e += Time.fixedDeltaTime)
            {
                truck.Body.linearVelocity = truck.transform.forward * 5 + Vector3.up * truck.Body.linearVelocity.y;
                yield return new WaitForFixedUpdate();
                // Samples start after 0.6 s, so the peaks ignore the rider catching up at the
                // start.
                if (e > 0.6f)
                {
                    peakRide = Mathf.Max(peakRide,
                        new Vector2(Me.Motor.NetVelocity.x, Me.Motor.NetVelocity.z).magnitude);
                    if (bedAnim && bedAnim.Animator) peakSeatSpeed = Mathf.Max(peakSeatSpeed, bedAnim.Animator.GetFloat("Speed"));
                }
            }
            Log($"bed ride anim: rider world speed {peakRide:0.0} m/s, walk anim Speed {peakSeatSpeed:0.00}");
            // A rider carried at about 5 m/s is expected to exceed 3 m/s world speed, so the
            // animator's `Speed` above 1 is what decides the failure.
            if (peakRide > 3f && peakSeatSpeed > 1f) { Fail("rider standing in the bed plays the walk/run animation"); yield break; }
            truck.Body.linearVelocity = Vector3.zero;
            yield return new WaitForSecondsRealtime(0.4f);
            float rideT = Vector3.Distance(bedTruckStart, truck.transform.position);
            float rideG = Vector3.Distance(bedStartGary, Me.transform.position);
            Log($"bed ride: truck {rideT:0.0} m, rider {rideG:0.0} m, rider y={Me.transform.position.y:0.00}");
            // Truck and rider displacement must agree within 2 m: for example, a truck that moved
            // 8.0 m and a rider that moved 6.5 m differ by 1.5 m and pass.
            if (Mathf.Abs(rideT - rideG) > 2f) { Fail("rider did not stay with truck bed"); yield break; }

            // drive the truck, then reset it onto its wheels
            var driveStart = truck.transform.position;
            // The player is put at the truck's exit point first, so the enter request starts from
            // that point.
            Me.Motor.Teleport(truck.ExitPoint.position, truck.transform.eulerAngles.y);
            yield return new WaitForSecondsRealtime(0.4f);
            Me.EnterTruckRpc();
            yield return Until(() => Me.Driving.Value, 5f, "enter truck");
            if (failed) yield break;
            // The scripted drive is 2.2 s forward, 1.2 s forward-right, then 1.5 s in reverse. The
            // 6 m test is a straight-line distance from the start, so reversing can bring the
            // result down.
            PlayerInputReader.MoveOverride = new Vector2(0, 1);
            yield return new WaitForSecondsRealtime(2.2f);
            Capture("truck_driving");
            PlayerInputReader.MoveOverride = new Vector2(1, 0.8f);
            yield return new WaitForSecondsRealtime(1.2f);
            PlayerInputReader.MoveOverride = new Vector2(0, -1);
            yield return new WaitForSecondsRealtime(1.5f);
            PlayerInputReader.MoveOverride = null;
            yield return new WaitForSecondsRealtime(0.5f);
            float driven = Vector3.Distance(driveStart, truck.transform.position);
            Log($"truck moved {driven:0.0} m, upright={!truck.IsFlipped}, yaw={truck.transform.eulerAngles.y:0}");
            if (driven < 6f) { Fail("truck did not drive"); yield break; }
            // After `ServerReset`, the log shows the truck's new position and the `TruckResets`
            // stat, so the reset can be checked there.
            truck.ServerReset();
            yield return new WaitForSecondsRealtime(0.8f);
            Log($"truck reset to {truck.transform.position} resets={SM.Stats.Value.TruckResets}");
            Me.ExitTruckRpc();
            yield return Until(() => !Me.Driving.Value, 5f, "exit truck");
            if (failed) yield break;
            yield return new WaitForSecondsRealtime(0.5f);
            Log($"exited truck at {Me.transform.position}");

            SM.StartShiftRpc();
            // `StartShiftRpc` is followed by a wait of up to `NetLap` for the Dispatching state.
            yield return Until(() => SM.State.Value == ShiftState.Dispatching, NetLap, "dispatch");
            if (failed) yield break;
            int planCount = SM.Plan.Value.Count;
            Log("plan: " + string.Join(",", Enumerable.Range(0, planCount).Select(i => SM.Plan.Value.Id(i))));

            for (int pos = 0; pos < planCount; pos++)
            {
                // Each plan slot waits until dispatch is under way and the job id at `PlanPos`
                // equals the id planned for this slot.
                yield return Until(() => SM.State.Value == ShiftState.Dispatching &&
                    SM.Plan.Value.Id(pos) == SM.Plan.Value.Id(SM.PlanPos.Value),
                    30f, "dispatch " + pos);
                if (failed) yield break;
                int jobNo = SM.Plan.Value.Id(pos);
                yield return new WaitForSecondsRealtime(1.3f);
                // Captures are named with the job id padded to two digits: job 7 gives
                // "j07_dispatch".
                Capture($"j{jobNo:00}_dispatch");
                yield return Until(() => SM.State.Value == ShiftState.IncidentActive && SM.Active != null, NetLap, "incident active");
                if (failed) yield break;
                var inc = SM.Active;
                // The first-job checks run once, while the first incident is active and before it
                // is solved.
                if (pos == 0) {
                    yield return StraysSpawnCheck();
                    if (failed) yield break;
                    yield return ClipboardCheck(expect);
                    if (failed) yield break;
                    yield return DamageBillCheck();
                    if (failed) yield break;
                    yield return StreetFoodCheck();
                    if (failed) yield break;
                    yield return GigHowCheck();
                    if (failed) yield break;
                }
                if (pos == 0 && CS.HasArg("-cs-breakcheck"))
                {
                    // Breakables are tested on foot, so the player leaves the truck first if
                    // driving.
                    if (Me.Driving.Value)
                    {
                        Me.ExitTruckRpc();
                        yield return Until(() => !Me.Driving.Value, 5f, "exit truck for breakables");
                    }
                    yield return BreakablesCheck();
                    if (failed) yield break;
                }
                // a tool found away from its job must not wander back there on its own
                if (pos == 0 && CS.HasArg("-cs-missingcheck"))
                {
                    // When the incident names a needed tool, the chosen tool is the one of that
                    // type nearest `ShiftManager.YardCenter` on the flat plane; otherwise `hunt`
                    // is null and the check is skipped.
                    var need = inc.NeededTool;
                    var hunt = need.HasValue
                        ? FindObjectsByType<Tool>(FindObjectsSortMode.None).Where(x => x.Type == need.Value)
                                .Select(x => x.GetComponent<Grabbable>())
                                .OrderBy(g => Flat2(g.transform.position - ShiftManager.YardCenter).magnitude).FirstOrDefault()
                        : null;
                    if (hunt != null)
                    {
                        var origin = hunt.transform.position;
                        bool homeward = ShiftManager.InYard(origin);
                        // Every other player is placed 3 m to +x of the waypoint and the host 3 m
                        // to -x, so nobody stands near the tool's original spot.
                        foreach (var p in NetworkPlayer.ByClient.Values)
                            if (p && p != Me)
                                p.TeleportRpc(inc.WaypointPosition + Vector3.right * 3 + Vector3.up * 0.5f, 0f);
                        Me.Motor.Teleport(inc.WaypointPosition + Vector3.left * 3 + Vector3.up * 0.5f, 0f);
                        // This waits 32 s in 0.5 s steps. The check fails only when the tool
                        // started inside the yard and then moved more than 3 m.
                        for (float t = 0; t < 32f; t += 0.5f) yield return new WaitForSecondsRealtime(0.5f);
                        var moved = Flat2(hunt.transform.position - origin).magnitude;
                        Log($"missing tool: {hunt.DisplayName} {(homeward ? "left at the yard" : "not at the yard")}, 32 s later moved {moved:0.0} m (now {hunt.transform.position:F1})");
                        if (homeward && moved > 3f) { Fail("missing tool: it went back to the job by itself"); yield break; }
                    }
                    hunt = null;
                }
                if (pos == 0 && CS.HasArg("-cs-straystrandcheck"))
                {
                    yield return StrayStrandCheck();
                    if (failed) yield break;
                }
                // solo pause: the job clock must hold while paused
                if (pos == 0 && CS.HasArg("-cs-pausecheck"))
                {
                    var hud = GameHud.Instance;
                    // The job clock is read before the 4 s pause, at its end, and 0.5 s after
                    // resuming. It fails if the clock gained more than 1.5 s over all 4.5 s, or if
                    // `timeScale` stayed below 1. For example, readings of 10.0 → 10.1 → 10.6 give
                    // a gain of 0.6 and pass.
                    float t0 = SM.IncidentElapsed;
                    hud.SetPaused(true);
                    yield return new WaitForSecondsRealtime(4f);
                    float t1 = SM.IncidentElapsed;
                    hud.SetPaused(false);
                    yield return new WaitForSecondsRealtime(0.5f);
                    float t2 = SM.IncidentElapsed;
                    Log($"solo pause: job clock {t0:0.0} -> {t1:0.0} during a 4 s pause -> {t2:0.0} after; timeScale back to {Time.timeScale}");
                    if (t2 - t0 > 1.5f || Time.timeScale < 1f) { Fail("solo pause: the job clock ran on while paused"); yield break; }
                    hud = null;
                }
                if (pos == 0 && CS.HasArg("-cs-slotcheck") && inc is JobIncident slotJob)
                {
                    yield return SlotCheck(slotJob);
                    if (failed) yield break;
                }
                if (pos == 0 && CS.HasArg("-cs-lostcheck") && inc is JobIncident lostJob)
                {
                    yield return LostItemCheck(lostJob);
                    if (failed) yield break;
                    yield return StrandedCheck(lostJob);
                    if (failed) yield break;
                }
                // The call-off check replaces solving the second job; `continue` also skips the
                // completion wait and capture for it.
                if (pos == 1 && CS.HasArg("-cs-calloffcheck"))
                {
                    yield return CallOffCheck(jobNo, pos);
                    if (failed) yield break;
                    continue;
                }
                // The time the job went active is stored so the completion log can report the
                // solve time in seconds.
                float activeAt = Time.realtimeSinceStartup;
                if (AutoPilot.HazardRun)
                {
                    yield return HazardCheck(inc, jobNo);
                    if (failed) yield break;
                }
                // The first matching incident type picks the solver. An incident of none of these
                // types gets no solver and only waits up to 30 s for completion.
                if (inc is TrashIncident) yield return SolveTrash(expect);
                else if (inc is TreeIncident) yield return SolveTree();
                else if (inc is WaterIncident) yield return SolveWater();
                else if (inc is JobIncident job) yield return SolveJob(job, jobNo);
                if (failed) yield break;
                yield return Until(() => SM.State.Value != ShiftState.IncidentActive, 30f, $"job {jobNo} complete");
                if (failed) yield break;
                Log($"job {jobNo} {inc.Def.Title} complete in {Time.realtimeSinceStartup - activeAt:0}s; score {SM.LastScore.Value}");
                yield return new WaitForSecondsRealtime(1.15f);
                Capture($"j{jobNo:00}_complete");
                yield return new WaitForSecondsRealtime(0.6f);
                // The `(bool)` cast applies the Unity alive test before `WageLanded` is read.
                Log($"job {jobNo}: wages landed in the slip {(bool)GameHud.Instance && GameHud.Instance.WageLanded}, hit-stops so far {HitStop.Kicks} ({HitStop.Freezes} froze)");
                if (inc is JobIncident) yield return SiteShot(inc, $"j{jobNo:00}_after");
            }

            // Wrap-up may go straight to ShiftComplete, so `ReturnLegCheck` runs only when the
            // state is still ReturnToYard.
            yield return Until(() => SM.State.Value == ShiftState.ReturnToYard || SM.State.Value == ShiftState.ShiftComplete, 15f, "shift wrap-up");
            if (failed) yield break;
            if (SM.State.Value == ShiftState.ReturnToYard) {
                yield return ReturnLegCheck();
            }
            if (failed) yield break;
            yield return Until(() => SM.State.Value == ShiftState.ShiftComplete, 15f, "shift complete");
            if (failed) yield break;
            // results reveal is delayed: wait for it, so stats sit in their final form
            for (float t = 0; !(GameHud.Instance && GameHud.Instance.ResultsRevealed) && t < CargoDriveMin; t += 0.25f) yield return new WaitForSecondsRealtime(0.25f);
            Log($"results revealed: {GameHud.Instance && GameHud.Instance.ResultsRevealed}");
            yield return new WaitForSecondsRealtime(0.6f);
            Capture("results");
            var st = SM.Stats.Value;
            Log($"results total={SM.TotalScore.Value} jobs={st.JobsCompleted} thrown={st.ObjectsThrown} rating='{SM.RatingText}'");
            yield return PaycheckCheck();
            if (failed) yield break;
            Log($"stats kicks={st.HoseKicks} barrowTips={st.WheelbarrowTips} fallenIn={st.FallenIn} thingsIn={st.ThingsFallenIn} escaped={st.AnimalsEscaped} carriedAnimals={st.AnimalsCarried} paintPrints={st.PaintFootprints} supervisor={st.SupervisorVisits} shocked={st.Shocked} buried={st.Buried} shutIn={st.ShutIn} loadsLost={st.LoadsLost} hammers={st.WaterHammers} pipeBlasts={st.PipeBlasts}");
            // Called-off jobs are counted by their `CalledOffScore` score, and completed plus
            // called-off jobs must account for the whole plan. For example, 6 planned, 5 completed
            // and 1 called off pass.
            int abandoned = Enumerable.Range(0, SM.Plan.Value.Count).Count(i => SM.Plan.Value.Score(i) == ShiftManager.CalledOffScore);
            if (st.JobsCompleted + abandoned != SM.Plan.Value.Count)
            { Fail($"jobs completed {st.JobsCompleted} + called off {abandoned} != {SM.Plan.Value.Count}"); yield break; }
            foreach (var (np, title, why) in ShiftManager.Titles()) Log($"title {np.DisplayName}: {title} ({why})");
            Log($"gary: {SM.Gary.Value} '{GameHud.Instance?.GaryText}'");
            // This fails when `SM.Gary` casts to byte 0, or when the HUD text is null or empty,
            // which includes a missing HUD through `?.`.
            if ((byte)SM.Gary.Value == 0 || string.IsNullOrEmpty(GameHud.Instance?.GaryText)) { Fail("no word on Gary at clock-out"); yield break; }
            // The mayhem check starts on foot, so the player leaves the truck first if driving.
            if (Me.Driving.Value) { Me.ExitTruckRpc(); yield return Until(() => !Me.Driving.Value, 5f, "exit truck for mayhem"); }
            yield return TruckMayhemCheck();
            if (failed) yield break;

            // Unless `-cs-noreplay` is given, the host starts a replay and it must reach the Lobby
            // state within 20 s.
            if (!CS.HasArg("-cs-noreplay"))
            {
                // replay loop: back to the lobby
                SM.HostPlayAgain();
                yield return new WaitForSecondsRealtime(2f);
                yield return Until(() => SM.State.Value == ShiftState.Lobby, 20f, "replay lobby");
                if (failed) yield break;
                yield return new WaitForSecondsRealtime(2f);
                Log("replay lobby reached with " + NetworkPlayer.ByClient.Count + " players");
                Capture("replay_lobby");
            }
            // back to the title screen and off
            NetSession.Instance?.ReturnToMenu(null);
            // Being back at the title screen is detected by `MenuCrew.All` having at least one
            // entry. The menu crew check then runs with 16 s instead of the flag default of 90.
            yield return Until(() => MenuCrew.All.Count > 0, 20f, "back at the title screen");
            if (failed) yield break;
            yield return MenuCrewCheck(16f);
            if (failed) yield break;
            yield return CrewLookCheck();
            if (failed) yield break;
            // This is the only place the full path logs PASS; every failure ends the coroutine
            // before it.
            Log("PASS");
            yield return new WaitForSecondsRealtime(2f);
            Application.Quit();
        }
    }
}
