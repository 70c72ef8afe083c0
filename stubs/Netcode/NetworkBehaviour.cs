// Stand-in for Unity's Netcode for GameObjects (NetworkBehaviour), written here from the game's callers; not the maker's code.
using System;
using UnityEngine;

namespace Unity.Netcode
{
    /// <summary>A script on a NetworkObject: its role (server, owner...) and the network spawn events.</summary>
    public abstract class NetworkBehaviour : MonoBehaviour
    {
        [NonSerialized] NetworkObject networkObject;

        public NetworkObject NetworkObject
        {
            get
            {
                if (!networkObject) networkObject = GetComponentInParent<NetworkObject>(true);
                return networkObject;
            }
        }

        public NetworkManager NetworkManager => NetworkManager.Singleton;
        public bool IsServer => NetworkManager && NetworkManager.IsServer;
        public bool IsOwner => NetworkObject && NetworkObject.IsOwner;
        public bool IsSpawned => NetworkObject && NetworkObject.IsSpawned;
        public ulong OwnerClientId => NetworkObject ? NetworkObject.OwnerClientId : NetworkManager.ServerClientId;
        public ulong NetworkObjectId => NetworkObject ? NetworkObject.NetworkObjectId : 0;

        public virtual void OnNetworkSpawn() { }
        public virtual void OnNetworkDespawn() { }
        public virtual void OnGainedOwnership() { }
        public virtual void OnLostOwnership() { }

        // A spawned object's behaviour being destroyed despawns the object first, as NGO does.
        public virtual void OnDestroy()
        {
            var o = NetworkObject;
            if (o && o.IsSpawned) o.DespawnNow();
        }
    }
}
