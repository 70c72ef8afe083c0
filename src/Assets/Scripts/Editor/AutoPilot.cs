/*
 * Play-test coroutines that run in a live build against real networked objects. Each one places
 * the local worker and the camera with teleports and Face calls, drives the game through RPCs and
 * through the static input and voice overrides, and measures over unscaled real time. It then logs
 * numbers and screenshots and ends with a pass, a fail or Application.Quit. The cargo test runs as
 * a pair: CargoHostCheck parks and loads the truck and watches the bed, while CargoClientCheck on
 * the joined client waits for that load and then drives. Most waits are followed by a check of the
 * shared failed flag so a coroutine stops early.
 */
using System.Collections;
using System.Linq;
using TMPro;
using UnityEngine;

namespace PelmeTec
{
    /// <summary>
    /// Play-testing through the editor's play button is clumsy: the editor window
    /// only runs while focused and there's no keyboard into it. This drives a build
    /// instead - polls the HUD to know what phase we're in, holds and releases keys
    /// through the game's own input reader, grabs actual screenshots with the main
    /// camera (so we can see what the player sees), and quits when the shift ends.
    ///
    /// Off by default: switched on by passing -cs-autopilot after `--`.
    ///   -cs-lead      hosts from the main menu
    ///   -cs-start N   host waits in the lobby; these N clients join, checked in,
    ///                 and get ready automatically
    ///   -cs-capture d write PNGs there
    /// </summary>
    public partial class AutoPilot : MonoBehaviour
    {
        /// <summary>
        /// Hash of the animators' Speed_f parameter, read each frame of the animal chase and once
        /// while an animal is carried.
        /// </summary>
        static readonly int SpeedFId = Animator.StringToHash("Speed_f");
        /// <summary>
        /// Where both the jump and cargo tests park the truck; the client treats the truck as
        /// parked once it is within 2 m of this point.
        /// </summary>
        static readonly Vector3 CargoTruckSpot = new Vector3(-146f, 0.3f, -24f);
        /// <summary>
        /// Flat distance in metres the client must cover in its forward drive, or it logs the truck
        /// as stuck.
        /// </summary>
        const float CargoDriveMin = 12f;
        static readonly Vector3 OpenYard = new Vector3(-128f, 0.2f, -44f);
        static readonly Vector3 HandlingSpot = new Vector3(-154f, 0.3f, -46f);
        bool penChecked;
        bool lampChecked;
        static readonly Vector3 DodgeStart = new Vector3(-150f, 0.4f, -40f);
        static readonly Vector3 DodgeSpot = new Vector3(-135f, 0.2f, -40f);
        bool lidChecked;
        bool buryChecked;
        bool splooshChecked;
        bool hammerChecked;
        bool couchChecked;
        bool binChecked;
        static readonly Vector3 NetCircle = new Vector3(-112f, 0f, -36f);
        const float NetRadius = 6f;
        const float NetLap = 10f;
        static readonly Vector3 NetWatchSpot = new Vector3(-112f, 0.2f, -46f);
        const float NetDriveTime = 8.5f;
        const float NudgeAhead = 9f;
        bool handsPromptChecked;
        bool lateJoinDone;
        readonly System.Collections.Generic.Dictionary<ulong, StraySample> straySamples = new System.Collections.Generic.Dictionary<ulong, StraySample>();
        int floatShots;
        static readonly int StraySpeedF;
        static bool? trailerMode;
        /// <summary>
        /// Looks up -cs-trailer on first read and keeps the answer in trailerMode, so the argument
        /// check runs at most once per process.
        /// </summary>
        public static bool TrailerMode => trailerMode ??= CS.HasArg("-cs-trailer");
        const string TrailerMsg = "cs-trailer";
        TrailerRecorder rec;
        readonly System.Collections.Generic.HashSet<string> hudKeep = new System.Collections.Generic.HashSet<string>();
        float hudSweep;
        Vector3? puppetGoal;
        Vector3? puppetDir;
        float puppetUntil;
        bool puppetRun;
        System.Action puppetArrived;
        int camJob;
        Renderer[] ghosts;
        int stillsScale;
        Vector3 truckHome;
        float truckHomeYaw;
        static readonly System.Collections.Generic.HashSet<string> GripSkip = new System.Collections.Generic.HashSet<string>();
        string capDir;
        bool isClient;
        int shot;
        bool failed;
        float smoothDt;
        bool bedShot;
        Vector3? garyHome;
        bool garyOut;

