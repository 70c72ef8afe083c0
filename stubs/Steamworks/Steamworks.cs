// Stand-in for Steamworks.NET, written here from the game's callers; not the maker's code.
using System;

namespace Steamworks
{
    /// <summary>How SteamAPI.InitEx went.</summary>
    public enum ESteamAPIInitResult { k_ESteamAPIInitResult_OK = 0, k_ESteamAPIInitResult_NoSteamClient = 2 }

    /// <summary>Steam's result codes.</summary>
    public enum EResult { k_EResultOK = 1, k_EResultNoConnection = 3 }

    /// <summary>Who may find a lobby.</summary>
    public enum ELobbyType { k_ELobbyTypeFriendsOnly = 1 }

    /// <summary>Which friends to list.</summary>
    public enum EFriendFlags { k_EFriendFlagImmediate = 0x04 }

    /// <summary>A friend's online status.</summary>
    public enum EPersonaState { k_EPersonaStateOffline = 0, k_EPersonaStateAway = 3, k_EPersonaStateSnooze = 4, k_EPersonaStateInvisible = 7 }

    /// <summary>The answer to entering a lobby.</summary>
    public enum EChatRoomEnterResponse { k_EChatRoomEnterResponseSuccess = 1, k_EChatRoomEnterResponseDoesntExist = 2, k_EChatRoomEnterResponseFull = 4 }

    /// <summary>A networking connection's state.</summary>
    public enum ESteamNetworkingConnectionState
    {
        k_ESteamNetworkingConnectionState_Connecting = 1,
        k_ESteamNetworkingConnectionState_Connected = 3,
        k_ESteamNetworkingConnectionState_ClosedByPeer = 4,
        k_ESteamNetworkingConnectionState_ProblemDetectedLocally = 5,
    }

    /// <summary>Steam's constants.</summary>
    public static class Constants
    {
        public const int k_nSteamNetworkingSend_UnreliableNoNagle = 1;
        public const int k_nSteamNetworkingSend_ReliableNoNagle = 9;
    }

    /// <summary>The Steam client library. No Steam client runs on this machine, so it does not start.</summary>
    public static class SteamAPI
    {
        /// <summary>
        /// This stub always reports that no Steam client is running and never starts the API, even
        /// when Steam is open. The real InitEx tries to start the native API and returns OK when it
        /// can.
        /// </summary>
        public static ESteamAPIInitResult InitEx(out string OutSteamErrMsg)
        {
            OutSteamErrMsg = "Steam is not running";
            return ESteamAPIInitResult.k_ESteamAPIInitResult_NoSteamClient;
        }

        public static void RunCallbacks() => throw new InvalidOperationException("Callback dispatcher is not initialized.");

        public static void Shutdown() { }

        // What Steamworks.NET throws from any call made before Steam started.
        internal static Exception NotInitialized() => new InvalidOperationException("Steamworks is not initialized.");
    }

    /// <summary>Steamworks.NET's check that its structs have the native packing; the wrapper here is sound.</summary>
    public static class Packsize
    {
        /// <summary>
        /// This stub always returns true. The real Packsize.Test compares the marshalled sizes of
        /// sentinel structs with the sizes the platform's pack setting expects.
        /// </summary>
        public static bool Test() => true;
    }

    /// <summary>Steamworks.NET's check of the native library's version; false only for a wrong library, and there is none.</summary>
    public static class DllCheck
    {
        public static bool Test() => true;
    }

    /// <summary>Friends and rich presence.</summary>
    public static class SteamFriends
    {
        public static string GetPersonaName() => throw SteamAPI.NotInitialized();
        public static bool SetRichPresence(string pchKey, string pchValue) => throw SteamAPI.NotInitialized();
        public static void ClearRichPresence() => throw SteamAPI.NotInitialized();
        public static string GetFriendRichPresence(CSteamID steamIDFriend, string pchKey) => throw SteamAPI.NotInitialized();
        public static int GetFriendCount(EFriendFlags iFriendFlags) => throw SteamAPI.NotInitialized();
        public static CSteamID GetFriendByIndex(int iFriend, EFriendFlags iFriendFlags) => throw SteamAPI.NotInitialized();
        public static EPersonaState GetFriendPersonaState(CSteamID steamIDFriend) => throw SteamAPI.NotInitialized();
        public static string GetFriendPersonaName(CSteamID steamIDFriend) => throw SteamAPI.NotInitialized();
        public static bool GetFriendGamePlayed(CSteamID steamIDFriend, out FriendGameInfo_t pFriendGameInfo) => throw SteamAPI.NotInitialized();
        public static void ActivateGameOverlayInviteDialog(CSteamID steamIDLobby) => throw SteamAPI.NotInitialized();
        public static int GetMediumFriendAvatar(CSteamID steamIDFriend) => throw SteamAPI.NotInitialized();
    }

