using Unity.Netcode;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;
using Display = UnityEngine.Display;

namespace PelmeTec
{
    /// <summary>
    /// Every saved setting, backed by PlayerPrefs so it survives restarts. A saved
    /// cs_quality marks the user's own choice and is applied at boot; the -cs-fps
    /// command-line argument overrides the frame rate settings.
    /// </summary>
    public static class GameSettings
    {
        /// <summary>The window modes, in menu order, with their menu names.</summary>
        public static readonly FullScreenMode[] WindowModes =
        {
            FullScreenMode.FullScreenWindow, FullScreenMode.Windowed, FullScreenMode.ExclusiveFullScreen
        };
        /// <summary>
        /// Index-aligned with WindowModes.
        /// </summary>
        public static readonly string[] WindowModeNames = { "BORDERLESS", "WINDOWED", "FULLSCREEN" };

        /// <summary>
        /// Runs before the first scene loads, so frame rate, quality and render scale are in place
        /// for it.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        static void Boot()
        {
            ApplyFrameRate();
            // Only a quality level the user has chosen is applied here.
            if (PlayerPrefs.HasKey(QualityKey))
                QualitySettings.SetQualityLevel(Quality, true);
            ApplyRenderScale();
            // Each newly loaded scene's volumes get the post-effects setting too.
            SceneManager.sceneLoaded += (_, _) => ApplyPostFx();
        }

        // ---- display ---------------------------------------------------------

        static FullScreenMode pendingMode;
        static Vector2Int pendingSize;
        /// <summary>
        /// -1 means nothing is pending at start, because unscaledTime is never negative.
        /// </summary>
        static float pendingUntil = -1;

        /// <summary>True while a display change is settling; the Current* values read
        /// the requested target during this time.</summary>
        static bool Pending => Time.unscaledTime < pendingUntil;

        /// <summary>What's applied, for both the settings menu and pause: the requested
        /// target right after a change, then the Screen values.</summary>
        public static FullScreenMode CurrentMode => Pending ? pendingMode : Screen.fullScreenMode;
        public static Vector2Int CurrentSize => Pending
            ? pendingSize : new Vector2Int(Screen.width, Screen.height);

        /// <summary>The display's real resolution, which may lie above every entry of
        /// Screen.resolutions.</summary>
        public static Vector2Int NativeSize =>
            new(Display.main.systemWidth, Display.main.systemHeight);

        /// <summary>The ladder for menus: unique sizes from 1024 wide, plus the current
        /// and the native size, sorted ascending.</summary>
        public static Vector2Int[] Resolutions
        {
            get
            {
                var list = new System.Collections.Generic.List<Vector2Int>();
                foreach (var r in Screen.resolutions)
                {
                    var v = new Vector2Int(r.width, r.height);
                    // Screen.resolutions can repeat a size once per refresh rate, hence the
                    // Contains check.
                    if (v.x >= 1024 && !list.Contains(v)) list.Add(v);  // skip cramped modes
                }
                var cur = CurrentSize;
                if (!list.Contains(cur)) list.Add(cur);
                // The native size too: fullscreen runs at it.
                if (!list.Contains(NativeSize)) list.Add(NativeSize);
                // Sorted by width, then height, for the same width.
                list.Sort((a, b) => a.x == b.x ? a.y.CompareTo(b.y) : a.x.CompareTo(b.x));
                return list.ToArray();
            }
        }

        /// <summary>Apply a size and mode together from one call site; CurrentMode and
        /// CurrentSize report the request for the next 1.5 seconds.</summary>
        public static void SetDisplay(Vector2Int size, FullScreenMode mode)
        {
            // Borderless fullscreen always runs at native size.
            if (mode == FullScreenMode.FullScreenWindow) size = NativeSize;
            Screen.SetResolution(size.x, size.y, mode);
            pendingMode = mode;
            pendingSize = size;
            // Unscaled time, so a hit-stop freeze doesn't stretch the window.
            pendingUntil = Time.unscaledTime + 1.5f;
        }

