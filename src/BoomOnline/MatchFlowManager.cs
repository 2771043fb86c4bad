using System;
using BoomNet;

namespace BoomOnline
{
    /// <summary>
    /// Per-round flow and match end on the control channel. The host broadcasts round end/start,
    /// match end, rematch, quit, playlist, round-go, power loadouts and awards; clients raise the
    /// matching events. Clients report round-ready arms, which the host raises as RoundArmReceived.
    /// </summary>
    public sealed class MatchFlowManager
    {
        private readonly MessageRouter _router;
        private readonly bool _isHost;
        private readonly Action<string> _log;

        /// <summary>Client: the host ended the round.</summary>
        public event Action<RoundEnd> RoundEndReceived;

        /// <summary>Client: next round begins with this seed.</summary>
        public event Action<RoundStart> RoundStartReceived;

        /// <summary>Client: the match is over.</summary>
        public event Action<MatchEnd> MatchEndReceived;

        /// <summary>Client: full-match restart (next seed).</summary>
        public event Action<Rematch> RematchReceived;

        /// <summary>Client: the host quit the current match at round <c>RoundNumber</c>.</summary>
        public event Action<MatchQuit> MatchQuitReceived;

        /// <summary>Client: the host returned to the lobby.</summary>
        public event Action<MatchQuitToLobby> MatchQuitToLobbyReceived;

        /// <summary>Client: the host's level playlist (<c>LevelIndices</c>).</summary>
        public event Action<MatchPlaylist> MatchPlaylistReceived;

        /// <summary>Client: late/reconnect resume — match in progress at the host's current <c>RoundNumber</c>.</summary>
        public event Action<MatchResumeGo> MatchResumeReceived;

        /// <summary>Host: this client armed the given round (connection, round).</summary>
        public event Action<int, byte> RoundArmReceived;

        /// <summary>Client: the host has every client armed for this round.</summary>
        public event Action<RoundGo> RoundGoReceived;

        /// <summary>Client: authoritative per-slot power loadouts.</summary>
        public event Action<PowerLoadouts> PowerLoadoutsReceived;

        /// <summary>Client: per-slot end-of-match achievement awards.</summary>
        public event Action<MatchAwards> MatchAwardsReceived;

        /// <summary>
        /// Every message type is registered on both sides so ids match, but handlers are attached
        /// only for the side that receives the message.
        /// </summary>
        public MatchFlowManager(MessageRouter router, bool isHost, Action<string> log = null)
        {
            _router = router ?? throw new ArgumentNullException(nameof(router));
            _isHost = isHost;
            _log = log;
            // These ids are the wire identity of each type and must agree on host and every
            // client; a changed id breaks compatibility with peers that still use the old one.
            router.Register<RoundEnd>(61, Channel.Control);
            router.Register<RoundStart>(62, Channel.Control);
            router.Register<MatchEnd>(63, Channel.Control);
            router.Register<Rematch>(64, Channel.Control);
            router.Register<MatchQuit>(65, Channel.Control);
            router.Register<MatchQuitToLobby>(84, Channel.Control);
            router.Register<MatchPlaylist>(66, Channel.Control);
            router.Register<MatchResumeGo>(79, Channel.Control);
            router.Register<RoundArm>(80, Channel.Control);
            router.Register<RoundGo>(81, Channel.Control);
            router.Register<PowerLoadouts>(85, Channel.Control);
            router.Register<MatchAwards>(94, Channel.Control);
            // Clients only listen for host broadcasts; the host ignores them because it never
            // attaches these handlers.
            if (!isHost)
            {
                // The connection argument is dropped because every client message here comes from
                // the host.
                router.On<RoundEnd>((c, m) => RoundEndReceived?.Invoke(m));
                router.On<RoundStart>((c, m) => RoundStartReceived?.Invoke(m));
                router.On<MatchEnd>((c, m) => MatchEndReceived?.Invoke(m));
                router.On<Rematch>((c, m) => RematchReceived?.Invoke(m));
                router.On<MatchQuit>((c, m) => MatchQuitReceived?.Invoke(m));
                router.On<MatchQuitToLobby>((c, m) => MatchQuitToLobbyReceived?.Invoke(m));
                router.On<MatchPlaylist>((c, m) => MatchPlaylistReceived?.Invoke(m));
                router.On<MatchResumeGo>((c, m) => MatchResumeReceived?.Invoke(m));
                router.On<RoundGo>((c, m) => RoundGoReceived?.Invoke(m));
                router.On<PowerLoadouts>((c, m) => PowerLoadoutsReceived?.Invoke(m));
                router.On<MatchAwards>((c, m) => MatchAwardsReceived?.Invoke(m));
            }
            else
            {
                // round-ready gate: record which client armed, then let MatchFlow decide
                router.On<RoundArm>((c, m) => RoundArmReceived?.Invoke(c, m.Round));
            }
        }

