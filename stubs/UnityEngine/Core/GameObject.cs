// Stand-in for Unity's GameObject (components, activation, lifecycle), written here from the game's callers; not the maker's code.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    /// <summary>The shapes GameObject.CreatePrimitive makes.</summary>
    public enum PrimitiveType { Sphere, Capsule, Cylinder, Cube, Plane, Quad }

    /// <summary>A node of the scene: a Transform plus components, active or not.</summary>
    public sealed class GameObject : Object
    {
        [NonSerialized] internal readonly List<Component> components = new List<Component>();
        [NonSerialized] internal bool activeSelfValue = true;
        [NonSerialized] internal int sceneHandle;
        [NonSerialized] Transform m_Transform;

        public GameObject() : this("New Game Object") { }

        public GameObject(string name) : this(name, Type.EmptyTypes) { }

        public GameObject(string name, params Type[] components)
            : this(name, components.FirstOrDefault(t => typeof(Transform).IsAssignableFrom(t)) ?? typeof(Transform), true)
        {
            Register(m_Transform);
            foreach (var t in components)
                if (!typeof(Transform).IsAssignableFrom(t)) AddComponent(t);
        }

        // Bare object for Instantiate: its transform is neither registered nor woken yet.
        internal GameObject(string name, Type transformType, bool bare)
        {
            this.name = name;
            sceneHandle = SceneManager.GetActiveScene().handle;
            m_Transform = (Transform)Activator.CreateInstance(transformType, true);
            Attach(m_Transform);
            EngineLoop.Objects.Add(this);
        }

        public Transform transform => m_Transform;
        public GameObject gameObject => this;
        /// <summary>
        /// Any value is kept here, while Unity accepts only layers 0 to 31 and reports an error for
        /// any other.
        /// </summary>
        public int layer { get; set; }
        /// <summary>
        /// Any string is accepted here, while Unity throws when the tag is not one defined in its
        /// tag list.
        /// </summary>
        public string tag { get; set; } = "Untagged";
        public bool activeSelf => activeSelfValue;
        public bool activeInHierarchy => !destroyed && activeSelfValue && (m_Transform.parent == null || m_Transform.parent.gameObject.activeInHierarchy);

        /// <summary>
        /// Only an exact name match on an active object counts here, whereas Unity also treats a
        /// name containing '/' as a path down the hierarchy.
        /// </summary>
        public static GameObject Find(string name) => EngineLoop.Objects.FirstOrDefault(g => g.name == name && g.activeInHierarchy);

        /// <summary>A GameObject with the shape's mesh, renderer and collider (Cylinder gets a capsule, Plane/Quad a mesh collider).</summary>
        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            var go = new GameObject(type.ToString());
            go.AddComponent<MeshFilter>().sharedMesh = Mesh.Primitive(type);
            go.AddComponent<MeshRenderer>();
            switch (type)
            {
                case PrimitiveType.Cube: go.AddComponent<BoxCollider>(); break;
                case PrimitiveType.Sphere: go.AddComponent<SphereCollider>(); break;
                case PrimitiveType.Capsule:
                case PrimitiveType.Cylinder: go.AddComponent<CapsuleCollider>(); break;
                default: go.AddComponent<MeshCollider>(); break;
            }
            return go;
        }

        public void SetActive(bool value)
        {
            if (value == activeSelfValue || destroyed) return;
            bool was = activeInHierarchy;
            activeSelfValue = value;
            bool now = activeInHierarchy;
            if (was != now)
            {
                if (now) Activate();
                else Deactivate();
            }
        }

        // ---- components ----

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            if (typeof(Transform).IsAssignableFrom(type)) return ReplaceTransform(type);
            foreach (var req in type.GetCustomAttributes<RequireComponent>(true))
                foreach (var t in new[] { req.m_Type0, req.m_Type1, req.m_Type2 })
                    if (t != null && !t.IsAbstract && GetComponent(t) == null) AddComponent(t);
            var c = (Component)Activator.CreateInstance(type, true);
            Attach(c);
            Register(c);
            if (activeInHierarchy) c.Activate();
            return c;
        }

        // A RectTransform asked for takes the plain Transform's place, keeping the hierarchy.
        Component ReplaceTransform(Type type)
        {
            if (type.IsInstanceOfType(m_Transform)) return m_Transform;
            var old = m_Transform;
            var t = (Transform)Activator.CreateInstance(type, true);
            t.TakeOver(old);
            components[components.IndexOf(old)] = t;
            t.gameObject = this;
            m_Transform = t;
            EngineLoop.Live.Remove(old);
            old.destroyed = true;
            Register(t);
            return t;
        }

        internal void Attach(Component c)
        {
            c.gameObject = this;
            components.Add(c);
        }

        internal static void Register(Component c)
        {
            c.seq = EngineLoop.NextSeq();
            EngineLoop.Live.Add(c);
            if (c is MonoBehaviour mb) EngineLoop.AddBehaviour(mb);
            c.OnEngineAdded();
        }

        // After Instantiate built and filled a tree: register it, then wake what is active.
        internal void Wake()
        {
            Enlist();
            if (m_Transform.parent == null || m_Transform.parent.gameObject.activeInHierarchy)
                if (activeSelfValue) Activate();
        }

        void Enlist()
        {
            foreach (var c in components) Register(c);
            foreach (var child in m_Transform.children) child.gameObject.Enlist();
        }

        // This object just became active in the hierarchy: Awake (first time) and OnEnable, then its children.
        internal void Activate()
        {
            foreach (var c in components.ToArray())
                if (c && activeInHierarchy) c.Activate();
            foreach (var child in m_Transform.children.ToArray())
                if (child && child.gameObject.activeSelfValue && activeInHierarchy) child.gameObject.Activate();
        }

        // This object just stopped being active in the hierarchy: OnDisable, coroutines stop.
        internal void Deactivate()
        {
            foreach (var c in components.ToArray())
            {
                if (c is Behaviour b) b.DisableNow();
                if (c is MonoBehaviour mb) mb.StopAllCoroutines();
            }
            foreach (var child in m_Transform.children.ToArray())
                if (child && child.gameObject.activeSelfValue) child.gameObject.Deactivate();
        }

        internal void DestroyNow()
        {
            if (destroyed) return;
            if (activeInHierarchy) Deactivate();
            var tree = new List<GameObject>();
            Collect(tree);
            foreach (var go in tree)
                foreach (var c in go.components.ToArray()) c.Teardown();
            if (m_Transform.parent != null) m_Transform.parent.children.Remove(m_Transform);
            foreach (var go in tree)
            {
                go.destroyed = true;
                EngineLoop.Objects.Remove(go);
            }
        }

        void Collect(List<GameObject> into)
        {
            into.Add(this);
            foreach (var child in m_Transform.children) child.gameObject.Collect(into);
        }

        public Component GetComponent(Type type)
        {
            foreach (var c in components) if (type.IsInstanceOfType(c)) return c;
            return null;
        }

        public T GetComponent<T>()
        {
            foreach (var c in components) if (c is T t) return t;
            return default;
        }

        public bool TryGetComponent<T>(out T component)
        {
            component = GetComponent<T>();
            return component != null;
        }

        public T GetComponentInChildren<T>(bool includeInactive = false)
        {
            if (!includeInactive && !activeInHierarchy) return default;
            var found = GetComponent<T>();
            if (found != null) return found;
            foreach (var child in m_Transform.children)
            {
                found = child.gameObject.GetComponentInChildren<T>(includeInactive);
                if (found != null) return found;
            }
            return default;
        }

        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var list = new List<T>();
            CollectInChildren(list, includeInactive);
            return list.ToArray();
        }

        void CollectInChildren<T>(List<T> list, bool includeInactive)
        {
            if (!includeInactive && !activeInHierarchy) return;
            foreach (var c in components) if (c is T t) list.Add(t);
            foreach (var child in m_Transform.children) child.gameObject.CollectInChildren(list, includeInactive);
        }

        public T GetComponentInParent<T>(bool includeInactive = false)
        {
            for (var t = m_Transform; t != null; t = t.parent)
            {
                if (!includeInactive && !t.gameObject.activeInHierarchy) continue;
                var found = t.gameObject.GetComponent<T>();
                if (found != null) return found;
            }
            return default;
        }
    }
}
