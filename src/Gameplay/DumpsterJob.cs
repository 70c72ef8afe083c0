using Unity.Netcode;
using UnityEngine;

namespace PelmeTec
{
    /// <summary>Overflowing dumpster: the rubbish goes in, then the lid comes down. Anything
    /// lying on the rim keeps the lid from closing; a worker inside when it shuts is shut in
    /// until they bust out, and the lid pops open again.</summary>
    public class DumpsterJob : JobIncident
    {
        [Tooltip("The bin's interior.")]
        public BoxCollider Inside;
        public ToolTarget Lid;
        [Tooltip("Seconds a shut-in worker takes to bust out.")]
        public float ShutInTime = 10f;
        /// A worker is shut in the bin.
        public NetworkVariable<bool> ShutInside = new NetworkVariable<bool>();

        /// <summary>
        /// Server-side reference to the shut-in worker; only ShutInside is synced to clients.
        /// </summary>
        NetworkPlayer shutIn;
        DeliverFunnel funnel;
        float nextRimCheck;

        public override void OnNetworkSpawn()
        {
            base.OnNetworkSpawn();
            // Rubbish let go against the bin drops in.
            if (IsServer && !funnel) funnel = DeliverFunnel.Add(Inside, Inside.size.y * 0.5f, g => g.Tag == "rubbish", () => Running.Value);
        }

        /// Rubbish lying in the bin.
        public int Bags()
        {
            int n = 0;
            // Counts only spawned, loose rubbish within 0.1 m of the interior.
            foreach (var g in Items) if (g && g.IsSpawned && g.Tag == "rubbish" && !g.IsHeld && IncidentBase.Inside(Inside, g.transform.position, 0.1f)) n++;
            return n;
        }

        /// <summary>
        /// Clears any shut-in left over from an earlier run of this job.
        /// </summary>
        protected override void OnJobBegin(int playerCount) { ShutInside.Value = false; shutIn = null; }

        protected override void ServerTick()
        {
            if (ShutInside.Value)
            {
                // A worker who is gone or no longer stuck counts as busted out. The lid is reset
                // and re-armed, so it must be closed again.
                if (shutIn && shutIn.Stuck) return;
                // Busted out: the lid flies open.
                shutIn = null;
                Lid.ServerReset();
                Lid.Active.Value = true;
                ShutInside.Value = false;
                return;
            }
            if (Lid.Done)
            {
                // Only the first worker found inside is shut in per closing. While the lid stays
                // shut, the rim check does not run.
                foreach (var p in NetworkPlayer.ByClient.Values)
                    if (p && IncidentBase.Inside(Inside, p.transform.position, 0.3f))
                    {
                        p.ServerStick(StuckKind.ShutIn, ShutInTime);
                        if (ShiftManager.Instance) ShiftManager.Instance.AddStat(StatKind.ShutIn, 1);
                        shutIn = p;
                        ShutInside.Value = true;
                        return;
                    }
                return;
            }
            // The rim is checked four times a second.
            if (Time.time < nextRimCheck) return;
            nextRimCheck = Time.time + 0.25f;
            // Anything lying across the rim keeps the lid from shutting.
            var t = Inside.transform;
            // The box sits 0.4 m above the interior's top, 0.8 m tall, 0.3 m wider on each side.
            // For an interior 2 × 1.5 × 1.2 m, the half extents are 1.3, 0.4, 0.9.
            Vector3 rim = t.TransformPoint(Inside.center + Vector3.up * (Inside.size.y * 0.5f + 0.4f));
            Vector3 half = new Vector3(Inside.size.x * 0.5f + 0.3f, 0.4f, Inside.size.z * 0.5f + 0.3f);
            bool sticking = false;
            foreach (var c in Physics.OverlapBox(rim, half, t.rotation, 1 << CS.LayerInteractable, QueryTriggerInteraction.Ignore))
                if (c.attachedRigidbody && c.attachedRigidbody.TryGetComponent<Grabbable>(out var g) && !g.IsHeld) { sticking = true; break; }
            Lid.BlockText.Value = sticking ? "LID'S STICKING: CLEAR THE RIM" : "";
        }

        /// <summary>
        /// Stages cannot advance while someone is shut in.
        /// </summary>
        protected override bool ExtraStageGate(int stage) => !ShutInside.Value;

        protected override void OnServerEnd()
        {
            // The worker is released before the base end-of-job handling runs.
            if (shutIn) shutIn.ServerUnstick();
            shutIn = null;
            ShutInside.Value = false;
            base.OnServerEnd();
        }
    }
}
