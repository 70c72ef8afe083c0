/*
 * Scripted in-game checks run as coroutines on the AutoPilot component. Each one moves players,
 * the truck and props through a scenario using server teleports, RPCs and a forced input, waits
 * with Until and real-time delays, and records what happened through Log and Capture, reporting
 * problems with Fail. The dodge check runs in two halves. DodgeHost resets and drives the truck
 * and gives the verdict, while DodgeClient stands on the mark and steps aside on the second leg;
 * the two halves keep in step only through the truck's position and speed and the client's
 * position. HazardCheck picks a live-pipe or breaker scenario by incident type. The loose-couch
 * and return-leg checks work on the truck bed and the shift's hauled count. Most waits are
 * followed by a check of failed, so a wait that times out ends the scenario.
 */
using System.Collections;
using System.Linq;
using TMPro;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.UI;

namespace PelmeTec
{
    public partial class AutoPilot : MonoBehaviour
    {
        /// <summary>
        /// Moves the truck together with its cargo. Each loose, spawned item inside the bed zone
        /// (0.3 margin) is recorded in truck-local position and rotation, the truck is teleported,
        /// and then each item is respawned at the same local pose. For example, an item at local
        /// (0, 0.8, -1) lands 1 m behind and 0.8 m above the truck's new origin, plus 5 cm of lift.
        /// </summary>
        private IEnumerator MoveTruckWithLoad(WorkTruck truck, Vector3 pos, Quaternion rot)
        {
            // The cargo must be collected before the teleport, because afterwards the items sit
            // outside the moved bed zone. Held items are left out and stay with whoever carries
            // them.
            var load = Grabbable.All.Where(g => g && g.IsSpawned && !g.IsHeld
                && IncidentBase.Inside(truck.BedZone, g.transform.position, 0.3f))
                .Select(g => (g, local: truck.transform.InverseTransformPoint(g.transform.position),
                              rot: Quaternion.Inverse(truck.transform.rotation) * g.transform.rotation)).ToList();
            // The truck goes first so that its new transform can be used to place the cargo.
            truck.ServerTeleport(pos, rot);
            // Waits one physics step so that TransformPoint below reads the truck's new pose.
            yield return new WaitForFixedUpdate();
            foreach (var (g, local, r) in load)
                g.ServerRespawn(truck.transform.TransformPoint(local) + Vector3.up * 0.05f,
                    truck.transform.rotation * r, true);
            // Gives the respawned items a second to settle before the caller goes on.
            yield return new WaitForSecondsRealtime(1f);
        }

