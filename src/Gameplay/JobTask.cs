/*
 * Inspector settings for one counter of a stage. Kind picks the kind of work, Tag selects the
 * counted Grabbables, and the arrays and flags give the targets, slots and zones that the work is
 * measured against.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace PelmeTec
{
    /// <summary>One counter of a stage: targets to work, items to deliver, clear away, place
    /// or stand upright.</summary>
    [Serializable]
    public class JobTask
    {
        public TaskKind Kind;
        [Tooltip("Counter label, e.g. BAGS: 3/5.")]
        public string Label;
        [Tooltip("Tag of the Grabbables this task counts.")]
        public string Tag;
        [Tooltip("0 or less: every tagged item about.")]
        public int Required;
        public ToolTarget[] Targets;
        public PlacementSlot[] Slots;
        public BoxCollider[] Zones;
        [Tooltip("The truck bed counts as a zone.")]
        public bool TruckBed;
        [Tooltip("Upright, unheld containers with this tag count as zones.")]
        public string IntoTag;
        [Tooltip("Delivered items are collected and retired.")]
        public bool Consume;
        [Tooltip("Once delivered it keeps counting.")]
        public bool Sticky;
        [Tooltip("A heavy item only counts when both ends are inside.")]
        public bool WholeLength;
        [Tooltip("Its targets can be finished before their own stage.")]
        public bool LiveEarly;

        // Per run, server only.
        [NonSerialized] public int Consumed;
        /// <summary>
        /// Unity never creates NonSerialized fields, so Delivered stays null until set. Consumed
        /// and Delivered hold only this run's state.
        /// </summary>
        [NonSerialized] public HashSet<Grabbable> Delivered;
    }
}
