using System;
using UnityEngine;

namespace PelmeTec
{
    /// <summary>One step of a JobIncident: its tasks, the card text while it runs, and the
    /// dressing it shows or hides.</summary>
    [Serializable]
    public class JobStage
    {
        [Tooltip("Card text while this stage runs.")]
        public string Objective;
        public JobTask[] Tasks;
        [Tooltip("Seconds every task must hold before the stage advances.")]
        public float Settle = 0.6f;
        public GameObject[] ShowDuring;   // shown only while this stage runs
        public GameObject[] ShowFrom;     // shown from this stage on
        public GameObject[] HideFrom;     // gone from this stage on
    }
}
