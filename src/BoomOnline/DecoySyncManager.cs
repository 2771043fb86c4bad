/*
 * Replicates decoys between a host and its clients over a message router. On the host, states
 * gathered with HostStore go out as one timestamped snapshot per Flush, and spawns and despawns
 * are broadcast one message each. On clients, the constructor subscribes to spawn, snapshot and
 * despawn messages. Snapshots fill a per-owner buffer of timed states, and Sample reads that
 * buffer through a cursor that trails the newest time by a delay and blends the two states around
 * it.
 */
using System;
using System.Collections.Generic;
using BoomNet;

namespace BoomOnline
{
    /// <summary>
    /// Host‑authoritative decoy replication: <see cref="DecoyNetState"/> snapshots plus
    /// reliable spawn/despawn.
    ///
    /// Flow: a client asks the host to spawn its decoy (DecoySpawnRequest over Events); the host
    /// broadcasts each spawn/despawn reliably and streams snapshots of the active decoys on the
    /// State channel. Remote clients build an interpolation buffer per owner and sample it.
    /// </summary>
    public sealed class DecoySyncManager
    {
        /// <summary>Fires on the host when a client asks to spawn its decoy.</summary>
        public event Action<int> SpawnRequestReceived;

        /// <summary>Fires on a client for each host‑approved spawn, with the position where the
        /// host spawned it.</summary>
        public event Action<int, float, float> DecoySpawnedReceived;

        /// <summary>Fires on a client to remove a host‑despawned decoy.</summary>
        public event Action<int> DecoyDespawnedReceived;

        private readonly BoomNet.MessageRouter _router;
        private readonly bool _isHost;
        private readonly Func<float> _now;
        /// <summary>
        /// Host-only states waiting to be sent. HostStore adds to it and each Flush empties it.
        /// </summary>
        private readonly List<DecoyNetState> _outgoing = new List<DecoyNetState>();
        /// <summary>
        /// Client-side buffers keyed by owner, created on first snapshot in Record. They stay until
        /// ReleaseBuffer or ClearBuffers removes them.
        /// </summary>
        private readonly Dictionary<int, Buffer> _buffers = new Dictionary<int, Buffer>();

        public DecoySyncManager(
            BoomNet.MessageRouter router, bool isHost,
            Action<string> log = null, Func<float> now = null, Func<int, int, bool> isSeatOf = null)
        {
            _router = router ?? throw new ArgumentNullException(nameof(router));
            _isHost = isHost;
            // With no clock, Flush stamps every snapshot 0. Record then keeps only the first
            // snapshot per owner, since later ones are not newer.
            _now = now;
            // All four types are registered in both roles; only the handlers attached below differ
            // by role.
            router.Register<DecoySpawnRequest>(MsgId.DecoySpawnRequest, Channel.Events);
            router.Register<DecoySpawned>(MsgId.DecoySpawned, Channel.Events);
            router.Register<DecoySnapshot>(MsgId.DecoySnapshot, Channel.State);
            router.Register<DecoyDespawned>(MsgId.DecoyDespawned, Channel.Events);

            if (isHost)
            {
                // A machine asks only for its own seats' decoys.
                router.On<DecoySpawnRequest>((conn, m) =>
                {
                    // Without a predicate every request is forwarded. With one, the sending
                    // connection must own the requested seat.
                    if (isSeatOf == null || isSeatOf(conn, m.Owner)) SpawnRequestReceived?.Invoke(m.Owner);
                });
            }
            else
            {
                router.On<DecoySpawned>((conn, m) => DecoySpawnedReceived?.Invoke(m.Owner, m.PosX, m.PosY));
                router.On<DecoySnapshot>(OnSnapshot);
                router.On<DecoyDespawned>((conn, m) => DecoyDespawnedReceived?.Invoke(m.Owner));
            }
        }

        // ---------- client → host ----------

        /// <summary>Client → host: ask the host to spawn this peer's decoy.</summary>
        internal void SendSpawnRequest(int owner)
        {
            // Owner travels as a byte, so values outside 0–255 are dropped instead of truncated.
            if (_isHost || owner < 0 || owner > 255)
            {
                return;
            }

            _router.Broadcast(new DecoySpawnRequest
            {
                Owner = (byte)owner,
            });
        }

        // ---------- host → clients ----------

        internal void HostSpawn(int owner, float posX, float posY)
        {
            if (!_isHost || owner < 0 || owner > 255)
            {
                return;
            }

            _router.Broadcast(new DecoySpawned
            {
                Owner = (byte)owner,
                PosX = posX,
                PosY = posY,
            });
        }

        /// <summary>
        /// Expected once per decoy between flushes. Storing one owner twice puts both in one
        /// snapshot, and the client keeps only the first because the second shares its send time.
        /// </summary>
        internal void HostStore(DecoyNetState s)
        {
            if (_isHost)
            {
                _outgoing.Add(s);
            }
        }

        internal void Flush()
        {
            if (!_isHost)
            {
                return;
            }

            // An empty flush sends nothing, so clients receive no snapshot for that tick.
            if (_outgoing.Count > 0)
            {
                float now = _now != null ? _now() : 0f;
                _router.Broadcast(new DecoySnapshot
                {
                    SendTime = now,
                    Decoys = _outgoing.ToArray(),
                });
            }
            _outgoing.Clear();
        }

        internal void HostDespawn(int owner)
        {
            if (!_isHost || owner < 0 || owner > 255)
            {
                return;
            }

            _router.Broadcast(new DecoyDespawned { Owner = (byte)owner });
        }

        // ---------- client side: interpolation buffer ----------

