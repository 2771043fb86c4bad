/*
 * Keeps discs in sync between one host and its clients over a MessageRouter. The constructor
 * registers every disc message type with its channel and attaches handlers based on role. The host
 * listens for throws. Clients raise events for spawns, removals, counts, impacts, bounces, cell
 * syncs and bursts, and they buffer snapshots. Both roles raise TeleportReceived. On the host,
 * HostStore queues disc states and Flush sends them as one DiscSnapshot stamped with the injected
 * clock. On a client, each snapshot's discs are recorded into per-disc buffers of time-ordered
 * samples, which Sample plays back a delay behind the newest one.
 */
using System;
using System.Collections.Generic;
using BoomNet;

namespace BoomOnline {
    public sealed class DiscSyncManager {
        private readonly MessageRouter _router;
        private readonly bool _isHost;
        private readonly Action<string> _log;
        private readonly Func<float> _now;

        /// <summary>
        /// Arguments are net id, owner, powerup and flags, copied from the DiscSpawned message.
        /// </summary>
        public event Action<int, int, ushort, byte> DiscAdded;
        public event Action<int> DiscRemoved;
        public event Action<ThrowEvent> ThrowReceived;
        public event Action<int, int> DiscCountReceived;
        public event Action<DiscImpact> ImpactReceived;
        public event Action<DiscBounce> BounceReceived;
        public event Action<CellSync> CellsReceived;
        public event Action<MultiBurstFx> MultiBurstReceived;
        public event Action<TeleportDisc> TeleportReceived;
        /// <summary>
        /// Host-only batch of states for the current frame; Flush empties it.
        /// </summary>
        private readonly List<DiscNetState> _outgoing = new List<DiscNetState>();
        /// <summary>
        /// Starts at 1 because HostSpawn treats 0 as "none" and skips it on wraparound.
        /// </summary>
        private ushort _nextNetId = 1;
        /// <summary>
        /// Client-side sample buffers keyed by disc net id, created on first snapshot and dropped
        /// by ReleaseBuffer or ClearBuffers.
        /// </summary>
        private readonly Dictionary<int, Buffer> _buffers = new Dictionary<int, Buffer>();
        private const int MaxSamples = 24;
        /// <summary>
        /// Squared distance, so consecutive samples more than 4 units apart are cut to rather than
        /// blended.
        /// </summary>
        private const float TeleportSnapDistSq = 4.0f * 4.0f;

        public DiscSyncManager(MessageRouter router, bool isHost,
                               Action<string> log = null, Func<float> now = null) {
            // Both log and now may be null. With a null clock, Flush stamps every snapshot with
            // time 0.
            _router = router ?? throw new ArgumentNullException("router");
            _isHost = isHost;
            _log = log;
            _now = now;
            router.Register<ThrowEvent>(MsgId.ThrowEvent, Channel.Events);
            router.Register<DiscSpawned>(MsgId.DiscSpawned, Channel.Events);
            router.Register<DiscSnapshot>(MsgId.DiscSnapshot, Channel.State);
            router.Register<DiscDespawned>(MsgId.DiscDespawned, Channel.Events);
            router.Register<DiscCount>(MsgId.DiscCount, Channel.Events);
            router.Register<DiscImpact>(MsgId.DiscImpact, Channel.Events);
            router.Register<DiscBounce>(MsgId.DiscBounce, Channel.Events);
            router.Register<CellSync>(MsgId.CellSync, Channel.Events);
            router.Register<MultiBurstFx>(MsgId.MultiBurstFx, Channel.Events);
            router.Register<TeleportDisc>(MsgId.TeleportDisc, Channel.Events);
            // This handler is wired for host and clients alike, unlike the role-specific handlers
            // below.
            router.On<TeleportDisc>((conn, m) => TeleportReceived?.Invoke(m));

            if (isHost) {
                router.On<ThrowEvent>((conn, m) => ThrowReceived?.Invoke(m));
            } else {
                router.On<DiscSpawned>((conn, m) =>
                    DiscAdded?.Invoke(m.NetId, m.Owner, m.Powerup, m.Flags));
                router.On<DiscSnapshot>(OnSnapshot);
                router.On<DiscDespawned>((conn, m) => DiscRemoved?.Invoke(m.NetId));
                router.On<DiscCount>((conn, m) => DiscCountReceived?.Invoke(m.Player, m.Count));
                router.On<DiscImpact>((conn, m) => ImpactReceived?.Invoke(m));
                router.On<DiscBounce>((conn, m) => BounceReceived?.Invoke(m));
                router.On<CellSync>((conn, m) => CellsReceived?.Invoke(m));
                router.On<MultiBurstFx>((conn, m) => MultiBurstReceived?.Invoke(m));
            }
        }

        // ===== Client -> host =====
        internal void SendThrow(ThrowEvent ev) {
            // Only clients send throws; the host receives them through the ThrowEvent handler.
            if (_isHost || ev == null) return;
            _router.Broadcast(ev);
        }

