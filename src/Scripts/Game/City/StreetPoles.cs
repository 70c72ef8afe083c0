using System.Collections.Generic;
using UnityEngine;

namespace PelmeTec
{
    /// <summary>
    /// A roadside pole (street light, traffic light, parking meter, sign, motorway
    /// lighting column): it falls over, with a crash and dust, when a vehicle hits
    /// it fast enough.
    /// </summary>
    public class StreetPole : MonoBehaviour
    {
        public static readonly List<StreetPole> All = new List<StreetPole>();

        public int Id;
        public DamageKind Kind = DamageKind.Streetlight;
        [Tooltip("Local axis of the arm/lamp head; the fallen pole rolls so the arm lies flat instead of spearing the road.")]
        public Vector3 ArmAxis = Vector3.forward;
        /// <summary>Long things (fences, hedges): half their length along <see cref="ArmAxis"/>, from <see cref="HitCenter"/>. 0 = a single post.</summary>
        [Tooltip("Long things (fences, hedges): half their length along ArmAxis, from HitCenter. 0 = a single post.")]
        public float HalfLength;
        [Tooltip("Local offset of the footprint's middle from the pivot (fence panels pivot on one end).")]
        public Vector3 HitCenter;
        public float Height = 8f;
        [Tooltip("Truck speed (m/s) needed to knock it down; slower than this it just stops the truck.")]
        public float MinSpeed = 4.5f;
        [Tooltip("Truck speed kept after the hit (1 = sails through).")]
        public float Slowdown = 0.82f;
        [Tooltip("Panels fall flat to either side, never end-over-end along their length.")]
        public bool FallAcross;

        public bool Fallen { get; private set; }
        public float Tilt { get { return Vector3.Angle(transform.up, Vector3.up); } }
        public Vector3 Base { get { return home; } }
        /// <summary>World points along the footprint (at most 0.8 m apart along ArmAxis), at ground height.</summary>
        public Vector3[] HitPoints { get; private set; }

        public float FallTime = 1.05f;
        /// <summary>
        /// Negative means no fall animation is running.
        /// </summary>
        private float t = -1f;
        private Vector3 home;
        private Quaternion homeRot, fallRot;
        private Collider[] cols;

        private ImpactSound Sound
        {
            get
            {
                switch (Kind)
                {
                    case DamageKind.StreetSign: case DamageKind.Tree: case DamageKind.Fence: case DamageKind.Hedge: case DamageKind.Umbrella: return ImpactSound.Wood;
                    case DamageKind.Memorial: return ImpactSound.Heavy;
                    default: return ImpactSound.Metal;
                }
            }
        }

        private void Awake()
        {
            // Captured once here; moving the pole after Awake does not move Base, HitPoints or the
            // fall pivot.
            home = transform.position;
            homeRot = transform.rotation;
            cols = GetComponentsInChildren<Collider>();
            // Posts up to 0.6 m half-length get one point; longer runs get an odd count spaced at
            // most 0.8 m. Example: HalfLength 2 gives ceil(2/0.8)*2+1 = 7 points, 0.67 m apart.
            int n = HalfLength > 0.6f ? Mathf.CeilToInt(HalfLength / 0.8f) * 2 + 1 : 1;
            HitPoints = new Vector3[n];
            Vector3 hc = transform.TransformPoint(HitCenter);
            Vector3 axis = homeRot * ArmAxis;
            hc.y = home.y; // base height, not the centroid of a tall pole
            for (int i = 0; i < n; i++)
                HitPoints[i] = n == 1 ? hc : hc + axis * Mathf.Lerp(-HalfLength, HalfLength, i / (n - 1f));
        }

        private void OnEnable() { All.Add(this); }
        private void OnDisable() { All.Remove(this); }

