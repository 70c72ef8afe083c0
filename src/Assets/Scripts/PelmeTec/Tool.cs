using UnityEngine;
using Unity.Netcode;

namespace PelmeTec
{
    /// Every tool: grab it, hold use, do the thing.
    [RequireComponent(typeof(Grabbable))]
    public class Tool : NetworkBehaviour
    {
        public ToolType Type;
        public Transform Tip;
        // When held, the visual child is carried by the holder's hands while
        // physics stays on the root, gripped at GripLocal + GripEuler.
        [Tooltip("Model child moved into the holder's hands (visual only; physics stays on the root).")]
        public Transform Visual;
        [Tooltip("Handle position in root space: this point is placed between the holder's hands.")]
        public Vector3 GripLocal;
        public Vector3 GripEuler;
        public const float SawDuration = 1.25f;
        public NetworkVariable<bool> InUse = new();
        public NetworkVariable<bool> Cutting = new();
        public NetworkVariable<ulong> SawTargetId = new();
        public NetworkVariable<float> SawProgress = new();
        /// The motor this tool is plugged into (0 = unplugged).
        public NetworkVariable<ulong> MotorId = new();
        readonly UseClock sawClock = new();   // server-only
        float lastUseTime, lastCutTime, nextChips, lastStroke;
        float nextPush;
        AudioSource loop;
        ParticleSystem sparks;
        Vector3 visualPos;
        Quaternion visualRot;
        bool gripped;
        Grabbable grab;
        const float UseHold = 0.6f;

        /// Local prediction of "using": the server's InUse flag arrives a ping
        /// late, so feedback may show until this time. The network still owns the truth.
        public float LocalUseUntil { get; set; }
        bool Using => InUse.Value || Time.time < LocalUseUntil;
        /// <summary>
        /// One buffer shared by every tool's overlap queries; each query's results are read before
        /// the next query runs, and hits beyond 32 are dropped.
        /// </summary>
        static readonly Collider[] hits = new Collider[32];
        static readonly int BaseColor = Shader.PropertyToID("_BaseColor");

        /// The power washer's reach, in metres.
        public const float WasherRange = 7f;
        /// <summary>
        /// Only washers get a hose; it stays null on every other tool, and Powered checks Type
        /// before touching it.
        /// </summary>
        public WasherHose Hose { get; private set; }

        /// A washer without a live hose is just a heavy bucket. Every other
        /// tool is always powered.
        public bool Powered => Type != ToolType.Washer || (Hose && Hose.Powered);

        /// The sim's half of the gate: a washer with a stale hose is a heavy
        /// bucket. Null = good to go.
        public string ServerGate()
            => Powered ? null : "HOSE WON'T REACH — BRING THE MOTOR";

        /// Is the blade spitting sawdust right now?
        public bool SawdustOn => sparks && Type == ToolType.Chainsaw && sparks.emission.enabled;
        public static string Name(ToolType t) => t switch
        {
            ToolType.Chainsaw => "CHAINSAW", ToolType.Wrench => "WRENCH",
            ToolType.Broom => "BROOM", ToolType.Tamper => "TAMPER",
            ToolType.Shovel => "SHOVEL", ToolType.Washer => "POWER WASHER",
            ToolType.Hook => "GRABBER HOOK", ToolType.Roller => "PAINT ROLLER", _ => "BARE HANDS"
        };

        void Awake()
        {
            grab = GetComponent<Grabbable>();
            // The rest pose is captured before any grip can move the visual.
            if (Visual) { visualPos = Visual.localPosition; visualRot = Visual.localRotation; }
        }

