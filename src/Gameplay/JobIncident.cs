using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Unity.Netcode;
using UnityEngine;

namespace PelmeTec
{
    /// A job run as a list of stages (JobStage), each with its own checklist tasks. A stage
    /// advances on its own once all of its tasks have held for its Settle time; Progress/Required
    /// on the base are "stages done / total".
    ///
    /// With `ParallelChecklist` the checklist rows are the first stage's tasks instead: every
    /// counter shows from the start and rows tick off independently.
    public class JobIncident : IncidentBase
    {
        public JobStage[] Stages;
        [Tooltip("Checklist rows are the first stage's tasks (parallel counters) instead of stages.")]
        public bool ParallelChecklist;

        /// Everything this incident put on the ground (Spawns + ServerSpawn calls), for
        /// subclasses that need to sweep them.
        public IReadOnlyList<Grabbable> Items => items;
        protected readonly List<Grabbable> items = new List<Grabbable>();
        /// Spawned pieces retired when the job ends.
        private readonly List<Grabbable> despawnOnEnd = new List<Grabbable>();
        /// Spawned pieces held locked until the given stage begins.
        private readonly Dictionary<Grabbable, int> lockedUntil = new Dictionary<Grabbable, int>();
        /// Targets that may be completed before their own stage, keyed to that stage.
        private readonly Dictionary<ToolTarget, int> liveEarly = new Dictionary<ToolTarget, int>();
        /// Scene grabbables found by tag (as opposed to spawned), pooled once at job start.
        /// Lets pre-placed pieces count, and skips per-Evaluate FindObjectsByType.
        private List<Grabbable> scenePool;
        public NetworkVariable<JobCounters> Counters = new NetworkVariable<JobCounters>();

        public SpawnSpec[] Spawns;
        public GameObject[] ShowAfter;   // shown from the moment the job completes
        public GameObject[] HideAfter;   // hidden from the moment the job completes
        bool everCompleted;              // sticky once the last stage is passed
        readonly HashSet<Grabbable> evalTaken = new HashSet<Grabbable>();
        int shownStage = -99;            // last stage ApplyVisuals acted on
        bool shownRunning;

        // ---------- visuals ----------

        public override void OnNetworkSpawn()
        {
            base.OnNetworkSpawn();
            Stage.OnValueChanged += (_, __) => ApplyVisuals();
            ApplyVisuals();

            // A client joining a running job asks for the print trail so far.
            if (!IsServer && Running.Value) PrintsPleaseRpc();
        }

        /// <summary>
        /// Dropping the remembered stage forces the next ApplyVisuals to act even if nothing
        /// changed.
        /// </summary>
        protected override void ReapplyVisuals() { shownStage = -99; base.ReapplyVisuals(); }

        protected override void OnRunningChanged(bool running) { base.OnRunningChanged(running); ApplyVisuals(); }

        void ApplyVisuals()
        {
            bool running = Running.Value;
            int s = Stage.Value;
            // The Length > 0 guard keeps an empty stage list from counting as completed while
            // idle, since stage 0 >= 0. Once set, it stays set for this object.
            if (s >= Stages.Length && (running || Stages.Length > 0)) everCompleted = true;
            // ApplyVisuals fires from several paths and can fire twice for one transition - act once.
            if (running == shownRunning && s == shownStage) return;
            shownRunning = running; shownStage = s;
            for (int k = 0; k < Stages.Length; k++)
            {
                Set(Stages[k].ShowDuring, running && s == k);
                Set(Stages[k].ShowFrom, running && s >= k);
            }
            // HideFrom objects go away once their stage is reached, and stay away after
            // completion when HideAfter lists them too.
            for (int k = 0; k < Stages.Length; k++)
                if (Stages[k].HideFrom != null)
                    foreach (var g in Stages[k].HideFrom)
                    {
                        if (!g) continue;
                        // A HideFrom object also listed in HideAfter stays hidden after
                        // completion. Otherwise it comes back when the job stops running.
                        bool tornDown = (running && s >= k) || (everCompleted && HideAfter != null && Array.IndexOf(HideAfter, g) >= 0);
                        if (g.activeSelf == tornDown) g.SetActive(!tornDown);
                    }
            Set(ShowAfter, everCompleted);
            if (everCompleted) Set(HideAfter, false);
            OnVisuals(running, s);
        }

        static void Set(GameObject[] list, bool on)
        {
            if (list == null) return;
            foreach (var g in list) if (g && g.activeSelf != on) g.SetActive(on);
        }
        protected virtual void OnVisuals(bool running, int stage) { }

        // ---------- server logic ----------

