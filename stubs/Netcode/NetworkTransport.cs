// Stand-in for Unity's Netcode for GameObjects (NetworkTransport), written here from the game's callers; not the maker's code.
using System;
using UnityEngine;

namespace Unity.Netcode
{
    /// <summary>What a transport reports.</summary>
    public enum NetworkEvent { Data, Connect, Disconnect, TransportFailure, Nothing }

    /// <summary>How a message is sent.</summary>
    public enum NetworkDelivery { Unreliable, UnreliableSequenced, Reliable }

    /// <summary>The layer under the NetworkManager that moves bytes to peers; the NetworkManager pumps it each frame.</summary>
    public abstract class NetworkTransport : MonoBehaviour
    {
        public delegate void TransportEventDelegate(NetworkEvent eventType, ulong clientId, ArraySegment<byte> payload, float receiveTime);
        public event TransportEventDelegate OnTransportEvent;

        // Why the transport dropped the connection; the NetworkManager hands it on as DisconnectReason.
        [NonSerialized] internal string DisconnectMessage;

        public abstract ulong ServerClientId { get; }
        public virtual bool IsSupported => true;

        public abstract void Initialize(NetworkManager networkManager = null);
        public abstract bool StartServer();
        public abstract bool StartClient();
        public abstract NetworkEvent PollEvent(out ulong clientId, out ArraySegment<byte> payload, out float receiveTime);
        public abstract void Send(ulong clientId, ArraySegment<byte> payload, NetworkDelivery networkDelivery);
        public abstract ulong GetCurrentRtt(ulong clientId);
        public abstract void DisconnectRemoteClient(ulong clientId);
        public abstract void DisconnectLocalClient();
        public abstract void Shutdown();

        protected void InvokeOnTransportEvent(NetworkEvent eventType, ulong clientId, ArraySegment<byte> payload, float receiveTime)
            => OnTransportEvent?.Invoke(eventType, clientId, payload, receiveTime);

        public void EarlyUpdate() => OnEarlyUpdate();
        public void PostLateUpdate() => OnPostLateUpdate();
        protected virtual void OnEarlyUpdate() { }
        protected virtual void OnPostLateUpdate() { }
    }
}
