/*
 * Demo holds the demo limits: a north line at z 64, a list of allowed incident indices, and a flag
 * read from the networked ShiftManager. DemoFence builds a hidden wall, with barriers and a sign
 * at three road crossings, once in Awake. Each frame it shows or hides them to follow that flag,
 * and while the limits are on the server despawns traffic cars whose loops cross the line.
 * DemoProbe runs only when -cs-demoprobe names a directory: it waits for a spawned ShiftManager on
 * a server, logs the closure state and a reset-point check, writes four PNG pictures there, and
 * quits.
 */
using TMPro;
using Unity.Netcode;
using UnityEngine;

namespace PelmeTec
{
    /// <summary>Limits of the demo: the north side of the map is closed
    /// and only some incidents are offered.</summary>
    public static class Demo
    {
        /// <summary>
        /// A position counts as north only when z is strictly above this; the wall collider and
        /// both stripe rows are placed around this same line.
        /// </summary>
        public const float NorthZ = 64f;
        public static readonly bool Build = true;
        public static readonly int[] Jobs = { 5, 12, 13, 0, 1, 2, 18 };

        /// <summary>
        /// False when no ShiftManager instance exists, so nothing is closed before a shift is up.
        /// </summary>
        public static bool Limits => ShiftManager.Instance && ShiftManager.Instance.DemoLimits.Value;

        public static bool North(Vector3 p) => p.z > NorthZ;

        /// <summary>
        /// Linear search of Jobs, e.g. incident 12 is allowed, while 3 is not because it is absent.
        /// </summary>
        public static bool Allows(int incident) => System.Array.IndexOf(Jobs, incident) >= 0;
    }

    /// <summary>Closes the north side of the map while the shift runs with
    /// demo limits: a wall along the line, barriers and a sign on each
    /// road that crosses it, and no traffic on loops that reach past it.</summary>
    public class DemoFence : MonoBehaviour
    {
        /// <summary>
        /// The wall collider in Awake spans these bounds: centre x -44.5 ± 145.5 gives -190 to 101,
        /// centre y 3 ± 11 gives -8 to 14.
        /// </summary>
        const float XMin = -190f;
        const float XMax = 101f;
        const float WallBottom = -8f;
        const float WallTop = 14f;

        public static DemoFence Create()
            => new GameObject("DemoFence").AddComponent<DemoFence>();

        /// <summary>
        /// Each entry is the x extent of a road crossing the line, west edge in x and east edge in
        /// y: 15 m wide for the first two, 14 m for the third.
        /// </summary>
        static readonly Vector2[] Roads =
        {
            new Vector2(-87.5f, -72.5f),
            new Vector2(12.5f, 27.5f),
            new Vector2(69.5f, 83.5f),
        };

        GameObject root;

