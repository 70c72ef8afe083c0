/*
 * Runs three scripted test coroutines for the AutoPilot component, each steering the game directly
 * by teleporting the player, respawning objects or moving the truck, then logging measurements and
 * either calling Fail or logging a PASS. BinCheck drops one bag and throws another at a dumpster,
 * and expects the bag count to rise by one each time. BumpGeometryCheck sweeps the truck past the
 * nearest traffic car at several angles and distances, compares real collider penetration with a
 * bounds test and car.TruckTouches, then puts the truck back. CanalCheck lines strays up along a
 * canal bank, moves the player through three phases and fails if any stray enters the water. The
 * last two quit the application when they finish.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using TMPro;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.LowLevel;
using UnityEngine.InputSystem.UI;
using UnityEngine.SceneManagement;

namespace PelmeTec
{
    public partial class AutoPilot : MonoBehaviour
    {
        private IEnumerator BinCheck(DumpsterJob dj, int id)
        {
            // Set before any early exit, so it stays set even when the check is skipped or fails.
            binChecked = true;
            var box = dj.Inside;
            Vector3 nrm = box.transform.forward;
            Vector3 mid = box.transform.TransformPoint(box.center);
            float floorY = box.transform.position.y;
            // Distance from the box centre to its face plus a 0.25 m margin; a box 2 m deep gives
            // 1.25 m.
            float bagR = box.size.z * 0.5f + 0.25f;
            // Faces the player along -nrm, back toward the box, since the standing spots lie along
            // +nrm.
            float yaw = Quaternion.LookRotation(-nrm).eulerAngles.y;
            // Unity's bool conversion drops destroyed items; only the first two live bags are
            // used.
            var bags = dj.Items.Where(g => g).Take(2).ToList();
            if (bags.Count < 2) { Log($"bin check: only {bags.Count} bags outside, skipped"); yield break; }
            (Grabbable g, float d, bool thr)[] tests = { (bags[0], 0.5f, false), (bags[1], 3.5f, true) };
            foreach (var (g, d, thr) in tests)
            {
                Vector3 spot = mid + nrm * (bagR + d);
                spot.y = floorY + 0.1f;
                Me.Motor.Teleport(spot, yaw);
                // The bag is placed 0.6 m up and 0.6 m toward the box from the player, so it is in
                // front of them and within reach.
                g.ServerRespawn(spot + Vector3.up * 0.6f - nrm * 0.6f, g.transform.rotation, true);
                yield return new WaitForSecondsRealtime(0.4f);
                // Retries the grab every 0.5 s while w runs 0 to 4.5, which gives at most ten
                // attempts.
                for (float w = 0; !g.IsHeldBy(Me.OwnerClientId) && w < 5f; w += 0.5f)
                {
                    Me.GrabRpc(g.NetworkObject);
                    yield return new WaitForSecondsRealtime(0.5f);
                }
                if (!g.IsHeldBy(Me.OwnerClientId)) { Fail("bin check: couldn't pick up a bag"); yield break; }
                yield return new WaitForSecondsRealtime(0.6f);
                int held = dj.Bags();
                Vector3 lifted = g.transform.position;
                if (thr) Me.ThrowRpc(-nrm, 1f); else Me.DropRpc();
                yield return new WaitForSecondsRealtime(2.5f);
                Log($"bin check: {(thr ? "thrown" : "let go")} from {d + bagR:0.0} m (bag at {lifted - mid:F2} from the box centre), landed at {g.transform.position - mid:F2}, bags in {held}->{dj.Bags()}, me at {Me.transform.position - mid:F2}");
                // A screenshot is taken only for the dropped bag, from 5 m out, 3 m to the side
                // and 3 m up.
                if (!thr) yield return ShotFrom(mid + nrm * 5f + box.transform.right * 3f + Vector3.up * 3f, mid, $"j{id:00}_bin_dropped");
                if (dj.Bags() != held + 1) { Fail($"bin check: a bag {(thr ? "thrown at" : "let go against")} the dumpster didn't go in"); yield break; }
            }
        }

        // ------------------------------------------------------ truck/car bump geometry

        public IEnumerator BumpGeometryCheck()
        {
            // Needs the truck and at least one traffic car before anything can be measured.
            yield return Until(() => WorkTruck.Instance && FindObjectsByType<TrafficCar>(FindObjectsSortMode.None).Length != 0, 30, "truck + traffic");
            if (failed) yield break;
            WorkTruck truck = WorkTruck.Instance;
            // Uses the car closest to the truck.
            TrafficCar car = FindObjectsByType<TrafficCar>(FindObjectsSortMode.None).OrderBy(c => Vector3.Distance(c.transform.position, truck.transform.position)).First();
            // Trigger colliders are excluded because they never physically touch.
            Collider[] tCols = truck.GetComponentsInChildren<Collider>().Where(c => !c.isTrigger).ToArray();
            Collider[] cCols = car.GetComponentsInChildren<Collider>().Where(c => !c.isTrigger).ToArray();
            void Place(Vector3 pos, Quaternion rot)
            {
                truck.transform.SetPositionAndRotation(pos, rot);
                // Pushes the new transform into the physics scene so that collider bounds read the
                // moved pose at once.
                Physics.SyncTransforms();
            }
            // Exact penetration test between the actual collider shapes, used as the ground truth.
            bool Overlapping() => tCols.Any(a => cCols.Any(b => Physics.ComputePenetration(a, a.transform.position, a.transform.rotation, b, b.transform.position, b.transform.rotation, out _, out _)));
            // World axis-aligned bounds grow when rotated, so this can report contact while a gap
            // remains.
            bool OldAabbTouches() => tCols.Any(a => cCols.Any(b => a.bounds.Intersects(b.bounds)));
            Vector3 truckPos = truck.transform.position;
            Quaternion truckRot = truck.transform.rotation;
            bool wasKinematic = truck.Body.isKinematic;
            truck.Body.isKinematic = true;
            int placements = 0, oldNear = 0, newNear = 0, missed = 0, touching = 0;
            float oldGap = 0f, newGap = 0f;
            Quaternion carRot = car.transform.rotation;
            Vector3 carPos = car.transform.position;
            Vector3 carRight = car.transform.right;
            float y = truck.transform.position.y;
            foreach (float yaw in new[] { 0f, 20f, 45f, 70f, 90f, 135f })
            {
                // 23 distances times 6 yaws gives 138 placements, each offset sideways from the
                // car at the truck's own height.
                for (float d = 1.5f; d <= 7f; d += 0.25f)
                {
                    Quaternion rot = carRot * Quaternion.Euler(0, yaw, 0);
                    Vector3 pos = new Vector3(carPos.x, y, carPos.z) + carRight * d;
                    Place(pos, rot);
                    bool overlap = Overlapping();
                    bool oldHit = OldAabbTouches();
                    bool newHit = car.TruckTouches(truck);
                    float gap = 0f;
                    // For a clear placement, gap is found by sliding toward the car in 5 cm steps
                    // until the first overlap, for example 0.15 on the third step; with no overlap
                    // it ends near 3.
                    if (!overlap)
                    {
                        for (gap = 0.05f; gap < 3f; gap += 0.05f)
                        {
                            Place(pos - carRight * gap, rot);
                            if (Overlapping()) break;
                        }
                        // Returns to the sweep pose so the counts below refer to it.
                        Place(pos, rot);
                    }
                    placements++;
                    if (overlap)
                    {
                        touching++;
                        // A real overlap that TruckTouches did not report.
                        if (!newHit) { missed++; Log($"bumpgeo: MISSED overlap yaw {yaw} d {d:0.00}"); }
                    }
                    // A near miss is a reported contact without a real overlap; the widest such
                    // gap is kept for each test.
                    if (!overlap && oldHit) { oldNear++; oldGap = Mathf.Max(oldGap, gap); }
                    if (!overlap && newHit) { newNear++; newGap = Mathf.Max(newGap, gap); }
                }
            }
            Place(truckPos, truckRot);
            truck.Body.isKinematic = wasKinematic;
            Log($"bumpgeo: {placements} truck/car placements ({car.name}, half {car.HalfWidth:0.00}x{car.HalfLength:0.00}), {touching} really touching");
            Log($"bumpgeo: old world-AABB test billed {oldNear} near misses, widest gap {oldGap:0.00} m");
            Log($"bumpgeo: new footprint test billed {newNear} near misses, widest gap {newGap:0.00} m; missed {missed} real overlaps");
            // Passes only if the new test catches every real overlap and reports contact no more
            // than 0.3 m away.
            if (missed > 0 || newGap > 0.3f) { Fail("bumpgeo: fender-bender test wrong"); yield break; }
            Log("PASS bumpgeocheck");
            yield return new WaitForSecondsRealtime(1f);
            Application.Quit();
        }

        // ------------------------------------------------------ strays run from the cart

        public IEnumerator CanalCheck()
        {
            SM.StartShiftRpc();
            // Waits until at least eight strays still exist.
            yield return Until(() => SM.Strays.Where(s => s).Count() >= 8, 30, "strays out");
            if (failed) yield break;
            WaterVolume canal = WaterVolume.All.FirstOrDefault();
            if (!canal) { Fail("canal: no canal"); yield break; }
            Rect cr = canal.Area;
            bool canalTall = cr.height > cr.width;
            Vector3 cAcross = canalTall ? Vector3.left : Vector3.back;
            Vector3 cAlong = canalTall ? Vector3.forward : Vector3.right;
            float cHalf = canalTall ? cr.width * 0.5f : cr.height * 0.5f;
            // A point on the bank 2 m beyond the canal's half-width.
            Vector3 cBank = new Vector3(cr.center.x, 0, cr.center.y) + cAcross * (cHalf + 2);
            Physics.Raycast(cBank + Vector3.up * 5, Vector3.down, out RaycastHit cFloor, NetLap, CS.WorldMask, QueryTriggerInteraction.Ignore);
            Vector3 cRow = cBank;
            // Steps toward the water in 5 cm steps until the ray misses or lands more than 1 m
            // below the bank, which marks the edge; if no edge is found within 6 m, cRow stays at
            // cBank.
            for (float i = 0; i < 6; i += 0.05f)
            {
                Vector3 p = cBank - cAcross * i;
                if (!Physics.Raycast(p + Vector3.up * 2, Vector3.down, out RaycastHit h, NetLap, CS.WorldMask, QueryTriggerInteraction.Ignore) || h.point.y < cFloor.point.y - 1) { cRow = p; break; }
            }
            cRow.y = cFloor.point.y;
            var cDogs = SM.Strays.Where(x => x).ToList();
            for (int i = 0; i < cDogs.Count; i++)
            {
                Stray s = cDogs[i];
                // Spaces the strays 3 m apart, centred along the canal, 1.4 m back from the edge;
                // with eight strays the offsets run from -10.5 to 10.5.
                Vector3 p = cRow + cAcross * 1.4f + cAlong * ((i - (cDogs.Count - 1) * 0.5f) * 3f);
                // Lifts each stray by half its scaled box height so its bottom sits 0.1 m above
                // the bank.
                p.y = cFloor.point.y + 0.1f + s.GetComponent<BoxCollider>().size.y * s.transform.lossyScale.y * 0.5f;
                s.Grab.ServerRespawn(p, Quaternion.LookRotation(-cAcross), true);
            }
            // Snapshot of WalkBlocks for the before-and-after log.
            var cAt = cDogs.ToDictionary(x => x, x => x.WalkBlocks);
            var wet = new HashSet<Stray>();
            // Wait out a phase, noting every stray that gets into the canal.
            IEnumerator Watch(float secs, string phase)
            {
                // Unscaled time keeps each phase's length fixed whatever the time scale.
                for (float t = 0; t < secs; t += Time.unscaledDeltaTime)
                {
                    foreach (var s in cDogs)
                        if (s && canal.Contains(s.transform.position) && wet.Add(s)) Log($"canal: {s.name} in the water ({phase})");
                    yield return null;
                }
            }
            // Spook phase: the player stands 3.2 m inland of the row, facing the water.
            Me.Motor.Teleport(cRow + cAcross * 3.2f, Quaternion.LookRotation(-cAcross).eulerAngles.y);
            yield return Watch(1, "spook");
            yield return ShotFrom(cRow + cAcross * 6 + Vector3.up * 3 - cAlong * 4, cRow + cAcross * 0.5f, "canal_spook");
            yield return Watch(6, "spook");
            int adopted = cDogs.Count(s => s.Owner.Following == Me);
            // Call phase: the player is put past the far side of the canal, facing back across it.
            Me.Motor.Teleport(cRow - cAcross * (cHalf * 2 + 2.5f) + Vector3.up * 0.3f, Quaternion.LookRotation(cAcross).eulerAngles.y);
            yield return Watch(1.5f, "call");
            yield return ShotFrom(cRow + cAcross * 6 + Vector3.up * 3 - cAlong * 4, cRow + cAcross * 0.5f, "canal_call");
            yield return Watch(6.5f, "call");
            // Counts strays not following the player after the call.
            int stayed = cDogs.Count(s => s.Owner.Following != Me);
            // Wander phase: the player is moved 40 m away so the strays act on their own.
            Me.Motor.Teleport(cRow + cAcross * 40 + Vector3.up * 0.3f, 0f);
            yield return Watch(20, "wander");
            yield return ShotFrom(cRow + cAcross * 6 + Vector3.up * 3 - cAlong * 4, cRow + cAcross * 0.5f, "canal_wander");
            Log($"canal: {adopted} dogs adopted the worker, {stayed} still with them across the water; walk blocks {string.Join(", ", cDogs.Select(s => $"{s.name} {cAt[s]}->{s.WalkBlocks}"))}; in the water: {wet.Count}");
            // A stray that entered the water in any phase fails the check.
            if (wet.Count > 0) Fail($"canal: {wet.Count} strays walked into the canal");
            else Log("PASS canal");
            yield return new WaitForSecondsRealtime(1f);
            Application.Quit();
        }
    }
}
