/*
 * Scripts trailer shots as coroutines on one partial MonoBehaviour. Each Shot coroutine first
 * secures a job (NextJob or EnsureJob) and returns early once `failed` is set. It then stages the
 * truck, crew and props, points a camera with CamWatch, CamFollow or CamDolly, and hands Take a
 * clip name, a length in seconds and an optional coroutine of timed crew beats. Helpers shared
 * across the shots, such as CarryPair, Launch and EmoteLater, are started either inline or through
 * StartCoroutine so they run alongside a take. The drive shot holds PlayerInputReader.MoveOverride
 * for the length of each take, and the key couch shot takes an entry out of hudKeep while it runs.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Unity.Netcode;
using UnityEngine;

namespace PelmeTec
{
    /// Autoplay for trailers.
    public partial class AutoPilot : MonoBehaviour
    {
        // --- pair carry -------------------------------------------------------

        IEnumerator CarryPair(Grabbable g, NetworkPlayer a, NetworkPlayer b, Vector3 towards)
        {
            // The two grip ends come from GripEnd called with opposite points. The first point
            // mirrors `towards` through the prop's position, so `a` gets the far side and `b` the
            // near side. For example, with the prop at the origin and `towards` at (5,0,0), `a`
            // asks for (-5,0,0) and `b` for (5,0,0).
            var at = g.transform.position;
            var gaE = g.GripEnd(at + (at - towards));   // grip on the side away from the target
            var gbE = g.GripEnd(towards);
            // If the two ends lie within 0.1 m of each other (a squared distance under 0.01), the
            // grips fall back to points NetLap to the left and right on the world x axis.
            if ((gaE - gbE).sqrMagnitude < 0.01f)
            {
                // both grips came out the same — carriers take the ends along x instead
                gaE = g.GripEnd(at + Vector3.left * NetLap);
                gbE = g.GripEnd(at + Vector3.right * NetLap);
            }
            // Outward is the horizontal unit direction from the prop's centre to a grip end. It
            // becomes a zero vector if the end sits straight above or below the centre, and the
            // 0.8 m offset then drops out.
            Vector3 Outward(Vector3 end) => Flat(end - at).normalized;
            // Each carrier is placed 0.8 m beyond its own grip and 0.2 m up, with the prop
            // position as the point of reference.
            Tp(a, gaE + Outward(gaE) * 0.8f + Vector3.up * 0.2f, at);
            Tp(b, gbE + Outward(gbE) * 0.8f + Vector3.up * 0.2f, at);
            // The grabs are staggered by half a second, so `a` sends its grab before `b` joins the
            // same object.
            yield return Settle(0.6f);
            Cmd(a, "grab " + g.NetworkObjectId);
            yield return Settle(0.5f);
            Cmd(b, "grab " + g.NetworkObjectId);
            // Polls every 0.2 s until HasHelper turns true or about 3 s pass. A second carrier
            // that never attaches is not treated as an error; the log line below records the
            // outcome.
            for (float t = 0; t < 3 && !g.HasHelper; t += 0.2f) yield return Settle(0.2f);
            // The carriers' distance is measured on the flat plane via Flat2, so height
            // differences are ignored.
            Log($"trailer carry {g.DisplayName}: held={g.IsHeld} helper={g.HasHelper}, carriers {Vector3.Distance(Flat2(a.transform.position), Flat2(b.transform.position)):F2} m apart");
        }

        // --- the drive, three angles ------------------------------------------

        IEnumerator ShotDrive()
        {
            // From the lobby a job has to be started before the truck can be staged; if that
            // fails, the shot stops.
            if (SM.State.Value == ShiftState.Lobby)
            {
                yield return NextJob();
                if (failed) yield break;
            }
            var crew = Crew;
            var start = new Vector3(21.5f, 0, -52);
            // Crew member i sits on seat (i-1)%3, so members 1 to 3 get the three seats and a
            // fifth member would share seat 0 with member 1.
            var seats = new (float x, float z)[] { (-0.6f, -0.5f), (0.6f, -0.1f), (-0.2f, 0.55f) };
            // Every take re-parks the truck at `start` and re-seats the crew, so the three angles
            // begin from the same state.
            for (int take = 0; take < 3; take++)
            {
                yield return HostOut();
                ParkTruck(start, 0f);
                yield return Settle(0.6f);
                // Crew[0] is skipped here because the shot controls it through HostOut and HostIn.
                for (int i = 1; i < crew.Count; i++)
                    Tp(crew[i], Truck.BedPoint(seats[(i - 1) % 3].x, seats[(i - 1) % 3].z, 0.3f),
                        Truck.transform.position + Truck.transform.forward * 20);
                Grabbable gary = SM.GaryCone;
                // The cone is respawned on the bed at a fixed bed point and yaw each take; if
                // GaryCone is missing, the third camera falls back to following the truck.
                if (gary) gary.ServerRespawn(Truck.BedPoint(0.55f, -0.75f, 0.5f), Quaternion.Euler(0, 270, 0), true);
                yield return HostIn();
                if (failed) yield break;
                yield return Settle(1f);

                // Only the y component of the move override differs between takes (0.6, 0.55,
                // 0.4). It stays set through the take and is cleared at the bottom of the loop
                // before the next take re-stages.
                var steer = take == 0 ? new Vector2(0, 0.6f)     // front: tail on screen
                          : take == 1 ? new Vector2(0, 0.55f)    // side: bed profile across
                          : new Vector2(0, 0.4f);                // gary: barely moving, his beat
                PlayerInputReader.MoveOverride = steer;
                if (take == 0)
                {
                    // down the road ahead of the truck
                    var cam = start + Vector3.forward * 36f + Vector3.left * 5.5f + Vector3.up * 1.3f;
                    // The camera stands fixed 36 m up the road from `start`. Its target is a
                    // lambda, so the truck's current position is read each time it is invoked.
                    CamWatch(cam, () => Truck.transform.position + Vector3.up * 1.8f, 7, 34);
                    yield return Take("drive_front", 6.5f, Honk(at: 3.2f));
                }
                else if (take == 1)
                {
                    // abeam of the truck, following it
                    CamFollow(() => Truck.transform.position + Vector3.up * 1.2f,
                        new Vector3(9f, 1.5f, 3f), 7, 40, true, () => Truck.transform.rotation, 3f, Vector3.zero);
                    // The offset and rotation lambda both use the truck, so the camera stays abeam
                    // as the truck turns.
                    yield return Take("drive_side", 5.5f, BedWave(crew));
                }
                else
                {
                    // close on Gary, a little above him
                    CamFollow(() => gary ? gary.transform.position : Truck.transform.position,
                        new Vector3(1.6f, 1.6f, -3.4f), 6, 42, true, () => Truck.transform.rotation, 6f, Vector3.up * 0.3f);
                    yield return Take("drive_gary", 5f, null);
                }
                PlayerInputReader.MoveOverride = null;
            }
            // After the third take, HostOut runs once more.
            yield return HostOut();
        }

        /// <summary>
        /// Two HornRpc calls 0.4 s apart, starting `at` seconds into the take.
        /// </summary>
        IEnumerator Honk(float at)
        { yield return new WaitForSeconds(at); Me.HornRpc(); yield return new WaitForSeconds(0.4f); Me.HornRpc(); }
        IEnumerator BedWave(List<NetworkPlayer> c)
        {
            yield return new WaitForSeconds(0.8f);
            // Starts at index 1, so crew[0] never waves. Crew[2] plays emote 2 and the rest play
            // emote 0, each 0.3 s after the last.
            for (int i = 1; i < c.Count; i++)
            { Emote(c[i], i == 2 ? 2 : 0); yield return new WaitForSeconds(0.3f); }
        }

        // --- tree: cuts and one log out ---------------------------------------

        IEnumerator ShotTree()
        {
            yield return EnsureJob(1);
            if (failed) yield break;
            // This is a direct cast, so if the active incident is not a TreeIncident it throws
            // InvalidCastException.
            var tree = (TreeIncident)SM.Active;
            var crew = Crew;
            ParkTruck(new Vector3(-75.8f, 0, 37.5f), 200f);
            var saw = ToolOf(ToolType.Chainsaw);

            // The sawyer's stand spot is 0.8 m along +x and 2.6 m along -z from the first cut
            // point. The off-camera cuts below use the same offset.
            var cp = tree.CutPoints[0];
            var cpos = cp.transform.position;                    // first cut point
            var stand = cpos + new Vector3(0.8f, 0, -2.6f);
            Tp(crew[0], stand + Vector3.up * 0.2f, cpos);
            yield return Settle(0.5f);
            yield return Give(crew[0], saw.GetComponent<Grabbable>());
            Tp(crew[0], stand + Vector3.up * 0.2f, cpos);
            if (crew.Count > 1) Tp(crew[1], stand + new Vector3(-4.5f, 0.2f, -3.5f), stand);
            if (crew.Count > 2) Tp(crew[2], stand + new Vector3(2.8f, 0.2f, -2.2f), cpos);
            if (crew.Count > 3) Tp(crew[3], cpos + new Vector3(-4f, 0.2f, 3f), cpos);
            yield return Settle(0.8f);

            // `to` points from the stand to the cut and `across` is horizontal at right angles to
            // it. OpenSide picks the side that the dolly is pushed toward.
            var across = Vector3.Cross(Vector3.up, Flat(cpos - stand).normalized);
            var to = Flat(cpos - stand).normalized;
            var open = OpenSide(stand, across);
            var target = cpos + Vector3.up * 0.6f;
            // The camera dollies from 1.8 m behind and 2.2 m to the side to 1 m behind and 1.6 m
            // to the side, looking at a fixed point 0.6 m above the cut.
            CamDolly(stand - to * 1.8f + open * 2.2f + Vector3.up * 2f,
                stand - to * 1f + open * 1.6f + Vector3.up * 1.8f, target, target, 5f, 42f);
            // TargetIndex maps the cut point to the index that both the "tool" command in TreeCrew
            // and UseToolRpc take.
            int idx = TargetIndex(tree.NetworkObject, cp);
            yield return Take("tree_saw", 5f, TreeCrew(crew, tree.NetworkObjectId, idx));

            // the remaining cuts, off camera
            for (int i = 1; i < tree.CutPoints.Length; i++)
            {
                // Each remaining cut calls UseToolRpc once per frame with that frame's deltaTime,
                // stopping when the point reports Done or after 8 s of frame time.
                var pt = tree.CutPoints[i];
                Tp(crew[0], pt.transform.position + new Vector3(0.8f, 0.2f, -2.6f), pt.transform.position);
                yield return Settle(0.3f);
                int k = TargetIndex(tree.NetworkObject, pt);
                for (float hit = 0; hit < 8 && !pt.Done; hit += Time.deltaTime)
                { Me.UseToolRpc(tree.NetworkObject, k, Time.deltaTime); yield return null; }
            }
            // Gives the tree up to 6 for IsCut to become true before the shot is marked failed.
            yield return Until(() => tree.IsCut.Value, 6, "tree cut into logs");
            if (failed) yield break;
            Cmd(crew[0], "drop");
            yield return Settle(1.5f);

            // The log carry: the heaviest log still lying about.
            var log = FindObjectsByType<Grabbable>(FindObjectsSortMode.None)
                .Where(g => g.Kind == GrabKind.Log && !g.Collected)
                .OrderByDescending(g => g.Body.mass).FirstOrDefault();
            // The log picked is the non-collected Log-kind grabbable with the largest Body.mass,
            // or null if none exists. The carry needs it plus at least three crew.
            if (log && crew.Count > 2)
            {
                // The target is 6 m toward -x, so CarryPair gives crew[1] the +x grip and crew[2]
                // the -x grip, and both then walk toward -x.
                var spot = log.transform.position + new Vector3(-6, 0, 0);
                yield return CarryPair(log, crew[1], crew[2], spot);
                var lp = log.transform.position;
                Tp(crew[0], lp + new Vector3(2.5f, 0.2f, -3f), lp);
                Walk(crew[1], Vector3.left, 4f, false);
                Walk(crew[2], Vector3.left, 4f, false);
                // `log ? … : lp` uses Unity's null check, so the camera holds at the last known
                // spot if the log object is destroyed mid-take.
                CamFollow(() => log ? log.transform.position : lp,
                    new Vector3(0.5f, 1.8f, -7.5f), 5f, 40f, false, null, 2.5f, Vector3.up * 0.6f);
                yield return Take("tree_log", 4.5f, EmoteLater(crew[0], 5, at: 1.2f));
                Stop(crew[1]); Stop(crew[2]);
                DropAll();
            }
        }
        /// The crew's beats across the saw take: the first cut, then two emotes.
        IEnumerator TreeCrew(List<NetworkPlayer> c, ulong treeId, int idx)
        {
            // Half a second into the take, the sawyer gets a "tool" command with the tree's id,
            // the cut index and 4.2.
            yield return new WaitForSeconds(0.5f);
            Cmd(c[0], $"tool {treeId} {idx} 4.2");
            if (c.Count > 1) Emote(c[1], 4);
            yield return new WaitForSeconds(1.5f);
            if (c.Count > 2) Emote(c[2], 5);       // cheer
        }
        /// Fires an emote on one player partway into a take.
        IEnumerator EmoteLater(NetworkPlayer p, int e, float at)
        { yield return new WaitForSeconds(at); Emote(p, e); }

        // --- geyser -----------------------------------------------------------

        IEnumerator ShotGeyser()
        {
            yield return EnsureJob(2);
            if (failed) yield break;
            var gey = (WaterIncident)SM.Active;
            var crew = Crew;
            ParkTruck(new Vector3(-28.5f, 0, 8), 200f);

            // Uses the Geyser child if present and otherwise the incident itself, and pins the
            // height to 0.2.
            var stock = gey.Geyser ? gey.Geyser.transform.position : gey.transform.position;
            stock.y = 0.2f;
            Log($"trailer geyser at {stock:F1}");
            // u is (0.707, 0, -0.707), and Cross(up, u) gives across = (-0.707, 0, -0.707), so the
            // crew spread along that line while the camera sits along u.
            var u = new Vector3(1, 0, -1).normalized;     // toward the camera
            var across = Vector3.Cross(Vector3.up, u);
            if (crew.Count > 1) Tp(crew[1], stock + across * 4.5f + Vector3.up * 0.2f, stock);
            if (crew.Count > 2) Tp(crew[2], stock - across * 5f + u * 0.5f + Vector3.up * 0.2f, stock);
            Tp(crew[0], stock + u * 2f + across * 5.5f + Vector3.up * 0.2f, stock);
            if (crew.Count > 3) Tp(crew[3], stock + u * 3.5f - across * 3.2f + Vector3.up * 0.2f, stock);
            yield return Settle(1f);

            // The camera moves in from 11 m to 9.5 m along u over 6 s, while the look point rises
            // from 2.5 m to 4 m above the geyser to follow the launch.
            CamDolly(stock + u * 11f + Vector3.up * 1.2f, stock + u * 9.5f + Vector3.up * 1.4f,
                stock + Vector3.up * 2.5f, stock + Vector3.up * 4f, 6, 46);

            yield return Take("geyser", 6f, GeyserCrew(crew, stock));
        }

        /// <summary>
        /// Timeline: at 0.4 s crew[1] moves in and is launched with 13 up; at 1.3 s crew[2] follows
        /// with 16 up; at 2.7 s crew[0] and crew[3] emote. Launch runs through StartCoroutine, so
        /// the timeline does not wait for it.
        /// </summary>
        IEnumerator GeyserCrew(List<NetworkPlayer> c, Vector3 stock)
        {
            yield return new WaitForSeconds(0.4f);
            if (c.Count > 1) { Go(c[1], stock, false); StartCoroutine(Launch(c[1], stock, 13)); }
            yield return new WaitForSeconds(0.9f);
            if (c.Count > 2) { Go(c[2], stock, true); StartCoroutine(Launch(c[2], stock, 16)); }
            yield return new WaitForSeconds(1.4f);
            Emote(c[0], 6);
            if (c.Count > 3) Emote(c[3], 5);
        }

        /// Fling someone up and toward a point once they are close to it, or after 1.6 s at the latest.
        IEnumerator Launch(NetworkPlayer p, Vector3 at, float up)
        {
            for (float t = 0; t < 4; t += Time.deltaTime)
            {
                // Fires the first frame the player is within 3.2 m of the point on the flat plane,
                // or once t passes 1.6 s. The 4 s loop bound is therefore never the exit in
                // practice.
                if (Vector3.Distance(Flat2(p.transform.position), Flat2(at)) < 3.2f || t > 1.6f)
                { p.ServerFling(Flat(at - p.transform.position).normalized * 2.5f + Vector3.up * up); yield break; }
                yield return null;
            }
        }

        // --- couch carry, two angles ------------------------------------------

        IEnumerator ShotKeyCouch()
        {
            yield return EnsureJob(7);
            if (failed) yield break;
            // Removed while the couch takes run and added back on the last line.
            hudKeep.Remove("DamagePopupCanvas");
            var crew = Crew;
            // Only the first object tagged "couch" is used. Without a couch or with fewer than two
            // crew, the shot ends here.
            var couch = Tagged("couch").FirstOrDefault();
            if (!couch || crew.Count < 2) yield break;
            var cp = couch.transform.position; var cq = couch.transform.rotation;
            // `to` is the flat direction from the couch toward the truck's position before
            // ParkTruck moves it, and the whole layout is built on that axis.
            var to = Flat(Truck.transform.position - cp).normalized;
            var side = OpenSide(cp + to * 3f, Vector3.Cross(Vector3.up, to));
            // Parks the truck 6.5 m back from the couch along -to and 3.6 m out on the open side,
            // yawed to face along `to`.
            ParkTruck(cp - to * 6.5f + side * 3.6f, Quaternion.LookRotation(to).eulerAngles.y);
            yield return Settle(1f);
            Log($"trailer keycouch: couch at {cp:F1}, walking along {to:F1}, road side {side:F1}");
            for (int angle = 0; angle < 2; angle++)
            {
                // Before the second angle, everything is dropped and the couch is respawned at its
                // recorded position and rotation, 0.3 m higher, so both takes start alike.
                if (angle > 0)
                {
                    // put the couch back where the first take found it
                    DropAll();
                    yield return Settle(0.5f);
                    couch.ServerRespawn(cp + Vector3.up * 0.3f, cq, true);
                    yield return Settle(1f);
                }
                // Carrying toward cp + to·NetLap puts crew[0] on the grip facing away from the
                // truck side and crew[1] on the near grip.
                yield return CarryPair(couch, crew[0], crew[1], cp + to * NetLap);
                if (crew.Count > 2) Tp(crew[2], cp - to * 2.8f + side * 0.2f + Vector3.up * 0.2f, cp + to * 8f + side * 2f);
                if (crew.Count > 3)
                {
                    var cushion = Tagged("cushion").FirstOrDefault();
                    if (cushion)
                    {
                        Tp(crew[3], cp - to * 4.4f - side * 0.9f + Vector3.up * 0.2f, cp + to * 5f);
                        yield return Settle(0.3f);
                        yield return Give(crew[3], cushion);
                    }
                }
                yield return Settle(0.5f);
                var cam = angle == 0
                    ? cp + to * 8f + side * 5f + Vector3.up * 0.8f
                    : cp + to * 6.5f + side * 4.2f + Vector3.up * 0.5f;
                // The watch point sits 1.2 m behind the couch along `to` and 1.1 m up.
                // Field-of-view-like values differ per angle: 40 for the first and 46 for the
                // second.
                CamWatch(cam, () => (couch ? couch.transform.position : cp) - to * 1.2f + Vector3.up * 1.1f, 6f, angle == 0 ? 40f : 46f);
                // The two carriers and crew[3] walk; crew[2] stays put and waves.
                foreach (var p in crew.Take(2)) Walk(p, to, 4.5f, false);
                if (crew.Count > 3) Walk(crew[3], to, 4.5f, false);
                // BodyInCarry runs in parallel over the same 4.5 s as the take.
                StartCoroutine(BodyInCarry(couch, crew[0], crew[1], 4.5f));
                // 'a' + angle gives clip names keycouch_a and keycouch_b. KeyCouchWave gets null
                // when there are fewer than three crew.
                yield return Take("keycouch_" + (char)('a' + angle), 4.5f, KeyCouchWave(crew.Count > 2 ? crew[2] : null));
                foreach (var p in crew) Stop(p);
            }
            DropAll();
            hudKeep.Add("DamagePopupCanvas");
        }

        /// Measures over a carry how far each carrier's chest sits from the prop's solid colliders
        /// and how often they walk or animate backwards, then logs it per carrier.
        IEnumerator BodyInCarry(Grabbable g, NetworkPlayer a, NetworkPlayer b, float seconds)
        {
            // Only enabled, non-trigger colliders that are not concave MeshColliders are kept,
            // since Collider.ClosestPoint supports only box, sphere, capsule and convex mesh
            // colliders.
            var cols = g.GetComponentsInChildren<Collider>()
                .Where(x => x.enabled && !x.isTrigger && (!(x is MeshCollider mc) || mc.convex)).ToArray();
            var gaps = new Dictionary<NetworkPlayer, List<float>> { [a] = new List<float>(), [b] = new List<float>() };
            var reversed = new Dictionary<NetworkPlayer, int> { [a] = 0, [b] = 0 };
            var backing = new Dictionary<NetworkPlayer, int> { [a] = 0, [b] = 0 };
            for (float t = 0; t < seconds; t += Time.deltaTime)
            {
                foreach (var p in gaps.Keys)
                {
                    // The sample point is 1.05 m above the player's transform position.
                    var chest = p.transform.position + Vector3.up * 1.05f;
                    float nearest = float.MaxValue;
                    foreach (var col in cols)
                    {
                        float dist = (col.ClosestPoint(chest) - chest).magnitude;
                        // ClosestPoint returns the point itself when it lies inside a collider, so
                        // a zero distance is recorded as -0.1 to mark the chest as inside.
                        if (dist < 0.001f) dist = -0.1f;     // inside the collider
                        nearest = Mathf.Min(nearest, dist);
                    }
                    // Every sample has 0.15 subtracted. For example, a chest 0.5 m from the
                    // surface logs 0.35, and one inside logs -0.25.
                    gaps[p].Add(nearest - 0.15f);
                    // Counts frames where the motor's forward speed is below -0.5. The next check
                    // counts frames where the Animator's AnimSpeed float is negative.
                    if (p.Motor.ForwardSpeed < -0.5f) backing[p]++;
                    if (p.TryGetComponent<PlayerAnimation>(out var anim) && anim.Animator && anim.Animator.GetFloat("AnimSpeed") < 0f)
                        reversed[p]++;
                }
                yield return null;
            }
            foreach (var kv in gaps)
            {
                // The median takes index Count/2 of the sorted gaps, so with 4 samples it is the
                // third smallest. "inside" counts the negative samples.
                var sorted = kv.Value.OrderBy(x => x).ToList();
                if (sorted.Count == 0) continue;
                Log($"trailer body-in-carry color {kv.Key.ColorIndex.Value}: frames {sorted.Count}, inside {sorted.Count(x => x < 0f)}, min {sorted[0]:F2} median {sorted[sorted.Count / 2]:F2} m; walking backwards {backing[kv.Key]}, walk clip reversed {reversed[kv.Key]}");
            }
        }

        /// <summary>
        /// Variant of the geyser beats: crew[0] is launched with 13 up after 0.3 s, and crew[1] and
        /// crew[2] emote at the same moment.
        /// </summary>
        IEnumerator HudGeyserCrew(List<NetworkPlayer> c, Vector3 stock)
        {
            yield return new WaitForSeconds(0.3f);
            if (c.Count > 0) { Go(c[0], stock, false); StartCoroutine(Launch(c[0], stock, 13)); }
            if (c.Count > 1) Emote(c[1], 5);
            if (c.Count > 2) Emote(c[2], 6);
        }

        /// <summary>
        /// Waves up to three times 1.5 s apart. Unity's null check on `c` stops the loop at once
        /// when no third crew member was passed.
        /// </summary>
        IEnumerator KeyCouchWave(NetworkPlayer c)
        {
            for (int i = 0; i < 3 && c; i++) { Emote(c, 0); yield return new WaitForSeconds(1.5f); }
        }

        // --- couch carry with a cushion ---------------------------------------

        IEnumerator ShotCouch()
        {
            yield return EnsureJob(7);
            if (failed) yield break;
            var crew = Crew;
            var couch = Tagged("couch").FirstOrDefault();
            if (!couch || crew.Count < 2) yield break;
            var cp = couch.transform.position;
            var to = Flat(Truck.transform.position - cp).normalized;
            // A single-take couch carry with no reset. The carry axis is again the flat direction
            // to the truck.
            yield return CarryPair(couch, crew[0], crew[1], cp + to * NetLap);
            // The bystander stands 4 m ahead of the couch and 2.5 m to the side along Cross(up,
            // to).
            if (crew.Count > 2) Tp(crew[2], cp + to * 4f + Vector3.Cross(Vector3.up, to) * 2.5f + Vector3.up * 0.2f, cp);
            if (crew.Count > 3)
            {
                var cushion = Tagged("cushion").FirstOrDefault();
                if (cushion)
                {
                    Tp(crew[3], cp - to * 2f + Vector3.up * 0.2f, cp + to * 5f);
                    yield return Settle(0.3f);
                    yield return Give(crew[3], cushion);
                }
            }
            yield return Settle(0.5f);
            var across = Vector3.Cross(Vector3.up, to);
            // The follow offset is fixed: 7.5 m out on the open side, 1.6 m up and 2 m ahead along
            // `to`.
            var open = OpenSide(cp, across);
            CamFollow(() => couch ? couch.transform.position : cp, open * 7.5f + Vector3.up * 1.6f + to * 2f,
                6f, 40f, false, null, 2.5f, Vector3.up * 0.4f);
            foreach (var c in Crew.Take(2)) Walk(c, to, 5f, false);
            if (crew.Count > 3) Walk(crew[3], to, 5f, true);
            // Emote 7 goes to crew[2] 1.5 s in, or to crew[0] when there are fewer than three
            // crew.
            yield return Take("couch", 5f, EmoteLater(crew.Count > 2 ? crew[2] : crew[0], 7, at: 1.5f));
            foreach (var c in crew) Stop(c);
            DropAll();
        }

        // --- livestock --------------------------------------------------------

        IEnumerator ShotLivestock()
        {
            yield return EnsureJob(21);
            if (failed) yield break;
            var crew = Crew;
            var animals = Tagged("animal").ToList();
            var bucket = Tagged("feed").FirstOrDefault();

            // Bucket in hand, every animal but the cow lined up behind.
            var a0 = new Vector3(23f, 0.3f, 85);
            // The parade starts at a0 with crew[0] holding the first "feed"-tagged object.
            Tp(crew[0], a0, a0 + Vector3.right * NetLap);
            yield return Settle(0.4f);
            yield return Give(crew[0], bucket);
            Tp(crew[0], a0, a0 + Vector3.right * NetLap);
            // The k-th non-cow animal goes 2.2 + 1.5k m behind a0 on x, alternating 0.9 m either
            // side on z, all at yaw 90. For example, k=0 lands at (20.8, 0.7, 85.9) and k=1 at
            // (19.3, 0.7, 84.1).
            int k = 0;
            foreach (var p in animals.Where(a => a.DisplayName != "Cow"))
            { p.ServerRespawn(a0 + new Vector3(-2.2f - k * 1.5f, 0.4f, k % 2 == 0 ? 0.9f : -0.9f), Quaternion.Euler(0, 90, 0), true); k++; }
            // The other crew wait in a row at x = 36 + 2.2i, z = 86.5, ahead of the parade's path.
            for (int i = 1; i < crew.Count; i++) Tp(crew[i], new Vector3(36f + i * 2.2f, 0.3f, 86.5f), a0);
            yield return Settle(1.2f);

            // The parade walking past a still camera.
            CamWatch(new Vector3(33f, 2.2f, 70f), () => Me.transform.position + Vector3.left * 2.5f + Vector3.up * 0.6f, 6, 38f);
            // The camera stays fixed while its target tracks Me's position, 2.5 m toward -x and
            // 0.6 m up.
            Walk(crew[0], Vector3.right, 5f, false);
            yield return Take("livestock_parade", 5.5f, EmoteLater(crew.Count > 1 ? crew[1] : crew[0], 1, at: 3f));
            Stop(crew[0]);

            var cow = animals.FirstOrDefault(a => a.DisplayName == "Cow");
            // The cow take needs a "Cow" animal and at least three crew. Crew[0] is sent "drop"
            // first.
            if (cow && crew.Count > 2)
            {
                Cmd(crew[0], "drop");
                var cp = new Vector3(34f, 0.6f, 70);
                cow.ServerRespawn(cp, Quaternion.Euler(0, 90, 0), true);
                yield return Settle(0.8f);
                // The target lies toward +x, so CarryPair puts crew[1] on the -x grip and crew[2]
                // on the +x grip before both walk toward +x.
                yield return CarryPair(cow, crew[1], crew[2], cow.transform.position + Vector3.right * NetLap);
                if (crew.Count > 3)
                {
                    // A fourth crew member is placed beside the cow and given the pig.
                    var pig = animals.FirstOrDefault(a => a.DisplayName == "Pig");
                    Tp(crew[3], cp + new Vector3(-3.5f, 0.2f, 2.5f), cp + Vector3.right * NetLap);
                    yield return Settle(0.3f);
                    yield return Give(crew[3], pig);
                }
                // Crew[0] stands 8 m ahead and 4 m to +z of the cow, where it emotes 1 s into the
                // take.
                Tp(crew[0], cp + new Vector3(8f, 0.2f, 4f), cp);
                yield return Settle(0.4f);
                CamFollow(() => cow ? cow.transform.position : cp, new Vector3(1.5f, 1.6f, NetDriveTime),
                    6f, 40f, false, null, 2.5f, Vector3.up * 0.3f);
                Walk(crew[1], Vector3.right, 5f, false);
                Walk(crew[2], Vector3.right, 5f, false);
                if (crew.Count > 3) Walk(crew[3], Vector3.right, 5f, true);
                yield return Take("livestock_cow", 5f, EmoteLater(crew[0], 5, at: 1.0f));
                // All crew stop and everything is dropped, so nothing stays held after the final
                // take.
                foreach (var p in crew) Stop(p);
                DropAll();
            }
        }
    }
}
