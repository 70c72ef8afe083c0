using System;
using System.Collections.Generic;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;

namespace PelmeTec
{
    /// <summary>
    /// The networked brains of each worker. Holds the replicated state the whole run reads
    /// (knockouts, snacks, being stuck, color, what they're holding, name) and routes every
    /// server-side pick-up / put-down / throw, so nobody can desync the shared world by
    /// grabbing things locally.
    /// </summary>
    public partial class NetworkPlayer : NetworkBehaviour
    {
        public static NetworkPlayer Local { get; private set; }
        /// <summary>
        /// There is one entry per owner client id, shared by everything in the process. Entries may
        /// go null after destruction, which is why loops skip falsy players.
        /// </summary>
        public static readonly Dictionary<ulong, NetworkPlayer> ByClient = new Dictionary<ulong, NetworkPlayer>();
        public PlayerMotor Motor { get; private set; }

        // ---- Synced state (server writes, everyone reads) ----
        /// <summary>Server time you're out until. Non-zero = KO'd: you can't move and
        /// the team has to stop and help you.</summary>
        public NetworkVariable<double> KoUntil = new NetworkVariable<double>(0d, NetworkVariableReadPermission.Everyone, NetworkVariableWritePermission.Server);
        /// <summary>Owner-written: the motor is down from a fling, launch or knockdown.</summary>
        public NetworkVariable<bool> Tumbling = new NetworkVariable<bool>(false, NetworkVariableReadPermission.Everyone, NetworkVariableWritePermission.Owner);
        /// <summary>
        /// -1 means no gig. Otherwise the value is an index into SideGigs.All.
        /// </summary>
        public NetworkVariable<int> SideGig = new NetworkVariable<int>(-1, NetworkVariableReadPermission.Everyone, NetworkVariableWritePermission.Server);
        public NetworkVariable<SnackEffect> SnackOn = new NetworkVariable<SnackEffect>();
        public NetworkVariable<double> SnackUntil = new NetworkVariable<double>();
        public NetworkVariable<StuckKind> StuckAs  = new NetworkVariable<StuckKind>();
        public NetworkVariable<double> StuckUntil  = new NetworkVariable<double>();
        public NetworkVariable<int> ColorIndex = new NetworkVariable<int>(0, NetworkVariableReadPermission.Everyone, NetworkVariableWritePermission.Server);
        public NetworkVariable<int> Look = new NetworkVariable<int>(WorkerLook.Auto.Pack(), NetworkVariableReadPermission.Everyone, NetworkVariableWritePermission.Server);
        public NetworkVariable<FixedString32Bytes> PlayerName = new NetworkVariable<FixedString32Bytes>("Worker", NetworkVariableReadPermission.Everyone, NetworkVariableWritePermission.Server);
        public NetworkVariable<bool> Ready = new NetworkVariable<bool>(false, NetworkVariableReadPermission.Everyone, NetworkVariableWritePermission.Owner);
        /// <summary>
        /// 0 means empty hands.
        /// </summary>
        public NetworkVariable<ulong> HeldObjectId = new NetworkVariable<ulong>(0ul, NetworkVariableReadPermission.Everyone, NetworkVariableWritePermission.Server);
        public NetworkVariable<bool> Driving = new NetworkVariable<bool>(false, NetworkVariableReadPermission.Everyone, NetworkVariableWritePermission.Server);
        public NetworkVariable<int> EmoteCounter = new NetworkVariable<int>(0, NetworkVariableReadPermission.Everyone, NetworkVariableWritePermission.Owner);
        public NetworkVariable<int> SlipCounter = new NetworkVariable<int>(0, NetworkVariableReadPermission.Everyone, NetworkVariableWritePermission.Owner);
        public NetworkVariable<PlayerStats> Stats = new NetworkVariable<PlayerStats>(default(PlayerStats), NetworkVariableReadPermission.Everyone, NetworkVariableWritePermission.Server);
        /// <summary>Client id of whoever is carrying us, or NoCarrier.</summary>
        public NetworkVariable<ulong> CarriedBy = new NetworkVariable<ulong>(NoCarrier, NetworkVariableReadPermission.Everyone, NetworkVariableWritePermission.Server);
        public NetworkVariable<FixedString64Bytes> UgsPlayerId = new NetworkVariable<FixedString64Bytes>(default(FixedString64Bytes), NetworkVariableReadPermission.Everyone, NetworkVariableWritePermission.Owner);
        /// <summary>
        /// This is a string mirror of UgsPlayerId, kept current in OnNetworkSpawn.
        /// </summary>
        public string UgsId { get; private set; } = "";
        public NetworkVariable<FixedString64Bytes> VoiceRoom = new NetworkVariable<FixedString64Bytes>(default(FixedString64Bytes), NetworkVariableReadPermission.Everyone, NetworkVariableWritePermission.Server);
        public NetworkVariable<bool> OnRadio = new NetworkVariable<bool>(false, NetworkVariableReadPermission.Everyone, NetworkVariableWritePermission.Owner);
        /// <summary>Index of the townsperson in our arms, -1 if none.</summary>
        public NetworkVariable<int> CarryingCiv = new NetworkVariable<int>(-1, NetworkVariableReadPermission.Everyone, NetworkVariableWritePermission.Server);

        // ---- Knockouts ----
        /// <summary>SERVER values for the stun: 25 s with a crew, 10 s alone.</summary>
        public const float KoTime = 25f, KoTimeSolo = 10f;
        /// <summary>Shorter out for a clean KO.</summary>
        public const float BonkKoTime = 6f;
        public const float MashCut = 0.45f;
        public const float ReviveHold = 1f;
        public const float ReviveReach = 3f;
        private const float BedWakeReach = 6f;
        private float lastMash;
        private float nextBedTry;
        float ccHeight = -1f;
        Vector3 ccCenter;
        bool shrunk;
        private static readonly Collider[] wakeHits = new Collider[8];
        private static readonly string[] KoToasts =
        {
            "{0} GOT HIT BY THE TRUCK. OUT COLD.",
            "{0} FELL. OUT COLD.",
            "{0} TOOK ONE TO THE HEAD. OUT COLD.",
            "{0} IS OUT COLD.",
            "{0} FELL ASLEEP ON THE JOB.",
            "{0} GOT ZAPPED. OUT COLD.",
        };

        public bool KnockedOut => KoUntil.Value > 0d;
        /// <summary>You can't move under your own power at all right now: down from a
        /// launch that hasn't ended, or out cold.</summary>
        public bool Limp => Tumbling.Value || KnockedOut;
        /// <summary>Seconds you're still out, 0 if you're not — drives the overhead count.</summary>
        public float KoLeft => KnockedOut ? TimeLeft(KoUntil.Value) : 0f;
        /// <summary>0 when you just went down, 1 the second you wake. The span is the longest
        /// we've seen for this KO, because KO lengths differ.</summary>
        private float koSpan;
        public float KoProgress
        {
            get
            {
                if (!KnockedOut) return 0f;
                float left = KoLeft;
                // This getter writes state. KoTick resets koSpan to 0 whenever the player isn't
                // out, so the next KO measures its own span.
                koSpan = Mathf.Max(koSpan, left);
                // koSpan only grows, so it settles on the longest remaining time read during this
                // KO. For a 25 s KO read at once, span = 25 and with 10 s left progress = 1 -
                // 10/25 = 0.6. Mashing lowers left but not the span, so progress jumps ahead. A
                // machine that first reads partway through takes that remainder as the full span.
                return koSpan > 0f ? 1f - left / koSpan : 0f;
            }
        }
        /// <summary>Server: may this thrower KO THIS player? The same thrower can't chain-KO them
        /// with back-to-back throws; someone ELSE bonking them still counts.</summary>
        private NetworkPlayer lastBonker;
        private float lastBonkAt = -100f;
        public bool ServerMayBonkOut(NetworkPlayer thrower)
        {
            // The check is per victim. Only the last thrower is remembered, so a different thrower
            // resets the 30 s window. A null thrower always passes and is recorded. Every passing
            // call starts a new window, so it should only be called when a KO will follow.
            if (thrower && thrower == lastBonker && Time.time - lastBonkAt < 30f) return false;
            lastBonker = thrower;
            lastBonkAt = Time.time;
            return true;
        }
        /// <summary>SERVER. Seconds KO'd; &lt;= 0 uses the alone/team split.</summary>
        public void ServerKnockOut(KoCause cause, float seconds = -1f)
        {
            // A driver is never knocked out or shocked.
            if (!IsServer || !IsSpawned || Driving.Value) return;
            bool wasOut = KnockedOut;
            int crew = 0;
            foreach (NetworkPlayer p in ByClient.Values) if (p) crew++;
            // crew counts every live entry in ByClient, including this player, so a crew means
            // more than one. A KO while already out restarts the timer from now, which can leave
            // more or less time than was left before.
            KoUntil.Value = NetworkManager.ServerTime.Time + (seconds > 0f ? seconds : (crew > 1 ? KoTime : KoTimeSolo));
            // Everything in hand or overhead is dropped, so a KO'd player never keeps hold of an
            // object, worker or townsperson.
            ServerLetGoOfAll(Vector3.up * 2f, transform.forward * 2f + Vector3.up * 2f);
            // Only a fresh KO is a stat, not one on top of another.
            var shift = ShiftManager.Instance;
            // wasOut is read before KoUntil is written, so a KO stacked on another KO adds no
            // stat. The again flag below also skips the photo, toast and camera kick.
            if (!wasOut && shift)
            {
                shift.AddStat(StatKind.KnockOuts, 1);
                shift.AddPlayerStat(this, PStat.KnockedOut, 1f);
            }
            KoFxRpc((byte)cause, wasOut);
            if (CS.HasArg("-cs-autotest"))
                UnityEngine.Debug.Log($"[KO] {name} knocked out ({cause}{(wasOut ? ", again" : "")}), {KoLeft:0}s");
        }

