// Stand-in for the game: its singletons (GameManager, LevelManager, SettingsManager, CellManager, ...),
// with only what BoomOnline calls. Plain state holders; methods the mod patches are NoInlining.
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Singleton<T> : MonoBehaviour where T : MonoBehaviour
{
    public static T? Instance { get; protected set; }

    protected virtual void Awake() => Instance = this as T;
}

public static class Chance
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool PercentageTrue(float probability) => Random.Range(0f, 100f) < probability;
}

public class MatchScore
{
    public int Points;
    public int Suicides;
    public int TeamKills;
}

public class PowerupBar : MonoBehaviour
{
    public Player? player;

    public void Init(Player player, bool show) => this.player = player;

    public void HideBar(float delay) { }
}

public class GameManager : Singleton<GameManager>
{
    public enum GameState { SETUP, Loading, Ready, Entering, GameStart, Playing }

    public GameState gameState;
    public List<Player> players = new();
    public Character[] characters = new Character[0];
    public List<Disc> activeDiscs = new();
    public List<Decoy> activeDecoys = new();
    public List<GameObject> activeExplosives = new();
    public List<GameObject> spawnedPowerups = new();
    public Dictionary<int, MatchScore> matchScores = new();
    public List<int> matchWinners = new();
    public List<CharacterType> nextCharactersToUnlock = new();
    public List<HatType> nextHatsToUnlock = new();
    public PowerupBar[] powerupBars = new PowerupBar[0];
    public int roundNumber;
    public bool suddenDeathStarted;
    public bool abortLoading;
    public bool isRecordingPaused;
    public Disc? discPrefab;
    public Explosion? explosionPrefab;
    public Explosion? explosionFirePrefab;
    public Explosion? explosionFreezePrefab;
    public RicochetVFX? VFXRico;
    public GameObject? impactLineMini;
    private CircleWipe? victoryCircleWipe;
    private static GameObject? prefabs;
    private bool roundOver;

    // The game's prefabs sit under an inactive root, as assets do: no scene search finds them.
    protected override void Awake()
    {
        base.Awake();
        discPrefab = Prefab<Disc>("Disc");
        discPrefab.gameObject.AddComponent<Collider2D>();
        discPrefab.gameObject.tag = "Disc";
        discPrefab.gameObject.layer = LayerMask.NameToLayer("Projectile");
        // Each disc carries its grenade, unarmed until an explosive disc is thrown.
        discPrefab.grenadeInstance = new GameObject("Grenade").AddComponent<Grenade>();
        discPrefab.grenadeInstance.transform.SetParent(discPrefab.transform, false);
        discPrefab.grenadeInstance.gameObject.SetActive(false);
        explosionPrefab = Prefab<Explosion>("Explosion");
        explosionFirePrefab = Prefab<Explosion>("ExplosionFire");
        explosionFreezePrefab = Prefab<Explosion>("ExplosionFreeze");
        VFXRico = Prefab<RicochetVFX>("VFXRico");
        impactLineMini = Prefab<ImpactLine>("ImpactLineMini").gameObject;
    }

    internal static T Prefab<T>(string name) where T : Component
    {
        if (prefabs == null) { prefabs = new GameObject("Prefabs"); prefabs.SetActive(false); }
        var go = new GameObject(name);
        go.transform.SetParent(prefabs.transform, false);
        return go.AddComponent<T>();
    }

    // Teams are numbered from 1; team 0 plays for itself.
    public bool AreOpponents(Player a, Player b) => a != b && (a.team == 0 || a.team != b.team);

    public void PauseRecording(float delay) => isRecordingPaused = true;

    public bool DoesPlayerHaveValidJoystick(Rewired.Player player) => false;

