// Stand-in for Unity's Component, Behaviour and MonoBehaviour, written here from the game's callers; not the maker's code.
using System;
using System.Collections;

namespace UnityEngine
{
    /// <summary>A part attached to a GameObject.</summary>
    public class Component : Object
    {
        [NonSerialized] internal GameObject m_GameObject;
        [NonSerialized] internal long seq;
        [NonSerialized] internal bool awoken;

        public GameObject gameObject { get => m_GameObject; internal set => m_GameObject = value; }
        public Transform transform => m_GameObject.transform;

        internal override string GetName() => m_GameObject != null ? m_GameObject.name : base.GetName();
        internal override void SetName(string value)
        {
            if (m_GameObject != null) m_GameObject.name = value;
            else base.SetName(value);
        }

        /// <summary>Stub components override this: called after the component is attached, before Awake.</summary>
        internal virtual void OnEngineAdded() { }

        /// <summary>Stub components override this: called after OnDestroy.</summary>
        internal virtual void OnEngineDestroyed() { }

        public T GetComponent<T>() => m_GameObject.GetComponent<T>();
        public bool TryGetComponent<T>(out T component) => m_GameObject.TryGetComponent(out component);
        public T GetComponentInChildren<T>(bool includeInactive = false) => m_GameObject.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => m_GameObject.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>(bool includeInactive = false) => m_GameObject.GetComponentInParent<T>(includeInactive);

        // The GameObject became active in the hierarchy: Awake once, then OnEnable if enabled.
        internal void Activate()
        {
            if (!awoken)
            {
                awoken = true;
                if (this is MonoBehaviour mb) EngineLoop.Send(mb, "Awake");
            }
            if (this is Behaviour b && b && m_GameObject.activeInHierarchy) b.EnableNow();
        }

        internal void DestroyNow()
        {
            if (destroyed) return;
            if (this is Behaviour b) b.DisableNow();
            Teardown();
            m_GameObject.components.Remove(this);
        }

        // OnDestroy (if it woke), the stub hook, then the object is gone.
        internal void Teardown()
        {
            if (destroyed) return;
            if (this is MonoBehaviour mb)
            {
                mb.StopAllCoroutines();
                if (awoken) EngineLoop.Send(mb, "OnDestroy");
                EngineLoop.RemoveBehaviour(mb);
            }
            OnEngineDestroyed();
            EngineLoop.Live.Remove(this);
            destroyed = true;
        }
    }

    /// <summary>A component that can be enabled and disabled.</summary>
    public class Behaviour : Component
    {
        bool m_Enabled = true;
        [NonSerialized] internal bool enabledNow;

        public bool enabled
        {
            get => m_Enabled;
            set
            {
                if (m_Enabled == value) return;
                m_Enabled = value;
                if (!awoken || destroyed) return;
                if (value && m_GameObject.activeInHierarchy) EnableNow();
                else if (!value) DisableNow();
            }
        }

        public bool isActiveAndEnabled => enabledNow && !destroyed;

        internal void EnableNow()
        {
            if (enabledNow || !m_Enabled) return;
            enabledNow = true;
            if (this is MonoBehaviour mb)
            {
                EngineLoop.Send(mb, "OnEnable");
                if (!mb.started) EngineLoop.QueueStart(mb);
            }
        }

        internal void DisableNow()
        {
            if (!enabledNow) return;
            enabledNow = false;
            if (this is MonoBehaviour mb) EngineLoop.Send(mb, "OnDisable");
        }
    }

    /// <summary>A game script: gets the frame messages and runs coroutines.</summary>
    public class MonoBehaviour : Behaviour
    {
        [NonSerialized] internal bool started;
        [NonSerialized] internal int order;

        // Frame messages go to started, enabled behaviours on active objects.
        internal bool Ticks => started && enabledNow && !destroyed;

        public Coroutine StartCoroutine(IEnumerator routine)
        {
            if (!m_GameObject.activeInHierarchy)
            {
                Debug.LogError("Coroutine couldn't be started because the the game object '" + name + "' is inactive!");
                return null;
            }
            var c = new Coroutine(this, routine);
            EngineLoop.Coroutines.Add(c);
            c.Step();
            return c;
        }

        public void StopAllCoroutines()
        {
            foreach (var c in EngineLoop.Coroutines)
                if (c.owner == this) c.done = true;
        }
    }
}