        /// <summary>Server. A shock pushes you away from where the hit came from and knocks
        /// you out.</summary>
        public void ServerShock(Vector3 source, Vector3 thrown = default)
        {
            if (!IsServer || !IsSpawned || Driving.Value) return;
            // Away from where the HIT came from, or along whatever was thrown.
            Vector3 away = thrown != Vector3.zero ? thrown : transform.position - source;
            away.y = 0f;
            away = away.sqrMagnitude > 0.01f ? away.normalized : -transform.forward;
            ZapFxRpc(source);
            PushRpc(away * 4.5f + Vector3.up * 3.5f, true);
            var shift = ShiftManager.Instance;
            if (shift) shift.AddStat(StatKind.Shocked, 1);
            ServerKnockOut(KoCause.Shock);
        }

        [Rpc(SendTo.ClientsAndHost)]
        private void ZapFxRpc(Vector3 source)
        {
            Vector3 at = transform.position + Vector3.up;
            Fx.Zap(at);
            Fx.Sparks(source);
            Fx.Poof(transform.position + Vector3.up * 1.7f, new Color(0.22f, 0.22f, 0.24f));
            Sfx.PlayAt(SfxId.Zap, at, 1f, UnityEngine.Random.Range(0.9f, 1.1f), 45f);
        }

        /// <summary>SERVER: wake up — someone revived you, you rode the truck bed, the timer ran
        /// out, or the shift ended. how: 0 timer, 1 revived, 2 truck bed, 3 shift over.</summary>
        public void ServerWake(NetworkPlayer by, byte how)
        {
            ServerFeedBreather(KoTimeSolo);
            // The force-feed breather is granted at the top, before the guard, so every call opens
            // the 10 s window whether or not the player was out.
            if (!IsServer || !KnockedOut) return;
            KoUntil.Value = 0d;
            var shift = ShiftManager.Instance;
            if (by && by != this && shift)
            {
                shift.AddStat(StatKind.Revives, 1);
                shift.AddPlayerStat(by, PStat.Revived, 1f);
            }
            // NoCarrier doubles as "nobody" here, meaning a wake with no reviver.
            WakeFxRpc(by ? by.OwnerClientId : NoCarrier, how);
            if (CS.HasArg("-cs-autotest"))
                UnityEngine.Debug.Log($"[KO] {name} woke up (how {how}{(by ? " by " + by.name : "")})");
        }

        /// <summary>OWNER asks to slap a knocked-out teammate awake; the server checks range.</summary>
        [Rpc(SendTo.Server, InvokePermission = RpcInvokePermission.Owner)]
        public void ReviveRpc(NetworkObjectReference target)
        {
            if (KnockedOut || Driving.Value || !target.TryGet(out NetworkObject obj)
                || !obj.TryGetComponent<NetworkPlayer>(out var p) || p == this || !p.KnockedOut) return;
            if (Vector3.Distance(p.transform.position, transform.position) > 4f) return;
            p.ServerWake(this, 1);
        }

        /// <summary>OWNER: one mash while out cold — each tap shortens the KO, throttled.</summary>
        [Rpc(SendTo.Server, InvokePermission = RpcInvokePermission.Owner)]
        public void MashRpc()
        {
            if (!KnockedOut || Time.time - lastMash < 0.08f) return;
            lastMash = Time.time;
            // Each accepted tap cuts 0.45 s off the KO. The floor of now + 0.05 keeps KoUntil
            // above zero, so the player stays out until KoTick wakes them through ServerWake with
            // its effects. With 3 s left, one tap leaves 2.55 s. The 0.08 s throttle caps this at
            // about 12 taps, or roughly 5.6 s of cut, per second.
            KoUntil.Value = Math.Max(NetworkManager.ServerTime.Time + 0.05, KoUntil.Value - MashCut);
        }

        /// <summary>Down on the truck bed: the owner asks, the server checks you're near the truck.</summary>
        [Rpc(SendTo.Server, InvokePermission = RpcInvokePermission.Owner)]
        private void BedWakeRpc()
        {
            var truck = WorkTruck.Instance;
            if (!KnockedOut || IsCarried || !truck
                || Vector3.Distance(truck.transform.position, transform.position) > BedWakeReach) return;
            ServerWake(null, 2);
        }

        [Rpc(SendTo.ClientsAndHost)]
        private void KoFxRpc(byte cause, bool again)
        {
            Vector3 at = transform.position + Vector3.up * 1.6f;
            Sfx.PlayAt(SfxId.Bonk, at, 1f, UnityEngine.Random.Range(0.75f, 0.85f), 40f);
            Fx.Poof(at, new Color(1f, 0.86f, 0.3f));
            if (again) return;
            string tag = cause == (byte)KoCause.Shock ? ", ZAPPED"
                       : cause == (byte)KoCause.Nap ? ", ASLEEP ON THE JOB"
                       : ", OUT COLD";
            IncidentPhotos.Snap(at, DisplayName.ToUpper() + tag, 6000);
            if (IsOwner)
            {
                if (PlayerCameraRig.Current) PlayerCameraRig.Current.Shake(0.4f);
                if (cause != (byte)KoCause.Nap) HitStop.Kick(0.12f, 0.9f);
            }
            else if (GameHud.Instance)
                GameHud.Instance.Toast(string.Format(KoToasts[Mathf.Min(cause, KoToasts.Length - 1)], DisplayName.ToUpper()));
            if (cause != (byte)KoCause.Nap)
                Sfx.Voice("vo_ko_" + UnityEngine.Random.Range(0, 4), 0.6f);
        }

        [Rpc(SendTo.ClientsAndHost)]
        private void WakeFxRpc(ulong byClient, byte how)
        {
            Vector3 at = transform.position + Vector3.up * 1.6f;
            NetworkPlayer by = byClient != NoCarrier && ByClient.TryGetValue(byClient, out var p) ? p : null;
            if (how == 1)
            {
                Sfx.PlayAt(SfxId.Bonk, at, 1f, 1.7f, 30f);
                Sfx.PlayAt(SfxId.ImpactLight, at, 0.9f, 1.4f, 30f);
                Fx.Poof(at, Color.white);
            }
            var hud = GameHud.Instance;
            // The end of the shift gives no wake toast.
            if (!hud || how == 3) return;
            string who = IsOwner ? "YOU" : DisplayName.ToUpper();
            string msg;
            switch (how)
            {
                case 1:
                    msg = by && by.IsOwner
                        ? "YOU SLAPPED " + DisplayName.ToUpper() + " AWAKE"
                        : (by ? by.DisplayName.ToUpper() : "SOMEONE") + " SLAPPED " + who + " AWAKE";
                    break;
                case 2:
                    msg = who + " RODE IN THE BACK OF THE TRUCK. FEELING BETTER.";
                    break;
                default:
                    msg = IsOwner ? "YOU CAME TO" : null;
                    break;
            }
            if (msg != null) hud.Toast(msg);
        }