        // Stand in the truck's way until it hits you; a client standing still and one
        // stepping aside on THEIR screen (with the host's truck coming) each verdict one leg.
        private IEnumerator DodgeHost()
        {
            // hit[leg] latches whether the client tumbled or was knocked out at any time during
            // that leg. Leg 0 expects a hit, and leg 1 expects none.
            var truck = WorkTruck.Instance;
            var them = NetworkPlayer.ByClient.Values.FirstOrDefault(p => p && p != Me);
            if (!them) { Fail("dodge: no client"); yield break; }
            var hit = new bool[2];
            for (int leg = 0; leg < 2; leg++)
            {
                // Each leg starts by putting the truck back at DodgeStart facing +x. DodgeClient
                // waits for exactly this, with the truck near the start and nearly stopped, before
                // it walks to its mark.
                yield return MoveTruckWithLoad(truck, DodgeStart, Quaternion.Euler(0, 90, 0));
                // Puts the host 3.5 m along world -z from the start, facing +x, beside the truck's
                // path.
                Me.Motor.Teleport(DodgeStart - Vector3.forward * 3.5f, 90);
                // Waits up to 40 s for the client to be within 1.2 m of DodgeSpot on the ground
                // plane and not knocked out.
                yield return Until(() => Flat2(them.transform.position - DodgeSpot).magnitude < 1.2f
                    && !them.KnockedOut, 40, "client on its mark");
                if (failed) yield break;
                yield return new WaitForSecondsRealtime(1.5f);
                Me.EnterTruckRpc();
                yield return Until(() => Me.Driving.Value, 5, "host in the cab");
                if (failed) yield break;
                // Full throttle through the input override. It runs until 4 s pass or the truck is
                // 7 m past the spot along x, whichever comes first.
                PlayerInputReader.MoveOverride = new Vector2(0, +1);
                float top = 0; float t = 0;
                while (t < 4 && truck.transform.position.x < DodgeSpot.x + 7)
                {
                    top = Mathf.Max(top, truck.Speed);
                    if (them.Tumbling.Value || them.KnockedOut) hit[leg] = true;
                    yield return null; t += Time.unscaledDeltaTime;
                }
                // Reverse input for 1.5 s to stop the truck. A tumble that shows up late still
                // counts for this leg.
                PlayerInputReader.MoveOverride = new Vector2(0, -1);
                t = 0;
                while (t < 1.5f) { if (them.Tumbling.Value || them.KnockedOut) hit[leg] = true; yield return null; t += Time.unscaledDeltaTime; }
                // Clears the override, or the forced input would stay on after the scenario.
                PlayerInputReader.MoveOverride = null;
                Me.ExitTruckRpc();
                yield return Until(() => !Me.Driving.Value, 5, "host out");
                Log($"dodge leg {leg + 1} ({(leg == 0 ? "stood still" : "stepped aside")}): truck top {top:0.0} m/s, client hit {hit[leg]}");
                // Zeroes the client's KoUntil, because the next leg's mark wait needs the client
                // not knocked out.
                them.KoUntil.Value = 0;
                yield return new WaitForSecondsRealtime(2);
            }
            // Passes only when leg 0 hit and leg 1 did not.
            if (!hit[0]) { Fail("dodge: a client standing in the truck's path wasn't hit"); yield break; }
            if (hit[1]) { Fail("dodge: a client who stepped aside in time (on their screen) was still hit"); yield break; }
            Log("PASS dodge");
            yield return new WaitForSecondsRealtime(3);
            Application.Quit();
        }

        /// <summary>
        /// The client half of the dodge check. It only logs what it sees; the verdict comes from
        /// DodgeHost.
        /// </summary>
        private IEnumerator DodgeClient()
        {
            // Waits up to 60 s for the shift manager, the local player and the truck to exist
            // after joining.
            yield return Until(() => SM && Me && WorkTruck.Instance, 60, "client joined + spawned");
            if (failed) yield break;
            var truck = WorkTruck.Instance;
            for (int leg = 0; leg < 2; leg++)
            {
                // Takes the truck being back within 2 m of DodgeStart and below 0.5 m/s as the
                // host's reset for this leg.
                yield return Until(() => Flat2(truck.transform.position - DodgeStart).magnitude < 2 && truck.Speed < 0.5f
                    && !Me.KnockedOut, 60, "truck back at the start");
                if (failed) yield break;
                // Stands on the mark facing -x, toward the truck coming along +x.
                Me.Motor.Teleport(DodgeSpot, -90);
                // Truck speed above 1 m/s is the cue that the host has started driving.
                yield return Until(() => truck.Speed > 1, 40, "truck coming");
                if (failed) yield break;
                bool dodged = false; bool hit = false;
                // Watches for at most 6 s of unscaled time.
                for (float t = 0; t < 6; t += Time.unscaledDeltaTime)
                {
                    hit |= Me.Motor.Flung || Me.KnockedOut;
                    // Gives the distance ahead of the truck's origin along its forward axis, less
                    // 4.9 m, which the log reports as the bumper gap. For example, standing 7 m
                    // ahead gives a gap of 2.1, which is under 2.5, so leg 1 steps aside.
                    float gap = Vector3.Dot(Me.transform.position - truck.transform.position, truck.transform.forward) - 4.9f;
                    if (leg == 1 && !dodged && gap < 2.5f)
                    {
                        // Step aside on MY screen, 3.2 m off the truck's path.
                        dodged = true;
                        // Moves 3.2 m along world +z. The truck travels along x, so this takes the
                        // client off its path, with the move seen first on this client's screen.
                        Me.Motor.Teleport(Me.transform.position + Vector3.forward * 3.2f, -90);
                        Log($"dodge: stepped aside with the bumper {gap:0.0} m away at {truck.Speed:0.0} m/s (my view)");
                    }
                    // Ends the leg early once the truck is 6 m past the spot and nearly stopped.
                    if (truck.transform.position.x > DodgeSpot.x + 6 && truck.Speed < 0.5f) break;
                    yield return null;
                }
                Log($"dodge leg {leg + 1} (client view): hit {hit}");
                yield return new WaitForSecondsRealtime(1);
            }
            yield return new WaitForSecondsRealtime(4);
            Application.Quit();
        }

