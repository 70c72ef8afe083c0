using Unity.Netcode;
using UnityEngine;

namespace PelmeTec
{
    /// <summary>
    /// Livestock loose in the street (the server walks it): it grazes, bolts away from a worker who
    /// steps up behind it, and flails when carried. The livestock job says whether it is penned;
    /// one that gets out of the pen again has escaped.
    /// </summary>
    [RequireComponent(typeof(Grabbable))]
    public class Animal : NetworkBehaviour
    {
        public enum State { Graze, Bolt, Carried }

        public float BoltSpeed = 5f, SpookRange = 2.5f;

        public State AiState { get; private set; }

        /// <summary>Set by the job while it stands in the pen.</summary>
        public bool InPen
        {
            get => inPen;
            set
            {
                if (inPen && !value && !grab.IsHeld && ShiftManager.Instance) ShiftManager.Instance.AddStat(StatKind.AnimalsEscaped, 1);
                inPen = value;
            }
        }

        Grabbable grab;
        bool inPen;
        float boltUntil;
        Vector3 away;

        void Awake() => grab = GetComponent<Grabbable>();

        void FixedUpdate()
        {
            if (!IsServer || !IsSpawned) return;
            if (grab.IsHeld) { AiState = State.Carried; return; }
            if (grab.Body.isKinematic) return;
            // Someone right behind it: it bolts the other way.
            foreach (NetworkPlayer p in NetworkPlayer.ByClient.Values)
            {
                if (!p || p.Driving.Value) continue;
                Vector3 d = transform.position - p.transform.position; d.y = 0f;
                if (d.magnitude > SpookRange || Vector3.Dot(transform.forward, d) < 0f) continue;
                away = d.normalized;
                boltUntil = Time.time + 1.5f;
            }
            AiState = Time.time < boltUntil ? State.Bolt : State.Graze;
            if (AiState != State.Bolt) return;
            grab.Body.linearVelocity = away * BoltSpeed + Vector3.up * grab.Body.linearVelocity.y;
            grab.Body.MoveRotation(Quaternion.LookRotation(away));
        }
    }
}
