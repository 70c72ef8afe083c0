/*
 * Scripted coroutines that drive the stray animals through timed scenarios and judge the results
 * by measured positions, gaps, counts and score, with most scenarios ending in Application.Quit.
 * The straynet pair runs on both sides of a session: the host spawns, flings, drops and beds
 * strays, then waits 50 s while the client, which waits 48 s after it first sees strays, throws
 * one dog and walks toward another. Both sides run the same quarter-second sampler and print
 * StrayNetLine for each stray that has a sample in straySamples. The other checks run alone and
 * stop early on a failed wait.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Unity.Netcode;
using Unity.Services.Authentication;
using Unity.Services.Multiplayer;
using Unity.Services.Vivox;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace PelmeTec
{
    public partial class AutoPilot : MonoBehaviour
    {
        // ----------------------------------------------------------- straynet

        /// one line of ground truth about where a stray is: column top minus
        /// bottom versus floor below it, body state, and whether anything is
        /// driving its bones. The numbers say more than the screenshot does.
        static string StrayNetLine(Stray s, StraySample st)
        {
            // The ray starts 0.5 m above the pivot so a stray sunk slightly into the floor still
            // finds that floor below it.
            Vector3 p = s.transform.position;
            var hits = Physics.RaycastAll(p + Vector3.up * 0.5f, Vector3.down, 6f,
                                          -5, QueryTriggerInteraction.Ignore)
                .OrderBy(h => h.distance);
            string floor = "none";
            float y = float.NaN;
            foreach (var h in hits)
            {
                // Skips the stray's own colliders, so ground and floor name belong to the first
                // other surface under it; if nothing else is hit, ground stays NaN and floor stays
                // "none".
                if (h.collider.transform.IsChildOf(s.transform)) continue;
                y = h.point.y; floor = h.collider.name;
                break;
            }
            // Lowest bone height of the sample, or NaN when the sample has no bones.
            float feet = st.bones.Length > 0 ? st.bones.Min(b => b.position.y) : float.NaN;
            var col = s.GetComponent<BoxCollider>();
            // World height of the box collider's bottom face: its local centre minus half its
            // height, moved into world space. For centre y 0.3 and size y 0.6 that is local y 0,
            // the pivot height. It is NaN without a box collider.
            float cb = col ? s.transform.TransformPoint(
                col.center - Vector3.up * col.size.y * 0.5f).y : float.NaN;
            var body = s.Grab.Body;
            var anim = s.GetComponent<CritterAnim>();
            // gap is colBottom minus ground: 0.52 over 0.50 prints 0.020, a negative value means
            // the box sits below the floor, and NaN in either input gives NaN.
            return string.Format(
                "settled id={0} {1} pos={2:F3} colBottom={3:F3} ground={4:F3} ({5}) gap={6:F3} feet={7:F3} kin={8} sleep={9} bed={10} held={11} anim={12}",
                s.NetworkObjectId, s.name.Replace("(Clone)", ""), p, cb, y, floor, cb - y, feet,
                body.isKinematic, body.IsSleeping(), s.Grab.InBed.Value, s.Grab.IsHeld,
                anim && anim.Animator
                    ? anim.Animator.enabled + "/" + anim.Animator.cullingMode
                    : "none");
        }

        /// <summary>
        /// Runs until the application quits and takes a sample every quarter second of real time,
        /// so slowed or paused game time still gets sampled.
        /// </summary>
        IEnumerator StrayNetSampler()
        {
            while (true) { StrayNetSample(); yield return new WaitForSecondsRealtime(0.25f); }
        }

        IEnumerator StrayNetHost()
        {
            SM.StartShiftRpc();
            // The sampler starts only once an incident is active and strays exist, so the first
            // samples already cover every spawned stray.
            yield return Until(() => SM.State.Value == ShiftState.IncidentActive
                                     && SM.Strays.Count > 0, 30, "strays out");
            if (failed) yield break;
            StartCoroutine(StrayNetSampler());
            Log("straynet phase spawn");

            yield return new WaitForSecondsRealtime(8f);

            Log("straynet phase fling");
            // Each live stray gets a random flat heading at 9 m/s plus 4 m/s upward, about 9.85
            // m/s in all, written straight onto its body.
            foreach (var s in SM.Strays)
                if (s)
                    s.Grab.Body.linearVelocity =
                        Quaternion.Euler(0, UnityEngine.Random.Range(0f, 360f), 0)
                        * Vector3.forward * 9f + Vector3.up * 4f;
            yield return new WaitForSecondsRealtime(NetLap);

            Log("straynet phase drop");
            // Each stray respawns 2 m above where it is now, so every one falls again from a known
            // height.
            foreach (var s in SM.Strays)
                if (s)
                    s.Grab.ServerRespawn(s.transform.position + Vector3.up * 2, s.transform.rotation, true);
            yield return new WaitForSecondsRealtime(NetLap);

            Log("straynet phase bed");
            var truck = WorkTruck.Instance;
            // The truck goes to a fixed spot facing +x, and the one-second wait lets it settle
            // before its bed zone is read.
            truck.ServerTeleport(new Vector3(-146f, 0.3f, -24f), Quaternion.Euler(0, 90, 0));
            yield return new WaitForSecondsRealtime(1f);
            var bedZone = truck.transform.Find("BedZone").GetComponent<BoxCollider>();
            // Takes the first live dog; First throws if there is no dog.
            var dog = SM.Strays.First(s => s && s.IsDog);
            // Placed 0.2 m above the bed zone's centre in world space, so it lands inside the
            // zone.
            dog.Grab.ServerRespawn(truck.transform.TransformPoint(bedZone.center)
                                   + Vector3.up * 0.2f, truck.transform.rotation, true);
            // The dog must register in the bed within 4 s and then leave it within 8 s; the run
            // carries on to the client's turn whatever these two waits report.
            yield return Until(() => dog.Grab.InBed.Value, 4,
                               "dog in the bed");
            yield return Until(() => !dog.Grab.InBed.Value, 8,
                               "dog hops out");
            yield return new WaitForSecondsRealtime(NetLap);

            Log("straynet host phases done, client's turn");
            // The 50 s hold covers the client's phases, which begin 48 s after the client first
            // sees strays and take about 18 s plus three NetLap waits.
            yield return new WaitForSecondsRealtime(50f);
            Log("straynet done");
            foreach (var s in SM.Strays)
                if (s && straySamples.TryGetValue(s.NetworkObjectId, out var st))
                    Log("stray final " + StrayNetLine(s, st));
            yield return new WaitForSecondsRealtime(3f);
            Application.Quit();
        }

        IEnumerator StrayNetClient()
        {
            // Waits up to two minutes, since the client may join and receive the strays well after
            // the host starts.
            yield return Until(() => SM && Me && Stray.All.Count > 0, 120, "strays on the client");
            if (failed) yield break;
            StartCoroutine(StrayNetSampler());
            yield return new WaitForSecondsRealtime(48f);

            // Picks the lowest-id dog not in the bed, so repeated runs pick the same dog.
            var dog = Stray.All.Where(x => x && x.IsDog && !x.Grab.InBed.Value)
                .OrderBy(x => x.NetworkObjectId).First();
            Log($"straynet client phase throw {dog.NetworkObjectId}");
            Vector3 p = dog.transform.position;
            // Stands 1.4 m toward -z from the dog and 0.3 m up, close enough to grab.
            Me.Motor.Teleport(p - Vector3.forward * 1.4f + Vector3.up * 0.3f, 0);
            yield return new WaitForSecondsRealtime(1f);
            // Retries the grab every half second until the dog is held, ten tries at most (w = 0
            // to 4.5).
            for (float w = 0; !dog.Grab.IsHeldBy(Me.OwnerClientId) && w < 5f; w += 0.5f)
            {
                Me.GrabRpc(dog.NetworkObject);
                yield return new WaitForSecondsRealtime(0.5f);
            }
            // Walks forward for two seconds while carrying, then clears the override before
            // throwing so input does not keep moving the player.
            PlayerInputReader.MoveOverride = new Vector2(0, 1);
            yield return new WaitForSecondsRealtime(2f);
            PlayerInputReader.MoveOverride = null;
            Me.ThrowRpc(Me.transform.forward + Vector3.up * 0.3f, 1f);
            yield return new WaitForSecondsRealtime(NetLap);

            // A second dog is chosen by lowest id, excluding the thrown one; First throws if the
            // client sees only one dog.
            var other = Stray.All.Where(x => x && x.IsDog && x != dog)
                .OrderBy(x => x.NetworkObjectId).First();
            Log($"straynet client phase follow {other.NetworkObjectId}");
            // Starts 3 m to the +x side of that dog and walks forward for four seconds, then waits
            // eight more.
            Me.Motor.Teleport(other.transform.position + Vector3.right * 3f + Vector3.up * 0.3f, 0);
            yield return new WaitForSecondsRealtime(3f);
            PlayerInputReader.MoveOverride = new Vector2(0, 1);
            yield return new WaitForSecondsRealtime(4f);
            PlayerInputReader.MoveOverride = null;
            yield return new WaitForSecondsRealtime(8f);
            Log("straynet client phases done");
            // Keeps logging every stray each NetLap for as long as the session runs.
            while (true)
            {
                yield return new WaitForSecondsRealtime(NetLap);
                foreach (var s in Stray.All)
                    if (s && straySamples.TryGetValue(s.NetworkObjectId, out var st))
                        Log("stray now " + StrayNetLine(s, st));
            }
        }

        IEnumerator StraysSpawnCheck()
        {
            yield return Until(() => SM.Strays.Count > 0, 5, "strays in town");
            if (failed) yield break;
            // The pause lets spawned strays fall and settle before positions are judged.
            yield return new WaitForSecondsRealtime(1.5f);

            var strays = SM.Strays.Where(x => x && x.IsSpawned).ToList();
            int cats = strays.Count(x => !x.IsDog);
            int dogs = strays.Count(x => x.IsDog);
            // Smallest distance over all pairs; with fewer than two strays it stays
            // float.MaxValue.
            float closest = float.MaxValue;
            for (int i = 0; i < strays.Count; i++)
                for (int j = i + 1; j < strays.Count; j++)
                    closest = Mathf.Min(closest, Vector3.Distance(strays[i].transform.position,
                                                                  strays[j].transform.position));
            Log($"strays: {cats} cats + {dogs} dogs, closest pair {closest:0} m: " +
                string.Join(", ", strays.Select(x => $"{x.name.Replace("(Clone)", "")} {x.transform.position:F0}")));
            // Exactly three cats and three dogs pass; any other split fails before the remaining
            // checks run.
            if (cats != 3 || dogs != 3) { Fail("strays: wanted 3 cats + 3 dogs"); yield break; }
            // Equal names count as the same breed; every spawned name carries the same "(Clone)"
            // suffix, so the comparison still tells breeds apart.
            if (strays.Select(x => x.name).Distinct().Count() != strays.Count)
            { Fail("strays: same breed twice"); yield break; }
            if (strays.Any(x => ShiftManager.InYard(x.transform.position)))
            { Fail("strays: one started in the yard"); yield break; }
            // Anything below y = -3 has dropped through the ground.
            if (strays.Any(x => x.transform.position.y < -3f))
            { Fail("strays: one fell through the world"); yield break; }
            if (strays.Any(x =>
                {
                    var anim = x.GetComponent<CritterAnim>();
                    // A stray fails if it lacks the CritterAnim component, its Animator, or a
                    // controller on that Animator.
                    return !anim || !anim.Animator || !anim.Animator.runtimeAnimatorController;
                }))
            { Fail("strays: no animator"); yield break; }
            // The bonus flag must still be false at spawn; as the last check it needs no early
            // exit.
            if (SM.StraysRescued.Value) Fail("strays: bonus already paid");
        }

        /// Every stray carried back to the yard one by one: with all six home the
        /// shelter's bonus has to be paid.
        IEnumerator StrayCheck()
        {
            SM.StartShiftRpc();
            // Counts only live strays, so destroyed entries do not satisfy the wait.
            yield return Until(() => SM.Strays.Count(x => x) >= ShiftManager.StrayCount, 30, "strays out");
            if (failed) yield break;
            // The score before any carrying, so the check at the end measures only what the
            // carrying added.
            int score = SM.TotalScore.Value, k = 0;
            // ToList copies the strays first, so changes to SM.Strays during the carrying do not
            // break the loop.
            foreach (var s in SM.Strays.Where(x => x).ToList())
            {
                Me.Motor.Teleport(s.transform.position - Vector3.forward * 1.4f + Vector3.up * 0.3f, 0);
                yield return new WaitForSecondsRealtime(0.5f);
                for (float w = 0; !s.Grab.IsHeldBy(Me.OwnerClientId) && w < 5f; w += 0.5f)
                {
                    Me.GrabRpc(s.NetworkObject);
                    yield return new WaitForSecondsRealtime(0.5f);
                }
                if (!s.Grab.IsHeldBy(Me.OwnerClientId)) { Fail("strays: couldn't pick up " + s.name); yield break; }
                // Each stray is dropped at its own yard spot 2 m apart along x: k = 0 gives x - 5,
                // k = 5 gives x + 5.
                Me.Motor.Teleport(ShiftManager.YardCenter + new Vector3(k++ * 2f - 5f, 0.3f, 0f), 0);
                yield return new WaitForSecondsRealtime(0.8f);
                Me.DropRpc();
                yield return new WaitForSecondsRealtime(1f);
                Log($"strays: {s.name} carried to the yard, home={s.IsHome}, {SM.StraysHome}/{ShiftManager.StrayCount} home");
            }
            yield return Until(() => SM.StraysRescued.Value, 5, "shelter bonus");
            if (failed) yield break;
            yield return ShotFrom(ShiftManager.YardCenter + new Vector3(0, 6, -9), ShiftManager.YardCenter, "strays_home");
            Log($"strays: bonus paid, score {score} -> {SM.TotalScore.Value}");
            // Passes if the score rose by at least StrayBonus since the start.
            if (SM.TotalScore.Value - score < ShiftManager.StrayBonus) Fail("strays: bonus not on the score");
            else Log("PASS straycheck");
            yield return new WaitForSecondsRealtime(1f);
            Application.Quit();
        }

        // ----------------------------------------------------------- perching

        /// Two dogs dropped where a dog sits by the divider on the town loop
        /// (94.45, -25.5) were lifting their front feet onto the rail and
        /// paddling there for as long as a ledge was under them; the fix
        /// targets the divider rail only. Host-only: the grab raycasts belong
        /// to whoever carries.
        IEnumerator PerchCheck()
        {
            SM.StartShiftRpc();
            yield return Until(() => SM.State.Value == ShiftState.IncidentActive
                                     && SM.Strays.Count > 0, 30, "strays out");
            if (failed) yield break;

            // The steel bar is at x 94.4 to 94.5, and each spot is 1.6 m up so the dog drops onto
            // the rail.
            var dogs = SM.Strays.Where(x => x && x.IsDog).ToList();
            // The dogs dropped one at a time on the divider rail, as per the
            // report: x 94.4/94.5 is over the steel bar and the runboard on
            // either side.
            var spots = new[] { new Vector3(94.40f, 1.6f, -26.50f),
                                new Vector3(94.50f, 1.6f, -24.45f),
                                new Vector3(94.45f, 1.6f, -28.50f) };
            int perchedAtFirst = 0, stillPerched = 0;
            Me.Motor.Teleport(new Vector3(60, 0.3f, -26), 90);
            for (int i = 0; i < spots.Length; i++)
            {
                // i % dogs.Count reuses dogs when there are fewer dogs than spots.
                var s = dogs[i % dogs.Count];
                int hops = s.LedgeHops;
                s.Grab.ServerRespawn(spots[i], Quaternion.Euler(0, 20 + 50 * i, 0), true);
                // Let it start landing, then look from the road side and
                // again a few seconds later.
                yield return new WaitForSecondsRealtime(0.7f);
                float g0 = StrayGap(s);
                // A gap of 0.1 m or more under the collider counts as perched.
                if (g0 >= 0.1f) perchedAtFirst++;
                yield return ShotFrom(s.transform.position + Vector3.left * 2.5f + Vector3.up * 0.4f,
                                      s.transform.position, $"perch_{i}_before");
                yield return new WaitForSecondsRealtime(3.5f);
                float g1 = StrayGap(s);
                if (g1 >= 0.1f) stillPerched++;
                Log($"perch {i} {s.name}: gap {g0:F2} m at 0.7 s, {g1:F2} m at 4.5 s, " +
                    $"owner {(s.Owner ? "yes" : "none")}, hops {s.LedgeHops - hops}, now {s.transform.position:F2}");
                yield return ShotFrom(s.transform.position + Vector3.left * 2.5f + Vector3.up * 0.4f,
                                      s.transform.position, $"perch_{i}_after");
            }
            // Then leave them sitting by the divider for twenty seconds to see
            // whether they climb down.
            var soak = dogs.Take(spots.Length).ToList();
            // Each soaked dog starts 1.5 m toward -x and 1 m below its rail spot, facing +x toward
            // the divider.
            for (int i = 0; i < soak.Count; i++)
                soak[i].Grab.ServerRespawn(spots[i] + new Vector3(-1.5f, -1f, 0),
                                           Quaternion.Euler(0, 90, 0), true);
            // run holds how long each dog has stayed perched without a break, worst its longest
            // such stretch, and soakHops its hop count at the start of the soak.
            var run = soak.ToDictionary(x => x, _ => 0f);
            var worst = soak.ToDictionary(x => x, _ => 0f);
            var soakHops = soak.ToDictionary(x => x, x => x.LedgeHops);
            for (float w = 0; w < 20f; w += 0.25f)
            {
                yield return new WaitForSecondsRealtime(0.25f);
                foreach (var s in soak)
                {
                    // A sample adds 0.25 s to the run only when the dog has a gap of at least 0.1
                    // m and is moving under 0.3 m/s vertically, so a dog in a fall or jump is not
                    // counted; any other sample resets the run to zero.
                    run[s] = StrayGap(s) >= 0.1f && Mathf.Abs(s.Grab.Body.linearVelocity.y) < 0.3f
                        ? run[s] + 0.25f : 0f;
                    worst[s] = Mathf.Max(worst[s], run[s]);
                }
            }
            Log("perch soak 20 s by the divider: " + string.Join(", ",
                soak.Select(x => $"{x.name} longest perch {worst[x]:F2} s, hops {x.LedgeHops - soakHops[x]}")));
            // Any dog resting on a ledge for more than 2.5 s adds one perch failure, however many
            // dogs did it.
            if (soak.Any(x => worst[x] > 2.5f)) stillPerched++;

            // Then the canal by itself: the biggest dog set on the far bank
            // lip, pointing at the water.
            var water = WaterVolume.All.FirstOrDefault();
            if (!water) { Fail("perch: no canal"); yield break; }
            var area = water.Area;
            // The rect's y maps to world z, so a rect taller than it is wide runs along z and is
            // crossed along x.
            bool wide = area.height > area.width;
            Vector3 across = wide ? Vector3.left : Vector3.back;
            Vector3 onShore = new Vector3(area.center.x, 0, area.center.y);
            float half = wide ? area.width * 0.5f : area.height * 0.5f;
            // far is 2 m past the water's edge along across, and its floor height is the bank
            // level the later steps use.
            Vector3 far = onShore + across * (half + 2f);
            Physics.Raycast(far + Vector3.up * 5f, Vector3.down, out var farFloor,
                            10f, CS.WorldMask, QueryTriggerInteraction.Ignore);
            Vector3 edge = far;
            // Steps back toward the water in 5 cm steps for up to 6 m; the first probe with no
            // floor or a floor more than 1 m below the bank marks the edge, and if none does, edge
            // stays at far.
            for (float k = 0; k < 6f; k += 0.05f)
            {
                Vector3 probe = far - across * k;
                if (!Physics.Raycast(probe + Vector3.up * 2f, Vector3.down, out var f,
                                     10f, CS.WorldMask, QueryTriggerInteraction.Ignore)
                    || f.point.y < farFloor.point.y - 1f) { edge = probe; break; }
            }
            // The dog with the longest scaled collider length along z.
            var dog = dogs.OrderByDescending(
                x => x.GetComponent<BoxCollider>().size.z * x.transform.lossyScale.z).First();
            float len = dog.GetComponent<BoxCollider>().size.z * dog.transform.lossyScale.z;
            int canalHops = dog.LedgeHops;
            // The dog's centre goes 6 cm past the edge toward the water, facing along across.
            Vector3 perch = edge - across * 0.06f;
            // Height puts the collider bottom 5 cm above the bank floor: floor 0.40 and scaled
            // height 0.60 give 0.40 + 0.05 + 0.30 = 0.75.
            perch.y = farFloor.point.y + 0.05f
                      + dog.GetComponent<BoxCollider>().size.y * dog.transform.lossyScale.y * 0.5f;
            dog.Grab.ServerRespawn(perch, Quaternion.LookRotation(across), true);
            yield return new WaitForSecondsRealtime(0.7f);
            float cg = StrayGap(dog);
            // The cross of up and across is level and square to across, so the shots look at the
            // dog side-on from 2.5 m.
            yield return ShotFrom(dog.transform.position
                                  + Vector3.Cross(Vector3.up, across) * 2.5f + Vector3.up * 0.6f,
                                  dog.transform.position, "perch_canal_before");
            yield return new WaitForSecondsRealtime(3.5f);
            // canalHops becomes the number of hops made during the 4.2 s after the drop.
            canalHops = dog.LedgeHops - canalHops;
            Log($"perch canal {dog.name} (length {len:F2}): edge {edge:F2}, gap {cg:F2} m at 0.7 s, " +
                $"{StrayGap(dog):F2} m at 4.5 s, hops {canalHops}, now {dog.transform.position:F2}, " +
                $"in the water {(bool)WaterVolume.At(dog.transform.position)}");
            yield return ShotFrom(dog.transform.position
                                  + Vector3.Cross(Vector3.up, across) * 2.5f + Vector3.up * 0.6f,
                                  dog.transform.position, "perch_canal_after");

            // Between a perch that came loose and one that was never right.
            Log($"perch: {perchedAtFirst}/{spots.Length} perched on landing, {stillPerched} still perched 4 s later");
            // A perch on the rail or in the soak is reported ahead of a hop off the canal edge.
            if (stillPerched > 0) Fail("perch: stray still hanging off a ledge");
            else if (canalHops > 0) Fail("perch: stray hopped off the canal edge");
            else Log("PASS perch");
            yield return new WaitForSecondsRealtime(1f);
            Application.Quit();
        }
    }
}