    /// <summary>Lobbies.</summary>
    public static class SteamMatchmaking
    {
        public static SteamAPICall_t CreateLobby(ELobbyType eLobbyType, int cMaxMembers) => throw SteamAPI.NotInitialized();
        public static SteamAPICall_t JoinLobby(CSteamID steamIDLobby) => throw SteamAPI.NotInitialized();
        public static void LeaveLobby(CSteamID steamIDLobby) => throw SteamAPI.NotInitialized();
        public static bool SetLobbyData(CSteamID steamIDLobby, string pchKey, string pchValue) => throw SteamAPI.NotInitialized();
        public static string GetLobbyData(CSteamID steamIDLobby, string pchKey) => throw SteamAPI.NotInitialized();
        public static CSteamID GetLobbyOwner(CSteamID steamIDLobby) => throw SteamAPI.NotInitialized();
        public static bool InviteUserToLobby(CSteamID steamIDLobby, CSteamID steamIDInvitee) => throw SteamAPI.NotInitialized();
    }

    /// <summary>The signed-in Steam user.</summary>
    public static class SteamUser
    {
        public static CSteamID GetSteamID() => throw SteamAPI.NotInitialized();
    }

    /// <summary>App id, overlay and images.</summary>
    public static class SteamUtils
    {
        public static AppId_t GetAppID() => throw SteamAPI.NotInitialized();
        public static bool IsOverlayEnabled() => throw SteamAPI.NotInitialized();
        public static bool GetImageSize(int iImage, out uint pnWidth, out uint pnHeight) => throw SteamAPI.NotInitialized();
        public static bool GetImageRGBA(int iImage, byte[] pubDest, int nDestBufferSize) => throw SteamAPI.NotInitialized();
    }

    /// <summary>Steam's relay network.</summary>
    public static class SteamNetworkingUtils
    {
        public static void InitRelayNetworkAccess() => throw SteamAPI.NotInitialized();
    }

    /// <summary>Peer-to-peer connections through Steam.</summary>
    public static class SteamNetworkingSockets
    {
        public static HSteamListenSocket CreateListenSocketP2P(int nLocalVirtualPort, int nOptions, SteamNetworkingConfigValue_t[] pOptions) => throw SteamAPI.NotInitialized();
        public static HSteamNetConnection ConnectP2P(ref SteamNetworkingIdentity identityRemote, int nRemoteVirtualPort, int nOptions, SteamNetworkingConfigValue_t[] pOptions) => throw SteamAPI.NotInitialized();
        public static EResult AcceptConnection(HSteamNetConnection hConn) => throw SteamAPI.NotInitialized();
        public static bool CloseConnection(HSteamNetConnection hPeer, int nReason, string pszDebug, bool bEnableLinger) => throw SteamAPI.NotInitialized();
        public static bool CloseListenSocket(HSteamListenSocket hSocket) => throw SteamAPI.NotInitialized();
        public static bool SetConnectionPollGroup(HSteamNetConnection hConn, HSteamNetPollGroup hPollGroup) => throw SteamAPI.NotInitialized();
        public static HSteamNetPollGroup CreatePollGroup() => throw SteamAPI.NotInitialized();
        public static bool DestroyPollGroup(HSteamNetPollGroup hPollGroup) => throw SteamAPI.NotInitialized();
        public static int ReceiveMessagesOnPollGroup(HSteamNetPollGroup hPollGroup, IntPtr[] ppOutMessages, int nMaxMessages) => throw SteamAPI.NotInitialized();
        public static EResult SendMessageToConnection(HSteamNetConnection hConn, IntPtr pData, uint cbData, int nSendFlags, out long pOutMessageNumber) => throw SteamAPI.NotInitialized();
        public static EResult GetConnectionRealTimeStatus(HSteamNetConnection hConn, ref SteamNetConnectionRealTimeStatus_t pStatus, int nLanes, ref SteamNetConnectionRealTimeLaneStatus_t pLanes) => throw SteamAPI.NotInitialized();
    }