        /// <summary>
        /// Host-only check of every spawned Animal: it chases each one for 2.6 s to see the
        /// animator blend into a run, the bones rotate and the toes stay planted, then carries one
        /// light animal to see it flail.
        /// </summary>
        public System.Collections.IEnumerator AnimalsCheck()
        {
            var animals = FindObjectsByType<Animal>(FindObjectsSortMode.None)
                .Where(a => a.IsSpawned).ToList();
            // An empty list fails at once, and only the first animal's IsServer is tested, which
            // stands for the whole run.
            if (animals.Count == 0) { Fail("animals: none spawned (run during the livestock job)"); yield break; }
            if (!animals[0].IsServer) { Fail("animals: run on the host"); yield break; }

            // Clears the worker's hands and waits 0.3 s before the chase; the carry test later
            // needs GrabRpc on an empty-handed worker.
            if (Me.Held) { Me.DropRpc(); yield return new WaitForSecondsRealtime(0.3f); }
            Log("animals: " + animals.Count + " spawned: " + string.Join(", ", animals.Select(a => a.name)));

            foreach (var a in animals)
            {
                var ca = a.GetComponent<CritterAnim>();
                if (!ca || !ca.Animator || !ca.Animator.runtimeAnimatorController)
                { Fail("animals: " + a.name + " has no CritterAnim/animator"); yield break; }
                // A held animal is not chased or measured.
                if (a.GetComponent<Grabbable>().IsHeld) continue;

                // Toes are leaf transforms whose name contains "Toe"; bones are every transform
                // without a Renderer, and pose keeps their starting local rotations to measure
                // against.
                var toes = ca.Animator.GetComponentsInChildren<Transform>()
                    .Where(t => t.name.Contains("Toe") && t.childCount == 0).ToArray();
                var bones = ca.Animator.GetComponentsInChildren<Transform>()
                    .Where(t => !t.GetComponent<Renderer>()).ToArray();
                var pose = bones.Select(t => t.localRotation).ToArray();
                var samples = new System.Collections.Generic.List<Vector3[]>();
                var bodyMoved = new System.Collections.Generic.List<float>();
                var dts = new System.Collections.Generic.List<float>();
                float maxBlend = 0f, bonesMoved = 0f, chase = 0f;
                var last = a.transform.position;
                // The loop counts unscaled time, so 2.6 s of wall clock passes no matter what the
                // time scale is.
                for (float t = 0; t < 2.6f; t += Time.unscaledDeltaTime)
                {
                    // every 0.3 s, step in right behind it to keep it running
                    if (t >= chase)
                    {
                        chase = t + 0.3f;
                        var pos = a.transform.position;
                        Face(pos - Flat(a.transform.forward).normalized * 2.2f + Vector3.up * 0.2f, pos, 20f, 7f);
                    }
                    yield return new WaitForEndOfFrame();
                    // The frame time is floored at 0.0001 s so a zero-length frame cannot divide
                    // by zero.
                    float dt = Mathf.Max(Time.deltaTime, 0.0001f);
                    float spd = Flat2(a.transform.position - last).magnitude / dt;
                    last = a.transform.position;
                    // Samples start only after 0.8 s, which leaves the animal time to get up to
                    // speed before speed and toe positions are recorded.
                    if (t > 0.8f)
                    {
                        samples.Add(toes.Select(x => x.position).ToArray());
                        bodyMoved.Add(spd);
                        dts.Add(dt);
                    }
                    maxBlend = Mathf.Max(maxBlend, ca.Animator.GetFloat(SpeedFId));
                    for (int i = 0; i < bones.Length; i++)
                        bonesMoved = Mathf.Max(bonesMoved, Quaternion.Angle(pose[i], bones[i].localRotation));
                }
                // across is the animal's sideways direction; the shot is taken from 4.5 m to the
                // side, 1.5 m ahead and 1.6 m up.
                var across = Vector3.Cross(Vector3.up, Flat(a.transform.forward)).normalized;
                yield return ShotFrom(a.transform.position + across * 4.5f
                    + Flat(a.transform.forward) * 1.5f + Vector3.up * 1.6f,
                    a.transform.position, "animal_" + a.name + "_run");

                // body is the mean horizontal speed over the sampled frames, or 0 when nothing was
                // sampled.
                float body = bodyMoved.Count > 0 ? bodyMoved.Average() : 0f;
                var drifts = new System.Collections.Generic.List<float>();
                // Each toe needs more than two samples. Its frame-to-frame horizontal speed goes
                // into dd, which is then sorted.
                for (int p = 0; p < toes.Length && samples.Count > 2; p++)
                {
                    var dd = new System.Collections.Generic.List<float>();
                    for (int i = 1; i < samples.Count; i++)
                        dd.Add(Flat2(samples[i][p] - samples[i - 1][p]).magnitude / dts[i]);
                    dd.Sort();
                    // the tenth percentile of the toe's speed: how fast it slides
                    // while it should be planted
                    drifts.Add(dd[dd.Count / 10]);
                }
                // planted is the worst toe across the animal, or -1 when there were no toes or too
                // few samples.
                float planted = drifts.Count > 0 ? drifts.Max() : -1f;
                Log($"animal {a.name}: body {body:0.00} m/s, Speed_f max {maxBlend:0.00}, " +
                    $"rate {ca.Animator.speed:0.00}, toe bones rotated {bonesMoved:0} deg, " +
                    $"planted-toe drift worst {planted:0.00} m/s ({(body > 0.1f ? planted / body * 100f : 0):0}%), " +
                    $"per-toe {string.Join("/", drifts.Select(d => d.ToString("0.00")))}");

                // Fails when the body covered more than 0.5 m/s on average while Speed_f never
                // reached 0.4.
                if (body > 0.5f && maxBlend < 0.4f)
                { Fail($"animals: {a.name} moving {body:0.0} m/s but animator stayed idle"); yield break; }
                // Under 5 degrees of rotation on every bone counts as a frozen rig.
                if (bonesMoved < 5f)
                { Fail("animals: " + a.name + " bones never moved (frozen / T-pose)"); yield break; }
                // Puts the worker 14 m behind the animal, well past the 2.2 m chase distance, and
                // waits 0.4 s before the next animal.
                Face(a.transform.position - Flat(a.transform.forward).normalized * 14f + Vector3.up * 0.2f,
                     a.transform.position, 20f, 7f);
                yield return new WaitForSecondsRealtime(0.4f);
            }

            // carried: pick one up, check it flails, drop it
            var sheep = animals.FirstOrDefault(a => a && a.GetComponent<Grabbable>() is { Heavy: false, IsHeld: false });
            if (sheep)
            {
                var g = sheep.GetComponent<Grabbable>();
                var ca = sheep.GetComponent<CritterAnim>();
                Face(sheep.transform.position - Flat(sheep.transform.forward).normalized * 1.2f + Vector3.up * 0.2f,
                     sheep.transform.position, 18f, 6f);
                Me.GrabRpc(g.NetworkObject);
                yield return Until(() => g.IsHeld, 5f, "grab " + sheep.name);
                if (failed) yield break;
                // After the grab the animal gets 0.8 s to settle into its carried animation before
                // Speed_f is read.
                yield return new WaitForSecondsRealtime(0.8f);
                float carried = ca.Animator.GetFloat(SpeedFId);
                yield return ShotFrom(Me.transform.position + Me.transform.right * 3.5f + Me.transform.forward * 1.5f + Vector3.up * 1.2f,
                    sheep.transform.position, "animal_" + sheep.name + "_carried");
                Log($"animal {sheep.name} carried: Speed_f {carried:0.00} rate {ca.Animator.speed:0.00}");
                // The drop happens before the Speed_f verdict, so the animal is released even when
                // the check fails.
                Me.DropRpc();
                yield return Until(() => !g.IsHeld, 5f, "drop " + sheep.name);
                if (failed) yield break;
                // A carried animal must show Speed_f of 0.8 or more.
                if (carried < 0.8f) { Fail($"animals: carried {sheep.name} not flailing (Speed_f {carried:0.00})"); yield break; }
            }
            // the remaining critters (raccoons) are only reported
            foreach (var ce in FindObjectsByType<CritterAnim>(FindObjectsSortMode.None)
                .Where(c => !c.GetComponent<Animal>() && !c.GetComponent<Stray>()))
                Log($"raccoon {ce.name}: active {ce.isActiveAndEnabled} speed {ce.Speed:0.00} Speed_f {ce.Animator.GetFloat(SpeedFId):0.00}");
            Log("animals check done");
        }

