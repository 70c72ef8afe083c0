using Unity.Netcode;
using UnityEngine;

namespace PelmeTec
{
    /// <summary>PelmeTec character controller. Owner-authoritative: the
    /// owning client moves with a CharacterController body and publishes where
    /// it rides on the work truck; everyone else follows the network transform
    /// and reads the measured velocity for animation.</summary>
    [RequireComponent(typeof(CharacterController))]
    public class PlayerMotor : NetworkBehaviour
    {
        public float WalkSpeed = 4.3f;
        public float SprintSpeed = 7f;
        public float Acceleration = 45f;
        public float AirAcceleration = 14f;
        public float Gravity = 28f;
        public float JumpHeight = 2.2f;
        public float TurnSpeed = 14f;

        [Tooltip("Treading water: feet this far under the canal surface.")]
        public float SwimDepth = 1.25f;
        [Tooltip("Kick out of the canal: enough to clear the 3 m wall from treading depth.")]
        public float SwimJumpHeight = 3.4f;
        [Tooltip("Landing faster than this (m/s down) knocks you out cold: about an 8.5 m drop.")]
        public float FallKoSpeed = 22f;

        private static readonly Vector4 NotRiding = new Vector4(0, -999f, 0, 0);
        // Truck passenger, in the truck's local frame: x = lateral, y = height, z = along the deck,
        // w = facing yaw relative to the truck. Owner writes, everyone else follows it.
        public NetworkVariable<Vector4> Ride = new NetworkVariable<Vector4>(NotRiding,
            NetworkVariableReadPermission.Everyone, NetworkVariableWritePermission.Owner);

        private float teleportedAt = -9f;     // when Teleport last moved the owner
        private float drivingSince = -1f;     // when driving started, -1 while not driving
        private float slipAt = 2.6f;          // metres until the next wet-floor slip

        private const float PairEndRoom = 0.5f;

        private CharacterController cc;
        private NetworkPlayer player;

        private Vector3 velocity;
        private Vector3 external;             // transient shove velocity, decays every frame
        private Transform platform;           // the vehicle under your feet, owner only
        private Vector3 platformVel;          // its frame-to-frame motion, owner only
        private Vector3 lastPlatformVel;      // the previous frame's platform motion
        private Vector3 carry;                // the deck velocity captured at jump-off, owner only
        private Vector3 platformLocalPos, lastPos;
        private Quaternion platformLocalRot;
        private Transform rideOn;             // body standing on, as seen in the last Update
        private Vector3 rideLocal;            // my position in that body's frame at the last Update
        private Vector3 relVelocity;          // smoothed motion relative to whatever the feet stand on
        private Vector3 rideShownLocal;       // where a truck rider is drawn, in the truck's frame
        private float rideShownYaw;           // and the facing added to the truck's
        private bool rideShowing;             // whether a remote rider is currently drawn on the truck
        private Vector3 rideExitOffset;       // the gap left when the ride ends, eased to zero
        private Vector3 rideNetPos;           // the network position the exit offset is applied to
        private Vector3 rideDrawnPos;         // the position the exit easing last drew
        private bool seatSnapLogged;          // once per drive: the seat snap after an exit teleport
        private Vector3 flingFrom;            // where the launch fired, for the landing measure
        private float flingAt;                // when it fired

        public bool Grounded { get; private set; }
        public Vector3 NetVelocity { get; private set; }
        public float PlanarSpeed { get; private set; }
        /// <summary>How fast you are moving forward (negative: back), relative
        /// to whatever the feet stand on.</summary>
        public float ForwardSpeed => Vector3.Dot(relVelocity, transform.forward);
        public float KnockdownTimer { get; private set; }
        /// <summary>Set by Launch and Fling; cleared on landing.</summary>
        public bool Launched { get; private set; }
        public bool Flung { get; private set; }
        public bool Swimming { get; private set; }
        public bool OnVehicle => platform;
        public float CarrySpeed => new Vector2(carry.x, carry.z).magnitude;

