using UnityEngine;

namespace PelmeTec
{
    /// <summary>Drives an animal's animator from how fast its body really moves ("Speed_f"), with
    /// the playback rate matched to the gait so planted feet don't slide; a carried one flails.</summary>
    public class CritterAnim : MonoBehaviour
    {
        public Animator Animator;
        [Tooltip("Ground speed (m/s) its walk cycle is drawn for.")]
        public float GaitSpeed = 1.5f;

        /// <summary>Measured ground speed, m/s.</summary>
        public float Speed { get; private set; }

        static readonly int SpeedF = Animator.StringToHash("Speed_f");
        Grabbable grab;
        Vector3 last;

        void Awake()
        {
            grab = GetComponent<Grabbable>();
            if (!Animator) Animator = GetComponentInChildren<Animator>();
            last = transform.position;
        }

        void Update()
        {
            float dt = Mathf.Max(Time.deltaTime, 1e-5f);
            Vector3 d = transform.position - last; d.y = 0f;
            last = transform.position;
            Speed = Mathf.Lerp(Speed, d.magnitude / dt, 1f - Mathf.Exp(-8f * dt));
            if (!Animator) return;
            bool carried = grab && grab.IsHeld;
            bool moving = Speed > 0.2f;
            Animator.SetFloat(SpeedF, carried ? Mathf.Max(0.8f, Speed / (GaitSpeed * 3f)) : moving ? Mathf.Clamp(Speed / (GaitSpeed * 3f), 0.4f, 1f) : 0f);
            Animator.speed = carried ? 1.6f : moving ? Mathf.Clamp(Speed / GaitSpeed, 0.5f, 2.5f) : 1f;
        }
    }
}
