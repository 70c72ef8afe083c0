// Stand-in for Unity's renderers and MeshFilter, written here from the game's callers; not the maker's code.
using System;
using UnityEngine.Rendering;

namespace UnityEngine.Rendering
{
    /// <summary>Whether a renderer casts shadows.</summary>
    public enum ShadowCastingMode { Off = 0, On = 1 }
}

namespace UnityEngine
{
    /// <summary>A renderer: holds its materials, property block and shadow settings; its bounds follow its mesh.</summary>
    public class Renderer : Component
    {
        public bool enabled = true;
        public ShadowCastingMode shadowCastingMode = ShadowCastingMode.On;
        public bool receiveShadows = true;
        public Material[] sharedMaterials = new Material[0];
        [NonSerialized] private bool instanced;
        [NonSerialized] private MaterialPropertyBlock block;

        public Material sharedMaterial
        {
            get => sharedMaterials.Length > 0 ? sharedMaterials[0] : null;
            set
            {
                if (sharedMaterials.Length == 0) sharedMaterials = new Material[1];
                sharedMaterials[0] = value;
            }
        }

        /// <summary>This renderer's own copy of its first material (made on first use, as Unity does).</summary>
        public Material material
        {
            get
            {
                if (!instanced && sharedMaterial)
                {
                    sharedMaterial = new Material(sharedMaterial) { name = sharedMaterial.name + " (Instance)" };
                    instanced = true;
                }
                return sharedMaterial;
            }
            set { sharedMaterial = value; instanced = true; }
        }

        public void SetPropertyBlock(MaterialPropertyBlock properties)
        {
            // Unity accepts null here and clears the renderer's block, but this stub passes
            // properties straight to CopyFrom without checking for null.
            block ??= new MaterialPropertyBlock();
            block.CopyFrom(properties);
        }

        public void GetPropertyBlock(MaterialPropertyBlock dest)
        {
            if (block != null) dest.CopyFrom(block); else dest.Clear();
        }

        /// <summary>World bounds: the local mesh bounds through the transform (a point at the position without a mesh).</summary>
        public Bounds bounds
        {
            get
            {
                Mesh m = LocalMesh;
                return m ? WorldBounds(transform, m.bounds.center, m.bounds.extents) : new Bounds(transform.position, Vector3.zero);
            }
        }

        internal virtual Mesh LocalMesh => null;

        /// <summary>The axis-aligned box around a local box (centre c, half size e) taken through t.</summary>
        internal static Bounds WorldBounds(Transform t, Vector3 c, Vector3 e)
        {
            // The centre and the box's half axes, taken up the hierarchy in one walk (queries read many bounds);
            // the box around the axes reaches the sum of their sizes on each world axis.
            Vector3 x = new Vector3(e.x, 0f, 0f), y = new Vector3(0f, e.y, 0f), z = new Vector3(0f, 0f, e.z);
            for (; t != null; t = t.parent)
            {
                Quaternion r = t.localRotation;
                Vector3 s = t.localScale;
                c = r * Vector3.Scale(s, c) + t.localPosition;
                x = r * Vector3.Scale(s, x);
                y = r * Vector3.Scale(s, y);
                z = r * Vector3.Scale(s, z);
            }
            return new Bounds(c, 2f * new Vector3(Mathf.Abs(x.x) + Mathf.Abs(y.x) + Mathf.Abs(z.x),
                Mathf.Abs(x.y) + Mathf.Abs(y.y) + Mathf.Abs(z.y), Mathf.Abs(x.z) + Mathf.Abs(y.z) + Mathf.Abs(z.z)));
        }
    }

    /// <summary>Draws the MeshFilter's mesh.</summary>
    public class MeshRenderer : Renderer
    {
        internal override Mesh LocalMesh
        {
            get
            {
                var mf = GetComponent<MeshFilter>();
                return mf ? mf.sharedMesh : null;
            }
        }
    }

    /// <summary>A skinned mesh with its bones.</summary>
    public class SkinnedMeshRenderer : Renderer
    {
        public Mesh sharedMesh;
        public Transform[] bones = new Transform[0];

        internal override Mesh LocalMesh => sharedMesh;
    }

    /// <summary>Holds the mesh a MeshRenderer draws.</summary>
    public class MeshFilter : Component
    {
        public Mesh sharedMesh;
    }
}