    /// <summary>A registered handler for one kind of Steam callback; Steam's callbacks arrive through RunCallbacks.</summary>
    public class Callback<T> : IDisposable
    {
        public delegate void DispatchDelegate(T param);
        readonly DispatchDelegate func;

        Callback(DispatchDelegate func) => this.func = func;

        /// <summary>
        /// This stub only keeps the delegate and registers nothing, so the handler never runs. Its
        /// Dispose does nothing, where the real one unregisters. In Steamworks.NET, Create
        /// registers the handler with the callback dispatcher, so RunCallbacks calls it.
        /// </summary>
        public static Callback<T> Create(DispatchDelegate func) => new Callback<T>(func);
        public void Dispose() { }
    }

    /// <summary>A handler waiting for the answer to one Steam call.</summary>
    public class CallResult<T> : IDisposable
    {
        public delegate void APIDispatchDelegate(T param, bool bIOFailure);
        readonly APIDispatchDelegate func;
        SteamAPICall_t call;

        CallResult(APIDispatchDelegate func) => this.func = func;

        public static CallResult<T> Create(APIDispatchDelegate func = null) => new CallResult<T>(func);
        /// <summary>
        /// This stub only stores the handle and registers nothing, so the handler is never called.
        /// The real Set registers the call with the dispatcher, and the handler fires with the
        /// result once the call completes.
        /// </summary>
        public void Set(SteamAPICall_t hAPICall) => call = hAPICall;
        public void Dispose() { }
    }

    /// <summary>A Steam account or lobby id.</summary>
    public struct CSteamID : IEquatable<CSteamID>
    {
        public static readonly CSteamID Nil = new CSteamID();
        public ulong m_SteamID;

        public CSteamID(ulong ulSteamID) => m_SteamID = ulSteamID;

        /// <summary>
        /// This stub counts any non-zero id as valid. The real CSteamID.IsValid also checks the
        /// account type, universe and instance bits, so some non-zero ids that this accepts would
        /// be rejected there.
        /// </summary>
        public bool IsValid() => m_SteamID != 0;
        public bool Equals(CSteamID other) => m_SteamID == other.m_SteamID;
        public override bool Equals(object other) => other is CSteamID id && Equals(id);
        public override int GetHashCode() => m_SteamID.GetHashCode();
        public override string ToString() => m_SteamID.ToString();
        public static bool operator ==(CSteamID x, CSteamID y) => x.m_SteamID == y.m_SteamID;
        public static bool operator !=(CSteamID x, CSteamID y) => x.m_SteamID != y.m_SteamID;
    }

    /// <summary>A Steam app id.</summary>
    public struct AppId_t
    {
        public uint m_AppId;
    }

    /// <summary>A game id; its low 24 bits are the app id.</summary>
    public struct CGameID
    {
        public ulong m_GameID;
        public AppId_t AppID() => new AppId_t { m_AppId = (uint)(m_GameID & 0xFFFFFF) };
    }

    /// <summary>The handle of a pending Steam call.</summary>
    public struct SteamAPICall_t
    {
        public ulong m_SteamAPICall;
    }

    /// <summary>A connection handle.</summary>
    public struct HSteamNetConnection : IEquatable<HSteamNetConnection>
    {
        public static readonly HSteamNetConnection Invalid = new HSteamNetConnection();
        public uint m_HSteamNetConnection;

        public bool Equals(HSteamNetConnection other) => m_HSteamNetConnection == other.m_HSteamNetConnection;
        public override bool Equals(object other) => other is HSteamNetConnection h && Equals(h);
        public override int GetHashCode() => m_HSteamNetConnection.GetHashCode();
        public static bool operator ==(HSteamNetConnection x, HSteamNetConnection y) => x.Equals(y);
        public static bool operator !=(HSteamNetConnection x, HSteamNetConnection y) => !x.Equals(y);
    }