        protected override void OnServerBegin(int playerCount)
        {
            items.Clear(); despawnOnEnd.Clear(); lockedUntil.Clear();
            // Full reset of all per-task progress (also for re-runs).
            foreach (var st in Stages)
                foreach (var t in st.Tasks)
                {
                    t.Consumed = 0; t.Delivered?.Clear();
                    if (t.Targets != null) foreach (var tg in t.Targets) if (tg) tg.ServerReset();
                    if (t.Slots != null) foreach (var sl in t.Slots) { sl.Occupant = null; sl.CountedQuestionable = false; }
                }
            ClearLost(); lastPrint.Clear(); printLog.Clear(); lastSeen.Clear(); liveEarly.Clear();
            // Live-early targets: tasks completable before their owner stage, routed by the
            // task's own stage.
            for (int si = 0; si < Stages.Length; si++)
                foreach (var tk in Stages[si].Tasks)
                    if (tk.LiveEarly && tk.Targets != null)
                        foreach (var tg in tk.Targets)
                            if (tg) { liveEarly[tg] = si; tg.ServerUsed -= OnLiveEarlyUsed; tg.ServerUsed += OnLiveEarlyUsed; }   // -=+= guards against double-subscribe across re-runs
            SpawnAll(playerCount);
            // Pool tagged scene pieces for the per-Evaluate counts. Excludes spawned ones
            // (already in `items` - else double counted).
            var mine = new HashSet<Grabbable>(items);
            // The list is reused across runs.
            if (scenePool == null) scenePool = new List<Grabbable>(); scenePool.Clear();
            foreach (var g in UnityEngine.Object.FindObjectsByType<Grabbable>(FindObjectsSortMode.None))
                if (!string.IsNullOrEmpty(g.Tag) && !mine.Contains(g)) scenePool.Add(g);
            OnJobBegin(playerCount);
            EnterStage(0);
        }

        protected virtual void OnJobBegin(int playerCount) { }
        protected virtual void OnEarlyUse(ToolTarget t, NetworkPlayer p) { }   // live-early completion hook (server)
        void OnLiveEarlyUsed(ToolTarget t, NetworkPlayer p)
        {
            // Counts only for a finished target, while running, and while the job is still before
            // the target's own stage.
            if (!t.Done || !Running.Value || !liveEarly.TryGetValue(t, out int need) || Stage.Value >= need) return;
            if (CS.HasArg("-cs-autotest")) Debug.Log($"[Job] {name}: {t.name} finished early (stage {Stage.Value}, belongs to {need})");
            OnEarlyUse(t, p);
        }

        // ---------- staged progression ----------

        protected virtual void OnStageEnter(int stage) { }
        protected virtual void OnStageExit(int stage) { }
        protected virtual void ServerTick() { }

        void SpawnAll(int playerCount)
        {
            if (Spawns == null) return;
            WorkTruck truck = WorkTruck.Instance;
            // Seeded from this object's instance id, so re-runs of this incident scatter their
            // spawns the same way.
            System.Random rnd = new System.Random(GetInstanceID());
            int kneeling = 0;
            foreach (var spec in Spawns)
            {
                if (!spec.Prefab || playerCount < spec.MinCrew) continue;
                // A Count of zero or less still spawns one copy.
                for (int n = 0; n < Mathf.Max(1, spec.Count); n++)
                {
                    Vector3 pos; Quaternion rot;
                    if (spec.InTruckBed && truck)
                    {
                        // Each bed spawn sits 0.05 higher than the last, counted across all specs.
                        // For example, the third bed piece is raised by 0.4 + 0.1.
                        pos = truck.BedPoint(spec.Bed.x, spec.Bed.z, spec.Bed.y + 0.4f + kneeling * 0.05f);
                        rot = truck.transform.rotation;
                        kneeling++;
                    }
                    else
                    {
                        Transform origin = spec.At ? spec.At : transform;
                        // Uniform offset within a square of ±Scatter along the origin's right and
                        // forward axes.
                        Vector2 j = spec.Scatter > 0f ? new Vector2((float)rnd.NextDouble() * 2f - 1f, (float)rnd.NextDouble() * 2f - 1f) * spec.Scatter : Vector2.zero;
                        pos = origin.position + origin.right * j.x + origin.forward * j.y;
                        rot = spec.Scatter > 0f ? origin.rotation * Quaternion.Euler(0f, (float)rnd.NextDouble() * 360f, 0f) : origin.rotation;
                    }
                    rot *= Quaternion.Euler(spec.Euler);
                    if (spec.Tipped) rot *= Quaternion.Euler(0f, 0f, 90f);   // laid on its side
                    var g = ServerSpawnItem(spec.Prefab, pos, rot, spec.Objective, out var netObj);
                    if (g) { items.Add(g); if (spec.DespawnOnEnd) despawnOnEnd.Add(g); }
                    // Pinned at its spawn pose and locked. EnterStage unlocks it when that stage
                    // begins, so LockedUntilStage 0 unlocks at once.
                    if (g && spec.LockedUntilStage >= 0) { g.ServerPin(pos, rot); g.Locked.Value = true; lockedUntil[g] = spec.LockedUntilStage; }
                    if (g && spec.Haul && ShiftManager.Instance) ShiftManager.Instance.ServerAddHaul(g, this);
                    OnSpawned(spec, netObj);
                }
            }
        }

        protected virtual void OnSpawned(SpawnSpec spec, GameObject go) { }   // per-incident extras for the spawned copy

        /// Single-object spawn on the server.
        /// objective=false pieces aren't in the required set.
        protected Grabbable ServerSpawn(GameObject prefab, Vector3 pos, Quaternion rot, bool objective = true, bool haul = false)
        {
            var g = ServerSpawnItem(prefab, pos, rot, objective);
            if (g) items.Add(g);
            if (g && haul && ShiftManager.Instance) ShiftManager.Instance.ServerAddHaul(g, this);
            return g;
        }

