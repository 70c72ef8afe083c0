/*
 * Drives the water-leak call on the server through stages 0 to 3 on top of IncidentBase.
 * Enter(stage) sets Stage and Progress together and switches which ToolTargets are active. At
 * start, the clamp is spawned in the truck bed, or one unit above the incident when there is no
 * truck. It is tracked in parts so ServerRecoverLost can bring it back. In stage 0, Update turns
 * any Repair progress into a pipe blast that launches the nearest worker. In stage 1, Repair is
 * blocked until the clamp rests near the pipe. Spray runs on every peer and plays the geyser and
 * mist only during stage 0.
 */
using System.Collections.Generic;
using Unity.Netcode;
using UnityEngine;

namespace PelmeTec
{
    /// <summary>Water Leak: a burst pipe. Stage 0 shut the valve (the geyser stops), 1 clamp
    /// the pipe (the clamp rides in the truck bed), 2 sweep the puddles, 3 done. Wrenching
    /// the pipe with the water still on blasts the plumber skywards.</summary>
    public class WaterIncident : IncidentBase
    {
        public ToolTarget Valve;
        public ToolTarget Repair;
        public ToolTarget[] Puddles;
        public ParticleSystem Geyser;
        public ParticleSystem Mist;
        [Tooltip("The pipe clamp, put in the truck bed at dispatch.")]
        public GameObject ClampPrefab;

        Grabbable clamp;
        /// <summary>
        /// Holds only the clamp. It is passed to ServerRecoverLost and ServerRetire.
        /// </summary>
        readonly List<Grabbable> parts = new List<Grabbable>();   // the clamp, while it's out
        /// <summary>
        /// Compared with Time.time in stage 0 to decide when Repair is switched back on.
        /// </summary>
        float repairLiveAt;   // after a blast the pipe takes a moment before it can be tried again
        static readonly string[] Objectives =
        {
            "Shut off the water at the valve. Wrench it.",
            "Clamp the broken pipe. The clamp's in the truck bed.",
            "Sweep the puddles off the street.",
        };

        public override void OnNetworkSpawn()
        {
            base.OnNetworkSpawn();
            Stage.OnValueChanged += (_, __) => Spray();
        }

        protected override void OnRunningChanged(bool running) { base.OnRunningChanged(running); Spray(); }

        // The geyser runs until the valve is shut.
        void Spray()
        {
            // The spray plays while running in stage 0. Shutting the valve moves to stage 1
            // through Enter, and the Stage change stops it on every peer.
            bool on = Running.Value && Stage.Value == 0;
            foreach (var ps in new[] { Geyser, Mist })
            {
                if (!ps) continue;
                if (on && !ps.isPlaying) ps.Play();
                else if (!on && ps.isPlaying) ps.Stop();
            }
        }

        protected override void OnServerBegin(int playerCount)
        {
            ClearLost();
            // Every target is reset and switched off first; Enter(0) then activates the ones stage
            // 0 needs.
            foreach (var t in All()) { t.ServerReset(); t.Active.Value = false; }
            var truck = WorkTruck.Instance;
            Vector3 at = truck ? truck.BedPoint(0f, -0.5f, 0.4f) : transform.position + Vector3.up;
            clamp = ServerSpawnItem(ClampPrefab, at, truck ? truck.transform.rotation : Quaternion.identity, true);
            parts.Clear();
            parts.Add(clamp);
            // Clears a block message left from an earlier run.
            Repair.BlockText.Value = "";
            // Matches the final stage: Enter(3) sets Progress to 3.
            Required.Value = 3;
            Enter(0);
        }

        protected override void OnServerEnd()
        {
            foreach (var t in All()) t.Active.Value = false;
            if (clamp) clamp.IsObjective = false;
        }

        ToolTarget[] All()
        {
            // Valve goes at index 0, Repair at 1 and the puddles from 2 on. With 4 puddles the
            // array holds 6 targets.
            var all = new ToolTarget[Puddles.Length + 2];
            all[0] = Valve; all[1] = Repair;
            Puddles.CopyTo(all, 2);
            return all;
        }

        void Enter(int stage)
        {
            Stage.Value = stage;
            Progress.Value = stage;
            Valve.Active.Value = stage == 0;
            // Repair is active in stages 0 and 1. In stage 0 any work on it triggers the blast.
            Repair.Active.Value = stage <= 1;   // live with the water on: that's the hazard
            foreach (var p in Puddles) p.Active.Value = stage == 2;
        }

