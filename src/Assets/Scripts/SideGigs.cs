/*
 * Keeps a fixed table of bonus challenges, and a player's SideGig network value is an index into
 * it. Has checks that index before Done, Text, How and Progress read the chosen gig and look up
 * its PStat counter in the player's Stats. A normal gig is finished once its counter reaches Goal.
 * A Never gig counts as kept for as long as the counter stays below Goal.
 */
using UnityEngine;

namespace PelmeTec
{
    /// <summary>
    /// Self-assigned bonus challenges, one per shift. Progress reads the
    /// player's PStat counters. Gigs marked NeedsCrew depend on coworkers or
    /// the crew; Never gigs are kept by staying under the goal all shift.
    /// </summary>
    public static class SideGigs
    {
        public readonly struct Gig
        {
            public readonly string Text, How;
            public readonly PStat Stat;
            /// <summary>
            /// For a Never gig this is a ceiling, not a target: with DriveTime and 0.5, the gig
            /// holds only while the counter stays under 0.5.
            /// </summary>
            public readonly float Goal;
            public readonly bool Never, NeedsCrew;

            public Gig(string text, string how, PStat stat, float goal,
                bool never = false, bool needsCrew = false)
            {
                Text = text; How = how; Stat = stat; Goal = goal;
                Never = never; NeedsCrew = needsCrew;
            }
        }

        /// <summary>
        /// The assigned index points into this array, so reordering or inserting entries changes
        /// which gig an already assigned index means.
        /// </summary>
        public static readonly Gig[] All =
        {
            new Gig("Honk the horn 15 times", "Get in the driver's seat ({Vehicle}) and press {Horn}.", PStat.Honks, 15),
            new Gig("Throw 12 things", "Pick anything up ({Interact}), then throw it ({Use}).", PStat.Thrown, 12),
            new Gig("Knock over 4 traffic cones", "Throw things at standing cones, or drive through them.", PStat.ConesKnocked, 4),
            new Gig("Eat 2 questionable snacks", "Snacks wait by the yard and in the truck bed: pick one up, {Use} to eat.", PStat.Snacks, 2),
            new Gig("Carry Gary around for 30 seconds", "Gary is the googly-eyed cone in the yard. Pick him up ({Interact}) and don't let go.", PStat.GaryTime, 30),
            new Gig("Break $1,500 of city property", "Drive the truck into things: streetlights, hydrants, parked cars.", PStat.Damage, 1500),
            new Gig("Get knocked out cold", "Jump off something high, step in front of the speeding truck, or catch a thrown tool with your head.", PStat.KnockedOut, 1),
            new Gig("Drop 3 tools", "Pick up a tool, then drop it ({Interact}). Three times.", PStat.ToolsDropped, 3),
            new Gig("Never drive the truck", "Stay out of the driver's seat all shift.", PStat.DriveTime, 0.5f, true, true),
            new Gig("Slap a coworker awake", "When a coworker is out cold, stand over them and hold {Use}.", PStat.Revived, 1, false, true),
            new Gig("Feed a coworker", "Pick up a snack or street food and throw it ({Use}) at a coworker's face.", PStat.Fed, 1, false, true),
        };

        /// <summary>
        /// Treats a missing player and any index outside the array, such as -1, as having no gig.
        /// </summary>
        public static bool Has(NetworkPlayer p)
            => p && p.SideGig.Value >= 0 && p.SideGig.Value < All.Length;

        /// <summary>
        /// Has no range check of its own, so every caller checks Has first.
        /// </summary>
        static float Value(NetworkPlayer p) => p.Stats.Value[All[p.SideGig.Value].Stat];

        public static bool Done(NetworkPlayer p)
        {
            if (!Has(p)) return false;
            Gig g = All[p.SideGig.Value];
            if (g.Never) return Value(p) < g.Goal; // "blew it" is known at the whistle
            return Value(p) >= g.Goal;
        }

        public static string Text(NetworkPlayer p) => Has(p) ? All[p.SideGig.Value].Text : "";

        public static string How(NetworkPlayer p, PlayerInputReader input)
        {
            if (!Has(p)) return "";
            string how = All[p.SideGig.Value].How;
            // Rebind-aware: action keys shown by their current control name.
            return input ? how.Replace("{Use}", input.Key(Act.Use)).Replace("{Interact}", input.Key(Act.Interact))
                          .Replace("{Horn}", input.Key(Act.Horn))
                          .Replace("{Vehicle}", input.Key(Act.Vehicle)) : how;
        }

        public static string Progress(NetworkPlayer p)
        {
            if (!Has(p)) return "";
            Gig g = All[p.SideGig.Value];
            float v = Value(p);
            // For example, DriveTime at 0.3 against a goal of 0.5 reads "SO FAR SO GOOD", and at
            // 0.5 it reads "BLEW IT".
            if (g.Never) return v < g.Goal ? "SO FAR SO GOOD" : "BLEW IT";
            if (v >= g.Goal) return "DONE";
            if (g.Stat == PStat.Damage) return $"${v:N0}/${g.Goal:N0}";
            if (g.Stat == PStat.GaryTime) return $"{v:0}/{g.Goal:0}s";
            // Flooring keeps 11.9 thrown items showing 11/12, so the count never reads 12/12
            // before Done would agree.
            return $"{Mathf.FloorToInt(v)}/{g.Goal:0}";
        }
    }
}