        /// <summary>Knock it down, rolling toward world compass <paramref name="yaw"/>.</summary>
        public void Fall(float yaw, bool animate)
        {
            // Repeat hits on a fallen pole do nothing until Restore.
            if (Fallen) return;
            Fallen = true;
            Vector3 dir = Quaternion.Euler(0f, yaw, 0f) * Vector3.forward;
            Vector3 axis = homeRot * ArmAxis;
            axis.y = 0f;
            if (FallAcross && axis.sqrMagnitude > 0.01f)
            {
                // Panels flop to whichever side the hit pushes them, never
                // the long way along their own run.
                Vector3 a = Vector3.Cross(Vector3.up, axis.normalized);
                dir = Vector3.Dot(dir, a) >= 0f ? a : -a;
            }
            Vector3 f = Vector3.Cross(Vector3.up, dir);
            // Never screw the pole (or the long part of a panel) back upright-twisted:
            // roll it about the travel direction so its long axis ends up horizontal.
            if (axis.sqrMagnitude > 0.01f && Vector3.Dot(axis, f) < 0f) f = -f;
            // The right-hand factor turns ArmAxis to forward; the left turns that to f and local
            // up to dir, so the pole lies along dir with its arm flat along f. ArmAxis must not be
            // parallel to local up, or the look rotation has no defined roll.
            fallRot = Quaternion.LookRotation(f, dir) * Quaternion.Inverse(Quaternion.LookRotation(ArmAxis, Vector3.up));
            // The fallen pole no longer blocks traffic; the null check skips colliders destroyed
            // since Awake.
            foreach (Collider c in cols) if (c) c.enabled = false;

            if (animate)
            {
                t = 0f;
                // With an odd point count, the middle entry is the footprint centre.
                Vector3 p = HitPoints[HitPoints.Length / 2];
                Sfx.Impact(Sound, p + Vector3.up, 1f);
                if (Kind == DamageKind.Tree || Kind == DamageKind.Hedge) Fx.Chips(p + Vector3.up * 1.2f, new Color(0.35f, 0.6f, 0.25f));
                else if (Kind == DamageKind.Fence) Fx.Chips(p + Vector3.up * 0.6f, new Color(0.8f, 0.78f, 0.72f));
                else if (Kind == DamageKind.PhoneBooth || Kind == DamageKind.BusShelter) { Fx.Chips(p + Vector3.up * 1.5f, new Color(0.75f, 0.9f, 1f)); Fx.Dust(p + Vector3.up * 0.3f); }
                else Fx.Dust(p + Vector3.up * 0.3f);
                if (DamageCatalog.Billing) DamagePopup.Show(p + Vector3.up * Mathf.Min(Height, 3f), Kind);
            }
            else Pose(1f);
        }

        /// <summary>Put it back upright.</summary>
        public void Restore()
        {
            if (!Fallen) return;
            Fallen = false;
            t = -1f;
            // Also cancels a fall still animating, since t is reset first.
            transform.SetPositionAndRotation(home, homeRot);
            foreach (Collider c in cols) if (c) c.enabled = true;
        }

        private void Update()
        {
            if (t < 0f) return;
            t += Time.deltaTime;
            float q = Mathf.Clamp01(t / FallTime);
            float eased = q * q * q; // accelerate, as a tipping thing does
            // Dips back toward upright by at most 5%, peaking 0.175 s after landing and returning
            // to flat by 0.35 s.
            if (t > FallTime) eased = 1f - Mathf.Sin(Mathf.Clamp01((t - FallTime) / 0.35f) * Mathf.PI) * 0.05f; // settle bounce
            Pose(eased);
            // Fires Landed once, on the first frame whose time crosses FallTime.
            if (q >= 1f && t - Time.deltaTime < FallTime) Landed();
            // Snaps to the exact fallen pose; t = -1 stops further updates.
            if (t > FallTime + 0.35f) { Pose(1f); t = -1f; }
        }

        private void Landed()
        {
            Vector3 tip = home + fallRot * Vector3.up * Height * 0.8f;
            bool big = Height > 3f;
            if (Kind == DamageKind.Tree || Kind == DamageKind.Hedge)
            {
                Sfx.Impact(ImpactSound.Wood, tip, 1f);
                Sfx.PlayAt(SfxId.Sweep, tip, 0.9f, 0.6f, 0f);
                Fx.Chips(tip, new Color(0.35f, 0.6f, 0.25f));
                Fx.Dust(home + (tip - home) * 0.5f);
            }
            else if (big)
            {
                Sfx.PlayAt(SfxId.PoleCrash, tip, 1f, Random.Range(0.9f, 1.05f), 0f);
                Fx.Dust(tip);
                Fx.Dust(home + (tip - home) * 0.5f);
            }
            else { Sfx.Impact(Sound, tip, 0.8f); Fx.Dust(tip); }
            // Only tall poles landing within 20 m of the camera shake it.
            if (big && PlayerCameraRig.Current && Vector3.Distance(PlayerCameraRig.Current.transform.position, tip) < 20f) PlayerCameraRig.Current.Shake(0.3f);
        }

        private void Pose(float f)
        {
            transform.rotation = Quaternion.SlerpUnclamped(homeRot, fallRot, f);
            transform.position = home + Vector3.up * (0.14f * Mathf.Clamp01(f));
        }
    }
}
