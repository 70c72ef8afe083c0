/*
 * Walks the automated run through the trash, fallen-tree and water incidents using the same grab,
 * drop, throw and tool-use RPCs a player sends, with the truck and player teleported into place
 * and objects respawned within reach. Screenshots are captured under fixed names at chosen
 * moments. Each solver waits in real time between an RPC and the check that follows, so networked
 * state such as held or Done can update first. After each Until wait the shared failed flag is
 * checked, and the routine stops once a step has failed. SiteShot, GrabTool, BringWasherMotor and
 * StandFor choose camera spots, bring tools within reach and pick standing positions.
 */
using System.Linq;
using Unity.Netcode;
using UnityEngine;

namespace PelmeTec
{
    // Drives the running game through the real player path (NetworkPlayer RPCs), screenshotting as it goes.
    public partial class AutoPilot : MonoBehaviour
    {
        /// <summary>
        /// Empties the hands, checks the bag count, grabs the first light bag it can, throws it at
        /// the skip, then respawns every found bag above the skip. expect only adds an 8 s pause
        /// after the throw when it is above 1.
        /// </summary>
        System.Collections.IEnumerator SolveTrash(int expect)
        {
            var truck = WorkTruck.Instance;
            // The cast throws InvalidCastException if the active incident is not a TrashIncident.
            var trash = (TrashIncident)SM.Active;
            if (Me.Held) { Me.DropRpc(); yield return Until(() => !Me.Held, 3, "empty hands for trash"); if (failed) yield break; }
            truck.ServerTeleport(new Vector3(15.2f, 0.3f, 18), Quaternion.Euler(0, 12, 0));
            Face(new Vector3(16.5f, 0.2f, 12), new Vector3(21, 0, 27), 26f); // truck cab + site
            yield return new WaitForSecondsRealtime(2);
            Capture("trash_site");

            // Loose bags are objective trash that is not yet collected. Held bags are included
            // here and only skipped during grabbing.
            var items = Object.FindObjectsByType<Grabbable>(FindObjectsSortMode.None).Where(g => g.Kind == GrabKind.Trash && g.IsObjective && !g.Collected).ToList();
            Log($"trash spawned: {items.Count} loose + {trash.Progress.Value} already collected, required {trash.Required.Value}");
            // Loose plus already collected must equal the requirement. For example, with Required
            // 6 and Progress 0, exactly six loose bags must be found.
            if (items.Count + trash.Progress.Value != trash.Required.Value) { Fail("trash count mismatch"); yield break; }

            Grabbable first = null;
            // Heavy bags are never tried. Each candidate gets one grab attempt, polled every 0.1 s
            // for up to 2 s (about 20 polls), and the loop stops at the first success.
            foreach (var g in items.Where(i => !i.Heavy))
            {
                var cand = g;
                if (cand.IsHeld) { Log($"trash grab: {cand.name} already held by {cand.HolderClientId.Value}"); continue; }
                // The offset is along world -Z, not relative to the bag's own facing.
                var to = cand.transform.position - Vector3.forward * 1.5f;
                Me.Motor.Teleport(to, 0);
                yield return new WaitForSecondsRealtime(0.3f);
                Me.GrabRpc(cand.NetworkObject);
                for (float w = 0; w < 2 && !cand.IsHeldBy(Me.OwnerClientId); w += 0.1f) yield return new WaitForSecondsRealtime(0.1f);
                if (cand.IsHeldBy(Me.OwnerClientId)) { first = cand; break; }
                Log($"trash grab: {cand.name} at {cand.transform.position} not grabbed; teleported to {to}, now at {Me.transform.position} held={Me.Held?.name} hoisting={Me.Hoisting} carried={Me.IsCarried} driving={Me.Driving.Value}");
            }
            if (!first) { Fail("host could not grab any trash"); yield break; }

            PlayerCameraRig.Current.Frame(Me.transform.position + Vector3.forward * 5 + Vector3.right * 3, 15f, 6f);
            yield return new WaitForSecondsRealtime(1.2f);
            Capture("trash_carry");

            var skipZone = trash.transform.Find("Skip/SkipZone");
            var skipTop = skipZone.position + Vector3.up * 0.5f;

            // set the camera before the throw
            Face(skipZone.position + new Vector3(-6, 0.2f, -1), skipZone.position, 12f, 6f);
            yield return new WaitForSecondsRealtime(0.5f);

            // Aims from a point 1.4 m above the player toward 1.2 m above the skip zone, so the
            // throw rises slightly over the rim. Strength is passed as 1.
            var dir = (skipZone.position + Vector3.up * 1.2f - (Me.transform.position + Vector3.up * 1.4f)).normalized;
            Me.ThrowRpc(dir, 1f);
            yield return Until(() => !first.IsHeld, 5, "throw");
            if (failed) yield break;
            yield return new WaitForSecondsRealtime(1.5f);
            Log($"thrown bag collected={first.Collected} objectsThrown={SM.Stats.Value.ObjectsThrown} longest={SM.Stats.Value.LongestThrow:0.0}");
            if (expect > 1) yield return new WaitForSecondsRealtime(8f);
            if (failed) yield break;

            _ = trash.Progress.Value;
            // Every found bag is dropped into the skip, the thrown one included, at a random point
            // within 0.6 m of a spot 0.5 m above the zone. Destroyed bags test false and are
            // skipped.
            foreach (var g in items)
            {
                var cand = g;
                if (!cand) continue;
                cand.ServerRespawn(skipTop + Random.insideUnitSphere * 0.6f, Random.rotation);
                yield return new WaitForSecondsRealtime(0.35f);
                // dunk footage: the fourth bag lands in camera frame
                if (cand == items[3])
                {
                    // Reached only for items[3], so this shot needs at least four found bags.
                    Face(new Vector3(18, 0.2f, 30), skipZone.position, 18f, 7f);
                    yield return new WaitForSecondsRealtime(0.4f);
                    Capture("trash_dunk");
                }
            }
            yield return new WaitForSecondsRealtime(2);
            // Diagnostic only: after a 2 s settle, each bag still uncollected is logged with its
            // index in the list.
            foreach (var g in items) if (g && !g.Collected) Log($"uncollected #{items.IndexOf(g)} {g.name} at {g.transform.position} held={g.IsHeld} spawned={g.IsSpawned}");
        }

