using System.Collections.Generic;
using Unity.Netcode;
using UnityEngine;

namespace PelmeTec
{
    /// <summary>
    /// Trigger volume that hands loose trash to the running trash incident.
    /// </summary>
    [RequireComponent(typeof(Collider))]
    public class CollectionZone : MonoBehaviour
    {
        void OnTriggerStay(Collider other) => Consider(other);
        void OnTriggerEnter(Collider other) => Consider(other);

        void Consider(Collider other)
        {
            var sm = ShiftManager.Instance;
            // Only the server collects, and only while a TrashIncident is the active incident.
            if (!sm || !sm.IsServer || !sm.IsIncidentActive) return;
            var inc = sm.Active as TrashIncident;
            if (inc == null) return;
            // The Grabbable is looked up on the attached rigidbody; colliders without one are
            // ignored.
            var g = other.attachedRigidbody ? other.attachedRigidbody.GetComponent<Grabbable>() : null;
            if (!g || g.Kind != GrabKind.Trash || g.Collected) return;
            // A held bag is never collected here. OnTriggerStay calls again once it is let go
            // inside the zone.
            if (g.IsHeld)
            {
                if (Debug.isDebugBuild || CS.HasArg("-cs-autotest"))
                    Debug.Log("[Zone] " + g.name + " rejected: held");
                return;
            }
            inc.ServerCollect(g);
        }
    }

    /// <summary>
    /// Every pickup. The server grabs, carries (a heavy one by two), throws and lets it go; every
    /// machine poses it in the holder's hands. Loose, it rides in the truck bed or a carried
    /// container, floats in the canal, and is put back when it falls out of the world.
    /// </summary>
    [RequireComponent(typeof(Rigidbody))]
    public class Grabbable : NetworkBehaviour
    {
        public static readonly List<Grabbable> All = new List<Grabbable>();
        /// <summary>Server: thrown and not yet landed.</summary>
        public static readonly HashSet<Grabbable> Flying = new HashSet<Grabbable>();

        public GrabKind Kind;
        public string Tag;
        public string DisplayName = "Thing";
        [Tooltip("Too big for one worker: dragged alone, carried by two.")]
        public bool Heavy;
        [Tooltip("A heavy prop gripped like a normal one.")]
        public bool CompactHeavy;
        public float HalfLength = 0.5f;
        public Vector3 LongAxis = Vector3.forward;
        public Transform GripFront, GripRear;
        [Tooltip("Held this far ahead of the holder's hands, and this high above them.")]
        public float HoldDistance = 0.3f, HoldHeight;
        [Tooltip("The carrier's speed scale while holding it.")]
        public float CarrySpeed = 1f;
        [Tooltip("An open container (a wheelbarrow): what lies inside rides along.")]
        public BoxCollider ContainerZone;
        [Tooltip("Throwing it tips its contents out.")]
        public bool CarryContents;
        public ImpactSound Sound = ImpactSound.Plastic;

        public NetworkVariable<ulong> HolderClientId = new NetworkVariable<ulong>(NetworkPlayer.NoCarrier);
        public NetworkVariable<ulong> HelperClientId = new NetworkVariable<ulong>(NetworkPlayer.NoCarrier);
        public NetworkVariable<bool> Locked = new NetworkVariable<bool>();
        /// <summary>Lying in the truck bed (server-written).</summary>
        public NetworkVariable<bool> InBed = new NetworkVariable<bool>();

        /// <summary>Server: taken by a job or hauled home; nobody grabs it again.</summary>
        public bool Collected { get; set; }
        /// <summary>Server: one of the running job's required items.</summary>
        public bool IsObjective { get; set; }
        /// <summary>Server: held in place (installed in a slot); grabbing it pulls it out.</summary>
        public bool Pinned { get; private set; }
        public Rigidbody Body { get; private set; }

        public bool IsHeld => HolderClientId.Value != NetworkPlayer.NoCarrier;
        public bool HasHelper => HelperClientId.Value != NetworkPlayer.NoCarrier;
        public NetworkPlayer Holder => Player(HolderClientId.Value);
        public NetworkPlayer Helper => Player(HelperClientId.Value);
        /// <summary>A second worker may take the other end of a heavy one.</summary>
        public bool CanHelp => Heavy && IsHeld && !HasHelper;
        /// <summary>How far apart its two carriers stand.</summary>
        public float GripSpan => HalfLength * 2f;
        /// <summary>
        /// A heavy prop dragged alone moves its carrier at half speed. Example: CarrySpeed 0.8
        /// gives 0.4 alone and 0.8 with a helper.
        /// </summary>
        public float SpeedMultiplier => Heavy && !HasHelper ? CarrySpeed * 0.5f : CarrySpeed;

