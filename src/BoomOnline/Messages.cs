/*
 * Defines BoomOnline's one-byte message ids together with the enums and plain structs its messages
 * carry: player state bits, button bits, world object kinds, effect kinds, revive kinds, loadouts,
 * awards, cell edits and round scores. The ids start at BoomNet's application base, so they never
 * overlap the transport's reserved handshake ids. Every internal enum here is byte-backed, so each
 * value fits one byte.
 */
using System;

namespace BoomOnline
{
    /// <summary>
    /// Ids run from 0x10 to 0x5F with no gaps, so the next new message would take 0x60, and a byte
    /// leaves room up to 0xFF.
    /// </summary>
    internal static class MsgId
    {
        public const byte Heartbeat = 0x10; // same value as BoomNet.ReservedMessageId.AppBase

        // control
        public const byte SlotRequest = 0x11;
        public const byte SlotAssigned = 0x12;
        public const byte SlotUpdate = 0x13;
        public const byte SlotRelease = 0x14;
        public const byte RosterDelta = 0x15;
        public const byte RosterSnapshot = 0x16;
        public const byte MatchStart = 0x17;

        // per-tick
        public const byte PlayerState = 0x18;
        public const byte StateSnapshot = 0x19;

        // events
        public const byte PlayerKilled = 0x1A;
        public const byte MeleeSwing = 0x1B;
        public const byte ThrowEvent = 0x1C;

        public const byte DiscSpawned = 0x1D;
        public const byte DiscSnapshot = 0x1E;
        public const byte DiscDespawned = 0x1F;
        public const byte DiscCount = 0x20;
        public const byte MeleeClash = 0x21;
        public const byte DiscImpact = 0x22;
        public const byte DisarmFx = 0x23;
        public const byte ShieldFx = 0x24;
        public const byte MeleeDeflectFx = 0x25;
        public const byte DiscBounce = 0x26;
        public const byte CellSync = 0x27;
        public const byte ExplosionFx = 0x28;
        public const byte MultiBurstFx = 0x29;
        public const byte TeleportDisc = 0x2A;
        public const byte PowerupSpawned = 0x2B;
        public const byte PowerupCollected = 0x2C;
        public const byte PowerupDespawned = 0x2D;
        public const byte PowerupSpawnRequest = 0x2E;
        public const byte WorldSnapshot = 0x2F;
        public const byte WorldFell = 0x30;
        public const byte WorldStateSnapshot = 0x31;
        public const byte WorldSwitch = 0x32;
        public const byte WorldShrinkBounds = 0x33;
        public const byte WorldShrinkTick = 0x34;
        public const byte WorldShrinkStop = 0x35;
        public const byte WorldWeather = 0x36;
        public const byte WorldLightning = 0x37;
        public const byte DecoySpawnRequest = 0x38;
        public const byte DecoySpawned = 0x39;
        public const byte DecoySnapshot = 0x3A;
        public const byte DecoyDespawned = 0x3B;
        public const byte TeleportalUsed = 0x3C;
        public const byte RoundEnd = 0x3D;
        public const byte RoundStart = 0x3E;
        public const byte MatchEnd = 0x3F;
        public const byte Rematch = 0x40;
        public const byte MatchQuit = 0x41;
        public const byte MatchPlaylist = 0x42;
        public const byte MachineHello = 0x43;
        public const byte MachinePresence = 0x44;
        public const byte Kicked = 0x45;

        // ping
        public const byte PingProbe = 0x46;
        public const byte PingEcho = 0x47;
        public const byte PingReport = 0x48;
        public const byte RoomClosed = 0x49;
        public const byte PeerGoodbye = 0x4A;
        public const byte TeamsShow = 0x4B;
        public const byte TeamsHide = 0x4C;
        public const byte ReviveTick = 0x4D;
        public const byte PlayerAlive = 0x4E;
        public const byte MatchResumeGo = 0x4F;
        public const byte RoundArm = 0x50;
        public const byte RoundGo = 0x51;

        // match lifecycle and room flow
        public const byte RoomFlow = 0x52;
        public const byte RoomInfo = 0x53;
        public const byte MatchQuitToLobby = 0x54;
        public const byte PowerLoadouts = 0x55;
        public const byte MoveToRoom = 0x56;

