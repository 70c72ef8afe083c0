/*
 * Runs a timed traffic and pedestrian probe when the game is started with a directory argument,
 * writing log lines and PNG snapshots into that directory. Boot creates the persistent component
 * and hands it the directory. Start waits for the shift manager and a network session, then
 * samples every car and walker every 0.25 s for 120 sampling steps while SyncLog prints positions
 * alongside. A client then takes two street shots and quits. A host goes on to street and close-up
 * shots, a staged car-versus-townsperson test (HitTest) and two lane-blocking tests (LaneTest)
 * before quitting, each test awaited in turn.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace PelmeTec
{
    /// <summary>
    /// Driven by -cs-townprobe: observe the town's traffic for two minutes and take
    /// pictures of it.
    /// </summary>
    public class TownLifeProbe : MonoBehaviour
    {
        /// <summary>
        /// Output directory, assigned by Boot before Start runs; Shot writes every PNG here.
        /// </summary>
        string dir;
        /// <summary>
        /// Created lazily by whichever step first needs a picture, then reused by every later Shot.
        /// </summary>
        Camera cam;
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        static void Boot()
        {
            // A null value means the argument is absent, and no probe object is created.
            var dir = CS.ArgValue("-cs-townprobe");
            if (dir == null) return;
            var go = new GameObject("TownLifeProbe");
            // Keeps the probe and its coroutines alive across scene loads.
            Object.DontDestroyOnLoad(go);
            var p = go.AddComponent<TownLifeProbe>();
            p.dir = dir;
        }

        private static void Log(string s) => Debug.Log($"[TownProbe] {s}");

        private System.Collections.IEnumerator Start()
        {
            System.IO.Directory.CreateDirectory(dir);
            var nm = Unity.Netcode.NetworkManager.Singleton;
            // Polls every frame, re-reading the singleton, until ShiftManager exists and this
            // instance is either the server or a connected client.
            while (!ShiftManager.Instance || nm == null || !(nm.IsServer || nm.IsConnectedClient))
            { nm = Unity.Netcode.NetworkManager.Singleton; yield return null; }
            bool host = nm.IsServer;
            yield return new WaitForSeconds(3);
            var cars = Object.FindObjectsByType<TrafficCar>(FindObjectsSortMode.None)
                .OrderBy(c => c.name).ToArray();
            var walkers = Civilian.All.Where(c => c.IsWalker).OrderBy(c => c.name).ToArray();
            Log($"{(host ? "host" : "client")}: cars={cars.Length} walkers={walkers.Length} civilians={Civilian.All.Count}");
            // Runs in parallel with the sampling loop below; it logs by itself and stops after 60
            // s.
            StartCoroutine(SyncLog(cars, walkers));

            // Watch behaviour for two minutes: distance travelled, warnings seen,
            // wait time, pedestrians struck.
            var last = cars.Select(c => c.transform.position).ToArray();
            var travelled = new float[cars.Length];
            var maxBlocked = new float[cars.Length];
            float minGap = float.MaxValue, minCarToWalker = float.MaxValue;
            int walkingSamples = 0, samples = 0;
            var waits = new Dictionary<string, float>();
            // float.MaxValue marks a car that never had a pedestrian ahead; the summary prints it
            // as "-".
            var minSpeedForPed = cars.Select(c => float.MaxValue).ToArray();
            bool pedShot = false;
            for (float t = 0; t < 120f; t += 0.25f)
            {
                for (int i = 0; i < cars.Length; i++)
                {
                    var p = cars[i].transform.position;
                    travelled[i] += Vector3.Distance(p, last[i]);
                    last[i] = p;
                    maxBlocked[i] = Mathf.Max(maxBlocked[i], cars[i].BlockedFor);
                    // Pedestrian sightings are recorded only on the host.
                    if (host && cars[i].PedestrianAhead)
                    {
                        minSpeedForPed[i] = Mathf.Min(minSpeedForPed[i], cars[i].Speed);
                        Log($"  {cars[i].name} at {p:F0} {cars[i].Speed:0.0} m/s sees {cars[i].LastObstacle}");
                        // pedShot limits this to a single picture, taken the first time any car's
                        // obstacle label begins with "Walker".
                        if (!pedShot && cars[i].LastObstacle != null && cars[i].LastObstacle.StartsWith("Walker"))
                        {
                            pedShot = true;
                            if (!cam)
                            {
                                cam = new GameObject("ProbeCam").AddComponent<Camera>();
                                cam.fieldOfView = 55f;
                                cam.farClipPlane = 1000f;
                            }
                            var tr = cars[i].transform;
                            // Camera sits 7 m behind the car, 4 m to its right and 5 m up, looking
                            // at a point 7 m ahead of it.
                            yield return Shot(tr.position - tr.forward * 7 + tr.right * 4 + Vector3.up * 5,
                                              tr.position + tr.forward * 7, "ped_yield");
                        }
                    }
                    // Keys combine the obstacle label with the rounded position, so repeated waits
                    // at the same spot merge into one entry holding the longest wait. Only waits
                    // over 2 s are recorded.
                    if (cars[i].BlockedFor > 2f) waits[$"{cars[i].LastObstacle} near {p:F0}"] =
                        Mathf.Max(waits.TryGetValue($"{cars[i].LastObstacle} near {p:F0}", out var x) ? x : 0, cars[i].BlockedFor);
                    // Starting j at i + 1 measures each pair of cars once.
                    for (int j = i + 1; j < cars.Length; j++)
                        minGap = Mathf.Min(minGap, Vector3.Distance(p, cars[j].transform.position));
                    foreach (var w in walkers) minCarToWalker = Mathf.Min(minCarToWalker, Vector3.Distance(p, w.transform.position));
                }
                walkingSamples += walkers.Count(w => w.Walking);
                samples++;
                yield return new WaitForSeconds(0.25f);
            }
            for (int i = 0; i < cars.Length; i++)
                Log($"car {cars[i].name}: travelled {travelled[i]:0} m in 120 s, now {cars[i].Speed:0.0} m/s, " +
                    $"longest wait {maxBlocked[i]:0.0} s, honks {cars[i].Honks}, pedestrians hit {cars[i].Hits}, " +
                    $"pedestrian sightings {cars[i].PedestrianScans}, slowest while one was ahead " +
                    $"{(minSpeedForPed[i] == float.MaxValue ? "-" : minSpeedForPed[i].ToString("0.0"))} m/s");
            foreach (var kv in waits) Log($"held up {kv.Value:0.0} s by '{kv.Key}'");
            Log($"closest two cars came (centres) {minGap:0.0} m; closest car-to-walker {minCarToWalker:0.0} m");
            // Share of walker-samples spent walking, e.g. 480 samples, 5 walkers and 1200 walking
            // counts give 1200·100/2400 = 50%. Max(1, …) prevents a division by zero when there
            // are no walkers.
            Log($"walkers walking {100f * walkingSamples / Mathf.Max(1, samples * walkers.Length):0}% of samples");
            foreach (var w in walkers) Log($"walker {w.name} at {w.transform.position:F1} walking={w.Walking}");

            // Reuses the camera if the pedestrian shot already created it.
            if (!cam) cam = new GameObject("ProbeCam").AddComponent<Camera>();
            // A client stops here after two street shots; everything below runs only on the host.
            if (!host)
            {
                cam.fieldOfView = 55; cam.farClipPlane = 1000;
                yield return Shot(new Vector3(-10, 9, -24), new Vector3(-8, 0, -5), "client_street_0");
                yield return Shot(new Vector3(28, 7, 14), new Vector3(17, 0, 6), "client_street_1");
                Log("done"); Application.Quit(); yield break;
            }

            cam.fieldOfView = 55; cam.farClipPlane = 1000;
            yield return Shot(new Vector3(-10, 9, -24), new Vector3(-8, 0, -5), "street_0");
            yield return Shot(new Vector3(28, 7, 14), new Vector3(17, 0, 6), "street_1");
            yield return Shot(new Vector3(-40, 10, 12), new Vector3(-36, 0, 30), "street_2");
            yield return Shot(new Vector3(-58, 12, -8), new Vector3(-48, 0, -28), "street_3");

            // Close-ups of named people, one of each Simple pack, and one walking.
            var folk = Civilian.All.Where(c => c && !c.Down).OrderBy(c => c.name).ToArray();
            // For each of the four material-name prefixes, takes at most one standing civilian and
            // one walking one, so there are up to eight picks. MaterialName returns an empty
            // string when there is no material, which matches none of the prefixes.
            var picks = new[] { "SimplePeople_", "SimpleCitizens_", "SP2_", "SimplePeople3_" }
                .SelectMany(pk => folk.Where(c => !c.IsWalker && MaterialName(c).StartsWith(pk)).Take(1)
                    .Concat(folk.Where(c => c.IsWalker && c.Walking && MaterialName(c).StartsWith(pk)).Take(1))).ToArray();
            for (int i = 0; i < picks.Length; i++)
            {
                var t = picks[i].transform;
                Log($"folk_{i}: {picks[i].name} ({MaterialName(picks[i])}) walking={picks[i].Walking} voice={picks[i].VoiceGroup}");
                // Camera 3.2 m in front of the person, 1.2 m to their right and 1.6 m up, aimed at
                // roughly chest height (0.9 m).
                yield return Shot(t.position + t.forward * 3.2f + t.right * 1.2f + Vector3.up * 1.6f,
                                  t.position + Vector3.up * 0.9f, $"folk_{i}");
            }

            // Put something in the busiest loop's lane — a cone first, then junk — and see whether
            // cars halt behind it, go round, and what happens when it moves on.
            var loop = Object.FindObjectsByType<TrafficLoop>(FindObjectsSortMode.None)
                .OrderByDescending(l => l.Cars.Count).First();
            var grabs = Object.FindObjectsByType<Grabbable>(FindObjectsSortMode.None)
                .Where(g => g.IsSpawned && !g.IsHeld).ToArray();

            yield return HitTest(cars);

            yield return LaneTest(loop, grabs.First(g => g.Kind == GrabKind.Cone), "cone", 30f);
            // Prefers a trash item; otherwise the first box whose tag is not one of the three
            // listed.
            var box = grabs.FirstOrDefault(g => g.Kind == GrabKind.Trash)
                   ?? grabs.First(g => g.Kind == GrabKind.Box && g.Tag != "barrier" && g.Tag != "paradebarrier" && g.Tag != "warnsign");
            yield return LaneTest(loop, box, "junk", 45f);

            Log("done");
            Application.Quit();
        }

        /// <summary>
        /// Aims the camera, waits for end of frame, renders one 1600×900 frame into an off-screen
        /// texture, reads it back to a CPU texture and saves it as name.png. It then waits 2 s, so
        /// each shot adds at least that much to the caller's sequence.
        /// </summary>
        private System.Collections.IEnumerator Shot(Vector3 pos, Vector3 at, string name)
        {
            cam.transform.position = pos;
            cam.transform.LookAt(at);
            yield return new WaitForEndOfFrame();
            var rt = new RenderTexture(1600, 900, 24);
            cam.targetTexture = rt;
            cam.Render();
            RenderTexture.active = rt;
            var tex = new Texture2D(1600, 900, TextureFormat.RGB24, false);
            tex.ReadPixels(new Rect(0, 0, 1600, 900), 0, 0);
            tex.Apply();
            // Detaching the target and clearing the active texture returns rendering to the screen
            // before both textures are destroyed.
            cam.targetTexture = null;
            RenderTexture.active = null;
            System.IO.File.WriteAllBytes(System.IO.Path.Combine(dir, name + ".png"), tex.EncodeToPNG());
            Object.Destroy(rt); Object.Destroy(tex);
            yield return new WaitForSeconds(2);
        }

        private System.Collections.IEnumerator LaneTest(TrafficLoop loop, Grabbable thing, string label, float seconds)
        {
            // The object is placed 15% of the way along the loop, e.g. 30 m on a 200 m loop;
            // Sample supplies the point p and direction f used for placement and later camera
            // framing.
            float s = loop.Length * 0.15f;
            loop.Sample(s, out var p, out var f);
            thing.ServerRespawn(p + Vector3.up * 0.6f, Quaternion.LookRotation(f), true);
            // Gives the object 1.5 s to settle before its resting point is recorded as the
            // reference for measuring how far it moves.
            yield return new WaitForSeconds(1.5f);
            var placed = thing.transform.position;
            float longestWait = 0, maxMoved = 0; int maxQueued = 0;
            for (float t = 0; t < seconds; t += 0.25f)
            {
                longestWait = Mathf.Max(longestWait, loop.Cars.Max(c => c.BlockedFor));
                maxQueued = Mathf.Max(maxQueued, loop.Cars.Count(c => c.Speed < 0.3f));
                maxMoved = Mathf.Max(maxMoved, Vector3.Distance(thing.transform.position, placed));
                // t grows by exact steps of 0.25, so this is true on whole seconds (0, 1, 2 …),
                // giving one nearest-car line per second for the junk test only.
                if (label == "junk" && Mathf.Repeat(t, 1f) < 0.01f)
                {
                    var near = loop.Cars.OrderBy(c => Vector3.Distance(c.transform.position, thing.transform.position)).First();
                    Log($"  t={t:0} nearest {near.name} {Vector3.Distance(near.transform.position, thing.transform.position):0.0} m, v={near.Speed:0.0}, " +
                        $"blocked {near.BlockedFor:0.0} s, squeezing={near.Squeezing}, sees '{near.LastObstacle}', junk at {thing.transform.position:F1}");
                }
                // Takes the lane shot 10 s before the end, e.g. at t = 20 for the 30 s cone test
                // and t = 35 for the 45 s junk test.
                if (Mathf.Abs(t - (seconds - 10)) < 0.01f)
                    yield return Shot(p + new Vector3(-9, 7, -14), p - f * 6f, "lane_" + label);
                yield return new WaitForSeconds(0.25f);
            }
            Log($"lane test '{label}' ({thing.name}) on {loop.name}: longest wait {longestWait:0.0} s, cars stopped at once {maxQueued}, {label} moved {maxMoved:0.0} m");
            // Moves the object 9 m sideways off the lane, perpendicular to f, then waits 8 s to
            // see whether the loop's cars pick up speed again.
            thing.ServerRespawn(p + new Vector3(0, 0.6f, 0) - Vector3.Cross(Vector3.up, f) * 9f, Quaternion.identity, true);
            yield return new WaitForSeconds(8f);
            Log($"lane test '{label}' cleared: speeds " + string.Join(", ", loop.Cars.Select(c => c.Speed.ToString("0.0"))));
        }

        /// <summary>
        /// Each time server time crosses a 10 s boundary, logs the x,z position of every walker and
        /// car so host and client logs can be lined up; it runs for 60 s of local time.
        /// </summary>
        System.Collections.IEnumerator SyncLog(TrafficCar[] cars, Civilian[] walkers)
        {
            int last = -1;
            float until = Time.time + 60;
            while (Time.time < until)
            {
                // Buckets server time into 10 s ticks, e.g. 37.2 s gives tick 3; reaching 40.0 s
                // gives tick 4 and logs "sync 40".
                int tick = (int)(Unity.Netcode.NetworkManager.Singleton.ServerTime.Time / 10.0);
                // last >= 0 skips the first frame, so the bucket the probe starts in is never
                // logged, only later crossings.
                if (last >= 0 && tick != last)
                {
                    Log($"sync {tick * 10}: " + string.Join(" | ", walkers.Select(w =>
                        $"{w.name} {w.transform.position.x:0.0},{w.transform.position.z:0.0}")));
                    Log($"sync {tick * 10}: " + string.Join(" | ", cars.Select(c =>
                        $"{c.name.Replace("CS_traffic_", "")} {c.transform.position.x:0.0},{c.transform.position.z:0.0}")));
                }
                last = tick;
                yield return null;
            }
        }

        private System.Collections.IEnumerator HitTest(TrafficCar[] cars)
        {
            // Find a fast prop-traffic car and a townsperson, set one ahead of the other,
            // and see what the car/human step does with the pair.
            TrafficCar car = null;
            // Polls every 0.1 s, up to 20 s by the counter, for a car above 7.5 m/s whose loop has
            // Limit(0) above zero.
            for (float t = 0; t < 20 && car == null; t += .1f)
            {
                car = cars.FirstOrDefault(c => c.Speed > 7.5f && c.Loop.Limit(0) > 0f);
                if (car == null) yield return new WaitForSeconds(.1f);
            }
            var civ = Civilian.All.FirstOrDefault(c => !c.IsWalker && c.CanKnock && c.name.StartsWith("Townsperson"));
            if (car == null || civ == null) { Log("hit test: no fast car / townsperson found"); yield break; }
            var ct = car.transform;
            // HalfLength + 3 puts the townsperson 3 m in front of the car's front end, directly in
            // its path.
            civ.transform.position = ct.position + ct.forward * (car.HalfLength + 3f);
            // Speed and hit count are captured before the encounter so the log can report the
            // change it caused.
            float v0 = car.Speed; int hits0 = car.Hits;
            yield return new WaitForSeconds(0.2f);
            var from = civ.transform.position;
            float maxFlight = 0f, maxY = 0f;
            // Tracks the person's greatest displacement and height gain over about 2.5 s at 0.05 s
            // steps.
            for (float t = 0; t < 2.5f; t += 0.05f)
            {
                maxFlight = Mathf.Max(maxFlight, Vector3.Distance(civ.transform.position, from));
                maxY = Mathf.Max(maxY, civ.transform.position.y - from.y);
                // The 0.01 tolerance absorbs float drift from adding 0.05 repeatedly, so the shot
                // fires once, at about 0.4 s.
                if (Mathf.Abs(t - 0.4f) < 0.01f)
                    yield return Shot(ct.position - ct.forward * 6f + ct.right * 6f + Vector3.up * 4f, civ.transform.position, "ped_hit");
                yield return new WaitForSeconds(0.05f);
            }
            Log($"hit test: {car.name} at {v0:0.0} m/s, {civ.name} placed 3 m ahead -> hits {car.Hits - hits0}, down={civ.Down}, flung {maxFlight:0.0} m, up {maxY:0.0} m, car now {car.Speed:0.0} m/s");
        }

        internal static string MaterialName(Civilian c)
        {
            var r = c.GetComponentInChildren<SkinnedMeshRenderer>();
            // Returns an empty string when there is no skinned renderer or it has no shared
            // material.
            return r && r.sharedMaterial ? r.sharedMaterial.name : "";
        }
    }
}
