// Stand-in for Unity's Camera (projection math), written here from the game's callers; not the maker's code.
using UnityEngine.Rendering;

namespace UnityEngine
{
    /// <summary>A camera: real perspective/orthographic projection onto the screen (or its target texture); nothing is drawn.</summary>
    public class Camera : Behaviour
    {
        public float fieldOfView = 60f;
        public float nearClipPlane = 0.3f, farClipPlane = 1000f;
        public float depth;
        public bool orthographic;
        public float orthographicSize = 5f;
        public RenderTexture targetTexture;

        /// <summary>The first enabled camera tagged MainCamera.</summary>
        public static Camera main
        {
            get
            {
                foreach (var c in FindObjectsByType<Camera>(FindObjectsSortMode.None))
                    if (c.isActiveAndEnabled && c.gameObject.tag == "MainCamera") return c;
                return null;
            }
        }

        int PixelWidth => targetTexture ? targetTexture.width : Screen.width;
        int PixelHeight => targetTexture ? targetTexture.height : Screen.height;

        /// <summary>Screen pixels from the bottom left; z is the distance in front of the camera.</summary>
        public Vector3 WorldToScreenPoint(Vector3 position)
        {
            var t = transform;
            Vector3 local = Quaternion.Inverse(t.rotation) * (position - t.position);
            float aspect = PixelWidth / (float)PixelHeight;
            float x, y;
            if (orthographic)
            {
                x = local.x / (orthographicSize * aspect);
                y = local.y / orthographicSize;
            }
            else
            {
                float f = 1f / Mathf.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad);
                x = local.x * f / (aspect * local.z);
                y = local.y * f / local.z;
            }
            return new Vector3((x + 1f) * 0.5f * PixelWidth, (y + 1f) * 0.5f * PixelHeight, local.z);
        }

        /// <summary>Nothing is drawn here; the pipeline's per-camera event still fires.</summary>
        public void Render() => RenderPipelineManager.RaiseBeginCamera(this);
    }
}
