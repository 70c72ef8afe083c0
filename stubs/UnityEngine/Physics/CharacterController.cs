// Stand-in for Unity's PhysicsModule (CharacterController), written here from the game's callers; not the maker's code.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>An upright capsule moved by Move: it stops at solid bounds, steps onto low tops and reports what it touched.</summary>
    public class CharacterController : Collider
    {
        public float height = 2f, radius = 0.5f;
        public Vector3 center;
        /// <summary>
        /// A fixed constant here, while Unity exposes stepOffset as a settable property with this
        /// default.
        /// </summary>
        const float StepOffset = 0.3f;   // Unity's default step height

        [NonSerialized] private bool grounded;

        public bool isGrounded => grounded;

        /// <summary>
        /// The capsule is handled as an axis-aligned box whose half-height is the larger of
        /// height/2 and radius, not as the rounded capsule Unity sweeps.
        /// </summary>
        internal override void LocalBox(out Vector3 c, out Vector3 e)
        {
            c = center;
            e = new Vector3(radius, Mathf.Max(height * 0.5f, radius), radius);
        }

        static readonly List<Bounds> solids = new List<Bounds>();
        const float Eps = 1e-4f;

        public CollisionFlags Move(Vector3 motion)
        {
            if (!Active) return CollisionFlags.None;
            Bounds box = bounds;
            Vector3 lo = box.min, hi = box.max;
            Vector3 start = lo;
            PhysicsWorld.SolidsAround(this, lo, hi, motion.magnitude + StepOffset + 0.1f, solids);

            var flags = CollisionFlags.None;
            // Sideways first (stepping onto low tops), then up or down.
            MoveAxis(0, motion.x, ref lo, ref hi, ref flags);
            MoveAxis(2, motion.z, ref lo, ref hi, ref flags);
            MoveAxis(1, motion.y, ref lo, ref hi, ref flags);

            Vector3 delta = lo - start;
            transform.position += delta;
            grounded = (flags & CollisionFlags.Below) != 0;
            return flags;
        }

        void MoveAxis(int axis, float amount, ref Vector3 lo, ref Vector3 hi, ref CollisionFlags flags)
        {
            if (amount == 0f) return;
            Vector3 step = Axis(axis) * amount;
            float climb = 0f;
            foreach (var s in solids)
            {
                if (Overlaps(lo, hi, s) || !Overlaps(lo + step, hi + step, s)) continue;
                if (axis == 1)
                {
                    if (amount < 0f) { amount = Mathf.Max(amount, Mathf.Min(0f, s.max.y - lo.y)); flags |= CollisionFlags.Below; }
                    else { amount = Mathf.Min(amount, Mathf.Max(0f, s.min.y - hi.y)); flags |= CollisionFlags.Above; }
                }
                else if (s.max.y - lo.y <= StepOffset) climb = Mathf.Max(climb, s.max.y - lo.y);
                else
                {
                    float face = amount > 0f ? Get(s.min, axis) - Get(hi, axis) : Get(s.max, axis) - Get(lo, axis);
                    amount = amount > 0f ? Mathf.Min(amount, Mathf.Max(0f, face)) : Mathf.Max(amount, Mathf.Min(0f, face));
                    flags |= CollisionFlags.Sides;
                }
                step = Axis(axis) * amount;
            }
            Vector3 move = Axis(axis) * amount + Vector3.up * climb;
            lo += move;
            hi += move;
        }

        static bool Overlaps(Vector3 lo, Vector3 hi, Bounds s)
        {
            Vector3 a = s.min, b = s.max;
            return lo.x < b.x - Eps && hi.x > a.x + Eps && lo.y < b.y - Eps && hi.y > a.y + Eps && lo.z < b.z - Eps && hi.z > a.z + Eps;
        }

        static Vector3 Axis(int i) => i == 0 ? Vector3.right : i == 1 ? Vector3.up : Vector3.forward;
        static float Get(Vector3 v, int i) => i == 0 ? v.x : i == 1 ? v.y : v.z;
    }
}
