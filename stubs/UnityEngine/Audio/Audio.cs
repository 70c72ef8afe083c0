// Stand-in for Unity's audio (AudioSource, AudioClip, AudioListener, filters, AudioSettings, Microphone), written here from the game's callers; not the maker's code.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>How a source's volume falls off with distance (held only).</summary>
    public enum AudioRolloffMode { Logarithmic = 0, Custom = 2 }

    /// <summary>Which of a source's curves SetCustomCurve sets.</summary>
    public enum AudioSourceCurveType { CustomRolloff = 0 }

    /// <summary>The output's speaker layout.</summary>
    public enum AudioSpeakerMode { Mono = 1, Stereo = 2 }

    /// <summary>Sample data: its length follows from samples and frequency.</summary>
    public class AudioClip : Object
    {
        [NonSerialized] private float[] data = new float[0];
        private int samples, channels = 1, frequency = 44100;

        public float length => frequency > 0 ? samples / (float)frequency : 0f;

        // Resources.Load makes its blank placeholder (no samples) through a public parameterless constructor.
        public AudioClip() { }

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
            => new AudioClip { name = name, samples = lengthSamples, channels = channels, frequency = frequency, data = new float[lengthSamples * channels] };

        public bool SetData(float[] data, int offsetSamples)
        {
            Array.Copy(data, 0, this.data, offsetSamples * channels, Math.Min(data.Length, this.data.Length - offsetSamples * channels));
            return true;
        }
    }

    /// <summary>Plays a clip on simulated time: its time advances each frame (by pitch) and it stops at the clip's end unless it loops. Nothing is heard.</summary>
    public class AudioSource : Behaviour
    {
        public AudioClip clip;
        public bool loop, mute;
        public bool playOnAwake = true;
        public float volume = 1f, pitch = 1f, spatialBlend, maxDistance = 500f, dopplerLevel = 1f;
        public int priority = 128;
        public AudioRolloffMode rolloffMode;
        [NonSerialized] private AnimationCurve rolloff;
        [NonSerialized] private bool playing;
        [NonSerialized] private float position;

        static readonly List<AudioSource> all = new List<AudioSource>();
        static bool hooked;

        public bool isPlaying => playing;

        public float time
        {
            get => position;
            set => position = Mathf.Clamp(value, 0f, clip ? clip.length : 0f);
        }

        /// <summary>Plays from time (0 after a Stop or the clip's end).</summary>
        public void Play() => playing = clip;

        public void Stop()
        {
            playing = false;
            position = 0f;
        }

        public void SetCustomCurve(AudioSourceCurveType type, AnimationCurve curve)
        {
            if (type == AudioSourceCurveType.CustomRolloff) rolloff = curve;
        }

        internal override void OnEngineAdded()
        {
            if (!hooked)
            {
                hooked = true;
                EngineLoop.FrameStarted += Tick;
                EngineLoop.Resetting += all.Clear;
            }
            all.Add(this);
            if (playOnAwake && clip && gameObject.activeInHierarchy) Play();
        }

        internal override void OnEngineDestroyed() => all.Remove(this);

        // Audio runs on real time, not the game's time scale.
        static void Tick()
        {
            foreach (var s in all)
            {
                if (!s.playing || !s.isActiveAndEnabled) continue;
                if (!s.clip) { s.Stop(); continue; }
                s.position += Time.unscaledDeltaTime * Mathf.Abs(s.pitch);
                if (s.position < s.clip.length) continue;
                if (s.loop && s.clip.length > 0f) s.position %= s.clip.length;
                else s.Stop();
            }
        }
    }

    /// <summary>The ears of the scene; volume is the master volume.</summary>
    public class AudioListener : Behaviour
    {
        public static float volume { get; set; } = 1f;
    }

    /// <summary>Low-pass filter settings.</summary>
    public class AudioLowPassFilter : Behaviour
    {
        public float cutoffFrequency = 5000f;
    }

    /// <summary>High-pass filter settings.</summary>
    public class AudioHighPassFilter : Behaviour
    {
        public float cutoffFrequency = 5000f;
    }

    /// <summary>Distortion filter settings.</summary>
    public class AudioDistortionFilter : Behaviour
    {
        public float distortionLevel = 0.5f;
    }

    /// <summary>The output device's settings (a stereo 48 kHz default).</summary>
    public static class AudioSettings
    {
        public static int outputSampleRate => 48000;
        public static AudioSpeakerMode speakerMode => AudioSpeakerMode.Stereo;
    }

    /// <summary>Recording devices: this machine has none.</summary>
    public static class Microphone
    {
        public static string[] devices => new string[0];
    }
}
