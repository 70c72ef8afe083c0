// Stand-in for Unity's Netcode for GameObjects (NetworkObjectReference), written here from the game's callers; not the maker's code.
using System;

namespace Unity.Netcode
{
    /// <summary>A spawned NetworkObject by id, as RPCs pass it.</summary>
    public struct NetworkObjectReference
    {
        readonly ulong id;

        public NetworkObjectReference(NetworkObject networkObject)
        {
            if (!networkObject) throw new ArgumentNullException(nameof(networkObject));
            if (!networkObject.IsSpawned) throw new ArgumentException("NetworkObjectReference can only be created from spawned NetworkObjects.");
            id = networkObject.NetworkObjectId;
        }

        /// <summary>The object, if it is still spawned.</summary>
        public bool TryGet(out NetworkObject networkObject, NetworkManager networkManager = null)
        {
            networkObject = null;
            if (!networkManager) networkManager = NetworkManager.Singleton;
            return networkManager && networkManager.SpawnManager.SpawnedObjects.TryGetValue(id, out networkObject);
        }

        public static implicit operator NetworkObjectReference(NetworkObject networkObject) => new NetworkObjectReference(networkObject);
    }
}
