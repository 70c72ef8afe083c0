/*
 * Runs scripted coroutine checks against the live game and reports results through Log, Capture
 * screenshots and Fail. CrewLookCheck drives the main menu's look preview, its options screen and
 * the window mode. MarqueeCheck photographs a billboard before, during and after a title change.
 * NetCheckHost runs a fixed host-side sequence: watch a client carry a cone, carry one locally,
 * drive three ways, then ride while the client drives, and quits the application if it gets
 * through. Movement is faked by writing PlayerInputReader overrides every frame, and most steps
 * return early once the failed flag is set.
 */
using System;
using System.Collections;
using System.Linq;
using TMPro;
using Unity.Netcode;
using UnityEngine;

namespace PelmeTec
{
    /// <summary>Dev harness: scripted checks of the menus, the marquee and network play, logged as they run.</summary>
    public partial class AutoPilot : MonoBehaviour
    {
        IEnumerator CrewLookCheck()
        {
            var menu = MainMenuUI.Instance;
            var preview = LookPreview.Instance;
            if (!menu || !preview)
            {
                Fail("no crew look menu");
                yield break;
            }
            // The stored look is kept, or remembered as absent, so it can be put back after the
            // test looks have been applied.
            int? saved = PlayerPrefs.HasKey("cs_look") ? PlayerPrefs.GetInt("cs_look") : (int?)null;
            menu.OpenLook();
            yield return new WaitForSecondsRealtime(1.5f);
            var cam = Camera.main.transform;
            // Measured after 1.5 s, so the camera has had time to move; the check below allows at
            // most 0.3 m from the backdrop's CloseUp point.
            float camToClose = Vector3.Distance(cam.position, FindFirstObjectByType<MenuBackdrop>().CloseUp.position);

            menu.SetLook(new WorkerLook { Body = 1, Skin = 4, Hat = 6 });
            yield return new WaitForSecondsRealtime(1f);
            Capture("crew_look_woman");
            yield return new WaitForSecondsRealtime(0.2f);
            // Body 1 must show Bodies[1] and hide Bodies[0]; its material name is kept for the
            // "_Look" suffix check at the end.
            bool womanShown = preview.Bodies[1].gameObject.activeInHierarchy && !preview.Bodies[0].gameObject.activeInHierarchy;
            string womanMat = preview.Bodies[1].GetComponentInChildren<SkinnedMeshRenderer>().sharedMaterial.name;

            menu.SetLook(new WorkerLook { Body = 0, Skin = 1, Hat = 4 });
            yield return new WaitForSecondsRealtime(1f);
            Capture("crew_look_man");
            yield return new WaitForSecondsRealtime(0.2f);

            menu.SetLook(new WorkerLook { Body = 2, Skin = 5, Hat = 2 });
            yield return new WaitForSecondsRealtime(1f);
            Capture("crew_look_shaved");
            yield return new WaitForSecondsRealtime(0.2f);
            // Taken after the Body 2 look, and passes when Bodies[0] is active and Bodies[1] is
            // not.
            bool manShown = preview.Bodies[0].gameObject.activeInHierarchy && !preview.Bodies[1].gameObject.activeInHierarchy;

            // A costume for the local holiday shows in the preview; demo builds keep it off.
            bool costumeOk = true;
            // Finds the first costume with a body for the local holiday; an index of -1 (none) or
            // 0 skips the costume step, leaving costumeOk true.
            int costume = Array.FindIndex(Costumes.All, c => c.Body != null && c.Holiday == Holidays.Local);
            if (costume > 0)
            {
                menu.SetLook(new WorkerLook { Body = 2, Skin = 5, Hat = 2, Costume = costume });
                yield return new WaitForSecondsRealtime(1f);
                Capture("crew_look_costume");
                yield return new WaitForSecondsRealtime(0.2f);
                int v = Costumes.Variant(costume);
                bool costumeShown = preview.Bodies[v].gameObject.activeInHierarchy && !preview.Bodies[0].gameObject.activeInHierarchy;
                // Passes when the visibility differs from the demo flag. A demo build (true) that
                // shows nothing (false) passes, and so does a full build that shows it.
                costumeOk = costumeShown != Demo.Build;
                Log($"crew look: {Holidays.Names[(int)Holidays.Local]} costume {Costumes.All[costume].Name} shown {costumeShown}{(Demo.Build ? " (demo: should stay off)" : "")}");
            }

            menu.CloseLook();
            // Restores the stored look, or removes the key when there was none before.
            if (saved.HasValue) PlayerPrefs.SetInt("cs_look", saved.Value);
            else PlayerPrefs.DeleteKey("cs_look");
            yield return new WaitForSecondsRealtime(0.5f);
            bool allHidden = preview.Bodies.All(b => !b.gameObject.activeInHierarchy);
            Log($"crew look: camera {camToClose:0.00} m from close-up, woman shown {womanShown} ({womanMat}), man shown {manShown}, hidden after {allHidden}");
            // Any single failed condition fails the whole menu check, including a woman material
            // whose name lacks the "_Look" suffix.
            if (camToClose > 0.3f || !womanShown || !manShown || !allHidden || !costumeOk || !womanMat.EndsWith("_Look")) Fail("crew look menu misbehaved");
            if (failed) yield break;

            // OPTIONS opens its own settings screen
            menu.OpenOptions("VOICE");
            yield return new WaitForSecondsRealtime(0.6f);
            Capture("menu_options_voice");
            yield return new WaitForSecondsRealtime(0.2f);
            // Read before Close, so both the open and the closed state are checked, with one frame
            // between them.
            bool open = menu.Settings.IsOpen;
            menu.Settings.Close();
            yield return null;
            Log($"options: settings open {open}, closed {!menu.Settings.IsOpen}");
            if (!open || menu.Settings.IsOpen) { Fail("OPTIONS settings screen misbehaved"); yield break; }

            var want = FullScreenMode.Windowed;
            GameSettings.SetWindowMode(want);
            // Read at once, before the 2 s wait, so the check catches a menu still showing the
            // previous mode.
            int shown = GameSettings.WindowModeIndex;
            var size = GameSettings.CurrentSize;
            yield return new WaitForSecondsRealtime(2);
            Log($"window mode: asked {want}, menu showed {GameSettings.WindowModeNames[shown]} at once, {size.x}x{size.y}; screen now {Screen.fullScreenMode} {Screen.width}x{Screen.height}, desktop {GameSettings.NativeSize.x}x{GameSettings.NativeSize.y}");
            if (GameSettings.WindowModes[shown] != want) { Fail("window mode: menu showed the old mode"); yield break; }
            // The size read right after the switch must fit within the desktop's native size on
            // both axes.
            if (size.x > GameSettings.NativeSize.x || size.y > GameSettings.NativeSize.y) Fail("window mode: window bigger than the desktop");
        }

