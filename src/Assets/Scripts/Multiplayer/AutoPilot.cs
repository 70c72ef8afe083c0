using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.Rendering;

namespace PelmeTec
{
    public partial class AutoPilot : MonoBehaviour
    {
        // ---- Trailer plumbing ---------------------------------------------------------------

        // Orbit around a center from fromDeg to toDeg over the given seconds.
        void Orbit(Vector3 center, float radius, float height, float fromDeg, float toDeg, float seconds,
            float fov = 40f, float lookUp = 1f)
            => CamPath(u =>
            {
                var a = Mathf.Lerp(fromDeg, toDeg, u) * Mathf.Deg2Rad;
                return (center + new Vector3(Mathf.Sin(a), 0, Mathf.Cos(a)) * radius + Vector3.up * height,
                        center + Vector3.up * lookUp);
            }, seconds, fov);

        // The render-side pass for trailer takes: root panels off (bar the kept ones and the title
        // card), ghost renderers hidden. Game logic and audio never look at any of it.
        void SweepHud()
        {
            // The object searches run at most every 0.25 s (unscaled, so time scale doesn't
            // matter).
            if (Time.unscaledTime >= hudSweep)
            {
                hudSweep = Time.unscaledTime + 0.25f;
                foreach (var c in FindObjectsByType<Canvas>(FindObjectsSortMode.None))
                    if (c.isRootCanvas && c.name != "TrailerCard") c.enabled = hudKeep.Contains(c.name);
                ghosts = FindObjectsByType<Renderer>(FindObjectsSortMode.None)
                    .Where(r => r.sharedMaterial && r.sharedMaterial.name.StartsWith("M_Ghost")).ToArray();
            }
            // The cached ghosts are switched off on every call, not only on sweeps, so one turned
            // back on between sweeps is dark again by the next LateUpdate.
            foreach (var r in ghosts) if (r) r.enabled = false;
        }
        void LateUpdate() { if (TrailerMode && !isClient) SweepHud(); }

        // ---- In-world camera helpers (reality must look like real players filmed it) ---------

        // Swing the camera around and up from the pose until nothing solid blocks the sight line to
        // look. Checked with physics against the world mask minus two layers, ignoring the truck and
        // player bodies, with walkers standing on the sight line counted too.
        int ViewMask => CS.WorldMask & ~(1 << CS.LayerPlayer) & ~(1 << CS.LayerInteractable);
        WorkTruck Truck => WorkTruck.Instance;
        /// <summary>
        /// Truck parts and anything under a player body never block. Without a truck, only player
        /// bodies are excluded.
        /// </summary>
        bool Blocks(Collider c) => (!Truck || !c.transform.IsChildOf(Truck.transform))
                                   && !c.GetComponentInParent<NetworkPlayer>();
        bool ClearView(Vector3 cam, Vector3 look)
        {
            var toCam = cam - look;
            var d = toCam.magnitude;
            // With the camera on the look point there is no direction to test, so it counts as
            // clear.
            if (d < 0.01f) return true;
            // Casts from the look point out to the camera. Hits at 0.05 m or less are skipped,
            // because colliders already touching the sphere at the look point report distance 0
            // and would block every view.
            foreach (var h in Physics.SphereCastAll(look, 0.25f, toCam / d, d, ViewMask, QueryTriggerInteraction.Ignore))
                if (h.distance > 0.05f && Blocks(h.collider)) return false;
            // A camera inside solid geometry is blocked even if the line itself is open.
            foreach (var c in Physics.OverlapSphere(cam, 0.4f, ViewMask, QueryTriggerInteraction.Ignore))
                if (Blocks(c)) return false;
            // Players and townspeople standing on the sight line, from just past the lens to 60% of
            // the way to look, block it too.
            foreach (var p in NetworkPlayer.ByClient.Values.Where(p => p).Select(p => p.transform.position + Vector3.up)
                     .Concat(Civilian.All.Where(c => c).Select(c => c.transform.position + Vector3.up)))
            {
                var along = Vector3.Dot(p - cam, -toCam / d);
                // along is the distance from the camera toward look, so the test covers a band
                // from 0.3 m out to 0.6·d. With d = 10, a walker 4 m out and 0.5 m off the line
                // blocks the view; one 7 m out never does.
                if (along >= 0.3f && along <= d * 0.6f && Vector3.Distance(cam + -toCam / d * along, p) < 0.8f) return false;
            }
            return true;
        }
        // Of a and -a, the direction from `at` with more open room at head height (up to 25 m).
        Vector3 OpenSide(Vector3 at, Vector3 a)
        {
            // Free room is the hit distance, or the full 25 m when nothing is hit. A tie picks a.
            float Free(Vector3 d) => Physics.SphereCast(at + Vector3.up * 1.5f, 0.3f, d, out var h, 25f, ViewMask, QueryTriggerInteraction.Ignore)
                ? h.distance : 25f;
            return (Free(a) >= Free(-a)) ? a : -a;
        }