        // ===== Host -> clients =====
        internal ushort HostSpawn(int owner, ushort powerup, byte flags) {
            // The ushort wraps: after id 65535 is handed out, the increment yields 0, which is
            // reset to 1.
            ushort id = _nextNetId++;
            if (_nextNetId == 0) _nextNetId = 1; // Never recycle 0: 0 means "none".
            _router.Broadcast(new DiscSpawned {
                NetId = id,
                Owner = (byte)owner,
                Powerup = powerup,
                Flags = flags
            });
            return id;
        }

        // Queues a disc state for this frame; Flush() ships the batch once.
        internal void HostStore(DiscNetState s) {
            if (_isHost) _outgoing.Add(s);
        }

        /// <summary>
        /// Call once per frame after all HostStore calls. ToArray copies the batch, so the Clear
        /// below does not empty the sent message. With nothing queued, nothing is sent.
        /// </summary>
        internal void Flush() {
            if (!_isHost) return;
            if (_outgoing.Count > 0) {
                float st = _now != null ? _now() : 0f;
                _router.Broadcast(new DiscSnapshot { SendTime = st, Discs = _outgoing.ToArray() });
            }
            _outgoing.Clear();
        }

        // State rides the snapshots, so only removal needs its own message.
        internal void HostDespawn(ushort netId) {
            if (!_isHost) return;
            _router.Broadcast(new DiscDespawned { NetId = netId });
        }

        internal void BroadcastDiscCount(int player, int count) {
            if (!_isHost) return;
            _router.Broadcast(new DiscCount { Player = (byte)player, Count = (byte)count });
        }

        internal void BroadcastDiscImpact(DiscImpact msg) {
            if (!_isHost || msg == null) return;
            _router.Broadcast(msg);
        }

        internal void BroadcastDiscBounce(DiscBounce msg) {
            if (!_isHost || msg == null) return;
            _router.Broadcast(msg);
        }

        internal void BroadcastCells(CellSync msg) {
            if (!_isHost || msg == null) return;
            _router.Broadcast(msg);
        }

        internal void BroadcastMultiBurst(MultiBurstFx msg) {
            if (!_isHost || msg == null) return;
            _router.Broadcast(msg);
        }

        /// <summary>
        /// Has no host check, so either role can broadcast a teleport.
        /// </summary>
        internal void BroadcastTeleport(byte owner, ushort discNetId, float landX, float landY) {
            _router.Broadcast(new TeleportDisc {
                Owner = owner, DiscNetId = discNetId, LandX = landX, LandY = landY
            });
        }

        // ===== Client buffers: rendering runs interpDelay behind the newest
        // sample and interpolates between the surrounding samples. =====
        internal bool Sample(int netId, float dt, float interpDelay, out DiscNetState result) {
            result = default(DiscNetState);
            Buffer b;
            if (!_buffers.TryGetValue(netId, out b) || b.Samples.Count == 0) return false;
            var s = b.Samples;
            // The playback target is the newest sample's send time minus the delay. For example,
            // newest 5.00 with delay 0.10 gives 4.90.
            float target = s[s.Count - 1].Time - interpDelay;
            // The first call jumps straight to the target. Later calls advance the cursor by dt
            // and then correct it.
            if (!b.Started) {
                b.Cursor = target;
                b.Started = true;
            } else {
                // Steady rate plus gentle catch-up; hard-set on large drift.
                b.Cursor += dt;
                // Example: dt 0.016 gives a gain of min(1, 0.096). An error of 0.1 then adds
                // 0.0096 to the cursor, while an error of 0.3 snaps it to the target.
                float err = target - b.Cursor;
                if (err > 0.25f || err < -0.25f) {
                    b.Cursor = target;
                } else {
                    b.Cursor += err * (dt * 6f > 1f ? 1f : dt * 6f);
                }
            }
            float t = b.Cursor;
            // A cursor past either end of the buffer clamps to that end's state without
            // extrapolating.
            if (t >= s[s.Count - 1].Time) { result = s[s.Count - 1].State; return true; }
            if (t <= s[0].Time) { result = s[0].State; return true; }
            // Times are strictly increasing, so scanning down from the newest finds the pair that
            // brackets t. Example: samples at 1.00 and 1.10 with t 1.05 give f 0.5. The span guard
            // avoids dividing by a near-zero gap.
            for (int i = s.Count - 1; i > 0; i--) {
                if (s[i - 1].Time <= t) {
                    var a = s[i - 1];
                    var c = s[i];
                    float span = c.Time - a.Time;
                    float f = span > 1e-5f ? (t - a.Time) / span : 0f;
                    result = Interpolate(a.State, c.State, f);
                    return true;
                }
            }
            result = s[0].State;
            return true;
        }

