// Stand-in for Unity's SceneManagement (scenes built by host/'s registered builders), written here from the game's callers; not the maker's code.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine.SceneManagement
{
    /// <summary>How a scene loads: Single replaces the loaded scene (the only mode the game uses).</summary>
    public enum LoadSceneMode { Single }

    /// <summary>A loaded (or once loaded) scene, by handle.</summary>
    public struct Scene
    {
        internal Scene(int handle) => this.handle = handle;

        public int handle { get; }
        public string name => SceneManager.NameOf(handle);
        public bool IsValid() => name != null;
    }

    /// <summary>Loads the scenes host/ registered; a load happens at the start of the next frame, as in Unity.</summary>
    public static class SceneManager
    {
        internal const int DontDestroyHandle = -1;
        static readonly Dictionary<string, Action> registered = new Dictionary<string, Action>();
        static readonly Dictionary<int, string> names = new Dictionary<int, string> { [DontDestroyHandle] = "DontDestroyOnLoad" };
        static readonly List<string> pending = new List<string>();
        static int active, nextHandle;

        public static event Action<Scene, LoadSceneMode> sceneLoaded;
        public static event Action<Scene, Scene> activeSceneChanged;

        /// <summary>host/: what building the named scene makes.</summary>
        public static void Register(string sceneName, Action build) => registered[sceneName] = build;

        public static Scene GetActiveScene() => new Scene(active);

        public static void LoadScene(string sceneName) => LoadScene(sceneName, LoadSceneMode.Single);

        public static void LoadScene(string sceneName, LoadSceneMode mode)
        {
            if (!registered.ContainsKey(sceneName))
                Debug.LogError("Scene '" + sceneName + "' couldn't be loaded because it has not been added to the build settings.");
            else pending.Add(sceneName);
        }

        internal static string NameOf(int handle) => names.TryGetValue(handle, out var n) ? n : null;

        internal static void LoadPending()
        {
            while (pending.Count > 0)
            {
                string name = pending[0];
                pending.RemoveAt(0);
                Load(name, false);
            }
        }

        // A fresh scene made active (Boot does this before the BeforeSceneLoad hooks).
        internal static void Open(string name)
        {
            active = ++nextHandle;
            names[active] = name;
        }

        // Every root not kept by DontDestroyOnLoad goes (bar those already in an opened scene), then the builder fills the new scene.
        internal static void Load(string name, bool opened)
        {
            var old = opened ? new Scene(0) : GetActiveScene();
            foreach (var go in EngineLoop.Objects.Where(g => g.transform.parent == null && g.sceneHandle != DontDestroyHandle
                && !(opened && g.sceneHandle == active)).ToArray())
                Object.DestroyImmediate(go);
            if (!opened) Open(name);
            var scene = GetActiveScene();
            Time.levelLoadD = Time.timeD;
            if (registered.TryGetValue(name, out var build)) build();
            activeSceneChanged?.Invoke(old, scene);
            sceneLoaded?.Invoke(scene, LoadSceneMode.Single);
        }

        internal static void ResetState()
        {
            pending.Clear();
            active = 0;
            sceneLoaded = null;
            activeSceneChanged = null;
        }
    }
}