        // The parked-glance variant: cam never moves while the look follows target; if the first pose
        // is blocked it swings around and up. Before anything else it clears townspeople near the camera.
        void CamWatch(Vector3 pos, System.Func<Vector3> target, float seconds, float fov = 40f)
        {
            ClearCivs(pos);
            // The swing is chosen against the target's position at this moment. Later target moves
            // are not rechecked.
            var best = FindClear(new[] { pos }, new[] { target() });
            var yaw = best.yaw; var up = best.up;
            pos = Spin(pos, target(), yaw, up);
            // Each shot takes a fresh camJob. Any older run sees job != camJob and stops, so only
            // the newest shot writes the camera. Directed(true) does not bump the counter, so mine
            // stays current.
            var mine = ++camJob;
            Directed(true);
            StartCoroutine(WatchRun(mine, pos, target, seconds, fov));
        }
        IEnumerator WatchRun(int job, Vector3 pos, System.Func<Vector3> target, float seconds, float fov)
        {
            var look = target();
            // Runs 2 s past seconds so the pose holds after the take's end, unless a newer shot
            // takes over first.
            for (var t = 0f; t < seconds + 2f && job == camJob; t += Time.deltaTime)
            {
                // Exponential easing at rate 5, independent of frame rate. At 60 fps each frame
                // closes about 8% of the gap.
                look = Vector3.Lerp(look, target(), 1 - Mathf.Exp(-5 * Time.deltaTime));
                if (CamT) { CamT.SetPositionAndRotation(pos, Quaternion.LookRotation(look - pos));
                            PlayerCameraRig.Current.Cam.fieldOfView = fov; }
                // Resuming at end of frame puts each pose write after every LateUpdate of that
                // frame.
                yield return new WaitForEndOfFrame();
            }
        }
        // The rig's camera: the directed shots pose it by hand.
        Transform CamT => PlayerCameraRig.Current ? PlayerCameraRig.Current.transform : null;
        // Shots drive the view (on), or the player's rig takes it back (off, which ends the running shot).
        void Directed(bool on)
        {
            PlayerCameraRig.Directed = on;
            // Only switching off bumps camJob. That is what ends a running shot.
            if (!on) camJob++;
        }
        // A still camera.
        void CamAt(Vector3 pos, Vector3 look, float fov, bool clear) => CamPath(u => (pos, look), 0f, fov, clear);
        // A straight move from one pose to another.
        void CamDolly(Vector3 from, Vector3 to, Vector3 lookFrom, Vector3 lookTo, float seconds, float fov)
            => CamPath(u => (Vector3.Lerp(from, to, u), Vector3.Lerp(lookFrom, lookTo, u)), seconds, fov);
        // The camera along path(0..1) over the seconds. With clear, townspeople are cleared off the path and the
        // whole of it swings around and up until no pose along it is blocked.
        void CamPath(System.Func<float, (Vector3 pos, Vector3 look)> path, float seconds, float fov, bool clear = true)
        {
            (float yaw, float up) swing = (0f, 0f);
            if (clear)
            {
                // Only these five poses, at u = 0, .25, .5, .75 and 1, are checked and cleared.
                // Poses between them are not.
                var keys = Enumerable.Range(0, 5).Select(i => path(i / 4f)).ToArray();
                var cams = keys.Select(k => k.pos).ToArray();
                ClearCivs(cams);
                swing = FindClear(cams, keys.Select(k => k.look).ToArray());
            }
            var mine = ++camJob;
            Directed(true);
            StartCoroutine(PathRun(mine, path, seconds, fov, swing.yaw, swing.up));
        }
        IEnumerator PathRun(int job, System.Func<float, (Vector3 pos, Vector3 look)> path, float seconds, float fov, float yaw, float up)
        {
            for (var t = 0f; t < seconds + 2f && job == camJob; t += Time.deltaTime)
            {
                // With seconds 0 there is no division, and u stays 1. Otherwise the clamp holds
                // the final pose through the extra 2 s.
                var (pos, look) = path(seconds > 0f ? Mathf.Clamp01(t / seconds) : 1f);
                pos = Spin(pos, look, yaw, up);
                if (CamT) { CamT.SetPositionAndRotation(pos, Quaternion.LookRotation(look - pos));
                            PlayerCameraRig.Current.Cam.fieldOfView = fov; }
                yield return new WaitForEndOfFrame();
            }
        }
        // Follow a moving focus from an offset (turned by heading when local), easing after it at the given rate.
        void CamFollow(System.Func<Vector3> focus, Vector3 offset, float seconds, float fov, bool local,
            System.Func<Quaternion> heading, float ease, Vector3 lookOffset)
        {
            var mine = ++camJob;
            Directed(true);
            var f = new FollowInfo { focus = focus(), local = local, heading = heading, offset = offset };
            StartCoroutine(FollowRun(mine, focus, f, seconds, fov, ease, lookOffset));
        }
        IEnumerator FollowRun(int job, System.Func<Vector3> target, FollowInfo f, float seconds, float fov, float ease, Vector3 lookOffset)
        {
            for (var t = 0f; t < seconds + 2f && job == camJob; t += Time.deltaTime)
            {
                f.focus = Vector3.Lerp(f.focus, target(), 1 - Mathf.Exp(-ease * Time.deltaTime));
                // heading is read each frame, so a local offset turns with the focus.
                var pos = f.focus + (f.local ? f.heading() : Quaternion.identity) * f.offset;
                if (CamT) { CamT.SetPositionAndRotation(pos, Quaternion.LookRotation(f.focus + lookOffset - pos));
                            PlayerCameraRig.Current.Cam.fieldOfView = fov; }
                yield return new WaitForEndOfFrame();
            }
        }
        // Townspeople within 5 m (on the ground plane) of any given camera are switched off before a
        // take so they don't walk through it.
        void ClearCivs(params Vector3[] cams)
        {
            // Works on a copy, so the loop stays valid if switching one off changes Civilian.All.
            foreach (var c in Civilian.All.ToList())
                if (c && c.gameObject.activeSelf
                    && cams.Any(p => Vector3.Distance(Flat2(c.transform.position), Flat2(p)) < 5))
                {
                    c.gameObject.SetActive(false);
                    Log("trailer: cleared townsperson " + c.name + " off the camera");
                }
        }
        /// <summary>
        /// Turns the camera about a vertical axis through look, then raises the camera (not the
        /// look) by up. A camera 10 m toward −Z of look at yaw 90 ends up 10 m toward −X.
        /// </summary>
        static Vector3 Spin(Vector3 cam, Vector3 look, float yaw, float up)
            => look + Quaternion.Euler(0, yaw, 0) * (cam - look) + Vector3.up * up;
        // The first yaw/rise that clears every given camera across `looks`, sweeping from 0 and
        // growing out in both directions.
        (float yaw, float up) FindClear(Vector3[] cams, Vector3[] looks)
        {
            // Every yaw is tried at one height before rising: 0, +15, −15, +30, … up to ±180, so 5
            // heights × 25 yaws. If none clears, it returns (0, 0), which is the original pose,
            // blocked or not.
            foreach (var up in new float[] { 0f, 1.5f, 3f, 5f, 8f })
                for (var i = 0; i <= 12; i++)
                    foreach (int sign in i == 0 ? new[] { 1 } : new[] { 1, -1 })
                    {
                        var yaw = sign * i * 15f;
                        var ok = true;
                        // All cameras must clear with the same swing. The loop stops at the first
                        // blocked pose.
                        for (var k = 0; k < cams.Length && ok; k++)
                            ok = ClearView(Spin(cams[k], looks[k], yaw, up), looks[k]);
                        if (ok)
                        {
                            if (i > 0 || up > 0)
                                Log($"trailer camera swung {yaw:0} deg, up {up:0.0} for a clear view");
                            return (yaw, up);
                        }
                    }
            Log("trailer camera: no clear view found");
            return (0, 0);
        }