        public IEnumerator MarqueeCheck()
        {
            var mq = Marquee.Instance;
            // Needs at least three boards, because boards 1 and 2 are both used below.
            if (!mq || mq.Boards == null || mq.Boards.Length < 3) { Fail("marquee: none in town"); yield break; }
            var b = mq.Boards[1];
            var along = b.Top.transform;
            // Aims at the midpoint between board 1's top line and board 2's bottom line. The
            // camera sits 11 m back along board 1's forward axis, 1.5 m to its left and 2.3 m
            // lower.
            var center = (b.Top.transform.position + mq.Boards[2].Bottom.transform.position) * 0.5f;
            var cam = center - along.forward * 11f - along.right * 1.5f + Vector3.down * 2.3f;

            yield return Until(() => !mq.Changing, 6, "marquee idle");
            // The slot is remembered so the next wait can detect the change; waiting for idle
            // first keeps the "before" shot off a half-drawn title.
            int slot = mq.Slot;
            string before = b.Top.text + "|" + b.Bottom.text;
            yield return ShotFrom(cam, center, "marquee_before");

            // Allows one full Period plus 3 s for the next change to begin.
            yield return Until(() => mq.Slot != slot, mq.Period + 3, "marquee bill change");
            // 0.9 s into the change, so the mid-change shot catches the transition.
            yield return new WaitForSecondsRealtime(0.9f);
            yield return ShotFrom(cam, center, "marquee_changing");
            yield return Until(() => !mq.Changing, 8, "marquee change finished");

            string after = b.Top.text + "|" + b.Bottom.text;
            // The joined text holds one "|" that is not a visible letter, hence Length - 1:
            // "AB|CD" is length 5 and needs 4 letters revealed across both lines.
            int shown = b.Top.maxVisibleCharacters + b.Bottom.maxVisibleCharacters;
            yield return ShotFrom(cam, center, "marquee_after");
            var nm = NetworkManager.Singleton;
            Log($"marquee: slot {slot} -> {mq.Slot} '{before}' -> '{after}' letters up {shown}/{after.Length - 1} " +
                $"right '{mq.Boards[2].Top.text}|{mq.Boards[2].Bottom.text}' clock={(nm && nm.IsListening ? "server" : "local")}");
            if (after == before) { Fail("marquee: title did not change"); yield break; }
            if (shown < after.Length - 1) { Fail("marquee: new title not fully up"); yield break; }
            Log("marquee PASS");
        }