        const float LongThrow = 15f;
        int baseLayer;
        Vector3 home, grabbedFrom, throwFrom, ridePos;
        Quaternion homeRot, rideRot;
        NetworkPlayer lastHolder, thrower;
        float thrownAt, noRideUntil;
        bool loadedIn;
        Transform rideOn;
        /// <summary>
        /// The start of -9 s means the first impact is never throttled or marked as the same one.
        /// </summary>
        readonly ImpactGate impacts = new ImpactGate(-9f);
        /// <summary>
        /// Shared by every instance. A query sees at most 8 players.
        /// </summary>
        static readonly Collider[] near = new Collider[8];

        public bool IsHeldBy(ulong clientId) => IsHeld && (HolderClientId.Value == clientId || HelperClientId.Value == clientId);

        /// <summary>The other one of a carrying pair, or null.</summary>
        public NetworkPlayer PairPartner(NetworkPlayer me) =>
            !me || !HasHelper ? null : me == Holder ? Helper : me == Helper ? Holder : null;

        /// <summary>The end of the long axis nearest from (a heavy prop is gripped there).</summary>
        public Vector3 GripEnd(Vector3 from)
        {
            Vector3 half = transform.rotation * LongAxis.normalized * HalfLength, c = transform.position;
            // Returns whichever end is nearer to from, and the c - half end on a tie. Example:
            // HalfLength 1 along forward at the origin, seen from (0,0,3), gives (0,0,1).
            return (c + half - from).sqrMagnitude < (c - half - from).sqrMagnitude ? c + half : c - half;
        }

        /// <summary>The loose bodies lying in its container.</summary>
        public List<Rigidbody> Contents()
        {
            var list = new List<Rigidbody>();
            if (ContainerZone)
                foreach (var g in All)
                    if (g != this && !g.IsHeld && IncidentBase.Inside(ContainerZone, g.transform.position, 0.05f)) list.Add(g.Body);
            return list;
        }

        /// <summary>
        /// Returns null for NoCarrier or for a client no longer in ByClient.
        /// </summary>
        static NetworkPlayer Player(ulong id) => id != NetworkPlayer.NoCarrier && NetworkPlayer.ByClient.TryGetValue(id, out var p) ? p : null;
        /// <summary>
        /// Without a HoldPoint, the hands are taken as 1.1 m above the player's pivot.
        /// </summary>
        static Vector3 Hands(NetworkPlayer p) => p.HoldPoint ? p.HoldPoint.position : p.transform.position + Vector3.up * 1.1f;

        void Awake()
        {
            Body = GetComponent<Rigidbody>();
            baseLayer = gameObject.layer;
        }

        void OnEnable() => All.Add(this);
        void OnDisable() { All.Remove(this); Flying.Remove(this); }

        public override void OnNetworkSpawn()
        {
            home = transform.position;
            homeRot = transform.rotation;
        }

        public override void OnNetworkDespawn()
        {
            // Eaten, hauled or cut while in someone's hands: the hands are empty again.
            if (IsServer && IsHeld) ServerRelease(Vector3.zero);
        }

        /// <summary>Put the prop in its hold pose: ahead of the hands, or a heavy one stretched from
        /// the holder's hands along their facing, or between the two carriers.</summary>
        public void HoldLocally()
        {
            var h = IsHeld ? Holder : null;
            if (!h) return;
            Vector3 fwd = Vector3.ProjectOnPlane(h.transform.forward, Vector3.up);
            // Falls back to world forward when the holder faces straight up or down, since that
            // flattened vector is near zero.
            fwd = fwd.sqrMagnitude > 0.0001f ? fwd.normalized : Vector3.forward;
            Vector3 hands = Hands(h) + Vector3.up * HoldHeight, pos, run = fwd;
            var mate = Helper;
            // Alone, a heavy prop's centre sits HalfLength ahead, so its near end is at the hands.
            if (!Heavy) pos = hands + fwd * HoldDistance;
            else if (!mate) pos = hands + fwd * HalfLength;
            else
            {
                Vector3 other = Hands(mate) + Vector3.up * HoldHeight;
                pos = (hands + other) * 0.5f;
                run = Vector3.ProjectOnPlane(other - hands, Vector3.up);
                // If the two carriers' hands are within 0.1 m horizontally, the holder's facing is
                // used instead.
                if (run.sqrMagnitude < 0.01f) run = fwd;
            }
            var rot = Heavy ? Quaternion.FromToRotation(LongAxis.normalized, run.normalized) : Quaternion.LookRotation(fwd);
            transform.SetPositionAndRotation(pos, rot);
        }

