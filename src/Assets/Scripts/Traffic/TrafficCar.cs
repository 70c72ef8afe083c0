using System.Collections.Generic;
using Unity.Netcode;
using UnityEngine;

namespace PelmeTec
{
    /// <summary>
    /// A car driving its loop, moved by the server: it brakes for whatever stands in its lane (a
    /// walker, a worker, the truck, a dropped thing, the car ahead), honks when held up, and
    /// bowls over anyone it still runs into.
    /// </summary>
    public class TrafficCar : NetworkBehaviour
    {
        /// <summary>
        /// Every enabled car registers here; Ahead reads this list so that cars brake for one
        /// another.
        /// </summary>
        public static readonly List<TrafficCar> All = new List<TrafficCar>();

        public TrafficLoop Loop;
        [Tooltip("Where round the loop it starts, in metres.")]
        public float StartAt;
        public float HalfLength = 2.2f, HalfWidth = 0.95f;
        public float Accel = 4f, Brake = 9f;

        public Vector3 Velocity { get; private set; }
        public float Speed => Velocity.magnitude;
        /// <summary>Seconds it has been held up.</summary>
        public float BlockedFor { get; private set; }
        /// <summary>The name of the last thing it braked for.</summary>
        public string LastObstacle { get; private set; }
        public bool PedestrianAhead { get; private set; }
        /// <summary>Times it spotted someone on foot in its lane.</summary>
        public int PedestrianScans { get; private set; }
        /// <summary>Edging round something lying in its lane.</summary>
        public bool Squeezing { get; private set; }
        /// <summary>Wet-road skids: how many, and how far off the lane (degrees, metres) right now.</summary>
        public int Skids { get; private set; }
        public float SkidYaw { get; private set; }
        public float SkidSlide { get; private set; }
        public int Honks { get; private set; }
        /// <summary>Townsfolk it ran down.</summary>
        public int Hits { get; private set; }

        float along, speed, nextHonk, side, squeezeUntil, skidLeft, skidPeak;
        bool carAhead;
        Vector3 lastPos;

        void OnEnable()
        {
            All.Add(this);
            if (Loop) Loop.Cars.Add(this);
        }

        void OnDisable()
        {
            All.Remove(this);
            if (Loop) Loop.Cars.Remove(this);
        }

        public override void OnNetworkSpawn()
        {
            // Set before Place so that the server puts the car at StartAt on its first tick.
            along = StartAt;
            if (IsServer && Loop) Place();
            // Taken after Place so that the first Velocity measures a tick's movement, not the
            // jump to the start point.
            lastPos = transform.position;
        }

        void Place()
        {
            Loop.Sample(along, out Vector3 pos, out Vector3 fwd);
            Vector3 right = Vector3.Cross(Vector3.up, fwd);
            // The squeeze offset and the skid slide both push the car sideways off the loop line,
            // and the skid also yaws it.
            transform.SetPositionAndRotation(pos + right * (side + SkidSlide), Quaternion.LookRotation(fwd) * Quaternion.Euler(0f, SkidYaw, 0f));
        }

