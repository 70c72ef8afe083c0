// Stand-in for Unity's Mesh, written here from the game's callers; not the maker's code.
using System.Collections.Generic;

namespace UnityEngine.Rendering
{
    /// <summary>The width of a mesh's indices (held only).</summary>
    public enum IndexFormat { UInt16 = 0, UInt32 = 1 }
}

namespace UnityEngine
{
    /// <summary>How a submesh's indices are read.</summary>
    public enum MeshTopology { Triangles = 0 }

    /// <summary>Skin weights of one vertex.</summary>
    public struct BoneWeight
    {
        public int boneIndex0;
    }

    /// <summary>Vertices, normals, uvs and per-submesh triangles, with their bounds.</summary>
    public class Mesh : Object
    {
        private List<Vector3> verts = new List<Vector3>(), norms = new List<Vector3>();
        private List<Vector2> uvs = new List<Vector2>();
        private List<List<int>> subs = new List<List<int>> { new List<int>() };
        private Bounds box;

        public UnityEngine.Rendering.IndexFormat indexFormat;
        public BoneWeight[] boneWeights = new BoneWeight[0];
        public Matrix4x4[] bindposes = new Matrix4x4[0];

        /// <summary>
        /// Always true here; Unity reports false for a mesh imported without read/write access.
        /// </summary>
        public bool isReadable => true;
        public Bounds bounds => box;
        public Vector3[] vertices => verts.ToArray();

        /// <summary>Every submesh's triangles, one after another.</summary>
        public int[] triangles
        {
            get
            {
                var all = new List<int>();
                foreach (var s in subs) all.AddRange(s);
                return all.ToArray();
            }
        }

        public int subMeshCount
        {
            get => subs.Count;
            set
            {
                while (subs.Count < value) subs.Add(new List<int>());
                if (subs.Count > value) subs.RemoveRange(value, subs.Count - value);
            }
        }

        /// <summary>
        /// Always Triangles here; Unity returns the topology each submesh was set with.
        /// </summary>
        public MeshTopology GetTopology(int submesh) => MeshTopology.Triangles;

        public void GetVertices(List<Vector3> into) { into.Clear(); into.AddRange(verts); }
        public void GetNormals(List<Vector3> into) { into.Clear(); into.AddRange(norms); }
        /// <summary>
        /// The channel is ignored: all channels share one uv list, unlike Unity's separate
        /// channels.
        /// </summary>
        public void GetUVs(int channel, List<Vector2> into) { into.Clear(); into.AddRange(uvs); }
        public void GetTriangles(List<int> into, int submesh) { into.Clear(); into.AddRange(subs[submesh]); }

        public void SetVertices(List<Vector3> inVertices) => verts = new List<Vector3>(inVertices);
        public void SetNormals(List<Vector3> inNormals) => norms = new List<Vector3>(inNormals);
        public void SetUVs(int channel, List<Vector2> inUVs) => uvs = new List<Vector2>(inUVs);

        public void SetTriangles(List<int> inTriangles, int submesh, bool calculateBounds = true)
        {
            subs[submesh] = new List<int>(inTriangles);
            if (calculateBounds) RecalculateBounds();
        }

        public void RecalculateBounds()
        {
            box = verts.Count > 0 ? new Bounds(verts[0], Vector3.zero) : default;
            foreach (var v in verts) box.Encapsulate(v);
        }

        /// <summary>A coarse mesh with the Unity primitive's size (for GameObject.CreatePrimitive).</summary>
        internal static Mesh Primitive(PrimitiveType type)
        {
            var m = new Mesh { name = type.ToString() };
            switch (type)
            {
                case PrimitiveType.Quad: m.Grid(1f); break;
                case PrimitiveType.Plane: m.Grid(10f); break;
                // This cube has four sides but no top or bottom, and the plane is one quad;
                // Unity's cube has six faces and its plane a ten-by-ten grid.
                case PrimitiveType.Cube: m.Lathe(4, new[] { -0.5f, 0.5f }, new[] { 0.5f * Mathf.Sqrt(2f), 0.5f * Mathf.Sqrt(2f) }, 45f); break;
                case PrimitiveType.Cylinder: m.Lathe(8, new[] { -1f, 1f }, new[] { 0.5f, 0.5f }, 0f); break;
                case PrimitiveType.Capsule: m.Lathe(8, new[] { -1f, -0.5f, 0.5f, 1f }, new[] { 0f, 0.5f, 0.5f, 0f }, 0f); break;
                default: m.Lathe(8, new[] { -0.5f, -0.35f, 0f, 0.35f, 0.5f }, new[] { 0f, 0.35f, 0.5f, 0.35f, 0f }, 0f); break;
            }
            m.RecalculateBounds();
            return m;
        }

        // A flat square of the given side in the primitive's plane (XY for a quad, XZ for a plane).
        void Grid(float side)
        {
            float h = side * 0.5f;
            bool plane = side > 1f;
            foreach (var (x, y) in new[] { (-h, -h), (h, -h), (-h, h), (h, h) })
            {
                verts.Add(plane ? new Vector3(x, 0f, y) : new Vector3(x, y, 0f));
                norms.Add(plane ? Vector3.up : Vector3.back);
                uvs.Add(new Vector2(x / side + 0.5f, y / side + 0.5f));
            }
            subs[0].AddRange(new[] { 0, 2, 1, 2, 3, 1 });
        }

        // Rings of `sides` points around Y at the given heights and radii, joined by quads.
        void Lathe(int sides, float[] ys, float[] radii, float turn)
        {
            for (int r = 0; r < ys.Length; r++)
                for (int s = 0; s < sides; s++)
                {
                    float a = (turn + 360f * s / sides) * Mathf.Deg2Rad;
                    var dir = new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a));
                    verts.Add(dir * radii[r] + Vector3.up * ys[r]);
                    norms.Add(dir);
                    uvs.Add(new Vector2(s / (float)sides, r / (float)(ys.Length - 1)));
                }
            for (int r = 0; r + 1 < ys.Length; r++)
                for (int s = 0; s < sides; s++)
                {
                    int a = r * sides + s, b = r * sides + (s + 1) % sides;
                    subs[0].AddRange(new[] { a, a + sides, b, b, a + sides, b + sides });
                }
        }
    }
}