        /// <summary>
        /// Each send method checks its role, so a call on the wrong side does nothing instead of
        /// sending.
        /// </summary>
        internal void BroadcastRoundEnd(RoundEnd msg) { if (_isHost) _router.Broadcast(msg); }
        internal void BroadcastRoundStart(RoundStart msg) { if (_isHost) _router.Broadcast(msg); }
        internal void BroadcastMatchEnd(MatchEnd msg) { if (_isHost) _router.Broadcast(msg); }
        internal void BroadcastMatchAwards(MatchAwards msg) { if (_isHost) _router.Broadcast(msg); }
        internal void BroadcastRematch(Rematch msg) { if (_isHost) _router.Broadcast(msg); }

        /// <summary>Host → clients: the current match is quit.</summary>
        internal void BroadcastMatchQuit(MatchQuit msg) { if (_isHost) _router.Broadcast(msg); }
        /// <summary>Host → clients: return to the lobby.</summary>
        internal void BroadcastMatchQuitToLobby() { if (_isHost) _router.Broadcast(new MatchQuitToLobby()); }
        /// <summary>Host: the level playlist (<c>LevelIndices</c>).</summary>
        internal void BroadcastMatchPlaylist(MatchPlaylist msg) { if (_isHost) _router.Broadcast(msg); }
        /// <summary>Host: point-to-point late/reconnect resume.</summary>
        internal void SendMatchResume(int conn, MatchResumeGo msg) { if (_isHost) _router.Send(conn, msg); }
        /// <summary>Host→all: slot loadouts.</summary>
        internal void BroadcastPowerLoadouts(PowerLoadouts msg) { if (_isHost) _router.Broadcast(msg); }
        /// <summary>Host: a single client learns the slot loadouts.</summary>
        internal void SendPowerLoadouts(int conn, PowerLoadouts msg) { if (_isHost) _router.Send(conn, msg); }
        /// <summary>Client → host: this client armed its current round.</summary>
        internal void SendRoundArm(byte round) { if (!_isHost) _router.Broadcast(new RoundArm { Round = round }); }
        /// <summary>Host: every client armed — proceed to round <c>round</c>.</summary>
        internal void BroadcastRoundGo(byte round) { if (_isHost) _router.Broadcast(new RoundGo { Round = round }); }
        /// <summary>Host: point-to-point round go for a single client.</summary>
        internal void SendRoundGo(int conn, byte round) { if (_isHost) _router.Send(conn, new RoundGo { Round = round }); }
    }

    public sealed class RoundEnd : BoomNet.IMessage
    {
        public byte RoundNumber;
        /// <summary>
        /// Scores and Winners default to empty arrays so Write never meets a null on a freshly
        /// built message.
        /// </summary>
        public RoundScore[] Scores = Array.Empty<RoundScore>();
        public bool MatchOver;
        public byte[] Winners = Array.Empty<byte>();

        public void Write(BoomNet.PacketWriter w)
        {
            w.WriteByte(RoundNumber);
            // MatchOver is written before the score block, while the field declarations put it
            // after; Read follows the wire order, not the declaration order.
            w.WriteBool(MatchOver);
            // Row count is one byte, so more than 255 rows wrap; each row is four bytes, so 3 rows
            // add 12 bytes.
            w.WriteByte((byte)Scores.Length);
            for (int i = 0; i < Scores.Length; i++)
            {
                w.WriteByte(Scores[i].RowId);
                // Points, Suicides and TeamKills each fit in one byte, so values above 255 wrap on
                // the wire.
                w.WriteByte(Scores[i].Points);
                w.WriteByte(Scores[i].Suicides);
                w.WriteByte(Scores[i].TeamKills);
            }
            // Winners is length-prefixed by one byte after the scores; an empty array writes just
            // that zero byte.
            w.WriteByte((byte)Winners.Length);
            for (int i = 0; i < Winners.Length; i++) w.WriteByte(Winners[i]);
        }
        public void Read(BoomNet.PacketReader r)
        {
            RoundNumber = r.ReadByte();
            MatchOver = r.ReadBool();
            int sn = r.ReadByte();
            Scores = new RoundScore[sn];
            for (int i = 0; i < sn; i++)
            {
                Scores[i] = new RoundScore { RowId = r.ReadByte(), Points = r.ReadByte(), Suicides = r.ReadByte(), TeamKills = r.ReadByte() };
            }
            int wn = r.ReadByte();
            Winners = new byte[wn];
            for (int i = 0; i < wn; i++) Winners[i] = r.ReadByte();
        }
    }

