/*
 * Holds up to four rows of progress and required counts in fixed fields, so the value is a plain
 * struct that serializes field by field. Count is set by the caller, not by Set.
 */
using System;
using Unity.Netcode;

namespace PelmeTec
{
    /// <summary>The current stage's counters (progress of required), up to four rows, as every
    /// client shows them on the card.</summary>
    public struct JobCounters : INetworkSerializable, IEquatable<JobCounters>
    {
        public int Count;
        public int P0, P1, P2, P3;
        public int R0, R1, R2, R3;

        /// <summary>
        /// Rows outside 0 to 3 are ignored here, and P and R return 0 for them.
        /// </summary>
        public void Set(int row, int progress, int required)
        {
            switch (row)
            {
                case 0: P0 = progress; R0 = required; break;
                case 1: P1 = progress; R1 = required; break;
                case 2: P2 = progress; R2 = required; break;
                case 3: P3 = progress; R3 = required; break;
            }
        }

        public int P(int row) => row switch { 0 => P0, 1 => P1, 2 => P2, 3 => P3, _ => 0 };
        public int R(int row) => row switch { 0 => R0, 1 => R1, 2 => R2, 3 => R3, _ => 0 };

        public void NetworkSerialize<T>(BufferSerializer<T> s) where T : IReaderWriter
        {
            // The same method reads and writes, so the field order here defines the wire layout on
            // both ends.
            s.SerializeValue(ref Count);
            s.SerializeValue(ref P0); s.SerializeValue(ref P1); s.SerializeValue(ref P2); s.SerializeValue(ref P3);
            s.SerializeValue(ref R0); s.SerializeValue(ref R1); s.SerializeValue(ref R2); s.SerializeValue(ref R3);
        }

        public bool Equals(JobCounters o) => Count == o.Count && P0 == o.P0 && P1 == o.P1 && P2 == o.P2 && P3 == o.P3
            && R0 == o.R0 && R1 == o.R1 && R2 == o.R2 && R3 == o.R3;
    }
}