        void EnterStage(int i)
        {
            if (i > 0) OnStageExit(i - 1);
            // The finished stage's targets go inactive.
            if (i > 0)
                foreach (var t in Stages[i - 1].Tasks)
                    if (t.Targets != null) foreach (var tg in t.Targets) if (tg) tg.Active.Value = false;
            Stage.Value = i;
            settleTimer = 0f;

            // Unlock anything parked until this stage.
            foreach (var kv in new List<KeyValuePair<Grabbable, int>>(lockedUntil))
                if (kv.Key && kv.Value <= i)
                {
                    kv.Key.Locked.Value = false; lockedUntil.Remove(kv.Key);
                    UnlockFxRpc(kv.Key.transform.position);
                }

            if (i >= Stages.Length)  // job complete: snapped occupants get pinned and locked in their slots
            {
                foreach (var st in Stages) foreach (var t in st.Tasks)
                    if (t.Slots != null) foreach (var sl in t.Slots)
                    {
                        var g = sl.Occupant;
                        if (!sl.SnapOnFill || !g || !g.IsSpawned) continue;
                        // Only re-pinned when held, unpinned or drifted away from the slot. Pieces
                        // already seated keep their pose and are just locked.
                        if (g.IsHeld || !g.Pinned || !Near(sl, g)) { if (g.IsHeld) g.ServerRelease(Vector3.zero); g.ServerPin(sl.transform.position, sl.transform.rotation); }
                        g.Locked.Value = true;
                    }
            }

            if (i < Stages.Length)
            {
                foreach (var t in Stages[i].Tasks)
                    if (t.Targets != null) foreach (var tg in t.Targets) if (tg && !tg.Done) tg.Active.Value = true;
                foreach (var kv in liveEarly)           // live-early targets show ahead of their own stage
                    if (kv.Key && kv.Value > i && !kv.Key.Done) kv.Key.Active.Value = true;
            }

            OnStageEnter(i);
            Progress.Value = i;
            Required.Value = Stages.Length;
            Evaluate();
        }

        protected override void OnServerEnd()
        {
            foreach (var st in Stages) foreach (var t in st.Tasks)
                if (t.Targets != null) foreach (var tg in t.Targets) if (tg) tg.Active.Value = false;
            foreach (var g in items) if (g) g.IsObjective = false;
            // Pieces still parked and locked leave the haul.
            foreach (var kv in lockedUntil) if (kv.Key && kv.Key.Locked.Value && ShiftManager.Instance) ShiftManager.Instance.ServerDropHaul(kv.Key);
            foreach (var g in despawnOnEnd) ServerRetire(g, 0f, true);
            despawnOnEnd.Clear();
        }

        [Rpc(SendTo.ClientsAndHost)] void UnlockFxRpc(Vector3 pos) { Sfx.PlayAt(SfxId.Wrench, pos, 0.8f); Fx.Dust(pos); }

        public override bool ServerIsComplete => Running.Value && Stage.Value >= Stages.Length;
        public override System.Nullable<PelmeTec.ToolType> NeededTool   // whichever hand tool any stage's targets want
        {
            get
            {
                foreach (var st in Stages) foreach (var t in st.Tasks)
                    if (t.Targets != null) foreach (var tg in t.Targets) if (tg && tg.RequiredTool != ToolType.Hands && tg.UseRange > 0f) return tg.RequiredTool;
                return null;
            }
        }

        // True once every stage is done (client view).
        public override bool IsCompleteClient => Stage.Value >= Stages.Length;

        /// All objects with `tag`, incident-spawned ones plus pooled scene ones.
        protected List<Grabbable> Pool(string tag, List<Grabbable> into)
        {
            foreach (var g in items) if (g && g.Tag == tag) into.Add(g);
            if (scenePool != null) foreach (var g in scenePool) if (g && g.Tag == tag) into.Add(g);
            return into;
        }

        protected bool InAnyZone(JobTask t, Vector3 p)
        {
            if (t.Zones != null) foreach (var z in t.Zones) if (Inside(z, p)) return true;
            if (t.TruckBed && WorkTruck.Instance && Inside(WorkTruck.Instance.BedZone, p, 0.15f)) return true;
            if (!string.IsNullOrEmpty(t.IntoTag))  // open containers that stand upright and aren't held
            {
                intoBuf.Clear();
                foreach (var b in Pool(t.IntoTag, intoBuf))
                    if (b && b.ContainerZone && !b.IsHeld && Vector3.Dot(b.transform.up, Vector3.up) > 0.8f && Inside(b.ContainerZone, p, 0.1f)) return true;
            }
            return false;
        }

        /// True when this object would matter to the current stage (pick-up hint).
        public bool WantsNow(Grabbable g)
        {
            int s = Stage.Value;
            if (!g || s < 0 || s >= Stages.Length || Chaos.IsTiny(g)) return false;
            var tool = g.GetComponent<Tool>();
            foreach (var t in Stages[s].Tasks)
            {
                if (!string.IsNullOrEmpty(t.Tag) && t.Tag == g.Tag) return true;
                if (t.Slots != null) foreach (var sl in t.Slots) if (sl && (sl.AcceptTag == g.Tag || (sl.AcceptTag == "cone" && g.Tag == "gary"))) return true;
                if (tool && t.Targets != null) foreach (var tg in t.Targets) if (tg && tg.RequiredTool == tool.Type) return true;
            }
            return false;
        }

        /// True when this object matters to the current stage OR a later one (drop hints).
        public bool WantsLater(Grabbable g)
        {
            int s = Stage.Value;
            if (!g || s < 0) return false;
            for (int k = s; k < Stages.Length; k++)
                foreach (var t in Stages[k].Tasks)
                {
                    if (!string.IsNullOrEmpty(t.Tag) && t.Tag == g.Tag) return true;
                    if (t.Slots != null) foreach (var sl in t.Slots) if (sl && sl.Accepts(g)) return true;
                }
            return false;
        }

