// The player's hands and eyes on the menus: key presses, clicks on visible buttons, what the screen shows.
using System;
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Object = UnityEngine.Object;

internal static class ScreenCommands
{
    public const string Help = "lobby, join, pick N, ready, team N, key X (O, 0-9, up, down, left, right, enter, escape, "
                             + "backspace), click LABEL, type DIGITS, wait SECONDS, show";

    // After each of the player's acts the next command waits a few frames, as a person would, so the
    // screen has settled (a menu closed a frame after the key) before the next look or act.
    private const float Settle = 0.1f;

    /// <summary>
    /// Filled by "type". Pending presses one queued key per frame, then after the last it waits
    /// Settle. Example: "type 42" presses 4, then 2 on the next frame, then 0.1s passes before the
    /// next command.
    /// </summary>
    private static readonly Queue<KeyCode> Typing = new();
    /// <summary>
    /// Unscaled time, so a paused game (time scale 0) still lets waits run out.
    /// </summary>
    private static float _waitUntil;
    /// <summary>
    /// -1 means no join yet; otherwise it indexes Lobby.uiPlayers.
    /// </summary>
    private static int _player = -1;   // the lobby row of the local player who joined last

    private static UIManager UI => Singleton<UIManager>.Instance!;
    private static Rewired.Keyboard Keyboard => Rewired.ReInput.controllers.Keyboard;
    private static UIMenuLobby Lobby => (UIMenuLobby)UI.GetMenu(UIMenuBase.MenuType.Lobby)!;

    /// <summary>
    /// Plays out what earlier commands left for the coming frame (the next typed key, a wait); true
    /// while any remains, so the host takes no new command yet.
    /// </summary>
    public static bool Pending()
    {
        // The Typing check comes first, so queued keys go one per frame and the settle wait
        // applies only after the last.
        if (Typing.Count > 0)
        {
            Keyboard.Press(Typing.Dequeue());
            _waitUntil = Time.unscaledTime + Settle;
            return true;
        }
        return Time.unscaledTime < _waitUntil;
    }

    public static bool Try(string command)
    {
        // The verb is the text before the first space and the rest, trimmed, is the argument.
        // Example: "click Play Online" gives "click" and "Play Online".
        int space = command.IndexOf(' ');
        string verb = space < 0 ? command : command[..space];
        string arg = space < 0 ? "" : command[(space + 1)..].Trim();
        // Set for every command, even unknown ones handed on to MatchCommands; "wait" replaces it
        // below.
        _waitUntil = Time.unscaledTime + Settle;
        switch (verb)
        {
            case "lobby":
                if (UI.GetCurrentMenu() is UIMenuMain main) main.UIResponse_Start();
                else Console.WriteLine("not on the main menu");
                return true;
            case "join": Join(); return true;
            // A non-numeric "pick" fails the guard, falls to default and returns false, so
            // MatchCommands gets to try it.
            case "pick" when int.TryParse(arg, out int character): Pick(character); return true;
            case "ready":
                if (Player() is { } row) row.SetReadyState(UILobbyPlayer.ReadyState.Ready);
                // Prints the seat's state after the attempt, so "not ready" shows when the lobby
                // kept the row from readying.
                Console.WriteLine(Player() is { } r && r.readyState == UILobbyPlayer.ReadyState.Ready ? "ready" : "not ready");
                return true;
            case "team" when int.TryParse(arg, out int team):
                Player()?.SetTeam(team);
                return true;
            // When Key doesn't know the name, the guard fails and the command is treated as
            // unknown.
            case "key" when Key(arg) is { } key: Keyboard.Press(key); return true;
            case "click": Click(arg); return true;
            case "type" when arg.Length > 0 && arg.All(char.IsDigit):
                // Alpha0 to Alpha9 are consecutive in KeyCode, so '7' gives Alpha0 + 7, that is
                // Alpha7.
                foreach (char d in arg) Typing.Enqueue(KeyCode.Alpha0 + (d - '0'));
                return true;
            case "wait" when float.TryParse(arg, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out float s):
                _waitUntil = Time.unscaledTime + s;
                return true;
            case "show": Show(); return true;
            default: return false;
        }
    }

