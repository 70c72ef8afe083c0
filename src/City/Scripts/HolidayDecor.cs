using UnityEngine;

namespace PelmeTec
{
    /// <summary>
    /// Seasonal decorations: shows the decor set for the current holiday and hides
    /// the rest. Low decor colliders are set to ignore the work truck's colliders.
    /// </summary>
    public class HolidayDecor : MonoBehaviour
    {
        /// <summary>Decor colliders at least this tall keep colliding with the work
        /// truck; lower ones are ignored by it.</summary>
        const float TruckIgnoreBelow = 1.3f;
        WorkTruck truckSeen;

        [System.Serializable]
        public struct Entry { public Holiday Holiday; public GameObject Root; }
        public Entry[] Entries;
        /// <summary>
        /// 255 matches no real holiday, so the first Refresh always applies.
        /// </summary>
        public Holiday Showing { get; private set; } = (Holiday)255;   // "never applied"

        public static HolidayDecor Instance { get; private set; }

        void OnEnable()
        {
            Instance = this;
            Holidays.Changed += Refresh;
            Refresh();
        }

        void OnDisable()
        {
            Holidays.Changed -= Refresh;
            if (Instance == this) Instance = null;
        }

        void Refresh()
        {
            var on = Holidays.Current;
            if (on == Showing) return;
            Showing = on;
            foreach (var e in Entries)
                if (e.Root) e.Root.SetActive(e.Holiday == on
                    // Decor under the menu crew stays hidden in demo builds.
                    && !(Demo.Build && e.Root.GetComponentInParent<MenuCrew>(true)));
            // The newly shown decor has new low colliders, so the next Update re-runs the ignore
            // pass even for the same truck.
            truckSeen = null;
        }

        /// <summary>Once per work truck: its colliders ignore the low colliders of the
        /// active decor.</summary>
        void Update()
        {
            var truck = WorkTruck.Instance;
            // Runs once per truck instance, and again after each Refresh.
            if (!truck || truck == truckSeen) return;
            truckSeen = truck;
            var truckColliders = truck.GetComponentsInChildren<Collider>();
            foreach (var e in Entries)
            {
                // Hidden decor is skipped. Its colliders are covered when it is shown, because
                // Refresh clears truckSeen.
                if (!e.Root || !e.Root.activeInHierarchy) continue;
                foreach (var decorCol in e.Root.GetComponentsInChildren<Collider>())
                {
                    // This is the height of the world-space bounds. A 1 m bench is ignored by the
                    // truck, while a 2 m tree still blocks it. Triggers are left alone.
                    if (decorCol.isTrigger || decorCol.bounds.size.y >= TruckIgnoreBelow)
                        continue;
                    foreach (var tc in truckColliders)
                        if (!tc.isTrigger) Physics.IgnoreCollision(decorCol, tc, true);
                }
            }
        }
    }
}