        /// Where to drop the current stage's items (the deliver zones).
        public IEnumerable<Vector3> DropPoints(Grabbable g)
        {
            int s = Stage.Value;
            if (!Running.Value || s >= Stages.Length || !g) yield break;
            foreach (var t in Stages[s].Tasks)
                if (t.Kind == TaskKind.Deliver && t.Tag == g.Tag && t.Zones != null)
                    foreach (var z in t.Zones) if (z) yield return z.transform.TransformPoint(z.center + (t.Consume ? Vector3.zero : Vector3.down * (z.size.y * 0.5f - 0.4f)));
        }

        readonly Dictionary<Grabbable, Vector3> lastSeen = new Dictionary<Grabbable, Vector3>();

        /// Consume-tasks also count an item that moved *through* the zone between polls:
        /// true if its last->now segment crosses any of the task's zone boxes.
        bool CrossedZone(JobTask t, Grabbable g)
        {
            Vector3 now = g.transform.position;
            bool had = lastSeen.TryGetValue(g, out Vector3 prev);
            lastSeen[g] = now;
            // The first sighting only records a position. Moves under 0.2 units (0.04 squared) are
            // ignored as jitter rather than tested as a pass-through.
            if (!had || (now - prev).sqrMagnitude < 0.04f || t.Zones == null) return false;
            foreach (var z in t.Zones) if (z && SegmentHitsBox(z, prev, now)) return true;
            return false;
        }
        /// Slab test: does the world segment a->b pass through the box's (rotated/scaled) volume.
        static bool SegmentHitsBox(BoxCollider b, Vector3 a, Vector3 c)
        {
            Vector3 pa = b.transform.InverseTransformPoint(a) - b.center;
            Vector3 pb = b.transform.InverseTransformPoint(c) - b.center;
            Vector3 h = b.size * 0.5f, d = pb - pa;
            // The window starts as the whole segment, 0 to 1, so hits beyond either end don't
            // count.
            float t0 = 0f, t1 = 1f;
            for (int i = 0; i < 3; i++)
            {
                // Slab test in the box's local space. An axis the segment barely moves along can
                // only hit if its start already lies inside that slab. Otherwise the entry and
                // exit parameters along that axis shrink the [t0, t1] window. An empty window
                // means a miss.
                if (Mathf.Abs(d[i]) < 1e-6f) { if (Mathf.Abs(pa[i]) > h[i]) return false; }
                else
                {
                    float inv = 1f / d[i];
                    float n1 = (-h[i] - pa[i]) * inv, n2 = (h[i] - pa[i]) * inv;
                    // Order the pair so n1 is the entry and n2 the exit, whichever way the segment
                    // runs along this axis.
                    if (n1 > n2) (n1, n2) = (n2, n1);
                    if (n1 > t0) t0 = n1;
                    if (n2 < t1) t1 = n2;
                    if (t0 > t1) return false;
                }
            }
            return true;
        }

        /// WholeLength tasks: a heavy item only counts when BOTH ends are inside the zone.
        protected bool ItemInZone(JobTask t, Grabbable g)
        {
            if (!t.WholeLength || !g.Heavy) return InAnyZone(t, g.transform.position);
            // Samples at 85% of the half length, so both test points lie a little inside the
            // item's tips.
            Vector3 up = g.LongAxis.normalized * (g.HalfLength * 0.85f);
            return InAnyZone(t, g.transform.TransformPoint(up)) && InAnyZone(t, g.transform.TransformPoint(-up));
        }

        float nextEval;

        protected virtual void ClientUpdate() { }   // per-frame client hook
        void Update()
        {
            ClientUpdate();
            if (!IsServer || !Running.Value || Stage.Value >= Stages.Length) return;
            ServerTick();
            ServerRecoverLost(items, BelongsAt);
            if (Time.time < nextEval) return;
            // Evaluation runs every 0.2 s while ServerTick and item recovery run every frame.
            nextEval = Time.time + 0.2f;
            Evaluate();
        }

        /// Where a recovered item may be put back: by default inside any task zone.
        protected virtual bool BelongsAt(Vector3 p) => InAnyTaskZone(p);
        bool InAnyTaskZone(Vector3 p)
        {
            foreach (var st in Stages) foreach (var t in st.Tasks) if (InAnyZone(t, p)) return true;
            return false;
        }

        /// Keep-out: anywhere over a Clear zone.
        protected override bool KeepOut(Vector3 p)
        {
            foreach (var st in Stages) foreach (var t in st.Tasks)
                if (t.Kind == TaskKind.Clear && t.Zones != null)
                    foreach (var z in t.Zones) if (OverZone(z, p, 0.3f)) return true;
            return false;
        }

        /// XZ footprint of a zone, reaching high above it too.
        static bool OverZone(BoxCollider b, Vector3 world, float pad)
        {
            if (!b) return false;
            Vector3 local = b.transform.InverseTransformPoint(world) - b.center;
            Vector3 half = b.size * 0.5f + Vector3.one * pad;
            // The footprint is padded on every side and reaches 4 units above the box top, so
            // anything over the zone is kept out.
            return Mathf.Abs(local.x) < half.x && Mathf.Abs(local.z) < half.z && local.y > -half.y && local.y < half.y + 4f;
        }