        /// <summary>
        /// Any real height passes; only the -999 sentinel of NotRiding falls under -900.
        /// </summary>
        private static bool IsRiding(Vector4 r) => r.y > -900f;

        void Awake()
        {
            cc = GetComponent<CharacterController>();
            player = GetComponent<NetworkPlayer>();
        }

        public override void OnNetworkSpawn()
        {
            lastPos = transform.position;
        }

        /// <summary>Another motor's shove: lands in the transient external
        /// velocity, with an optional knockdown.</summary>
        public void AddImpulse(Vector3 impulse, bool knockdown)
        {
            external += impulse;
            // An upward shove on the ground can raise vertical speed but never lower it.
            if (impulse.y > 0 && Grounded) velocity.y = Mathf.Max(velocity.y, impulse.y);
            if (knockdown) KnockdownTimer = 0.9f;
        }

        /// <summary>Warp for the owner only (submit beam, respawn). Snaps the
        /// transform with the collider off so the CharacterController can't
        /// resolve the jump as a collision; all transient motion is cleared.</summary>
        public void Teleport(Vector3 pos, float yaw)
        {
            teleportedAt = Time.time;
            // The collider is off during the snap so the jump isn't resolved as a collision.
            cc.enabled = false;
            transform.SetPositionAndRotation(pos, Quaternion.Euler(0, yaw, 0));
            cc.enabled = true;
            velocity = external = carry = Vector3.zero;
            platform = null;
            lastPos = pos;
            Launched = Flung = false;
            KnockdownTimer = 0;
        }

        /// <summary>Owner-side: teleports to the start point, then launches with the given velocity.</summary>
        public void Launch(Vector3 from, Vector3 vel, float yaw)
        {
            Teleport(from, yaw);
            velocity = vel;
            // Not grounded, so the next owner update applies gravity instead of pinning vertical
            // speed to -2.
            Grounded = false;
            Launched = true;
            KnockdownTimer = 0;
        }

        /// <summary>Owner-side: a jump with the given upward speed. No-op off the ground, so a
        /// fall cannot be re-jumped for double height.</summary>
        public void Hop(float upSpeed)
        {
            if (!Grounded) return;
            velocity.y = upSpeed;
            Grounded = false;
        }

        /// <summary>Launch from where the body stands, without a Teleport;
        /// the body spins until it lands.</summary>
        public void Fling(Vector3 vel)
        {
            velocity = vel;
            // The deck no longer carries a flung body.
            external = carry = Vector3.zero;
            platform = null;
            Grounded = false;
            Launched = Flung = true;
            KnockdownTimer = 0;
            flingFrom = transform.position;
            flingAt = Time.time;
        }

        void Update()
        {
            // A floor on dt keeps the velocity division finite on a zero-length frame.
            float dt = Mathf.Max(Time.deltaTime, 1e-05f);
            UpdateSwimming();
            CargoPassThrough();
            if (IsSpawned && IsOwner) OwnerUpdate(dt);

            Vector3 v = (transform.position - lastPos) / dt;
            // Over 30 m/s is taken as a warp, not movement, and reads as zero.
            if (v.sqrMagnitude > 30f * 30f) v = Vector3.zero;
            // Frame-rate independent smoothing: at 60 fps the blend factor is 1 - e^-0.2, about
            // 0.18.
            NetVelocity = Vector3.Lerp(NetVelocity, v, 1f - Mathf.Exp(-12f * dt));

            // What the feet stand on: its own motion is taken out of the measured velocity.
            Transform under = Physics.Raycast(transform.position + Vector3.up * 0.3f, Vector3.down, out var hit, 0.7f, 1 << CS.LayerVehicle, QueryTriggerInteraction.Ignore)
                ? (hit.rigidbody ? hit.rigidbody.transform : hit.transform) : null;
            Vector3 platformRel = v;
            // The deck's motion is subtracted only when the same body was underfoot last frame, so
            // the first frame on a body counts in full.
            if (under && under == rideOn)
                platformRel = v - (under.TransformPoint(rideLocal) - lastPos) / dt;
            rideOn = under;
            if (under) rideLocal = under.InverseTransformPoint(transform.position);

            relVelocity = Vector3.Lerp(relVelocity, platformRel, 1f - Mathf.Exp(-12f * dt));
            PlanarSpeed = new Vector3(relVelocity.x, 0, relVelocity.z).magnitude;
            lastPos = transform.position;

            if (!IsOwner)
            {
                // A remote drawn on the truck is standing if his published height is at the bed.
                WorkTruck tr = WorkTruck.Instance;
                // The published height sits within 0.12 m of the bed height, in the truck's frame.
                if (rideShowing && tr) Grounded = Ride.Value.y < tr.transform.InverseTransformPoint(tr.BedPoint(0, 0, 0)).y + 0.12f;
                else Grounded = Physics.Raycast(transform.position + Vector3.up * 0.3f, Vector3.down, 0.55f, CS.WorldMask, QueryTriggerInteraction.Ignore);
            }
        }

