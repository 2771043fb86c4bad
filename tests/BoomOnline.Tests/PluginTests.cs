/*
 * Drives the plug-in's startup the way the loader does and checks what it leaves behind. The
 * static constructor builds one game object with `GameManager`, `SettingsManager` and `UIManager`
 * before any test runs, so each `Load` finds them. `Load` removes any patches still held under the
 * Harmony id, then adds a fresh `Plugin` component. `Dispose` removes the patches again and clears
 * `BOOM_STEAM_ID` after every test. Together these keep tests from sharing patches or a machine-id
 * source.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using BoomOnline.Game;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace BoomOnline.Tests;

/// <summary>The plug-in's start, as BepInEx loads it into the (stand-in) game.</summary>
public class PluginTests : IDisposable
{
    const string HarmonyId = "com.boomfu.online";
    /// <summary>
    /// Config file where the machine id is cached when no `BOOM_STEAM_ID` is set; one test deletes
    /// it to force a new id and then reads it back.
    /// </summary>
    static readonly string IdFile = Path.Combine(BepInEx.Paths.ConfigPath, "BoomOnline.machineid");

    static PluginTests()
    {
        // The game's side, as examples/GameHost makes it.
        var game = new GameObject("Game");
        game.AddComponent<GameManager>();
        game.AddComponent<SettingsManager>();
        game.AddComponent<UIManager>();
    }

    // BepInEx's chainloader: a GameObject with the plug-in added (Awake). Earlier loads' patches are
    // taken off first, as every process loads the plug-in once.
    static Plugin Load()
    {
        // `UnpatchAll` with this owner id removes only patches registered under it, so each `Load`
        // starts from an unpatched game.
        new Harmony(HarmonyId).UnpatchAll(HarmonyId);
        return new GameObject("BoomOnline").AddComponent<Plugin>();
    }

    public void Dispose()
    {
        new Harmony(HarmonyId).UnpatchAll(HarmonyId);
        // Clearing the variable means a later test that does not set it goes down the cached-file
        // path.
        Environment.SetEnvironmentVariable("BOOM_STEAM_ID", null);
    }

    [Fact]
    public void LoadingMakesAnOfflineSessionAnAdapterAndPatchesTheGame()
    {
        Plugin plugin = Load();

        Assert.Same(plugin, Plugin.Instance);
        Assert.Equal(NetRole.Offline, plugin.Session.Role);
        Assert.Same(plugin.Adapter, GameAdapter.Active);
        var patchClasses = typeof(GameAdapter).Assembly.GetTypes()
            .Where(t => t.Namespace == "BoomOnline.Game" && t.IsDefined(typeof(HarmonyPatch))).ToList();
        // Guards against the loop passing vacuously when no patch class is found in the namespace.
        Assert.NotEmpty(patchClasses);
        foreach (Type patch in patchClasses)
        {
            // `Merge` folds the class's `HarmonyPatch` attributes into one target. When it names a
            // declaring type, the method is found by name and argument types; otherwise the
            // class's own static `TargetMethod` is invoked to get it.
            HarmonyMethod target = HarmonyMethod.Merge(HarmonyMethodExtensions.GetFromType(patch));
            MethodBase method = target.declaringType != null
                ? AccessTools.Method(target.declaringType, target.methodName, target.argumentTypes)
                : (MethodBase)AccessTools.Method(patch, "TargetMethod").Invoke(null, null);
            Assert.NotNull(method);
            Assert.Contains(HarmonyId, Harmony.GetPatchInfo(method)!.Owners);
        }
    }

    [Fact]
    public void MachineIdIsTheSteamIdsLowWordElseCachedInTheConfig()
    {
        Environment.SetEnvironmentVariable("BOOM_STEAM_ID", "76561198000000123");
        Load();
        // `unchecked` keeps only the low 32 bits of the 64-bit id, which is what the machine id
        // must equal.
        Assert.Equal(unchecked((int)76561198000000123UL), Session.LocalMachineId);

        // 0x0110000100000000: a low word of 0 maps to 1.
        Environment.SetEnvironmentVariable("BOOM_STEAM_ID", "76561197960265728");
        Load();
        Assert.Equal(1, Session.LocalMachineId);

        Environment.SetEnvironmentVariable("BOOM_STEAM_ID", null);
        // With the cache gone, the next `Load` must create an id and write it out as plain decimal
        // text.
        File.Delete(IdFile);
        Load();
        int first = Session.LocalMachineId;
        Assert.Equal(first.ToString(), File.ReadAllText(IdFile));
        // The in-memory id is changed to a different value; the next `Load` restores `first`,
        // showing the file is read again.
        Session.OverrideMachineId(first + 1);
        Load();
        Assert.Equal(first, Session.LocalMachineId);
    }

    [Fact]
    public void NetworkedMatchStartReachesAClientWithTheHostsLevelSeedAndSettings()
    {
        using var host = new Machine("Hana");
        using var client = new Machine("Cato");
        var adapter = new GameAdapter(host.Session);
        SettingsManager settings = Singleton<SettingsManager>.Instance!;
        // Changed before the match starts, so the client can only see them if the start message
        // carries them.
        settings.MatchSettings!.canThrowDiscs = false;
        settings.MatchSettings.edgeProtection = 2;
        settings.matchScoreGoal = 9;
        ushort port = BoomNetTests.FreePort();
        host.Do(s => s.HostTcp(port));
        client.Do(s => s.JoinTcp("127.0.0.1", port));
        // Waits until the client's roster lists both machines, i.e. the join has finished.
        Machine.Pump(() => client.Roster?.Machines.Count == 2, host, client);
        MatchStart? got = null;
        client.Roster.MatchStarting += m => got = m;

        host.Do(_ => adapter.StartNetworkedMatch(4, 1, true));
        Machine.Pump(() => got != null, host, client);

        Assert.True(adapter.IsNetworkedMatch);
        // The seed is compared with the host adapter's `CurrentSpawnSeed`, since the host chooses
        // it.
        Assert.Equal((4, adapter.CurrentSpawnSeed, 1, true), (got!.LevelIndex, got.SpawnSeed, got.MatchType, got.TeamMatch));
        Assert.Equal((false, 2, 9), (got.CanThrowDiscs, got.EdgeProtection, got.MatchScoreGoal));
    }
}
