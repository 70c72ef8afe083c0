// Stand-in for Unity's Screen, Cursor, Display and GUIUtility's clipboard (a 1920x1080 window), written here from the game's callers; not the maker's code.
namespace UnityEngine
{
    /// <summary>How the window covers the display.</summary>
    public enum FullScreenMode { ExclusiveFullScreen, FullScreenWindow, MaximizedWindow, Windowed }

    /// <summary>Whether the cursor is held in the window.</summary>
    public enum CursorLockMode { None, Locked, Confined }

    /// <summary>A display mode.</summary>
    public struct Resolution
    {
        public int width { get; set; }
        public int height { get; set; }
    }

    /// <summary>The game window: 1920x1080 until SetResolution changes it.</summary>
    public static class Screen
    {
        public static int width { get; private set; } = 1920;
        public static int height { get; private set; } = 1080;
        public static FullScreenMode fullScreenMode { get; private set; } = FullScreenMode.FullScreenWindow;

        /// <summary>The display's modes (one 1920x1080 display here).</summary>
        public static Resolution[] resolutions => new[]
        {
            new Resolution { width = 1280, height = 720 },
            new Resolution { width = 1600, height = 900 },
            new Resolution { width = 1920, height = 1080 },
        };

        public static void SetResolution(int width, int height, FullScreenMode fullscreenMode)
        {
            Screen.width = width;
            Screen.height = height;
            fullScreenMode = fullscreenMode;
        }

        internal static void ResetState()
        {
            SetResolution(1920, 1080, FullScreenMode.FullScreenWindow);
            Cursor.lockState = CursorLockMode.None;
            Cursor.visible = true;
            GUIUtility.systemCopyBuffer = "";
        }
    }

    /// <summary>The mouse cursor's lock and visibility.</summary>
    public static class Cursor
    {
        public static CursorLockMode lockState { get; set; }
        public static bool visible { get; set; } = true;
    }

    /// <summary>A monitor; main is the one 1920x1080 display.</summary>
    public class Display
    {
        public static Display main { get; } = new Display();

        public int systemWidth => 1920;
        public int systemHeight => 1080;
    }

    /// <summary>The system clipboard, held in this process (no desktop clipboard is reached).</summary>
    public static class GUIUtility
    {
        public static string systemCopyBuffer { get; set; } = "";
    }
}
