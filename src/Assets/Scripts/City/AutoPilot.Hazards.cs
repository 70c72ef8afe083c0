/*
 * Stages hazard, HUD, costume and voice-panel situations in the live game and checks that each one
 * turns out as expected. Each coroutine moves the player, respawns props or overrides input, waits
 * in real time, then compares counters and networked values with what it recorded beforehand. On a
 * mismatch it calls Fail with a message; otherwise it logs the result and takes screenshots. The
 * coroutines share Me, SM, the per-check flags and the failed flag with the rest of AutoPilot, and
 * test failed after each Until before going on. PlayerInputReader.MoveOverride is set only briefly
 * and is put back to null before any drift is measured.
 */
using System.Collections;
using System.Linq;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.UI;

namespace PelmeTec
{
    public partial class AutoPilot
    {
        /// <summary>
        /// A worker caught under the lid is shut in until the job timer
        /// empties, with the lid reopening.
        /// </summary>
        private IEnumerator ShutInCheck(DumpsterJob dj, int id)
        {
            // The flag is set before the first yield, so the check counts as run even if it fails
            // partway.
            lidChecked = true;
            yield return GrabTool(ToolType.Hands);
            var box = dj.Inside;
            var lo = box.transform.TransformPoint(box.center);
            // The probe box is the dumpster's footprint widened by 0.3 m on each side and 1.2 m
            // tall. For a 2 × 1.5 × 2 box the half-extents are (1.3, 0.6, 1.3).
            var half = new Vector3(box.size.x * 0.5f + 0.3f, 0.6f, box.size.z * 0.5f + 0.3f);
            // The probe sits 0.3 m above the lid plane, so it catches loose props lying on the
            // dumpster. For a 1.5 m tall box it is centred 1.05 m above the box centre.
            var c = box.transform.TransformPoint(box.center + Vector3.up * (box.size.y * 0.5f + 0.3f));
            var rot = box.transform.rotation;
            var n = 0;
            foreach (var col in Physics.OverlapBox(c, half, rot, 1 << CS.LayerInteractable))
            {
                // Only props that nobody holds are moved. Each one is respawned at the next
                // BedDrop index with the truck's rotation, and n advances only when a prop is
                // actually moved.
                if (col.attachedRigidbody && col.attachedRigidbody.TryGetComponent<Grabbable>(out var g) && !g.IsHeld)
                    g.ServerRespawn(BedDrop(n++), WorkTruck.Instance.transform.rotation);
            }
            yield return new WaitForSecondsRealtime(0.4f);

            // The worker is dropped 0.4 m below the centre of the inside volume, facing the
            // dumpster's yaw, so that the lid closes over them.
            Me.Motor.Teleport(lo + Vector3.down * 0.4f, dj.transform.eulerAngles.y);
            yield return new WaitForSecondsRealtime(0.8f);
            Log($"hazard shut in: me {Me.transform.position}, inside box centre {lo} size {box.size}");
            // Taking the ShutIn count before closing the lid lets the check demand exactly one new
            // shut-in.
            int before = Stat(StatKind.ShutIn);
            // The lid is used server-side with bare hands and no user, as if someone outside had
            // slammed it.
            dj.Lid.ServerApplyUse(ToolType.Hands, null);
            Log($"hazard shut in: lid block '{dj.Lid.BlockText.Value}', active {dj.Lid.Active.Value}, progress {dj.Lid.Progress.Value:0.00}, me {Me.transform.position}");
            yield return new WaitForSecondsRealtime(0.5f);
            Log($"hazard shut in: shutIn {before}->{Stat(StatKind.ShutIn)}, stuck={Me.StuckAs.Value}, lid done={dj.Lid.Done}, stage {dj.Stage.Value}");
            // Three things must all hold: the counter rose by one, the worker is stuck, and the
            // dumpster reports someone shut inside.
            if (Stat(StatKind.ShutIn) != before + 1 || !Me.Stuck || !dj.ShutInside.Value)
            {
                Fail("closing the lid on a worker didn't shut them in");
                yield break;
            }
            yield return ShotFrom(lo + dj.transform.forward * 5f + dj.transform.right * 3f + Vector3.up * 2.5f, lo + Vector3.up * 0.6f, $"j{id:00}_hazard_shut_in");

            var before0 = Me.transform.position;
            // This pushes forward for 0.8 s. The override must be cleared afterwards, or the
            // player's input stays forced.
            PlayerInputReader.MoveOverride = new Vector2(0, 1);
            yield return new WaitForSecondsRealtime(0.8f);
            PlayerInputReader.MoveOverride = null;
            // Drift is measured on flattened positions, so settling up or down doesn't count as
            // walking. More than 0.3 m of movement fails.
            var drift = Vector3.Distance(Flat(before0), Flat(Me.transform.position));
            if (drift > 0.3f) { Fail($"shut-in worker walked {drift:0.0} m"); yield break; }

            // Nothing here frees the worker; the wait relies on the job's own timer clearing
            // ShutInside within 15 s.
            yield return Until(() => !dj.ShutInside.Value, 15f, "bust out of the dumpster");
            if (failed) yield break;
            yield return new WaitForSecondsRealtime(0.3f);
            Log($"hazard shut in: out after the timer, stuck={Me.Stuck}, lid done={dj.Lid.Done}, stage {dj.Stage.Value}");
            // Being released must leave the worker free, the lid not done, and the stage index
            // still inside the Stages array.
            if (Me.Stuck || dj.Lid.Done || dj.Stage.Value >= dj.Stages.Length)
            {
                Fail("busting out of the dumpster didn't reopen the lid");
                yield break;
            }
            // The two-second pause lets the dumpster settle before the next check.
            yield return new WaitForSecondsRealtime(2f);
        }

