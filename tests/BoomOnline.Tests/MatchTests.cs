/*
 * Match builds a two-machine networked match in one process. One machine is Plugin loaded into the
 * game's managers; the other is a bare Machine. They connect over loopback TCP on a free port,
 * with adapterHosts choosing which side hosts. Both then seat one ready human, and the constructor
 * waits until the rosters agree that the host is seat 0 and the guest seat 1. Start begins the
 * match from whichever side hosts. Frame runs one game frame and then ticks every bare machine.
 * Until repeats frames, optionally after a per-pass action, until a condition holds. Dispose
 * leaves, unpatches and destroys every root object made since the fixture began. Each MatchTests
 * case builds a Match, starts it, drives one networked feature from one side and checks what
 * arrives on the other.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using BoomOnline.Game;
using BoomOnline.Slots;
using HarmonyLib;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace BoomOnline.Tests;

/// <summary>
/// A networked match in one process: on one machine the plug-in loaded into the stand-in game (as
/// examples/GameHost loads it), on the other a bare Session with its managers. Each machine has
/// one ready human seat: the host's is seat 0, the guest's seat 1.
/// </summary>
public sealed class Match : IDisposable
{
    /// <summary>
    /// Harmony owner id of Plugin. It is unpatched before loading and again in Dispose, so patches
    /// never pile up across tests.
    /// </summary>
    const string HarmonyId = "com.boomfu.online";
    /// <summary>
    /// Match ids count up from 5001, away from the Machine ids counting from 1001, so the two sides
    /// never share a machine id.
    /// </summary>
    static int _nextId = 5000;
    /// <summary>
    /// This snapshot of every GameObject is taken before the constructor runs. Dispose destroys
    /// only root objects missing from it.
    /// </summary>
    readonly HashSet<GameObject> _before = new(Resources.FindObjectsOfTypeAll<GameObject>());
    readonly List<Machine> _bare = new();
    readonly bool _adapterHosts;
    public readonly int Id = ++_nextId;
    public readonly ushort Port = BoomNetTests.FreePort();
    public readonly Plugin Plugin;
    public readonly Machine Bare;
    /// <summary>
    /// Filled by the handler Start attaches, whichever side hosts.
    /// </summary>
    public MatchStart? BareStart;

    public Match(bool adapterHosts)
    {
        _adapterHosts = adapterHosts;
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
        game.AddComponent<UIManager>();
        new Harmony(HarmonyId).UnpatchAll(HarmonyId);
        Environment.SetEnvironmentVariable("BOOM_STEAM_ID", null);
        Plugin = new GameObject("BoomOnline").AddComponent<Plugin>();
        // The bare machine is named "Bo" when the adapter hosts and "Hana" when it hosts itself.
        // The same name is then used for its seat.
        Bare = Add(adapterHosts ? "Bo" : "Hana");
        if (adapterHosts) Here(s => s.HostTcp(Port));
        else Bare.Do(s => s.HostTcp(Port));
        if (adapterHosts) Bare.Do(s => s.JoinTcp("127.0.0.1", Port));
        else Here(s => s.JoinTcp("127.0.0.1", Port));
        // Both rosters must list the two machines before seats are requested. Roster is
        // null-checked because it may not exist yet.
        Until(() => Bare.Roster?.Machines.Count == 2 && Plugin.Session.Roster?.Machines.Count == 2);
        // Here and Bare.Do make the right machine id current before each side seats its player.
        Here(s => Seat(s, adapterHosts ? "Ada" : "Cato"));
        Bare.Do(s => Seat(s, adapterHosts ? "Bo" : "Hana"));
        RosterManager guest = adapterHosts ? Bare.Roster : Plugin.Session.Roster;
        // Two slots on each side are not enough. The guest's local slot 0 must also map to global
        // 1, which fixes the host as seat 0 and the guest as seat 1.
        Until(() => Bare.Roster.Slots.Count == 2 && Plugin.Session.Roster.Slots.Count == 2 && guest.GlobalOf(0) == 1);
    }

    static void Seat(Session s, string name)
    {
        s.Roster.RequestLocalSlot(0, SlotType.Human, name);
        // The second argument is the character, here 0, and the fifth marks the seat ready.
        s.Roster.UpdateLocalSlot(0, 0, -1, 0, true, name);
    }

    public GameManager Gm => Singleton<GameManager>.Instance!;
    public UIManager Ui => Singleton<UIManager>.Instance!;
    public GameAdapter Adapter => Plugin.Adapter;
    /// <summary>
    /// Single throws unless exactly one player has that id, so this fails fast if a seat is missing
    /// or spawned twice.
    /// </summary>
    public Player Player(int seat) => Gm.players.Single(p => p.playerID == seat);
    public UIMenuBase.MenuType? Screen => Ui.GetCurrentMenu()?.MenuID;

    /// <summary>The host starts the match (Fight on the adapter's host, a MatchStart from a bare one).</summary>
    public void Start()
    {
        // The handler is attached before anything is sent, so the bare side's MatchStart is caught
        // whether it sends or receives it.
        Bare.Roster.MatchStarting += m => BareStart = m;
        if (_adapterHosts) ((UIMenuMatchSettings)Ui.GetMenu(UIMenuBase.MenuType.MatchSettings)!).UIResponse_Fight();
        else Bare.Do(s => s.Roster.BroadcastMatchStart(new MatchStart
            { MatchType = 1, LevelIndex = 3, SpawnSeed = 99, CanThrowDiscs = false, EdgeProtection = 2, MatchScoreGoal = 9 }));
        // The wait needs the bare side's MatchStart, two spawned players and the Playing state on
        // the game side.
        Until(() => BareStart != null && Gm.players.Count == 2 && Gm.gameState == GameManager.GameState.Playing);
    }

    public Machine Add(string name)
    {
        var m = new Machine(name);
        _bare.Add(m);
        return m;
    }

    public void Here(Action<Session> act)
    {
        // This machine's id is made current again, since any Machine call overrides it.
        Session.OverrideMachineId(Id);
        act(Plugin.Session);
    }

    /// <summary>One frame of the game (with the plug-in's ticks), then a tick of each bare machine.</summary>
    public void Frame()
    {
        Session.OverrideMachineId(Id);
        // The game advances 0.02 s per frame while each bare Machine tick advances its clock 0.05
        // s, so the two sides' clocks do not move in step.
        PlayerLoop.RunFrame(0.02f);
        foreach (Machine m in _bare) m.Tick();
        // The 1 ms pause gives the TCP data between frames time to arrive.
        Thread.Sleep(1);
    }

    /// <summary>Runs frames (each after <paramref name="each"/>) until done holds; fails after 10 seconds.</summary>
    public void Until(Func<bool> done, Action? each = null)
    {
        BoomNetTests.Until(done, () =>
        {
            // The per-pass action runs before each frame. Tests use it to resend a message until
            // its effect is seen.
            each?.Invoke();
            Frame();
        }, 10000);
    }

    public void Dispose()
    {
        // This side leaves first, then every bare machine leaves and clears its Steam variables.
        Here(s => s.Leave());
        foreach (Machine m in _bare) m.Dispose();
        new Harmony(HarmonyId).UnpatchAll(HarmonyId);
        foreach (GameObject go in Resources.FindObjectsOfTypeAll<GameObject>())
            if (go != null && go.transform.parent == null && !_before.Contains(go)) Object.DestroyImmediate(go);
    }
}

/// <summary>Networked matches (design jobs 9 to 17), each job from its start to its result.</summary>
public class MatchTests
{
    [Fact]
    public void FightOnTheHostStartsTheMatchEverywhereWithItsLevelSeedAndSettings()
    {
        using var m = new Match(adapterHosts: true);
        SettingsManager settings = Singleton<SettingsManager>.Instance!;
        // Discs are switched off and the goal set to 9, so the sent MatchStart must carry false
        // and 9.
        settings.MatchSettings!.canThrowDiscs = false;
        settings.matchScoreGoal = 9;
        List<LevelAsset> levels = Singleton<LevelManager>.Instance!.levelAssets;
        // Of three levels only index 2 supports Deathmatch, so the level the host picks and sends
        // must be 2.
        levels.Clear();
        levels.AddRange(new[] { new LevelAsset(), new LevelAsset(), new LevelAsset() });
        levels[2].supportedMatchTypes.Add(SettingsManager.MatchType.Deathmatch);

        m.Start();

        Assert.True(m.Adapter.IsNetworkedMatch);
        MatchStart got = m.BareStart!;
        Assert.Equal((2, m.Adapter.CurrentSpawnSeed, false, 9), (got.LevelIndex, got.SpawnSeed, got.CanThrowDiscs, got.MatchScoreGoal));
        // The local seat 0 has no RemotePlayerMarker, while the bare machine's seat 1 does.
        Assert.Null(m.Player(0).GetComponent<RemotePlayerMarker>());
        Assert.NotNull(m.Player(1).GetComponent<RemotePlayerMarker>());
        // Seat 1's alert bar shows the bare machine's seat name.
        Assert.Equal("Bo", m.Player(1).alertBar!.text!.text);
    }

    [Fact]
    public void MatchStartFromTheHostMakesTheClientAdoptItsSettingsAndSeatEveryPlayer()
    {
        using var m = new Match(adapterHosts: false);
        m.Start();

        SettingsManager s = Singleton<SettingsManager>.Instance!;
        Assert.Equal((3, 99), (m.Adapter.LevelIndex, m.Adapter.CurrentSpawnSeed));
        Assert.Equal((SettingsManager.MatchType.TeamUp, false, 2, 9),
            (s.matchType, s.MatchSettings!.canThrowDiscs, s.MatchSettings.edgeProtection, s.matchScoreGoal));
        // On this client seat 0 belongs to the host and is remote, while seat 1 is its own.
        Assert.Equal(new[] { (0, true), (1, false) },
            m.Gm.players.Select(p => (p.playerID, p.GetComponent<RemotePlayerMarker>() != null)));
    }

    [Fact]
    public void HostSnapshotsMoveTheClientsProxyAndTheClientsOwnStateReachesTheHost()
    {
        using var m = new Match(adapterHosts: false);
        m.Start();
        Player proxy = m.Player(0);
        // The local seat 1 is placed at (-2, 5) and the host's seat 0 snapshot says (3, 4). The
        // wait ends only when both directions have arrived.
        m.Player(1).transform.position = new Vector3(-2f, 5f, 0f);

        PlayerNetState own = default;
        m.Until(() => proxy.transform.position == new Vector3(3f, 4f, 0f)
                      && m.Bare.Session.StateSync.TryGetNewest(1, out own) && own.PosX == -2f,
            () => m.Bare.Do(s =>
            {
                // The snapshot is stored and flushed again on every pass until the client's proxy
                // sits exactly at (3, 4).
                s.StateSync.StoreLocal(new PlayerNetState { GlobalIndex = 0, PosX = 3f, PosY = 4f, FloorId = 255, ObstacleId = 255 });
                s.StateSync.Flush();
            }));
        Assert.Equal(5f, own.PosY);
    }

    [Fact]
    public void AKillOnTheHostIsThatPlayersDeathOnTheClient()
    {
        using var m = new Match(adapterHosts: false);
        m.Start();
        Player victim = m.Player(0);

        // Victim seat 0 and killer seat 1, a Melee death at x 1.5.
        m.Bare.Do(s => s.Combat.BroadcastKill(0, 1, (byte)Actor.DeathType.Melee, 1.5f, 2f));
        m.Until(() => victim.actorState == Actor.ActorState.Dead);

        Assert.Equal((Actor.DeathType.Melee, 1.5f), (victim.lastDeathType, victim.transform.position.x));
        Assert.Same(m.Player(1), victim.killer);
    }

    [Fact]
    public void ARevivalDialTheHostStreamsHoldsOnTheClientsBodyThroughItsFrames()
    {
        using var m = new Match(adapterHosts: false);
        m.Start();
        Player body = m.Player(0);
        // The body must be waiting to respawn for the streamed dial to apply.
        body.actorState = Actor.ActorState.Respawning; // dead, waiting to come back
        m.Until(() => body.reviveTimer == 1.5f, () => m.Bare.Do(s => s.Combat.BroadcastReviveTick(0, 1.5f)));

        // The flag is cleared and a frame runs with no new tick sent. The client must set the flag
        // again and keep the 1.5 dial on its own.
        body.gettingRevivedThisFrame = false;
        m.Frame();
        Assert.True(body.gettingRevivedThisFrame);
        Assert.Equal(1.5f, body.reviveTimer);
    }

    [Fact]
    public void ADiscThrownOnTheHostSpawnsOnTheClientAndItsDespawnFollows()
    {
        using var m = new Match(adapterHosts: true);
        m.Start();
        DiscSyncManager discs = m.Bare.Session.DiscSync;
        int added = -1, removed = -1;
        // Only a disc owned by seat 0 records its id. Any other owner stores -2, which never ends
        // the wait.
        discs.DiscAdded += (id, owner, powerup, flags) => added = owner == 0 ? id : -2;
        discs.DiscRemoved += id => removed = id;
        Player thrower = m.Player(0);
        thrower.transform.position = new Vector3(2f, 1f, 0f);

        Assert.True(thrower.ThrowDisc());
        DiscNetState state = default;
        // The disc must exist on the bare side with a state at the thrower's position (2, 1).
        m.Until(() => added >= 0 && discs.TryGetNewestState(added, out state));
        Assert.Equal((2f, 1f), (state.PosX, state.PosY));

        // The thrower picks up its own disc on the host, which must despawn that same disc id on
        // the bare machine.
        thrower.PickUpDisc(m.Gm.activeDiscs.Single().GetComponent<Collider2D>()!);
        m.Until(() => removed == added);
    }

    [Fact]
    public void AFireDiscsGrenadeBlowingOnTheHostIsAFireExplosionOnTheClient()
    {
        using var m = new Match(adapterHosts: true);
        m.Start();
        ExplosionFx? fx = null;
        m.Bare.Session.Combat.ExplosionReceived += e => fx = e;
        Player thrower = m.Player(0);
        // The Explosive and Fire flags together make the thrown disc carry a grenade, which is
        // then blown up on the host.
        thrower.activePowerup = PowerupType.Explosive | PowerupType.Fire;

        Assert.True(thrower.ThrowDisc());
        m.Gm.activeDiscs.Single().grenadeInstance!.Explode();
        m.Until(() => fx != null);
        Assert.Equal(ExplosionKind.Fire, (ExplosionKind)fx!.Kind);
    }

    [Fact]
    public void APowerupSpawnedAndCollectedOnTheHostIsSpawnedAndCollectedOnTheClient()
    {
        using var m = new Match(adapterHosts: false);
        m.Start();
        ushort id = 0;
        // HostSpawn's returned id is captured for the later HostCollect.
        m.Bare.Do(s => id = s.PowerupSync.HostSpawn(2f, 3f, 255));
        Powerup? box = null;
        // The assignment inside the condition keeps the found box for the later checks.
        m.Until(() => (box = Object.FindObjectsOfType<Powerup>().FirstOrDefault(b => b.transform.position == new Vector3(2f, 3f, 0f))) != null);

        // Seat 1 collects the box with Fire. On the client the box must go inactive, and seat 1
        // must hold Fire.
        m.Bare.Do(s => s.PowerupSync.HostCollect(id, 1, (ushort)PowerupType.Fire));
        m.Until(() => !box!.gameObject.activeSelf);
        Assert.True(m.Player(1).activePowerup.HasPowerup(PowerupType.Fire));
    }

    [Fact]
    public void AClientsDevPowerupReachesTheHostAndItsBoxAppearsOnTheClient()
    {
        using var m = new Match(adapterHosts: false);
        m.Start();
        PowerupSyncManager host = m.Bare.Session.PowerupSync;
        // The bare host answers a spawn request only when it asks for Fire, and spawns at the
        // requested point.
        host.SpawnRequestReceived += (x, y, type) => { if (type == (ushort)PowerupType.Fire) host.HostSpawn(x, y, 255); };

        // The client only requests the powerup. A box at (2, 3) appears only after the host's
        // spawn round trip.
        m.Here(_ => m.Adapter.DebugSpawnPowerupAt(2f, 3f, (ushort)PowerupType.Fire));
        m.Until(() => Object.FindObjectsOfType<Powerup>().Any(b => b.transform.position == new Vector3(2f, 3f, 0f)));
    }

    [Fact]
    public void FloorsAndObstaclesFollowTheHostAndALateMachineGetsTheLevelAsItStands()
    {
        using var m = new Match(adapterHosts: true);
        m.Start();
        var fell = new List<(int, int)>();
        var hits = new List<int>();
        m.Bare.Session.WorldSync.FloorFellReceived += (kind, index) => fell.Add((kind, index));
        m.Bare.Session.WorldSync.ObstacleHitReceived += (index, sink, x, y) => hits.Add(index);
        Level level = Singleton<LevelManager>.Instance!.level!;
        var obstacle = (DestructableObstacle)level.allInteractiveObstacles[0];

        // Falling floor 1 starts to fall, and obstacle 0 takes three hits, after which it must be
        // inactive on the host.
        level.allFallingFloors[1].StartFalling();
        for (int i = 0; i < 3; i++) obstacle.TakeDamage(Vector2.right);
        m.Until(() => fell.Count == 1 && hits.Count == 3);
        // The fall arrives as kind 2, index 1, and all three hits name obstacle 0.
        Assert.Equal((2, 1), fell[0]);
        Assert.Equal(new[] { 0, 0, 0 }, hits);
        Assert.False(obstacle.gameObject.activeSelf);

        // Floor 1 is marked Fallen so the snapshot a late joiner gets carries that state.
        level.allFallingFloors[1].fallState = FallingFloor.FallState.Fallen;
        Machine late = m.Add("Dee");
        late.Do(s => s.JoinTcp("127.0.0.1", m.Port));
        WorldFloorState[]? floors = null;
        byte[]? destroyed = null;
        // The handler is attached before any frame ticks the late machine, so the snapshot cannot
        // arrive unseen.
        late.Session.WorldSync.FloorStatesReceived += (f, o, p) => (floors, destroyed) = (f, o);
        m.Until(() => floors != null);
        Assert.Equal(new[] { (2, 1, (int)FallingFloor.FallState.Fallen) }, floors!.Select(f => ((int)f.Kind, (int)f.Index, (int)f.State)));
        // The destroyed list holds obstacle index 0, the obstacle knocked out above.
        Assert.Equal(new byte[] { 0 }, destroyed);
    }

    [Fact]
    public void ADecoyOfTheHostAppearsOnTheClientAndGoesWithItsDespawn()
    {
        using var m = new Match(adapterHosts: false);
        m.Start();

        // A decoy of seat 0 is spawned at (4, -1).
        m.Bare.Do(s => s.DecoySync.HostSpawn(0, 4f, -1f));
        m.Until(() => m.Gm.activeDecoys.Count == 1);
        Decoy decoy = m.Gm.activeDecoys[0];
        Assert.NotNull(decoy.GetComponent<RemoteDecoyMarker>());
        Assert.Equal((0, new Vector3(4f, -1f, 0f)), (decoy.playerID, decoy.transform.position));

        m.Bare.Do(s => s.DecoySync.HostDespawn(0));
        // The wait relies on Unity's null comparison: a destroyed decoy equals null.
        m.Until(() => decoy == null);
        Assert.Empty(m.Gm.activeDecoys);
    }

    [Fact]
    public void RoundsAndTheMatchEndStartOverAndQuitWithTheHost()
    {
        using var m = new Match(adapterHosts: false);
        m.Start();
        MatchFlowManager flow = m.Bare.Session.MatchFlow;
        int armed = -1;
        // This records the round number the client arms, which the host's go later answers.
        flow.RoundArmReceived += (conn, round) => armed = round;

        // The round ends with the host's scores and winners.
        m.Bare.Do(_ => flow.BroadcastRoundEnd(new RoundEnd
            { RoundNumber = 1, Scores = new[] { new RoundScore { RowId = 1, Points = 2 } }, Winners = new byte[] { 1 } }));
        m.Until(() => m.Screen == UIMenuBase.MenuType.RoundEnd);
        Assert.Equal((2, 1), (m.Gm.matchScores[1].Points, m.Gm.matchWinners.Single()));

        // The next round starts on the host's seed and the host's powers, and its titles hold until
        // the host's go.
        m.Bare.Do(_ =>
        {
            flow.BroadcastRoundStart(new RoundStart { RoundNumber = 1, SpawnSeed = 5 });
            flow.BroadcastPowerLoadouts(new PowerLoadouts { Players = new[] { new PlayerLoadout { Global = 1, ActiveFlags = (uint)PowerupType.Fire } } });
        });
        m.Until(() => m.Screen != UIMenuBase.MenuType.RoundEnd && m.Gm.gameState == GameManager.GameState.Playing);
        Assert.Equal(5, m.Adapter.CurrentSpawnSeed);
        Assert.Equal(PowerupType.Fire, m.Player(1).activePowerup);
        var titles = ((UIMenuRoundTitles)m.Ui.GetMenu(UIMenuBase.MenuType.RoundTitles)!).titleSequence!;
        // After round 1 the client arms round 2. Its titles must wait until the host sends go for
        // that round.
        m.Until(() => armed == 2);
        Assert.False(titles.isPlaying);
        m.Bare.Do(_ => flow.BroadcastRoundGo(2));
        m.Until(() => titles.isPlaying);

        // The match ends with the host's awards (ids follow the award names: MostKills is 1).
        m.Bare.Do(_ =>
        {
            flow.BroadcastMatchAwards(new MatchAwards { Players = new[] { new PlayerAwards { Global = 1, AwardIds = new byte[] { 1 } } } });
            flow.BroadcastMatchEnd(new MatchEnd { RoundNumber = 2 });
        });
        m.Until(() => m.Screen == UIMenuBase.MenuType.MatchEnd);
        Assert.Equal(new[] { MatchAward.MostKills }, m.Player(1).awards);

        // A rematch starts the match over; quitting to the lobby takes the room back to it.
        Player before = m.Player(1);
        // Seed 8 restarts the match. Seat 1 must be a new Player object, the round count back to 1
        // and no menu open.
        m.Bare.Do(_ => flow.BroadcastRematch(new Rematch { SpawnSeed = 8 }));
        m.Until(() => m.Gm.players.Count == 2 && m.Player(1) != before);
        Assert.Equal((8, 1, (UIMenuBase.MenuType?)null), (m.Adapter.CurrentSpawnSeed, m.Gm.roundNumber, m.Screen));
        // After the rematch the client arms round 1 again, and the titles hold until go.
        m.Until(() => armed == 1);
        Assert.False(titles.isPlaying);
        m.Bare.Do(_ => flow.BroadcastRoundGo(1));
        m.Until(() => titles.isPlaying);
        m.Bare.Do(_ => flow.BroadcastMatchQuitToLobby());
        m.Until(() => m.Screen == UIMenuBase.MenuType.Lobby);
        // Quitting to the lobby returns the adapter to a non-networked state.
        Assert.False(m.Adapter.IsNetworkedMatch);
    }

    [Fact]
    public void AKillOnTheHostEndsTheRoundWithItsPointAndTheGoalEndsTheMatchWithItsAwards()
    {
        using var m = new Match(adapterHosts: true);
        // With a goal of 1, a single kill ends both the round and the match.
        Singleton<SettingsManager>.Instance!.matchScoreGoal = 1;
        m.Start();
        MatchFlowManager flow = m.Bare.Session.MatchFlow;
        RoundEnd? end = null;
        MatchAwards? awards = null;
        bool over = false;
        flow.RoundEndReceived += e => end = e;
        flow.MatchAwardsReceived += a => awards = a;
        flow.MatchEndReceived += _ => over = true;

        // On the host, seat 0 kills seat 1 with a disc.
        m.Player(1).SetKiller(m.Player(0), Actor.KillerType.Disc);
        m.Player(1).Die(Actor.DeathType.Disc);
        m.Until(() => end != null && over);

        Assert.Equal(UIMenuBase.MenuType.MatchEnd, m.Screen);
        Assert.True(end!.MatchOver);
        Assert.Equal(new byte[] { 0 }, end.Winners);
        // Seat 0 has 1 point, seat 1 has 0, and seat 0 is the only winner.
        Assert.Equal(new[] { (0, 1), (1, 0) }, end.Scores.Select(r => ((int)r.RowId, (int)r.Points)));
        // Seat 0 gets award id 1 and seat 1 award id 0.
        Assert.Equal(new[] { new byte[] { 1 }, new byte[] { 0 } }, awards!.Players.Select(p => p.AwardIds));
    }

    [Fact]
    public void AClientThatRejoinsTakesTheHostsRoundCountLevelAndScoresAtTheNextRound()
    {
        using var m = new Match(adapterHosts: false);
        m.Start();
        // Machine 1's seat stays in the roster, marked Disconnected, when the client leaves.
        m.Bare.Roster.HoldSlotsOnPeerLeft = true; // as the host's plug-in holds them during a match
        m.Here(s => s.Leave());
        m.Until(() => m.Bare.Roster.Get(1).Disconnected);
        m.Here(s => s.JoinTcp("127.0.0.1", m.Port));
        // The rejoined client must own global seat 1 again before the resume is sent.
        m.Until(() => m.Plugin.Session.Roster?.IsLocal(1) == true);

        // The host looks up the connection of this machine's id to address the resume to it alone.
        int conn = m.Bare.Roster.ConnOfMachine(m.Id);
        m.Bare.Do(s => s.MatchFlow.SendMatchResume(conn, new MatchResumeGo
        {
            Start = m.BareStart!, RoundNumber = 3, MatchIndex = 2, PlaylistIndices = new byte[] { 3, 2, 1, 0 },
            Scores = new[] { new RoundScore { RowId = 0, Points = 2 }, new RoundScore { RowId = 1, Points = 1 } },
        }));
        // The resume says round 3, so the client must continue at round 4 with the scores 2 and 1
        // given.
        m.Until(() => m.Gm.roundNumber == 4 && m.Gm.gameState == GameManager.GameState.Playing);

        Assert.Equal((2, 1), (m.Gm.matchScores[0].Points, m.Gm.matchScores[1].Points));
        // The client must load the level scene the test expects from this resume.
        Assert.Equal("Levels/Level1", Singleton<LevelManager>.Instance!.currentScene);
    }

    [Fact]
    public void TheHostHoldsEachRoundUntilTheClientArmsItAgainAfterARematch()
    {
        using var m = new Match(adapterHosts: true);
        m.Start();
        var titles = ((UIMenuRoundTitles)m.Ui.GetMenu(UIMenuBase.MenuType.RoundTitles)!).titleSequence!;
        // The three steps are: end round 1 and continue, then rematch from the match end, then
        // nothing. Each pass first checks that the new round holds until the client arms it.
        Action[] next =
        {
            () =>
            {
                // EndRound is reached by reflection. AccessTools.Method finds the method by name
                // whatever its access, and it is called with true.
                AccessTools.Method(typeof(GameManager), "EndRound").Invoke(m.Gm, new object[] { true });
                ((UIMenuRoundEnd)m.Ui.GetMenu(UIMenuBase.MenuType.RoundEnd)!).UIResponse_Continue();
            },
            () => ((UIMenuMatchEnd)m.Ui.GetMenu(UIMenuBase.MenuType.MatchEnd)!).UIResponse_Rematch(),
            () => { },
        };
        foreach (Action go in next)
        {
            int round = m.Gm.roundNumber;
            // Five frames with no arm must leave the titles stopped, so the host is really
            // waiting.
            for (int i = 0; i < 5; i++) m.Frame();
            Assert.False(titles.isPlaying);
            m.Bare.Do(s => s.MatchFlow.SendRoundArm((byte)round));
            m.Until(() => titles.isPlaying);
            go();
        }
        // The rematch took the count back to round 1.
        Assert.Equal(1, m.Gm.roundNumber);
    }

    [Fact]
    public void AMachineThatDropsAndComesBackGetsItsSeatsAndTheMatchAtTheNextRound()
    {
        using var m = new Match(adapterHosts: true);
        m.Start();
        RosterManager roster = m.Plugin.Session.Roster;

        // The bare client leaves. The host keeps its seat 1, marked Disconnected.
        m.Bare.Do(s => s.Leave());
        m.Until(() => roster.Get(1).Disconnected);
        MatchResumeGo? resume = null;
        m.Bare.Do(s => s.JoinTcp("127.0.0.1", m.Port));
        // The handler is attached before any frame ticks the rejoined machine.
        m.Bare.Session.MatchFlow.MatchResumeReceived += r => resume = r;
        m.Until(() => m.Bare.Roster.IsLocal(1));

        // Ending the round and continuing is what makes the host send the resume to the rejoined
        // machine.
        AccessTools.Method(typeof(GameManager), "EndRound").Invoke(m.Gm, new object[] { true });
        ((UIMenuRoundEnd)m.Ui.GetMenu(UIMenuBase.MenuType.RoundEnd)!).UIResponse_Continue();
        m.Until(() => resume != null);
        Assert.False(roster.Get(1).Disconnected);
        // The resume restarts at round 1 with the host's current seed, and seat 1 is no longer
        // marked Disconnected.
        Assert.Equal((1, m.Adapter.CurrentSpawnSeed), (resume!.RoundNumber, resume.Start.SpawnSeed));
    }
}
