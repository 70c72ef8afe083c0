/*
 * Runs gameplay checks as coroutines on the local player. The chainsaw check revs the saw in the
 * air and lays a cone in front of the player. It saws the cone until the cone object is destroyed,
 * then checks the two new CutPiece objects, and repeats the cut on one half to get quarters. New
 * pieces are found by taking a snapshot of CutPiece.Live before a cut and comparing it with the
 * list afterwards. The street food check tests the music, the snacks in town, a food spill and
 * each snack effect, then runs two more checks. Every step reports through Fail and the shared
 * failed flag, which callers test after each awaited helper.
 */
using System.Collections;
using System.Linq;
using UnityEngine;

namespace PelmeTec
{
    /// <summary>Checks run by playing the game itself: ChainsawCheck saws a cone in half and the
    /// half again and works the airborne rev, ChainsawClientCheck checks the client side of it
    /// arrives, and StreetFoodCheck tries the snacks scattered around town. The saw runs on the host.</summary>
    public partial class AutoPilot : MonoBehaviour
    {
        public IEnumerator ChainsawCheck()
        {
            // Requires a local player that is the server, because later steps call ServerRespawn
            // and read networked values directly.
            if (!Me || !Me.IsServer) { Fail("saw: host only"); yield break; }
            // FindObjectsSortMode.None gives no set order, so if there are several chainsaws, any
            // one of them may be picked.
            var saw = Object.FindObjectsByType<Tool>(FindObjectsSortMode.None).FirstOrDefault(t => t.Type == ToolType.Chainsaw);
            if (!saw) { Fail("saw: no chainsaw"); yield break; }

            Vector3 stand = Me.transform.position;
            // dir is one of twelve 30-degree headings. side is the horizontal perpendicular used
            // to place shot cameras: dir (0,0,1) gives side (1,0,0).
            Vector3 dir = ClearFacing(stand);
            Vector3 side = Vector3.Cross(Vector3.up, dir);
            Face(stand, stand + dir * 6f, 18f, 6f);
            yield return new WaitForSecondsRealtime(0.5f);
            yield return GrabTool(ToolType.Chainsaw);
            // GrabTool reports failure through the shared failed flag rather than a return value,
            // so each awaited helper is followed by this test.
            if (failed) yield break;
            // Facing is set again after GrabTool, so the cone placed along dir below ends up in
            // front of the player.
            Face(stand, stand + dir * 6f, 18f, 6f);
            yield return new WaitForSecondsRealtime(0.6f);

            // An empty throttle with nothing in the bar: the engine revs, nothing sparks.
            var pi = PlayerInteractor.Local;
            Log($"saw rev: target in front={(pi && pi.SawTarget ? pi.SawTarget.name : "none")}");
            bool revving = true;
            // Calls UseToolFreeRpc every 0.2 s for as long as the lambda reads revving as true.
            // Setting revving to false below ends the loop on its next pass.
            StartCoroutine(Repeat(() => revving, 0.2f, () => Me.UseToolFreeRpc()));
            yield return new WaitForSecondsRealtime(0.7f);
            Log($"saw rev: inUse={saw.InUse.Value} cutting={saw.Cutting.Value} sawdust={saw.SawdustOn}");
            yield return ShotFrom(Me.transform.position + side * 3.2f + dir * 1.4f + Vector3.up * 1.6f,
                Me.transform.position + dir * 0.9f + Vector3.up * 1f, "saw_rev_air");
            // Sampled while the rev loop is still running. The check passes only with the engine
            // in use, not cutting and showing no sawdust.
            bool revOk = saw.InUse.Value && !saw.Cutting.Value && !saw.SawdustOn;
            revving = false;
            yield return new WaitForSecondsRealtime(0.5f);
            if (!revOk) { Fail("saw: revving in the air should run the engine without sawdust"); yield break; }

            // A cone a couple of paces in front, sitting where you'd lay it to saw.
            var cone = Object.FindObjectsByType<Grabbable>(FindObjectsSortMode.None)
                .Where(g => g.Kind == GrabKind.Cone && !g.GetComponent<CutPiece>() && CutPiece.CanCut(g))
                .OrderBy(g => Vector3.Distance(g.transform.position, stand)).FirstOrDefault();
            // The query above skips anything that already carries a CutPiece or that CanCut
            // rejects, and takes the cone nearest to stand.
            if (!cone) { Fail("saw: no cuttable cone"); yield break; }
            // The cone goes 1.35 m ahead along dir and 0.55 m up. This same spot is reused for the
            // half before the second cut.
            Vector3 conePos = stand + dir * 1.35f + Vector3.up * 0.55f;
            cone.ServerRespawn(conePos, Quaternion.LookRotation(dir), toEquipmentLayer: true);
            yield return new WaitForSecondsRealtime(1.2f);
            var wrench = Object.FindObjectsByType<Tool>(FindObjectsSortMode.None).FirstOrDefault(t => t.Type == ToolType.Wrench);
            Log($"saw canCut: cone={CutPiece.CanCut(cone)} wrench={(wrench ? CutPiece.CanCut(wrench.GetComponent<Grabbable>()).ToString() : "n/a")} " +
                $"prompt target={(pi && pi.SawTarget ? pi.SawTarget.name : "none")} prompt='{(pi ? pi.PromptText : "")}'");
            // The wrench only serves to confirm that CanCut rejects tools. With no wrench in the
            // scene, this test is skipped.
            if (wrench && CutPiece.CanCut(wrench.GetComponent<Grabbable>())) { Fail("saw: tools must not be cuttable"); yield break; }
            // Render bounds of the uncut cone. CheckPieces compares the pieces' sizes and spread
            // against these.
            var before = RenderBounds(cone.gameObject);
            // CheckPieces requires every piece's Data.Source to equal this id, including the
            // quarters from the second cut.
            uint src = CutPiece.SourceOf(cone);
            // Copied into a HashSet so the snapshot stays fixed. Any piece absent from it after
            // the cut counts as new.
            var existing = new System.Collections.Generic.HashSet<CutPiece>(CutPiece.Live);

            // The cone before the cut.
            yield return ShotFrom(before.center + side * 3f - dir * 1.2f + Vector3.up * 1.4f, before.center, "saw_before");

            // Saw it through: hold the trigger on it with the chain turning.
            yield return SawUntilGone(cone, before, side, dir, "saw_during");
            if (failed) yield break;

            // Two halves out: realistic, and they fall apart under gravity.
            var halves = CutPiece.Live.Where(p => p && !existing.Contains(p)).ToList();
            // A first cut must give generation 1.
            yield return CheckPieces(halves, before, src, 1, side, dir, "saw_after");
            if (failed) yield break;

            // Both halves are ordinary props: pick one up, carry it, throw it.
            Me.DropRpc();
            yield return new WaitForSecondsRealtime(0.4f);
            // halves[0] is carried and thrown, and halves[1] is kept for the second cut. Which
            // half is which follows the order of CutPiece.Live.
            var h0 = halves[0].GetComponent<Grabbable>();
            // Moved 1.1 m ahead and 1 m up, then grabbed by network id.
            h0.ServerRespawn(Me.transform.position + Me.transform.forward * 1.1f + Vector3.up, Quaternion.identity, toEquipmentLayer: true);
            yield return new WaitForSecondsRealtime(0.4f);
            Me.GrabRpc(h0.NetworkObject);
            yield return Until(() => h0.IsHeld, 4f, "grab half");
            if (failed) yield break;
            Log($"saw grabbed '{h0.DisplayName}' kind={h0.Kind} tag={h0.Tag}");
            // The throw direction is forward tilted up by 0.3, passed without normalising, with
            // strength 1.
            Me.ThrowRpc(Me.transform.forward + Vector3.up * 0.3f, 1f);
            yield return Until(() => !h0.IsHeld, 3f, "throw half");
            if (failed) yield break;
            yield return new WaitForSecondsRealtime(1f);

            // A half can be cut again: pick the chainsaw back up, lay the half down, start the
            // engine on it. That's the "max 2 cuts" rule.
            yield return GrabTool(ToolType.Chainsaw);
            if (failed) yield break;
            Face(stand, stand + dir * 6f, 18f, 6f);
            yield return new WaitForSecondsRealtime(0.4f);
            var half = halves[1].GetComponent<Grabbable>();
            // The remaining half goes to the same conePos, facing along dir.
            half.ServerRespawn(conePos, Quaternion.LookRotation(dir), toEquipmentLayer: true);
            yield return new WaitForSecondsRealtime(1f);
            var hb = RenderBounds(half.gameObject);
            // The snapshot is taken again after the halves exist, so only the quarters count as
            // new this time.
            existing = new System.Collections.Generic.HashSet<CutPiece>(CutPiece.Live);
            yield return SawUntilGone(half, hb, side, dir, "saw_quarter_during");
            if (failed) yield break;

            var quarters = CutPiece.Live.Where(p => p && !existing.Contains(p)).ToList();
            // Generation 2 with the original src: the source id must carry through both cuts.
            yield return CheckPieces(quarters, hb, src, 2, side, dir, "saw_quarters");
            if (failed) yield break;
            // No quarter may pass CanCut, because two cuts is the limit.
            if (quarters.Any(q => CutPiece.CanCut(q.GetComponent<Grabbable>())))
            { Fail("saw: quarters should not be cuttable (max 2 cuts)"); yield break; }

            Me.DropRpc();
            yield return new WaitForSecondsRealtime(0.3f);
            Log("saw PASS");
        }