        /// <summary>
        /// Counts spawned grabbables whose position IncidentBase.Inside places in the truck's
        /// BedZone, passing 0.3 as its third argument; destroyed entries are skipped.
        /// </summary>
        static int BedCount(WorkTruck truck) => Grabbable.All.Count(g =>
            g && g.IsSpawned && IncidentBase.Inside(truck.BedZone, g.transform.position, 0.3f));

        /// Host side of the cargo check: the truck parked on its spot with six bags in the bed for the
        /// client to drive off with; the host counts what stays aboard as it sees it.
        System.Collections.IEnumerator CargoHostCheck()
        {
            var truck = WorkTruck.Instance;
            // The truck is parked at yaw 90 on the shared spot and given 1.5 s to settle.
            truck.ServerTeleport(CargoTruckSpot, Quaternion.Euler(0f, 90f, 0f));
            yield return new WaitForSecondsRealtime(1.5f);
            // Six bags in three rows of two: even i goes to -0.4 and odd i to 0.4 across, and (i/2
            // - 1) * 0.6 gives -0.6, 0 and 0.6 along. For example i = 3 lands at 0.4, 0.
            for (int i = 0; i < 6; i++)
                SpawnPrefab("CS_TrashBag", truck.BedPoint(i % 2 == 0 ? -0.4f : 0.4f, (i / 2 - 1) * 0.6f, 0.5f), truck.transform.rotation);
            yield return new WaitForSecondsRealtime(2f);
            int loaded = BedCount(truck);
            Log($"cargo host: {loaded} bags in the bed at {truck.transform.position:F1}");
            // One of the six may fall out; fewer than five left after 2 s fails the host before
            // any driving.
            if (loaded < 5) { Fail("cargo host: the load didn't stay in the parked bed"); yield break; }
            // Waits up to 60 s for the truck to have a driver while the local worker is not
            // driving, so the driver is someone else.
            yield return Until(() => truck.HasDriver && !Me.Driving.Value, 60f, "client in the driver's seat");
            if (failed) yield break;
            int least = loaded;
            // least tracks the lowest bed count seen on any frame while the truck is driven. It is
            // only logged and is never a pass or fail condition.
            while (truck.HasDriver) { least = Mathf.Min(least, BedCount(truck)); yield return null; }
            Log($"cargo host: the client drove {Vector3.Distance(Flat(CargoTruckSpot), Flat(truck.transform.position)):0.0} m, {least}/{loaded} in the bed at the least as seen here");
            // The host passes and quits once fewer than two players remain, which is taken to mean
            // the client has left.
            yield return Until(() => NetworkPlayer.ByClient.Count < 2, 120f, "client done");
            if (failed) yield break;
            Log("PASS cargo host");
            Application.Quit();
        }

