using Unity.Netcode;
using Unity.Netcode.Transports.UTP;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace PelmeTec
{
    // One per multiplayer session, on the NetworkManager object.
    // Version handshake happens at the NGO connection-approval level: a stale-version client
    // is refused before it ever spawns, and the refusal reason lands in `DisconnectReason`.
    [DefaultExecutionOrder(-500)]
    public class NetSession : MonoBehaviour
    {
        /// <summary>
        /// DefaultExecutionOrder(-500) runs this Awake ahead of default-order scripts, so Instance
        /// and the approval hook exist before they look for them.
        /// </summary>
        public static NetSession Instance { get; private set; }
        public static string LastMessage;
        public static string JoinCode { get; private set; }
        public static string VoiceRoom
        {
            get
            {
                // Created lazily on first read and cleared in OnDestroy, so each session gets a
                // fresh room id: 32 hex digits, no hyphens.
                if (voiceRoom == null) voiceRoom = System.Guid.NewGuid().ToString("N");
                return voiceRoom;
            }
        }
        private static string voiceRoom;

        NetworkManager nm;
        SteamTransport steam;
        bool leaving;

        void OnDestroy()
        {
            if (Instance == this) { Instance = null; JoinCode = null; voiceRoom = null; }
        }

        void OnEnable() => Application.wantsToQuit += WantsToQuit;
        void OnDisable() => Application.wantsToQuit -= WantsToQuit;

        // A host with people connected does not just vanish on quit: the clients are
        // told the session ended first, then the application quits.
        bool WantsToQuit()
        {
            if (leaving) return true;
            // Returning false cancels the quit. Leave later calls Application.Quit, which comes
            // back here with leaving already set and returns true, so it cannot loop.
            if (nm == null || !nm.IsServer || !nm.IsListening || nm.ConnectedClientsIds.Count <= 1)
                return true;              // not hosting a crew: nothing public to strand
            QuitGame();                   // sends the clients off, then quits
            return false;
        }

        const string VersionTag = "cs-version:";

        UnityTransport Transport => nm.GetComponent<UnityTransport>();

        // -cs-fake-version stands in for a newer game in tests, both handshakes.
        static string GameVersion => CS.ArgValue("-cs-fake-version") ?? Application.version;

        // The "cs-version:X" prefix out of a connection payload, or null if there is not one.
        static string ClientVersion(byte[] payload)
        {
            if (payload == null || payload.Length == 0) return null;
            string s = System.Text.Encoding.UTF8.GetString(payload);
            return s.StartsWith(VersionTag) ? s.Substring(VersionTag.Length) : null;
        }

        void Approve(NetworkManager.ConnectionApprovalRequest req, NetworkManager.ConnectionApprovalResponse res)
        {
            res.CreatePlayerObject = false;          // GameSetup owns spawning
            // The host itself is always let in.
            // Later joiners must volunteer the same version string or they are refused
            // before any player object spawns.
            string v = ClientVersion(req.Payload);
            string mine = GameVersion;
            // The host's own connection is exempt. Any other client with no payload or no version
            // prefix gets null, which never equals a real version, so it is refused.
            if (req.ClientNetworkId != NetworkManager.ServerClientId && v != mine)
            {
                res.Approved = false;
                res.Reason = "Version mismatch: the host is on " + mine +
                    ", you're on " + (v ?? "an older version") + ". Everyone in the crew needs the same version.";
                Debug.Log($"[NetSession] refused client {req.ClientNetworkId}: version {(v ?? "none")} vs {mine}");
                return;
            }
            // The host is in ConnectedClientsIds and the pending client is not yet. A count
            // already at MaxPlayers therefore means this joiner would be one over.
            bool full = nm.ConnectedClientsIds.Count >= CS.MaxPlayers;
            res.Approved = !full;
            res.Reason = full ? "Crew is full. Union rules: 4 to a truck." : null;
        }

        void OnClientDisconnect(ulong clientId)
        {
            // Our own Leave disconnects everyone. Without this guard, that departure would read as
            // a lost host.
            if (leaving) return;
            // A client losing the HOST (clientId is us, or 0 before approval) sends us
            // back to the menu with the reason: a version refusal, or a dead host.
            if (!nm.IsServer && (clientId == nm.LocalClientId || clientId == NetworkManager.ServerClientId))
            {
                string reason = nm.DisconnectReason;
                // StoppedCalling is consumed once here and reset, so a later disconnect reports
                // the normal reason.
                if (StoppedCalling) { StoppedCalling = false; reason = "Stopped calling."; }
                ReturnToMenu(string.IsNullOrEmpty(reason) ? "The host clocked out. (Lost connection.)" : reason);
            }
        }

        public void RestartShift()
        {
            if (!nm.IsServer) return;
            // The load goes through NGO's scene manager so connected clients follow the host into
            // the fresh town.
            nm.SceneManager.LoadScene(CS.TownScene, LoadSceneMode.Single);
        }

        void Awake()
        {
            Instance = this;
            nm = GetComponent<NetworkManager>();
            nm.NetworkConfig.ConnectionApproval = true;          // version gate + all
            nm.ConnectionApprovalCallback = Approve;                    // at approval, not JIT'd in Spawn
            // The host sends this too, but Approve waves the host through. Only joiners are held
            // to it.
            nm.NetworkConfig.ConnectionData = System.Text.Encoding.UTF8.GetBytes(VersionTag + GameVersion);
            nm.OnClientDisconnectCallback += OnClientDisconnect;
            nm.OnTransportFailure += () => ReturnToMenu("Network transport failure.");
            if (SteamPlatform.On) steam = gameObject.AddComponent<SteamTransport>();
            // Slow network? Give connections more rope: an alt-tabbed host (the OS
            // de-schedules a full-screen game and its heartbeats stop flowing) or a
            // noisy link should not drop a crew. Longer to notice a dead peer; a few
            // seconds more to join. Applies to both hosting and joining.
            var utp = Transport;
            if (utp)
            {
                utp.DisconnectTimeoutMS = 20000;   // 20s without traffic = dead
                utp.ConnectTimeoutMS = 1000;       // 1s handshake attempts
                utp.MaxConnectAttempts = 12;       // and 12 of them: ~12s to reach a busy host
            }
            PlayerInputReader.Ensure();
            _ = Sfx.Instance;
        }

        void ApplyNetSim()
        {
            var spec = CS.ArgValue("-cs-netsim");
            if (spec == null) return;
            Debug.LogWarning("[NetSession] -cs-netsim ignored: needs a development build");
        }

        public bool Host(ushort port)
        {
            LastMessage = null;
            Transport.SetConnectionData("0.0.0.0", port, "0.0.0.0");
            if (!nm.StartHost()) { LastMessage = "Could not start host (port in use?)."; return false; }
            ApplyNetSim();
            nm.SceneManager.LoadScene(CS.TownScene, LoadSceneMode.Single);
            return true;
        }

        // Host through Unity Relay: crewmates join with a code instead of an IP.
        public async System.Threading.Tasks.Task<bool> HostOnline()
        {
            LastMessage = null;
            try
            {
                await SignIn();
                // Relay counts connections besides the host, so 3 here means three joiners.
                var alloc = await Unity.Services.Relay.RelayService.Instance.CreateAllocationAsync(3);
                var code = await Unity.Services.Relay.RelayService.Instance.GetJoinCodeAsync(alloc.AllocationId);
                // After the awaits the player may have left the menu. Unity's `!this` is true once
                // the component is destroyed, and nothing may touch nm after that.
                if (!this) return false;   // left the menu while signing in
                Transport.SetRelayServerData(Unity.Services.Relay.Models.AllocationUtils.ToRelayServerData(alloc, "dtls"));
                if (!nm.StartHost()) { LastMessage = "Could not start host."; return false; }
                ApplyNetSim();
                JoinCode = code;
                // The code goes to the clipboard so the host can paste it to the crew straight
                // away.
                GUIUtility.systemCopyBuffer = code;
                Debug.Log($"[NetSession] hosting online, crew code {code}");
                CrewCodeBadge.Create(transform);
                nm.SceneManager.LoadScene(CS.TownScene, LoadSceneMode.Single);
                return true;
            }
            catch (System.Exception e) { return Fail(e); }
        }

        // Host through Steam. A Relay crew code is opened alongside when it can be had,
        // so joiners on networks that block peer-to-peer still have a way in; without
        // one the crew is Steam-only.
        public async System.Threading.Tasks.Task<bool> HostSteam()
        {
            LastMessage = null;
            if (!steam) { LastMessage = "Steam isn't running."; return false; }
            string code = null;
            try
            {
                await SignIn();
                var alloc = await Unity.Services.Relay.RelayService.Instance.CreateAllocationAsync(3);
                code = await Unity.Services.Relay.RelayService.Instance.GetJoinCodeAsync(alloc.AllocationId);
                if (!this) return false;
                Transport.SetRelayServerData(Unity.Services.Relay.Models.AllocationUtils.ToRelayServerData(alloc, "dtls"));
            }
            catch (System.Exception e)
            {
                Debug.Log($"[NetSession] no crew code for this Steam crew: {e.Message}");
                code = null;   // Steam-only: still a crew, just Steam-invited
            }
            if (!this) return false;
            // Both a Relay code and a live session object are needed for the combined transport.
            // Otherwise the crew runs over Steam alone.
            if (code != null)
            {
                // Same host, two ways in: Steam and Relay.
                var combo = GetComponent<SteamRelayTransport>()
                    ?? gameObject.AddComponent<SteamRelayTransport>();
                combo.Steam = steam; combo.Relay = Transport;
                nm.NetworkConfig.NetworkTransport = combo;
            }
            else nm.NetworkConfig.NetworkTransport = steam;
            if (!nm.StartHost())
            {
                LastMessage = "Could not start host.";
                nm.NetworkConfig.NetworkTransport = Transport;   // hand the NGO back its UTP
                return false;
            }
            if (code != null)
            {
                JoinCode = code;
                Debug.Log($"[NetSession] Steam crew also open on crew code {code}");
            }
            SteamPlatform.CreateLobby(GameVersion);
            CrewCodeBadge.Create(transform);
            nm.SceneManager.LoadScene(CS.TownScene, LoadSceneMode.Single);
            return true;
        }

        // Join a Steam lobby, e.g. from a friends-list invite.
        public async System.Threading.Tasks.Task<bool> JoinSteam(ulong lobby)
        {
            LastMessage = null;
            if (!steam) { LastMessage = "Steam isn't running."; return false; }
            Debug.Log($"[NetSession] joining Steam lobby {lobby}");
            var (host, err) = await SteamPlatform.EnterLobby(lobby, GameVersion);
            if (!this) { Debug.Log("[NetSession] Steam join dropped: session object gone"); return false; }
            if (err != null)
            {
                Debug.Log($"[NetSession] Steam join failed: {err}");
                LastMessage = err;
                return false;
            }
            Debug.Log($"[NetSession] connecting to Steam host {host.m_SteamID}");
            steam.ConnectToSteamID = host.m_SteamID;
            nm.NetworkConfig.NetworkTransport = steam;
            // Leave the lobby if the client cannot start, so a failed join does not stay sitting
            // in it.
            if (!nm.StartClient()) { SteamPlatform.LeaveLobby(); LastMessage = "Could not start client."; return false; }
            CrewCodeBadge.Create(transform);
            return true;
        }

        public async System.Threading.Tasks.Task<bool> JoinOnline(string code)
        {
            LastMessage = null;
            // Codes are compared upper-case, so a code typed in lower case with stray spaces still
            // matches.
            code = code.Trim().ToUpperInvariant();
            // This is saved before the attempt, so the code is remembered even when the join
            // fails.
            PlayerPrefs.SetString("cs_last_join", code);
            try
            {
                await SignIn();
                var alloc = await Unity.Services.Relay.RelayService.Instance.JoinAllocationAsync(code);
                if (!this) return false;
                Transport.SetRelayServerData(Unity.Services.Relay.Models.AllocationUtils.ToRelayServerData(alloc, "dtls"));
                if (!nm.StartClient()) { LastMessage = "Could not start client."; return false; }
                ApplyNetSim();
                JoinCode = code;
                CrewCodeBadge.Create(transform);
                return true;
            }
            catch (System.Exception e) { return Fail(e); }
        }

        internal static async System.Threading.Tasks.Task SignIn()
        {
            if (string.IsNullOrEmpty(Application.cloudProjectId))
                throw new System.InvalidOperationException("Online play not set up: link a Unity Cloud project (Project Settings > Services).");
            // Services initialise once per process. A -cs-profile given after that first
            // initialise has no effect.
            if (Unity.Services.Core.UnityServices.State != Unity.Services.Core.ServicesInitializationState.Initialized)
            {
                var opts = new Unity.Services.Core.InitializationOptions();
                // Dev/test aid: -cs-profile <name> signs this instance in as a distinct
                // anonymous player, so two instances on one machine can sign in at once
                // (same player = ServiceSessionAlreadyExists). No effect on normal users:
                // it is a command-line flag, and each device still gets a fresh identity.
                var profile = CS.ArgValue("-cs-profile");
                if (profile != null) opts.SetProfile(profile);
                await Unity.Services.Core.UnityServices.InitializeAsync(opts);
            }
            if (!Unity.Services.Authentication.AuthenticationService.Instance.IsSignedIn)
                await Unity.Services.Authentication.AuthenticationService.Instance.SignInAnonymouslyAsync();
        }

        static bool Fail(System.Exception e)
        {
            Debug.LogWarning("[NetSession] online: " + e);
            // Arm order matters. Relay errors are RequestFailedExceptions too, so the specific
            // Relay reasons must come before the generic network message.
            LastMessage = e switch
            {
                Unity.Services.Relay.RelayServiceException re when
                    re.Reason is Unity.Services.Relay.RelayExceptionReason.AllocationNotFound
                              or Unity.Services.Relay.RelayExceptionReason.JoinCodeNotFound => "No crew found with that code.",
                Unity.Services.Relay.RelayServiceException re when
                    re.Reason is Unity.Services.Relay.RelayExceptionReason.AllocationFull => "That crew has closed.",
                System.InvalidOperationException ioe => ioe.Message,   // Relay not set up (see SignIn)
                Unity.Services.Core.RequestFailedException => "Couldn't reach online services. Check your connection.",
                _ => "Online error: " + e.Message,
            };
            return false;
        }

        public bool Join(string ip, ushort port)
        {
            LastMessage = null;
            // A blank address falls back to loopback, for joining a host on the same machine.
            Transport.SetConnectionData(string.IsNullOrWhiteSpace(ip) ? "127.0.0.1" : ip.Trim(), port);
            if (!nm.StartClient()) { LastMessage = "Could not start client."; return false; }
            ApplyNetSim();
            return true;
        }

        public static bool StoppedCalling;

        // Quit the application; a host first sends its clients off.
        public void QuitGame()
        {
            // Shares the leaving flag with ReturnToMenu, so only the first of the two starts a
            // Leave.
            if (leaving) return;
            leaving = true;
            StartCoroutine(Leave(null, Application.Quit));
        }

        // Back to the menu: a host first tells every client the session ended, then
        // the connection drops and the menu loads with an optional message.
        public void ReturnToMenu(string message = null)
        {
            if (leaving) return;
            leaving = true;
            StartCoroutine(Leave(message));
        }

        System.Collections.IEnumerator Leave(string message, System.Action then = null)
        {
            if (nm.IsServer && nm.IsListening)
            {
                bool kicked = false;
                // Copy the ids first: DisconnectClient changes ConnectedClientsIds, and
                // enumerating the live collection while it changes would throw.
                foreach (var id in new System.Collections.Generic.List<ulong>(nm.ConnectedClientsIds))
                    if (id != NetworkManager.ServerClientId)
                    {
                        nm.DisconnectClient(id, "The host ended the session.");
                        kicked = true;
                    }
                // Realtime, so the wait still ends if gameplay has set timeScale to zero. With no
                // one kicked, there is nothing to wait for.
                if (kicked) yield return new WaitForSecondsRealtime(0.4f);   // let the notices land
            }
            // The quit path skips the shutdown and destroy below, because the process is going
            // away anyway.
            if (then != null) { then(); yield break; }   // quitting: the menu never paints
            LastMessage = message;
            Debug.Log("[NetSession] back to the menu" + (message != null ? ": " + message : ""));
            PlayerInputReader.UiBlocking = false;       // power menu / chat no longer gate input
            Cursor.lockState = CursorLockMode.None;      // gameplay may have locked and hidden
            Cursor.visible = true;                       // the cursor: the menu needs it back
            // Passing false keeps the outgoing message queue, so the disconnect notices already
            // queued can still be sent.
            if (nm.IsListening) nm.Shutdown(false);
            SteamPlatform.LeaveLobby();
            // This destroys the object this component lives on, so OnDestroy clears Instance,
            // JoinCode and the voice room before the menu loads.
            Object.Destroy(nm.gameObject);
            SceneManager.LoadScene(CS.MenuScene);
        }

    }
}
