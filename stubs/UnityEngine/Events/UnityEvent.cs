// Stand-in for Unity's UnityEngine.Events (UnityEvent, UnityAction), written here from the game's callers; not the maker's code.
using System;
using System.Collections.Generic;

namespace UnityEngine.Events
{
    /// <summary>A listener without arguments.</summary>
    public delegate void UnityAction();

    /// <summary>A listener with one argument.</summary>
    public delegate void UnityAction<T0>(T0 arg0);

    /// <summary>An event listeners are added to at run time; Invoke calls them in the order added.</summary>
    [Serializable]
    public class UnityEvent
    {
        // Runtime listeners are not part of the object: a clone starts with none, as in Unity.
        [NonSerialized] List<UnityAction> calls;

        public void AddListener(UnityAction call) => (calls ??= new List<UnityAction>()).Add(call);

        /// <summary>
        /// Only runtime listeners run; Unity's Invoke also calls persistent Inspector ones.
        /// </summary>
        public void Invoke()
        {
            if (calls == null) return;
            foreach (var c in calls.ToArray()) c();
        }
    }

    /// <summary>An event with one argument.</summary>
    [Serializable]
    public class UnityEvent<T0>
    {
        [NonSerialized] List<UnityAction<T0>> calls;

        public void AddListener(UnityAction<T0> call) => (calls ??= new List<UnityAction<T0>>()).Add(call);

        public void Invoke(T0 arg0)
        {
            if (calls == null) return;
            foreach (var c in calls.ToArray()) c(arg0);
        }
    }
}
