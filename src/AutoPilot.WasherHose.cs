/*
 * Scripted checks and screenshot stills run as coroutines: each one stages a scene by teleporting
 * players, spawning or respawning networked objects and framing the camera, then waits in real or
 * physics time and reports through Log, Capture/ShotFrom and Fail. The routines share the failed
 * flag, and each stops as soon as it is set after an EnsureJob or Until wait. ShotHud adds canvas
 * names to hudKeep and lowers stillsScale while it shoots, and restores both at its end.
 * TruckHitsCoworkerCheck drives the truck by holding a forward move override and forcing the
 * body's velocity on every physics step until the coworker is struck.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;

namespace PelmeTec
{
    public partial class AutoPilot : MonoBehaviour
    {
        // HUD stills: a couch carried by two of the crew toward the truck, then the crew around a geyser.
        IEnumerator ShotHud()
        {
            // The same array is used to add the names to hudKeep here and to remove them after the
            // geyser shot.
            var keep = new[] { "HUD", "NameplateCanvas" };
            foreach (var k in keep) hudKeep.Add(k);
            stillsScale = 1;
            // The crew list is read once and reused for both shots, so players who join midway are
            // not posed.
            var crew = Crew;
            yield return EnsureJob(7);
            if (failed) yield break;

            // The couch shot runs only when a couch-tagged object exists and at least two crew can
            // carry it; otherwise the routine goes straight to the geyser shot.
            var couch = Tagged("couch").FirstOrDefault();
            if (couch && crew.Count > 1)
            {
                var at = couch.transform.position;
                // Flat followed by normalized gives a horizontal unit direction from the couch to
                // the truck, so the carry target and the walk stay on the ground plane.
                var toTruck = Flat(Truck.transform.position - at).normalized;
                yield return CarryPair(couch, Me, crew.First(p => p != Me), at + toTruck * NetLap);

                if (crew.Count > 2)
                    Tp(crew[2], at + toTruck * 4f + Vector3.Cross(Vector3.up, toTruck) * 2f + Vector3.up * 0.2f, at);
                yield return Settle(0.6f);

                Directed(false);
                // The yaw is taken from the opposite of the open side, tilted half a unit toward
                // the truck, so the camera looks across the carry path.
                var side = OpenSide(at + toTruck * 3f, Vector3.Cross(Vector3.up, toTruck));
                PlayerCameraRig.Current.FrameYaw(Quaternion.LookRotation(-side + toTruck * 0.5f).eulerAngles.y, 14f, 6.5f);
                // Only the players holding the couch walk; the third crew member stays where they
                // were posed.
                foreach (var p in crew.Where(p => p.Held == couch))
                    Walk(p, toTruck, 4.5f, false);
                yield return Take("hud_couch", 4.5f, null);

                // Everyone is stopped and everything dropped before the geyser setup, so no one is
                // still walking or carrying when they are teleported.
                foreach (var p in crew) Stop(p);
                DropAll();
            }

            yield return EnsureJob(2);
            if (failed) yield break;
            // The cast relies on the active incident being a WaterIncident after EnsureJob(2); any
            // other type makes it throw.
            var water = (WaterIncident)SM.Active;
            // Falls back to the incident's own position when there is no Geyser, and the height is
            // pinned to 0.2 m.
            var spot = water.Geyser ? water.Geyser.transform.position : water.transform.position;
            spot.y = 0.2f;
            // fwd is about (0.71, 0, -0.71), and the cross product with up gives right of about
            // (-0.71, 0, -0.71).
            var fwd = new Vector3(1f, 0f, -1f).normalized;
            var right = Vector3.Cross(Vector3.up, fwd);
            ParkTruck(new Vector3(-28.5f, 0f, 8f), 200f);
            Tp(Me, spot + fwd * 5.5f + right * 1.5f + Vector3.up * 0.2f, spot);
            var others = crew.Where(p => p != Me).ToList();
            // Up to three other crew members are placed at fixed offsets around the spot, each
            // only if that many exist, all facing the spot.
            if (others.Count > 0) Tp(others[0], spot + right * 1.4f + fwd * 0.4f + Vector3.up * 0.2f, spot);
            if (others.Count > 1) Tp(others[1], spot - right * 3.5f + fwd * 1.5f + Vector3.up * 0.2f, spot);
            if (others.Count > 2) Tp(others[2], spot + right * 3.8f + fwd * 2f + Vector3.up * 0.2f, spot);
            yield return Settle(1f);

            Directed(false);
            PlayerCameraRig.Current.Frame(spot + Vector3.up * 2f, NetLap, 5.5f);
            yield return Take("hud_geyser", 4.5f, HudGeyserCrew(others, spot));

            foreach (var p in crew) Stop(p);
            // Restores the HUD keep list, stillsScale and direction that were changed for the
            // stills.
            foreach (var k in keep) hudKeep.Remove(k);
            stillsScale = 2;
            Directed(true);
        }

        IEnumerator StrandedCheck(JobIncident job)
        {
            var site = job.WaypointPosition;
            // A null or destroyed item counts as off the ledge, so a missing loose item or tool
            // never holds the wait open.
            bool OnLedge(Grabbable g) => g && g.transform.position.y > site.y + 2f;

            // The loose item is the first spawned non-tool that nothing holds back: not held, not
            // in the bed, not pinned, locked, collected or heavy.
            var loose = job.Items.FirstOrDefault(x => x && x.IsSpawned && x.Kind != GrabKind.Tool
                && !x.IsHeld && !x.InBed.Value && !x.Pinned && !x.Locked.Value && !x.Collected && !x.Heavy);
            var tool = job.Items.FirstOrDefault(x => x && x.IsSpawned && x.Kind == GrabKind.Tool && !x.IsHeld);
            // Either one may be missing, and the check goes on with whichever exists.
            if (!loose && !tool)
            {
                Log("stranded: nothing loose on this call, skipped");
                yield break;
            }
            // A platform 2.9 m above the site, with the loose item and the tool put on top of it
            // and the player moved off to the side.
            var ledge = GameObject.CreatePrimitive(PrimitiveType.Cube);
            ledge.name = "StrandedLedge";
            ledge.transform.position = site + new Vector3(0f, 2.9f, 0f);
            // The slab is 0.2 m thick, so its top sits 3.0 m above the site, and the items are
            // placed at 3.5 m, which is well past the 2 m OnLedge line.
            ledge.transform.localScale = new Vector3(2.5f, 0.2f, 2.5f);
            var up = ledge.transform.position + Vector3.up * 0.6f;

            // The start position is kept so the player can be put back after the check.
            var start = Me.transform.position;
            Me.Motor.Teleport(site + new Vector3(3f, 0.3f, 0f), Me.transform.eulerAngles.y);
            // The two items go 0.5 m to either side of the ledge centre, keeping their current
            // rotation.
            if (loose) loose.ServerRespawn(up + Vector3.right * 0.5f, loose.transform.rotation, true);
            if (tool) tool.ServerRespawn(up - Vector3.right * 0.5f, tool.transform.rotation, true);
            Log($"stranded: {(loose ? loose.DisplayName : "-")} and {(tool ? tool.DisplayName : "-")} up on a ledge " +
                $"{up.y - site.y:0.0} m above the site, me {Vector3.Distance(Me.transform.position, up):0} m away");

            // The 1.5 s pause lets them settle onto the slab before the screenshot.
            yield return new WaitForSecondsRealtime(1.5f);
            yield return ShotFrom(site + new Vector3(7f, 5f, -7f), up, "stranded_on_ledge");

            // Wait up to 50 s for both to come back off the ledge.
            var t = 0f;
            // Polls every 0.5 s of real time, and t counts the time waited, so after 100 polls (50
            // s) the loop ends even if the items never come down.
            while (t < 50f && (OnLedge(loose) || OnLedge(tool))) { yield return new WaitForSecondsRealtime(0.5f); t += 0.5f; }
            Log($"stranded: after {t:0} s item up there {OnLedge(loose)}, tool up there {OnLedge(tool)}");
            // The ledge is removed and the player returned before the verdict, so the scene is
            // restored whether the check passes or fails.
            Destroy(ledge);
            Me.Motor.Teleport(start, Me.transform.eulerAngles.y);
            if (OnLedge(loose) || OnLedge(tool)) Fail("stranded: something left up on a ledge never came back");
        }

        // A washer wand linked by hose to its motor: it sprays near the motor, not beyond the hose,
        // and carrying the motor drags the wand along.
        IEnumerator WasherHoseCheck()
        {
            var nm = NetworkManager.Singleton;
            // Searches the registered network prefabs for an exact name match and returns null
            // when none matches.
            GameObject PrefabNamed(string name) { return nm.NetworkConfig.Prefabs.Prefabs.Select(p => p.Prefab).FirstOrDefault(p => p && p.name == name); }
            var wandPrefab = PrefabNamed("CS_PowerWasher");
            var motorPrefab = PrefabNamed(WasherHose.MotorName);
            if (!wandPrefab || !motorPrefab) { Fail("washer: prefabs not registered"); yield break; }
            // Whatever the player holds is dropped first, so the grab of the wand can succeed.
            if (Me.Held) { Me.DropRpc(); yield return new WaitForSecondsRealtime(0.3f); }

            var site = new Vector3(-138f, 0.6f, -25f);
            var dir = Vector3.right;
            var motor = Instantiate(motorPrefab, site, Quaternion.Euler(0f, 90f, 0f)).GetComponent<Grabbable>();
            motor.NetworkObject.Spawn(true);
            var wand = Instantiate(wandPrefab, site + dir * 1.2f, Quaternion.identity).GetComponent<Grabbable>();
            wand.NetworkObject.Spawn(true);
            var tool = wand.GetComponent<Tool>();
            // Each Until is followed by a failed check, so the routine stops at the first step
            // that does not happen in time.
            yield return Until(() => tool.Hose.IsLinked(motor), 3f, "washer hose links to its motor");
            if (failed) yield break;

            // 1. Next to the motor: grab the wand and spray.
            Face(site + dir * 2f + Vector3.up * 0.2f, site + dir * NetLap, 14f, 6f);
            yield return new WaitForSecondsRealtime(0.3f);
            Me.GrabRpc(wand.NetworkObject);
            yield return Until(() => wand.IsHeld, 3f, "grab washer");
            if (failed) yield break;
            yield return Spray(0.6f);
            // InUse is read right after spraying, before the screenshot, so the verdict reflects
            // the spray itself.
            bool sprayWorked = tool.InUse.Value;
            Log($"washer near: d={tool.Hose.Distance:0.0} powered={tool.Powered} spraying={sprayWorked}");
            yield return ShotFrom(site + dir * 3f + new Vector3(0f, 3.5f, -6.5f), site + dir * 2f + Vector3.up * 0.6f, "washer_near");
            if (!sprayWorked) { Fail("washer: no water next to the motor"); yield break; }

            // 2. Past the hose's reach: no water, the wand stays held, and the prompt says why.
            Face(site + dir * 10.4f + Vector3.up * 0.2f, site + dir * 20f, 14f, 6f);
            yield return new WaitForSecondsRealtime(0.5f);
            yield return Spray(0.6f);
            var far = PlayerInteractor.Local ? PlayerInteractor.Local.PromptText : "";
            bool farWorked = tool.InUse.Value;
            Log($"washer far: d={tool.Hose.Distance:0.0} powered={tool.Powered} spraying={farWorked} held={wand.IsHeld} prompt='{far}'");
            yield return ShotFrom(site + dir * 6f + new Vector3(0f, 4.5f, -9f), site + dir * 6f + Vector3.up * 0.5f, "washer_too_far");
            if (farWorked || tool.Powered) { Fail("washer: sprays beyond the hose"); yield break; }
            if (!wand.IsHeld) { Fail("washer: yanked before the hose was taut"); yield break; }
            // The prompt must match this exact text, dash included.
            if (far != "HOSE WON'T REACH — BRING THE MOTOR") { Fail("washer: no hose prompt"); yield break; }

            // 3. Walking further away yanks the wand out of the hands.
            Face(site + dir * 14.5f + Vector3.up * 0.2f, site + dir * 20f, 14f, 6f);
            yield return Until(() => !wand.IsHeld, 3f, "hose yanks the wand");
            if (failed) yield break;
            Log($"washer yanked at d={tool.Hose.Distance:0.0}");
            yield return new WaitForSecondsRealtime(0.8f);

            // 4. Carrying the motor drags the wand after it.
            Face(motor.transform.position - dir * 1.2f + Vector3.up * 0.2f, motor.transform.position, 14f, 6f);
            yield return new WaitForSecondsRealtime(0.3f);
            Me.GrabRpc(motor.NetworkObject);
            yield return Until(() => Me.Held == motor, 3f, "grab the washer motor");
            if (failed) yield break;
            // The player then heads 6 m past the site on the -x side, away from where the wand
            // landed, so the wand should trail after the motor.
            Face(site - dir * 6f + Vector3.up * 0.2f, site - dir * CargoDriveMin, 14f, 6f);
            yield return new WaitForSecondsRealtime(0.3f);
            // The hose length is sampled twice, 1.5 s apart, and must shrink by at least 1 m: 14.0
            // to 12.5 passes, while 14.0 to 13.2 fails.
            var dist0 = tool.Hose.Distance;
            yield return new WaitForSecondsRealtime(1.5f);
            var dist1 = tool.Hose.Distance;
            Log($"washer drag: hose {dist0:0.0} -> {dist1:0.0} m while carrying the motor (speed x{motor.SpeedMultiplier:0.00})");
            yield return ShotFrom(site - dir * 2f + new Vector3(0f, 5f, -9f), site - dir * 2f, "washer_drag");
            if (dist1 > dist0 - 1f) { Fail("washer: carried motor doesn't drag the wand"); yield break; }

            Me.DropRpc();
            yield return new WaitForSecondsRealtime(0.3f);
            wand.NetworkObject.Despawn(true);
            motor.NetworkObject.Despawn(true);
            Log("washer PASS");
        }

        // The host drives the truck into a standing coworker; the hit must visibly throw them.
        IEnumerator TruckHitsCoworkerCheck()
        {
            var truck = WorkTruck.Instance;
            // The coworker is the first connected player other than the host.
            var coworker = NetworkPlayer.ByClient.Values.FirstOrDefault(v => v != Me);
            if (!truck || !coworker) { Fail("coworker hit: no truck or coworker"); yield break; }
            // The host leaves the cab first so they can be placed on foot.
            if (Me.Driving.Value)
            {
                Me.ExitTruckRpc();
                yield return Until(() => !Me.Driving.Value, 5f, "exit truck");
            }
            Face(new Vector3(-130f, 0.2f, -33f), new Vector3(-110f, 0f, -33f), 20f, 9f);
            yield return new WaitForSecondsRealtime(2f);

            // The truck is put 4.5 m to the host's right and 0.4 m up, heading the way the host
            // faces, before the host enters it.
            truck.ServerTeleport(Me.transform.position + Me.transform.right * 4.5f + Vector3.up * 0.4f, Quaternion.LookRotation(Flat(Me.transform.forward)));
            yield return new WaitForSecondsRealtime(0.5f);
            Me.EnterTruckRpc();
            yield return Until(() => Me.Driving.Value, 5f, "host in the cab");
            if (failed) yield break;

            var target = coworker.transform.position;
            // Try a fan of lanes toward the coworker until one has a clear start and a clear run-up.
            var side = Vector3.Cross(Vector3.up, Flat(target - truck.transform.position).normalized);
            // Half extents give a test box 2.8 m wide, 2.2 m tall and 7.2 m long.
            var half = new Vector3(1.4f, 1.1f, 3.6f);
            // The player layer is left out so the coworker standing in the lane does not count as
            // a blocker.
            var clear = CS.WorldMask & ~(1 << CS.LayerPlayer);
            var approach = Vector3.zero;
            foreach (var ang in new[] { 0f, 180f, 25f, -25f, 155f, -155f, 50f, -50f, 130f, -130f })
            {
                var lane = Quaternion.Euler(0f, ang, 0f) * side;
                // Each lane starts 14 m back from the coworker and 1.3 m up.
                var from = target - lane * 14f + Vector3.up * 1.3f;
                var rot = Quaternion.LookRotation(lane);
                // The truck's own colliders are ignored because the truck may already stand in the
                // box.
                var overlap = Physics.OverlapBox(from, half, rot, clear, QueryTriggerInteraction.Ignore)
                    .Where(c => !c.transform.IsChildOf(truck.transform)).ToArray();
                if (overlap.Length != 0)
                {
                    Log($"truck lane {ang}: start blocked by {overlap[0].name}");
                    continue;
                }
                // The run-up sweeps a box at 90% size along the lane for CargoDriveMin, and any
                // hit that is not part of the truck rejects the lane.
                var hits = Physics.BoxCastAll(from, half * 0.9f, lane, rot, CargoDriveMin, clear, QueryTriggerInteraction.Ignore);
                var wall = hits.Where(h => !h.collider.transform.IsChildOf(truck.transform)).ToArray();
                if (wall.Length != 0)
                {
                    Log($"truck lane {ang}: run-up blocked by {wall[0].collider.name} at {wall[0].distance:0.0} m");
                    continue;
                }
                approach = lane;
                break;
            }
            // approach stays zero only when every lane was rejected.
            if (approach == Vector3.zero) { Fail("coworker hit: no clear lane to drive the truck through"); yield break; }
            truck.ServerTeleport(target - approach * 14f + Vector3.up * 0.4f, Quaternion.LookRotation(approach));
            yield return new WaitForSecondsRealtime(0.6f);

            if (PlayerCameraRig.Current) PlayerCameraRig.Current.Frame(target, 25f, 16f);
            var s = coworker.transform.position;
            var peak = 0f; var peakY = 0f;
            // vSettled is -1 until a hit is seen and then holds the time of the hit; flying makes
            // the airborne capture happen only once.
            var vSettled = -1f; var flying = false;
            Log($"truck run-up: truck at {truck.transform.position}, {Vector3.Distance(Flat(truck.transform.position), Flat(target)):0.0} m from the coworker, heading {truck.transform.forward}");
            PlayerInputReader.MoveOverride = new Vector2(0f, 1f);
            for (var t = 0f; t < 3.2f; t += Time.fixedDeltaTime)
            {
                // Until the hit, the truck's velocity is forced to 11 m/s forward while its
                // vertical speed is kept; after the hit, the input is released and the truck is
                // left to coast.
                if (vSettled >= 0f) PlayerInputReader.MoveOverride = null;
                if (vSettled < 0f) truck.Body.linearVelocity = truck.transform.forward * 11f + Vector3.up * truck.Body.linearVelocity.y;
                yield return new WaitForFixedUpdate();
                peak = Mathf.Max(peak, Vector3.Distance(Flat(s), Flat(coworker.transform.position)));
                peakY = Mathf.Max(peakY, coworker.transform.position.y - s.y);
                // A hit is counted once the coworker has moved more than 1 m horizontally from
                // where they stood.
                if (vSettled < 0f && peak > 1f)
                {
                    vSettled = t;
                    Log($"truck hit after {t:0.00}s at {truck.Speed:0.0} m/s (body {truck.Body.linearVelocity.magnitude:0.0}), truck at {truck.transform.position}");
                }
                if (!flying && peakY > 1f) { flying = true; Capture("coworker_hit_flying"); }
                // The loop ends 1.6 s after the hit, or after 3.2 s of physics steps if no hit
                // happens.
                if (vSettled >= 0f && t - vSettled > 1.6f) break;
            }
            // The override is cleared and the truck stopped even when the loop timed out without a
            // hit.
            PlayerInputReader.MoveOverride = null;
            truck.Body.linearVelocity = Vector3.zero;
            Me.ExitTruckRpc();
            yield return Until(() => !Me.Driving.Value, 5f, "host out of the cab");
            Log($"coworker hit by truck: flew {peak:0.0} m, {peakY:0.0} m up, landed at {coworker.transform.position}");
            // Both thresholds must be met: a throw of 5.2 m that rises only 0.8 m still fails.
            if (peak < 4f || peakY < 1f)
                Fail($"coworker only moved {peak:0.0} m / {peakY:0.0} m up when hit by the truck");
        }
    }
}