        System.Collections.IEnumerator CargoClientCheck()
        {
            yield return Until(() => SM && Me && WorkTruck.Instance, 60f, "client joined + spawned");
            if (failed) yield break;
            var truck = WorkTruck.Instance;
            // Mirrors the host's conditions: the truck within 2 m of the spot and at least five
            // bags aboard.
            yield return Until(() => Vector3.Distance(truck.transform.position, CargoTruckSpot) < 2f && BedCount(truck) >= 5,
                60f, "host loaded the truck");
            if (failed) yield break;
            // The extra 3.5 s gives the load time to settle before the baseline count.
            yield return new WaitForSecondsRealtime(3.5f);
            int loaded = BedCount(truck);
            // The worker is placed 3.5 m off the truck's left side, at the truck's yaw, before
            // asking to enter.
            Me.Motor.Teleport(truck.transform.position - truck.transform.right * 3.5f + Vector3.up * 0.3f, truck.transform.eulerAngles.y);
            yield return new WaitForSecondsRealtime(0.5f);
            Me.EnterTruckRpc();
            // Driving starts only once both the driving flag and truck ownership have reached this
            // client, since the input below moves the truck only where it is owned.
            yield return Until(() => Me.Driving.Value && truck.IsOwner, 10f, "client owns the truck");
            if (failed) yield break;

            var start = truck.transform.position;
            PlayerInputReader.MoveOverride = new Vector2(0f, 1f);
            float maxSpeed = 0f;
            float t;
            // Full forward for 2.6 s while recording the highest speed; seen is the bed count at
            // the end of that run.
            for (t = 0f; t < 2.6f; t += Time.unscaledDeltaTime)
            {
                maxSpeed = Mathf.Max(maxSpeed, truck.Body.linearVelocity.magnitude);
                yield return null;
            }
            int seen = BedCount(truck);
            Capture("cargo_client_driving");
            // 0.8 s of reverse input brakes the truck, then the input is released and it gets 2.5
            // s to roll to a stop before the distance is measured.
            PlayerInputReader.MoveOverride = new Vector2(0f, -1f);
            for (t = 0f; t < 0.8f; t += Time.unscaledDeltaTime) yield return null;
            PlayerInputReader.MoveOverride = null;
            for (t = 0f; t < 2.5f; t += Time.unscaledDeltaTime) yield return null;
            float drove = Vector3.Distance(Flat(start), Flat(truck.transform.position));
            Log($"cargo client: drove {drove:0.0} m, top speed {maxSpeed:0.0} m/s, bed shows {seen}/{loaded} while driving, {BedCount(truck)}/{loaded} parked");

            // getting out: the camera should ease back to the worker, not jump
            Me.ExitTruckRpc();
            var rig = PlayerCameraRig.Current;
            var dists = new System.Collections.Generic.List<float>();
            float biggestStep = 0f;
            // lastD starts at the current camera-to-worker distance; with no camera rig the loop
            // below does not run.
            float lastD = rig ? Vector3.Distance(rig.transform.position, Me.transform.position) : 0f;
            for (t = 0f; rig && t < 1f; t += Time.unscaledDeltaTime)
            {
                yield return null;
                float d = Vector3.Distance(rig.transform.position, Me.transform.position);
                // biggestStep is the largest drop in camera-to-worker distance over one frame,
                // counted only after the driving flag has cleared.
                if (!Me.Driving.Value) biggestStep = Mathf.Max(biggestStep, lastD - d);
                lastD = d;
                // Every third frame is recorded, up to 40 values, for the log line.
                if (dists.Count < 40 && Time.frameCount % 3 == 0) dists.Add(d);
                // The 0.01 s window around 0.25 s selects frames about a quarter second after
                // getting out for the screenshot.
                if (Mathf.Abs(t - 0.25f) < 0.01f) Capture("cargo_client_exit_camera");
            }
            Log($"cargo client: camera after getting out: {string.Join(" ", dists.Select(x => x.ToString("0.0")))}; biggest one-frame pull-in {biggestStep:0.0} m");
            // A pull-in of more than 3 m in one frame is reported as a snap; this and the verdicts
            // below only log FAIL and do not stop the coroutine.
            if (biggestStep > 3f) Log("FAIL cargo client: the camera snapped in getting out of the truck");
            yield return new WaitForSecondsRealtime(0.5f);
            yield return NameplateBlurShot();

            // The load verdict allows one missing bag: with six loaded, five seen passes and four
            // fails.
            if (drove < CargoDriveMin) Log("FAIL cargo client: truck stuck");
            else if (seen < loaded - 1) Log("FAIL cargo client: load not drawn in the bed while driving");
            else Log("PASS cargo client");

            // getting out while it's still rolling
            yield return new WaitForSecondsRealtime(5f);
            // Second scenario: re-enter the same way and get out after 2.4 s of full throttle,
            // while the truck is still moving.
            Me.Motor.Teleport(truck.transform.position - truck.transform.right * 3.5f + Vector3.up * 0.3f, truck.transform.eulerAngles.y);
            yield return new WaitForSecondsRealtime(0.5f);
            Me.EnterTruckRpc();
            yield return Until(() => Me.Driving.Value && truck.IsOwner, 10f, "client owns the truck again");
            PlayerInputReader.MoveOverride = new Vector2(0f, 1f);
            for (t = 0f; t < 2.4f; t += Time.unscaledDeltaTime) yield return null;
            Log($"cargo client: getting out at {truck.Body.linearVelocity.magnitude:0.0} m/s");
            Me.ExitTruckRpc();
            // The move override is cleared after getting out, so for that frame the input still
            // holds forward.
            PlayerInputReader.MoveOverride = null;
            yield return new WaitForSecondsRealtime(6f);

            // a reset while driving
            Me.Motor.Teleport(truck.transform.position - truck.transform.right * 3.5f + Vector3.up * 0.3f, truck.transform.eulerAngles.y);
            yield return new WaitForSecondsRealtime(0.5f);
            Me.EnterTruckRpc();
            yield return Until(() => Me.Driving.Value && truck.IsOwner, 10f, "client owns the truck for a reset");
            PlayerInputReader.MoveOverride = new Vector2(0f, 1f);
            for (t = 0f; t < 1.2f; t += Time.unscaledDeltaTime) yield return null;
            PlayerInputReader.MoveOverride = null;
            Me.ResetTruckRpc();
            yield return new WaitForSecondsRealtime(3f);
            Me.ExitTruckRpc();
            yield return new WaitForSecondsRealtime(2f);

            // a reset and getting out on the very next frame
            Me.Motor.Teleport(truck.transform.position - truck.transform.right * 3.5f + Vector3.up * 0.3f, truck.transform.eulerAngles.y);
            yield return new WaitForSecondsRealtime(0.5f);
            Me.EnterTruckRpc();
            yield return Until(() => Me.Driving.Value && truck.IsOwner, 10f, "client owns the truck for reset-and-out");
            yield return new WaitForSecondsRealtime(0.5f);
            Me.ResetTruckRpc();
            yield return null;
            Me.ExitTruckRpc();
            yield return new WaitForSecondsRealtime(3f);
            Log($"cargo client reset-and-out: truck owner as seen here {truck.OwnerClientId} (mine {truck.IsOwner}), driving {Me.Driving.Value}");
            if (truck.IsOwner) Log("FAIL cargo client: still owns the truck after reset-and-out");
            yield return new WaitForSecondsRealtime(3f);
            Application.Quit();
        }