        // A buffered disc stays hidden until the delay window is full, so the
        // first rendered position is already interpolated - never a snap.
        internal bool IsReadyToShow(int netId, float interpDelay) {
            Buffer b;
            if (!_buffers.TryGetValue(netId, out b) || b.Samples.Count == 0) return false;
            // A zero or negative delay shows the disc as soon as one sample exists.
            if (interpDelay <= 0f) return true;
            var s = b.Samples;
            // Example: with a delay of 0.10, samples at 1.00 and 1.05 are not ready, and a sample
            // at 1.10 makes the disc ready.
            return s[s.Count - 1].Time - s[0].Time >= interpDelay;
        }

        // Newest received state of the disc.
        internal bool TryGetNewestState(int netId, out DiscNetState state) {
            state = default(DiscNetState);
            Buffer b;
            if (!_buffers.TryGetValue(netId, out b) || b.Samples.Count == 0) return false;
            state = b.Samples[b.Samples.Count - 1].State;
            return true;
        }

        // Send-clock time of the buffer's newest snapshot.
        internal bool TryGetNewestSendTime(int netId, out float sendTime) {
            sendTime = 0f;
            Buffer b;
            if (!_buffers.TryGetValue(netId, out b) || b.Samples.Count == 0) return false;
            sendTime = b.Samples[b.Samples.Count - 1].Time;
            return true;
        }

        // True if any buffered sample carries the teleport flag.
        internal bool WasRecentlyTeleported(int netId) {
            // Only samples still in the buffer are checked, so the flag ages out once MaxSamples
            // newer samples arrive.
            Buffer b;
            if (!_buffers.TryGetValue(netId, out b)) return false;
            var s = b.Samples;
            for (int i = 0; i < s.Count; i++) {
                if ((s[i].State.Flags & DiscNetState.TeleportedFlag) != 0) return true;
            }
            return false;
        }

        internal void ReleaseBuffer(int netId) {
            // Removing the buffer also discards its cursor, so a later snapshot for this id starts
            // playback afresh.
            _buffers.Remove(netId);
        }

        internal void ClearBuffers() {
            _buffers.Clear();
        }

        // ===== Client handler =====
        private void OnSnapshot(int conn, DiscSnapshot msg) {
            // Every disc in the snapshot is recorded with the snapshot's send time.
            for (int i = 0; i < msg.Discs.Length; i++) {
                // All discs share one send time, so each disc's buffer advances in the host's send
                // clock.
                Record(msg.Discs[i], msg.SendTime);
            }
        }

        private void Record(DiscNetState s, float sendTime) {
            Buffer b;
            // A snapshot is the first sign of a disc for this buffer; DiscSpawned does not create
            // one.
            if (!_buffers.TryGetValue(s.NetId, out b)) {
                b = new Buffer();
                _buffers[s.NetId] = b;
            }
            var list = b.Samples;
            // Sample times must be strictly increasing; late or duplicate
            // samples are dropped.
            if (list.Count > 0 && sendTime <= list[list.Count - 1].Time) return;
            list.Add(new Timed { Time = sendTime, State = s });
            // The buffer keeps the newest MaxSamples samples, trimming the oldest after each add.
            if (list.Count > MaxSamples) list.RemoveAt(0);
        }

        // Teleport landings skip interpolation: a cut, not a long glide
        // through whatever lies between source and landing.
        private static DiscNetState Interpolate(DiscNetState a, DiscNetState b, float t) {
            float dx = b.PosX - a.PosX;
            float dy = b.PosY - a.PosY;
            // A teleport flag on the newer sample, or a jump larger than TeleportSnapDistSq,
            // returns the newer state unblended.
            if ((b.Flags & DiscNetState.TeleportedFlag) != 0 ||
                dx * dx + dy * dy > TeleportSnapDistSq) {
                return b;
            }
            // Position and velocity are blended, while Movement and Flags are taken whole from the
            // newer sample.
            return new DiscNetState {
                NetId = b.NetId,
                PosX = Lerp(a.PosX, b.PosX, t),
                PosY = Lerp(a.PosY, b.PosY, t),
                VelX = Lerp(a.VelX, b.VelX, t),
                VelY = Lerp(a.VelY, b.VelY, t),
                Movement = b.Movement,
                Flags = b.Flags
            };
        }

        private static float Lerp(float a, float b, float t) { return a + (b - a) * t; }

        /// <summary>
        /// Pairs a disc state with the send time of the snapshot that carried it.
        /// </summary>
        private struct Timed {
            public float Time;
            public DiscNetState State;
        }

        private sealed class Buffer {
            /// <summary>
            /// Capacity is one above the limit because Record adds a sample before trimming.
            /// </summary>
            public readonly List<Timed> Samples = new List<Timed>(MaxSamples + 1);
            /// <summary>
            /// Playback time in the host's send clock, advanced and corrected by Sample.
            /// </summary>
            public float Cursor;
            public bool Started;
        }
    }
}