        /// <summary>
        /// Makes up to three attempts to be hit by a moving traffic car. It passes if at least one
        /// attempt knocks the player flying.
        /// </summary>
        private IEnumerator CarCheck()
        {
            // Watch the six nearest cars a quarter-second apart, then step out in front
            // of one that's actually moving right now, a body's length ahead of it.
            int hits = 0, tries = 0;
            while (tries < 3)
            {
                TrafficCar car = null; Vector3 v = default;
                // Samples the cars for up to 20 s, counted in 0.25 s steps, until one is found
                // moving.
                for (float w = 0; !car && w < 20;)
                {
                    // Snapshots the six cars nearest the player and their positions, then compares
                    // them after a 0.25 s wait.
                    var cars = TrafficCar.All.Where(c => c).OrderBy(c => Vector3.Distance(c.transform.position, Me.transform.position)).Take(6).ToList();
                    var at = cars.Select(c => c.transform.position).ToList();
                    yield return new WaitForSecondsRealtime(0.25f);
                    for (int i = 0; i < cars.Count && !car; i++)
                    {
                        // Estimates horizontal velocity as the displacement over 0.25 s. A car
                        // that moved 2 m gives 8 m/s, which is above 6, so it is chosen.
                        var d = (cars[i].transform.position - at[i]) / 0.25f; d.y = 0;
                        if (d.magnitude > 6) { car = cars[i]; v = d; }
                    }
                    w += 0.25f;
                }
                // If no car moved faster than 6 m/s in the whole sampling window, the check fails.
                if (!car) { Fail("car check: no car moving"); yield break; }
                // Stands HalfLength + 1 m ahead of the car's centre along its motion. With a half
                // length of 2.3, that is 3.3 m, or 1 m past its nose.
                var p = car.transform.position + v.normalized * (car.HalfLength + 1);
                p.y = GroundAt(p) + 0.1f;
                // Faces against the motion, toward the oncoming car.
                Me.Motor.Teleport(p, Quaternion.LookRotation(-v).eulerAngles.y);
                bool flung = false;
                // A knockout anywhere in the next 1.5 s counts as a hit.
                for (float w = 0; w < 1.5f; w += Time.unscaledDeltaTime)
                {
                    flung |= Me.Motor.Flung || Me.KnockedOut;
                    yield return null;
                }
                Log($"car check: stepped out {car.HalfLength + 1f:0.0} m in front of {car.name} at {v.magnitude:0.0} m/s: knocked flying {flung}");
                if (flung) hits++;
                // Zeroes KoUntil before the next attempt.
                Me.KoUntil.Value = 0;
                yield return new WaitForSecondsRealtime(3);
                car = null; v = default; tries++;
            }
            // Fails only when all three attempts missed.
            if (hits == 0) { Fail("car check: a car drove through a player standing in its way"); yield break; }
            Log("car check PASS");
        }