        /// <summary>Client side: the cut pieces arrive, are built, and collide.</summary>
        public IEnumerator ChainsawClientCheck(int expectAtLeast = 2)
        {
            // Waits up to 180 s for at least expectAtLeast spawned pieces. The default of 2
            // matches a single cut.
            yield return Until(() => CutPiece.Live.Count(p => p && p.IsSpawned) >= expectAtLeast, 180f, "cut pieces on client");
            if (failed) yield break;
            yield return new WaitForSecondsRealtime(1f);
            // Every non-null live piece must be built, have a mesh with triangles and have a
            // Collider. triangles.Length / 3 gives the triangle count: 36 indices give 12
            // triangles.
            foreach (var p in CutPiece.Live.Where(p => p))
            {
                var mf = p.GetComponent<MeshFilter>();
                int tris = mf && mf.sharedMesh ? mf.sharedMesh.triangles.Length / 3 : 0;
                Log($"client saw piece {p.NetworkObjectId} gen={p.Data.Value.Gen} built={p.Built} tris={tris} collider={(bool)p.GetComponent<Collider>()} at {p.transform.position}");
                if (!p.Built || tris == 0 || !p.GetComponent<Collider>()) { Fail("saw: client piece not rebuilt"); yield break; }
            }
            Log("client saw PASS");
        }

