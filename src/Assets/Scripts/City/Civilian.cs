using System.Collections.Generic;
using UnityEngine;

namespace PelmeTec
{
    /// <summary>
    /// A townsperson: stands about (or walks a short beat, a walker), is knocked flying by the truck,
    /// a car or a burp, can be scooped up and thrown, and after a while gets up and walks back to
    /// their spot. Every machine runs the same reactions; TownMayhem mirrors them by index.
    /// </summary>
    public class Civilian : MonoBehaviour
    {
        public static readonly List<Civilian> All = new List<Civilian>();

        public string DisplayName = "A TOWNSPERSON";
        [Tooltip("Walks back and forth along its facing instead of standing.")]
        public bool IsWalker;
        public float Beat = 12f, WalkSpeed = 1.4f;
        [Tooltip("Which set of voices it yelps with.")]
        public int VoiceGroup;

        public bool Down { get; private set; }
        public int Knocks { get; private set; }
        public bool Walking { get; private set; }
        public bool CanKnock => !Down && !carrier && !flying;
        public bool CanCarry => !carrier && !flying;

        Vector3 home, goal, vel;
        Quaternion homeRot;
        NetworkPlayer carrier;
        bool flying;
        float upAt = -1f;

        void Awake()
        {
            home = goal = transform.position;
            homeRot = transform.rotation;
        }

        void OnEnable() => All.Add(this);
        void OnDisable() => All.Remove(this);

        /// <summary>Hit: ragdolls off along launch; line (0..3) picks the yelp.</summary>
        public void Knock(Vector3 launch, int line)
        {
            Knocks++;
            Launch(transform.position + Vector3.up * 0.2f, launch);
            Down = true;
            Sfx.PlayAt(SfxId.Bonk, transform.position + Vector3.up * 1.5f, 0.8f, 0.85f + 0.1f * line + 0.05f * VoiceGroup, 30f);
        }

        /// <summary>Thrown (or set down) from a carry: flies from `from` and lands on its back.</summary>
        public void Launch(Vector3 from, Vector3 velocity)
        {
            carrier = null;
            transform.position = from;
            vel = velocity;
            flying = true;
            Walking = false;
        }

        public void PickUp(NetworkPlayer by) { carrier = by; flying = false; Walking = false; }

        public void LetGo(NetworkPlayer by) { if (carrier == by) carrier = null; }

        void Update()
        {
            float dt = Time.deltaTime;
            if (carrier) return;   // posed in LateUpdate
            if (flying)
            {
                vel += Physics.gravity * dt;
                Vector3 next = transform.position + vel * dt;
                // Down onto whatever is under it.
                if (vel.y < 0f && Physics.Raycast(transform.position + Vector3.up * 0.5f, Vector3.down, out var hit, 0.5f - vel.y * dt,
                        CS.WorldMask, QueryTriggerInteraction.Ignore))
                {
                    next = hit.point;
                    flying = false;
                    Down = true;
                    upAt = Time.time + 4f;
                    transform.rotation = Quaternion.Euler(-90f, transform.eulerAngles.y, 0f);   // flat on its back
                }
                transform.position = next;
                if (next.y < CS.KillY) { flying = false; Down = false; transform.SetPositionAndRotation(home, homeRot); }
                return;
            }
            if (Down)
            {
                if (Time.time < upAt) return;
                Down = false;
                goal = home;
            }
            // Stand back up and walk to the spot (or along the beat).
            Vector3 to = goal - transform.position; to.y = 0f;
            Walking = to.magnitude > 0.2f;
            if (!Walking)
            {
                transform.rotation = Quaternion.Slerp(transform.rotation, IsWalker ? Quaternion.LookRotation(Turn()) : homeRot, 1f - Mathf.Exp(-4f * dt));
                return;
            }
            Vector3 step = to.normalized * Mathf.Min(WalkSpeed * dt, to.magnitude);
            Vector3 at = transform.position + step;
            if (Physics.Raycast(at + Vector3.up, Vector3.down, out var ground, 3f, CS.WorldMask, QueryTriggerInteraction.Ignore)) at.y = ground.point.y;
            transform.SetPositionAndRotation(at, Quaternion.LookRotation(to));
        }

        /// <summary>A walker at one end of its beat heads for the other; returns the way to face.</summary>
        Vector3 Turn()
        {
            Vector3 fwd = homeRot * Vector3.forward;
            goal = Vector3.Distance(transform.position, home) < 0.5f ? home + fwd * Beat : home;
            Vector3 to = goal - transform.position; to.y = 0f;
            return to.sqrMagnitude > 0.01f ? to : fwd;
        }

        void LateUpdate()
        {
            if (!carrier) return;
            carrier.HoistPose(out var pos, out var rot);
            transform.SetPositionAndRotation(pos, rot);
        }
    }
}