        void Update()
        {
            // Stage 3 is finished, so nothing more is checked.
            if (!IsServer || !Running.Value || Stage.Value > 2) return;
            ServerRecoverLost(parts, null);
            switch (Stage.Value)
            {
                case 0:
                    // Any progress above zero while the water is on blasts. Otherwise Repair is
                    // switched back on once the delay after the last blast has passed.
                    if (Repair.Progress.Value > 0f) ServerPipeBlast();
                    else if (!Repair.Active.Value && Time.time >= repairLiveAt) Repair.Active.Value = true;
                    // The valve is checked after the blast in the same frame, so both can happen
                    // in one update.
                    if (Valve.Done) Enter(1);
                    break;
                case 1:
                    // The clamp counts as fitted when it exists, is not held and lies within 2.5
                    // units of the pipe.
                    bool fitted = clamp && !clamp.IsHeld && Vector3.Distance(clamp.transform.position, Repair.transform.position) < 2.5f;
                    Repair.BlockText.Value = fitted ? "" : "BRING THE CLAMP FROM THE TRUCK";
                    if (!Repair.Done) break;
                    // The clamp is retired and dropped from tracking, so stage 2 no longer
                    // recovers it.
                    ServerRetire(clamp, 0.3f, false, parts);
                    clamp = null;
                    Enter(2);
                    break;
                case 2:
                    // Any unfinished puddle keeps stage 2. An empty Puddles array moves straight
                    // to stage 3.
                    foreach (var p in Puddles) if (!p.Done) return;
                    Enter(3);
                    break;
            }
        }

        /// Wrenching the pipe with the water on: the worker at it goes up with the spray.
        void ServerPipeBlast()
        {
            // Clearing the progress means one attempt causes one blast. Repair then stays off for
            // 1.5 seconds.
            Repair.ServerReset();
            Repair.Active.Value = false;
            repairLiveAt = Time.time + 1.5f;
            NetworkPlayer who = null;
            // Only workers within 4 units are considered, and the nearest one is chosen. With none
            // in range, the stat and effects still happen but nobody is pushed.
            float best = 4f;
            foreach (var p in NetworkPlayer.ByClient.Values)
            {
                if (!p) continue;
                float d = Vector3.Distance(p.transform.position, Repair.transform.position);
                if (d < best) { best = d; who = p; }
            }
            if (ShiftManager.Instance) ShiftManager.Instance.AddStat(StatKind.PipeBlasts, 1);
            // The push is 9 up plus 2 along the unit vector from the pipe to the worker. A worker
            // level with the pipe and due east gets about (2, 9, 0).
            if (who) who.PushRpc(Vector3.up * 9f + (who.transform.position - Repair.transform.position).normalized * 2f, true);
            BlastFxRpc(Repair.transform.position);
        }

        /// <summary>
        /// Sent to every client and the host, so everyone sees and hears the splash.
        /// </summary>
        [Rpc(SendTo.ClientsAndHost)] void BlastFxRpc(Vector3 pos) { Sfx.PlayAt(SfxId.Splash, pos, 1f); Fx.Splash(pos + Vector3.up); }

        /// <summary>
        /// Only the valve's tool is reported, even though the call goes on to other targets.
        /// </summary>
        public override ToolType? NeededTool => Valve.RequiredTool;

        public override string ProgressText
        {
            get
            {
                if (IsCompleteClient) return "ALL DONE";
                // Stage 0 reads "WATER: ON" and stage 1 "PIPE: LEAKING". Stage 2 counts puddles,
                // so 1 of 4 reads "PUDDLES: 1/4".
                if (Stage.Value < 2) return Stage.Value <= 0 ? "WATER: ON" : "PIPE: LEAKING";
                int done = 0;
                foreach (var p in Puddles) if (p.Done) done++;
                return $"PUDDLES: {done}/{Puddles.Length}";
            }
        }

        /// <summary>
        /// Stage 3 is past the end of Objectives and reads "Technically finished."
        /// </summary>
        public override string CurrentObjective => Stage.Value >= 0 && Stage.Value < Objectives.Length ? Objectives[Stage.Value] : "Technically finished.";
    }
}
