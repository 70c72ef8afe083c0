/*
 * Adapts Steam's peer-to-peer networking sockets to Unity Netcode's transport interface.
 * StartServer or StartClient first calls Begin, which registers the status callback and creates a
 * single poll group, and each connection opened or accepted is added to that group and recorded in
 * a dictionary keyed by 64-bit Steam id. PollEvent turns queued status changes into Connect and
 * Disconnect events before handing out received messages, one event per call. Send, GetCurrentRtt
 * and the disconnect methods look up connections in the same dictionary, and Shutdown releases
 * what Begin and the start methods created.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Steamworks;
using Unity.Netcode;
using UnityEngine;

namespace PelmeTec {
    public class SteamTransport : NetworkTransport {
        /// <summary>
        /// On the server this holds one entry per remote Steam id; on a client it holds only the
        /// host's connection, keyed by hostId.
        /// </summary>
        readonly Dictionary<ulong, HSteamNetConnection> connections = new Dictionary<ulong, HSteamNetConnection>();
        /// <summary>
        /// Steam's callback only enqueues here; the queue is drained inside PollEvent, so the
        /// connection dictionary is changed only on the polling path.
        /// </summary>
        readonly Queue<SteamNetConnectionStatusChangedCallback_t> statusQueue = new Queue<SteamNetConnectionStatusChangedCallback_t>();
        /// <summary>
        /// Native message pointers from the last poll-group receive; those from receivedNext up to
        /// receivedCount are not yet released and must be, either by PollEvent as each is read or
        /// by Shutdown.
        /// </summary>
        readonly IntPtr[] received = new IntPtr[ReceiveBatch];
        const int ReceiveBatch = 64;
        int receivedCount, receivedNext;
        /// <summary>
        /// Shared by every Data event, so a payload segment is only valid until the next message is
        /// read; a 3000-byte message grows it to 4096.
        /// </summary>
        byte[] buffer = new byte[2048];
        HSteamListenSocket listenSocket = HSteamListenSocket.Invalid;
        HSteamNetPollGroup pollGroup = HSteamNetPollGroup.Invalid;
        Callback<SteamNetConnectionStatusChangedCallback_t> statusCallback;
        ulong hostId;
        bool isServer;

        /// <summary>
        /// The host's 64-bit Steam id, read by StartClient as the connection target.
        /// </summary>
        public ulong ConnectToSteamID;
        /// <summary>
        /// On a client, TryGet maps this 0 to hostId so Netcode can address the host without
        /// knowing its Steam id.
        /// </summary>
        public override ulong ServerClientId { get { return 0; } }
        public override bool IsSupported { get { return SteamPlatform.On; } }

        public override void Initialize(NetworkManager networkManager = null) {}

        public override bool StartServer() {
            if (!Begin()) { return false; }
            isServer = true;
            // isServer is already set when this runs, so a false return still leaves the transport
            // in server mode.
            listenSocket = SteamNetworkingSockets.CreateListenSocketP2P(0, 0, null);
            Debug.Log("[SteamTransport] listening as " + SteamUser.GetSteamID());
            return listenSocket != HSteamListenSocket.Invalid;
        }

        public override bool StartClient() {
            if (!Begin()) { return false; }
            isServer = false;
            hostId = ConnectToSteamID;
            SteamNetworkingIdentity id = default(SteamNetworkingIdentity);
            id.SetSteamID64(hostId);
            // The connection begins in the Connecting state; Netcode's Connect event comes later
            // from PollEvent, once the status reaches Connected.
            HSteamNetConnection conn = SteamNetworkingSockets.ConnectP2P(ref id, 0, 0, null);
            if (conn == HSteamNetConnection.Invalid) {
                Debug.LogWarning("[SteamTransport] Steam refused a connection to " + hostId
                    + (hostId == SteamUser.GetSteamID().m_SteamID ? " (that's this Steam account)" : ""));
                return false;
            }
            // Joining the poll group here means the host's messages arrive through
            // ReceiveMessagesOnPollGroup like the server's.
            SteamNetworkingSockets.SetConnectionPollGroup(conn, pollGroup);
            connections[hostId] = conn;
            Debug.Log("[SteamTransport] connecting to " + hostId);
            return true;
        }

        /// <summary>
        /// Safe to call repeatedly: the callback and poll group are created only while unset, so a
        /// second start reuses them. Returns false only when Steam is unavailable.
        /// </summary>
        bool Begin() {
            if (!SteamPlatform.On) { return false; }
            if (statusCallback == null) { statusCallback = Callback<SteamNetConnectionStatusChangedCallback_t>.Create(statusQueue.Enqueue); }
            if (pollGroup == HSteamNetPollGroup.Invalid) { pollGroup = SteamNetworkingSockets.CreatePollGroup(); }
            return true;
        }

        public override NetworkEvent PollEvent(out ulong clientId, out ArraySegment<byte> payload, out float receiveTime) {
            receiveTime = Time.realtimeSinceStartup;
            payload = default(ArraySegment<byte>);

            // Status changes take precedence over data. Only one event leaves per call, so
            // remaining statuses wait for the next poll; accepted Connecting states produce no
            // event and the loop continues.
            while (statusQueue.Count > 0) {
                SteamNetConnectionStatusChangedCallback_t c = statusQueue.Dequeue();
                ulong id = c.m_info.m_identityRemote.GetSteamID64();
                switch (c.m_info.m_eState) {
                    case ESteamNetworkingConnectionState.k_ESteamNetworkingConnectionState_Connecting:
                        // Accepting here means any Steam account that learns our id can connect.
                        if (isServer && c.m_info.m_hListenSocket == listenSocket
                            && SteamNetworkingSockets.AcceptConnection(c.m_hConn) == EResult.k_EResultOK) {
                            SteamNetworkingSockets.SetConnectionPollGroup(c.m_hConn, pollGroup);
                            // A peer reconnecting while its old connection is still open: close the
                            // stale connection and report it as a disconnect.
                            HSteamNetConnection old;
                            // Returning here leaves the new connection accepted but unrecorded;
                            // its later Connected status stores it under the same id and reports
                            // Connect, so Netcode sees Disconnect then Connect.
                            if (connections.TryGetValue(id, out old) && old != c.m_hConn) {
                                Debug.Log("[SteamTransport] " + id + " reconnected: dropping their old connection");
                                connections.Remove(id);
                                SteamNetworkingSockets.CloseConnection(old, 0, "Reconnected", false);
                                clientId = id;
                                return NetworkEvent.Disconnect;
                            }
                            connections[id] = c.m_hConn;
                        }
                        break;
                    case ESteamNetworkingConnectionState.k_ESteamNetworkingConnectionState_Connected:
                        connections[id] = c.m_hConn;
                        // A client reports its only peer, the host, as ServerClientId rather than
                        // the host's Steam id.
                        clientId = isServer ? id : ServerClientId;
                        return NetworkEvent.Connect;
                    case ESteamNetworkingConnectionState.k_ESteamNetworkingConnectionState_ClosedByPeer:
                    case ESteamNetworkingConnectionState.k_ESteamNetworkingConnectionState_ProblemDetectedLocally:
                        Debug.Log("[SteamTransport] connection to " + id + " ended: " + c.m_info.m_eState + " (" + c.m_info.m_szEndDebug + ")");
                        SteamNetworkingSockets.CloseConnection(c.m_hConn, 0, null, false);
                        HSteamNetConnection current;
                        // If the id already maps to a newer connection, this closed one was
                        // replaced by a reconnect, so it is closed without reporting that peer as
                        // gone.
                        if (connections.TryGetValue(id, out current) && current != c.m_hConn) { break; }
                        connections.Remove(id);
                        clientId = isServer ? id : ServerClientId;
                        return NetworkEvent.Disconnect;
                }
            }

            // The batch is refilled only after every pointer from the previous one is read; a
            // negative result from Steam is clamped to 0 so nothing is read.
            if (receivedNext >= receivedCount && pollGroup != HSteamNetPollGroup.Invalid) {
                receivedNext = 0;
                receivedCount = Mathf.Max(0, SteamNetworkingSockets.ReceiveMessagesOnPollGroup(pollGroup, received, ReceiveBatch));
            }
            if (receivedNext < receivedCount) {
                IntPtr ptr = received[receivedNext++];
                SteamNetworkingMessage_t m = Marshal.PtrToStructure<SteamNetworkingMessage_t>(ptr);
                int size = m.m_cbSize;
                if (buffer.Length < size) { buffer = new byte[Mathf.NextPowerOfTwo(size)]; }
                Marshal.Copy(m.m_pData, buffer, 0, size);
                // The native message is released right after the copy; payload refers only to the
                // managed buffer.
                SteamNetworkingMessage_t.Release(ptr);
                payload = new ArraySegment<byte>(buffer, 0, size);
                // The sender's Steam id matches the dictionary keys, so Netcode can reply through
                // Send with the same id.
                clientId = isServer ? m.m_identityPeer.GetSteamID64() : ServerClientId;
                return NetworkEvent.Data;
            }
            clientId = 0;
            return NetworkEvent.Nothing;
        }

        /// <summary>
        /// Maps Netcode's client-side server id to the host's Steam id before the dictionary
        /// lookup; server lookups use the id as given.
        /// </summary>
        bool TryGet(ulong clientId, out HSteamNetConnection conn) {
            if (!isServer && clientId == ServerClientId) { clientId = hostId; }
            return connections.TryGetValue(clientId, out conn);
        }

        public override void Send(ulong clientId, ArraySegment<byte> segment, NetworkDelivery delivery) {
            HSteamNetConnection conn;
            if (!TryGet(clientId, out conn)) { return; }
            // Only the two unreliable delivery types send unreliably; every other type is sent
            // reliably. Both skip Nagle batching.
            int flags = delivery == NetworkDelivery.Unreliable || delivery == NetworkDelivery.UnreliableSequenced
                ? Constants.k_nSteamNetworkingSend_UnreliableNoNagle : Constants.k_nSteamNetworkingSend_ReliableNoNagle;
            // Pinning keeps the managed array in place while Steam reads from a raw pointer; the
            // finally frees the pin even if sending throws.
            GCHandle pin = GCHandle.Alloc(segment.Array, GCHandleType.Pinned);
            try {
                EResult err = SteamNetworkingSockets.SendMessageToConnection(conn,
                    pin.AddrOfPinnedObject() + segment.Offset, (uint)segment.Count, flags, out _);
                // NoConnection is left unlogged, so sends to a peer that has already gone stay
                // quiet.
                if (err != EResult.k_EResultOK && err != EResult.k_EResultNoConnection) {
                    Debug.LogWarning("[SteamTransport] send to " + clientId + " failed: " + err);
                }
            } finally { pin.Free(); }
        }

        public override ulong GetCurrentRtt(ulong clientId) {
            HSteamNetConnection conn;
            if (!TryGet(clientId, out conn)) { return 0; }
            SteamNetConnectionRealTimeStatus_t status = default(SteamNetConnectionRealTimeStatus_t);
            SteamNetConnectionRealTimeLaneStatus_t lanes = default(SteamNetConnectionRealTimeLaneStatus_t);
            if (SteamNetworkingSockets.GetConnectionRealTimeStatus(conn, ref status, 0, ref lanes) != EResult.k_EResultOK
                || status.m_nPing <= 0) { return 0; }
            return (ulong)status.m_nPing;
        }

        public override void DisconnectRemoteClient(ulong clientId) {
            HSteamNetConnection conn;
            if (!connections.TryGetValue(clientId, out conn)) { return; }
            SteamNetworkingSockets.CloseConnection(conn, 0, "Disconnected", true);
            connections.Remove(clientId);
        }

        public override void DisconnectLocalClient() {
            HSteamNetConnection conn;
            if (TryGet(ServerClientId, out conn)) { SteamNetworkingSockets.CloseConnection(conn, 0, "Disconnected", true); }
            // Runs even when no connection was found, so the host entry is dropped either way.
            connections.Remove(hostId);
        }

        public override void Shutdown() {
            if (!SteamPlatform.On) { return; }
            // Releases pointers fetched but not yet handed out, so no native message is left held.
            while (receivedNext < receivedCount) { SteamNetworkingMessage_t.Release(received[receivedNext++]); }
            receivedCount = receivedNext = 0;
            foreach (HSteamNetConnection conn in connections.Values) { SteamNetworkingSockets.CloseConnection(conn, 0, "Shutdown", true); }
            connections.Clear();
            if (listenSocket != HSteamListenSocket.Invalid) { SteamNetworkingSockets.CloseListenSocket(listenSocket); }
            listenSocket = HSteamListenSocket.Invalid;
            if (pollGroup != HSteamNetPollGroup.Invalid) { SteamNetworkingSockets.DestroyPollGroup(pollGroup); }
            pollGroup = HSteamNetPollGroup.Invalid;
            // Disposing stops further status callbacks before the queue is cleared, so no stale
            // event reaches the next session.
            if (statusCallback != null) { statusCallback.Dispose(); statusCallback = null; }
            statusQueue.Clear();
            isServer = false;
        }
    }
}
