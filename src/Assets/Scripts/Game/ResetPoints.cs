using UnityEngine;

namespace PelmeTec
{
    /// <summary>Where a stuck truck is put back on the road: one spot per child, facing along it.</summary>
    public class ResetPoints : MonoBehaviour
    {
        /// <summary>The spot nearest from (none on the closed north side under demo limits); from
        /// itself when there are none.</summary>
        public static Vector3 Nearest(Vector3 from, out Quaternion rot)
        {
            rot = Quaternion.identity;
            var rp = FindFirstObjectByType<ResetPoints>();
            if (!rp) return from;
            Vector3 best = from;
            float bestD = float.MaxValue;
            foreach (Transform p in rp.transform)
            {
                float d = (p.position - from).sqrMagnitude;
                if (d >= bestD || (Demo.Limits && Demo.North(p.position))) continue;
                bestD = d;
                best = p.position;
                rot = p.rotation;
            }
            return best;
        }
    }
}
