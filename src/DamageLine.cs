using System;
using Unity.Netcode;

namespace PelmeTec
{
    /// <summary>One line of the damage bill: what kind of thing, how many, and what they came to.</summary>
    public struct DamageLine : INetworkSerializable, IEquatable<DamageLine>
    {
        public byte Kind;
        public ushort Count;
        public int Total;

        /// <summary>
        /// The fields are written and read in this order; both sides must keep it.
        /// </summary>
        public void NetworkSerialize<T>(BufferSerializer<T> s) where T : IReaderWriter
        {
            s.SerializeValue(ref Kind);
            s.SerializeValue(ref Count);
            s.SerializeValue(ref Total);
        }

        /// <summary>
        /// Value equality on all three fields, without boxing.
        /// </summary>
        public bool Equals(DamageLine o) => Kind == o.Kind && Count == o.Count && Total == o.Total;
    }
}