        void FixedUpdate()
        {
            float dt = Time.fixedDeltaTime;
            // This runs on every peer, before the server-only return, so clients get Velocity from
            // the replicated position changes.
            Velocity = (transform.position - lastPos) / dt;
            lastPos = transform.position;
            if (!IsServer || !IsSpawned || !Loop) return;
            // Brake so as to stop two metres short of whatever is in the lane.
            bool walker = PedestrianAhead;
            // The look range covers the car, six metres, and the stopping distance v²/2a. At 9 m/s
            // with Brake 9 that is 2.2 + 6 + 4.5 = 12.7 m.
            float gap = Ahead(HalfLength + 6f + speed * speed / (2f * Brake));
            // Counts only a new sighting (false to true), not every tick a walker stays ahead.
            if (PedestrianAhead && !walker) PedestrianScans++;
            // Held up by something that isn't going anywhere: edge round it, slowly.
            if (BlockedFor > 1.5f && !PedestrianAhead && !carAhead) squeezeUntil = Time.time + 2.5f;
            Squeezing = Time.time < squeezeUntil;
            // At 1.2 m/s it takes two seconds to reach the full 2.4 m offset.
            side = Mathf.MoveTowards(side, Squeezing ? 2.4f : 0f, 1.2f * dt);
            // This is the speed from which Brake still stops the car 2 m short. A gap of 6.5 m
            // gives √(2·9·4.5) = 9 m/s, and a gap of 2 m or less gives 0.
            float want = Mathf.Min(Squeezing ? 3f : Loop.Limit(along), Mathf.Sqrt(2f * Brake * Mathf.Max(0f, gap - 2f)));
            // Runs before the speed update, so a skid's scrub toward 3 m/s and the braking toward
            // want apply in the same tick.
            Skid(dt);
            speed = Mathf.MoveTowards(speed, want, (want < speed ? Brake : Accel) * dt);
            // Counts while the wanted speed is under 0.5 m/s and resets as soon as the road opens.
            BlockedFor = want < 0.5f ? BlockedFor + dt : 0f;
            // Honks only after 2.5 s held up, and then at most once every 4 s.
            if (BlockedFor > 2.5f && Time.time > nextHonk)
            {
                nextHonk = Time.time + 4f;
                Honks++;
                HonkRpc();
            }
            // Wraps the distance travelled back to the start of the loop.
            along = Mathf.Repeat(along + speed * dt, Loop.Length);
            Place();
            // Below 3 m/s the car brushes people without knocking them down.
            if (speed < 3f || !TownMayhem.Instance) return;
            foreach (var c in Civilian.All)
                if (c && c.CanKnock && InFootprint(c.transform.position, 0.3f))
                {
                    // The push is 80% of the car's speed forward plus 3 m/s up. At 10 m/s that is
                    // 8 forward and 3 up.
                    TownMayhem.Instance.LocalKnock(c, transform.forward * speed * 0.8f + Vector3.up * 3f, false);
                    Hits++;
                }
        }

        /// <summary>Fast onto a wet patch: the car slews off its lane and slides, scrubbing speed,
        /// then straightens out.</summary>
        void Skid(float dt)
        {
            // A new skid can only start once the last one has finished.
            if (skidLeft <= 0f && speed > 6.5f && WaterPatch.All.Count > 0 && WaterPatch.Wet(transform.position))
            {
                Skids++;
                skidLeft = 2f;
                // The peak yaw is 8° per m/s, capped at 90°, to a random side. At 10 m/s it is
                // ±80°.
                skidPeak = Mathf.Min(90f, speed * 8f) * (Random.value < 0.5f ? -1f : 1f);
            }
            // Zeroing both lets Place put the car straight back on its lane.
            if (skidLeft <= 0f) { SkidYaw = SkidSlide = 0f; return; }
            skidLeft -= dt;
            // k follows half a sine over the 2 s skid: 0 at the start, 1 at one second, 0 at the
            // end.
            float k = Mathf.Sin(Mathf.Clamp01(1f - skidLeft / 2f) * Mathf.PI);
            SkidYaw = skidPeak * k;
            // The slide scales with the yaw: an 80° peak slides 1.33 m.
            SkidSlide = skidPeak / 60f * k;
            speed = Mathf.MoveTowards(speed, 3f, 3f * dt);
        }

