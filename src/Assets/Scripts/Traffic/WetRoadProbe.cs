/*
 * Measures wet-road handling when the game is launched with -cs-wetprobe and an output folder. A
 * boot hook creates a persistent probe object, whose Start coroutine waits for the shift, truck,
 * local player and a server NetworkManager. It then logs every water patch's lane distance and wet
 * coverage and photographs up to four puddle groups. Next it stages a puddle ahead of a moving
 * traffic car and logs its skid, then drives the truck three times (dry, wet with steering, wet
 * straight) logging slip and aquaplaning. Finally it quits.
 */
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Unity.Netcode;
using UnityEngine;

namespace PelmeTec
{
    /// <summary>
    /// Measurement and staging for the wet-road handling: mid-skid, aquaplane, recovery.
    /// Only runs with -cs-wetprobe DIR (PNGs of every situation plus a log).
    /// </summary>
    public class WetRoadProbe : MonoBehaviour
    {
        /// <summary>
        /// Set by Boot straight after AddComponent, before Start runs, and used for every PNG.
        /// </summary>
        string dir;
        /// <summary>
        /// Created disabled so it draws only when Shot calls Render.
        /// </summary>
        Camera cam;

        /// <summary>
        /// Copied from the first scene patch that has a renderer so staged puddles look the same.
        /// If none is found it stays null and staged puddles keep the primitive's default material.
        /// </summary>
        Material waterMat;

        /// <summary>
        /// Runs after the first scene loads. DontDestroyOnLoad keeps the probe alive through later
        /// scene changes.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        static void Boot()
        {
            var dir = CS.ArgValue("-cs-wetprobe", null);
            // Without the argument nothing is created, so ordinary runs never see the probe.
            if (dir == null) return;
            var go = new GameObject("WetRoadProbe");
            DontDestroyOnLoad(go);
            var p = go.AddComponent<WetRoadProbe>();
            p.dir = dir;
        }

        static void Log(string s) { Debug.Log("[WetProbe] " + s); }

        IEnumerator Start()
        {
            Directory.CreateDirectory(dir);
            var nm = NetworkManager.Singleton;
            // Singleton is re-read each frame because it may not exist yet. The truck tests need
            // this instance to be the server and to have a local player.
            while (!ShiftManager.Instance || !WorkTruck.Instance || !NetworkPlayer.Local || !nm || !nm.IsServer)
            {
                nm = NetworkManager.Singleton;
                yield return null;
            }
            yield return new WaitForSeconds(3f);

            cam = new GameObject("ProbeCam").AddComponent<Camera>();
            cam.fieldOfView = 55;
            cam.farClipPlane = 1000;
            cam.enabled = false;

            // Loops are found active only, while patches include inactive ones so hidden patches
            // still get a log line.
            var loops = Object.FindObjectsByType<TrafficLoop>(FindObjectsSortMode.None);
            var puddles = Object.FindObjectsByType<WaterPatch>(FindObjectsInactive.Include, FindObjectsSortMode.None);

            // For every patch: how far it lies from the nearest lane and how much of its box is wet.
            foreach (var p in puddles)
            {
                var r = p.GetComponent<Renderer>();
                if (!waterMat && r) waterMat = r.sharedMaterial;

                // Horizontal distance from the patch centre to samples taken every 1 m along each
                // loop. It stays float.MaxValue when there are no loops.
                float off = float.MaxValue;
                foreach (var lp in loops)
                    for (float d = 0; d < lp.Length; d += 1f)
                    {
                        lp.Sample(d, out var pos, out _);
                        off = Mathf.Min(off, Vector2.Distance(new Vector2(pos.x, pos.z), new Vector2(p.transform.position.x, p.transform.position.z)));
                    }

                var wetMask = 0; var boundsMask = 0;
                // A 0.1 m grid over the renderer bounds at their centre height. A 2 m square gives
                // 400 samples, and 300 wet gives a share of 0.75. Inactive patches skip sampling
                // and report 0.
                if (r && p.isActiveAndEnabled)
                    for (float x = r.bounds.min.x; x < r.bounds.max.x; x += 0.1f)
                        for (float z = r.bounds.min.z; z < r.bounds.max.z; z += 0.1f)
                        {
                            if (WaterPatch.Wet(new Vector3(x, r.bounds.center.y, z))) wetMask++;
                            boundsMask++;
                        }
                Log($"puddle {p.transform.parent?.name}/{p.name} at {p.transform.position:F1} r~{(r ? r.bounds.extents.x : 0):0.0} showing={r && r.enabled && p.gameObject.activeInHierarchy}: lane {off:0.0} m away, wet share of bounds {(boundsMask > 0 ? (float)wetMask / boundsMask : 0):0.00}");
            }

            // Look at what the puddles actually look like: a few groups of patches,
            // each shot from above with the lane in view.
            var groups = puddles.Where(w => w.gameObject.activeInHierarchy).GroupBy(w => Vector3Int.RoundToInt(w.transform.position / 12f)).Take(4);
            foreach (var g in groups)
            {
                // The group's centroid; the camera sits 3 m left, 7 m up and 6 m back of it,
                // looking at it.
                var c = g.Aggregate(Vector3.zero, (a, w) => a + w.transform.position) / g.Count();
                yield return Shot(c + new Vector3(-3, 7, -6), c, $"puddles_{c.x:0}_{c.z:0}");
                Log($"puddle group at {c.x:0},{c.z:0} ({g.Count()} patches): {Sheets(g.Select(w => w.GetComponent<Renderer>().bounds).ToArray())} separate sheets of water over 0.5 m^2");
            }

            // The tests run one after another, each removing its own puddle before the next
            // begins.
            yield return TrafficTest(loops);
            yield return TruckTest("dry", false, 0.45f);
            yield return TruckTest("wet", true, 0.45f);
            // Straight ahead at full throttle through the same sheet, without steering.
            yield return TruckTest("wet-straight", true, 0f);
            Log("done");
            Application.Quit();
        }

