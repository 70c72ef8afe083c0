using System.Collections.Generic;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace PelmeTec
{
    /// <summary>
    /// Continuous city environment beneath everything (STORY §3.0): a harbor block away the water is
    /// already there — gulls, distant traffic in an empty city — and in the rain it's constant and loud
    /// enough to talk through. Three looping beds crossfade by day/weather (bed levels relative
    /// to EFFECTS and the master), the harbor bed swelling as the listener comes near water from CityColliders.
    /// A radio-spec clip forced loud is a finding, not an ambience — levels here say "presence, not noise".
    /// </summary>
    public class Ambience : MonoBehaviour
    {
        // Only the shipped clips (Content.cs): the §3.0.2 daytime civic bed was never made.
        const string TownClip = "amb_town";
        const string HarborClip = "amb_harbor";
        const string RainClip = "amb_rain";
        const float TownLevel = 0.20f;   // ×EFFECTS — the "leaves and far traffic" day block
        const float HarborLevel = 0.32f; // swells to this at the waterline
        const float RainLevel = 0.38f;   // the weather bed: constant, talk-through-able
        const float HarborNear = 6f;     // m — full harbor bed at the water's edge...
        const float HarborFar = 45f;     //   ...silent beyond this (§3.0.2's near-edge swell)

        // The waterline zones, not authored: approach coordinates matching CityColliders' seawall,
        // plus every WaterDrift's mesh bounds at scan time (they're the approach slab + pier heads(s)).
        static readonly Bounds Seawall = new Bounds(new Vector3(115f, -1f, 26f), new Vector3(40f, 2f, 200f));

        static Ambience instance;

        AudioSource town, harbor, rain;
        /// <summary>
        /// -1 means nothing scanned yet. Update rescans whenever the active scene's handle differs
        /// from this.
        /// </summary>
        int scannedScene = -1;
        readonly List<Bounds> water = new List<Bounds>();
        float rainAmt; // 0..1, eased toward Chaos.Raining
        float near;    // 0..1 proximity to water
        float nextNear; // slow poll: the distance check is cheap, the scan it triggers isn't

        /// <summary>Current bed levels, normalized to EFFECTS=1 (0 when silent/absent) — for autotests.</summary>
        public static Vector3 Levels => instance
            ? new Vector3(instance.Level(instance.town), instance.Level(instance.harbor), instance.Level(instance.rain))
            : Vector3.zero;

        /// <summary>Self-installing like Music/Sfx: no scene edit, survives the shift boot.</summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        static void Boot()
        {
            if (instance) return;
            var go = new GameObject("Ambience");
            DontDestroyOnLoad(go);
            instance = go.AddComponent<Ambience>();
        }

        /// <summary>
        /// Divides out the EFFECTS fader so tests see the bed's own level, e.g. volume 0.1 at
        /// Effects 0.5 reads 0.2. The 0.0001 floor avoids dividing by zero when the fader is at 0.
        /// </summary>
        float Level(AudioSource s) => !s || !s.isPlaying ? 0f : s.volume / Mathf.Max(Sfx.Effects, 0.0001f);

        AudioSource Bed(string clip)
        {
            var c = Resources.Load<AudioClip>("Audio/" + clip);
            if (!c) return null; // graceful: an ambience that isn't there just isn't there
            var s = gameObject.AddComponent<AudioSource>();
            s.clip = c; s.loop = true; s.playOnAwake = false;
            s.spatialBlend = 0f; // the city is around you, not at a point
            s.priority = 64; s.volume = 0f; // deliberately behind every conversation
            return s;
        }

        void Awake()
        {
            town = Bed(TownClip);
            harbor = Bed(HarborClip);
            rain = Bed(RainClip);
        }

        void Update()
        {
            var mgr = ShiftManager.Instance;
            var scene = SceneManager.GetActiveScene();
            // Scans only once a ShiftManager exists, so menu scenes never build a water list.
            if (mgr && scene.handle != scannedScene) Scan(scene);
            var cam = Camera.main;
            if (!mgr || !cam)
            {
                near = 0f; // menu/loading: no listener, no harbor
            }
            else if (Time.unscaledTime >= nextNear)
            {
                // Polls four times a second.
                nextNear = Time.unscaledTime + 0.25f;
                Vector3 at = cam.transform.position;
                float d2 = float.MaxValue;
                // SqrDistance is 0 inside a box, so standing over the water counts as full
                // proximity.
                foreach (var b in water) d2 = Mathf.Min(d2, b.SqrDistance(at));
                // Worked example: 25.5 m from the nearest box gives InverseLerp(6, 45, 25.5) =
                // 0.5, so near is 0.5. Under 6 m gives 1, past 45 m gives 0, and an empty list
                // gives 0.
                near = d2 < float.MaxValue ? 1f - Mathf.InverseLerp(HarborNear, HarborFar, Mathf.Sqrt(d2)) : 0f;
            }
            float dt = Time.unscaledDeltaTime; // unscaled: keeps fading while time is paused
            // 0.5 per second takes rainAmt from 0 to 1 in 2 s.
            rainAmt = Mathf.MoveTowards(rainAmt, mgr && Chaos.Raining ? 1f : 0f, dt * 0.5f); // ~2 s ease
            float fx = Sfx.Effects;
            // Full rain keeps 40% of the town bed: 0.20 × 0.4 = 0.08 before EFFECTS.
            Fade(town, mgr ? TownLevel * (1f - rainAmt * 0.6f) : 0f, fx, dt);
            Fade(harbor, mgr ? HarborLevel * near : 0f, fx, dt);
            Fade(rain, mgr ? RainLevel * rainAmt : 0f, fx, dt);
        }

        /// <summary>Beds loop forever, so a clip "ending" is implausible — but a bed that COULD end restarts,
        /// silently, rather than dying. Level 0 (or the master at 0) parks the source so stops are real.</summary>
        static void Fade(AudioSource s, float level, float fx, float dt)
        {
            if (!s) return;
            float want = level * fx;
            // The rate is in absolute volume per second, not relative to each bed's level.
            s.volume = Mathf.MoveTowards(s.volume, want, dt * 0.4f); // ~3 s crossfades
            // A source fading up from a stop resumes mid-clip. The 0.9 cap leaves at least a tenth
            // of the clip before its end.
            if (s.volume > 0.001f && !s.isPlaying) { s.time = Random.Range(0f, s.clip.length * 0.9f); s.Play(); } // organic restart at a random offset
            // Stops only when both the current and target volumes are silent, so a bed that is
            // about to rise again keeps playing.
            if (s.volume <= 0.001f && want <= 0.001f && s.isPlaying) s.Stop();
        }

        void Scan(Scene scene) // once per scene: the level geometry below the port is as baked as it ever gets
        {
            scannedScene = scene.handle;
            water.Clear();
            // The seawall always goes in first, so after a scan the list is never empty, even with
            // no WaterDrift in the scene.
            water.Add(Seawall);
            // Bounds are captured once here. A WaterDrift without a Renderer is skipped, and later
            // moves aren't followed.
            foreach (var w in FindObjectsByType<WaterDrift>(FindObjectsSortMode.None))
                if (w.TryGetComponent(out Renderer r)) water.Add(r.bounds);
            if (CS.HasArg("-cs-autotest")) Debug.Log(string.Format("[Ambience] {0} water surfaces: {1}", water.Count, string.Join(", ",
                water.ConvertAll(b => string.Format("{0:F0}±{1:F0}", b.center, b.extents)))));
        }
    }
}