        void OwnerUpdate(float dt)
        {
            // Driving the truck: body hidden at the driver seat, motion drained (Driving is server-set).
            if (player.Driving.Value && !player.LeftCab)
            {
                if (drivingSince < 0) drivingSince = Time.time;
                // Logged only under the autotest argument, once per drive, and only when a
                // teleport came after driving began.
                if (CS.HasArg("-cs-autotest") && teleportedAt > drivingSince && !seatSnapLogged)
                {
                    seatSnapLogged = true;
                    Debug.Log($"[Motor] seat snap {Time.time - teleportedAt:0.000}s after an exit teleport (it landed before Driving cleared)");
                }
                cc.enabled = false;
                WorkTruck tr = WorkTruck.Instance;
                if (tr) transform.SetPositionAndRotation(tr.SeatPoint.position, tr.SeatPoint.rotation);
                velocity = external = carry = Vector3.zero;
                platform = null;
                Launched = Flung = false;
                KnockdownTimer = 0;
                return;
            }
            // -1 marks "not driving" so the next drive records a fresh start.
            drivingSince = -1;

            // Hoisted on the onboard dolly: body hidden at the hoist anchor until released, motion drained.
            if (player.Hoisted)
            {
                cc.enabled = false;
                velocity = external = carry = Vector3.zero;
                platform = null;
                Grounded = false;
                Launched = false;
                return;
            }
            // Driving and hoisting leave the collider off, so it is turned back on here.
            if (!cc.enabled) cc.enabled = true;

            ApplyPlatformMotion(dt);
            PlayerInputReader input = PlayerInputReader.Instance;
            // A text field, a modal or a panel owns the keyboard: no movement and no jump for the body.
            bool uiBlocking = PlayerInputReader.UiBlocking || input == null;
            Vector2 move = uiBlocking ? Vector2.zero : input.Move;

            KnockdownTimer -= dt;
            // The knockdown never runs out while the knockout lasts.
            if (player.KnockedOut) KnockdownTimer = Mathf.Max(KnockdownTimer, 0.25f);   // stays down while the KO lasts
            bool locked = player.Stuck;
            if (KnockdownTimer > 0 || Flung || locked) move = Vector2.zero;

            Transform cam = PlayerCameraRig.Current ? PlayerCameraRig.Current.transform : null;
            Vector3 camFwd = cam ? Vector3.ProjectOnPlane(cam.forward, Vector3.up).normalized : Vector3.forward;
            // A camera looking straight down projects to almost nothing, so the body's facing is
            // used.
            if (camFwd.sqrMagnitude < 0.01f) camFwd = transform.forward;
            Vector3 camRight = Vector3.Cross(Vector3.up, camFwd);
            // Clamped so a diagonal is no faster than a straight move.
            Vector3 dir = Vector3.ClampMagnitude(camFwd * move.y + camRight * move.x, 1f);

            // Carrying + pairing: a held tool sets the speed, and a tool held
            // by two players keeps the pair within its grip span and facing each other.
            float speedScale = 1f;
            Grabbable held = player.Held;
            if (held) speedScale = held.SpeedMultiplier;
            else if (player.Hoisting) speedScale = 0.8f;   // pushing the pallet along while wheeling it on
            NetworkPlayer pair = held ? held.PairPartner(player) : null;

            // Sprint is ignored while swimming. Example: walk 4.3 at half speed in water is 2.15
            // m/s before the tool and snack scales.
            float targetSpeed = (uiBlocking || !input.Sprint || Swimming ? WalkSpeed : SprintSpeed) * speedScale * (Swimming ? 0.5f : 1f) * player.SnackSpeed;
            Vector3 horiz = new Vector3(velocity.x, 0, velocity.z);
            // Rain makes the ground slick: grounded acceleration drops to 0.3x.
            float rain = Grounded && Chaos.Raining ? 0.3f : 1f;
            // While launched, steering is 14 * 0.12, about 1.7 m/s², so the arc is barely
            // steerable.
            float accel = Swimming ? Acceleration * 0.25f : Grounded ? Acceleration * rain : Launched ? AirAcceleration * 0.12f : AirAcceleration;
            horiz = Vector3.MoveTowards(horiz, dir * targetSpeed, accel * dt);

            // Inside the span the pair can't close in on each other and are pushed apart gently.
            Vector3 tension = Vector3.zero;
            if (pair)
            {
                Vector3 gap = pair.transform.position - transform.position;
                gap.y = 0;
                float gDist = gap.magnitude;
                Vector3 gDir = gDist > 0.01f ? gap / gDist : transform.forward;
                // Example: with 0.25 m inside the span the push apart is 1 m/s. It reaches its 1.5
                // m/s cap at 0.375 m inside.
                float span = held.GripSpan + 1f;
                if (gDist < span)
                {
                    float along = Vector3.Dot(horiz, gDir);
                    // Only the part toward the partner is removed; moving sideways or away is
                    // kept.
                    if (along > 0) horiz -= gDir * along;   // no walking into the partner
                    tension = -gDir * Mathf.Min((span - gDist) * 4f, 1.5f);
                }
            }

            velocity.x = horiz.x;
            velocity.z = horiz.z;

            if (Swimming && Time.time > kickUntil)
            {
                Launched = Flung = false;
                carry = Vector3.zero;
                // Tread water: ease toward SurfaceY - SwimDepth.
                float floor = swimIn.SurfaceY - SwimDepth;
                // The target vertical speed is three times the depth error, with vertical
                // acceleration at most 30 m/s². Example: 0.5 m too low rises at 1.5 m/s.
                velocity.y = Mathf.MoveTowards(velocity.y, (floor - transform.position.y) * 3f, 30f * dt);
                if (!uiBlocking && input.JumpPressed && KnockdownTimer <= 0 && !locked)
                {
                    // From v² = 2gh: Gravity 28 and SwimJumpHeight 3.4 give about 13.8 m/s.
                    velocity.y = Mathf.Sqrt(2f * Gravity * SwimJumpHeight);
                    kickUntil = Time.time + 0.6f;      // a real push, not gravity pinned to the seabed
                }
            }
            else if (Grounded)
            {
                // A small downward push keeps the controller touching the ground so Grounded
                // holds.
                velocity.y = -2f;
                if (!uiBlocking && input.JumpPressed && KnockdownTimer <= 0 && !locked)
                {
                    // Gravity 28 and JumpHeight 2.2 give about 11.1 m/s.
                    velocity.y = Mathf.Sqrt(2f * Gravity * JumpHeight);
                    Grounded = false;
                }
            }
            else velocity.y -= Gravity * player.SnackGravity * dt;

            if (Flung)
            {
                // 900 degrees a second is two and a half turns.
                transform.Rotate(0f, 900f * dt, 0);
            }
            else
            {
                Vector3 toward = pair ? Vector3.ProjectOnPlane(pair.transform.position - transform.position, Vector3.up) : Vector3.zero;
                if (pair && toward.sqrMagnitude > 0.01f)
                {
                    transform.rotation = Quaternion.Slerp(transform.rotation, Quaternion.LookRotation(toward), 1f - Mathf.Exp(-TurnSpeed * dt));
                }
                else if (dir.sqrMagnitude > 0.01f)
                {
                    transform.rotation = Quaternion.Slerp(transform.rotation, Quaternion.LookRotation(dir), 1f - Mathf.Exp(-TurnSpeed * dt));
                }
            }

            // Decay rate 3.5 halves a shove in about 0.2 s.
            external = Vector3.Lerp(external, Vector3.zero, 1f - Mathf.Exp(-3.5f * dt));

            bool wasGrounded = Grounded;
            // Read before the move: the downward speed that the landing stops.
            float fallen = -(velocity.y + external.y);
            CollisionFlags flags = cc.Move((velocity + external + carry + tension) * dt);
            // isGrounded counts only while not moving up, so a jump's first frame doesn't read as
            // grounded.
            Grounded = (flags & CollisionFlags.Below) != 0 || (velocity.y <= 0 && cc.isGrounded);

            // For the first 0.15 s a fling can't count as landing on the ground it started from.
            if (Flung && Time.time - flingAt < 0.15f) Grounded = false;
            if (Launched && Grounded)
            {
                if (Flung && CS.HasArg("-cs-autotest"))
                {
                    string below = Physics.Raycast(transform.position + Vector3.up * 0.5f, Vector3.down, out var bh, 2f)
                        ? bh.collider.name : "-";
                    Debug.Log($"[Motor] fling landed after {Time.time - flingAt:0.00}s, {Vector3.Distance(flingFrom, transform.position):0.0} m, flags={flags}, ground={below}");
                }
                KnockdownTimer = Flung ? 1.1f : 0.6f;
                Launched = Flung = false;
                Sfx.PlayAt(SfxId.Thunk, transform.position, 0.8f, 0.7f);
                if (PlayerCameraRig.Current) PlayerCameraRig.Current.Shake(0.2f);
            }
            if ((flags & CollisionFlags.Above) != 0 && velocity.y > 0) velocity.y = 0;
            // FallKoSpeed 22 with Gravity 28 is a free fall of 22² / 56, about 8.6 m. It fires
            // only on the landing frame, never while swimming or already out.
            if (!wasGrounded && Grounded && fallen > FallKoSpeed && !Swimming && !player.KnockedOut)
            {
                if (CS.HasArg("-cs-autotest")) Debug.Log($"[Motor] hard landing at {fallen:0.0} m/s: out cold");
                player.KnockoutRpc(KoCause.Fall);
            }

            if (Grounded && KnockdownTimer <= 0 && WaterPatch.All.Count > 0 && WaterPatch.Wet(transform.position))
            {
                // Horizontal distance on wet ground builds up until it passes the randomized
                // slipAt.
                wetDist += new Vector2(velocity.x, velocity.z).magnitude * dt;
                if (wetDist > slipAt) Slip();
            }
            else wetDist = Mathf.Max(0f, wetDist - dt * 1.5f);   // dry ground earns back distance

            TrackPlatform();
            PublishRide();

            // Below the kill height the body is respawned.
            if (transform.position.y < CS.KillY) Respawn();
        }

