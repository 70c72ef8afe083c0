// Stand-in for Unity's Time (simulated, not the wall clock), written here from the game's callers; not the maker's code.
namespace UnityEngine
{
    /// <summary>Frame time on the simulated clock EngineLoop.Frame advances.</summary>
    public static class Time
    {
        // Kept in doubles so long runs do not drift; Unity hands out floats.
        internal static double timeD, fixedTimeD, unscaledD, levelLoadD;
        internal static bool inFixedStep;
        static float delta, unscaledDelta;

        /// <summary>Game time; inside FixedUpdate, the fixed step's time as in Unity.</summary>
        public static float time => (float)(inFixedStep ? fixedTimeD : timeD);
        public static double timeAsDouble => inFixedStep ? fixedTimeD : timeD;
        public static float deltaTime => inFixedStep ? fixedDeltaTime : delta;
        public static float fixedDeltaTime { get; set; } = 0.02f;
        public static float unscaledTime => (float)unscaledD;
        public static float unscaledDeltaTime => unscaledDelta;
        public static float realtimeSinceStartup => (float)unscaledD;
        public static double realtimeSinceStartupAsDouble => unscaledD;
        public static float timeSinceLevelLoad => (float)(timeD - levelLoadD);
        public static float timeScale { get; set; } = 1f;
        public static int frameCount { get; private set; }

        internal static void Advance(float dt)
        {
            unscaledDelta = dt;
            unscaledD += dt;
            delta = dt * timeScale;
            timeD += delta;
            frameCount++;
        }

        internal static void ResetState()
        {
            timeD = fixedTimeD = unscaledD = levelLoadD = 0;
            delta = unscaledDelta = 0f;
            inFixedStep = false;
            fixedDeltaTime = 0.02f;
            timeScale = 1f;
            frameCount = 0;
        }
    }
}
