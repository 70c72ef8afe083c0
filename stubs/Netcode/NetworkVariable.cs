// Stand-in for Unity's Netcode for GameObjects (NetworkVariable, NetworkList), written here from the game's callers; not the maker's code.
using System;
using System.Collections;
using System.Collections.Generic;

namespace Unity.Netcode
{
    /// <summary>Who may read a NetworkVariable.</summary>
    public enum NetworkVariableReadPermission { Everyone, Owner }

    /// <summary>Who may write a NetworkVariable.</summary>
    public enum NetworkVariableWritePermission { Server, Owner }

    /// <summary>A replicated value; in one process every reader sees the write at once, and OnValueChanged tells of each change.</summary>
    [Serializable]
    public class NetworkVariable<T>
    {
        public delegate void OnValueChangedDelegate(T previousValue, T newValue);

        // A field, as in NGO; never copied with the object (delegates are not serialized).
        public OnValueChangedDelegate OnValueChanged;

        T value;

        public NetworkVariable(T value = default, NetworkVariableReadPermission readPerm = NetworkVariableReadPermission.Everyone,
            NetworkVariableWritePermission writePerm = NetworkVariableWritePermission.Server)
        {
            // The permissions are not enforced: in one process the host is the only writer.
            this.value = value;
        }

        /// <summary>Setting an equal value changes nothing and raises nothing.</summary>
        public T Value
        {
            get => value;
            set
            {
                if (EqualityComparer<T>.Default.Equals(this.value, value)) return;
                T previous = this.value;
                this.value = value;
                OnValueChanged?.Invoke(previous, value);
            }
        }
    }

    /// <summary>What changed in a NetworkList.</summary>
    public struct NetworkListEvent<T>
    {
        /// <summary>The kind of change.</summary>
        public enum EventType : byte { Add, Value, Clear }

        public EventType Type;
        public T Value;
        public T PreviousValue;
        public int Index;
    }

    /// <summary>A replicated list; OnListChanged tells of each change.</summary>
    public class NetworkList<T> : IEnumerable<T> where T : unmanaged, IEquatable<T>
    {
        public delegate void OnListChangedDelegate(NetworkListEvent<T> changeEvent);
        public event OnListChangedDelegate OnListChanged;

        readonly List<T> list = new List<T>();

        public int Count => list.Count;

        public T this[int index]
        {
            get => list[index];
            set
            {
                T previous = list[index];
                if (previous.Equals(value)) return;
                list[index] = value;
                OnListChanged?.Invoke(new NetworkListEvent<T> { Type = NetworkListEvent<T>.EventType.Value, Index = index, Value = value, PreviousValue = previous });
            }
        }

        public void Add(T item)
        {
            list.Add(item);
            OnListChanged?.Invoke(new NetworkListEvent<T> { Type = NetworkListEvent<T>.EventType.Add, Index = list.Count - 1, Value = item });
        }

        public void Clear()
        {
            list.Clear();
            OnListChanged?.Invoke(new NetworkListEvent<T> { Type = NetworkListEvent<T>.EventType.Clear });
        }

        public IEnumerator<T> GetEnumerator() => list.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => list.GetEnumerator();
    }
}
