using System;
using System.Collections;
using System.Collections.Generic;
using Unity.Netcode;
using UnityEngine;

namespace PelmeTec
{
    /// <summary>
    /// A call the crew can be sent to. The server begins and ends it; a subclass runs the work
    /// and says when it is complete. Running/Stage/Progress/Required are what every client's
    /// card shows. The base also looks after the items a call puts out: spawned, retired when
    /// used up, and put back at the site when they go missing.
    /// </summary>
    public abstract class IncidentBase : NetworkBehaviour
    {
        public IncidentDefinition Def;
        [Tooltip("Where the current job's tools are dropped off (may be empty).")]
        public Transform ToolDrop;
        [Tooltip("Where the waypoint points; the incident itself when empty.")]
        public Transform WaypointAnchor;
        [Tooltip("Local direction to look at the site from; zero for any.")]
        public Vector3 ViewFrom;
        [Tooltip("The job's dressing: shown only while it runs.")]
        public GameObject[] ShowWhileRunning;

        public NetworkVariable<bool> Running = new NetworkVariable<bool>();
        public NetworkVariable<int> Stage = new NetworkVariable<int>(-1);
        public NetworkVariable<int> Progress = new NetworkVariable<int>();
        public NetworkVariable<int> Required = new NetworkVariable<int>();

        /// Server: items of property that went missing this run; each costs care pay.
        public int LostItems { get; set; }
        /// Server: points a subclass pays on top of the definition's rewards.
        public int BonusPoints { get; protected set; }

        public Vector3 WaypointPosition => WaypointAnchor ? WaypointAnchor.position : transform.position;

        // ---------- begin / end ----------

        /// Server, at dispatch.
        public void ServerBegin(int playerCount)
        {
            if (!IsServer) return;
            LostItems = 0;
            BonusPoints = 0;
            Running.Value = true;
            OnServerBegin(playerCount);
        }

        /// Server: the call is over (done, called off, or the crew written up).
        public void ServerEnd()
        {
            if (!IsServer || !Running.Value) return;
            OnServerEnd();
            Running.Value = false;
        }

        protected virtual void OnServerBegin(int playerCount) { }
        protected virtual void OnServerEnd() { }

        /// Done: every required step counted (Progress/Required).
        public virtual bool IsCompleteClient => Required.Value > 0 && Progress.Value >= Required.Value;
        public virtual bool ServerIsComplete => Running.Value && IsCompleteClient;
        /// The hand tool the work wants, if any.
        public virtual ToolType? NeededTool => null;

        // ---------- the card ----------

        /// Checklist row state: 0 pending, 1 active, 2 done. Rows follow the stages.
        public virtual int ChecklistState(int row)
        {
            if (IsCompleteClient || row < Stage.Value) return 2;
            return row == Stage.Value ? 1 : 0;
        }

        public virtual string ProgressText => IsCompleteClient ? "ALL DONE" : $"PROGRESS: {Progress.Value}/{Required.Value}";
        public virtual float ProgressFraction => Required.Value > 0 ? Mathf.Clamp01((float)Progress.Value / Required.Value) : 0f;
        public virtual string CurrentObjective => "";

        // ---------- visuals ----------

        public override void OnNetworkSpawn()
        {
            Running.OnValueChanged += OnRunningValue;
            ReapplyVisuals();
        }

        public override void OnNetworkDespawn() => Running.OnValueChanged -= OnRunningValue;

        void OnRunningValue(bool was, bool now) => OnRunningChanged(now);

        protected virtual void ReapplyVisuals() => OnRunningChanged(Running.Value);

        /// An idle site shows none of its job's dressing.
        protected virtual void OnRunningChanged(bool running)
        {
            if (ShowWhileRunning == null) return;
            foreach (var g in ShowWhileRunning) if (g && g.activeSelf != running) g.SetActive(running);
        }

        /// Point in the box (as oriented and scaled in the world), grown by pad metres.
        public static bool Inside(BoxCollider box, Vector3 p, float pad = 0f)
        {
            if (!box) return false;
            var t = box.transform;
            Vector3 d = p - t.TransformPoint(box.center);
            Vector3 half = Vector3.Scale(box.size * 0.5f, t.lossyScale);
            return Mathf.Abs(Vector3.Dot(d, t.right)) <= Mathf.Abs(half.x) + pad
                && Mathf.Abs(Vector3.Dot(d, t.up)) <= Mathf.Abs(half.y) + pad
                && Mathf.Abs(Vector3.Dot(d, t.forward)) <= Mathf.Abs(half.z) + pad;
        }

        // ---------- items ----------

