// Stand-in for Unity's Netcode for GameObjects (NetworkObject), written here from the game's callers; not the maker's code.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Unity.Netcode
{
    /// <summary>A networked object: the server spawns it, gives it an id and an owner, and despawns it.</summary>
    public class NetworkObject : MonoBehaviour
    {
        /// <summary>Prefab setting: when its owner leaves, the object goes to the server instead of being destroyed.</summary>
        public bool DontDestroyWithOwner;

        [field: NonSerialized] public ulong NetworkObjectId { get; private set; }
        [field: NonSerialized] public ulong OwnerClientId { get; private set; }
        [field: NonSerialized] public bool IsSpawned { get; private set; }
        [field: NonSerialized] internal bool IsPlayerObject { get; private set; }
        [field: NonSerialized] internal bool DestroyWithScene { get; private set; }
        [NonSerialized] internal bool IsSceneObject;

        public NetworkManager NetworkManager => NetworkManager.Singleton;
        public bool IsOwner => NetworkManager && OwnerClientId == NetworkManager.LocalClientId;

        public void Spawn(bool destroyWithScene = false) => SpawnNow(NetworkManager.ServerClientId, false, destroyWithScene);
        public void SpawnAsPlayerObject(ulong clientId, bool destroyWithScene = false) => SpawnNow(clientId, true, destroyWithScene);

        internal void SpawnInScene()
        {
            IsSceneObject = true;
            SpawnNow(NetworkManager.ServerClientId, false, true);
        }

        void SpawnNow(ulong owner, bool player, bool destroyWithScene)
        {
            var nm = NetworkManager;
            if (!nm || !nm.IsListening) throw new InvalidOperationException("NetworkManager is not listening, start a server or host before spawning objects");
            if (IsSpawned) throw new InvalidOperationException("Object is already spawned");
            NetworkObjectId = ++nm.SpawnManager.LastId;
            OwnerClientId = owner;
            IsPlayerObject = player;
            DestroyWithScene = destroyWithScene;
            IsSpawned = true;
            nm.SpawnManager.SpawnedObjects[NetworkObjectId] = this;
            if (player && nm.ConnectedClients.TryGetValue(owner, out var client)) client.PlayerObject = this;
            foreach (var b in Behaviours())
                if (b && b.gameObject.activeInHierarchy) Raise(b.OnNetworkSpawn);
        }

        /// <summary>Raises OnNetworkDespawn, forgets the object and (by default) destroys it.</summary>
        public void Despawn(bool destroy = true)
        {
            if (!IsSpawned) return;
            DespawnNow();
            if (destroy) Destroy(gameObject);
        }

        internal void DespawnNow()
        {
            IsSpawned = false;
            var nm = NetworkManager;
            if (nm)
            {
                nm.SpawnManager.SpawnedObjects.Remove(NetworkObjectId);
                if (IsPlayerObject && nm.ConnectedClients.TryGetValue(OwnerClientId, out var client) && client.PlayerObject == this)
                    client.PlayerObject = null;
            }
            foreach (var b in Behaviours()) Raise(b.OnNetworkDespawn);
        }

        public void ChangeOwnership(ulong newOwnerClientId)
        {
            ulong was = OwnerClientId;
            if (!IsSpawned || was == newOwnerClientId) return;
            OwnerClientId = newOwnerClientId;
            ulong me = NetworkManager.LocalClientId;
            foreach (var b in Behaviours())
            {
                if (was == me) Raise(b.OnLostOwnership);
                if (newOwnerClientId == me) Raise(b.OnGainedOwnership);
            }
        }

        public void RemoveOwnership() => ChangeOwnership(NetworkManager.ServerClientId);

        // A spawned object destroyed outright is despawned first, as NGO does on the server.
        internal override void OnEngineDestroyed()
        {
            if (IsSpawned) DespawnNow();
        }

        // This object's behaviours: those under it whose nearest NetworkObject it is.
        List<NetworkBehaviour> Behaviours()
        {
            var list = new List<NetworkBehaviour>();
            foreach (var b in GetComponentsInChildren<NetworkBehaviour>(true))
                if (b && b.NetworkObject == this) list.Add(b);
            return list;
        }

        // As in NGO, one behaviour's exception is logged and the others still hear the event.
        static void Raise(Action handler)
        {
            try
            {
                handler();
            }
            catch (Exception e)
            {
                Debug.LogException(e);
            }
        }
    }
}