        void Update()
        {
            // Held small things leave the pickup layer; a held heavy stays there so a helper finds it.
            int want = IsHeld && !Heavy ? CS.LayerHeld : baseLayer;
            // Changes layers only when they differ, to avoid a recursive set every frame.
            if (gameObject.layer != want) CS.SetLayerRecursive(gameObject, want);
            var shift = ShiftManager.Instance;
            if (!IsServer || !IsSpawned || !IsHeld || !shift) return;
            if (Heavy)
            {
                shift.AddPlayerStat(Holder, PStat.HeavyCarry, Time.deltaTime);
                shift.AddPlayerStat(Helper, PStat.HeavyCarry, Time.deltaTime);
            }
            if (TryGetComponent<Animal>(out _)) shift.AddPlayerStat(Holder, PStat.AnimalTime, Time.deltaTime);
        }

        /// <summary>
        /// Posed again after the Updates so it follows where the holder ended up this frame.
        /// </summary>
        void LateUpdate() => HoldLocally();

        void FixedUpdate()
        {
            // A held prop skips riding, floating, flight and respawn. Kinematic bodies (held or
            // pinned) skip them too.
            if (IsHeld) { HoldLocally(); return; }
            if (!IsServer || !IsSpawned || Body.isKinematic) return;
            Ride();
            WaterVolume.Float(Body, Time.time);
            if (Flying.Contains(this)) Flight();
            if (OutOfWorld(transform)) ServerRespawn(home, homeRot);
        }

        /// <summary>Loose in the truck bed or a carried container: it moves and turns with it (the
        /// stand-in physics has no walls to hold it in, and its friction only matches velocities).</summary>
        void Ride()
        {
            var truck = WorkTruck.Instance;
            Transform carrier = null;
            if (Time.time >= noRideUntil)
            {
                // The truck bed is checked first. Only containers with CarryContents carry what
                // lies in them.
                if (truck && IncidentBase.Inside(truck.BedZone, transform.position, 0.1f)) carrier = truck.transform;
                else
                    foreach (var c in All)
                        if (c != this && c.CarryContents && IncidentBase.Inside(c.ContainerZone, transform.position, 0.05f)) { carrier = c.transform; break; }
            }
            // Moves it only while it sits in the same carrier as on the last tick. The first tick
            // inside a carrier just records the carrier's pose, so nothing jumps on entry.
            if (carrier && carrier == rideOn)
            {
                Quaternion turn = carrier.rotation * Quaternion.Inverse(rideRot);
                // Takes the offset from the carrier's old position, turns it by the carrier's turn
                // since that tick, and adds it to the new position. Example: the carrier moves
                // from (0,0,0) to (1,0,0) without turning, and a body at (0,0,2) goes to (1,0,2).
                Body.position = carrier.position + turn * (Body.position - ridePos);
                Body.rotation = turn * Body.rotation;
                // Carried here, not also slid along by the bed's friction (that carried it twice, onto the cab).
                Body.linearVelocity = Vector3.up * Body.linearVelocity.y;
            }
            // Off the back of a moving truck.
            if (truck && rideOn == truck.transform && carrier != rideOn && truck.Speed > 2f && ShiftManager.Instance)
                ShiftManager.Instance.AddStat(StatKind.LoadsLost, 1);
            rideOn = carrier;
            if (carrier) { ridePos = carrier.position; rideRot = carrier.rotation; }
            bool inBed = truck && carrier == truck.transform;
            // Written only on a change, not on every physics tick.
            if (InBed.Value != inBed) InBed.Value = inBed;
        }

