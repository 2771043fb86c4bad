/*
 * Drives the online lobby UI like a player. The constructor points the Steam identity at a fresh
 * temp folder and this test's id. It removes plug-ins and Harmony patches left by earlier tests,
 * builds the game's managers with the main menu open, loads Plugin and UiPlugin, and presses
 * Start. From then on input goes through Press and Click, which each run one frame. Other machines
 * of a room are Machine objects ticked inside Until. Because the machine id and Steam variables
 * are process-wide and each Machine call overwrites them, Frame calls Me first to make this
 * machine current again. Tests cover creating and joining rooms, lobby rows as seats, notices and
 * room toggles.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using BoomOnline.Slots;
using BoomOnline.UI;
using HarmonyLib;
using Steamworks;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Xunit;
using Object = UnityEngine.Object;

namespace BoomOnline.Tests;

/// <summary>
/// The online UI as a player meets it: the stand-in game in its lobby, both plug-ins loaded as
/// BepInEx loads them, frames run by the player loop, keys and clicks fed in; the other machine of
/// the room is a bare Session.
/// </summary>
public sealed class LobbyUiTests : IDisposable
{
    /// <summary>
    /// This is the base Steam id plus 900. Machine ids count up from 1001, so a Machine's Steam id
    /// never equals this one.
    /// </summary>
    const ulong SteamId = 76561190000000900;
    /// <summary>
    /// The folder is unique per test instance, is handed over through BOOM_STEAM_DIR, and is
    /// deleted in Dispose.
    /// </summary>
    readonly string _dir = Path.Combine(Path.GetTempPath(), "boom-ui-test-" + Guid.NewGuid().ToString("N"));
    readonly List<Machine> _others = new();
    readonly GameObject _plugin, _uiPlugin;
    readonly UIManager _ui;
    readonly int _id;

    public LobbyUiTests()
    {
        Environment.SetEnvironmentVariable("BOOM_STEAM_DIR", _dir);
        Environment.SetEnvironmentVariable("BOOM_STEAM_ID", SteamId.ToString());
        Environment.SetEnvironmentVariable("BOOM_STEAM_NAME", "Hana");
        // Plug-ins other tests loaded stop ticking; this process loads the pair afresh.
        foreach (Plugin old in Object.FindObjectsOfType<Plugin>()) Object.DestroyImmediate(old.gameObject);
        // Patches of both plug-in ids are removed, so the new instances patch the game once and
        // not on top of an earlier test's patches.
        new Harmony("com.boomfu.online").UnpatchAll("com.boomfu.online");
        new Harmony(UiPlugin.Guid).UnpatchAll(UiPlugin.Guid);
        var game = new GameObject("Game");
        game.AddComponent<GameManager>();
        game.AddComponent<SettingsManager>();
        game.AddComponent<ColorManager>();
        _ui = game.AddComponent<UIManager>();
        // The main menu must be current because the Start call below casts the current menu to
        // UIMenuMain.
        _ui.PushMenu(_ui.GetMenu(UIMenuBase.MenuType.Main)!, false);
        _plugin = new GameObject("BoomOnline");
        _plugin.AddComponent<Plugin>();
        _uiPlugin = new GameObject("BoomOnline.UI");
        _uiPlugin.AddComponent<UiPlugin>();
        // The machine id current once both plug-ins have loaded is kept as this machine's. Me puts
        // it back after any Machine has overridden it.
        _id = Session.LocalMachineId;
        ((UIMenuMain)_ui.GetCurrentMenu()!).UIResponse_Start();
        Frame();
    }

    public void Dispose()
    {
        foreach (Machine m in _others) m.Dispose();
        // Me runs before Net.Leave so the leave goes out as this machine and not as the last
        // Machine that acted.
        Me();
        Net.Leave();
        Object.DestroyImmediate(_uiPlugin);
        Object.DestroyImmediate(_plugin);
        foreach (string v in new[] { "BOOM_STEAM_ID", "BOOM_STEAM_NAME", "BOOM_STEAM_DIR" }) Environment.SetEnvironmentVariable(v, null);
        // A folder that cannot be deleted is ignored so that cleanup does not fail the test.
        try { Directory.Delete(_dir, true); } catch (IOException) { }
    }

    static Session Net => Plugin.Instance.Session;

    UIMenuLobby Lobby => (UIMenuLobby)_ui.GetMenu(UIMenuBase.MenuType.Lobby)!;

    void Me()
    {
        Session.OverrideMachineId(_id);
        Environment.SetEnvironmentVariable("BOOM_STEAM_ID", SteamId.ToString());
        Environment.SetEnvironmentVariable("BOOM_STEAM_NAME", "Hana");
    }

    void Frame()
    {
        Me();
        // The game advances one 0.05 s frame, then Steam callbacks run while this machine's
        // identity is still current.
        UnityEngine.PlayerLoop.RunFrame(0.05f);
        SteamAPI.RunCallbacks();
    }

    /// <summary>Runs frames here and ticks the other machines until done holds; fails after 10 s.</summary>
    void Until(Func<bool> done, params Machine[] others)
    {
        // This reuses the BoomNet wait with a 10000 ms limit. Each pass runs a frame here and then
        // one tick of each listed machine.
        BoomNetTests.Until(done, () =>
        {
            Frame();
            foreach (Machine m in others) m.Tick();
        }, 10000);
    }

    void Press(KeyCode key)
    {
        // The key is pressed and then a frame runs, so the keypress is handled within that frame.
        Rewired.ReInput.controllers.Keyboard.Press(key);
        Frame();
    }

    // Clicks the button with that label on the current menu.
    void Click(string label)
    {
        // Single throws unless exactly one button on the current menu shows that label. Every
        // button needs a TMP_Text child, or the lambda throws on the null.
        _ui.GetCurrentMenu()!.GetComponentsInChildren<Button>()
            .Single(b => b.GetComponentInChildren<TMP_Text>()!.text == label).onClick.Invoke();
        Frame();
    }

    /// <summary>
    /// This gives null when the path does not exist or has no TMP_Text, so callers can wait for
    /// text to appear.
    /// </summary>
    string? Text(Component menu, string path) => menu.transform.Find(path)?.GetComponent<TMP_Text>()?.text;

    Machine SteamHost(string name)
    {
        var host = new Machine(name);
        _others.Add(host);
        host.Do(s => { s.HostSteam(); s.Room.CreateRoom(8); });
        // The host Machine is ticked inside the wait until its session holds a room code.
        Until(() => host.Session.Room.Code.Length > 0, host);
        return host;
    }

    void CreateRoom()
    {
        // O followed by the Create Room button hosts the room. The wait ends once the session
        // holds a room code.
        Press(KeyCode.O);
        Click("Create Room");
        Until(() => Net.Room.Code.Length > 0);
    }

    // A keyboard player joins the first lobby row on that character.
    UILobbyPlayer JoinRow(int character)
    {
        // The first row is made a human in the unready state before it picks a cell.
        // SelectClosestAvailableGridCell falls back to the nearest free cell when the requested
        // one is blocked.
        UILobbyPlayer row = Lobby.uiPlayers[0];
        row.playerType = PlayerType.Human;
        row.SetReadyState(UILobbyPlayer.ReadyState.Unready);
        row.SelectClosestAvailableGridCell(Lobby.characterGridCells[character]);
        return row;
    }

    string EnterCode(string code)
    {
        Press(KeyCode.O);
        Click("Join Room");
        // Each digit maps to the Alpha key of the same value: '7' - '0' = 7 gives KeyCode.Alpha0 +
        // 7. The code must be digits only.
        foreach (char d in code) Press(KeyCode.Alpha0 + (d - '0'));
        Press(KeyCode.Return);
        return code;
    }

    /// <summary>
    /// This is non-null only while an OnlineNoticeMenu is current, so waiting for it to be non-null
    /// waits for the notice to open.
    /// </summary>
    string? Notice => _ui.GetCurrentMenu() is OnlineNoticeMenu notice ? Text(notice, "Wrapper/Header/Title") : null;

    [Fact]
    public void OThenCreateRoomHostsOnSteamAndTheCodeShowsUnderTheLobby()
    {
        CreateRoom();
        Assert.Equal(NetRole.Host, Net.Role);
        // The online menu's header shows "ROOM " and the code, while the lobby footer below shows
        // "ROOM: " and the code.
        Assert.Equal("ROOM " + Net.Room.Code, Text(_ui.GetCurrentMenu()!, "Wrapper/Header/Title"));

        Press(KeyCode.Escape);
        Until(() => _ui.GetCurrentMenu() == Lobby);
        // One more frame runs once the lobby is current before its footer is read.
        Frame();
        Assert.Equal("ROOM: " + Net.Room.Code, Text(Lobby, "Wrapper/Footer/BoomOnline.RoomCode"));
    }

    [Fact]
    public void TypingAHostsCodeJoinsItAndAWrongCodeShowsTheLookupsNotice()
    {
        Machine host = SteamHost("Cato");
        JoinRow(3);

        // "000000" matches no room. The lookup notice must open, and the session must stay
        // Offline.
        EnterCode("000000");
        Until(() => Notice != null, host);
        Assert.Equal("NO ROOM WITH THAT CODE", Notice);
        Assert.Equal(NetRole.Offline, Net.Role);

        // Escape closes the notice before the real code is typed.
        Press(KeyCode.Escape);
        EnterCode(host.Session.Room.Code);
        // Both rosters must list two machines. Net.Roster is null-checked because it may not exist
        // before joining.
        Until(() => host.Roster.Machines.Count == 2 && Net.Roster?.Machines.Count == 2, host);
        Assert.Equal(NetRole.Client, Net.Role);
        Assert.Equal(host.Session.Room.Code, Net.RoomCodeMirror);
        // The player who sat down before joining takes a seat in the room.
        Until(() => host.Roster.Slots.Count == 1, host);
        Assert.Equal((_id, 3), (host.Roster.Slots[0].OwnerMachineId, host.Roster.Slots[0].Character));
    }

    [Fact]
    public void LobbyRowsBecomeSeatsRemoteSeatsShowAsRowsAndTheirReadyCharactersAreBlocked()
    {
        // The row is ready on character 2 before the room exists. After hosting, the guest must
        // see that seat with this machine as owner, character 2 and ready.
        JoinRow(2).SetReadyState(UILobbyPlayer.ReadyState.Ready);
        CreateRoom();
        var guest = new Machine("Cato");
        _others.Add(guest);
        // The guest joins by this machine's Steam id rather than by a room code.
        guest.Do(s => s.JoinSteam(SteamId));
        Until(() => guest.Roster?.Slots.Count == 1, guest);
        Slot mine = guest.Roster.Slots[0];
        Assert.Equal((_id, 2, true), (mine.OwnerMachineId, mine.Character, mine.Ready));

        // The guest takes a local seat and then moves it to character 5, ready.
        guest.Do(s => s.Roster.RequestLocalSlot(0, SlotType.Human, "Cato"));
        guest.Do(s => s.Roster.UpdateLocalSlot(0, 5, -1, 0, true, "Cato"));
        Transform rows = Lobby.uiPlayers[0].transform.parent!;
        // A remote seat shows as a row named BoomOnline.RemoteSlot plus its global index, next to
        // the local rows.
        Until(() => rows.Find("BoomOnline.RemoteSlot." + guest.Roster.GlobalOf(0)) != null, guest);
        var clone = rows.Find("BoomOnline.RemoteSlot." + guest.Roster.GlobalOf(0))!.GetComponent<UILobbyPlayer>()!;
        Assert.Equal(5, (int)clone.character!.characterType);
        // Only the first word of the nameplate is compared, so anything after the name is ignored.
        Assert.Equal("Cato", Text(clone, "BoomOnline.Nameplate")!.Split(' ')[0]);

        UILobbyPlayer row = Lobby.uiPlayers[0];
        // Asking for character 5, which the guest holds ready, lands the row on 4. The lobby must
        // also report cell 5 as unavailable.
        row.SetReadyState(UILobbyPlayer.ReadyState.Unready);
        row.SelectClosestAvailableGridCell(Lobby.characterGridCells[5]);
        Assert.Equal(4, (int)row.character!.characterType);
        Assert.False(Lobby.IsGridCellAvailable(Lobby.characterGridCells[5]));
    }

    [Fact]
    public void BeingKickedTheRoomClosingAndTheHostLinkLostOpenTheNoticeAndLeaveOffline()
    {
        // Each case is a host action paired with the notice title it must leave on this machine.
        var cases = new (Action<Session> Act, string Text)[]
        {
            (s => s.KickMachine(_id), "REMOVED FROM THE ROOM"),
            (s => s.LeaveAnnounced(), "HOST CLOSED THE ROOM"),
            (s => s.Leave(), "CONNECTION TO HOST LOST"),
        };
        foreach (var (act, text) in cases)
        {
            // Every case gets a new host. SteamHost adds it to _others, so Dispose closes all of
            // them.
            Machine host = SteamHost("Cato");
            // The host's ticks left its identity current, so Me runs before joining.
            Me();
            Net.JoinSteam(host.SteamId);
            Until(() => host.Roster.Machines.Count == 2, host);

            host.Do(act);
            Until(() => Net.Role == NetRole.Offline, host);
            Assert.Equal(text, Notice);
            // Escape dismisses the notice and must return to the lobby itself.
            Press(KeyCode.Escape);
            Assert.Same(Lobby, _ui.GetCurrentMenu());
        }
    }

    [Fact]
    public void InviteOnlyAndLookingForPlayersRowsToggleTheRoom()
    {
        CreateRoom();

        Click("Invite Only: Off");
        Assert.True(Net.Room.InviteOnly);
        Assert.NotNull(_ui.GetCurrentMenu()!.GetComponentsInChildren<TMP_Text>().SingleOrDefault(t => t.text == "Invite Only: On"));

        // Turning Looking for Players on also turns Invite Only back off, so the two settings
        // exclude each other.
        Click("Looking for Players: Off");
        Assert.True(Net.LookingForPlayers);
        Assert.False(Net.Room.InviteOnly);
        Press(KeyCode.Escape);
        // After leaving the menu, a row named BoomOnline.SearchSlot must appear among the lobby
        // rows.
        Until(() => Lobby.uiPlayers[0].transform.parent!.Find("BoomOnline.SearchSlot") != null);
    }
}