        /// A world-space tag floated over the host's head next to the real
        /// nameplate, for comparing the two in one screenshot.
        System.Collections.IEnumerator NameplateBlurShot()
        {
            // Runs only when a player is registered under client id 0 and still exists.
            if (!NetworkPlayer.ByClient.TryGetValue(0ul, out var host) || !host) yield break;
            var at = host.transform.position;
            Face(at + Vector3.left * 12f + Vector3.up * 0.2f, at + Vector3.right * 2f + Vector3.up * 2.4f, 4f, 5f);
            var go = new GameObject("OldStyleTag", typeof(RectTransform));
            go.AddComponent<Canvas>().renderMode = RenderMode.WorldSpace;
            var rt = (RectTransform)go.transform;
            rt.sizeDelta = new Vector2(260f, 60f);
            // At 0.0085 scale the 260 by 60 canvas is about 2.2 m by 0.5 m in the world.
            rt.localScale = Vector3.one * 0.0085f;
            var text = UI.Text(rt, "WORLD-SPACE", 40f, UI.Bold, Color.white, TextAlignmentOptions.Center, "Text");
            UI.Stretch(text.rectTransform, 0f, 0f, 0f, 0f);
            text.textWrappingMode = TextWrappingModes.NoWrap;
            // For 1.2 s the tag is re-placed 3.9 m above the host each frame, facing away from the
            // camera, which is the way a world-space canvas reads correctly.
            for (float w = 0f; w < 1.2f; w += Time.unscaledDeltaTime)
            {
                var cam = PlayerCameraRig.Current.transform;
                go.transform.position = host.transform.position + Vector3.up * 3.9f;
                go.transform.rotation = Quaternion.LookRotation(go.transform.position - cam.position);
                yield return null;
            }
            Capture("nameplate_vs_worldspace");
            // The tag is destroyed only after the frame ends, following the capture.
            yield return new WaitForEndOfFrame();
            Destroy(go);
        }

