/*
 * Keeps world objects and world events in step between a host and its clients through a
 * MessageRouter. The constructor registers each message type with a fixed id and channel on both
 * sides, then attaches client-side handlers that turn incoming messages into C# events. On the
 * host, HostStore queues object poses that Flush sends as one timestamped snapshot, and the other
 * Host methods broadcast single events. On a client, received snapshots go into a bounded,
 * time-ordered buffer per object, which Sample plays back a set delay behind the newest sample,
 * with smoothing and interpolation.
 */
using System;
using System.Collections.Generic;
using BoomNet;

namespace BoomOnline
{
    public sealed class WorldSyncManager
    {
        /// <summary>
        /// Upper bound on stored samples per object; Record drops the oldest once a buffer would
        /// exceed it.
        /// </summary>
        const int MaxSamples = 24;

        readonly MessageRouter _router;
        readonly bool _isHost;
        /// <summary>
        /// Optional clock used only to stamp outgoing snapshots. Without it every snapshot carries
        /// time 0, and because Record rejects times that do not increase, a client would keep only
        /// the first snapshot per object.
        /// </summary>
        readonly Func<float> _now;

        /// <summary>
        /// Host-side queue filled by HostStore and emptied by Flush.
        /// </summary>
        readonly List<WorldObjState> _outgoing = new List<WorldObjState>();
        /// <summary>
        /// Client-side sample history per world object, keyed by Key(kind, index).
        /// </summary>
        readonly Dictionary<int, Buffer> _buffers = new Dictionary<int, Buffer>();

        /// <summary>
        /// Registration runs on both host and client so either side can encode and decode every
        /// type. The host attaches no handler except the one for TeleportalUsed, so
        /// TeleportalUsedReceived is the only event it raises.
        /// </summary>
        public WorldSyncManager(MessageRouter router, bool isHost,
                                Action<string> log = null, Func<float> now = null)
        {
            _router = router ?? throw new ArgumentNullException(nameof(router));
            _isHost = isHost;
            _now = now;

            // Ids and channel choices must match on every peer. Snapshots and shrink ticks use the
            // State channel and everything else uses Events.
            router.Register<WorldSnapshot>(47, Channel.State);
            router.Register<WorldFell>(48, Channel.Events);
            router.Register<ObstacleHit>(87, Channel.Events);
            router.Register<PlantCut>(88, Channel.Events);
            router.Register<WobbleFx>(90, Channel.Events);
            router.Register<WorldStateSnapshot>(49, Channel.Events);
            router.Register<WorldSwitch>(50, Channel.Events);
            router.Register<WorldShrinkBounds>(51, Channel.Events);
            router.Register<WorldShrinkTick>(52, Channel.State);
            router.Register<WorldShrinkStop>(53, Channel.Events);
            router.Register<WorldWeather>(54, Channel.Events);
            router.Register<WorldLightning>(55, Channel.Events);
            router.Register<TeleportalUsed>(60, Channel.Events);

            // Attached on host and clients alike, because BroadcastTeleportalUsed has no host
            // check and either side may call it.
            router.On<TeleportalUsed>((conn, m) =>
                TeleportalUsedReceived?.Invoke((int)m.PortalIndex, m.R, m.G, m.B, (int)m.Source));

            if (!isHost)
            {
                // Snapshots raise no event; they only fill the interpolation buffers that Sample
                // reads.
                router.On<WorldSnapshot>(OnSnapshot);
                router.On<WorldFell>((conn, m) => FloorFellReceived?.Invoke((int)m.Kind, (int)m.Index));
                router.On<ObstacleHit>((conn, m) => ObstacleHitReceived?.Invoke((int)m.Index, m.Sink != 0, m.ForceX, m.ForceY));
                router.On<PlantCut>((conn, m) => PlantCutReceived?.Invoke((int)m.Index, m.LeafLitter != 0, m.Burned != 0));
                router.On<WobbleFx>((conn, m) => WobbleReceived?.Invoke((int)m.Index, m.ForceX, m.ForceY));
                router.On<WorldStateSnapshot>((conn, m) => FloorStatesReceived?.Invoke(m.Floors, m.DestroyedObstacles, m.CutPlants));
                router.On<WorldSwitch>((conn, m) => SwitchActivatedReceived?.Invoke((int)m.Index, (int)m.Activator));
                router.On<WorldShrinkBounds>((conn, m) => ShrinkBoundsReceived?.Invoke(m.TargetX, m.TargetY, (int)m.Owner, m.ShowMarker != 0));
                router.On<WorldShrinkTick>((conn, m) => ShrinkTickReceived?.Invoke(m.Timer));
                router.On<WorldShrinkStop>((conn, m) => ShrinkStopReceived?.Invoke());
                router.On<WorldWeather>((conn, m) => WeatherReceived?.Invoke(m.Night != 0));
                router.On<WorldLightning>((conn, m) => LightningReceived?.Invoke());
            }
        }