        /// <summary>
        /// Slamming the hydrant shut water-hammers the drain and blows its grate; waits for the grate to settle.
        /// </summary>
        private IEnumerator HammerCheck(HydrantJob hj, int id, int before)
        {
            hammerChecked = true;
            var drain = hj.DrainPoint.position;
            // The screenshot is taken first, from 7 m out and 4 m above the drain, while the grate
            // may still be in flight.
            yield return ShotFrom(drain + new Vector3(7f, 4f, -7f), drain + Vector3.up * 3f, $"j{id:00}_hazard_water_hammer");
            // The grate taken is the tagged "grate" object nearest the drain. If none is tagged it
            // is null and logs as missing.
            var grate = Tagged("grate").OrderBy(g => Vector3.Distance(g.transform.position, drain)).FirstOrDefault();
            Log($"hazard water hammer: {before}->{Stat(StatKind.WaterHammers)}, blown={hj.GrateBlown.Value}, grate {(grate ? $"{(grate.transform.position.y - drain.y):0.0} m up" : "missing")}");
            // This failure doesn't stop the coroutine, so the settle loop below still runs when a
            // grate exists.
            if (Stat(StatKind.WaterHammers) != before + 1 || !hj.GrateBlown.Value || !grate)
                Fail("slamming the hydrant shut didn't water-hammer the drain");
            float t = 0;
            // The loop waits at least 1 s, then until the grate's speed drops to about 0.22 m/s
            // (squared 0.05) or 6 s pass, in 0.1 s steps.
            while (grate && t < 6f && (grate.Body.linearVelocity.sqrMagnitude > 0.05f || t < 1f)) { yield return new WaitForSecondsRealtime(0.1f); t += 0.1f; }
        }

        /// <summary>
        /// A gravel bag dropped into the sinkhole counts as a sploosh.
        /// </summary>
        private IEnumerator SplooshCheck(SinkholeJob sj, int id)
        {
            splooshChecked = true;
            // Any tagged gravel bag will do; the first one found is used.
            var first = Tagged("gravel").FirstOrDefault();
            if (!first) { Fail("no gravel"); yield break; }
            // The sploosh count is snapshotted so that only a new sploosh satisfies the wait
            // below.
            int n = sj.Splooshed;
            var c = sj.Hole.transform.TransformPoint(sj.Hole.center);
            // The bag is respawned 1.5 m above the hole's world centre and falls in under physics.
            first.ServerRespawn(c + Vector3.up * 1.5f, Quaternion.identity);
            yield return new WaitForSecondsRealtime(0.5f);
            Capture($"j{id:00}_hazard_sploosh");
            // The check allows up to 4 s for the hole to register the bag.
            yield return Until(() => sj.Splooshed > n, 4f, "gravel sploosh");
            if (failed) yield break;
            Log($"hazard sploosh: {n}->{sj.Splooshed}");
        }

