using System.Collections.Generic;
using Unity.Netcode;
using UnityEngine;

namespace PelmeTec
{
    /// <summary>
    /// A stray cat or dog loose in town (the server walks it). It noses about where it was left,
    /// tags along after a worker who comes close, won't step into the canal (and is put back on the
    /// bank if it lands in it), and once brought into the yard it stays home. It can be picked up
    /// and carried like any prop.
    /// </summary>
    [RequireComponent(typeof(Grabbable))]
    public class Stray : NetworkBehaviour
    {
        public static readonly List<Stray> All = new List<Stray>();

        public bool IsDog;
        public float WalkSpeed = 1.2f, TrotSpeed = 4.5f, FollowRange = 6f;

        public Grabbable Grab { get; private set; }
        public bool IsHome => ShiftManager.InYard(transform.position);
        /// <summary>Steps it refused to take (into the water, or off a drop).</summary>
        public int WalkBlocks { get; private set; }
        /// <summary>Small drops it hopped down.</summary>
        public int LedgeHops { get; private set; }
        /// <summary>The worker it has adopted, if any.</summary>
        public Adoption Owner { get; } = new Adoption();

        /// <summary>Who a stray has adopted: true while it follows someone.</summary>
        public class Adoption
        {
            public NetworkPlayer Following;
            /// <summary>
            /// This is true only while Following refers to a live player, because it uses Unity's
            /// null check.
            /// </summary>
            public static implicit operator bool(Adoption a) => a != null && a.Following;
        }

        Vector3 goal;
        float nextWander, wetSince = -1f;

        void Awake() => Grab = GetComponent<Grabbable>();
        void OnEnable() => All.Add(this);
        void OnDisable() => All.Remove(this);

        public override void OnNetworkSpawn() => goal = transform.position;

        void FixedUpdate()
        {
            // Off the server, or while held or kinematic, physics isn't driven here and the stray
            // stops following.
            if (!IsServer || !IsSpawned || Grab.IsHeld || Grab.Body.isKinematic) { Owner.Following = null; return; }
            var water = WaterVolume.All.Count > 0 ? WaterVolume.At(transform.position) : null;
            if (water)
            {
                // Paddling in the canal: after a moment someone "fishes it out" onto the bank.
                if (wetSince < 0f) wetSince = Time.time;
                else if (Time.time - wetSince > 3f) { Grab.ServerRespawn(water.Bank(transform.position), transform.rotation); wetSince = -1f; }
                return;
            }
            wetSince = -1f;
            if (IsHome) { Owner.Following = null; goal = transform.position; }   // home: it stays put
            else Follow();
            Vector3 to = goal - transform.position; to.y = 0f;
            // Keeping the current vertical velocity lets gravity act; only a hop overrides it.
            float speed = Owner ? TrotSpeed : WalkSpeed, up = Grab.Body.linearVelocity.y;
            // Speed eases near the goal: at 0.4 m away it is min(speed, 0.8). Within 0.3 m it
            // stops.
            Vector3 v = to.magnitude > 0.3f ? to.normalized * Mathf.Min(speed, to.magnitude * 2f) : Vector3.zero;
            if (v != Vector3.zero)
            {
                // Never into the water or off a big drop; a small step down is hopped.
                Vector3 ahead = transform.position + v.normalized * 0.8f;
                // The stray counts as standing only with ground within 0.2 m below its position.
                bool standing = Physics.Raycast(transform.position + Vector3.up * 0.2f, Vector3.down, 0.4f, CS.WorldMask, QueryTriggerInteraction.Ignore);
                bool ground = Physics.Raycast(ahead + Vector3.up * 0.5f, Vector3.down, out var hit, 4f, CS.WorldMask, QueryTriggerInteraction.Ignore);
                // With no ground within 4.5 m below the probe, 99 treats the step as a big drop.
                float drop = ground ? transform.position.y - hit.point.y : 99f;
                if (drop > 3f || (WaterVolume.All.Count > 0 && WaterVolume.At(ahead + Vector3.down * 0.5f)))
                {
                    v = Vector3.zero;
                    WalkBlocks++;
                    // Resetting the goal makes it choose a new one instead of pushing at the edge
                    // again.
                    goal = transform.position;
                }
                else if (drop > 0.4f && standing)
                {
                    up = 3f;
                    LedgeHops++;
                }
            }
            Grab.Body.linearVelocity = v + Vector3.up * up;
            if (v.sqrMagnitude > 0.01f) Grab.Body.MoveRotation(Quaternion.LookRotation(v));
        }

        /// <summary>Picks a worker on foot nearby to tag along after (at heel), else a new sniffing spot.</summary>
        void Follow()
        {
            var leader = Owner.Following;
            // A leader is kept out to twice FollowRange (12 m by default) but picked only within
            // FollowRange (6 m), so it doesn't flicker at the edge.
            if (!leader || leader.Driving.Value || leader.KnockedOut
                || Vector3.Distance(leader.transform.position, transform.position) > FollowRange * 2f)
            {
                leader = null;
                float best = FollowRange;
                foreach (NetworkPlayer p in NetworkPlayer.ByClient.Values)
                {
                    if (!p || p.Driving.Value || p.KnockedOut) continue;
                    float d = Vector3.Distance(p.transform.position, transform.position);
                    if (d < best) { best = d; leader = p; }
                }
                Owner.Following = leader;
            }
            if (leader)
            {
                Vector3 heel = leader.transform.position - leader.transform.forward * 1.2f;
                // The stray waits within 0.8 m of the spot 1.2 m behind the leader.
                goal = Vector3.Distance(heel, transform.position) > 0.8f ? heel : transform.position;
            }
            else if (Time.time > nextWander)
            {
                // It picks a new spot within 3 m every 3 to 7 s.
                nextWander = Time.time + Random.Range(3f, 7f);
                Vector2 r = Random.insideUnitCircle * 3f;
                goal = transform.position + new Vector3(r.x, 0f, r.y);
            }
        }
    }
}
