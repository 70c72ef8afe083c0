using UnityEngine;

namespace PelmeTec
{
    // Googly eyes: each pupil is a child of its eye. Per frame it is pulled along gravity and
    // opposite the body's acceleration (from our own velocity), so it heads for the bottom of the
    // eyeball and wobbles back and forth instead of settling dead still: underdamped, with a bounce
    // off the rim.
    public class GooglyEyes : MonoBehaviour
    {
        [Tooltip("How far a pupil can roll from the middle of its eye (eye-local units).")]
        public float Range = 0.32f;
        public Transform[] Pupils; // one per eye, usually its own child of the eye

        Vector3[] rest;   // each pupil's rest spot
        Vector2[] off;    // current offset from rest, in the eye's local plane
        Vector2[] vel;    // its velocity (underdamped spring → wobble)
        Vector3 lastPos;  // previous frame's body position, for our own velocity and acceleration
        Vector3 lastVel;  // previous frame's body velocity
        int primed;       // frames sampled, so we don't spit out a huge acceleration when snapshotted

        void OnEnable()
        {
            if (Pupils == null) return;
            // Arrays are sized only here, so Pupils must not change length while enabled.
            rest = new Vector3[Pupils.Length];
            off = new Vector2[Pupils.Length];
            vel = new Vector2[Pupils.Length];
            for (int i = 0; i < Pupils.Length; i++)
                rest[i] = Pupils[i] ? Pupils[i].localPosition : Vector3.zero;
            primed = 0;
        }

        void LateUpdate()
        {
            if (Pupils == null || rest == null) return;
            // Time.deltaTime is zero while paused; the floor keeps the divisions finite.
            float dt = Mathf.Max(Time.deltaTime, 0.0001f);
            // Our own velocity + the acceleration it implies.
            Vector3 vel3 = primed > 0 ? (transform.position - lastPos) / dt : Vector3.zero;
            // Capped so a teleport doesn't fling the pupils.
            Vector3 acc = primed > 1 ? Vector3.ClampMagnitude((vel3 - lastVel) / dt, 200f) : Vector3.zero;
            lastPos = transform.position; lastVel = vel3;
            // Velocity needs one earlier sample and acceleration needs two, so both stay zero
            // until primed reaches 2. Re-enabling restarts this.
            if (primed < 2) primed++;
            for (int i = 0; i < Pupils.Length; i++)
            {
                Transform p = Pupils[i];
                if (!p) continue;
                // Pull = a fraction of gravity plus a little opposite the body's acceleration,
                // from world into the eye's local plane.
                Vector3 gravPerp = p.parent.InverseTransformDirection(Physics.gravity * 0.6f - acc * 0.05f);
                // With default gravity the pull is 9.81 × 0.6 × 4 ≈ 23.5, which balances the
                // spring (60) at about 0.39. That is beyond the default Range of 0.32, so the
                // pupil settles on the rim. Damping 4 against stiffness 60 gives a ratio of about
                // 0.26, hence the wobble.
                Vector2 target = new Vector2(gravPerp.x, gravPerp.y);
                // Underdamped spring → moves to the bottom, overshoots a little, and wobbles back.
                vel[i] += target * dt * 4f                   // pull
                        - off[i] * 60f * dt                  // spring back toward the middle
                        - vel[i] * 4f * dt;                  // damping (light, so it wiggles)
                off[i] += vel[i] * dt;
                if (off[i].magnitude > Range)
                {
                    off[i] = off[i].normalized * Range;  // keep the pupil inside the rim …
                    vel[i] *= -0.4f;                     // … and bounce it back off the wall.
                }
                p.localPosition = rest[i] + new Vector3(off[i].x, off[i].y, 0f);
            }
        }
    }
}
