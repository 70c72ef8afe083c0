using UnityEngine;

namespace PelmeTec
{
    /// <summary>Harbour water: the surface rises and falls gently with the swell.</summary>
    public class WaterDrift : MonoBehaviour
    {
        public float Swell = 0.06f, Period = 7f;

        Vector3 home;

        void Awake() => home = transform.localPosition;

        void Update() => transform.localPosition = home + Vector3.up * (Mathf.Sin(Time.time * 2f * Mathf.PI / Period) * Swell);
    }
}
