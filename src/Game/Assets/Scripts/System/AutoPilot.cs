/*
 * Scripted checks that drive the live game and report through Log, Capture and Fail: a LAN client
 * run, a virtual gamepad run and a ragdoll fling run. Each run is a coroutine that waits on
 * conditions through Until with a timeout and returns right after any wait once the failed flag is
 * set, so later steps never act on a broken state. The client run follows the host's schedule. It
 * watches the host carry, rides the truck, stands in its path and then takes over driving before
 * quitting. The pad and ragdoll runs act on the local worker Me and turn what they measure into
 * pass or fail thresholds.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.LowLevel;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace PelmeTec
{
    public partial class AutoPilot : MonoBehaviour
    {
        // Client side of the LAN run: watch the host carry, ride and get nudged by the truck, then drive it.
        IEnumerator NetCheckClient()
        {
            // Later steps read and teleport Me, so nothing starts until the client is connected
            // and its player exists, or until 60 s pass.
            yield return Until(() => NetworkManager.Singleton != null && NetworkManager.Singleton.IsConnectedClient && Me != null, 60f, "client joined + spawned");
            if (failed) yield break;

            NetworkManager nm = NetworkManager.Singleton;
            // Only a disconnect carrying this client's own id fails the run. The handler stays
            // attached, so a drop at any later stage still fails.
            nm.OnClientDisconnectCallback += id =>
            {
                if (id == nm.LocalClientId) Fail("net client: dropped by the host");
            };
            yield return new WaitForSecondsRealtime(3f);
            // Client id 0 is treated as the host here, both for the round trip and for the
            // NetworkPlayer.ByClient lookups below.
            Log(string.Format("net client: rtt to host {0:0} ms", Rtt(0ul)));

            yield return NetCarryLap("A-client");
            if (failed) yield break;

            Me.Motor.Teleport(NetWatchSpot + Vector3.up * 0.3f, 0f);
            if (PlayerCameraRig.Current) PlayerCameraRig.Current.Frame(NetCircle, 25f, NetLap);
            Log(string.Format("net client: rtt to host {0:0} ms", Rtt(0ul)));

            // Looked up once. If the host object is destroyed, the Unity null check in the
            // conditions and loops below sees the reference as false.
            NetworkPlayer host = NetworkPlayer.ByClient[0ul];
            yield return Until(() => host && host.Held, 90f, "host carrying on the circle");
            if (failed) yield break;

            // wait for the host to be moving at a carrying pace for half a second
            Vector3 last = host.transform.position;
            float moving = 0f;
            // The counter grows only over consecutive frames whose flat speed is strictly between
            // 4 m/s and NetLap, and any frame outside that range resets it. At 60 fps that means
            // about 30 frames in a row. After 15 s the loop gives up and measuring goes ahead
            // anyway.
            for (float t = 0f; moving < 0.5f && t < 15f; t += Time.unscaledDeltaTime)
            {
                yield return null;
                // The divisor is clamped to 0.0001 s, so a zero-length frame cannot divide by
                // zero.
                float speed = Flat2(host.transform.position - last).magnitude / Mathf.Max(0.0001f, Time.unscaledDeltaTime);
                last = host.transform.position;
                moving = speed > 4f && speed < NetLap ? moving + Time.unscaledDeltaTime : 0f;
            }

            var speeds = new List<float>();
            var trail = new List<float>();
            float still = 0f, longestStall = 0f;
            int stalls = 0, jumps = 0;
            Vector3 prev = host.transform.position;
            yield return null;
            // This is a 6 s sampling window. Each frame records the host's flat speed and counts
            // frames over 14 m/s as jumps. It also tracks runs of frames with no movement.
            for (float t = 0f; t < 6f; t += Time.unscaledDeltaTime)
            {
                yield return null;
                if (!host) break;
                float dt = Mathf.Max(0.0001f, Time.unscaledDeltaTime);
                float step = Flat2(host.transform.position - prev).magnitude;
                prev = host.transform.position;
                speeds.Add(step / dt);
                if (step / dt > 14f) jumps++;
                // A frame with under 1 mm of flat motion counts as still. A run's length is judged
                // only when motion resumes. For example, 8 still frames of 16 ms make 128 ms,
                // which adds one stall and sets longestStall to at least 0.128.
                if (step < 0.001f)
                {
                    still += dt;
                }
                else
                {
                    if (still > 0.1f) stalls++;
                    longestStall = Mathf.Max(longestStall, still);
                    still = 0f;
                }
                Grabbable held = host.Held;
                // This is how far the held object sits from where HoldSpot places it for the host.
                // It is sampled only on frames where the host holds something.
                if (held) trail.Add(Vector3.Distance(held.transform.position, HoldSpot(host, held)));
                if (Mathf.Abs(t - 4f) < 0.02f) Capture("net_B_client_view");
            }
            // A still run that is still going when the window closes never reaches the else
            // branch, so it is folded in here.
            longestStall = Mathf.Max(longestStall, still);
            Log(string.Format("net B-remote: host as seen here: speed median {0:0.0} m/s p99 {1:0.0} max {2:0.0}; {3} stalls >100 ms, longest {4:0} ms, {5} frames over 2x sprint speed; host's cone trails its hold point {6}; fps {7:0}",
                Pct(speeds, 0.5f), Pct(speeds, 0.99f), speeds.Max(), stalls, longestStall * 1000f, jumps, Stats(trail, "m"), 1f / Mathf.Max(0.0001f, smoothDt)));

            WorkTruck truck = WorkTruck.Instance;
            // The truck counts as at the start when it is below 0.2 m/s and within 3 m of
            // CargoTruckSpot. The same test gates each phase below.
            System.Func<bool> truckAtStart = () => truck && truck.Speed < 0.2f && Vector3.Distance(truck.transform.position, CargoTruckSpot) < 3f;
            yield return Until(truckAtStart, 120f, "truck at the start for the first drive");
            if (failed) yield break;
            // The first drive is detected only by the truck getting more than 10 m from the start.
            // The next wait then needs it parked again.
            yield return Until(() => Vector3.Distance(truck.transform.position, CargoTruckSpot) > 10f, 60f, "first drive");
            if (failed) yield break;
            yield return Until(truckAtStart, 60f, "truck back for the second drive");
            if (failed) yield break;
            yield return new WaitForSecondsRealtime(0.5f);

            // The rider is placed on the truck bed, facing the truck's heading, before the second
            // drive begins, so RideMeasure sees a passenger.
            Me.Motor.Teleport(truck.BedPoint(0f, -0.4f, 0.9f), truck.transform.eulerAngles.y);
            yield return new WaitForSecondsRealtime(0.5f);
            // The parked position is sampled after a short settle. The drive counts as started
            // once the truck is 1 m from it and as done once it is back under 0.2 m/s and more
            // than 2 m away.
            Vector3 parked = truck.transform.position;
            yield return Until(() => Vector3.Distance(truck.transform.position, parked) > 1f, 30f, "second drive starts");
            if (failed) yield break;
            yield return RideMeasure(truck, "C2-rider (client view)");
            yield return Until(() => truck.Speed < 0.2f && Vector3.Distance(truck.transform.position, parked) > 2f, 30f, "second drive done");
            if (failed) yield break;

            yield return Until(truckAtStart, 60f, "truck back for the creep");
            if (failed) yield break;
            // The spot is 9 m along world +x from the truck's start. Yaw 270 faces world -x, back
            // toward that start.
            Vector3 creepSpot = CargoTruckSpot + Vector3.right * 9f;
            Me.Motor.Teleport(creepSpot + Vector3.up * 0.3f, 270f);
            yield return Until(() => truck.Speed > 0.3f, 30f, "creep starts");
            if (failed) yield break;

            Vector3 start = Me.transform.position;
            float shoved = 0f;
            // The worst flat displacement over 8 s is kept, so the reported shove is the peak, not
            // where the worker ends up.
            for (float t = 0f; t < 8f; t += Time.unscaledDeltaTime)
            {
                yield return null;
                shoved = Mathf.Max(shoved, Flat2(Me.transform.position - start).magnitude);
            }
            Log(string.Format("net C3-nudge (client view): shoved {0:0.0} m, knocked out {1}, launched {2}", shoved, Me.KnockedOut, Me.Motor.Flung));

            NetworkPlayer host2 = NetworkPlayer.ByClient[0ul];
            yield return Until(() => host2 && host2.InTruck && truckAtStart(), 60f, "host riding, truck parked at the start");
            if (failed) yield break;

            // The client is placed 3.5 m off the truck's left side (minus its right vector) with
            // the same heading before asking to enter.
            Me.Motor.Teleport(truck.transform.position - truck.transform.right * 3.5f + Vector3.up * 0.3f, truck.transform.eulerAngles.y);
            yield return new WaitForSecondsRealtime(0.5f);
            Me.EnterTruckRpc();
            // Two things must both happen: the client is in the cab and network ownership of the
            // truck has passed to it. NetLap is used as the timeout here.
            yield return Until(() => Me.InTruck && truck.IsOwner, NetLap, "client driving (owns the truck)");
            if (failed) yield break;
            yield return new WaitForSecondsRealtime(1.5f);

            for (float t = 0f; t < NetDriveTime; t += Time.unscaledDeltaTime)
            {
                // The override replaces move input every frame with DriveInput at time t. Clearing
                // it to null afterwards gives control back to real input.
                PlayerInputReader.MoveOverride = DriveInput(t);
                yield return null;
            }
            PlayerInputReader.MoveOverride = null;
            yield return new WaitForSecondsRealtime(2.5f);

            Me.ExitTruckRpc();
            Log(string.Format("net client: rtt to host {0:0} ms", Rtt(0ul)));
            yield return new WaitForSecondsRealtime(3f);
            Application.Quit();
        }

        // Drives the pause menu, the knockout mash and the truck with a virtual gamepad.
        IEnumerator PadCheck()
        {
            // A virtual Gamepad is made current so game input reads its queued states. It is
            // removed at the end.
            Gamepad pad = InputSystem.AddDevice<Gamepad>("AutoTestPad");
            pad.MakeCurrent();
            var problems = new List<string>();
            GameHud hud = GameHud.Instance;

            // Queues a state with only that button down, lets a frame pass, then queues an
            // all-released state and waits another frame. Each call is therefore a full press and
            // release across separate frames.
            IEnumerator Press(GamepadButton button)
            {
                InputSystem.QueueStateEvent(pad, new GamepadState().WithButton(button));
                yield return null;
                InputSystem.QueueStateEvent(pad, new GamepadState());
                yield return null;
            }

            hud.SetPaused(true);
            yield return new WaitForSecondsRealtime(0.5f);
            yield return Press(GamepadButton.South);
            yield return new WaitForSecondsRealtime(0.3f);
            // The selected menu object is read between the two presses for the log. After the
            // second press the pause is expected to be gone.
            GameObject selected = EventSystem.current ? EventSystem.current.currentSelectedGameObject : null;
            yield return Press(GamepadButton.South);
            yield return new WaitForSecondsRealtime(0.5f);
            Log(string.Format("pad: pause menu selected '{0}', still paused after A {1}", selected ? selected.name : "-", hud.Paused));
            if (hud.Paused)
            {
                problems.Add("A in the pause menu did nothing");
                // The game is unpaused directly so the later steps don't run with the menu up.
                hud.SetPaused(false);
                yield return new WaitForSecondsRealtime(0.3f);
            }

            // A 30 s knockout keeps the worker down for the whole mash and the equal idle period
            // after it.
            Me.ServerKnockOut(KoCause.Test, 30f);
            yield return new WaitForSecondsRealtime(0.8f);
            float started = Time.realtimeSinceStartup;
            float before = Me.KoProgress;
            for (int i = 0; i < 10; i++)
                yield return Press(GamepadButton.South);
            float mashTime = Time.realtimeSinceStartup - started;
            float afterMash = Me.KoProgress;
            // Waiting for the same length as the mash gives a baseline of how much KoProgress
            // grows without input.
            yield return new WaitForSecondsRealtime(mashTime);
            float mashed = afterMash - before;
            float idle = Me.KoProgress - afterMash;
            Log(string.Format("pad: out cold, 10 presses of A over {0:0.00} s: +{1:0.000}; the same time idle: +{2:0.000} (prompt key '{3}')", mashTime, mashed, idle, PlayerInputReader.Instance.MashKey));
            // The mash must beat 1.5 times the idle gain plus 0.005. With an idle gain of +0.010,
            // the mash needs at least +0.020.
            if (mashed < idle * 1.5f + 0.005f) problems.Add("mashing A while out cold did nothing");
            Me.ServerWake(null, 0);
            yield return new WaitForSecondsRealtime(1f);

            WorkTruck truck = WorkTruck.Instance;
            yield return MoveTruckWithLoad(truck, new Vector3(-146f, 0.3f, -24f), Quaternion.Euler(0f, 90f, 0f));
            Me.Motor.Teleport(truck.ExitPoint.position, truck.transform.eulerAngles.y);
            yield return new WaitForSecondsRealtime(0.5f);
            Me.EnterTruckRpc();
            yield return Until(() => Me.InTruck, 5f, "pad: in the cab");
            if (failed) yield break;

            // A queued state persists until the next one, so full right trigger is held for 1.6 s
            // while the peak speed is sampled. Then full left trigger is held for 1.2 s, and
            // finally the pad is released.
            InputSystem.QueueStateEvent(pad, new GamepadState { rightTrigger = 1f });
            float topSpeed = 0f;
            for (float t = 0f; t < 1.6f; t += Time.unscaledDeltaTime)
            {
                topSpeed = Mathf.Max(topSpeed, truck.Speed);
                yield return null;
            }
            InputSystem.QueueStateEvent(pad, new GamepadState { leftTrigger = 1f });
            yield return new WaitForSecondsRealtime(1.2f);
            InputSystem.QueueStateEvent(pad, new GamepadState());
            Log(string.Format("pad: RT held 1.6 s, truck reached {0:0.0} m/s", topSpeed));
            // A truck that never reached 3 m/s under full throttle is recorded as a problem.
            if (topSpeed < 3f) problems.Add("RT didn't drive the truck");
            Me.ExitTruckRpc();
            yield return new WaitForSecondsRealtime(1f);

            InputSystem.RemoveDevice(pad);
            // Problems are gathered first, so a single failure reports every pad issue found.
            if (problems.Count > 0) Fail("pad: " + string.Join("; ", problems));
        }

        // Flings the local worker, checks the ragdoll lands by the root and that the model returns after getting up.
        IEnumerator RagdollCheck()
        {
            Face(OpenYard, OpenYard + Vector3.right * 20f, 15f, 9f);
            yield return new WaitForSecondsRealtime(0.8f);

            Animator animator = Me.GetComponent<PlayerAnimation>().Animator;
            var rag = RagdollOf(Me);
            if (!animator || !rag)
            {
                Fail("ragdoll: no animator/ragdoll on the local worker");
                yield break;
            }
            // The model's local offset is saved so it can be compared after the worker gets up.
            Vector3 modelPos = animator.transform.localPosition;

            // The fling is 9 m/s along the worker's facing plus 11 m/s upward.
            Me.ServerFling(Me.transform.forward * 9f + Vector3.up * 11f);
            yield return Until(() => rag.Limp, 2f, "ragdoll limp after a fling");
            if (failed) yield break;
            yield return new WaitForSecondsRealtime(0.3f);
            // While limp, the model is expected to be detached from the player root and its
            // animator switched off.
            if (animator.transform.parent == Me.transform || animator.enabled)
            {
                Fail("ragdoll: model still on the root / animator still running while limp");
                yield break;
            }
            if (PlayerCameraRig.Current) PlayerCameraRig.Current.FrameYaw(Me.transform.eulerAngles.y - 90f, 8f, 9f);
            Capture("ragdoll_flying");

            yield return Until(() => Me.Motor.Grounded, 5f, "flung worker lands");
            if (failed) yield break;
            Log(string.Format("ragdoll just landed: hips {0:0.00} m from the root", Vector3.Distance(rag.HipsPosition, Me.transform.position)));

            // A 3 s knockout keeps the body down while it settles.
            Me.ServerKnockOut(KoCause.Test, 3f);
            float settled = 0f;
            // Grounded time accumulates across each evaluation of the condition and resets
            // whenever the worker is airborne. It passes after more than 1 s of continuous ground
            // contact.
            yield return Until(() =>
            {
                settled = Me.Motor.Grounded ? settled + Time.unscaledDeltaTime : 0f;
                return settled > 1f;
            }, 5f, "flung worker settles");
            if (failed) yield break;

            Vector3 hips = rag.HipsPosition;
            float across = Vector3.Distance(Flat(hips), Flat(Me.transform.position));
            // A ray is cast from 0.5 m above the hips, 5 m down, against CS.WorldMask, ignoring
            // triggers. With no hit, the ground is taken as the hips' own height, so above is 0.
            float ground = Physics.Raycast(hips + Vector3.up * 0.5f, Vector3.down, out RaycastHit hit, 5f, CS.WorldMask, QueryTriggerInteraction.Ignore) ? hit.point.y : hips.y;
            float above = hips.y - ground;
            Log(string.Format("ragdoll landed: hips {0:0.00} m from the root across, {1:0.00} m off the ground (root y {2:0.00}, ground {3:0.00}, grounded {4}), limp={5}",
                across, above, Me.transform.position.y, ground, Me.Motor.Grounded, rag.Limp));
            // The close-up shot is taken only while the body is still limp.
            if (rag.Limp)
                yield return ShotFrom(hips + new Vector3(2.6f, 1.8f, 2.2f), hips, "ragdoll_heap");
            // The hips must lie within 1.6 m flat of the root and no more than 0.7 m above the
            // ground. For example, 1.2 m across and 0.3 m up passes.
            if (across > 1.6f || above > 0.7f)
            {
                Fail(string.Format("ragdoll body not lying at the worker ({0:0.00} m across, {1:0.00} m off the ground)", across, above));
                yield break;
            }

            yield return Until(() => !rag.Limp && !Me.KnockedOut, 8f, "worker gets up");
            if (failed) yield break;
            // Recovery needs the model back under the root, the animator on, and the local offset
            // within 1 cm of the saved one (0.0001 is 0.01 squared).
            if (animator.transform.parent != Me.transform || !animator.enabled || (animator.transform.localPosition - modelPos).sqrMagnitude > 0.0001f)
            {
                Fail("ragdoll: model not restored to the root after getting up");
                yield break;
            }
            Log("ragdoll recovered: model back on the root, animator on");
        }
    }
}