        internal bool Sample(int owner, float dt, float interpDelay, out DecoyNetState result)
        {
            result = default;
            // False until at least one snapshot has arrived for this owner.
            if (!_buffers.TryGetValue(owner, out Buffer b) || b.Samples.Count == 0)
            {
                return false;
            }

            List<Timed> s = b.Samples;
            float newest = s[s.Count - 1].Time;
            // The cursor aims this far behind the newest sample so there is usually a later sample
            // to blend toward. With newest 10.0 and delay 0.1, the target is 9.9.
            float target = newest - interpDelay;

            if (!b.Started)
            {
                // The first sample call jumps straight to the target, with no smoothing.
                b.Cursor = target;
                b.Started = true;
            }
            else
            {
                // The cursor runs on local dt, and drift from the target is corrected afterwards.
                b.Cursor += dt;
                float err = target - b.Cursor;
                // A gap over a quarter second, such as after a stall, is snapped to the target
                // instead of being eased.
                if (err > 0.25f || err < -0.25f)
                {
                    b.Cursor = target;
                }
                else
                {
                    // Small errors close by a fraction of dt times 6, capped at 1. With dt 0.016
                    // and err 0.05, pull is 0.096 and the cursor moves 0.0048.
                    float pull = dt * 6f;
                    if (pull > 1f)
                    {
                        pull = 1f;
                    }

                    b.Cursor += err * pull;
                }
            }

            float c = b.Cursor;
            // Past the newest sample the newest state is held; nothing is extrapolated.
            if (c >= s[s.Count - 1].Time)
            {
                result = s[s.Count - 1].State;
                return true;
            }

            if (c <= s[0].Time)
            {
                result = s[0].State;
                return true;
            }

            // Searches from newest to oldest for the last sample at or before the cursor. Record
            // keeps times strictly ascending, so that sample and the next one bracket the cursor.
            for (int i = s.Count - 1; i > 0; i--)
            {
                if (s[i - 1].Time <= c)
                {
                    Timed a = s[i - 1];
                    Timed d = s[i];
                    float sp = d.Time - a.Time;
                    // Guards against a zero time gap, which would divide by zero.
                    float t = sp > 0.00001f ? (c - a.Time) / sp : 0f;
                    result = Interpolate(a.State, d.State, t);
                    return true;
                }
            }

            result = s[0].State;
            return true;
        }

        /// <summary>Drops the owner's interpolation buffer.</summary>
        internal void ReleaseBuffer(int owner)
        {
            _buffers.Remove(owner);
        }

        internal void ClearBuffers()
        {
            _buffers.Clear();
        }

        // ---------- snapshot receive ----------

        private void OnSnapshot(int conn, DecoySnapshot msg)
        {
            for (int i = 0; i < msg.Decoys.Length; i++)
            {
                Record(msg.Decoys[i], msg.SendTime);
            }
        }

        private void Record(DecoyNetState s, float sendTime)
        {
            if (!_buffers.TryGetValue(s.Owner, out Buffer b))
            {
                b = new Buffer();
                _buffers[s.Owner] = b;
            }

            List<Timed> list = b.Samples;
            // Repeated or older send times are discarded. This keeps the list strictly ascending,
            // which Sample's search depends on.
            if (list.Count > 0 && sendTime <= list[list.Count - 1].Time)
            {
                return;
            }

            list.Add(new Timed { Time = sendTime, State = s });
            // At most 24 samples are kept; the oldest is dropped first.
            if (list.Count > MaxSamples)
            {
                list.RemoveAt(0);
            }
        }

        private static DecoyNetState Interpolate(DecoyNetState a, DecoyNetState b, float t)
        {
            float dx = b.PosX - a.PosX;
            float dy = b.PosY - a.PosY;
            // If flag bit 8 is set or the move exceeds 4 units, the later state is returned
            // unblended. A move of dx 3, dy 3 gives 18, which is over 16, so it snaps.
            if ((b.Flags & 8) != 0 || dx * dx + dy * dy > TeleportSnapDistSq)
            {
                return b;
            }

            return new DecoyNetState
            {
                Owner = b.Owner,
                PosX = Lerp(a.PosX, b.PosX, t),
                PosY = Lerp(a.PosY, b.PosY, t),
                Rot = LerpAngle(a.Rot, b.Rot, t),
                VelX = Lerp(a.VelX, b.VelX, t),
                VelY = Lerp(a.VelY, b.VelY, t),
                Flags = b.Flags,
            };
        }

        private static float Lerp(float a, float b, float t)
        {
            return a + (b - a) * t;
        }

        private static float LerpAngle(float a, float b, float t)
        {
            // Takes the shortest way round. For a 350 and b 10, b − a is −340, which wraps to 20.
            // At t 0.5 the result is 360, which is left unwrapped.
            float d = Repeat(b - a, 360f);
            if (d > 180f)
            {
                d -= 360f;
            }

            return a + d * t;
        }

        private static float Repeat(float v, float length)
        {
            // Floor makes negative inputs wrap into [0, length) as well. For example, −340 gives
            // −340 + 360 = 20.
            return v - (float)Math.Floor(v / length) * length;
        }

        private sealed class Buffer
        {
            /// <summary>
            /// Capacity is one over the cap because Record adds a sample before it trims.
            /// </summary>
            public readonly List<Timed> Samples = new List<Timed>(MaxSamples + 1);
            /// <summary>
            /// Measured in host send-time units, the same scale as the sample times.
            /// </summary>
            public float Cursor;
            public bool Started;
        }

        private struct Timed
        {
            public float Time;
            public DecoyNetState State;
        }

        private const int MaxSamples = 24;
        private const float TeleportSnapDistSq = 4f * 4f;
    }
}