        /// <summary>
        /// Moves the truck to a fixed point by the yard with haul items aboard and checks that the
        /// clock-out pays for every one brought in. It compares the rise in Hauled against the
        /// number expected.
        /// </summary>
        private IEnumerator ReturnLegCheck()
        {
            int before = SM.Hauled.Value;
            var items = SM.HaulItems.Where(g => g && g.IsSpawned && !g.IsHeld).ToList();
            Log($"return leg: {items.Count} haul items out ({string.Join(", ", items.Select(g => g.DisplayName))}), hauled {before}/{SM.HaulTotal.Value}");
            yield return new WaitForSecondsRealtime(1f);
            Capture("return_leg_card");
            yield return new WaitForSecondsRealtime(0.2f);
            // Leaves the cab first so the server teleport moves an empty truck.
            if (Me.Driving.Value) { Me.ExitTruckRpc(); yield return Until(() => !Me.Driving.Value, 5, "exit truck"); }
            var truck = WorkTruck.Instance;
            // Places the truck at a fixed yard position facing +x.
            truck.ServerTeleport(new Vector3(-146, 0.3f, -24), Quaternion.Euler(0, 90, 0));
            yield return new WaitForSecondsRealtime(0.8f);
            // Items that despawned during the teleport delay count as delivered and are added to
            // the expected total.
            int gone = items.Count(g => !g || !g.IsSpawned);
            // Only what's still loaded: something delivered mid-drive already counts.
            items = items.Where(g => g && g.IsSpawned).ToList();
            // At most three items go in the bed, at lateral offsets of -0.4, 0 and 0.4 m.
            int inBed = Mathf.Min(3, items.Count);
            for (int i = 0; i < inBed; i++)
                items[i].ServerRespawn(truck.BedPoint(-0.4f + 0.4f * i, -0.2f, 0.9f), truck.transform.rotation, true);
            int expect = inBed + gone;
            // A fourth item, if there is one, goes on the ground near the yard and is also
            // expected. Any items beyond that are left where they are.
            if (items.Count > inBed)
            {
                // One on the ground near the yard, to be brought in as well.
                items[inBed].ServerRespawn(new Vector3(-136, 1, -32), Quaternion.identity, true);
                expect++;
            }
            // Frames the yard and the truck before the screenshot.
            Face(new Vector3(-138, 0.2f, -32), truck.transform.position, 24f, 11f);
            yield return new WaitForSecondsRealtime(0.4f);
            Capture("return_leg_unload");
            // Waits up to 20 s for the shift state to reach ShiftComplete.
            yield return Until(() => SM.State.Value == ShiftState.ShiftComplete, 20, "clock out in the yard");
            if (failed) yield break;
            int got = SM.Hauled.Value - before;
            Log($"return leg: hauled {got} of {expect} brought in, total {SM.Hauled.Value}/{SM.HaulTotal.Value}, score {SM.TotalScore.Value}, left behind {SM.Stats.Value.LeftBehind}");
            // Fails on fewer payouts than expected; more than expected still passes.
            if (got < expect) Fail($"only {got} of {expect} hauled items paid out in the yard");
        }

        // ----- hazard checks -----
        private static bool HazardRun => CS.HasArg("-cs-hazardcheck");
        /// <summary>
        /// Reads one counter from the shift stats.
        /// </summary>
        private int Stat(StatKind k) => SM.Stats.Value[k];

        /// <summary>
        /// Chooses the hazard scenario by incident type. Any other incident type yields nothing.
        /// </summary>
        private IEnumerator HazardCheck(IncidentBase inc, int id)
        {
            if (inc is WaterIncident w) yield return LivePipeCheck(w, id);
            else if (inc is StreetlightJob sl) yield return BreakerCheck(sl, id);
        }

