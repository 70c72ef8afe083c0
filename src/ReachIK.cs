using UnityEngine;

namespace PelmeTec
{
    /// <summary>Where the worker's reaching hands end: at the surface of what they hold, as far as
    /// the arms reach from the hold point (the hands' rest).</summary>
    public class ReachIK : MonoBehaviour
    {
        public float ArmReach = 0.7f;

        public Vector3 HoldEnd { get; private set; }

        NetworkPlayer player;

        void Awake() => player = GetComponent<NetworkPlayer>();

        void LateUpdate()
        {
            // With no hold point, rest is 1.1 m above the worker's origin.
            Vector3 hands = player.HoldPoint ? player.HoldPoint.position : transform.position + Vector3.up * 1.1f;
            var held = player.Held;
            HoldEnd = hands;
            // Nothing held: the hands stay at rest.
            if (!held) return;
            Vector3 best = hands;
            float bestD = float.MaxValue;
            foreach (var c in held.GetComponentsInChildren<Collider>())
            {
                // Triggers are skipped so the hands land on a solid surface only.
                if (c.isTrigger) continue;
                Vector3 p = c.ClosestPoint(hands);
                float d = (p - hands).sqrMagnitude;
                if (d < bestD) { bestD = d; best = p; }
            }
            // Hands reach toward the nearest solid surface but never end further than ArmReach
            // from rest. A closest point 1.0 m away puts the hands 0.7 m along that line. With no
            // solid collider, best stays at rest.
            HoldEnd = hands + Vector3.ClampMagnitude(best - hands, ArmReach);
        }
    }
}