        /// <summary>
        /// Places the chainsaw in front of the player and grabs it, then saws each cut point, waits
        /// for the tree to become logs, drags one log alone and finally lines all logs up beside
        /// the tree.
        /// </summary>
        System.Collections.IEnumerator SolveTree()
        {
            var truck = WorkTruck.Instance;
            var tree = (TreeIncident)SM.Active;
            truck.ServerTeleport(new Vector3(-75.8f, 0.3f, 37.5f), Quaternion.Euler(0, 200, 0));
            // First throws if no chainsaw Tool exists.
            var saw = Object.FindObjectsByType<Tool>(FindObjectsSortMode.None).First(t => t.Type == ToolType.Chainsaw);
            Vector3 treePos = tree.transform.position;
            Face(treePos + new Vector3(3, 0.2f, -6.5f), treePos + new Vector3(-1, 0, 0), pitch: 28f); // truck + tree together
            yield return new WaitForSecondsRealtime(1.5f);
            Capture("tree_site");

            // pick the chainsaw off the ground like a player would
            saw.GetComponent<Grabbable>().ServerRespawn(Me.transform.position + Me.transform.forward * 1.2f + Vector3.up, Quaternion.identity);
            yield return new WaitForSecondsRealtime(0.6f);
            Me.GrabRpc(saw.NetworkObject);
            yield return Until(() => saw.GetComponent<Grabbable>().IsHeld, 5, "grab chainsaw");
            if (failed) yield break;
            yield return new WaitForSecondsRealtime(0.6f);
            yield return InspectGrip("chainsaw_grip");
            if (failed) yield break;

            for (int i = 0; i < tree.CutPoints.Length; i++)
            {
                var cp = tree.CutPoints[i];
                Face(cp.transform.position + new Vector3(0.8f, 0, -2.6f), cp.transform.position, 24f, 7.5f); // saw arcing against the tree
                yield return new WaitForSecondsRealtime(0.4f);
                var no = tree.NetworkObject;
                // UseToolRpc names its target by the incident's network object plus this index
                // into all ToolTarget children, inactive ones included.
                var all = no.GetComponentsInChildren<ToolTarget>(true);
                var idx = System.Array.IndexOf(all, cp);
                float t = 0;
                // Sends 0.1 s of use per 0.1 s wait, for at most about 80 sends (8 s) per cut
                // point.
                while (!cp.Done && t < 8)
                {
                    Me.UseToolRpc(no, idx, 0.1f);
                    t += 0.1f;
                    yield return new WaitForSecondsRealtime(0.1f);
                    // t grows in 0.1 steps, so the 0.05 tolerance matches exactly one step despite
                    // float rounding. Near 0.6 that is the sixth step, which swings the camera
                    // before the capture at the twelfth step, on the first cut point only.
                    if (i == 0 && Mathf.Abs(t - 0.6f) < 0.05f) PlayerCameraRig.Current.FrameYaw(Me.transform.eulerAngles.y - 135f, 14f, 5.5f);
                    if (i == 0 && Mathf.Abs(t - 1.2f) < 0.05f) Capture("tree_cutting");
                }
                if (!cp.Done) { Fail("cut point did not complete"); yield break; }
            }
            yield return Until(() => tree.IsCut.Value, 5, "tree swapped to logs");
            if (failed) yield break;
            yield return new WaitForSecondsRealtime(1.5f);
            Capture("tree_logs");

            // carry a log off alone
            Me.DropRpc();
            // Assumes at least one log exists, because logs[0] is indexed next.
            var logs = Object.FindObjectsByType<Grabbable>(FindObjectsSortMode.None).Where(g => g.Kind == GrabKind.Log).ToList();
            Log($"logs spawned: {logs.Count}");
            var log0 = logs[0];
            Me.Motor.Teleport(log0.transform.position + new Vector3(0, 0.3f, -1.8f), 0);
            yield return new WaitForSecondsRealtime(0.4f);
            Me.GrabRpc(log0.NetworkObject);
            yield return Until(() => log0.IsHeld, 5, "grab log");
            if (failed) yield break;
            PlayerCameraRig.Current.Frame(Me.transform.position + new Vector3(4, 0, 4), 15f, 6.5f);
            yield return new WaitForSecondsRealtime(1.2f);
            Capture("tree_carry_log");
            var dragStart = log0.transform.position;
            // Holds backward input for 1.5 s to measure how far one player can drag a log. It is
            // cleared afterwards, otherwise the override would stay in effect.
            PlayerInputReader.MoveOverride = new Vector2(0, -1);
            yield return new WaitForSecondsRealtime(1.5f);
            PlayerInputReader.MoveOverride = null;
            Log($"solo log drag moved {Vector3.Distance(Flat(dragStart), Flat(log0.transform.position)):0.0} m in 1.5 s (held={log0.IsHeld})");
            Me.DropRpc();
            // Lines the logs along x = tree.x - 8.8, 3 m apart in z, starting 4 m before the tree.
            // Three logs land at z offsets -4, -1 and +2.
            float side = treePos.x - 8.8f;
            for (int i = 0; i < logs.Count; i++)
            {
                logs[i].ServerRespawn(new Vector3(side, 0.8f, treePos.z - 4f + i * 3f), Quaternion.Euler(0, 90, 0));
                yield return new WaitForSecondsRealtime(0.3f);
            }
        }