        private IEnumerator LivePipeCheck(WaterIncident w, int id)
        {
            // Wrench the repair with the water live: the burst line throws the
            // plumber up, and the repair never moves.
            yield return GrabTool(ToolType.Wrench);
            if (failed) yield break;
            var rp = w.Repair.transform.position;
            // Stands 1.4 m from the repair on the side away from the valve, measured on the ground
            // plane, at 0.3 m above the incident's base height.
            var stand = rp + Flat(rp - w.Valve.transform.position).normalized * 1.4f;
            stand.y = w.transform.position.y + 0.3f;
            Face(stand, rp, 18f, 9f);
            yield return new WaitForSecondsRealtime(0.4f);
            int before = Stat(StatKind.PipeBlasts);
            float y0 = Me.transform.position.y;
            float peak = y0;
            // The repair's index among all ToolTargets under the incident, inactive ones included.
            // UseToolRpc finds the target by this index.
            int idx = System.Array.IndexOf(w.NetworkObject.GetComponentsInChildren<ToolTarget>(true), w.Repair);
            // Five tool uses of 0.1 s each, about half a second of wrenching.
            for (float t = 0; t < 0.5f; t += 0.1f)
            {
                Me.UseToolRpc(w.NetworkObject, idx, 0.1f);
                yield return new WaitForSecondsRealtime(0.1f);
            }
            bool shot = false;
            // Tracks peak height for 0.8 s and takes one screenshot after 0.25 s, mid-flight.
            for (float t = 0; t < 0.8f; t += Time.unscaledDeltaTime)
            {
                peak = Mathf.Max(peak, Me.transform.position.y);
                if (!shot && t > 0.25f) { shot = true; Capture($"j{id:00}_hazard_live_pipe"); }
                yield return null;
            }
            Log($"hazard live pipe: blasts {before}->{Stat(StatKind.PipeBlasts)}, rose {peak - y0:0.0} m, repair {w.Repair.Progress.Value:0.00}, stage {w.Stage.Value}");
            // Needs exactly one new blast, a rise of at least 1.5 m, and a repair that has made no
            // progress at stage 0.
            if (Stat(StatKind.PipeBlasts) != before + 1) { Fail("wrenching the live pipe didn't blast anyone"); yield break; }
            if (peak - y0 < 1.5f) { Fail("live pipe blast didn't send the plumber flying"); yield break; }
            if (w.Repair.Progress.Value > 0 || w.Stage.Value != 0) { Fail("the pipe repair progressed with the water still on"); yield break; }
            yield return new WaitForSecondsRealtime(2f);
        }

