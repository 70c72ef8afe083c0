using System.Collections.Generic;
using Unity.Netcode;
using UnityEngine;

namespace PelmeTec
{
    /// <summary>Sinkhole: clear the junk out of the pit, pump it dry, fill it with gravel bags.
    /// Gravel thrown into a flooded pit just splooshes; gravel landing on a worker down in the
    /// pit buries them (never the one who dropped it) until they dig out on top of the fill.</summary>
    public class SinkholeJob : JobIncident
    {
        [Tooltip("The pit.")]
        public BoxCollider Hole;
        [Tooltip("The pit floor, in metres from the Hole's y.")]
        public float FloorY = -2f;
        [Tooltip("The gravel fill, rising as bags go in.")]
        public Transform Fill;
        public ToolTarget Pump;
        [Tooltip("Gravel bags that fill the pit to the turf.")]
        public int FillBags = 4;
        [Tooltip("Seconds a buried worker takes to dig out.")]
        public float BuryTime = 8f;
        public NetworkVariable<int> Filled = new NetworkVariable<int>();
        /// Gravel dropped into the pit while it was still flooded.
        public int Splooshed { get; private set; }

        readonly Dictionary<Grabbable, NetworkPlayer> dropper = new Dictionary<Grabbable, NetworkPlayer>();
        readonly HashSet<Grabbable> inPit = new HashSet<Grabbable>();
        readonly List<NetworkPlayer> buried = new List<NetworkPlayer>();

        public override void OnNetworkSpawn()
        {
            base.OnNetworkSpawn();
            Filled.OnValueChanged += (_, __) => ShowFill();
            ShowFill();
        }

        float FillTop => Fill.position.y + Fill.lossyScale.y * 0.5f;

        void ShowFill()
        {
            float floor = Hole.transform.position.y + FloorY;
            float h = Mathf.Max(0.02f, (transform.position.y - floor) * Mathf.Clamp01((float)Filled.Value / FillBags));
            Fill.position = new Vector3(Fill.position.x, floor + h * 0.5f, Fill.position.z);
            Fill.localScale = new Vector3(Fill.localScale.x, h, Fill.localScale.z);
        }

        protected override void OnJobBegin(int playerCount)
        {
            Filled.Value = 0;
            Splooshed = 0;
            dropper.Clear(); inPit.Clear(); buried.Clear();
        }

        protected override void ServerTick()
        {
            foreach (var g in Items)
            {
                if (!g || g.Tag != "gravel") continue;
                if (g.IsHeld) dropper[g] = g.Holder;
                // Into the flooded pit: sploosh.
                if (!Inside(Hole, g.transform.position)) inPit.Remove(g);
                else if (inPit.Add(g) && !Pump.Done)
                {
                    Splooshed++;
                    SplooshRpc(g.transform.position);
                }
            }
            // Dug out: up on top of the fill, not back on the pit floor.
            for (int i = buried.Count - 1; i >= 0; i--)
            {
                var p = buried[i];
                if (p && p.Stuck) continue;
                buried.RemoveAt(i);
                if (p) p.TeleportRpc(new Vector3(p.transform.position.x, FillTop + 0.1f, p.transform.position.z), p.transform.eulerAngles.y);
            }
        }

        [Rpc(SendTo.ClientsAndHost)] void SplooshRpc(Vector3 pos) { Sfx.PlayAt(SfxId.Splash, pos, 1f); Fx.Splash(pos); }

        protected override void OnDelivered(JobTask t, Grabbable g)
        {
            base.OnDelivered(t, g);
            if (g.Tag != "gravel") return;
            Filled.Value++;
            dropper.TryGetValue(g, out var by);
            foreach (var p in NetworkPlayer.ByClient.Values)
                if (p && p != by && !p.Stuck && Inside(Hole, p.transform.position, 0.3f))
                {
                    p.ServerStick(StuckKind.Buried, BuryTime);
                    if (ShiftManager.Instance) ShiftManager.Instance.AddStat(StatKind.Buried, 1);
                    buried.Add(p);
                }
        }

        /// Nobody and nothing is left sealed down in the pit when the call ends.
        protected override void OnServerEnd()
        {
            Vector3 side = transform.position + transform.right * (Hole.size.x * 0.5f + 2f) + Vector3.up * 0.4f;
            foreach (var p in NetworkPlayer.ByClient.Values)
                if (p && Inside(Hole, p.transform.position, 0.3f)) { p.ServerUnstick(); p.TeleportRpc(side, p.transform.eulerAngles.y); }
            foreach (var g in Items)
                if (g && g.IsSpawned && !g.IsHeld && Inside(Hole, g.transform.position, 0.3f)) g.ServerRespawn(side + Vector3.up, g.transform.rotation, true);
            buried.Clear();
            base.OnServerEnd();
        }
    }
}