        /// Runs at the tailgate and jumps: the worker should land in the bed.
        System.Collections.IEnumerator JumpIntoBedCheck()
        {
            // Parks the truck the same way as the cargo test, then stands the worker 6.2 m behind
            // it along its forward axis, on the ground at y 0.2.
            var truck = WorkTruck.Instance;
            truck.ServerTeleport(CargoTruckSpot, Quaternion.Euler(0f, 90f, 0f));
            yield return new WaitForSecondsRealtime(1.5f);
            var fwd = truck.transform.forward;
            var start = truck.transform.position - fwd * 6.2f;
            start.y = 0.2f;
            Face(start, truck.transform.position + Vector3.up * 1.5f, 12f, 6f);
            yield return new WaitForSecondsRealtime(1f);
            float groundY = Me.transform.position.y;
            float apex = groundY;
            // Runs forward for 0.35 s, then holds jump for exactly one frame so only one jump is
            // requested.
            PlayerInputReader.MoveOverride = new Vector2(0f, 1f);
            yield return new WaitForSecondsRealtime(0.35f);
            PlayerInputReader.JumpOverride = true;
            yield return null;
            PlayerInputReader.JumpOverride = false;
            bool shot = false;
            // apex records the highest point over 1.4 s; the side shot is taken once, on the first
            // frame after 0.3 s.
            for (float t = 0f; t < 1.4f; t += Time.unscaledDeltaTime)
            {
                apex = Mathf.Max(apex, Me.transform.position.y);
                if (!shot && t > 0.3f)
                {
                    shot = true;
                    yield return ShotFrom(start - Vector3.Cross(Vector3.up, fwd) * 9f + fwd * 3f + Vector3.up * 2.5f,
                        start + fwd * 3f + Vector3.up * 1.5f, "jump_tailgate");
                }
                yield return null;
            }
            PlayerInputReader.MoveOverride = null;
            yield return new WaitForSecondsRealtime(0.8f);
            // After releasing the input and waiting 0.8 s, the landing point is tested 0.3 m above
            // the worker's feet against the BedZone.
            bool inBed = IncidentBase.Inside(truck.BedZone, Me.transform.position + Vector3.up * 0.3f, 0.2f);
            Log($"jump: apex {apex - groundY:0.00} m above ground, in bed={inBed}, grounded={Me.Motor.Grounded}, pos {Me.transform.position}");
            yield return ShotFrom(truck.transform.position - Vector3.Cross(Vector3.up, fwd) * 9f + Vector3.up * 5f,
                truck.transform.position, "jump_landed");
            if (!inBed) { Fail("jump: didn't make it into the bed"); yield break; }
            Log("PASS jump");
            yield return new WaitForSecondsRealtime(1f);
            Application.Quit();
        }