        // ---- sawing ------------------------------------------------------------------------

        /// <summary>Hold the chainsaw on the target until it is sawn through, with a shot right
        /// after the cut starts.</summary>
        private IEnumerator SawUntilGone(Grabbable target, Bounds b, Vector3 side, Vector3 dir, string shot)
        {
            // Takes whatever Tool is held, without checking its type.
            var saw = Me.Held ? Me.Held.GetComponent<Tool>() : null;
            if (!saw) { Fail("saw: not holding the chainsaw"); yield break; }
            bool sawing = true;
            // Sends SawPropRpc every 0.1 s while sawing is true and the target exists. A destroyed
            // Unity object tests false, so the loop also ends by itself once the target is gone.
            StartCoroutine(Repeat(() => sawing && target, 0.1f, () => Me.SawPropRpc(target.NetworkObject, 0.1f)));
            yield return new WaitForSecondsRealtime(0.55f);
            // cutting and sawdust are sampled once, 0.55 s in. The final sawdust test uses these
            // samples, not the state at the end.
            bool cutting = saw.Cutting.Value, dust = saw.SawdustOn;
            Log($"{shot}: cutting={cutting} sawdust={dust} progress={saw.SawProgress.Value:0.00} target={(target ? target.name : "gone")}");
            // The target can already be gone at this point, in which case the shot is skipped.
            if (target)
            {
                yield return ShotFrom(b.center + side * 2.6f - dir * 0.9f + Vector3.up * 1.2f, b.center, shot);
            }
            // A destroyed target within 5 s counts as a cut. The split itself is checked by the
            // caller.
            yield return Until(() => !target, 5f, "piece sawn through");      // gone: split into two
            // Cleared before the failed test, so the Repeat loop stops even on a timeout.
            sawing = false;
            if (failed) yield break;
            if (!cutting || !dust) Fail("saw: sawing a prop should show sawdust");
        }