        void PublishRide()
        {
            WorkTruck t = WorkTruck.Instance;
            Vector4 now = NotRiding;
            if (t && platform == t.transform && !Flung)
            {
                Vector3 l = t.transform.InverseTransformPoint(transform.position);
                now = new Vector4(l.x, l.y, l.z, Mathf.DeltaAngle(t.transform.eulerAngles.y, transform.eulerAngles.y));
            }
            Vector4 cur = Ride.Value;
            // The value is written only on a riding change, a move over 2 cm (0.0004 is 0.02
            // squared) or a turn over 2 degrees, which keeps network writes down.
            if (IsRiding(now) != IsRiding(cur) || (IsRiding(now) &&
                (((Vector3)now - (Vector3)cur).sqrMagnitude > 0.0004f || Mathf.Abs(Mathf.DeltaAngle(now.w, cur.w)) > 2f)))
                Ride.Value = now;
        }

        void LateUpdate()
        {
            if (!IsSpawned) return;
            // The owner is finished here; remotes only get drawn below.
            if (IsOwner)
            {
                // Follow the platform again after it has moved this frame.
                if (platform && cc.enabled && !player.Driving.Value && !player.Hoisted) ApplyPlatformMotion(Time.deltaTime, true);
                return;
            }

            WorkTruck t = WorkTruck.Instance;
            Vector4 rideNow = Ride.Value;
            float dt = Time.deltaTime;
            if (t && IsRiding(rideNow) && !player.Hoisted && !player.Driving.Value)
            {
                Transform tf = t.transform;
                // Easing starts from the body's current spot so boarding doesn't snap.
                if (!rideShowing)                       // boarding: start from where I actually stand
                {
                    rideShownLocal = tf.InverseTransformPoint(transform.position);
                    rideShownYaw = Mathf.DeltaAngle(tf.eulerAngles.y, transform.eulerAngles.y);
                    rideShowing = true;
                }
                float k = 1f - Mathf.Exp(-14f * dt);
                rideShownLocal = Vector3.Lerp(rideShownLocal, (Vector3)rideNow, k);
                rideShownYaw = Mathf.LerpAngle(rideShownYaw, rideNow.w, k);
                transform.SetPositionAndRotation(tf.TransformPoint(rideShownLocal), Quaternion.Euler(0, tf.eulerAngles.y + rideShownYaw, 0));
                rideExitOffset = Vector3.zero;
                return;
            }
            if (rideShowing)                           // ride ended: ease the gap to the network position away
            {
                rideShowing = false;
                rideNetPos = rideDrawnPos = transform.position;
                // The gap between where the rider was last drawn on the truck and the network
                // position, eased away instead of snapped. Gaps over 20 m are dropped and snap
                // straight across.
                if (t) rideExitOffset = t.transform.TransformPoint(rideShownLocal) - transform.position;
                if (rideExitOffset.sqrMagnitude > 20f * 20f) rideExitOffset = Vector3.zero;
            }
            // Ease out of the truck after a dismount, following any new network position.
            if (rideExitOffset.sqrMagnitude > 1e-4f)
            {
                // The network transform moved the body since the last eased draw, so that becomes
                // the new base. Otherwise the old base is kept, so the offset is not added on top
                // of itself.
                if (transform.position != rideDrawnPos) rideNetPos = transform.position;
                rideExitOffset = Vector3.Lerp(rideExitOffset, Vector3.zero, 1f - Mathf.Exp(-6f * dt));
                rideDrawnPos = transform.position = rideNetPos + rideExitOffset;
            }
        }