        /// <summary>Connected wet regions in a set of patch boxes.</summary>
        static int Sheets(Bounds[] parts)
        {
            // Starts from the first box and grows it to cover the whole group.
            var b = parts[0];
            foreach (var p in parts) b.Encapsulate(p);
            // Cells are 0.1 m and sampled at their centres, so a span of 3.05 m gives 31 cells.
            int nx = Mathf.CeilToInt(b.size.x / 0.1f), nz = Mathf.CeilToInt(b.size.z / 0.1f);
            var wet = new bool[nx, nz];
            for (int i = 0; i < nx; i++)
                for (int k = 0; k < nz; k++)
                    wet[i, k] = WaterPatch.Wet(new Vector3(b.min.x + (i + 0.5f) * 0.1f, b.center.y, b.min.z + (k + 0.5f) * 0.1f));

            // A four-neighbour flood fill on an explicit stack. Cells are marked seen when pushed,
            // so each is counted once in n.
            var seen = new bool[nx, nz]; var stack = new Stack<Vector2Int>(); int sheets = 0;
            for (int i = 0; i < nx; i++) for (int k = 0; k < nz; k++)
                {
                    if (!wet[i, k] || seen[i, k]) continue;
                    int n = 0; stack.Push(new Vector2Int(i, k)); seen[i, k] = true;
                    while (stack.Count > 0)
                    {
                        var c = stack.Pop(); n++;
                        foreach (var d in new[] { Vector2Int.right, Vector2Int.left, Vector2Int.up, Vector2Int.down })
                        {
                            var q = c + d;
                            if (q.x < 0 || q.y < 0 || q.x >= nx || q.y >= nz || seen[q.x, q.y] || !wet[q.x, q.y]) continue;
                            seen[q.x, q.y] = true; stack.Push(q);
                        }
                    }
                    // Each cell covers 0.01 m², so a region needs more than 50 cells to count.
                    // Smaller specks are ignored.
                    if (n * 0.1f * 0.1f > 0.5f) sheets++;
                }
            return sheets;
        }