        private IEnumerator CheckPieces(System.Collections.Generic.List<CutPiece> pieces, Bounds before, uint src, int gen,
            Vector3 side, Vector3 dir, string shot)
        {
            Log($"{shot}: {pieces.Count} new pieces");
            // Each cut must give exactly two new pieces.
            if (pieces.Count != 2) { Fail($"saw: expected 2 pieces, got {pieces.Count}"); yield break; }
            yield return null;                                          // the meshes build on this frame
            Capture(shot + "_0");
            // gap0 is the distance between the two pieces' render centres right after they spawn.
            Vector3 a = RenderBounds(pieces[0].gameObject).center, c = RenderBounds(pieces[1].gameObject).center;
            float gap0 = Vector3.Distance(a, c);
            var together = RenderBounds(pieces[0].gameObject);
            together.Encapsulate(RenderBounds(pieces[1].gameObject));
            // origVol is the box volume of the whole: 0.4 × 0.6 × 0.4 gives 0.096.
            float origVol = before.size.x * before.size.y * before.size.z;
            foreach (var p in pieces)
            {
                var lb = RenderBounds(p.gameObject);
                var mf = p.GetComponent<MeshFilter>();
                Log($"{shot} piece {p.NetworkObjectId}: spawned={p.IsSpawned} built={p.Built} gen={p.Data.Value.Gen} src={p.Data.Value.Source == src} " +
                    $"tris={(mf.sharedMesh ? mf.sharedMesh.triangles.Length / 3 : 0)} size={lb.size} name='{p.GetComponent<Grabbable>().DisplayName}' mass={p.GetComponent<Rigidbody>().mass:0.0}");
                if (!p.IsSpawned || !p.Built || p.Data.Value.Gen != gen || p.Data.Value.Source != src || !p.GetComponent<Collider>())
                { Fail("saw: bad piece"); yield break; }
                var ls = p.LocalBounds.size;
                // A piece's local bounds volume may exceed origVol by at most 5%, which is 0.1008
                // for the example above.
                if (ls.x * ls.y * ls.z > origVol * 1.05f) { Fail("saw: a piece is bigger than the whole"); yield break; }
            }
            // The pieces together must roughly span the original.
            float f = together.size.magnitude / Mathf.Max(0.01f, before.size.magnitude);
            Log($"{shot}: whole {before.size} -> pieces together {together.size} (ratio {f:0.00}), gap at spawn {gap0:0.00} m");
            // Compares bounds diagonals: a whole of 0.5 and pieces together spanning 0.8 give a
            // ratio of 1.6, which passes. Only 0.6 to 2.2 is accepted.
            if (f < 0.6f || f > 2.2f) { Fail("saw: pieces don't add up to the original"); yield break; }
            yield return new WaitForSecondsRealtime(1.3f);
            a = RenderBounds(pieces[0].gameObject).center; c = RenderBounds(pieces[1].gameObject).center;
            float gap = Vector3.Distance(a, c);
            Log($"{shot}: apart {gap0:0.00} -> {gap:0.00} m, y {a.y:0.00}/{c.y:0.00}");
            yield return ShotFrom((a + c) * 0.5f + side * 3f - dir * 1.5f + Vector3.up * 1.8f, (a + c) * 0.5f, shot);
            // The gap must grow by at least 0.1 m and reach at least 0.3 m. With gap0 = 0.25, the
            // final gap needs to be 0.35 m or more.
            if (gap < gap0 + 0.1f || gap < 0.3f) Fail("saw: halves did not fall apart");
        }

        // ---- helpers -----------------------------------------------------------------------

        private IEnumerator Repeat(System.Func<bool> whileTrue, float every, System.Action act)
        {
            // The condition is tested before each action, so if it starts false, act never runs.
            while (whileTrue()) { act(); yield return new WaitForSecondsRealtime(every); }
        }

        /// <summary>First compass direction with a few feet of clear space around it.</summary>
        private static Vector3 ClearFacing(Vector3 at)
        {
            // Layer 0 plus the vehicle and interactable layers. Triggers are ignored in both
            // probes below.
            int mask = (1 << 0) | (1 << CS.LayerVehicle) | (1 << CS.LayerInteractable);
            // Tries twelve headings at 30° steps, starting from +Z.
            for (int i = 0; i < 12; i++)
            {
                Vector3 d = Quaternion.Euler(0f, i * 30f, 0f) * Vector3.forward;
                // A heading is rejected if a 0.9 m sphere 1.6 m out and 1.1 m up touches anything.
                // It is also rejected if a 3.2 m ray from 1 m up hits something.
                if (Physics.CheckSphere(at + d * 1.6f + Vector3.up * 1.1f, 0.9f, mask, QueryTriggerInteraction.Ignore)) continue;
                if (Physics.Raycast(at + Vector3.up, d, 3.2f, mask, QueryTriggerInteraction.Ignore)) continue;
                return d;
            }
            // When every heading is blocked, +Z is returned anyway.
            return Vector3.forward;
        }