        // ---------- multiplayer feel measurements ----------

        static string Stats(System.Collections.Generic.List<float> v, string unit = "m")
        {
            // Returns "n/a" for an empty list, so Pct is only reached with at least one sample.
            return v.Count == 0 ? "n/a" : $"mean {v.Average():0.00}{unit} p95 {Pct(v, 0.95f):0.00}{unit} max {v.Max():0.00}{unit}";
        }

        static float Pct(System.Collections.Generic.List<float> v, float p)
        {
            var s = v.OrderBy(x => x).ToList();
            // Nearest-rank percentile on a sorted copy. For 20 samples and p 0.95, ceil(19) - 1
            // gives index 18, the 19th smallest; for p 0.5 it gives index 9. The clamp keeps the
            // index in range for very small p.
            return s[Mathf.Clamp(Mathf.CeilToInt(p * s.Count) - 1, 0, s.Count - 1)];
        }

        static float Rtt(ulong clientId)
        {
            var nm = NetworkManager.Singleton;
            // Returns -1 when there is no NetworkManager or no transport; otherwise the
            // transport's current round trip for that client, logged as milliseconds.
            return !nm || nm.NetworkConfig.NetworkTransport == null ? -1f : (float)nm.NetworkConfig.NetworkTransport.GetCurrentRtt(clientId);
        }

        /// <summary>Where the carrier should be holding: HoldDistance ahead, HoldHeight up.</summary>
        static Vector3 HoldSpot(NetworkPlayer p, Grabbable g)
        {
            return p.transform.position + p.transform.forward * g.HoldDistance + Vector3.up * g.HoldHeight;
        }

        /// <summary>Circle the campfire at ~7 m/s facing the way of travel. Throttle wants forward in the view,
        /// turning is sideways, so both come out of the player's camera yaw.</summary>
        static void SteerCircle(NetworkPlayer me, float t)
        {
            // An angular speed of 7/6 rad/s on a 6 m radius gives 7 m/s along the circle (v = w
            // r).
            float w = 7f / 6f;
            // The target point runs round the circle over time, so the player keeps chasing it. At
            // t 0 it sits 6 m along +x from NetCircle, where NetCarryLap places the player.
            Vector3 toward = Flat(NetCircle + new Vector3(Mathf.Cos(t * w), 0, Mathf.Sin(t * w)) * 6f - me.transform.position).normalized;
            var cam = PlayerCameraRig.Current ? PlayerCameraRig.Current.transform : null;
            Vector3 fwd = cam ? Flat(cam.forward).normalized : Vector3.forward;
            Vector3 right = Vector3.Cross(Vector3.up, fwd);
            // Projects the wanted direction onto the camera's right and forward axes: x is the
            // sideways input, y the throttle. A target straight ahead of the view gives (0, 1).
            PlayerInputReader.MoveOverride = new Vector2(Vector3.Dot(toward, right), Vector3.Dot(toward, fwd));
            PlayerInputReader.SprintOverride = true;
        }