        void Awake()
        {
            root = new GameObject("Closed");
            root.transform.SetParent(transform, false);
            // Layer 2 is Unity's Ignore Raycast layer; the wall has no renderer, so it is an
            // invisible collider.
            var wall = new GameObject("Wall") { layer = 2 };
            wall.transform.SetParent(root.transform, false);
            var col = wall.AddComponent<BoxCollider>();
            col.center = new Vector3(-44.5f, 3f, 64f);
            col.size = new Vector3(291f, 22f, 0.6f);

            var mat = Resources.Load<Material>("CS_FxLit");
            var block = new MaterialPropertyBlock();
            // Each cube loses its collider, so only the wall blocks; the single property block
            // gets its colour set just before each SetPropertyBlock call.
            GameObject Box(Transform parent, Vector3 at, Vector3 size, Color col, string name)
            {
                var b = GameObject.CreatePrimitive(PrimitiveType.Cube);
                Object.Destroy(b.GetComponent<Collider>());
                b.name = name;
                b.transform.SetParent(parent, false);
                b.transform.position = at;
                b.transform.localScale = size;
                var r = b.GetComponent<Renderer>();
                if (mat) r.sharedMaterial = mat;
                block.SetColor("_BaseColor", col);
                r.SetPropertyBlock(block);
                return b;
            }

            foreach (var rd in Roads)
            {
                var xr = new GameObject("Crossing").transform;
                xr.SetParent(root.transform, false);
                // Two barrier rows, one either side of the line at z 64.
                foreach (float z in new[] { 63.6f, 65.2f })
                {
                    float len = rd.y - rd.x;
                    // Stripes about 1.5 m long, at least four: a 15 m road gives 10 stripes of 1.5
                    // m; a 14 m road rounds 9.33 to 9 stripes of about 1.56 m, alternating red and
                    // white.
                    float seg = len / Mathf.Max(4, Mathf.RoundToInt(len / 1.5f));
                    int stripes = Mathf.RoundToInt(len / seg);
                    for (int i = 0; i < stripes; i++)
                        Box(xr, new Vector3(rd.x + seg * (i + 0.5f), 1f, z),
                            new Vector3(seg, 0.24f, 0.18f),
                            i % 2 == 0 ? new Color(0.9f, 0.15f, 0.12f) : Color.white, "Stripe");
                    // Four posts at thirds of the road, both edges included; the 0.01 margin keeps
                    // the last post despite float drift.
                    for (float x = rd.x; x <= rd.y + 0.01f; x += len / 3f)
                        Box(xr, new Vector3(x, 0.5f, z), new Vector3(0.14f, 1f, 0.14f),
                            new Color(0.25f, 0.25f, 0.27f), "Post");
                }

                // The sign stands centred on the road just south of the line, its text 0.06 m
                // further south so it sits on the board's south face.
                float bx = (rd.x + rd.y) * 0.5f;
                var board = Box(xr, new Vector3(bx, 2.35f, 63.5f),
                    new Vector3(5.6f, 1.7f, 0.08f), new Color(1f, 0.78f, 0.12f), "Board");
                Box(xr, new Vector3(bx - 2.2f, 1.2f, 63.55f), new Vector3(0.12f, 2.4f, 0.12f),
                    new Color(0.25f, 0.25f, 0.27f), "Leg");
                Box(xr, new Vector3(bx + 2.2f, 1.2f, 63.55f), new Vector3(0.12f, 2.4f, 0.12f),
                    new Color(0.25f, 0.25f, 0.27f), "Leg");
                var t = new GameObject("Text").AddComponent<TextMeshPro>();
                t.transform.SetParent(xr, false);
                t.transform.position = board.transform.position + new Vector3(0, 0, -0.06f);
                t.rectTransform.sizeDelta = new Vector2(5.3f, 1.5f);
                t.font = UI.Heavy;
                t.text = "ROAD CLOSED\n<size=55%>NORTH SIDE IN THE FULL GAME</size>";
                t.fontSize = 6.5f;
                t.alignment = TextAlignmentOptions.Center;
                t.color = CS.Charcoal;
                t.textWrappingMode = TextWrappingModes.NoWrap;
            }
            // Stays hidden until Update sees the limits turned on.
            root.SetActive(false);
        }

        void Update()
        {
            bool on = Demo.Limits;
            if (root.activeSelf != on) root.SetActive(on);
            // Tries at most once a second, and stops for good once a pass succeeds.
            if (on && !trafficParked && Time.unscaledTime >= nextTrafficCheck)
                ParkNorthTraffic();
        }

        float nextTrafficCheck;
        bool trafficParked;

        /// <summary>On the server, despawns once every traffic car whose loop
        /// reaches into the north side. Clients only mark it done; the
        /// server's despawns reach them.</summary>
        void ParkNorthTraffic()
        {
            nextTrafficCheck = Time.unscaledTime + 1f;
            var nm = NetworkManager.Singleton;
            // Without a running network, return without marking done so a later pass retries.
            if (!nm || !nm.IsListening) return;
            if (!nm.IsServer) { trafficParked = true; return; } // the server's despawns replicate
            int parked = 0, all = 0;
            foreach (var tc in Object.FindObjectsByType<TrafficCar>(FindObjectsSortMode.None))
            {
                if (!tc.IsSpawned || !tc.Loop || tc.Loop.Points == null) continue;
                all++;
                bool north = false;
                // A single loop point past the line is enough to remove the car.
                foreach (var p in tc.Loop.Points) if (Demo.North(p)) { north = true; break; }
                if (!north) continue;
                tc.NetworkObject.Despawn();
                parked++;
            }
            // No spawned car with a loop means traffic has not appeared yet; leaving the flag
            // unset makes the next second try again.
            if (all == 0) return;
            trafficParked = true;
            Debug.Log($"[Demo] north side closed; parked {parked} cars on the Mega Mall loop");
        }
    }

