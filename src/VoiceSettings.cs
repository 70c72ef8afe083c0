using System.Collections.Generic;
using UnityEngine;

namespace PelmeTec {
    /// <summary>
    /// Voice preferences. Mode, volume and per-player volume persist in PlayerPrefs; mutes live
    /// only in memory.
    /// </summary>
    public static class VoiceSettings {
        public static readonly string[] ModeNames = { "OPEN MIC", "PUSH TO TALK", "OFF" };

        static readonly HashSet<string> muted = new HashSet<string>();
        /// <summary>
        /// A recognised command-line value overrides the stored mode for the whole session; a
        /// missing or unknown value leaves the stored mode in use.
        /// </summary>
        static readonly VoiceMode? TestMode =
            CS.ArgValue("-cs-voice-mode", null) switch {
                "open" => VoiceMode.OpenMic,
                "ptt" => VoiceMode.PushToTalk,
                "off" => VoiceMode.Off,
                _ => null, // undriven
            };
        static VoiceMode mode;
        static float modeRead = float.MaxValue;
        // Read from PlayerPrefs at most once every half second; a clock that runs backwards
        // (or the initial MaxValue) forces a fresh read.
        public static VoiceMode Mode {
            get {
                if (TestMode.HasValue) { return TestMode.Value; }
                float now = Time.unscaledTime;
                // Out-of-range stored values are clamped, for example 7 reads as Off.
                if (now - modeRead > 0.5f || now < modeRead) { modeRead = now; mode = (VoiceMode)Mathf.Clamp(PlayerPrefs.GetInt("cs_voice_mode", (int)VoiceMode.OpenMic), 0, (int)VoiceMode.Off); }
                return mode;
            }
            // Resetting the timer lets the next read within half a second return this value
            // without reading PlayerPrefs again.
            set { PlayerPrefs.SetInt("cs_voice_mode", (int)value); mode = value; modeRead = Time.unscaledTime; }
        }

        public static float Volume {
            // Read from PlayerPrefs once, then served from the cache.
            get { return volume ?? (volume = PlayerPrefs.GetFloat("cs_voice_vol", 1f)).Value; }
            // Clamped to 0..1, for example 1.4 is stored as 1.
            set { volume = Mathf.Clamp01(value); PlayerPrefs.SetFloat("cs_voice_vol", volume.Value); }
        }
        static float? volume;

        // Local only, keyed on the person. Correcting someone else's volume is not an honour the
        // networked player list gets to broadcast, so it never leaves this client.
        static readonly Dictionary<string, float> playerVolumes = new Dictionary<string, float>();
        public const float MaxPlayerVolume = 2f;

        public static float PlayerVolume(NetworkPlayer p) {
            // Players with an empty id always get full volume, and nothing is cached or stored for
            // them.
            if (!p || p.UgsId.Length == 0) { return 1f; }
            float v;
            if (!playerVolumes.TryGetValue(p.UgsId, out v)) { playerVolumes[p.UgsId] = v = PlayerPrefs.GetFloat("cs_voice_pv_" + p.UgsId, 1f); }
            return v;
        }
        public static void SetPlayerVolume(NetworkPlayer p, float v) {
            if (!p || p.UgsId.Length == 0) { return; }
            v = Mathf.Clamp(v, 0f, MaxPlayerVolume);
            PlayerPrefs.SetFloat("cs_voice_pv_" + p.UgsId, v);
            playerVolumes[p.UgsId] = v;
        }
        /// <summary>
        /// No empty-id check is needed here, because SetMuted never adds an empty id.
        /// </summary>
        public static bool IsMuted(NetworkPlayer p) { return p && muted.Contains(p.UgsId); }
        public static void SetMuted(NetworkPlayer p, bool on) {
            if (!p || p.UgsId.Length == 0) { return; }
            if (on) { muted.Add(p.UgsId); } else { muted.Remove(p.UgsId); }
        }

        // The pause menu's one control per coworker: volume 0 is the mute, and the last audible
        // volume is kept so unmuting brings it back.
        static readonly Dictionary<string, float> unmuteTo = new Dictionary<string, float>();
        public static void SetVolume(NetworkPlayer p, float v) {
            if (!p || p.UgsId.Length == 0) { return; }
            float was = PlayerVolume(p);
            // Only audible levels are remembered. Going from 0.8 to 0 keeps 0.8, and setting 0
            // again does not overwrite it.
            if (was > 0f) { unmuteTo[p.UgsId] = was; }
            SetPlayerVolume(p, v);
            SetMuted(p, v <= 0f);
        }
        public static float UnmutePercent(NetworkPlayer p) {
            return p && unmuteTo.TryGetValue(p.UgsId, out float v) ? v : 1f;
        }
    }
}