        /// <summary>The visible children, not the root transform: these meshes are never centred
        /// on their own pivot.</summary>
        private static Bounds RenderBounds(GameObject go)
        {
            var rs = go.GetComponentsInChildren<Renderer>();
            // With no renderers, the result is a zero-size box at the transform position.
            if (rs.Length == 0) return new Bounds(go.transform.position, Vector3.zero);
            // Starting from the first renderer's bounds keeps the world origin out of the
            // encapsulated box.
            var b = rs[0].bounds;
            foreach (var r in rs) b.Encapsulate(r.bounds);
            return b;
        }

        private IEnumerator GiveSnack(SnackEffect e, float settle = 0.4f)
        {
            Me.ServerGiveSnack(e);
            // Waits up to 2 s for the effect to show on the player, then waits settle more seconds
            // so effects that ease in have time to build.
            yield return Until(() => Me.ActiveSnack == e, 2f, "snack effect " + e);
            yield return new WaitForSecondsRealtime(settle);
        }

        private IEnumerator ClearSnack()
        {
            // Giving SnackEffect.None is how an active effect is cleared.
            Me.ServerGiveSnack(SnackEffect.None);
            yield return Until(() => Me.ActiveSnack == SnackEffect.None, 2f, "snack effect cleared");
        }

        private IEnumerator StreetFoodCheck()
        {
            // The shift's music is playing.
            Log("music on the call: " + Music.Playing);
            if (Music.Playing != Music.Shift) { Fail("no music on the call"); yield break; }

            // Town is already scattered with snacks.
            int live = SM.StreetFoodLive;
            Log($"street food: {live} out in town");
            // At least 6 snacks must already be out in town.
            if (live < 6) { Fail("street food: hardly any scattered around town"); yield break; }
            // Takes the snack outside the yard and truck with the lowest NetworkObjectId, so the
            // choice doesn't depend on search order.
            var onStreet = Tagged("snack").Where(g => !SM.InYardOrTruck(g.transform.position))
                .OrderBy(g => g.NetworkObjectId).FirstOrDefault();
            if (onStreet)
            {
                Vector3 p = onStreet.transform.position;
                Log($"street food: '{onStreet.DisplayName}' at {p:F1}");
                yield return ShotFrom(p + new Vector3(1.6f, 1.1f, 1.6f), p, "street_food");
            }

            // Spill food in front of you: there should be more of it out afterwards.
            SM.ServerSpillFood(Me.transform.position + Me.transform.forward * 3f, Me.transform.forward * 6f);
            yield return new WaitForSecondsRealtime(0.5f);
            Log($"street food: vending machine spill -> {SM.StreetFoodLive}");
            // The spill must add at least two snacks: with 10 out before, 12 or more are needed.
            if (SM.StreetFoodLive < live + 2) { Fail("street food: the spill didn't spill"); yield break; }
            Capture("food_spill");

            // Each effect, in turn.
            var rig = PlayerCameraRig.Current;
            yield return GiveSnack(SnackEffect.Blurry, 2f);   // blur eases in over a couple of seconds
            Log($"blurry vision: blur {rig.BlurAmount:0.00}");
            Capture("snack_blurry");
            if (rig.BlurAmount < 0.5f) { Fail("blurry vision isn't blurry"); yield break; }

            yield return GiveSnack(SnackEffect.Backwards, 0.4f);
            // With controls reversed, the stick (0.2, 1) must come out with y ≤ -0.9 and x ≤ -0.1.
            // For example, (-0.2, -1) passes.
            Vector2 fwd = PlayerInputReader.Twist(new Vector2(0.2f, 1f), Me, Time.time);
            Log($"brain freeze: stick (0.2, 1) -> {fwd}");
            if (fwd.y > -0.9f || fwd.x > -0.1f) { Fail("brain freeze didn't reverse the controls"); yield break; }

            yield return GiveSnack(SnackEffect.Dizzy, 1.6f);
            // DeltaAngle turns the 0–360 Euler roll into a signed angle, so 350 becomes -10. This
            // is logged only; the pass uses DizzyAmount.
            float roll = Mathf.DeltaAngle(0f, rig.transform.eulerAngles.z);
            Log($"dizzy: camera roll {roll:0.0} deg, amount {rig.DizzyAmount:0.00}");
            Capture("snack_dizzy");
            if (rig.DizzyAmount < 0.5f) { Fail("dizzy didn't sway the camera"); yield break; }

            // Butterfingers: whatever you pick up leaves your hands by itself.
            yield return GiveSnack(SnackEffect.Butterfingers, 0.1f);
            // The nearest snack not already held.
            var food = Tagged("snack").Where(g => !g.IsHeld).OrderBy(g => Vector3.Distance(g.transform.position, Me.transform.position)).FirstOrDefault();
            if (!food) { Fail("butterfingers: nothing to hold"); yield break; }
            // Placed 1.2 m back from the food along the current facing, keeping the yaw, so the
            // food lies 1.2 m ahead.
            Me.Motor.Teleport(food.transform.position - Me.transform.forward * 1.2f, Me.transform.eulerAngles.y);
            yield return new WaitForSecondsRealtime(0.3f);
            Me.GrabRpc(food.NetworkObject);
            yield return Until(() => Me.Held == food, 3f, "butterfingers: pick up food");
            if (failed) yield break;
            float held0 = Time.realtimeSinceStartup;
            // Butterfingers must make the player lose the food within 8 s. The time it took is
            // logged.
            yield return Until(() => Me.Held != food, 8f, "butterfingers: drop it");
            if (failed) yield break;
            Log($"butterfingers: dropped it after {Time.realtimeSinceStartup - held0:0.0}s");
            yield return ClearSnack();

            yield return new WaitForSecondsRealtime(1.5f);             // let the food settle

            // Both checks below share the failed flag, so a failure in the first skips the second.
            yield return FeedCoworkerCheck();
            if (failed) yield break;
            yield return ThrownBillCheck();
            if (failed) yield break;
            Log("street food PASS");
        }

