using System.Collections.Generic;
using UnityEngine;

namespace PelmeTec
{
    /// <summary>Trash Spill: bags strewn over the street, every one into the skip (its
    /// CollectionZone, child "Skip/SkipZone"). Progress/Required count the bags.</summary>
    public class TrashIncident : IncidentBase
    {
        public GameObject[] BagPrefabs;
        [Tooltip("Bags for a crew of one; each extra worker adds two.")]
        public int Bags = 6;
        public float Scatter = 6f;

        readonly List<Grabbable> bags = new List<Grabbable>();

        protected override void OnServerBegin(int playerCount)
        {
            bags.Clear();
            ClearLost();
            var rnd = new System.Random(GetInstanceID());
            int n = Bags + 2 * (playerCount - 1);
            for (int i = 0; i < n; i++)
            {
                Vector3 at = transform.position + new Vector3((float)rnd.NextDouble() * 2f - 1f, 0f, (float)rnd.NextDouble() * 2f - 1f) * Scatter + Vector3.up * 0.6f;
                var g = ServerSpawnItem(BagPrefabs[i % BagPrefabs.Length], at, Quaternion.Euler(0f, (float)rnd.NextDouble() * 360f, 0f), true);
                if (g) bags.Add(g);
            }
            Stage.Value = 0;
            Progress.Value = 0;
            Required.Value = bags.Count;
        }

        /// Server: the skip took a loose piece of trash. The spill's own bags count.
        public void ServerCollect(Grabbable g)
        {
            if (!Running.Value || g.Collected) return;
            g.Collected = true;
            if (bags.Remove(g)) Progress.Value++;
            ServerRetire(g, 0.5f, true);
        }

        protected override void OnServerEnd()
        {
            foreach (var g in bags) if (g) g.IsObjective = false;   // what's left is just litter now
            bags.Clear();
        }

        void Update()
        {
            if (IsServer && Running.Value) ServerRecoverLost(bags, null);
        }

        public override string ProgressText => $"BAGS IN THE SKIP: {Progress.Value}/{Required.Value}";
        public override string CurrentObjective => IsCompleteClient ? "Technically finished." : "Get every bag into the skip. Throwing counts.";
    }
}
