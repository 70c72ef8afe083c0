// Stand-in for Unity's Light, QualitySettings, GraphicsSettings and the render pipeline hooks, written here from the game's callers; not the maker's code.
using System;
using UnityEngine.Rendering;

namespace UnityEngine
{
    /// <summary>Kinds of light.</summary>
    public enum LightType { Point = 2 }

    /// <summary>Shadows a light casts.</summary>
    public enum LightShadows { None = 0 }

    /// <summary>A light: holds its settings.</summary>
    public class Light : Behaviour
    {
        public LightType type = LightType.Point;
        public float range = 10f, intensity = 1f;
        public Color color = Color.white;
        public LightShadows shadows;
    }

    /// <summary>The project's quality levels (Unity's URP template: Mobile, PC).</summary>
    public static class QualitySettings
    {
        static int level = 1;

        public static string[] names => new[] { "Mobile", "PC" };
        public static int vSyncCount { get; set; } = 1;

        public static int GetQualityLevel() => level;
        public static void SetQualityLevel(int index, bool applyExpensiveChanges = true) => level = Mathf.Clamp(index, 0, names.Length - 1);
    }
}

namespace UnityEngine.Rendering
{
    /// <summary>The project's pipeline settings: URP.</summary>
    public static class GraphicsSettings
    {
        static RenderPipelineAsset pipeline;

        public static RenderPipelineAsset currentRenderPipeline => pipeline ??= ScriptableObject.CreateInstance<Universal.UniversalRenderPipelineAsset>();
    }

    /// <summary>A render pipeline's settings asset.</summary>
    public class RenderPipelineAsset : ScriptableObject { }

    /// <summary>What a pipeline draws with (nothing here).</summary>
    public struct ScriptableRenderContext { }

    /// <summary>Pipeline events: a camera about to render.</summary>
    public static class RenderPipelineManager
    {
        public static event Action<ScriptableRenderContext, Camera> beginCameraRendering;

        internal static void RaiseBeginCamera(Camera camera) => beginCameraRendering?.Invoke(default, camera);
    }

    /// <summary>Reads a render texture back; nothing runs on a GPU here, so the request completes at once.</summary>
    public static class AsyncGPUReadback
    {
        public static AsyncGPUReadbackRequest Request(Texture src, int mipIndex, TextureFormat dstFormat, Action<AsyncGPUReadbackRequest> callback)
        {
            var req = new AsyncGPUReadbackRequest(src);
            callback?.Invoke(req);
            return req;
        }

        public static void WaitAllRequests() { }
    }

    /// <summary>A finished readback: the texture's pixels as RGBA bytes.</summary>
    public struct AsyncGPUReadbackRequest
    {
        private readonly byte[] bytes;

        internal AsyncGPUReadbackRequest(Texture src)
        {
            bytes = new byte[src.pixels.Length * 4];
            for (int i = 0; i < src.pixels.Length; i++)
            {
                Color32 c = src.pixels[i];
                bytes[i * 4] = c.r; bytes[i * 4 + 1] = c.g; bytes[i * 4 + 2] = c.b; bytes[i * 4 + 3] = c.a;
            }
        }

        public bool hasError => false;

        public Unity.Collections.NativeArray<T> GetData<T>(int layer = 0) where T : struct
            => new Unity.Collections.NativeArray<T>(System.Runtime.InteropServices.MemoryMarshal.Cast<byte, T>(bytes).ToArray());
    }
}

namespace Unity.Collections
{
    /// <summary>A native buffer (here a managed array) as a readback hands it out.</summary>
    public struct NativeArray<T> where T : struct
    {
        private readonly T[] items;

        internal NativeArray(T[] items) => this.items = items;

        public int Length => items.Length;

        public void CopyTo(T[] array) => Array.Copy(items, array, items.Length);
    }
}
