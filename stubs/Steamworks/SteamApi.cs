// Stand-in for the Steam client API (Steamworks): identity, invites, P2P packets over UDP on
// 127.0.0.1, and ping locations. BOOM_STEAM_NAME is the persona name; BOOM_STEAM_PINGLOC the user's
// ping location ("region=ms" pairs, e.g. "fra=20,ams=28"; unset = no ping data).
using System;
using System.Collections.Generic;
using System.Globalization;

namespace Steamworks;

public static class SteamUser
{
    public static CSteamID GetSteamID() => new CSteamID(Local.CurrentUser().Id);
}

public static class SteamFriends
{
    public static string GetPersonaName()
    {
        Local.CurrentUser();
        return Environment.GetEnvironmentVariable("BOOM_STEAM_NAME") ?? "";
    }

    /// <summary>Stands for the overlay: every other running user of this machine gets the invite.</summary>
    public static void ActivateGameOverlayInviteDialog(CSteamID steamIDLobby)
    {
        var me = Local.CurrentUser();
        foreach (var id in Local.RunningUsers(me.Dir))
            if (id != me.Id) me.SendInvite(id, steamIDLobby.m_SteamID);
    }
}

public static class SteamNetworking
{
    /// <summary>A user that isn't running answers P2PSessionConnectFail_t on the next RunCallbacks.</summary>
    public static bool SendP2PPacket(CSteamID steamIDRemote, byte[] pubData, uint cubData, EP2PSend eP2PSendType, int nChannel = 0)
    {
        var me = Local.CurrentUser();
        if (!me.SendPacket(steamIDRemote.m_SteamID, nChannel, pubData.AsSpan(0, (int)cubData)))
        {
            me.Queue(new P2PSessionConnectFail_t { m_steamIDRemote = steamIDRemote });
            return false;
        }
        me.Sessions.Add(steamIDRemote.m_SteamID);
        return true;
    }

    public static bool IsP2PPacketAvailable(out uint pcubMsgSize, int nChannel = 0)
    {
        var me = Local.CurrentUser();
        me.Pump();
        int i = me.Inbox.FindIndex(p => p.Channel == nChannel);
        pcubMsgSize = i < 0 ? 0 : (uint)me.Inbox[i].Data.Length;
        return i >= 0;
    }

    public static bool ReadP2PPacket(byte[] pubDest, uint cubDest, out uint pcubMsgSize, out CSteamID psteamIDRemote, int nChannel = 0)
    {
        var me = Local.CurrentUser();
        int i = me.Inbox.FindIndex(p => p.Channel == nChannel);
        pcubMsgSize = 0;
        psteamIDRemote = CSteamID.Nil;
        if (i < 0) return false;
        var packet = me.Inbox[i];
        me.Inbox.RemoveAt(i);
        pcubMsgSize = (uint)Math.Min(cubDest, packet.Data.Length);
        Array.Copy(packet.Data, pubDest, pcubMsgSize);
        psteamIDRemote = new CSteamID(packet.From);
        return true;
    }

    public static bool AcceptP2PSessionWithUser(CSteamID steamIDRemote)
    {
        Local.CurrentUser().Sessions.Add(steamIDRemote.m_SteamID);
        return true;
    }

    public static bool CloseP2PSessionWithUser(CSteamID steamIDRemote)
    {
        Local.CurrentUser().Close(steamIDRemote.m_SteamID);
        return true;
    }

    /// <summary>Everything here is local; this only makes the user reachable.</summary>
    public static bool AllowP2PPacketRelay(bool bAllow)
    {
        Local.CurrentUser();
        return true;
    }
}

public static class SteamNetworkingUtils
{
    /// <summary>Negative when the user has no ping location (BOOM_STEAM_PINGLOC unset).</summary>
    public static float GetLocalPingLocation(out SteamNetworkPingLocation_t result)
    {
        Local.CurrentUser();
        result = new SteamNetworkPingLocation_t { Text = Environment.GetEnvironmentVariable("BOOM_STEAM_PINGLOC") };
        return string.IsNullOrEmpty(result.Text) ? -1f : 0f;
    }

    public static void ConvertPingLocationToString(ref SteamNetworkPingLocation_t location, out string pszBuf, int cchBufSize)
    {
        var text = location.Text ?? "";
        pszBuf = text.Length < cchBufSize ? text : text.Substring(0, Math.Max(0, cchBufSize - 1));
    }

    public static bool ParsePingLocationString(string pszString, out SteamNetworkPingLocation_t result)
    {
        result = new SteamNetworkPingLocation_t { Text = pszString };
        return Regions(pszString).Count > 0;
    }

    /// <summary>The smallest sum of the two sides' times to a region both list; -1 when they share none.</summary>
    public static int EstimatePingTimeBetweenTwoLocations(ref SteamNetworkPingLocation_t location1, ref SteamNetworkPingLocation_t location2)
    {
        var other = Regions(location2.Text);
        int best = -1;
        foreach (var (region, ms) in Regions(location1.Text))
            if (other.TryGetValue(region, out int ms2) && (best < 0 || ms + ms2 < best))
                best = ms + ms2;
        return best;
    }

    private static Dictionary<string, int> Regions(string? text)
    {
        var regions = new Dictionary<string, int>();
        foreach (var pair in (text ?? "").Split(','))
        {
            var parts = pair.Split('=');
            if (parts.Length == 2 && int.TryParse(parts[1].Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out int ms))
                regions[parts[0].Trim()] = ms;
        }
        return regions;
    }
}
