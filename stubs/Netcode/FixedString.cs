// Stand-in for Unity.Collections (fixed-size UTF-8 strings), written here from the game's callers; not the maker's code.
using System;
using System.Text;

namespace Unity.Collections
{
    /// <summary>Up to 29 bytes of UTF-8; longer text is cut at a character boundary.</summary>
    public struct FixedString32Bytes : IEquatable<FixedString32Bytes>
    {
        string text;

        public FixedString32Bytes(string source) => text = FixedText.Truncate(source, 29);

        public int Length => FixedText.Bytes(text);
        public void CopyFromTruncated(string source) => text = FixedText.Truncate(source, 29);
        public override string ToString() => text ?? "";
        public bool Equals(FixedString32Bytes other) => ToString() == other.ToString();
        public override bool Equals(object obj) => obj is FixedString32Bytes f && Equals(f);
        public override int GetHashCode() => ToString().GetHashCode();
        public static implicit operator FixedString32Bytes(string source) => new FixedString32Bytes(source);
    }

    /// <summary>Up to 61 bytes of UTF-8; longer text is cut at a character boundary.</summary>
    public struct FixedString64Bytes : IEquatable<FixedString64Bytes>
    {
        string text;

        public FixedString64Bytes(string source) => text = FixedText.Truncate(source, 61);

        public int Length => FixedText.Bytes(text);
        public void CopyFromTruncated(string source) => text = FixedText.Truncate(source, 61);
        public override string ToString() => text ?? "";
        public bool Equals(FixedString64Bytes other) => ToString() == other.ToString();
        public override bool Equals(object obj) => obj is FixedString64Bytes f && Equals(f);
        public override int GetHashCode() => ToString().GetHashCode();
        public static implicit operator FixedString64Bytes(string source) => new FixedString64Bytes(source);
    }

    static class FixedText
    {
        // Length is counted in UTF-8 bytes, as Unity.Collections does.
        internal static int Bytes(string s) => s == null ? 0 : Encoding.UTF8.GetByteCount(s);

        internal static string Truncate(string s, int maxBytes)
        {
            if (s == null) return "";
            int end = s.Length;
            while (Encoding.UTF8.GetByteCount(s.AsSpan(0, end)) > maxBytes)
                end -= end >= 2 && char.IsLowSurrogate(s[end - 1]) ? 2 : 1;
            return s.Substring(0, end);
        }
    }
}