    /// <summary>-cs-demoprobe dir: self-contained QA for the closure.
    /// Server-side rules first, then pictures of each closed crossing and
    /// an overview of the whole line.</summary>
    public class DemoProbe : MonoBehaviour
    {
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        static void Boot()
        {
            // Null when the argument is absent, which leaves the probe unbuilt.
            string dir = CS.ArgValue("-cs-demoprobe", null);
            if (dir == null) return;
            var g = new GameObject("DemoProbe");
            DontDestroyOnLoad(g);
            g.AddComponent<DemoProbe>().dir = dir;
        }

        static void Log(string s) => Debug.Log("[DemoProbe] " + s);
        string dir;
        Camera cam;

        System.Collections.IEnumerator Start()
        {
            System.IO.Directory.CreateDirectory(dir);
            var nm = NetworkManager.Singleton;
            // Re-reads the singleton each frame since it may not exist yet; only a server
            // proceeds.
            while (!ShiftManager.Instance || !ShiftManager.Instance.IsSpawned
                || !nm || !nm.IsServer) { nm = NetworkManager.Singleton; yield return null; }
            yield return new WaitForSeconds(4f); // let the city populate

            var fence = FindFirstObjectByType<DemoFence>();
            var wall = fence ? fence.transform.Find("Closed") : null;
            var cars = FindObjectsByType<TrafficCar>(FindObjectsSortMode.None);
            // Counts cars whose loop reaches north; with the fence working this should be zero.
            int north = System.Linq.Enumerable.Count(cars, c => c.Loop && c.Loop.Points != null
                && System.Linq.Enumerable.Any(c.Loop.Points, Demo.North));
            Log($"build={Demo.Build} limits={Demo.Limits} fence={(wall && wall.gameObject.activeInHierarchy ? "up" : "down")} cars={cars.Length} northCars={north}");

            // A point north of the line at z 90, near the mall; with limits on, the nearest reset
            // point should lie south of it.
            var at = ResetPoints.Nearest(new Vector3(20, 0, 90), out _);
            Log($"truck reset from the Mega Mall goes to z {at.z:0.0} ({(Demo.Limits && Demo.North(at) ? "NORTH: wrong" : "ok")})");

            cam = new GameObject("ProbeCam").AddComponent<Camera>();
            cam.fieldOfView = 55; cam.farClipPlane = 600;
            int i = 0;
            // The road centres: -80 and 20 are the midpoints of the first two Roads, 76.5 of the
            // third; each camera stands 16 m south and 3 m west.
            foreach (float x in new[] { -80f, 20f, 76.5f }) // the three closed crossings
            {
                var pos = new Vector3(x - 3f, 4.5f, 48f);
                var target = new Vector3(x, 1.6f, 64f);
                yield return Shot(pos, target, $"closure_{i++}");
            }
            yield return Shot(new Vector3(-20f, 40f, 19f), new Vector3(-10f, 0f, 69f), "closure_overview");
            Log("done");
            Application.Quit();
        }

        System.Collections.IEnumerator Shot(Vector3 pos, Vector3 at, string name)
        {
            cam.transform.position = pos;
            cam.transform.LookAt(at);
            // Waits for the frame to end before rendering the capture.
            yield return new WaitForEndOfFrame();
            var rt = new RenderTexture(1600, 900, 24);
            cam.targetTexture = rt;
            cam.Render();
            // ReadPixels reads from RenderTexture.active, so it is set to rt first.
            RenderTexture.active = rt;
            var tex = new Texture2D(1600, 900, TextureFormat.RGB24, false);
            tex.ReadPixels(new Rect(0, 0, 1600, 900), 0, 0);
            tex.Apply();
            // Unhooks the texture from the camera and from active before both are destroyed.
            cam.targetTexture = null;
            RenderTexture.active = null;
            System.IO.File.WriteAllBytes(System.IO.Path.Combine(dir, name + ".png"), tex.EncodeToPNG());
            Destroy(rt);
            Destroy(tex);
        }
    }
}
