/*
 * Prices and names for the damage invoice. Cost gives a flat price per kind, and any kind it
 * doesn't list falls to 0. ByImpact turns a price and a hit speed into a bill. Label gives the
 * invoice name: a few kinds have fixed names, and the rest are spelled out from the enum
 * identifier by Words. Billing tells callers whether the current shift state counts damage at all.
 */
using System.Text;
using UnityEngine;

namespace PelmeTec
{
    /// <summary>The city's price list for broken property, and the names it goes by on the
    /// invoice. Kinds priced at 0 are billed by the hit instead (dents, fender benders).</summary>
    public static class DamageCatalog
    {
        /// Damage is billed while the crew is on the clock: from dispatch to the drive home.
        public static bool Billing
        {
            get
            {
                var sm = ShiftManager.Instance;
                // False when there is no ShiftManager instance, and otherwise true only in these
                // four states, so damage done in the yard before dispatch or after the return is
                // never billed.
                return sm && sm.State.Value is ShiftState.Dispatching or ShiftState.IncidentActive or ShiftState.IncidentComplete or ShiftState.ReturnToYard;
            }
        }

        /// <summary>
        /// ByImpact builds on this price. It floors it at 100, scales it by speed/8 clamped to
        /// 0.5–2, and rounds to tens. A Tree (900) hit at 12 m/s gives 900 × 1.5 / 10 = 135, so
        /// 1350. A 0-priced kind at 2 m/s gives 100 × 0.5 / 10 = 5, so 50.
        /// </summary>
        public static int Cost(DamageKind k) => k switch
        {
            DamageKind.SawCuts => 250,
            DamageKind.Flames => 2500,
            DamageKind.Misc => 500,
            DamageKind.Streetlight => 1200,
            DamageKind.TrafficLight => 4500,
            DamageKind.ParkLight => 800,
            DamageKind.StreetSign => 300,
            DamageKind.Tree => 900,
            DamageKind.Fence => 350,
            DamageKind.Hedge => 200,
            DamageKind.Flagpole => 600,
            DamageKind.Billboard => 2000,
            DamageKind.Umbrella => 120,
            DamageKind.Memorial => 8000,
            DamageKind.Hydrant => 1500,
            DamageKind.TrashCan or DamageKind.RecyclingBin or DamageKind.NewspaperBox => 150,
            DamageKind.WheelieBin => 120,
            DamageKind.Dumpster => 900,
            DamageKind.Bench => 400,
            DamageKind.Planter => 250,
            DamageKind.TirePile or DamageKind.Pallet or DamageKind.BeachChair => 80,
            DamageKind.Boxes or DamageKind.SandwichBoard => 50,
            DamageKind.PowerBox => 3500,
            DamageKind.PortableToilet => 700,
            DamageKind.Shed => 1500,
            DamageKind.ParkedCar => 2200,
            DamageKind.ParkedVan or DamageKind.Pickup => 2500,
            DamageKind.Taxi => 2800,
            DamageKind.PoliceCar => 6000,
            DamageKind.Ambulance => 7000,
            DamageKind.FireTruck => 9000,
            DamageKind.GarbageTruck => 5000,
            DamageKind.Bus => 6500,
            DamageKind.Playground => 4000,
            DamageKind.Fountain => 3000,
            DamageKind.Mailbox or DamageKind.PorchLight => 300,
            DamageKind.ParkingMeter => 450,
            DamageKind.PhoneBooth => 1100,
            DamageKind.BusShelter => 1800,
            DamageKind.VendingMachine => 1300,
            DamageKind.FoodCart or DamageKind.Tacos or DamageKind.Noodles or DamageKind.Cafe or DamageKind.Bistro
                or DamageKind.Candy or DamageKind.Pizza or DamageKind.Diner or DamageKind.Donuts or DamageKind.Juice => 900,
            _ => 0,
        };

        /// A prop the truck hit: its price, more the harder the hit.
        public static int ByImpact(DamageKind k, float speed) =>
            Mathf.RoundToInt(Mathf.Max(Cost(k), 100) * Mathf.Clamp(speed / 8f, 0.5f, 2f) / 10f) * 10;

        /// <summary>
        /// Only these kinds have hand-written names; every other kind, including any added to the
        /// enum later, gets its identifier split into words.
        /// </summary>
        public static string Label(DamageKind k) => k switch
        {
            DamageKind.SawCuts => "Chainsaw work",
            DamageKind.Flames => "Fire damage",
            DamageKind.Misc => "Miscellaneous",
            DamageKind.PortableToilet => "Porta-potty",
            DamageKind.Tacos => "Taco stand",
            DamageKind.Noodles => "Noodle stand",
            DamageKind.Candy => "Candy stall",
            DamageKind.Juice => "Juice bar",
            _ => Words(k.ToString()),
        };

        // "TrafficLight" -> "Traffic light"
        static string Words(string name)
        {
            // The four extra characters of capacity are headroom for inserted spaces; the builder
            // grows if a name needs more.
            var sb = new StringBuilder(name.Length + 4);
            for (int i = 0; i < name.Length; i++)
            {
                // Index 0 is skipped so the leading capital stays. Each later capital becomes a
                // space plus its lowercase form, so "ParkedVan" becomes "Parked van".
                if (i > 0 && char.IsUpper(name[i])) sb.Append(' ').Append(char.ToLowerInvariant(name[i]));
                else sb.Append(name[i]);
            }
            return sb.ToString();
        }
    }
}
