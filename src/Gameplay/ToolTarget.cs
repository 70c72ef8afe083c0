using System;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;

namespace PelmeTec
{
    /// <summary>
    /// A spot a job is worked at with a tool (or bare hands): holding Use in reach fills its
    /// progress, on the server, until it is done. Clients address it by its index among its
    /// NetworkObject's ToolTargets; its progress shows on every machine, late joiners too.
    /// </summary>
    public class ToolTarget : NetworkBehaviour
    {
        public ToolType RequiredTool = ToolType.Hands;
        public string Verb = "Fix", Noun = "It";
        [Tooltip("Seconds of use to finish it.")]
        public float Duration = 2f;
        public float UseRange = 2.5f;
        [Tooltip("Can be worked while holding a (light, non-tool) prop.")]
        public bool WhileHolding;
        public bool RequireFacing;
        [Tooltip("What is being worked on: shrinks with progress, or hides when done.")]
        public Transform Visual;
        public bool ShrinkVisual, HideVisualWhenDone;
        public GameObject HideOnDone;

        public NetworkVariable<bool> Active = new NetworkVariable<bool>();
        public NetworkVariable<float> Progress = new NetworkVariable<float>();
        /// <summary>Set by the job while the target can't be worked, saying why.</summary>
        public NetworkVariable<FixedString64Bytes> BlockText = new NetworkVariable<FixedString64Bytes>();

        /// <summary>SERVER: after each use, with who used it.</summary>
        public event Action<ToolTarget, NetworkPlayer> ServerUsed;

        public bool Done => Progress.Value >= 1f;
        public bool Blocked => BlockText.Value.Length > 0;

        readonly UseClock clock = new UseClock();
        Vector3 visualScale = Vector3.one;

        void Awake() { if (Visual) visualScale = Visual.localScale; }

        /// <summary>Close enough (and, if it must be, faced).</summary>
        public bool InReach(Transform who)
        {
            Vector3 to = transform.position - who.position;
            if (Mathf.Abs(to.y) > 2.5f) return false;
            to.y = 0f;
            return to.magnitude <= UseRange && (!RequireFacing || to.sqrMagnitude < 0.01f || Vector3.Dot(who.forward, to.normalized) > 0.5f);
        }

        /// <summary>SERVER: dt seconds of use with `used` (Hands: bare hands); tool null = none in
        /// hand. No dt finishes it in one go.</summary>
        public void ServerApplyUse(ToolType used, Tool tool, NetworkPlayer user = null, float dt = -1f)
        {
            if (!IsServer || !Active.Value || Done || Blocked || used != RequiredTool) return;
            if (tool)
            {
                if (tool.ServerGate() != null) return;   // a washer whose hose won't reach
                tool.ServerMarkUsed();
            }
            dt = dt < 0f ? Duration : clock.Allow(user, dt);
            Progress.Value = Mathf.Min(1f, Progress.Value + dt / Mathf.Max(0.01f, Duration));
            if (user && ShiftManager.Instance) ShiftManager.Instance.AddPlayerStat(user, PStat.WorkTime, dt);
            ServerUsed?.Invoke(this, user);
        }

        /// <summary>SERVER: back to untouched.</summary>
        public void ServerReset()
        {
            Progress.Value = 0f;
            BlockText.Value = default;
        }

        void Update()
        {
            if (HideOnDone && HideOnDone.activeSelf == Done) HideOnDone.SetActive(!Done);
            if (!Visual) return;
            if (HideVisualWhenDone && Visual.gameObject.activeSelf == Done) Visual.gameObject.SetActive(!Done);
            if (ShrinkVisual) Visual.localScale = visualScale * (1f - Progress.Value);
        }
    }
}