        /// <summary>
        /// Grabs the wrench, shuts the valve, places the clamp and completes the repair, then swaps
        /// to the broom and sweeps every puddle, failing if any target does not finish in time.
        /// </summary>
        System.Collections.IEnumerator SolveWater()
        {
            var truck = WorkTruck.Instance;
            var water = (WaterIncident)SM.Active;
            truck.ServerTeleport(new Vector3(-28.5f, 0.3f, 6), Quaternion.Euler(0, 200, 0));
            Vector3 geyserPos = water.transform.position;
            Face(geyserPos + new Vector3(5.5f, 0.2f, -6f), geyserPos + Vector3.up * 1.5f, 22f, 10f);
            yield return new WaitForSecondsRealtime(2);
            Capture("water_geyser");

            var wrench = Object.FindObjectsByType<Tool>(FindObjectsSortMode.None).First(t => t.Type == ToolType.Wrench);
            wrench.GetComponent<Grabbable>().ServerRespawn(Me.transform.position + Me.transform.forward + Vector3.up, Quaternion.identity);
            yield return new WaitForSecondsRealtime(0.6f);
            Me.GrabRpc(wrench.NetworkObject);
            yield return Until(() => wrench.GetComponent<Grabbable>().IsHeld, 5, "grab wrench");
            if (failed) yield break;
            yield return new WaitForSecondsRealtime(0.6f);
            yield return InspectGrip("wrench_grip");
            if (failed) yield break;

            // The valve is always worked before the repair.
            foreach (var target in new[] { water.Valve, water.Repair })
            {
                if (target == water.Repair)
                {
                    // the repair clamp is brought over from the truck bed
                    var clamp = Object.FindObjectsByType<Grabbable>(FindObjectsSortMode.None).FirstOrDefault(g => g.Tag == "clamp");
                    Log("repair clamp " + (clamp ? "found in bed at " + clamp.transform.position : "MISSING"));
                    if (clamp) clamp.ServerRespawn(target.transform.position + new Vector3(0.9f, 0.6f, -0.9f), Quaternion.identity);
                    yield return new WaitForSecondsRealtime(0.8f);
                }
                // camera close on the target
                Face(target.transform.position + new Vector3(1.5f, 0.2f, -1.6f), target.transform.position, 20f, 7f);
                yield return new WaitForSecondsRealtime(0.4f);
                var no = water.NetworkObject;
                var all = no.GetComponentsInChildren<ToolTarget>(true);
                var idx = System.Array.IndexOf(all, target);
                float t = 0;
                while (!target.Done && t < 8)
                {
                    Me.UseToolRpc(no, idx, 0.1f);
                    t += 0.1f;
                    yield return new WaitForSecondsRealtime(0.1f);
                    // On the valve only, the camera swings at 0.5 s and captures at 1.0 s, using
                    // the same single-step tolerance as the tree cuts.
                    if (target == water.Valve && Mathf.Abs(t - 0.5f) < 0.05f) PlayerCameraRig.Current.FrameYaw(Me.transform.eulerAngles.y + 140f, 18f, 7f);
                    if (target == water.Valve && Mathf.Abs(t - 1.0f) < 0.05f) Capture("water_valve");
                }
                if (!target.Done) { Fail($"{target.name} did not complete"); yield break; }
                Log($"{target.name} done; stage {water.Stage.Value}");
                if (target == water.Valve)
                {
                    // Waits 2.2 s after shutoff so the geyser and mist particle counts reflect the
                    // valve closing before they are logged.
                    yield return new WaitForSecondsRealtime(2.2f);
                    Log($"after shutoff: geyser particles={water.Geyser.particleCount} mist={water.Mist.particleCount} valve model active={water.Valve.HideOnDone.activeSelf}");
                    Capture("water_shutoff");
                }
            }
            // sweep: grab the broom, then clear each puddle; inspect the broom grip once
            Me.DropRpc();
            yield return new WaitForSecondsRealtime(0.4f);
            var broom = Object.FindObjectsByType<Tool>(FindObjectsSortMode.None).First(l => l.Type == ToolType.Broom);
            broom.GetComponent<Grabbable>().ServerRespawn(Me.transform.position + Me.transform.forward + Vector3.up, Quaternion.identity);
            yield return new WaitForSecondsRealtime(0.5f);
            Me.GrabRpc(broom.NetworkObject);
            yield return Until(() => broom.GetComponent<Grabbable>().IsHeld, 5, "grab broom");
            if (failed) yield break;
            // The target list is built once here, and each puddle's index into it is taken inside
            // the loop.
            var allTargets = water.NetworkObject.GetComponentsInChildren<ToolTarget>(true);
            for (int i = 0; i < water.Puddles.Length; i++)
            {
                var target = water.Puddles[i];
                Face(target.transform.position + new Vector3(0.6f, 0, -1.4f), target.transform.position, 22f, 8f);
                yield return new WaitForSecondsRealtime(0.3f);
                // The grip is inspected only on the first puddle, before any sweeping.
                if (i == 0) yield return InspectGrip("broom_grip");
                float t = 0;
                // Puddles get a 6 s budget, against 8 s for the valve and repair.
                while (!target.Done && t < 6)
                {
                    Me.UseToolRpc(water.NetworkObject, System.Array.IndexOf(allTargets, target), 0.1f);
                    t += 0.1f;
                    yield return new WaitForSecondsRealtime(0.1f);
                    // The sweeping shot is taken only on the second puddle, so with fewer than two
                    // puddles it is never captured.
                    if (i == 1 && Mathf.Abs(t - 0.8f) < 0.05f) Capture("water_sweeping");
                }
                if (!target.Done) { Fail("puddle not swept"); yield break; }
            }
            Log($"all puddles swept; stage {water.Stage.Value}");
        }

