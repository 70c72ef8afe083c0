using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.SceneManagement;
using Unity.Netcode;
using Steamworks;

namespace PelmeTec
{
	// Steam lobbies: friends-only, 4 slots, joined through Steam's invites and rich presence.
	public class SteamPlatform : MonoBehaviour
	{
		public static bool On { get; private set; }
		public static string PersonaName { get; private set; }
		public static Steamworks.CSteamID Lobby { get; private set; } = Steamworks.CSteamID.Nil;
		public static bool InLobby => Lobby.IsValid();
		public static event Action FriendsChanged;

		// Steam app id used with -cs-steam-dev
		const string DevAppId = "YOUR_STEAM_APP_ID";

		[RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
		static void Boot()
		{
			var dev = CS.HasArg("-cs-steam-dev") ? DevAppId : null;
			// && binds tighter than ||, so -cs-nosteam always skips Steam, while -cs-autotest
			// skips it only when -cs-steam-dev is absent.
			if (CS.HasArg("-cs-nosteam") || CS.HasArg("-cs-autotest") && dev == null) return;
			if (dev != null)
			{
				// Must be set before SteamAPI_Init: the library reads SteamAppId from the
				// environment to decide which app to run as.
				Environment.SetEnvironmentVariable("SteamAppId", dev);
				Environment.SetEnvironmentVariable("SteamGameId", dev);
			}
			try
			{
				if (!Steamworks.Packsize.Test() || !Steamworks.DllCheck.Test())
				{ Debug.LogWarning("[Steam] Steamworks.NET self-check failed"); return; }
				var init = SteamAPI.InitEx(out var msg);
				if (init != ESteamAPIInitResult.k_ESteamAPIInitResult_OK)
				{ Debug.Log($"[Steam] off ({init}: {msg}); online play uses crew codes"); return; }
			}
			catch (Exception e) { Debug.Log($"[Steam] off: {e.Message}"); return; }

			// On turns true only after a successful init, and every public entry point checks it,
			// so with Steam off they all return early or return empty results.
			On = true;
			// The Steam name is used only if the HUD font has every one of its characters.
			var persona = SteamFriends.GetPersonaName()?.Trim();
			if (!string.IsNullOrEmpty(persona) && UI.Bold.HasCharacters(persona, out _, true, false))
				PersonaName = persona.Length > 14 ? persona[..14] : persona;
			// Steam relays P2P when a pair of players can't reach each other directly.
			SteamNetworkingUtils.InitRelayNetworkAccess();
			// Accepted friend invites arrive as Steam command-line args on launch
			if (ulong.TryParse(CS.ArgValue("+connect_lobby") ?? CS.ArgValue("-cs-steam-join"), out var pending))
				PendingLobby = pending;

			// The component exists only when Steam came up, so callbacks are pumped only then.
			// DontDestroyOnLoad keeps it alive through scene changes.
			var go = new GameObject("Steam");
			DontDestroyOnLoad(go);
			go.AddComponent<SteamPlatform>();
			Debug.Log($"[Steam] on: {SteamFriends.GetPersonaName()} ({SteamUser.GetSteamID()}), app {SteamUtils.GetAppID()}");
		}

		// A lobby id from launch args or an accepted invite, waiting to be joined.
		public static ulong PendingLobby;

		/// <summary>
		/// These fields keep the callback registrations referenced; a registration that isn't held
		/// here can be collected.
		/// </summary>
		Callback<GameLobbyJoinRequested_t> onLobbyInvite;
		Callback<GameRichPresenceJoinRequested_t> onPresenceJoin;
		Callback<PersonaStateChange_t> onPersona;
		Callback<AvatarImageLoaded_t> onAvatar;

		// Lobbies carry the host's version; a joiner on another version is turned away.
		const string VersionKey = "cs_ver";

		void Awake()
		{
			onLobbyInvite = Callback<GameLobbyJoinRequested_t>.Create(r => RequestJoin(r.m_steamIDLobby.m_SteamID));
			onPresenceJoin = Callback<GameRichPresenceJoinRequested_t>.Create(r =>
			{
				// This expects the exact "+connect_lobby <id>" form written by SetPresence; any
				// other connect string is ignored.
				var a = r.m_rgchConnect.Split(' ');
				if (a.Length == 2 && a[0] == "+connect_lobby" && ulong.TryParse(a[1], out var id)) RequestJoin(id);
			});
			onPersona = Callback<PersonaStateChange_t>.Create(_ => FriendsChanged?.Invoke());
			onAvatar = Callback<AvatarImageLoaded_t>.Create(_ => FriendsChanged?.Invoke());
		}

		void Update()
		{
			// This pumps every Callback and CallResult. Without it, the tasks from Call never
			// complete. The presence refresh uses unscaled time, so it keeps its 2 s pace while
			// the game is paused.
			SteamAPI.RunCallbacks();
			if (InLobby && Time.unscaledTime >= nextPresence) { nextPresence = Time.unscaledTime + 2; RefreshPresence(); }
		}
		float nextPresence;
		static string presence;

		void Start()
		{
			// -cs-steam-shot DIR screenshots the invite panel and the badge into DIR.
			var shots = CS.ArgValue("-cs-steam-shot");
			if (shots != null) StartCoroutine(InviteShots(shots));
		}

		System.Collections.IEnumerator InviteShots(string dir)
		{
			while (!InLobby || !GameHud.Instance || SceneManager.GetActiveScene().name != CS.TownScene)
				yield return null;
			yield return new WaitForSecondsRealtime(6);   // let avatars and presence land
			GameHud.Instance.OpenInvites();
			yield return new WaitForSecondsRealtime(2);
			ScreenCapture.CaptureScreenshot(Path.Combine(dir, "steam_invite_panel.png"));
			Debug.Log($"[Steam] test: invite panel open, {OnlineFriends().Count} friends online");
			var me = SteamUser.GetSteamID();
			Debug.Log($"[Steam] test: presence steam_display={SteamFriends.GetFriendRichPresence(me, "steam_display")} crew={SteamFriends.GetFriendRichPresence(me, "crew")} group={SteamFriends.GetFriendRichPresence(me, "steam_player_group")} connect={SteamFriends.GetFriendRichPresence(me, "connect")}");
			yield return new WaitForSecondsRealtime(0.5f);
			GameHud.Instance.SetPaused(false);
			yield return new WaitForSecondsRealtime(1);
			ScreenCapture.CaptureScreenshot(Path.Combine(dir, "steam_badge.png"));
			Debug.Log("[Steam] test: shots taken");
		}

		void OnApplicationQuit()
		{
			// Our transports hold Steam connections; close them before Steam shuts down.
			var transport = NetworkManager.Singleton ? NetworkManager.Singleton.NetworkConfig?.NetworkTransport : null;
			// Transport shutdown must come before SteamAPI.Shutdown below.
			if (On && (transport is SteamTransport or SteamRelayTransport))
				transport.Shutdown();
			LeaveLobby();   // stop Steam listing a lobby that's gone
			SteamAPI.Shutdown();
			On = false;
		}

		// One lobby at a time, whatever asked: a second invite while travelling just moves us.
		static void RequestJoin(ulong lobby)
		{
			if (lobby == Lobby.m_SteamID) return;   // Steam re-reporting our own lobby: nothing to do
			Debug.Log($"[Steam] join requested: lobby {lobby}");
			PendingLobby = lobby;
			// With no running session, PendingLobby just waits to be read.
			if (NetworkManager.Singleton && NetworkManager.Singleton.IsListening && NetSession.Instance)
				NetSession.Instance.ReturnToMenu("Heading to your friend's crew...");
		}

		// Steam answers everything as a CallResult; tasks let the menu flow read straight-line.
		static Task<T> Call<T>(SteamAPICall_t handle)
		{
			var tcs = new TaskCompletionSource<T>();
			CallResult<T> cr = null;
			// The lambda captures the variable cr, so it sees the assigned instance by the time
			// Steam answers. The entry is removed on completion so the set doesn't grow.
			cr = CallResult<T>.Create((r, ioFailure) =>
			{
				calls.Remove(cr);
				if (ioFailure) tcs.TrySetException(new Exception("Steam request failed"));
				else tcs.TrySetResult(r);
			});
			calls.Add(cr);   // pinned: a discarded delegate would strand the call
			cr.Set(handle);
			return tcs.Task;
		}
		static readonly HashSet<object> calls = new HashSet<object>();

		// Steam gets 15 s to answer.
		static async Task<T> WithTimeout<T>(Task<T> task)
		{
			// A timeout doesn't cancel the Steam call; its CallResult stays pinned in calls until
			// Steam answers.
			if (await Task.WhenAny(task, Task.Delay(15000)) != task)
				throw new TimeoutException("Steam didn't answer.");
			return await task;
		}

		/// <summary>
		/// This is async void, so callers can't await it; every failure is caught and logged
		/// inside.
		/// </summary>
		public static async void CreateLobby(string version)
		{
			try
			{
				// Friends-only lobby, 4 slots
				var made = await WithTimeout(Call<LobbyCreated_t>(SteamMatchmaking.CreateLobby(ELobbyType.k_ELobbyTypeFriendsOnly, 4)));
				var lobby = new CSteamID(made.m_ulSteamIDLobby);
				if (made.m_eResult != EResult.k_EResultOK) { Debug.LogWarning("[Steam] lobby not created: " + made.m_eResult); return; }
				// The session may have stopped while Steam was answering; don't keep the lobby then.
				var nm = NetworkManager.Singleton;
				// The lobby is kept only if Steam is still on and we are still the server.
				if (!On || !nm || !nm.IsServer) { SteamMatchmaking.LeaveLobby(lobby); return; }
				Lobby = lobby;
				SteamMatchmaking.SetLobbyData(lobby, VersionKey, version);
				SetPresence();
				Debug.Log($"[Steam] lobby {lobby.m_SteamID} open for invites");
			}
			catch (Exception e) { Debug.LogWarning("[Steam] lobby not created: " + e.Message); }
		}

		// Returns the host's id, or an empty id with a reason Steam gave us.
		public static async Task<(CSteamID host, string error)> EnterLobby(ulong lobby, string version)
		{
			// Leaving first means Lobby is Nil while the join is pending, so presence isn't
			// refreshed for the old lobby.
			LeaveLobby();
			LobbyEnter_t entered;
			try { entered = await WithTimeout(Call<LobbyEnter_t>(SteamMatchmaking.JoinLobby(new CSteamID(lobby)))); }
			catch (Exception e) { return (CSteamID.Nil, "Couldn't reach your friend's crew: " + e.Message); }
			var id = new CSteamID(entered.m_ulSteamIDLobby);
			// One-line diagnostics for the field: shows in the Editor log and the player log
			Debug.Log($"[Steam] lobby {lobby}: enter response {entered.m_EChatRoomEnterResponse}, owner {SteamMatchmaking.GetLobbyOwner(id)}");
			if (entered.m_EChatRoomEnterResponse != (uint)EChatRoomEnterResponse.k_EChatRoomEnterResponseSuccess)
				return (CSteamID.Nil, entered.m_EChatRoomEnterResponse switch
				{
					(uint)EChatRoomEnterResponse.k_EChatRoomEnterResponseDoesntExist => "That crew has closed.",
					(uint)EChatRoomEnterResponse.k_EChatRoomEnterResponseFull => "Crew is full. Union rules: 4 to a truck.",
					_ => "Couldn't join that crew."
				});
			var hostVersion = SteamMatchmaking.GetLobbyData(id, VersionKey);
			// A lobby without the version key reads as empty here, so it never matches a non-empty
			// version and the message names no version.
			if (hostVersion != version)
			{
				SteamMatchmaking.LeaveLobby(id);
				return (CSteamID.Nil, $"Version mismatch: the host is on {(hostVersion.Length > 0 ? hostVersion : "another version")}, you're on {version}. Everyone in the crew needs the same version.");
			}
			// Our presence steers anyone else invited to this lobby
			Lobby = id;
			SetPresence();
			return (SteamMatchmaking.GetLobbyOwner(id), null);
		}

		static void SetPresence()
		{
			SteamFriends.SetRichPresence("connect", "+connect_lobby " + Lobby.m_SteamID);
			SteamFriends.SetRichPresence("steam_player_group", Lobby.m_SteamID.ToString());
			// Clearing the cache forces RefreshPresence to send, even when the status and the
			// count are unchanged.
			presence = "";
			RefreshPresence();
		}

		static void RefreshPresence()
		{
			var shift = ShiftManager.Instance;
			var state = shift ? shift.State.Value : ShiftState.Lobby;
			var status = state switch
			{
				ShiftState.Lobby => "#Status_Yard",
				ShiftState.ShiftComplete => "#Status_Results",
				_ => "#Status_Shift"
			};
			// The count is at least 1 so a lone host shows as a crew of one. For example, a yard
			// with 3 players gives "#Status_Yard3".
			var crew = Mathf.Max(1, NetworkPlayer.ByClient.Count);
			var shown = status + crew;
			if (shown == presence) return;   // unchanged: nothing to send
			presence = shown;
			SteamFriends.SetRichPresence("crew", crew.ToString());
			SteamFriends.SetRichPresence("steam_player_group_size", crew.ToString());
			SteamFriends.SetRichPresence("steam_display", status);
		}

		public static void LeaveLobby()
		{
			// With Steam off, Lobby is left as it is.
			if (!On) return;
			if (InLobby) SteamMatchmaking.LeaveLobby(Lobby);
			Lobby = CSteamID.Nil;
			// This also clears "connect", so friends can no longer join through our presence.
			SteamFriends.ClearRichPresence();
		}

		public struct Friend
		{
			public CSteamID Id;
			public string Name;
			public string Status;
			public bool InCrew, InThisGame;
			public CSteamID CrewLobby;   // their lobby, if they're in one
		}

		public static List<Friend> OnlineFriends()
		{
			var list = new List<Friend>();
			if (!On) return list;
			var app = SteamUtils.GetAppID().m_AppId;
			int n = SteamFriends.GetFriendCount(EFriendFlags.k_EFriendFlagImmediate);
			for (int i = 0; i < n; i++)
			{
				var id = SteamFriends.GetFriendByIndex(i, EFriendFlags.k_EFriendFlagImmediate);
				var s = SteamFriends.GetFriendPersonaState(id);
				if (s == EPersonaState.k_EPersonaStateOffline || s == EPersonaState.k_EPersonaStateInvisible)
					continue;
				var playing = SteamFriends.GetFriendGamePlayed(id, out var info);
				// A friend counts as "ours" only when the game they are running has this app's id.
				bool ours = playing && info.m_gameID.AppID().m_AppId == app;
				bool crewed = ours && InLobby && info.m_steamIDLobby == Lobby;
				list.Add(new Friend
				{
					Id = id,
					Name = SteamFriends.GetFriendPersonaName(id),
					InThisGame = ours,
					InCrew = crewed,
					CrewLobby = ours && info.m_steamIDLobby.IsValid() ? info.m_steamIDLobby : CSteamID.Nil,
					Status = crewed ? "IN YOUR CREW" : ours ? "PLAYING PELMETEC"
						: playing ? "IN ANOTHER GAME"
						: s == EPersonaState.k_EPersonaStateAway || s == EPersonaState.k_EPersonaStateSnooze ? "AWAY" : "ONLINE",
				});
			}
			// Order is crew members first, then others in this game, then by name, ignoring case.
			list.Sort((a, b) => a.InCrew != b.InCrew ? (a.InCrew ? -1 : 1)
				: a.InThisGame != b.InThisGame ? (a.InThisGame ? -1 : 1)
				: string.Compare(a.Name, b.Name, StringComparison.OrdinalIgnoreCase));
			return list;
		}

		public static bool Invite(CSteamID friend) => On && InLobby && SteamMatchmaking.InviteUserToLobby(Lobby, friend);

		// Steam's own invite dialog, available whenever the overlay is.
		public static bool OverlayAvailable => On && SteamUtils.IsOverlayEnabled();
		public static void OpenInviteOverlay()
		{
			if (On && InLobby)
				SteamFriends.ActivateGameOverlayInviteDialog(Lobby);
		}

		// Steam avatars, cached as textures per image handle
		static readonly Dictionary<int, Texture2D> avatars = new Dictionary<int, Texture2D>();
		public static Texture2D Avatar(CSteamID friend)
		{
			// A handle of 0 means no avatar and -1 means it is still loading; AvatarImageLoaded
			// then raises FriendsChanged so the UI asks again.
			var h = SteamFriends.GetMediumFriendAvatar(friend);   // 64px straight RGBA, from cache
			if (h <= 0) return null;
			// The cache is keyed by image handle, so a changed avatar gets its own entry.
			if (avatars.TryGetValue(h, out var tex)) return tex;
			if (!SteamUtils.GetImageSize(h, out var w, out var ht) || w == 0 || ht == 0) return null;
			// For a 64×64 avatar this is 64*64*4 = 16384 bytes.
			var raw = new byte[w * ht * 4];
			if (!SteamUtils.GetImageRGBA(h, raw, raw.Length)) return null;
			// Steam rows run top-down; Unity textures load bottom-up
			var flipped = new byte[raw.Length];
			int stride = (int)w * 4;
			for (int y = 0; y < (int)ht; y++)
				Buffer.BlockCopy(raw, y * stride, flipped, ((int)ht - 1 - y) * stride, stride);
			tex = new Texture2D((int)w, (int)ht, TextureFormat.RGBA32, false) { name = "SteamAvatar" };
			tex.LoadRawTextureData(flipped);
			// makeNoLongerReadable=true drops the CPU copy of the pixels after upload.
			tex.Apply(false, true);
			avatars[h] = tex;
			return tex;
		}
	}
}
