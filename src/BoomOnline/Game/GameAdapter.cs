/*
 * Connects a multiplayer session to the game's own managers. The constructor registers the
 * instance in the static Active field and subscribes to the session's role and peer events. Hook
 * applies the Harmony patches. On the host, match start chooses a round-one level, copies the
 * local match settings into a MatchStart message and broadcasts it through the roster. WorldTick
 * runs on the host while peers are connected and streams moving floor and obstacle transforms,
 * plus the boundary-shrink timer, through the session's world sync. The remaining public methods
 * read or poke the loaded level and return the results as plain dictionaries for inspection.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace BoomOnline.Game;

public sealed partial class GameAdapter
{
    /// <summary>
    /// Each constructor call overwrites this, so it always refers to the most recently constructed
    /// adapter.
    /// </summary>
    internal static GameAdapter? Active;

    readonly Session _session;
    readonly Action<string>? _log;
    RosterManager? _subscribed;

    internal bool NetworkedStart;
    internal int LevelIndex;

    int _currentSpawnSeed;

    CombatManager? _combatSub;
    MatchFlowManager? _flowSub;

    /// <summary>
    /// One-shot request flag: RequestSessionLeave sets it and ConsumePendingSessionLeave clears it.
    /// </summary>
    bool _pendingSessionLeave;

    public bool AutoFightLocal;
    public bool AutoAttackLocal;
    public bool AutoDashLocal;
    public bool AutoDashAtTargetLocal;
    public bool AutoThrowLocal;
    public bool HoldThrowLocal;
    bool _holdThrowWasOn;
    public bool InvulnLocal;

    float _autoThrowTimer;

    const float AutoFightAttackDist = 2.0f;

    DiscSyncManager? _discSub;
    const int TeleportTagTicks = 3;
    DecoySyncManager? _decoySub;
    bool _replayingDecoyDeath;
    PowerupSyncManager? _powerupSub;
    WorldSyncManager? _worldSub;

    /// <summary>
    /// Reports the same value as NetworkedStart, exposed publicly under a read-only name.
    /// </summary>
    public bool IsNetworkedMatch => NetworkedStart;

    internal RosterManager? Roster => _session.Roster;

    internal int CurrentSpawnSeed => _currentSpawnSeed;

    internal void RequestSessionLeave() => _pendingSessionLeave = true;

    /// <summary>
    /// Returns true once per request and clears the flag in the same call, so a second call returns
    /// false until RequestSessionLeave runs again. Several requests made before a consume collapse
    /// into a single true.
    /// </summary>
    internal bool ConsumePendingSessionLeave()
    {
        if (!_pendingSessionLeave) return false;
        _pendingSessionLeave = false;
        return true;
    }

    internal bool HoldThrowReleasePending => _holdThrowWasOn;

    /// <summary>
    /// Reads the session's current role on every access, so it follows role changes without any
    /// caching.
    /// </summary>
    internal bool HostRole => _session.Role == NetRole.Host;

    readonly Dictionary<Disc, ushort> _hostDiscs = new();
    readonly HashSet<Disc>         _liveDiscs = new();
    readonly List<Disc>        _despawnScratch       = new();
    readonly Dictionary<int, Disc> _puppetDiscs      = new();
    readonly Dictionary<int, int>  _lastDiscCount    = new();
    readonly Dictionary<int, int>  _discTeleportTicks = new();
    readonly Dictionary<int, int>  _decoyTeleportTicks = new();
    readonly Dictionary<int, int>  _playerTeleportTicks = new();
    readonly HashSet<int>          _discTrailReset = new();

    readonly Dictionary<int, Decoy> _puppetDecoys = new();

    readonly Dictionary<Powerup, ushort> _hostPowerups = new();
    readonly Dictionary<Powerup, byte>   _hostPowerupFloor = new();
    readonly HashSet<Powerup>            _livePowerups = new();
    readonly List<Powerup>               _powerupDespawnScratch = new();
    readonly HashSet<ushort>             _collectedPowerups = new();
    readonly Dictionary<int, Powerup>    _puppetPowerups = new();

    readonly HashSet<int> _collectedPuppetIds = new();

    readonly Dictionary<int, int> _hostDiscCount = new();
    readonly Dictionary<int, PendingPickup> _pendingPickup = new();
    readonly List<int> _pickupScratch = new();
    readonly List<int> _teleportScratch = new();
    readonly Dictionary<int, TeleportPark> _teleportPark = new();
    readonly Dictionary<int, RiderBlend> _riderBlend = new();
    readonly Dictionary<int, PendingDiscSpawn> _pendingDiscSpawn = new();
    readonly Dictionary<int, DespawnPlayout> _despawningDiscs = new();
    readonly List<int> _discLifecycleScratch = new();

    const float DebugSpawnAheadDist = 3f;
    const float TeleportConvergeDistSq = 1f;
    const float TeleportParkCap = 1.5f;
    const float RiderBlendTau = 0.06f;
    const float TeleportJumpSq = 16f;
    const float PickupStaleGrace = 0.5f;
    const float DespawnPlayoutMinGap = 0.4f;

    readonly List<CellAdd>    _stagedCellAdds   = new();
    readonly List<CellRemove> _stagedCellRemoves = new();

    readonly List<PredictIce> _predictIce = new();
    const float KnockSettleCap = 8f;
    const float KnockReleaseDistSq = 0.25f;
    readonly Dictionary<int, KnockHold> _knockHold = new();
    TrapFloor[] _trapFloors;
    readonly Dictionary<int, ObsTrack> _obsTrack = new();
    const float ObstaclePredictRotCap = 180f;
    const float ObsVelSmoothing = 0.25f;
    const float ArmLeadFactor = 1.5f;
    internal static bool ReplayingObstacleHit;

    internal static bool InPlantCatchFire;
    Plant[] _plants;

    float _clientShrinkTimer;
    bool _applyingRelayedKill;
    const float ClientStormDisabled = 1e9f;

    float _interpDelay = 0.02f;

    Level? _currentLevel;
    bool _forceNight;
    bool _hostWeatherNight;
    bool _forcingDayRoll;
    bool _pendingWeatherValid;
    bool _pendingWeatherNight;
    bool _savedRecordReplays;    bool _recordReplaysOverridden;

    readonly Queue<PendingFlowCue> _pendingFlowCues = new();
    bool _clientAdvancing;

    readonly HashSet<int> _resumePendingConns = new();

    byte[]? _pendingHostPlaylist;

    int _gateRound = -1;
    int _goRound = -1;
    int _releasedRound = -1;
    readonly Dictionary<int, int> _armsByConn = new();

    int _resumeMatchIndex = -1;
    int _resumeRoundNumber = -1;
    readonly HashSet<int> _ownRecallHold = new();
    readonly HashSet<int> _recallHoldLatch = new();
    readonly HashSet<int> _throwArmLatch = new();
    const float FlowCueHoldCapSeconds = 10f;

    RoundScore[]? _pendingResumeScores;

    static MatchAward[]? _awardTable;
    static Dictionary<MatchAward, byte>? _awardToId;
    MatchAwards? _pendingAwards;

    UIMenuRoundTitles? _gateTitles;
    float _gateHoldStart;
    bool _gateTextPainted;
    const float RoundGateCapSeconds = 20f;
    const float GateWaitTextDelaySeconds = 1.0f;

    PowerLoadouts? _pendingLoadouts;
    bool _pendingLobbyReenter;
    float _lobbyReenterSince;

    static System.Reflection.FieldInfo? _eventSystemField;
    static System.Reflection.PropertyInfo? _sendNavProp;

    readonly List<PendingKill> _pendingKills = new();

    internal bool ReproducingContact;

    readonly HashSet<int> _clientBurning = new();
    readonly HashSet<int> _clientSlimed = new();
    readonly HashSet<int> _clientFrozen = new();

    static PowerupType[]? _spawnablePowerups;

    readonly HashSet<int> _localPosHeld = new();

    bool _applyingReviveStream;
    bool _applyingRelayedAlive;

    const float ReviveStreamTimeout = 0.6f;

    readonly HashSet<int> _reviveStreaming = new();
    readonly Dictionary<int, float> _clientReviveLast = new();
    readonly Dictionary<int, float> _clientReviveValue = new();
    readonly List<int> _reviveSweepScratch = new();

    internal static bool ReplayingSpark;
    const float MeleeClashPushSpeed = 36f;

    readonly HashSet<int> _clashSparkedThisFrame = new();
    int _clashSparkFrame = -1;

    readonly Dictionary<int, Vector2> _pendingClashBounce = new();

    const float SlimeStep = 0.02f;
    const float FallConfirmTime = 0.12f;
    const float SquishConfirmTime = 0.16f;
    const float CrushRecentWindow = 0.4f;

    readonly Dictionary<Player, Vector2> _fireSpreadLastPos = new();
    readonly Dictionary<int, float> _fallSuspect = new();
    readonly Dictionary<int, float> _squishSuspect = new();
    readonly Collider2D[] _squishHits = new Collider2D[8];
    readonly Collider2D[] _squishHits2 = new Collider2D[8];
    int _squishMask = -1;

    float _slimeDuration;
    float _slimeBuffer;
    bool _slimeStaticsRead;

    const float ObstacleRideContact = 0.2f;
    const float ObstacleRideMinMoveSq = 5e-05f;
    const float ObstacleRidePushDot = 0.25f;

    readonly Dictionary<int, float> _obstacleLastMoving = new();
    readonly Collider2D[] _rideHits = new Collider2D[8];

    readonly Dictionary<int, Vector2> _obstaclePrevPos = new();
    readonly Dictionary<int, Vector2> _obstacleMoveDelta = new();

    readonly List<PendingFx> _pendingFx = new();

    readonly HashSet<int> _preEvaporated = new();

    const float WobbleCooldown = 0.25f;
    internal static bool ReplayingWobble;
    readonly Dictionary<int, float> _wobbleSentAt = new();
    readonly Dictionary<int, float> _wobbleLocalAt = new();

    const float SlamCooldown = 0.2f;
    readonly Dictionary<int, float> _slamSentAt = new();
    readonly List<Vector2> _slamLocal = new();
    readonly List<float>   _slamLocalAt = new();

    readonly Collider2D[] _plantTiltHits = new Collider2D[8];

    /// <summary>
    /// Besides storing its dependencies, the constructor makes this instance the static Active
    /// adapter and attaches handlers to three session events.
    /// </summary>
    public GameAdapter(Session session, Action<string>? log = null)
    {
        _session = session;
        _log = log;
        Active = this;
        session.RoleChanged += OnRoleChanged;

        // Clears per-connection bookkeeping for a departed peer. Without this, a resume-pending
        // mark or an arms entry could linger under a connection id that is later reused.
        session.PeerLeft += (int conn) =>
        {
            _resumePendingConns.Remove(conn);
            _armsByConn.Remove(conn);
        };
        // A machine that arrives while a match runs is sent the level's state and weather.
        session.PeerReady += (int conn) => { ResyncWorldStateTo(conn); ResyncWeatherTo(conn); };
    }

    /// <summary>
    /// Walks every type in this assembly and patches those whose namespace begins with
    /// "BoomOnline", except namespaces beginning with "BoomOnline.UI". Types in the global
    /// namespace have a null Namespace and are skipped before the string checks run. Each
    /// CreateClassProcessor call applies whatever Harmony patch attributes that type declares.
    /// </summary>
    public void Hook(Harmony harmony)
    {

        foreach (var type in typeof(GameAdapter).Assembly.GetTypes())
        {
            if (type.Namespace is null) continue;
            if (!type.Namespace.StartsWith("BoomOnline")) continue;
            if (type.Namespace.StartsWith("BoomOnline.UI")) continue;
            harmony.CreateClassProcessor(type).Patch();
        }
    }

    /// <summary>
    /// Returns without effect unless this machine is the host and a roster exists. Disconnected
    /// slots are dropped before the broadcast, so the message reflects only the current players.
    /// </summary>
    public void StartNetworkedMatch(int levelIndex, int matchType = 0, bool teamMatch = false)
    {
        if (_session.Role != NetRole.Host || _session.Roster is null) return;
        _session.Roster.DropDisconnectedSlots();
        // Unity's integer Range excludes its upper bound, so the seed covers every int except
        // int.MaxValue. It travels inside the message, so every receiver gets the same value.
        int seed = UnityEngine.Random.Range(int.MinValue, int.MaxValue);
        var msg = new MatchStart { MatchType = matchType, TeamMatch = teamMatch, LevelIndex = levelIndex, SpawnSeed = seed };
        // Called after the level, type and seed are set, so the settings copy only adds the rule
        // fields.
        FillHostMatchSettings(msg);
        _session.Roster.BroadcastMatchStart(msg);
    }

    /// <summary>
    /// The local settings work (preparing the match length, saving unlocked items) and stopping the
    /// menu music happen before StartNetworkedMatch runs. They therefore still happen if that call
    /// returns early because this machine is not the host.
    /// </summary>
    public void HostStartMatchFromLobby()
    {
        var sm = Singleton<SettingsManager>.Instance;
        if (sm != null) { sm.PrepareMatchLength(); sm.SaveUnlockedItems(null); }
        Singleton<AudioManager>.Instance?.StopMenuMusic();
        // With no settings manager, the match falls back to type 0, no teams, and a level chosen
        // as for Deathmatch.
        int matchType = sm != null ? (int)sm.matchType : 0;
        bool teamMatch = sm != null && sm.teamMatch;
        int level = PickRound1Level(sm != null ? sm.matchType : SettingsManager.MatchType.Deathmatch);
        _log?.Invoke($"[MatchFlow] host Fight -> networked match start (type {matchType}, team {teamMatch}, round-1 level {level})");
        StartNetworkedMatch(level, matchType, teamMatch);
    }

    /// <summary>
    /// Returns an index into levelAssets. When the tutorial setting is on and the match type is not
    /// TeamUp, it takes the first Easy level that supports the type and is not disabled. Otherwise,
    /// or if no such level exists, it picks uniformly among the non-Easy levels that qualify.
    /// Example: with assets [Easy A, B, disabled C, D] it returns 0 with the tutorial on; with it
    /// off, it returns 1 or 3.
    /// </summary>
    int PickRound1Level(SettingsManager.MatchType matchType)
    {
        var lm = Singleton<LevelManager>.Instance;
        if (lm == null || lm.levelAssets == null) return 0;
        var set = Singleton<SettingsManager>.Instance;
        if (set?.MatchSettings != null && set.MatchSettings.includeTutorial && matchType != SettingsManager.MatchType.TeamUp)
        {
            for (int i = 0; i < lm.levelAssets.Count; i++)
            {
                var a = lm.levelAssets[i];
                if (a == null || a.complexity != LevelAsset.Complexity.Easy) continue;
                if (a.supportedMatchTypes == null || !a.supportedMatchTypes.Contains(matchType)) continue;
                // The disabled check runs only when the reflected method was found; otherwise
                // every level counts as enabled.
                if (IsLevelDisabledMethod != null && (bool)IsLevelDisabledMethod.Invoke(lm, new object[] { a })) continue;
                return i;
            }
        }
        var normal = new List<int>();
        for (int i = 0; i < lm.levelAssets.Count; i++)
        {
            var a = lm.levelAssets[i];
            if (a == null || a.complexity == LevelAsset.Complexity.Easy) continue;
            if (a.supportedMatchTypes == null || !a.supportedMatchTypes.Contains(matchType)) continue;
            if (IsLevelDisabledMethod != null && (bool)IsLevelDisabledMethod.Invoke(lm, new object[] { a })) continue;
            normal.Add(i);
        }
        // If no level qualifies, index 0 is returned. That index is also what comes back when the
        // level manager or its asset list is missing.
        if (normal.Count == 0) return 0;
        return normal[UnityEngine.Random.Range(0, normal.Count)];
    }

    /// <summary>
    /// Copies the host's match rules into the outgoing message. If the settings manager or its
    /// MatchSettings is absent, the message keeps its default rule values.
    /// </summary>
    void FillHostMatchSettings(MatchStart msg)
    {
        var sm = Singleton<SettingsManager>.Instance;
        var s = sm?.MatchSettings;
        if (s is null) return;
        msg.EdgeProtection  = s.edgeProtection;
        msg.DashDisarms     = s.dashDisarmsOpponents;
        msg.DiscKnockback   = s.discsHaveKnockback;
        msg.Homing          = s.homingEnabled;
        msg.CanThrowDiscs   = s.canThrowDiscs;
        msg.CanRetrieveDiscs= s.canRetrieveDiscs;
        msg.FriendlyFire    = s.friendlyFire;
        // Both victory conditions are narrowed to a byte for the wire, so only their low eight
        // bits are sent.
        msg.VictoryDeathMatch = (byte)s.victoryConditionDeathMatch;
        msg.VictoryTeamUp     = (byte)s.victoryConditionTeamUp;
        // sm cannot be null here, because s was read through it and the method returned when s was
        // null.
        msg.MatchScoreGoal    = sm!.matchScoreGoal;
        msg.TeamRevives       = s.teamRevives;
        msg.DeadDiscsArePublic= s.deadDiscsArePublic;
    }

    /// <summary>
    /// Entry i describes levelAssets[i]. A missing asset yields the text "null" instead of being
    /// skipped, so positions stay aligned with level indices.
    /// </summary>
    public string[] ListLevels()
    {
        var lm = Singleton<LevelManager>.Instance;
        if (lm == null || lm.levelAssets == null) return Array.Empty<string>();
        var result = new string[lm.levelAssets.Count];
        for (int i = 0; i < result.Length; i++)
        {
            var a = lm.levelAssets[i];
            result[i] = a != null ? $"{a.name} [{a.complexity}]" : "null";
        }
        return result;
    }

    /// <summary>
    /// Resolves an obstacle by index and hits it. A near-zero direction becomes Vector2.right, and
    /// the normalized direction is scaled to length 50. Example: (3, 4) becomes (30, 40).
    /// Non-destructible obstacles report -1 for both hit counts; returns null when no obstacle
    /// matches the index.
    /// </summary>
    public Dictionary<string, object?>? DebugHitProp(int index, float dirX, float dirY)
    {
        var o = ObstacleByIndex(index);
        if (o == null) return null;
        var destruct = o as DestructableObstacle;
        int before = destruct != null ? destruct.hitsLeft : -1;
        var dir = new Vector2(dirX, dirY);
        if (dir.sqrMagnitude < 0.0001f) dir = Vector2.right;
        o.Interact(dir.normalized * 50f);
        return new Dictionary<string, object?>
        {
            ["index"] = index,
            ["name"] = o.name,
            ["destructible"] = destruct != null,
            ["hitsBefore"] = before,
            ["hitsLeft"] = destruct != null ? destruct.hitsLeft : -1,
            ["active"] = o.gameObject.activeSelf,
        };
    }

    /// <summary>
    /// Returns null when no level is loaded. The index field in each floor or obstacle entry is the
    /// position in the level's array, so skipped null slots leave gaps in the numbering instead of
    /// shifting later entries.
    /// </summary>
    public Dictionary<string, object?>? WorldInfo()
    {
        var lm = Singleton<LevelManager>.Instance;
        var lvl = lm != null ? lm.level : null;
        if (lvl == null) return null;

        var floors = lvl.allMovingFloors;
        var fl = new List<object?>();
        if (floors != null)
        {
            for (int i = 0; i < floors.Length; i++)
            {
                var f = floors[i];
                if (f == null) continue;
                var p = f.transform.localPosition;
                fl.Add(new Dictionary<string, object?>
                {
                    ["index"] = i, ["x"] = p.x, ["y"] = p.y,
                    ["rot"] = f.transform.localRotation.eulerAngles.z,
                    ["posIndex"] = f.posIndex,
                    ["waypoints"] = f.positionRotations != null ? f.positionRotations.Length : 0,
                    ["type"] = f.movementType.ToString(),
                });
            }
        }

        var obs = lvl.allMovingObstacles;
        var ol = new List<object?>();
        if (obs != null)
        {
            for (int i = 0; i < obs.Length; i++)
            {
                var o = obs[i];
                if (o == null) continue;
                var p = o.transform.localPosition;
                ol.Add(new Dictionary<string, object?>
                {
                    ["index"] = i, ["x"] = p.x, ["y"] = p.y,
                    ["rot"] = o.transform.localRotation.eulerAngles.z,
                    ["positions"] = o.positions != null ? o.positions.Length : 0,
                    ["rotating"] = o.isRotatingObstacle,
                    ["randomStart"] = o.randomizedStart,
                    ["state"] = o.movementState.ToString(),
                    ["type"] = o.GetType().Name,
                });
            }
        }

        // lm cannot be null here, because lvl came from it and the method already returned on a
        // null lvl.
        int levelIndex = lm!.GetCurrentLevelIndex();
        // Falls back to "?" when the current index is negative, past the end of the asset list, or
        // points at a null asset.
        string levelName = levelIndex >= 0 && lm.levelAssets != null && levelIndex < lm.levelAssets.Count && lm.levelAssets[levelIndex] != null
            ? lm.levelAssets[levelIndex].name : "?";

        int breakableCount = CountBreakables(lvl, out int breakablesGone);

        return new Dictionary<string, object?>
        {
            ["levelIndex"] = levelIndex,
            ["levelName"] = levelName,
            ["objName"] = lvl.name,
            ["movingFloors"] = floors != null ? floors.Length : 0,
            ["movingObstacles"] = lvl.allMovingObstacles != null ? lvl.allMovingObstacles.Length : 0,
            ["trapFloors"] = UnityEngine.Object.FindObjectsOfType<TrapFloor>().Length,
            ["fallingFloors"] = lvl.allFallingFloors != null ? lvl.allFallingFloors.Length : 0,
            ["isFallingApart"] = lvl.isFallingApart,
            ["darkCapable"] = lvl.lightingRigNight != null,
            ["isNight"] = lvl.isDarkLevel,
            ["powerupBoxes"] = UnityEngine.Object.FindObjectsOfType<Powerup>().Length,
            ["discs"] = UnityEngine.Object.FindObjectsOfType<Disc>().Length,
            ["interactiveObstacles"] = lvl.allInteractiveObstacles != null ? lvl.allInteractiveObstacles.Count : 0,
            ["breakables"] = breakableCount,
            ["breakablesDestroyed"] = breakablesGone,
            ["breakableList"] = BreakableList(lvl),
            ["plants"] = Plants().Length,
            ["plantsCut"] = CountCutPlants(),
            ["plantList"] = PlantList(),
            ["wobblyList"] = WobblyList(lvl),
            ["floors"] = fl,
            ["obstacles"] = ol,
        };
    }

    /// <summary>
    /// The slot value is the obstacle's position in allInteractiveObstacles, not a count of wobbly
    /// obstacles.
    /// </summary>
    static List<object?> WobblyList(Level lvl)
    {
        var list = new List<object?>();
        var obstacles = lvl.allInteractiveObstacles;
        if (obstacles == null) return list;
        for (int i = 0; i < obstacles.Count; i++)
        {
            // The null comparison after the type test catches Unity objects that are destroyed but
            // still referenced, which Unity's overloaded equality reports as null.
            if (obstacles[i] is not WobblyObstacle w || w == null) continue;
            Vector3 p = w.transform.position;
            list.Add(new Dictionary<string, object?>
            {
                ["slot"] = i,
                ["name"] = w.name,
                ["x"] = p.x,
                ["y"] = p.y,
                ["atRest"] = WobblyAtRestRef.Invoke(w),
            });
        }
        return list;
    }

    /// <summary>
    /// Counts destructible obstacles and, through the out parameter, how many of them are inactive.
    /// Both results are 0 when the level has no interactive obstacle list.
    /// </summary>
    static int CountBreakables(Level lvl, out int destroyed)
    {
        destroyed = 0;
        int total = 0;
        var obstacles = lvl.allInteractiveObstacles;
        if (obstacles == null) return 0;
        for (int i = 0; i < obstacles.Count; i++)
        {
            if (obstacles[i] is not DestructableObstacle d || d == null) continue;
            total++;
            if (!d.gameObject.activeSelf) destroyed++;
        }
        return total;
    }

    /// <summary>
    /// Null plant entries are neither counted nor passed to the reflected cut check.
    /// </summary>
    int CountCutPlants()
    {
        int cut = 0;
        var plants = Plants();
        for (int i = 0; i < plants.Length; i++)
        {
            if (plants[i] != null && PlantIsCutRef.Invoke(plants[i])) cut++;
        }
        return cut;
    }

    /// <summary>
    /// Makes two passes over the plants: uncut plants are listed on the first, cut plants on the
    /// second. Only the second pass stops once the list holds 60 entries, so uncut plants are never
    /// dropped. Example: 50 uncut and 30 cut plants give 50 uncut entries followed by the first 10
    /// cut ones.
    /// </summary>
    List<object?> PlantList()
    {
        var list = new List<object?>();
        var plants = Plants();
        for (int pass = 0; pass < 2; pass++)
        {
            for (int i = 0; i < plants.Length; i++)
            {
                var p = plants[i];
                if (p == null) continue;
                bool isCut = PlantIsCutRef.Invoke(p);
                if ((pass == 0) != isCut) continue;
                if (pass == 1 && list.Count >= 60) return list;
                Vector3 pos = p.transform.position;
                list.Add(new Dictionary<string, object?>
                {
                    ["slot"] = i,
                    ["x"] = pos.x,
                    ["y"] = pos.y,
                    ["cut"] = isCut,
                });
            }
        }
        return list;
    }

    /// <summary>
    /// Returns false without spawning when the cell manager is missing or no level is recorded as
    /// current. Otherwise it registers a fire or ice cell at the point with replicate set to true,
    /// and the return value only means the registration call was made.
    /// </summary>
    public bool DebugSpawnCell(float x, float y, bool ice, float duration)
    {
        var cm = Singleton<CellManager>.Instance;
        if (cm == null || _currentLevel == null) return false;
        cm.RegisterCell(ice ? CellManager.CellType.Ice : CellManager.CellType.Fire,
            new Vector2(x, y), duration, null, replicate: true);
        return true;
    }

    /// <summary>
    /// Lists every destructible obstacle with its slot in allInteractiveObstacles. Destroyed ones
    /// still appear, marked with active false and their remaining hit count.
    /// </summary>
    static List<object?> BreakableList(Level lvl)
    {
        var list = new List<object?>();
        var obstacles = lvl.allInteractiveObstacles;
        if (obstacles == null) return list;
        for (int i = 0; i < obstacles.Count; i++)
        {
            if (obstacles[i] is not DestructableObstacle d || d == null) continue;
            Vector3 p = d.transform.position;
            list.Add(new Dictionary<string, object?>
            {
                ["slot"] = i,
                ["name"] = d.name,
                ["x"] = p.x,
                ["y"] = p.y,
                ["hitsLeft"] = d.hitsLeft,
                ["active"] = d.gameObject.activeSelf,
            });
        }
        return list;
    }

    /// <summary>
    /// Runs only on the host of a networked match with at least one connected peer. Each frame it
    /// stores every moving floor and moving obstacle transform in the world sync, then flushes.
    /// </summary>
    internal void WorldTick()
    {
        if (!NetworkedStart || _session.Role != NetRole.Host || _session.PeerCount == 0) return;
        var sync = _session.WorldSync;
        var lm = Singleton<LevelManager>.Instance;
        var lvl = lm != null ? lm.level : null;
        if (sync == null || lvl == null) return;

        var floors = lvl.allMovingFloors;
        if (floors != null)
        {
            // The index is written as a byte, so only the first 256 floors are sent. The same cap
            // applies to obstacles below.
            for (int i = 0; i < floors.Length && i < 256; i++)
            {
                var f = floors[i];
                if (f == null) continue;
                // Local position and the z Euler angle are sent, so receivers must apply them in
                // the same parent space.
                Vector3 p = f.transform.localPosition;
                // Floors are stored with Kind 0 and obstacles with Kind 3, so entries from the two
                // arrays stay apart even when they share an index.
                sync.HostStore(new WorldObjState
                {
                    Kind = 0, Index = (byte)i,
                    PosX = p.x, PosY = p.y,
                    Rot = f.transform.localRotation.eulerAngles.z,
                });
            }
        }

        var obs = lvl.allMovingObstacles;
        if (obs != null)
        {
            for (int i = 0; i < obs.Length && i < 256; i++)
            {
                var o = obs[i];
                if (o == null) continue;
                Vector3 p = o.transform.localPosition;
                sync.HostStore(new WorldObjState
                {
                    Kind = 3, Index = (byte)i,
                    PosX = p.x, PosY = p.y,
                    Rot = o.transform.localRotation.eulerAngles.z,
                });
            }
        }
        // Flush runs once after both loops, so floors and obstacles from this tick go out
        // together.
        sync.Flush();

        // The shrink timer is read by reflection and sent only while the level boundary is
        // shrinking.
        if (lm!.isLevelBoundaryShrinking)
            sync.HostShrinkTick(ShrinkTimerRef.Invoke(lm!));
    }
}
