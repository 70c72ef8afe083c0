// Stand-in for Unity Transport's NGO adapter (UnityTransport) and its relay data, written here from the game's callers; not the maker's code.
using System;
using Unity.Networking.Transport.Relay;
using UnityEngine;

namespace Unity.Netcode.Transports.UTP
{
    /// <summary>
    /// The UDP transport. Listening always works (nobody else can take the port in this process);
    /// calling a host gets no answer, so after MaxConnectAttempts tries of ConnectTimeoutMS each
    /// (on unscaled simulated time) it reports a disconnect.
    /// </summary>
    public class UnityTransport : NetworkTransport
    {
        // Where a client calls and where a server listens.
        string address = "127.0.0.1", listenAddress;
        ushort port = 7777;
        public int MaxConnectAttempts = 60;
        public int ConnectTimeoutMS = 1000;
        public int DisconnectTimeoutMS = 30000;
        [NonSerialized] RelayServerData relay;
        [NonSerialized] double giveUpAt = -1;

        public override ulong ServerClientId => 0;

        public void SetConnectionData(string ipv4Address, ushort port, string listenAddress = null)
        {
            address = ipv4Address;
            this.port = port;
            this.listenAddress = listenAddress;
        }

        public void SetRelayServerData(RelayServerData serverData) => relay = serverData;

        public override void Initialize(NetworkManager networkManager = null) { }

        public override bool StartServer() => true;

        public override bool StartClient()
        {
            giveUpAt = Time.realtimeSinceStartupAsDouble + MaxConnectAttempts * (ConnectTimeoutMS / 1000.0);
            return true;
        }

        // No host answers: once the attempts are spent, the connection is reported lost.
        protected override void OnEarlyUpdate()
        {
            if (giveUpAt < 0 || Time.realtimeSinceStartupAsDouble < giveUpAt) return;
            giveUpAt = -1;
            DisconnectMessage = "Failed to connect to server.";
            InvokeOnTransportEvent(NetworkEvent.Disconnect, ServerClientId, default, Time.realtimeSinceStartup);
        }

        public override NetworkEvent PollEvent(out ulong clientId, out ArraySegment<byte> payload, out float receiveTime)
        {
            clientId = 0;
            payload = default;
            receiveTime = Time.realtimeSinceStartup;
            return NetworkEvent.Nothing;
        }

        // No peer is ever connected, so there is nobody to send to or to drop.
        public override void Send(ulong clientId, ArraySegment<byte> payload, NetworkDelivery networkDelivery) { }
        public override ulong GetCurrentRtt(ulong clientId) => 0;
        public override void DisconnectRemoteClient(ulong clientId) { }
        public override void DisconnectLocalClient() => giveUpAt = -1;
        public override void Shutdown() => giveUpAt = -1;
    }
}

namespace Unity.Networking.Transport.Relay
{
    /// <summary>The relay endpoint of an allocation, as a transport takes it.</summary>
    public struct RelayServerData
    {
        internal RelayServerData(Guid allocationId, string connectionType)
        {
            AllocationId = allocationId;
            ConnectionType = connectionType;
        }

        internal Guid AllocationId { get; }
        internal string ConnectionType { get; }
    }
}