        void KoTick()
        {
            if (!IsSpawned) return;
            if (!KnockedOut) koSpan = 0f;
            if (IsServer && KnockedOut)
            {
                var m = ShiftManager.Instance;
                // Time's up, OR the shift is over with someone still down.
                if (NetworkManager.ServerTime.Time >= KoUntil.Value)
                    ServerWake(null, 0);
                else if (m && m.State.Value == ShiftState.ShiftComplete)
                    ServerWake(null, 3);
            }
            if (IsOwner && Motor)
            {
                // The owner decides whether the body is down; everyone else reads it.
                bool down = Motor.Flung || (Motor.Launched && !Hoisted) || Motor.KnockdownTimer > 0f;
                // Writing only on change avoids marking the variable dirty every frame.
                if (Tumbling.Value != down) Tumbling.Value = down;
                // Down on the truck bed: ask the server to wake us, at most twice a second.
                if (KnockedOut && Motor.Grounded && Motor.OnVehicle && !IsCarried && Time.time > nextBedTry)
                {
                    nextBedTry = Time.time + 0.5f;
                    BedWakeRpc();
                }
            }
            // A knocked-out body gets a short collider, on every machine, off the networked value.
            if (!cc) return;
            // -1 marks the original controller shape as not yet captured. It is taken once, from
            // the standing shape.
            if (ccHeight < 0f) { ccHeight = cc.height; ccCenter = cc.center; }
            bool down2 = KnockedOut;
            // Resize only on a change of state, so the captured original is never overwritten with
            // the short shape.
            if (down2 == shrunk) return;
            shrunk = down2;
            // Keep the bottom of the shape on the floor while it shrinks.
            float h = down2 ? Mathf.Max(cc.radius * 2f, 0.9f) : ccHeight;
            cc.height = h;
            cc.center = down2 ? new Vector3(ccCenter.x, h * 0.5f, ccCenter.z) : ccCenter;
            // Waking up inside the truck's body: move clear of it.
            var wakeCab = WorkTruck.Instance;
            // Only the owner moves its motor, so only the owner checks for overlap with the truck
            // on waking.
            if (!down2 && IsOwner && Motor && wakeCab)
            {
                Vector3 o = transform.TransformPoint(cc.center);
                // These are the capsule end centres, half the height minus the radius from the
                // middle. Scaling the radius by 0.9 keeps bare contact with the truck from
                // counting as being inside it.
                Vector3 off = Vector3.up * Mathf.Max(0f, cc.height * 0.5f - cc.radius);
                // This uses the shared 8-slot buffer, so any overlaps past eight are not seen.
                int n = Physics.OverlapCapsuleNonAlloc(o - off, o + off, cc.radius * 0.9f, wakeHits,
                                                       1 << CS.LayerVehicle, QueryTriggerInteraction.Ignore);
                for (int i = 0; i < n; i++)
                    if (wakeHits[i].attachedRigidbody == wakeCab.Body)
                    { Motor.Teleport(wakeCab.SafeSpotBeside(), transform.eulerAngles.y); break; }
            }
        }

        /// <summary>
        /// SERVER: deal ONE player a side gig, preferring one nobody else in the crew has, so a
        /// late joiner doesn't change anyone else's. If every gig is taken, any gig will do.
        /// </summary>
        public static void ServerDealSideGig(NetworkPlayer late)
        {
            if (!late) return;
            var have = new HashSet<int>();
            foreach (NetworkPlayer p in ByClient.Values)
                if (p && p != late) have.Add(p.SideGig.Value);
            var fresh = new List<int>();
            for (int i = 0; i < SideGigs.All.Length; i++)
                if (!have.Contains(i)) fresh.Add(i);
            // have may contain -1 from players with no gig yet, which never matches an index. Once
            // all gigs are taken the pick is uniform and may duplicate.
            late.SideGig.Value = fresh.Count > 0 ? fresh[UnityEngine.Random.Range(0, fresh.Count)]
                                                 : UnityEngine.Random.Range(0, SideGigs.All.Length);
        }

        /// <summary>SERVER: deal the whole crew side gigs from a shuffled list, distinct while
        /// the list lasts. Gigs that need a crew are left out for a solo worker.</summary>
        public static void ServerDealSideGigs()
        {
            var team = new List<NetworkPlayer>();
            foreach (NetworkPlayer p in ByClient.Values) if (p) team.Add(p);
            var jobs = new List<int>();                                    // indices into SideGigs.All
            for (int i = 0; i < SideGigs.All.Length; i++)
                if (!SideGigs.All[i].NeedsCrew || team.Count > 1) jobs.Add(i);   // a buddy job, left alone, is just the task again
            // This is a Fisher–Yates shuffle. The int Range excludes its top end, so j falls in
            // 0..i.
            for (int i = jobs.Count - 1; i > 0; i--)
            {
                int j = UnityEngine.Random.Range(0, i + 1);
                (jobs[i], jobs[j]) = (jobs[j], jobs[i]);
            }
            for (int i = 0; i < team.Count; i++)
                team[i].SideGig.Value = jobs[i % jobs.Count];              // more workers than jobs: repeats, never out of range
        }

        // ---- Snacks — something you ate, and what it did ----
        public const float SnackTime = 20f;
        private const float BurpReach = 3.8f;
        private const float NapTime = 6f;
        private const float ComaDelay = 2.5f;
        private float nextBurp;
        private float nextHiccup;
        private float nextFumble;
        private float ateAt;
        private float feedImmuneUntil;

        public SnackEffect ActiveSnack => SnackOn.Value;
        /// <summary>Seconds left on it, 0 when there isn't one.</summary>
        public float SnackLeft => SnackOn.Value == SnackEffect.None ? 0f : TimeLeft(SnackUntil.Value);
        /// <summary>A multiplier the motor reads ON TOP of its own speed.</summary>
        public float SnackSpeed => SnackOn.Value == SnackEffect.Zoomies ? 1.7f : 1f;
        public float SnackGravity => SnackOn.Value == SnackEffect.MoonLegs ? 0.3f : 1f;

        /// <summary>OWNER: eat whatever is in your hands. The server decides what it is.</summary>
        [Rpc(SendTo.Server, InvokePermission = RpcInvokePermission.Owner)]
        public void EatRpc()
        {
            var g = Held;
            // The food is released before eating, so HeldObjectId is cleared before the object
            // despawns.
            if (!g || !g.TryGetComponent<Snack>(out var snack) || KnockedOut) return;
            g.ServerReleaseBy(this, Vector3.zero, false);
            ServerEat(g, snack, null);
        }

        /// <summary>SERVER. Someone ELSE putting food in your mouth. Refused while a snack is
        /// already working or during the breather after a wake-up.</summary>
        public bool ServerForceFeed(Grabbable g, Snack snack, NetworkPlayer by)
        {
            if (!IsServer || KnockedOut || Driving.Value || !g || !g.IsSpawned) return false;
            // Force-feeding is refused while any snack is active or during the breather after a
            // wake-up or a snack ending.
            if (SnackOn.Value != SnackEffect.None || Time.time < feedImmuneUntil) return false;
            var shift = ShiftManager.Instance;
            if (shift && by) shift.AddPlayerStat(by, PStat.Fed, 1f);
            ServerEat(g, snack, by);
            return true;
        }

        /// <summary>The window in which a snack can't be FORCED in.</summary>
        public float FeedBreather => Mathf.Max(0f, feedImmuneUntil - Time.time);
        /// <summary>
        /// Max means a shorter breather never cuts a longer one already running.
        /// </summary>
        public void ServerFeedBreather(float seconds = 10f) =>
            feedImmuneUntil = Mathf.Max(feedImmuneUntil, Time.time + seconds);

        /// <summary>All of eating: roll the effect, despawn the food, start the clock.</summary>
        private void ServerEat(Grabbable g, Snack snack, NetworkPlayer by)
        {
            var eaten   = snack.Roll();
            // The name is read before Despawn for the log and the toast.
            var display = g.DisplayName.ToUpper();
            g.NetworkObject.Despawn();
            SnackOn.Value    = eaten;
            SnackUntil.Value = NetworkManager.ServerTime.Time + SnackTime;
            ateAt     = Time.time;
            nextBurp  = Time.time + 1.5f;
            nextFumble = Time.time + 2f;
            var shift = ShiftManager.Instance;
            if (shift)
            {
                shift.AddStat(StatKind.SnacksEaten, 1);
                shift.AddPlayerStat(this, PStat.Snacks, 1f);
            }
            // NoCarrier stands for "not fed by anyone".
            AteFxRpc(display, eaten, by ? by.OwnerClientId : NoCarrier);
            if (CS.HasArg("-cs-autotest"))
                UnityEngine.Debug.Log($"[Snack] {name} ate the {display}{(by ? " (fed by " + by.name + ")" : "")}: {eaten}");
        }

        /// <summary>SERVER: hand out an effect without eating anything.</summary>
        public void ServerGiveSnack(SnackEffect effect)
        {
            SnackOn.Value    = effect;
            SnackUntil.Value = NetworkManager.ServerTime.Time + SnackTime;
            ateAt      = Time.time;
            nextBurp   = Time.time + 1f;
            nextFumble = Time.time + 1f;
        }