        // ---------- prints ----------

        readonly Dictionary<ulong, Vector3> lastPrint = new Dictionary<ulong, Vector3>();
        readonly List<GameObject> prints = new List<GameObject>();
        readonly List<(Vector3 pos, float yaw, bool tire)> printLog = new List<(Vector3, float, bool)>();
        float nextTirePrint;

        void LogPrint(Vector3 pos, float yaw, bool tire)
        {
            // Prints past 60 still appear live, but a late joiner's replay stops at the first 60.
            if (printLog.Count < 60) printLog.Add((pos, yaw, tire));   // cap the replay log
            OnPrint(pos, yaw, tire);
        }

        /// Replays the whole print trail to a client that joined late.
        [Rpc(SendTo.Server)]
        void PrintsPleaseRpc(RpcParams rp = default)
        {
            foreach (var p in printLog) ReplayPrint(p.pos, p.yaw, p.tire, rp.Receive.SenderClientId);
        }
        protected virtual void ReplayPrint(Vector3 pos, float yaw, bool tire, ulong to) { }   // incident adds its RPCs

        /// Footprints of players standing in the box, one per `step` moved; each adds to `stat`
        /// and to the lost items, up to `cap`.
        protected void ServerBootPrints(BoxCollider box, float feetUp, float pad, float step, StatKind stat, int cap)
        {
            foreach (var p in NetworkPlayer.ByClient.Values)
            {
                if (!p || p.Driving.Value) continue;   // drivers leave no prints
                if (!Inside(box, p.transform.position + Vector3.up * feetUp, pad)) continue;
                // Per player: a new print only after moving `step` away from that player's last
                // print.
                if (lastPrint.TryGetValue(p.OwnerClientId, out var prev) && Vector3.Distance(prev, p.transform.position) < step) continue;
                lastPrint[p.OwnerClientId] = p.transform.position;
                LogPrint(p.transform.position, p.transform.eulerAngles.y, false);
                if (ShiftManager.Instance) ShiftManager.Instance.AddStat(stat, 1);
                if (LostItems < cap) LostItems++;
            }
        }

        /// A tire print where a wheel of the truck is over the box, at most once per `every` seconds.
        protected bool ServerTirePrint(BoxCollider box, float surfaceY, float probeUp, float pad, float every, StatKind stat)
        {
            var truck = WorkTruck.Instance;
            // At most one tire print per `every` seconds, and only for the first wheel found over
            // the box.
            if (!truck || Time.time <= nextTirePrint) return false;
            foreach (var wp in truck.WheelProbes)
            {
                if (!wp || !Inside(box, new Vector3(wp.position.x, surfaceY + probeUp, wp.position.z), pad)) continue;
                nextTirePrint = Time.time + every;
                LogPrint(new Vector3(wp.position.x, surfaceY, wp.position.z), truck.transform.eulerAngles.y, true);
                if (ShiftManager.Instance) ShiftManager.Instance.AddStat(stat, 1);
                // Adds up to 2, with the total capped at 4, but never lowers a count already above
                // 4. For example, 1 gives 3, 3 gives 4, and 5 stays 5.
                LostItems = Mathf.Max(LostItems, Mathf.Min(LostItems + 2, 4));
                return true;
            }
            return false;
        }

        protected virtual void OnPrint(Vector3 pos, float yaw, bool tire) { }
        protected void AddPrint(GameObject proto, Vector3 at, float yaw, bool tire, Vector3 tireScale)
        {
            var g = Instantiate(proto, at, Quaternion.Euler(0f, yaw, 0f));
            g.SetActive(true);
            if (tire) g.transform.localScale = tireScale;
            prints.Add(g);
        }
        protected void ClearPrints(float after)
        {
            foreach (var g in prints) if (g) Destroy(g, after);
            prints.Clear();
        }

        // ---------- stages & tasks ----------

        readonly List<Grabbable> poolBuf = new List<Grabbable>();
        readonly List<Grabbable> intoBuf = new List<Grabbable>();
        float settleTimer;

