// Stand-in for the game: discs, grenades, explosions and powerups, with only what BoomOnline calls.
// Plain state holders: nothing flies or explodes by itself. Methods the mod patches are NoInlining.
using System.Runtime.CompilerServices;
using UnityEngine;

[System.Flags]
public enum PowerupType
{
    None = 0, Multi = 1, Explosive = 2, Fire = 4, Slime = 8, Teleport = 16, Controlled = 32,
    ExtraDisc = 64, Decoy = 128, FROST = 256,
}

public static class EnumExt
{
    public static bool HasPowerup(this PowerupType powerups, PowerupType powerup) => (powerups & powerup) != 0;
}

public class Projectile : MonoBehaviour
{
    public enum Movement { Stopped, Thrown, Returning, Held }

    public Movement movement;
    public Vector2 velocity;
    public Vector2 velocityStored;
    public Color projectileColor = Color.white;

    // Into a teleportal: out of its exit.
    [MethodImpl(MethodImplOptions.NoInlining)]
    protected void OnTriggerEnter2D(Collider2D collider)
        => Teleportal.SendThrough(collider, transform);
}

public class Disc : Projectile
{
    public bool isMiniDisc;
    public bool IsGoldenDisc;
    public Player? DiscOwner;
    public PowerupType discPowerup;
    public Grenade? grenadeInstance;
    public bool canCollideWithOwner;
    public bool canBePickedUp;
    public Color discColorPublic = Color.white;
    public Vector2 throwDirection;
    public float aimPower;
    public float spinAngle;
    public float speedLimit = 60f;
    public bool isBurning;
    public bool isSliming;
    private GameObject? discTrail;

    public void Init(bool spawnedByPlayer, bool isMini, bool isGolden)
    {
        isMiniDisc = isMini;
        IsGoldenDisc = isGolden;
    }

    public void Explode(float delay) => gameObject.SetActive(false);

    // Back in a hand: out of the game's active discs and its owner's thrown ones.
    public void GetPickedUp(bool byOwner)
    {
        movement = Movement.Held;
        Singleton<GameManager>.Instance?.activeDiscs.Remove(this);
        DiscOwner?.thrownDiscs.Remove(this);
        gameObject.Recycle();
    }

    private void SetDiscColors(Color color, bool flash) => discColorPublic = color;

    private void RemoveTrail() { }

    private void AddTrail() { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    protected void CollisionEnter2D(Vector2 normal, Collider2D collider) { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void FixedUpdate() { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void MultiDiscBurst() { }
}

public class Grenade : MonoBehaviour
{
    public Disc? parentDisc;
    public Player? discOwner;

    // The grenade blows where it is: an explosion of its thrower's joins the game's active
    // explosives, and the grenade is spent.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Explode()
    {
        GameManager? gm = Singleton<GameManager>.Instance;
        if (gm?.explosionPrefab != null)
        {
            Explosion boom = ObjectPoolExtensions.Spawn(gm.explosionPrefab, transform.position, Quaternion.identity);
            boom.owner = discOwner;
            gm.activeExplosives.Add(boom.gameObject);
        }
        gameObject.SetActive(false);
    }
}

public class Explosion : MonoBehaviour
{
    public Player? owner;
    public bool isFireExplosion;
    public bool isMini;

    public void Init(bool mini) => isMini = mini;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void KillPlayersInRange() { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void WobbleInteractiveObstaclesInRange() { }
}

public class Powerup : MonoBehaviour
{
    public PowerupType power;
    public InterpolatedTransform? interpolatedTransform;

    public void GetCollected(Player player) => gameObject.SetActive(false);
}

public class ImpactLine : MonoBehaviour
{
    public void Play(Color color) { }
}

public class RicochetVFX : MonoBehaviour
{
    public void Emit(Color color, float angle) { }
}

public static class ObjectPoolExtensions
{
    public static T Spawn<T>(T prefab, Vector3 position, Quaternion rotation) where T : Component
    {
        T spawned = Object.Instantiate(prefab, position, rotation);
        spawned.gameObject.SetActive(true);
        return spawned;
    }

    public static GameObject Spawn(GameObject prefab, Vector3 position, Quaternion rotation)
    {
        GameObject spawned = Object.Instantiate(prefab, position, rotation);
        spawned.SetActive(true);
        return spawned;
    }

    public static void Recycle(this GameObject obj) => Object.Destroy(obj);
}
