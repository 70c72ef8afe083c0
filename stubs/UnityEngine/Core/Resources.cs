// Stand-in for Unity's Resources and ScriptableObject, written here from the game's callers; not the maker's code.
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;

namespace UnityEngine
{
    /// <summary>Assets by path: the art is absent, so each is a blank placeholder named after its path.</summary>
    public static class Resources
    {
        // One placeholder per path and type, as Unity hands out the same asset each time.
        static readonly Dictionary<(string, Type), Object> loaded = new Dictionary<(string, Type), Object>();

        /// <summary>A blank T named after the file part of path; null only where T cannot be made.</summary>
        public static T Load<T>(string path) where T : Object
        {
            if (loaded.TryGetValue((path, typeof(T)), out var asset) && asset) return (T)asset;
            var ctor = typeof(T).GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
            if (typeof(T).IsAbstract || ctor == null) return null;
            var made = (T)ctor.Invoke(null);
            made.name = Path.GetFileName(path);
            loaded[(path, typeof(T))] = made;
            return made;
        }

        internal static void ResetState() => loaded.Clear();
    }

    /// <summary>A data asset that is not on a GameObject.</summary>
    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject => (T)Activator.CreateInstance(typeof(T), true);
    }
}