        // Pick a clear camera spot around the site, preferring long sightlines and the incident's view direction
        System.Collections.IEnumerator SiteShot(IncidentBase inc, string name)
        {
            // Aims 1.2 m above the waypoint anchor, or above the incident itself when it has no
            // anchor.
            var anchor = inc.WaypointAnchor ? inc.WaypointAnchor : inc.transform;
            var aim = anchor.position + Vector3.up * 1.2f;
            // This fallback is used only if all 16 candidates are rejected. bestScore starts at
            // -1, so the first accepted candidate always replaces it.
            Vector3 best = aim + new Vector3(-8, 7, -8);
            float bestScore = -1f;
            // A near-zero ViewFrom gives a zero vector, so the direction bonus below is 0 for
            // every candidate.
            Vector3 view = inc.ViewFrom.sqrMagnitude > 0.01f ? anchor.TransformDirection(inc.ViewFrom).normalized : Vector3.zero;
            // Tests 16 candidates every 22.5°, each 11 m out and 6.5 m up from the aim point.
            for (int i = 0; i < 16; i++)
            {
                float a = i * 22.5f;
                var dir = Quaternion.Euler(0, a, 0) * Vector3.forward;
                var cand = aim + dir * 11 + Vector3.up * 6.5f;
                // Rejects candidates without a clear line to the aim point (interactables ignored)
                // and candidates inside world geometry.
                if (Physics.Linecast(cand, aim, CS.WorldMask & ~(1 << CS.LayerInteractable), QueryTriggerInteraction.Ignore)) continue;
                if (Physics.CheckSphere(cand, 0.5f, CS.WorldMask, QueryTriggerInteraction.Ignore)) continue;
                // The score is the free distance from the aim point out through the candidate,
                // capped at 40 m, plus up to 30 for facing ViewFrom. A fully open candidate
                // aligned with the view scores 70, while a side or back candidate scores at most
                // 40.
                float dist = Physics.Raycast(aim, (cand - aim).normalized, out var hit, 40f,
                    CS.WorldMask & ~(1 << CS.LayerInteractable), QueryTriggerInteraction.Ignore) ? hit.distance : 40f;
                dist += 30f * Mathf.Max(0, Vector3.Dot(dir, Flat(view))); // prefer the camera's look direction
                if (dist > bestScore) { bestScore = dist; best = cand; }
            }
            yield return ShotFrom(best, aim, name);
        }