        /// <summary>
        /// A worker caught in a sinkhole is buried under the fill until
        /// they dig themselves out.
        /// </summary>
        private IEnumerator BuryCheck(SinkholeJob sj, int id)
        {
            buryChecked = true;
            yield return GrabTool(ToolType.Hands);
            var c = sj.Hole.transform.TransformPoint(sj.Hole.center);
            // The hole's bottom is taken at the hole centre's x and z, at the hole transform's
            // height plus FloorY, plus 0.3 m of clearance.
            var bot = new Vector3(c.x, sj.Hole.transform.position.y + sj.FloorY + 0.3f, c.z);
            // The worker stands 0.8 m to the job's right of the bottom centre.
            Me.Motor.Teleport(bot + sj.transform.right * 0.8f, 0);
            yield return new WaitForSecondsRealtime(0.8f);
            // A bag already inside the hole volume wouldn't fall onto anyone, so the first tagged
            // bag outside it is used.
            var g = Tagged("gravel").FirstOrDefault(g => !IncidentBase.Inside(sj.Hole, g.transform.position));
            if (!g) { Fail("no gravel left to bury with"); yield break; }

            /* dropping his own bag in the hole beside his feet must not bury the dropper */
            {
                // The fill level and the Buried count are recorded before this worker's own drop.
                int filled0 = sj.Filled.Value;
                int buriedBefore = Stat(StatKind.Buried);
                // This is the worker's spot at the bottom after settling, and the worker returns
                // to it once the bag is held.
                var outside = Me.transform.position;
                // StandHolding takes the bag while standing 4.5 m to the right of the hole and
                // facing its centre. The worker is then moved back to the bottom, still holding
                // it.
                yield return StandHolding(g, c + sj.transform.right * 4.5f, c);
                if (failed) yield break;
                Me.Motor.Teleport(outside, 0);
                yield return new WaitForSecondsRealtime(0.8f);
                Me.DropRpc();
                // Waiting for Filled to rise proves the dropped bag counted as fill before
                // checking whether it buried the dropper.
                yield return Until(() => sj.Filled.Value > filled0, 5f, "own gravel bag counted");
                if (failed) yield break;
                yield return new WaitForSecondsRealtime(0.5f);
                // The other players' stuck state and their offsets from the hole centre are
                // logged, to show who, if anyone, the bag landed on.
                var near = NetworkPlayer.ByClient.Values.Where(p => p && p != Me)
                    .Select(p => $"{p.DisplayName} {p.StuckAs.Value} at {p.transform.position - c:F1}");
                Log($"hazard buried: dropped a bag in at my own feet: buried {buriedBefore}->{Stat(StatKind.Buried)}, me {Me.StuckAs.Value}; others: {string.Join(", ", near)}");
                if (Me.Stuck)
                {
                    Fail("a worker who dropped a gravel bag at their own feet got buried by it");
                    yield break;
                }
            }

            int before = Stat(StatKind.Buried);
            var g2 = Tagged("gravel").FirstOrDefault(g => !IncidentBase.Inside(sj.Hole, g.transform.position));
            if (!g2) { Fail("no gravel left to bury with"); yield break; }
            // The second bag is respawned 0.4 m above the centre on the side opposite the worker,
            // so that the fill lands in the hole around them.
            g2.ServerRespawn(c + Vector3.up * 0.4f - sj.transform.right * 0.8f, Quaternion.identity);
            yield return Until(() => Me.Stuck, 5f, "buried");
            if (failed) yield break;
            yield return new WaitForSecondsRealtime(0.4f);
            Log($"hazard buried: {before}->{Stat(StatKind.Buried)}, stuck={Me.StuckAs.Value}");
            // Exactly one new burial is required, and it must be reported as the Buried kind
            // rather than some other stuck state.
            if (Stat(StatKind.Buried) != before + 1 || Me.StuckAs.Value != StuckKind.Buried)
            {
                Fail("gravel on a worker in the hole didn't bury them");
                yield break;
            }
            yield return ShotFrom(Me.transform.position + sj.transform.forward * 4.5f + Vector3.up * 3.2f, Me.transform.position + Vector3.up * 0.8f, $"j{id:00}_hazard_buried");

            /* like a shut-in, buried workers are held still while they dig */
            var before0 = Me.transform.position;
            // The push here is sideways, whereas the shut-in check pushes forward.
            PlayerInputReader.MoveOverride = new Vector2(1, 0);
            yield return new WaitForSecondsRealtime(0.8f);
            PlayerInputReader.MoveOverride = null;
            var drift = Vector3.Distance(Flat(before0), Flat(Me.transform.position));
            if (drift > 0.3f) { Fail($"buried worker walked {drift:0.0} m"); yield break; }

            // The four mash calls, 0.15 s apart, count as digging; the wait below then gives the
            // release up to 15 s.
            for (int i = 0; i < 4; i += 1) { Me.StuckMashRpc(); yield return new WaitForSecondsRealtime(0.15f); }
            yield return Until(() => !Me.Stuck, 15f, "dig out");
            if (failed) yield break;
            /* they come up standing on top of the fill — not back on the bottom */
            yield return new WaitForSecondsRealtime(0.6f);
            // The fill's top is its world centre plus half its world y scale. With the centre at
            // 1.0 and a scale of 0.8, the top is 1.4, and feet below 1.1 fail.
            var top = sj.Fill.position.y + sj.Fill.lossyScale.y * 0.5f;
            Log($"hazard buried: out, feet {Me.transform.position.y:0.00} vs fill top {top:0.00}");
            if (Me.transform.position.y < top - 0.3f) { Fail("dug-out worker left inside the fill"); yield break; }
            // The worker is moved 6 m to the job's right and just above ground, clear of the hole.
            Me.Motor.Teleport(sj.transform.position + sj.transform.right * 6f + Vector3.up * 0.4f, 0);
            yield return new WaitForSecondsRealtime(0.4f);
        }