        private IEnumerator BreakerCheck(StreetlightJob sl, int id)
        {
            // Climb the ladder and flip the breaker from the top: zap, trip, and the
            // climber comes down.
            ParkTruckNear(sl);
            yield return new WaitForSecondsRealtime(1f);
            // The ladder is placed on the first slot of the first task of stage 0. Stage 1 means
            // that task was met.
            var first = sl.Stages[0].Tasks[0];
            var ladder = Tagged("ladder").FirstOrDefault();
            if (!ladder) { Fail("no ladder"); yield break; }
            ladder.ServerRespawn(first.Slots[0].transform.position + Vector3.up * 0.05f, first.Slots[0].transform.rotation, true);
            yield return Until(() => sl.Stage.Value == 1, 8, "ladder up");
            if (failed) yield break;
            yield return GrabTool(ToolType.Hands);
            // The breaker has to be active and not yet done before the climber goes up.
            if (!sl.Breaker.Active.Value || sl.Breaker.Done) { Fail("breaker isn't live early"); yield break; }
            Me.Motor.Teleport(sl.ClimbTop.position + Vector3.up * 0.15f, sl.ClimbTop.eulerAngles.y);
            yield return new WaitForSecondsRealtime(0.6f);
            int before = Stat(StatKind.Shocked);
            float y0 = Me.transform.position.y;
            // Screenshot from an angle: a shot looking up from the ground can't show
            // where someone's feet are, and "above the lamp" is the whole point.
            var lh = sl.LampHead.position;
            // Adds a temporary camera at depth 50 to shoot from an angle. From here on, every exit
            // destroys it, which is why each Fail below also calls Destroy.
            var cam = new GameObject("HazardCam").AddComponent<Camera>();
            cam.depth = 50;
            cam.fieldOfView = 45;
            cam.gameObject.AddComponent<UnityEngine.Rendering.Universal.UniversalAdditionalCameraData>().renderPostProcessing = true;
            // Places the camera 5 m out from the lamp head toward the breaker on the ground plane,
            // 4 m to the pole's right and 2.5 m down, aimed 1.8 m below the lamp.
            cam.transform.position = lh + Flat(sl.Breaker.transform.position - lh).normalized * 5f
                + sl.transform.right * 4f + Vector3.down * 2.5f;
            cam.transform.LookAt(lh + Vector3.down * 1.8f);
            yield return new WaitForSecondsRealtime(0.25f);
            // Flips the breaker with Hands directly on the server, without the tool RPC.
            sl.Breaker.ServerApplyUse(ToolType.Hands, null, null, 5);
            // Waits one frame so the zap shows in the screenshot.
            yield return null;
            Capture($"j{id:00}_hazard_zap_ladder");
            yield return new WaitForSecondsRealtime(1.5f);
            Capture($"j{id:00}_hazard_zap_ladder_after");
            Log($"hazard breaker+ladder: shocked {before}->{Stat(StatKind.Shocked)}, ko={Me.KnockedOut}, fell {y0 - Me.transform.position.y:0.0} m, live={sl.Live.Value}, breaker {sl.Breaker.Progress.Value:0.00}");
            // Needs exactly one new shock and a knocked-out climber, then a tripped breaker, then
            // a fall of at least 1.5 m.
            if (Stat(StatKind.Shocked) != before + 1 || !Me.KnockedOut) { Fail("flipping the breaker didn't zap the worker up the ladder"); Destroy(cam.gameObject); yield break; }
            if (sl.Live.Value || sl.Breaker.Done) { Fail("the breaker didn't trip after the zap"); Destroy(cam.gameObject); yield break; }
            if (y0 - Me.transform.position.y < 1.5f) { Fail("zapped worker stayed up the ladder"); Destroy(cam.gameObject); yield break; }
            // Wake the worker and work the breaker both ways from the ground: flipping
            // it on recovers a trip.
            Me.ServerWake(null, 0);
            yield return new WaitForSecondsRealtime(1.2f);
            // Stands on the ground 3 m to the pole's right, so nobody is at the lamp.
            Me.Motor.Teleport(sl.transform.position + sl.transform.right * 3f + Vector3.up * 0.3f, 0);
            yield return new WaitForSecondsRealtime(0.4f);
            // Two uses one frame apart act like a held button. The second must not undo the first,
            // so the lamp has to be live afterwards.
            sl.Breaker.ServerApplyUse(ToolType.Hands, null, null, 5);
            yield return null;
            sl.Breaker.ServerApplyUse(ToolType.Hands, null, null, 5);
            if (!sl.Live.Value) { Fail("a held breaker button flipped it straight back off"); Destroy(cam.gameObject); yield break; }
            // With nobody up at the lamp, flipping it on leaves the lamp live and
            // zaps nobody.
            yield return new WaitForSecondsRealtime(0.3f);
            if (!sl.Live.Value || Me.KnockedOut) { Fail("breaker flipped early with nobody up didn't leave the lamp live"); Destroy(cam.gameObject); yield break; }
            yield return new WaitForSecondsRealtime(0.5f);
            Log($"hazard breaker: live, verb '{sl.Breaker.Verb}', active {sl.Breaker.Active.Value}, done {sl.Breaker.Done}");
            // A live breaker must still be active, not done, and offer "Switch off".
            if (sl.Breaker.Done || !sl.Breaker.Active.Value || sl.Breaker.Verb != "Switch off")
            { Fail("a live breaker can't be switched back off"); Destroy(cam.gameObject); yield break; }
            // Switching it off must kill the lamp without marking it done, and the next use must
            // turn it back on.
            sl.Breaker.ServerApplyUse(ToolType.Hands, null, null, 5);
            yield return new WaitForSecondsRealtime(0.5f);
            if (sl.Live.Value || sl.Breaker.Done) { Fail("switching the live breaker off didn't kill the lamp"); Destroy(cam.gameObject); yield break; }
            sl.Breaker.ServerApplyUse(ToolType.Hands, null, null, 5);
            yield return new WaitForSecondsRealtime(0.3f);
            if (!sl.Live.Value) { Fail("breaker didn't flip back on"); Destroy(cam.gameObject); yield break; }
            yield return new WaitForSecondsRealtime(1.4f);
            Capture($"j{id:00}_hazard_live_lamp");

            // Working the old lamp while it's live zaps and trips the breaker without
            // moving the lamp, and its block clears afterwards.
            Me.Motor.Teleport(sl.ClimbTop.position + Vector3.up * 0.15f, sl.ClimbTop.eulerAngles.y);
            yield return new WaitForSecondsRealtime(0.5f);
            // The old lamp's index among the streetlight's ToolTargets, for UseToolRpc.
            int idx = System.Array.IndexOf(sl.NetworkObject.GetComponentsInChildren<ToolTarget>(true), sl.OldLamp);
            before = Stat(StatKind.Shocked);
            // Up to four uses, stopping as soon as the worker is knocked out.
            for (float t = 0; t < 0.4f && !Me.KnockedOut; t += 0.1f)
            {
                Me.UseToolRpc(sl.NetworkObject, idx, 0.1f);
                yield return new WaitForSecondsRealtime(0.1f);
            }
            Log($"hazard live lamp: shocked {before}->{Stat(StatKind.Shocked)}, ko={Me.KnockedOut}, live={sl.Live.Value}, old lamp {sl.OldLamp.Progress.Value:0.00}");
            // The camera is removed here, since every check after this point can return.
            Destroy(cam.gameObject);
            if (Stat(StatKind.Shocked) != before + 1 || !Me.KnockedOut) { Fail("touching the live lamp didn't zap"); yield break; }
            // The trip must cut power, and the old lamp must show no progress.
            if (sl.Live.Value || sl.OldLamp.Progress.Value > 0) { Fail("live lamp: breaker didn't trip or the lamp came out anyway"); yield break; }
            yield return new WaitForSecondsRealtime(2f);
            Log($"hazard live lamp after: block '{sl.OldLamp.BlockText.Value}'");
            // Two seconds later the old lamp must no longer be blocked.
            if (sl.OldLamp.Blocked) { Fail($"old lamp still says '{sl.OldLamp.BlockText.Value}' after the trip"); yield break; }
            Me.ServerWake(null, 0);
            yield return new WaitForSecondsRealtime(1f);
        }