        /// Server: spawns one piece of the job. Objective pieces are the ones the work counts.
        protected Grabbable ServerSpawnItem(GameObject prefab, Vector3 pos, Quaternion rot, bool objective, out GameObject spawned)
        {
            spawned = Instantiate(prefab, pos, rot);
            spawned.GetComponent<NetworkObject>().Spawn(true);
            var g = spawned.GetComponent<Grabbable>();
            if (g) g.IsObjective = objective;
            return g;
        }

        protected Grabbable ServerSpawnItem(GameObject prefab, Vector3 pos, Quaternion rot, bool objective)
            => ServerSpawnItem(prefab, pos, rot, objective, out _);

        /// Server: takes a piece out of the world after `delay`, with a poof when `poof`.
        protected void ServerRetire(Grabbable g, float delay, bool poof, List<Grabbable> removeFrom = null)
        {
            if (!g) return;
            removeFrom?.Remove(g);
            lostSince.Remove(g);
            if (delay <= 0f) Retire(g, poof);
            else StartCoroutine(RetireLater(g, delay, poof));
        }

        IEnumerator RetireLater(Grabbable g, float delay, bool poof)
        {
            yield return new WaitForSeconds(delay);
            Retire(g, poof);
        }

        void Retire(Grabbable g, bool poof)
        {
            if (!g || !g.IsSpawned) return;
            if (g.IsHeld) g.ServerRelease(Vector3.zero);
            if (poof) PoofRpc(g.transform.position);
            g.NetworkObject.Despawn(true);
        }

        [Rpc(SendTo.ClientsAndHost)] void PoofRpc(Vector3 pos) => Fx.Poof(pos + Vector3.up * 0.3f, CS.Go);

        // ---------- lost items ----------

        // A piece counts as lost this far (flat) from the site, or this high above it and still.
        const float LostRange = 30f, LedgeHeight = 2.5f;
        // Seconds it has to stay lost before the site gets it back.
        const float LostDelay = 20f;
        readonly Dictionary<Grabbable, float> lostSince = new Dictionary<Grabbable, float>();

        protected void ClearLost() => lostSince.Clear();

        /// Keep-out for put-back spots (nothing by default).
        protected virtual bool KeepOut(Vector3 p) => false;

        /// Server, every frame: a piece that stays lost for a while (far from the site, or up
        /// on a ledge) is put back near the site, and counts against the care bonus. Pieces
        /// where `belongsAt` says they belong, held, in the truck bed or in the yard are not lost.
        protected void ServerRecoverLost(List<Grabbable> items, Func<Vector3, bool> belongsAt)
        {
            Vector3 site = WaypointPosition;
            var truck = WorkTruck.Instance;
            foreach (var g in items)
            {
                if (!g || !g.IsSpawned) continue;
                Vector3 p = g.transform.position;
                Vector3 flat = p - site; flat.y = 0f;
                bool lost = !g.IsHeld && !g.Collected && !g.Pinned && !g.Locked.Value
                    && !(truck && Inside(truck.BedZone, p, 0.4f)) && !ShiftManager.InYard(p)
                    && !(belongsAt != null && belongsAt(p))
                    && (flat.magnitude > LostRange || (p.y > site.y + LedgeHeight && g.Body.linearVelocity.sqrMagnitude < 0.05f));
                if (!lost) { lostSince.Remove(g); continue; }
                if (!lostSince.TryGetValue(g, out float since)) { lostSince[g] = Time.time; continue; }
                if (Time.time - since < LostDelay) continue;
                lostSince.Remove(g);
                g.ServerRespawn(PutBackSpot(site, g.GetInstanceID()), Quaternion.Euler(0f, g.transform.eulerAngles.y, 0f), true);
                if (g.IsObjective) LostItems++;
                if (CS.HasArg("-cs-autotest")) Debug.Log($"[Job] {name}: {g.name} was lost, put back at the site");
            }
        }

        /// Ground a few metres from the site, out of any keep-out.
        Vector3 PutBackSpot(Vector3 site, int seed)
        {
            for (int i = 0; i < 12; i++)
            {
                float a = (seed + i * 30) % 360;
                Vector3 at = site + Quaternion.Euler(0f, a, 0f) * Vector3.forward * (5f + i);
                if (KeepOut(at)) continue;
                if (Physics.Raycast(at + Vector3.up * 20f, Vector3.down, out RaycastHit hit, 40f, CS.WorldMask, QueryTriggerInteraction.Ignore)
                    && Mathf.Abs(hit.point.y - site.y) < 1.5f)
                    return hit.point + Vector3.up * 0.5f;
            }
            return site + Vector3.up * 1.5f;
        }
    }
}
