using System.Collections.Generic;
using UnityEngine;

namespace PelmeTec
{
    /// <summary>A closed lane the traffic cars drive round, through its points in order.</summary>
    public class TrafficLoop : MonoBehaviour
    {
        public Vector3[] Points;
        [Tooltip("The loop's speed limit, m/s.")]
        public float SpeedLimit = 11f;

        public readonly List<TrafficCar> Cars = new List<TrafficCar>();

        /// <summary>Once round, in metres.</summary>
        public float Length
        {
            get
            {
                float l = 0f;
                for (int i = 0; i < Points.Length; i++) l += Vector3.Distance(Points[i], Points[(i + 1) % Points.Length]);
                return l;
            }
        }

        /// <summary>The spot s metres round the loop, and the way the lane runs there.</summary>
        public void Sample(float s, out Vector3 pos, out Vector3 fwd)
        {
            s = Mathf.Repeat(s, Mathf.Max(Length, 0.01f));
            for (int i = 0; ; i = (i + 1) % Points.Length)
            {
                Vector3 a = Points[i], b = Points[(i + 1) % Points.Length];
                float seg = Vector3.Distance(a, b);
                if (s <= seg || seg <= 0f && i == Points.Length - 1)
                {
                    fwd = seg > 0f ? (b - a) / seg : Vector3.forward;
                    pos = a + fwd * s;
                    return;
                }
                s -= seg;
            }
        }

        /// <summary>The speed limit s metres round the loop (one limit for the whole loop).</summary>
        public float Limit(float s) => SpeedLimit;
    }
}
