// Stand-in for the Steam client API (Steamworks): the lobby directory, one JSON file per lobby under
// BOOM_STEAM_DIR/lobbies, shared by every process of this machine.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace Steamworks;

public static class SteamMatchmaking
{
    private sealed class Lobby
    {
        public ulong Owner { get; set; }
        public int OwnerPid { get; set; }
        public bool Public { get; set; }
        public int Max { get; set; }
        public List<ulong> Members { get; set; } = new List<ulong>();
        public Dictionary<string, string> Data { get; set; } = new Dictionary<string, string>();
    }

    public static SteamAPICall_t CreateLobby(ELobbyType eLobbyType, int cMaxMembers)
    {
        var me = Local.CurrentUser();
        ulong id = (ulong)Random.Shared.NextInt64(1, long.MaxValue);
        var lobby = new Lobby { Owner = me.Id, OwnerPid = Environment.ProcessId, Public = eLobbyType == ELobbyType.k_ELobbyTypePublic, Max = cMaxMembers };
        lobby.Members.Add(me.Id);
        using (Local.Lock(me.Dir))
        {
            Directory.CreateDirectory(Path.Combine(me.Dir, "lobbies"));
            File.WriteAllText(PathOf(me.Dir, id), JsonSerializer.Serialize(lobby));
        }
        return me.Call(new LobbyCreated_t { m_eResult = EResult.k_EResultOK, m_ulSteamIDLobby = id });
    }

    /// <summary>Owner only, as in Steam.</summary>
    public static bool SetLobbyData(CSteamID steamIDLobby, string pchKey, string pchValue)
    {
        ulong me = Local.CurrentUser().Id;
        return Edit(steamIDLobby, l =>
        {
            if (l.Owner != me) return false;
            l.Data[pchKey] = pchValue;
            return true;
        })?.Owner == me;
    }

    public static bool SetLobbyType(CSteamID steamIDLobby, ELobbyType eLobbyType)
    {
        ulong me = Local.CurrentUser().Id;
        return Edit(steamIDLobby, l =>
        {
            if (l.Owner != me) return false;
            l.Public = eLobbyType == ELobbyType.k_ELobbyTypePublic;
            return true;
        })?.Owner == me;
    }

    public static string GetLobbyData(CSteamID steamIDLobby, string pchKey) =>
        Edit(steamIDLobby, _ => false)?.Data.GetValueOrDefault(pchKey) ?? "";

    /// <summary>
    /// Counts the members of any lobby on record, whether or not the current user is in it; Steam
    /// reports a member count only for a lobby the user is in.
    /// </summary>
    public static int GetNumLobbyMembers(CSteamID steamIDLobby) => Edit(steamIDLobby, _ => false)?.Members.Count ?? 0;

    /// <summary>
    /// The comparison type is ignored and every filter matches on equality only, where Steam also
    /// honours the other comparisons; a second filter on the same key replaces the first here.
    /// </summary>
    public static void AddRequestLobbyListStringFilter(string pchKeyToMatch, string pchValueToMatch, ELobbyComparison eComparisonType) =>
        Local.CurrentUser().Filters[pchKeyToMatch] = pchValueToMatch;

    /// <summary>Every lobby here is on this machine, so near: accepted, filters nothing.</summary>
    public static void AddRequestLobbyListDistanceFilter(ELobbyDistanceFilter eLobbyDistanceFilter) => Local.CurrentUser();

    /// <summary>Public lobbies matching the filters added since the last request.</summary>
    public static SteamAPICall_t RequestLobbyList()
    {
        var me = Local.CurrentUser();
        var filters = me.Filters.ToList();
        me.Filters.Clear();
        var found = new List<ulong>();
        using (Local.Lock(me.Dir))
        {
            var folder = Path.Combine(me.Dir, "lobbies");
            var files = Directory.Exists(folder) ? Directory.GetFiles(folder, "*.json") : Array.Empty<string>();
            Array.Sort(files, StringComparer.Ordinal);
            foreach (var file in files)
            {
                var lobby = Load(me.Dir, file);
                if (lobby != null && lobby.Public && filters.All(f => lobby.Data.GetValueOrDefault(f.Key) == f.Value))
                    found.Add(ulong.Parse(Path.GetFileNameWithoutExtension(file)));
            }
        }
        return me.Call(new LobbyMatchList_t { m_nLobbiesMatching = (uint)found.Count }, () => me.LobbyList = found);
    }

    public static CSteamID GetLobbyByIndex(int iLobby)
    {
        var list = Local.CurrentUser().LobbyList;
        return iLobby >= 0 && iLobby < list.Count ? new CSteamID(list[iLobby]) : CSteamID.Nil;
    }

    public static SteamAPICall_t JoinLobby(CSteamID steamIDLobby)
    {
        var me = Local.CurrentUser();
        var response = EChatRoomEnterResponse.k_EChatRoomEnterResponseDoesntExist;
        Edit(steamIDLobby, l =>
        {
            bool member = l.Members.Contains(me.Id);
            response = member || l.Members.Count < l.Max
                ? EChatRoomEnterResponse.k_EChatRoomEnterResponseSuccess
                : EChatRoomEnterResponse.k_EChatRoomEnterResponseFull;
            if (member || response != EChatRoomEnterResponse.k_EChatRoomEnterResponseSuccess) return false;
            l.Members.Add(me.Id);
            return true;
        });
        return me.Call(new LobbyEnter_t { m_ulSteamIDLobby = steamIDLobby.m_SteamID, m_EChatRoomEnterResponse = (uint)response });
    }

    /// <summary>The owner leaving removes the lobby.</summary>
    public static void LeaveLobby(CSteamID steamIDLobby)
    {
        var me = Local.CurrentUser();
        Edit(steamIDLobby, l =>
        {
            if (l.Owner != me.Id) return l.Members.Remove(me.Id);
            // Unlike Steam, where a remaining member becomes the owner and the lobby lives on,
            // this stub deletes the lobby file even while other members are still in it.
            File.Delete(PathOf(me.Dir, steamIDLobby.m_SteamID));
            return false;
        });
    }

    private static string PathOf(string dir, ulong id) => Path.Combine(dir, "lobbies", id + ".json");

    /// <summary>Reads a lobby under the lock and writes it back when change returns true; null when it doesn't exist.</summary>
    private static Lobby? Edit(CSteamID steamIDLobby, Func<Lobby, bool> change)
    {
        var dir = Local.CurrentUser().Dir;
        var path = PathOf(dir, steamIDLobby.m_SteamID);
        using (Local.Lock(dir))
        {
            var lobby = Load(dir, path);
            if (lobby != null && change(lobby)) File.WriteAllText(path, JsonSerializer.Serialize(lobby));
            return lobby;
        }
    }

    /// <summary>A lobby whose owner's process is no longer running is gone, as Steam drops a lobby its members left.</summary>
    private static Lobby? Load(string dir, string path)
    {
        if (!File.Exists(path)) return null;
        var lobby = JsonSerializer.Deserialize<Lobby>(File.ReadAllText(path))!;
        if (Local.EndpointOf(dir, lobby.Owner).Pid == lobby.OwnerPid) return lobby;
        File.Delete(path);
        return null;
    }
}
