using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace PelmeTec
{
    // Sound effects. Recorded samples are used where they import; every other
    // effect is synthesised here from a handful of oscillators and noise.
    public class Sfx : MonoBehaviour
    {
        static Sfx instance;
        public static Sfx Instance
        {
            get
            {
                // Unity's destroyed-object check means the Sfx is rebuilt if its object was
                // destroyed. Build runs once per created instance and also subscribes to scene
                // changes.
                if (!instance)
                {
                    var go = new GameObject("Sfx");
                    DontDestroyOnLoad(go);
                    instance = go.AddComponent<Sfx>();
                    instance.Build();
                }
                return instance;
            }
        }

        const int Rate = 44100;
        readonly Dictionary<SfxId, AudioClip> clips = new Dictionary<SfxId, AudioClip>();
        readonly List<AudioSource> pool = new List<AudioSource>();

        // True while a dispatcher line is playing.
        public static bool VoiceSpeaking => instance && instance.voice && instance.voice.isPlaying;


        // The effects volume from the settings, cached: it is re-read at most
        // every half second, or on the next use after EffectsChanged().
        static float effects, effectsRead = float.MaxValue;
        internal static float Effects
        {
            get
            {
                float now = Time.unscaledTime;
                // EffectsChanged sets effectsRead to float.MaxValue, which makes now < effectsRead
                // true, so the next read always refreshes. The very first read works the same way.
                // Otherwise a value read at 3.0 s is reused until just after 3.5 s.
                if (now - effectsRead > .5f || now < effectsRead)
                { effectsRead = now; effects = GameSettings.Effects; }
                return effects;
            }
        }
        internal static void EffectsChanged() => effectsRead = float.MaxValue;

        // --- the recordings ---------------------------------------------------
        // Samples under Resources/Audio that take the place of the synthesised
        // versions below whenever they load.
        static readonly Dictionary<SfxId, string> recorded = new Dictionary<SfxId, string>
        {
            [SfxId.RadioChirp]     = "sfx_radio_chirp",
            [SfxId.Chainsaw]       = "sfx_chainsaw_loop",
            [SfxId.Water]          = "sfx_water_loop",
            [SfxId.Engine]         = "sfx_engine_idle",
            [SfxId.EngineRev]      = "sfx_engine_rev",
            [SfxId.Horn]           = "sfx_horn",
            [SfxId.Pop]            = "sfx_pop",
            [SfxId.Thunk]          = "sfx_thunk",
            [SfxId.Wrench]         = "sfx_wrench",
            [SfxId.Complete]       = "sfx_complete",
            [SfxId.ShiftSting]     = "sfx_shift_sting",
            [SfxId.Whoosh]         = "sfx_whoosh",
            [SfxId.Splash]         = "sfx_splash",
            [SfxId.Sweep]          = "sfx_sweep",
            [SfxId.ImpactLight]    = "sfx_impact_light",
            [SfxId.ImpactMetal]    = "sfx_impact_metal",
            [SfxId.PoleCrash]      = "sfx_pole_crash",
            [SfxId.Bonk]           = "sfx_bonk",
            [SfxId.Shovel]         = "sfx_shovel",
            [SfxId.WasherMotor]    = "sfx_washer_motor",
            [SfxId.StepHard]       = "sfx_step_hard",
            [SfxId.StepGrass]      = "sfx_step_grass",
            [SfxId.StepMetal]      = "sfx_step_metal",
            [SfxId.StepWater]      = "sfx_step_water",
            [SfxId.Cheer]          = "sfx_cheer",
            [SfxId.Stamp]          = "sfx_stamp",
            [SfxId.Cash]           = "sfx_cash",
        };

        void OnSceneChanged(Scene from, Scene to)
        {
            // A line still waiting out its delay must not be spoken in the
            // scene that followed; the generation goes.
            voiceEpoch++;
            // Entering the menu stops a line already speaking; in any other scene it plays on.
            if (to.name == CS.MenuScene && voice) voice.Stop();
        }

        /// <summary>
        /// The event is static, so without this it would keep calling into a destroyed Sfx.
        /// </summary>
        void OnDestroy() => SceneManager.activeSceneChanged -= OnSceneChanged;

        void Synth(SfxId id, string name, float seconds, Func<float, float> fn, bool loop = false)
        {
            // This only fills an id that has no clip yet, so a recording loaded in Build wins over
            // the synthesis. Every Synth call must therefore come after the recording pass.
            if (!clips.ContainsKey(id)) clips[id] = Make(name, seconds, fn, loop);
        }

        void Build()
        {
            SceneManager.activeSceneChanged += OnSceneChanged;
            // This applies the saved master volume at start-up; the setter applies later changes
            // straight away.
            AudioListener.volume = MasterVolume;

            // Recorded samples first; the synthesised ones below only fill
            // the gaps they leave.
            foreach (var r in recorded)
            {
                var c = Resources.Load<AudioClip>("Audio/" + r.Value);
                if (c) clips[r.Key] = c;
            }

            Synth(SfxId.Click, "click", 0.05f, t => Sine(1300, t) * Env(t, .002f, .045f) * .5f);
            Synth(SfxId.RadioChirp, "chirp", 0.42f, t =>
            {
                float v = 0;
                if (t < 0.09f) v = Square(1450, t) * .25f;
                else if (t > 0.12f && t < 0.21f) v = Square(1950, t) * .25f;
                v += Noise() * .12f * Env(t - .22f, .005f, .18f) * (t > .22f ? 1 : 0);
                return v;
            });
            Synth(SfxId.Accepted, "accepted", 0.4f, t => Arp(t, new float[] { 523, 659, 784 }, .11f) * .4f);
            // The held 1046 Hz tone enters at .48 s, which is 4 × .12, the moment the last
            // arpeggio note starts.
            Synth(SfxId.Complete, "complete", 1.1f, t => Arp(t, new float[] { 523, 659, 784, 1046 }, .12f) * .4f + Sine(1046, t) * Env(t - .48f, .01f, .6f) * .25f * (t > .48f ? 1 : 0));
            Synth(SfxId.Pickup, "pickup", 0.12f, t => Sine(Mathf.Lerp(220, 520, t / 0.12f), t) * Env(t, .005f, .11f) * .6f);
            Synth(SfxId.Drop, "drop", 0.14f, t => Sine(Mathf.Lerp(420, 160, t / 0.14f), t) * Env(t, .005f, .13f) * .55f);
            Synth(SfxId.Thunk, "thunk", 0.22f, t => (Sine(85, t) * .8f + Noise() * .5f * Env(t, .001f, .04f)) * Env(t, .002f, .2f));
            Synth(SfxId.Pop, "pop", 0.2f, t => Sine(Mathf.Lerp(380, 980, t / 0.2f), t) * Env(t, .004f, .18f) * .6f + Noise() * Env(t, .001f, .02f) * .3f);

            // The loops keep a running phase, so their fundamental can wobble
            // without a jump in the wave; Make crossfades their ends.
            float saw = 0f;
            Synth(SfxId.Chainsaw, "chainsaw", 1f, t =>
            {
                float f = 105 + Mathf.Sin(t * Mathf.PI * 2f * 9f) * 12f;
                // The phase wraps once per cycle of f: at 105 Hz it advances about 0.0024 per
                // sample. This relies on Make calling fn once per sample, in increasing order.
                saw += f / Rate; saw -= Mathf.Floor(saw);
                return (saw * 2 - 1) * 0.35f + Noise() * 0.18f + Square(f * 2, t) * .08f;
            }, true);
            float lp = 0f;
            // lp is a one-pole low-pass on noise: each sample moves 25% of the way toward a new
            // noise value. The same lp carries over between the clips that use it, so each starts
            // where the last one left off.
            Synth(SfxId.Water, "water", 1f, t => { lp = Mathf.Lerp(lp, Noise(), 0.25f); return lp * .9f + Noise() * .08f; }, true);
            Synth(SfxId.Wrench, "wrench", 0.35f, t => (Sine(820, t) + Sine(1370, t) * .7f + Sine(2150, t) * .4f) * Env(t, .001f, .3f) * .3f);

            // A truck idling: a slowly wobbling sawtooth fundamental.
            float eng = 0f;
            Synth(SfxId.Engine, "engine", 1f, t =>
            {
                float f = 48 + Mathf.Sin(t * Mathf.PI * 2f * 6f) * 2f;
                eng += f / Rate; eng -= Mathf.Floor(eng);
                return (eng * 2 - 1) * 0.35f + Sine(f * 2, t) * .2f + Noise() * .04f;
            }, true);
            Synth(SfxId.Horn, "horn", 0.55f, t => (Square(349, t) + Square(440, t)) * 0.16f * Env(t, .01f, .52f, .15f));
            Synth(SfxId.ShiftSting, "sting", 1.8f, t => Arp(t, new float[] { 392, 523, 659, 784, 659, 784, 1046 }, 0.13f) * .35f + Square(261, t) * .08f * Env(t, .01f, 1.7f));
            Synth(SfxId.Whoosh, "whoosh", 0.25f, t => { lp = Mathf.Lerp(lp, Noise(), .1f + t); return lp * Env(t, .06f, .18f) * 1.2f; });
            // This gives a click every 75 ms lasting 12 ms: four clicks, at 0, 75, 150 and 225 ms.
            Synth(SfxId.Ratchet, "ratchet", 0.3f, t => (t % 0.075f) < 0.012f ? Noise() * .5f + Sine(2400, t) * .3f : 0);
            Synth(SfxId.Splash, "splash", 0.5f, t => { lp = Mathf.Lerp(lp, Noise(), .35f); return lp * Env(t, .01f, .45f); });
            Synth(SfxId.Sweep, "sweep", 0.5f, t => { lp = Mathf.Lerp(lp, Noise(), .3f); return lp * Env(t, .05f, .4f) * .8f; });
            Synth(SfxId.ImpactLight, "tock", 0.12f, t => (Sine(620, t) * .5f + Sine(1180, t) * .25f + Noise() * .3f * Env(t, .001f, .01f)) * Env(t, .001f, .1f) * .6f);
            Synth(SfxId.ImpactMetal, "clang", 0.6f, t => (Sine(410, t) + Sine(1030, t) * .6f + Sine(1720, t) * .4f + Noise() * .4f * Env(t, .001f, .02f)) * Env(t, .001f, .55f) * .3f);
            Synth(SfxId.PoleCrash, "crash", 1.2f, t => (Sine(180, t) * .5f + Sine(530, t) * .4f + Sine(1270, t) * .25f) * Env(t, .001f, 1.1f) * .4f + Noise() * Env(t, .001f, .35f) * .35f);
            Synth(SfxId.Bonk, "bonk", 0.3f, t => Sine(Mathf.Lerp(320, 140, t / 0.3f), t) * Env(t, .002f, .28f) * .6f + Noise() * Env(t, .001f, .03f) * .3f);
            float eng2 = 0f;
            Synth(SfxId.EngineRev, "engineRev", 1f, t =>
            {
                float f = 70 + Mathf.Sin(t * Mathf.PI * 2f * 11f) * 3f;
                eng2 += f / Rate; eng2 -= Mathf.Floor(eng2);
                return (eng2 * 2 - 1) * 0.3f + Square(f * 2, t) * .08f + Noise() * .1f;
            }, true);
            Synth(SfxId.Shovel, "shovel", 0.3f, t => { lp = Mathf.Lerp(lp, Noise(), .6f); return lp * Env(t, .01f, .25f) * .9f; });
            float pump = 0f;
            Synth(SfxId.WasherMotor, "washerMotor", 1f, t =>
            {
                float f = 62 + Mathf.Sin(t * Mathf.PI * 2f * 8f) * 3f;
                pump += f / Rate; pump -= Mathf.Floor(pump);
                return (pump * 2 - 1) * 0.3f + Sine(1180, t) * .05f + Noise() * .06f;
            }, true);
            Synth(SfxId.Countdown, "count", 0.15f, t => Square(880, t) * Env(t, .003f, .13f) * .25f);
            Synth(SfxId.StepHard, "stepHard", 0.08f, t => (Noise() * .6f + Sine(160, t) * .4f) * Env(t, .001f, .07f) * .5f);
            Synth(SfxId.StepGrass, "stepGrass", 0.14f, t => { lp = Mathf.Lerp(lp, Noise(), .5f); return lp * Env(t, .004f, .13f) * .5f; });
            Synth(SfxId.StepMetal, "stepMetal", 0.18f, t => (Sine(310, t) * .5f + Sine(745, t) * .3f + Noise() * .3f * Env(t, .001f, .01f)) * Env(t, .001f, .17f) * .45f);
            Synth(SfxId.StepWater, "stepWater", 0.2f, t => { lp = Mathf.Lerp(lp, Noise(), .35f); return lp * Env(t, .004f, .19f) * .6f; });
            Synth(SfxId.Cheer, "cheer", 0.6f, t => Arp(t, new float[] { 659, 784, 1046 }, .12f) * .3f);
            Synth(SfxId.Stamp, "stamp", 0.15f, t => (Sine(110, t) * .7f + Noise() * .6f * Env(t, .001f, .02f)) * Env(t, .001f, .14f));
            Synth(SfxId.Cash, "cash", 0.6f, t => (Sine(2093, t) + Sine(2637, t) * .6f) * Env(t, .002f, .55f) * .25f);
            float crackle = 0f;
            Synth(SfxId.Zap, "zap", 0.6f, t =>
            {
                // crackle shrinks by 0.995 per sample, halving in about 138 samples (about 3 ms).
                // About 4% of samples bring in a new random level.
                if (UnityEngine.Random.value < 0.04f) crackle = UnityEngine.Random.value;
                crackle *= 0.995f;
                return (Square(120, t) * .18f + Square(240, t) * .08f + Noise() * crackle * .7f) * Env(t, .002f, .55f);
            });
        }

        // --- the synth kit -----------------------------------------------------
        static AudioClip Make(string name, float seconds, Func<float, float> fn, bool loop = false)
        {
            // 0.05 s gives 2205 samples; CeilToInt rounds a fractional count up. The clip is mono,
            // 44100 Hz, and not streamed.
            int n = Mathf.CeilToInt(seconds * Rate);
            var data = new float[n];
            for (int i = 0; i < n; i++) data[i] = Mathf.Clamp(fn(i / (float)Rate), -1, 1);
            if (loop)
            {
                // Crossfade the ends so the loop does not click.
                int fade = (int)(Rate * 0.05f);
                // A looped clip must hold at least fade samples (0.05 s, 2205 at 44100 Hz),
                // because the blend reads from n - fade. The first 2205 samples move from the
                // tail's values (w = 0) to their own (w = 1).
                for (int i = 0; i < fade; i++)
                {
                    float w = i / (float)fade;
                    data[i] = data[i] * w + data[n - fade + i] * (1 - w);
                }
            }
            var clip = AudioClip.Create(name, n, 1, Rate, false);
            clip.SetData(data, 0);
            return clip;
        }

        static float Sine(float f, float t) => Mathf.Sin(2 * Mathf.PI * f * t);
        /// <summary>
        /// Mathf.Sign returns 1 for zero, so Square is always +1 or -1, never 0.
        /// </summary>
        static float Square(float f, float t) => Mathf.Sign(Mathf.Sin(2 * Mathf.PI * f * t));
        static float Noise() => UnityEngine.Random.value * 2 - 1;

        // Linear attack, optional hold at full level, then linear decay.
        static float Env(float t, float attack, float decay, float hold = 0f)
        {
            // For Env(t, .002f, .045f): 0.5 at 1 ms, 1 at 2 ms, 0.5 at 24.5 ms and 0 from 47 ms. A
            // negative t gives 0, which lets delayed layers start later by passing t - offset. The
            // 0.0001 floor keeps a zero decay from dividing by zero.
            if (t < 0) return 0;
            if (t < attack) return t / attack;
            t -= attack;
            if (t < hold) return 1;
            t -= hold;
            return Mathf.Clamp01(1 - t / Mathf.Max(0.0001f, decay));
        }

        // The notes in turn, one per step; the last one rings out longer.
        static float Arp(float t, float[] notes, float step)
        {
            // notes must not be empty. With {523, 659, 784}, step .11 and t = .25: i = 2 and local
            // = .03. Past the last step, i stays on the last note. Earlier notes decay over 1.4
            // steps, so each is still near 0.3 when the next takes over.
            int i = Mathf.Min(notes.Length - 1, (int)(t / step));
            float local = t - i * step;
            return (Sine(notes[i], t) * .7f + Square(notes[i], t) * .12f) * Env(local, .004f, i == notes.Length - 1 ? .5f : step * 1.4f);
        }

        /// <summary>
        /// The spatial setup every sound shares: fully 3D, rolled off along
        /// <see cref="Rolloff"/> out to <paramref name="range"/>, with doppler
        /// off.
        /// </summary>
        static void Spatialize(AudioSource src, float range)
        {
            src.spatialBlend = 1;
            src.rolloffMode = AudioRolloffMode.Custom;
            src.maxDistance = range;
            src.SetCustomCurve(AudioSourceCurveType.CustomRolloff, Rolloff);
            src.dopplerLevel = 0;
        }

        public static float MasterVolume
        {
            get => PlayerPrefs.GetFloat("cs_volume", .8f);
            set { PlayerPrefs.SetFloat("cs_volume", value); AudioListener.volume = value; }
        }

        /// <summary>
        /// UI and game sounds. Play is flat, wherever the listener is; PlayAt
        /// places the sound and skips it when the listener is beyond its range
        /// (the sound's default range when none is given).
        /// </summary>
        public static void Play(SfxId id, float volume = 1, float pitch = 1) =>
            Instance.PlayAt(id, null, volume, pitch, 0);

        public static void PlayAt(SfxId id, Vector3 pos, float volume = 1, float pitch = 1, float range = 0) =>
            Instance.PlayAt(id, pos, volume, pitch, range);

        public static void PlayClipAt(AudioClip clip, Vector3 pos, float volume = 1, float pitch = 1, float range = 40) =>
            Instance.Emit(clip, pos, volume, pitch, range);

        /// <summary>The clip behind a cue.</summary>
        public static AudioClip Clip(SfxId id) => Instance.clips[id];

        /// <summary>
        /// A surface striking a surface, with the voice that surface has.
        /// <paramref name="intensity"/> is 0 (barely there) to 1 (hard) and
        /// scales the volume.
        /// </summary>
        public static void Impact(ImpactSound kind, Vector3 pos, float intensity)
        {
            intensity = Mathf.Clamp01(intensity);
            // Volume runs from base to base + span. Metal at intensity .5 gives .15 + .25 = .4.
            // Pitch is randomised on each hit.
            switch (kind)
            {
                case ImpactSound.Soft:
                    PlayAt(SfxId.Thunk, pos, .08f + intensity * .27f, UnityEngine.Random.Range(1.25f, 1.45f), 22);
                    break;
                case ImpactSound.Plastic:
                    PlayAt(SfxId.ImpactLight, pos, .1f + intensity * .35f, UnityEngine.Random.Range(.9f, 1.15f), 26);
                    break;
                case ImpactSound.Wood:
                    PlayAt(SfxId.Thunk, pos, .2f + intensity * .55f, UnityEngine.Random.Range(.85f, 1.05f), 38);
                    break;
                case ImpactSound.Metal:
                    PlayAt(SfxId.ImpactMetal, pos, .15f + intensity * .5f, UnityEngine.Random.Range(.9f, 1.1f), 40);
                    break;
                // Any other kind gets the heaviest thunk: pitched lowest, loudest, and heard out
                // to 50.
                default:
                    PlayAt(SfxId.Thunk, pos, .35f + intensity * .65f, UnityEngine.Random.Range(.6f, .75f), 50);
                    break;
            }
        }

        static AnimationCurve rolloff;

        /// <summary>
        /// Inverse-distance rolloff over the source's range, taken as 14 m:
        /// full volume to 1 m, then 1/distance, faded out to zero over the
        /// last quarter of the range.
        /// </summary>
        public static AnimationCurve Rolloff
        {
            get
            {
                // The curve is built once and shared by every source.
                if (rolloff != null) return rolloff;
                var keys = new List<Keyframe> { new Keyframe(0, 1) };
                foreach (var m in new float[] { 1, 1.5f, 2, 3, 4, 6, 8, 10, 12, 14 })
                {
                    var t = (1f / 14f) * m;
                    // Inverse-distance, relative to the 1 m point, eased to
                    // zero at the end of the range so the sound is gone
                    // rather than cut.
                    var fade = Mathf.Clamp01((1f - t) / .25f);
                    // Here m is the distance in fourteenths of the range, so t = m/14 and (1/14)/t
                    // = 1/m. For m = 12: t ≈ .857, 1/m ≈ .083, fade ≈ .57, so the value is ≈ .048.
                    // For m = 14 the value is 0. The fade stays at 1 up to t = .75. With a range
                    // of 40, full volume holds to about 2.9 m.
                    keys.Add(new Keyframe(t, Mathf.Min(1f, (1f / 14f) / t) * fade));
                }
                for (int i = 0; i < keys.Count; i++)
                {
                    var k = keys[i];
                    // Each tangent is the slope of the adjacent segment, so the curve runs
                    // straight between keys. The end tangents are 0.
                    k.inTangent = i > 0 ? (k.value - keys[i - 1].value) / (k.time - keys[i - 1].time) : 0;
                    k.outTangent = i < keys.Count - 1 ? (keys[i + 1].value - k.value) / (keys[i + 1].time - k.time) : 0;
                    keys[i] = k;
                }
                return rolloff = new AnimationCurve(keys.ToArray());
            }
        }

        static float DefaultRange(SfxId id)
        {
            // How far a sound is worth hearing from. The horn and the
            // countdown are the wide ones: they are cues.
            switch (id)
            {
                case SfxId.Horn: return 90;
                case SfxId.Countdown: return 80;
                case SfxId.Complete:
                case SfxId.Pop:
                case SfxId.PoleCrash: return 55;
                case SfxId.Chainsaw:
                case SfxId.Water: return 50;
                // Hand tools and small interface sounds.
                case SfxId.Click:
                case SfxId.Pickup:
                case SfxId.Drop:
                case SfxId.Whoosh:
                case SfxId.Ratchet:
                case SfxId.Sweep:
                case SfxId.Shovel: return 25;
                case SfxId.StepHard:
                case SfxId.StepGrass:
                case SfxId.StepMetal:
                case SfxId.StepWater: return 18;
                default: return 40;
            }
        }

        /// <summary>
        /// A looping effect bound to a transform - an engine, a cleaning
        /// head. One source per effect, not drawn from the pool.
        /// </summary>
        public static AudioSource CreateLoop(Transform parent, SfxId id, float volume, float maxDistance = 40)
        {
            var src = parent.gameObject.AddComponent<AudioSource>();
            // Clip throws KeyNotFoundException for an id that has neither a recording nor a
            // synthesis.
            src.clip = Clip(id);
            src.loop = true;
            src.volume = volume;
            Spatialize(src, maxDistance);
            // The source is not started here; the caller plays it.
            src.playOnAwake = false;
            // Registered so the settings volume follows it; gone with the
            // parent, so nothing outlives the thing it was sounding.
            parent.gameObject.AddComponent<FxVolume>().Src = src;
            return src;
        }

        void PlayAt(SfxId id, Vector3? pos, float volume, float pitch, float range)
        {
            if (!clips.TryGetValue(id, out var clip) || !clip) return;
            // A range of 0 or less picks the sound's default range. An id without a usable clip
            // plays nothing.
            Emit(clip, pos, volume, pitch, range > 0 ? range : DefaultRange(id));
        }

        AudioListener listener;

        void Emit(AudioClip clip, Vector3? pos, float volume, float pitch, float range)
        {
            if (!clip) return;
            // The listener is cached. Unity's check on a destroyed one sends this back to a fresh
            // search, as happens after the scene holding it unloads.
            var listener = this.listener ? this.listener : this.listener = FindAnyObjectByType<AudioListener>();
            // Only positioned sounds are culled, and only when a listener was found. A range of 25
            // compares the squared distance against 625. Flat sounds always play.
            if (pos.HasValue && listener && (listener.transform.position - pos.Value).sqrMagnitude > range * range) return;
            AudioSource src = null;
            // An idle source is reused first. The pool grows to 24 before any playing source is
            // cut.
            foreach (var s in pool) if (!s.isPlaying) { src = s; break; }
            if (src == null && pool.Count >= 24)
            {
                // The pool is full: cut the source furthest through its clip
                // rather than dropping the new sound.
                float furthest = -1;
                foreach (var s in pool)
                {
                    // A source with no clip counts as finished (progress 1), so it is among the
                    // first taken.
                    float progress = s.clip ? s.time / s.clip.length : 1;
                    if (progress > furthest) { furthest = progress; src = s; }
                }
            }
            if (src == null)
            {
                // New sources are parented under this object, which is kept across scene loads, so
                // they survive scene changes too. The 40 given to Spatialize is overwritten by
                // range on every play.
                var go = new GameObject("sfx"); go.transform.SetParent(transform);
                src = go.AddComponent<AudioSource>(); src.playOnAwake = false;
                Spatialize(src, 40);
                pool.Add(src);
            }
            src.transform.position = pos ?? Vector3.zero;
            // A flat play sets the blend to 0, so the zero position has no effect. The blend is
            // set on every play because a pooled source may last have played either way.
            src.spatialBlend = pos.HasValue ? 1 : 0;
            src.maxDistance = range;
            src.clip = clip;
            // Effects is applied once, at play. A settings change does not reach one-shots already
            // playing; only loops follow it, through FxVolume.
            src.volume = volume * Effects;
            src.pitch = pitch;
            src.Play();
        }

        // The dispatcher's lines: prerecorded voices, played flat through a
        // radio-like filter. One at a time - a new line cuts the old one.
        AudioSource voice;
        int voiceEpoch;

        public static void Voice(string name, float delay = 0f) => Instance.StartCoroutine(Instance.VoiceRoutine(name, delay));

        /// <summary>Minor lines: they do not interrupt a line already playing.</summary>
        static bool Minor(string name) => name.StartsWith("vo_ko_", StringComparison.Ordinal);

        IEnumerator VoiceRoutine(string name, float delay)
        {
            // The scene can have changed while this waited out its delay.
            int epoch = voiceEpoch;
            if (delay > 0) yield return new WaitForSecondsRealtime(delay);
            if (epoch != voiceEpoch) yield break;
            // A minor line is dropped, not queued, while any line plays. A full line stops
            // whatever is playing.
            if (Minor(name) && voice && voice.isPlaying) yield break;
            var clip = Resources.Load<AudioClip>("Audio/" + name);
            // An unknown name plays nothing and leaves the current line alone.
            if (!clip) yield break;
            if (!voice)
            {
                // A two-way radio: a band limit and a light distortion.
                var go = new GameObject("DispatchVoice");
                go.transform.SetParent(transform);
                voice = go.AddComponent<AudioSource>();
                voice.spatialBlend = 0;
                voice.playOnAwake = false;
                go.AddComponent<AudioHighPassFilter>().cutoffFrequency = 420;
                go.AddComponent<AudioLowPassFilter>().cutoffFrequency = 4200;
                go.AddComponent<AudioDistortionFilter>().distortionLevel = .18f;
            }
            voice.Stop();
            voice.clip = clip;
            // The dispatch setting is read once per line. The effects volume does not apply to
            // voices.
            voice.volume = GameSettings.Dispatch;
            voice.Play();
        }
    }

    public class FxVolume : MonoBehaviour
    {
        public AudioSource Src;
        float baseVol = -1f, applied = -1f;

        void LateUpdate()
        {
            if (!Src) return;
            // A change by anyone else is taken as the new base (settings read
            // once, at start); only the value this component last wrote is the
            // effects multiplier's own.
            if (!Mathf.Approximately(Src.volume, applied)) baseVol = Src.volume;
            // With a base of 0.6 and effects at 0.5, this writes 0.3. Next frame 0.3 matches
            // applied, so the base stays 0.6. A caller who sets 0.8 makes that the new base, but a
            // caller who writes exactly the last applied value is read as no change. On the first
            // frame applied is -1, so the starting volume becomes the base.
            applied = baseVol * Sfx.Effects;
            Src.volume = applied;
        }
    }
}
