/*
 * Coroutine checks for a host-side test driver: each one sets up a situation directly on the
 * server, through knockouts, respawns, teleports and RPC calls, then waits in real time and
 * compares what the game reports against fixed thresholds. The checks share the local player `Me`,
 * the `failed` flag and the `Log`, `Fail` and `Capture` helpers. After nearly every wait, a
 * `failed` test ends the coroutine so later steps do not run on a broken state.
 * `WaitForSecondsRealtime` and `Time.unscaledDeltaTime` keep the timings independent of
 * `Time.timeScale`. The small helpers `GroundAt`, `Hold` and `StandHolding` place the player and
 * an item before the pen and lamp checks run.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Unity.Netcode;
using UnityEngine.UI;

namespace PelmeTec
{
    /// <summary>
    /// Scriptable host client: walks a shift through its checkpoints by calling
    /// the same public methods the UI buttons do.
    /// </summary>
    public partial class AutoPilot : MonoBehaviour
    {
        /// <summary>
        /// Runs five stages in order: a forced knockout, a check that movement input does nothing
        /// while out cold, a check that mashing shortens the clock, recovery, and then a knockout
        /// from a 14 m fall. Each stage starts from where the previous one left the player, so
        /// reordering them changes what is being tested.
        /// </summary>
        IEnumerator KnockOutCheck()
        {
            // Face the scene first: the overlay, the ragdoll at the knocked spot and the
            // fall-out blend are what the shot has to show.
            Face(OpenYard, OpenYard + Vector3.right * 20f, 25f, 9f);
            yield return new WaitForSecondsRealtime(0.6f);

            Me.ServerKnockOut(KoCause.Test, -1f);
            // `RagdollOf(Me)` is evaluated twice. Because `&&` short-circuits, the first call
            // guards the second, and `Limp` is only read once a ragdoll exists.
            yield return Until(() => Me.KnockedOut && RagdollOf(Me) && RagdollOf(Me).Limp, 2f,
                "knocked out and limp");
            if (failed) yield break;
            // Let the body settle into the ground.
            yield return new WaitForSecondsRealtime(1.2f);

            var hud = GameHud.Instance;
            var pa = Me.GetComponent<PlayerAnimation>();
            // Passing `true` includes inactive children, so the stars are found even while hidden.
            // `activeInHierarchy` below then tells whether they are actually showing.
            var stars = pa.Animator.GetComponentInChildren<DizzyStars>(true);
            Log($"KO: overlay={hud && hud.KnockedOutShown} stars={stars && stars.gameObject.activeInHierarchy} " +
                $"left={Me.KoLeft:0.0}s prompt='{PlayerInteractor.Local?.PromptText}'");
            // The screenshot is taken before the pass/fail test, so it exists even when the check
            // fails.
            Capture("ko_self");
            if (!hud || !hud.KnockedOutShown || !stars || !stars.gameObject.activeInHierarchy)
            {
                Fail("KO overlay or stars missing"); yield break;
            }

            // Locked: trying to walk while out cold must not move the body
            Vector3 before = Me.transform.position;
            // Forward input for one real second. It is cleared on the next lines before any exit,
            // so a failing check cannot leave the player walking.
            PlayerInputReader.MoveOverride = new Vector2(0f, 1f);   // try to walk off
            yield return new WaitForSecondsRealtime(1f);
            PlayerInputReader.MoveOverride = null;
            // A drift of up to 0.6 m is tolerated. For example, 0.4 m passes and 0.7 m fails with
            // "walked 0.7 m".
            float slid = Vector3.Distance(Flat(before), Flat(Me.transform.position));
            if (slid > 0.6f) { Fail($"walked {slid:0.0} m while out cold"); yield break; }

            // Mash: knocks trim the clock (host-side, so the host button counts)
            float before2 = Me.KoLeft;
            // Ten mashes 0.12 s apart take about 1.2 s. If `KoLeft` then goes from 12.0 s to only
            // 10.0 s, the drop of 2.0 s is under 3 and the check fails.
            for (int i = 0; i < 10; i++) { Me.MashRpc(); yield return new WaitForSecondsRealtime(0.12f); }
            float after = Me.KoLeft;
            Log($"KO mash: {before2:0.0}s -> {after:0.0}s");
            if (before2 - after < 3f) { Fail("mashing did not shorten the knockout"); yield break; }

            // Recovery: the body wakes up before the controls come back
            yield return Until(() => !Me.KnockedOut, CargoDriveMin, "came to");
            if (failed) yield break;
            // Being awake is not enough: the ragdoll must also stop being limp and finish blending
            // before the check continues.
            yield return Until(() => !RagdollOf(Me).Limp && !RagdollOf(Me).Blending, 4f,
                "back on feet after KO");
            if (failed) yield break;

            // Big fall: a hard landing knocks out too
            Me.Motor.Teleport(OpenYard + Vector3.up * 14f, 90f);
            yield return Until(() => Me.KnockedOut, 4f, "knocked out by a 14 m fall");
            if (failed) yield break;
            Log("fall KO ok");
            // Mashes at most 40 times, 0.1 s apart (about 4 s), and stops as soon as the player is
            // awake.
            for (int i = 0; i < 40 && Me.KnockedOut; i++) { Me.MashRpc(); yield return new WaitForSecondsRealtime(0.1f); }
            yield return Until(() => !Me.KnockedOut, CargoDriveMin, "came to after the fall");
            if (failed) yield break;
            yield return new WaitForSecondsRealtime(1f);
        }

        /// <summary>
        /// Does not knock the coworker out itself; it waits up to 3 s for `other.KnockedOut`. It
        /// then tests the host-side ragdoll, the slap prompt and revive, carrying, and waking after
        /// being dropped in the truck bed.
        /// </summary>
        IEnumerator CoworkerKoCheck()
        {
            // A knocked-out coworker: limp on the host, with the prompt to slap or carry them.
            var other = NetworkPlayer.ByClient.Values.FirstOrDefault(p => p && p != Me);
            if (!other) { Fail("coworker KO: no coworker"); yield break; }
            yield return Until(() => other.KnockedOut, 3f, "coworker out cold after the truck hit");
            if (failed) yield break;
            yield return Until(() => other.Motor.Grounded, 5f, "coworker lands");
            yield return new WaitForSecondsRealtime(1f);
            var rag = RagdollOf(other);
            // Without a ragdoll, the root position is used, so the logged hips distance is 0.00.
            Vector3 hips = rag ? rag.HipsPosition : other.transform.position;
            Log($"coworker KO: limp here={rag && rag.Limp} hips {Vector3.Distance(hips, other.transform.position):0.00} m from root");

            yield return ShotFrom(hips + new Vector3(3f, 2.2f, 2.5f), hips, "coworker_ko");
            if (!rag || !rag.Limp) { Fail("knocked-out coworker is not limp on the host"); yield break; }
            // `from` points from `OpenYard` toward the coworker, so the camera point 1.5 m back
            // along it sits on the yard side, looking at them.
            Vector3 from = Flat(other.transform.position - OpenYard).normalized;
            Face(other.transform.position - from * 1.5f + Vector3.up * 0.2f, other.transform.position, 20f, 7f);
            yield return new WaitForSecondsRealtime(0.5f);
            var pi = PlayerInteractor.Local;
            Log($"slap prompt: focus={pi && pi.FocusPlayer == other} '{pi?.PromptText}'");
            Capture("slap_prompt");
            // `?? ""` turns a null prompt into a failed `Contains` test instead of an exception.
            if (!pi || pi.FocusPlayer != other || !(pi.PromptText ?? "").Contains("SLAP"))
            { Fail("no slap prompt next to the knocked-out coworker"); yield break; }

            // Calls the revive RPC directly, the same entry point the slap prompt leads to.
            Me.ReviveRpc(other.NetworkObject);
            yield return Until(() => !other.KnockedOut, 2f, "coworker slapped awake");
            if (failed) yield break;
            Log("coworker slapped awake");
            yield return new WaitForSecondsRealtime(1.5f);

            // Knocks the coworker out again so the carry test starts with a limp body.
            other.ServerKnockOut(KoCause.Test, -1f);
            yield return new WaitForSecondsRealtime(1.2f);
            Vector3 from2 = Flat(other.transform.position - Me.transform.position).normalized;
            Face(other.transform.position - from2 * 1.6f + Vector3.up * 0.2f, other.transform.position, 20f, 8f);
            yield return new WaitForSecondsRealtime(0.4f);
            Me.GrabPlayerRpc(other.NetworkObject);
            // Carrying is confirmed through the networked `CarriedBy` value holding the host's
            // client id.
            yield return Until(() => other.CarriedBy.Value == Me.OwnerClientId, 3f, "carry the knocked-out coworker");
            if (failed) yield break;
            yield return new WaitForSecondsRealtime(0.8f);
            Vector3 mid = Me.transform.position + Vector3.up * 2.2f;
            yield return ShotFrom(mid - Me.transform.right * 5.5f + Me.transform.forward * 1.5f + Vector3.up * 0.8f,
                mid - Vector3.up * 0.3f, "carry_ko_coworker");

            // Dropped in the truck bed: the coworker wakes up there
            var truck = WorkTruck.Instance;
            var bz = truck.transform.Find("BedZone").GetComponent<BoxCollider>();
            // The drop point is built in the bed zone's local space, then moved to world space.
            // With a `size.z` of 2, it lies 0.7 m back from the zone centre and 0.6 m below it.
            Vector3 drop_ = truck.transform.TransformPoint(
                bz.center - Vector3.forward * bz.size.z * 0.35f + Vector3.down * 0.6f);
            Me.Motor.Teleport(drop_, truck.transform.eulerAngles.y);
            yield return new WaitForSecondsRealtime(0.8f);
            Me.DropRpc();
            // The coworker has to wake within 5 s of being dropped in the bed; nothing here
            // revives them.
            yield return Until(() => !other.KnockedOut, 5f, "knocked-out coworker wakes in the truck bed");
            if (failed) yield break;
            Log("truck bed wake ok");
            // Moves the player out of the bed to the truck's exit point so later checks start from
            // the ground.
            Me.Motor.Teleport(truck.ExitPoint.position, truck.transform.eulerAngles.y);
            yield return new WaitForSecondsRealtime(1f);
        }

        // The nearest standing townsperson picked up and thrown: they have to leave our arms and fly.
        IEnumerator TownsfolkThrowCheck()
        {
            // Chooses the closest civilian that `CanCarry` and is not `IsWalker`. With no
            // `TownMayhem` instance or no such civilian, the check is only logged as skipped, not
            // failed.
            var mayhem = TownMayhem.Instance;
            var civ = mayhem ? mayhem.Civilians.Where(c => c && c.CanCarry && !c.IsWalker)
                .OrderBy(c => Vector3.Distance(c.transform.position, Me.transform.position)).FirstOrDefault() : null;
            if (!civ) { Log("townsfolk throw: nobody about, skipped"); yield break; }
            Face(civ.transform.position - Flat(civ.transform.forward).normalized * 1.6f + Vector3.up * 0.2f, civ.transform.position, 18f, 7f);
            yield return new WaitForSecondsRealtime(0.4f);
            // The grab RPC takes the civilian's index in the `Civilians` array rather than a
            // reference.
            Me.GrabCivRpc(Array.IndexOf(mayhem.Civilians, civ));
            yield return Until(() => Me.CarriedCiv == civ, 3f, "pick up a townsperson");
            if (failed) yield break;
            yield return new WaitForSecondsRealtime(0.8f);
            Capture("townsfolk_carried");
            Vector3 start = civ.transform.position;
            Me.ThrowRpc(Me.transform.forward + Vector3.up * 0.3f, 1f);
            float flew = 0f;
            // Samples every frame for 2.5 s of unscaled time and keeps the largest distance seen,
            // so a bounce back toward the start cannot lower the result.
            for (float t = 0f; t < 2.5f; t += Time.unscaledDeltaTime)
            {
                flew = Mathf.Max(flew, Vector3.Distance(Flat2(start), Flat2(civ.transform.position)));
                yield return null;
            }
            Log($"townsfolk throw: {civ.DisplayName} flew {flew:0.0} m, still carried {Me.Hoisting}, down {civ.Down}");
            // Passes only if the civilian has left the arms and reached at least 3 m at some
            // point. For example, a throw peaking at 2.8 m fails.
            if (Me.Hoisting || flew < 3f) Fail("townsfolk throw: the townsperson wasn't thrown");
        }

        // A coworker picked up and thrown across the yard: they have to leave our arms and fly.
        IEnumerator CoworkerThrowCheck()
        {
            var other = NetworkPlayer.ByClient.Values.FirstOrDefault(p => p && p != Me);
            if (!other) { Fail("coworker throw: no coworker"); yield break; }
            Face(OpenYard, OpenYard + Vector3.right * 20f, 20f, 9f);
            // The coworker is placed 1.5 m along +x from `OpenYard`, facing 270 degrees, so the
            // throw below goes along world +x.
            other.TeleportRpc(OpenYard + Vector3.right * 1.5f, 270f);
            yield return new WaitForSecondsRealtime(0.8f);
            Me.GrabPlayerRpc(other.NetworkObject);
            yield return Until(() => other.CarriedBy.Value == Me.OwnerClientId, 3f, "pick up the coworker");
            if (failed) yield break;
            yield return new WaitForSecondsRealtime(0.8f);
            Capture("coworker_hoisted");
            Vector3 start = other.transform.position;
            Me.ThrowRpc(Vector3.right + Vector3.up * 0.3f, 1f);
            float flew = 0f;
            for (float t = 0f; t < 3f; t += Time.unscaledDeltaTime)
            {
                // Same peak-distance sampling as the townsfolk throw, over a 3 s window.
                flew = Mathf.Max(flew, Vector3.Distance(Flat2(start), Flat2(other.transform.position)));
                yield return null;
            }
            Log($"coworker throw: {other.DisplayName} flew {flew:0.0} m, still carried {other.IsCarried}, knocked out {other.KnockedOut}");
            // `KoUntil` is zeroed only after the log line has read `KnockedOut`, so the log still
            // records whether the throw knocked them out.
            other.KoUntil.Value = 0;
            if (other.IsCarried || flew < 3f) Fail("coworker throw: the coworker wasn't thrown");
        }

        // ------------------------------------------------------------ CLIPBOARD CHECKS

        IEnumerator ClipboardCheck(int expect)
        {
            // A count below 2 is treated as a solo shift, which must have no clipboard holder.
            // Otherwise there must be a holder, and the card text must match whether `Me` is that
            // holder. The screenshot is only taken when a crew shift passes.
            yield return new WaitForSecondsRealtime(1f);
            var holder = SM.ClipboardHolder;
            string card = GameHud.Instance.CardObjectiveText;
            Log("clipboard: holder=" + (holder ? holder.DisplayName : "none") +
                " me=" + Me.DisplayName + " objective='" + (card ?? "(no card)") + "'");
            if (expect < 2)
            {
                if (holder) { Fail("solo shift has a clipboard holder"); yield break; }
                yield break;
            }
            if (!holder) { Fail("crew shift has no clipboard holder"); yield break; }
            bool mine = holder == Me;
            // Both branches also fail on a null card, so a missing card never passes either
            // wording test.
            if (mine && (card == null || !card.Contains("YOU HAVE THE CLIPBOARD")))
                { Fail("clipboard holder can't read their own card"); yield break; }
            if (!mine && (card == null || !card.Contains("HAS THE CLIPBOARD")))
                { Fail("a worker without the clipboard reads the job (or has no card at all)"); yield break; }
            Capture("clipboard_card");
        }

        // ------------------------------------------------------ DAMAGE BILL CHECK
        // Property damage is the running bill: it shows on the damage meter and the
        // paycheck slip once there is anything on it.

        IEnumerator DamageBillCheck()
        {
            var hud = GameHud.Instance;
            // `billBefore` only serves to log how much the first dent added.
            int billBefore = SM.Stats.Value.PropertyDamage;
            // A dent a few metres in front of the player
            Vector3 at = Me.transform.position + Me.transform.forward * 4f + Vector3.up * 1.5f;
            // A first item on the bill is what should bring the damage meter up; a null meter text
            // counts as not shown.
            SM.AddDamage(DamageKind.Dents, 900, Me, at);
            yield return new WaitForSecondsRealtime(1.2f);
            string meter = hud.DamageMeterText;
            Log($"damage meter after ${SM.Stats.Value.PropertyDamage - billBefore:N0} of dents: '{meter}'");
            if (meter == null) { Fail("damage meter not shown after damage"); yield break; }
            // Fire damage: the dispatch callout and the paycheck slip must show it
            SM.AddDamage(DamageKind.Flames, Me, at);
            yield return new WaitForSecondsRealtime(0.8f);
            string radio = hud.RadioText;
            Log($"damage total ${SM.Stats.Value.PropertyDamage:N0}, meter '{hud.DamageMeterText}', " +
                $"dispatch '{radio}'");
            Log($"take-home meter '{hud.PayMeterText}' (take-home {ShiftManager.Money(SM.TakeHome)})");
            // A missing take-home ends the check before the screenshot, but a missing dispatch
            // callout fails only after the screenshot has been taken.
            if (hud.PayMeterText == null) { Fail("no take-home on the paycheck slip"); yield break; }
            Capture("damage_bill");
            if (string.IsNullOrEmpty(radio))
                Fail("no dispatch callout for a fire truck");
        }

        // --------------------------------------------------------- HANDLING CHECKS

        GameObject SpawnPrefab(string name, Vector3 pos, Quaternion rot)
        {
            GameObject prefab = null;
            // Linear search by name through the network prefab list; the first match wins. An
            // unknown name is logged and gives null, so callers must check the result.
            foreach (var p in NetworkManager.Singleton.NetworkConfig.Prefabs.Prefabs)
                if (p.Prefab && p.Prefab.name == name) { prefab = p.Prefab; break; }
            if (!prefab) { Log("handling: no prefab " + name); return null; }
            var go = UnityEngine.Object.Instantiate(prefab, pos, rot);
            // `Spawn(true)` spawns the instance over the network with `destroyWithScene` set.
            go.GetComponent<NetworkObject>().Spawn(true);
            return go;
        }

        // Ground under a point, ignoring triggers and layers 9 and 10
        static float GroundAt(Vector3 p)
        {
            // The ray starts 5 m above the point and is 20 m long, so it finds ground between 5 m
            // above and 15 m below the point. With no hit, the point's own height is returned
            // unchanged.
            if (Physics.Raycast(p + Vector3.up * 5f, Vector3.down, out var h, 20f,
                CS.WorldMask & ~(1 << CS.LayerVehicle) & ~(1 << CS.LayerInteractable), QueryTriggerInteraction.Ignore))
                return h.point.y;
            return p.y;
        }

        /// <summary>
        /// Repeats the grab RPC every 0.25 s, at most 16 times (about 4 s), and stops as soon as
        /// the hold is confirmed. The check fails only if the item is still not held afterwards.
        /// </summary>
        IEnumerator Hold(Grabbable g)
        {
            // Retry until the hold lands
            for (float w = 0f; !g.IsHeldBy(Me.OwnerClientId) && w < 4f; w += 0.25f)
            { Me.GrabRpc(g.NetworkObject); yield return new WaitForSecondsRealtime(0.25f); }
            if (!g.IsHeldBy(Me.OwnerClientId)) Fail("handling: couldn't pick up " + g.DisplayName);
        }

        // Stand at `at`, facing `look`, and pick up the item placed in front
        IEnumerator StandHolding(Grabbable g, Vector3 at, Vector3 look)
        {
            // The height is reset to just above the ground, so the `at` passed in only needs a
            // correct x and z.
            at.y = GroundAt(at) + 0.1f;
            // Zeroing y keeps the facing to yaw only, even when `look` is higher or lower than
            // `at`.
            var d = look - at; d.y = 0f;
            Me.Motor.Teleport(at, Quaternion.LookRotation(d).eulerAngles.y);
            // The item is respawned 0.7 m in front of the player and 1.1 m up, inside reach for
            // `Hold`.
            g.ServerRespawn(at + d.normalized * 0.7f + Vector3.up * 1.1f, g.transform.rotation, true);
            yield return new WaitForSecondsRealtime(0.3f);
            yield return Hold(g);
            yield return new WaitForSecondsRealtime(0.8f);
        }

        // --------------------------------------------------- LIVESTOCK PEN CHECK
        // An animal let go at the pen fence must count as in the pen, and an animal riding
        // in the truck bed must stay there while the truck drives.

        IEnumerator PenCheck(LivestockJob lj)
        {
            // The flag is set first, so a skipped pen check still counts as done.
            penChecked = true;
            // Takes the lightest animal that is not `Heavy` and is still outside the pen.
            var sheep = Tagged("animal")
                .Where(a => !a.Heavy && !IncidentBase.Inside(lj.Pen, a.transform.position))
                .OrderBy(a => a.Body.mass).FirstOrDefault();
            if (!sheep) { Log("pen check: no light animal outside, skipped"); yield break; }
            Vector3 mid = lj.Pen.transform.TransformPoint(lj.Pen.center);
            Vector3 side = lj.Pen.transform.right;
            // Measured from the pen's middle along its right axis, at half the collider's x size
            // plus 0.15 m. With a `size.x` of 6, the fence point is 3.15 m out, and the player
            // stands at 3.9 m.
            Vector3 fence = mid + side * (lj.Pen.size.x * 0.5f + 0.15f);

            // Stand outside the pen, a step from the fence, holding the animal, and let go
            // of it at the fence
            yield return StandHolding(sheep, fence + side * (0.75f), mid);
            if (failed) yield break;
            // Counter index 0 is what this check treats as the in-pen count; the drop must raise
            // it by exactly one.
            int before = lj.Counters.Value.P(0);
            Me.DropRpc();
            yield return new WaitForSecondsRealtime(1.5f);
            Log($"pen check: {sheep.DisplayName} let go at the fence: in pen {before}->{lj.Counters.Value.P(0)}, " +
                $"at {sheep.transform.position - mid:F1} from the pen's middle");
            if (lj.Counters.Value.P(0) != before + 1)
            { Fail("pen check: an animal let go at the pen fence didn't go in"); yield break; }

            // Drive the truck with an animal in the bed; it must ride there, not fall out.
            var rider = Tagged("animal")
                .Where(a => a && !a.Heavy && !a.IsHeld && !IncidentBase.Inside(lj.Pen, a.transform.position))
                .OrderBy(a => a.Body.mass).FirstOrDefault();
            var truck = WorkTruck.Instance;
            // Ends without a log line when no animal or truck remains.
            if (!rider || !truck) yield break;  // nothing left outside to test with
            // Anything still held is let go first, so the truck can be entered.
            if (Me.Held) { Me.DropRpc(); yield return new WaitForSecondsRealtime(0.3f); }
            rider.ServerRespawn(truck.BedPoint(0f, -0.3f, 0.5f), truck.transform.rotation, true);
            // Stand outside the cab; drive in, drive off, get out
            Me.Motor.Teleport(truck.ExitPoint.position, truck.transform.eulerAngles.y);
            yield return new WaitForSecondsRealtime(1f);
            Me.EnterTruckRpc();
            yield return Until(() => Me.Driving.Value, 5f, "pen check: in the cab");
            if (failed) yield break;
            // Drives forward for 1.8 s, reverses for 1 s, then releases the input and lets things
            // settle for 1 s before testing the bed.
            PlayerInputReader.MoveOverride = new Vector2(0f, 1f);
            { float drive = 0f; while (drive < 1.8f) { yield return null; drive += Time.unscaledDeltaTime; } }
            PlayerInputReader.MoveOverride = new Vector2(0f, -1f);
            yield return new WaitForSecondsRealtime(1f);
            PlayerInputReader.MoveOverride = null;
            yield return new WaitForSecondsRealtime(1f);
            // The animal counts as still in the bed if it is inside the bed zone with a 0.3 m
            // margin.
            bool stayed = IncidentBase.Inside(truck.BedZone, rider.transform.position, 0.3f);
            Log($"pen check: {rider.DisplayName} riding in the bed as the truck drove " +
                (stayed ? "stayed in" : $"fell out, at {rider.transform.position - truck.transform.position:F1} from the truck"));
            // Leaves the cab before failing, so a failed check does not leave the player driving.
            Me.ExitTruckRpc();
            yield return Until(() => !Me.Driving.Value, 5f, "pen check: out of the cab");
            if (!stayed) Fail("pen check: an animal in the truck bed slid out as the truck drove");
        }

        // ----------------------------------------------- HELD LAMP ON THE CLIMB CHECK
        // Streetlight: the player climbs the ladder holding the lamp, then fits it by
        // letting it go on the work step at the top.

        IEnumerator LampCheck(StreetlightJob sj)
        {
            // Set before any skip, like the pen flag.
            lampChecked = true;
            var bulb = Tagged("bulb").FirstOrDefault();
            if (!bulb || !sj.ClimbTop) { Log("lamp check: no bulb, skipped"); yield break; }
            yield return new WaitForSecondsRealtime(0.5f);
            // The foot of the ladder is taken 0.8 m back from the climb target, along the job's
            // forward axis.
            Vector3 foot = sj.Climb.transform.position - sj.transform.forward * 0.8f;
            foot.y = GroundAt(foot) + 0.1f;
            yield return StandHolding(bulb, foot, sj.Climb.transform.position);
            if (failed) yield break;
            var pi = Me.GetComponent<PlayerInteractor>();
            yield return new WaitForSecondsRealtime(0.2f);
            Log("lamp check: holding the lamp at the ladder's foot: target " +
                (pi && pi.UseTarget ? pi.UseTarget.name : "-") + ", prompt '" + (pi ? pi.PromptText : "") + "'");
            if (!pi || pi.UseTarget != sj.Climb)
            { Fail("lamp check: no climb prompt with the lamp in hand"); yield break; }
            var climbTargets = sj.NetworkObject.GetComponentsInChildren<ToolTarget>(true);
            // The tool RPC needs the climb target's index among all child `ToolTarget`s, inactive
            // ones included, matching the `GetComponentsInChildren(true)` above.
            int ci = System.Array.IndexOf(climbTargets, sj.Climb);
            float y0 = Me.transform.position.y;
            // Uses the climb target up to 20 times, 0.1 s apart, and stops once the player is 2 m
            // above the starting height.
            for (float t = 0f; t < 2f && Me.transform.position.y < y0 + 2f; t += 0.1f)
            { Me.UseToolRpc(sj.NetworkObject, ci, 0.1f); yield return new WaitForSecondsRealtime(0.1f); }
            Log($"lamp check: climbed with the lamp: up {Me.transform.position.y - y0:0.0} m, holding {(Me.Held ? Me.Held.DisplayName : "-")}");
            // Both conditions are required: at least 2 m of climbing, and still holding this same
            // bulb.
            if (Me.transform.position.y < y0 + 2f || Me.Held != bulb)
            { Fail("lamp check: couldn't climb the ladder holding the lamp"); yield break; }
            // Let go up there, then hold it up fresh on the work step and let go again
            Me.DropRpc();
            yield return new WaitForSecondsRealtime(0.3f);
            // If the first drop at the top already fits the lamp, that is accepted and logged, and
            // the rest of the check is skipped.
            if (!bulb || !bulb.IsSpawned || bulb.Collected)
            { Log("lamp check: the lamp counted as soon as it was let go up there"); yield break; }
            // The player is placed on the work step, and the bulb is respawned 0.3 m ahead of it
            // and 0.3 m up, for a fresh pick-up.
            Me.Motor.Teleport(sj.ClimbTop.position + Vector3.up * 0.05f, sj.ClimbTop.eulerAngles.y);
            bulb.ServerRespawn(sj.ClimbTop.position + sj.ClimbTop.forward * 0.3f + Vector3.up * 0.3f,
                bulb.transform.rotation, true);
            yield return new WaitForSecondsRealtime(0.2f);
            // The respawned bulb must still exist before anyone holds it; if it vanished, it was
            // counted too early.
            if (!bulb || !bulb.IsSpawned)
            { Fail("lamp check: the lamp counted before anyone held it up"); yield break; }
            yield return Hold(bulb);
            if (failed) yield break;
            yield return new WaitForSecondsRealtime(0.5f);
            if (!bulb || !bulb.IsSpawned)
            { Fail("lamp check: the lamp was taken while still held"); yield break; }
            Vector3 hold = bulb.transform.position;
            Me.DropRpc();
            yield return new WaitForSecondsRealtime(1f);
            // A bulb that is destroyed, unspawned or marked `Collected` all count as fitted.
            bool done = !bulb || !bulb.IsSpawned || bulb.Collected;
            Log($"lamp check: lamp let go on the work step at {hold:F1} (step {sj.ClimbTop.position:F1}): " +
                (done ? "fitted" : "not counted"));
            if (!done) Fail("lamp check: the new lamp let go on the work step didn't count");
        }

        // --------------------------------------------------- SAFE ZONE CHECK
        // The safe zone is a painted yellow box; junk set down inside it is off the road.
        // Set one piece in the box and its task count must go up.

        IEnumerator SafeZoneCheck(JobIncident job, JobTask task, int st)
        {
            // The paint child is only checked for presence; its transform is not used to place the
            // debris.
            var paint = job.transform.Find("SafeZonePaint");
            // Picks a spawned, unheld item with the task's tag that still lies in one of the
            // task's zones, meaning it still counts as on the road.
            var deb = job.Items.FirstOrDefault(g => g && g.IsSpawned && g.Tag == task.Tag && !g.IsHeld &&
                task.Zones.Any(z => IncidentBase.Inside(z, g.transform.position)));
            if (!paint || !deb) { Log("safe zone check: no paint or debris, skipped"); yield break; }
            // The counter index is the task's position within its stage's task array.
            int idx = System.Array.IndexOf(job.Stages[st].Tasks, task);
            int before = job.Counters.Value.P(idx);
            // The target is a fixed point in the job's local space, placed 0.5 m above the ground
            // there so the item drops onto it.
            Vector3 at = job.transform.TransformPoint(new Vector3(1.5f, 0f, 4.6f));
            at.y = GroundAt(at) + 0.5f;
            deb.ServerRespawn(at, deb.transform.rotation, true);
            yield return new WaitForSecondsRealtime(1.5f);
            Log($"safe zone check: {deb.DisplayName} set down in the yellow box: cleared {before}->{job.Counters.Value.P(idx)}");
            // Exactly one more cleared item is required; a jump of two also fails.
            if (job.Counters.Value.P(idx) != before + 1)
                Fail("safe zone check: junk in the painted safe zone still counts as on the road");
        }

        // --------------------------------------------------- SINKHOLE PIT CHECK
        // Put one player and one piece in the pit, then call the job off with them still
        // down there: nobody and nothing may end up sealed under the turf.

        IEnumerator PitCheck(SinkholeJob sj)
        {
            var hole = sj.Hole;
            // `bot` is the world position of the hole collider's centre, used for the player's
            // placement and the camera.
            Vector3 bot = hole.transform.TransformPoint(hole.center);

            // Lost junk: moved far from the site, it must come back near the site but
            // not into the pit.
            var lost = sj.Items.FirstOrDefault(g => g && g.IsSpawned && !g.IsHeld && g.Tag == "sinkdebris");
            if (lost)
            {
                Vector3 site = sj.WaypointPosition;
                // 80 m out from the site, on the first direction with ground under it
                Vector3 spot = Vector3.zero;
                // Tries six headings in order, casting down from 60 m above a point 80 m out, and
                // takes the first hit above a height of -3. If none qualifies, `spot` stays at the
                // world origin.
                foreach (float ang in new float[] { 0, 90, 180, 270, 45, 135 })
                    if (Physics.Raycast(site + Quaternion.Euler(0, ang, 0) * Vector3.forward * 80f + Vector3.up * 60f,
                        Vector3.down, out var h, 120f, CS.WorldMask, QueryTriggerInteraction.Ignore) && h.point.y > -3f)
                    { spot = h.point + Vector3.up; break; }
                lost.ServerRespawn(spot, lost.transform.rotation, true);
                // Wait for it to come back near the site, then let it settle
                float t = 0f;
                // Waits in 0.25 s steps for up to 28 s until the item is within 30 m of the site,
                // then gives it 1.5 s to settle.
                while (t < 28f && Flat2(lost.transform.position - site).magnitude > 30f)
                { yield return new WaitForSecondsRealtime(0.25f); t += 0.25f; }
                yield return new WaitForSecondsRealtime(1.5f);
                bool parked = IncidentBase.Inside(hole, lost.transform.position, 0.3f);
                Log($"pit check: {lost.DisplayName} lost across town came back after {t:0} s to " +
                    $"{lost.transform.position - bot:F1} from the pit, {(parked ? "in the pit" : "out of it")}");
                // Fails if the item ended inside the pit, or never came back within 30 m.
                if (parked || Flat2(lost.transform.position - site).magnitude > 30f)
                { Fail("pit check: lost sinkhole junk came back into the pit (or not at all)"); yield break; }
            }
            // The junk is an item already lying in the pit, with a 0.3 m margin. It may be null;
            // later checks allow for that.
            var junk = sj.Items.FirstOrDefault(g => g && g.IsSpawned && !g.IsHeld &&
                IncidentBase.Inside(hole, g.transform.position, 0.3f));
            // The player is placed 0.6 m below the hole's centre, offset 0.8 m in x and -0.8 m in
            // z.
            Me.Motor.Teleport(new Vector3(bot.x + 0.8f, bot.y - 0.6f, bot.z - 0.8f), 0f);
            yield return new WaitForSecondsRealtime(1.2f);
            Log($"pit check: me at {Me.transform.position.y - sj.transform.position.y:0.0} m vs the turf, " +
                $"junk {(junk ? junk.DisplayName : "-")}");

            var hud = GameHud.Instance;
            // Pausing brings up the menu that holds the call-off button, which is then found by
            // name among active buttons.
            hud.SetPaused(true);
            yield return new WaitForSecondsRealtime(0.4f);
            var cancel = FindObjectsByType<Button>(FindObjectsSortMode.None)
                .FirstOrDefault(b => b.name == "Btn_CALL OFF THIS JOB" && b.gameObject.activeInHierarchy);
            // Unpauses before failing so the menu is not left open.
            if (!cancel) { hud.SetPaused(false); Fail("pit check: no call-off button"); yield break; }
            cancel.onClick.Invoke();             // arm
            yield return new WaitForSecondsRealtime(0.3f);
            cancel.onClick.Invoke();             // confirm
            // The two clicks, 0.3 s apart, must end the incident within 5 s.
            yield return Until(() => SM.State.Value == ShiftState.IncidentComplete, 5f, "call off ends the job");
            if (failed) yield break;
            yield return new WaitForSecondsRealtime(1.5f);

            // The job's root height is taken as the turf level.
            float turf = sj.transform.position.y;
            Log($"pit check: called off; me {Me.transform.position.y - turf:0.00} m vs the turf, " +
                $"junk {(junk ? junk.transform.position.y - turf : 0f):0.00} m");
            yield return ShotFrom(bot + new Vector3(6f, 4.5f, -6f), bot, "pit_called_off");
            // A margin of 0.3 m is allowed below the turf. With the turf at 10.0, a player at 9.6
            // fails, while one at 9.8 passes.
            if (Me.transform.position.y < turf - 0.3f)
            { Fail("pit check: a player in the pit was sealed under the turf"); yield break; }
            if (junk && junk.transform.position.y < turf - 0.3f)
            { Fail("pit check: junk in the pit was sealed under the turf"); yield break; }
            Log("pit check PASS");
        }
    }
}
