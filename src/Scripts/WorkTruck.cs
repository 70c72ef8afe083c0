using System.Collections.Generic;
using Unity.Netcode;
using UnityEngine;

namespace PelmeTec
{
    /// <summary>
    /// The crew's work truck. Whoever sits in the cab owns it, and their machine drives its body
    /// from their input; its front fells street poles, shoves props and loose things, bowls over
    /// townsfolk and throws coworkers. The bed carries riders and catches thrown loot (a funnel).
    /// </summary>
    public class WorkTruck : NetworkBehaviour
    {
        /// <summary>What a body in a vehicle's way gets: nothing, a shove, or thrown.</summary>
        public enum Hit { None, Nudge, Fling }

        public static WorkTruck Instance { get; private set; }

        [Header("Refs")]
        public Rigidbody Body;
        public BoxCollider BedZone;
        public Transform SeatPoint, ExitPoint;
        public Transform[] WheelProbes;
        public Renderer[] BeaconRenderers;

        [Header("Driving")]
        public float TopSpeed = 16f, ReverseSpeed = 6f, Accel = 8f, Braking = 20f, Coast = 3f, TurnRate = 65f;
        [Tooltip("Half the body's footprint (x across, y along), for what it hits.")]
        public Vector2 HalfFootprint = new Vector2(1.25f, 3.5f);
        [Tooltip("Faster than this (m/s) a coworker in the way is thrown; slower, shoved aside.")]
        public float FlingSpeed = 5f;

        public NetworkVariable<ulong> DriverClientId = new NetworkVariable<ulong>(NetworkPlayer.NoCarrier);

        public bool HasDriver => DriverClientId.Value != NetworkPlayer.NoCarrier;
        public NetworkPlayer Driver => HasDriver && NetworkPlayer.ByClient.TryGetValue(DriverClientId.Value, out var p) ? p : null;
        /// <summary>Ground speed in m/s, measured on every machine.</summary>
        public float Speed => new Vector2(velocity.x, velocity.z).magnitude;
        public bool IsFlipped => transform.up.y < 0.35f;
        /// <summary>Seconds the driver has pushed the throttle without getting anywhere.</summary>
        public float StuckTime { get; private set; }
        /// <summary>How far the tyres ride on water (0..1): fast over a wet patch they lose their grip.</summary>
        public float Aquaplane { get; private set; }
        /// <summary>Body lean in degrees: x the nose dipping under braking, y the roll out of a turn.</summary>
        public Vector2 Lean { get; private set; }

        Vector3 velocity, lastPos;
        float lastAlong, lastYaw;
        bool[] wheelWet;
        float nextHornCall;
        static readonly Collider[] blockers = new Collider[16];
        readonly Dictionary<TrafficCar, float> bentUntil = new Dictionary<TrafficCar, float>();

        void Awake()
        {
            Instance = this;
            if (!Body) Body = GetComponent<Rigidbody>();
            lastPos = transform.position;
            wheelWet = new bool[WheelProbes != null ? WheelProbes.Length : 0];
            // The bed is the town's catch-all funnel: anything let go beside it or lobbed in lands inside.
            if (BedZone && !BedZone.GetComponent<DeliverFunnel>())
                DeliverFunnel.Add(BedZone, BedZone.size.y * 0.5f, g => true, null, true);
        }

        public override void OnNetworkSpawn()
        {
            Instance = this;
            lastPos = transform.position;
            foreach (NetworkPlayer p in NetworkPlayer.ByClient.Values) if (p) p.IgnoreTruck(this);
            foreach (var prop in StreetProp.All) if (prop) prop.IgnoreTruck(this);
        }

        public override void OnDestroy()
        {
            if (Instance == this) Instance = null;
            // The town unloads under its driver (PLAY AGAIN): the player goes on, out of the seat.
            if (IsServer && Driver) Driver.Driving.Value = false;
            base.OnDestroy();
        }

        // ---- The bed ----