        /// <summary>
        /// Hands only empties the hands. Holding the requested tool type does nothing. Otherwise
        /// whatever is held is dropped, and the first tool of that type is placed nearby and
        /// grabbed.
        /// </summary>
        System.Collections.IEnumerator GrabTool(ToolType type)
        {
            var held = Me.Held;
            if (type == ToolType.Hands)
            {
                if (held) { Me.DropRpc(); yield return new WaitForSecondsRealtime(0.3f); }
                yield break;
            }
            // already holding this tool
            if (held && held.TryGetComponent<Tool>(out var ht) && ht.Type == type) yield break;
            if (held) { Me.DropRpc(); yield return new WaitForSecondsRealtime(0.3f); }
            // Despite the variable name, this matches any tool type.
            var hose = Object.FindObjectsByType<Tool>(FindObjectsSortMode.None).FirstOrDefault(x => x.Type == type);
            if (!hose) { Fail("no tool " + type); yield break; }
            var g = hose.GetComponent<Grabbable>();
            // nearest clear, grounded spot within arm's reach
            Vector3 spot = Me.transform.position + Me.transform.forward * 1 + Vector3.up;
            // Checks forward, right, left and back at 1.1 m, each raised 0.5 m above the ground
            // there. A spot is accepted if its height is within 1.2 m of the player and a 0.4 m
            // sphere is clear, ignoring layer 2 (Unity's Ignore Raycast) and the trigger layer. If
            // none qualifies, the 1 m forward, 1 m up default stays.
            foreach (var dir in new[] { Me.transform.forward, Me.transform.right, -Me.transform.right, -Me.transform.forward })
            {
                var c = Me.transform.position + dir * 1.1f;
                c.y = GroundAt(c) + 0.5f; // on the ground
                if (Mathf.Abs(c.y - Me.transform.position.y) < 1.2f &&
                    !Physics.CheckSphere(c, 0.4f, ~((1 << 2) | (1 << CS.LayerTrigger)), QueryTriggerInteraction.Ignore)) { spot = c; break; }
            }
            g.ServerRespawn(spot, Quaternion.identity);
            // For a hose tool this also brings its motor along, so the motor is near the player
            // before the grab.
            BringWasherMotor(hose);
            yield return new WaitForSecondsRealtime(0.4f);
            Me.GrabRpc(hose.NetworkObject);
            yield return Until(() => g.IsHeld, 5, "grab " + type);
        }