        /// <summary>In flight: a coworker in the way is fed (a snack) or hit, maybe knocked out; then it lands.</summary>
        void Flight()
        {
            // A 0.5 m sphere around the centre of mass, on the player layer only, with triggers
            // ignored.
            int n = Physics.OverlapSphereNonAlloc(Body.worldCenterOfMass, 0.5f, near, 1 << CS.LayerPlayer, QueryTriggerInteraction.Ignore);
            var shift = ShiftManager.Instance;
            for (int i = 0; i < n; i++)
            {
                var p = near[i].GetComponentInParent<NetworkPlayer>();
                if (!p || p == thrower || p.Driving.Value || p.IsCarried) continue;
                // Taken off Flying before any outcome, so one throw reaches at most one coworker.
                Flying.Remove(this);
                // A snack that gets eaten ends the throw here, with no push, bounce or hit stat.
                if (TryGetComponent<Snack>(out var snack) && p.ServerForceFeed(this, snack, thrower)) return;
                p.PushRpc(Body.linearVelocity * 0.4f + Vector3.up * 2f, false);
                Body.linearVelocity *= -0.3f;
                if (shift) shift.AddStat(StatKind.CoworkersHitWithObjects, 1);
                // Only a heavy prop or a tool can knock a coworker out.
                if ((Heavy || GetComponent<Tool>()) && p.ServerMayBonkOut(thrower)) p.ServerKnockOut(KoCause.Bonk, NetworkPlayer.BonkKoTime);
                return;
            }
            float flown = Time.time - thrownAt;
            // A 0.3 s grace, then it counts as landed below 0.5 m/s (sqrMagnitude 0.25), or after
            // 6 s regardless.
            if ((flown > 0.3f && Body.linearVelocity.sqrMagnitude < 0.25f) || flown > 6f) Landed();
        }

        void Landed()
        {
            Flying.Remove(this);
            var shift = ShiftManager.Instance;
            if (!shift) return;
            // Only horizontal distance is measured; LongThrow is 15 m.
            Vector3 d = transform.position - throwFrom; d.y = 0f;
            shift.ReportThrowDistance(d.magnitude);
            if (d.magnitude >= LongThrow) shift.AddStat(StatKind.LongThrows, 1);
            // A trash throw that was neither loaded nor collected is counted as a missed bag.
            if (Kind == GrabKind.Trash && !loadedIn && !Collected) shift.AddStat(StatKind.BagsMissed, 1);
        }

        // ---- Server ----

        /// <summary>SERVER: into by's hands (the caller checked reach and Locked). A held heavy one
        /// takes by as its helper.</summary>
        public void ServerGrab(NetworkPlayer by)
        {
            ulong id = by.OwnerClientId;
            if (IsHeld)
            {
                // A second grabber becomes the helper only on a heavy prop with no helper yet who
                // is not already carrying it. Anyone else returns here without their HeldObjectId
                // being set.
                if (!CanHelp || IsHeldBy(id)) return;
                HelperClientId.Value = id;
            }
            else
            {
                // A fresh grab clears pin, flight, bed and ride state. grabbedFrom feeds the
                // cones-moved check on release.
                DeliverFunnel.ServerPickedUp(this);
                Flying.Remove(this);
                Pinned = loadedIn = InBed.Value = false;
                rideOn = null;
                grabbedFrom = transform.position;
                Body.isKinematic = true;
                HolderClientId.Value = id;
                if (TryGetComponent<Animal>(out _) && ShiftManager.Instance) ShiftManager.Instance.AddStat(StatKind.AnimalsCarried, 1);
            }
            by.HeldObjectId.Value = NetworkObjectId;
            lastHolder = by;
            Touch(by, true);
        }

        /// <summary>SERVER: by lets go (a helper just steps away). A deliberate drop beside a funnel
        /// (the truck bed) puts it in.</summary>
        public void ServerReleaseBy(NetworkPlayer by, Vector3 vel, bool deliberate)
        {
            if (!by) return;
            ulong id = by.OwnerClientId;
            // When the helper lets go, only the helper slot is cleared. The body stays kinematic
            // in the holder's hands.
            if (HasHelper && HelperClientId.Value == id) { LetGo(by); HelperClientId.Value = NetworkPlayer.NoCarrier; return; }
            if (HolderClientId.Value != id) return;
            var mate = Helper;
            // When the holder lets go, the helper is released as well, so nobody is left holding a
            // loose prop.
            if (mate) LetGo(mate);
            HelperClientId.Value = NetworkPlayer.NoCarrier;
            LetGo(by);
            HolderClientId.Value = NetworkPlayer.NoCarrier;
            Body.isKinematic = false;
            Body.linearVelocity = vel;
            Body.angularVelocity = Vector3.zero;
            var shift = ShiftManager.Instance;
            if (shift)
            {
                if (deliberate && GetComponent<Tool>())
                {
                    shift.AddStat(StatKind.ToolsDropped, 1);
                    shift.AddPlayerStat(by, PStat.ToolsDropped, 1f);
                }
                if (Heavy && !deliberate && by.Motor && by.Motor.PlanarSpeed > 1f) shift.AddStat(StatKind.ObjectsDropped, 1);
                // A cone moved more than 4 m from where it was picked up counts, unless the
                // running job still wants it.
                if (Kind == GrabKind.Cone && Vector3.Distance(transform.position, grabbedFrom) > 4f
                    && !(shift.Active is JobIncident job && job.WantsLater(this)))
                    shift.AddStat(StatKind.ConesMoved, 1);
            }
            // The funnel is offered the prop last, once its body is loose.
            if (deliberate) DeliverFunnel.ServerLetGo(this, by);
        }

