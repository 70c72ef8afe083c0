/*
 * Serves as one host-side transport over two: Steam sockets and Unity Transport. Initialize sets
 * up both and hooks the relay's events, recording each relay client id on connect. Send, RTT and
 * disconnect then pick a transport by that record, defaulting to Steam. Steam events come in
 * through PollEvent, relay events through the forwarded event callback. Both transports are pumped
 * each frame and shut down together.
 */
using System;
using System.Collections.Generic;
using Unity.Netcode;
using Unity.Netcode.Transports.UTP;
using UnityEngine;

namespace PelmeTec
{
	// Hosts Steam friends and crew-code players at once: Steam sockets plus Unity Transport,
	// with each client's traffic routed to the transport it came in on.
	public class SteamRelayTransport : NetworkTransport
	{
		public SteamTransport Steam;
		public UnityTransport Relay;

		public override ulong ServerClientId => 0;
		public override bool IsSupported => Steam && Relay && Steam.IsSupported;

		readonly HashSet<ulong> relayPeers = new HashSet<ulong>();

		public override void Initialize(NetworkManager networkManager = null)
		{
			Steam.Initialize(networkManager);
			Relay.Initialize(networkManager);
			Relay.OnTransportEvent -= OnRelayEvent;   // never subscribe twice
			Relay.OnTransportEvent += OnRelayEvent;
		}
		void OnRelayEvent(NetworkEvent e, ulong clientId, ArraySegment<byte> payload, float receiveTime)
		{
			if (e == NetworkEvent.Connect) { relayPeers.Add(clientId); Debug.Log($"[SteamRelayTransport] crew code player connected ({clientId})"); }
			base.InvokeOnTransportEvent(e, clientId, payload, receiveTime);
			// The id leaves relayPeers only after the Disconnect event is forwarded, so handlers
			// reacting to it still route to Relay.
			if (e == NetworkEvent.Disconnect) relayPeers.Remove(clientId);
		}

		public override bool StartServer()
		{
			// Relay is started only when Steam succeeded; a failed Steam start leaves r false
			// without touching Relay.
			bool s = Steam.StartServer(), r = s && Relay.StartServer();
			Debug.Log($"[SteamRelayTransport] listening: Steam {s}, crew code {r}");
			return s && r;
		}
		public override bool StartClient() => false;   // host only

		/// <summary>
		/// Only Steam is polled here; relay events reach Netcode through OnRelayEvent instead.
		/// </summary>
		public override NetworkEvent PollEvent(out ulong clientId, out ArraySegment<byte> payload, out float receiveTime)
			=> Steam.PollEvent(out clientId, out payload, out receiveTime);

		// Both transports are pumped every frame.
		protected override void OnEarlyUpdate()
		{
			Steam.EarlyUpdate();
			Relay.EarlyUpdate();
			base.OnEarlyUpdate();
		}
		protected override void OnPostLateUpdate()
		{
			Steam.PostLateUpdate();
			Relay.PostLateUpdate();
			base.OnPostLateUpdate();
		}

		/// <summary>
		/// Any id not recorded on a relay connect, including one never seen, goes to Steam.
		/// </summary>
		NetworkTransport For(ulong clientId) => relayPeers.Contains(clientId) ? Relay : Steam;

		public override void Send(ulong clientId, ArraySegment<byte> payload, NetworkDelivery delivery)
			=> For(clientId).Send(clientId, payload, delivery);
		public override ulong GetCurrentRtt(ulong clientId) => For(clientId).GetCurrentRtt(clientId);
		public override void DisconnectRemoteClient(ulong clientId)
		{
			For(clientId).DisconnectRemoteClient(clientId);
			// Once removed, later calls for this id route to Steam.
			relayPeers.Remove(clientId);
		}
		public override void DisconnectLocalClient() { }
		public override void Shutdown()
		{
			Relay.OnTransportEvent -= OnRelayEvent;   // relay disconnects during shutdown no longer reach us
			relayPeers.Clear();
			Steam.Shutdown();
			Relay.Shutdown();
		}
	}
}