        IEnumerator Take(string name, float seconds, IEnumerator action = null)
        {
            // Zeroing hudSweep forces a full sweep now, so the take's first frame has the HUD off.
            hudSweep = 0; SweepHud(); // sweep right away
            // Stills every -cs-stills seconds instead of a recording (0 = off)
            if(StillsEvery > 0) StartCoroutine(Stills(name, seconds)); else rec.Begin(name);
            if (action != null) StartCoroutine(action);
            // Scaled seconds. The action coroutine is not stopped here and may run on past the
            // take.
            yield return new WaitForSeconds(seconds);
            if (rec.Recording) rec.End();
        }
        /// <summary>
        /// A missing or unparseable value is 0 (off). Invariant culture makes "0.5" parse the same
        /// on any locale.
        /// </summary>
        static float StillsEvery { get { if (float.TryParse(CS.ArgValue("-cs-stills"), NumberStyles.Float, CultureInfo.InvariantCulture, out var v)) return v; else return 0; } }
        IEnumerator Stills(string name, float seconds)
        {
            var end = Time.time + seconds; var n = 0;
            while (Time.time < end)
            {
                // Screen capture to a texture needs the frame fully rendered, hence the
                // end-of-frame wait.
                yield return new WaitForEndOfFrame();
                var tex = ScreenCapture.CaptureScreenshotAsTexture(stillsScale);
                System.IO.File.WriteAllBytes(System.IO.Path.Combine(capDir, $"{name}_{n:00}.jpg"), tex.EncodeToJPG(95));
                // Each still's texture is destroyed once encoded, so none pile up.
                Object.Destroy(tex);
                yield return new WaitForSeconds(StillsEvery); n++;
            }
        }
        IEnumerator Settle(float s = 0.6f) { yield return new WaitForSeconds(s); }

