// Stand-in for Unity's Application, written here from the game's callers; not the maker's code.
using System;
using System.IO;

namespace UnityEngine
{
    /// <summary>The running player: version, data folder, quitting.</summary>
    public static class Application
    {
        // The build's version, as its data holds it: a version.txt beside the program (an installed
        // update brings one), else 1.0.0.
        static string builtVersion;
        public static string version => builtVersion ??= File.Exists(Path.Combine(AppContext.BaseDirectory, "version.txt"))
            ? File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "version.txt")).Trim() : "1.0.0";
        public static bool isPlaying => true;
        /// <summary>Empty: no Unity Cloud project is linked here.</summary>
        public static string cloudProjectId => "";
        public static int targetFrameRate { get; set; } = -1;

        /// <summary>The user's data folder for the game; PELMETEC_DATA overrides it (tests use a temp dir).</summary>
        public static string persistentDataPath
        {
            get
            {
                string path = Environment.GetEnvironmentVariable("PELMETEC_DATA");
                if (string.IsNullOrEmpty(path))
                    path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PelmeTec");
                Directory.CreateDirectory(path);
                return path;
            }
        }

        /// <summary>Asked on Quit; a handler returning false keeps the game running.</summary>
        public static event Func<bool> wantsToQuit;

        /// <summary>Ends the run: wantsToQuit may refuse; otherwise OnApplicationQuit goes out and EngineLoop.QuitRequested is set.</summary>
        public static void Quit()
        {
            if (EngineLoop.QuitRequested) return;
            if (wantsToQuit != null)
                foreach (Func<bool> ask in wantsToQuit.GetInvocationList())
                    if (!ask()) return;
            foreach (var c in EngineLoop.Live.ToArray())
                if (c is MonoBehaviour mb && mb.isActiveAndEnabled) EngineLoop.Send(mb, "OnApplicationQuit");
            EngineLoop.QuitRequested = true;
        }

        internal static void ResetState()
        {
            wantsToQuit = null;
            targetFrameRate = -1;
        }
    }
}
