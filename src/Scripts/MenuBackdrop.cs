using UnityEngine;

namespace PelmeTec
{
    /// <summary>Attach to a station mesh in the menu scene. Slowly drifts and spins it, and eases
    /// to a close-up when the player opens the customiser (Wardrobe).
    /// Purely cosmetic; exists so the backdrop station doesn't sit dead-still.</summary>
    public class MenuBackdrop : MonoBehaviour
    {
        public Renderer[] Beacons;
        public Transform CloseUp;
        public static bool Wardrobe;
        private static readonly int Emission = Shader.PropertyToID("_EmissionColor");

        private Vector3 basePos;
        private Quaternion baseRot;
        private float blend;
        private Material[] beaconMats;
        /// <summary>
        /// -1 matches neither phase, so the first Update always writes a colour.
        /// </summary>
        private int lit = -1;

        private void Start()
        {
            // Drift is an offset from this starting pose, and it overwrites the transform every
            // frame.
            basePos = transform.position;
            baseRot = transform.rotation;
            // Static fields outlive the scene, so a true left over from an earlier visit is
            // cleared here.
            Wardrobe = false;
            if (Beacons == null) return;
            beaconMats = new Material[Beacons.Length];
            for (int i = 0; i < Beacons.Length; i++)
                if (Beacons[i]) beaconMats[i] = Beacons[i].material; // instance; ours alone
        }

        /// <summary>
        /// Renderer.material made per-object copies in Start, and those copies are destroyed here.
        /// </summary>
        private void OnDestroy()
        {
            if (beaconMats != null)
                foreach (Material m in beaconMats)
                    if (m) Destroy(m);
        }

        private void Update()
        {
            float t = Time.time;
            // gentle drift: layered sines at unrelated rates, never obviously a loop
            Vector3 p = basePos + new Vector3(Mathf.Sin(t * 0.13f) * 1.2f,
                                              Mathf.Sin(t * 0.21f) * 0.3f,
                                              Mathf.Cos(t * 0.11f) * 0.8f);
            Quaternion r = baseRot * Quaternion.Euler(Mathf.Sin(t * 0.17f) * 0.6f,
                                                      Mathf.Sin(t * 0.09f) * 1.5f, 0f);

            // close-up blend: settle into the framed shot
            blend = Mathf.MoveTowards(blend, Wardrobe && CloseUp ? 1f : 0f, Time.deltaTime * 1.4f);
            if (CloseUp && blend > 0f)
            {
                // blend moves at 1.4 per second, so a full switch takes about 0.71 s. SmoothStep
                // eases both ends.
                float e = Mathf.SmoothStep(0f, 1f, blend);
                p = Vector3.Lerp(p, CloseUp.position + new Vector3(0f,
                                 Mathf.Sin(t * 0.3f) * 0.05f, 0f), e); // micro-bob reads as alive
                r = Quaternion.Slerp(r, CloseUp.rotation, e);
            }
            transform.SetPositionAndRotation(p, r);

            // beacons: all blink together on their material instances — switch only on change
            int phase = Mathf.Repeat(t * 2.5f, 1f) < 0.5f ? 1 : 0;
            // The blink cycle lasts 0.4 s (t * 2.5), lit for the first 0.2 s. Returning early here
            // is fine because the transform is already set above.
            if (phase == lit || beaconMats == null) return;
            lit = phase;
            Color c = phase == 1 ? new Color(1f, 0.55f, 0.05f) * 4f : new Color(0.3f, 0.12f, 0f);
            foreach (Material m in beaconMats)
                if (m) m.SetColor(Emission, c);
        }
    }
}
