/*
 * Scripted trailer shots: each Shot coroutine stages the crew, the truck and the camera, then
 * hands a clip name, a length and an optional crew-action coroutine to Take. Several shots first
 * secure a job (EnsureJob or NextJob) and stop early once `failed` is set. Truck shots wrap truck
 * moves in HostOut and HostIn. During a take, driving works by setting
 * PlayerInputReader.MoveOverride and rewriting the truck body's velocity on each physics step,
 * then clearing the override. Route and lane helpers use physics queries against CS.WorldMask
 * minus the player layer to find a clear run.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;
using UnityEngine.UI;

namespace PelmeTec
{
    public partial class AutoPilot : MonoBehaviour
    {
        /// <summary>
        /// Stages the hydrant clip: c[0] takes the wrench at a fixed offset from the open valve,
        /// the others stand out along the outlet direction, and the camera dollies sideways past a
        /// point 2.5 ahead of the hydrant.
        /// </summary>
        private IEnumerator ShotHydrant()
        {
            yield return EnsureJob(13);
            if (failed) yield break;
            // The cast assumes EnsureJob(13) left a HydrantJob in SM.Active; any other job type
            // throws InvalidCastException here.
            var hj = (HydrantJob)SM.Active;
            var c = Crew;
            Vector3 h = hj.transform.position;
            Vector3 open = hj.OpenValve.transform.position;
            Tp(c[0], open + new Vector3(1.5f, 0.2f, -1.6f), open);
            yield return Settle(0.4f);
            yield return Give(c[0], ToolOf(ToolType.Wrench).GetComponent<Grabbable>());
            Tp(c[0], open + new Vector3(1.5f, 0.2f, -1.6f), open);
            Vector3 jet = Flat(hj.Outlet.forward).normalized;
            // jside is Vector3.Cross(up, jet), a horizontal direction at right angles to jet, used
            // to spread the crew sideways.
            Vector3 jside = Vector3.Cross(Vector3.up, jet);
            // Crew i stands 2.5 + 0.9·i along jet and (i − 2)·1.3 across it; with four players,
            // i=1 is 3.4 along and 1.3 to one side, i=2 is 4.3 along on the line, and i=3 is 5.2
            // along and 1.3 to the other side.
            for (int i = 1; i < c.Count; i++)
                Tp(c[i], h + jet * (2.5f + i * 0.9f) + jside * ((i - 2) * 1.3f) + Vector3.up * 0.2f, h);
            yield return Settle(0.8f);
            var kick = h + jet * 2.5f + Vector3.up * 1.2f;
            CamDolly(kick + jside * 9f - jet * 2f + Vector3.up * 0.4f,
                     kick + jside * 8f - jet * 1f + Vector3.up * 0.6f,
                     kick, kick + jet * 0.5f, 6f, 46f);
            // idx comes from TargetIndex for the valve on the job's NetworkObject and is sent with
            // NetworkObjectId in the "tool" command.
            int idx = TargetIndex(hj.NetworkObject, hj.OpenValve);
            yield return Take("hydrant_kick", 6f, HydrantCrew(c, hj.NetworkObjectId, idx));
        }

        private IEnumerator HydrantCrew(List<NetworkPlayer> c, ulong id, int idx)
        {
            yield return new WaitForSeconds(0.5f);
            // Half a second into the take c[0] sends the tool command. The emotes come 2.5 s
            // later: crew 1 gets emote 6 and every other crew member gets 7.
            Cmd(c[0], $"tool {id} {idx} 3.5");
            yield return new WaitForSeconds(2.5f);
            for (int i = 1; i < c.Count; i++) Emote(c[i], i == 1 ? 6 : 7);
        }

        /// <summary>
        /// Stages the sinkhole clip: one player at the hole's +x edge and others around it, gravel
        /// bags handed out, then a dolly from about 7 in front with its aim sinking from 0.2 above
        /// to 0.2 below the hole's origin.
        /// </summary>
        private IEnumerator ShotSinkhole()
        {
            yield return EnsureJob(20);
            if (failed) yield break;
            var c = Crew;
            Vector3 hole = SM.Active.transform.position;
            var bags = Tagged("gravel").ToList();
            Vector3 edge = hole + new Vector3(2.6f, 0.2f, -0.4f);
            // 1 % c.Count picks c[1] when there are two or more players and falls back to c[0]
            // when alone. In that case the later calls move c[0] again, and it ends at the edge
            // mark after the hand-over.
            Tp(c[1 % c.Count], edge + new Vector3(0.6f, 0, 0), edge + new Vector3(6f, 0, 0));
            if (c.Count > 2) Tp(c[2], hole + new Vector3(6.5f, 0.2f, 2.5f), hole);
            Tp(c[0], hole + new Vector3(-4.5f, 0.2f, 2.5f), hole);
            if (c.Count > 3) Tp(c[3], hole + new Vector3(-4.2f, 0.2f, 1.8f), hole);
            yield return Settle(0.5f);
            // Gravel bags go to the edge player and, if there is a second bag, to c[2]. With too
            // few bags or players the Give is skipped.
            if (bags.Count > 0) yield return Give(c[1 % c.Count], bags[0]);
            if (c.Count > 2 && bags.Count > 1) yield return Give(c[2], bags[1]);
            Tp(c[1 % c.Count], edge + new Vector3(0.6f, 0, 0), edge + new Vector3(6f, 0, 0));
            yield return Settle(0.6f);
            CamDolly(hole + new Vector3(1f, 1.1f, -7.5f), hole + new Vector3(0.2f, 0.9f, -6.5f),
                     hole + new Vector3(0.5f, 0.2f, 0), hole + new Vector3(0.2f, -0.2f, 0),
                     5.5f, 44f);
            yield return Take("sinkhole", 5.5f, SinkholeCrew(c, hole));
        }

        private IEnumerator SinkholeCrew(List<NetworkPlayer> c, Vector3 hole)
        {
            yield return new WaitForSeconds(0.6f);
            // Vector3.left points from the edge mark back toward the hole, because the mark sits
            // on the hole's +x side.
            Walk(c[1 % c.Count], Vector3.left, 2.5f, false);
            yield return new WaitForSeconds(1.6f);
            // c[2]'s aim is the direction to the hole plus 0.6 up, so the toss arcs. It is
            // computed when the command is sent, from where c[2] stands at that moment.
            if (c.Count > 2) Cmd(c[2], "throw " + V((hole - c[2].transform.position).normalized + Vector3.up * 0.6f));
            yield return new WaitForSeconds(1f);
            Emote(c[0], 5);
            if (c.Count > 3) Emote(c[3], 6);
        }

        private IEnumerator ShotDumpster()
        {
            yield return EnsureJob(8);
            if (failed) yield break;
            var dj = (DumpsterJob)SM.Active;
            var c = Crew;
            // Needs at least two players because DumpsterCrew has c[0] grab c[1]. The check runs
            // after EnsureJob, so a job may already be set up when the shot gives up.
            if (c.Count < 2) yield break;
            Vector3 d = dj.transform.position;
            Vector3 fwd = Flat(dj.transform.forward).normalized;
            // wall is 3.2 behind the dumpster, against its forward direction. c[1] stands 1 ahead
            // of c[0], between c[0] and the dumpster. c[2] and c[3] stand 3 and 2.5 to opposite
            // sides.
            Vector3 wall = d - fwd * 3.2f + Vector3.up * 0.2f;
            Tp(c[0], wall, d);
            Tp(c[1], wall + fwd * 1f, d);
            if (c.Count > 2) Tp(c[2], wall + Vector3.Cross(Vector3.up, fwd) * 3f, d);
            if (c.Count > 3)
            {
                Tp(c[3], wall - Vector3.Cross(Vector3.up, fwd) * 2.5f, d);
                // Only c[3] gets a rubbish bag, the first one tagged "rubbish"; if there is none,
                // the Give is skipped.
                Grabbable bag = Tagged("rubbish").FirstOrDefault();
                yield return Settle(0.3f);
                if (bag) yield return Give(c[3], bag);
            }
            yield return Settle(0.8f);
            // OpenSide picks the sideways direction for the camera from a point 2 behind the
            // dumpster. The camera then sits 10 behind and 3.5 toward that side, looking just
            // behind the dumpster at 1.8 height.
            Vector3 sd = OpenSide(d - fwd * 2f, Vector3.Cross(Vector3.up, fwd));
            CamAt(d - fwd * 10f + sd * 3.5f + Vector3.up * 2.6f,
                  d - fwd * 1f + Vector3.up * 1.8f, 42f, true);
            yield return Take("dumpster_toss", 5.5f, DumpsterCrew(c, fwd));
        }

        private IEnumerator DumpsterCrew(List<NetworkPlayer> c, Vector3 fwd)
        {
            yield return new WaitForSeconds(0.4f);
            // c[0] grabs c[1] by network id and holds for 1.6 s. It then throws along the
            // dumpster's forward with 0.7 up added before normalising, about 35° above horizontal.
            Cmd(c[0], "grabp " + c[1].NetworkObjectId);
            yield return new WaitForSeconds(1.6f);
            Cmd(c[0], "throw " + V((fwd + Vector3.up * 0.7f).normalized));
            yield return new WaitForSeconds(0.6f);
            // c[3] throws its bag 0.6 s later on a slightly steeper aim, 0.8 up instead of 0.7.
            if (c.Count > 3) Cmd(c[3], "throw " + V((fwd + Vector3.up * 0.8f).normalized));
            if (c.Count > 2) Emote(c[2], 5);
        }

        private IEnumerator ShotMayhem()
        {
            yield return HostOut();
            // No clip is taken when FindPloughRun finds fewer than four things in a line.
            if (FindPloughRun(out var from, out var dir, out int best))
            {
                Log($"trailer plough run from {from.ToString("F1")} along {dir.ToString("F1")}: {best} things");
                yield return PloughTake("mayhem_plough", from, dir, 13f, 5.5f);
            }
        }

        private bool FindPloughRun(out Vector3 from, out Vector3 dir, out int best)
        {
            // Candidate points are the bases of standing poles other than fences and trees, plus
            // the positions of spawned props. Unity's bool check on p drops destroyed objects.
            var pts = StreetPole.All.Where(p => p && !p.Fallen && p.Kind != DamageKind.Fence
                                               && p.Kind != DamageKind.Tree)
                .Select(p => p.Base)
              .Concat(StreetProp.All.Where(p => p && p.IsSpawned).Select(p => p.transform.position))
                .ToList();
            from = dir = Vector3.zero; best = 0;
            // Every point is tried as the start of a run in each of the four axis directions, so
            // the work grows with the square of the point count.
            foreach (var p in pts)
                foreach (var d in new[] { Vector3.right, Vector3.left, Vector3.forward, Vector3.back })
                {
                    var across = Vector3.Cross(Vector3.up, d);
                    // n counts the points from 0 to 45 ahead of p and within 0.9 of the line, p
                    // itself included. Five poles 10 apart along +x give n = 5 from the first pole
                    // heading right.
                    int n = pts.Count(q =>
                    {
                        var r = q - p;
                        float along = Vector3.Dot(r, d);
                        return along >= 0f && along <= 45f
                            && Mathf.Abs(Vector3.Dot(r, across)) < 0.9f;
                    });
                    // Only a strictly higher count replaces best, so on a tie the first point and
                    // direction visited win. A candidate whose approach fails DrivableRun is
                    // skipped and best keeps its value.
                    if (n > best)
                    {
                        // The truck starts 15 before the first point, at ground height. The 60
                        // that DrivableRun checks covers that lead-in plus the 45 counted.
                        var start = p - d * 15f; start.y = 0f;
                        if (!DrivableRun(start, d, 60f)) continue;
                        best = n; from = start; dir = d;
                    }
                }
            // Four or more points are required; otherwise from and dir stay zero.
            return best >= 4;
        }

        private bool DrivableRun(Vector3 start, Vector3 d, float dist)
        {
            // With start at y = 0 the ray covers heights 3 down to −1. No hit, or a hit above 0.6,
            // rejects the run.
            var ground = Physics.Raycast(start + Vector3.up * 3f, Vector3.down, out var down, 4f,
                CS.WorldMask, QueryTriggerInteraction.Ignore);
            if (!ground || down.point.y > 0.6f) return false;
            // The box is 2.4 wide, 1.8 tall and 1 long, centred 1.6 up and swept along d, with
            // players masked out. The run passes only if every hit is the truck or has a
            // StreetPole, StreetProp, Civilian, Grabbable or TrafficCar in its parents; no hits at
            // all also passes.
            var hits = Physics.BoxCastAll(start + Vector3.up * 1.6f, new Vector3(1.2f, 0.9f, 0.5f), d,
                Quaternion.LookRotation(d), dist, CS.WorldMask & ~(1 << CS.LayerPlayer), QueryTriggerInteraction.Ignore);
            return hits.All(h => h.collider.transform.IsChildOf(Truck.transform)
                                 || h.collider.GetComponentInParent<StreetPole>()
                                 || h.collider.GetComponentInParent<StreetProp>()
                                 || h.collider.GetComponentInParent<Civilian>()
                                 || h.collider.GetComponentInParent<Grabbable>()
                                 || h.collider.GetComponentInParent<TrafficCar>());
        }

        private IEnumerator PloughTake(string name, Vector3 from, Vector3 dir, float speed, float seconds)
        {
            yield return HostOut();
            // The truck is set 0.4 above the run start and turned to face dir, between HostOut and
            // HostIn.
            Truck.ServerTeleport(from + Vector3.up * 0.4f, Quaternion.LookRotation(dir));
            yield return Settle(0.5f);
            yield return HostIn();
            if (failed) yield break;
            Vector3 across = Vector3.Cross(Vector3.up, dir);
            Vector3 side = OpenSide(from + dir * 20f, across);
            // The offset is 11 to the open side, 6 ahead and 2.6 up. It is turned into the frame
            // of LookRotation(dir), the same rotation CamFollow is given, so it is relative to the
            // run's heading.
            Vector3 off = Quaternion.Inverse(Quaternion.LookRotation(dir))
                        * (side * 11f + dir * 6f + Vector3.up * 2.6f);
            // The follow lasts seconds + 1 while Plough drives for seconds − 1. With 5.5 s the
            // truck is pushed for 4.5 s after a 0.3 s delay.
            CamFollow(() => Truck.transform.position + Vector3.up * 1.2f, off,
                seconds + 1f, 44f, true, () => Quaternion.LookRotation(dir), 3f, Vector3.zero);
            yield return Take(name, seconds, Plough(dir, speed, seconds - 1f));
            yield return HostOut();
        }

        /// <summary>Hold the accelerator while driving her along the run at a fixed speed, reverse afterwards.</summary>
        private IEnumerator Plough(Vector3 dir, float speed, float seconds)
        {
            yield return new WaitForSeconds(0.3f);
            PlayerInputReader.MoveOverride = new Vector2(0f, 1f);
            // t grows by fixedDeltaTime once per physics step, so the loop length tracks simulated
            // time rather than frames.
            for (float t = 0f; t < seconds; t += Time.fixedDeltaTime)
            {
                // Horizontal velocity is set to dir·speed on every step while vertical velocity is
                // kept, so gravity still acts but nothing it hits slows the run.
                Truck.Body.linearVelocity = dir * speed + Vector3.up * Truck.Body.linearVelocity.y;
                yield return new WaitForFixedUpdate();
            }
            // Reverse input for 0.8 s, then null hands input back to the player.
            PlayerInputReader.MoveOverride = new Vector2(0f, -1f);
            yield return new WaitForSeconds(0.8f);
            PlayerInputReader.MoveOverride = null;
        }

        private Vector3 FindLane(Vector3 target)
        {
            // hull holds half extents, so the box is 2.8 wide, 2.2 tall and 7.2 long, turned to
            // each candidate heading.
            var hull = new Vector3(1.4f, 1.1f, 3.6f);
            int mask = CS.WorldMask & ~(1 << CS.LayerPlayer);
            // Twelve headings 30° apart are tried, starting at Vector3.right; the first lane that
            // passes both checks is returned.
            for (int deg = 0; deg < 360; deg += 30)
            {
                var d = Quaternion.Euler(0f, deg, 0f) * Vector3.right;
                // The lane centre is 16 back from the target, the same distance RamTake and ShotKo
                // use for the truck. The 20 sweep from there ends 4 past the target.
                Vector3 lane = target - d * 16f + Vector3.up * 1.3f;
                var rot = Quaternion.LookRotation(d);
                // The truck's parked volume must hold nothing BlocksLane accepts, and so must a
                // box 0.9 times the size swept 20 ahead.
                if (Physics.OverlapBox(lane, hull, rot, mask, QueryTriggerInteraction.Ignore).Any(BlocksLane))
                    continue;
                if (Physics.BoxCastAll(lane, hull * 0.9f, d, rot, 20f, mask,
                        QueryTriggerInteraction.Ignore).Any(h => BlocksLane(h.collider)))
                    continue;
                return d;
            }
            // If all twelve headings fail, east is returned anyway after the log line.
            Log("trailer: no clear lane, going east");
            return Vector3.right;
        }

        /// <summary>One aimed ram: place the truck a lane back from the target aimed at it, set up the camera, drive (holding the accelerator), reset.</summary>
        private IEnumerator RamTake(string name, Vector3 target, Vector3 dir, float speed, float camUp = 2f)
        {
            yield return HostOut();
            Truck.ServerTeleport(target - dir * 16f + Vector3.up * 0.4f, Quaternion.LookRotation(dir));
            yield return Settle(0.5f);
            yield return HostIn();
            if (failed) yield break;
            Vector3 side = Vector3.Cross(Vector3.up, dir);
            // Cross(up, dir) is to the right of dir, so the camera starts 10 to the right and 3
            // past the target. It dollies 2.5 along dir while its aim moves from 4 before the
            // target to 4 past it.
            Vector3 cam = target + side * 10f + dir * 3f + Vector3.up * camUp;
            CamDolly(cam, cam + dir * 2.5f, target - dir * 4f + Vector3.up * 1.2f,
                     target + dir * 4f + Vector3.up * 1.5f, 4f, 44f);
            yield return Take(name, 4f, RamDrive(dir, speed));
            yield return HostOut();
        }

        private IEnumerator RamDrive(Vector3 dir, float speed)
        {
            yield return new WaitForSeconds(0.3f);
            PlayerInputReader.MoveOverride = new Vector2(0f, 1f);
            // Velocity is forced only in the first 1.6 s of the 2.2 s window, along the truck's
            // own forward, so the push follows its heading after impact.
            for (float t = 0f; t < 2.2f; t += Time.fixedDeltaTime)
            {
                if (t < 1.6f) // stop and let the hit hold rather than pounding it for the whole drive
                    Truck.Body.linearVelocity = Truck.transform.forward * speed + Vector3.up * Truck.Body.linearVelocity.y;
                yield return new WaitForFixedUpdate();
            }
            PlayerInputReader.MoveOverride = new Vector2(0f, -1f);
            yield return new WaitForSeconds(0.8f);
            PlayerInputReader.MoveOverride = null;
        }

        private IEnumerator ShotKo()
        {
            var c = Crew;
            // Needs three players: c[1] is hit and c[2] revives them, while c[3] only watches.
            if (c.Count < 3) yield break;
            yield return HostOut();
            Vector3 v = new Vector3(-140f, 0.2f, -4.5f);
            // v is a fixed world point. The truck is parked 16 back along the lane FindLane
            // returns, the same spot that lane check cleared.
            Vector3 lane = FindLane(v);
            Vector3 across = Vector3.Cross(Vector3.up, lane);
            // c[1] faces back down the lane toward the parked truck, and c[2] stands 5 across and
            // 3 past the point.
            Tp(c[1], v, v - lane * 5f);
            Tp(c[2], v + across * 5f + lane * 3f, v);
            if (c.Count > 3) Tp(c[3], v + across * 5.5f - lane * 1.5f, v);
            ParkTruck(v - lane * 16f, Quaternion.LookRotation(lane).eulerAngles.y);
            yield return Settle(0.8f);
            yield return HostIn();
            if (failed) yield break;
            Vector3 cam = v + OpenSide(v, across) * 9f + lane * 1.5f + Vector3.up * 1.2f;
            CamDolly(cam, cam + lane * 2f, v - lane * 3f + Vector3.up, v + lane * 3f + Vector3.up * 1.5f,
                     4.5f, 42f);
            yield return Take("ko_hit", 4.5f, RamDrive(lane, 11f));
            yield return HostOut();
            // Waits up to 4 s for c[1] to be grounded or no longer knocked out. If the hit left no
            // knockout, one is applied for 8 s so the slap has a body to revive.
            yield return Until(() => c[1].Motor.Grounded || !c[1].KnockedOut, 4f, "ko lands");
            yield return Settle(0.6f);
            if (!c[1].KnockedOut) c[1].ServerKnockOut(KoCause.Test, 8f);
            Ragdoll r = RagdollOf(c[1]);
            // The ragdoll's hips are used when there is one, since a knocked-out body may lie away
            // from the player transform.
            Vector3 body = r is not null ? r.HipsPosition : c[1].transform.position;
            // c[2] starts 4 beyond the body, on the far side from the truck, facing the body.
            Vector3 from = body + Flat(body - Truck.transform.position).normalized * 4f;
            Tp(c[2], from + Vector3.up * 0.2f, body);
            yield return Settle(0.4f);
            Vector3 push = Flat(body - from).normalized;
            Vector3 side = Vector3.Cross(Vector3.up, push);
            CamDolly(body + side * 4.2f + Vector3.up * 1.2f, body + side * 3.6f + Vector3.up * 1f,
                     body + Vector3.up * 0.4f, body + Vector3.up * 0.6f, 5f, 42f);
            yield return Take("ko_slap", 5f, Slap(c[2], c[1], body));
        }

        /// <summary>Walk out beside her, revive her, then emote.</summary>
        private IEnumerator Slap(NetworkPlayer who, NetworkPlayer target, Vector3 body)
        {
            yield return new WaitForSeconds(1.4f);
            // Go stops 1.2 short of the body on the walker's side, and the revive command names
            // the target by network id.
            Go(who, body + Flat(who.transform.position - body).normalized * 1.2f, false);
            yield return new WaitForSeconds(1.4f);
            Cmd(who, "revive " + target.NetworkObjectId);
            yield return new WaitForSeconds(1.2f);
            Emote(who, 7);
        }

        private IEnumerator ShotBurp()
        {
            var c = Crew;
            if (c.Count < 2) yield break;
            Vector3 a = new Vector3(-130f, 0.2f, -33f);
            Tp(c[1], a, a + Vector3.back * 5f);
            // c[1] faces −z. Everyone else stands 1.6 from a at 140 + 40·i degrees: c[0] at 140°,
            // c[2] at 220°, c[3] at 260°, leaving c[1]'s 180° slot empty.
            for (int i = 0; i < c.Count; i++) if (i != 1) Tp(c[i], a + Quaternion.Euler(0, 140 + i * 40, 0) * Vector3.forward * 1.6f, a);
            yield return Settle(0.8f);
            // The burp snack is given before the take and reset to SnackEffect.None after it. The
            // take has no crew coroutine.
            c[1].ServerGiveSnack(SnackEffect.Burps);
            CamDolly(a + new Vector3(1.5f, 2.2f, -8f), a + new Vector3(0.8f, 2f, -7f), a + Vector3.up * 0.8f, a + Vector3.up * 0.7f, 6f, 42f);
            yield return Take("burp", 6f, null);
            c[1].ServerGiveSnack(SnackEffect.None);
        }

        private IEnumerator ShotResults()
        {
            yield return HostOut();
            DropAll();
            ParkTruck(truckHome, truckHomeYaw);
            // Incidents are called off now and on each of up to 40 one-second passes, and the
            // truck is parked again whenever the state is ReturnToYard. The loop exits early at
            // ShiftComplete, and Until then waits up to 60 s more.
            if (SM.State.Value == ShiftState.IncidentActive) SM.ServerCallOff(null);
            for (int i = 0; i < 40 && SM.State.Value != ShiftState.ShiftComplete; i++)
            { if (SM.State.Value == ShiftState.IncidentActive) SM.ServerCallOff(null);
              if (SM.State.Value == ShiftState.ReturnToYard) ParkTruck(truckHome, truckHomeYaw);
              yield return Settle(1f); }
            yield return Until(() => SM.State.Value == ShiftState.ShiftComplete, 60f, "shift complete");
            var c = Crew;
            // Crew line up 5 to the side of the yard spot, 1.5 apart from −3 in z: −3, −1.5, 0 and
            // 1.5 for four players.
            for (int i = 0; i < c.Count; i++) Tp(c[i], truckHome + new Vector3(5f, 0.2f, -3f + i * 1.5f), truckHome);
            Directed(false);
            // "HUD" stays in hudKeep only for this take and is removed afterwards.
            hudKeep.Add("HUD");
            PlayerCameraRig.Current.Frame(truckHome, 18f, 9f);
            yield return Settle(0.3f);
            yield return Take("results", 9f, null);
            hudKeep.Remove("HUD");
        }

        /// <summary>
        /// The logo card at three sizes, each captured once on a black field
        /// and once on a white one.
        /// </summary>
        private IEnumerator ShotLogo()
        {
            yield return LogoPair("logo", 1.6f, true);
            yield return LogoPair("logo_big", 3f, true);
            yield return LogoPair("logo_bare", 3.3f, false);
        }

        private IEnumerator LogoPair(string file, float scale, bool tagline)
        {
            // Each pair builds its own canvas and destroys it at the end, so the three calls in
            // ShotLogo never stack cards.
            var canvas = UI.Canvas("TrailerCard", 60);
            var bg = UI.Img(canvas.transform, null, Color.black, "Bg");
            // Anchors from 0 to 1 with a zero sizeDelta stretch the background over the whole
            // canvas.
            bg.rectTransform.anchorMin = Vector2.zero;
            bg.rectTransform.anchorMax = Vector2.one;
            bg.rectTransform.sizeDelta = Vector2.zero;
            var rt = Logo.Build(canvas.transform, scale, tagline);
            rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 0.5f);
            rt.pivot = new Vector2(0.5f, 0.5f);
            rt.anchoredPosition = Vector2.zero;
            yield return Settle(1f);
            // CaptureScreenshot writes the image at the end of the frame, so the settles around
            // each capture keep one background colour per file.
            ScreenCapture.CaptureScreenshot(Path.Combine(capDir, file + "_black.png"));
            yield return Settle(0.6f);
            bg.color = Color.white;
            yield return Settle(0.6f);
            ScreenCapture.CaptureScreenshot(Path.Combine(capDir, file + "_white.png"));
            yield return Settle(0.6f);
            UnityEngine.Object.Destroy(canvas.gameObject);
        }

        /// <summary>
        /// The whole grid from above, the camera sweeping part of the way
        /// around it.
        /// </summary>
        private IEnumerator ShotAerial()
        {
            Vector3 core = new Vector3(-30f, 0f, 30f);
            CamPath(u =>
            {
                // The angle runs from 200° to 245° over the clip, a 45° arc of radius 70 at height
                // 38. At u = 0 the camera is about (−24, 38, −66) from core.
                float a = Mathf.Lerp(200f, 245f, u) * Mathf.Deg2Rad;
                var pos = core + new Vector3(Mathf.Sin(a), 0f, Mathf.Cos(a)) * 70f + Vector3.up * 38f;
                return (pos, core + Vector3.up * 2f);
            }, 9f, 45f, false);
            yield return Take("aerial", 9f, null);
        }

        private IEnumerator ShotRideProbe()
        {
            if (SM.State.Value == ShiftState.Lobby)
            {
                yield return NextJob();
                if (failed) yield break;
            }
            var c = Crew;
            Vector3 start = new Vector3(21.5f, 0f, -52f);
            // Two passes, full throttle then half. Take names use the float's default text, such
            // as rideprobe_1 and rideprobe_0.5.
            foreach (float throttle in new[] { 1f, 0.5f })
            {
                yield return HostOut();
                ParkTruck(start, 0f);
                yield return Settle(0.6f);
                // Passengers c[1..] take the three bed points in turn by (i − 1) % 3, so a fifth
                // player would share c[1]'s point. c[0] gets no seat.
                var seats = new[] { new[] { -0.6f, -0.5f }, new[] { 0.6f, -0.1f }, new[] { -0.2f, 0.55f } };
                for (int i = 1; i < c.Count; i++)
                    Tp(c[i], Truck.BedPoint(seats[(i - 1) % 3][0], seats[(i - 1) % 3][1], 0.3f),
                       Truck.transform.position + Truck.transform.forward * 20f);
                yield return HostIn();
                if (failed) yield break;
                yield return Settle(1f);
                CamFollow(() => Truck.transform.position + Vector3.up * 1.2f,
                    new Vector3(7f, 3.5f, -2f), 7f, 45f, true,
                    () => Truck.transform.rotation, 8f, Vector3.zero);
                // Each passenger runs "rideprobe 6" while RideLog logs for the host over the same
                // 6 s as the take.
                for (int i = 1; i < c.Count; i++) Cmd(c[i], "rideprobe 6");
                StartCoroutine(RideLog(6f, "host"));
                // Throttle is held only through the take and is not backed by forced velocity as
                // in Plough.
                PlayerInputReader.MoveOverride = new Vector2(0f, throttle);
                yield return Take("rideprobe_" + throttle, 6f, null);
                PlayerInputReader.MoveOverride = null;
                yield return Settle(1f);
            }
            yield return HostOut();
        }

        /// <summary>Runs alongside both passes: where every body sits on the truck 0.25 s apart, in truck space.</summary>
        private IEnumerator RideLog(float seconds, string who)
        {
            // Samples every 0.25 s while t < seconds, so 6 s gives 24 lines, t = 0.00 to 5.75.
            for (float t = 0f; t < seconds; t += 0.25f)
            {
                // The truck is looked up at every sample, and a sample with no truck writes
                // nothing.
                var tr = WorkTruck.Instance;
                if (tr)
                {
                    // Drivers are left out. "host" logs every other player; any other caller logs
                    // only its own player. Lines are ordered by colour index.
                    var s = NetworkPlayer.ByClient.Values.Where(p => p && !p.Driving.Value && (who == "host" || p.IsOwner))
                        .OrderBy(p => p.ColorIndex.Value).Select(p =>
                        {
                            // Positions are in the truck's local space, so they stay comparable
                            // while it moves; animGr is "-" when there is no animator.
                            Vector3 l = tr.transform.InverseTransformPoint(p.transform.position);
                            var pa = p.GetComponent<PlayerAnimation>()?.Animator;
                            return $"c{p.ColorIndex.Value} local({l.x:0.00},{l.y:0.00},{l.z:0.00}) gr={p.Motor.Grounded} veh={p.Motor.OnVehicle} animGr={(pa ? pa.GetBool("Grounded").ToString() : "-")}";
                        });
                    Log($"ride[{who}] t={t:0.00} truck v={tr.Speed:0.0} {string.Join(" | ", s)}");
                }
                yield return new WaitForSeconds(0.25f);
            }
        }
    }
}
