/*
 * Runs a scripted coroutine that checks how a spawned trash bag and couch behave when dropped,
 * thrown, knocked loose or carried around a wall, the truck bed, a coworker, a canal edge and a
 * pause menu. Each check measures a position, speed or flag, logs it and compares it with a fixed
 * threshold. A breach either calls Fail and stops at once, or is added to one of three problem
 * lists that are reported together at the end of their group. One bag is spawned at the start and
 * reused by every later check. The starting player and truck placement is restored once all checks
 * pass.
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
        /// Each failure path calls Fail and then stops with yield break; the run reaches the final
        /// PASS log only if every check passes. After each awaited helper, the code tests the
        /// failed flag so that a failure set during the wait ends the run.
        /// </summary>
        IEnumerator HandlingCheck()
        {
            // These starting positions and rotations are captured so that the last steps can move
            // the truck and player back to them.
            WorkTruck truck = WorkTruck.Instance;
            Vector3 myPos = Me.transform.position;
            float myYaw = Me.transform.eulerAngles.y;
            Vector3 truckPos = truck.transform.position;
            Quaternion truckRot = truck.transform.rotation;

            // The bag spawns 1 m above HandlingSpot; without the prefab, no later check can run.
            GameObject bagGo = SpawnPrefab("CS_TrashBag", HandlingSpot + Vector3.up, Quaternion.identity);
            if (!bagGo)
            {
                Fail("handling: no trash bag prefab");
                yield break;
            }
            Grabbable bag = bagGo.GetComponent<Grabbable>();

            // Measures how far the bag has gone from a start point, using Flat2 of the offset; the
            // throw-range checks use it.
            float Went(Vector3 start) => Flat2(bag.transform.position - start).magnitude;

            // A bag let go right against a wall must not be shot away by it
            GameObject wall = GameObject.CreatePrimitive(PrimitiveType.Cube);
            wall.name = "HandlingWall";
            // The wall stands 6 m along +x from HandlingSpot. Its centre is raised 1.5 m, half of
            // its 3 m height, so that it rests on the ground. It is 0.3 m thick along x and 4 m
            // wide along z.
            wall.transform.position = new Vector3(HandlingSpot.x + 6f, GroundAt(HandlingSpot) + 1.5f, HandlingSpot.z);
            wall.transform.localScale = new Vector3(0.3f, 3f, 4f);
            // WaitForSecondsRealtime ignores Time.timeScale, so every wait in this coroutine lasts
            // real seconds even if the game's time scale changes.
            yield return new WaitForSecondsRealtime(0.3f);

            // The wall's -x face lies half its 0.3 m thickness (0.15 m) from its centre. The
            // worker stands 0.55 m back from that face and looks at it.
            Vector3 face = wall.transform.position - Vector3.right * 0.15f;
            yield return StandHolding(bag, face - Vector3.right * 0.55f, face);
            if (failed) yield break;
            Vector3 before = bag.transform.position;
            Me.DropRpc();
            yield return new WaitForSecondsRealtime(2f);
            float moved = Flat2(bag.transform.position - before).magnitude;
            Log($"handling: bag let go against a wall moved {moved:0.0} m");
            // A drop beside the wall passes if the bag moves at most 2 m horizontally in the 2 s
            // after release.
            if (moved > 2f)
            {
                Fail($"handling: a bag let go against a wall shot {moved:0.0} m");
                yield break;
            }
            // The wall is removed only after a pass, so it cannot get in the way of the throws
            // that follow.
            Destroy(wall);

            // Before the throws, the truck is moved 9 m along +z from HandlingSpot and turned 90
            // degrees.
            yield return MoveTruckWithLoad(truck, HandlingSpot + new Vector3(0f, 0f, 9f), Quaternion.Euler(0f, 90f, 0f));

            // Throw range at a light and a full wind-up
            foreach ((float power, float min, float max) in new (float, float, float)[] { (0.35f, 0.5f, 7f), (1f, 8f, 40f) })
            {
                // For each throw, the worker stands 4 m on the -x side of HandlingSpot and faces
                // +x, the same direction as the throw.
                yield return StandHolding(bag, HandlingSpot - Vector3.right * 4f, HandlingSpot + Vector3.right * NetLap);
                if (failed) yield break;
                Vector3 start = bag.transform.position;
                Me.ThrowRpc(Vector3.right, power);
                // The throw counts as landed once the bag is no longer held and its squared speed
                // is below 0.05 (about 0.22 m/s). The wait gives up after 6 s, and one more second
                // lets the bag settle before it is measured.
                yield return Until(() => !bag.IsHeld && bag.Body.linearVelocity.sqrMagnitude < 0.05f, 6f, "thrown bag to land");
                if (failed) yield break;
                yield return new WaitForSecondsRealtime(1f);
                float went = Went(start);
                Log($"handling: throw at power {power:0.00} went {went:0.0} m (from {start:F1} to {bag.transform.position:F1})");
                // The range is inclusive at both ends. For example, a full-power throw that goes
                // 6.2 m fails because the minimum is 8 m, and a light throw of 7.5 m fails because
                // the maximum is 7 m.
                if (went < min || went > max)
                {
                    Fail($"handling: a power {power:0.00} throw went {went:0.0} m (want {min}-{max})");
                    yield break;
                }
            }

            // Getting a bag into the truck bed
            BoxCollider bed = truck.BedZone;
            // BoxCollider.center is in local space, so TransformPoint converts it to the bed's
            // world-space middle. Every bed test places things relative to this point.
            Vector3 bedMid = bed.transform.TransformPoint(bed.center);
            // Stand points are offset from the bed along the truck's left (-right) direction.
            Vector3 side = -truck.transform.right;
            List<string> problems = new List<string>();
            // In each case, a power of zero or below means a plain drop, and any other power is a
            // throw aimed from the stand point at the bed's middle.
            foreach ((float dist, float power, string how) in new (float, float, string)[]
            {
                (2.3f, 0f, "let go beside"),
                (4.5f, 0.35f, "tapped from 4.5 m"),
                (NetDriveTime, 1f, "thrown from 8.5 m"),
                (2.3f, 0.35f, "tapped from beside"),
            })
            {
                Vector3 stand = bedMid + side * dist;
                yield return StandHolding(bag, stand, bedMid);
                if (failed) yield break;
                // The drop or throw is made only after StandHolding has placed the worker at the
                // stand point, facing the bed's middle.
                if (power <= 0f) Me.DropRpc();
                else Me.ThrowRpc((bedMid - stand).normalized, power);
                yield return new WaitForSecondsRealtime(2.5f);
                bool inBed = IncidentBase.Inside(bed, bag.transform.position, 0.1f);
                string where = inBed ? "in the bed" : $"not in, at {bag.transform.position - bedMid:F1} from the bed";
                Log($"handling: bag {how} the truck: {where}");
                // The soft case is picked by comparing the label text, so renaming "tapped from
                // beside" turns that case into an immediate failure.
                if (!inBed && how == "tapped from beside")
                    problems.Add($"a bag {how} the truck didn't end up in the bed");
                else if (!inBed)
                {
                    Fail($"handling: a bag {how} the truck didn't end up in the bed");
                    yield break;
                }
                // ShotFrom is called only for the drop case, from 4 m further out and 3 m up,
                // aimed at the bed.
                if (power <= 0f)
                    yield return ShotFrom(stand + side * 4f + Vector3.up * 3f, bedMid, "handling_bed_letgo");
            }

            // The bed's rim: a bag flying over must not be swallowed, one dropping in must be caught
            DeliverFunnel funnel = bed.GetComponent<DeliverFunnel>();
            // The rim height is funnel.RimY above the bed's centre in the bed's local space,
            // converted to world height.
            float rimY = bed.transform.TransformPoint(bed.center + Vector3.up * funnel.RimY).y;
            // Both bags start 1.4 m out along the side and move across the bed, because -side
            // points back over it. One starts 1.8 m above the rim, moving inward at 5 m/s and
            // upward at 3 m/s, and must not be caught. The other starts 0.8 m above the rim,
            // moving inward at 1 m/s and downward at 2 m/s, and must be caught.
            foreach ((float height, Vector3 velocity, bool shouldCatch, string how) in new (float, Vector3, bool, string)[]
            {
                (1.8f, -side * 5f + Vector3.up * 3f, false, "sailing over"),
                (0.8f, -side * 1f + Vector3.down * 2f, true, "dropping in"),
            })
            {
                bag.ServerRespawn(new Vector3(bedMid.x, rimY + height, bedMid.z) + side * 1.4f, Quaternion.identity, true);
                bag.Body.linearVelocity = velocity;
                bag.SetThrown(true);
                yield return new WaitForSecondsRealtime(2f);
                bool inBed = IncidentBase.Inside(bed, bag.transform.position, 0.1f);
                string where = inBed ? "in the bed" : $"not in, at {bag.transform.position - bedMid:F1}";
                Log($"handling: bag {how} the bed: {where}");
                // A mismatch in either direction adds a problem but does not stop the run.
                if (inBed != shouldCatch)
                    problems.Add($"a bag {how} the bed " + (inBed ? "was swallowed by it" : "wasn't caught"));
            }

            yield return StandHolding(bag, bedMid + side * 2.3f, bedMid);
            if (failed) yield break;
            // Here the bag is knocked out of the worker's hands, not dropped on purpose, and it
            // must not be counted into the bed.
            Me.ServerLetGoOfAll(Vector3.up * 2f, Vector3.up * 2f);
            yield return new WaitForSecondsRealtime(2f);
            bool knockedIn = IncidentBase.Inside(bed, bag.transform.position, 0.1f);
            Log("handling: bag knocked out of hands beside the bed: " + (knockedIn ? "in the bed" : "not in"));
            if (knockedIn)
                problems.Add("a bag knocked out of someone's hands beside the truck was put in the bed");

            // Aim assist must not throw through a coworker
            NetworkPlayer mate = NetworkPlayer.ByClient.Values.FirstOrDefault(p => p != Me);
            if (mate)
            {
                Vector3 throwFrom = bedMid + side * 8f;
                throwFrom.y = GroundAt(throwFrom) + 1.2f;
                Vector3 aim = Flat2(bedMid - throwFrom).normalized;
                // The first AimTarget call, with a clear line, must return true. The coworker is
                // then teleported 4 m along the aim line, and the second call must return false.
                // The test passes only if both hold.
                bool clearAssist = DeliverFunnel.AimTarget(bag, throwFrom, aim, out Vector3 target, Me);
                Vector3 mateAt = throwFrom + aim * 4f;
                mateAt.y = GroundAt(mateAt) + 0.1f;
                Vector3 mateWas = mate.transform.position;
                mate.TeleportRpc(mateAt, 0f);
                // Waits up to 5 s for the coworker to arrive within 0.5 m of the blocking point.
                yield return Until(() => Vector3.Distance(mate.transform.position, mateAt) < 0.5f, 5f, "coworker in the line of fire");
                if (failed) yield break;
                bool blockedOff = !DeliverFunnel.AimTarget(bag, throwFrom, aim, out target, Me);
                // The coworker is sent back right after the blocked check, before the result is
                // judged.
                mate.TeleportRpc(mateWas, 0f);
                Log("handling: aim assist at the truck: " + (clearAssist ? "on" : "off") + " with the way clear, "
                    + (blockedOff ? "off" : "on") + " with a coworker in the way");
                if (!clearAssist || !blockedOff)
                    problems.Add("the throw assist ignores a coworker in the line of fire (or doesn't aim at the truck)");
            }

            // All problems from the bed, rim, knock and aim checks are reported in one failure
            // message here.
            if (problems.Count > 0)
            {
                Fail("handling: " + string.Join("; ", problems));
                yield break;
            }

            // A bag taken out of the bed and let go beside it stays out
            Vector3 beside = bedMid + side * 2.3f;
            beside.y = GroundAt(beside) + 0.1f;
            Me.Motor.Teleport(beside, Quaternion.LookRotation(Flat2(bedMid - beside)).eulerAngles.y);
            yield return new WaitForSecondsRealtime(0.4f);
            yield return Hold(bag);
            if (failed) yield break;
            Me.Motor.Teleport(beside + side * 5f, Quaternion.LookRotation(Flat2(bedMid - beside)).eulerAngles.y);
            yield return new WaitForSecondsRealtime(0.8f);
            Vector3 near = beside + side * 0.9f;
            Me.Motor.Teleport(near, Quaternion.LookRotation(Flat2(bedMid - near)).eulerAngles.y);
            yield return new WaitForSecondsRealtime(0.8f);
            Me.DropRpc();
            yield return new WaitForSecondsRealtime(1.5f);
            bool putBack = IncidentBase.Inside(bed, bag.transform.position, 0.1f);
            Log("handling: bag unloaded from the bed and let go beside it: " + (putBack ? "back in the bed" : "stayed out"));
            if (putBack)
            {
                Fail("handling: a bag taken out of the bed and let go beside it was put back in");
                yield break;
            }

            // A couch let go beside the truck goes in the bed
            GameObject couchGo = SpawnPrefab("CS_Couch", beside + side * 2.5f + Vector3.up * 0.8f, truck.transform.rotation);
            if (couchGo)
            {
                Grabbable couch = couchGo.GetComponent<Grabbable>();
                yield return new WaitForSecondsRealtime(0.8f);
                Vector3 stand = bedMid + side * 2.6f;
                stand.y = GroundAt(stand) + 0.1f;
                Me.Motor.Teleport(stand, Quaternion.LookRotation(Flat2(bedMid - stand)).eulerAngles.y);
                // The couch is respawned 0.9 m from the worker toward the bed and 0.6 m up, turned
                // to match the truck, so that it starts within reach.
                couch.ServerRespawn(stand + Flat2(bedMid - stand).normalized * 0.9f + Vector3.up * 0.6f, truck.transform.rotation, true);
                yield return new WaitForSecondsRealtime(0.5f);
                yield return Hold(couch);
                if (failed) yield break;
                yield return new WaitForSecondsRealtime(0.8f);
                // The helped flag records whether another person held the couch at any point. The
                // flag is updated every 0.2 s for up to 8 s while the couch is still held, and it
                // is set once the couch has a helper or is held by someone other than this client.
                bool helped = couch.HasHelper;
                Me.DropRpc();
                for (float waited = 0f; couch.IsHeld && waited < 8f; waited += 0.2f)
                {
                    helped |= couch.HasHelper || (couch.IsHeld && !couch.IsHeldBy(Me.OwnerClientId));
                    yield return new WaitForSecondsRealtime(0.2f);
                }
                yield return new WaitForSecondsRealtime(2.5f);
                bool couchIn = IncidentBase.Inside(bed, couch.transform.position, 0.2f);
                string where = couchIn ? "in the bed" : $"not in, at {couch.transform.position - bedMid:F1}";
                Log($"handling: couch let go beside the truck: {where}");
                yield return ShotFrom(stand + side * 5f + Vector3.up * 3.5f, bedMid, "handling_bed_couch");
                // The non-short-circuit & gives the same result as && on these two bools. A couch
                // that misses the bed is excused only when a coworker helped carry it.
                if (!couchIn & helped)
                    Log("handling: a coworker had the other end of the couch, not counted");
                else if (!couchIn)
                {
                    Fail("handling: a couch let go beside the truck didn't end up in the bed");
                    yield break;
                }
                // The couch is despawned only on the passing path, so the rest of the run uses the
                // bag alone.
                couch.NetworkObject.Despawn(true);
            }

            // Holding reset on foot brings the player back to the truck
            Me.Motor.Teleport(HandlingSpot + new Vector3(-12f, 0f, -4f), 0f);
            yield return new WaitForSecondsRealtime(0.6f);
            float away = Vector3.Distance(Me.transform.position, truck.transform.position);
            // The reset input is held for 3.6 s. After release, the worker must end up within 6 m
            // of the truck.
            PlayerInputReader.ResetOverride = true;
            yield return new WaitForSecondsRealtime(3.6f);
            PlayerInputReader.ResetOverride = false;
            yield return new WaitForSecondsRealtime(0.4f);
            float back = Vector3.Distance(Me.transform.position, truck.transform.position);
            Log($"handling: held reset on foot {away:0} m from the truck: now {back:0.0} m from it");
            if (back > 6f)
            {
                Fail("handling: holding reset on foot didn't bring the player back to the truck");
                yield break;
            }

            // A truck reset takes its rider and load along
            List<string> resetProblems = new List<string>();
            // The bag and the worker are placed at points in the truck bed before the reset.
            bag.ServerRespawn(truck.BedPoint(0.4f, 0.4f, 0.6f), truck.transform.rotation, true);
            Me.Motor.Teleport(truck.BedPoint(-0.4f, -0.3f, 0.2f), truck.transform.eulerAngles.y);
            yield return new WaitForSecondsRealtime(1.5f);
            Vector3 truckWas = truck.transform.position;
            truck.ServerReset();
            yield return new WaitForSecondsRealtime(2f);
            float hop = Vector3.Distance(truckWas, truck.transform.position);
            bool riderKept = truck.OverBed(Me.transform.position);
            bool bagKept = IncidentBase.Inside(truck.BedZone, bag.transform.position, 0.2f);
            string riderState = riderKept ? "still in it" : $"left at {Me.transform.position:F1}";
            string bagState = bagKept ? "still in it" : $"left at {bag.transform.position:F1}";
            Log($"handling: truck reset {hop:0} m with a rider and a bag in the bed: rider {riderState}, bag {bagState}");
            // The check applies only if the reset moved the truck more than 6 m; after a smaller
            // move, a rider or bag left behind is not counted.
            if (hop > 6f && (!riderKept || !bagKept))
                resetProblems.Add("the truck reset left its rider or load behind");

            // The safe spot beside a truck parked on the canal edge
            WaterVolume water = WaterVolume.All.FirstOrDefault();
            if (water)
            {
                Rect area = water.Area;
                bool wide = area.width > area.height;
                // The Rect's x and y map to world x and z. The edge is picked on the longer side:
                // the yMax edge facing +z when the area is wider than it is tall, otherwise the
                // xMax edge facing +x.
                Vector3 edge = wide ? new Vector3(area.center.x, 0f, area.yMax) : new Vector3(area.xMax, 0f, area.center.y);
                Vector3 outward = wide ? Vector3.forward : Vector3.right;
                float doorSide = Mathf.Sign(truck.transform.InverseTransformPoint(truck.ExitPoint.position).x);
                // doorSide is +1 when the exit point is on the truck's local right. Facing the
                // truck along Cross(doorDir, up) makes its right equal doorDir. For either sign of
                // doorSide, the exit door then faces -outward, toward the water.
                Vector3 doorDir = -outward * doorSide;
                // The truck is parked 2.6 m beyond the edge, 0.6 m above the ground.
                Vector3 park = edge + outward * 2.6f;
                park.y = GroundAt(park) + 0.6f;
                yield return MoveTruckWithLoad(truck, park, Quaternion.LookRotation(Vector3.Cross(doorDir, Vector3.up)));
                Vector3 spot = truck.SafeSpotBeside();
                // The safe spot fails if it lies inside the water rectangle, or if no non-trigger
                // collider is hit within 1.5 m below a point 0.3 m above the spot. The raycast
                // uses CS.WorldMask with the CS.LayerInteractable bit removed.
                bool overWater = spot.x > area.xMin && spot.x < area.xMax && spot.z > area.yMin && spot.z < area.yMax;
                bool ground = Physics.Raycast(spot + Vector3.up * 0.3f, Vector3.down, 1.5f, CS.WorldMask & ~(1 << CS.LayerInteractable),
                    QueryTriggerInteraction.Ignore);
                Log($"handling: truck on the canal edge at {truck.transform.position:F1} (exit door {truck.ExitPoint.position:F1}): spot beside it {spot:F1}, over the water {overWater}, ground under it {ground}");
                if (overWater || !ground)
                    resetProblems.Add("the spot beside a truck parked on the canal edge is over the water");
            }

            if (resetProblems.Count > 0)
            {
                Fail("handling: " + string.Join("; ", resetProblems));
                yield break;
            }

            // A bag in a standing worker's feet
            List<string> carryProblems = new List<string>();
            // The truck goes back to the spot used for the throws, out of the way of the feet
            // test.
            yield return MoveTruckWithLoad(truck, HandlingSpot + new Vector3(0f, 0f, 9f), Quaternion.Euler(0f, 90f, 0f));
            Vector3 feetSpot = HandlingSpot - Vector3.right * 6f;
            feetSpot.y = GroundAt(feetSpot) + 0.1f;
            Me.Motor.Teleport(feetSpot, 90f);
            yield return new WaitForSecondsRealtime(0.6f);
            float standY = Me.transform.position.y;
            // The bag is spawned 0.25 m in front of the worker and 0.25 m up, into their feet.
            bag.ServerRespawn(Me.transform.position + Me.transform.forward * 0.25f + Vector3.up * 0.25f, Quaternion.identity, true);
            Vector3 bagStart = bag.transform.position;
            float peak = 0f;
            float rose = 0f;
            // For 3 real seconds, counted with unscaled delta time, the loop records the bag's
            // highest speed and the worker's largest rise above the starting height. The check
            // fails above 4 m/s or above 0.25 m.
            for (float elapsed = 0f; elapsed < 3f; elapsed += Time.unscaledDeltaTime)
            {
                peak = Mathf.Max(peak, bag.Body.linearVelocity.magnitude);
                rose = Mathf.Max(rose, Me.transform.position.y - standY);
                yield return null;
            }
            Log($"handling: bag left in a standing worker's feet: peak {peak:0.0} m/s, moved {Flat2(bag.transform.position - bagStart).magnitude:0.0} m, worker rose {rose:0.00} m");
            if (peak > 4f || rose > 0.25f)
                carryProblems.Add($"a bag in a standing worker's feet was shoved ({peak:0.0} m/s) or climbed ({rose:0.00} m)");

            // Dragging a couch through a teleport
            GameObject dragGo = SpawnPrefab("CS_Couch", feetSpot + Vector3.right * 1.6f + Vector3.up * 0.8f, Quaternion.identity);
            if (dragGo)
            {
                Grabbable couch = dragGo.GetComponent<Grabbable>();
                yield return new WaitForSecondsRealtime(0.8f);
                yield return Hold(couch);
                if (failed) yield break;
                // The worker is teleported 2 m along +z while holding the couch.
                Me.Motor.Teleport(Me.transform.position + Vector3.forward * 2f, Me.transform.eulerAngles.y);
                yield return new WaitForSecondsRealtime(0.3f);
                CharacterController mcc = Me.GetComponent<CharacterController>();
                // Each non-trigger collider of the couch must still ignore collisions with the
                // worker's CharacterController. A couch with no such colliders passes, because All
                // returns true on an empty sequence.
                bool passes = couch.GetComponentsInChildren<Collider>()
                    .Where(c => !c.isTrigger)
                    .All(c => Physics.GetIgnoreCollision(mcc, c));
                Log($"handling: dragging a couch through a teleport: carrier still passes through it {passes}");
                if (!passes)
                    carryProblems.Add("a teleport while dragging something heavy left the carrier colliding with it");
                Me.DropRpc();
                yield return new WaitForSecondsRealtime(0.5f);
                couch.NetworkObject.Despawn(true);
            }

            // Wind up, pause, let go in the menu, resume: the throw must not go off
            yield return StandHolding(bag, feetSpot, feetSpot + Vector3.right * 5f);
            if (failed) yield break;
            // The use input is held for 0.3 s to wind up. The game is then paused, the input is
            // released during the pause, and play resumes. The bag must still be in the worker's
            // hands afterward.
            PlayerInputReader.UseOverride = true;
            yield return new WaitForSecondsRealtime(0.3f);
            GameHud.Instance.SetPaused(true);
            yield return new WaitForSecondsRealtime(0.2f);
            PlayerInputReader.UseOverride = false;
            yield return new WaitForSecondsRealtime(0.3f);
            GameHud.Instance.SetPaused(false);
            yield return new WaitForSecondsRealtime(0.6f);
            bool stillHeld = bag.IsHeldBy(Me.OwnerClientId);
            Log("handling: wound up, paused, let go in the menu, resumed: " + (stillHeld ? "still holding it" : "it was thrown"));
            if (!stillHeld)
                carryProblems.Add("a throw wound up before pausing went off on resume");
            // Anything still held is dropped before the carry problems are reported.
            if (Me.Held)
            {
                Me.DropRpc();
                yield return new WaitForSecondsRealtime(0.3f);
            }

            if (carryProblems.Count > 0)
            {
                Fail("handling: " + string.Join("; ", carryProblems));
                yield break;
            }

            // Cleanup runs only after every check has passed: the bag is despawned, and the truck
            // and worker return to their starting placement.
            bag.NetworkObject.Despawn(true);
            yield return MoveTruckWithLoad(truck, truckPos, truckRot);
            Me.Motor.Teleport(myPos, myYaw);
            yield return new WaitForSecondsRealtime(1f);
            Log("handling PASS");
        }
    }
}
