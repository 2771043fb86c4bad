using System;
using BoomNet;

namespace BoomOnline
{
    /// <summary>
    /// One synced power-up. NetId is host-assigned so every client can reference the same instance when
    /// it collects or when the host despawns it. FloorId is which floor the pickup sits on.
    /// </summary>
    public sealed class PowerupSpawned : IMessage
    {
        internal ushort NetId;
        internal float PosX;
        internal float PosY;
        /// <summary>
        /// 255 is the default floor id when none is set by the sender.
        /// </summary>
        internal byte FloorId = 255;

        public void Write(PacketWriter w)
        {
            w.WriteUShort(NetId);
            w.WriteFloat(PosX);
            w.WriteFloat(PosY);
            w.WriteByte(FloorId);
        }

        public void Read(PacketReader r)
        {
            NetId = r.ReadUShort();
            PosX = r.ReadFloat();
            PosY = r.ReadFloat();
            FloorId = r.ReadByte();
        }
    }

    public sealed class PowerupCollected : IMessage
    {
        internal ushort NetId;
        internal byte Player;
        internal ushort Powerup;

        public void Write(PacketWriter w) { w.WriteUShort(NetId); w.WriteByte(Player); w.WriteUShort(Powerup); }
        public void Read(PacketReader r) { NetId = r.ReadUShort(); Player = r.ReadByte(); Powerup = r.ReadUShort(); }
    }

    public sealed class PowerupDespawned : IMessage
    {
        internal ushort NetId;
        public void Write(PacketWriter w) => w.WriteUShort(NetId);
        public void Read(PacketReader r) => NetId = r.ReadUShort();
    }

    /// <summary>
    /// A client-local powerup the client wants to spawn. The host receives it and raises
    /// SpawnRequestReceived so it can be turned into a normal PowerupSpawned.
    /// </summary>
    public sealed class PowerupSpawnRequest : IMessage
    {
        internal float PosX;
        internal float PosY;
        internal ushort Powerup;

        public void Write(PacketWriter w) { w.WriteFloat(PosX); w.WriteFloat(PosY); w.WriteUShort(Powerup); }
        public void Read(PacketReader r) { PosX = r.ReadFloat(); PosY = r.ReadFloat(); Powerup = r.ReadUShort(); }
    }

    /// <summary>
    /// Host-authoritative power-up lifecycle. The host assigns net ids and broadcasts spawns, collections
    /// and despawns; clients raise events for each so the game can add, consume or remove its local
    /// pickups keyed by netId. Clients send spawn requests, which the host surfaces as an event.
    /// </summary>
    public sealed class PowerupSyncManager
    {
        private readonly BoomNet.MessageRouter _router;
        private readonly bool _isHost;
        private readonly Action<string> _log;
        private ushort _nextNetId = 1;

        public event Action<int, float, float, byte> PowerupAdded;
        public event Action<int, int, ushort> PowerupCollectedReceived;
        public event Action<int> PowerupRemoved;
        public event Action<float, float, ushort> SpawnRequestReceived;

        public PowerupSyncManager(BoomNet.MessageRouter router, bool isHost, Action<string> log = null)
        {
            _router = router ?? throw new ArgumentNullException(nameof(router));
            _isHost = isHost;
            _log = log;

            // Message ids 43 to 46 are fixed on the wire; host and clients must register the same
            // ids for the same types.
            router.Register<PowerupSpawned>(43, BoomNet.Channel.Events);
            router.Register<PowerupCollected>(44, BoomNet.Channel.Events);
            router.Register<PowerupDespawned>(45, BoomNet.Channel.Events);
            router.Register<PowerupSpawnRequest>(46, BoomNet.Channel.Events);

            // Each side listens only for what the other side sends: the host for spawn requests,
            // clients for spawns, collections and despawns.
            if (isHost)
            {
                router.On<PowerupSpawnRequest>((_, m) => SpawnRequestReceived?.Invoke(m.PosX, m.PosY, m.Powerup));
            }
            else
            {
                router.On<PowerupSpawned>((_, m) => PowerupAdded?.Invoke(m.NetId, m.PosX, m.PosY, m.FloorId));
                router.On<PowerupCollected>((_, m) => PowerupCollectedReceived?.Invoke(m.NetId, m.Player, m.Powerup));
                router.On<PowerupDespawned>((_, m) => PowerupRemoved?.Invoke(m.NetId));
            }
        }

        /// <summary>
        /// Unlike the other host methods this one does not check _isHost.
        /// </summary>
        internal ushort HostSpawn(float x, float y, byte floorId)
        {
            // Ids start at 1 and skip 0 when the counter wraps, so 0 is never handed out; after
            // 65535 spawns, ids are reused from 1.
            ushort id = _nextNetId++;
            if (_nextNetId == 0) _nextNetId = 1;
            _router.Broadcast(new PowerupSpawned { NetId = id, PosX = x, PosY = y, FloorId = floorId });
            return id;
        }

        /// <summary>
        /// Rebroadcasts a spawn under an existing id, so clients see a new position or floor for
        /// the same pickup.
        /// </summary>
        internal void HostReplace(ushort id, float x, float y, byte floorId)
        {
            if (!_isHost) return;
            _router.Broadcast(new PowerupSpawned { NetId = id, PosX = x, PosY = y, FloorId = floorId });
        }

        internal void HostCollect(ushort netId, int player, ushort powerup)
        {
            if (!_isHost) return;
            // The player index is narrowed to one byte, so only values 0 to 255 arrive intact.
            _router.Broadcast(new PowerupCollected { NetId = netId, Player = (byte)player, Powerup = powerup });
        }

        internal void HostDespawn(ushort netId)
        {
            if (!_isHost) return;
            _router.Broadcast(new PowerupDespawned { NetId = netId });
        }

        internal void SendSpawnRequest(float x, float y, ushort powerup)
        {
            // Only clients ask; the host spawns directly with HostSpawn.
            if (_isHost) return;
            _router.Broadcast(new PowerupSpawnRequest { PosX = x, PosY = y, Powerup = powerup });
        }
    }
}
