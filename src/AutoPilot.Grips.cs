/*
 * Runs scripted in-game checks as coroutines and reports through Log and Fail. ShotGrips spawns
 * each selected grabbable net prefab and has each holder grab it. It then sends measure and camera
 * commands to the first two crew, drops the prop and despawns it. GripMeasure and SurfacePoint
 * produce the hand-to-surface distance readings that a measure command can log. TruckMayhemCheck
 * rams the parked truck into a civilian, a street prop and a pole, and ends at the first failing
 * stage. A passing run returns the truck to its saved start pose.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;
using Object = UnityEngine.Object;

namespace PelmeTec
{
    public partial class AutoPilot : MonoBehaviour
    {
        // Grip audit: every grabbable net prefab is spawned and picked up by each of the first two
        // crew in turn, measured and shot from both sides, then dropped and despawned.
        private IEnumerator ShotGrips()
        {
            List<NetworkPlayer> crew = Crew;
            NetworkManager nm = NetworkManager.Singleton;
            // The null passed in is the fallback. When the switch is absent, only stays null and
            // the second Where keeps every prefab.
            string only = CS.ArgValue("-cs-grips", null);
            // -cs-grips takes comma-separated name fragments (e.g. -cs-grips CS_Pizza,CS_Dog_Labrador);
            // dogs and cats collapse to one shot each, bar the breeds listed by name.
            var prefabs = nm.NetworkConfig.Prefabs.Prefabs.Select(x => x.Prefab)
                .Where(x => x && x.GetComponent<Grabbable>() && !x.GetComponent<NetworkPlayer>() && !GripSkip.Contains(x.name))
                .Where(x => only == null || only.Split(',').Any(o => x.name.Contains(o)))
                .GroupBy(x => x.name.StartsWith("CS_Dog_") ? (x.name == "CS_Dog_Chihuahua" || x.name == "CS_Dog_SaintBernard" ? x.name : "dog") : x.name.StartsWith("CS_Cat_") ? (x.name == "CS_Cat_Persian" ? x.name : "cat") : x.name)
                .Select(g => g.First()).OrderBy(x => x.name).ToList();
            Log($"grips: {prefabs.Count} prefabs");

            // If no job is running yet, one is started first, and a failure raised while starting
            // it ends the audit before anything spawns.
            if (SM.State.Value == ShiftState.Lobby) { yield return NextJob(); if (failed) yield break; }
            // Two fixed staging spots; the spot is chosen per prop below, and s carries the
            // current one.
            Vector3 yardSpot = new Vector3(-135f, 0.2f, -33f);
            Vector3 roadSpot = new Vector3(-170f, 0.2f, -6f);
            Vector3 s = yardSpot;
            // The first two crew take turns holding each prop; everyone else stands clear.
            var holders = crew.Count > 1 ? new[] { crew[0], crew[1] } : new[] { crew[0] };
            // Bystanders line up along +z past CargoDriveMin, 2 m apart from k = 2, so with
            // CargoDriveMin 8 the third crew member stands 12 m from the spot.
            for (int k = 2; k < crew.Count; k++) Tp(crew[k], s + new Vector3(0, 0, CargoDriveMin + k * 2f), s);
            foreach (var pf in prefabs)
            {
                foreach (var p in holders)
                {
                    // Every holder is rechecked on each pass, so losing either one stops the whole
                    // audit through Fail, not just the current turn.
                    if (!p || !p.IsSpawned || holders.Any(x => !x)) { Log("grips: a holder left the session; stopping the audit early"); Fail("grips: holder disconnected"); yield break; }
                    var g0 = pf.GetComponent<Grabbable>();
                    // Only props that are both Heavy and longer than 1.2 half-length use the road
                    // spot. A heavy prop with HalfLength 1.5 goes to the road, while one with 1.0
                    // stays in the yard.
                    s = g0.Heavy && g0.HalfLength > 1.2f ? roadSpot : yardSpot;
                    var other = holders.FirstOrDefault(x => x != p);
                    Tp(p, s, s + Vector3.right * 10f);
                    // The idle holder waits 6 m back on z, out of the holder's swing.
                    if (other) Tp(other, s + new Vector3(0, 0, -6f), s);
                    yield return Settle(0.5f);
                    var pf2 = pf;
                    // The prop appears 1.1 m in front of the holder and 0.8 m up, turned 90
                    // degrees about y, so the grab below has it within reach.
                    var go = Object.Instantiate(pf2, p.transform.position + p.transform.forward * 1.1f + Vector3.up * 0.8f, Quaternion.Euler(0, 90, 0));
                    var no = go.GetComponent<NetworkObject>();
                    // With true for destroyWithScene, the prop goes away with the scene if the
                    // audit ends before its despawn.
                    no.Spawn(true);
                    var g = go.GetComponent<Grabbable>();
                    yield return Settle(0.5f);
                    // A container prop gets two trash bags dropped into its zone before the grab.
                    var loadObjs = new List<NetworkObject>();
                    if (g.CarryContents && g.ContainerZone)
                    {
                        // The filtered list is searched first, then every registered prefab, so a
                        // trash bag is found even when -cs-grips filters it out. If none exists,
                        // no bags are spawned.
                        var file = prefabs.Concat(nm.NetworkConfig.Prefabs.Prefabs.Select(x => x.Prefab)).FirstOrDefault(x => x && x.name == "CS_TrashBag");
                        var zone = g.ContainerZone;
                        for (int i = 0; i < 2 && file; i++)
                        {
                            // Bags stack at the zone centre in world space, 0.2 m and 0.55 m up,
                            // so the second does not overlap the first.
                            var lt = Object.Instantiate(file, zone.transform.TransformPoint(zone.center) + Vector3.up * (0.2f + i * 0.35f), Quaternion.identity);
                            var ln = lt.GetComponent<NetworkObject>(); ln.Spawn(true); loadObjs.Add(ln);
                        }
                        yield return Settle(1f);
                    }
                    Cmd(p, "grab " + no.NetworkObjectId);
                    // Polls every 0.1 s for at most 25 polls, about 2.5 s, and leaves early once
                    // the holder owns the grip.
                    for (float t = 0; t < 2.5f && !g.IsHeldBy(p.OwnerClientId); t += 0.1f) yield return Settle(0.1f);
                    // A failed pickup despawns the prop and moves on to the next holder without
                    // taking any shots.
                    if (!g.IsHeldBy(p.OwnerClientId)) { Log($"grip {pf2.name} by c{p.ColorIndex.Value}: could not pick up"); no.Despawn(); continue; }
                    string who = p.IsOwner ? "host" : "client";
                    yield return Settle(0.8f);
                    // Both of the first two crew take the measurement from their own side. The
                    // label joins prop, holder side and viewer side with bars, as in
                    // CS_Pizza|by-host|seen-by-client.
                    foreach (var o in crew.Take(2)) Cmd(o, $"gripmeasure {p.NetworkObjectId} {no.NetworkObjectId} 3.2 " + pf2.name + "|by-" + who + "|seen-by-" + (o.IsOwner ? "host" : "client"));
                    Walk(p, Vector3.right, 1.6f, false);
                    yield return Settle(0.9f);
                    // Shot while the holder is walking; the name tag mirrors the measure label
                    // with underscores and a _walk suffix.
                    foreach (var o in crew.Take(2)) Cmd(o, $"camshotrel {p.NetworkObjectId} 2.6 1.5 1.0 grip_{pf2.name}_by-{who}_seen-by-{(o.IsOwner ? "host" : "client")}_walk");
                    yield return Settle(1.1f);
                    // The holder stops and settles before the still shot, so the pose used for the
                    // camera below is at rest.
                    Stop(p); yield return Settle(0.9f);
                    var gh = p.transform.position;
                    var gf = p.transform.forward; var gr = p.transform.right;
                    // The camera sits 2.6 m to the holder's left, 1 m ahead and 1.5 m up. It aims
                    // at a point 0.8 m ahead and 1.15 m up, roughly where the prop is carried.
                    var gfar = gh - gr * 2.6f + gf * 1.0f + Vector3.up * 1.5f;
                    var prop = gh + gf * 0.8f + Vector3.up * 1.15f;
                    foreach (var o in crew.Take(2)) Cmd(o, "camshot " + V(gfar) + " " + V(prop) + " grip_" + pf2.name + "_by-" + who + "_seen-by-" + (o.IsOwner ? "host" : "client"));
                    yield return Settle(0.3f);
                    yield return Settle(0.3f);
                    Cmd(p, "drop");
                    yield return Settle(0.3f);
                    // Both despawns are guarded because a prop or bag may already be gone.
                    if (no && no.IsSpawned) no.Despawn();
                    foreach (var lo in loadObjs) if (lo && lo.IsSpawned) lo.Despawn();
                }
            }
        }

        /// <summary>
        /// Time advances a fixed 0.02 per frame instead of real time, so secs counts frames.
        /// Passing 3.2 gives 160 samples whatever the frame rate.
        /// </summary>
        private IEnumerator GripMeasure(NetworkPlayer p, Grabbable g, float secs, string label)
        {
            var y0 = p.transform.eulerAngles.y;
            for (float t = 0; t < secs; t += 0.02f)
            {
                // Ends quietly if the player or prop is destroyed mid-sample; the yaw is then left
                // where the sway put it.
                if (!p || !g) yield break;
                var end = p.GetComponent<ReachIK>().HoldEnd;
                Log($"REACH {label} by c{p.ColorIndex.Value} t{t:F1}: dist={Vector3.Distance(end, SurfacePoint(g)):F3}");
                // Sways the body up to 6 degrees either side of the starting yaw, so the readings
                // show whether the hand keeps to the prop while turning.
                p.transform.eulerAngles = new Vector3(0, y0 - 6 * Mathf.Sin(t * 3f), 0);
                yield return null;
            }
            // Restores the yaw captured before the sway.
            if (p) p.transform.eulerAngles = new Vector3(0, y0, 0);
        }

        // The point of the prop's solid surface nearest its holder's hand (its middle when nobody holds it).
        private Vector3 SurfacePoint(Grabbable g)
        {
            var hand = g.Holder ? g.Holder.GetComponent<ReachIK>().HoldEnd : g.transform.position;
            // Non-convex mesh colliders are skipped because Collider.ClosestPoint does not support
            // them. With no usable collider, the object position is returned.
            return g.GetComponentsInChildren<Collider>()
                .Where(c => c.enabled && !c.isTrigger && (!(c is MeshCollider mc) || mc.convex))
                .Select(c => c.ClosestPoint(hand)).DefaultIfEmpty(g.transform.position)
                .OrderBy(x => Vector3.Distance(x, hand)).First();
        }

        // Ram test for the parked work truck: knock over a civilian, shove a light street prop, then
        // fell a pole, shooting each and checking the pole's fall replicated. The truck is put back
        // where it started at the end.
        public IEnumerator TruckMayhemCheck()
        {
            var truck = WorkTruck.Instance;
            var tm = TownMayhem.Instance;
            // The ram runs only on the server, since it moves the truck body and calls
            // ServerTeleport directly.
            if (!truck || !tm || !truck.IsServer) { Fail("mayhem: no truck/TownMayhem on host"); yield break; }
            if (truck.HasDriver) { Fail("mayhem: truck must be parked (no driver)"); yield break; }
            // The start pose is saved for ordering targets by distance and for putting the truck
            // back afterwards.
            var home = truck.transform.position; var homeRot = truck.transform.rotation;
            Log($"mayhem: {Civilian.All.Count} civilians, {StreetProp.All.Count} street props, {StreetPole.All.Count} poles");
            // Nearest knockable civilians first; walkers are never offered as a ram target.
            var cand = tm.Civilians.Where(c => c && c.CanKnock && !c.IsWalker)
                .OrderBy(c => Vector3.Distance(c.transform.position, home)).ToList();
            Civilian civ = null; Vector3 dir = Vector3.zero; Vector3 civStart = default;
            int civTries = 0;
            foreach (var c in cand)
            {
                // Candidates without a run-up are skipped without counting a try; RunUp also
                // supplies the ram direction used by the shots below.
                if (!RunUp(truck, c.transform.position, c.transform, out dir)) continue;
                {
                    civ = c; civStart = c.transform.position;
                    yield return Ram(truck, civ.transform.position, dir, 9f, () => civ.Down, "civilian");
                    // Either flag counts as a hit, so a civilian who is already back up still ends
                    // the search.
                    if (civ.Down || civ.Knocks > 0) break;
                    // A stalled ram moves on to the next candidate, up to three tries.
                    if (++civTries >= 3) break;
                    Log($"mayhem civilian {c.name}: the ram stalled (truck at {truck.transform.position:F1}), trying the next one");
                }
            }
            // civ is set before each ram, so this fails only when no candidate had a run-up. A
            // civilian that was tried but stalled carries on to the Knocks check below.
            if (!civ) { Fail("mayhem: no civilian with a clear run-up"); yield break; }
            yield return new WaitForSecondsRealtime(0.15f);
            // Cross(up, dir) points sideways to the ram, so the camera looks across the path from
            // 9 m off and 3 m up, aimed 3 m past the start.
            yield return ShotFrom(civStart + Vector3.Cross(Vector3.up, dir) * 9f + Vector3.up * 3f, civStart + dir * 3f + Vector3.up, "mayhem_civilian_flying");
            yield return new WaitForSecondsRealtime(0.6f);
            float flung = Vector3.Distance(Flat2(civStart), Flat2(civ.transform.position));
            float lying = Vector3.Angle(civ.transform.up, Vector3.up);
            Log($"mayhem civilian {civ.name}: knocked={civ.Down || civ.Knocks > 0} flung {flung:0.0} m lying {lying:0} deg");
            yield return ShotFrom(civ.transform.position + Vector3.Cross(Vector3.up, dir) * 6f + Vector3.up * 2.5f, civ.transform.position, "mayhem_civilian_down");
            // Waits for the civilian to get up, then logs whether it recovered; only Knocks
            // decides the result.
            yield return new WaitForSecondsRealtime(3.5f);
            Log($"mayhem civilian recovered: down={civ.Down} upright {Vector3.Angle(civ.transform.up, Vector3.up):0} deg");
            if (civ.Knocks == 0) { Fail("mayhem: civilian not knocked"); yield break; }

            // A light street prop, nearest first.
            var bin = StreetProp.All.Where(p => p && p.IsSpawned && p.Body.mass < 200)
                .OrderBy(p => Vector3.Distance(p.transform.position, home)).ToList();
            StreetProp sp = null; Vector3 spStart = default;
            int propTries = 0;
            foreach (var cand2 in bin)
            {
                // The cap is checked before RunUp, and propTries counts only props that were
                // actually rammed.
                if (propTries >= 3) break;
                if (!RunUp(truck, cand2.transform.position, cand2.transform, out dir)) continue;
                {
                    propTries++;
                    sp = cand2; spStart = sp.transform.position;
                    // A prop counts as hit once it is more than 0.5 m from where it stood.
                    yield return Ram(truck, spStart, dir, 10f, () => (sp.transform.position - spStart).magnitude > 0.5f, "prop");
                    if ((sp.transform.position - spStart).magnitude > 0.5f) break;
                    Log($"mayhem prop {sp.name} at {spStart}: truck never reached it, trying another");
                }
            }
            if (!sp) { Fail("mayhem: no street prop with a clear run-up"); yield break; }
            float moved = 0f; float t = 0f;
            // The peak displacement is tracked for 0.2 s of unscaled time before the shot and 1.8
            // s after. A prop that slides 2 m and rolls back to 0.8 m still records 2 m.
            while (t < 0.2f) { moved = Mathf.Max(moved, Vector3.Distance(spStart, sp.transform.position)); yield return null; t += Time.unscaledDeltaTime; }
            yield return ShotFrom(spStart + Vector3.Cross(Vector3.up, dir) * 10f + Vector3.up * 3.5f, spStart + dir * 4f, "mayhem_prop_hit");
            t = 0f;
            while (t < 1.8f) { moved = Mathf.Max(moved, Vector3.Distance(spStart, sp.transform.position)); yield return null; t += Time.unscaledDeltaTime; }
            Log($"mayhem prop {sp.name}: moved {moved:0.0} m, tilt {Vector3.Angle(sp.transform.up, Vector3.up):0} deg, hits={sp.Hits}");
            // The bar here is 1 m of peak travel, stricter than the 0.5 m that ended the ram.
            if (moved < 1f) { Fail("mayhem: street prop did not move"); yield break; }

            // The utility pole.
            var poles = StreetPole.All.Where(p => p && !p.Fallen).OrderBy(p => Vector3.Distance(p.Base, home)).ToList();
            StreetPole pole = null; int tries = 0;
            foreach (var cand3 in poles)
            {
                if (tries >= 3) break;
                if (!RunUp(truck, cand3.Base, cand3.transform, out dir)) continue;
                {
                    tries++;
                    pole = cand3;
                    yield return Ram(truck, pole.Base, dir, 10f, () => pole.Fallen, "pole");
                    if (pole.Fallen) break;
                    Log($"mayhem pole {pole.name} #{pole.Id}: truck never reached it, trying another");
                }
            }
            if (!pole) { Fail("mayhem: no pole with a clear run-up"); yield break; }
            yield return new WaitForSecondsRealtime(0.45f);
            // The side distance reuses CargoDriveMin, and the camera aims 3 m up the falling pole.
            yield return ShotFrom(pole.Base + Vector3.Cross(Vector3.up, dir) * CargoDriveMin + Vector3.up * 5f, pole.Base + dir * 2f + Vector3.up * 3f, "mayhem_pole_falling");
            yield return new WaitForSecondsRealtime(1.2f);
            // Reads the fall both from the pole and from TownMayhem's record by Id, so the log
            // shows any mismatch between the two.
            Log($"mayhem pole {pole.name} #{pole.Id}: fallen={pole.Fallen} replicated={tm.IsFallen(pole.Id)} tilt {pole.Tilt:0} deg");
            yield return ShotFrom(pole.Base + Vector3.Cross(Vector3.up, dir) * 10f + Vector3.up * 6f, pole.Base + dir * 4f, "mayhem_pole_down");
            // A pole flagged Fallen but tilted under 60 degrees also fails.
            if (!pole.Fallen || pole.Tilt < 60f) { Fail("mayhem: pole did not fall"); yield break; }

            // Velocity is cleared before the teleport so the truck does not keep its ram speed at
            // home. This runs only when every stage passed; an earlier Fail leaves the truck where
            // the last ram stopped.
            truck.Body.linearVelocity = Vector3.zero;
            truck.ServerTeleport(home, homeRot);
            yield return new WaitForSecondsRealtime(0.5f);
            Log("mayhem PASS");
        }
    }
}