        /// <summary>
        /// The control hints fade out when nothing changes and come back when the keys change
        /// (picking a cone up, putting it down).
        /// </summary>
        private IEnumerator HintCheck()
        {
            var hud = GameHud.Instance;
            // The test cone is the one NetPickCone returns for the worker's position, and the
            // worker is placed 1.4 m from it along world -z.
            var cone = NetPickCone(Me.transform.position);
            if (!cone) { Fail("hints: no cone"); yield break; }
            Me.Motor.Teleport(cone.transform.position - Vector3.forward * 1.4f + Vector3.up * 0.3f, 0);
            // Eight seconds of standing still is the idle window; after it the hints must have
            // faded to almost nothing.
            yield return new WaitForSecondsRealtime(8f);
            float idle = hud.HintsAlpha;
            Capture("hints_idle");
            // The grab is retried every 0.5 s, up to ten times within 5 s, until the cone reports
            // being held by this client.
            for (float w = 0; !cone.IsHeldBy(Me.OwnerClientId) && w < 5f; w += 0.5f)
            {
                Me.GrabRpc(cone.NetworkObject);
                yield return new WaitForSecondsRealtime(0.5f);
            }
            if (!cone.IsHeldBy(Me.OwnerClientId)) { Fail("hints: couldn't pick up the cone"); yield break; }
            // One frame lets the HUD react to the pickup before its alpha is read.
            yield return null;
            float carry = hud.HintsAlpha;
            Capture("hints_carry");
            yield return new WaitForSecondsRealtime(7f);
            float faded = hud.HintsAlpha;
            Capture("hints_carry_later");
            Me.DropRpc();
            yield return new WaitForSecondsRealtime(0.5f);
            float dropped = hud.HintsAlpha;
            Capture("hints_dropped");
            Log($"hints alpha: idle 8 s {idle:F2}, picked up {carry:F2}, 7 s later {faded:F2}, put down {dropped:F2}");
            // Fading means an alpha of at most 0.01, and showing means at least 0.95. Fading is
            // checked first, so a failure there hides any failure to show.
            if (idle > 0.01f || faded > 0.01f)
                Fail("hints: still on screen long after anything changed");
            else if (carry < 0.95f || dropped < 0.95f)
                Fail("hints: didn't show when the keys changed");
            else
                Log("PASS hints");
            yield return new WaitForSecondsRealtime(1f);
            // This check ends the run by quitting the application.
            Application.Quit();
        }

