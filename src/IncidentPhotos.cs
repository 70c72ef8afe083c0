using System.Collections.Generic;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace PelmeTec
{
    /// <summary>The polaroid wall on the results board: stills of the shift's moments (jobs
    /// signed off, townsfolk bowled over, coworkers knocked out), the weightiest three kept.
    /// Each load of the town starts a new wall.</summary>
    public static class IncidentPhotos
    {
        public class Photo
        {
            public Texture Tex;
            public string Caption;
            public int Weight;
        }

        const int Kept = 3;
        const int W = 286, H = 161;   // the polaroid's picture
        static readonly List<Photo> photos = new List<Photo>();
        public static IReadOnlyList<Photo> Photos => photos;

        /// <summary>
        /// Runs on first use of the class; after that, every scene load empties the wall.
        /// </summary>
        static IncidentPhotos() => SceneManager.sceneLoaded += (_, __) => photos.Clear();

        /// Takes a still of `at` if it would make the wall; only while on shift.
        public static void Snap(Vector3 at, string caption, int weight)
        {
            var sm = ShiftManager.Instance;
            if (!sm || !sm.OnShift) return;
            // A full wall skips anything not heavier than its lightest photo before rendering, so
            // ties keep the older photo.
            if (photos.Count >= Kept && weight <= photos[photos.Count - 1].Weight) return;
            photos.Add(new Photo { Tex = Shoot(at), Caption = caption, Weight = weight });
            // Heaviest first, so the last entry is the lightest, and RemoveAt(Kept) drops the
            // fourth.
            photos.Sort((a, b) => b.Weight.CompareTo(a.Weight));
            if (photos.Count > Kept) photos.RemoveAt(Kept);
        }

        // From a few metres back and up, the way the player's camera would frame it.
        static Texture Shoot(Vector3 at)
        {
            var main = Camera.main;
            // Height is dropped, so only the 2.5 m lift sets it. With the target at the origin and
            // the main camera at (3, 10, 4), the photo camera sits at (3, 2.5, 4). A main camera
            // straight above gives a zero direction and a shot straight down.
            Vector3 back = main ? main.transform.position - at : new Vector3(-4f, 0f, -4f);
            back.y = 0f;
            var cam = new GameObject("PhotoCam").AddComponent<Camera>();
            cam.fieldOfView = 50f;
            cam.transform.position = at + back.normalized * 5f + Vector3.up * 2.5f;
            cam.transform.LookAt(at);
            var rt = new RenderTexture(W, H, 24);
            cam.targetTexture = rt;
            cam.Render();
            // ReadPixels reads the active render texture, which is cleared again right after.
            RenderTexture.active = rt;
            var tex = new Texture2D(W, H, TextureFormat.RGB24, false);
            tex.ReadPixels(new Rect(0, 0, W, H), 0, 0);
            tex.Apply();
            RenderTexture.active = null;
            cam.targetTexture = null;
            Object.Destroy(rt);
            Object.Destroy(cam.gameObject);
            return tex;
        }
    }
}