    /// <summary>A listen socket handle.</summary>
    public struct HSteamListenSocket : IEquatable<HSteamListenSocket>
    {
        public static readonly HSteamListenSocket Invalid = new HSteamListenSocket();
        public uint m_HSteamListenSocket;

        public bool Equals(HSteamListenSocket other) => m_HSteamListenSocket == other.m_HSteamListenSocket;
        public override bool Equals(object other) => other is HSteamListenSocket h && Equals(h);
        public override int GetHashCode() => m_HSteamListenSocket.GetHashCode();
        public static bool operator ==(HSteamListenSocket x, HSteamListenSocket y) => x.Equals(y);
        public static bool operator !=(HSteamListenSocket x, HSteamListenSocket y) => !x.Equals(y);
    }

    /// <summary>A poll group handle.</summary>
    public struct HSteamNetPollGroup : IEquatable<HSteamNetPollGroup>
    {
        public static readonly HSteamNetPollGroup Invalid = new HSteamNetPollGroup();
        public uint m_HSteamNetPollGroup;

        public bool Equals(HSteamNetPollGroup other) => m_HSteamNetPollGroup == other.m_HSteamNetPollGroup;
        public override bool Equals(object other) => other is HSteamNetPollGroup h && Equals(h);
        public override int GetHashCode() => m_HSteamNetPollGroup.GetHashCode();
        public static bool operator ==(HSteamNetPollGroup x, HSteamNetPollGroup y) => x.Equals(y);
        public static bool operator !=(HSteamNetPollGroup x, HSteamNetPollGroup y) => !x.Equals(y);
    }

    /// <summary>Who is at the other end of a connection.</summary>
    public struct SteamNetworkingIdentity
    {
        ulong steamID64;

        public void SetSteamID64(ulong steamID) => steamID64 = steamID;
        public ulong GetSteamID64() => steamID64;
    }

    /// <summary>A networking configuration option.</summary>
    public struct SteamNetworkingConfigValue_t
    {
    }

    /// <summary>A connection's details.</summary>
    public struct SteamNetConnectionInfo_t
    {
        public SteamNetworkingIdentity m_identityRemote;
        public HSteamListenSocket m_hListenSocket;
        public ESteamNetworkingConnectionState m_eState;
        public string m_szEndDebug;
    }

    /// <summary>A received message, read from native memory.</summary>
    public struct SteamNetworkingMessage_t
    {
        public IntPtr m_pData;
        public int m_cbSize;
        public SteamNetworkingIdentity m_identityPeer;

        public static void Release(IntPtr pMsg) => throw SteamAPI.NotInitialized();
    }

    /// <summary>A connection's live statistics.</summary>
    public struct SteamNetConnectionRealTimeStatus_t
    {
        public int m_nPing;
    }

    /// <summary>A connection lane's live statistics.</summary>
    public struct SteamNetConnectionRealTimeLaneStatus_t
    {
    }

    /// <summary>Callback: a connection changed state.</summary>
    public struct SteamNetConnectionStatusChangedCallback_t
    {
        public HSteamNetConnection m_hConn;
        public SteamNetConnectionInfo_t m_info;
    }

    /// <summary>Callback: the user accepted a lobby invite.</summary>
    public struct GameLobbyJoinRequested_t
    {
        public CSteamID m_steamIDLobby;
    }

    /// <summary>Callback: the user joined a friend through rich presence.</summary>
    public struct GameRichPresenceJoinRequested_t
    {
        public string m_rgchConnect;
    }

    /// <summary>Callback: a friend's persona changed.</summary>
    public struct PersonaStateChange_t
    {
    }

    /// <summary>Callback: an avatar finished loading.</summary>
    public struct AvatarImageLoaded_t
    {
    }

    /// <summary>Call result: a lobby was created.</summary>
    public struct LobbyCreated_t
    {
        public EResult m_eResult;
        public ulong m_ulSteamIDLobby;
    }

    /// <summary>Call result: a lobby was entered.</summary>
    public struct LobbyEnter_t
    {
        public ulong m_ulSteamIDLobby;
        public uint m_EChatRoomEnterResponse;
    }

    /// <summary>What game a friend plays, and in which lobby.</summary>
    public struct FriendGameInfo_t
    {
        public CGameID m_gameID;
        public CSteamID m_steamIDLobby;
    }
}
