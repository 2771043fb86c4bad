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

    // Teams are numbered from 1; team 0 plays for itself.
    public bool AreOpponents(Player a, Player b) => a != b && (a.team == 0 || a.team != b.team);

    public void PauseRecording(float delay) => isRecordingPaused = true;

    public bool DoesPlayerHaveValidJoystick(Rewired.Player player) => false;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CreatePlayer(UILobbyPlayer lobbyPlayer) { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CreateDecoy(Player player) { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void PrepareRound() { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public IEnumerator CheckPlayersLeftStanding() { yield break; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public IEnumerator EndMatch() { yield break; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void EndRound(bool showVictoryWipe) { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void GiveAwardsToPlayers() { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RespawnPlayer(Player player) { }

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

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update() { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void BuildMatchPlaylist() { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void AttemptToSpawnPowerup() { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void StartShrinkingLevelBoundary(Vector3 targetPos, bool showMarker, Player? boundaryOwner)
    {
        isLevelBoundaryShrinking = true;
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
