using System.Collections.Generic;
using Unity.Netcode;
using UnityEngine;

namespace PelmeTec
{
    /// <summary>Dumped couch: load it on the truck and strap it down. Driving off with it loose
    /// sends it out the back.</summary>
    public class CouchJob : JobIncident
    {
        public string CouchTag = "couch";
        public ToolTarget Strap;
        /// The couch fell out of the truck and is lying in the road.
        public NetworkVariable<bool> Loose = new NetworkVariable<bool>();

        readonly List<Grabbable> couches = new List<Grabbable>();
        float atSpeed;

        protected override void OnJobBegin(int playerCount) { Loose.Value = false; atSpeed = 0f; }

        protected override void ServerTick()
        {
            var truck = WorkTruck.Instance;
            if (!truck) return;
            couches.Clear();
            foreach (var c in Pool(CouchTag, couches))
            {
                bool inBed = Inside(truck.BedZone, c.transform.position, 0.3f);
                if (Loose.Value && inBed) Loose.Value = false;
                if (Strap.Done || !inBed || c.IsHeld || truck.Speed < 3f) { atSpeed = 0f; continue; }
                atSpeed += Time.deltaTime;
                if (atSpeed < 0.6f) continue;
                // Unstrapped at speed: it slides off the back.
                atSpeed = 0f;
                c.ServerRespawn(truck.transform.position - truck.transform.forward * 5.5f + Vector3.up, c.transform.rotation, true);
                Loose.Value = true;
                if (ShiftManager.Instance) ShiftManager.Instance.AddStat(StatKind.LoadsLost, 1);
            }
        }

        protected override bool ExtraStageGate(int stage) => !Loose.Value;

        public override string CurrentObjective => Loose.Value ? "The couch fell out the back. Go get it, and strap it down this time." : base.CurrentObjective;
    }
}