        void CargoPassThrough()
        {
            WorkTruck t = WorkTruck.Instance;
            // Over the truck bed the controller ignores interactable colliders so cargo doesn't
            // block the body. The mask is assigned only when it changes.
            bool over = t && player && !player.Driving.Value && t.OverBed(transform.position);
            int mask = over ? 1 << CS.LayerInteractable : 0;
            if (cc && cc.excludeLayers.value != mask) cc.excludeLayers = mask;
        }


        void ApplyPlatformMotion(float dt, bool late = false)
        {
            if (!platform) return;
            Vector3 target = platform.TransformPoint(platformLocalPos);
            Quaternion targetRot = platform.rotation * platformLocalRot;
            Vector3 d = target - transform.position;
            // The drop-off distance is at least 5 m and only grows on long frames: at 60 fps 40 *
            // dt is about 0.67, so the cap stays 5 m until dt passes 0.125 s. Anything farther
            // means the anchor no longer matches the body, and the ride is dropped.
            float cap = Mathf.Max(5f, 40f * dt);
            if (d.sqrMagnitude > cap * cap) { platform = null; return; }   // jumped off or was thrown

            // The previous frame's value is shifted only on the early pass, so the late pass can't
            // overwrite it.
            if (!late) lastPlatformVel = platformVel;
            // The late pass adds its catch-up to this frame's motion, so platformVel is the deck's
            // whole per-frame velocity across both passes.
            platformVel = late ? platformVel + d / dt : d / dt;
            if (late && d.sqrMagnitude < 1e-8f) return;

            // Moving through the controller rather than setting the position keeps walls and cargo
            // blocking the carry.
            cc.Move(d);
            float yaw = Mathf.DeltaAngle(transform.eulerAngles.y, targetRot.eulerAngles.y);
            transform.Rotate(0, yaw, 0);
        }