        /// Places the visual between the holder's hands, with a per-tool
        /// motion while in use.
        public void ApplyGrip(Vector3 hands, Quaternion facing)
        {
            if (!Visual) return;
            var rot = facing * Quaternion.Euler(GripEuler);
            // Bend the stroke by the movement involved:
            // chainsaw steadying jitter, broom sine, tamper bob, shovel scoop,
            // washer spray jitter, roller back-and-forth.
            if (Using && Type == ToolType.Chainsaw) hands += Random.insideUnitSphere * 0.025f;
            if (Using && Type == ToolType.Wrench) rot *= Quaternion.Euler(0f, 0f, Mathf.Sin(Time.time * 9f) * 35f);
            if (Using && Type == ToolType.Broom)
                hands += facing * new Vector3(Mathf.Sin(Time.time * 7f) * 0.25f, 0f, Mathf.Sin(Time.time * 14f) * 0.15f);
            if (Using && Type == ToolType.Tamper) hands += Vector3.up * Mathf.Abs(Mathf.Sin(Time.time * 9f)) * 0.28f;
            if (Using && Type == ToolType.Shovel)
            {
                var scoop = Mathf.Sin(Time.time * 6f);                       // dig — slam, lift
                hands += facing * new Vector3(0f, scoop * 0.12f, scoop * 0.18f);
                rot *= Quaternion.Euler(scoop * 18f, 0f, 0f);
            }
            if (Using && Type == ToolType.Hook) { hands += Vector3.up * Mathf.Sin(Time.time * 5f) * 0.15f; rot *= Quaternion.Euler(Mathf.Sin(Time.time * 5f) * 20f, 0f, 0f); }
            if (Using && Type == ToolType.Washer) hands += Random.insideUnitSphere * 0.02f;   // nozzle shake
            if (Using && Type == ToolType.Roller) hands += facing * new Vector3(0f, 0f, Mathf.Sin(Time.time * 6f) * 0.3f); // the roll
            // The rest offset is measured from the grip point, so GripLocal lands exactly on the
            // hands. Example: visualPos (0, 0.3, 0) and GripLocal (0, 0.5, 0) put the visual 0.2 m
            // below the hands along rot's up.
            Visual.SetPositionAndRotation(
                hands + rot * (visualPos - GripLocal),
                rot * visualRot);
            // Lets LateUpdate restore the rest pose once, after release.
            gripped = true;
        }

        /// Restore the visual's local pose once released.
        void LateUpdate()
        {
            if (gripped && Visual && !grab.IsHeld)
            {
                Visual.localPosition = visualPos;
                Visual.localRotation = visualRot;
                gripped = false;
            }
        }

        public override void OnNetworkSpawn()
        {
            if (Type == ToolType.Chainsaw)
            {
                loop = Sfx.CreateLoop(transform, SfxId.Chainsaw, 0.55f, 35f);
                sparks = Fx.CreateSawdust(Tip ? Tip : transform);
                CutPiece.Prewarm();
            }
            if (Type == ToolType.Washer)
            {
                loop = Sfx.CreateLoop(transform, SfxId.Water, 0.45f, 30f);
                sparks = Fx.CreateJet(Tip ? Tip : transform, 14f);
                Hose = gameObject.AddComponent<WasherHose>();
                Hose.Init(this);
            }
        }

        /// The broom's stroke: light loose bodies in front of the holder are
        /// swept along their facing.
        void BroomPush()
        {
            var holder = grab.Holder;
            if (!holder) return;
            var fwd = holder.transform.forward;
            // Box centred 1.3 m ahead and 0.3 m up, with a size of 1.4 × 1.0 × 1.2 m.
            var n = Physics.OverlapBoxNonAlloc(holder.transform.position + fwd * 1.3f + Vector3.up * 0.3f,
                new Vector3(0.7f, 0.5f, 0.6f), hits, holder.transform.rotation, 1 << CS.LayerInteractable, QueryTriggerInteraction.Ignore);
            for (var i = 0; i < n; i++)
            {
                var rb = hits[i].attachedRigidbody;
                // Only light loose props (4 kg or less) are swept; tools and kinematic bodies are
                // left alone.
                if (!rb || rb.isKinematic || rb.mass > 4f || rb.TryGetComponent<Tool>(out _)) continue;
                if (rb.TryGetComponent<Grabbable>(out var g) && g.IsHeld) continue;
                // Replaces horizontal velocity with 2.6 m/s along the holder's facing on every
                // physics step while in use; vertical speed is kept.
                rb.linearVelocity = new Vector3(fwd.x * 2.6f, rb.linearVelocity.y, fwd.z * 2.6f);
            }
        }