        /// <summary>Everyone sees the snack go down; the eater is told what it does to them.</summary>
        [Rpc(SendTo.ClientsAndHost)]
        void AteFxRpc(string display, SnackEffect eaten, ulong byClient)
        {
            Vector3 at = transform.position + Vector3.up * 1.7f;
            Sfx.PlayAt(SfxId.Pop, at, 0.9f, UnityEngine.Random.Range(0.8f, 1f), 30f);
            Fx.Poof(at, new Color(1f, 0.8f, 0.4f));
            var hud = GameHud.Instance;
            if (!hud) return;
            string by = byClient != NoCarrier && ByClient.TryGetValue(byClient, out var f) && f ? f.DisplayName.ToUpper() : null;
            if (IsOwner) hud.Toast((by != null ? by + " FED YOU THE " : "YOU ATE THE ") + display + ": " + Snack.Label(eaten));
            else hud.Toast(DisplayName.ToUpper() + " ATE THE " + display + (by != null ? " (FED BY " + by + ")" : ""));
        }

        [Rpc(SendTo.ClientsAndHost)]
        void BurpFxRpc(Vector3 at)
        {
            var sfx = Resources.Load<AudioClip>("Audio/sfx_burp");
            if (sfx) Sfx.PlayClipAt(sfx, at, 1f, UnityEngine.Random.Range(0.85f, 1.1f), 40f);
            Fx.Poof(at, new Color(0.55f, 0.85f, 0.3f));
        }

        [Rpc(SendTo.ClientsAndHost)]
        void FumbleFxRpc()
        {
            Sfx.PlayAt(SfxId.Whoosh, transform.position + Vector3.up * 1.4f, 0.8f, UnityEngine.Random.Range(1.2f, 1.5f), 25f);
            if (IsOwner && GameHud.Instance) GameHud.Instance.Toast("BUTTERFINGERS!");
        }

        [Rpc(SendTo.ClientsAndHost)]
        void HiccupFxRpc()
        {
            var sfx = Resources.Load<AudioClip>("Audio/sfx_hiccup");
            if (sfx) Sfx.PlayClipAt(sfx, transform.position + Vector3.up * 1.7f, 0.9f, UnityEngine.Random.Range(0.95f, 1.2f), 25f);
        }

        /// <summary>Every tick: the SERVER runs the effects and ends them; the OWNER does the
        /// hiccup hops, because the motor runs locally.</summary>
        void SnackTick()
        {
            if (!IsSpawned || SnackOn.Value == SnackEffect.None) return;
            if (IsServer)
            {
                // When a snack ends it opens the 10 s breather, so a new snack can't be forced in
                // straight away.
                if (NetworkManager.ServerTime.Time >= SnackUntil.Value) { SnackOn.Value = SnackEffect.None; ServerFeedBreather(KoTimeSolo); return; }
                if (SnackOn.Value == SnackEffect.Burps && Time.time > nextBurp && !Driving.Value)
                {
                    nextBurp = Time.time + UnityEngine.Random.Range(2.5f, 4.5f);
                    ServerBurp();
                }
                if (SnackOn.Value == SnackEffect.Butterfingers && Time.time > nextFumble && Held)
                {
                    // The timer moves forward even when a Heavy prop is kept, so Heavy props are
                    // re-rolled only every 2.5 to 4 s.
                    nextFumble = Time.time + UnityEngine.Random.Range(2.5f, 4f);
                    var g = Held;
                    // Not the Heavy ones.
                    if (!g.Heavy)
                    {
                        g.ServerReleaseBy(this, transform.forward * UnityEngine.Random.Range(1.5f, 4f) + transform.right * UnityEngine.Random.Range(-2f, 2f) + Vector3.up * 3f, false);
                        FumbleFxRpc();
                    }
                }
                // Empty-handed: keep pushing the next fumble out, so picking something up
                // doesn't drop it straight away.
                else if (SnackOn.Value == SnackEffect.Butterfingers && !Held)
                    nextFumble = Mathf.Max(nextFumble, Time.time + 1.5f);
                // This fires once, 2.5 s after eating. The snack is cleared before the 6 s nap, so
                // it can't trigger again, and this path skips the breather that a normal expiry
                // grants.
                if (SnackOn.Value == SnackEffect.FoodComa && Time.time - ateAt > ComaDelay && !Driving.Value)
                {
                    SnackOn.Value = SnackEffect.None;
                    ServerKnockOut(KoCause.Nap, NapTime);
                }
            }
            // The hop runs on the owner, because the motor is local. The sound goes through the
            // server to everyone.
            if (IsOwner && SnackOn.Value == SnackEffect.Hiccups && Time.time > nextHiccup
                && Motor && Motor.Grounded && !Driving.Value && !IsCarried)
            {
                nextHiccup = Time.time + UnityEngine.Random.Range(1.1f, 2.2f);
                Motor.Hop(6f);
                HiccupRpc();
            }
        }

        [Rpc(SendTo.Server, InvokePermission = RpcInvokePermission.Owner)]
        void HiccupRpc() => HiccupFxRpc();

        /// <summary>A burp shoves nearby teammates and knocks over nearby townsfolk.</summary>
        void ServerBurp()
        {
            Vector3 at = transform.position + Vector3.up * 1.6f + transform.forward * 0.4f;
            BurpFxRpc(at);
            foreach (NetworkPlayer p in ByClient.Values)
            {
                if (!p || p == this || p.Driving.Value || p.IsCarried) continue;
                Vector3 d = p.transform.position - transform.position; d.y = 0f;
                if (d.magnitude > BurpReach) continue;
                p.PushRpc((d.sqrMagnitude > 0.01f ? d.normalized : transform.forward) * 7f + Vector3.up * 4f, true);
            }
            var town = TownMayhem.Instance;
            if (town)
                foreach (Civilian civ in Civilian.All)
                {
                    if (!civ || !civ.CanKnock) continue;
                    Vector3 d = civ.transform.position - transform.position; d.y = 0f;
                    if (d.magnitude >= BurpReach) continue;
                    town.LocalKnock(civ,
                        (d.sqrMagnitude > 0.01f ? d.normalized : transform.forward) * 4f + Vector3.up * 3f, true);
                }
        }

        // ================================================================
        //  STUCK
        // ================================================================
        // You're held in place; the only way out is several short mashes. SERVER; synced.
        public const float StuckMashCut = 0.4f;
        private const float StuckBar = 15f;
        private float lastStuckMash;

        /// <summary>True while stuck. Synced.</summary>
        public bool Stuck                          => StuckAs.Value != StuckKind.None;
        public float StuckLeft                     => Stuck ? TimeLeft(StuckUntil.Value) : 0f;
        /// <summary>Server. Whatever you're holding drops first.</summary>
        public void ServerStick(StuckKind how, float seconds)
        {
            if (!IsServer || !IsSpawned || Driving.Value || how == StuckKind.None) return;
            // The held object drops first, so a stuck player holds nothing.
            var g = Held; if (g) g.ServerReleaseBy(this, Vector3.up * 1.5f, false);
            StuckUntil.Value = NetworkManager.ServerTime.Time + seconds;
            StuckAs.Value    = how;
            if (CS.HasArg("-cs-autotest"))
                UnityEngine.Debug.Log($"[Stuck] {name} {how} for {seconds:0}s");
        }
        public void ServerUnstick()
        {
            if (!IsServer || !Stuck) return;
            if (CS.HasArg("-cs-autotest"))
                UnityEngine.Debug.Log($"[Stuck] {name} free of {StuckAs.Value}");
            StuckAs.Value = StuckKind.None;
            StuckUntil.Value = 0d;
        }

        /// <summary>OWNER: one button-tap. Each tap shortens the timer by a flat step,
        /// throttled to how fast a thumb actually moves.</summary>
        [Rpc(SendTo.Server, InvokePermission = RpcInvokePermission.Owner)]
        public void StuckMashRpc()
        {
            if (!Stuck || Time.time - lastStuckMash < 0.08f) return;
            lastStuckMash = Time.time;
            // This is the same scheme as the KO mash. Each tap cuts 0.4 s, floored just past now,
            // so StuckTick ends the stick through ServerUnstick rather than the tap doing it.
            StuckUntil.Value = Math.Max(NetworkManager.ServerTime.Time + 0.05,
                                        StuckUntil.Value - StuckMashCut);
        }

        /// <summary>How free you are, 0..1 — for the overhead meter only.</summary>
        public float StuckFreed => Stuck ? 1f - Mathf.Clamp01(StuckLeft / StuckBar) : 0f;

