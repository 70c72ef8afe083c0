// Stand-in for Unity's UnityEngine.Object (null rules, Instantiate, Destroy, Find*), written here from the game's callers; not the maker's code.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    /// <summary>How FindObjectsByType orders its results (the stand-in keeps creation order).</summary>
    public enum FindObjectsSortMode { None }

    /// <summary>Whether FindObjectsByType also returns objects on inactive GameObjects.</summary>
    public enum FindObjectsInactive { Exclude, Include }

    /// <summary>Base of everything the engine owns; a destroyed object compares equal to null.</summary>
    public class Object
    {
        static int nextId;
        [NonSerialized] int id = ++nextId;
        [NonSerialized] internal bool destroyed;
        string m_Name = "";

        /// <summary>Tests: ids count again from the start (the game seeds from them), so a test repeats whatever ran before it.</summary>
        internal static void ResetState() => nextId = 0;

        public string name { get => GetName(); set => SetName(value); }

        internal virtual string GetName() => m_Name;
        internal virtual void SetName(string value) => m_Name = value;

        public int GetInstanceID() => id;

        public override string ToString() => destroyed ? "null" : name + " (" + GetType().FullName + ")";
        public override int GetHashCode() => id;
        public override bool Equals(object other) => other is Object o ? this == o : other == null && destroyed;

        public static bool operator ==(Object x, Object y)
        {
            bool xNull = (object)x == null || x.destroyed, yNull = (object)y == null || y.destroyed;
            if (xNull || yNull) return xNull && yNull;
            return ReferenceEquals(x, y);
        }

        public static bool operator !=(Object x, Object y) => !(x == y);

        public static implicit operator bool(Object o) => (object)o != null && !o.destroyed;

        // ---- destroy ----

        /// <summary>Destroys at the end of this frame (or after delay seconds of game time).</summary>
        public static void Destroy(Object obj, float t = 0f)
        {
            if (obj) EngineLoop.QueueDestroy(obj, t);
        }

        public static void DestroyImmediate(Object obj)
        {
            if (!obj) return;
            if (obj is GameObject go) go.DestroyNow();
            else if (obj is Component c)
            {
                if (!(c is Transform)) c.DestroyNow();   // Unity refuses to destroy a Transform
            }
            else obj.destroyed = true;
        }

        public static void DontDestroyOnLoad(Object target)
        {
            var go = target is Component c ? c.gameObject : target as GameObject;
            if (!go) return;
            if (go.transform.parent != null)
            {
                Debug.LogWarning("DontDestroyOnLoad only works for root GameObjects or components on root GameObjects.");
                return;
            }
            go.sceneHandle = SceneManager.DontDestroyHandle;
        }

        // ---- find ----

        public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object
            => FindObjectsByType<T>(FindObjectsInactive.Exclude, sortMode);

        public static T[] FindObjectsByType<T>(FindObjectsInactive findObjectsInactive, FindObjectsSortMode sortMode) where T : Object
        {
            bool all = findObjectsInactive == FindObjectsInactive.Include;
            var list = new List<T>();
            // Only components are searched, so asking for GameObject gives an empty array here,
            // whereas Unity returns the matching GameObjects.
            foreach (var c in EngineLoop.Live)
                if (c is T t && !c.destroyed && (all || c.gameObject.activeInHierarchy)) list.Add(t);
            return list.ToArray();
        }

        public static T FindFirstObjectByType<T>() where T : Object => FindObjectsByType<T>(FindObjectsSortMode.None).FirstOrDefault();

        public static T FindAnyObjectByType<T>() where T : Object => FindFirstObjectByType<T>();

        // ---- instantiate ----

        public static T Instantiate<T>(T original) where T : Object => (T)Clone(original, null);

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
            => (T)Clone(original, (position, rotation));

        // Clones a GameObject hierarchy (or the one holding a component), copies serialized
        // fields, remaps references inside the hierarchy, then wakes the clone.
        static Object Clone(Object original, (Vector3, Quaternion)? pose)
        {
            if (!original) throw new ArgumentException("The Object you want to instantiate is null.");
            var map = new Dictionary<Object, Object>();
            var plain = new Dictionary<object, object>(ReferenceEqualityComparer.Instance);
            var srcGo = original is Component oc ? oc.gameObject : original as GameObject;
            if (srcGo == null)
            {
                // An asset (ScriptableObject, material...): a fresh instance with its fields copied.
                var copy = (Object)Activator.CreateInstance(original.GetType(), true);
                map[original] = copy;
                CopyFields(original, copy, map, plain);
                copy.name = original.name + "(Clone)";
                return copy;
            }
            var pairs = new List<(Component from, Component to)>();
            var root = CloneTree(srcGo, map, pairs);
            root.name = srcGo.name + "(Clone)";
            foreach (var (from, to) in pairs) CopyFields(from, to, map, plain);
            if (pose.HasValue) root.transform.SetPositionAndRotation(pose.Value.Item1, pose.Value.Item2);
            root.Wake();
            return map[original];
        }

        static GameObject CloneTree(GameObject src, Dictionary<Object, Object> map, List<(Component, Component)> pairs)
        {
            var go = new GameObject(src.name, src.transform.GetType(), true);
            go.activeSelfValue = src.activeSelf;
            go.layer = src.layer;
            go.tag = src.tag;
            map[src] = go;
            map[src.transform] = go.transform;
            pairs.Add((src.transform, go.transform));
            foreach (var c in src.components)
            {
                if (c is Transform) continue;
                var copy = (Component)Activator.CreateInstance(c.GetType(), true);
                go.Attach(copy);
                map[c] = copy;
                pairs.Add((c, copy));
            }
            foreach (var child in src.transform.children)
                CloneTree(child.gameObject, map, pairs).transform.SetParent(go.transform, false, false);
            return go;
        }

        // The contract's rule: game types copy public and [SerializeField] fields; stub types copy
        // every instance field but [NonSerialized] ones. Delegates are never copied.
        static void CopyFields(object from, object to, Dictionary<Object, Object> map, Dictionary<object, object> plain)
        {
            var stubs = typeof(Object).Assembly;
            for (var t = from.GetType(); t != null && t != typeof(object); t = t.BaseType)
            {
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (f.IsDefined(typeof(NonSerializedAttribute), false) || typeof(Delegate).IsAssignableFrom(f.FieldType)) continue;
                    bool stub = t.Assembly == stubs;
                    if (!stub && (f.IsInitOnly || !(f.IsPublic || f.IsDefined(typeof(SerializeField), false)) || !Serialized(f.FieldType))) continue;
                    f.SetValue(to, CopyValue(f.GetValue(from), map, plain));
                }
            }
        }

        // What Unity serializes on a game type's field.
        static bool Serialized(Type t)
        {
            if (t.IsArray) return Serialized(t.GetElementType());
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>)) return Serialized(t.GetGenericArguments()[0]);
            // Any struct passes this check, so a game struct without [Serializable] is copied
            // whole into the clone, whereas Unity does not serialize such a field and leaves it at
            // its default.
            return t.IsPrimitive || t.IsEnum || t == typeof(string) || t.IsValueType || typeof(Object).IsAssignableFrom(t)
                || (Marked(t) && !t.IsAbstract && !t.IsInterface);
        }

        // [Serializable] on the type.
        static bool Marked(Type t) => t.IsDefined(typeof(SerializableAttribute), false);

        static object CopyValue(object v, Dictionary<Object, Object> map, Dictionary<object, object> plain)
        {
            // A null stays null here, whereas Unity's serializer gives a null field of a
            // [Serializable] class type a fresh instance in the clone.
            if (v == null || v is string) return v;
            if (v is Object o) return map.TryGetValue(o, out var mapped) ? mapped : o;
            if (v is Delegate) return v;
            var t = v.GetType();
            if (t.IsPrimitive || t.IsEnum) return v;
            if (t.IsValueType)
            {
                if (!Marked(t) || t.Assembly == typeof(Object).Assembly) return v;
                object box = RuntimeHelpers.GetUninitializedObject(t);
                CopyFields(v, box, map, plain);
                return box;
            }
            if (plain.TryGetValue(v, out var done)) return done;
            if (v is Array a)
            {
                var arr = Array.CreateInstance(t.GetElementType(), a.Length);
                plain[v] = arr;
                for (int i = 0; i < a.Length; i++) arr.SetValue(CopyValue(a.GetValue(i), map, plain), i);
                return arr;
            }
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>))
            {
                var list = (IList)Activator.CreateInstance(t);
                plain[v] = list;
                foreach (var e in (IList)v) list.Add(CopyValue(e, map, plain));
                return list;
            }
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(Dictionary<,>))
            {
                var dict = (IDictionary)Activator.CreateInstance(t);
                plain[v] = dict;
                foreach (DictionaryEntry e in (IDictionary)v) dict[CopyValue(e.Key, map, plain)] = CopyValue(e.Value, map, plain);
                return dict;
            }
            // Stub classes (UnityEvent...) and [Serializable] game classes get their own copy; others are shared.
            if (t.Assembly != typeof(Object).Assembly && (!Marked(t) || t.Assembly == typeof(object).Assembly)) return v;
            var copy = t.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null) != null
                ? Activator.CreateInstance(t, true) : RuntimeHelpers.GetUninitializedObject(t);
            plain[v] = copy;
            CopyFields(v, copy, map, plain);
            return copy;
        }
    }
}