        /// <summary>The window-mode row's entry point: Windowed gets 80% of the native
        /// size, capped at 1600×900; the other modes run at native size.</summary>
        public static void SetWindowMode(FullScreenMode mode)
        {
            var native = NativeSize;
            // Each axis is capped on its own. 1920×1080 becomes 1536×864, 2560×1440 becomes
            // 1600×900, and 3440×1440 also becomes 1600×900.
            SetDisplay(mode == FullScreenMode.Windowed
                ? new Vector2Int(Mathf.Min(1600, Mathf.RoundToInt(native.x * 0.8f)),
                    Mathf.Min(900, Mathf.RoundToInt(native.y * 0.8f)))
                : native, mode);
        }

        public static int WindowModeIndex
        {
            get
            {
                var i = System.Array.IndexOf(WindowModes, CurrentMode);
                // A mode missing from WindowModes, such as MaximizedWindow, reads as index 0
                // (BORDERLESS).
                return i < 0 ? 0 : i;
            }
        }

        /// <summary>
        /// Index-aligned with FrameCapNames; 0 means unlimited.
        /// </summary>
        public static readonly int[] FrameCaps = { 30, 60, 120, 144, 0 };
        public static readonly string[] FrameCapNames = { "30", "60", "120", "144", "UNLIMITED" };

        public static bool VSync
        {
            get => PlayerPrefs.GetInt("cs_vsync", 1) == 1;
            set { PlayerPrefs.SetInt("cs_vsync", value ? 1 : 0); ApplyFrameRate(); }
        }

        /// <summary>0 = uncapped (only meaningful with VSync off).</summary>
        public static int FrameCap
        {
            get => PlayerPrefs.GetInt("cs_fps", 0);
            set { PlayerPrefs.SetInt("cs_fps", value); ApplyFrameRate(); }
        }

        /// <summary>The single place the frame rate is set. -cs-fps overrides both
        /// VSync and the cap.</summary>
        static void ApplyFrameRate()
        {
            // A missing or non-numeric argument fails TryParse, and values of zero or less are
            // ignored. In both cases the saved settings apply.
            if (int.TryParse(CS.ArgValue("-cs-fps"), out var forced) && forced > 0)
            {
                QualitySettings.vSyncCount = 0;
                Application.targetFrameRate = forced;
                return;
            }
            QualitySettings.vSyncCount = VSync ? 1 : 0;
            // -1 leaves pacing to VSync or the platform default. With VSync off and cap 144, the
            // target is 144.
            Application.targetFrameRate = VSync || FrameCap <= 0 ? -1 : FrameCap;
        }

        public static int Quality
        {
            // Unsaved, this reads the current level. The clamp keeps a saved index valid if the
            // level list has shrunk.
            get => Mathf.Clamp(PlayerPrefs.GetInt(QualityKey, QualitySettings.GetQualityLevel()), 0,
                QualitySettings.names.Length - 1);
            set
            {
                PlayerPrefs.SetInt(QualityKey, value);
                QualitySettings.SetQualityLevel(value, true);
                // Each quality level can carry its own URP asset, so the scale is pushed into the
                // newly active one.
                ApplyRenderScale();
            }
        }

        /// <summary>Shipped quality names (Mobile/PC) rendered in the menu's spelling.</summary>
        public static string QualityName(int i) => QualitySettings.names[i].ToUpperInvariant() switch
        {
            "MOBILE" => "LOW", "PC" => "HIGH", var n => n
        };

        public static float RenderScale
        {
            get => PlayerPrefs.GetFloat("cs_renderscale", 1f);
            // Clamped to 0.5–1 on write only; the getter returns whatever is stored.
            set { PlayerPrefs.SetFloat("cs_renderscale", Mathf.Clamp(value, 0.5f, 1f)); ApplyRenderScale(); }
        }