        // ---- Shots -----------------------------------------------------------------------------

        IEnumerator TrailerRun()
        {
            Screen.SetResolution(1920, 1080, FullScreenMode.ExclusiveFullScreen);
            QualitySettings.vSyncCount = 0; Application.targetFrameRate = 60;
            rec = TrailerRecorder.Ensure(capDir);
            // Ghost renderers stay off for every camera render too.
            RenderPipelineManager.beginCameraRendering += (ctx, cam) =>
            { foreach (var r in ghosts) if (r) r.enabled = false; };

            var shots = (CS.ArgValue("-cs-trailer") ?? "").Split(',', System.StringSplitOptions.RemoveEmptyEntries);
            // A first entry starting with '-' is another flag, meaning -cs-trailer had no value.
            // That case, and an empty list, fall back to the yard shot.
            if (shots.Length == 0 || shots[0].StartsWith("-")) shots = new[] { "yard" };
            // int.Parse throws on a non-number; a missing flag means 1.
            var crew = int.Parse(CS.ArgValue("-cs-expect", "1"));
            NetSession.Instance.Host(CS.HostPort);
            yield return Until(() => SM && Me && PlayerCameraRig.Current, 30, "town + local player");
            if (failed) yield break;
            // One audio tap on the camera rig.
            if (!PlayerCameraRig.Current.GetComponent<TrailerAudioTap>())
                PlayerCameraRig.Current.gameObject.AddComponent<TrailerAudioTap>();
            yield return Until(() => NetworkPlayer.ByClient.Count >= crew, 120, $"{crew} players");
            if (failed) yield break;
            yield return new WaitForSeconds(3);
            truckHome = WorkTruck.Instance.transform.position;
            truckHomeYaw = WorkTruck.Instance.transform.eulerAngles.y;
            Log($"trailer: crew of {Crew.Count} ready; shots {string.Join(",", shots)}");

            foreach (var name in shots)
            {
                Log($"trailer shot {name}");
                var action = name switch
                {
                    "yard" => ShotYard(),
                    "map" => ShotMap(),
                    "scout" => ShotScout(),
                    "drive" => ShotDrive(),
                    "tree" => ShotTree(),
                    "geyser" => ShotGeyser(),
                    "keycouch" => ShotKeyCouch(),
                    "hud" => ShotHud(),
                    "couch" => ShotCouch(),
                    "livestock" => ShotLivestock(),
                    "hydrant" => ShotHydrant(),
                    "sinkhole" => ShotSinkhole(),
                    "dumpster" => ShotDumpster(),
                    "mayhem" => ShotMayhem(),
                    "ko" => ShotKo(),
                    "burp" => ShotBurp(),
                    "results" => ShotResults(),
                    "logo" => ShotLogo(),
                    "aerial" => ShotAerial(),
                    "rideprobe" => ShotRideProbe(),
                    "grips" => ShotGrips(),
                    _ => null,
                };
                // Unknown shot names are logged and skipped, and the run goes on to PASS.
                if (action == null) { Log($"trailer: no shot {name}"); continue; }
                yield return action;
                // Ends a recording the shot left open.
                if (rec.Recording) rec.End();
                if (failed) yield break;
                // Resets between shots: host out of the cab, and every worker given a stop cue.
                yield return HostOut();
                foreach (var c in Crew) Cmd(c, "stop");
            }

            Log("PASS");
            yield return new WaitForSeconds(1);
            Application.Quit();
        }