        void TrackPlatform()
        {
            Transform prev = platform;
            platform = null;
            if (Grounded)
            {
                if (Physics.SphereCast(transform.position + Vector3.up * 0.6f, 0.3f, Vector3.down,
                    out var hit, 0.9f, 1 << CS.LayerVehicle, QueryTriggerInteraction.Ignore))
                    platform = hit.collider.attachedRigidbody
                        ? hit.collider.attachedRigidbody.transform : hit.collider.transform;
            }
            else if (prev && !Flung && WorkTruck.Instance && prev == WorkTruck.Instance.transform
                && WorkTruck.Instance.OverBed(transform.position))
                platform = prev;

            if (platform)
            {
                // Re-anchored every frame, so walking on the deck moves the anchor with you.
                platformLocalPos = platform.InverseTransformPoint(transform.position);
                platformLocalRot = Quaternion.Inverse(platform.rotation) * transform.rotation;
                carry = Vector3.zero;
            }
            else if (prev && !Flung)
            {
                // Jumped off: keep the platform's horizontal velocity, the larger of the last two frames.
                Vector3 v = platformVel.sqrMagnitude >= lastPlatformVel.sqrMagnitude ? platformVel : lastPlatformVel;
                carry = new Vector3(v.x, 0, v.z);
            }
            else if (Grounded && carry != Vector3.zero)
            {
                external += carry;
                carry = Vector3.zero;
            }
        }

