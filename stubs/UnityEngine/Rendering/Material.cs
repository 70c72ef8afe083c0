// Stand-in for Unity's Material, MaterialPropertyBlock and Shader property ids, written here from the game's callers; not the maker's code.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>Shader property names to ids (stable within a run, as in Unity).</summary>
    public class Shader : Object
    {
        static readonly Dictionary<string, int> ids = new Dictionary<string, int>();

        public static int PropertyToID(string name)
        {
            if (!ids.TryGetValue(name, out int id)) ids[name] = id = ids.Count + 1;
            return id;
        }
    }

    /// <summary>A material: named property values over the URP Lit shader's defaults.</summary>
    public class Material : Object
    {
        // URP Lit's colour and texture slots: _BaseColor is its main colour, _BaseMap its main texture.
        static readonly int BaseMap = Shader.PropertyToID("_BaseMap"), BaseColor = Shader.PropertyToID("_BaseColor");

        [NonSerialized] private Dictionary<int, object> values = new Dictionary<int, object>
        {
            [Shader.PropertyToID("_BaseColor")] = Color.white,
            [Shader.PropertyToID("_EmissionColor")] = Color.black,
            [Shader.PropertyToID("_BaseMap")] = null,
        };

        // Resources.Load makes its blank placeholder through a public parameterless constructor.
        public Material() { }

        public Material(Material source)
        {
            name = source.name;
            values = new Dictionary<int, object>(source.values);
        }

        public Color color { get => GetColor(BaseColor); set => SetColor(BaseColor, value); }
        public Texture mainTexture { get => GetTexture(BaseMap); set => SetTexture(BaseMap, value); }

        public bool HasProperty(int nameID) => values.ContainsKey(nameID);
        public void SetColor(string name, Color value) => values[Shader.PropertyToID(name)] = value;
        public void SetColor(int nameID, Color value) => values[nameID] = value;
        public void SetFloat(int nameID, float value) => values[nameID] = value;
        public Color GetColor(int nameID) => values.TryGetValue(nameID, out object v) && v is Color c ? c : Color.black;
        public void SetTexture(int nameID, Texture value) => values[nameID] = value;
        public Texture GetTexture(string name) => GetTexture(Shader.PropertyToID(name));
        Texture GetTexture(int nameID) => values.TryGetValue(nameID, out object v) ? v as Texture : null;
    }

    /// <summary>Per-renderer property overrides.</summary>
    public class MaterialPropertyBlock
    {
        private readonly Dictionary<int, object> values = new Dictionary<int, object>();

        public void SetColor(string name, Color value) => values[Shader.PropertyToID(name)] = value;
        public void SetColor(int nameID, Color value) => values[nameID] = value;
        public void SetTexture(string name, Texture value) => values[Shader.PropertyToID(name)] = value;
        internal void Clear() => values.Clear();

        internal void CopyFrom(MaterialPropertyBlock other)
        {
            values.Clear();
            foreach (var kv in other.values) values[kv.Key] = kv.Value;
        }
    }
}