        static void StopSteering()
        {
            // Clears both overrides so the player's own input takes over again.
            PlayerInputReader.MoveOverride = null;
            PlayerInputReader.SprintOverride = false;
        }

        /// <summary>Nearest free cone that is neither locked, heavy nor the shift's reserved one.</summary>
        Grabbable NetPickCone(Vector3 near)
        {
            // Returns null when no cone qualifies; otherwise the nearest one by straight-line
            // distance.
            return Grabbable.All.Where(g => g && g.IsSpawned && !g.IsHeld && !g.Locked.Value && !g.Heavy && g.Kind == GrabKind.Cone &&
                (!SM || g != SM.GaryCone))
                .OrderBy(g => Vector3.Distance(g.transform.position, near)).FirstOrDefault();
        }

        /// <summary>One lap round the campfire carrying a cone; logs how far the cone trails the hold point.</summary>
        IEnumerator NetCarryLap(string tag)
        {
            // Picks the cone nearest this player, skipping held, locked, heavy and reserved cones.
            var cone = NetPickCone(Me.transform.position);
            if (!cone) { Fail("net: no cone to carry"); yield break; }
            // Places the player 1.4 m on the world -z side of the cone and slightly raised, so a
            // grab can reach it.
            Me.Motor.Teleport(cone.transform.position - Vector3.forward * 1.4f + Vector3.up * 0.3f, 0f);
            yield return new WaitForSecondsRealtime(0.6f);
            float wait = 0;
            // Sends a grab request every 0.5 s until this client holds the cone, for about 5 s,
            // which is at most ten requests.
            while (!cone.IsHeldBy(Me.OwnerClientId) && wait < 5)
            {
                Me.GrabRpc(cone.NetworkObject);
                yield return new WaitForSecondsRealtime(0.5f);
                wait += 0.5f;
            }
            if (!cone.IsHeldBy(Me.OwnerClientId)) { Fail("net: couldn't pick up the cone"); yield break; }
            // Starts the lap at NetCircle + 6 m on x, the spot SteerCircle aims for at t 0.
            Me.Motor.Teleport(NetCircle + Vector3.right * 6f + Vector3.up * 0.3f, 0f);
            yield return new WaitForSecondsRealtime(1.5f);
            var err = new System.Collections.Generic.List<float>();
            var speed = new System.Collections.Generic.List<float>();
            int drops = 0;
            bool held = true, shot = false;
            var last = Me.transform.position;
            float regrab = 0;

            // The lap runs for NetLap seconds of unscaled time.
            for (float t = 0; t < NetLap; t += Time.unscaledDeltaTime)
            {
                SteerCircle(Me, t);
                yield return null;
                bool now = cone.IsHeldBy(Me.OwnerClientId);
                // A drop is counted only when the cone goes from held to not held, so one lost
                // grip that lasts many frames counts once.
                if (held && !now) drops++;
                held = now;
                // Samples from the first 1.5 s are skipped so teleport and pickup settling do not
                // count; the trail error is taken only on frames where the cone is held.
                if (t > 1.5f && now) err.Add(Vector3.Distance(cone.transform.position, HoldSpot(Me, cone)));
                // Speed is the flat distance moved since the last frame divided by that frame's
                // time; zero-length frames are skipped to avoid dividing by zero.
                if (t > 1.5f && Time.unscaledDeltaTime > 0) speed.Add(Flat2(Me.transform.position - last).magnitude / Time.unscaledDeltaTime);
                last = Me.transform.position;
                if (!shot && t > 5f) { shot = true; Capture("net_" + tag + "_carry"); }
                // A lost cone is grabbed again at most every 0.5 s, and only within the first 9 s
                // of the lap.
                if (!now && t < 9f && Time.time > regrab)
                {
                    regrab = Time.time + 0.5f;
                    Me.GrabRpc(cone.NetworkObject);
                }
            }
            StopSteering();
            // The median speed is reported as 0 when there were no speed samples, because Pct
            // needs a non-empty list.
            Log($"net {tag}: carried cone trails hold point {Stats(err)}; own speed median {(speed.Count > 0 ? Pct(speed, .5f) : 0):0.0} m/s; dropped {drops}x; fps {1f / Mathf.Max(.0001f, smoothDt):0}");
            Me.DropRpc();
            yield return new WaitForSecondsRealtime(0.5f);
        }

