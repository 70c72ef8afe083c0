using UnityEngine;

namespace PelmeTec
{
    /// <summary>Blocked storm drain: fish the junk up with the grabber hook, one piece a go, and
    /// get it out of the drain; the flood water goes once the drain is clear.</summary>
    public class DrainJob : JobIncident
    {
        [Tooltip("Worked with the grabber hook; each go brings up one piece of junk.")]
        public ToolTarget Hook;
        public GameObject JunkPrefab;
        public int Junk = 3;
        [Tooltip("The curb spot the junk goes to.")]
        public Transform JunkOut;
        public BoxCollider DrainZone;
        [Tooltip("Flood water, there until the drain is clear.")]
        public GameObject Puddle;

        int fished;

        protected override void OnJobBegin(int playerCount) { fished = 0; Hook.ServerReset(); }

        protected override void ServerTick()
        {
            Hook.Active.Value = fished < Junk && Stage.Value == 0;
            if (!Hook.Done || fished >= Junk) return;
            fished++;
            ServerSpawn(JunkPrefab, DrainZone.transform.TransformPoint(DrainZone.center) + Vector3.up * 0.3f, Random.rotation, true, true);
            if (fished < Junk) Hook.ServerReset();
        }

        // The drain is clear only once every piece is up.
        protected override bool ExtraStageGate(int stage) => stage > 0 || fished >= Junk;

        protected override void OnVisuals(bool running, int stage)
        {
            if (Puddle && Puddle.activeSelf != (running && stage == 0)) Puddle.SetActive(running && stage == 0);
        }

        protected override void OnServerEnd()
        {
            Hook.Active.Value = false;
            base.OnServerEnd();
        }
    }
}
