// Stand-in for the game: its actors (Actor, Player, Decoy) and their input, with only what BoomOnline calls.
// Plain state holders: nothing moves, collides or scores by itself. Methods the mod patches are NoInlining.
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using FMOD.Studio;
using UnityEngine;

public class Actor : MonoBehaviour
{
    public enum ActorState { Alive, dying, Dead, Respawning, Disabled }
    // 4 is a fall off the level: the kill relay reads it by value.
    public enum DeathType { Disc, Melee, Blunt, Slice, Fall, Impale, OnFire, Electrocute, Expire, OutOfBounds }
    public enum KillerType { Disc, GoldenDisc, Melee, Shield, OnFire, Electrocute, Impale, Other }

    public static float reviveDuration = 3f;

    public ActorState actorState;
    public int playerID;
    public Character? character;
    public Vector2 velocity;
    public Vector2 velocityStored;
    public float meleeTimer;
    public bool IsShielded;
    public bool IsStunned;
    public bool IsFrozen;
    public bool isOnFire;
    public DeathType lastDeathType;

    private bool _isDashing;
    private bool _isInvlunerable;
    private float pushStunDuration;
    private float showOffDuration;
    protected Vector2 lastInputMove;
    private ParticleSystem? onFirePFX;
    private EventInstance fireAudioLoop;
    private bool isSlimeTiming;
    private float freezeTimer;
    private float speedLimit;
    private static float slimeDuration = 3f;
    private static float slimeBuffer = 0.5f;

    public bool IsDashing { get => _isDashing; set => _isDashing = value; }

