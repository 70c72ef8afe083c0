using Unity.Netcode;
using UnityEngine;

namespace PelmeTec
{
    /// <summary>
    /// Hit-stop: a short near-freeze of game time on impacts, plus a camera punch.
    /// The freeze only runs in single-player; the runner restores normal time when
    /// it runs out or the game stops being solo.
    /// </summary>
    public class HitStop : MonoBehaviour
    {
        const float Scale = 0.05f;   // solo play gets the beat; multiplayer keeps the clock true
        static HitStop runner;
        static float until;
        public static int Kicks, Freezes;

        /// <summary>A brief world freeze — impacts, critical-stress moments. Honours the
        /// camera-shake setting. The freeze only extends (a shorter kick doesn't cut a
        /// longer one short), and a timeScale the game didn't set is never touched.</summary>
        public static void Kick(float seconds, float punch = 0.5f)
        {
            if (!GameSettings.CameraShake) return;
            Kicks++;
            // The beat, felt: a push of the camera.
            if (PlayerCameraRig.Current) PlayerCameraRig.Current.Punch(punch);
            if (!Solo) return;
            // A timeScale equal to Scale is an ongoing freeze, which may be extended.
            if (Time.timeScale != 1 && Time.timeScale != Scale) return;
            Freezes++;
            // A 0.1 s kick during a freeze with 0.3 s left leaves the end time unchanged.
            until = Mathf.Max(until, Time.unscaledTime + seconds);
            Time.timeScale = Scale;
            if (!runner)
            {
                // Created once and kept across scene loads by Awake.
                runner = new GameObject("HitStop").AddComponent<HitStop>();
            }
        }

        // Only a server with at most one connected client may slow its clock.
        static bool Solo
        {
            get
            {
                var m = NetworkManager.Singleton;
                return m && m.IsServer && m.ConnectedClientsIds.Count <= 1;
            }
        }

        void Awake() { DontDestroyOnLoad(gameObject); }

        void Update()
        {
            if (Time.timeScale != Scale) return;
            // The Solo check ends the freeze as soon as a second client connects.
            if (Time.unscaledTime >= until || !Solo) Time.timeScale = 1;
        }
    }
}