        /// <summary>
        /// Returns the Ragdoll on the player's animator object, or null when the player is gone or
        /// has no animator.
        /// </summary>
        Ragdoll RagdollOf(NetworkPlayer p)
        {
            var anim = p ? p.GetComponent<PlayerAnimation>()?.Animator : null;
            if (!anim) return null;
            return anim.GetComponent<Ragdoll>();
        }

        /// Forces the voice level up and down: the mouth should open on the
        /// front of the face while talking and hide when quiet.
        System.Collections.IEnumerator MouthCheck()
        {
            // The test sets TalkingMouth.ForceLevel to 1 for talking and 0 for quiet; every exit
            // after the first forcing sets it back to -1.
            var anim = Me.GetComponent<PlayerAnimation>().Animator;
            var mouth = anim ? anim.GetComponent<TalkingMouth>() : null;
            if (!mouth || !mouth.Mouth) { Fail("talking mouth missing on the local worker"); yield break; }
            Face(OpenYard, OpenYard + Vector3.right * 20f, 10f, 6f);
            yield return new WaitForSecondsRealtime(0.6f);
            TalkingMouth.ForceLevel = 1f;
            yield return new WaitForSecondsRealtime(0.5f);
            var head = anim.GetBoneTransform(HumanBodyBones.Head);
            // face is a point 0.3 m ahead of the head bone; both shots look at it from 1.6 m in
            // front, 0.5 m to the right and 0.15 m up.
            var face = head.position + Me.transform.forward * 0.3f;
            float open = mouth.Open;
            bool shown = mouth.Mouth.gameObject.activeInHierarchy;
            Log($"mouth talking: open {open:0.00}, shown {shown}, at {mouth.Mouth.position} (head {head.position}), " +
                $"{Vector3.Dot(mouth.Mouth.position - head.position, Me.transform.forward):0.00} m in front of the head bone, " +
                $"local {mouth.Mouth.localPosition} scale {mouth.Mouth.lossyScale}");
            yield return ShotFrom(face + Me.transform.forward * 1.6f + Me.transform.right * 0.5f + Vector3.up * 0.15f, face, "mouth_talking");
            // While talking, the mouth object must be active and Open must be at least 0.3.
            if (!shown || open < 0.3f)
            {
                TalkingMouth.ForceLevel = -1f;
                Fail("mouth did not open while talking");
                yield break;
            }
            // The mouth must sit at least 0.1 m in front of the head bone along the worker's
            // forward direction.
            if (Vector3.Dot(mouth.Mouth.position - head.position, Me.transform.forward) < 0.1f)
            {
                TalkingMouth.ForceLevel = -1f;
                Fail("mouth is not on the front of the face");
                yield break;
            }
            TalkingMouth.ForceLevel = 0f;
            yield return new WaitForSecondsRealtime(0.5f);
            // After 0.5 s at level 0 the mouth object must be inactive.
            bool hidden = !mouth.Mouth.gameObject.activeInHierarchy;
            yield return ShotFrom(face + Me.transform.forward * 1.6f + Me.transform.right * 0.5f + Vector3.up * 0.15f, face, "mouth_quiet");
            TalkingMouth.ForceLevel = -1f;
            if (!hidden) Fail("mouth still open when quiet");
        }
    }
}