        void StuckTick()
        {
            if (!IsServer || !IsSpawned || !Stuck) return;
            // Picked up / driving / knocked out mid-stick: the stick is over.
            if (IsCarried || Driving.Value || KnockedOut) { ServerUnstick(); return; }
            if (NetworkManager.ServerTime.Time >= StuckUntil.Value) ServerUnstick();
            // The shift ending frees you too.
            else if (ShiftManager.Instance && ShiftManager.Instance.State.Value == ShiftState.ShiftComplete)
                ServerUnstick();
        }

        // ================================================================
        //  TRAFFIC — OWNER PROPOSES, SERVER JUDGES
        // ================================================================

        float nextVehicleHit;

        /// <summary>OWNER: judge hits from the truck and nearby traffic off our own position
        /// and velocity.</summary>
        void OwnerVehicleHits()
        {
            // No new hits are judged while already flung or during the cooldown that Report sets.
            if (!IsOwner || !IsSpawned || Driving.Value || IsCarried || !Motor || Motor.Flung || Time.time < nextVehicleHit) return;
            Vector3 p = transform.position, v = Motor.NetVelocity;
            var truck = WorkTruck.Instance;
            if (truck)
            {
                var hit = truck.JudgeHit(p, v, out Vector3 push);
                // The first hit wins, and judging stops for this tick.
                if (Report(hit, push))
                {
                    if (hit == WorkTruck.Hit.Fling) TruckHitMeRpc(push, truck.Speed);
                    return;
                }
            }
            foreach (var car in TrafficCar.All)
                if (car && (car.transform.position - p).sqrMagnitude <= 64f)
                {
                    var hit = car.JudgeHit(p, v, out Vector3 push);
                    if (Report(hit, push))
                    {
                        if (hit == WorkTruck.Hit.Fling) CarHitMeRpc(car.NetworkObject, push, car.Velocity.magnitude);
                        return;
                    }
                }
        }

        /// <summary>A nudge is applied locally; a fling is reported. One per tick.</summary>
        bool Report(WorkTruck.Hit hit, Vector3 push)
        {
            // A nudge is applied only by the owner, and only a fling reaches the server. Cooldowns
            // are 0.4 s after a nudge and 0.8 s after a fling.
            if (hit == WorkTruck.Hit.Nudge)
            {
                Motor.AddImpulse(push, false);
                nextVehicleHit = Time.time + 0.4f;
                return true;
            }
            if (hit == WorkTruck.Hit.Fling) { nextVehicleHit = Time.time + 0.8f; return true; }
            return false;
        }

        [Rpc(SendTo.Server, InvokePermission = RpcInvokePermission.Owner)] void TruckHitMeRpc(Vector3 launch, float speed)
        {
            // Launch and speed come from the client, so non-finite values are dropped before any
            // physics sees them.
            if (!CS.Finite(launch) || !float.IsFinite(speed) || !WorkTruck.Instance) return;
            WorkTruck.Instance.ServerRanOver(this, launch, speed);
        }

        [Rpc(SendTo.Server, InvokePermission = RpcInvokePermission.Owner)] void CarHitMeRpc(NetworkObjectReference car, Vector3 launch, float speed)
        {
            if (!CS.Finite(launch) || !float.IsFinite(speed) || !car.TryGet(out NetworkObject obj) || !obj.TryGetComponent<TrafficCar>(out var c)) return;
            c.ServerHitPlayer(this, launch, speed);
        }

        // ---- Holding and carrying ----
        public const ulong NoCarrier = ulong.MaxValue;
        public const float HoistHandHeight = 2.18f;
        public const float HoistForward = 0.34f;
        private const float HoistReach = 2.6f;
        private const int WriggleToEscape = 5;

        [Header("Refs")]
        public Transform HoldPoint;
        public Transform ModelRoot;
        public Transform[] ModelVariants;

        public Color Color => CS.PlayerColor(ColorIndex.Value);
        public string DisplayName => PlayerName.Value.ToString();

        /// <summary>The object currently in our hands (null if empty-handed).</summary>
        public Grabbable Held
        {
            get
            {
                ulong id = HeldObjectId.Value;
                if (id == 0) return null;
                // The cache is keyed by object id. It is looked up again when the id changes or
                // the cached object has despawned. An id of 0 always means empty hands.
                if (id == heldId && heldCache && heldCache.IsSpawned) return heldCache;
                heldId = id;
                return heldCache = NetworkManager && NetworkManager.SpawnManager.SpawnedObjects
                    .TryGetValue(id, out var obj) ? obj.GetComponent<Grabbable>() : null;
            }
        }
        private ulong heldId;
        private Grabbable heldCache;

        /// <summary>
        /// CarriedBy is the single source of truth for carrying. The carrier side (Carrying) is
        /// found by scanning every player for their id.
        /// </summary>
        public bool IsCarried => CarriedBy.Value != NoCarrier;
        /// <summary>Carried and not yet launched by our own machine.</summary>
        public bool Hoisted => IsCarried && !launchedLocally;
        /// <summary>Set when this machine launches us out of a carry; cleared whenever
        /// CarriedBy changes.</summary>
        bool launchedLocally;
        bool wasHoisted;
        float hoistYaw;
        CharacterController cc;
        float leftCabAt;

        /// <summary>How many shakes free you.</summary>
        public int WrigglesNeeded => WriggleToEscape;
        public void Wriggle()
        {
            if (!IsOwner || !Hoisted || KnockedOut) return;
            Wriggles++;
            // The counter resets before the request, so a lost request needs five more wriggles.
            // The carrier is looked up on the server, and nothing happens if nobody is carrying.
            if (Wriggles >= WriggleToEscape) { Wriggles = 0; WriggleFreeRpc(); }
        }
        [Rpc(SendTo.Server, InvokePermission = RpcInvokePermission.Owner)] void WriggleFreeRpc()
        {
            var carrier = Carrier;
            if (carrier) carrier.ServerReleaseCarried(carrier.transform.forward * 2f + Vector3.up * 3f, false);
        }
        public int Wriggles { get; private set; }

        /// <summary>Who's holding you, or null.</summary>
        public NetworkPlayer Carrier => IsCarried && ByClient.TryGetValue(CarriedBy.Value, out var c) ? c : null;

        public NetworkPlayer Carrying
        {
            get
            {
                foreach (NetworkPlayer p in ByClient.Values)
                    if (p && p.CarriedBy.Value == OwnerClientId) return p;
                return null;
            }
        }
        /// <summary>True while this player is carrying someone (a worker or a townsperson).</summary>
        public bool Hoisting => CarryingCiv.Value >= 0 || Carrying;
        public Civilian CarriedCiv => Civ(CarryingCiv.Value);
        static Civilian Civ(int id) =>
            id < 0 || !TownMayhem.Instance || id >= TownMayhem.Instance.Civilians.Length
                ? null : TownMayhem.Instance.Civilians[id];

        void Update()
        {
            KoTick();
            SnackTick();
            StuckTick();
            OwnerVehicleHits();
            if (!IsServer || !IsSpawned) return;
            // Carrying a townsperson while driving or being carried yourself: let go.
            if (CarryingCiv.Value >= 0 && (Driving.Value || IsCarried)) ServerReleaseCiv(Vector3.up * 2f, false);
            if (!IsCarried) return;
            var carrier = Carrier;
            if (!carrier)
            {
                // CarriedBy is cleared before the launch, so the dropped player is free on the
                // server at once. The launch puts them 0.3 m up with no velocity, facing the last
                // carrier heading.
                CarriedBy.Value = NoCarrier;                       // carrier left the game
                LaunchRpc(transform.position + Vector3.up * 0.3f, Vector3.zero, hoistYaw);   // lands standing, facing where they did
                return;
            }
            // Carrier got into the truck or got picked up: you're put down.
            if (carrier.Driving.Value || carrier.IsCarried)
                carrier.ServerReleaseCarried(Vector3.up * 2f, false);
        }

        void LateUpdate()
        {
            var carrier = Hoisted ? Carrier : null;
            if (carrier)
            {
                // Carried: the transform is driven off the carrier's pose every frame.
                if (cc && cc.enabled) cc.enabled = false;
                carrier.HoistPose(out var pos, out var rot);
                transform.SetPositionAndRotation(pos, rot);
                hoistYaw = carrier.transform.eulerAngles.y;
                wasHoisted = true;
                return;
            }
            if (wasHoisted)
            {
                wasHoisted = false;
                // Stand back upright, facing the carrier's last heading.
                if (!IsOwner || !launchedLocally)
                    transform.rotation = Quaternion.Euler(0f, hoistYaw, 0f);
                // On remote copies the controller is switched back on here, and the
                // truck-collision ignore is applied again afterwards.
                if (!IsOwner && cc)
                {
                    cc.enabled = true;
                    IgnoreTruck(WorkTruck.Instance);
                }
            }
        }

