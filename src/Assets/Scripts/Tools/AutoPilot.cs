/*
 * Runs a scripted, self-checking game session when a command-line flag asks for it. A bootstrap
 * creates one persistent object, and Start picks a host or client scenario coroutine, arms a
 * watchdog and, on the host, may add a supervisor check. Checks such as BreakablesCheck,
 * MenuCrewCheck and LobbyFenceCheck move things in the world directly: they teleport the truck,
 * force its velocity and override player input. They save screenshots to a capture directory and
 * write tagged log lines. Any failure goes through Fail, which acts only on the first call, takes
 * a screenshot and quits shortly after; a shared counter numbers every screenshot.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.Rendering.Universal;

namespace PelmeTec
{
    /// Drives a real NGO session once, to prove the loop holds together and to
    /// produce screenshots for review.
    ///
    /// Enable with -cs-autotest; add -cs-autojoin <address> to join instead of host.
    /// Needs the render path: remove -batchmode, add -screen-width/-screen-height.
    public partial class AutoPilot : MonoBehaviour
    {
        /// <summary>
        /// Runs once after the first scene loads; without -cs-autotest nothing is created, so
        /// ordinary play is untouched.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        static void Boot()
        {
            if (!CS.HasArg("-cs-autotest")) return;
            var go = new GameObject("AutoPilot");
            // Keeps the object, and with it every running coroutine, alive across scene loads.
            DontDestroyOnLoad(go);
            go.AddComponent<AutoPilot>();
        }

        void Start()
        {
            // Directory.CreateDirectory does nothing when the folder already exists, so repeated
            // runs can share one capture directory.
            capDir = CS.ArgValue("-cs-capdir",
                Path.Combine(Application.persistentDataPath, "Captures"));
            Directory.CreateDirectory(capDir);
            // Only the presence of a -cs-autojoin value is checked here; it switches to the client
            // scenarios and adds a client_ prefix to screenshot names.
            isClient = CS.ArgValue("-cs-autojoin") != null;
            if (TrailerMode) StartCoroutine(isClient ? TrailerClientRun() : TrailerRun());
            else StartCoroutine(isClient ? ClientRun() : HostRun());
            if (!isClient && CS.HasArg("-cs-supersurprise")) StartCoroutine(SupervisorCheck());
            // The watchdog counts real seconds (1800 by default), so a hung scenario still ends in
            // a logged failure and a quit.
            StartCoroutine(Watchdog(float.Parse(CS.ArgValue("-cs-timeout", "1800"))));
        }

        // ---- breakable mayhem ----------------------------------------------

        /// Ram street poles and props with the work truck: each pole has to fall
        /// over, each prop has to be shoved along, and the invoice has to match
        /// the property damage.
        public IEnumerator BreakablesCheck()
        {
            // The check teleports the truck and sets its velocity, so it needs the server instance
            // and a truck with no driver.
            WorkTruck truck = WorkTruck.Instance;
            var mayhem = TownMayhem.Instance;
            // Knocking down someone's property is billed damage, so only a billing job runs this.
            if (!truck || !mayhem || !truck.IsServer || !DamageCatalog.Billing) { Fail("breakables: need host, truck and a live call"); yield break; }
            if (truck.HasDriver) { Fail("breakables: truck must be parked (no driver)"); yield break; }

            // The starting pose orders candidates by distance and is restored once all the rams
            // are done.
            Vector3 home = truck.transform.position;
            var homeRot = truck.transform.rotation;
            // Logs a count per kind for both poles and props, for example "Streetlight 12, Hydrant
            // 4".
            Log("breakables: " + string.Join(", ",
                System.Linq.Enumerable.Concat(
                    System.Linq.Enumerable.Select(StreetPole.All.GroupBy(p => p.Kind),
                        g => $"{g.Key} {g.Count()}"),
                    System.Linq.Enumerable.Select(StreetProp.All.GroupBy(p => p.Kind),
                        g => $"{g.Key} {g.Count()}"))));

            // This snapshot is only logged; the final check compares the invoice with the current
            // total, not with the difference.
            int before = SM.Stats.Value.PropertyDamage;
            (DamageKind kind, float speed)[] mix =
            {
                (DamageKind.Streetlight, 8f),
                (DamageKind.TrafficLight, 11f),
                (DamageKind.Hydrant, 10f),
                (DamageKind.Planter, 8f),
                (DamageKind.PorchLight, 10f),
            };
            // For each pole kind, at most four of the nearest standing poles are rammed; poles
            // with no clear run-up are skipped and do not count toward the four.
            foreach (var (kind, speed) in mix)
            {
                StreetPole pole = null;
                Vector3 dir = Vector3.zero;
                int tries = 0;
                foreach (var p in StreetPole.All.Where(p => p && !p.Fallen && p.Kind == kind).OrderBy(p => Vector3.Distance(p.Base, home)))
                {
                    if (tries >= 4) break;
                    // Aims at the middle hit point: with five points the index is 2.
                    Vector3 at = p.HitPoints[p.HitPoints.Length / 2];
                    // Other poles in the corridor do not block the run-up.
                    if (!RunUp(truck, at, p.transform, out dir, c => c.GetComponentInParent<StreetPole>()))
                        continue;
                    tries++;
                    pole = p;
                    Bounds render = p.GetComponentsInChildren<Renderer>().Select(r => r.bounds).Aggregate((a, b) => { a.Encapsulate(b); return a; });
                    Log($"breakables {kind} #{p.Id} {p.name}: pivot {p.Base:F1} render {render.center:F1} size {render.size:F1}, hit row {p.HitPoints[0]:F1} .. {p.HitPoints[^1]:F1}, arm {p.transform.rotation * p.ArmAxis:F2}");
                    // Standing poles are listed before the ram so that poles knocked over as
                    // collateral can be reported afterwards.
                    var standing = StreetPole.All.Where(o => o && !o.Fallen).ToList();
                    yield return Ram(truck, at, dir, speed, () => p.Fallen, kind.ToString());
                    foreach (var o in standing)
                        if (o.Fallen && o != p)
                            Log($"breakables: ramming #{p.Id} knocked #{o.Id} {o.Kind} ({Vector3.Distance(o.Base, p.Base):0.0} m away)");
                    // When the target is down, no more candidates are tried; otherwise the code
                    // below logs what stood in front of the truck.
                    if (p.Fallen) break;
                    // Say what the truck ran into instead.
                    var t = truck.transform;
                    // The box sits 4.2 m ahead of the truck and 1.2 m up; the vehicle layer is
                    // left out so the truck's own colliders are not listed.
                    var blockers = Physics.OverlapBox(t.position + t.forward * 4.2f + Vector3.up * 1.2f,
                        new(1.4f, 1f, 0.8f), t.rotation, CS.WorldMask & ~(1 << CS.LayerVehicle), QueryTriggerInteraction.Ignore)
                        .Select(c =>
                        {
                            var prop = c.GetComponentInParent<StreetPole>();
                            return prop == null ? c.name + (c.attachedRigidbody ? "(rb)" : "")
                                : $"{c.name}(pole {prop.Kind} #{prop.Id} fallen={prop.Fallen})";
                        }).Distinct();
                    // The distance is horizontal only, because both the truck position and the aim
                    // point are flattened.
                    Log($"breakables {kind} {p.name} #{p.Id}: truck never reached it (truck {Flat2(t.position - Flat2(at)).magnitude:0.0} m off, {truck.Body.linearVelocity.magnitude:0.0} m/s, halfLen {p.HalfLength:0.0}, blockers: {string.Join(", ", blockers)}), trying another");
                }
                // Fails when no candidate had a run-up, and also when every attempt left the pole
                // standing.
                if (!pole || !pole.Fallen) { Fail($"breakables: no {kind} knocked down"); yield break; }

                yield return new WaitForSecondsRealtime(0.25f);
                Capture($"break_{kind}_popup");
                // Waits out the pole's fall time plus 0.4 s so the second shot shows it at rest.
                yield return new WaitForSecondsRealtime(pole.FallTime + 0.4f);
                Vector3 hit = pole.HitPoints[pole.HitPoints.Length / 2];
                // The camera stands 13 m to the side of the ram direction, 11 m up and 6 m back,
                // and looks 2 m past the impact.
                yield return ShotFrom(hit + Vector3.Cross(Vector3.up, dir) * 13f + Vector3.up * 11f - dir * 6f, hit + dir * 2f, $"break_{kind}_down");
                Log($"breakables {kind} {pole.name} #{pole.Id}: tilt {pole.Tilt:0} deg, replicated={mayhem.IsFallen(pole.Id)}");
                // A pole whose Fallen flag is set but which tilts less than 55 degrees still
                // fails.
                if (pole.Tilt < 55f) { Fail($"breakables: {kind} did not fall over"); yield break; }
            }

            // Street furniture has to be shoved along when the truck hits it.
            (string label, Func<StreetProp, bool> pick)[] mixB =
            {
                ("car", p => p.Kind is DamageKind.ParkedCar or DamageKind.ParkedVan or DamageKind.Pickup or DamageKind.Taxi or DamageKind.PoliceCar),
                ("bench", p => p.Kind is DamageKind.Bench or DamageKind.Planter or DamageKind.PowerBox or DamageKind.PortableToilet or DamageKind.TirePile),
                ("clutter", p => p.Kind is DamageKind.VendingMachine or DamageKind.FoodCart or DamageKind.NewspaperBox or DamageKind.Mailbox or DamageKind.RecyclingBin or DamageKind.SandwichBoard),
                ("fountain", p => p.Kind == DamageKind.Fountain),
            };
            // Each label takes the nearest spawned, unhit prop that matches and has a clear
            // run-up; a label with none is only logged and skipped.
            foreach (var (label, pick) in mixB)
            {
                StreetProp sp = null;
                Vector3 dir = Vector3.zero;
                foreach (var p in StreetProp.All.Where(p => p && p.IsSpawned && p.Hits == 0 && pick(p))
                    .OrderBy(p => Vector3.Distance(p.transform.position, home)))
                    if (RunUp(truck, p.transform.position, p.transform, out dir)) { sp = p; break; }
                if (!sp) { Log($"breakables: no {label} with a clear run-up (skipped)"); continue; }
                Vector3 at = sp.transform.position;
                yield return Ram(truck, at, dir, 11f, () => sp.Hits > 0, label);
                yield return new WaitForSecondsRealtime(0.25f);
                Capture($"break_{label}_popup");
                // Despite its name, this holds the largest displacement in metres from the impact
                // point over 1.5 s of real time.
                float speed = 0f;
                for (float w = 0f; w < 1.5f; w += Time.unscaledDeltaTime)
                { speed = Mathf.Max(speed, Vector3.Distance(at, sp.transform.position)); yield return null; }
                yield return ShotFrom(at + Vector3.Cross(Vector3.up, dir) * CargoDriveMin + Vector3.up * 10f - dir * 4f, sp.transform.position, $"break_{label}_hit");
                Log($"breakables {label} {sp.name} ({sp.Kind}, {sp.Body.mass:0} kg): moved {speed:0.0} m, hits={sp.Hits}");
                // A prop passes only if it registered a hit and moved at least 0.5 m.
                if (sp.Hits == 0 || speed < 0.5f) { Fail($"breakables: {label} not hit"); yield break; }
            }

            // Velocity is cleared before the teleport so the truck does not carry momentum into
            // its parked pose.
            truck.Body.linearVelocity = Vector3.zero;
            truck.ServerTeleport(home, homeRot);
            yield return new WaitForSecondsRealtime(0.5f);
            // Sums the totals of the bill lines, logging each one with its label, count and
            // amount.
            int billed = 0;
            foreach (var line in SM.Bill) { billed += line.Total; Log($"bill: {DamageCatalog.Label((DamageKind)line.Kind)} x{line.Count} ${line.Total:N0}"); }
            int got = SM.Stats.Value.PropertyDamage;
            Log($"breakables: property damage ${before:N0} -> ${got:N0}, invoice ${billed:N0}");
            // Every pole kind from the first list must have a bill line worth at least the catalog
            // cost of one item.
            foreach (var k in mix.Select(x => x.kind))
            {
                bool seen = false;
                foreach (var l in SM.Bill) seen |= l.Kind == (byte)k && l.Total >= DamageCatalog.Cost(k);
                if (!seen) { Fail($"breakables: {k} missing from the invoice"); yield break; }
            }
            // The invoice sum must equal the property-damage stat exactly.
            if (billed != got) Fail($"breakables: invoice ${billed} != property damage ${got}");
            else Log("breakables PASS");
        }

        /// Find a direction to ram [target] from: solid ground 14 m back at the
        /// target's height and a clear corridor down it. Passing [alsoOk] accepts
        /// extra colliders in the way.
        static bool RunUp(WorkTruck truck, Vector3 target, Transform ignore, out Vector3 dir,
            Func<Collider, bool> alsoOk = null)
        {
            // Vehicles and players are masked out so the truck and people do not block the run-up.
            int m = CS.WorldMask & ~(1 << CS.LayerVehicle) & ~(1 << CS.LayerPlayer);
            // Tries 12 headings 30 degrees apart, starting at +z, and returns the first that
            // passes.
            for (int s = 0; s < 12; s++)
            {
                dir = Quaternion.Euler(0f, s * 30f, 0f) * Vector3.forward;
                // Real road under the impact, or the truck is driving off the map.
                Vector3 hit = target - dir * 14f;
                // Casts down 4 m from 3 m above the run-up point; ground is accepted only within
                // 0.4 m of the target's height.
                var ray = Physics.Raycast(hit + Vector3.up * 3f, Vector3.down, out var g, 4f,
                    m, QueryTriggerInteraction.Ignore);
                if (!ray || g.point.y > target.y + 0.4f || g.point.y < target.y - 0.4f)
                    continue;
                // The corridor down [dir] must hold nothing but the target itself
                // and what [alsoOk] accepts.
                var clear = Physics.BoxCastAll(hit - dir * 4f + Vector3.up * 1.6f,
                    new(1.4f, 0.9f, 0.5f), dir, Quaternion.LookRotation(dir), 22f, m, QueryTriggerInteraction.Ignore)
                    .All(h => h.collider.transform.IsChildOf(ignore) || alsoOk?.Invoke(h.collider) == true);
                if (clear) return true;
            }
            // On failure the direction is +z and the caller skips this target.
            dir = Vector3.forward; return false;
        }

        /// Park on the run-up by hand and drive at [speed] until [hit]: hand
        /// placement keeps the check about the thing being destroyed.
        IEnumerator Ram(WorkTruck truck, Vector3 target, Vector3 dir, float speed, Func<bool> hit, string what)
        {
            // Parks at the same 14 m run-up point RunUp checked, lifted 0.4 m, facing the target.
            truck.ServerTeleport(target - dir * 14f + Vector3.up * 0.4f, Quaternion.LookRotation(dir));
            yield return new WaitForSecondsRealtime(0.6f);
            if (PlayerCameraRig.Current) PlayerCameraRig.Current.Frame(target, 25f, 16f);
            bool got = false;
            // Drives for at most 3.2 s of physics steps, resetting horizontal velocity each step
            // while keeping the vertical part so gravity still acts.
            for (float t = 0f; t < 3.2f; t += Time.fixedDeltaTime)
            {
                truck.Body.linearVelocity = truck.transform.forward * speed + Vector3.up * truck.Body.linearVelocity.y;
                yield return new WaitForFixedUpdate();
                if (got || !hit()) continue;
                got = true;
                Log($"mayhem {what} hit at {truck.Speed:0.0} m/s");
                // After the first hit, time jumps to 2.95 s, so the truck keeps pushing for about
                // 0.25 s more before it stops.
                t = 2.95f;
            }
            truck.Body.linearVelocity = Vector3.zero;
        }

        static Vector3 Flat2(Vector3 v) { v.y = 0; return v; }

        IEnumerator Spray(float seconds)
        {
            // Fires the tool once per 0.1 s of real time; 1 s gives ten calls.
            for (float t = 0f; t < seconds; t += 0.1f)
            {
                Me.UseToolFreeRpc();
                yield return new WaitForSecondsRealtime(0.1f);
            }
        }

        // ---- test loop ------------------------------------------------------

        void Update()
        {
            // Smoothed, so one slow frame does not hide a struggling machine.
            smoothDt = Mathf.Lerp(smoothDt, Time.unscaledDeltaTime, 0.05f);
            // Exponential smoothing with factor 0.05 means about 20 frames of history dominate the
            // frame-time average.
            if (TrailerMode) PuppetTick();
        }

        static void Log(string s) => Debug.Log("[AutoTest] " + s);

        IEnumerator Watchdog(float seconds)
        {
            yield return new WaitForSecondsRealtime(seconds);
            Fail("watchdog timeout");
        }

        void Fail(string why)
        {
            // Only the first failure is logged, captured and used to quit; later calls return at
            // once, so the first cause is kept.
            if (failed) return;
            failed = true;
            Log("FAIL " + why);
            Capture("fail");
            StartCoroutine(QuitSoon());
        }

        IEnumerator QuitSoon()
        {
            // The delay lets the screenshot, which Unity writes at the end of a frame, reach the
            // disk before quitting.
            yield return new WaitForSecondsRealtime(1.5f);
            Application.Quit();
        }

        void Capture(string name)
        {
            // The counter goes up before naming, so files read 01_name.png, 02_name.png, and so
            // on; clients add a client_ prefix.
            shot++;
            // The clamp keeps the fps log finite when the smoothed frame time is near zero.
            Log($"fps {1f / Mathf.Max(0.0001f, smoothDt):0}");
            string path = Path.Combine(capDir, (isClient ? "client_" : "") +
                $"{shot:00}_{name}.png");
            ScreenCapture.CaptureScreenshot(path);
            Log("capture " + path);
        }

        IEnumerator ShotFrom(Vector3 pos, Vector3 look, string name)
        {
            // A temporary camera with depth 50 draws after the ordinary cameras, so the screenshot
            // shows this view with post-processing.
            var go = new GameObject("InspectCam");
            var cam = go.AddComponent<Camera>();
            cam.depth = 50f;
            cam.fieldOfView = 40f;
            var data = go.AddComponent<UniversalAdditionalCameraData>();
            data.renderPostProcessing = true;
            go.transform.position = pos;
            go.transform.LookAt(look);
            // The short wait lets the new camera render before the capture.
            yield return new WaitForSecondsRealtime(0.25f);
            Capture(name);
            // Waiting to the end of the frame and one more frame keeps the camera alive until the
            // screenshot is taken.
            yield return new WaitForEndOfFrame();
            yield return null;
            Destroy(go);
        }

        /// Look at what the player body is actually holding, from two chest-height
        /// angles.
        IEnumerator InspectGrip(string name)
        {
            var t = Me.transform;
            // Both shots centre on a point 1.3 m above the player's root.
            Vector3 chest = t.position + Vector3.up * 1.3f;
            var held = Me.Held ? Me.Held.GetComponent<Tool>() : null;
            if (held)
                Log($"{name}: player {t.position} fwd {t.forward} toolVisual {(held.Visual ? held.Visual.position : Vector3.zero)} toolRoot {held.transform.position}");
            yield return ShotFrom(chest + t.right * 3.2f + t.forward * 1.2f + Vector3.up * 0.4f,
                chest + t.forward * 0.4f, name + "_side");
            yield return ShotFrom(chest + t.forward * 3.4f - t.right * 1.2f + Vector3.up * 0.6f,
                chest, name + "_front");
        }

        /// <summary>
        /// Waits in real time; on timeout it calls Fail and ends normally, so the calling coroutine
        /// still resumes.
        /// </summary>
        IEnumerator Until(Func<bool> cond, float timeout, string what)
        {
            float t = 0f;
            while (!cond())
            {
                t += Time.unscaledDeltaTime;
                if (t > timeout) { Fail("timeout waiting for " + what); yield break; }
                yield return null;
            }
        }

        // ---- helpers --------------------------------------------------------

        ShiftManager SM => ShiftManager.Instance;

        /// <summary>
        /// The local networked player, which Face, Spray and InspectGrip all move or use.
        /// </summary>
        NetworkPlayer Me => NetworkPlayer.Local;

        /// Stand at a point and look at a target, with the held tool snapped back
        /// to its holder and the camera rig framing the target.
        void Face(Vector3 standAt, Vector3 lookAt, float pitch = 22f, float dist = 9f)
        {
            // Yaw comes only from the horizontal offset, so a target above or below the player
            // does not tilt the facing.
            Vector3 flat = lookAt - standAt; flat.y = 0;
            Me.Motor.Teleport(standAt, Quaternion.LookRotation(Flat(flat)).eulerAngles.y);
            var held = Me.Held;
            // Snapping the held tool back keeps it from being left at the old spot after the
            // teleport.
            if (held) held.ServerSnapToHolder();
            if (PlayerCameraRig.Current)
            {
                PlayerCameraRig.Current.Frame(lookAt, pitch, dist);
            }
        }

        static Vector3 Flat(Vector3 v)
        {
            v.y = 0;
            // An offset shorter than about 3 cm falls back to +z, so the look rotation always has
            // a direction.
            return v.sqrMagnitude < 1e-3f ? Vector3.forward : v;
        }

        // ---- host side ------------------------------------------------------

        /// The menu crew has to walk about, use several poses and never walk
        /// through one another.
        IEnumerator MenuCrewCheck(float seconds = 16f)
        {
            // Start positions, the set of poses seen and the closest horizontal gap between any
            // pair are tracked over the whole run.
            var crew = MenuCrew.All.ToList();
            if (crew.Count == 0) { Fail("no menu crew"); yield break; }
            var start = crew.ToDictionary(c => c, c => c.transform.position);
            var poses = new HashSet<int>();
            float gap = float.MaxValue, gapAt = 0f, nextShot = 6f;
            string gapPair = "";
            int walkers = 0;
            for (float t = 0f; t < seconds; t += Time.unscaledDeltaTime)
            {
                foreach (var c in crew) poses.Add(c.Pose);
                for (int i = 0; i < crew.Count; i++)
                    for (int j = i + 1; j < crew.Count; j++)
                    {
                        float d = Flat2(crew[i].transform.position - crew[j].transform.position).magnitude;
                        if (d < gap) { gap = d; gapAt = t; gapPair = crew[i].name + "/" + crew[j].name; }
                    }
                // Captures at 6 s and 11 s; after that nextShot becomes 16, which is past the 11 s
                // limit.
                if (t >= nextShot && nextShot <= 11f)
                {
                    Capture("menu_crew_" + (int)nextShot);
                    nextShot += 5f;
                }
                yield return null;
            }
            foreach (var c in crew)
            {
                float d = Vector3.Distance(start[c], c.transform.position);
                // Counts a crew member as a walker when the net distance from its start is more
                // than 1.5 m.
                if (d > 1.5f) walkers++;
                Log($"menu crew {c.name}: moved {d:0.0} m pose {c.Pose} walking={c.Walking} walks={c.Walks}");
            }
            Log($"menu crew: {walkers} walked, poses seen {string.Join(",", poses.OrderBy(p => p))}, closest {gap:0.00} m ({gapPair} at {gapAt:0.0}s)");
            // Passing needs at least one walker, no pair ever closer than 0.6 m, and at least four
            // distinct poses.
            if (walkers == 0) { Fail("menu crew never walked"); yield break; }
            if (gap < 0.6f) { Fail($"menu crew walked through each other: {gapPair} {gap:0.00} m apart"); yield break; }
            if (poses.Count < 4) { Fail($"menu crew only used {poses.Count} poses"); yield break; }
        }

        /// In the lobby the fenced yard has to stop a player walking north.
        IEnumerator LobbyFenceCheck()
        {
            var yard = LobbyFence.YardRect;
            // Stands inside the yard and faces +z, toward the gate line at the yard's yMax.
            Face(new Vector3(-112f, 0.2f, -19f), new Vector3(-112f, 0f, 0f), 20f, 8f);
            PlayerCameraRig.Current.FrameYaw(0f, 20f, 8f);
            yield return new WaitForSecondsRealtime(0.4f);
            // Holds forward input for 2.2 s of real time, then shoots the gate from outside the
            // push.
            PlayerInputReader.MoveOverride = new Vector2(0f, 1f);
            yield return new WaitForSecondsRealtime(2.2f);
            Capture("lobby_gate_push");
            yield return new WaitForSecondsRealtime(0.2f);
            yield return ShotFrom(new(-117f, 4.5f, -25f), new(-112f, 1f, -14.5f), "lobby_gate");
            // Clears the override before the position check so later steps get normal input back.
            PlayerInputReader.MoveOverride = null;
            float z = Me.transform.position.z;
            Log($"lobby gate: walked north to z={z:0.00} (gate line {yard.yMax})");
            // Fails if the player reached 0.3 m of the gate line or went past it.
            if (z > yard.yMax - 0.3f) { Fail("walked out of the yard in the lobby"); yield break; }
            // Turns the player back to face south before the next step.
            Face(new Vector3(-112f, 0.2f, -19f), new Vector3(-112f, 0f, -40f), 20f, 8f);
            yield return new WaitForSecondsRealtime(0.3f);
        }
    }
}
