/*
 * Runs scripted in-game checks as coroutines that drive the local player (Me) through teleports,
 * grab, throw and eat RPCs, input overrides and server calls, then compare what changed against
 * thresholds while logging and capturing screenshots. The checks cover feeding a coworker, each
 * snack effect, cursed tools, emotes and the emote wheel, a googly-eyed prop, and the damage
 * write-up. They share the failed flag and the Log, Fail, Capture and Until helpers of the rest of
 * the partial class. After an Until the code usually tests failed and stops early. StrayNetSample,
 * with StrayGap and StrayFloatShots, tracks stray props that come to rest and records how far each
 * sits above what lies under it.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Unity.Netcode;
using UnityEngine;

namespace PelmeTec
{
    public partial class AutoPilot : MonoBehaviour
    {
        /// <summary>
        /// Throws food to another player, up to three attempts, and passes once my Fed stat rises
        /// and the coworker has an active snack, then checks that an immediate second server
        /// force-feed is refused. The coworker must be another player who is neither driving nor
        /// knocked out; with none, the check logs and ends without failing.
        /// </summary>
        IEnumerator FeedCoworkerCheck()
        {
            var mate = NetworkPlayer.ByClient.Values.FirstOrDefault(p => p && p != Me && !p.Driving.Value && !p.KnockedOut);
            if (!mate)
            {
                Log("feed: no coworker, skipped");
                yield break;
            }
            // Waits up to 15 s for the coworker's feed cooldown to run out and any current snack
            // to end, so the throw can count.
            yield return Until(() => mate.FeedBreather <= 0f && mate.ActiveSnack == SnackEffect.None, 15f, "feed: coworker ready to eat");
            if (failed) yield break;

            for (int attempt = 0; attempt < 3; attempt++)
            {
                // Each attempt picks the nearest loose snack again, since a previous throw may
                // have moved the last one.
                var food = Tagged("snack").Where(g => !g.IsHeld)
                    .OrderBy(g => Vector3.Distance(g.transform.position, Me.transform.position))
                    .FirstOrDefault();
                if (!food)
                {
                    Fail("feed: no food to throw");
                    yield break;
                }
                // Teleports onto the food, 0.2 up, keeping the current yaw, and pauses 0.3 s
                // before grabbing.
                Me.Motor.Teleport(food.transform.position + Vector3.up * 0.2f, Me.transform.eulerAngles.y);
                yield return new WaitForSecondsRealtime(0.3f);
                Me.GrabRpc(food.NetworkObject);
                yield return Until(() => Me.Held == food, 3f, "feed: pick up food");
                if (failed) yield break;

                var matePos = mate.transform.position;
                var stand = matePos - Flat(matePos - Me.transform.position).normalized * 2.2f;
                if (Vector3.Distance(Flat(stand), Flat(matePos)) < 1f)
                    stand = matePos + Vector3.forward * 2.2f;
                Me.Motor.Teleport(stand, Quaternion.LookRotation(Flat(matePos - stand)).eulerAngles.y);
                yield return new WaitForSecondsRealtime(0.4f);

                // The Fed stat is read before the throw; a rise in it is half of the success test.
                float before = Me.Stats.Value[PStat.Fed];
                var mouth = mate.transform.position + Vector3.up * 1.55f;
                // Aims from my chest height (1.3) to the coworker's mouth height (1.55) at full
                // strength.
                Me.ThrowRpc((mouth - (Me.transform.position + Vector3.up * 1.3f)).normalized, 1f);
                Log($"feed attempt {attempt}: me {Me.transform.position:F2} mate {mate.transform.position:F2} food {food.transform.position:F2}");
                // Six 0.2 s samples log the food's flight for 1.2 s before the attempt is judged.
                for (int k = 0; k < 6; k++)
                {
                    yield return new WaitForSecondsRealtime(0.2f);
                    if (food && food.IsSpawned)
                        Log($"  food at {food.transform.position:F2} vel {(food.Body ? food.Body.linearVelocity : Vector3.zero):F1}, mate {mate.transform.position:F2}");
                }
                Log($"feed attempt {attempt}: {mate.DisplayName} snack {mate.ActiveSnack}, fed stat {Me.Stats.Value[PStat.Fed]} (was {before}), food {(food && food.IsSpawned ? "still out" : "eaten")}");

                if (Me.Stats.Value[PStat.Fed] > before && mate.ActiveSnack != SnackEffect.None)
                {
                    Capture("fed_coworker");
                    // Uses any other loose snack to call ServerForceFeed directly while the first
                    // snack still runs; a true result means no breather was enforced, and the
                    // check fails.
                    var second = Tagged("snack").FirstOrDefault(g => g && g.IsSpawned && !g.IsHeld);
                    bool again = second && second.TryGetComponent<Snack>(out var snack) && mate.ServerForceFeed(second, snack, Me);
                    Log($"feed: fed again while the first is still working: {again}");
                    // Hands the coworker SnackEffect.None before the verdict, so this runs on both
                    // the pass and the fail path.
                    mate.ServerGiveSnack(SnackEffect.None);
                    if (again)
                    {
                        Fail("feed: no breather between force-feeds");
                        yield break;
                    }
                    Log("feed PASS");
                    yield break;
                }
            }
            // Reached only when all three attempts ended without both a rise in Fed and an active
            // snack.
            Fail("feed: thrown food never got eaten");
        }

        /// <summary>
        /// Picks up the nearest snack, waits for an EAT prompt and eats it, then calls GiveSnack
        /// for each effect in turn and measures it: Zoomies against a baseline walk, MoonLegs jump
        /// height, Bobblehead head scale, Hiccups hops, Burps knocking over a townsperson if one
        /// qualifies, and FoodComa knockout and wake-up.
        /// </summary>
        IEnumerator SnackCheck()
        {
            var snack = Tagged("snack")
                .OrderBy(g => Vector3.Distance(g.transform.position, Me.transform.position))
                .FirstOrDefault();
            if (!snack)
            {
                Fail("no snacks in the yard");
                yield break;
            }
            Face(snack.transform.position - Vector3.forward * 1.2f + Vector3.up * 0.2f, snack.transform.position, 18f, 6f);
            yield return new WaitForSecondsRealtime(0.5f);
            Me.GrabRpc(snack.NetworkObject);
            yield return Until(() => Me.Held == snack, 3f, "snack in hand");
            if (failed) yield break;

            // Polls each frame for up to 2 s of unscaled time until the local prompt starts with
            // "EAT". It keeps every distinct prompt, so a failure log shows what appeared instead.
            // A missing local interactor reads as an empty prompt.
            string prompt = "";
            var seen = new HashSet<string>();
            float t = 0f;
            while (t < 2f && !prompt.StartsWith("EAT"))
            {
                yield return null;
                prompt = PlayerInteractor.Local?.PromptText ?? "";
                seen.Add(prompt);
                t += Time.unscaledDeltaTime;
            }
            Log("snack in hand: " + snack.DisplayName + ", prompt '" + prompt + "' (seen: " + string.Join(" | ", seen) + ")");
            if (!prompt.StartsWith("EAT"))
            {
                Fail("no EAT prompt holding a snack");
                yield break;
            }
            Me.EatRpc();
            // Eating counts when an effect is active and my hand is empty.
            yield return Until(() => Me.ActiveSnack != SnackEffect.None && !Me.Held, 3f, "snack eaten");
            if (failed) yield break;
            yield return new WaitForSecondsRealtime(0.5f);
            Log($"ate it: {Me.ActiveSnack}, chip '{GameHud.Instance?.SnackChipText}'");
            Capture("snack_eaten");
            if (string.IsNullOrEmpty(GameHud.Instance?.SnackChipText))
            {
                Fail("no snack chip on the HUD");
                yield break;
            }
            if (Me.KnockedOut || Me.ActiveSnack == SnackEffect.FoodComa)
            {
                yield return Until(() => Me.KnockedOut, 5f, "food coma");
                for (int i = 0; i < 30 && Me.KnockedOut; i++)
                {
                    Me.MashRpc();
                    yield return new WaitForSecondsRealtime(0.1f);
                }
                yield return Until(() => !Me.KnockedOut, NetLap, "woke from the nap");
            }
            if (failed) yield break;

            // Baseline: after ClearSnack, one second of full forward input with no effect,
            // measured on the flat.
            Face(OpenYard, OpenYard + Vector3.right * 20f, 15f, 9f);
            yield return ClearSnack();
            var start = Me.transform.position;
            PlayerInputReader.MoveOverride = new Vector2(0f, 1f);
            yield return new WaitForSecondsRealtime(1f);
            PlayerInputReader.MoveOverride = null;
            float normal = Vector3.Distance(Flat(start), Flat(Me.transform.position));

            Face(OpenYard, OpenYard + Vector3.right * 20f, 15f, 9f);
            yield return GiveSnack(SnackEffect.Zoomies, 0.4f);
            start = Me.transform.position;
            PlayerInputReader.MoveOverride = new Vector2(0f, 1f);
            yield return new WaitForSecondsRealtime(1f);
            PlayerInputReader.MoveOverride = null;
            float zoom = Vector3.Distance(Flat(start), Flat(Me.transform.position));
            Log($"zoomies: {normal:0.0} m -> {zoom:0.0} m in a second");
            // Zoomies must cover at least 1.35 times the baseline: a 5.0 m baseline needs 6.75 m
            // or more.
            if (zoom < normal * 1.35f)
            {
                Fail("zoomies not faster");
                yield break;
            }

            Face(OpenYard, OpenYard + Vector3.right * 20f, 15f, 9f);
            yield return GiveSnack(SnackEffect.MoonLegs, 0.6f);
            float baseY = Me.transform.position.y;
            float peak = 0f;
            // Jump input is held for one frame only. The highest rise above the start height is
            // then tracked for 2.5 s, with a screenshot in the 0.8–0.9 s window.
            PlayerInputReader.JumpOverride = true;
            yield return null;
            PlayerInputReader.JumpOverride = false;
            t = 0f;
            while (t < 2.5f)
            {
                peak = Mathf.Max(peak, Me.transform.position.y - baseY);
                if (t > 0.8f && t < 0.9f) Capture("snack_moon_jump");
                yield return null;
                t += Time.unscaledDeltaTime;
            }
            Log($"moon legs jump: {peak:0.0} m (normal ~{Me.Motor.JumpHeight:0.0} m)");
            // The peak must reach 1.8 times the motor's normal jump height: with JumpHeight 1.2
            // that is 2.16 m.
            if (peak < Me.Motor.JumpHeight * 1.8f)
            {
                Fail("moon legs jump not higher");
                yield break;
            }
            yield return Until(() => Me.Motor.Grounded, 6f, "moon landing");

            yield return GiveSnack(SnackEffect.Bobblehead, 1f);
            // The head bone comes from the humanoid Animator; its local x scale must reach 1.6 for
            // the effect to count.
            var head = Me.GetComponent<PlayerAnimation>().Animator.GetBoneTransform(HumanBodyBones.Head);
            Log($"bobblehead: head scale {head.localScale.x:0.00}");
            var face = head.position + Me.transform.forward * 0.3f + Vector3.up * 0.4f;
            yield return ShotFrom(face + Me.transform.forward * 3.2f + Me.transform.right * 1.2f + Vector3.up * 0.3f,
                face - Vector3.up * 0.5f, "snack_bobblehead");
            if (head.localScale.x < 1.6f)
            {
                Fail("bobblehead did not grow the head");
                yield break;
            }

            yield return GiveSnack(SnackEffect.Hiccups, 0.4f);
            // Counts hops as rising edges of being off the ground, sampled each frame for 3.5 s;
            // one hop is enough.
            int hops = 0;
            bool wasUp = false;
            t = 0f;
            while (t < 3.5f)
            {
                bool up = !Me.Motor.Grounded;
                if (up && !wasUp) hops++;
                wasUp = up;
                yield return null;
                t += Time.unscaledDeltaTime;
            }
            Log($"hiccups: {hops} hops in 3.5 s");
            if (hops < 1)
            {
                Fail("hiccups never hopped");
                yield break;
            }

            var mayhem = TownMayhem.Instance;
            // The candidate is the nearest civilian that can be knocked and isn't a walker. With
            // no TownMayhem instance or no candidate, the Burps step is skipped, not failed.
            var civ = mayhem
                ? mayhem.Civilians.Where(c => c && c.CanKnock && !c.IsWalker)
                    .OrderBy(c => Vector3.Distance(c.transform.position, Me.transform.position))
                    .FirstOrDefault()
                : null;
            if (civ)
            {
                // Stands 1.6 in front of the townsperson along their flat forward, facing them.
                // Their Knocks count is recorded first, so the burp must raise it within 6 s.
                Face(civ.transform.position + Flat(civ.transform.forward).normalized * 1.6f + Vector3.up * 0.2f,
                    civ.transform.position, 18f, 7f);
                yield return new WaitForSecondsRealtime(0.4f);
                int knocks = civ.Knocks;
                yield return GiveSnack(SnackEffect.Burps, 0f);
                yield return Until(() => civ.Knocks > knocks, 6f, "burp knocks the townsperson over");
                if (failed) yield break;
                Log("burp bowled over " + civ.DisplayName);
                Capture("snack_burp");
            }

            // FoodComa must knock me out within 5 s and end within NetLap; the ClearSnack
            // afterwards leaves no effect for later checks.
            yield return GiveSnack(SnackEffect.FoodComa, 0f);
            yield return Until(() => Me.KnockedOut, 5f, "food coma nap");
            if (failed) yield break;
            Log($"food coma: asleep for {Me.KoLeft:0.0}s");
            yield return Until(() => !Me.KnockedOut, NetLap, "nap over");
            if (failed) yield break;
            yield return ClearSnack();
            yield return new WaitForSecondsRealtime(1f);
        }

        /// <summary>
        /// Puts a chainsaw through three curses: Haunted must make it drift on its own, Slippery
        /// must take it out of my hand, and Party must raise the global confetti count while it is
        /// used. Both a Chaos instance and a chainsaw Tool are required.
        /// </summary>
        IEnumerator CursedToolCheck()
        {
            var chaos = Chaos.Instance;
            var saw = FindObjectsByType<Tool>(FindObjectsSortMode.None).FirstOrDefault(tool => tool.Type == ToolType.Chainsaw);
            if (!chaos || !saw)
            {
                Fail("cursed tool: no chaos or chainsaw");
                yield break;
            }
            var g = saw.GetComponent<Grabbable>();
            // Empties my hands first so the later grabs take the chainsaw.
            if (Me.Held)
            {
                Me.DropRpc();
                yield return Until(() => !Me.Held, 3f, "empty hands");
            }
            // Respawns the chainsaw 3 to the right of OpenYard and 0.5 up, then waits 1 s before
            // recording its start point.
            g.ServerRespawn(OpenYard + Vector3.right * 3f + Vector3.up * 0.5f, Quaternion.identity, true);
            Face(OpenYard, OpenYard + Vector3.right * 3f, 22f, 8f);
            yield return new WaitForSecondsRealtime(1f);

            var start = saw.transform.position;
            chaos.ServerCurse(saw, Curse.Haunted);
            yield return new WaitForSecondsRealtime(4.5f);
            float wandered = Vector3.Distance(Flat(start), Flat(saw.transform.position));
            Log($"haunted chainsaw wandered {wandered:0.0} m");
            Capture("cursed_haunted");
            // Haunted passes when the chainsaw moved at least 1 on the flat in 4.5 s; the curse is
            // then lifted before the next one.
            if (wandered < 1f)
            {
                Fail("haunted tool stayed put");
                yield break;
            }
            chaos.ServerLiftCurse();
            yield return new WaitForSecondsRealtime(0.5f);

            Face(saw.transform.position - Vector3.right * 1.2f + Vector3.up * 0.2f, saw.transform.position, 20f, 7f);
            yield return new WaitForSecondsRealtime(0.4f);
            Me.GrabRpc(g.NetworkObject);
            yield return Until(() => Me.Held == g, 3f, "grab the chainsaw");
            if (failed) yield break;
            chaos.ServerCurse(saw, Curse.Slippery);
            // Slippery gets up to 14 s to get the chainsaw out of my hands.
            yield return Until(() => !Me.Held, 14f, "slippery chainsaw flies out of our hands");
            if (failed) yield break;
            Log("slippery chainsaw slipped");
            chaos.ServerLiftCurse();

            Face(saw.transform.position - Vector3.right * 1.2f + Vector3.up * 0.2f, saw.transform.position, 20f, 7f);
            yield return new WaitForSecondsRealtime(0.4f);
            Me.GrabRpc(g.NetworkObject);
            yield return Until(() => Me.Held == g, 3f, "grab the chainsaw again");
            if (failed) yield break;
            chaos.ServerCurse(saw, Curse.Party);
            int fx = Chaos.CurseFxCount;
            // Uses the tool every 0.2 s while t runs from 0 to under 2.5, about thirteen uses,
            // with one screenshot near 1.5 s. The change in Chaos.CurseFxCount across the loop
            // counts the bursts, and at least one is required.
            for (float t = 0f; t < 2.5f; t += 0.2f)
            {
                Me.UseToolFreeRpc();
                if (t > 1.4f && t < 1.6f) Capture("cursed_party");
                yield return new WaitForSecondsRealtime(0.2f);
            }
            Log($"party chainsaw: {Chaos.CurseFxCount - fx} confetti bursts");
            if (Chaos.CurseFxCount - fx < 1)
            {
                Fail("party tool made no confetti");
                yield break;
            }
            chaos.ServerLiftCurse();
            Me.DropRpc();
            yield return new WaitForSecondsRealtime(0.5f);
        }

        /// <summary>
        /// Plays each emote by index and checks that it runs after 0.9 s. It then opens the emote
        /// wheel on index 7, releases it and checks that index 7 fired.
        /// </summary>
        IEnumerator EmoteCheck()
        {
            Face(OpenYard, OpenYard + Vector3.right * 20f, 8f, 6f);
            yield return new WaitForSecondsRealtime(0.6f);
            var pa = Me.GetComponent<PlayerAnimation>();
            var t = Me.transform;
            var chest = t.position + Vector3.up * 1.4f;
            for (int id = 0; id < Emotes.Count; id++)
            {
                Me.TriggerEmote(id);
                yield return new WaitForSecondsRealtime(0.9f);
                // The first five emotes are verified by the Animator's base-layer state "Emote_"
                // plus the clip name; later ones by PoseActive. Only id 5 also logs Laughing.
                bool playing = id < 5
                    ? pa.Animator.GetCurrentAnimatorStateInfo(0).IsName("Emote_" + Emotes.Clips[id])
                    : pa.PoseActive;
                Log($"emote {id} {Emotes.Names[id]}: playing={playing}{(id == 5 ? $" laughing={pa.Laughing}" : "")}");
                // Screenshots start at id 2 and are taken from ahead-right of the chest; file
                // names swap spaces for underscores and "&" for "and".
                if (id >= 2)
                    yield return ShotFrom(chest + t.forward * 4.2f + t.right * 1.5f + Vector3.up * 0.4f, chest - Vector3.up * 0.3f,
                        "emote_" + Emotes.Names[id].Replace(' ', '_').Replace("&", "and"));
                if (!playing)
                {
                    Fail("emote " + Emotes.Names[id] + " did not play");
                    yield break;
                }
            }

            var wheel = EmoteWheel.Instance;
            if (!wheel)
            {
                Fail("no emote wheel");
                yield break;
            }
            // Emote 0 is fired first so the counter's low bits hold 0, and a reading of 7
            // afterwards can only come from the wheel.
            Me.TriggerEmote(0);
            yield return new WaitForSecondsRealtime(0.3f);
            wheel.TestOpen(7);
            yield return new WaitForSecondsRealtime(0.4f);
            Capture("emote_wheel");
            // EmoteWheel.Open is read while the wheel is up; one end-of-frame and one more frame
            // then pass before TestRelease.
            bool camFrozen = EmoteWheel.Open;
            yield return new WaitForEndOfFrame();
            yield return null;
            wheel.TestRelease();
            yield return new WaitForSecondsRealtime(0.3f);
            // Only the low four bits of EmoteCounter are compared: a value of 0x27 gives 7.
            int fired = Me.EmoteCounter.Value & 15;
            Log($"emote wheel: open={camFrozen} fired id {fired}");
            if (!camFrozen || fired != 7)
                Fail("emote wheel did not fire the picked emote");
            yield return new WaitForSecondsRealtime(2f);
        }

        /// <summary>
        /// Throws the SM.GaryCone prop and passes when its first googly-eye pupil moved at least
        /// 0.05 in eye-local space within a second, then respawns it near its start.
        /// </summary>
        IEnumerator GaryCheck()
        {
            var gary = SM.GaryCone;
            if (!gary)
            {
                Fail("no Gary");
                yield break;
            }
            var eyes = gary.GetComponent<GooglyEyes>();
            // Without GooglyEyes the start point is zero and the check fails at the range test.
            var pupil0 = eyes && eyes.Pupils.Length != 0 ? eyes.Pupils[0].localPosition : Vector3.zero;
            var g = gary.transform.position;
            yield return ShotFrom(g + gary.transform.forward * 2.2f + Vector3.up * 0.5f, g + Vector3.up * 0.1f, "gary");
            Face(g - gary.transform.forward * 1.3f + Vector3.up * 0.2f, g, 18f, 6f);
            yield return new WaitForSecondsRealtime(0.4f);
            Me.GrabRpc(gary.NetworkObject);
            yield return Until(() => Me.Held == gary, 3f, "pick up Gary");
            if (failed) yield break;
            yield return new WaitForSecondsRealtime(0.5f);
            Me.ThrowRpc(Me.transform.forward + Vector3.up * 0.3f, 1f);

            // A zero-size Bounds at the starting pupil position grows to cover every position seen
            // over 1 s of frames, and its diagonal is the range. Moves of 0.03 in x and 0.04 in y
            // give 0.05, which passes, since only values under 0.05 fail.
            var seen = new Bounds(pupil0, Vector3.zero);
            for (float t = 0f; t < 1f; t += Time.unscaledDeltaTime)
            {
                if (eyes) seen.Encapsulate(eyes.Pupils[0].localPosition);
                yield return null;
            }
            float range = seen.size.magnitude;
            Log($"Gary thrown; pupil ranged over {range:0.00} (eye-local)");
            if (!eyes || range < 0.05f)
            {
                Fail("Gary's googly eyes didn't move");
                yield break;
            }
            yield return new WaitForSecondsRealtime(1.5f);
            // Respawns Gary at the recorded position, 0.3 higher, after 1.5 s of settling.
            gary.ServerRespawn(g + Vector3.up * 0.3f, Quaternion.identity, true);
            yield return new WaitForSecondsRealtime(0.5f);
        }

        /// <summary>
        /// Starts a shift and raises property damage to three quarters of the cap, expecting a
        /// radio warning that mentions "supervisor". It then raises damage to the cap and expects
        /// the shift to end with a damage write-up and the letter shown on the results. On success
        /// the application quits.
        /// </summary>
        IEnumerator WriteUpCheck()
        {
            SM.StartShiftRpc(default);
            yield return Until(() => SM.State.Value == ShiftState.IncidentActive, 20f, "first call live");
            if (failed) yield break;

            var at = Me.transform.position + Me.transform.forward * 4f + Vector3.up * 1.5f;
            int cap = SM.DamageCap;
            // With no yield inside, the loop relies on each AddDamage raising PropertyDamage
            // straight away, and all the damage lands in one frame. With a cap of 10000 it stops
            // at 7500 or above.
            while (SM.Stats.Value.PropertyDamage < cap * 0.75f)
                SM.AddDamage(DamageKind.Misc, Me, at);
            yield return new WaitForSecondsRealtime(0.6f);
            // A null radio text reads as empty, so the "supervisor" test fails instead of
            // throwing.
            string radio = GameHud.Instance.RadioText ?? "";
            Log(string.Format("write-up warning at ${0:N0} of ${1:N0}: '{2}'", SM.Stats.Value.PropertyDamage, cap, radio));
            Capture("writeup_warning");
            if (!radio.Contains("supervisor"))
            {
                Fail("no supervisor warning before the write-up");
                yield break;
            }
            while (SM.Stats.Value.PropertyDamage < cap)
                SM.AddDamage(DamageKind.Misc, Me, at);

            // The ShiftComplete state and a Damage write-up reason must both appear within 5 s.
            yield return Until(() => SM.State.Value == ShiftState.ShiftComplete && SM.WrittenUp.Value == WriteUpReason.Damage,
                5f, "written up");
            if (failed) yield break;
            // Waits 2.5 s before WriteUpShown is read.
            yield return new WaitForSecondsRealtime(2.5f);
            Log($"written up: letter shown={GameHud.Instance.WriteUpShown}; gary '{GameHud.Instance.GaryText}'");
            Capture("writeup_results");
            if (!GameHud.Instance.WriteUpShown)
            {
                Fail("no termination letter on the results");
                yield break;
            }
            Log("PASS writeup");
            yield return new WaitForSecondsRealtime(1f);
            Application.Quit();
        }

        /// <summary>
        /// Keeps a sample per spawned stray, keyed by network object id. still grows by 0.25 per
        /// call while the stray moved under 0.01 since the previous call, and resets to 0 on any
        /// larger move. A stray is logged once still reaches 1.5 (six still calls in a row) and
        /// only if its height changed by 0.005 or more since its last log.
        /// </summary>
        void StrayNetSample()
        {
            foreach (var s in Stray.All)
            {
                if (!s || !s.IsSpawned) continue;
                // A new sample stores the current position, so the first call already counts as
                // still. Bones come from the "Model" child and stay empty without one.
                if (!straySamples.TryGetValue(s.NetworkObjectId, out var ss))
                    straySamples[s.NetworkObjectId] = ss = new StraySample
                    {
                        last = s.transform.position,
                        bones = s.transform.Find("Model")?.GetComponentsInChildren<Transform>() ?? new Transform[0],
                    };
                var p = s.transform.position;
                ss.still = (p - ss.last).magnitude < 0.01f ? ss.still + 0.25f : 0f;
                ss.last = p;
                if (ss.still < 1.5f || Mathf.Abs(p.y - ss.loggedY) < 0.005f) continue;
                ss.loggedY = p.y;
                Log("stray " + StrayNetLine(s, ss));
                // When isClient is false, a stray resting more than 0.08 above what lies under it
                // triggers two screenshots; the shared floatShots counter caps this at four strays
                // in all.
                if (!isClient && StrayGap(s) > 0.08f && floatShots < 4)
                {
                    floatShots++;
                    StartCoroutine(StrayFloatShots(s));
                }
            }
        }

        // A vertical ray from a little above the pivot and the nearest thing under
        // it that isn't the prop itself is what it is standing on.
        static float StrayGap(Stray s)
        {
            // The collider's bottom in world space: the box center minus half its height, taken
            // through the transform.
            var box = s.GetComponent<BoxCollider>();
            float collY = s.transform.TransformPoint(box.center - Vector3.up * box.size.y * 0.5f).y;
            // RaycastAll returns hits unordered, so they are sorted by distance, and triggers are
            // skipped. The result is bottom minus hit: a bottom at 1.10 over ground at 1.00 gives
            // 0.10. With no other hit within 6 below, the result is 0.
            foreach (var h in Physics.RaycastAll(s.transform.position + Vector3.up * 0.5f, Vector3.down, 6f,
                         Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore).OrderBy(h => h.distance))
                if (!h.collider.transform.IsChildOf(s.transform)) return collY - h.point.y;
            return 0f;
        }

        /// <summary>
        /// Logs every collider in a thin slab (0.03 half-height) at the stray's collider bottom,
        /// spanning its x/z footprint and rotation, with name, type, layer, top and root. It then
        /// takes two screenshots from 2.5 to either side along the stray's right axis and 0.4 up.
        /// </summary>
        IEnumerator StrayFloatShots(Stray s)
        {
            var box = s.GetComponent<BoxCollider>();
            // The query is lazy; it runs when string.Join below enumerates it, and colliders under
            // the stray's own transform are left out.
            var under = Physics.OverlapBox(s.transform.TransformPoint(box.center - Vector3.up * box.size.y * 0.5f),
                new Vector3(box.size.x * 0.5f, 0.03f, box.size.z * 0.5f), s.transform.rotation,
                Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore)
                .Where(x => !x.transform.IsChildOf(s.transform))
                .Select(x => $"{x.name} [{x.GetType().Name} layer {UnityEngine.LayerMask.LayerToName(x.gameObject.layer)}" +
                             $" top {x.bounds.max.y:F3} root {x.transform.root.name}]");
            Log($"stray float id={s.NetworkObjectId} resting on: {string.Join("; ", under)}");
            var p = s.transform.position;
            var side = s.transform.right;
            yield return ShotFrom(p + side * 2.5f + Vector3.up * 0.4f, p, $"stray_float_{s.NetworkObjectId}_a");
            yield return ShotFrom(p - side * 2.5f + Vector3.up * 0.4f, p, $"stray_float_{s.NetworkObjectId}_b");
        }
    }
}
