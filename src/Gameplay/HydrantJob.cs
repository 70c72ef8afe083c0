/*
 * Server side of a hydrant flush. While the flush meter is active, a held hose aimed at the drain
 * fills it each tick, and the close valve's progress is watched for pauses. When the close valve
 * finishes with no pause seen, ServerWaterHammer counts the stat, sets GrateBlown and launches the
 * grate nearest the drain.
 */
using Unity.Netcode;
using UnityEngine;

namespace PelmeTec
{
    /// <summary>Hydrant flush: open the hydrant, hold the hose on the drain until the flush meter
    /// fills, close it again. Closing it in one go slams it: the water hammer blows the drain's
    /// grate into the air.</summary>
    public class HydrantJob : JobIncident
    {
        public ToolTarget OpenValve;
        public ToolTarget CloseValve;
        [Tooltip("A meter (UseRange 0), filled while a held hose sprays at the drain.")]
        public ToolTarget FlushMeter;
        public float FlushSeconds = 8f;
        public Transform DrainPoint;
        [Tooltip("Where the water comes out.")]
        public Transform Outlet;
        public NetworkVariable<bool> GrateBlown = new NetworkVariable<bool>();

        /// <summary>
        /// Scratch list for both the hose and the grate lookups, cleared before each Pool call.
        /// </summary>
        readonly System.Collections.Generic.List<Grabbable> hoses = new System.Collections.Generic.List<Grabbable>();
        float closeSeen, closeMovedAt;
        /// <summary>
        /// closePaused latches on any mid-close gap over 0.4 s; closeJudged limits the slam verdict
        /// to one per run.
        /// </summary>
        bool closePaused, closeJudged;

        protected override void OnJobBegin(int playerCount)
        {
            GrateBlown.Value = false;
            closeSeen = 0f; closePaused = false; closeJudged = false;
        }

        protected override void ServerTick()
        {
            if (FlushMeter.Active.Value && !FlushMeter.Done)
            {
                hoses.Clear();
                foreach (var h in Pool("hose", hoses))
                {
                    if (!h.IsHeld) continue;
                    Vector3 to = DrainPoint.position - h.transform.position;
                    float along = Vector3.Dot(to, h.transform.forward);
                    // The drain must lie 0 to 14 m ahead of the hose and within 1.6 m of its line.
                    // For example, 6 m ahead and 1 m off counts, but 2 m off doesn't.
                    if (along > 0f && along < 14f && Vector3.ProjectOnPlane(to, h.transform.forward).magnitude < 1.6f)
                    {
                        FlushMeter.ServerApplyUse(FlushMeter.RequiredTool, null, h.Holder, Time.deltaTime);
                        // Only the first hose on target counts, so extra hoses don't fill the
                        // meter faster.
                        break;
                    }
                }
            }
            // A pause while closing is a careful close; one unbroken go is a slam.
            float cp = CloseValve.Progress.Value;
            if (cp != closeSeen)
            {
                // Starting from zero, the first movement is never a pause. Moves at 1.0 s and then
                // 1.5 s make a 0.5 s gap, which is a careful close.
                if (closeSeen > 0f && Time.time - closeMovedAt > 0.4f) closePaused = true;
                closeSeen = cp;
                closeMovedAt = Time.time;
            }
            if (CloseValve.Done && !closeJudged)
            {
                closeJudged = true;
                if (!closePaused) ServerWaterHammer();
            }
        }

        void ServerWaterHammer()
        {
            if (ShiftManager.Instance) ShiftManager.Instance.AddStat(StatKind.WaterHammers, 1);
            GrateBlown.Value = true;
            hoses.Clear();
            Grabbable grate = null;
            foreach (var g in Pool("grate", hoses))
                if (!grate || Vector3.Distance(g.transform.position, DrainPoint.position) < Vector3.Distance(grate.transform.position, DrainPoint.position)) grate = g;
            if (grate && !grate.IsHeld) grate.Body.linearVelocity = Vector3.up * 9f + Random.insideUnitSphere * 1.5f;
            HammerRpc(DrainPoint.position);
        }

        [Rpc(SendTo.ClientsAndHost)] void HammerRpc(Vector3 pos) { Sfx.PlayAt(SfxId.ImpactMetal, pos, 1f, 0.7f); Fx.Splash(pos + Vector3.up); }
    }
}