        public const byte ObstacleHit = 0x57;
        public const byte PlantCut = 0x58;
        public const byte EvaporateFx = 0x59;
        public const byte WobbleFx = 0x5A;
        public const byte PushSlamFx = 0x5B;
        public const byte FallStarted = 0x5C;
        public const byte TauntFx = 0x5D;
        public const byte MatchAwards = 0x5E;
        public const byte SkullEmoteFx = 0x5F;
    }

    /// <summary>
    /// Offline is the zero value, so a default or uninitialized NetRole reads as Offline.
    /// </summary>
    public enum NetRole
    {
        Offline = 0,
        Host = 1,
        Client = 2,
    }

    public static class PluginInfo
    {
        public const string Guid = "com.boomfu.online";
        public const string Name = "BoomOnline";
        public const string Version = "0.1.0";
    }

    /// <summary>
    /// All eight bits are taken (Dashing = 1 through Teleported = 128), so one byte holds any
    /// combination, e.g. Stunned | Burning = 2 + 8 = 10; a ninth flag would not fit.
    /// </summary>
    [Flags]
    internal enum StateFlags : byte
    {
        None = 0,
        Dashing = 1 << 0,
        Stunned = 1 << 1,
        Shielded = 1 << 2,
        Burning = 1 << 3,
        Invulnerable = 1 << 4,
        Slimed = 1 << 5,
        Frozen = 1 << 6,
        Teleported = 1 << 7,
    }

    /// <summary>
    /// Only bit 3 is named, so test it by masking: (buttons &amp; ThrowHeld) != 0 is true for 8 or
    /// 9 but false for 7.
    /// </summary>
    [Flags]
    internal enum StateButtons : byte
    {
        None = 0,
        ThrowHeld = 1 << 3,
    }

    /// <summary>
    /// MovingFloor is zero and therefore the default kind.
    /// </summary>
    internal enum WorldObjKind : byte
    {
        MovingFloor = 0,
        TrapFloor = 1,
        FallingFloor = 2,
        MovingObstacle = 3,
    }

    public enum RoomSearchDistance
    {
        Close = 0,
        Default = 1,
        Far = 2,
        Worldwide = 3,
    }

    internal enum ExplosionKind : byte
    {
        Normal = 0,
        Fire = 1,
        Freeze = 2,
    }

    internal enum ShieldFxKind : byte
    {
        On = 0,
        Hit = 1,
        HitBreak = 2,
    }

    internal enum AliveKind : byte
    {
        Revive = 0,
        Respawn = 1,
    }

    /// <summary>
    /// Copying this struct copies the History array reference, so copies share the same elements; a
    /// default value has a null History.
    /// </summary>
    public struct PlayerLoadout
    {
        public byte Global;
        public uint ActiveFlags;
        public ushort[] History;
    }

    /// <summary>
    /// As with PlayerLoadout, AwardIds is shared between copies and is null in a default value.
    /// </summary>
    public struct PlayerAwards
    {
        public byte Global;
        public byte[] AwardIds;
    }

    /// <summary>
    /// Radius is a byte, so it ranges 0 to 255; Type and Radius take one byte each while X and Y
    /// are floats.
    /// </summary>
    internal struct CellRemove
    {
        public byte Type;
        public float X;
        public float Y;
        public byte Radius;
    }

    internal struct CellAdd
    {
        public byte Type;
        public float X;
        public float Y;
        public float Duration;
    }

    /// <summary>
    /// Each count is a byte capped at 255; in C#'s default unchecked arithmetic, adding 1 to 255
    /// wraps it to 0.
    /// </summary>
    public struct RoundScore
    {
        public byte RowId;
        public byte Points;
        public byte Suicides;
        public byte TeamKills;
    }
}

namespace BoomOnline.Slots
{
    /// <summary>
    /// Byte-backed like the internal enums; Human is zero, so a default slot type is Human.
    /// </summary>
    public enum SlotType : byte
    {
        Human = 0,
        Bot = 1,
    }
}
