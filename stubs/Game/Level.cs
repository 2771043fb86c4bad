// Stand-in for the game: the level and its objects (floors, obstacles, plants, switches, teleportals),
// with only what BoomOnline calls. Plain state holders: nothing falls, moves or grows by itself.
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>
/// Level objects here only record state: starting a fall sets the fall state, a destructible
/// obstacle deactivates its game object once its remaining hits count down to zero, a cut plant and
/// a struck wobbly obstacle set their own flags, and a teleportal flash stores its color.
/// </summary>
public class LevelAsset : Object
{
    public enum Complexity { Practice, Easy, Normal }

    public Complexity complexity;
    public string path = "";
    public List<SettingsManager.MatchType> supportedMatchTypes = new();
}

public class Level : MonoBehaviour
{
    public bool isDarkLevel;
    public bool isFallingApart;
    public GameObject? lightingRigDay;
    public GameObject? lightingRigNight;
    public List<Transform> playerSpawnPoints = new();
    public MovingFloor[] allMovingFloors = new MovingFloor[0];
    public MovingObstacle[] allMovingObstacles = new MovingObstacle[0];
    public FallingFloor[] allFallingFloors = new FallingFloor[0];
    public Switch[] allSwitches = new Switch[0];
    public Teleportal[] allTeleportals = new Teleportal[0];
    public List<InteractiveObstacle> allInteractiveObstacles = new();
    public List<FallingFloor> fallingFloorPlaylist = new();
    private float stormTimer;
    private float[] stormDurations = { 20f, 40f };

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Init() { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ShuffleSpawnPoints(List<Transform> spawnPoints) { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private IEnumerator LightningStrike() { yield break; }

    private void SetAmbientDark() => isDarkLevel = true;

    private void SetAmbientLight() => isDarkLevel = false;
}

public class LevelProcedural : Level
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void GenerateNewLevel() { }
}

public class FallingFloor : MonoBehaviour
{
    public enum FallState { none, Shaking, Crumbling, falling, Fallen, fallenApart }

    public FallState fallState;
    public GameObject? floor;
    public Renderer? floorRenderer;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void StartFalling() => fallState = FallState.falling;
}

public class TrapFloor : MonoBehaviour
{
    public enum FallState { none, falling }

    public FallState fallState;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void StartFalling() => fallState = FallState.falling;
}

public struct PositionRotation
{
    public Vector3 position;
    public float rotation;
}

public class MovingFloor : MonoBehaviour
{
    public enum MovementType { Loop, PingPong, Reactive }

    public int posIndex;
    public PositionRotation[] positionRotations = new PositionRotation[0];
    public MovementType movementType;

    [MethodImpl(MethodImplOptions.NoInlining)]
    protected void FixedUpdate() { }
}

public class MovingFloorReactive : MovingFloor
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    protected new void FixedUpdate() { }
}

public class MovingObstacle : MonoBehaviour
{
    public enum MovementState { Idle, Move }

    public MovementState movementState;
    public bool randomizedStart;
    public bool isRotatingObstacle;
    public Vector3[] positions = new Vector3[0];
    public Player? moveOwner;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Start() { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void FixedUpdate() { }
}

public class InteractiveObstacle : MonoBehaviour
{
    public enum ObstacleMaterial { wood, leaf, indestructibleMetal, woodPlus, stone }

    public ObstacleMaterial obstacleMaterial;

    public virtual void Interact(Vector2 force) { }
}

public class DestructableObstacle : InteractiveObstacle
{
    public int hitsLeft = 3;

    // A hit by a player or a disc.
    public override void Interact(Vector2 force) => TakeDamage(force);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void TakeDamage(Vector2 force)
    {
        if (hitsLeft > 0 && --hitsLeft == 0) gameObject.SetActive(false);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void TakeSinkDamage() => TakeDamage(Vector2.zero);
}

public class WobblyObstacle : InteractiveObstacle
{
    private bool isAtRest = true;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void Interact(Vector2 force) => isAtRest = false;
}

public class AnimatedObstacle : InteractiveObstacle
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void Interact(Vector2 force) { }
}

public class ExpressiveObstacle : InteractiveObstacle
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void Interact(Vector2 force) { }
}

public class Plant : MonoBehaviour
{
    private bool isCut;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Cut(bool spawnLeafLitter) => isCut = true;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CatchFire() { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnTriggerStay2D(Collider2D collider) { }
}

public class Switch : MonoBehaviour
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Activate(Actor activator) { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnTriggerEnter2D(Collider2D collider) { }
}

public class Teleportal : MonoBehaviour
{
    public Teleportal? exit;
    public Color lastFlashColor;

    public void Flash(Color color) => lastFlashColor = color;

    // What enters a teleportal comes out of its exit.
    internal static void SendThrough(Collider2D collider, Transform traveller)
    {
        Teleportal? portal = collider.CompareTag("Teleportal") ? collider.GetComponent<Teleportal>() : null;
        if (portal?.exit != null) traveller.position = portal.exit.transform.position;
    }
}