        IEnumerator NetCheckHost()
        {
            var truck = WorkTruck.Instance;
            // Takes the first player that is not the server; First throws if no client has joined.
            ulong client = NetworkPlayer.ByClient.Keys.First(id => id != NetworkManager.ServerClientId);
            var them = NetworkPlayer.ByClient[client];
            Face(NetWatchSpot, NetCircle, 30, CargoDriveMin);
            yield return new WaitForSecondsRealtime(2);
            Log($"net host: rtt to client {Rtt(client):0} ms");
            yield return ShotFrom(NetCircle + new Vector3(0, 26, -14), NetCircle, "net_area");

            // ---------- A: the client circles with a cone, as the HOST sees both ----------
            yield return Until(() => them && them.Held, 90, "client carrying");
            if (failed) yield break;
            var srvErr = new System.Collections.Generic.List<float>();
            // Samples for at most 60 s and ends as soon as the client stops holding or its player
            // object is gone.
            for (float t = 0; them && them.Held && t < 60; t += Time.unscaledDeltaTime)
            {
                // Near the campfire and moving only
                if (Flat2(them.transform.position - NetCircle).magnitude < 7.5f && them.Motor.NetVelocity.magnitude > 4f)
                    srvErr.Add(Vector3.Distance(them.Held.transform.position, HoldSpot(them, them.Held)));
                yield return null;
            }
            Log("net A-server: client's cone vs the client's hold point, as the host sees both " + Stats(srvErr));
            // The host waits for the client to put the cone down before its own lap, so the two
            // runs do not overlap.
            yield return Until(() => them && !them.Held, 60, "client done carrying");
            if (failed) yield break;
            yield return new WaitForSecondsRealtime(1.5f);

            // ---------- B: the host carries the same way, for the baseline ----------
            yield return NetCarryLap("B-host-local");
            if (failed) yield break;

            Face(NetWatchSpot + Vector3.right * 2, NetCircle, 25, NetLap);
            Log($"net host: rtt to client {Rtt(client):0} ms");
            yield return new WaitForSecondsRealtime(2);

            // ---------- C1: solo drive ----------
            yield return NetDrive(truck, "C1-alone", null);
            if (failed) yield break;

            // ---------- C2: with the client riding the bed ----------
            yield return NetDrive(truck, "C2-rider", them);
            if (failed) yield break;

            // ---------- C3: creeping the truck into the client ----------
            yield return NetNudgeHost(truck, them);
            if (failed) yield break;

            // ---------- C4: the client drives and the host rides the bed ----------
            truck.ServerTeleport(CargoTruckSpot, Quaternion.Euler(0, 90, 0));
            yield return new WaitForSecondsRealtime(1.5f);
            Me.Motor.Teleport(truck.BedPoint(0, -0.4f, 0.9f), truck.transform.eulerAngles.y);
            // The wait has to see the truck driven by this particular client, not just driven by
            // anyone.
            yield return Until(() => truck.HasDriver && truck.DriverClientId.Value == client, 40, "client in the driver's seat");
            if (failed) yield break;
            // Start measuring once the truck is moving
            var parkedAt = truck.transform.position;
            // Measurement starts only after the truck has moved 3 m on the flat ground plane from
            // where it was parked.
            yield return Until(() => Vector3.Distance(Flat(truck.transform.position), Flat(parkedAt)) > 3f, 30, "client drive starts");
            if (failed) yield break;
            yield return RideMeasure(truck, "C4-host-rider (client driving)");
            yield return Until(() => !truck.HasDriver, 20, "client out of the truck");

            Log("PASS netcheck");
            yield return new WaitForSecondsRealtime(4);
            Application.Quit();
        }

