// The start: the host's part of loading BoomOnline, and no more (shared/design.md, "The start").
// The game's singletons and stock menus exist, BepInEx's chainloader adds the plug-ins (Plugin, then UiPlugin) to a
// GameObject (Awake), and Unity's player loop runs frames, with the game's SteamAPI.RunCallbacks
// each frame, until "quit" (or the end of input) on standard input.
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Threading;
using BoomOnline;
using BoomOnline.UI;
using Steamworks;
using UnityEngine;

const float FrameSeconds = 1f / 60f;

// 1. The game's side.
var game = new GameObject("Game");
game.AddComponent<GameManager>();
game.AddComponent<LevelManager>();
game.AddComponent<SettingsManager>();
game.AddComponent<CellManager>();
game.AddComponent<AudioManager>();
game.AddComponent<ParticleManager>();
game.AddComponent<TimeKeeper>();
game.AddComponent<CameraFX>();
game.AddComponent<Camera3D>();
game.AddComponent<ColorManager>();
UIManager ui = game.AddComponent<UIManager>();
ui.PushMenu(ui.GetMenu(UIMenuBase.MenuType.Main)!, false);

// 2. BepInEx's chainloader: Plugin, then UiPlugin, which depends on it.
new GameObject("BoomOnline").AddComponent<Plugin>();
new GameObject("BoomOnline.UI").AddComponent<UiPlugin>();

// 3. Unity's player loop, fed by the player's commands.
var commands = new BlockingCollection<string>();
var reader = new Thread(() =>
{
    string? line;
    while ((line = Console.ReadLine()) != null) commands.Add(line.Trim());
    commands.Add("quit");
}) { IsBackground = true };
reader.Start();

var clock = Stopwatch.StartNew();
long frames = 0;
while (true)
{
    if (!ScreenCommands.Pending() && commands.TryTake(out string? command))
    {
        if (command == "quit") break;
        if (command == "frames") Console.WriteLine($"{frames} frames");
        else if (command.Length > 0 && !ScreenCommands.Try(command) && !MatchCommands.Try(command))
            Console.WriteLine("commands: frames, quit, " + ScreenCommands.Help + ", " + MatchCommands.Help);
    }

    PlayerLoop.RunFrame(FrameSeconds);
    SteamAPI.RunCallbacks();
    frames++;

    int ahead = (int)(frames * FrameSeconds * 1000f - clock.ElapsedMilliseconds);
    if (ahead > 0) Thread.Sleep(ahead);
}

Plugin.Instance?.Session.Leave();
Console.WriteLine($"quit after {frames} frames");
