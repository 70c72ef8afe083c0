using Unity.Netcode;
using UnityEngine;

namespace PelmeTec
{
    /// <summary>Dead streetlight: ladder up, old lamp out, new lamp in, power back on. The
    /// breaker switches both ways at any time; the power going off with someone up at the lamp
    /// zaps them off the ladder, and so does touching the old lamp while it's live (which trips
    /// the breaker).</summary>
    public class StreetlightJob : JobIncident
    {
        [Tooltip("The lamp's power switch (a live-early target of the last stage).")]
        public ToolTarget Breaker;
        [Tooltip("The ladder: using it climbs to ClimbTop.")]
        public ToolTarget Climb;
        [Tooltip("The work step at the top of the ladder.")]
        public Transform ClimbTop;
        public Transform LampHead;
        public ToolTarget OldLamp;
        public NetworkVariable<bool> Live = new NetworkVariable<bool>(true);

        float breakerBackAt;   // a flipped switch springs back after a moment, ready to flip again
        bool poweredOn;        // switched on in its own stage: the last step is done

        protected override void OnJobBegin(int playerCount)
        {
            Live.Value = true;
            Breaker.Verb = "Switch off";
            breakerBackAt = 0f;
            poweredOn = false;
        }

        protected override void ServerTick()
        {
            Climb.Active.Value = Stage.Value >= 1;   // once the ladder stands
            if (Climb.Progress.Value > 0f)
            {
                var p = Nearest(Climb.transform.position, Climb.UseRange + 2f);
                if (p) p.TeleportRpc(ClimbTop.position + Vector3.up * 0.1f, ClimbTop.eulerAngles.y);
                Climb.ServerReset();
                Climb.Active.Value = true;
            }
            if (Live.Value && OldLamp.Progress.Value > 0f && !OldLamp.Done)
            {
                // Hands on a live lamp: zapped, and the breaker trips.
                var p = Nearest(OldLamp.transform.position, OldLamp.UseRange + 2f);
                if (p) p.ServerShock(LampHead.position);
                bool on = OldLamp.Active.Value;
                OldLamp.ServerReset();
                OldLamp.Active.Value = on;
                Trip();
            }
            if (breakerBackAt > 0f)
            {
                if (Time.time < breakerBackAt) return;
                breakerBackAt = 0f;
                Breaker.ServerReset();
                Breaker.Active.Value = true;
            }
            else if (Breaker.Done && !poweredOn) Flip();
        }

        void Flip()
        {
            if (!Live.Value)
            {
                Live.Value = true;
                Breaker.Verb = "Switch off";
                if (Current != null && System.Array.Exists(Current.Tasks, t => t.Targets != null && System.Array.IndexOf(t.Targets, Breaker) >= 0))
                {
                    poweredOn = true;
                    return;
                }
            }
            else
            {
                // The power goes with someone up at the lamp: zap.
                var up = Nearest(ClimbTop.position, 1.8f);
                if (up) up.ServerShock(LampHead.position);
                Trip();
            }
            breakerBackAt = Time.time + 0.35f;
        }

        void Trip()
        {
            Live.Value = false;
            Breaker.Verb = "Switch on";
        }

        protected override bool ExtraStageGate(int stage) => stage < Stages.Length - 1 || Live.Value;

        protected override void OnServerEnd()
        {
            Climb.Active.Value = false;
            base.OnServerEnd();
        }

        static NetworkPlayer Nearest(Vector3 at, float within)
        {
            NetworkPlayer best = null;
            foreach (var p in NetworkPlayer.ByClient.Values)
            {
                if (!p) continue;
                float d = Vector3.Distance(p.transform.position, at);
                if (d < within) { within = d; best = p; }
            }
            return best;
        }
    }
}
