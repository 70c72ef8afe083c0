using UnityEngine;

namespace PelmeTec
{
    /// <summary>
    /// A marked spot where one specific kind of item should end up. An accepted item dropped within
    /// the radius fills it; while the spot is wanted and empty, its ghost renderers are shown with a
    /// soft pulse.
    /// </summary>
    public class PlacementSlot : MonoBehaviour
    {
        public string AcceptTag;
        [Tooltip("Pin the item here once it is dropped close enough (installs). Grabbing it again pulls it out.")]
        public bool SnapOnFill = false;
        [Tooltip("Snap exactly to the slot's rotation (ladders, swing seats) instead of keeping the crew's angle.")]
        public bool ExactRotation = false;
        public float Radius = 1.4f;
        public bool RequireUpright = true;
        [Tooltip("Barriers/benches look the same turned 180°.")]
        public bool Symmetric = true;
        public float QuestionableAngle = 22f;
        public Renderer[] Ghost;
        [Tooltip("Show the ghost during the stage before this slot's own, as soon as nothing is sitting on the spot (new bench once the old one is lifted off).")]
        public bool PreviewEarly = false;

        [System.NonSerialized] public Grabbable Occupant;
        [System.NonSerialized] public bool CountedQuestionable;
        float pulse;

        /// <summary>
        /// A destroyed occupant converts to false, so the spot counts as empty.
        /// </summary>
        public bool Filled => Occupant;

        public bool Accepts(Grabbable g)
        {
            if (!g) return false;
            // A cone spot also takes a "gary"-tagged item; tiny items never fill a spot.
            return (g.Tag == AcceptTag || (AcceptTag == "cone" && g.Tag == "gary")) && !Chaos.IsTiny(g);
        }

        /// <summary>The nearby item (not held, not already collected, in reach, standing reasonably upright) that this spot accepts.
        /// Dropped items (by anyone) count, not just the player's.</summary>
        public Grabbable FindCandidate(System.Collections.Generic.IEnumerable<Grabbable> pool,
            System.Collections.Generic.HashSet<Grabbable> taken)
        {
            Grabbable best = null; float bestD = float.MaxValue;
            foreach (var g in pool)
            {
                // Taken holds items already claimed, so one item cannot fill two spots.
                if (!g || !g.IsSpawned || g.IsHeld || g.Collected || taken.Contains(g)) continue;
                if (!Accepts(g)) continue;
                Vector3 d = g.transform.position - transform.position;
                // Reach is horizontal distance; height is limited separately to 2.2.
                float flat = new Vector2(d.x, d.z).magnitude;
                if (flat > Radius || Mathf.Abs(d.y) > 2.2f) continue;
                // Snapping spots skip the tilt check. A dot of 0.75 allows about 41° of tilt.
                if (RequireUpright && !SnapOnFill && Vector3.Dot(g.transform.up, Vector3.up) < 0.75f) continue;
                if (flat < bestD) { bestD = flat; best = g; }
            }
            return best;
        }

        /// <summary>Yaw error in degrees, taking facing-opposite-ways as no error at all when the thing is symmetric.</summary>
        public float YawError(Transform item)
        {
            // DeltaAngle gives -180..180, so a is 0..180. When symmetric, 170° folds to 10°.
            float a = Mathf.Abs(Mathf.DeltaAngle(item.eulerAngles.y, transform.eulerAngles.y));
            if (Symmetric && a > 90f) a = 180f - a;
            return a;
        }

        /// <summary>Show the ghost only when this spot is wanted right now and it is still empty.
        /// A soft breathing pulse makes the target easier to notice.</summary>
        public void ShowGhost(bool wanted, bool filled)
        {
            bool on = wanted && !filled;
            // Without ghosts the pulse timer does not advance.
            if (Ghost == null) return;
            pulse += Time.deltaTime;
            foreach (var r in Ghost)
            {
                if (!r) continue;
                if (r.enabled != on) r.enabled = on;
            }
            // The scale swings ±1.5% with a period of about 1.57 s.
            if (on) transform.localScale = Vector3.one * (1f + Mathf.Sin(pulse * 4f) * 0.015f);
        }
    }
}
