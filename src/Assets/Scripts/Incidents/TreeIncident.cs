/*
 * Runs the fallen-tree call on the server in three stages on top of IncidentBase. OnServerBegin
 * resets and activates every cut point. Update, on the server only, waits for every cut to be
 * Done. ServerCutUp then hides the trunk through IsCut, spawns the logs along it and registers
 * them as hauls. In stage 1, Update waits until no spawned log is held or inside Road, then sets
 * stage 2. ShowTrunk runs on every peer from Running and IsCut changes.
 */
using System.Collections.Generic;
using Unity.Netcode;
using UnityEngine;

namespace PelmeTec
{
    /// <summary>Fallen Tree: saw through every cut point, the trunk turns into logs, and the logs
    /// go off the road. Stage 0 cut, 1 clear, 2 done; the logs are hauled back to the yard.</summary>
    public class TreeIncident : IncidentBase
    {
        public ToolTarget[] CutPoints;
        [Tooltip("The fallen trunk, shown while the call runs until it is cut.")]
        public GameObject Trunk;
        public GameObject LogPrefab;
        [Tooltip("The logs must end up out of this box.")]
        public BoxCollider Road;
        /// The tree has been swapped for logs.
        public NetworkVariable<bool> IsCut = new NetworkVariable<bool>();

        readonly List<Grabbable> logs = new List<Grabbable>();
        static readonly string[] Objectives = { "Saw the tree up with the chainsaw.", "Get the logs off the road." };

        public override void OnNetworkSpawn()
        {
            base.OnNetworkSpawn();
            // Clients hide the trunk when the server sets IsCut.
            IsCut.OnValueChanged += (_, __) => ShowTrunk();
        }

        protected override void OnRunningChanged(bool running) { base.OnRunningChanged(running); ShowTrunk(); }

        void ShowTrunk()
        {
            // Visible only while the call runs and the tree is uncut. Once IsCut is set, or the
            // call ends, the trunk is hidden.
            bool on = Running.Value && !IsCut.Value;
            if (Trunk && Trunk.activeSelf != on) Trunk.SetActive(on);
        }

        protected override void OnServerBegin(int playerCount)
        {
            logs.Clear();
            ClearLost();
            IsCut.Value = false;
            // Clears progress from any earlier run before reactivating the cut point.
            foreach (var c in CutPoints) { c.ServerReset(); c.Active.Value = true; }
            Stage.Value = 0;
            Progress.Value = 0;
            // Progress steps 0 (cut), 1 (clear), 2 (done) against this total of 2.
            Required.Value = 2;
        }

        protected override void OnServerEnd()
        {
            foreach (var c in CutPoints) c.Active.Value = false;
            // Logs left when the call ends stop counting as objectives.
            foreach (var g in logs) if (g) g.IsObjective = false;
        }

        /// <summary>
        /// The tool comes from the first cut point; with no cut points none is reported.
        /// </summary>
        public override ToolType? NeededTool => CutPoints.Length > 0 ? CutPoints[0].RequiredTool : (ToolType?)null;

        void Update()
        {
            if (!IsServer || !Running.Value) return;
            if (Stage.Value == 0)
            {
                // Any unfinished cut keeps stage 0. An empty CutPoints array goes straight to
                // cutting up.
                foreach (var c in CutPoints) if (!c.Done) return;
                ServerCutUp();
            }
            else if (Stage.Value == 1)
            {
                ServerRecoverLost(logs, null);
                // A log keeps stage 1 only if it is still spawned and either held or inside Road.
                // Destroyed or despawned logs are skipped and do not block completion.
                foreach (var g in logs) if (g && g.IsSpawned && (g.IsHeld || Inside(Road, g.transform.position))) return;
                Stage.Value = 2;
                Progress.Value = 2;
            }
        }

        /// The trunk becomes a log between each pair of cuts (and at each end).
        void ServerCutUp()
        {
            foreach (var c in CutPoints) c.Active.Value = false;
            IsCut.Value = true;
            var t = Trunk.transform;
            // Logs sit at the centres of n equal slices of the trunk's local z range -0.5..0.5.
            // For example, 3 cuts give 4 logs at z = -0.375, -0.125, 0.125 and 0.375.
            int n = CutPoints.Length + 1;
            for (int i = 0; i < n; i++)
            {
                Vector3 at = t.TransformPoint(new Vector3(0f, 0f, (i + 0.5f) / n - 0.5f)) + Vector3.up * 0.3f;
                var g = ServerSpawnItem(LogPrefab, at, t.rotation, true);
                if (!g) continue;
                logs.Add(g);
                // Each log also becomes a haul for the shift, when a ShiftManager exists.
                if (ShiftManager.Instance) ShiftManager.Instance.ServerAddHaul(g, this);
            }
            Stage.Value = 1;
            Progress.Value = 1;
        }

        // Logs put back after going missing land beside the road, not on it.
        protected override bool KeepOut(Vector3 p) => Inside(Road, p, 1f);

        public override string ProgressText
        {
            get
            {
                if (IsCompleteClient) return "ALL DONE";
                int done = 0;
                foreach (var c in CutPoints) if (c.Done) done++;
                // In stage 0 it counts finished cuts, so 2 of 3 reads "CUTS: 2/3".
                return Stage.Value <= 0 ? $"CUTS: {done}/{CutPoints.Length}" : "LOGS: OFF THE ROAD";
            }
        }

        /// <summary>
        /// Stage 2 is past the end of Objectives and reads "Technically finished."
        /// </summary>
        public override string CurrentObjective => Stage.Value >= 0 && Stage.Value < Objectives.Length ? Objectives[Stage.Value] : "Technically finished.";
    }
}
