using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace PelmeTec
{
    /// <summary>Plane-clipping for meshes with submeshes, plus a cap face per cut part.</summary>
    public static class MeshSlicer
    {
        public struct Tri { public V A, B, C; public int Mat, Part; }
        public struct V { public Vector3 P, N; public Vector2 UV; }

        struct Seg { public Vector3 A, B; public int Mat, Part; public Vector2 UV; }

        /// <summary>A triangle soup: every triangle carries its material index and the index of the
        /// source part it came from.</summary>
        public class Soup
        {
            public readonly List<Material> Mats = new List<Material>();
            public readonly List<Tri> Tris = new List<Tri>();
            public int Parts;
            /// <summary>
            /// A repeated material, including null, returns its existing index.
            /// </summary>
            public int MatIndex(Material m) { int i = Mats.IndexOf(m); if (i < 0) { Mats.Add(m); i = Mats.Count - 1; } return i; }

            public Bounds Bounds()
            {
                // An empty soup gives a default Bounds centred at the origin.
                if (Tris.Count == 0) return new Bounds();
                // Starting from the first vertex, rather than a default Bounds, keeps the origin
                // out of the box.
                var b = new Bounds(Tris[0].A.P, Vector3.zero);
                foreach (var t in Tris) { b.Encapsulate(t.A.P); b.Encapsulate(t.B.P); b.Encapsulate(t.C.P); }
                return b;
            }
        }

        /// <summary>
        /// These buffers are shared by every Add call, so Add must not run concurrently.
        /// </summary>
        static readonly List<Vector3> vbuf = new List<Vector3>();
        static readonly List<Vector3> nbuf = new List<Vector3>();
        static readonly List<Vector2> uvbuf = new List<Vector2>();
        static readonly List<int> ibuf = new List<int>();

        /// <summary>Triangles with normals and UVs, transformed into ONE local space (normals by the
        /// inverse transpose so non-uniform scale keeps them perpendicular).</summary>
        public static void Add(Soup s, Mesh m, Matrix4x4 toLocal, Material[] mats)
        {
            m.GetVertices(vbuf); m.GetNormals(nbuf); m.GetUVs(0, uvbuf);
            // A channel missing or of a different length is ignored. Normals then come from the
            // faces, and UVs are zero.
            bool hasN = nbuf.Count == vbuf.Count, hasUV = uvbuf.Count == vbuf.Count;
            // Example: scaling x by 2 halves the x part of a normal before renormalizing.
            Matrix4x4 nm = toLocal.inverse.transpose;
            V Make(int n) => new V
            {
                P = toLocal.MultiplyPoint3x4(vbuf[n]),
                N = hasN ? nm.MultiplyVector(nbuf[n]).normalized : Vector3.up,
                UV = hasUV ? uvbuf[n] : Vector2.zero
            };

            int part = s.Parts++;                          // every source mesh is its own part, so its
                                                           // cut loops are capped on their own
            for (int sm = 0; sm < m.subMeshCount; sm++)
            {
                if (m.GetTopology(sm) != MeshTopology.Triangles) continue;
                // With fewer materials than submeshes, the last material repeats. A null or empty
                // array files triangles under a null material.
                Material mat = mats != null && mats.Length > 0 ? mats[Mathf.Min(sm, mats.Length - 1)] : null;
                int mi = s.MatIndex(mat);
                m.GetTriangles(ibuf, sm);
                // Any trailing indices short of a full triple are ignored.
                for (int i = 0; i + 2 < ibuf.Count; i += 3)
                {
                    var tri = new Tri { A = Make(ibuf[i]), B = Make(ibuf[i + 1]), C = Make(ibuf[i + 2]), Mat = mi, Part = part };
                    if (!hasN)
                    {
                        Vector3 fn = Vector3.Cross(tri.B.P - tri.A.P, tri.C.P - tri.A.P).normalized;
                        tri.A.N = tri.B.N = tri.C.N = fn;
                    }
                    s.Tris.Add(tri);
                }
            }
        }

        /// <summary>Everything on the keep side of the plane (n·P + d >= 0; the plane is flipped when
        /// keepPositive is false), triangles split at the cut and the cross-section capped.</summary>
        public static Soup Clip(Soup src, Vector3 n, float d, bool keepPositive)
        {
            // The same material list and part count keep every Mat and Part index valid in the
            // result.
            var keep = new Soup { Parts = src.Parts };
            keep.Mats.AddRange(src.Mats);
            // After flipping, the keep side is always n·P + d >= 0.
            if (!keepPositive) { n = -n; d = -d; }
            var segs = new List<Seg>();
            // Clipping a triangle by one plane yields at most 4 points: two kept vertices plus two
            // crossings.
            var poly = new V[4];
            var dist = new float[3];
            var v = new V[3];

            foreach (var t in src.Tris)
            {
                v[0] = t.A; v[1] = t.B; v[2] = t.C;
                int pos = 0, neg = 0;
                for (int i = 0; i < 3; i++)
                {
                    dist[i] = Vector3.Dot(n, v[i].P) + d;
                    if (dist[i] > 1e-5f) pos++; else if (dist[i] < -1e-5f) neg++;
                }
                // A triangle with every vertex within 1e-5 of the plane has pos == 0 and is
                // dropped.
                if (neg == 0)
                {
                    if (pos > 0) keep.Tris.Add(t);
                    // With no vertex behind and only one in front, the other two lie on the plane.
                    // Their shared edge becomes a cut segment.
                    if (pos == 1)
                    {
                        // An edge lying ON the plane is part of the cut outline
                        int k = dist[0] > 1e-5f ? 0 : dist[1] > 1e-5f ? 1 : 2;
                        V e0 = v[(k + 1) % 3], e1 = v[(k + 2) % 3];
                        if ((e0.P - e1.P).sqrMagnitude > 1e-10f)
                            segs.Add(new Seg { A = e0.P, B = e1.P, Mat = t.Mat, Part = t.Part, UV = e0.UV });
                    }
                    continue;
                }
                if (pos == 0) continue;

                int pn = 0;
                Vector3 first = default(Vector3), second = default(Vector3);
                int nCuts = 0;
                Vector2 cutUV = default(Vector2);
                for (int i = 0; i < 3; i++)
                {
                    int j = (i + 1) % 3;
                    bool inI = dist[i] >= -1e-5f, inJ = dist[j] >= -1e-5f;
                    if (inI) poly[pn++] = v[i];
                    // This interpolates only when one end is above +1e-5 and the other below
                    // -1e-5. An end inside the band is handled as an on-plane vertex instead.
                    if (inI != inJ && Mathf.Abs(dist[i]) > 1e-5f && Mathf.Abs(dist[j]) > 1e-5f)
                    {
                        // The signs differ, so u lies in (0, 1). Example: distances 0.3 and -0.1
                        // give u = 0.75.
                        float u = dist[i] / (dist[i] - dist[j]);
                        var x = new V { P = Vector3.Lerp(v[i].P, v[j].P, u), N = Vector3.Lerp(v[i].N, v[j].N, u).normalized, UV = Vector2.Lerp(v[i].UV, v[j].UV, u) };
                        poly[pn++] = x;
                        // A vertex lying ON the plane counts as a crossing itself (below) instead of
                        // adding a second interpolated point for the same spot.
                        if (nCuts == 0) { first = x.P; cutUV = x.UV; } else second = x.P; nCuts++;
                    }
                    else if (inI && Mathf.Abs(dist[i]) <= 1e-5f)
                    {
                        if (nCuts == 0) { first = v[i].P; cutUV = v[i].UV; } else second = v[i].P; nCuts++;
                    }
                }

                // The clipped polygon is convex and keeps the source winding, so a fan from
                // poly[0] is enough.
                for (int i = 1; i + 1 < pn; i++)
                    keep.Tris.Add(new Tri { A = poly[0], B = poly[i], C = poly[i + 1], Mat = t.Mat, Part = t.Part });
                if (nCuts == 2 && (first - second).sqrMagnitude > 1e-10f)
                    segs.Add(new Seg { A = first, B = second, Mat = t.Mat, Part = t.Part, UV = cutUV });
            }

            Cap(keep, segs, n);
            return keep;
        }

        /// <summary>One cap per PART, stitched from that part's own cut segments.</summary>
        static void Cap(Soup o, List<Seg> segs, Vector3 keepN)
        {
            // The count is taken across all parts; fewer than 3 segments cannot close any ring.
            if (segs.Count < 3) return;
            var uN = -keepN;                               // cap faces the other way, like a bottom
            // u and w form an orthonormal basis in the cap plane. The helper axis switches to
            // right when uN is near vertical, so the cross product does not vanish.
            Vector3 u = Vector3.Cross(uN, Mathf.Abs(uN.y) < 0.9f ? Vector3.up : Vector3.right).normalized, w = Vector3.Cross(uN, u);
            var group = new Dictionary<int, List<Seg>>();
            foreach (var sg in segs)
            {
                if (!group.TryGetValue(sg.Part, out var g)) group[sg.Part] = g = new List<Seg>();
                g.Add(sg);
            }
            int gi = 0;
            foreach (var kv in group)
            {
                Vector3 lift = uN * (0.0004f * gi++);      // a hair per part, so coplanar caps don't z-fight
                foreach (var loop in Triangulate(Loops(kv.Value), u, w))
                for (int i = 0; i + 2 < loop.Pts.Count; i += 3)
                {
                    Vector3 a = loop.Pts[i] + lift, b = loop.Pts[i + 1] + lift, c = loop.Pts[i + 2] + lift;
                    // This swaps two corners so the geometric normal agrees with uN.
                    if (Vector3.Dot(Vector3.Cross(b - a, c - a), uN) < 0f) { var t = b; b = c; c = t; }
                    o.Tris.Add(new Tri
                    {
                        A = new V { P = a, N = uN, UV = loop.UV }, B = new V { P = b, N = uN, UV = loop.UV }, C = new V { P = c, N = uN, UV = loop.UV },
                        Mat = loop.Mat, Part = kv.Key
                    });
                }
            }
        }

        /// <summary>Welds cut points on a fixed 1/2000 grid, so crossings that land a hair apart share one key.</summary>
        const float W = 2000f;
        /// <summary>
        /// A cell is 1/2000 = 0.0005 units. Example: x = 1.00024 rounds to 2000 and x = 1.00026
        /// rounds to 2001, so close points across a cell edge stay apart.
        /// </summary>
        static Vector3Int Key(Vector3 p) => new Vector3Int(Mathf.RoundToInt(p.x * W), Mathf.RoundToInt(p.y * W), Mathf.RoundToInt(p.z * W));

        /// <summary>A closed ring of cut points with the material and UV its cap uses.</summary>
        class Loop { public List<Vector3> Pts; public int Mat; public Vector2 UV; }

        /// <summary>Joins the cut segments into rings: endpoints are welded through their keys, then
        /// each ring is walked from an unused segment in both directions. A ring takes the material
        /// most of its segments carry, and the UV of the first segment with that material.</summary>
        static List<Loop> Loops(List<Seg> segs)
        {
            var ids = new Dictionary<Vector3Int, int>();
            var pts = new List<Vector3>();
            var ea = new int[segs.Count];
            var eb = new int[segs.Count];
            var adj = new Dictionary<int, List<int>>();
            // The first point seen for a key becomes that key's stored position.
            int Id(Vector3 t) { var k = Key(t); if (!ids.TryGetValue(k, out int id)) { id = pts.Count; ids[k] = id; pts.Add(t); } return id; }
            for (int i = 0; i < segs.Count; i++)
            {
                ea[i] = Id(segs[i].A); eb[i] = Id(segs[i].B);
                // A segment whose ends weld together gets no adjacency and never starts a ring.
                if (ea[i] == eb[i]) continue;
                if (!adj.TryGetValue(ea[i], out var la)) adj[ea[i]] = la = new List<int>();
                la.Add(i);
                if (!adj.TryGetValue(eb[i], out var lb)) adj[eb[i]] = lb = new List<int>();
                lb.Add(i);
            }

            var used = new bool[segs.Count];
            var loops = new List<Loop>();
            var count = new Dictionary<int, int>();     // how much of this loop each material makes up
            var uvOf = new Dictionary<int, Vector2>();
            void Count(int i)
            {
                var m = segs[i].Mat;
                if (count.TryGetValue(m, out int c)) { count[m] = c + 1; return; }
                count[m] = 1; uvOf[m] = segs[i].UV;
            }
            // This takes the first unused segment at a point, marks it used and returns its far
            // end, or -1 when none is left.
            int Next(int at)
            {
                foreach (int i in adj[at])
                {
                    if (used[i]) continue;
                    used[i] = true;
                    Count(i);
                    return ea[i] == at ? eb[i] : ea[i];
                }
                return -1;
            }
            for (int start = 0; start < segs.Count; start++)
            {
                if (used[start] || ea[start] == eb[start]) continue;
                used[start] = true;
                count.Clear(); uvOf.Clear(); Count(start);
                var p = new List<int> { ea[start], eb[start] };
                bool closed = false;
                // The walk is bounded by the segment count, so a bad adjacency cannot loop
                // forever.
                for (int g = 0; g < segs.Count; g++)
                {
                    int at = Next(p[p.Count - 1]);
                    if (at < 0) break;
                    if (at == p[0]) { closed = true; break; }
                    p.Add(at);
                }
                // An open chain is also extended backwards from its start. It stops at a dead end
                // or when it meets its own far end.
                if (!closed)
                {
                    for (int g = 0; g < segs.Count; g++)
                    {
                        int at = Next(p[0]);
                        if (at < 0 || at == p[p.Count - 1]) break;
                        p.Insert(0, at);
                    }
                }
                // Segments in a chain shorter than 3 points stay used and produce no ring.
                if (p.Count < 3) continue;
                var l = new Loop { Pts = new List<Vector3>(p.Count), Mat = segs[start].Mat };
                foreach (int i in p) l.Pts.Add(pts[i]);
                int most = 0;                            // keep the whole ring in ONE material even
                foreach (var kv in count)                // where two materials happen to cross it
                    if (kv.Value > most) { most = kv.Value; l.Mat = kv.Key; }
                // uvOf always holds l.Mat, because Count adds a material's count and UV together.
                l.UV = uvOf[l.Mat];
                loops.Add(l);
            }
            return loops;
        }

        /// <summary>Signed area of a 2D polygon.</summary>
        static float Area(List<Vector2> p)
        {
            float s = 0;
            // The sum is positive for counter-clockwise order. Example: (0,0),(1,0),(1,1),(0,1)
            // gives 2 × 0.5 = 1.
            for (int i = 0, j = p.Count - 1; i < p.Count; j = i, i++) s += (p[j].x - p[i].x) * (p[j].y + p[i].y);
            return s * 0.5f;
        }

        static bool Inside(List<Vector2> poly, Vector2 q)
        {
            bool inside = false;
            // This is an even-odd ray cast towards +x. The division only runs when the two y
            // values differ, so it never divides by zero.
            for (int i = 0, j = poly.Count - 1; i < poly.Count; j = i, i++)
                if ((poly[i].y > q.y) != (poly[j].y > q.y) && q.x < (poly[j].x - poly[i].x) * (q.y - poly[i].y) / (poly[j].y - poly[i].y) + poly[i].x)
                    inside = !inside;
            return inside;
        }

        /// <summary>Projects the rings onto the cap plane (axes u, w) and triangulates them. A ring
        /// inside an odd number of larger rings is a hole of the smallest ring containing it; the
        /// others are faces. Holes are stitched into their face with a zero-width bridge, then the
        /// result is ear-clipped.</summary>
        static List<Loop> Triangulate(List<Loop> input, Vector3 u, Vector3 w)
        {
            var loops = input.ConvertAll(l => l.Pts);
            int n = loops.Count;
            var poly = new List<List<Vector2>>(n);
            var area = new float[n];
            var mean = new Vector2[n];
            for (int i = 0; i < n; i++)
            {
                var p = new List<Vector2>(loops[i].Count);
                Vector2 m = Vector2.zero;
                foreach (var x in loops[i]) { var q = new Vector2(Vector3.Dot(x, u), Vector3.Dot(x, w)); p.Add(q); m += q; }
                float a = Area(p);
                // Every ring is made counter-clockwise in (u, w). The 3D list is reversed with the
                // 2D list so that index k means the same point in both.
                if (a < 0) { p.Reverse(); loops[i].Reverse(); a = -a; }
                poly.Add(p); area[i] = a; mean[i] = m / p.Count;
            }

            // How many larger rings contain each ring's centre, and the smallest of them
            var depth = new int[n];
            var holes = new int[n];
            for (int i = 0; i < n; i++)
            {
                holes[i] = -1;
                float best = float.MaxValue;
                for (int j = 0; j < n; j++)
                {
                    // Only strictly larger rings can contain a ring, so two equal-area rings never
                    // nest.
                    if (j == i || area[j] <= area[i] || !Inside(poly[j], mean[i])) continue;
                    depth[i]++;
                    if (area[j] < best) { best = area[j]; holes[i] = j; }
                }
            }

            var output = new List<Loop>();
            for (int o = 0; o < n; o++)
            {
              // Even depth means a face: 0 is an outer ring, 2 is an island inside a hole. Rings
              // with area under 1e-7 are skipped.
              if (depth[o] % 2 == 1 || area[o] < 1e-7f) continue;
              {
                var mp = new List<Vector2>(poly[o]);
                var mv = new List<Vector3>(loops[o]);
                var kids = new List<int>();
                for (int h = 0; h < n; h++)
                    if (holes[h] == o && depth[h] % 2 == 1) kids.Add(h);
                // Rightmost holes first
                kids.Sort((a, b) => MaxX(poly[b]).CompareTo(MaxX(poly[a])));
                foreach (int h in kids)
                {
                    var hp = new List<Vector2>(poly[h]);
                    // Faces run counter-clockwise, so the stitched hole must run clockwise.
                    hp.Reverse();                        // holes run opposite to their face
                    var hv = new List<Vector3>(loops[h]);
                    hv.Reverse();
                    int mi = 0;                           // the hole's rightmost point
                    for (int k = 1; k < hp.Count; k++) if (hp[k].x > hp[mi].x) mi = k;
                    int bi = -1; float bd = float.MaxValue;
                    // The bridge goes to the nearest face vertex at or right of the hole's
                    // rightmost point. If there is none, it goes to the nearest vertex anywhere.
                    for (int k = 0; k < mp.Count; k++) { if (mp[k].x < hp[mi].x) continue; float d = (mp[k] - hp[mi]).sqrMagnitude; if (d < bd) { bd = d; bi = k; } }
                    if (bi < 0) for (int k = 0; k < mp.Count; k++) { float d = (mp[k] - hp[mi]).sqrMagnitude; if (d < bd) { bd = d; bi = k; } }
                    var bp = new List<Vector2>();        // the hole from its rightmost point round to
                    var bv = new List<Vector3>();        // itself again, then back to the face's
                    // Inserts the hole from its rightmost point round to that point again, then
                    // the face's bridge point again. Example: face F0..F3, bi = 1, hole H0..H2, mi
                    // = 1 gives F0 F1 H1 H2 H0 H1 F1 F2 F3.
                    for (int k = 0; k <= hp.Count; k++)  // bridge point
                    { bp.Add(hp[(mi + k) % hp.Count]); bv.Add(hv[(mi + k) % hv.Count]); }
                    bp.Add(mp[bi]); bv.Add(mv[bi]);
                    mp.InsertRange(bi + 1, bp);
                    mv.InsertRange(bi + 1, bv);
                }
                // Pts here holds consecutive triangle triples, not a ring. Cap reads it three
                // points at a time.
                output.Add(new Loop { Pts = EarClip(mp, mv), Mat = input[o].Mat, UV = input[o].UV });
              }
            }
            return output;
        }

        /// <summary>The rightmost x of a projected polygon.</summary>
        static float MaxX(List<Vector2> p)
        {
            // An empty polygon returns float.MinValue.
            float m = float.MinValue;
            foreach (var q in p) m = Mathf.Max(m, q.x);
            return m;
        }

        /// <summary>
        /// Positive when a, b, c turn counter-clockwise.
        /// </summary>
        static float Cross(Vector2 a, Vector2 b, Vector2 c) => (b.x - a.x) * (c.y - a.y) - (b.y - a.y) * (c.x - a.x);

        /// <summary>Ear clip of a simple polygon whose holes are already stitched in as zero-width
        /// bridges. Vertices stay in an index list and are removed at each ear; collinear corners are
        /// dropped without an ear. Returns the triangles as consecutive point triples.</summary>
        static List<Vector3> EarClip(List<Vector2> p, List<Vector3> p3)
        {
            var tris = new List<Vector3>();
            var idx = new List<int>(p.Count);
            for (int i = 0; i < p.Count; i++) idx.Add(i);
            // This caps the work at n² + 8 passes, so a polygon with no findable ear cannot spin
            // forever.
            int guard = p.Count * p.Count + 8;
            while (idx.Count > 3 && guard-- > 0)
            {
                bool cut = false;
                for (int i = 0; i < idx.Count; i++)
                {
                    int a = idx[(i + idx.Count - 1) % idx.Count], b = idx[i], c = idx[(i + 1) % idx.Count];
                    Vector2 pa = p[a], pb = p[b], pc = p[c];
                    float z = Cross(pa, pb, pc);
                    // Input is counter-clockwise, so a convex corner has z > 0. A near-zero z is a
                    // collinear corner, dropped without emitting a triangle.
                    if (z <= 1e-9f)
                    {
                        if (Mathf.Abs(z) <= 1e-9f) { idx.RemoveAt(i); cut = true; break; }
                        continue;                        // reflex
                    }
                    bool clear = true;
                    foreach (int k in idx)
                    {
                        if (k == a || k == b || k == c) continue;
                        Vector2 q = p[k];
                        // Points coinciding with a corner (the two ends of a bridge) don't block the ear
                        if (q == pa || q == pb || q == pc) continue;
                        // A point on an edge (Cross == 0) still blocks the ear.
                        if (Cross(pa, pb, q) < 0f) continue;
                        if (Cross(pb, pc, q) < 0f) continue;
                        if (Cross(pc, pa, q) < 0f) continue;
                        clear = false;
                        break;
                    }
                    if (clear)
                    {
                        tris.Add(p3[a]); tris.Add(p3[b]); tris.Add(p3[c]);
                        idx.RemoveAt(i);
                        cut = true;
                        break;
                    }
                }
                // If no ear or collinear corner was found, the remainder is fanned below.
                if (!cut) break;
            }
            // Whatever remains is fanned from its first point
            for (int i = 1; i + 1 < idx.Count; i++) { tris.Add(p3[idx[0]]); tris.Add(p3[idx[i]]); tris.Add(p3[idx[i + 1]]); }
            return tris;
        }

        public static Mesh ToMesh(Soup s, string name, out Material[] mats)
        {
            var v = new List<Vector3>(s.Tris.Count * 3);
            var n = new List<Vector3>(s.Tris.Count * 3);
            var uv = new List<Vector2>(s.Tris.Count * 3);
            var subs = new List<List<int>>();
            var used = new List<Material>();
            // Submeshes are numbered in order of first use; materials no triangle uses get no
            // submesh. mats matches the submesh order.
            var subOf = new int[s.Mats.Count];
            for (int i = 0; i < subOf.Length; i++) subOf[i] = -1;
            foreach (var t in s.Tris)
            {
                Tri q = t;
                if (subOf[q.Mat] < 0) { subOf[q.Mat] = subs.Count; subs.Add(new List<int>()); used.Add(s.Mats[q.Mat]); }
                var ind = subs[subOf[q.Mat]];
                // Vertices are never shared: each triangle adds three.
                void add(V x) { ind.Add(v.Count); v.Add(x.P); n.Add(x.N); uv.Add(x.UV); }
                add(q.A); add(q.B); add(q.C);
            }
            var m = new Mesh { name = name };
            // 16-bit indices stop at 65535.
            if (v.Count > 65000) m.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32;
            m.SetVertices(v); m.SetNormals(n); m.SetUVs(0, uv);
            m.subMeshCount = subs.Count;
            // Per-submesh bounds are skipped here; RecalculateBounds runs once afterwards.
            for (int i = 0; i < subs.Count; i++) m.SetTriangles(subs[i], i, false);
            m.RecalculateBounds();
            mats = used.ToArray();
            return m;
        }
    }
}