        /// <summary>Slam a cone and a chainsaw into the street: neither gets billed.</summary>
        private IEnumerator ThrownBillCheck()
        {
            // Both cases expect no bill. A case set to true would only log, since only an
            // unexpected bill fails.
            var cases = new[] { ("cone", false), ("chainsaw", false) };
            foreach (var (tag, expectBill) in cases)
            {
                // A cone is matched by Kind and a chainsaw by its Tool type. The nearest spawned,
                // unheld match is used.
                Grabbable g = Object.FindObjectsByType<Grabbable>(FindObjectsSortMode.None)
                    .Where(x => x && x.IsSpawned && !x.IsHeld && (tag == "cone" ? x.Kind == GrabKind.Cone : (x.GetComponent<Tool>()?.Type == ToolType.Chainsaw)))
                    .OrderBy(x => Vector3.Distance(x.transform.position, Me.transform.position)).FirstOrDefault();
                // A missing object skips that case instead of failing.
                if (!g) { Log($"thrown bill: no {tag} around, skipped"); continue; }
                // The billed total is read before and after the throw. The difference is counted
                // against this throw.
                int before = ThrownObjectsBilled();
                Me.Motor.Teleport(g.transform.position + Vector3.up * 0.2f, Me.transform.eulerAngles.y);
                yield return new WaitForSecondsRealtime(0.3f);
                Me.GrabRpc(g.NetworkObject);
                yield return Until(() => Me.Held == g, 3f, "thrown bill: pick up " + tag);
                if (failed) yield break;
                yield return new WaitForSecondsRealtime(0.3f);
                Log($"thrown bill: {g.DisplayName} kinematic {g.Body.isKinematic} before the throw");
                // Thrown almost straight down with a slight forward lean, normalised, at strength
                // 1.
                Me.ThrowRpc((Vector3.down + Me.transform.forward * 0.25f).normalized, 1f);
                float peak = 0;
                // Records peak speed over 1.2 s of unscaled time, one frame per step. The peak is
                // only logged.
                for (float t = 0; t < 1.2f; t += Time.unscaledDeltaTime)
                {
                    peak = Mathf.Max(peak, g.Body.linearVelocity.magnitude);
                    yield return null;
                }
                Log($"thrown bill: {g.DisplayName} peak speed {peak:0.0} m/s");
                int got = ThrownObjectsBilled() - before;
                Log($"thrown bill: {g.DisplayName} (mass {g.Body.mass:0.0}) slammed into the street, billed ${got:N0}");
                if (!expectBill && got > 0) { Fail("thrown bill: " + g.DisplayName + " was billed"); yield break; }
            }
        }
    }
}
