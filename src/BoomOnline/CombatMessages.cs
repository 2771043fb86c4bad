/*
 * Defines the combat and emote messages that CombatManager builds, registers under fixed ids and
 * relays between host and clients. Each type implements IMessage with a Write and a Read that
 * handle the same fields in the same order, because Read takes values purely by position; changing
 * one side without the other shifts every later value. Player references are single bytes that
 * CombatManager fills from (byte) casts of int global indices, so only indices 0 to 255 arrive
 * intact.
 */
using BoomNet;

namespace BoomOnline
{
    /// <summary>
    /// Melee + death sync: the host broadcasts the death itself once a kill resolves, and each
    /// client spawns the matching visual death event without recomputing any of the game's death logic.
    /// </summary>
    public sealed class PlayerKilled : IMessage
    {
        /// <summary>
        /// Victim and Killer come from BroadcastKill's global indices, and a client hands them,
        /// Death and the position straight to KillReceived without further checks.
        /// </summary>
        internal byte Victim;
        internal byte Killer;
        internal byte Death;
        internal float PosX;
        internal float PosY;

        public void Write(PacketWriter w)
        {
            w.WriteByte(Victim);
            w.WriteByte(Killer);
            w.WriteByte(Death);
            w.WriteFloat(PosX);
            w.WriteFloat(PosY);
        }

        /// <summary>
        /// Reads back in Write's order: three bytes, then the two position floats.
        /// </summary>
        public void Read(PacketReader r)
        {
            Victim = r.ReadByte();
            Killer = r.ReadByte();
            Death = r.ReadByte();
            PosX = r.ReadFloat();
            PosY = r.ReadFloat();
        }
    }

    /// <summary>
    /// A melee weapon-class swing by the given attacker.
    /// </summary>
    public sealed class MeleeSwing : IMessage
    {
        /// <summary>
        /// The same type goes both ways. A client's SendSwing reaches the host's OnMeleeSwing and
        /// raises SwingReceived, while the host's BroadcastSwing reaches the clients'
        /// OnMeleeSwingFx and raises the FX-only SwingFxReceived.
        /// </summary>
        internal byte Attacker;
        public void Write(PacketWriter w) { w.WriteByte(Attacker); }
        public void Read(PacketReader r) { Attacker = r.ReadByte(); }
    }

    /// <summary>
    /// A weapon clash - one player's melee disc met another's mid-swing. The host relays the
    /// contact point to every client.
    /// </summary>
    public sealed class MeleeClash : IMessage
    {
        internal byte Actor;
        internal float PosX;
        internal float PosY;
        /// <summary>
        /// Spark is forwarded unchanged as the last argument of ClashReceived on clients.
        /// </summary>
        internal bool Spark;

        public void Write(PacketWriter w)
        {
            w.WriteByte(Actor);
            w.WriteFloat(PosX);
            w.WriteFloat(PosY);
            w.WriteBool(Spark);
        }

        public void Read(PacketReader r)
        {
            Actor = r.ReadByte();
            PosX = r.ReadFloat();
            PosY = r.ReadFloat();
            Spark = r.ReadBool();
        }
    }

    /// <summary>A weapon knocked out of a player's hands.</summary>
    public sealed class DisarmFx : IMessage
    {
        /// <summary>
        /// Unlike most messages here, DisarmFx is built by the caller and passed whole to
        /// BroadcastDisarm, which drops a null instance instead of sending it.
        /// </summary>
        internal byte Victim;
        internal byte Disarmer;
        internal float PosX;
        internal float PosY;
        /// <summary>
        /// The direction pair follows the position pair, and both are written as independent
        /// floats; nothing here normalizes the direction.
        /// </summary>
        internal float DirX;
        internal float DirY;
        internal bool HadWeapon;

        public void Write(PacketWriter w)
        {
            w.WriteByte(Victim);
            w.WriteByte(Disarmer);
            w.WriteFloat(PosX);
            w.WriteFloat(PosY);
            w.WriteFloat(DirX);
            w.WriteFloat(DirY);
            w.WriteBool(HadWeapon);
        }

        public void Read(PacketReader r)
        {
            Victim = r.ReadByte();
            Disarmer = r.ReadByte();
            PosX = r.ReadFloat();
            PosY = r.ReadFloat();
            DirX = r.ReadFloat();
            DirY = r.ReadFloat();
            HadWeapon = r.ReadBool();
        }
    }

    /// <summary>A shield break/regen visual for a player.</summary>
    public sealed class ShieldFx : IMessage
    {
        internal byte Player;
        /// <summary>
        /// Kind is a raw byte taken from BroadcastShieldFx's caller and passed unchanged to
        /// ShieldFxReceived inside the message.
        /// </summary>
        internal byte Kind;

        public void Write(PacketWriter w)
        {
            w.WriteByte(Player);
            w.WriteByte(Kind);
        }

        public void Read(PacketReader r)
        {
            Player = r.ReadByte();
            Kind = r.ReadByte();
        }
    }

    /// <summary>A shield-protected counter-disarm of a swinging player.</summary>
    public sealed class MeleeDeflectFx : IMessage
    {
        /// <summary>
        /// Like DisarmFx, this instance is built by the caller and sent whole by
        /// BroadcastMeleeDeflect, which drops a null.
        /// </summary>
        internal byte Swinger;
        internal float PosX;
        internal float PosY;
        internal float DirX;
        internal float DirY;