        void BringWasherMotor(Tool tool)
        {
            // Only a tool with a Hose has a motor to move. A motor that is already held is left
            // alone, and it is placed 1.5 m behind, 1.2 m right and 0.5 m above the player.
            var motor = tool && tool.Hose ? tool.Hose.Motor : null;
            // beside and behind the player, not in the hands
            if (motor && !motor.IsHeld) motor.ServerRespawn(Me.transform.position - Me.transform.forward * 1.5f + Me.transform.right * 1.2f + Vector3.up * 0.5f, Me.transform.rotation);
        }

        /// <summary>
        /// Returns a standing point at the job's height plus 0.3 m.
        /// </summary>
        Vector3 StandFor(ToolTarget t, JobIncident job)
        {
            var p = t.transform.position;
            float y = job.transform.position.y + 0.3f;
            if (t.RequireFacing)
            {
                // Targets that require facing get a point 4.5 m out along the flattened direction
                // from the Visual to the target's transform.
                var pos = p + Flat(t.transform.position - t.Visual.position).normalized * 4.5f; pos.y = y; return pos;
            }
            // Any-angle target: step away from the job until the body fits
            float desire = Mathf.Clamp(t.UseRange * 0.5f, 0.9f, 1.6f);
            Vector3 back = Flat(p - job.transform.position);
            // If the target is within about 0.71 m of the job centre (squared 0.5), the job's
            // forward is used as the outward direction.
            if (back.sqrMagnitude < 0.5f) back = job.transform.forward;
            for (int i = 0; i < 16; i++)
            {
                // The angles alternate around the outward direction: 0, -45, +45, -90, +90, -135,
                // +135, -180. From i = 8 the loop continues at 1.6 × desire with +180, -225 and
                // onward to -360, so the far ring repeats the same directions.
                float side = (i % 2 == 0 ? 1 : -1) * ((i + 1) / 2) * 45f;
                float dist = i < 8 ? desire : desire * 1.6f;
                var c = p + Quaternion.Euler(0, side, 0) * Flat(back).normalized * dist;
                c.y = y;
                // Returns the first point where a 0.4 m capsule from 0.5 m to 1.6 m up is free of
                // world geometry, interactables ignored.
                if (!Physics.CheckCapsule(c + Vector3.up * 0.5f, c + Vector3.up * 1.6f, 0.4f,
                        CS.WorldMask & ~(1 << CS.LayerInteractable), QueryTriggerInteraction.Ignore)) return c;
            }
            // If every spot is blocked, this returns the straight-out point at desire without
            // checking it.
            var back8 = p + Flat(back).normalized * desire; back8.y = y;
            return back8;
        }
    }
}