        void Evaluate()
        {
            int s = Stage.Value;
            if (s >= Stages.Length) return;
            JobStage stage = Stages[s];
            var c = new JobCounters();
            bool stageOk = true;
            // Shared across all tasks of the stage, so a piece counted by one Place task cannot
            // fill a slot in another.
            var taken = evalTaken; taken.Clear();   // no object counts for two slots

            // Only the first four tasks are evaluated and can hold the stage back. The counters
            // carry four rows.
            for (int i = 0; i < stage.Tasks.Length && i < 4; i++)
            {
                var t = stage.Tasks[i];
                int progress = 0;
                int required = t.Required;
                switch (t.Kind)
                {
                    case TaskKind.Targets:
                        required = t.Targets.Length;
                        foreach (var tg in t.Targets) if (tg && tg.Done) progress++;
                        break;
                    case TaskKind.Deliver:
                    {
                        int resting = 0, uncollected = 0;
                        poolBuf.Clear();
                        foreach (var g in Pool(t.Tag, poolBuf))
                        {
                            if (g.Collected) continue;
                            uncollected++;
                            // Forgetting the last position while held means the carry path is
                            // never tested as a crossing. After release, the first poll only
                            // records where the item is.
                            if (g.IsHeld) { lastSeen.Remove(g); continue; }   // held: does not count
                            if (ItemInZone(t, g) || (t.Consume && CrossedZone(t, g)))   // set down, thrown in, or passed through the zone
                            {
                                if (t.Consume)
                                {
                                    // Set before retiring so the next poll skips it and it is
                                    // never consumed twice.
                                    g.Collected = true;
                                    t.Consumed++; OnDelivered(t, g); ServerRetire(g, 1f, false, items);
                                }
                                else
                                {
                                    resting++;
                                    if (t.Sticky) (t.Delivered ??= new HashSet<Grabbable>()).Add(g);
                                }
                            }
                        }
                        // With no fixed count, the target is everything still out plus what was
                        // already consumed. For example, 3 pieces lying about and 2 consumed give
                        // 5.
                        if (required <= 0) required = uncollected + t.Consumed;
                        progress = resting + t.Consumed;
                        // Sticky: once delivered it keeps counting even after it leaves the zone.
                        if (t.Sticky && t.Delivered != null)
                        {
                            int kept = 0;
                            foreach (var g in t.Delivered) if (g && g.IsSpawned && !g.Collected) kept++;
                            // Sticky rows never drop below what was once delivered and still
                            // exists uncollected.
                            progress = Mathf.Max(progress, kept + t.Consumed);
                        }
                        break;
                    }
                    case TaskKind.Clear:
                    {
                        int n = 0;
                        var bed = WorkTruck.Instance ? WorkTruck.Instance.BedZone : null;
                        poolBuf.Clear();
                        foreach (var g in Pool(t.Tag, poolBuf))
                        {
                            n++;
                            if (g.IsHeld) continue;
                            // Loaded straight into the truck bed also clears.
                            if (!InAnyZone(t, g.transform.position) || (bed && Inside(bed, g.transform.position, 0.2f))) progress++;
                        }
                        // With no fixed count and nothing tagged, the requirement is 0 and the row
                        // is done.
                        if (required <= 0) required = n;   // nothing to clear = done
                        break;
                    }
                    case TaskKind.Upright:
                    {
                        int n = 0;
                        poolBuf.Clear();
                        foreach (var g in Pool(t.Tag, poolBuf))
                        {
                            n++;
                            // A task without zones counts an upright piece anywhere.
                            bool placed = t.Zones == null || t.Zones.Length == 0 || InAnyZone(t, g.transform.position);
                            // Upright means tilted less than about 32 degrees (dot above 0.85),
                            // not held, and nearly at rest.
                            if (!g.IsHeld && placed && Vector3.Dot(g.transform.up, Vector3.up) > 0.85f && g.Body.linearVelocity.sqrMagnitude < 0.5f) progress++;
                        }
                        if (required <= 0) required = n;  // nothing there = done
                        break;
                    }
                    case TaskKind.Place:
                        required = t.Slots.Length;
                        foreach (var sl in t.Slots)
                        {
                            var g = sl.Occupant;
                            // The occupant keeps its slot while it still sits there (upright where required);
                            // otherwise the slot is freed and looked up again below.
                            if (g && g.IsSpawned && !g.IsHeld && !g.Collected && Near(sl, g) && (!sl.RequireUpright || sl.SnapOnFill || Vector3.Dot(g.transform.up, Vector3.up) > 0.75f) && taken.Add(g))
                            {
                                progress++;
                            }
                            else
                            {
                                sl.Occupant = null;
                            }
                        }
                        // Hand-offs: matching pieces lying around get adopted into free slots.
                        // Cone slots take garys as well.
                        foreach (var sl in t.Slots)
                        {
                            if (sl.Occupant) continue;
                            poolBuf.Clear();
                            // The inner call appends the cones, then the outer call appends the
                            // garys to the same buffer.
                            if (sl.AcceptTag == "cone") Pool("gary", Pool("cone", poolBuf));
                            else Pool(sl.AcceptTag, poolBuf);
                            var g = sl.FindCandidate(poolBuf, taken);
                            if (g)
                            {
                                sl.Occupant = g;
                                OnSlotFilled(sl, g); taken.Add(g);
                                progress++;
                            }
                        }
                        break;
                }
                // Clamp to 0..required, so over-delivery never shows as more than the target, and
                // a negative requirement counts as 0.
                progress = Mathf.Min(progress, Mathf.Max(required, 0));
                c.Set(i, progress, required);
                if (progress < required) stageOk = false;
            }

            c.Count = Mathf.Min(stage.Tasks.Length, 4);
            // Only write on change, so an unchanged evaluation sends nothing to clients.
            if (!c.Equals(Counters.Value)) Counters.Value = c;

            // Any failing evaluation restarts the settle wait. The stage must hold continuously.
            if (!stageOk || !ExtraStageGate(s)) { settleTimer = 0f; return; }
            // Matches the 0.2 s evaluation throttle in Update. For example, Settle 1.0 needs five
            // passing evaluations in a row. EnterStage's own Evaluate adds the first step at once.
            settleTimer += 0.2f;
            // Recurses through EnterStage into Evaluate. With Settle at or below 0.2, a stage
            // already satisfied on entry passes in the same call.
            if (settleTimer >= stage.Settle) EnterStage(s + 1);
        }

        static readonly Collider[] slotHits = new Collider[16];
        static bool Near(PlacementSlot sl, Grabbable g)
        {
            Vector3 d = g.transform.position - sl.transform.position;
            // Within the slot radius plus 0.4 horizontally, and less than 2.4 above or below.
            return new Vector2(d.x, d.z).magnitude <= sl.Radius + 0.4f && Mathf.Abs(d.y) < 2.4f;
        }