        // The trailer's client side: this machine's worker takes the host's cues until the host lets go.
        IEnumerator TrailerClientRun()
        {
            yield return Until(() => NetworkManager.Singleton && NetworkManager.Singleton.IsConnectedClient && Me, 120, "client joined + spawned");
            if (failed) yield break;
            var nm = NetworkManager.Singleton;
            nm.CustomMessagingManager.RegisterNamedMessageHandler(TrailerMsg, (from, reader) =>
            {
                reader.ReadValueSafe(out string cmd);
                Obey(cmd);
            });
            Log($"trailer client: in as color {Me.ColorIndex.Value}, taking the host's cues");
            while (nm && nm.IsConnectedClient) yield return null;
            Log("trailer client: the host ended the session");
            Application.Quit();
        }

        // Start the shift or call off the live job, then wait for the next call to go live.
        IEnumerator NextJob()
        {
            if (SM.State.Value == ShiftState.Lobby) SM.StartShiftRpc(default);
            else if (SM.State.Value == ShiftState.IncidentActive) SM.ServerCallOff(null);
            // PlanPos must rise past its value before the call. For example, 3 waits for 4 or
            // more. -1 in the lobby accepts the first job.
            var pos = SM.State.Value == ShiftState.Lobby ? -1 : SM.PlanPos.Value;
            yield return Until(() => SM.State.Value == ShiftState.IncidentActive && SM.PlanPos.Value > pos, 40, "next call live");
            yield return Settle(0.8f);
        }

        // Logs the next few jobs' items, stages and nearby tools, with a top and a side screenshot each.
        System.Collections.IEnumerator ShotScout()
        {
            // Only the number of comma entries is used; without the flag, 3 jobs.
            var n = CS.ArgValue("-cs-jobs")?.Split(',').Length ?? 3;
            for (var k = 0; k < n; k++)
            {
                yield return NextJob();
                if (failed) yield break;
                var site = SM.Active; var id = SM.IncidentIndex.Value; var at = site.WaypointPosition;
                Log($"scout job {id} {site.Def.Title} at {at:F1} yaw {site.transform.eulerAngles.y:0} type {site.GetType().Name}");
                if (site is JobIncident ji)
                {
                    foreach (var g in ji.Items.Where(g => g))
                        Log($"scout   item '{g.DisplayName}' tag={g.Tag} kind={g.Kind} heavy={g.Heavy} help={g.CanHelp} mass={g.Body.mass:0} at {g.transform.position:F1}");
                    for (var s = 0; s < ji.Stages.Length; s++)
                    {
                        var st = ji.Stages[s];
                        Log($"scout   stage {s}: {st.Objective}");
                        foreach (var t in st.Tasks)
                            Log($"scout     task {t.Kind} tag={t.Tag} bed={t.TruckBed} targets={(t.Targets == null ? "" : string.Join(";", t.Targets.Where(x => x).Select(x => $"{x.name}@{x.transform.position:F1} tool={x.RequiredTool}")))}");
                    }
                }
                foreach (var t in FindObjectsByType<Tool>(FindObjectsSortMode.None))
                    if (Vector3.Distance(t.transform.position, at) < 40) Log($"scout   tool {t.Type} at {t.transform.position:F1}");
                // The 0.01 m offset keeps the look direction from being exactly vertical, where
                // LookRotation with world up has no defined heading.
                CamAt(at + new Vector3(0, 38, -0.01f), at, 50, true); yield return Settle(0.8f);
                // CaptureScreenshot writes at the end of the frame, so the camera is held 0.3 s
                // before moving.
                ScreenCapture.CaptureScreenshot(System.IO.Path.Combine(capDir, $"scout_{id:00}_top.png"));
                yield return Settle(0.3f);
                CamAt(at + new Vector3(14, 9, -14), at + Vector3.up, 45, true); yield return Settle(0.8f);
                ScreenCapture.CaptureScreenshot(System.IO.Path.Combine(capDir, $"scout_{id:00}_side.png"));
                yield return Settle(0.3f);
            }
        }