        /// <summary>Pushes the saved render scale into the active URP asset.</summary>
        static void ApplyRenderScale()
        {
            // Does nothing when the active pipeline is not URP.
            if (GraphicsSettings.currentRenderPipeline is UniversalRenderPipelineAsset urp)
                urp.renderScale = RenderScale;
        }

        public static bool DepthOfField
        {
            get => PlayerPrefs.GetInt("cs_dof", 1) == 1;
            set { PlayerPrefs.SetInt("cs_dof", value ? 1 : 0); ApplyPostFx(); }
        }

        /// <summary>Turns the depth-of-field override on or off in every volume that
        /// has a profile.</summary>
        static void ApplyPostFx()
        {
            foreach (var v in Object.FindObjectsByType<Volume>(FindObjectsSortMode.None))
                if ((v.HasInstantiatedProfile() || v.sharedProfile) &&
                    v.profile.TryGet<DepthOfField>(out var dof))
                    dof.active = DepthOfField;
        }

        public static bool CameraShake
        {
            get => PlayerPrefs.GetInt("cs_shake", 1) == 1;
            set => PlayerPrefs.SetInt("cs_shake", value ? 1 : 0);
        }

        // ---- audio levels ----------------------------------------------------

        public static float Effects
        {
            get => PlayerPrefs.GetFloat("cs_vol_fx", 1f);
            set => PlayerPrefs.SetFloat("cs_vol_fx", Mathf.Clamp01(value));
        }
        /// <summary>Silent in trailer mode.</summary>
        public static float Music
        {
            // Trailer mode only masks the read; the stored level is kept.
            get => AutoPilot.TrailerMode ? 0f : PlayerPrefs.GetFloat(MusicKey, 0.4f);
            set => PlayerPrefs.SetFloat(MusicKey, Mathf.Clamp01(value));
        }
        /// <summary>Silent in trailer mode.</summary>
        public static float Dispatch
        {
            get => AutoPilot.TrailerMode ? 0f : PlayerPrefs.GetFloat("cs_vol_dispatch", 1f);
            set => PlayerPrefs.SetFloat("cs_vol_dispatch", Mathf.Clamp01(value));
        }

        public static float Fov
        {
            get => PlayerPrefs.GetFloat("cs_fov", 55f);
            set => PlayerPrefs.SetFloat("cs_fov", Mathf.Clamp(value, 45f, 80f));
        }
        public static bool InvertY
        {
            get => PlayerPrefs.GetInt("cs_inverty", 0) == 1;
            set => PlayerPrefs.SetInt("cs_inverty", value ? 1 : 0);
        }
        /// <summary>Mouse gain, default 1 (0.2–3).</summary>
        public static float MouseSensitivity
        {
            get => PlayerPrefs.GetFloat(MouseSensKey, 1f);
            set => PlayerPrefs.SetFloat(MouseSensKey, Mathf.Clamp(value, 0.2f, 3f));
        }
        /// <summary>Gamepad gain, default 1 (0.2–3).</summary>
        public static float PadSensitivity
        {
            get => PlayerPrefs.GetFloat(PadSensKey, 1f);
            set => PlayerPrefs.SetFloat(PadSensKey, Mathf.Clamp(value, 0.2f, 3f));
        }

        public static bool ShowTips
        {
            get => PlayerPrefs.GetInt("cs_tips", 1) == 1;
            set => PlayerPrefs.SetInt("cs_tips", value ? 1 : 0);
        }

        // PlayerPrefs keys.
        public const string MusicKey = "cs_vol_music";
        public const string MouseSensKey = "cs_sens";
        public const string PadSensKey = "cs_padsens";
        public const string QualityKey = "cs_quality";
    }

    /// <summary>Marker component declaring a surface as grass.</summary>
    public class GrassSurface : MonoBehaviour { }
}
