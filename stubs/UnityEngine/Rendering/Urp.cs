// Stand-in for Unity's URP (volumes, overrides, pipeline asset, camera data), written here from the game's callers; not the maker's code.
using System;
using System.Collections.Generic;

namespace UnityEngine.Rendering
{
    /// <summary>A post-processing volume: holds its profile, weight and priority.</summary>
    public class Volume : Behaviour
    {
        public bool isGlobal = true;
        public float priority;
        public float weight = 1f;
        public VolumeProfile sharedProfile;
        [NonSerialized] private VolumeProfile instanced;

        /// <summary>This volume's own copy of the shared profile, made on first use (as in Unity).</summary>
        public VolumeProfile profile
        {
            get
            {
                if (instanced) return instanced;
                instanced = ScriptableObject.CreateInstance<VolumeProfile>();
                if (sharedProfile)
                    foreach (var c in sharedProfile.components) instanced.components.Add(Instantiate(c));
                return instanced;
            }
            set => instanced = value;
        }

        public bool HasInstantiatedProfile() => instanced;
    }

    /// <summary>A set of overrides.</summary>
    public class VolumeProfile : ScriptableObject
    {
        public List<VolumeComponent> components = new List<VolumeComponent>();

        public T Add<T>(bool overrides = false) where T : VolumeComponent
        {
            var c = CreateInstance<T>();
            foreach (var p in c.Parameters()) p.overrideState = overrides;
            components.Add(c);
            return c;
        }

        public bool TryGet<T>(out T component) where T : VolumeComponent
        {
            foreach (var c in components)
                if (c is T t) { component = t; return true; }
            component = null;
            return false;
        }
    }

    /// <summary>One override (Bloom, DepthOfField...) with its parameters.</summary>
    public class VolumeComponent : ScriptableObject
    {
        public bool active = true;

        internal IEnumerable<VolumeParameter> Parameters()
        {
            foreach (var f in GetType().GetFields())
                if (f.GetValue(this) is VolumeParameter p) yield return p;
        }
    }

    /// <summary>A parameter's override flag.</summary>
    [Serializable]
    public abstract class VolumeParameter
    {
        public bool overrideState;
    }

    /// <summary>A parameter's value; Override sets it and marks it overridden.</summary>
    [Serializable]
    public class VolumeParameter<T> : VolumeParameter
    {
        public T value;

        public VolumeParameter(T value) => this.value = value;

        public void Override(T x)
        {
            overrideState = true;
            value = x;
        }
    }
}

namespace UnityEngine.Rendering.Universal
{
    /// <summary>URP depth of field modes.</summary>
    public enum DepthOfFieldMode { Off = 0, Gaussian = 1 }

    /// <summary>URP camera anti-aliasing modes.</summary>
    public enum AntialiasingMode { None = 0, SubpixelMorphologicalAntiAliasing = 2 }

    /// <summary>URP's depth of field override, with URP's defaults.</summary>
    public class DepthOfField : VolumeComponent
    {
        public VolumeParameter<DepthOfFieldMode> mode = new VolumeParameter<DepthOfFieldMode>(DepthOfFieldMode.Off);
        public VolumeParameter<float> gaussianStart = new VolumeParameter<float>(10f);
        public VolumeParameter<float> gaussianEnd = new VolumeParameter<float>(30f);
        public VolumeParameter<float> gaussianMaxRadius = new VolumeParameter<float>(1f);
        public VolumeParameter<bool> highQualitySampling = new VolumeParameter<bool>(false);
    }

    /// <summary>The URP asset's settings the game changes.</summary>
    public class UniversalRenderPipelineAsset : RenderPipelineAsset
    {
        public float renderScale = 1f;
    }

    /// <summary>URP's per-camera settings.</summary>
    public class UniversalAdditionalCameraData : MonoBehaviour
    {
        public bool renderPostProcessing;
        public AntialiasingMode antialiasing;
        public bool renderShadows = true;
    }
}