        // One top-down orthographic screenshot of the town, with the sites, truck and host logged.
        System.Collections.IEnumerator ShotMap()
        {
            // Frame every street pole and every job site with NetLap of margin.
            var pts = StreetPole.All.Where(p => p).Select(p => p.Base)
                .Concat(SM.Incidents.Where(i => i).Select(i => i.WaypointPosition)).ToList();
            var (x0, x1) = (pts.Min(p => p.x) - NetLap, pts.Max(p => p.x) + NetLap);
            var (z0, z1) = (pts.Min(p => p.z) - NetLap, pts.Max(p => p.z) + NetLap);
            var cam = PlayerCameraRig.Current.Cam;
            // Fit both extents to the screen's aspect.
            var aspect = (float)Screen.width / Screen.height;
            // orthographicSize is half the visible height, and the visible half-width is that
            // times aspect, so the x extent is divided by aspect. At 16:9 with a 300 m x span and
            // a 100 m z span, this gives max(50, 150 / 1.778) = 84.4.
            var half = Mathf.Max((z1 - z0) / 2, (x1 - x0) / 2 / aspect);
            var center = new Vector3((x0 + x1) / 2, 0, (z0 + z1) / 2);
            // eulerAngles = (90,0,0) looks straight down with screen-up = world +Z.
            CamAt(center + Vector3.up * 400, center + Vector3.up * 0 + Vector3.forward * 0.001f, 40, true);
            CamT.rotation = Quaternion.Euler(90, 0, 0);
            cam.orthographic = true;
            // The far plane must reach the ground 400 m below.
            cam.orthographicSize = half; cam.farClipPlane = 1000;
            yield return Settle(1.5f);
            Log($"trailer map: center {center.x:0.0},{center.z:0.0} halfHeight {half:0.0} aspect {aspect:0.000} screen {Screen.width}x{Screen.height}");
            for (var i = 0; i < SM.Incidents.Length; i++)
                if (SM.Incidents[i]) Log($"trailer site {i} {SM.Incidents[i].Def.Title} {SM.Incidents[i].WaypointPosition:F1} yaw {SM.Incidents[i].transform.eulerAngles.y:0}");
            Log($"trailer truck {WorkTruck.Instance.transform.position:F1} yaw {WorkTruck.Instance.transform.eulerAngles.y:0}; me {Me.transform.position:F1}");
            // One screenshot at a fixed pose, no take.
            ScreenCapture.CaptureScreenshot(System.IO.Path.Combine(capDir, "map.png"));
            yield return Settle(1.0f);
            cam.orthographic = false;
        }

        // The crew lines up beside the truck for an orbit with emotes, walks off to the side for a
        // dolly, then (with two or more) one player throws another.
        IEnumerator ShotYard()
        {
            var crew = Crew;
            var truck = WorkTruck.Instance;
            var tp = truck.transform.position;
            var tf = truck.transform.forward;
            var tr = truck.transform.right;
            for (var i = 0; i < crew.Count; i++)
            {
                // Crew stand 4.5 m off the truck's right side, 1.6 m apart from −2.4 m along its
                // forward. Four workers land at −2.4, −0.8, 0.8 and 2.4, centered on the truck,
                // facing away from it.
                var spot = tp + tr * 4.5f + tf * (i * 1.6f - 2.4f) + Vector3.up * 0.3f;
                Tp(crew[i], spot, spot + tr * 5f);
            }
            yield return Settle(1.2f);
            var center = tp + tr * 3f;
            // Radius 11 m, 3.2 m up, sweeping 70° to 120° over the 6 s take.
            Orbit(center, 11f, 3.2f, 70f, 120f, 6f, 38f, 1.4f);
            yield return Take("yard_orbit", 6f, YardEmotes(crew));
            for (var i = 0; i < crew.Count; i++) Walk(crew[i], tr, 3.5f, i % 2 == 0);
            CamDolly(center + tr * 14f + Vector3.up * 1.2f, center + tr * 18f + Vector3.up * 1.4f,
                center + Vector3.up * 1.2f, center + tr * 6f + Vector3.up * 1.2f, 4f, 34f);
            yield return Take("yard_walk", 4f);
            if (crew.Count > 1)
            {
                var p0 = tp + tr * 8f;
                var p1 = p0 + tf * 1.2f;
                // The two stand 1.2 m apart facing each other.
                Tp(crew[0], p0, p1);
                Tp(crew[1], p1, p0);
                yield return Settle(0.8f);
                CamAt(p0 + tr * 7f + tf * 0.5f + Vector3.up * 2.2f, p0 + tf * 3f + Vector3.up * 1.2f, 42f, true);
                yield return Take("yard_toss", 5f, Toss(crew[0], crew[1], tf * 1f + Vector3.up * 0.6f));
            }
        }
        IEnumerator YardEmotes(List<NetworkPlayer> crew)
        {
            // With more than four workers the emotes repeat in order.
            var emotes = new[] { 0, 2, 1, 5 };
            for (var i = 0; i < crew.Count; i++)
            {
                Emote(crew[i], emotes[i % emotes.Length]);
                yield return new WaitForSeconds(0.5f);
            }
        }
        IEnumerator Toss(NetworkPlayer thrower, NetworkPlayer victim, Vector3 aim)
        {
            yield return new WaitForSeconds(0.6f);
            Cmd(thrower, "grabp " + victim.NetworkObjectId);
            yield return new WaitForSeconds(1.4f);
            Cmd(thrower, "throw " + V(aim.normalized));
        }

