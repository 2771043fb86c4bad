namespace BoomOnline
{
    using System;
    using System.Collections.Generic;
    using UnityEngine;

    /// <summary>
    /// Per-player state replication with snapshot interpolation.
    ///
    /// Authority model: server-authoritative. Each client sends its own
    /// <see cref="PlayerNetState"/>; the host broadcasts every player's copy.
    /// Remote characters are rendered interpolation-delayed.
    /// </summary>
    public sealed class StateSyncManager
    {
        private const int MaxSamples = 24;
        private const float ClockResetSeconds = 1f;

        // If the target moves this far between samples the player genuinely
        // jumped — lerping would drag them through the level, so it snaps
        // instead. ~4 units.
        private const float TeleportSnapDistSq = 4f * 4f;

        private readonly BoomNet.MessageRouter _router;
        private readonly bool _isHost;
        private readonly Action<string> _log;
        private readonly Func<float> _now;
        private readonly Func<int, int, bool> _isSeatOf;

        private uint _sent;
        private uint _recv;
        private uint _flushes;

        private readonly Dictionary<int, PlayerNetState> _table =
            new Dictionary<int, PlayerNetState>();
        private readonly Dictionary<int, PlayerNetState> _outgoing =
            new Dictionary<int, PlayerNetState>();
        private readonly Dictionary<int, Buffer> _buffers = new Dictionary<int, Buffer>();

        public StateSyncManager(
            BoomNet.MessageRouter router,
            bool isHost,
            Action<string> log = null,
            Func<float> now = null,
            Func<int, int, bool> isSeatOf = null)
        {
            _router = router ?? throw new ArgumentNullException("router");
            _isHost = isHost;
            _log = log;
            _now = now;
            _isSeatOf = isSeatOf;

            // Both message types are registered on either side, but each side subscribes only to
            // the one it receives.
            router.Register<PlayerStateUpdate>(MaxSamples, BoomNet.Channel.Input);
            router.Register<StateSnapshot>(25, BoomNet.Channel.State);

            if (isHost)
            {
                router.On<PlayerStateUpdate>(OnPlayerState);
            }
            else
            {
                router.On<StateSnapshot>(OnSnapshot);
            }
        }

        /// <summary>Latest local-player state, to be sent on the next flush.</summary>
        internal void StoreLocal(PlayerNetState state)
        {
            if (_isHost)
            {
                // The host is the writer of its own slot; it is part of every
                // broadcast snapshot rather than sent to itself.
                _table[(int)state.GlobalIndex] = state;
            }
            else
            {
                // Keyed by index, so only the last state stored before a flush is sent.
                _outgoing[(int)state.GlobalIndex] = state;
            }
        }

        internal void Flush()
        {
            _flushes++;
            float sendTime = _now != null ? _now() : 0f;

            if (_isHost)
            {
                // With an empty table, no snapshot is sent.
                if (_table.Count > 0)
                {
                    PlayerNetState[] all = new PlayerNetState[_table.Count];
                    _table.Values.CopyTo(all, 0);
                    _router.Broadcast(new StateSnapshot
                    {
                        SendTime = sendTime,
                        Players = all
                    });
                    _sent++;
                }
            }
            else
            {
                foreach (KeyValuePair<int, PlayerNetState> kv in _outgoing)
                {
                    _router.Broadcast(new PlayerStateUpdate
                    {
                        SendTime = sendTime,
                        State = kv.Value
                    });
                    _sent++;
                }
                // Each stored state is sent once; nothing is resent until StoreLocal is called
                // again.
                _outgoing.Clear();
            }

            if (_flushes % 50 == 0)
            {
                _log?.Invoke($"[StateSync] {(_isHost ? "host" : "client")} " +
                             $"sent={_sent} recv={_recv} buffers={_buffers.Count}");
            }
        }

        /// <summary>
        /// Interpolated state for a remote player at the given local play time.
        /// Returns false until at least one sample exists.
        /// </summary>
        internal bool Sample(int globalIndex, float dt, float interpDelay,
                             out PlayerNetState result)
        {
            result = default;
            if (!_buffers.TryGetValue(globalIndex, out Buffer b) || b.Samples.Count == 0)
                return false;

            List<Timed> list = b.Samples;
            float playTime = list[list.Count - 1].Time - interpDelay;

            if (!b.Started)
            {
                // The first call seeds the cursor straight at the delayed play time, so playback
                // starts interpDelay behind the newest sample.
                b.Cursor = playTime;
                b.Started = true;
            }
            else
            {
                // The cursor runs on local frame time and is steered toward newest-minus-delay.
                // With dt = 1/60 the pull is 10% of the drift per frame; any drift past 0.25 s
                // snaps the cursor instead.
                b.Cursor += dt;
                float drift = playTime - b.Cursor;
                if (drift > 0.25f || drift < -0.25f)
                {
                    b.Cursor = playTime;
                }
                else
                {
                    b.Cursor += drift * Math.Min(1f, dt * 6f);
                }
            }

            float sendTime = b.Cursor;
            // Outside the buffered range the result clamps to the nearest end sample; there is no
            // extrapolation.
            if (sendTime >= list[list.Count - 1].Time)
            {
                result = list[list.Count - 1].State;
                return true;
            }
            if (sendTime <= list[0].Time)
            {
                result = list[0].State;
                return true;
            }

            // Walks back from the newest sample to the first pair whose older time is at or before
            // the cursor.
            for (int i = list.Count - 1; i > 0; i--)
            {
                if (list[i - 1].Time <= sendTime)
                {
                    Timed a = list[i - 1];
                    Timed c = list[i];
                    float span = c.Time - a.Time;
                    // Guards against dividing by a near-zero span between two samples.
                    float t = span > 1e-5f ? (sendTime - a.Time) / span : 0f;
                    result = Interpolate(a.State, c.State, t);
                    return true;
                }
            }

            result = list[0].State;
            return true;
        }

        internal bool TryGetNewest(int globalIndex, out PlayerNetState state)
        {
            state = default;
            if (!_buffers.TryGetValue(globalIndex, out Buffer b) || b.Samples.Count == 0)
                return false;
            state = b.Samples[b.Samples.Count - 1].State;
            return true;
        }

        /// <summary>
        /// Discard received history.
        /// </summary>
        internal void ClearBuffers()
        {
            _buffers.Clear();
        }

        /// <summary>
        /// Re-seat the cursor on the newest sample.
        /// </summary>
        internal void SnapCursorToNewest(int globalIndex)
        {
            if (!_buffers.TryGetValue(globalIndex, out Buffer b) || b.Samples.Count == 0)
                return;
            // The cursor lands on the newest time, not on newest minus delay. The next Sample then
            // sees a drift of -interpDelay and pulls back, or snaps if the delay exceeds 0.25 s.
            b.Cursor = b.Samples[b.Samples.Count - 1].Time;
            b.Started = true;
        }

        internal void SetHostFlags(int globalIndex, StateFlags set, StateFlags mask)
        {
            // Host only, and a no-op for an index with no table entry.
            if (!_isHost || !_table.TryGetValue(globalIndex, out var s))
                return;
            // Only bits in mask change, and they take their value from set. For example, flags
            // 0101 with mask 0011 and set 0010 give 0110.
            s.Flags = (StateFlags)(((byte)s.Flags & ~(byte)mask) | ((byte)set & (byte)mask));
            _table[globalIndex] = s;
        }

        // --- incoming -----------------------------------------------------

        private void OnPlayerState(int conn, PlayerStateUpdate msg)
        {
            // A machine writes only its own seats.
            if (_isSeatOf != null && !_isSeatOf(conn, msg.State.GlobalIndex)) return;
            // The host stores the update for rebroadcast and also records it for its own
            // interpolation.
            _table[(int)msg.State.GlobalIndex] = msg.State;
            Record(msg.State, msg.SendTime);
            _recv++;
        }

        private void OnSnapshot(int conn, StateSnapshot msg)
        {
            for (int i = 0; i < msg.Players.Length; i++)
                Record(msg.Players[i], msg.SendTime);
            // Counts messages, not players.
            _recv++;
        }

        private void Record(PlayerNetState s, float sendTime)
        {
            if (!_buffers.TryGetValue((int)s.GlobalIndex, out Buffer b))
            {
                b = new Buffer();
                _buffers[(int)s.GlobalIndex] = b;
            }

            List<Timed> list = b.Samples;
            // Equal times count as out of order, so times in the list strictly increase. With
            // newest at 10.0, a packet at 9.5 is dropped and one at 8.7 clears the history.
            if (list.Count > 0 && sendTime <= list[list.Count - 1].Time)
            {
                // Out-of-order arrival, or the peer's clock went backwards.
                // A stale or late packet (well under a second out of order)
                // is simply dropped; a larger jump back restarts the history.
                if (sendTime > list[list.Count - 1].Time - ClockResetSeconds)
                    return;

                list.Clear();
                // With Started false, the next Sample reseeds the cursor from the restarted
                // history.
                b.Started = false;
            }

            list.Add(new Timed { Time = sendTime, State = s });
            // Oldest samples are discarded first. The list holds at most MaxSamples, briefly one
            // more before this trim.
            if (list.Count > MaxSamples)
                list.RemoveAt(0);
        }

        private static PlayerNetState Interpolate(PlayerNetState a, PlayerNetState b,
                                                  float t)
        {
            // Position interpolation is only meaningful on the same floor:
            // across floors it would drag the character through the level.
            // Snap instead.
            if (a.FloorId != b.FloorId || a.ObstacleId != b.ObstacleId)
                return b;

            // A teleport is the same kind of move — snap on the flag, and also
            // on any jump larger than the snap distance.
            if (b.Flags.HasFlag(StateFlags.Teleported))
                return b;
            float dxj = b.PosX - a.PosX;
            float dyj = b.PosY - a.PosY;
            if (dxj * dxj + dyj * dyj > TeleportSnapDistSq)
                return b;

            var r = new PlayerNetState
            {
                GlobalIndex = b.GlobalIndex,
                PosX = Lerp(a.PosX, b.PosX, t),
                PosY = Lerp(a.PosY, b.PosY, t),
                VelX = Lerp(a.VelX, b.VelX, t),
                VelY = Lerp(a.VelY, b.VelY, t),
                Rotation = LerpAngle(a.Rotation, b.Rotation, t),
                MoveX = Lerp(a.MoveX, b.MoveX, t),
                MoveY = Lerp(a.MoveY, b.MoveY, t),
                // Discrete fields follow the newer sample.
                Buttons = b.Buttons,
                Flags = b.Flags,
                FloorId = b.FloorId,
                ObstacleId = b.ObstacleId,
            };
            return r;
        }

        private static float Lerp(float a, float b, float t)
        {
            return a + (b - a) * t;
        }

        private static float LerpAngle(float a, float b, float t)
        {
            // Takes the shorter way round. For a = 350 and b = 10, delta is -340, wrapped to 20,
            // so t = 0.5 gives 360. The result is not wrapped back into 0..360.
            float delta = (b - a) % 360f;
            if (delta > 180f) delta -= 360f;
            else if (delta < -180f) delta += 360f;
            return a + delta * t;
        }

        /// <summary>
        /// While Started is false, Cursor holds no meaningful value.
        /// </summary>
        private sealed class Buffer
        {
            public readonly List<Timed> Samples =
                new List<Timed>(MaxSamples + 1);
            public float Cursor;
            public bool Started;
        }

        private struct Timed
        {
            public float Time;
            public PlayerNetState State;
        }
    }
}
