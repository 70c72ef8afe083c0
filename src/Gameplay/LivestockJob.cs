using UnityEngine;

namespace PelmeTec
{
    /// <summary>Escaped livestock: round the animals up into the pen. An animal let go at the
    /// pen's fence goes over it.</summary>
    public class LivestockJob : JobIncident
    {
        public BoxCollider Pen;

        DeliverFunnel funnel;

        public override void OnNetworkSpawn()
        {
            base.OnNetworkSpawn();
            if (IsServer && !funnel) funnel = DeliverFunnel.Add(Pen, Pen.size.y * 0.5f, g => g.Tag == "animal", () => Running.Value);
        }
    }
}
