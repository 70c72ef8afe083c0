/*
 * Holds game-wide constants and helpers: physics layer numbers, scene names, network defaults,
 * player and interface colours, and command-line lookups that HostPort builds on. Static helpers
 * set a layer across a whole object tree and check vectors for NaN or infinity. AutoPilot's part
 * declares two private structs for follow and site data.
 */
using System;
using Unity.Netcode;
using UnityEngine;

namespace PelmeTec
{
    public static class CS
    {
        // The top-down camera's mask: everything except the ignore-raycast layer, the players,
        // held things, triggers and ragdoll limbs.
        public static int WorldMask => ~((1 << 2) | (1 << LayerPlayer) | (1 << LayerHeld) | (1 << LayerTrigger) | (1 << LayerRagdoll));

        // The host's game port, settable at launch with -cs-port.
        public static ushort HostPort
        {
            get
            {
                // TryParse fails on missing, non-numeric or above-65535 text, and 0 is rejected
                // too, so "-cs-port 0" and "-cs-port 70000" both yield 7777.
                return ushort.TryParse(ArgValue("-cs-port"), out ushort p) && p > 0 ? p : DefaultPort;
            }
        }

        /// <summary>
        /// WorldMask shifts these numbers, so changing one also changes what the top-down camera
        /// excludes.
        /// </summary>
        public const int LayerPlayer = 8, LayerVehicle = 9, LayerInteractable = 10, LayerHeld = 11, LayerTrigger = 12, LayerRagdoll = 13;
        public const float KillY = -5f;
        public const string TownScene = "CS_Town", MenuScene = "CS_MainMenu";
        public const ushort DefaultPort = 7777;
        public const int MaxPlayers = 4;
        public const uint SteamAppId = 0u;

        // Player colours in join order: orange, blue, green, red.
        public static readonly Color[] PlayerColors = { new Color(1f, 0.55f, 0.1f), new Color(0.2f, 0.55f, 1f), new Color(0.3f, 0.82f, 0.3f), new Color(0.93f, 0.25f, 0.25f) };
        public static readonly string[] PlayerColorNames = { "ORANGE", "BLUE", "GREEN", "RED" };
        /// <summary>
        /// The modulo wraps any index into the four colours: 5 gives 5 % 4 = 1, blue, and -2 gives
        /// 2, green.
        /// </summary>
        public static Color PlayerColor(int index) => PlayerColors[Mathf.Abs(index) % PlayerColors.Length];

        // Interface palette.
        public static readonly Color SafetyYellow = new Color(1f, 0.8f, 0.16f), SafetyOrange = new Color(1f, 0.5f, 0.1f);
        public static readonly Color Charcoal = new Color(0.12f, 0.14f, 0.17f), CharcoalSoft = new Color(0.2f, 0.23f, 0.27f);
        public static readonly Color OffWhite = new Color(0.94f, 0.94f, 0.91f), Paper = new Color(0.98f, 0.97f, 0.93f);
        public static readonly Color Go = new Color(0.3f, 0.78f, 0.35f);
        public static readonly Color PanelGrey = new Color(0.86f, 0.87f, 0.86f);
        public static readonly Color StreetGreen = new Color(0.1f, 0.5f, 0.28f);

        private static readonly string[] args = Environment.GetCommandLineArgs();
        public static bool HasArg(string name) { foreach (string a in args) if (a == name) return true; return false; }
        /// <summary>
        /// The loop stops one short of the end, so a flag given as the last argument has no value
        /// and returns fallback.
        /// </summary>
        public static string ArgValue(string name, string fallback = null) { for (int i = 0; i < args.Length - 1; i++) if (args[i] == name) return args[i + 1]; return fallback; }

        /// <summary>
        /// Depth-first recursion reaches every descendant, not just direct children.
        /// </summary>
        public static void SetLayerRecursive(GameObject go, int layer) { go.layer = layer; foreach (Transform t in go.transform) SetLayerRecursive(t.gameObject, layer); }
        public static bool Finite(Vector3 v) { return !float.IsNaN(v.x) && !float.IsNaN(v.y) && !float.IsNaN(v.z) && !float.IsInfinity(v.x) && !float.IsInfinity(v.y) && !float.IsInfinity(v.z); }
    }

    public partial class AutoPilot : MonoBehaviour
    {
        /// <summary>
        /// heading is a delegate, so the rotation is read each time it is called rather than
        /// stored.
        /// </summary>
        private struct FollowInfo { public Vector3 focus; public bool local; public Func<Quaternion> heading; public Vector3 offset; }
        private struct SiteInfo { public Vector3 site; }
    }
}