        /// <summary>Height of the bed floor in the truck's own frame.</summary>
        static float BedFloorY(WorkTruck truck) { return truck.transform.InverseTransformPoint(truck.BedPoint(0, 0, 0)).y; }

        /// <summary>One drive as the host: straight, turn, turn back. <paramref name="rider"/> null means nobody rides the bed.</summary>
        IEnumerator NetDrive(WorkTruck truck, string tag, NetworkPlayer rider)
        {
            // Leaves the seat first if still driving, because the truck is teleported next.
            if (Me.Driving.Value) { Me.ExitTruckRpc(); yield return new WaitForSecondsRealtime(1f); }
            // Yaw 90 points the truck along world +x, so drift away from the start line shows up
            // on z.
            truck.ServerTeleport(CargoTruckSpot, Quaternion.Euler(0, 90, 0));
            yield return new WaitForSecondsRealtime(1.5f);
            // Stands the host 3.5 m to the truck's left, level with it, before asking to enter.
            Me.Motor.Teleport(truck.transform.position - truck.transform.right * 3.5f + Vector3.up * 0.3f, truck.transform.eulerAngles.y);
            yield return new WaitForSecondsRealtime(0.5f);
            Me.EnterTruckRpc();
            yield return Until(() => Me.Driving.Value, NetLap, "host in the driver's seat");
            if (failed) yield break;
            if (rider)
            {
                // Waits up to 30 s for the rider to stand inside the bed zone, allowing a 0.4 m
                // margin.
                yield return Until(() => rider && IncidentBase.Inside(truck.BedZone, rider.transform.position, 0.4f), 30, "client riding in the bed");
                if (failed) yield break;
                // With this command-line argument, host-side collisions between the truck's solid
                // colliders and the rider's capsule are turned off for the drive.
                if (CS.HasArg("-cs-net-ignorerider"))
                {
                    var cc = rider.GetComponent<CharacterController>();
                    foreach (var c in truck.GetComponentsInChildren<Collider>())
                        if (!c.isTrigger) Physics.IgnoreCollision(c, cc, true);
                    Log("net: rider capsule vs truck collisions ignored on the host");
                }
                yield return new WaitForSecondsRealtime(2f);
            }
            else yield return new WaitForSecondsRealtime(1.5f);
            var start = truck.transform.position;
            float yaw0 = truck.transform.eulerAngles.y;
            var yawRate = new System.Collections.Generic.List<float>();
            var side = new System.Collections.Generic.List<float>(); // sideways distance from the start line
            float top = 0, shotAt = 2.5f;
            bool shot = false;
            int rideFrames = 0, drawnOut = 0, drawnFalling = 0;
            var riderAnim = rider ? rider.GetComponent<PlayerAnimation>()?.Animator : null;
            // Runs for NetDriveTime seconds, using the steering plan from DriveInput.
            for (float t = 0; t < NetDriveTime; t += Time.unscaledDeltaTime)
            {
                // 2.5 s straight, 3 s one way, then back the other way
                PlayerInputReader.MoveOverride = DriveInput(t);
                yield return null;
                // Yaw rate is the truck body's angular velocity about y, in degrees per second.
                yawRate.Add(Mathf.Abs(truck.Body.angularVelocity.y) * Mathf.Rad2Deg);
                // The sideways drift is the z distance from the start, valid because the truck
                // starts along x.
                side.Add(Mathf.Abs(truck.transform.position.z - start.z));
                top = Mathf.Max(top, truck.Body.linearVelocity.magnitude);
                if (!shot && t > shotAt) { shot = true; Capture("net_" + tag); }
                // Only frames where the rider's Ride value passes this y test count toward the
                // rider totals.
                if (rider && rider.Motor.Ride.Value.y > -900)
                {
                    rideFrames++;
                    if (!IncidentBase.Inside(truck.BedZone, rider.transform.position, 0.4f)) drawnOut++;
                    // Falling pose while no higher than the bed floor
                    if (riderAnim && !riderAnim.GetBool("Grounded") && rider.Motor.Ride.Value.y < BedFloorY(truck) + 0.1f) drawnFalling++;
                }
            }
            PlayerInputReader.MoveOverride = null;
            // 2.5 s with no input so the truck can coast before the distance and heading are read.
            yield return new WaitForSecondsRealtime(2.5f);
            float moved = Vector3.Distance(Flat(start), Flat(truck.transform.position));
            // DeltaAngle wraps the difference: a heading going from 350 to 10 degrees is a 20
            // degree change, not 340.
            float turned = Mathf.Abs(Mathf.DeltaAngle(yaw0, truck.transform.eulerAngles.y));
            string riding = rider ? $"; rider still in bed (host view) {IncidentBase.Inside(truck.BedZone, rider.transform.position, 0.4f)}; drawn out of the bed {drawnOut}/{rideFrames} frames, falling pose {drawnFalling}/{rideFrames}" : "";
            Log($"net {tag}: drove {moved:0.0} m, top speed {top:0.0} m/s, heading drift {turned:0.0} deg, sideways drift max {side.Max():0.00} m, yaw rate {Stats(yawRate, " deg/s")}{riding}");
            Me.ExitTruckRpc();
            yield return new WaitForSecondsRealtime(1);
            // Allows up to one frame in twenty, using integer division. 400 riding frames tolerate
            // 20; with fewer than 20 frames any single frame fails.
            if (rider && drawnOut > rideFrames / 20) Fail($"{tag}: host drew the riding client out of the bed {drawnOut}/{rideFrames} frames");
            if (rider && drawnFalling > rideFrames / 20) Fail($"{tag}: host drew the riding client falling {drawnFalling}/{rideFrames} frames while they stood in the bed");
        }