        public event Action<int, int> FloorFellReceived;
        public event Action<int, bool, float, float> ObstacleHitReceived;
        public event Action<int, bool, bool> PlantCutReceived;
        public event Action<int, float, float> WobbleReceived;
        public event Action<int, int> SwitchActivatedReceived;
        public event Action<float, float, int, bool> ShrinkBoundsReceived;
        public event Action<float> ShrinkTickReceived;
        public event Action ShrinkStopReceived;
        public event Action<bool> WeatherReceived;
        public event Action LightningReceived;
        public event Action<int, float, float, float, int> TeleportalUsedReceived;
        internal event Action<WorldFloorState[], byte[], ushort[]> FloorStatesReceived;

        /// <summary>
        /// Packs kind into the high byte and index into the low byte, so every (kind, index) pair
        /// gets a distinct key. For example, kind 2 and index 5 give 517.
        /// </summary>
        static int Key(byte kind, byte index) => (kind << 8) | index;

        /// <summary>
        /// Ignored on a client. Entries build up until the next Flush, so a state stored twice
        /// before a flush is sent twice in the same snapshot.
        /// </summary>
        internal void HostStore(WorldObjState s)
        {
            if (_isHost) _outgoing.Add(s);
        }

        /// <summary>
        /// Sends every queued state in one message with a shared send time, then clears the queue
        /// so each state goes out once. If nothing is queued, no message is sent.
        /// </summary>
        internal void Flush()
        {
            if (!_isHost) return;
            if (_outgoing.Count > 0)
            {
                float sendTime = _now != null ? _now() : 0f;
                _router.Broadcast(new WorldSnapshot { SendTime = sendTime, Objects = _outgoing.ToArray() });
            }
            _outgoing.Clear();
        }

        internal void HostFloorFell(byte kind, int index)
        {
            // Indexes outside the byte range are dropped rather than truncated, because casting
            // 300 to a byte would address object 44 instead.
            if (!_isHost || index < 0 || index > 255) return;
            _router.Broadcast(new WorldFell { Kind = kind, Index = (byte)index });
        }

        internal void HostObstacleHit(int index, bool sink, float forceX, float forceY)
        {
            if (!_isHost || index < 0 || index > 255) return;
            _router.Broadcast(new ObstacleHit { Index = (byte)index, Sink = (byte)(sink ? 1 : 0), ForceX = forceX, ForceY = forceY });
        }

        internal void HostPlantCut(int index, bool leafLitter, bool burned)
        {
            // Plant indexes travel as ushort, so the accepted range is 0 to 65535 instead of 0 to
            // 255.
            if (!_isHost || index < 0 || index > (int)ushort.MaxValue) return;
            _router.Broadcast(new PlantCut { Index = (ushort)index, LeafLitter = (byte)(leafLitter ? 1 : 0), Burned = (byte)(burned ? 1 : 0) });
        }

        internal void HostWobble(int index, float forceX, float forceY)
        {
            if (!_isHost || index < 0 || index > 255) return;
            _router.Broadcast(new WobbleFx { Index = (byte)index, ForceX = forceX, ForceY = forceY });
        }

        internal void HostSwitchActivated(int index, int activatorGlobal)
        {
            if (!_isHost || index < 0 || index > 255) return;
            // An activator outside 0 to 255, such as -1, is sent as 255.
            byte activator = activatorGlobal >= 0 && activatorGlobal <= 255 ? (byte)activatorGlobal : (byte)255;
            _router.Broadcast(new WorldSwitch { Index = (byte)index, Activator = activator });
        }