        /// <summary>
        /// The yard is decorated for the host's holiday, and that holiday's costumes go on and come off cleanly.
        /// </summary>
        private IEnumerator HolidayCheck()
        {
            // The holiday is read from the host-synced value on SM, not from the local machine.
            var holiday = SM.HolidayNow.Value;
            var decor = HolidayDecor.Instance;
            Log($"holiday: host {holiday} ({Holidays.Names[(int)holiday]}), decor showing {(decor ? decor.Showing.ToString() : "no decor")}");
            // The decor must exist and show the host's holiday, Holiday.None included.
            if (!decor || decor.Showing != holiday)
            {
                Fail($"yard decorated for {(decor ? decor.Showing.ToString() : "nothing")}, host holiday {holiday}");
                yield break;
            }
            // When there is no holiday, only the decor check applies.
            if (holiday == Holiday.None) yield break;

            // The worker's packed look is saved so that it can be restored exactly afterwards.
            int before = Me.Look.Value;
            // Index 0 is skipped because a costume of 0 is treated as no costume throughout.
            var ids = Enumerable.Range(1, Costumes.All.Length - 1).Where(i => Costumes.All[i].Holiday == holiday).ToArray();
            if (Demo.Build)
            {
                yield return DemoCostumeCheck(before, ids);
                yield break;
            }
            // The first costume with a body and the first with a prop are tried. FirstOrDefault
            // gives 0 when none matches, and 0 is skipped below.
            int body = ids.FirstOrDefault(i => Costumes.All[i].Body != null);
            int prop = ids.FirstOrDefault(i => Costumes.All[i].Prop != null);
            foreach (int id in new[] { body, prop })
            {
                if (id == 0) continue;
                // The look is rebuilt from the saved value each time, so only the costume field
                // differs.
                var look = WorkerLook.Unpack(before);
                look.Costume = id;
                Me.SetLookRpc(look.Pack());
                yield return Until(() =>
                {
                    var now = WorkerLook.Unpack(Me.Look.Value);
                    // The model root must match the unpacked Variant. A body costume needs nothing
                    // more, but a prop costume also needs its rack prop active in the hierarchy.
                    if (now.Costume != id || Me.ModelRoot != Me.ModelVariants[now.Variant]) return false;
                    var rack = Me.ModelRoot.GetComponent<CostumeRack>();
                    return Costumes.All[id].Body != null || (rack && rack.Props[id] && rack.Props[id].activeInHierarchy);
                }, 5f, "costume " + Costumes.All[id].Name + " on");
                if (failed) yield break;
                // A head hidden by a costume is detected by the head bone's local x scale dropping
                // below 0.05.
                float head = Me.ModelRoot.GetComponent<Animator>().GetBoneTransform(HumanBodyBones.Head).localScale.x;
                Log($"costume {Costumes.All[id].Name}: model {Me.ModelRoot.name} head scale {head:0.###}");
                if (Costumes.All[id].HideHead != (head < 0.05f))
                {
                    Fail($"costume {Costumes.All[id].Name}: head scale {head:0.###}");
                    yield break;
                }
                yield return new WaitForSecondsRealtime(0.8f);
                var at = Me.transform.position;
                yield return ShotFrom(at + Me.transform.forward * 3.4f + Vector3.up * 2.2f + Me.transform.right * 0.8f, at + Vector3.up * 1.4f, "holiday_" + Costumes.All[id].Name.Replace(" ", "_").ToLower());
                yield return new WaitForSecondsRealtime(2.5f);
            }

            Me.SetLookRpc(before);
            // Removing the costume means the packed look equals the saved one and the model is
            // back on that look's variant.
            yield return Until(() => Me.Look.Value == before && Me.ModelRoot == Me.ModelVariants[WorkerLook.Unpack(before).Variant], 5f, "costume off");
            if (failed) yield break;
            foreach (Transform variant in Me.ModelVariants)
            {
                // Every model variant, not only the active one, must have its head scale back to
                // at least 1.
                if (variant.TryGetComponent<Animator>(out var anim) && HeadProp.ScaleOf(anim.GetBoneTransform(HumanBodyBones.Head)) < 1f)
                {
                    Fail(variant.name + " head still hidden after the costume came off");
                    yield break;
                }
            }
            // The yard shot uses fixed world positions.
            yield return ShotFrom(new Vector3(-118, 16, -6), new Vector3(-135, 0, -32), "holiday_yard");
        }