        /// <summary>A point on the bed: x across, z along the deck, y above its floor.</summary>
        public Vector3 BedPoint(float x, float z, float y)
        {
            Vector3 h = BedZone.size * 0.5f;
            return BedZone.transform.TransformPoint(BedZone.center + new Vector3(x, y - h.y, z));
        }

        /// <summary>Over the bed's footprint, from its floor up.</summary>
        public bool OverBed(Vector3 p)
        {
            Vector3 l = BedZone.transform.InverseTransformPoint(p) - BedZone.center, h = BedZone.size * 0.5f;
            return Mathf.Abs(l.x) < h.x && Mathf.Abs(l.z) < h.z && l.y > -h.y - 0.3f && l.y < h.y + 3f;
        }

        /// <summary>Workers riding in the bed.</summary>
        public int RiderCount()
        {
            int n = 0;
            foreach (NetworkPlayer p in NetworkPlayer.ByClient.Values)
                if (p && !p.Driving.Value && OverBed(p.transform.position)) n++;
            return n;
        }

        /// <summary>Dry ground beside the truck: left, right, behind, then ahead.</summary>
        public Vector3 SafeSpotBeside()
        {
            Vector3 r = transform.right, f = Flat(transform.forward);
            foreach (Vector3 off in new[] { -r * (HalfFootprint.x + 1.5f), r * (HalfFootprint.x + 1.5f), -f * (HalfFootprint.y + 2f), f * (HalfFootprint.y + 2f) })
            {
                if (!Physics.Raycast(transform.position + off + Vector3.up * 3f, Vector3.down, out var hit, 8f, CS.WorldMask, QueryTriggerInteraction.Ignore)
                    || hit.rigidbody || WaterVolume.At(hit.point + Vector3.up * 0.3f)) continue;
                return hit.point + Vector3.up * 0.1f;
            }
            return transform.position + Vector3.up * 3f;
        }

        // ---- Driving (the owner's machine) ----

        void FixedUpdate()
        {
            float dt = Time.fixedDeltaTime;
            velocity = (transform.position - lastPos) / dt;
            lastPos = transform.position;
            float along = Vector3.Dot(velocity, Flat(transform.forward)), yawRate = Mathf.DeltaAngle(lastYaw, transform.eulerAngles.y) / dt;
            Vector2 lean = new Vector2(Mathf.Clamp((lastAlong - along) / dt * 0.5f, -4f, 4f), Mathf.Clamp(yawRate * Speed * 0.02f, -6f, 6f));
            Lean = Vector2.Lerp(Lean, lean, 1f - Mathf.Exp(-6f * dt));
            lastAlong = along;
            lastYaw = transform.eulerAngles.y;
            if (!IsSpawned) return;
            // Only the machine that owns the truck moves its body; the rest follow the network.
            if (Body.isKinematic == IsOwner) Body.isKinematic = !IsOwner;
            if (IsServer) ServerBumps();
            if (!IsOwner) return;
            OwnerHits();
            Drive(dt);
        }

        void Drive(float dt)
        {
            var input = PlayerInputReader.Instance;
            var d = Driver;
            bool mine = d && d.IsOwner && input && !PlayerInputReader.UiBlocking && !IsFlipped;
            Vector2 stick = mine ? input.DriveInput : Vector2.zero;
            bool brake = !d || (mine && input.JumpHeld);      // parked: the handbrake is on
            Vector3 fwd = Flat(transform.forward);
            float along = Vector3.Dot(Body.linearVelocity, fwd);
            float want = stick.y * (stick.y > 0f ? TopSpeed : ReverseSpeed);
            float rate = brake ? Braking : Mathf.Abs(stick.y) < 0.05f ? Coast : want * along < 0f ? Braking : Accel;
            along = Mathf.MoveTowards(along, brake ? 0f : want, rate * dt);
            if (Blocked(fwd * along, dt)) along = 0f;
            if (!IsFlipped)
                Body.MoveRotation(Quaternion.AngleAxis(stick.x * TurnRate * Mathf.Clamp(along / 5f, -1f, 1f) * dt, Vector3.up) * Body.rotation);
            Aquaplane = Speed > 9f && WaterPatch.All.Count > 0 && WaterPatch.Wet(transform.position)
                ? Mathf.InverseLerp(9f, TopSpeed, Speed) : Mathf.MoveTowards(Aquaplane, 0f, 2f * dt);
            // Aquaplaning, the body keeps sliding the way it went instead of following the wheels.
            Vector3 slide = Vector3.ProjectOnPlane(Body.linearVelocity, Vector3.up);
            Body.linearVelocity = Vector3.Lerp(fwd * along, slide, Aquaplane * 0.9f) + Vector3.up * Body.linearVelocity.y;
            StuckTime = Mathf.Abs(stick.y) > 0.3f && Speed < 0.5f ? StuckTime + dt : 0f;
        }