        /// <summary>SERVER: out of whoever's hands it is in.</summary>
        public void ServerRelease(Vector3 vel, bool deliberate = false)
        {
            var h = Holder;
            if (h) { ServerReleaseBy(h, vel, deliberate); return; }
            // The holder left the game: just free it.
            var mate = Helper;
            if (mate) LetGo(mate);
            HolderClientId.Value = HelperClientId.Value = NetworkPlayer.NoCarrier;
            Body.isKinematic = Pinned;
            Body.linearVelocity = vel;
        }

        /// <summary>SERVER: thrown along dir (power 0.35..1), helped toward a funnel or drop point in
        /// line with the aim. A heavy one is shoved; a container tips its contents out instead.</summary>
        public void ServerThrow(NetworkPlayer by, Vector3 dir, float power)
        {
            if (!by || HolderClientId.Value != by.OwnerClientId) return;
            var shift = ShiftManager.Instance;
            Vector3 flat = Vector3.ProjectOnPlane(dir, Vector3.up).normalized;
            if (CarryContents)
            {
                foreach (var rb in Contents())
                {
                    // The tipped contents may not ride for 1 s; otherwise Ride would pull them
                    // straight back into the container.
                    if (rb.TryGetComponent<Grabbable>(out var g)) g.noRideUntil = Time.time + 1f;
                    rb.linearVelocity = flat * 3f + Vector3.up * 2.5f;
                }
                if (shift) shift.AddStat(StatKind.WheelbarrowTips, 1);
                return;
            }
            // A heavy prop is shoved 4 m/s forward and 2 m/s up. It is not marked flying and no
            // throw stats are counted.
            if (Heavy) { ServerReleaseBy(by, flat * 4f + Vector3.up * 2f, false); return; }
            Vector3 from = transform.position;
            float speed = Mathf.Lerp(1.5f, 16f, power);   // a light toss lands within 7 m, a full wind-up within 40 (the handling check)
            // Released before the lob override, so the body is dynamic when its velocity is
            // replaced. Example: power 0.5 gives 8.75 m/s along dir plus 3.5 m/s up.
            ServerReleaseBy(by, dir * speed + Vector3.up * (2f + 3f * power), false);
            // The throw is only bent when a funnel lies along the aim and a lob of at most 15%
            // more speed reaches it.
            if (DeliverFunnel.AimTarget(this, from, dir, out Vector3 at, by) && DeliverFunnel.Lob(from, at, speed * 1.15f, out Vector3 lob))
                Body.linearVelocity = lob;
            Body.angularVelocity = Vector3.Cross(Vector3.up, flat) * (2f + 4f * power);   // a throw tumbles end over end
            // Runs after the release, so throwFrom is the release point.
            SetThrown(true);
            thrower = by;
            if (shift)
            {
                shift.AddStat(StatKind.ObjectsThrown, 1);
                shift.AddPlayerStat(by, PStat.Thrown, 1f);
            }
        }

        /// <summary>SERVER: in flight (from here) or not: a flying thing can drop into a funnel, hit a
        /// coworker, and has its throw measured when it lands.</summary>
        public void SetThrown(bool thrown)
        {
            if (!thrown) { Flying.Remove(this); return; }
            Flying.Add(this);
            throwFrom = transform.position;
            thrownAt = Time.time;
        }

        /// <summary>SERVER: back in the holder's hands at once (after the holder was moved).</summary>
        public void ServerSnapToHolder() => HoldLocally();

