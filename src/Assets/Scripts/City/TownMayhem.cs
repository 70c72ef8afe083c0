using System.Collections.Generic;
using TMPro;
using Unity.Netcode;
using UnityEngine;

namespace PelmeTec
{
    /// <summary>Host truth for city-wide WorkTruck mayhem. Fallen poles and knocked people are
    /// networked so everyone sees the same wreckage.</summary>
    public partial class TownMayhem : NetworkBehaviour
    {
        public StreetPole[] Poles;
        public Civilian[] Civilians;
        /// <summary>
        /// Each entry packs a pole id above the low byte and its fall heading in the low byte; see
        /// LocalPoleHit.
        /// </summary>
        public NetworkList<int> Fallen;

        public static TownMayhem Instance { get; private set; }
        public int CiviliansKnocked => knocked.Value;
        private readonly NetworkVariable<int> knocked = new NetworkVariable<int>();
        private ShiftState lastState;
        private ulong curTruckOwner = ulong.MaxValue;
        private readonly Dictionary<ulong, float> recentTruckOwners = new Dictionary<ulong, float>();

        private void Awake()
        {
            Instance = this;
            // Built in Awake so the list exists before the object spawns and its network state is
            // synced.
            Fallen = new NetworkList<int>();
        }

        public override void OnNetworkSpawn()
        {
            Instance = this;
            Fallen.OnListChanged += OnFallenChanged;
            // Poles already down when this machine joins drop without animation.
            foreach (var packed in Fallen) Apply(packed, false);
            var shift = ShiftManager.Instance;
            // Seeded from the current state so Update does not read the first frame as a change.
            if (shift) lastState = shift.State.Value;
        }

        public override void OnNetworkDespawn()
        {
            Fallen.OnListChanged -= OnFallenChanged;
            if (Instance == this) Instance = null;
        }

        /// <summary>Every machine: a pole the host recorded falls (the hitter's already lies down); a
        /// cleared list stands them all back up.</summary>
        private void OnFallenChanged(NetworkListEvent<int> e)
        {
            if (e.Type == NetworkListEvent<int>.EventType.Add) Apply(e.Value, true);
            else if (e.Type == NetworkListEvent<int>.EventType.Clear) foreach (var p in Poles) if (p) p.Restore();
        }

        private void Apply(int packed, bool animate)
        {
            // The shift recovers the id; the low byte is the heading in 1.40625 degree steps,
            // which is 360/256.
            int i = packed >> 8;
            if (i >= 0 && i < Poles.Length && Poles[i]) Poles[i].Fall((packed & 255) * 1.40625f, animate);
        }

        public bool IsFallen(int id)
        {
            foreach (var packed in Fallen) if (packed >> 8 == id) return true;
            return false;
        }

        /// <summary>The cab hit a standing pole: it falls here at once and the host is asked to record it.
        /// The host only accepts the hit from the current truck owner or one that owned it moments ago.</summary>
        public void LocalPoleHit(StreetPole pole, Vector3 dir)
        {
            if (!pole || pole.Fallen) return;
            // Heading in the XZ plane, 0 along +Z and 90 along +X, wrapped into [0, 360).
            float deg = Mathf.Repeat(Mathf.Atan2(dir.x, dir.z) * Mathf.Rad2Deg, 360);
            // Example: pole 5 hit toward +X gives 90 / 1.40625 = 64, so packed is 5 * 256 + 64 =
            // 1344. A heading near 360 rounds to 256, and the mask wraps it to 0.
            int packed = (pole.Id << 8) | (Mathf.RoundToInt(deg / 1.40625f) & 255);
            // Falls from the quantized angle so this machine shows the same angle the others will.
            pole.Fall((packed & 255) * 1.40625f, true);
            PoleHitRpc(packed);
        }

        [Rpc(SendTo.Server)]
        private void PoleHitRpc(int packed, RpcParams rp = default)
        {
            var truck = WorkTruck.Instance;
            ulong sender = rp.Receive.SenderClientId;
            // Other senders are refused unless the grace window Update opened for them is still
            // running.
            if (!truck || (sender != truck.OwnerClientId &&
                           (!recentTruckOwners.TryGetValue(sender, out float until) || Time.time >= until))) return;
            int i = packed >> 8;
            // A pole already recorded is ignored, so damage is charged once per pole.
            if (i < 0 || i >= Poles.Length || IsFallen(i)) return;
            Fallen.Add(packed);
            if (ShiftManager.Instance && Poles[i])
                ShiftManager.Instance.AddDamage(Poles[i].Kind, truck.Driver);
        }

        /// <summary>Knocks a civilian here and mirrors the same reaction to everyone else.</summary>
        public void LocalKnock(Civilian c, Vector3 launch, bool byCrew = true)
        {
            int id = System.Array.IndexOf(Civilians, c);
            if (id < 0 || !c.CanKnock) return;
            // The line is picked once and sent along so every machine plays the same one.
            int line = Random.Range(0, 4);
            KnockHere(id, launch, line, byCrew);
            KnockRpc(id, launch, line, byCrew);
        }

        [Rpc(SendTo.NotMe)]
        private void KnockRpc(int id, Vector3 launch, int line, bool byCrew)
        {
            // Checked again because the index comes over the network and the civilian may already
            // be down on this machine.
            if (id < 0 || id >= Civilians.Length || !Civilians[id] || !Civilians[id].CanKnock) return;
            KnockHere(id, launch, line, byCrew);
        }

        /// <summary>Run the ragdoll; only crew hits count toward the tally and get an incident photo.</summary>
        private void KnockHere(int id, Vector3 launch, int line, bool byCrew)
        {
            Civilians[id].Knock(launch, line);
            if (!byCrew) return;
            // Only the host writes the networked tally; the photo is taken on every machine.
            if (IsServer) knocked.Value++;
            IncidentPhotos.Snap(Civilians[id].transform.position + Vector3.up,
                                "MEMBER OF THE PUBLIC", 3500);
        }

        private void Update()
        {
            // Spawned server instance only.
            if (!IsServer || !IsSpawned) return;
            var truck = WorkTruck.Instance;
            if (truck && truck.OwnerClientId != curTruckOwner)
            {
                // A previous owner may still have a pole hit rpc in flight for a moment after seat handoff.
                recentTruckOwners[curTruckOwner] = Time.time + 1.5f;
                curTruckOwner = truck.OwnerClientId;
            }
            var shift = ShiftManager.Instance;
            if (!shift) return;
            var cur = shift.State.Value;
            if (cur == lastState) return;
            // Entering Starting resets the wreckage: poles stand up through the Clear event, and
            // props that were hit go home.
            if (cur == ShiftState.Starting)
            {
                if (Fallen.Count > 0) Fallen.Clear();
                foreach (var prop in StreetProp.All)
                    if (prop && prop.IsSpawned && prop.Hits > 0) prop.ServerRespawnHome();
            }
            lastState = cur;
        }
    }
}