        /// <summary>This machine rides the bed while the truck is driven; hops every 1.5 s and logs time off the bed,
        /// sliding around it, and frames standing in it without riding it.</summary>
        IEnumerator RideMeasure(WorkTruck truck, string tag)
        {
            float off = 0, drift = 0, nextHop = 1f;
            int loose = 0, frames = 0, hops = 0;
            // The starting position in the truck's frame, flattened, so sliding is measured
            // against the bed rather than against the world.
            var c0 = Flat(truck.transform.InverseTransformPoint(Me.transform.position)); // offset in the truck's frame at the start
            for (float t = 0; t < 9; t += Time.unscaledDeltaTime)
            {
                // Jumps only when the next hop is due and the player is grounded; a hop that is
                // due waits for landing.
                PlayerInputReader.JumpOverride = t > nextHop && Me.Motor.Grounded;
                if (PlayerInputReader.JumpOverride) { nextHop = t + 1.5f; hops++; }
                yield return null;
                // Cleared after one frame so each hop is a single press.
                PlayerInputReader.JumpOverride = false;
                // Time outside the bed zone, with a 0.4 m margin, adds to off; only frames inside
                // count toward loose and drift.
                if (!IncidentBase.Inside(truck.BedZone, Me.transform.position, 0.4f)) off += Time.unscaledDeltaTime;
                else
                {
                    frames++;
                    // A frame where the player is grounded inside the bed but not on the vehicle
                    // counts as loose.
                    if (!Me.Motor.OnVehicle && Me.Motor.Grounded) loose++;
                    drift = Mathf.Max(drift, (Flat(truck.transform.InverseTransformPoint(Me.transform.position)) - c0).magnitude);
                }
            }
            Log($"net {tag}: {hops} hops; out of the bed for {off:0.00} s of the ride; slid {drift:0.00} m around the bed; not riding the bed {loose}/{frames} frames; still in bed {IncidentBase.Inside(truck.BedZone, Me.transform.position, 0.4f)}");
        }