        /// Server-side strokes: the broom's sweep and the washer's spray.
        void FixedUpdate()
        {
            if (IsServer && IsSpawned && Type == ToolType.Broom && InUse.Value) BroomPush();
            // The washer acts in 0.2 s pulses rather than every physics step; the 0.2 s SprayTime
            // credit below matches that pulse length.
            if (!IsServer || !IsSpawned || Type != ToolType.Washer || !InUse.Value || Time.time < nextPush) return;
            nextPush = Time.time + 0.2f;
            var holder = grab.Holder;
            if (!holder) return;
            var origin = holder.transform.position + Vector3.up * 1.1f;
            var dir = holder.transform.forward;
            holder.PushRpc(-dir * 0.4f, false);   // recoil
            var shift = ShiftManager.Instance;
            // Capsule from 1 m to 7 m ahead with a 0.9 m radius, so anything closer than about 1 m
            // is missed.
            var n = Physics.OverlapCapsuleNonAlloc(origin + dir * 1f, origin + dir * WasherRange, 0.9f, hits, (1 << CS.LayerPlayer) | (1 << CS.LayerInteractable),
                QueryTriggerInteraction.Ignore);
            for (var i = 0; i < n; i++)
            {
                var col = hits[i];
                var player = col.GetComponentInParent<NetworkPlayer>();
                if (player && player != holder && !player.Driving.Value)
                {
                    player.PushRpc(dir * 4.5f + Vector3.up * 1.2f, false);
                    if (shift)
                    {
                        shift.AddStat(StatKind.CoworkersSprayed, 1);
                        shift.AddPlayerStat(player, PStat.SprayTime, 0.2f);
                    }
                }
                else
                {
                    var rb = col.attachedRigidbody;
                    // Skips the washer's own body.
                    if (!rb || rb.isKinematic || rb == grab.Body) continue;
                    if (rb.TryGetComponent<Grabbable>(out var g) && g.IsHeld) continue;
                    // Acceleration mode ignores mass, so light and heavy props get the same push
                    // per pulse.
                    rb.AddForce(dir * 9f + Vector3.up * 2f, ForceMode.Acceleration);
                }
            }
        }

        [Rpc(SendTo.ClientsAndHost)]
        public void HoseYankRpc(Vector3 pos)
        {
            Sfx.PlayAt(SfxId.Whoosh, pos, 1f, 0.7f);
            Sfx.PlayAt(SfxId.Drop, pos, 0.8f, 0.8f);
            Fx.Poof(pos, new Color(0.55f, 0.8f, 1f));
        }

        [Rpc(SendTo.ClientsAndHost)]
        void CutFxRpc(Vector3 pos)
        {
            Sfx.PlayAt(SfxId.Thunk, pos);
            Sfx.PlayAt(SfxId.Pop, pos, 0.55f, 0.7f);
            Fx.Poof(pos, new Color(0.85f, 0.7f, 0.45f));
            Fx.Chips(pos);
            var rig = PlayerCameraRig.Current;
            // Only cameras within 15 m shake.
            if (rig && Vector3.Distance(rig.transform.position, pos) < 15f) rig.Shake(0.15f);
        }

        void StrokeSfx()
        {
            var s = Type == ToolType.Broom ? Mathf.Sin(Time.time * 7f)
                : Type == ToolType.Shovel ? Mathf.Sin(Time.time * 6f) : 0f;
            // The broom ticks on each sign change of sin(7t), about every 0.45 s, matching its
            // sweep. The shovel ticks only on the downward crossing of sin(6t), about every 1.05
            // s, matching its scoop.
            bool stroke = Type == ToolType.Broom ? Mathf.Sign(s) != Mathf.Sign(lastStroke)
                : Type == ToolType.Shovel && lastStroke > 0f && s <= 0f;
            // lastStroke keeps its old value while idle, so the first frame of renewed use may
            // tick at once.
            lastStroke = s;
            if (!stroke) return;
            var pos = Tip ? Tip.position : transform.position;
            if (Type == ToolType.Broom) Sfx.PlayAt(SfxId.Sweep, pos, 0.6f, Random.Range(0.92f, 1.08f));
            else Sfx.PlayAt(SfxId.Shovel, pos, 0.55f, Random.Range(0.9f, 1.1f));
        }

        void SawChips()
        {
            // The throttle is set before the lookups so that failed lookups are also limited to
            // one every 0.2 s.
            nextChips = Time.time + 0.2f;
            if (!NetworkManager || !NetworkManager.SpawnManager.SpawnedObjects.TryGetValue(SawTargetId.Value, out var obj)) return;
            var r = obj.GetComponentInChildren<Renderer>();
            if (!r) return;
            var p = r.bounds.ClosestPoint(Tip ? Tip.position : transform.position);
            var m = r.sharedMaterial;
            Fx.Chips(p, m && m.HasProperty(BaseColor) ? m.GetColor(BaseColor) : new Color(0.85f, 0.68f, 0.42f));
        }