        /// <summary>A wall or fence (static, solid) right ahead of the bumper stops the truck.</summary>
        bool Blocked(Vector3 v, float dt)
        {
            if (v.sqrMagnitude < 0.0001f) return false;
            Vector3 ahead = transform.position + Vector3.up * 1.4f + v.normalized * (HalfFootprint.y + 0.3f) + v * dt;
            int n = Physics.OverlapBoxNonAlloc(ahead, new Vector3(HalfFootprint.x, 0.9f, 0.3f), blockers, transform.rotation,
                (1 << 0) | (1 << 2), QueryTriggerInteraction.Ignore);
            for (int i = 0; i < n; i++)
                if (!blockers[i].attachedRigidbody && !blockers[i].GetComponentInParent<StreetPole>()) return true;
            return false;
        }

        /// <summary>OWNER: what the front meets. A pole falls when hit fast enough (the truck keeps
        /// some speed), else it stops the truck; props are shoved; townsfolk bowled over.</summary>
        void OwnerHits()
        {
            Vector3 v = Body.linearVelocity; v.y = 0f;
            float spd = v.magnitude;
            if (spd < 0.3f) return;
            var town = TownMayhem.Instance;
            foreach (var pole in StreetPole.All)
            {
                if (!pole || pole.Fallen || !Touches(pole.HitPoints)) continue;
                if (spd >= pole.MinSpeed && town)
                {
                    town.LocalPoleHit(pole, v);
                    v *= pole.Slowdown;
                }
                else if (Vector3.Dot(v, pole.Base - transform.position) > 0f) v = Vector3.zero;
                Body.linearVelocity = v + Vector3.up * Body.linearVelocity.y;
            }
            foreach (var prop in StreetProp.All)
                if (prop && prop.IsSpawned && Time.time >= prop.LocalBumpUntil && Near(prop.transform.position, prop.Radius))
                {
                    prop.LocalBumpUntil = Time.time + 0.4f;
                    ShoveRpc(prop.NetworkObject, v, transform.position);
                }
            if (spd > 3f && town)
                foreach (var c in Civilian.All)
                    if (c && c.CanKnock && Near(c.transform.position, 0.4f))
                        town.LocalKnock(c, v * 0.8f + Vector3.up * (3f + spd * 0.25f));
        }

        [Rpc(SendTo.Server)]
        void ShoveRpc(NetworkObjectReference prop, Vector3 vel, Vector3 pos)
        {
            if (prop.TryGet(out NetworkObject obj) && obj.TryGetComponent<StreetProp>(out var p)) p.ServerShove(vel, pos);
        }

        /// <summary>SERVER: fender benders with traffic are billed; loose things in the way are kicked
        /// along, and a standing cone is knocked over.</summary>
        void ServerBumps()
        {
            if (Speed < 1f) return;
            var shift = ShiftManager.Instance;
            foreach (var car in TrafficCar.All)
                if (car && car.TruckTouches(this) && (!bentUntil.TryGetValue(car, out float until) || Time.time > until))
                {
                    bentUntil[car] = Time.time + 2f;
                    if (shift) shift.AddDamage(DamageKind.FenderBenders, Driver, car.transform.position + Vector3.up * 2f);
                }
            foreach (var g in Grabbable.All)
            {
                if (!g || !g.IsSpawned || g.IsHeld || g.Locked.Value || g.Body.isKinematic || OverBed(g.transform.position)
                    || !Near(g.transform.position, 0.3f)) continue;
                Vector3 kick = velocity * 1.2f + Vector3.up * (1.5f + Speed * 0.2f);
                if (g.Body.linearVelocity.sqrMagnitude >= kick.sqrMagnitude) continue;
                g.Body.linearVelocity = kick;
                if (g.Kind != GrabKind.Cone || g.transform.up.y < 0.7f) continue;
                g.Body.rotation = Quaternion.AngleAxis(80f, Vector3.Cross(Vector3.up, Flat(velocity))) * g.Body.rotation;
                if (!shift) continue;
                shift.AddStat(StatKind.ConesKnocked, 1);
                shift.AddPlayerStat(Driver, PStat.ConesKnocked, 1f);
            }
        }