        // Teleport the truck, stopped, to pos at a fixed 0.4 m height, facing yaw.
        void ParkTruck(Vector3 pos, float yaw)
        {
            Truck.Body.linearVelocity = Vector3.zero;
            Truck.Body.angularVelocity = Vector3.zero;
            // The height is always 0.4 m whatever pos.y is.
            Truck.ServerTeleport(new Vector3(pos.x, 0.4f, pos.z), Quaternion.Euler(0, yaw, 0));
        }
        IEnumerator HostIn()
        {
            if (Me.Driving.Value) yield break;
            // A held item is dropped, with a frame to apply, before boarding.
            if (Me.Held) { Me.DropRpc(); yield return null; }
            Me.Motor.Teleport(Truck.ExitPoint.position, Truck.transform.eulerAngles.y);
            yield return Settle(0.4f);
            Me.EnterTruckRpc();
            yield return Until(() => Me.Driving.Value, 5, "host in the cab");
        }
        IEnumerator HostOut()
        {
            PlayerInputReader.MoveOverride = null;
            if (!Me.Driving.Value) yield break;
            Me.ExitTruckRpc();
            yield return Until(() => !Me.Driving.Value, 5, "host out of the cab");
        }
        IEnumerator EnsureJob(int id)
        {
            // At most 25 job cycles. After that it parks by whichever job is live.
            for (var guard = 0; guard < 25 && (SM.State.Value != ShiftState.IncidentActive || SM.IncidentIndex.Value != id); guard++)
            {
                yield return HostOut();
                yield return NextJob();
                if (failed) yield break;
            }
            if (SM.Active is JobIncident ji) ParkTruckNear(ji);
            yield return Settle(0.8f);
        }
        void DropAll()
        { foreach (var c in Crew) Cmd(c, "drop"); }
        static Tool ToolOf(ToolType t)
            => FindObjectsByType<Tool>(FindObjectsSortMode.None).FirstOrDefault(x => x.Type == t);
        IEnumerator Give(NetworkPlayer p, Grabbable g)
        {
            if (!g) yield break;
            Cmd(p, "drop"); yield return Settle(0.2f);
            g.ServerRespawn(p.transform.position + p.transform.forward * 1f + Vector3.up * 1f,
                Quaternion.LookRotation(Flat(p.transform.forward)), toEquipmentLayer: true);
            yield return Settle(0.4f);
            Cmd(p, "grab " + g.NetworkObjectId);
            // Waits up to 3 s, in 0.2 s steps, for the grab to register.
            for (var t = 0f; t < 3f && !g.IsHeldBy(p.OwnerClientId); t += 0.2f) yield return Settle(0.2f);
        }
        int TargetIndex(NetworkObject no, ToolTarget t)
            => System.Array.IndexOf(no.GetComponentsInChildren<ToolTarget>(true), t);

        // ---- Crew cues: the host directs every worker; each machine moves its own ---------------