        /// <summary>Where a carried player's body is, from the carrier's transform: held in
        /// front, body vertical, head up.</summary>
        public void HoistPose(out Vector3 pos, out Quaternion rot)
        {
            Vector3 right = transform.right, fwd = transform.forward;
            Vector3 hand    = transform.position + Vector3.up * 2.28f + fwd * HoistForward;
            // The body's forward points up and its up lies along the carrier's right, which holds
            // it upright across the carrier's front.
            rot = Quaternion.LookRotation(Vector3.up, right);
            pos = hand - rot * new Vector3(0f, 1.15f, -0.22f);    // the prefab's pivot sits ~y=1.15
        }

        // ---- Lifecycle ----
        void Awake()
        {
            Motor = GetComponent<PlayerMotor>();
            cc = GetComponent<CharacterController>();
        }

        private static readonly string[] DefaultNames = { "NEW GUY", "OTHER DAVE", "THE INTERN", "TEMP #4" };

        public override void OnNetworkSpawn()
        {
            // Registration comes first, so crew counts, Carrier lookups and WakeFxRpc can find
            // this player as soon as it is spawned.
            ByClient[OwnerClientId] = this;
            IgnoreTruck(WorkTruck.Instance);
            // Leaving the driver's seat clears the timestamp, so LeftCab can only be true while
            // Driving is still set.
            Driving.OnValueChanged += (_, now) => { if (!now) leftCabAt = 0f; };
            if (IsServer) VoiceRoom.Value = NetSession.VoiceRoom;
            if (IsOwner)
            {
                Local = this;
                var n = new FixedString32Bytes();
                // The fallback name is picked by client id, cycling through the four defaults.
                string wanted = MainMenuUI.SavedName(DefaultNames[(int)(OwnerClientId % (ulong)DefaultNames.Length)]);
                // The name is truncated to fit the 32-byte fixed string before it is sent.
                n.CopyFromTruncated(wanted);
                SetNameRpc(n);
                // -cs-look overrides the saved look.
                SetLookRpc(int.TryParse(CS.ArgValue("-cs-look", null), out int packedLook) ? packedLook : WorkerLook.Saved.Pack());
                PlayerCameraRig.Create(this);
                VoiceChat.Ensure();
            }
            ColorIndex.OnValueChanged += (_, _) => ApplyColor();
            Look.OnValueChanged       += (_, _) => ApplyColor();
            Holidays.Changed          += ApplyColor;
            // OnValueChanged doesn't fire for the value present at spawn, so it is copied once
            // here.
            UgsId = UgsPlayerId.Value.ToString();
            UgsPlayerId.OnValueChanged += (_, now) => UgsId = now.ToString();
            // New carry, fresh counter.
            CarriedBy.OnValueChanged += (_, _) => { launchedLocally = false; Wriggles = 0; };
            // Release the old townsperson, then hold the new one.
            CarryingCiv.OnValueChanged += (was, now) =>
            {
                var prev = Civ(was); if (prev) prev.LetGo(this);
                var next = Civ(now); if (next) next.PickUp(this);
            };
            { var cur = Civ(CarryingCiv.Value); if (cur != null) cur.PickUp(this); }   // already carrying one when we spawn
            ApplyColor();
            Nameplate.Attach(this);
        }

        float TimeLeft(double serverTime) => NetworkManager ? Mathf.Max(0f, (float)(serverTime - NetworkManager.ServerTime.Time)) : 0f;

        /// <summary>Everyone currently in the room, sorted by color index.</summary>
        public static List<NetworkPlayer> CrewByColor()
        {
            var list = new List<NetworkPlayer>(ByClient.Count);
            foreach (NetworkPlayer p in ByClient.Values) if (p) list.Add(p);
            list.Sort((a, b) => a.ColorIndex.Value.CompareTo(b.ColorIndex.Value));
            return list;
        }

        /// <summary>Server-side: the shift report asks for the NAME after the player is gone, so we
        /// hold the last name of anyone who left. Taken (and forgotten) at report time.</summary>
        static readonly Dictionary<ulong, string> departed = new Dictionary<ulong, string>();
        public static string TakeDepartedName(ulong clientId)
        {
            return departed.Remove(clientId, out string n) ? n : null;
        }

        public override void OnNetworkDespawn()
        {
            // The name is stored before ByClient drops this player, so the shift report can still
            // name them.
            if (IsServer) departed[OwnerClientId] = DisplayName;   // before ByClient forgets us
            // The entry is removed only if it is still this instance, so a newer object for the
            // same client id isn't unregistered.
            if (ByClient.TryGetValue(OwnerClientId, out NetworkPlayer me) && me == this)
                ByClient.Remove(OwnerClientId);
            if (Local == this) Local = null;
            Holidays.Changed -= ApplyColor;
            { var civ = CarriedCiv; if (civ) civ.LetGo(this); }   // a townsperson in our arms is let go on every machine
            if (IsServer)
            {
                Grabbable held = Held;
                if (held) held.ServerReleaseBy(this, Vector3.zero, false);
                NetworkPlayer cradle = Carrying;
                if (cradle)
                {
                    // The carried worker is launched from 2.4 m up before CarriedBy is cleared, so
                    // they leave from above the departing carrier.
                    cradle.LaunchRpc(transform.position + Vector3.up * 2.4f, transform.forward * 2f,
                                     transform.eulerAngles.y);
                    cradle.CarriedBy.Value = NoCarrier;
                }
            }
        }

        // ---- Replicated state apply ----
        void ApplyColor()
        {
            // Both skin and hat are recomputed from the packed look and the color index whenever
            // either changes or the holiday changes.
            var look = WorkerLook.Unpack(Look.Value);
            Color skin = look.SkinColor(ColorIndex.Value);
            Color hat = look.HatColor(ColorIndex.Value);
            if (ModelVariants == null || ModelVariants.Length == 0)
            {
                // No variant catalog: color the parts on the one root.
                if (ModelRoot) WorkerLook.Apply(ModelRoot.gameObject, skin, hat, look.Shaven);
                return;
            }
            Transform dressed = WorkerLook.Dress(ModelVariants, look, skin, hat);
            // A new variant has its own Animator, so the animation component is rebound to it.
            if (ModelRoot != dressed)
            {
                ModelRoot = dressed;
                if (TryGetComponent<PlayerAnimation>(out var anim))
                    anim.SetAnimator(ModelRoot.GetComponent<Animator>());
            }
        }

        [Rpc(SendTo.Server, InvokePermission = RpcInvokePermission.Owner)]
        void SetNameRpc(FixedString32Bytes name) => PlayerName.Value = name;

        /// <summary>The owner changing their look; the server normalizes it by unpacking and repacking.</summary>
        [Rpc(SendTo.Server, InvokePermission = RpcInvokePermission.Owner)]
        internal void SetLookRpc(int look) => Look.Value = WorkerLook.Unpack(look).Pack();

        /// <summary>Server: may we pick anything up? The server re-checks everything, since a
        /// client can lie about any of it.</summary>
        private bool ServerCanGrab()
        {
            // A hold naming an object that no longer exists would block every grab: clear it.
            if (HeldObjectId.Value != 0 && !Held) HeldObjectId.Value = 0;

            return !Driving.Value && !KnockedOut && HeldObjectId.Value == 0
                && !IsCarried && !Hoisting && !Tumbling.Value;
        }

        /// <summary>SERVER: let go of EVERYTHING — an object, a carried worker and a carried
        /// townsperson.</summary>
        public void ServerLetGoOfAll(Vector3 heldVelocity, Vector3 overheadVelocity)
        {
            var g = Held;
            if (g) g.ServerReleaseBy(this, heldVelocity, false);
            ServerReleaseCarried(overheadVelocity, false);
            ServerReleaseCiv(overheadVelocity, false);
        }

        // ---- Rpcs (owner → server) ----
        [Rpc(SendTo.Server, InvokePermission = RpcInvokePermission.Owner)]
        public void GrabRpc(NetworkObjectReference target)
        {
            if (!ServerCanGrab())
            {
                if (CS.HasArg("-cs-autotest"))
                    UnityEngine.Debug.Log($"[Grab] {name} rejected: driving={Driving.Value} holding={HeldObjectId.Value}");
                return;
            }
            if (!target.TryGet(out NetworkObject obj)) return;
            Grabbable g = obj.GetComponent<Grabbable>();
            bool dbg = CS.HasArg("-cs-autotest");
            if (!g || g.Locked.Value || g.Collected || (g.IsHeld && !g.CanHelp))
            { if (dbg && g) UnityEngine.Debug.Log($"[Grab] {name} -> {g.name} rejected: locked={g.Locked.Value} held={g.IsHeld} canHelp={g.CanHelp}"); return; }
            // Heavy things get a longer reach.
            float reach = g.Heavy ? g.HalfLength + 3.5f : 4.5f;
            if (Vector3.Distance(g.transform.position, transform.position) > reach)
            { if (dbg) UnityEngine.Debug.Log($"[Grab] {name} -> {g.name} rejected: dist {Vector3.Distance(g.transform.position, transform.position):0.0} > {reach:0.0}"); return; }
            g.ServerGrab(this);
        }