        /// <summary>
        /// Drives off with the couch loose in the bed and expects it to be counted as lost. Then it
        /// checks that lifting the couch inside the bed does not set Loose.
        /// </summary>
        private IEnumerator LooseCouchCheck(CouchJob cj, int id)
        {
            // Drive off with the couch loose in the bed: it falls out (Stats.LoadsLost)
            // and the card says so.
            couchChecked = true;
            var truck = WorkTruck.Instance;
            var couch = Tagged(cj.CouchTag).FirstOrDefault();
            // The couch has to start inside the bed zone, or losing it would mean nothing.
            if (!couch || !IncidentBase.Inside(truck.BedZone, couch.transform.position, 0.3f))
            { Fail("couch not loaded before the strap"); yield break; }
            int before = Stat(StatKind.LoadsLost);
            Me.Motor.Teleport(truck.ExitPoint.position, truck.transform.eulerAngles.y);
            yield return new WaitForSecondsRealtime(0.4f);
            Me.EnterTruckRpc();
            yield return Until(() => Me.Driving.Value, 5, "enter truck");
            if (failed) yield break;
            // Three seconds of full throttle. The first rise in LoadsLost triggers a single
            // screenshot 0.35 s later.
            PlayerInputReader.MoveOverride = new Vector2(0, +1);
            bool shot = false;
            for (float t = 0; t < 3; t += Time.unscaledDeltaTime)
            {
                if (!shot && Stat(StatKind.LoadsLost) > before)
                {
                    shot = true;
                    yield return new WaitForSecondsRealtime(0.35f);
                    Capture($"j{id:00}_hazard_couch_out");
                }
                yield return null;
            }
            // Releases the throttle, then waits 1.5 s for the couch to come to rest before testing
            // whether it is still in the bed.
            PlayerInputReader.MoveOverride = null;
            yield return new WaitForSecondsRealtime(1.5f);
            bool inBed = IncidentBase.Inside(truck.BedZone, couch.transform.position, 0.3f);
            Log($"hazard loose couch: lost {before}->{Stat(StatKind.LoadsLost)}, couch in bed {inBed}, couch {Vector3.Distance(couch.transform.position, truck.transform.position):0.0} m from the truck");
            Me.ExitTruckRpc();
            yield return Until(() => !Me.Driving.Value, 5, "exit truck");
            if (failed) yield break;
            // Needs exactly one lost load and the couch out of the bed.
            if (Stat(StatKind.LoadsLost) != before + 1 || inBed) { Fail("driving off with the couch unstrapped didn't lose it"); yield break; }
            var brief = cj.CurrentObjective;
            Log($"hazard loose couch: card says '{brief}'");
            // The job's Loose flag must be set, and its objective text must mention "fell out".
            if (!cj.Loose.Value || !brief.Contains("fell out")) { Fail("the card still says strap it with the couch out of the bed"); yield break; }
            // Park, put the couch back in the bed and lift it there: that mustn't
            // count as falling out.
            ParkTruckNear(cj);
            yield return new WaitForSecondsRealtime(1f);
            // Puts the couch back at the centre of the bed after parking near the job.
            couch.ServerRespawn(truck.BedPoint(0, 0, 0.9f), truck.transform.rotation, true);
            yield return new WaitForSecondsRealtime(1.5f);
            // Stand in the bed behind the couch and grab it.
            Me.Motor.Teleport(truck.BedPoint(0, -0.9f, 0.2f), truck.transform.eulerAngles.y);
            yield return new WaitForSecondsRealtime(0.4f);
            // Retries the grab every 0.25 s for up to 3 s until the couch is held by this player.
            for (float t = 0; !couch.IsHeldBy(Me.OwnerClientId) && t < 3; t += 0.25f)
            {
                Me.GrabRpc(couch.NetworkObject);
                yield return new WaitForSecondsRealtime(0.25f);
            }
            // Holds the couch for 1.6 s before reading Loose, so a lift wrongly taken as a fall
            // has time to register.
            yield return new WaitForSecondsRealtime(1.6f);
            bool saidOut = cj.Loose.Value;
            Log($"hazard loose couch: lifted in the bed (held {couch.IsHeldBy(Me.OwnerClientId)}): card says fell out {saidOut}");
            Me.DropRpc();
            yield return new WaitForSecondsRealtime(1.5f);
            if (saidOut) { Fail("lifting the couch inside the bed said it fell out"); yield break; }
            // Put it back if the drop left it outside the bed, then step out by the truck.
            if (!IncidentBase.Inside(truck.BedZone, couch.transform.position, 0.3f))
                couch.ServerRespawn(truck.BedPoint(0, 0, 0.9f), truck.transform.rotation, true);
            // Ends standing at the truck's exit point.
            Me.Motor.Teleport(truck.ExitPoint.position, truck.transform.eulerAngles.y);
            yield return new WaitForSecondsRealtime(1f);
        }
    }
}
