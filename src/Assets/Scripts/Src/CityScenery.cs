/*
 * A networked street obstacle that registers itself in a shared static list while enabled and
 * remembers its spawn pose. On the server it turns truck shoves into physics throws. It bills
 * damage through ShiftManager and DamageCatalog once per prop until it is reset, and broadcasts
 * impact effects to clients through FxRpc. ServerShove is the main path: it works out a throw
 * velocity from the truck's speed and the prop's mass, then bills and plays effects. Update sends
 * a prop that left the world back home, which also clears its hit count. On clients, IgnoreTruck
 * turns off collisions between the prop and the truck.
 */
using System.Collections.Generic;
using Unity.Netcode;
using UnityEngine;

namespace PelmeTec
{
    /// A large street obstacle (bench, trash can, vending machine...). Impacts are
    /// measured on the server and damage is billed by DamageCatalog.
    [RequireComponent(typeof(Rigidbody))]
    public class StreetProp : NetworkBehaviour
    {
        /// <summary>
        /// Static registry shared by all props: added in OnEnable and removed in OnDisable, so it
        /// holds only enabled instances.
        /// </summary>
        public static readonly List<StreetProp> All = new List<StreetProp>();

        public DamageKind Kind = DamageKind.TrashCan;
        [Tooltip("Horizontal radius used by the truck's hit test.")]
        public float Radius = 0.5f;

        public Rigidbody Body { get; private set; }
        /// <summary>
        /// Counts accepted shoves; only the one that makes it 1 bills damage, and ServerRespawnHome
        /// resets it to 0.
        /// </summary>
        public int Hits { get; private set; }
        public float LocalBumpUntil { get; set; }
        public Vector3 Home => homePos;

        private Vector3 homePos;
        private Quaternion homeRot;
        private Grabbable.ImpactGate impacts = new Grabbable.ImpactGate(-9f);
        private float nextShove;

        private void Awake() => Body = GetComponent<Rigidbody>();
        private void OnEnable() => All.Add(this);
        private void OnDisable() => All.Remove(this);

        public override void OnNetworkSpawn()
        {
            homePos = transform.position; homeRot = transform.rotation;
            if (IsServer) Body.Sleep();
            IgnoreTruck(WorkTruck.Instance);
        }

        /// Clients only: the prop no longer collides with the truck.
        public void IgnoreTruck(WorkTruck truck)
        {
            if (IsServer || !truck || !IsSpawned) return;
            Grabbable.IgnoreTruck(gameObject, truck);
        }

        /// Truck hit it. Server-only. Bills damage on the first hit.
        public void ServerShove(Vector3 truckVel, Vector3 truckPos)
        {
            if (Time.time < nextShove) return;
            // The 0.4 s cooldown is set before the velocity check below, so a throw that check
            // rejects still uses up the cooldown.
            nextShove = Time.time + 0.4f;
            float spd = truckVel.magnitude;
            Vector3 dir = truckVel / Mathf.Max(0.01f, spd);
            Vector3 rel = transform.position - truckPos;
            // Removes the part of the offset that lies along the truck's travel direction, leaving
            // only the sideways offset that pushes the prop off to the side.
            rel -= dir * Vector3.Dot(rel, dir);
            rel.y = 0f;

            // Light props fly hard. Very heavy props get a much smaller shove and no lift.
            float light = Mathf.Clamp01(60f / Mathf.Max(1f, Body.mass));
            float weightFade = Mathf.InverseLerp(400f, 5000f, Body.mass);
            Vector3 nv = (truckVel * Mathf.Lerp(0.85f, 1.25f, light) + rel.normalized * spd * 0.25f)
                         * Mathf.Lerp(1f, 0.35f, weightFade) + Vector3.up * (1f + spd * 0.3f * light)
                         * (1f - weightFade);
            // Don't slow down a prop that is already moving faster than the new throw.
            if (Body.linearVelocity.sqrMagnitude > nv.sqrMagnitude) return;
            Body.WakeUp(); Body.linearVelocity = nv;
            Body.angularVelocity = Vector3.Cross(Vector3.up, dir) * spd * (0.4f + light * 0.6f)
                                   + Random.insideUnitSphere * 2f;
            Hits++;
            impacts.Mark(spd * 0.8f, 0.3f);
            bool bill = Hits == 1 && ShiftManager.Instance && DamageCatalog.Billing;
            if (bill)
                ShiftManager.Instance.AddDamage(Kind, DamageCatalog.ByImpact(Kind, spd),
                    WorkTruck.Instance ? WorkTruck.Instance.Driver : null, transform.position + Vector3.up * 2f);
            // Only on the billed first hit do vending machines and food carts also spill food
            // along the truck's velocity.
            if (bill && Kind is DamageKind.VendingMachine or DamageKind.FoodCart)
                ShiftManager.Instance.ServerSpillFood(transform.position, truckVel);
            // Intensity reaches 1 at truck speed 12; for example, speed 6 gives 0.5.
            FxRpc(transform.position + Vector3.up * 0.5f, Mathf.Clamp01(spd / 12f), true);
        }

        /// Server: restore the original right-way-up position.
        public void ServerRespawnHome()
        {
            Body.linearVelocity = Vector3.zero;
            Body.angularVelocity = Vector3.zero;
            Grabbable.Teleport(Body, homePos, homeRot);
            // Sleeping after the teleport keeps the prop at rest at home, and clearing Hits lets
            // the next shove bill again.
            Body.Sleep();
            Hits = 0;
        }

        private void Update()
        {
            if (IsServer && IsSpawned && Grabbable.OutOfWorld(transform))
                ServerRespawnHome();
        }

        private void OnCollisionEnter(Collision c)
        {
            if (!IsServer || !IsSpawned) return;
            float spd = c.relativeVelocity.magnitude;
            if (!impacts.Hit(spd, 3f, out bool same)) return;
            // Maps speed 3 to intensity 0 and speed 13 to 1, then scales it by 0.6 when the gate
            // reports the same impact.
            FxRpc(c.GetContact(0).point, Mathf.Clamp01((spd - 3f) / 10f) * (same ? 0.6f : 1f), false);
        }

        [Rpc(SendTo.ClientsAndHost)]
        private void FxRpc(Vector3 pos, float intensity, bool truckHit)
        {
            Sfx.Impact(Sound, pos, intensity);
            // Only truck hits add the thunk and dust; fountains also get two splashes, 1 and 2
            // units above the point.
            if (truckHit) { Sfx.PlayAt(SfxId.Thunk, pos, 0.4f + intensity * 0.5f, 0.75f, 45f); Fx.Dust(pos); }
            if (truckHit && Kind == DamageKind.Fountain)
            {
                Fx.Splash(pos + Vector3.up);
                Fx.Splash(pos + Vector3.up * 2f);
            }
        }

        /// Which impact sound to use.
        public ImpactSound Sound = ImpactSound.Metal;
    }
}