        /// <summary>Within the footprint (grown by pad), from the ground to the roof.</summary>
        bool Near(Vector3 p, float pad)
        {
            Vector3 l = transform.InverseTransformPoint(p);
            return Mathf.Abs(l.x) < HalfFootprint.x + pad && Mathf.Abs(l.z) < HalfFootprint.y + pad && l.y > -1f && l.y < 3f;
        }

        bool Touches(Vector3[] points)
        {
            if (points != null) foreach (var p in points) if (Near(p, 0.3f)) return true;
            return false;
        }

        static Vector3 Flat(Vector3 v)
        {
            v.y = 0f;
            return v.sqrMagnitude > 1e-6f ? v.normalized : Vector3.forward;
        }

        // ---- Coworkers in the way ----

        /// <summary>OWNER of the player at pos: is the truck hitting them?</summary>
        public Hit JudgeHit(Vector3 pos, Vector3 vel, out Vector3 push) =>
            Judge(transform, HalfFootprint, velocity, transform.InverseTransformPoint(BedPoint(0f, 0f, 0f)).y - 0.4f, FlingSpeed, pos, vel, out push);

        /// <summary>A vehicle (footprint half, moving at vehicleVel) and a walker at pos: inside the
        /// footprint below top, a slow vehicle shoves them out of its side, a fast one coming at them
        /// throws them.</summary>
        internal static Hit Judge(Transform t, Vector2 half, Vector3 vehicleVel, float top, float fling, Vector3 pos, Vector3 vel, out Vector3 push)
        {
            push = Vector3.zero;
            Vector3 l = t.InverseTransformPoint(pos), rel = vehicleVel - vel;
            rel.y = 0f;
            if (l.y > top || l.y < -1.5f || Mathf.Abs(l.x) > half.x + 0.45f || Mathf.Abs(l.z) > half.y + 0.45f || rel.magnitude < 0.5f)
                return Hit.None;
            Vector3 flat = vehicleVel; flat.y = 0f;
            if (rel.magnitude < fling || Vector3.Dot(flat, pos - t.position) <= 0f)
            {
                push = t.right * (l.x >= 0f ? 3f : -3f) + flat;
                return Hit.Nudge;
            }
            push = flat * 1.3f + Vector3.up * (5f + rel.magnitude * 0.3f);
            return Hit.Fling;
        }

        /// <summary>SERVER: a coworker reported being thrown by the truck: out cold, flying.</summary>
        public void ServerRanOver(NetworkPlayer p, Vector3 launch, float speed)
        {
            if (!IsServer || !p || p.Driving.Value || speed < FlingSpeed * 0.5f) return;
            p.ServerKnockOut(KoCause.Truck);
            p.ServerFling(launch);
            if (ShiftManager.Instance) ShiftManager.Instance.AddStat(StatKind.PlayersHit, 1);
        }

        // ---- The seat (server) ----

        /// <summary>SERVER: p takes the wheel and the truck (their machine drives it); null empties
        /// the seat, steps the driver out at the door and gives the truck back to the server.</summary>
        public void ServerSetDriver(NetworkPlayer p)
        {
            if (!IsServer) return;
            var old = Driver;
            if (old && old != p)
            {
                old.ExitCabRpc(ExitPoint ? ExitPoint.position : SafeSpotBeside(), transform.eulerAngles.y);
                old.Driving.Value = false;
            }
            DriverClientId.Value = p ? p.OwnerClientId : NetworkPlayer.NoCarrier;
            if (p) p.Driving.Value = true;
            NetworkObject.ChangeOwnership(p ? p.OwnerClientId : NetworkManager.ServerClientId);
        }

