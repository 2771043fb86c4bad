/*
 * Tests joining, seats, kicks, drops, leaves, ping, quick match and loss handling on `Session`,
 * with each `Machine` pumped in turn. `New` records every machine so `Dispose` can close them.
 * `Host` starts TCP hosting on a free port. `Join` runs a join and pumps until the client is
 * either refused or sees itself in its own roster, returning the kick reason or null. `OnSteam`
 * gives a test its own lobby folder and disposes its machines before the folder variable is
 * cleared. `Room` is the common case: host plus one accepted client.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BoomOnline.Slots;
using Xunit;

namespace BoomOnline.Tests;

public class SessionTests : IDisposable
{
    /// <summary>
    /// Filled only through `New`. `OnSteam` clears it after disposing, so the `Dispose` that xUnit
    /// calls later does not close those machines a second time.
    /// </summary>
    readonly List<Machine> _machines = new();

    Machine New(string name)
    {
        var m = new Machine(name);
        _machines.Add(m);
        return m;
    }

    public void Dispose()
    {
        foreach (Machine m in _machines) m.Dispose();
    }

    static ushort Host(Machine host)
    {
        ushort port = BoomNetTests.FreePort();
        host.Do(s => s.HostTcp(port));
        return port;
    }

    static byte? Join(Machine client, ushort port, params Machine[] others) =>
        Join(client, s => s.JoinTcp("127.0.0.1", port), others);

    static byte? Join(Machine client, Action<Session> join, params Machine[] others)
    {
        byte? kicked = null;
        // Subscribed before the join starts, so a refusal that arrives in the first pump is not
        // missed.
        client.Session.KickedByHost += reason => kicked = reason;
        client.Do(join);
        var all = others.Append(client).ToArray();
        // `== true` treats a client with no roster yet as not joined. The loop stops on whichever
        // comes first, a kick or the client's id in its own machine list.
        Machine.Pump(() => kicked != null || client.Roster?.Machines.Any(m => m.MachineId == client.Id) == true, all);
        return kicked;
    }

    /// <summary>Runs a test's machines through the Steam stand-in, in a lobby folder of its own.</summary>
    void OnSteam(Action body)
    {
        // A new GUID per call keeps lobbies from one Steam test out of another's.
        Environment.SetEnvironmentVariable("BOOM_STEAM_DIR", System.IO.Path.Combine(System.IO.Path.GetTempPath(), "boom-steam-" + Guid.NewGuid().ToString("N")));
        try { body(); }
        finally
        {
            Dispose();
            _machines.Clear();
            Environment.SetEnvironmentVariable("BOOM_STEAM_DIR", null);
        }
    }

    (Machine host, Machine client, ushort port) Room()
    {
        Machine host = New("Hana"), client = New("Cato");
        ushort port = Host(host);
        Assert.Null(Join(client, port, host));
        return (host, client, port);
    }

    [Fact]
    public void ClientJoinsAndEveryoneListsBothMachines()
    {
        Machine host = New("Hana"), client = New("Cato");
        ushort port = Host(host);
        // The teams screen is announced before the client joins, so the client must learn it as
        // part of joining.
        host.Do(s => s.AnnounceTeamsScreen(true));
        bool? teams = null;
        client.Session.TeamsScreen += open => teams = open;

        Assert.Null(Join(client, port, host));
        Machine.Pump(() => teams != null && host.Roster.Machines.Count == 2, host, client);

        Assert.Equal(NetRole.Client, client.Session.Role);
        foreach (Machine m in new[] { host, client })
        {
            // Both rosters must hold the same order: host first, then client.
            Assert.Equal(new[] { (host.Id, "Hana", true), (client.Id, "Cato", false) },
                m.Roster.Machines.Select(i => (i.MachineId, i.Name, i.IsHost)));
        }
        Assert.True(teams);
    }

    [Fact]
    public void SeatsGetGlobalIndicesAndChangesReachEveryMachine()
    {
        var (host, client, _) = Room();
        int changes = 0;
        client.Roster.Changed += () => changes++;
        // Seats are numbered globally in request order. Host local 0 becomes global 0, client
        // local 0 becomes global 1, and the client's bot at local 1 becomes global 2, which the
        // pump waits for.
        host.Do(s => s.Roster.RequestLocalSlot(0, SlotType.Human, "Hana"));
        client.Do(s =>
        {
            s.Roster.RequestLocalSlot(0, SlotType.Human, "Cato");
            s.Roster.UpdateLocalSlot(0, 3, 2, 1, true, "Cato");
            s.Roster.RequestLocalSlot(1, SlotType.Bot, "Bot");
        });
        Machine.Pump(() => client.Roster.Slots.Count == 3 && client.Roster.GlobalOf(1) == 2, host, client);

        Slot seen = host.Roster.Get(1);
        // The update set character 3, hat 2, team 1, ready and name, and the host sees all of them
        // plus the owner id.
        Assert.Equal((3, 2, 1, true, "Cato", client.Id), (seen.Character, seen.Hat, seen.Team, seen.Ready, seen.Name, seen.OwnerMachineId));
        Assert.True(host.Roster.IsLocal(0) && !host.Roster.IsLocal(1));
        // `IsLocal` takes a global index: global 1 is the client's own seat and global 0 is the
        // host's.
        Assert.True(client.Roster.IsLocal(1) && client.Roster.IsSlotMine(2) && !client.Roster.IsLocal(0));
        Assert.Equal("Hana", client.Roster.Get(0).Name);

        host.Do(s => s.Roster.UpdateLocalSlot(0, 5, -1, 0, true, "Hana"));
        client.Do(s => s.Roster.ReleaseLocalSlot(0));
        // Releasing global 1 shifts the bot down from 2 to 1, so global indices stay contiguous
        // while its local index stays 1.
        Machine.Pump(() => client.Roster.Slots.Count == 2 && client.Roster.Get(0).Character == 5 && client.Roster.GlobalOf(1) == 1, host, client);

        Assert.Equal(new[] { "Hana", "Bot" }, host.Roster.Slots.Select(s => s.Name));
        Assert.Equal(1, client.Roster.LocalOf(1));
        Assert.True(changes > 0);
    }

    [Fact]
    public void KickedMachineGoesOfflineIsRefusedOnceAndJoinsTheHostsNextRoom()
    {
        OnSteam(() =>
        {
            Machine host = New("Hana"), client = New("Cato");
            host.Do(s => { s.HostSteam(); s.Room.CreateRoom(8); });
            Assert.Null(Join(client, s => s.JoinSteam(host.SteamId), host));
            byte? reason = null;
            client.Session.KickedByHost += r => reason = r;

            // Returns true for a machine that is present in the room.
            Assert.True(host.Session.KickMachine(client.Id));
            Machine.Pump(() => client.Session.Role == NetRole.Offline && host.Roster.Machines.Count == 1, host, client);
            Assert.Equal(Kicked.ReasonKicked, reason);

            int told = 0;
            client.Session.KickedByHost += _ => told++;
            // A second join to the same room is refused as banned. `told` shows that, over a
            // further second of running, only one refusal notice arrives.
            Assert.Equal(Kicked.ReasonBanned, Join(client, s => s.JoinSteam(host.SteamId), host));
            Machine.Run(1f, host, client);
            Assert.Equal(1, told);

            // After the host leaves and opens a new room, the earlier ban no longer applies and
            // the join succeeds.
            host.Do(s => { s.Leave(); s.HostSteam(); s.Room.CreateRoom(8); });
            Assert.Null(Join(client, s => s.JoinSteam(host.SteamId), host));
        });
    }

    [Fact]
    public void FullOrBusyRoomsRefuseNewMachines()
    {
        Machine host = New("Hana"), client = New("Cato");
        // One seat allowed and the host takes it, so a new machine is refused as room full.
        host.Session.MaxSlots = 1;
        ushort port = Host(host);
        host.Do(s => s.Roster.RequestLocalSlot(0, SlotType.Human, "Hana"));
        Assert.Equal(Kicked.ReasonRoomFull, Join(client, port, host));

        host.Session.MaxSlots = 6;
        port = Host(host);
        // With seats free, this flag alone makes the room refuse new machines as busy.
        host.Roster.RefuseNewMachines = true;
        Assert.Equal(Kicked.ReasonRoomBusy, Join(client, port, host));
    }

    [Fact]
    public void DroppedMachineKeepsItsSeatsDuringAMatchAndReclaimsThem()
    {
        Machine host = New("Hana"), client = New("Cato"), late = New("Lou");
        ushort port = Host(host);
        Assert.Null(Join(client, port, host));
        client.Do(s => s.Roster.RequestLocalSlot(0, SlotType.Human, "Cato"));
        Machine.Pump(() => client.Roster.GlobalOf(0) == 0, host, client);
        var starts = new List<int>();
        // The host sets `HoldSlotsOnPeerLeft` once the match starts, so the client's seats stay
        // when it drops.
        host.Roster.MatchStarting += m => { starts.Add(m.LevelIndex); host.Roster.HoldSlotsOnPeerLeft = true; };
        client.Roster.MatchStarting += m => starts.Add(m.LevelIndex);

        host.Do(s => s.Roster.BroadcastMatchStart(new MatchStart { LevelIndex = 4 }));
        Machine.Pump(() => starts.Count == 2, host, client);
        client.Do(s => s.Leave());
        // Only the host is pumped, because the client has already left.
        Machine.Pump(() => host.Roster.Machines.Any(m => m.Disconnected), host);

        Slot held = host.Roster.Get(0);
        Assert.True(held.Disconnected);
        Assert.Equal(client.Id, held.OwnerMachineId);
        // While a match runs with a held seat, a new machine is refused as match in progress.
        Assert.Equal(Kicked.ReasonMatchInProgress, Join(late, port, host));

        var reclaimed = new List<int>();
        host.Roster.MachineReclaimed += (conn, id) => reclaimed.Add(id);
        // The same client, rejoining with its old id, is accepted; `MachineReclaimed` fires with
        // that id and its held seat comes back as global 0.
        Assert.Null(Join(client, port, host));
        Machine.Pump(() => client.Roster.GlobalOf(0) == 0 && client.Roster.Slots.Count == 1, host, client);
        // Reclaimed seats stay marked disconnected until the host calls this.
        host.Do(s => s.Roster.UnbenchReconnected());
        Machine.Pump(() => !client.Roster.Get(0).Disconnected, host, client);

        Assert.Equal(new[] { 4, 4 }, starts);
        Assert.Equal(new[] { client.Id }, reclaimed);
        Assert.DoesNotContain(host.Roster.Machines, m => m.Disconnected);
    }

    [Fact]
    public void AnnouncedLeavesCloseTheRoomOrFreeTheSeats()
    {
        var (host, client, _) = Room();
        client.Do(s => s.Roster.RequestLocalSlot(0, SlotType.Human, "Cato"));
        Machine.Pump(() => host.Roster.Slots.Count == 1, host, client);

        // An announced client leave frees that client's seats on the host, and the host stays
        // hosting.
        client.Do(s => s.LeaveAnnounced());
        Machine.Pump(() => client.Session.Role == NetRole.Offline && host.Roster.Slots.Count == 0, host, client);
        Assert.Equal(NetRole.Host, host.Session.Role);

        Machine other = New("Ola");
        Assert.Null(Join(other, Host(host), host));
        bool closed = false;
        other.Session.RoomClosedByHost += () => closed = true;
        // An announced host leave closes the room: the other machine gets `RoomClosedByHost` and
        // both go offline.
        host.Do(s => s.LeaveAnnounced());
        Machine.Pump(() => closed && other.Session.Role == NetRole.Offline && host.Session.Role == NetRole.Offline, host, other);
    }

    [Fact]
    public void HostMeasuresPingAndReportsItToAll()
    {
        var (host, client, _) = Room();

        // Five seconds of running gives the host time to measure pings and report them.
        Machine.Run(5f, host, client);

        Assert.True(host.Session.PingMsOf(client.Id) >= 0);
        Assert.True(client.Session.PingMsOf(client.Id) >= 0);
        // The host's own ping is reported as 0.
        Assert.Equal(0, client.Session.PingMsOf(host.Id));
    }

    [Fact]
    public void QuickMatchMovesTheSmallerRoomAndItsGuestsWithTheirSeats()
    {
        OnSteam(() =>
        {
            Machine big = New("Bea"), small = New("Sol"), guest = New("Gus");
            foreach (Machine h in new[] { big, small }) h.Do(s => { s.HostSteam(); s.Room.CreateRoom(8); });
            Machine.Pump(() => big.Session.Room.IsOpen && small.Session.Room.IsOpen, big, small);
            guest.Do(s => s.JoinSteam(small.SteamId));
            Machine.Pump(() => guest.Roster.Machines.Count == 2, big, small, guest);
            // The big room ends up with 3 bot seats and the small room with 2 (its host and
            // guest), so the small room is the one that moves.
            big.Do(s => { for (int i = 0; i < 3; i++) s.Roster.RequestLocalSlot(i, SlotType.Bot, "B" + i); });
            small.Do(s => s.Roster.RequestLocalSlot(0, SlotType.Human, "Sol"));
            guest.Do(s => { s.Roster.RequestLocalSlot(0, SlotType.Human, "Gus"); s.Roster.UpdateLocalSlot(0, 4, 1, 0, true, "Gus"); });
            Machine.Pump(() => small.Roster.Slots.Count == 2, big, small, guest);

            foreach (Machine h in new[] { big, small }) h.Do(s => s.SetLookingForPlayers(true));
            // 3 + 2 = 5: the pump waits until the big room, and the moved guest, each see all five
            // seats.
            Machine.Pump(() => big.Roster.Slots.Count == 5 && guest.Roster?.Slots.Count == 5, big, small, guest);

            Assert.Equal(NetRole.Client, small.Session.Role);
            // The guest now follows the big room's code, showing it moved along with its host.
            Assert.Equal(big.Session.Room.Code, guest.Session.RoomCodeMirror);
            Slot gus = big.Roster.Slots.Single(x => x.Name == "Gus");
            Assert.Equal((4, 1, true, guest.Id), (gus.Character, gus.Hat, gus.Ready, gus.OwnerMachineId));
            Assert.True(guest.Roster.IsLocal(gus.GlobalIndex));
            // Big host, small host and guest are all in one room now.
            Assert.Equal(3, big.Roster.Machines.Count);
        });
    }

    [Fact]
    public void RoomFormsUnderFullLossOfUnreliableTraffic()
    {
        Machine host = New("Hana"), client = New("Cato");
        // Unreliable traffic is fully dropped on both sides, yet joining and seating still finish,
        // so those messages must travel reliably.
        host.Session.SetSimulatedLoss(100);
        client.Session.SetSimulatedLoss(100);
        client.Session.SetSimulatedLatency(20, 5);

        Assert.Null(Join(client, Host(host), host));
        client.Do(s => s.Roster.RequestLocalSlot(0, SlotType.Human, "Cato"));
        Machine.Pump(() => host.Roster.Slots.Count == 1 && client.Roster.GlobalOf(0) == 0, host, client);
        host.Do(s => s.StateSync.StoreLocal(new PlayerNetState { GlobalIndex = 1, PosX = 2f }));
        host.Do(s => s.StateSync.Flush());
        Machine.Run(0.5f, host, client);

        // The state snapshot goes out only on the lossy path, so it never reaches the client.
        Assert.False(client.Session.StateSync.TryGetNewest(1, out _));
    }
}
