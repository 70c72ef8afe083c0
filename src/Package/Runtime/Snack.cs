using UnityEngine;

namespace PelmeTec
{
    /// <summary>
    /// A snack that rolls an effect when eaten, biased towards its own likely effects.
    /// </summary>
    public class Snack : MonoBehaviour
    {
        public SnackEffect[] Likely = { SnackEffect.Zoomies };

        // The HUD's names: no effect, and the first effect that works against the crew (its chip turns red from here on).
        public const SnackEffect None = SnackEffect.None, EnergyDrink = SnackEffect.Burps;

        /// <summary>75% one of the snack's own effects, 25% anything in the pool.</summary>
        public SnackEffect Roll()
        {
            // A null or empty Likely always falls through to the whole pool.
            if (Likely != null && Likely.Length > 0 && Random.value < 0.75f)
                return Likely[Random.Range(0, Likely.Length)];
            // The integer Random.Range excludes 11, so this picks enum values 1 through 10.
            return (SnackEffect)Random.Range(1, 11);
        }

        public static string Label(SnackEffect e)
        {
            switch (e)
            {
                case SnackEffect.Zoomies:     return "ZOOMIES";
                case SnackEffect.Bobblehead:  return "BOBBLEHEAD";
                case SnackEffect.MoonLegs:    return "MOON LEGS";
                case SnackEffect.Burps:       return "THE BURPS";
                case SnackEffect.FoodComa:    return "FOOD COMA";
                case SnackEffect.Hiccups:     return "HICCUPS";
                case SnackEffect.Blurry:      return "BLURRY VISION";
                case SnackEffect.Backwards:   return "BRAIN FREEZE: CONTROLS REVERSED";
                case SnackEffect.Butterfingers: return "BUTTERFINGERS";
                case SnackEffect.Dizzy:       return "DIZZY";
            }
            // Any value not listed, None included, gets an empty label.
            return "";
        }
    }
}