        /// <summary>SERVER: go on from the leaving driver's last pose and velocities.</summary>
        public void ServerTakeOver(Vector3 pos, Quaternion rot, Vector3 vel, Vector3 angVel)
        {
            transform.SetPositionAndRotation(pos, rot);
            Body.linearVelocity = vel;
            Body.angularVelocity = angVel;
            lastPos = pos;
        }

        /// <summary>SERVER: a flipped truck is set back on its wheels where it lies; a stuck one goes
        /// to the nearest reset point.</summary>
        public void ServerReset()
        {
            if (!IsServer) return;
            Vector3 pos = transform.position + Vector3.up;
            Quaternion rot = Quaternion.Euler(0f, transform.eulerAngles.y, 0f);
            if (!IsFlipped && FindFirstObjectByType<ResetPoints>()) pos = ResetPoints.Nearest(transform.position, out rot);
            // Riders and the load in the bed go along, where they were on the truck.
            Quaternion turn = rot * Quaternion.Inverse(transform.rotation);
            Vector3 Moved(Vector3 at) => pos + rot * transform.InverseTransformPoint(at) + Vector3.up * 0.05f;
            foreach (NetworkPlayer p in NetworkPlayer.ByClient.Values)
                if (p && !p.Driving.Value && OverBed(p.transform.position))
                    p.TeleportRpc(Moved(p.transform.position), (turn * p.transform.rotation).eulerAngles.y);
            foreach (var g in Grabbable.All.ToArray())
                if (g && g.IsSpawned && !g.IsHeld && IncidentBase.Inside(BedZone, g.transform.position, 0.3f))
                    g.ServerRespawn(Moved(g.transform.position), turn * g.transform.rotation);
            ServerTeleport(pos, rot);
            if (ShiftManager.Instance) ShiftManager.Instance.AddStat(StatKind.TruckResets, 1);
        }

        /// <summary>SERVER: warp the truck, at rest (its owner moves the body).</summary>
        public void ServerTeleport(Vector3 pos, Quaternion rot) => TeleportRpc(pos, rot);

        [Rpc(SendTo.Owner)]
        void TeleportRpc(Vector3 pos, Quaternion rot)
        {
            Grabbable.Teleport(Body, pos, rot);
            lastPos = pos;
            StuckTime = 0f;
        }

        // ---- Horn ----

        [Rpc(SendTo.ClientsAndHost)]
        public void HornFxRpc() => Sfx.PlayAt(SfxId.Horn, transform.position + Vector3.up * 1.5f, 1f, 1f, 80f);

        /// <summary>SERVER: the driver honking calls the crew: a flag on the truck, a toast for the rest.</summary>
        public void ServerHornCall(NetworkPlayer driver)
        {
            if (!driver || Time.time < nextHornCall) return;
            nextHornCall = Time.time + 4f;
            HornCallRpc(driver.OwnerClientId);
        }

        [Rpc(SendTo.ClientsAndHost)]
        void HornCallRpc(ulong driverId)
        {
            if (!NetworkPlayer.ByClient.TryGetValue(driverId, out var d) || !d) return;
            PingMarker.TruckFlag(this, d.Color);
            if (!d.IsOwner && GameHud.Instance) GameHud.Instance.Toast(d.DisplayName.ToUpper() + " IS HONKING. GET IN THE TRUCK!");
        }

        void Update()
        {
            for (int i = 0; i < wheelWet.Length; i++)
                if (WheelProbes[i]) WaterPatch.Wake(WheelProbes[i].position, Speed, ref wheelWet[i]);
            var shift = ShiftManager.Instance;
            if (IsServer && shift && HasDriver) shift.AddPlayerStat(Driver, PStat.DriveTime, Time.deltaTime);
        }
    }
}