        /// <summary>
        /// Builds a flat ellipse, size by 0.85 × size on the default cylinder, carrying a
        /// WaterPatch. Its collider is removed so it never blocks the vehicles.
        /// </summary>
        GameObject Puddle(Vector3 at, float size)
        {
            var p = GameObject.CreatePrimitive(PrimitiveType.Cylinder);
            p.name = "ProbePuddle";
            Object.Destroy(p.GetComponent<Collider>());
            // Drops the point onto world geometry within 5 m above or below it; on a miss the
            // given height is kept. The 0.03 m lift keeps the disc just above the road.
            if (Physics.Raycast(at + Vector3.up * 5, Vector3.down, out var hit, 10, CS.WorldMask, QueryTriggerInteraction.Ignore))
                at.y = hit.point.y;
            p.transform.position = at + Vector3.up * 0.03f;
            p.transform.localScale = new Vector3(size, 0.01f, size * 0.85f);
            if (waterMat) p.GetComponent<Renderer>().sharedMaterial = waterMat;
            p.AddComponent<WaterPatch>();
            return p;
        }

        IEnumerator TrafficTest(TrafficLoop[] loops)
        {
            // Wait for a car on the move.
            TrafficCar car = null;
            // Polls every 0.1 s for up to 30 s for any car above 6.5 m/s.
            for (float t = 0; t < 30 && !car; t += 0.1f)
            {
                car = TrafficCar.All.FirstOrDefault(c => c.Speed > 6.5f);
                if (!car) yield return new WaitForSeconds(0.1f);
            }
            if (!car) { Log("traffic: no car at speed"); yield break; }
            var lane = car.Loop;
            float along = 0, bestd = float.MaxValue;
            // Finds the lane distance nearest the car in 0.5 m steps, then puts the puddle 22 m
            // ahead of it.
            for (float d = 0; d < lane.Length; d += 0.5f)
            {
                lane.Sample(d, out var pos, out _);
                var dist = (pos - car.transform.position).sqrMagnitude;
                if (dist < bestd) { bestd = dist; along = d; }
            }
            lane.Sample(along + 22, out var at, out var fwd);
            var puddle = Puddle(at, 4.4f);
            Log($"traffic: {car.name} at {car.Speed:0.0} m/s, puddle on its lane at {at:F1}");

            // -1 and float.MaxValue mean not yet seen. Entry speed is taken on the first frame the
            // Skids counter passes its starting value, and the minimum speed only after that.
            float maxYaw = 0, maxSlide = 0, minSpeed = float.MaxValue, entrySpeed = -1;
            int skids0 = car.Skids;
            bool shot = false;
            for (float t = 0; t < 14; t += Time.deltaTime)
            {
                if (entrySpeed < 0 && car.Skids > skids0) entrySpeed = car.Speed;
                maxYaw = Mathf.Max(maxYaw, Mathf.Abs(car.SkidYaw));
                maxSlide = Mathf.Max(maxSlide, Mathf.Abs(car.SkidSlide));
                if (car.Skids > skids0) minSpeed = Mathf.Min(minSpeed, car.Speed);
                // One picture the first time yaw passes 70°, taken from 9 m behind the puddle, 7 m
                // to the side and 7 m up.
                if (!shot && Mathf.Abs(car.SkidYaw) > 70)
                {
                    shot = true;
                    var t0 = car.transform;
                    yield return Shot(at - fwd * 9 + Vector3.Cross(Vector3.up, fwd) * 7 + Vector3.up * 7, t0.position, "traffic_skid");
                    Log($"  mid-skid: yaw {car.SkidYaw:0} deg, slide {car.SkidSlide:0.0} m, speed {car.Speed:0.0} m/s");
                }
                yield return null;
            }
            // The slowest speed prints "-" when the car never skidded.
            Log($"traffic: skids {car.Skids - skids0}, entry speed {entrySpeed:0.0} m/s, max yaw off lane {maxYaw:0} deg, max slide {maxSlide:0.0} m, " +
                $"slowest after {(minSpeed == float.MaxValue ? "-" : minSpeed.ToString("0.0"))} m/s; now yaw {car.SkidYaw:0}, slide {car.SkidSlide:0.0}, speed {car.Speed:0.0}, honks {car.Honks}");
            Object.Destroy(puddle);
            yield return new WaitForSeconds(1f);
        }

