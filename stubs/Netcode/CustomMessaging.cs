// Stand-in for Unity's Netcode for GameObjects (named messages and their buffers), written here from the game's callers; not the maker's code.
using System;
using System.Collections.Generic;
using Unity.Collections;

namespace Unity.Collections
{
    /// <summary>How long a native buffer lives; one process keeps managed buffers.</summary>
    public enum Allocator
    {
        Temp,
        Persistent
    }
}

namespace Unity.Netcode
{
    /// <summary>A message buffer being written: the values queue up in order.</summary>
    public struct FastBufferWriter : IDisposable
    {
        internal List<object> Values;

        public FastBufferWriter(int size, Allocator allocator)
        {
            Values = new List<object>();
        }

        public void WriteValueSafe(string value) => Values.Add(value);

        public void Dispose()
        {
        }
    }

    /// <summary>A received message buffer: values come back in the order they were written.</summary>
    public struct FastBufferReader
    {
        readonly List<object> values;
        int next;

        internal FastBufferReader(List<object> values)
        {
            this.values = values;
            next = 0;
        }

        public void ReadValueSafe(out string value) => value = (string)values[next++];
    }

    /// <summary>Named messages between peers. This one process is every peer, so a message sent reaches
    /// the handler registered here under its name, from the local client.</summary>
    public class CustomMessagingManager
    {
        public delegate void HandleNamedMessageDelegate(ulong senderClientId, FastBufferReader messagePayload);

        readonly NetworkManager manager;
        readonly Dictionary<string, HandleNamedMessageDelegate> handlers = new Dictionary<string, HandleNamedMessageDelegate>();

        internal CustomMessagingManager(NetworkManager manager) => this.manager = manager;

        public void RegisterNamedMessageHandler(string name, HandleNamedMessageDelegate handler) => handlers[name] = handler;

        public void SendNamedMessage(string name, ulong clientId, FastBufferWriter writer)
        {
            if (handlers.TryGetValue(name, out var handler)) handler(manager.LocalClientId, new FastBufferReader(writer.Values));
        }
    }
}
