// Stand-in for Unity's ImageConversion (PNG and JPG encoding), written here from the game's callers; not the maker's code.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;

namespace UnityEngine
{
    /// <summary>Encodes pixels (rows from the bottom, as Unity keeps them) into real PNG and baseline JPEG files.</summary>
    internal static class ImageCodec
    {
        static readonly uint[] crcTable = MakeCrcTable();

        static uint[] MakeCrcTable()
        {
            var t = new uint[256];
            for (uint n = 0; n < 256; n++)
            {
                uint c = n;
                for (int k = 0; k < 8; k++) c = (c & 1) != 0 ? 0xEDB88320u ^ (c >> 1) : c >> 1;
                t[n] = c;
            }
            return t;
        }

        /// <summary>CRC-32 as zlib and PNG compute it (Animator.StringToHash uses it too).</summary>
        internal static uint Crc32(byte[] data, int offset, int count)
        {
            uint c = 0xFFFFFFFFu;
            for (int i = offset; i < offset + count; i++) c = crcTable[(c ^ data[i]) & 0xFF] ^ (c >> 8);
            return c ^ 0xFFFFFFFFu;
        }

        internal static byte[] Png(int w, int h, Color32[] px, bool alpha)
        {
            int bpp = alpha ? 4 : 3, stride = w * bpp + 1;
            var raw = new byte[stride * h];
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                {
                    Color32 c = px[(h - 1 - y) * w + x];
                    int i = y * stride + 1 + x * bpp;   // each row starts with filter type 0
                    raw[i] = c.r; raw[i + 1] = c.g; raw[i + 2] = c.b;
                    if (alpha) raw[i + 3] = c.a;
                }
            var z = new MemoryStream();
            using (var zl = new ZLibStream(z, CompressionLevel.Optimal, true)) zl.Write(raw, 0, raw.Length);

            var o = new MemoryStream();
            o.Write(new byte[] { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A });
            var ihdr = new byte[13];
            BigEndian(ihdr, 0, w);
            BigEndian(ihdr, 4, h);
            ihdr[8] = 8;
            ihdr[9] = (byte)(alpha ? 6 : 2);
            Chunk(o, "IHDR", ihdr);
            Chunk(o, "IDAT", z.ToArray());
            Chunk(o, "IEND", new byte[0]);
            return o.ToArray();
        }

        static void BigEndian(byte[] b, int at, int v)
        {
            b[at] = (byte)(v >> 24); b[at + 1] = (byte)(v >> 16); b[at + 2] = (byte)(v >> 8); b[at + 3] = (byte)v;
        }

        static void Chunk(Stream o, string type, byte[] data)
        {
            var body = new byte[data.Length + 4];
            for (int i = 0; i < 4; i++) body[i] = (byte)type[i];
            Array.Copy(data, 0, body, 4, data.Length);
            var n = new byte[4];
            BigEndian(n, 0, data.Length);
            o.Write(n);
            o.Write(body);
            BigEndian(n, 0, (int)Crc32(body, 0, body.Length));
            o.Write(n);
        }

        // ---- baseline JPEG: YCbCr without subsampling, one flat quantiser, and Huffman tables that give
        // every DC category a 4-bit code and every AC symbol an 8-bit one (valid, if not the smallest) ----