        void Update()
        {
            // InUse only stays true while the server keeps calling ServerMarkUsed; it drops 0.6 s
            // (UseHold) after the last call, so callers must re-mark every tick of use.
            if (IsServer && InUse.Value && Time.time - lastUseTime > UseHold)
                InUse.Value = false;
            if (IsServer && Cutting.Value && Time.time - lastCutTime > UseHold)
                Cutting.Value = false;
            // Drop a stale saw target.
            if (IsServer && SawTargetId.Value != 0 && Time.time - lastCutTime > 1.5f)
            {
                // After 1.5 s without a bite the target and progress reset, so stepping off the
                // cut for longer than that restarts it from zero.
                SawTargetId.Value = 0; SawProgress.Value = 0f;
            }

            if (loop)
            {
                // The loop follows Using; the saw's pitch drops while cutting.
                if (Using && !loop.isPlaying) loop.Play();
                if (!Using && loop.isPlaying) loop.Stop();
                loop.pitch = Type == ToolType.Washer ? 1.35f
                    : (Cutting.Value ? 0.84f : 1f) + Mathf.Sin(Time.time * 17f) * 0.04f;
            }
            if (sparks)
            {
                var em = sparks.emission;
                // Sawdust shows only while biting; the washer's jet shows whenever it is in use.
                em.enabled = Type == ToolType.Chainsaw ? Cutting.Value : Using;
            }

            // Cutting-specific feedback, cosmetic and local.
            if (Cutting.Value && SawTargetId.Value != 0 && Time.time > nextChips)
                SawChips();

            // Stroke sounds for the broom and the shovel.
            if (Using) StrokeSfx();
        }

        // --- Server: apply tool effects ---

        public void ServerMarkUsed()
        {
            // An unpowered tool is never marked in use.
            if (!Powered) return;
            lastUseTime = Time.time;
            // Writes only on change, so repeated calls don't rewrite the networked value.
            if (!InUse.Value) InUse.Value = true;
        }

        /// The saw also flags Cutting for as long as it's actually biting.
        public void ServerMarkCutting()
        {
            ServerMarkUsed();
            lastCutTime = Time.time;
            if (!Cutting.Value) Cutting.Value = true;
        }

        public void ServerSawProp(Grabbable target, NetworkPlayer user, float dt)
        {
            // Any tool passed here is marked in use, even when it isn't a chainsaw or the target
            // can't be cut.
            ServerMarkUsed();
            if (Type != ToolType.Chainsaw || !CutPiece.CanCut(target)) return;
            // Switching to a different prop discards the progress made on the previous one.
            if (SawTargetId.Value != target.NetworkObjectId)
            {
                SawTargetId.Value = target.NetworkObjectId;
                SawProgress.Value = 0f;
            }
            ServerMarkCutting();
            dt = sawClock.Allow(user, dt);
            if (!target.Body.isKinematic)
                target.Body.AddTorque(Random.insideUnitSphere * 0.35f, ForceMode.VelocityChange);
            // Progress is clamped to 1. Example: with dt 0.02 per call, each call adds 0.02 / 1.25
            // = 0.016, so about 63 calls finish a cut.
            SawProgress.Value = Mathf.Min(1f, SawProgress.Value + dt / SawDuration);
            if (SawProgress.Value < 1f) return;
            // Target and progress are cleared before ServerCut runs, so a cut that fails still
            // starts the next attempt from zero.
            SawTargetId.Value = 0;
            SawProgress.Value = 0f;
            // Cut along the user's right, randomly tilted.
            var hand = user ? user.transform : transform;
            // The cut plane follows the user's right, yawed up to ±25° and rolled up to ±30° about
            // their forward.
            var dir = Quaternion.AngleAxis(Random.Range(-30f, 30f), hand.forward)
                   * Quaternion.AngleAxis(Random.Range(-25f, 25f), Vector3.up) * hand.right;
            if (!CutPiece.ServerCut(target, dir, out var chips, GetComponentsInChildren<Collider>()))
                return;   // the tool's own colliders are ignored by the cut
            CutFxRpc(chips);
            if (user) user.PushRpc(-user.transform.forward * 2.5f + Vector3.up * 1.2f, false);
            if (ShiftManager.Instance)
                ShiftManager.Instance.AddDamage(DamageKind.SawCuts, user, chips);
        }
    }
}