        IEnumerator TruckTest(string tag, bool wet, float steer)
        {
            var me = NetworkPlayer.Local;
            var truck = WorkTruck.Instance;
            var spot = new Vector3(-146, 0.3f, -24);
            // Any earlier drive is ended first so the truck can be moved and re-entered.
            if (me.Driving.Value) { me.ExitTruckRpc(); yield return new WaitForSeconds(1f); }
            // Yaw 90 points the truck along +x, which the puddle placement and the along distance
            // both assume.
            truck.ServerTeleport(spot, Quaternion.Euler(0, 90, 0));
            yield return new WaitForSeconds(1.5f);
            // Puts the player 3.5 m off the truck's left side, facing the same way.
            me.Motor.Teleport(truck.transform.position - truck.transform.right * 3.5f + Vector3.up * 0.3f, truck.transform.eulerAngles.y);
            yield return new WaitForSeconds(0.5f);
            me.EnterTruckRpc();
            // Waits up to 10 s for the player to be driving before giving up.
            for (float t = 0; t < 10 && !me.Driving.Value; t += 0.1f) yield return new WaitForSeconds(0.1f);
            if (!me.Driving.Value) { Log($"truck {tag}: couldn't get in"); yield break; }
            yield return new WaitForSeconds(1f);

            var start = truck.transform.position; float yaw0 = truck.transform.eulerAngles.y;
            // Puddle centre is 30 m ahead. The 26–34 m steering window spans 4 m either side,
            // about the 4.4 m sheet.
            var puddle = wet ? Puddle(start + Vector3.right * 30, 4.4f) : null;
            float maxSide = 0, maxYawRate = 0, maxAqua = 0, entry = -1; bool shot = false;
            for (float t = 0; t < 6; t += Time.deltaTime)
            {
                // Straight ahead, then a turn through the sheet.
                float along = truck.transform.position.x - start.x;
                // x is steering inside the window, y is full throttle throughout.
                PlayerInputReader.MoveOverride = new Vector2(along > 26f && along < 34f ? steer : 0f, 1f);
                yield return null;
                var b = truck.Body;
                // Sideways slip is the velocity along the truck's right. Yaw rate is spin about
                // its up axis, converted to degrees.
                maxSide = Mathf.Max(maxSide, Mathf.Abs(Vector3.Dot(b.linearVelocity, truck.transform.right)));
                maxYawRate = Mathf.Max(maxYawRate, Mathf.Abs(Vector3.Dot(b.angularVelocity, truck.transform.up)) * Mathf.Rad2Deg);
                maxAqua = Mathf.Max(maxAqua, truck.Aquaplane);
                if (entry < 0 && truck.Aquaplane > 0) entry = b.linearVelocity.magnitude;
                // Wet runs only, once the truck is 38 m down the line.
                if (wet && !shot && along > 38f)
                {
                    shot = true;
                    PlayerInputReader.MoveOverride = new Vector2(0, 1); // straight ahead while posing
                    yield return Shot(start + new Vector3(30, 9, -16), truck.transform.position, "truck_" + tag);
                }
            }
            // Clearing the override hands control back to real input.
            PlayerInputReader.MoveOverride = null;
            // DeltaAngle gives the signed shortest turn, so 350° to 10° reads as 20°.
            var yaw = Mathf.DeltaAngle(yaw0, truck.transform.eulerAngles.y);
            Log($"truck {tag}: drove {Vector3.Distance(start, truck.transform.position):0.0} m, " +
                $"entry speed {entry:0.0} m/s, aquaplane max {maxAqua:0.00}, max sideways slip {maxSide:0.0} m/s, " +
                $"max yaw rate {maxYawRate:0} deg/s, heading change {yaw:0} deg, ended {truck.transform.position.z - start.z:0.0} m off line");
            me.ExitTruckRpc();
            if (puddle) Object.Destroy(puddle);
            yield return new WaitForSeconds(1f);
        }

        /// <summary>
        /// Waits for end of frame, renders the hidden camera into a 1600×900 target and reads it
        /// back through RenderTexture.active. It then writes the PNG and destroys both textures.
        /// </summary>
        IEnumerator Shot(Vector3 pos, Vector3 at, string name)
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
            cam.targetTexture = null; RenderTexture.active = null;
            File.WriteAllBytes(Path.Combine(dir, name + ".png"), tex.EncodeToPNG());
            Object.Destroy(rt); Object.Destroy(tex);
        }
    }
}