        internal void HostShrinkBounds(float targetX, float targetY, int ownerGlobal, bool showMarker)
        {
            if (!_isHost) return;
            byte owner = ownerGlobal >= 0 && ownerGlobal <= 255 ? (byte)ownerGlobal : (byte)255;
            _router.Broadcast(new WorldShrinkBounds { TargetX = targetX, TargetY = targetY, Owner = owner, ShowMarker = (byte)(showMarker ? 1 : 0) });
        }

        internal void HostShrinkTick(float timer)
        {
            if (!_isHost) return;
            _router.Broadcast(new WorldShrinkTick { Timer = timer });
        }

        internal void HostShrinkStop()
        {
            if (!_isHost) return;
            _router.Broadcast(new WorldShrinkStop());
        }

        internal void HostWeather(bool night)
        {
            if (!_isHost) return;
            _router.Broadcast(new WorldWeather { Night = (byte)(night ? 1 : 0) });
        }

        /// <summary>
        /// Same message as HostWeather, but sent to a single connection instead of broadcast.
        /// </summary>
        internal void SendWeather(int conn, bool night)
        {
            if (!_isHost) return;
            _router.Send(conn, new WorldWeather { Night = (byte)(night ? 1 : 0) });
        }

        internal void HostLightning()
        {
            if (!_isHost) return;
            _router.Broadcast(new WorldLightning());
        }

        internal void BroadcastTeleportalUsed(int portalIndex, float r, float g, float b, int source)
        {
            // Unlike the Host methods, this has no host check, so clients can broadcast it too.
            if (portalIndex < 0 || portalIndex > 255) return;
            byte src = source >= 0 && source <= 255 ? (byte)source : (byte)255;
            _router.Broadcast(new TeleportalUsed { PortalIndex = (byte)portalIndex, R = r, G = g, B = b, Source = src });
        }

        /// <summary>
        /// Null arrays become empty ones, so neither the emptiness check nor the message ever holds
        /// null. Nothing is sent when all three are empty or when called on a client.
        /// </summary>
        internal void SendWorldState(int conn, WorldFloorState[] floors, byte[] destroyedObstacles, ushort[] cutPlants)
        {
            floors = floors ?? System.Array.Empty<WorldFloorState>();
            destroyedObstacles = destroyedObstacles ?? System.Array.Empty<byte>();
            cutPlants = cutPlants ?? System.Array.Empty<ushort>();
            if (!_isHost || (floors.Length == 0 && destroyedObstacles.Length == 0 && cutPlants.Length == 0)) return;
            _router.Send(conn, new WorldStateSnapshot { Floors = floors, DestroyedObstacles = destroyedObstacles, CutPlants = cutPlants });
        }

        /// <summary>
        /// Returns false with zeroed outputs when the object has no samples. Otherwise it moves the
        /// object's cursor toward the newest sample time minus interpDelay and reads the pose at
        /// that cursor.
        /// </summary>
        internal bool Sample(byte kind, byte index, float dt, float interpDelay,
                             out float posX, out float posY, out float rot)
        {
            posX = posY = rot = 0f;
            if (!_buffers.TryGetValue(Key(kind, index), out var buf) || buf.Samples.Count == 0)
                return false;

            var s = buf.Samples;
            // The target playback time trails the newest received send time by interpDelay.
            float target = s[s.Count - 1].Time - interpDelay;
            if (!buf.Started)
            {
                // On the first sample the cursor jumps straight to the target, so playback does
                // not start from zero.
                buf.Cursor = target;
                buf.Started = true;
            }
            else
            {
                // The cursor advances with local time and is then pulled toward the target, which
                // absorbs jitter in snapshot arrival.
                buf.Cursor += dt;
                float err = target - buf.Cursor;
                // An error beyond 0.25 s snaps the cursor. A smaller error is closed by the
                // fraction dt*6, capped at 1. For example, dt 0.05 gives k 0.3, so an error of 0.1
                // adds 0.03.
                if (err > 0.25f || err < -0.25f)
                {
                    buf.Cursor = target;
                }
                else
                {
                    float k = dt * 6f;
                    buf.Cursor += err * (k > 1f ? 1f : k);
                }
            }

            float at = buf.Cursor;
            // A cursor past the newest or before the oldest sample holds that end's pose instead
            // of extrapolating.
            if (at >= s[s.Count - 1].Time)
            {
                Emit(s[s.Count - 1].Pose, out posX, out posY, out rot);
                return true;
            }
            if (at <= s[0].Time)
            {
                Emit(s[0].Pose, out posX, out posY, out rot);
                return true;
            }
            // Walks from newest to oldest and stops at the first pair whose older sample is at or
            // before the cursor. With samples at 1.0 and 1.1 and a cursor at 1.04, t is 0.4.
            for (int i = s.Count - 1; i > 0; i--)
            {
                if (s[i - 1].Time <= at)
                {
                    var older = s[i - 1];
                    var newer = s[i];
                    float span = newer.Time - older.Time;
                    // Guards against dividing by a near-zero span, in which case the older pose is
                    // used as is.
                    float t = span > 1e-5f ? (at - older.Time) / span : 0f;
                    posX = Lerp(older.Pose.PosX, newer.Pose.PosX, t);
                    posY = Lerp(older.Pose.PosY, newer.Pose.PosY, t);
                    rot = LerpAngle(older.Pose.Rot, newer.Pose.Rot, t);
                    return true;
                }
            }
            Emit(s[0].Pose, out posX, out posY, out rot);
            return true;
        }