        [Rpc(SendTo.Server, InvokePermission = RpcInvokePermission.Owner)]
        public void DropRpc()
        {
            if (Carrying) { ServerReleaseCarried(transform.forward * 2.5f + Vector3.up * 2f, false); return; }
            if (CarryingCiv.Value >= 0) { ServerReleaseCiv(transform.forward * 2.5f + Vector3.up * 2f, false); return; }
            var g = Held;
            if (g) g.ServerReleaseBy(this, Motor ? Motor.NetVelocity * 0.5f : Vector3.zero, true);
        }

        [Rpc(SendTo.Server, InvokePermission = RpcInvokePermission.Owner)]
        public void ThrowRpc(Vector3 aimDir, float power = 1f)
        {
            if (!CS.Finite(aimDir) || !float.IsFinite(power)) return;
            if (Hoisting)
            {
                // Throw overhead: a lob along the flattened aim, higher when aiming up.
                Vector3 d = aimDir.normalized;
                // A straight up or down aim normalizes to zero, which triggers the forward
                // fallback below.
                Vector3 flat = new Vector3(d.x, 0f, d.z).normalized;
                if (flat.sqrMagnitude < 0.01f) flat = transform.forward;
                // For a flat aim the lob is 11 m/s forward and 7.5 m/s up. Aiming 45 degrees up
                // (d.y of about 0.71) adds about 4.2 m/s of lift. The thrower's run is added at
                // 0.6.
                Vector3 lob = flat * 11f + Vector3.up * (7.5f + Mathf.Max(0f, d.y) * 6f)
                              + (Motor ? Motor.NetVelocity * 0.6f : Vector3.zero);   // inherit the run
                if (Carrying) ServerReleaseCarried(lob, true);
                else ServerReleaseCiv(lob * 0.6f, true);   // a townsperson gets a gentler lob
                return;
            }
            var g = Held;
            if (!g) return;

            // Helping carry someone else's prop: a throw just lets go.
            if (g.HasHelper && g.HelperClientId.Value == OwnerClientId)
            { g.ServerReleaseBy(this, Vector3.zero, false); return; }

            // A Heavy prop carried with a helper is put down, not thrown.
            if (g.Heavy && g.HasHelper)
            { g.ServerReleaseBy(this, Vector3.zero, false); return; }

            g.ServerThrow(this, aimDir.normalized, power);
        }

        [Rpc(SendTo.Server, InvokePermission = RpcInvokePermission.Owner)]
        public void GrabPlayerRpc(NetworkObjectReference target)
        {
            if (!ServerCanGrab()) return;
            if (!target.TryGet(out NetworkObject obj) || !obj.TryGetComponent<NetworkPlayer>(out var t) || t == this) return;
            if (t.Driving.Value || t.IsCarried || t.Hoisting) return;
            if (Vector3.Distance(t.transform.position, transform.position) > 3.6f) return;
            // They let go of anything they were holding first.
            Grabbable theirHeld = t.Held;
            // The target's own hold is released first, so a carried worker never holds an object.
            if (theirHeld) theirHeld.ServerReleaseBy(t, Vector3.zero, false);
            t.CarriedBy.Value = OwnerClientId;
            CarryFxRpc(0, t.transform.position + Vector3.up * 1.2f);
            if (CS.HasArg("-cs-autotest")) UnityEngine.Debug.Log($"[Carry] {name} picked up {t.name}");
        }

        /// <summary>SERVER: lift a townsperson into your arms. The server writes CarryingCiv;
        /// every client's PickUp()/LetGo() follows the change.</summary>
        [Rpc(SendTo.Server, InvokePermission = RpcInvokePermission.Owner)]
        public void GrabCivRpc(int id)
        {
            if (!ServerCanGrab()) return;
            var c = Civ(id);
            if (!c || !c.CanCarry) return;
            // At most one player may carry any given townsperson.
            foreach (NetworkPlayer p in ByClient.Values)
                if (p && p.CarryingCiv.Value == id) return;   // someone's already got them
            if (Vector3.Distance(c.transform.position, transform.position) > 3.6f) return;
            CarryingCiv.Value = id;
            CarryFxRpc(0, c.transform.position + Vector3.up * 1.2f);
            if (CS.HasArg("-cs-autotest")) UnityEngine.Debug.Log($"[Carry] {name} picked up townsperson {id} {c.name}");
        }

        /// <summary>SERVER: put the carried townsperson down, or toss them.</summary>
        public void ServerReleaseCiv(Vector3 velocity, bool thrown)
        {
            int id = CarryingCiv.Value;
            if (id < 0) return;
            Vector3 at = transform.position + Vector3.up * 2.43f + transform.forward * 0.35f;
            // Clearing CarryingCiv makes every client call LetGo through OnValueChanged.
            // CivLaunchRpc then starts the toss from the hands, 2.43 m up and 0.35 m ahead.
            CarryingCiv.Value = -1;
            CivLaunchRpc(id, at, velocity);          // every client: start the toss there
            CarryFxRpc(thrown ? 2 : 1, at);
            if (thrown)
            {
                var shift = ShiftManager.Instance;
                if (shift)
                {
                    shift.AddStat(StatKind.ObjectsThrown, 1);
                    shift.AddPlayerStat(this, PStat.Thrown, 1f);
                }
            }
            if (CS.HasArg("-cs-autotest")) UnityEngine.Debug.Log($"[Carry] {name} {(thrown ? "threw" : "put down")} townsperson {id} v={velocity}");
        }

        [Rpc(SendTo.ClientsAndHost)]
        void CivLaunchRpc(int id, Vector3 from, Vector3 velocity)
        {
            var c = Civ(id);
            if (c) c.Launch(from, velocity);
        }

        /// <summary>SERVER: put the carried worker down — or toss them.</summary>
        public void ServerReleaseCarried(Vector3 velocity, bool thrown)
        {
            NetworkPlayer cradle = Carrying;
            if (!cradle) return;
            Vector3 at = transform.position + Vector3.up * 2.43f + transform.forward * 0.35f;
            // The launch goes to the carried player's owner, because their motor moves them. The
            // start point is the same hand point used for townsfolk.
            cradle.LaunchRpc(at, velocity, transform.eulerAngles.y);
            cradle.CarriedBy.Value = NoCarrier;
            CarryFxRpc(thrown ? 2 : 1, at);
            if (thrown)
            {
                var shift = ShiftManager.Instance;
                if (shift)
                {
                    shift.AddStat(StatKind.ObjectsThrown, 1);
                    shift.AddPlayerStat(this, PStat.Thrown, 1f);
                }
            }
            if (CS.HasArg("-cs-autotest")) Debug.Log($"[Carry] {name} {(thrown ? "threw" : "put down")} {cradle.name} v={velocity}");
        }

        /// <summary>SERVER: fling this player; whatever they held goes flying too.</summary>
        public void ServerFling(Vector3 velocity)
        {
            if (Driving.Value || IsCarried) return;
            // Held objects fly at 0.6 of the fling and a carried body at 0.8, each with extra
            // lift, so what you held doesn't land on top of you.
            ServerLetGoOfAll(velocity * 0.6f + Vector3.up * 2f, velocity * 0.8f + Vector3.up * 3f);
            // Only the owner runs the motor, so the fling is sent there.
            FlingRpc(velocity);
        }

        [Rpc(SendTo.Owner)]
        void FlingRpc(Vector3 velocity)
        {
            if (Motor) Motor.Fling(velocity);
        }

        [Rpc(SendTo.Owner)]
        void LaunchRpc(Vector3 from, Vector3 velocity, float yaw)
        {
            // Set before the motor launches, so Hoisted turns false on the owner at once, without
            // waiting for CarriedBy to replicate.
            launchedLocally = true;
            hoistYaw = yaw;
            if (Motor) Motor.Launch(from, velocity, yaw);
        }

        /// <summary>Pick-up / put-down / throw sounds, played where it happened.</summary>
        [Rpc(SendTo.ClientsAndHost)]
        void CarryFxRpc(int kind, Vector3 pos)
        {
            switch (kind)
            {
                case 0: Sfx.PlayAt(SfxId.Pickup, pos, 0.9f, 0.8f, 0f); break;
                case 1: Sfx.PlayAt(SfxId.Drop, pos, 0.8f, 0.85f, 0f); break;
                case 2: Sfx.PlayAt(SfxId.Whoosh, pos, 1f, 0.75f, 0f); break;
            }
        }