        /// <summary>
        /// In the demo build a holiday costume can be chosen but never shows.
        /// </summary>
        private IEnumerator DemoCostumeCheck(int before, int[] ids)
        {
            // At most two of the holiday's costumes are tried in the demo build.
            foreach (int id in ids.Take(2))
            {
                var look = WorkerLook.Unpack(before);
                look.Costume = id;
                Me.SetLookRpc(look.Pack());
                yield return Until(() => WorkerLook.Unpack(Me.Look.Value).Costume == id, 5f, "costume " + Costumes.All[id].Name + " chosen");
                if (failed) yield break;
                yield return new WaitForSecondsRealtime(1f);
                var now = WorkerLook.Unpack(Me.Look.Value);
                var rack = Me.ModelRoot.GetComponent<CostumeRack>();
                bool prop = rack && rack.Props.Any(p => p && p.activeInHierarchy);
                // Here the expected model is the one indexed by Model rather than Variant, and no
                // rack prop may be active at all.
                if (Me.ModelRoot != Me.ModelVariants[now.Model] || prop)
                {
                    Fail($"demo shows costume {Costumes.All[id].Name} (model {Me.ModelRoot.name}, prop {prop})");
                    yield break;
                }
                Log("demo: costume " + Costumes.All[id].Name + " stays off (model " + Me.ModelRoot.name + ")");
            }
            Me.SetLookRpc(before);
            yield return Until(() => Me.Look.Value == before, 5f, "look restored");
        }

        /// <summary>
        /// A client shows the host's holiday decor and the host's costume.
        /// </summary>
        private IEnumerator HolidayClientCheck()
        {
            // The client first waits up to 20 s for the decor and for SM to be spawned, because
            // the holiday value comes from SM.
            yield return Until(() => HolidayDecor.Instance && SM && SM.IsSpawned, 20f, "client holiday decor");
            if (failed) yield break;
            var holiday = SM.HolidayNow.Value;
            Log($"client holiday: host {holiday}, this machine {Holidays.Local}, decor showing {HolidayDecor.Instance.Showing}");
            if (HolidayDecor.Instance.Showing != holiday)
            {
                Fail($"client yard decorated for {HolidayDecor.Instance.Showing}, host holiday {holiday}");
                yield break;
            }
            if (holiday == Holiday.None) yield break;

            NetworkPlayer host = null;
            // The loop polls client 0's player every 0.25 s until its costume is non-zero, for
            // 1600 polls, so at least 400 s.
            for (float t = 0; t < 400f; t += 0.25f)
            {
                if (NetworkPlayer.ByClient.TryGetValue(0, out host) && host && WorkerLook.Unpack(host.Look.Value).Costume != 0) break;
                yield return new WaitForSecondsRealtime(0.25f);
            }
            // If the host never puts a costume on, that is logged but not treated as a failure.
            if (!host || WorkerLook.Unpack(host.Look.Value).Costume == 0)
            {
                Log("client holiday: host never put a costume on");
                yield break;
            }
            var look = WorkerLook.Unpack(host.Look.Value);
            yield return new WaitForSecondsRealtime(0.5f);
            Log("client sees host costume " + Costumes.All[look.Costume].Name + " as " + host.ModelRoot.name);
            // The client must show the host on the variant that the host's look names.
            if (host.ModelRoot != host.ModelVariants[look.Variant])
                Fail("client shows the host as " + host.ModelRoot.name + " in costume " + Costumes.All[look.Costume].Name);
        }