        /// <summary>
        /// Drops all history and cursors. Sample then returns false until new snapshots arrive, and
        /// playback restarts with a snap.
        /// </summary>
        internal void ClearBuffers() => _buffers.Clear();

        static void Emit(Pose p, out float x, out float y, out float rot)
        {
            x = p.PosX; y = p.PosY; rot = p.Rot;
        }

        private void OnSnapshot(int conn, WorldSnapshot msg)
        {
            // Every object in one snapshot shares the message's single send time.
            for (int i = 0; i < msg.Objects.Length; i++)
                Record(msg.Objects[i], msg.SendTime);
        }

        private void Record(WorldObjState s, float sendTime)
        {
            // Creates a buffer the first time an object is seen.
            int key = Key(s.Kind, s.Index);
            if (!_buffers.TryGetValue(key, out var buf))
            {
                buf = new Buffer();
                _buffers[key] = buf;
            }
            var list = buf.Samples;
            // Snapshots that arrive late or duplicated are ignored. This keeps times strictly
            // increasing, which the search in Sample relies on.
            if (list.Count > 0 && sendTime <= list[list.Count - 1].Time)
                return;

            list.Add(new Timed
            {
                Time = sendTime,
                Pose = new Pose { PosX = s.PosX, PosY = s.PosY, Rot = s.Rot },
            });
            // Trims from the front, so the buffer keeps the most recent MaxSamples samples.
            if (list.Count > MaxSamples)
                list.RemoveAt(0);
        }

        static float Lerp(float a, float b, float t) => a + (b - a) * t;

        /// <summary>
        /// Interpolates in degrees along the shorter way round. With a at 350 and b at 10, delta is
        /// 20, so t 0.5 yields 360; the result is not wrapped back into 0 to 360.
        /// </summary>
        static float LerpAngle(float a, float b, float t)
        {
            float delta = Repeat(b - a, 360f);
            if (delta > 180f) delta -= 360f;
            return a + delta * t;
        }

        /// <summary>
        /// Floor-based modulo, giving a result in [0, length) for positive length even when v is
        /// negative. For example, Repeat(-340, 360) returns 20.
        /// </summary>
        static float Repeat(float v, float length) => v - (float)Math.Floor(v / length) * length;

        struct Pose
        {
            public float PosX, PosY, Rot;
        }

        struct Timed
        {
            public float Time;
            public Pose Pose;
        }

        /// <summary>
        /// Per-object playback state. Cursor is the current playback time and Started marks whether
        /// it has been seeded.
        /// </summary>
        sealed class Buffer
        {
            /// <summary>
            /// Capacity is MaxSamples + 1 because Record adds a sample before trimming the oldest.
            /// </summary>
            public readonly List<Timed> Samples = new List<Timed>(MaxSamples + 1);
            public float Cursor;
            public bool Started;
        }
    }
}