        internal static byte[] Jpeg(int w, int h, Color32[] px, int quality)
        {
            quality = Mathf.Clamp(quality, 1, 100);
            int scale = quality < 50 ? 5000 / quality : 200 - quality * 2;
            int q = Mathf.Clamp((16 * scale + 50) / 100, 1, 255);
            var acSymbols = new List<byte> { 0x00, 0xF0 };
            for (int r = 0; r < 16; r++)
                for (int s = 1; s <= 10; s++) acSymbols.Add((byte)(r << 4 | s));
            var acCode = new int[256];
            for (int i = 0; i < acSymbols.Count; i++) acCode[acSymbols[i]] = i;

            var o = new MemoryStream();
            void Marker(int m, byte[] body)
            {
                o.WriteByte(0xFF);
                o.WriteByte((byte)m);
                if (body == null) return;
                o.WriteByte((byte)((body.Length + 2) >> 8));
                o.WriteByte((byte)(body.Length + 2));
                o.Write(body);
            }
            Marker(0xD8, null);
            Marker(0xE0, new byte[] { (byte)'J', (byte)'F', (byte)'I', (byte)'F', 0, 1, 1, 0, 0, 1, 0, 1, 0, 0 });
            var dqt = new byte[65];
            for (int i = 1; i < 65; i++) dqt[i] = (byte)q;
            Marker(0xDB, dqt);
            Marker(0xC0, new byte[] { 8, (byte)(h >> 8), (byte)h, (byte)(w >> 8), (byte)w, 3, 1, 0x11, 0, 2, 0x11, 0, 3, 0x11, 0 });
            var dht = new List<byte> { 0x00 };
            for (int i = 1; i <= 16; i++) dht.Add((byte)(i == 4 ? 12 : 0));
            for (int i = 0; i < 12; i++) dht.Add((byte)i);
            dht.Add(0x10);
            for (int i = 1; i <= 16; i++) dht.Add((byte)(i == 8 ? acSymbols.Count : 0));
            dht.AddRange(acSymbols);
            Marker(0xC4, dht.ToArray());
            Marker(0xDA, new byte[] { 3, 1, 0x00, 2, 0x00, 3, 0x00, 0, 63, 0 });

            var zigzag = new int[64];
            for (int s = 0, k = 0; s < 15; s++)
                for (int i = 0; i <= 7; i++)
                {
                    int row = s % 2 == 1 ? Math.Max(0, s - 7) + i : Math.Min(s, 7) - i;
                    if (row < Math.Max(0, s - 7) || row > Math.Min(s, 7)) continue;
                    zigzag[k++] = row * 8 + s - row;
                }
            var cos = new double[8, 8];
            for (int u = 0; u < 8; u++)
                for (int x = 0; x < 8; x++) cos[u, x] = (u == 0 ? Math.Sqrt(0.125) : 0.5) * Math.Cos((2 * x + 1) * u * Math.PI / 16);

            int bits = 0, count = 0;
            void Put(int code, int length)
            {
                for (int i = length - 1; i >= 0; i--)
                {
                    bits = bits << 1 | (code >> i & 1);
                    if (++count < 8) continue;
                    o.WriteByte((byte)bits);
                    if ((bits & 0xFF) == 0xFF) o.WriteByte(0);   // byte stuffing
                    bits = count = 0;
                }
            }
            int Size(int v) { int s = 0; for (v = Math.Abs(v); v > 0; v >>= 1) s++; return s; }
            void Value(int v, int s) => Put(v < 0 ? v + (1 << s) - 1 : v, s);

            var prev = new int[3];
            var block = new double[64];
            var tmp = new double[64];
            for (int by = 0; by < h; by += 8)
                for (int bx = 0; bx < w; bx += 8)
                    for (int comp = 0; comp < 3; comp++)
                    {
                        for (int y = 0; y < 8; y++)
                            for (int x = 0; x < 8; x++)
                            {
                                Color32 c = px[(h - 1 - Math.Min(by + y, h - 1)) * w + Math.Min(bx + x, w - 1)];
                                block[y * 8 + x] = comp == 0 ? 0.299 * c.r + 0.587 * c.g + 0.114 * c.b - 128
                                    : comp == 1 ? -0.1687 * c.r - 0.3313 * c.g + 0.5 * c.b : 0.5 * c.r - 0.4187 * c.g - 0.0813 * c.b;
                            }
                        // Separable 2-D DCT: rows, then columns.
                        for (int y = 0; y < 8; y++)
                            for (int u = 0; u < 8; u++)
                            {
                                double sum = 0;
                                for (int x = 0; x < 8; x++) sum += cos[u, x] * block[y * 8 + x];
                                tmp[y * 8 + u] = sum;
                            }
                        for (int u = 0; u < 8; u++)
                            for (int v = 0; v < 8; v++)
                            {
                                double sum = 0;
                                for (int y = 0; y < 8; y++) sum += cos[v, y] * tmp[y * 8 + u];
                                block[v * 8 + u] = sum;
                            }
                        int dc = (int)Math.Round(block[0] / q), diff = dc - prev[comp];
                        prev[comp] = dc;
                        int size = Size(diff);
                        Put(size, 4);
                        Value(diff, size);
                        int run = 0;
                        for (int k = 1; k < 64; k++)
                        {
                            int v = (int)Math.Round(block[zigzag[k]] / q);
                            if (v == 0) { run++; continue; }
                            for (; run > 15; run -= 16) Put(acCode[0xF0], 8);
                            size = Math.Min(Size(v), 10);
                            Put(acCode[run << 4 | size], 8);
                            Value(v, size);
                            run = 0;
                        }
                        if (run > 0) Put(acCode[0x00], 8);
                    }
            if (count > 0) Put(0x7F, 8 - count);   // pad the last byte with ones
            Marker(0xD9, null);
            return o.ToArray();
        }
    }
}
