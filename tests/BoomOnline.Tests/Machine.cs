using System;
using System.Collections.Generic;
using System.Threading;
using Steamworks;
using Xunit;

namespace BoomOnline.Tests;

/// <summary>
/// One machine of a room played inside the test process: its Session, its machine id and its
/// Steam identity, made current (Session.LocalMachineId, BOOM_STEAM_ID) before each of its calls.
/// </summary>
public sealed class Machine : IDisposable
{
    static readonly List<Machine> Live = new();
    static int _nextId = 1000;

    public readonly int Id;
    public readonly string Name;
    public readonly Session Session;
    public float Now;

    public Machine(string name)
    {
        Id = ++_nextId;
        Name = name;
        Session = new Session(null, () => Now);
        Live.Add(this);
    }

    public ulong SteamId => 76561190000000000UL + (ulong)Id;

    public RosterManager Roster => Session.Roster;

    public void Do(Action<Session> act)
    {
        Session.OverrideMachineId(Id);
        Environment.SetEnvironmentVariable("BOOM_STEAM_ID", SteamId.ToString());
        Environment.SetEnvironmentVariable("BOOM_STEAM_NAME", Name);
        act(Session);
    }

    public void Tick()
    {
        Now += 0.05f;
        Do(s =>
        {
            SteamAPI.RunCallbacks();
            s.Tick(0.05f);
        });
    }

    /// <summary>Ticks every machine until done holds; fails after 10 seconds.</summary>
    public static void Pump(Func<bool> done, params Machine[] machines)
    {
        BoomNetTests.Until(done, () => { foreach (Machine m in machines) m.Tick(); }, 10000);
    }

    /// <summary>Ticks every machine for a stretch of simulated seconds.</summary>
    public static void Run(float seconds, params Machine[] machines)
    {
        for (float t = 0; t < seconds; t += 0.05f)
        {
            foreach (Machine m in machines) m.Tick();
            Thread.Sleep(1);
        }
    }

    public void Dispose()
    {
        Do(s => s.Leave());
        Live.Remove(this);
        if (Live.Count > 0) return;
        Environment.SetEnvironmentVariable("BOOM_STEAM_ID", null);
        Environment.SetEnvironmentVariable("BOOM_STEAM_NAME", null);
    }
}
