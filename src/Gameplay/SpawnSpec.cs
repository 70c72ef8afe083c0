/*
 * Inspector settings for one kind of item a job puts out at begin: how many, from which crew size,
 * where (an anchor with optional scatter, or a spot in the truck bed), how it is turned, and flags
 * for counting, locking, hauling and removal at the end.
 */
using System;
using UnityEngine;

namespace PelmeTec
{
    /// <summary>What a JobIncident puts out when it begins: at the site, or in the truck bed.</summary>
    [Serializable]
    public class SpawnSpec
    {
        public GameObject Prefab;
        public int Count = 1;
        [Tooltip("Skipped with a smaller crew than this.")]
        public int MinCrew;
        public bool InTruckBed;
        [Tooltip("Spot in the bed: x across, z along, y up.")]
        public Vector3 Bed;
        [Tooltip("Where it goes; the job itself when empty.")]
        public Transform At;
        [Tooltip("Radius of a random spread, with a random yaw.")]
        public float Scatter;
        public Vector3 Euler;
        [Tooltip("Laid on its side.")]
        public bool Tipped;
        public bool Objective;
        public bool DespawnOnEnd;
        [Tooltip("Pinned and locked until this stage begins; -1 never.")]
        public int LockedUntilStage = -1;
        [Tooltip("Counted in the haul back to the yard.")]
        public bool Haul;
    }
}
