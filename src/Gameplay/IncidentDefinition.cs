using UnityEngine;

namespace PelmeTec
{
    /// <summary>What dispatch knows about a call: the card's title, street, icon and checklist,
    /// the radio copy, the target time and the three rewards it pays.</summary>
    public class IncidentDefinition : ScriptableObject
    {
        public string Title;
        public string Street;
        public JobCategory Category;
        [Tooltip("Seconds. The time bonus is paid in full up to this, and runs out at twice it.")]
        public float TargetTime = 120f;
        public int RewardCompletion = 100;
        public int RewardTime = 50;
        [Tooltip("Care bonus: loses 25 points per item that went missing.")]
        public int RewardCare = 50;
        [Tooltip("Key for Icons.Get.")]
        public string IconName;
        public string RadioCopy;
        [Tooltip("Card rows, one per stage.")]
        public string[] Checklist;
    }
}
