using System.Collections.Generic;
using UnityEngine;

namespace PelmeTec
{
    public class WaterPatch : MonoBehaviour
    {
        public static readonly List<WaterPatch> All = new List<WaterPatch>();
        const int Bins = 32;
        Renderer rend;
        float[] edge;  // edge[i] = shore distance from mesh-local centre; bin i covers
                       // azimuth [2πi/Bins, 2π(i+1)/Bins).
        Bounds bounds;  // renderer.bounds cached once per frame.

        void Awake()
        {
            rend = GetComponent<Renderer>();
            var mf = GetComponent<MeshFilter>();
            // A missing or unreadable mesh leaves edge null, and Wet then falls back to the bounds
            // ellipse.
            if (!mf || !mf.sharedMesh || !mf.sharedMesh.isReadable) return;
            edge = new float[Bins];
            foreach (var v in mf.sharedMesh.vertices)
            {
                int b = Bin(v.x, v.z);
                edge[b] = Mathf.Max(edge[b], Mathf.Sqrt(v.x * v.x + v.z * v.z));
            }

            // Empty bins take the larger of their neighbours' distances.
            var pre = (float[])edge.Clone();
            // Reading from pre lets only originally measured bins fill gaps, one bin deep; an
            // empty bin whose two neighbours were also empty stays 0 and never reports wet.
            for (int b = 0; b < Bins; b++)
                if (pre[b] == 0) edge[b] = Mathf.Max(pre[(b + Bins - 1) % Bins], pre[(b + 1) % Bins]);
        }

        Bounds Bounds { get { if (boundsFrame != Time.frameCount) { boundsFrame = Time.frameCount; bounds = rend.bounds; }
                              return bounds; } }
        int boundsFrame = -1;

        void OnEnable()  { All.Add(this); }
        void OnDisable() { All.Remove(this); }

        static int Bin(float x, float z)
        {
            // Atan2 gives -π..π, so the +1 keeps the value positive before truncation and the
            // modulo folds it back; e.g. angle -π/2 gives (-0.25+1)·32 = 24, angle π gives 48 % 32
            // = 16.
            return (int)((Mathf.Atan2(z, x) / (Mathf.PI * 2) + 1) * Bins) % Bins;
        }

        // Vertical distance bounds both paths. The XZ box test is the cheap early-
        // out that runs first; the shape test only runs once it passes.
        public static bool Wet(Vector3 p)
        {
            foreach (var w in All)
            {
                if (!w || !w.rend || !w.rend.enabled) continue;
                var b = w.Bounds;
                // The 0.2 extents.x minimum also guards the division by extents.x below.
                if (Mathf.Abs(p.y - b.center.y) > 0.6f || b.extents.x < 0.2f) continue;

                if (p.x < b.min.x || p.x > b.max.x || p.z < b.min.z || p.z > b.max.z) continue;

                if (w.edge == null)
                {
                    float dx = (p.x - b.center.x) / b.extents.x;
                    float dz = (p.z - b.center.z) / Mathf.Max(0.1f, b.extents.z);
                    // The 0.8 limit on the squared radius is about 0.89 of the extents.
                    if (dx * dx + dz * dz < 0.8f) return true;
                    continue;
                }

                var local = w.transform.InverseTransformPoint(p);
                // Shrinking the radius to 92% keeps points just inside the shoreline dry; squared
                // lengths are compared to skip a square root.
                float e = w.edge[Bin(local.x, local.z)] * 0.92f;
                if (local.x * local.x + local.z * local.z < e * e) return true;
            }
            return false;
        }

        public static void Wake(Vector3 p, float speed, ref bool wet)
        {
            bool now = speed > 2.5f && All.Count > 0 && Wet(p);
            // The splash sound plays only on the dry-to-wet change; the caller keeps wet between
            // calls.
            if (now && !wet) Sfx.PlayAt(SfxId.Splash, p, Mathf.Clamp01(speed / 12f), Random.Range(0.8f,1f), 40f);
            if (now) Fx.Splash(p + Vector3.up * 0.2f);
            wet = now;
        }
    }

    public class WaterVolume : MonoBehaviour
    {
        public static readonly List<WaterVolume> All = new List<WaterVolume>();
        public Rect Area;         // XZ rect
        public float SurfaceY = -1.4f, BedY = -3f;
        void OnEnable()  { All.Add(this); }
        void OnDisable() { All.Remove(this); }
        public bool Contains(Vector3 p) => p.x > Area.xMin && p.x < Area.xMax
                                        && p.z > Area.yMin && p.z < Area.yMax
                                        && p.y < SurfaceY + 1.2f && p.y > BedY - 1f;
        public static WaterVolume At(Vector3 p)
        { foreach (var w in All) if (w && w.Contains(p)) return w; return null; }

        // Buoyancy: an upward acceleration that grows with depth below the surface,
        // capped once the body is well submerged.
        public static bool Float(Rigidbody rb, float t)
        {
            if (!rb || rb.isKinematic) return false;
            var p = rb.worldCenterOfMass; var w = At(p);
            if (!w) return false;
            var surface = w.SurfaceY - p.y;
            if (surface < -0.3f) return false;
            // At the surface the push is 0.3·26 = 7.8, rising to 1.2·26 = 31.2 from 0.9 m below
            // it.
            float snap = Mathf.Clamp(surface + 0.3f, 0f, 1.2f) * 26f;
            rb.AddForce(Vector3.up * snap, ForceMode.Acceleration);
            // Current: drag, stronger vertical damping, a gentle push along z and a
            // small sideways sinusoid.
            var v = rb.linearVelocity;
            rb.AddForce(new Vector3(-v.x * 0.9f, -v.y * 2.5f, -v.z * 0.9f)
                        + new Vector3(Mathf.Sin(t * 0.7f + p.z) * 0.25f, 0f, 0.12f), ForceMode.Acceleration);
            rb.angularVelocity *= 0.97f;
            return true;
        }
        // Nearest bank: 0.9m out past the closer x side of the area, with z clamped
        // one metre inside the area's ends.
        public Vector3 Bank(Vector3 p)
        {
            float du = p.x - Area.xMin, dd = Area.xMax - p.x;
            return new Vector3(du < dd ? Area.xMin - 0.9f : Area.xMax + 0.9f, 0.1f,
                Mathf.Clamp(p.z, Area.yMin + 1, Area.yMax - 1));
        }
    }
}
