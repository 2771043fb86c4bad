/*
 * Tests `RoomDirectory` and `SteamTransport` with two or three Steam users in one process. `As`
 * switches the current user through `BOOM_STEAM_ID` before each step. The constructor points
 * `BOOM_STEAM_DIR` at a per-instance temp folder, and `Dispose` restores both variables and
 * deletes that folder. Results arrive only when `SteamAPI.RunCallbacks` runs, so `Resolve` and
 * `Until` drive callbacks until an answer appears. `OpenRoom` creates a four-size room as the
 * host.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using BoomNet;
using BoomOnline;
using Steamworks;
using Xunit;

namespace BoomOnline.Tests;

/// <summary>Rooms and P2P through the Steam stand-in, two or three users in one process.</summary>
public sealed class SteamRoomTests : IDisposable
{
    private const ulong Host = 76561190000000001, Guest = 76561190000000002, Other = 76561190000000003;
    private static readonly string[] Vars = { "BOOM_STEAM_ID", "BOOM_STEAM_DIR" };
    /// <summary>
    /// Values held before the test, written back in `Dispose` so the variables do not leak into
    /// other test classes.
    /// </summary>
    private readonly Dictionary<string, string?> _saved = new();
    private readonly string _dir = Path.Combine(Path.GetTempPath(), "boom-steam-test-" + Guid.NewGuid().ToString("N"));

    public SteamRoomTests()
    {
        foreach (var v in Vars) _saved[v] = Environment.GetEnvironmentVariable(v);
        Environment.SetEnvironmentVariable("BOOM_STEAM_DIR", _dir);
    }

    public void Dispose()
    {
        foreach (var v in Vars) Environment.SetEnvironmentVariable(v, _saved[v]);
        // A delete failing with `IOException` is ignored, so cleanup never fails the test.
        try { Directory.Delete(_dir, true); } catch (IOException) { }
    }

    private static void As(ulong id) => Environment.SetEnvironmentVariable("BOOM_STEAM_ID", id.ToString());

    private static RoomDirectory OpenRoom()
    {
        As(Host);
        // The constructor receives null here.
        var room = new RoomDirectory(null!);
        room.CreateRoom(4);
        SteamAPI.RunCallbacks();
        return room;
    }

    private static (ulong Host, string? Error) Resolve(RoomDirectory dir, string code)
    {
        (ulong, string?) result = (1, "no answer");
        dir.ResolveCode(code, (id, err) => result = (id, err));
        SteamAPI.RunCallbacks();
        return result;
    }

    /// <summary>Runs callbacks as each user in turn until done holds or two seconds pass.</summary>
    private static void Until(Func<bool> done, params Action[] steps)
    {
        // 400 rounds with a 5 ms sleep each is about two seconds, plus the time the steps take.
        // The assert after the loop fails the test if `done` never held.
        for (int i = 0; i < 400 && !done(); i++)
        {
            foreach (var step in steps) step();
            Thread.Sleep(5);
        }
        Assert.True(done());
    }

    [Fact]
    public void CodeLookupFindsTheHostAndReportsWhatItCannotJoin()
    {
        var host = OpenRoom();
        // Room codes are six digits and never start with 0.
        Assert.Matches("^[1-9][0-9]{5}$", host.Code);

        As(Guest);
        var guest = new RoomDirectory(null!);
        Assert.Equal((Host, null), Resolve(guest, host.Code));
        // An unknown code gives host id 0 and an error naming the code.
        Assert.Equal((0UL, "no room with code 000000"), Resolve(guest, "000000"));

        string? busy = null;
        guest.FindLooking(RoomSearchDistance.Close, (_, _) => { });
        // A lookup is already running from `FindLooking`, so `ResolveCode` is refused at once with
        // an error. `RunCallbacks` then drains the pending search.
        guest.ResolveCode(host.Code, (_, err) => busy = err);
        Assert.Equal("another lookup is already running", busy);
        SteamAPI.RunCallbacks();

        As(Host);
        // The host advertises a different mod version, 65, and the guest's error names both that
        // and its own, 66.
        SteamMatchmaking.SetLobbyData(new CSteamID(host.LobbyId), "bfu_ver", "65");
        As(Guest);
        Assert.Equal((0UL, "room is on a different mod version (theirs 65, ours 66)"), Resolve(guest, host.Code));
    }

    [Fact]
    public void InviteOnlyHidesTheCodeAndTheSearchFindsOtherHostsAdverts()
    {
        var host = OpenRoom();
        // These advert values come back unchanged in the search result below: seats free 3, size
        // 1, ping locations `fra=20`.
        host.SetAdvert(true, 3, 1, "fra=20");
        host.SetInviteOnly(true);
        As(Guest);
        var guest = new RoomDirectory(null!);
        // While the room is invite only, its code cannot be resolved.
        Assert.Equal((0UL, "no room with code " + host.Code), Resolve(guest, host.Code));

        As(Host);
        host.SetInviteOnly(false);
        List<RoomDirectory.LookingRoom>? found = null;
        host.FindLooking(RoomSearchDistance.Close, (rooms, _) => found = rooms);
        SteamAPI.RunCallbacks();
        // The host's own search does not list its own room.
        Assert.Empty(found!);

        As(Guest);
        guest.FindLooking(RoomSearchDistance.Far, (rooms, _) => found = rooms);
        SteamAPI.RunCallbacks();
        var room = Assert.Single(found!);
        Assert.Equal((Host, host.Code, 3, 1, "fra=20"), (room.HostId, room.Code, room.SeatsFree, room.Size, room.PingLocs));
    }

    [Fact]
    public void InvitesReachOtherUsersAndInviteOnlyRoomsTakeOnlyTheHosts()
    {
        As(Guest);
        var guest = new RoomDirectory(null!);
        (ulong, string?)? guestResult = null;
        guest.InviteJoinResolved += (id, err) => guestResult = (id, err);
        var host = OpenRoom();
        host.SetInviteOnly(true);

        host.OpenInviteDialog();
        Until(() => guestResult != null, () => { As(Guest); SteamAPI.RunCallbacks(); });
        Assert.Equal((Host, null), guestResult);

        // Started only now, so the host's invite didn't reach it.
        As(Other);
        var other = new RoomDirectory(null!);
        (ulong, string?)? otherResult = null;
        other.InviteJoinResolved += (id, err) => otherResult = (id, err);
        As(Guest);
        guest.OpenInviteDialog();
        Until(() => otherResult != null, () => { As(Other); SteamAPI.RunCallbacks(); });
        // The invite came from the guest, not the host, so `other` is told that the room is invite
        // only.
        Assert.Equal((0UL, "this room is invite only - only the host's invites count"), otherResult);

        // Invited on to another room, the guest leaves the one it sat in.
        As(Other);
        other.CreateRoom(4);
        SteamAPI.RunCallbacks();
        other.OpenInviteDialog();
        // Waits for the guest's result to change from the host's room; `MemberCount` of 1 then
        // shows the guest left the host's room.
        Until(() => guestResult != (Host, null), () => { As(Guest); SteamAPI.RunCallbacks(); });
        Assert.Equal((Other, null), guestResult);
        Assert.Equal(1, host.MemberCount);
    }

    [Fact]
    public void ClientAndHostTransportsConnectTalkAndDisconnect()
    {
        As(Host);
        var hostT = new SteamTransport();
        var hostEvents = new List<ConnectionInfo>();
        hostT.ConnectionChanged += hostEvents.Add;
        var hostR = new MessageRouter(hostT, Protocol.Version);
        hostT.StartHost();
        As(Guest);
        // A client transport is built with the host's Steam id as its target.
        var clientT = new SteamTransport(Host);
        var clientEvents = new List<ConnectionInfo>();
        clientT.ConnectionChanged += clientEvents.Add;
        var clientR = new MessageRouter(clientT, Protocol.Version);
        int left = -1;
        clientR.PeerLeft += id => left = id;
        clientT.StartClient();

        // Hello one way, Welcome the other.
        Until(() => hostR.IsReady(1) && clientR.IsReady(0),
            () => { As(Guest); clientR.Tick(); }, () => { As(Host); hostR.Tick(); });
        Assert.Equal(new ConnectionInfo(1, ConnectionState.Connected), Assert.Single(hostEvents));
        Assert.Equal(new ConnectionInfo(0, ConnectionState.Connected), Assert.Single(clientEvents));

        As(Guest);
        // Disconnecting raises `PeerLeft` for peer 0 within this call and leaves no peers.
        clientT.Disconnect(0);
        Assert.Equal(0, left);
        Assert.Equal(0, clientT.PeerCount);
    }

    [Fact]
    public void ClientOfAHostThatIsNotRunningFails()
    {
        As(Guest);
        // `Other` is not hosting, so this client has nothing to reach.
        var clientT = new SteamTransport(Other);
        var clientR = new MessageRouter(clientT, Protocol.Version);
        var states = new List<ConnectionState>();
        clientT.ConnectionChanged += info => states.Add(info.State);
        clientT.StartClient();
        clientR.Tick();
        clientR.Tick();
        // Two ticks report Connected first and then Failed, in that order.
        Assert.Equal(new[] { ConnectionState.Connected, ConnectionState.Failed }, states);
    }
}