        // The crew, host first.
        List<NetworkPlayer> Crew => NetworkPlayer.ByClient.Values.Where(p => p).OrderBy(p => p.OwnerClientId).ToList();
        // Put a worker at a spot facing a point (the server moves the owner's body).
        void Tp(NetworkPlayer p, Vector3 at, Vector3 lookAt)
            => p.TeleportRpc(at, Quaternion.LookRotation(Flat(lookAt - at)).eulerAngles.y);
        void Emote(NetworkPlayer p, int id) => Cmd(p, "emote " + id);
        void Walk(NetworkPlayer p, Vector3 dir, float seconds, bool sprint)
            => Cmd(p, $"walk {V(dir)} {seconds.ToString(CultureInfo.InvariantCulture)} {sprint}");
        void Go(NetworkPlayer p, Vector3 to, bool sprint) => Cmd(p, $"go {V(to)} {sprint}");
        void Stop(NetworkPlayer p) => Cmd(p, "stop");
        // A vector as one word of a cue, and back.
        static string V(Vector3 v) => string.Format(CultureInfo.InvariantCulture, "{0},{1},{2}", v.x, v.y, v.z);
        static Vector3 V(string s)
        {
            // Needs exactly three invariant-culture numbers; anything else throws.
            var f = s.Split(',').Select(x => float.Parse(x, CultureInfo.InvariantCulture)).ToArray();
            return new Vector3(f[0], f[1], f[2]);
        }
        // A cue for one worker: obeyed here for the host's own, sent to its machine otherwise.
        void Cmd(NetworkPlayer p, string cmd)
        {
            // The host's own worker needs no message.
            if (p.IsOwner) { Obey(cmd); return; }
            // A cue must fit in 1024 bytes.
            using var w = new FastBufferWriter(1024, Allocator.Temp);
            w.WriteValueSafe(cmd);
            NetworkManager.Singleton.CustomMessagingManager.SendNamedMessage(TrailerMsg, p.OwnerClientId, w);
        }
        // One cue, on this machine's own worker.
        void Obey(string cmd)
        {
            var a = cmd.Split(' ');
            // An id not among spawned objects gives null; a non-numeric id throws.
            NetworkObject O(int i) => NetworkManager.Singleton.SpawnManager.SpawnedObjects.TryGetValue(ulong.Parse(a[i]), out var o) ? o : null;
            float F(int i) => float.Parse(a[i], CultureInfo.InvariantCulture);
            switch (a[0])
            {
                case "stop": puppetGoal = puppetDir = null; PlayerInputReader.MoveOverride = null; PlayerInputReader.SprintOverride = false; break;
                case "walk": puppetGoal = null; puppetDir = V(a[1]); puppetUntil = Time.time + F(2); puppetRun = bool.Parse(a[3]); break;
                case "go": puppetDir = null; puppetGoal = V(a[1]); puppetRun = bool.Parse(a[2]); puppetArrived = () => Log("trailer: arrived at " + a[1]); break;
                case "emote": Me.TriggerEmote(int.Parse(a[1])); break;
                case "drop": Me.DropRpc(); break;
                case "grab": Me.GrabRpc(O(1)); break;
                case "grabp": Me.GrabPlayerRpc(O(1)); break;
                case "throw": Me.ThrowRpc(V(a[1]), 1f); break;
                case "revive": Me.ReviveRpc(O(1)); break;
                case "tool": StartCoroutine(UseFor(O(1), int.Parse(a[2]), F(3))); break;
                case "rideprobe": StartCoroutine(RideLog(F(1), "client")); break;
                case "gripmeasure": StartCoroutine(GripMeasure(O(1).GetComponent<NetworkPlayer>(), O(2).GetComponent<Grabbable>(), F(3), a[4])); break;
                case "camshot": StartCoroutine(ShotFrom(V(a[1]), V(a[2]), a[3])); break;
                case "camshotrel":
                {
                    // From right, up and forward of the worker, at their chest-high hold.
                    var t = O(1).transform;
                    // Right is subtracted, so a positive a[2] puts the camera to the worker's
                    // left. The look point is 0.8 m ahead and 1.15 m up.
                    StartCoroutine(ShotFrom(t.position - t.right * F(2) + Vector3.up * F(3) + t.forward * F(4),
                        t.position + t.forward * 0.8f + Vector3.up * 1.15f, a[5]));
                    break;
                }
                default: Log("trailer: unknown cue " + cmd); break;
            }
        }
        IEnumerator UseFor(NetworkObject no, int idx, float seconds)
        {
            // Per-frame deltas sum to about seconds of use.
            for (float t = 0; t < seconds; t += Time.deltaTime) { Me.UseToolRpc(no, idx, Time.deltaTime); yield return null; }
        }
        // Each frame in a trailer: walk this machine's worker along its cue through the stick, in the camera's frame.
        void PuppetTick()
        {
            if (!Me || (puppetGoal == null && puppetDir == null)) return;
            var dir = puppetDir ?? Flat2(puppetGoal.Value - Me.transform.position);
            // A go cue ends within 0.5 m on the ground plane; a walk cue ends when its time runs
            // out.
            if (puppetGoal.HasValue ? dir.magnitude < 0.5f : Time.time > puppetUntil)
            {
                // Only a go cue reports arrival.
                if (puppetGoal.HasValue) puppetArrived?.Invoke();
                Obey("stop");
                return;
            }
            var fwd = CamT ? Flat(CamT.forward).normalized : Vector3.forward;
            // The direction maps onto the stick in the camera's frame. Facing +X, right is −Z, so
            // a +X move becomes stick (0, 1). Without a camera, world +Z is forward.
            var right = Vector3.Cross(Vector3.up, fwd);
            dir = Flat(dir).normalized;
            PlayerInputReader.MoveOverride = new Vector2(Vector3.Dot(dir, right), Vector3.Dot(dir, fwd));
            PlayerInputReader.SprintOverride = puppetRun;
        }
    }
}