        static Vector2 DriveInput(float t)
        {
            // Full throttle throughout. Steering is 0 before 2.5 s, 0.8 until 5.5 s, then -0.8: t
            // 4 gives (0.8, 1), t 7 gives (-0.8, 1).
            return new Vector2(t < 2.5f ? 0 : t < 5.5f ? 0.8f : -0.8f, 1f);
        }

        /// <summary>Creep the truck into the client standing in its path and log how far it got and how the client fared.</summary>
        IEnumerator NetNudgeHost(WorkTruck truck, NetworkPlayer them)
        {
            if (Me.Driving.Value) { Me.ExitTruckRpc(); yield return new WaitForSecondsRealtime(1f); }
            truck.ServerTeleport(CargoTruckSpot, Quaternion.Euler(0, 90, 0));
            yield return new WaitForSecondsRealtime(1.5f);
            Me.Motor.Teleport(truck.transform.position - truck.transform.right * 3.5f + Vector3.up * 0.3f, truck.transform.eulerAngles.y);
            yield return new WaitForSecondsRealtime(0.5f);
            Me.EnterTruckRpc();
            yield return Until(() => Me.Driving.Value, NetLap, "host in the driver's seat");
            if (failed) yield break;
            // 9 m along +x, straight ahead of a truck placed at yaw 90.
            var ahead = CargoTruckSpot + Vector3.right * 9;
            // The client must stand within 1.5 m of that spot, on the flat, within 30 s.
            yield return Until(() => them && Flat2(them.transform.position - ahead).magnitude < 1.5f, 30, "client standing in the truck's path");
            if (failed) yield break;
            yield return new WaitForSecondsRealtime(1.5f);
            var start = truck.transform.position;
            float top = 0;
            for (float t = 0; t < 6; t += Time.unscaledDeltaTime)
            {
                // Throttle on below 3.8 m/s, off above
                float s = truck.Body.linearVelocity.magnitude;
                top = Mathf.Max(top, s);
                // Throttle 0.6 below 3.8 m/s and none above, so the truck creeps instead of
                // ramming.
                PlayerInputReader.MoveOverride = new Vector2(0, s < 3.8f ? 0.6f : 0);
                yield return null;
            }
            PlayerInputReader.MoveOverride = null;
            yield return new WaitForSecondsRealtime(1.5f);
            float moved = Vector3.Distance(Flat(start), Flat(truck.transform.position));
            Log($"net C3-nudge (host): truck crept {moved:0.0} m, top speed {top:0.0} m/s; client {(them ? Flat2(them.transform.position - ahead).magnitude : -1):0.0} m from where it stood, knocked out {(them && them.KnockedOut)}");
            // The client stood 9 m ahead, so the truck has to cover at least 11 m to count as
            // having got past them; on failure this returns with the host still driving.
            if (moved < 11f) { Fail("net: creeping truck stopped at the client"); yield break; }
            Me.ExitTruckRpc();
            yield return new WaitForSecondsRealtime(1);
        }
    }
}