        /// <summary>
        /// Each worker's model on this machine: the right variant for the body, and the look applied.
        /// </summary>
        private IEnumerator CoworkerLookCheck()
        {
            // The check waits until at least one coworker has a model, giving up after NetLap.
            yield return Until(() => NetworkPlayer.ByClient.Values.Any(p => p && p != Me && p.ModelRoot), NetLap, "coworker model");
            if (failed) yield break;
            foreach (var p in NetworkPlayer.ByClient.Values)
            {
                var look = WorkerLook.Unpack(p.Look.Value);
                // A look counts as applied when the first skinned mesh's shared material name ends
                // in "_Look".
                var mat = p.ModelRoot.GetComponentInChildren<SkinnedMeshRenderer>().sharedMaterial;
                Log($"look client {p.OwnerClientId}: body {WorkerLook.BodyNames[look.Body]} skin {look.Skin} hat {look.Hat} model {p.ModelRoot.name} mat {mat.name}");
                // The model variant is indexed by the look's Model field.
                if (p.ModelRoot != p.ModelVariants[look.Model])
                { Fail($"client {p.OwnerClientId} shows {p.ModelRoot.name} for body {look.Body}"); yield break; }
                if (!mat.name.EndsWith("_Look")) { Fail($"client {p.OwnerClientId} look not applied ({mat.name})"); yield break; }
            }
            // Body 1 is the woman body, and the crew must include one for the screenshot.
            var woman = NetworkPlayer.ByClient.Values.FirstOrDefault(p => p && WorkerLook.Unpack(p.Look.Value).Body == 1);
            if (!woman) { Fail("no woman worker in the crew (client joins with -cs-look 1)"); yield break; }
            var wp = woman.transform.position;
            yield return ShotFrom(wp + woman.transform.forward * 3.2f + Vector3.up * 2.2f + woman.transform.right * 0.8f, wp + Vector3.up * 1.3f, "look_woman_worker");
        }

        /// <summary>
        /// The pause menu's voice panel: one mute toggle and one volume
        /// slider per coworker, read off the live scene rather than trusted
        /// from the builders.
        /// </summary>
        private IEnumerator VoicePanelCheck()
        {
            var hud = GameHud.Instance;
            if (!hud) { Fail("no HUD"); yield break; }
            // The pause menu is opened, and half a second lets the voice panel build before it is
            // captured and counted.
            hud.SetPaused(true);
            yield return new WaitForSecondsRealtime(0.5f);
            Capture("pause_voice");
            yield return new WaitForSecondsRealtime(0.2f);

            // Mute toggles are counted by button names starting with Btn_MUTE or Btn_UNMUTE.
            // Sliders are counted by having a parent named "Row".
            int toggles = FindObjectsByType<Button>(FindObjectsSortMode.None)
                .Count(b => b.name.StartsWith("Btn_MUTE") || b.name.StartsWith("Btn_UNMUTE"));
            int sliders = FindObjectsByType<Slider>(FindObjectsSortMode.None)
                .Count(x => x.transform.parent && x.transform.parent.name == "Row");
            int coworkers = NetworkPlayer.ByClient.Values.Count(p => p && p != Me);
            // The menu is closed again before the comparison, so a failure doesn't leave the game
            // paused.
            hud.SetPaused(false);

            Log($"voice panel: {toggles} mute toggles and {sliders} volume sliders for {coworkers} coworkers, mode {VoiceSettings.Mode}");
            // Both counts must equal the number of other live players.
            if (toggles != coworkers || sliders != coworkers)
                Fail($"voice panel shows {toggles} mute toggles and {sliders} volume sliders for {coworkers} coworkers");
        }
    }
}