    /// <summary>
    /// Match end at the given round.
    /// </summary>
    public sealed class MatchEnd : BoomNet.IMessage
    {
        public byte RoundNumber;

        public void Write(BoomNet.PacketWriter w) { w.WriteByte(RoundNumber); }
        public void Read(BoomNet.PacketReader r)  { RoundNumber = r.ReadByte(); }
    }

    /// <summary>
    /// The next round starts with the given spawn seed.
    /// </summary>
    public sealed class RoundStart : BoomNet.IMessage
    {
        public byte RoundNumber;
        /// <summary>
        /// The seed is a full 32-bit int, unlike the single-byte round number, so any seed value
        /// survives the trip.
        /// </summary>
        public int SpawnSeed;

        public void Write(BoomNet.PacketWriter w) { w.WriteByte(RoundNumber); w.WriteInt(SpawnSeed); }
        public void Read(BoomNet.PacketReader r)  { RoundNumber = r.ReadByte(); SpawnSeed = r.ReadInt(); }
    }

    /// <summary>
    /// The host's level playlist as level indices.
    /// </summary>
    public sealed class MatchPlaylist : BoomNet.IMessage
    {
        public byte[] LevelIndices = Array.Empty<byte>();

        public void Write(BoomNet.PacketWriter w)
        {
            // At most 255 levels travel; a longer playlist wraps its length and corrupts the read.
            w.WriteByte((byte)LevelIndices.Length);
            for (int i = 0; i < LevelIndices.Length; i++) w.WriteByte(LevelIndices[i]);
        }
        public void Read(BoomNet.PacketReader r)
        {
            int n = r.ReadByte();
            LevelIndices = new byte[n];
            for (int i = 0; i < n; i++) LevelIndices[i] = r.ReadByte();
        }
    }

    /// <summary>
    /// Full-match restart with the next round and seed.
    /// </summary>
    public sealed class Rematch : BoomNet.IMessage
    {
        public byte RoundNumber;
        public int SpawnSeed;

        /// <summary>
        /// Same layout as RoundStart; the two are told apart only by their registered ids.
        /// </summary>
        public void Write(BoomNet.PacketWriter w) { w.WriteByte(RoundNumber); w.WriteInt(SpawnSeed); }
        public void Read(BoomNet.PacketReader r)  { RoundNumber = r.ReadByte(); SpawnSeed = r.ReadInt(); }
    }

    /// <summary>
    /// Client → host round-ready arm: the client's round scene loaded. Round-keyed.
    /// </summary>
    public sealed class RoundArm : BoomNet.IMessage
    {
        /// <summary>
        /// The round byte lets the host tell a late arm for an earlier round from an arm for the
        /// current one.
        /// </summary>
        public byte Round;
        public void Write(BoomNet.PacketWriter w) { w.WriteByte(Round); }
        public void Read(BoomNet.PacketReader r)  { Round = r.ReadByte(); }
    }

    /// <summary>
    /// Host → clients: every client of the current round armed.
    /// </summary>
    public sealed class RoundGo : BoomNet.IMessage
    {
        public byte Round;
        public void Write(BoomNet.PacketWriter w) { w.WriteByte(Round); }
        public void Read(BoomNet.PacketReader r)  { Round = r.ReadByte(); }
    }

    /// <summary>
    /// Host → rejoining client: match in progress. Carries the match start, the current
    /// <c>RoundNumber</c>, the playlist indices and the per-slot scores.
    /// </summary>
    public sealed class MatchResumeGo : BoomNet.IMessage
    {
        public MatchStart Start = new MatchStart();
        public byte RoundNumber;
        public byte MatchIndex;
        public byte[] PlaylistIndices = Array.Empty<byte>();
        public RoundScore[] Scores = Array.Empty<RoundScore>();