        /// Extra server-side condition a subclass can put on finishing a stage.
        protected virtual bool ExtraStageGate(int stage) => true;
        protected virtual void OnSlotFilled(PlacementSlot slot, Grabbable g)
        {
            if (!slot.SnapOnFill) return;   // not a snapping slot: nothing to do
            if (slot.ExactRotation)
            {
                g.ServerPin(slot.transform.position, slot.transform.rotation);
                SlotFxRpc(slot.transform.position);
                return;
            }
            float y = g.transform.eulerAngles.y;
            float dAng = slot.YawError(g.transform);
            // Heavy pieces standing on end have no readable yaw: a random lean around the slot's heading.
            if (g.Heavy && Mathf.Abs(g.LongAxis.normalized.y) > 0.9f)
            {
                // Pieces with a helper land closer to the slot heading: ±8 degrees instead of ±34.
                float span = g.HasHelper ? 8f : 34f;
                y = slot.transform.eulerAngles.y + UnityEngine.Random.Range(-span, span);
                dAng = Mathf.Abs(Mathf.DeltaAngle(y, slot.transform.eulerAngles.y));
            }
            float sy = slot.transform.eulerAngles.y;
            float lean = Mathf.Clamp(Mathf.DeltaAngle(sy, y), -35f, 35f);
            // A symmetric slot facing backwards leans around the reversed heading. For example,
            // heading 0 and yaw 170 give lean 170, which is -10 off 180.
            if (slot.Symmetric && Mathf.Abs(Mathf.DeltaAngle(sy, y)) > 90f)
                lean = Mathf.Clamp(Mathf.DeltaAngle(sy + 180f, y), -35f, 35f) + 180f;
            else if (!slot.Symmetric && Mathf.Abs(Mathf.DeltaAngle(sy, y)) > 90f) { lean = 0f; dAng = 0f; }   // one-sided slot turned more than 90 degrees: mounted straight
            g.ServerPin(slot.transform.position, Quaternion.Euler(0f, sy + lean, 0f));

            // Far off the slot's yaw: still counts, but is counted once as questionable.
            if (dAng > slot.QuestionableAngle && !slot.CountedQuestionable)
            {
                slot.CountedQuestionable = true;
                if (ShiftManager.Instance) ShiftManager.Instance.AddStat(StatKind.SignsQuestionable, 1);
            }
            SlotFxRpc(slot.transform.position);
        }

        [Rpc(SendTo.ClientsAndHost)] void SlotFxRpc(Vector3 pos) { Sfx.PlayAt(SfxId.Thunk, pos, 0.8f, 0.9f); Fx.Dust(pos); }
        protected virtual void OnDelivered(JobTask t, Grabbable g) { DeliverFxRpc(g.transform.position); }
        [Rpc(SendTo.ClientsAndHost)] protected void DeliverFxRpc(Vector3 pos) { Sfx.PlayAt(SfxId.Pop, pos, 1f, UnityEngine.Random.Range(0.95f, 1.15f)); Fx.Poof(pos + Vector3.up * 0.5f, CS.Go); }

        // ---------- client view ----------

        /// The current stage, for Huds to show its banner.
        protected JobStage Current => Stage.Value >= 0 && Stage.Value < Stages.Length ? Stages[Stage.Value] : null;

        int ghostStage = -99;   // last stage whose ghosts were decided
        bool ghostRunning;
        float nextFillCheck;
        float nextClearCheck;
        readonly Dictionary<PlacementSlot, bool> clientFilled = new Dictionary<PlacementSlot, bool>();
        readonly Dictionary<PlacementSlot, bool> spotBusy = new Dictionary<PlacementSlot, bool>();
        void LateUpdate()
        {
            // Every client builds the current stage's ghosts (visual only - the server checks for itself).
            int s = Stage.Value;
            bool run = Running.Value;
            // On any stage or run change, every Place ghost is hidden first. Only the current
            // stage's ghosts are shown again below.
            if (s != ghostStage || run != ghostRunning)
            {
                ghostStage = s; ghostRunning = run; nextFillCheck = 0f;
                // Stage or run state changed: hide every ghost, the live ones are shown again below.
                foreach (var stg in Stages) foreach (var t in stg.Tasks)
                    if (t.Kind == TaskKind.Place && t.Slots != null) foreach (var sl in t.Slots) if (sl) sl.ShowGhost(false, false);
            }
            var st = run ? Current : null;
            if (st == null) return;
            // Clients check fittings on a slow throttle.
            bool slow = !IsServer && Time.time >= nextFillCheck;
            if (slow) nextFillCheck = Time.time + 0.2f;
            foreach (var t in st.Tasks)
                if (t.Kind == TaskKind.Place && t.Slots != null)
                    foreach (var sl in t.Slots) if (sl)
                    {
                        // The server reads the authoritative flag. Clients recompute at most every
                        // 0.2 s, or on first sight of a slot, and otherwise reuse the cached
                        // result.
                        bool filled = IsServer ? sl.Filled : (slow || !clientFilled.TryGetValue(sl, out filled)) ? (clientFilled[sl] = SlotFilledClient(sl)) : filled;
                        sl.ShowGhost(true, filled);
                    }
            // Next stage's early-preview ghosts too, lit while something unheld sits on the spot.
            var nx = Stage.Value + 1 < Stages.Length ? Stages[Stage.Value + 1] : null;
            if (nx == null) return;
            bool busy = Time.time >= nextClearCheck;
            if (busy) nextClearCheck = Time.time + 0.2f;   // throttled
            foreach (var t in nx.Tasks)
                if (t.Kind == TaskKind.Place && t.Slots != null)
                    foreach (var sl in t.Slots) if (sl && sl.PreviewEarly)
                    {
                        // The ternary binds last: recompute on the throttle tick or when uncached,
                        // else reuse the cached value.
                        bool green = busy || !spotBusy.TryGetValue(sl, out green) ? (spotBusy[sl] = SpotBusy(sl)) : green;
                        sl.ShowGhost(true, green);
                    }
        }