        /// <summary>SERVER: warp it (out of any hands), at rest.</summary>
        public void ServerRespawn(Vector3 pos, Quaternion rot, bool toEquipmentLayer = false)
        {
            // Released first, so the hands are emptied before the warp.
            if (IsHeld) ServerRelease(Vector3.zero);
            Flying.Remove(this);
            Pinned = false;
            Body.isKinematic = false;
            Teleport(Body, pos, rot);
            rideOn = null;
            // baseLayer is updated too, so Update keeps the prop on the interactable layer from
            // now on.
            if (toEquipmentLayer) CS.SetLayerRecursive(gameObject, baseLayer = CS.LayerInteractable);
        }

        /// <summary>SERVER: hold it fixed at a spot (installed); a grab pulls it out again.</summary>
        public void ServerPin(Vector3 pos, Quaternion rot)
        {
            if (IsHeld) ServerRelease(Vector3.zero);
            Flying.Remove(this);
            Pinned = true;
            Body.isKinematic = true;
            Teleport(Body, pos, rot);
        }

        /// <summary>SERVER: a funnel placed it inside its box; whoever last held it loaded it.</summary>
        public void ServerDropInto(Vector3 pos, Quaternion rot)
        {
            // Set before Landed, so a thrown bag that ends up in a funnel is not counted as
            // missed.
            loadedIn = true;
            Teleport(Body, pos, rot);
            if (Flying.Contains(this)) Landed();
            if (lastHolder && ShiftManager.Instance) ShiftManager.Instance.AddPlayerStat(lastHolder, PStat.Loaded, 1f);
        }

        void LetGo(NetworkPlayer p)
        {
            // Clears the id only if it still points here, so a player already holding something
            // else keeps it.
            if (p.HeldObjectId.Value == NetworkObjectId) p.HeldObjectId.Value = 0;
            Touch(p, false);
        }

        /// <summary>The carrier's body passes through what it carries.</summary>
        void Touch(NetworkPlayer p, bool ignore)
        {
            var cc = p.GetComponent<CharacterController>();
            if (cc) foreach (var c in GetComponentsInChildren<Collider>()) Physics.IgnoreCollision(c, cc, ignore);
        }

        void OnCollisionEnter(Collision c)
        {
            if (!IsServer || !IsSpawned) return;
            float spd = c.relativeVelocity.magnitude;
            if (impacts.Hit(spd, 2f, out bool same))
                ImpactFxRpc(c.GetContact(0).point, Mathf.Clamp01((spd - 2f) / 10f) * (same ? 0.6f : 1f));
        }

        [Rpc(SendTo.ClientsAndHost)]
        void ImpactFxRpc(Vector3 pos, float intensity) => Sfx.Impact(Sound, pos, intensity);

        // ---- Helpers other props share ----

        /// <summary>Warp a body at rest.</summary>
        public static void Teleport(Rigidbody b, Vector3 pos, Quaternion rot)
        {
            b.transform.SetPositionAndRotation(pos, rot);
            b.linearVelocity = Vector3.zero;
            b.angularVelocity = Vector3.zero;
        }

        /// <summary>go's colliders and the truck's solid ones pass through each other.</summary>
        public static void IgnoreTruck(GameObject go, WorkTruck truck)
        {
            foreach (var mine in go.GetComponentsInChildren<Collider>())
                foreach (var t in truck.GetComponentsInChildren<Collider>())
                    if (!t.isTrigger) Physics.IgnoreCollision(mine, t, true);
        }

        public static bool OutOfWorld(Transform t) => t.position.y < CS.KillY;

        /// <summary>Gates impact effects: one per short spell, and those inside a marked window
        /// (a hit already played) count as the same impact, so quieter.</summary>
        public class ImpactGate
        {
            float last, markUntil, markSpeed;

            public ImpactGate(float start) { last = markUntil = start; }

            public void Mark(float speed, float secs)
            {
                markSpeed = speed;
                markUntil = Time.time + secs;
                last = Time.time;
            }

            public bool Hit(float speed, float min, out bool same)
            {
                // Sameness is judged before the throttle: inside the marked window and within 25%
                // of the marked speed.
                same = Time.time < markUntil && speed <= markSpeed * 1.25f;
                // Below min, or within 0.15 s of the last one, no effect plays.
                if (speed < min || Time.time - last < 0.15f) return false;
                last = Time.time;
                return true;
            }
        }
    }
}
