using UnityEngine;

namespace PelmeTec
{
    /// <summary>
    /// The CREW LOOK turntable in the menu scene: one body per model variant (0 man, 1 woman, then
    /// the costume bodies), only the picked one shown, turning slowly while the page is open.
    /// </summary>
    public class LookPreview : MonoBehaviour
    {
        public static LookPreview Instance { get; private set; }

        public Transform[] Bodies;
        public float Spin = 25f;                 // degrees a second

        bool visible;
        float faceUntil;
        Quaternion front;

        void Awake() => Instance = this;

        void Start()
        {
            front = transform.rotation;
            SetVisible(visible);                 // the bodies start hidden until the page opens
        }

        void OnDestroy()
        {
            if (Instance == this) Instance = null;
        }

        public void SetVisible(bool on)
        {
            visible = on;
            if (on) Show(WorkerLook.Saved, true);
            else foreach (var b in Bodies) if (b) b.gameObject.SetActive(false);
        }

        /// <summary>Dresses the turntable in a look, in crew slot 0's colours for AUTO; turn swings it
        /// round to face the camera first.</summary>
        public void Show(WorkerLook look, bool turn)
        {
            if (!visible) return;
            WorkerLook.Dress(Bodies, look, look.SkinColor(0), look.HatColor(0));
            if (turn) faceUntil = Time.time + 1.5f;
        }

        void Update()
        {
            if (!visible) return;
            transform.rotation = Time.time < faceUntil
                ? Quaternion.RotateTowards(transform.rotation, front, 240f * Time.deltaTime)
                : transform.rotation * Quaternion.Euler(0f, Spin * Time.deltaTime, 0f);
        }
    }
}