        static bool SpotBusy(PlacementSlot sl)
        {
            // The shared buffer holds 16, so only the first 16 colliders found are considered.
            int n = Physics.OverlapSphereNonAlloc(sl.transform.position, sl.Radius, slotHits, 1 << CS.LayerInteractable, QueryTriggerInteraction.Ignore);   // GC-free
            for (int k = 0; k < n; k++)
            {
                var c = slotHits[k];
                if (c.attachedRigidbody && c.attachedRigidbody.TryGetComponent<Grabbable>(out var g) && !g.IsHeld) return true;
            }
            return false;
        }

        internal static bool SlotFilledClient(PlacementSlot sl)
        {
            int n = Physics.OverlapSphereNonAlloc(sl.transform.position, sl.Radius, slotHits, 1 << CS.LayerInteractable, QueryTriggerInteraction.Ignore);
            for (int k = 0; k < n; k++)
            {
                var c = slotHits[k];
                if (c.attachedRigidbody && c.attachedRigidbody.TryGetComponent<Grabbable>(out var g) && sl.Accepts(g) && !g.IsHeld)
                    if (!sl.RequireUpright || sl.SnapOnFill || Vector3.Dot(g.transform.up, Vector3.up) >= 0.75f) return true;
            }
            return false;
        }

        /// Checklist row state: 0 pending, 1 active, 2 done. Parallel rows follow their own counters.
        public override int ChecklistState(int row)
        {
            if (ParallelChecklist && !IsCompleteClient && Stage.Value == 0)
            {
                var c = Counters.Value;
                // Until the job finishes in stage 0, each row follows its own counter. Rows past
                // the counter count stay active.
                return row >= c.Count || c.P(row) < c.R(row) ? 1 : 2;
            }
            int s = Stage.Value;
            // Staged rows map one to one to stages: earlier rows done, the current row active,
            // later rows pending.
            if (IsCompleteClient || row < s) return 2;
            if (row == s) return 1;
            return 0;
        }

        int progStage = -99, progPct = -2; JobCounters progCounters; string progText;
        readonly StringBuilder progSb = new StringBuilder();
        public override string ProgressText
        {
            get
            {
                var stage = Current;
                if (stage == null) return "ALL DONE";
                var ctr = Counters.Value;
                var t0 = stage.Tasks.Length > 0 ? stage.Tasks[0] : null;
                // Target/% label: only when a single counter is showing it.
                int pct = ctr.Count <= 1 && t0 != null && t0.Kind == TaskKind.Targets && t0.Targets is { Length: 1 } && t0.Targets[0]
                    ? Mathf.RoundToInt(t0.Targets[0].Progress.Value * 100f) : -1;
                // Rebuilt only when the stage, percentage or counters change, so the getter
                // allocates nothing per frame otherwise.
                if (progText != null && progStage == Stage.Value && progPct == pct && ctr.Equals(progCounters)) return progText;   // only rebuild on change
                progStage = Stage.Value; progPct = pct; progCounters = ctr;
                string next;
                if (ctr.Count <= 1)
                {
                    next = pct >= 0 ? $"{t0.Label}: {pct}%" : $"{(t0 != null ? t0.Label : "PROGRESS")}: {ctr.P(0)}/{ctr.R(0)}";
                }
                else
                {
                    var sb = progSb.Clear();
                    for (int i = 0; i < ctr.Count && i < stage.Tasks.Length; i++)
                    {
                        if (i > 0) sb.Append("   ");
                        bool rowDone = ctr.P(i) >= ctr.R(i);
                        sb.Append(rowDone ? "<color=#8fe39a>" : "").Append(stage.Tasks[i].Label).Append(' ').Append(ctr.P(i)).Append('/').Append(ctr.R(i)).Append(rowDone ? "</color>" : "");
                    }
                    next = sb.ToString();
                }
                return progText = next;
            }
        }

        public override float ProgressFraction
        {
            get
            {
                var stage = Current;
                if (stage == null) return 1f;
                var ctr = Counters.Value;
                if (ctr.Count <= 1 && stage.Tasks.Length > 0 && stage.Tasks[0].Kind == TaskKind.Targets && stage.Tasks[0].Targets.Length == 1 && stage.Tasks[0].Targets[0])
                    return stage.Tasks[0].Targets[0].Progress.Value;
                int have = 0, total = 0;
                for (int i = 0; i < ctr.Count; i++) { have += ctr.P(i); total += ctr.R(i); }
                // No requirements at all show as 0 rather than dividing by zero.
                return total > 0 ? (float)have / total : 0f;
            }
        }

        public override string CurrentObjective => Current != null ? Current.Objective : "Technically finished.";
    }
}