    // A Player for a lobby row, listed in players with a score row: driven by its controller (a
    // human) or its AI (a bot), wearing the row's character, with an alert bar over its head.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CreatePlayer(UILobbyPlayer lobbyPlayer)
    {
        var go = new GameObject("Player" + lobbyPlayer.playerID) { tag = "Player" };
        Player player = go.AddComponent<Player>();
        player.playerID = lobbyPlayer.playerID;
        player.team = lobbyPlayer.team;
        player.playerInput = go.AddComponent<PlayerInput>();
        player.playerInput.player = player;
        player.interpolatedTransform = go.AddComponent<InterpolatedTransform>();
        player.physicsCollider = go.AddComponent<Collider2D>();
        var melee = new GameObject("MeleeCollider" + lobbyPlayer.playerID) { tag = "MeleeCollider" };
        melee.transform.SetParent(go.transform, false);
        melee.AddComponent<Collider2D>();
        player.shadow = new GameObject("Shadow");
        player.shadow.transform.SetParent(go.transform, false);
        player.skullPFX = new GameObject("SkullPFX").AddComponent<ParticleSystem>();
        player.skullPFX.transform.SetParent(go.transform, false);
        if (lobbyPlayer.playerType == PlayerType.Computer) go.AddComponent<PlayerAI>();
        else go.AddComponent<RewiredController>();
        if (lobbyPlayer.character != null) player.character = Instantiate(lobbyPlayer.character, go.transform, false);
        player.alertBar = new GameObject("AlertBar").AddComponent<AlertBar>();
        player.alertBar.transform.SetParent(go.transform, false);
        player.alertBar.player = player;
        player.alertBar.text = player.alertBar.gameObject.AddComponent<TMPro.TextMeshProUGUI>();
        players.Add(player);
        matchScores[player.playerID] = new MatchScore();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CreateDecoy(Player player)
    {
        var go = new GameObject("Decoy" + player.playerID);
        go.transform.position = player.transform.position;
        Decoy decoy = go.AddComponent<Decoy>();
        decoy.playerID = player.playerID;
        go.AddComponent<DecoyAI>();
        go.AddComponent<DecoyInput>();
        activeDecoys.Add(decoy);
    }

    // A round starts on a fresh level, over a few frames: SETUP (the arena cleared), Loading (the
    // playlist's next level), Ready (each player spawned with one disc on its (shuffled) spawn point
    // and readied), then Playing with the round titles, and sudden death past its time.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void PrepareRound()
    {
        StopAllCoroutines();
        gameState = GameState.SETUP;
        roundOver = false;
        suddenDeathStarted = false;
        roundNumber++;
        foreach (Disc disc in activeDiscs) if (disc != null) Destroy(disc.gameObject);
        foreach (Decoy decoy in activeDecoys) if (decoy != null) Destroy(decoy.gameObject);
        foreach (GameObject box in spawnedPowerups) if (box != null) Destroy(box);
        activeDiscs.Clear();
        activeDecoys.Clear();
        spawnedPowerups.Clear();
        StartCoroutine(RoundPreparation());
    }

    private IEnumerator RoundPreparation()
    {
        yield return null;
        gameState = GameState.Loading;
        Level? level = Singleton<LevelManager>.Instance?.LoadLevel();
        yield return null;
        gameState = GameState.Ready;
        List<Transform> spawns = level != null ? level.playerSpawnPoints : new List<Transform>();
        level?.ShuffleSpawnPoints(spawns);
        for (int i = 0; i < players.Count; i++)
        {
            if (spawns.Count > 0) players[i].transform.position = spawns[i % spawns.Count].position;
            players[i].Init(1, false, false, true);
            players[i].GetReady();
        }
        yield return null;
        gameState = GameState.Playing;
        (Singleton<UIManager>.Instance?.GetMenu(UIMenuBase.MenuType.RoundTitles) as UIMenuRoundTitles)?.ShowRoundTitles();
        // Sudden death: once the round runs past the match's sudden-death time, the arena shrinks.
        for (float t = 0f; !roundOver && t <= (Singleton<SettingsManager>.Instance?.MatchSettings?.suddenDeathTime ?? 60f); t += Time.deltaTime)
            yield return null;
        if (roundOver) yield break;
        suddenDeathStarted = true;
        Singleton<LevelManager>.Instance?.StartShrinkingLevelBoundary(Vector3.zero, true, null);
    }

    // After a death: once no two opponents stand, the round is over. Each player still standing
    // scores a point, and the players at the match's score goal are its winners.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public IEnumerator CheckPlayersLeftStanding()
    {
        List<Player> standing = players.FindAll(p => p != null && p.actorState == Actor.ActorState.Alive);
        if (roundOver || gameState != GameState.Playing || standing.Exists(a => standing.Exists(b => AreOpponents(a, b)))) yield break;
        foreach (Player p in standing) matchScores[p.playerID].Points++;
        int goal = Singleton<SettingsManager>.Instance?.matchScoreGoal ?? 5;
        matchWinners.Clear();
        foreach (KeyValuePair<int, MatchScore> row in matchScores) if (row.Value.Points >= goal) matchWinners.Add(row.Key);
        EndRound(true);
    }

    // The match is won: after a moment on the round's results, the match-end screen.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public IEnumerator EndMatch()
    {
        yield return new WaitForSeconds(2f);
        UIManager? ui = Singleton<UIManager>.Instance;
        UIMenuBase? matchEnd = ui?.GetMenu(UIMenuBase.MenuType.MatchEnd);
        if (ui == null || matchEnd == null) yield break;
        if (ui.GetCurrentMenu()?.MenuID == UIMenuBase.MenuType.RoundEnd) ui.PopMenu(true);
        ui.PushMenu(matchEnd, true);
    }

    // The round is over: the arena stops shrinking and the round-end screen shows the scores. A
    // single winner ends the match; a tie plays on.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void EndRound(bool showVictoryWipe)
    {
        roundOver = true;
        Singleton<LevelManager>.Instance?.StopShrinkingLevelBoundary();
        UIManager? ui = Singleton<UIManager>.Instance;
        UIMenuBase? roundEnd = ui?.GetMenu(UIMenuBase.MenuType.RoundEnd);
        if (ui != null && roundEnd != null && ui.GetCurrentMenu() != roundEnd) ui.PushMenu(roundEnd, true);
        if (matchWinners.Count == 1) StartCoroutine(EndMatch());
    }

    // Each award goes to the players with the match's highest count of its kind, if above 0.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void GiveAwardsToPlayers()
    {
        foreach (Player p in players) p.awards.Clear();
        Award(MatchAward.MostKills, p => p.kills);
        Award(MatchAward.MostDeaths, p => p.deaths);
        Award(MatchAward.MostThrows, p => p.throws);
    }

    private void Award(MatchAward award, System.Func<Player, int> count)
    {
        int most = 0;
        foreach (Player p in players) most = Mathf.Max(most, count(p));
        foreach (Player p in players) if (most > 0 && count(p) == most) p.awards.Add(award);
    }

    // A dead player comes back: its body cleared (Disabled), then spawned again with a new disc.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RespawnPlayer(Player player)
    {
        player.actorState = Actor.ActorState.Disabled;
        player.Init(0, true, true, true);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Pause() { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Unpause() { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnGameOverlayActivated(bool active) { }
}

public class CircleWipe : MonoBehaviour
{
    public Color startColor;

    public System.Collections.IEnumerator TransitionIn(Transform target, float duration) { yield break; }
}

public class LevelManager : Singleton<LevelManager>
{
    public Level? level;
    public List<LevelAsset> levelAssets = new();
    public int matchIndex;
    public string currentScene = "";
    public GameObject? powerupPrefab;

    public bool isLevelBoundaryShrinking;
    private float levelBoundaryShrinkTimer;
    private List<LevelAsset> matchPlaylist = new();

    // While the boundary shrinks, its timer runs.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update()
    {
        if (isLevelBoundaryShrinking) levelBoundaryShrinkTimer += Time.deltaTime;
    }

    // The match's levels in play order: every level of the game.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void BuildMatchPlaylist()
    {
        matchPlaylist = new List<LevelAsset>(levelAssets);
        matchIndex = 0;
    }

    // The game's levels: a few plain ones, for every match type.
    protected override void Awake()
    {
        base.Awake();
        powerupPrefab = GameManager.Prefab<Powerup>("Powerup").gameObject;
        var allTypes = (SettingsManager.MatchType[])System.Enum.GetValues(typeof(SettingsManager.MatchType));
        for (int i = 0; i < 4; i++)
            levelAssets.Add(new LevelAsset { name = "Level" + i, path = "Levels/Level" + i, complexity = LevelAsset.Complexity.Normal, supportedMatchTypes = new(allTypes) });
    }

    // A box of a random power at a random spot, listed in the game's spawned powerups.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void AttemptToSpawnPowerup()
    {
        GameManager? gm = Singleton<GameManager>.Instance;
        if (gm == null || powerupPrefab == null) return;
        var at = new Vector3(Random.Range(-6f, 6f), Random.Range(-4f, 4f), 0f);
        GameObject box = ObjectPoolExtensions.Spawn(powerupPrefab, at, Quaternion.identity);
        box.GetComponent<Powerup>()!.power = (PowerupType)(1 << Random.Range(0, 9));
        gm.spawnedPowerups.Add(box);
    }

    // The stand-in's level load: the playlist's next level, each one the same plain level of named
    // objects on every machine.
    internal Level LoadLevel()
    {
        if (matchPlaylist.Count > 0) currentScene = matchPlaylist[matchIndex++ % matchPlaylist.Count].path;
        if (level != null) DestroyImmediate(level.gameObject);
        level = new GameObject("Level").AddComponent<Level>();
        for (int i = 0; i < 4; i++)
            level.playerSpawnPoints.Add(Place("SpawnPoint" + i, i % 2 * 12 - 6, i / 2 * 4 - 2).transform);
        level.allFallingFloors = new[] { Place("FallingFloor0", -3, 0).AddComponent<FallingFloor>(), Place("FallingFloor1", 3, 0).AddComponent<FallingFloor>() };
        level.allInteractiveObstacles.Add(Place("Obstacle0", 0, 3).AddComponent<DestructableObstacle>());
        level.allInteractiveObstacles.Add(Place("Obstacle1", 0, -3).AddComponent<DestructableObstacle>());
        Place("Plant0", -6, 0).AddComponent<Plant>();
        Place("TrapFloor0", 6, 0).AddComponent<TrapFloor>();
        level.allSwitches = new[] { Place("Switch0", 0, 0).AddComponent<Switch>() };
        level.allTeleportals = new[] { Place("Teleportal0", -3, 3).AddComponent<Teleportal>(), Place("Teleportal1", 3, -3).AddComponent<Teleportal>() };
        foreach (Teleportal portal in level.allTeleportals) { portal.gameObject.tag = "Teleportal"; portal.gameObject.AddComponent<Collider2D>(); }
        (level.allTeleportals[0].exit, level.allTeleportals[1].exit) = (level.allTeleportals[1], level.allTeleportals[0]);
        level.lightingRigDay = Place("LightingRigDay", 0, 0);
        level.lightingRigNight = Place("LightingRigNight", 0, 0);
        level.lightingRigNight.SetActive(false);
        level.Init();
        return level;
    }

    private GameObject Place(string name, float x, float y)
    {
        var go = new GameObject(name);
        go.transform.SetParent(level!.transform, false);
        go.transform.localPosition = new Vector3(x, y, 0f);
        return go;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void StartShrinkingLevelBoundary(Vector3 targetPos, bool showMarker, Player? boundaryOwner)
    {
        isLevelBoundaryShrinking = true;
        levelBoundaryShrinkTimer = 0f;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void StopShrinkingLevelBoundary() => isLevelBoundaryShrinking = false;

    public int GetCurrentLevelIndex() => level != null ? levelAssets.FindIndex(a => a.path == currentScene) : -1;

    private bool IsLevelDisabledInMatchSettings(LevelAsset levelAsset) => false;
}

public class SettingsManager : Singleton<SettingsManager>
{
    public enum MatchType { Deathmatch, TeamUp, Tournament, Boss, endOnKill, endOnKillMelee }

    public MatchType matchType;
    public bool teamMatch;
    public int matchScoreGoal = 5;
    public int numPlayers;
    public int numBots;
    public bool tieBreaker;
    public bool showcaseMode;
    public MatchSettings? MatchSettings = new();
    public GameOptions? GameOptions = new();

    public VictoryCondition GetVictoryCondition =>
        MatchSettings == null ? VictoryCondition.Normal
        : matchType == MatchType.TeamUp ? MatchSettings.victoryConditionTeamUp : MatchSettings.victoryConditionDeathMatch;

    public void PrepareMatchLength() { }

    public void SaveUnlockedItems(System.Action? onSaved) => onSaved?.Invoke();
}

public class MatchSettings
{
    public int edgeProtection;
    public bool dashDisarmsOpponents;
    public bool discsHaveKnockback;
    public bool homingEnabled;
    public bool canThrowDiscs = true;
    public bool canRetrieveDiscs = true;
    public bool friendlyFire;
    public VictoryCondition victoryConditionDeathMatch;
    public VictoryCondition victoryConditionTeamUp;
    public bool teamRevives;
    public bool deadDiscsArePublic;
    public bool includeTutorial;
    public float suddenDeathTime = 60f;
}

public class GameOptions
{
    public bool recordReplays;
}

public class CellManager : Singleton<CellManager>
{
    public enum CellType { None, Fire, Ice, Slime, blood }

    public static float cellSize = 0.5f;

    public void RegisterCell(CellType cellType, Vector2 worldPosition, float duration, Player? owner, bool replicate)
    {
        SetCellType(cellType, duration, worldPosition);
    }

    public void PlayFirePFXAt(Vector3 position) { }

    public void SetPlantOnFire() { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetCellType(CellType cellType, float duration, Vector2 worldPosition) { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ExtinguishCellsAt(Vector2 worldPosition, CellType cellType, bool playEffect, int radius) { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool IsPositionTouchingCellType(Vector2 position, CellType cellType, bool includeNeighbours) => false;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool IsPositionTouchingCellType(Vector2 position, CellType cellType, ref Actor? owner, bool includeNeighbours) => false;
}

public class AudioManager : Singleton<AudioManager>
{
    public void StopMenuMusic() { }

    public void PlayOneShotAt(string eventPath, Vector3 position) { }

    public void PlayOneShotAttached(string eventPath, GameObject target) { }

    public void PlayOneShotAndSetParameterAt(string eventPath, string parameter, float value, Vector3 position) { }

    public FMOD.Studio.EventInstance PlayLooping(string eventPath, Transform target) => new FMOD.Studio.EventInstance(eventPath);

    public void StopLooping(FMOD.Studio.EventInstance instance) => instance.stop(FMOD.Studio.STOP_MODE.ALLOWFADEOUT);
}

public class ParticleManager : Singleton<ParticleManager>
{
    public void PlayPFX(PFXType type, Vector3 position, Color color, Transform? parent) { }

    public void PlayPFX(PFXType type, Vector3 position, Transform? parent) { }
}

public class Camera3D : Singleton<Camera3D>
{
    public readonly List<Transform> cameraTargets = new();

    public void AddCameraTarget(Transform target, float weight, float fadeIn) => cameraTargets.Add(target);

    public void RemoveCameraTarget(Transform target, float fadeOut) => cameraTargets.Remove(target);

    public void LerpFOVFrom(float fov, float duration) { }
}

public class TimeKeeper : Singleton<TimeKeeper>
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SlowMoEffect() { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SlowMoTimeWarp() { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void FreezeFrame() { }
}

public class CameraFX : Singleton<CameraFX>
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ResetCamera() { }
}

public enum VictoryCondition { Normal }

public static class ColorExtensions
{
    public static Color SetAlpha(this Color color, float alpha) => new Color(color.r, color.g, color.b, alpha);
}

public enum PlayerType { Human, Computer }

public enum PFXType
{
    HIT, EXPLOSION, EXPLOSION_MINI, FREEZE_EXPLOSION, FREEZE_EXPLOSION_MINI, BURNING_DISC, Ignite14, Disarm10, ShieldHit,
    PE_ActorSpawn, PE_DiscPlayerTeleport,
}

public class MatchAward
{
    public static readonly MatchAward MostKills = new("Most kills");
    public static readonly MatchAward MostDeaths = new("Most deaths");
    public static readonly MatchAward MostThrows = new("Most throws");

    public readonly string title;

    public MatchAward(string title) => this.title = title;
}
