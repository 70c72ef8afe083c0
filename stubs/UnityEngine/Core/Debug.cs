// Stand-in for Unity's Debug (log to stdout), written here from the game's callers; not the maker's code.
using System;

namespace UnityEngine
{
    /// <summary>The log: standard output, warnings and errors prefixed.</summary>
    public static class Debug
    {
        /// <summary>False: this is a release player, not a development build.</summary>
        public static bool isDebugBuild => false;

        public static void Log(object message) => Console.WriteLine(message);
        public static void LogWarning(object message) => Console.WriteLine("[Warning] " + message);
        public static void LogError(object message) => Console.WriteLine("[Error] " + message);
        public static void LogException(Exception exception) => Console.WriteLine("[Error] " + exception);
    }
}
