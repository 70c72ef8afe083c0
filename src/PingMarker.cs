using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace PelmeTec
{
    /// <summary>
    /// A ping: a spray-painted decal where it landed, plus a flag planted on the ground by it.
    /// One live ping per owner; a new one retires the old. Also used for a truck's flag.
    /// </summary>
    public class PingMarker : MonoBehaviour
    {
        // Decal shape painted at the ping
        public enum Mark : byte { X, Circle }

        const float FlagLife = 10f;                 // How long the banner stands before it shrivels off
        const float PaintLife = 14f;
        const float PaintFade = 3f;
        const float PoleHeight = 1.7f;
        const float BannerOffset = 0.02f;           // Banner hoists off the pole, so it never clips it
        const float BandWidth = 0.3f;               // Ribbon length per segment
        const float RibbonHeight = 0.54f;
        const float FlagRate = 6f;                  // Ribbon flutter rate, radians/sec
        const float RibbonWave = 9f;                // Extra per segment: tail trails the luff
        const float LuffSway = 15f;                 // Extra slow sway on the root segment

        static Material paintMat;
        static Texture2D xTex, circleTex;
        static AudioClip sprayClip;

        ulong owner;                                // Client id of the player who pinged; one ping per player
        float born;
        float flagLife;
        float leaveAt = -1f;                        // <0 until the flag starts leaving
        float paintEnd;
        float paintSize;
        Transform flag;
        Transform paint;
        Renderer paintRenderer;
        MaterialPropertyBlock mpb;
        Color color;
        readonly Transform[] hinges = new Transform[3];

        static readonly Dictionary<ulong, PingMarker> byOwner = new Dictionary<ulong, PingMarker>();

        // ------------------------------------------------------------------

        public static void Show(ulong owner, Vector3 point, Vector3 normal, Mark mark, float size, Color color)
        {
            // The previous ping fades out rather than vanishing. Its map entry is overwritten
            // below.
            if (byOwner.TryGetValue(owner, out var old) && old) old.Retire();

            var m = Create("Ping", point, color, FlagLife);
            m.owner = owner;
            byOwner[owner] = m;

            // Normals shorter than 0.1 fall back to straight up.
            normal = normal.sqrMagnitude > 0.01f ? normal.normalized : Vector3.up;
            m.BuildPaint(point, normal, mark, size);

            // A yaw hashed off the spot so every flag faces a slightly different way
            var phase = Mathf.Repeat(point.x * 12.9898f + point.z * 78.233f, 1f);

            Vector3? ground = null;
            // A normal with y of at least 0.6, up to about 53° from vertical, counts as ground.
            if (normal.y >= 0.6f)
            {
                // Flat ground: the flag stands just beside the mark so it doesn't cover it.
                // Walls and ceilings drop a ray to find the floor below instead
                var dir = Quaternion.Euler(0, phase * 360f, 0) * Vector3.forward;
                // The circle's stroke sits 0.36 of the decal size from its centre, so half the
                // size puts the flag just outside it.
                ground = point + dir * (mark == Mark.X ? 0.55f : size * 0.5f);
            }
            else if (Physics.Raycast(point + normal * 0.4f, Vector3.down, out var g, 8f, CS.WorldMask, QueryTriggerInteraction.Ignore))
                ground = g.point;

            // The root sits at the hit point with no rotation or scale, so this world offset
            // doubles as the flag's local foot.
            if (ground != null) m.BuildFlag(m.transform, ground.Value - point, phase * 360f);
            else m.flagLife = 0f;

            Fx.Mist(point + normal * 0.25f, color);
            Sfx.PlayClipAt(SprayClip, point, 0.8f, Random.Range(0.95f, 1.08f), 45f);
            Sfx.PlayAt(SfxId.Countdown, point, 0.5f, 1.4f, 0f);
        }

        /// <summary>Flag planted on a work truck, at the feet of its beacons (or above the truck
        /// when it has none), parented so it rides along. No decal.</summary>
        public static void TruckFlag(WorkTruck truck, Color color)
        {
            var feet = Vector3.zero;
            int n = 0;
            if (truck.BeaconRenderers != null)
                foreach (var r in truck.BeaconRenderers)
                {
                    if (!r) continue;
                    var b = r.bounds;
                    feet += new Vector3(b.center.x, b.min.y, b.center.z);
                    n++;
                }
            // Each beacon's foot is the bottom of its bounds, under the box centre. The feet are
            // averaged.
            var point = n > 0 ? feet / n : truck.transform.position + Vector3.up * 2.2f;

            var m = Create("TruckFlag", point, color, 4f);
            // World position is kept on reparenting, so the flag stays where it was computed and
            // then rides with the truck.
            m.transform.SetParent(truck.transform, true);
            // No decal is built, so the paint phase ends immediately.
            m.paintEnd = 0f;
            m.BuildFlag(m.transform, Vector3.zero, Random.Range(0f, 360f));
            Sfx.PlayAt(SfxId.Countdown, m.transform.position, 0.9f, 1.4f, 0f);
        }

        static PingMarker Create(string name, Vector3 point, Color color, float flagLife)
        {
            var m = new GameObject(name) { transform = { position = point } }.AddComponent<PingMarker>();
            m.born = Time.time;
            m.color = color;
            m.flagLife = flagLife;
            m.paintEnd = Time.time + PaintLife;
            m.mpb = new MaterialPropertyBlock();
            return m;
        }

        // ------------------------------------------------------------------
        // Decal

        // Quad laid onto the hit surface, with a hash-derived tilt so the marks don't all
        // lean the same way
        void BuildPaint(Vector3 point, Vector3 normal, Mark mark, float size)
        {
            var go = GameObject.CreatePrimitive(PrimitiveType.Quad);
            Destroy(go.GetComponent<Collider>());
            go.name = "Paint";
            paint = go.transform;
            paint.SetParent(transform, false);
            // Raised 0.03 along the normal so the quad sits above the surface.
            paint.position = point + normal * 0.03f;

            // LookRotation needs an up vector that isn't parallel to the normal, so floors and
            // ceilings use forward.
            var up = Mathf.Abs(normal.y) > 0.9f ? Vector3.forward : Vector3.up;
            var tilt = (Mathf.Repeat(point.x * 3.7f + point.z * 5.3f, 1f) - 0.5f) * 40f;
            // Unity's quad faces -Z, so looking along -normal turns its face out of the surface.
            // The tilt then spins it within that plane by up to ±20°.
            paint.rotation = Quaternion.LookRotation(-normal, up) * Quaternion.Euler(0, 0, tilt);

            paintSize = size;
            paintRenderer = go.GetComponent<Renderer>();
            paintRenderer.sharedMaterial = PaintMat;
            paintRenderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            paintRenderer.receiveShadows = false;
            mpb.SetTexture("_BaseMap", mark == Mark.X ? XTex : CircleTex);
            // Starts transparent; Update fades it in.
            SetPaintAlpha(0f);
        }

        // ------------------------------------------------------------------
        // Flag

        // Banner on a metal pole, stood at the given foot. Everything's built up-Y; the root's
        // transform places it. No colliders: people walk under it
        void BuildFlag(Transform parent, Vector3 localFoot, float yaw)
        {
            flag = new GameObject("Flag").transform;
            flag.SetParent(parent, false);
            flag.localPosition = localFoot;
            flag.rotation = Quaternion.Euler(0, yaw, 0);

            // Grows out of scale 0 and shrivels back to it
            flag.localScale = new Vector3(1f, 0f, 1f);

            // Pole, and a banner split into hinged ribbons so it can flutter
            var metal = new MaterialPropertyBlock();
            metal.SetColor("_BaseColor", new Color(0.25f, 0.26f, 0.28f));
            // The pole cube is centred at half height so its base rests on the foot.
            Piece(flag, new Vector3(0, PoleHeight * 0.5f, 0), new Vector3(0.035f, PoleHeight, 0.035f), metal);

            var block = new MaterialPropertyBlock();
            block.SetColor("_BaseColor", color);

            Transform link = flag;
            var next = new Vector3(BannerOffset, PoleHeight, 0f);
            for (int r = 0; r < hinges.Length; r++)
            {
                hinges[r] = new GameObject("Hinge" + r).transform;
                hinges[r].SetParent(link, false);
                // Each hinge is parented to the previous one, a band width along its X, so segment
                // rotations add up along the banner. The first hangs from the pole top,
                // BannerOffset out.
                hinges[r].localPosition = next;
                // The ribbon hangs down from its hinge, so its top edge is level with the pole
                // top.
                Piece(hinges[r], new Vector3(BandWidth * 0.5f, -RibbonHeight * 0.5f, 0), new Vector3(BandWidth, RibbonHeight, 0.025f), block);
                link = hinges[r];
                next = new Vector3(BandWidth, 0f, 0f);
            }
        }

        // One collider-less cube of the flag, tinted by the block
        static void Piece(Transform parent, Vector3 pos, Vector3 scale, MaterialPropertyBlock block)
        {
            var go = GameObject.CreatePrimitive(PrimitiveType.Cube);
            Destroy(go.GetComponent<Collider>());
            go.transform.SetParent(parent, false);
            go.transform.localPosition = pos;
            go.transform.localScale = scale;
            var r = go.GetComponent<Renderer>();
            r.sharedMaterial = Fx.LitMat;
            r.SetPropertyBlock(block);
        }

        /// <summary>Replaced by a newer ping: the flag shrivels and the decal fades quickly
        /// rather than popping</summary>
        void Retire()
        {
            // A flag already on its way out keeps its original leave time.
            if (leaveAt < 0f) leaveAt = Time.time;
            // Retire only ever shortens the decal's life. With 1.5 s left of a 3 s fade, alpha
            // drops at once to at most half and reaches zero 1.5 s later.
            paintEnd = Mathf.Min(paintEnd, Time.time + 1.5f);
        }
        void SetPaintAlpha(float a)
        {
            mpb.SetColor("_BaseColor", new Color(color.r, color.g, color.b, a));
            paintRenderer.SetPropertyBlock(mpb);
        }

        void Update()
        {
            float now = Time.time, age = now - born;

            // Decal grows in, then fades out toward paintEnd
            if (paint)
            {
                // The decal grows from 80% to full size over the first 0.25 s.
                var grow = Mathf.Clamp01(age / 0.25f);
                paint.localScale = Vector3.one * (paintSize * Mathf.Lerp(0.8f, 1f, grow));
                // Alpha starts falling 3 s before paintEnd, so with PaintLife at 14 s the fade
                // begins at 11 s.
                SetPaintAlpha(grow * Mathf.Clamp01((paintEnd - now) / PaintFade));

                if (now > paintEnd) { Destroy(paint.gameObject); paint = null; }
            }

            if (flag)
            {
                // Set only once, either here when the flag's life runs out or earlier by Retire.
                if (leaveAt < 0f && age > flagLife) leaveAt = now;

                // Grows out of the ground with an overshoot; shrivels away on its way out
                var bloom = leaveAt < 0f
                    ? EaseOutBack(Mathf.Clamp01(age / 0.3f))
                    : 1f - Mathf.Clamp01((now - leaveAt) / 0.35f);

                // Grows with camera distance so it stays findable far away; capped so it
                // doesn't eclipse whatever it's marking up close
                var cam = PlayerCameraRig.Current ? PlayerCameraRig.Current.Cam : null;
                // Scale is 1 up to 18 units from the camera, rising linearly to 2.6 at 46.8 units.
                var reach = cam ? Mathf.Clamp(Vector3.Distance(cam.transform.position, flag.position) / 18f, 1f, 2.6f) : 1f;
                flag.localScale = new Vector3(reach, bloom * reach, reach);

                // Each ribbon segment swings a beat later and wider than the one before;
                // the root adds a slow sway
                for (int r = 0; r < hinges.Length; r++)
                {
                    // Swing amplitudes are 10°, 19° and 28° from root to tail, each lagging the
                    // one before by 1.2 rad.
                    var amp = FlagLife + r * RibbonWave;
                    var bend = r == 0 ? Mathf.Sin(now * 1.3f) * LuffSway : 0f;
                    hinges[r].localRotation = Quaternion.Euler(0, Mathf.Sin(now * FlagRate - r * 1.2f) * amp + bend, 0);
                }

                if (bloom <= 0f) { Destroy(flag.gameObject); flag = null; }
            }

            UpdateArrow();

            if (!flag && !paint) Destroy(gameObject);
        }

        /// <summary>
        /// Back-out ease: 0 at x = 0 and 1 at x = 1, peaking near 1.10 around x ≈ 0.58.
        /// </summary>
        static float EaseOutBack(float x) { float k = x - 1f; return 1f + 2.7f * k * k * k + 1.7f * k * k; }

        // ------------------------------------------------------------------
        // Direction arrow for a flag you can't see

        Image arrow;

        /// <summary>
        /// Edge-of-screen arrow pointing at the flag while it's off screen or behind the
        /// camera, tinted in the flag's colour.
        /// </summary>
        void UpdateArrow()
        {
            var cam = PlayerCameraRig.Current ? PlayerCameraRig.Current.Cam : null;
            var canvas = GameHud.Instance ? GameHud.Instance.Root : null;
            // Only a standing flag gets an arrow. There is none once it starts leaving, or without
            // a camera or HUD.
            bool want = flag && leaveAt < 0f && cam && canvas;

            Vector2 tip = default;
            bool behind = false;
            float scale = 1f;
            if (want)
            {
                // Pole tip, not the plant: the arrow marks where there's something worth walking to
                var p = cam.WorldToScreenPoint(flag.position + Vector3.up * PoleHeight);
                scale = UI.CanvasScale(canvas);
                behind = p.z < 0f;
                // A point behind the camera projects mirrored, so it is reflected through the
                // screen centre before EdgeArrow places the arrow.
                tip = behind ? new Vector2(Screen.width - p.x, Screen.height - p.y) : new Vector2(p.x, p.y);

                // Flag still in view: no arrow
                const float Inset = 40f;
                // The 40 is in canvas units. Dividing by the canvas scale turns it into screen
                // pixels to compare with tip.
                float inset = Inset / scale;
                want = behind || tip.x < inset || tip.x > Screen.width - inset || tip.y < inset || tip.y > Screen.height - inset;
            }

            if (!want)
            {
                if (arrow) arrow.gameObject.SetActive(false);
                return;
            }

            if (!arrow)
            {
                arrow = UI.Img(canvas, Icons.Get("arrow"), color, "PingArrow");
                arrow.rectTransform.sizeDelta = new Vector2(38, 38);
                arrow.rectTransform.anchorMin = arrow.rectTransform.anchorMax = Vector2.zero;
                arrow.transform.SetSiblingIndex(1);
            }
            arrow.gameObject.SetActive(true);
            // EdgeArrow works in screen pixels; the result is converted back to canvas units.
            arrow.rectTransform.anchoredPosition = UI.EdgeArrow(tip, behind, new Vector2(40, 55) / scale, out float angle) * scale;
            arrow.rectTransform.localRotation = Quaternion.Euler(0, 0, angle);
            arrow.rectTransform.localScale = Vector3.one * (1f + Mathf.Sin(Time.time * 8f) * 0.12f);
        }

        void OnDestroy()
        {
            // The arrow lives on the HUD canvas, outside this hierarchy, so it needs its own
            // destroy.
            if (arrow) Destroy(arrow.gameObject);
            // Checked against this so that destroying a retired ping never removes its successor.
            if (byOwner.TryGetValue(owner, out var cur) && cur == this) byOwner.Remove(owner);
        }

        // ------------------------------------------------------------------
        // Assets, built at runtime

        static Material PaintMat { get { if (!paintMat) return paintMat = new Material(Resources.Load<Material>("CS_Ring")) { name = "CS_Paint" }; return paintMat; } }

        static Texture2D XTex => xTex ? xTex : xTex = SprayTex(false);
        static Texture2D CircleTex => circleTex ? circleTex : circleTex = SprayTex(true);

        static Texture2D SprayTex(bool ring)
        {
            const int n = 128;
            var px = new Color32[n * n];
            // Fixed seeds make both textures identical on every run.
            var rnd = new System.Random(ring ? 7 : 3);
            for (int y = 0; y < n; y++)
                for (int x = 0; x < n; x++)
                {
                    // Distance to the stroke; speckle scatters ink just past its edge
                    var uv = new Vector2((x + 0.5f) / n, (y + 0.5f) / n);
                    // The ring stroke is at radius 0.36. The X is two diagonals running from 0.17
                    // to 0.83.
                    float d = ring ? Mathf.Abs((uv - new Vector2(0.5f, 0.5f)).magnitude - 0.36f)
                                   : Mathf.Min(SegDist(uv, new Vector2(0.17f, 0.17f), new Vector2(0.83f, 0.83f)),
                                               SegDist(uv, new Vector2(0.17f, 0.83f), new Vector2(0.83f, 0.17f)));

                    // Ink is solid out to 0.06 from the stroke and gone by 0.085, with up to 15%
                    // random dimming.
                    float ink = (1f - Mathf.SmoothStep(0f, 1f, (d - 0.06f) / 0.025f)) * (0.85f + 0.15f * (float)rnd.NextDouble());
                    float tips = Mathf.Clamp01(1f - (d - 0.075f) / 0.08f);
                    // Speckles appear only past 0.075, likeliest (40%) there and with none beyond
                    // 0.155.
                    if (d > 0.075f && rnd.NextDouble() < tips * tips * 0.4f) ink = Mathf.Max(ink, 0.45f + 0.5f * (float)rnd.NextDouble());

                    // Ink goes in alpha only; the colour comes from the decal's tint.
                    px[y * n + x] = new Color32(255, 255, 255, (byte)(Mathf.Clamp01(ink) * 255f));
                }

            var tex = new Texture2D(n, n, TextureFormat.RGBA32, true) { name = ring ? "PaintRing" : "PaintX" };
            // Clamped so stroke edges don't bleed in from the opposite side.
            tex.wrapMode = TextureWrapMode.Clamp;
            tex.SetPixels32(px);
            // Builds mipmaps and drops the CPU copy, so the pixels can't be read or changed
            // afterwards.
            tex.Apply(true, true);
            return tex;
        }

        static float SegDist(Vector2 p, Vector2 a, Vector2 b)
        {
            var ab = b - a;
            // The projection is clamped to the segment, so a point past an end is measured to that
            // endpoint.
            float t = Mathf.Clamp01(Vector2.Dot(p - a, ab) / ab.sqrMagnitude);
            return (p - (a + ab * t)).magnitude;
        }

        // Procedural spray sound: three can-shake rattles, then a hiss that fades out
        static AudioClip SprayClip
        {
            get
            {
                if (sprayClip) return sprayClip;
                const int n = 37485; // 0.85s at 44.1k
                var data = new float[n];
                var rnd = new System.Random(5);
                float smooth = 0f;
                for (int k = 0; k < n; k++)
                {
                    float t = k / 44100f;
                    float ampDec = 0f;
                    float hiss = (float)rnd.NextDouble() * 2f - 1f;
                    for (int shake = 0; shake < 3; shake++)
                    {
                        // Shakes start at 0, 65 and 130 ms. Each lasts 30 ms and has decayed by
                        // e^-4.8, under 1%, by its end.
                        float d = t - shake * 0.065f;
                        if (d >= 0f && d < 0.03f) ampDec += (Mathf.Sin(19477.875f * d) * 0.5f + hiss * 0.4f) * Mathf.Exp(-d * 160f);
                    }

                    // High-passed hiss after the shakes
                    smooth = Mathf.Lerp(smooth, hiss, 0.5f);
                    float dg = t - 0.22f;
                    // The hiss enters at 0.22 s with a 30 ms ramp and fades to zero over the last
                    // 0.12 s, ending exactly at the clip's end.
                    if (dg > 0f) ampDec += (hiss - smooth) * 0.6f * Mathf.Clamp01(dg / 0.03f) * Mathf.Clamp01((0.85f - t) / 0.12f);
                    data[k] = ampDec;
                }

                sprayClip = AudioClip.Create("spray", n, 1, 44100, false);
                sprayClip.SetData(data, 0);
                return sprayClip;
            }
        }
    }
}
