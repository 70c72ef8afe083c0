using System.Collections.Generic;
using UnityEngine;

namespace PelmeTec
{
    /// <summary>
    /// Cue-driven music (STORY §3.0.3): one piece per context, crossfaded, driven by game state — main
    /// menu / the yard between ships / the 5:40 am latch-up lobby vs under way / a 7 s end sting, then a
    /// softened (not silenced) bed through debrief. Streamed from Resources (Content.cs), Music fader,
    /// natural loop, ducked softly while someone is SPEAKING (a consonance, not a dropout — Company.cs).
    /// Quiet by design: it tints the workday, it never competes with it. Fade-out, sting and soft-bed
    /// timings are §3.3 value rows, not measured.
    /// </summary>
    public class Music : MonoBehaviour
    {
        /// <summary>
        /// These names are also the Resources paths under Audio/ and the Level keys. ShiftEnd has
        /// no trim because PlaySting sets its own volume.
        /// </summary>
        public const string Menu = "mus_menu", Yard = "mus_yard", Shift = "mus_shift", ShiftEnd = "sting_shift_end";
        // Only clips that SHIPPED (Content.cs): the §3.0.1 day-phase/story cues were never made.
        static readonly Dictionary<string, float> Level = new Dictionary<string, float> { // per-clip trims so the set sits together
            { Menu, 0.6f }, { Yard, 0.45f }, { Shift, 0.28f } };
        /// <summary>
        /// Gain moves 1/1.6 per second, so a full crossfade takes 1.6 s. The next voice starts when
        /// 3 s of the clip remain.
        /// </summary>
        const float FadeTime = 1.6f, LoopOverlap = 3f, DuckTo = 0.45f; // LoopOverlap for ~40 s clips; DuckTo while someone speaks

        static Music instance;
        public static string Playing => instance ? instance.playing : null;
        public static bool StingPlayed { get; private set; } // one-shot: the shift's conclusion earns it once

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        static void Boot()
        {
            if (instance) return;
            var go = new GameObject("Music");
            DontDestroyOnLoad(go);
            instance = go.AddComponent<Music>();
        }

        readonly AudioSource[] src = new AudioSource[2]; // two-deck crossfade
        readonly float[] gain = new float[2], target = new float[2];
        readonly Dictionary<string, AudioClip> clips = new();
        AudioSource sting;
        int cur;
        string playing;
        float duck = 1f, holdUntil; // holdUntil: the sting's window, during which the bed yields (§3.0.3)
        float softUntil; // set by the sting: soft bed through the end screen; cleared back in the lobby
        ShiftState lastState;

        void Awake()
        {
            for (int i = 0; i < 2; i++)
            {
                src[i] = gameObject.AddComponent<AudioSource>();
                // Looping is done by the overlap in Update, not by the source itself.
                src[i].playOnAwake = false; src[i].loop = false; src[i].spatialBlend = 0f;
                src[i].priority = 0; // above everything (lower number = higher importance)
            }
            sting = gameObject.AddComponent<AudioSource>(); // the outro rides its own deck
            sting.playOnAwake = false; sting.spatialBlend = 0f; sting.priority = 0;
        }

        AudioClip Clip(string name)
        {
            if (name is null) return null;
            // Null results are cached too, so a missing clip is looked up only once.
            if (!clips.TryGetValue(name, out var c)) clips[name] = c = Resources.Load<AudioClip>("Audio/" + name);
            return c; // missing clips are normal (silence until the build phase)
        }

        // Only clips that SHIPPED fire the flag — mirroring Announcer.Play's contract: a failed or missing
        // load must not read as a completed tell. Returns whether the sting actually played.
        public static bool PlaySting()
        {
            if (!instance) return false;
            var clip = instance.Clip(ShiftEnd);
            // On a missing clip, nothing is touched: holdUntil, softUntil and StingPlayed stay as
            // they were.
            if (!clip) return false;
            instance.sting.Stop();
            instance.sting.clip = clip;
            instance.sting.volume = GameSettings.Music * 0.9f;
            instance.sting.Play();
            instance.holdUntil = Time.unscaledTime + clip.length; // a world cue: stays audible under the pause menu too
            // The soft bed lasts until Want sees the state change to Lobby, which resets this to
            // 0.
            instance.softUntil = float.MaxValue;                 // the bed stays soft after the punchline
            StingPlayed = true; // one-shot (respawn-safe): the cue narration for the scene that EARNED it
            return true;
        }

        string Want()
        {
            var m = ShiftManager.Instance;
            // Without a manager and without the main menu, returns playing, so Update makes no
            // change.
            if (!m || !m.IsSpawned) return MainMenuUI.Instance ? Menu : playing; // shift scene: keep current until NetworkManager is up
            var s = m.State.Value;
            if (s != lastState) { if (s == ShiftState.Lobby) softUntil = 0f; lastState = s; }
            // Null makes CrossTo fade both decks out. Once the window passes, Yard or Shift
            // crossfades back in.
            if (Time.unscaledTime < holdUntil) return null; // sting owns the mix; bed crossfades in after
            return s is ShiftState.Lobby or ShiftState.ShiftComplete ? Yard : Shift;
        }

        void Update()
        {
            string want = Want();
            if (want != playing) CrossTo(want);

            // Seamless loop: ~40 s clips would be noticeable, so a second voice overlaps the wrap.
            var a = src[cur];
            // StartClip flips cur, so the next frame checks the fresh deck at time 0. The old deck
            // fades over 1.6 s inside its last 3 s.
            if (playing is not null && a.clip && a.isPlaying && a.time > a.clip.length - LoopOverlap)
                StartClip(a.clip);
            else if (playing is not null && a.clip && !a.isPlaying) StartClip(a.clip);

            // The soft bed (§3.0.3): after the sting, through the ShiftComplete end screen, the bed speaks at a
            // fraction of itself.
            duck = Mathf.MoveTowards(duck, Sfx.VoiceSpeaking ? DuckTo : 1f, Time.unscaledDeltaTime * 2.5f);
            // Worked example: Shift trim 0.28 × Music 1 × duck 0.45 × soft 1 = 0.126 while someone
            // speaks.
            float soft = lastState == ShiftState.ShiftComplete && Time.unscaledTime < softUntil ? 0.6f : 1f;
            // Unlisted clips fall back to a 0.5 trim.
            float levelGain = playing is not null && Level.TryGetValue(playing, out var l) ? l : 0.5f;
            float vol = levelGain * GameSettings.Music * duck * soft;
            for (int i = 0; i < 2; i++)
            {
                gain[i] = Mathf.MoveTowards(gain[i], target[i], Time.unscaledDeltaTime / FadeTime);
                src[i].volume = gain[i] * vol; // linear fade per deck
                // A deck stops only when it has fully faded out and isn't targeted.
                if (gain[i] <= 0 && target[i] <= 0 && src[i].isPlaying) src[i].Stop();
            }
            // The sting follows the Music setting live but is never ducked or softened.
            if (sting.isPlaying) sting.volume = GameSettings.Music * 0.9f;
        }

        void CrossTo(string name)
        {
            playing = name;
            var c = Clip(name);
            if (!c) { playing = null; target[0] = target[1] = 0f; return; } // fade out
            StartClip(c);
        }

        void StartClip(AudioClip c)
        {
            // The incoming deck keeps whatever gain it still had, so a quick swap back doesn't dip
            // to silence.
            target[cur] = 0f; cur = 1 - cur;
            src[cur].clip = c; src[cur].time = 0f; src[cur].Play();
            target[cur] = 1f;
        }
    }
}