    /// <summary>
    /// A single digit becomes the number-row key; any other name is parsed case-insensitively
    /// against KeyCode, so "O" gives KeyCode.O.
    /// </summary>
    private static KeyCode? Key(string name) => name.ToLowerInvariant() switch
    {
        "enter" or "return" => KeyCode.Return,
        "esc" or "escape" => KeyCode.Escape,
        "up" => KeyCode.UpArrow,
        "down" => KeyCode.DownArrow,
        "left" => KeyCode.LeftArrow,
        "right" => KeyCode.RightArrow,
        { Length: 1 } d when char.IsDigit(d[0]) => KeyCode.Alpha0 + (d[0] - '0'),
        _ => Enum.TryParse(name, true, out KeyCode k) ? k : null,
    };

    // A keyboard player presses join in the lobby: the first free row takes them, on the first free
    // character.
    private static void Join()
    {
        // Only works on the lobby screen; the row is the first one that no one is connected to.
        UILobbyPlayer? row = UI.GetCurrentMenu() == Lobby
            ? Lobby.uiPlayers.FirstOrDefault(p => p.readyState == UILobbyPlayer.ReadyState.NotConnected) : null;
        if (row == null) { Console.WriteLine("no free lobby row here"); return; }
        row.playerType = PlayerType.Human;
        row.inputDevice = UILobbyPlayer.InputDevice.Keyboard;
        row.rewiredPlayer = Rewired.ReInput.players.GetPlayer(row.playerID);
        row.SetReadyState(UILobbyPlayer.ReadyState.Unready);
        row.SelectClosestAvailableGridCell(Lobby.characterGridCells[0]);
        // Later commands (pick, ready, team) act on this row.
        _player = Array.IndexOf(Lobby.uiPlayers, row);
        Console.WriteLine($"joined row {_player} on character {Character(row)}");
    }

    /// <summary>
    /// Null, with a hint printed, when no one has joined or the joined row has disconnected since.
    /// </summary>
    private static UILobbyPlayer? Player()
    {
        UILobbyPlayer? row = _player >= 0 ? Lobby.uiPlayers[_player] : null;
        if (row == null || row.readyState == UILobbyPlayer.ReadyState.NotConnected) Console.WriteLine("no local player: join first");
        return row != null && row.readyState != UILobbyPlayer.ReadyState.NotConnected ? row : null;
    }

    private static void Pick(int character)
    {
        UILobbyPlayer? row = Player();
        // A character number outside the grid is ignored silently.
        if (row == null || character < 0 || character >= Lobby.characterGridCells.Length) return;
        if (row.readyState == UILobbyPlayer.ReadyState.Ready) { Console.WriteLine("ready: no picking"); return; }
        // If that character is taken, the nearest free one is chosen; the printout shows the one
        // actually picked.
        row.SelectClosestAvailableGridCell(Lobby.characterGridCells[character]);
        Console.WriteLine($"character {Character(row)}");
    }

    private static string Character(UIPlayer row) => row.character != null ? ((int)row.character.characterType).ToString() : "-";

    // Clicks the visible button (or the choice of a visible chooser) with that label; a unique
    // label start will do.
    private static void Click(string label)
    {
        var targets = new List<(string Label, Action Act)>();
        // FindObjectsOfType returns only active objects, so hidden menus' buttons can't be
        // clicked.
        foreach (Selectable s in Object.FindObjectsOfType<Selectable>())
        {
            if (s is Button b)
                targets.Add((LabelOf(b), () => b.onClick.Invoke()));
            else if (s is UISliderButton slider)
                for (int i = 0; i < slider.rawStringMap.Length; i++)
                {
                    // A for-loop variable is shared by all iterations, so without this copy every
                    // choice would set rawStringMap.Length.
                    int value = i;
                    targets.Add((slider.rawStringMap[i], () => { slider.SetValue(value, true); slider.OnSubmitEvent?.Invoke(value); }));
                }
        }
        var hits = targets.Where(t => string.Equals(t.Label, label, StringComparison.OrdinalIgnoreCase)).ToList();
        // An exact match (ignoring case) wins. Only when there is none are label starts tried:
        // with "Play" and "Play Online", "play" clicks the first, while "pl" reports 2 buttons.
        if (hits.Count == 0) hits = targets.Where(t => t.Label.StartsWith(label, StringComparison.OrdinalIgnoreCase)).ToList();
        if (hits.Count == 1)
        {
            // A failing click handler is logged, as the engine's event system does.
            try { hits[0].Act(); }
            catch (Exception e) { Debug.LogException(e); }
        }
        else Console.WriteLine(hits.Count == 0 ? $"no visible button '{label}'" : $"'{label}' names {hits.Count} buttons");
    }