        public void Write(BoomNet.PacketWriter w)
        {
            // The nested MatchStart is written first and owns its own format; any change to it
            // shifts every later field here.
            Start.Write(w);
            w.WriteByte(RoundNumber);
            w.WriteByte(MatchIndex);
            // The playlist and the scores each carry their own one-byte count, so either may be
            // empty.
            w.WriteByte((byte)PlaylistIndices.Length);
            for (int i = 0; i < PlaylistIndices.Length; i++) w.WriteByte(PlaylistIndices[i]);
            w.WriteByte((byte)Scores.Length);
            for (int i = 0; i < Scores.Length; i++)
            {
                w.WriteByte(Scores[i].RowId);
                w.WriteByte(Scores[i].Points);
                w.WriteByte(Scores[i].Suicides);
                w.WriteByte(Scores[i].TeamKills);
            }
        }
        public void Read(BoomNet.PacketReader r)
        {
            // A fresh MatchStart is read so that a reused message does not keep values from an
            // earlier read.
            Start = new MatchStart();
            Start.Read(r);
            RoundNumber = r.ReadByte();
            MatchIndex = r.ReadByte();
            int pn = r.ReadByte();
            PlaylistIndices = new byte[pn];
            for (int i = 0; i < pn; i++) PlaylistIndices[i] = r.ReadByte();
            int sn = r.ReadByte();
            Scores = new RoundScore[sn];
            for (int i = 0; i < sn; i++)
            {
                Scores[i] = new RoundScore { RowId = r.ReadByte(), Points = r.ReadByte(), Suicides = r.ReadByte(), TeamKills = r.ReadByte() };
            }
        }
    }

    /// <summary>
    /// Mid-match quit at the given round.
    /// </summary>
    public sealed class MatchQuit : BoomNet.IMessage
    {
        public byte RoundNumber;

        public void Write(BoomNet.PacketWriter w) { w.WriteByte(RoundNumber); }
        public void Read(BoomNet.PacketReader r)  { RoundNumber = r.ReadByte(); }
    }

    /// <summary>
    /// Return to the lobby.
    /// </summary>
    public sealed class MatchQuitToLobby : BoomNet.IMessage
    {
        /// <summary>
        /// No payload: the registered id alone carries the meaning.
        /// </summary>
        public void Write(BoomNet.PacketWriter w) { }
        public void Read(BoomNet.PacketReader r) { }
    }

    /// <summary>
    /// Host → all: slot → power loadouts (active flags and history).
    /// </summary>
    public sealed class PowerLoadouts : BoomNet.IMessage
    {
        public PlayerLoadout[] Players = Array.Empty<PlayerLoadout>();

        public void Write(BoomNet.PacketWriter w)
        {
            w.WriteByte((byte)Players.Length);
            for (int i = 0; i < Players.Length; i++)
            {
                PlayerLoadout pl = Players[i];
                // Each entry is one byte, a four-byte flag word, then a one-byte count of two-byte
                // history values.
                w.WriteByte(pl.Global);
                w.WriteUInt(pl.ActiveFlags);
                // A null History is sent as empty, so a client always reads a non-null array back.
                ushort[] hist = pl.History ?? Array.Empty<ushort>();
                // More than 255 history entries wrap the count byte and desynchronize the rest of
                // the packet.
                w.WriteByte((byte)hist.Length);
                for (int j = 0; j < hist.Length; j++) w.WriteUShort(hist[j]);
            }
        }
        public void Read(BoomNet.PacketReader r)
        {
            int count = r.ReadByte();
            Players = new PlayerLoadout[count];
            for (int i = 0; i < count; i++)
            {
                PlayerLoadout pl = new PlayerLoadout { Global = r.ReadByte(), ActiveFlags = r.ReadUInt() };
                int hn = r.ReadByte();
                pl.History = new ushort[hn];
                for (int j = 0; j < hn; j++) pl.History[j] = r.ReadUShort();
                Players[i] = pl;
            }
        }
    }

    /// <summary>
    /// Host → all: per-slot award ids.
    /// </summary>
    public sealed class MatchAwards : BoomNet.IMessage
    {
        public PlayerAwards[] Players = Array.Empty<PlayerAwards>();

        public void Write(BoomNet.PacketWriter w)
        {
            w.WriteByte((byte)Players.Length);
            for (int i = 0; i < Players.Length; i++)
            {
                w.WriteByte(Players[i].Global);
                // Null AwardIds are written as empty, so the reader never gets null.
                byte[] ids = Players[i].AwardIds ?? Array.Empty<byte>();
                w.WriteByte((byte)ids.Length);
                for (int j = 0; j < ids.Length; j++) w.WriteByte(ids[j]);
            }
        }
        public void Read(BoomNet.PacketReader r)
        {
            int count = r.ReadByte();
            Players = new PlayerAwards[count];
            for (int i = 0; i < count; i++)
            {
                PlayerAwards pa = new PlayerAwards { Global = r.ReadByte() };
                int n = r.ReadByte();
                pa.AwardIds = new byte[n];
                for (int j = 0; j < n; j++) pa.AwardIds[j] = r.ReadByte();
                Players[i] = pa;
            }
        }
    }
}
