// Stand-in for Unity's Netcode for GameObjects (NetworkManager), written here from the game's callers; not the maker's code.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Unity.Netcode
{
    /// <summary>
    /// The session, in one process: a host is server and client at once; a client finds no host
    /// (no other process is reachable) and ends in the disconnect callback after the transport's attempts.
    /// </summary>
    public class NetworkManager : MonoBehaviour
    {
        public const ulong ServerClientId = 0;
        public static NetworkManager Singleton { get; private set; }

        public NetworkConfig NetworkConfig = new NetworkConfig();
        public Action<ConnectionApprovalRequest, ConnectionApprovalResponse> ConnectionApprovalCallback;
        public event Action<ulong> OnClientConnectedCallback;
        public event Action<ulong> OnClientDisconnectCallback;
        public event Action OnServerStarted;
        public event Action OnTransportFailure;

        [field: NonSerialized] public bool IsServer { get; private set; }
        [field: NonSerialized] public bool IsClient { get; private set; }
        public bool IsHost => IsServer && IsClient;
        [field: NonSerialized] public bool IsListening { get; private set; }
        [field: NonSerialized] public bool IsConnectedClient { get; private set; }
        [field: NonSerialized] public ulong LocalClientId { get; private set; }
        /// <summary>Why this client was let go (here: the transport found no host to connect to).</summary>
        [field: NonSerialized] public string DisconnectReason { get; private set; } = string.Empty;

        [NonSerialized] readonly Dictionary<ulong, NetworkClient> clients = new Dictionary<ulong, NetworkClient>();
        [NonSerialized] readonly List<ulong> clientIds = new List<ulong>();
        public IReadOnlyDictionary<ulong, NetworkClient> ConnectedClients => clients;
        public IReadOnlyList<ulong> ConnectedClientsIds => clientIds;

        [field: NonSerialized] public NetworkSpawnManager SpawnManager { get; } = new NetworkSpawnManager();
        [field: NonSerialized] public NetworkSceneManager SceneManager { get; private set; }
        [NonSerialized] CustomMessagingManager messaging;
        public CustomMessagingManager CustomMessagingManager => messaging ??= new CustomMessagingManager(this);

        // Server time runs on unscaled time from the start, as NGO's tick system does (a paused timeScale does not stop it).
        public NetworkTime ServerTime => new NetworkTime(IsListening ? Time.realtimeSinceStartupAsDouble - startedAt : 0d);

        [NonSerialized] double startedAt;
        [NonSerialized] bool shuttingDown;
        [NonSerialized] ulong lastClientId;
        [NonSerialized] NetworkTransport transport;

        /// <summary>What a joining client sends and the host's approval callback reads.</summary>
        public struct ConnectionApprovalRequest
        {
            public byte[] Payload;
            public ulong ClientNetworkId;
        }

        /// <summary>The approval callback's answer.</summary>
        public class ConnectionApprovalResponse
        {
            public bool Approved;
            public bool CreatePlayerObject;
            public string Reason;
        }

        internal override void OnEngineAdded()
        {
            Singleton = this;
            SceneManager = new NetworkSceneManager(this);
            // NGO keeps its NetworkManager across scene loads.
            if (transform.parent == null) DontDestroyOnLoad(gameObject);
            EngineLoop.FrameStarted += EarlyUpdate;
            EngineLoop.FrameEnded += PostLateUpdate;
        }

        internal override void OnEngineDestroyed()
        {
            Shutdown();
            EngineLoop.FrameStarted -= EarlyUpdate;
            EngineLoop.FrameEnded -= PostLateUpdate;
            if (Singleton == this) Singleton = null;
        }

        public bool StartHost()
        {
            if (IsListening || !StartTransport(true)) return false;
            IsServer = IsClient = IsListening = IsConnectedClient = true;
            LocalClientId = ServerClientId;
            var response = Approve(ServerClientId, NetworkConfig.ConnectionData);
            if (!response.Approved) Debug.LogWarning("You cannot decline the host connection. The connection was automatically approved.");
            response.Approved = true;
            Admit(ServerClientId, response);
            SpawnManager.SpawnSceneObjects();
            OnServerStarted?.Invoke();
            return true;
        }

        /// <summary>Starts calling a host; the transport reports the outcome (here: no host answers).</summary>
        public bool StartClient()
        {
            if (IsListening || !StartTransport(false)) return false;
            IsClient = IsListening = true;
            return true;
        }

        bool StartTransport(bool server)
        {
            transport = NetworkConfig.NetworkTransport;
            if (!transport)
            {
                Debug.LogError("No transport has been selected!");
                return false;
            }
            DisconnectReason = string.Empty;
            transport.DisconnectMessage = null;
            startedAt = Time.realtimeSinceStartupAsDouble;
            transport.OnTransportEvent += HandleTransportEvent;
            transport.Initialize(this);
            if (server ? transport.StartServer() : transport.StartClient()) return true;
            transport.OnTransportEvent -= HandleTransportEvent;
            transport.Shutdown();
            return false;
        }

        /// <summary>
        /// The stand-in's door for a second client in this one process (tests): it connects to the
        /// running host with this payload, the host's approval callback decides, and an approved
        /// client is admitted as NGO would (player object, connected and synchronized callbacks).
        /// </summary>
        public ConnectionApprovalResponse ConnectLocalClient(byte[] payload)
        {
            if (!IsServer) throw new InvalidOperationException("No host is listening in this process.");
            ulong id = ++lastClientId;
            var response = Approve(id, payload);
            if (!response.Approved) return response;
            Admit(id, response);
            SceneManager.RaiseSynchronizeComplete(id);
            return response;
        }

        ConnectionApprovalResponse Approve(ulong clientId, byte[] payload)
        {
            if (!NetworkConfig.ConnectionApproval || ConnectionApprovalCallback == null)
                return new ConnectionApprovalResponse { Approved = true, CreatePlayerObject = NetworkConfig.PlayerPrefab };
            var response = new ConnectionApprovalResponse();
            ConnectionApprovalCallback(new ConnectionApprovalRequest { ClientNetworkId = clientId, Payload = payload }, response);
            return response;
        }

        void Admit(ulong clientId, ConnectionApprovalResponse response)
        {
            clients[clientId] = new NetworkClient();
            clientIds.Add(clientId);
            if (response.CreatePlayerObject && NetworkConfig.PlayerPrefab)
                Instantiate(NetworkConfig.PlayerPrefab).GetComponent<NetworkObject>().SpawnAsPlayerObject(clientId);
            OnClientConnectedCallback?.Invoke(clientId);
        }

        /// <summary>Server: lets a client go; its objects are despawned (or handed to the server if DontDestroyWithOwner).</summary>
        public void DisconnectClient(ulong clientId, string reason)
        {
            if (!IsServer || clientId == ServerClientId || !clients.Remove(clientId)) return;
            clientIds.Remove(clientId);
            foreach (var o in new List<NetworkObject>(SpawnManager.SpawnedObjects.Values))
            {
                if (!o || o.OwnerClientId != clientId) continue;
                if (o.IsPlayerObject || !o.DontDestroyWithOwner) o.Despawn(true);
                else o.RemoveOwnership();
            }
            OnClientDisconnectCallback?.Invoke(clientId);
        }

        public void Shutdown(bool discardMessageQueue = false)
        {
            if (!IsListening || shuttingDown) return;
            shuttingDown = true;
            bool clientOnly = !IsServer;
            ulong me = LocalClientId;
            SceneManager.CancelLoad();
            SpawnManager.DespawnAll();
            transport.OnTransportEvent -= HandleTransportEvent;
            transport.Shutdown();
            IsServer = IsClient = IsListening = IsConnectedClient = false;
            clients.Clear();
            clientIds.Clear();
            LocalClientId = 0;
            shuttingDown = false;
            // A client that stops (or is stopped) hears of it as a disconnect.
            if (clientOnly) OnClientDisconnectCallback?.Invoke(me);
        }

        // Pumps the transport each frame, as NGO's early update does.
        void EarlyUpdate()
        {
            if (!IsListening) return;
            transport.EarlyUpdate();
            while (IsListening && transport.PollEvent(out ulong id, out ArraySegment<byte> payload, out float at) != NetworkEvent.Nothing)
                HandleTransportEvent(NetworkEvent.Data, id, payload, at);
        }

        void PostLateUpdate()
        {
            if (IsListening) transport.PostLateUpdate();
        }

        // No peer exists in this process, so only the local transport's own outcomes matter.
        void HandleTransportEvent(NetworkEvent e, ulong clientId, ArraySegment<byte> payload, float receiveTime)
        {
            if (e == NetworkEvent.TransportFailure)
            {
                OnTransportFailure?.Invoke();
                Shutdown();
            }
            else if (e == NetworkEvent.Disconnect && !IsServer)
            {
                DisconnectReason = transport.DisconnectMessage ?? string.Empty;
                Shutdown();
            }
        }
    }

    /// <summary>The NetworkManager's settings.</summary>
    [Serializable]
    public class NetworkConfig
    {
        public NetworkTransport NetworkTransport;
        public GameObject PlayerPrefab;
        public bool ConnectionApproval;
        public byte[] ConnectionData = new byte[0];
        public NetworkPrefabs Prefabs = new NetworkPrefabs();
    }

    /// <summary>The prefabs the session may spawn.</summary>
    [Serializable]
    public class NetworkPrefabs
    {
        List<NetworkPrefab> list = new List<NetworkPrefab>();
        public IReadOnlyList<NetworkPrefab> Prefabs => list;
        public void Add(NetworkPrefab networkPrefab) => list.Add(networkPrefab);
    }

    /// <summary>One registered prefab.</summary>
    [Serializable]
    public class NetworkPrefab
    {
        public GameObject Prefab;
    }

    /// <summary>A connected client as the server sees it.</summary>
    public class NetworkClient
    {
        public NetworkObject PlayerObject;
    }

    /// <summary>A point on the session's clock, in seconds.</summary>
    public struct NetworkTime
    {
        public NetworkTime(double time) => Time = time;
        public double Time { get; }
    }

    /// <summary>The spawned objects by NetworkObjectId.</summary>
    public class NetworkSpawnManager
    {
        public readonly Dictionary<ulong, NetworkObject> SpawnedObjects = new Dictionary<ulong, NetworkObject>();
        internal ulong LastId;

        // In-scene NetworkObjects (active, not yet spawned) are spawned by the server as the scene comes in.
        internal void SpawnSceneObjects()
        {
            foreach (var o in UnityEngine.Object.FindObjectsByType<NetworkObject>(FindObjectsSortMode.None))
                if (o && !o.IsSpawned) o.SpawnInScene();
        }

        // On shutdown everything is despawned; what was spawned at run time is destroyed.
        internal void DespawnAll()
        {
            foreach (var o in new List<NetworkObject>(SpawnedObjects.Values))
                if (o && o.IsSpawned) o.Despawn(!o.IsSceneObject);
            SpawnedObjects.Clear();
        }
    }
}