        // ---- Tools ----
        /// <summary>Use a tool (or an empty hand) on a target; the server checks range and
        /// what's in hand.</summary>
        [Rpc(SendTo.Server, InvokePermission = RpcInvokePermission.Owner)]
        public void UseToolRpc(NetworkObjectReference targetObj, int targetIndex, float dt)
        {
            if (KnockedOut) return;
            var g = Held;
            var held = g ? g.GetComponent<Tool>() : null;     // you may be holding nothing at all
            if (!targetObj.TryGet(out NetworkObject obj)) return;
            var targets = obj.GetComponentsInChildren<ToolTarget>(true);
            // targetIndex comes from the client. It indexes every ToolTarget under the object,
            // inactive ones included.
            if (targetIndex < 0 || targetIndex >= targets.Length) return;    // a bad index must not throw on the server
            var target = targets[targetIndex];
            // Holding something that isn't a tool: only WhileHolding targets, and not with a Heavy prop.
            if (g && !held)
            {
                if (!target.WhileHolding || g.Heavy) return;
            }
            if (Vector3.Distance(target.transform.position, transform.position) > target.UseRange + 1.5f)
            { if (CS.HasArg("-cs-autotest")) UnityEngine.Debug.Log($"[Use] {target.name} out of range {Vector3.Distance(target.transform.position, transform.position):0.0}"); return; }
            // Empty hands or a non-tool hold count as Hands. dt is clamped to at most 0.3 s per
            // call.
            target.ServerApplyUse(held ? held.Type : ToolType.Hands, held, this, UseDt(dt));
        }

        /// <summary>A non-finite dt counts as 0; otherwise clamped to 0..0.3.</summary>
        static float UseDt(float dt) => float.IsFinite(dt) ? Mathf.Clamp(dt, 0f, 0.3f) : 0f;

        /// <summary>The tool was used on nothing in particular.</summary>
        [Rpc(SendTo.Server, InvokePermission = RpcInvokePermission.Owner)]
        public void UseToolFreeRpc()
        {
            var g = Held;
            if (g && g.TryGetComponent<Tool>(out var t)) t.ServerMarkUsed();
        }

        /// <summary>Holding a Saw, aimed at a prop. The server re-checks range.</summary>
        [Rpc(SendTo.Server, InvokePermission = RpcInvokePermission.Owner)]
        public void SawPropRpc(NetworkObjectReference targetObj, float dt)
        {
            var g = Held;
            if (!g || !g.TryGetComponent<Tool>(out var held) || held.Type != ToolType.Chainsaw) return;
            if (!targetObj.TryGet(out NetworkObject obj)
                || !obj.TryGetComponent<Grabbable>(out var target) || target == g) return;
            if (Vector3.Distance(target.transform.position, transform.position) > 4.1f)
            { held.ServerMarkUsed(); return; }                 // out of reach: used, no cut
            held.ServerSawProp(target, this, UseDt(dt));
        }

        // ---- The truck ----
        /// <summary>Get in. The server checks the seat is free and you're close, then drops
        /// everything in your hands.</summary>
        [Rpc(SendTo.Server, InvokePermission = RpcInvokePermission.Owner)]
        public void EnterTruckRpc()
        {
            var truck = WorkTruck.Instance;
            if (!truck || truck.HasDriver || Driving.Value || IsCarried || KnockedOut) return;
            if (Vector3.Distance(truck.transform.position, transform.position) > 8f) return;
            ServerLetGoOfAll(Vector3.zero, -transform.forward * 2f + Vector3.up * 2f);
            truck.ServerSetDriver(this);
        }

        [Rpc(SendTo.Server, InvokePermission = RpcInvokePermission.Owner)]
        public void CallOffJobRpc()
        {
            if (ShiftManager.Instance) ShiftManager.Instance.ServerCallOff(this);
        }

        /// <summary>OWNER: leave the driver's seat. If this machine simulates the truck, hand
        /// the server its current pose and velocities so it can take over from there.</summary>
        public void ExitTruckRpc()
        {
            var truck = WorkTruck.Instance;
            if (truck && truck.IsOwner && !truck.Body.isKinematic)
            {
                ExitCabMovingRpc(truck.Body.position, truck.Body.rotation, truck.Body.linearVelocity, truck.Body.angularVelocity);
                return;
            }
            // A zero position means there is no pose to hand over, so the server won't take over.
            ExitCabMovingRpc(Vector3.zero, Quaternion.identity, Vector3.zero, Vector3.zero);
        }

        [Rpc(SendTo.Server, InvokePermission = RpcInvokePermission.Owner)]
        private void ExitCabMovingRpc(Vector3 pos, Quaternion rot, Vector3 vel, Vector3 spin)
        {
            var truck = WorkTruck.Instance;
            // Only the current driver can leave the seat.
            if (!truck || truck.DriverClientId.Value != OwnerClientId) return;
            truck.ServerSetDriver(null);
            // ServerTakeOver runs only when a pose was sent.
            if (pos != Vector3.zero) truck.ServerTakeOver(pos, rot, vel, spin);
        }

        [Rpc(SendTo.Server, InvokePermission = RpcInvokePermission.Owner)]
        public void ResetTruckRpc()
        {
            var truck = WorkTruck.Instance;
            if (!truck) return;
            // A driver can reset the truck from anywhere. Anyone else must be within 12 m.
            if (!Driving.Value && Vector3.Distance(truck.transform.position, transform.position) > 12f) return;
            truck.ServerReset();
        }

        [Rpc(SendTo.Server, InvokePermission = RpcInvokePermission.Owner)]
        public void HornRpc()
        {
            var truck = WorkTruck.Instance;
            if (!truck) return;
            truck.HornFxRpc();
            // Anyone near a truck can sound the horn. Only the driver triggers the horn call, but
            // every press is counted.
            if (Driving.Value) truck.ServerHornCall(this);
            var shift = ShiftManager.Instance;
            if (shift)
            {
                shift.AddStat(StatKind.HornHonks, 1);
                shift.AddPlayerStat(this, PStat.Honks, 1f);
            }
        }

        /// <summary>Remote copies don't collide with the truck's solid colliders.</summary>
        public void IgnoreTruck(WorkTruck truck)
        {
            // The owner keeps full collision with the truck. Only remote copies ignore it, and
            // trigger colliders are left alone.
            if (IsOwner || !truck || !IsSpawned) return;
            var body = GetComponent<CharacterController>();
            if (!body) return;
            foreach (Collider col in truck.GetComponentsInChildren<Collider>())
                if (!col.isTrigger) Physics.IgnoreCollision(col, body, true);
        }

        /// <summary>OWNER: a hard landing (or the like) knocks us out; the server runs the KO.</summary>
        [Rpc(SendTo.Server, InvokePermission = RpcInvokePermission.Owner)]
        public void KnockoutRpc(KoCause cause) => ServerKnockOut(cause);

        /// <summary>OWNER: mark a spot for the crew; everyone paints it in our colour.</summary>
        [Rpc(SendTo.ClientsAndHost)]
        public void PingRpc(Vector3 point, Vector3 normal, PingMarker.Mark mark, float size) =>
            PingMarker.Show(OwnerClientId, point, normal, mark, size, Color);

        /// <summary>In the truck: at the wheel, or riding in the bed.</summary>
        public bool InTruck => Driving.Value || (WorkTruck.Instance && WorkTruck.Instance.OverBed(transform.position));

        [Rpc(SendTo.Owner)]
        public void PushRpc(Vector3 impulse, bool knockdown)
        {
            if (Motor) Motor.AddImpulse(impulse, knockdown);
        }

        [Rpc(SendTo.Owner)]
        public void TeleportRpc(Vector3 pos, float yaw)
        {
            if (Motor) Motor.Teleport(pos, yaw);
        }

        /// <summary>Just stepped out of the cab (within 2 s) while still flagged as driving.</summary>
        public bool LeftCab => leftCabAt > 0f && Time.time - leftCabAt < 2f && Driving.Value;

        [Rpc(SendTo.Owner)]
        public void ExitCabRpc(Vector3 pos, float yaw)
        {
            leftCabAt = Time.time;
            if (Motor) Motor.Teleport(pos, yaw);
        }

        /// <summary>OWNER: play an emote. The upper bits count plays so repeats still replicate;
        /// the low 4 bits hold the emote id.</summary>
        public void TriggerEmote(int id)
        {
            if (IsOwner)
                EmoteCounter.Value = (((EmoteCounter.Value >> 4) + 1) << 4) | (Mathf.Clamp(id, 0, Emotes.Count - 1) & 15);
        }
    }
}