        public void Write(PacketWriter w)
        {
            w.WriteByte(Swinger);
            w.WriteFloat(PosX);
            w.WriteFloat(PosY);
            w.WriteFloat(DirX);
            w.WriteFloat(DirY);
        }

        public void Read(PacketReader r)
        {
            Swinger = r.ReadByte();
            PosX = r.ReadFloat();
            PosY = r.ReadFloat();
            DirX = r.ReadFloat();
            DirY = r.ReadFloat();
        }
    }

    /// <summary>A Bomb/Mini detonation with its signature effect.</summary>
    public sealed class ExplosionFx : IMessage
    {
        internal byte Owner;
        internal float PosX;
        internal float PosY;
        internal byte Kind;
        /// <summary>
        /// Mini is the last value read, and the whole instance reaches clients as one object
        /// through ExplosionReceived.
        /// </summary>
        internal bool Mini;

        public void Write(PacketWriter w)
        {
            w.WriteByte(Owner);
            w.WriteFloat(PosX);
            w.WriteFloat(PosY);
            w.WriteByte(Kind);
            w.WriteBool(Mini);
        }

        public void Read(PacketReader r)
        {
            Owner = r.ReadByte();
            PosX = r.ReadFloat();
            PosY = r.ReadFloat();
            Kind = r.ReadByte();
            Mini = r.ReadBool();
        }
    }

    /// <summary>A downed body's revive countdown.</summary>
    public sealed class ReviveTick : IMessage
    {
        /// <summary>
        /// CombatManager registers this message alone on Channel.State; the others use
        /// Channel.Events. Corpse and Timer are passed to ReviveTickReceived.
        /// </summary>
        internal byte Corpse;
        internal float Timer;

        public void Write(PacketWriter w)
        {
            w.WriteByte(Corpse);
            w.WriteFloat(Timer);
        }

        public void Read(PacketReader r)
        {
            Corpse = r.ReadByte();
            Timer = r.ReadFloat();
        }
    }

    /// <summary>A completed revive: position and remaining discs.</summary>
    public sealed class PlayerAlive : IMessage
    {
        internal byte Player;
        internal byte Kind;
        internal float PosX;
        internal float PosY;
        /// <summary>
        /// Discs holds the remaining disc count from BroadcastPlayerAlive, stored as a byte, so 0
        /// to 255.
        /// </summary>
        internal byte Discs;

        public void Write(PacketWriter w)
        {
            w.WriteByte(Player);
            w.WriteByte(Kind);
            w.WriteFloat(PosX);
            w.WriteFloat(PosY);
            w.WriteByte(Discs);
        }

        public void Read(PacketReader r)
        {
            Player = r.ReadByte();
            Kind = r.ReadByte();
            PosX = r.ReadFloat();
            PosY = r.ReadFloat();
            Discs = r.ReadByte();
        }
    }

    /// <summary>A Bullet evaporation reveal.</summary>
    public sealed class EvaporateFx : IMessage
    {
        /// <summary>
        /// Player is the only payload, and clients raise EvaporateReceived with it.
        /// </summary>
        internal byte Player;
        public void Write(PacketWriter w) { w.WriteByte(Player); }
        public void Read(PacketReader r) { Player = r.ReadByte(); }
    }

    /// <summary>A Push-Back ground slam.</summary>
    public sealed class PushSlamFx : IMessage
    {
        /// <summary>
        /// Carries no player index, only the slam centre passed to PushSlamReceived.
        /// </summary>
        internal float PosX;
        internal float PosY;

        public void Write(PacketWriter w)
        {
            w.WriteFloat(PosX);
            w.WriteFloat(PosY);
        }

        public void Read(PacketReader r)
        {
            PosX = r.ReadFloat();
            PosY = r.ReadFloat();
        }
    }

    /// <summary>A confirmed Boss-Push fall.</summary>
    public sealed class FallStarted : IMessage
    {
        /// <summary>
        /// Victim and position are passed to FallStartedReceived in this same order.
        /// </summary>
        internal byte Victim;
        internal float PosX;
        internal float PosY;

        public void Write(PacketWriter w)
        {
            w.WriteByte(Victim);
            w.WriteFloat(PosX);
            w.WriteFloat(PosY);
        }

        public void Read(PacketReader r)
        {
            Victim = r.ReadByte();
            PosX = r.ReadFloat();
            PosY = r.ReadFloat();
        }
    }

    /// <summary>A Taunt emote.</summary>
    public sealed class TauntFx : IMessage
    {
        /// <summary>
        /// Unlike the host-only effects, this message is handled on every peer. Each receiver
        /// raises TauntReceived, and a host that receives one from a client rebroadcasts a fresh
        /// copy with the same Actor and Hero.
        /// </summary>
        internal byte Actor;
        internal bool Hero;

        public void Write(PacketWriter w)
        {
            w.WriteByte(Actor);
            w.WriteBool(Hero);
        }

        public void Read(PacketReader r)
        {
            Actor = r.ReadByte();
            Hero = r.ReadBool();
        }
    }

    /// <summary>A Skull emote.</summary>
    public sealed class SkullEmoteFx : IMessage
    {
        /// <summary>
        /// Follows the same receive-and-rebroadcast path as TauntFx, through SkullReceived.
        /// </summary>
        internal byte Actor;
        public void Write(PacketWriter w) { w.WriteByte(Actor); }
        public void Read(PacketReader r) { Actor = r.ReadByte(); }
    }
}