        /// <summary>Free road ahead, in metres, up to range: walkers, workers, the truck, other
        /// cars and loose things in the lane count.</summary>
        float Ahead(float range)
        {
            float gap = range;
            PedestrianAhead = false;
            carAhead = false;
            void See(Transform t, float halfLength, bool walker, bool car = false)
            {
                Vector3 l = transform.InverseTransformPoint(t.position);
                // Only things in front, within range and within 0.8 m beyond either side of the
                // car count. The frame includes any squeeze offset or skid yaw.
                if (l.z <= 0f || l.z > range || Mathf.Abs(l.x) > HalfWidth + 0.8f) return;
                // Bumper-to-bumper distance. It goes negative when the two already overlap.
                float g = l.z - HalfLength - halfLength;
                if (g >= gap) return;
                gap = g;
                LastObstacle = t.name;
                // Both flags describe only the nearest obstacle found so far.
                PedestrianAhead = walker;
                carAhead = car;
            }
            foreach (var c in Civilian.All) if (c && !c.Down) See(c.transform, 0.3f, true);
            // Players who are driving are not counted as people on foot.
            foreach (NetworkPlayer p in NetworkPlayer.ByClient.Values) if (p && !p.Driving.Value) See(p.transform, 0.3f, true);
            foreach (var car in All) if (car != this) See(car.transform, car.HalfLength, false, true);
            // Things being carried are left out; only loose ones block the lane.
            foreach (var g in Grabbable.All) if (g && !g.IsHeld) See(g.transform, 0.3f, false);
            var truck = WorkTruck.Instance;
            if (truck) See(truck.transform, truck.HalfFootprint.y, false);
            return gap;
        }

        bool InFootprint(Vector3 p, float pad)
        {
            Vector3 l = transform.InverseTransformPoint(p);
            // The car's box padded by pad, within a band from 1 m below to 2 m above its origin.
            return Mathf.Abs(l.x) <= HalfWidth + pad && Mathf.Abs(l.z) <= HalfLength + pad && l.y > -1f && l.y < 2f;
        }

        [Rpc(SendTo.ClientsAndHost)]
        void HonkRpc() => Sfx.PlayAt(SfxId.Horn, transform.position + Vector3.up, 0.7f, 1.3f, 50f);

        /// <summary>OWNER of the worker at pos: is this car hitting them?</summary>
        public WorkTruck.Hit JudgeHit(Vector3 pos, Vector3 vel, out Vector3 push) =>
            WorkTruck.Judge(transform, new Vector2(HalfWidth, HalfLength), Velocity, 0.6f, 4f, pos, vel, out push);

        /// <summary>SERVER: a worker reported being thrown by this car.</summary>
        public void ServerHitPlayer(NetworkPlayer p, Vector3 launch, float speed)
        {
            // Reports under 2 m/s are ignored.
            if (!IsServer || !p || speed < 2f) return;
            p.ServerKnockOut(KoCause.Truck);
            p.ServerFling(launch);
        }

        /// <summary>The two footprints overlap, or come within a quarter metre (a fender bender): no axis of
        /// either footprint parts them by more.</summary>
        public bool TruckTouches(WorkTruck t)
        {
            // The offset is flattened so that only the ground-plane footprints are compared.
            Vector3 l = transform.InverseTransformPoint(t.transform.position), d = Vector3.ProjectOnPlane(t.transform.position - transform.position, Vector3.up);
            if (l.y <= -1f || l.y >= 2f) return false;
            // Separating-axis test. The two rectangles are apart if, on any of the four edge
            // normals, the centre distance exceeds both reaches plus the 0.25 m allowance.
            foreach (Vector3 n in new[] { transform.right, transform.forward, t.transform.right, t.transform.forward })
                if (Mathf.Abs(Vector3.Dot(d, n)) > Reach(transform, n, HalfWidth, HalfLength) + Reach(t.transform, n, t.HalfFootprint.x, t.HalfFootprint.y) + 0.25f)
                    return false;
            return true;
        }

        // Half the footprint's extent along axis n.
        static float Reach(Transform b, Vector3 n, float halfWidth, float halfLength) =>
            Mathf.Abs(Vector3.Dot(b.right, n)) * halfWidth + Mathf.Abs(Vector3.Dot(b.forward, n)) * halfLength;
    }
}