    public bool IsInvulnerable => _isInvlunerable;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual void Die(DeathType deathType)
    {
        lastDeathType = deathType;
        actorState = ActorState.Dead;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Evaporate() { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnDamageColliderTriggered(Collider2D collider) { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    protected void OnDamageColliderStay(Collider2D collider) { }

    // A swing meets another's melee collider or a disc: the swing ends there.
    [MethodImpl(MethodImplOptions.NoInlining)]
    protected void OnMeleeColliderTriggered(Collider2D collider)
    {
        if (collider.CompareTag("MeleeCollider") || collider.CompareTag("Disc")) meleeTimer = 0f;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CollisionEnter2D(Vector2 normal, Collider2D collider) { }

    // Into a teleportal: out of its exit.
    [MethodImpl(MethodImplOptions.NoInlining)]
    protected void OnTriggerEnter2D(Collider2D collider)
        => Teleportal.SendThrough(collider, transform);

    [MethodImpl(MethodImplOptions.NoInlining)]
    protected void OnTriggerStay2D(Collider2D collider) { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void CreateImpactLine(Vector3 position) { }

    private void ToggleFire(bool onFire, bool playExtinguishSound) => isOnFire = onFire;

    private void Freeze() => IsFrozen = true;
}

public class Player : Actor
{
    public int team;
    public PlayerInput? playerInput;
    public InterpolatedTransform? interpolatedTransform;
    public AlertBar? alertBar;
    public Collider2D? physicsCollider;
    public Collider2D? pickupCollider;
    public Collider2D? deathCollider;
    public float physicsColliderRadius = 0.5f;
    public LayerMask playerLayer;
    public ParticleSystem? dashTrail;
    public ParticleSystem? skullPFX;
    public ParticleSystem? revivingPFX;
    public GameObject? shadow;
    public PowerupType activePowerup;
    public List<PowerupType> powerupHistory = new();
    public List<MatchAward> awards = new();
    public int HasDiscs;
    public List<Disc> thrownDiscs = new();
    public int pendingDiscs;
    public bool hasCreatedDecoy;
    public bool IsSlimed;
    public bool IsAiming;
    public bool isSpawningIn;
    public bool isShowingOff;
    public bool canWalk = true;
    public bool isCoolingAttack;
    public bool gettingRevivedThisFrame;
    public int attacksLeft = 1;
    public float attackCooldownTimer;
    public float aimTimer;
    public float aimPower;
    public float retrieveCharge;
    public float reviveTimer;
    public float fireDistance;
    public float slimeTimer;
    public Actor? killer;
    public KillerType killerType;
    public Actor? fireOwner;
    private float timeSinceLastSkullPFX;
    private float deadFor;
    private float retrieveChargeDuration = 1f;
    private Collider2D? shieldCollider;
    private Component? reviveTimeUI;
    private EventInstance reviveSFXInstance;
    internal int kills, deaths, throws; // the match's counts, for its awards

    public void SetKiller(Actor killer, KillerType killerType, float delay = 0f)
    {
        this.killer = killer;
        this.killerType = killerType;
    }

    public bool IsInLineOfSight(Vector3 position) => true;

    public bool IsPositionOverHazard(Vector3 position) => false;

    public void PickUpDisc(Collider2D discCollider)
    {
        HasDiscs++;
        if (discCollider != null) discCollider.GetComponent<Disc>()?.GetPickedUp(true);
    }

    public void PickUpMiniDisc(Collider2D discCollider) => HasDiscs++;

    // The game's clocks: the time since the last skull counts up; a death plays out for a second,
    // then the body waits to come back (revived or respawned).
    private void Update()
    {
        timeSinceLastSkullPFX += Time.deltaTime;
        deadFor = actorState == ActorState.Dead ? deadFor + Time.deltaTime : 0f;
        if (deadFor >= 1f) actorState = ActorState.Respawning;
    }

    public void DisableColliders() { }

    public void Aim() => IsAiming = true;

    public void StopAiming()
    {
        IsAiming = false;
        aimTimer = 0f;
    }

    public void StartPowerup(PowerupType powerup)
    {
        activePowerup |= powerup;
        powerupHistory.Add(powerup);
    }

    public void StartPushback(Vector2 direction, float duration, float stunDuration) { }

    // A death is counted, and the game checks who is left standing.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void Die(DeathType deathType)
    {
        base.Die(deathType);
        deaths++;
        if (killer is Player k && k != this) k.kills++;
        GameManager? gm = Singleton<GameManager>.Instance;
        if (gm != null && gm.gameState == GameManager.GameState.Playing) gm.StartCoroutine(gm.CheckPlayersLeftStanding());
    }

    // The player (re)starts alive with its discs, and a new one in hand if asked.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Init(int startDiscs, bool respawn, bool spawnNewDisc, bool resetPosition)
    {
        actorState = ActorState.Alive;
        HasDiscs = startDiscs + (spawnNewDisc ? 1 : 0);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void FixedUpdate() { }

    // A teammate over the body adds this frame to its revive dial.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void AddReviveTime()
    {
        reviveTimer += Time.deltaTime;
        gettingRevivedThisFrame = true;
    }

    // The body gets up where it lies, with the discs it has: out of the dead (Disabled), then
    // started again as a respawn without a new disc.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Revive()
    {
        actorState = ActorState.Disabled;
        Init(HasDiscs, true, false, false);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void PushBackNearbyPlayers() { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void StartFall() { }

    // A swing of a living player: its melee collider is out for the swing's time.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Attack()
    {
        if (actorState != ActorState.Alive) return false;
        meleeTimer = 0.25f;
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void GetDisarmed(Vector3 disarmDirection) { }

    // A disc leaves the hand where the player stands, aimed along the last move input, and is
    // listed among the game's active discs and the player's thrown ones.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool ThrowDisc()
    {
        GameManager? gm = Singleton<GameManager>.Instance;
        if (gm == null || gm.discPrefab == null || HasDiscs <= 0) return false;
        Disc disc = Instantiate(gm.discPrefab, transform.position, Quaternion.identity);
        disc.DiscOwner = this;
        disc.discPowerup = activePowerup;
        if (activePowerup.HasPowerup(PowerupType.Explosive) && disc.grenadeInstance != null)
        {
            // An explosive disc flies with its grenade armed.
            disc.grenadeInstance.parentDisc = disc;
            disc.grenadeInstance.discOwner = this;
            disc.grenadeInstance.gameObject.SetActive(true);
        }
        disc.throwDirection = lastInputMove;
        disc.aimPower = aimPower;
        disc.movement = Projectile.Movement.Thrown;
        HasDiscs--;
        throws++;
        thrownDiscs.Add(disc);
        gm.activeDiscs.Add(disc);
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CollectPowerup(Powerup powerup)
    {
        StartPowerup(powerup.power);
        Singleton<GameManager>.Instance?.spawnedPowerups.Remove(powerup.gameObject);
        powerup.GetCollected(this);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CreateDecoy() { }

    // A skull rises from the player's shadow: the time since the last one starts over.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void EmitSkullParticle() => timeSinceLastSkullPFX = 0f;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void GetReady() { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    protected void OnShieldColliderTriggered(Collider2D collider) { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    protected void OnShieldColliderStay(Collider2D collider) { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void StartShield(bool playSound) => IsShielded = true;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ShieldTakesDamage() { }

    private void StopShield() => IsShielded = false;

    // With the teleport power, the player blinks to its last thrown disc.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Teleport()
    {
        if (!activePowerup.HasPowerup(PowerupType.Teleport) || thrownDiscs.Count == 0) return false;
        transform.position = thrownDiscs[^1].transform.position;
        return true;
    }

    // A wave: the player shows off for a second.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Wave()
    {
        isShowingOff = true;
        StartCoroutine(ShowOff());
    }

    private IEnumerator ShowOff()
    {
        yield return new WaitForSeconds(1f);
        isShowingOff = false;
    }
}

public class Decoy : Actor
{
    public bool IsHidden;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void Die(DeathType deathType) => base.Die(deathType);

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void FixedUpdate() { }
}

public class PlayerInput : MonoBehaviour
{
    public Player? player;
    public Vector2 inputMove;
    public bool inputAttack;
    public bool inputDash;
    public bool inputThrow;
    public bool inputThrowHeld;
    public bool inputThrowIsBlocked;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void StartVibration() { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetVibration() { }
}

public class RewiredController : MonoBehaviour
{
    public int rewiredID;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update() { }
}

public class PlayerAI : MonoBehaviour { }

public class DecoyAI : MonoBehaviour { }

public class DecoyInput : MonoBehaviour { }

public enum CharacterType { None }

public enum HatType { None }

public enum FacialExpression { Normal, Scared, Yelling }

public class Character : MonoBehaviour
{
    public CharacterType characterType;
    public HatType equippedHat;
    public Color Color = Color.white;
    public bool IsVisible = true;
    public bool IsBurnt;
    public Animator? anim;
    public FacialExpression facialExpression;

    public bool IsSliced;
    public Color colorTeamOne = Color.white;
    public Color colorTeamTwo = Color.white;
    public FacialExpression idleFace;
    public FacialExpression victoryFace;
    public Sprite? lobbySpriteHappy;

    public void SetHat() { }

    public void SetFacialExpression(FacialExpression expression, float duration) => facialExpression = expression;

    public void Slice(Vector3 direction) => IsSliced = true;
}

public class InterpolatedTransform : MonoBehaviour
{
    public void ForgetPreviousTransforms() { }
}

public class AlertBar : MonoBehaviour
{
    public enum AlertType { None, EmoteReady }

    public Player? player;
    public TMPro.TextMeshProUGUI? text;
    public AlertType currentAlert;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ShowAlert(AlertType alertType, float delay, float duration) => currentAlert = alertType;
}