    /// <summary>
    /// The first active text under the component (including its own), else the object's name.
    /// </summary>
    private static string LabelOf(Component c) => c.GetComponentInChildren<TMP_Text>()?.text ?? c.name;

    // What the screen shows: every visible menu with its texts, buttons ([LABEL]), choosers and
    // lobby rows, then the HUD's toasts and banners.
    private static void Show()
    {
        foreach (Transform t in Object.FindObjectsOfType<Transform>())
            if (t.parent == null) Walk(t, "");
    }

    private static void Walk(Transform t, string indent)
    {
        // Skips inactive subtrees and any faded-out CanvasGroup together with all its children.
        if (!t.gameObject.activeSelf || t.GetComponent<CanvasGroup>() is { alpha: <= 0f }) return;
        UIMenuBase? menu = t.GetComponent<UIMenuBase>();
        if (menu != null || t.GetComponent<CanvasGroup>() != null)
        {
            Console.WriteLine($"{indent}== {(menu != null ? menu.GetType().Name : t.name)} ==");
            indent += "  ";
        }
        // Lobby rows, choosers and buttons return without walking their children, so their inner
        // texts aren't printed twice.
        if (t.GetComponent<UILobbyPlayer>() is { } row) { Console.WriteLine(indent + Row(row)); return; }
        if (t.GetComponent<UISliderButton>() is { } slider)
        {
            Console.WriteLine($"{indent}< {slider.text?.text} > choices: {string.Join(" | ", slider.rawStringMap)}");
            return;
        }
        if (t.GetComponent<Button>() is { } button) { Console.WriteLine($"{indent}[{LabelOf(button)}]"); return; }
        // A horizontal row of texts is printed as one line.
        if (t.GetComponent<HorizontalLayoutGroup>() != null)
        {
            Console.WriteLine(indent + string.Join(" ", t.GetComponentsInChildren<TMP_Text>().Select(x => x.text)));
            return;
        }
        // Plain text doesn't end the walk; its children are still visited.
        if (t.GetComponent<TMP_Text>() is { text.Length: > 0 } text) Console.WriteLine(indent + text.text);
        for (int i = 0; i < t.childCount; i++) Walk(t.GetChild(i), indent);
    }

    private static string Row(UILobbyPlayer row)
    {
        // With no nameplate and no player icon, the number is null and the name prints as just
        // "Player ".
        string name = row.transform.Find("BoomOnline.Nameplate")?.GetComponent<TMP_Text>()?.text
                      ?? "Player " + (row.GetComponentInChildren<UIPlayerIcon>(true)?.playerID + 1);
        // Rows not in the local lobby's list belong to other machines, and their readiness is read
        // from the circle sprite instead.
        bool local = Array.IndexOf(Lobby.uiPlayers, row) >= 0;
        bool ready = row.transform.Find("Circle")?.GetComponent<Image>()?.sprite == row.circleSpriteFilled;
        string state = !local ? (ready ? "ready" : "not ready") + ", remote"
            : row.readyState switch
            {
                UILobbyPlayer.ReadyState.NotConnected => "empty",
                UILobbyPlayer.ReadyState.Ready => "ready",
                _ => "not ready",
            };
        // The "?" shows when the row's circle carries a presence-mark child.
        string mark = row.transform.Find("Circle/BoomOnline.PresenceMark") != null ? "  ?" : "";
        return $"row: {name}  character {Character(row)}  team {row.team}  {state}{mark}";
    }
}
