// Stand-in for the Steam client API (Steamworks): the id type, the callback payloads and the enums
// the plug-in reads, with only the members it uses.
namespace Steamworks;

public struct CSteamID
{
    public static readonly CSteamID Nil = new CSteamID(0);

    public ulong m_SteamID;

    public CSteamID(ulong id) { m_SteamID = id; }
}

/// <summary>Handle of an asynchronous call; its result arrives through a CallResult.</summary>
public readonly struct SteamAPICall_t
{
    internal readonly ulong Handle;

    internal SteamAPICall_t(ulong handle) { Handle = handle; }
}

/// <summary>A ping location; the text is a list of "region=ms" pairs, e.g. "fra=20,ams=28".</summary>
public struct SteamNetworkPingLocation_t
{
    internal string? Text;
}

public struct LobbyCreated_t
{
    public EResult m_eResult;
    public ulong m_ulSteamIDLobby;
}

public struct LobbyMatchList_t
{
    public uint m_nLobbiesMatching;
}

public struct LobbyEnter_t
{
    public ulong m_ulSteamIDLobby;
    public uint m_EChatRoomEnterResponse;
}

public struct GameLobbyJoinRequested_t
{
    public CSteamID m_steamIDLobby;
    public CSteamID m_steamIDFriend;
}

public struct P2PSessionRequest_t
{
    public CSteamID m_steamIDRemote;
}

public struct P2PSessionConnectFail_t
{
    public CSteamID m_steamIDRemote;
}

public enum EResult
{
    k_EResultOK = 1,
}

public enum EChatRoomEnterResponse
{
    k_EChatRoomEnterResponseSuccess = 1,
    k_EChatRoomEnterResponseDoesntExist = 2,
    k_EChatRoomEnterResponseFull = 4,
}

public enum ELobbyType
{
    k_ELobbyTypePrivate = 0,
    k_ELobbyTypePublic = 2,
}

public enum ELobbyComparison
{
    k_ELobbyComparisonEqual = 0,
}

public enum ELobbyDistanceFilter
{
    k_ELobbyDistanceFilterClose = 0,
    k_ELobbyDistanceFilterDefault = 1,
    k_ELobbyDistanceFilterFar = 2,
    k_ELobbyDistanceFilterWorldwide = 3,
}

public enum EP2PSend
{
    k_EP2PSendUnreliableNoDelay = 1,
    k_EP2PSendReliable = 2,
}