        void UpdateSwimming()
        {
            WaterVolume water = WaterVolume.All.Count > 0 ? WaterVolume.At(transform.position) : null;
            // You swim only 0.35 m under the surface. The splash plays once, on the frame you
            // enter.
            bool wet = water && transform.position.y < water.SurfaceY - 0.35f;
            if (wet && !Swimming)
            {
                Sfx.PlayAt(SfxId.Splash, transform.position, 0.9f, Random.Range(0.85f, 1.0f));
                Fx.Splash(new Vector3(transform.position.x, water.SurfaceY, transform.position.z));
            }
            Swimming = wet;
            swimIn = water;
        }
        WaterVolume swimIn;
        float kickUntil;
        float wetDist;

        void Slip()
        {
            wetDist = 0;
            // The next slip comes after a fresh 2 to 3.5 m, so slips don't fall on a fixed rhythm.
            slipAt = Random.Range(2f, 3.5f);
            KnockdownTimer = 1.3f;
            Vector3 flat = new Vector3(velocity.x, 0, velocity.z);
            // The shove goes along the movement, or along the facing when nearly still.
            external += (flat.sqrMagnitude > 0.01f ? flat.normalized : transform.forward) * 3.5f;
            velocity.y = 4f;
            Grounded = false;
            player.SlipCounter.Value++;
            if (PlayerCameraRig.Current) PlayerCameraRig.Current.Shake(0.2f);
        }

        public void Respawn()
        {
            WorkTruck truck = WorkTruck.Instance;
            ShiftManager sm = ShiftManager.Instance;
            // During a shift you respawn beside the truck; otherwise at the spawn point for your
            // color.
            if (truck && sm && sm.OnShift)
            {
                Teleport(truck.SafeSpotBeside(), truck.transform.eulerAngles.y);
                return;
            }
            Transform p = SpawnPoints.Get(player.ColorIndex.Value);
            Teleport(p.position, p.eulerAngles.y);
        }
    }
}
