using System;
using System.Collections.Generic;
using System.Text;
using BoomNet;
using BoomOnline.Slots;

namespace BoomOnline
{
    /// <summary>
    /// Top-level multiplayer session: a transport, its message router, the roster and the
    /// per-feature sync managers, plus heartbeat, ping, kick and quick-match handling.
    /// </summary>
    public sealed class Session
    {
        private const float HeartbeatIntervalSeconds = 1f;
        private readonly Action<string> _log;
        private readonly Func<float> _clock; // monotonic seconds handed to the sync managers
        private ITransport _transport;
        private SimulatedLatencyTransport _latencySim;
        private MessageRouter _router;
        private float _heartbeatTimer;
        private uint _heartbeatSeq;
        private int _simDelayMs;
        private int _simJitterMs;
        private int _simLossPercent;

        // --- Kicks: grace past the Kicked packet, the silence watchdog, and the own-leave defers.
        private struct PendingKick { public int Conn; public float Remaining; }
        private readonly List<PendingKick> _pendingKicks = new List<PendingKick>();
        private readonly Dictionary<int, float> _lastRecvByConn = new Dictionary<int, float>();
        private readonly List<int> _watchdogScratch = new List<int>();
        private const float KickDisconnectGraceSeconds = 0.4f;
        private const float LinkTimeoutSeconds = 10f; // silence watchdog — drop links that stop talking
        private bool _pendingSelfLeave;
        private bool _leaveAnnounced; // the courtesy goodbye was sent — Tick finishes the Leave after the grace
        private float _leaveAnnouncedRemaining;

        /// <summary>
        /// True when the host has the post-roster flow open; guests mirror it.
        /// </summary>
        public bool RoomFlowOpen => _roomFlowOpen;
        private bool _teamsOpen; // last announced state (Teams screen)
        private bool _roomFlowOpen; // last announced state (post-roster flow)

        private const float PingIntervalSeconds = 2f;
        private float _now;
        private float _pingTimer;
        private byte _pingSeq;
        private readonly Dictionary<int, PingOutstanding> _pingOutstanding = new Dictionary<int, PingOutstanding>();
        private readonly Dictionary<int, int> _rttByMachine = new Dictionary<int, int>();
        private readonly HashSet<string> _kickedAddresses = new HashSet<string>();

        private struct PingOutstanding { public byte Seq; public float SentAt; public int MachineId; }

        // --- Room directory — created lazily so an offline session never touches the lobby API.
        private RoomDirectory _room;
        public RoomDirectory Room
        {
            get { return _room ?? (_room = new RoomDirectory(_log)); }
        }

        public int MaxSlots { get; set; } = 6;

        // --- Room mirrors: the host announces its room info, clients read it.
        public string RoomCodeMirror { get; private set; } = "";
        private string _roomInfoSent = null;

        // --- Quick match: "looking for players" advert + the search loop + the room move.
        private float _qmPingLocsAge;
        private string _qmPingLocsCache = "";
        private int _qmPingLocsMachines = -1;
        private const float QmSearchIntervalSeconds = 10f;
        private const float QmFlushSeconds = 0.3f;
        private const float QmWelcomeTimeoutSeconds = 10f;
        private float _qmSearchTimer;
        private int _qmSearchPass;
        private bool _qmSearchInFlight;
        private QmMove _qmMove;

        public bool LookingForPlayers { get; private set; }

        // True = a running match is active, so a solo host shouldn't advertise.
        // Null = nobody asked → treated as no match running.
        public Func<bool> MatchActiveProbe { get; set; }

        public static int LocalMachineId { get; private set; } = MakeMachineId();

        private static int MakeMachineId()
        {
            int id = Guid.NewGuid().GetHashCode();
            // Zero is avoided, so a machine id of zero is never issued.
            return id == 0 ? 1 : id;
        }

        public static void OverrideMachineId(int id)
        {
            // A zero override is ignored for the same reason.
            if (id != 0) LocalMachineId = id;
        }

        public void SetLookingForPlayers(bool on)
        {
            if (Role != NetRole.Host) return;
            if (LookingForPlayers == on) return;
            LookingForPlayers = on;
            if (on) { _qmSearchTimer = 0f; _qmSearchPass = 0; } // search right now, then every interval
            // Advertising for players requires a room that isn't invite-only, so turning this on
            // unlocks it.
            if (on && _room != null && _room.InviteOnly) _room.SetInviteOnly(false); // same thing: not invite-only
            _log?.Invoke(on ? "[Session] looking for players: ON" : "[Session] looking for players: OFF");
        }

        public bool RoomInviteOnlyMirror { get; private set; }
        public bool RoomLookingMirror { get; private set; }

        public void SetInviteOnly(bool on)
        {
            if (Role != NetRole.Host || _room == null || !_room.IsOpen) return; // need a room to lock
            _room.SetInviteOnly(on);
            if (on && LookingForPlayers) SetLookingForPlayers(false); // mutually exclusive publicity modes
        }

        private void UpdateLookingAdvert(float dt)
        {
            if (Role != NetRole.Host || _room == null || Roster == null) return;
            int members = Roster.Slots.Count;
            int free = MaxSlots - members;
            bool matchLive = MatchActiveProbe != null && MatchActiveProbe();
            // The advert is still sent with wantLook false, which hides the room rather than
            // leaving the last advert up.
            bool wantLook = LookingForPlayers && !_room.InviteOnly
                            && !matchLive // no advert while a running match could take them
                            && _qmMove == null // nor while this room moves into another
                            && free > 0; // no advert = the room reads 'full'
            _room.SetAdvert(wantLook, free, members, BuildPingLocs(dt));
        }

        // Host's ping location first, then each guest machine's, '|'-separated; rebuilt when the
        // machine count changes or every 5 seconds.
        private string BuildPingLocs(float dt)
        {
            _qmPingLocsAge += dt;
            int machineCount = Roster.Machines.Count;
            // The cache is only refreshed when the guest count changes or after 5 seconds, so
            // ping-location drift shows up at most 5 seconds late.
            if (machineCount == _qmPingLocsMachines && _qmPingLocsAge < 5f) return _qmPingLocsCache;
            _qmPingLocsAge = 0f;
            _qmPingLocsMachines = machineCount;
            var sb = new StringBuilder();
            sb.Append(SteamUtil.LocalPingLocation());
            var machines = Roster.Machines;
            for (int i = 0; i < machines.Count; i++)
            {
                if (!machines[i].IsHost) sb.Append('|').Append(Roster.PingLocOf(machines[i].MachineId));
            }
            _qmPingLocsCache = sb.ToString();
            return _qmPingLocsCache;
        }

        // Worst ping to the host of hostRoomLocs, over its own guests and every member of guestRoomLocs.
        // -1 when any location is missing or unmeasurable.
        private static int WorstPingIfHosted(string hostRoomLocs, string guestRoomLocs)
        {
            if (string.IsNullOrEmpty(hostRoomLocs) || string.IsNullOrEmpty(guestRoomLocs)) return -1;
            string[] hostRoom = hostRoomLocs.Split('|');
            string[] guestRoom = guestRoomLocs.Split('|');
            string host = hostRoom[0];
            int worst = 0;
            // Starts at 1 because entry 0 of the hosting room is the host itself.
            for (int i = 1; i < hostRoom.Length; i++)
            {
                int ms = SteamUtil.EstimatePingBetween(hostRoom[i], host);
                // One unmeasurable pair makes the whole estimate -1 rather than a partial worst.
                if (ms < 0) return -1;
                if (ms > worst) worst = ms;
            }
            for (int i = 0; i < guestRoom.Length; i++)
            {
                int ms = SteamUtil.EstimatePingBetween(guestRoom[i], host);
                if (ms < 0) return -1;
                if (ms > worst) worst = ms;
            }
            return worst;
        }

        public void SetSimulatedLatency(int oneWayMs, int jitterMs)
        {
            _simDelayMs = oneWayMs < 0 ? 0 : oneWayMs;
            _simJitterMs = jitterMs < 0 ? 0 : jitterMs;
            if (_latencySim != null) { _latencySim.OneWayDelayMs = _simDelayMs; _latencySim.JitterMs = _simJitterMs; }
            _log?.Invoke($"[Session] simulated latency: {_simDelayMs} ms one-way +{_simJitterMs} ms jitter");
        }

        public void SetSimulatedLoss(int lossPercent)
        {
            _simLossPercent = lossPercent < 0 ? 0 : lossPercent > 100 ? 100 : lossPercent;
            if (_latencySim != null) _latencySim.LossPercent = _simLossPercent;
            _log?.Invoke($"[Session] simulated loss: {_simLossPercent}% of unreliable packets");
        }

        public bool KickMachine(int machineId)
        {
            if (Role != NetRole.Host || _router == null) return false;
            int conn = Roster != null ? Roster.ConnOfMachine(machineId) : -1;
            if (conn < 0) return false;
            string addr = _transport?.PeerAddress(conn);
            if (addr != null) _kickedAddresses.Add(addr);
            _router.Send(conn, new Kicked { Reason = 0 });
            _pendingKicks.Add(new PendingKick { Conn = conn, Remaining = KickDisconnectGraceSeconds });
            _log?.Invoke($"[Session] kicking machine {machineId} (conn {conn}, {addr ?? "address unknown"})");
            return true;
        }

        // --- An intentionally closing link announces itself first: a RoomClosed on a host /
        //     PeerGoodbye on a client, then Leave() runs after the same grace the kick path
        //     uses for the wire to flush. If this is never called, the silence watchdog still
        //     covers every peer.
        public void LeaveAnnounced()
        {
            if (Role == NetRole.Offline) return;
            if (_leaveAnnounced) return;
            // With nobody connected there is no one to say goodbye to, so the leave happens at
            // once.
            if (_router == null || PeerCount == 0) { Leave(); return; } // no link to announce on (or nobody listening)
            if (Role == NetRole.Host) _router.Broadcast(new RoomClosed());
            else _router.Broadcast(new PeerGoodbye());
            _leaveAnnounced = true;
            // Leave is deferred because this may be called from inside a message handler while the
            // router is still dispatching.
            _leaveAnnouncedRemaining = KickDisconnectGraceSeconds; // finish the Leave in Tick (not mid message-loop)
            _log?.Invoke(Role == NetRole.Host ? "[Session] closing the room (goodbye sent)" : "[Session] leaving the room (goodbye sent)");
        }

        public int PingMsOf(int machineId)
        {
            return _rttByMachine.TryGetValue(machineId, out int ms) ? ms : -1;
        }

        public int SimulatedDelayMs => _simDelayMs;
        public int SimulatedJitterMs => _simJitterMs;
        public int SimulatedLossPercent => _simLossPercent;

        public NetRole Role { get; private set; }

        public bool IsActive => Role != NetRole.Offline;

        public int PeerCount => _transport?.PeerCount ?? 0;

        public uint HeartbeatsSent { get; private set; }
        public uint HeartbeatsReceived { get; private set; }

        /// <summary>The set of players in the current room.</summary>
        public RosterManager Roster { get; private set; }

        public StateSyncManager StateSync { get; private set; }

        public CombatManager Combat { get; private set; }

        public DiscSyncManager DiscSync { get; private set; }

        public PowerupSyncManager PowerupSync { get; private set; }

        public WorldSyncManager WorldSync { get; private set; }

        public DecoySyncManager DecoySync { get; private set; }

        public MatchFlowManager MatchFlow { get; private set; }

        /// <summary>Invoked from whatever thread delivers callbacks; UI code should marshal as needed.</summary>
        public event Action<NetRole> RoleChanged;
        public event Action<int> PeerReady;
        public event Action<int> PeerLeft;
        public event Action<byte> KickedByHost;
        public event Action HostLinkLost; // fires once when a client's host connection is lost (then the session leaves itself)
        public event Action RoomClosedByHost; // fires once on a client when the host closes the room (then the session leaves itself)

        /// <summary>The host opened/closed the Teams screen; true while it is open.</summary>
        public event Action<bool> TeamsScreen;

        public Session(Action<string> log = null, Func<float> clock = null)
        {
            _log = log;
            _clock = clock;
        }

        public void HostSteam()
        {
            Begin(new SteamTransport(), NetRole.Host, true, "Steam host");
        }

        public void HostTcp(ushort port)
        {
            Begin(new TcpTransport(port), NetRole.Host, true, $"TCP host :{port}");
        }

        public void JoinSteam(ulong hostSteamId)
        {
            Begin(new SteamTransport(hostSteamId), NetRole.Client, false, $"Steam join {hostSteamId}");
        }

        public void JoinTcp(string host, ushort port)
        {
            Begin(new TcpTransport(host, port), NetRole.Client, false, $"TCP join {host}:{port}");
        }

        /// <summary>
        /// The Teams screen opens/closes on the host's side; guests are told.
        /// Host only, idempotent; late joins catch up on admit.
        /// </summary>
        public void AnnounceTeamsScreen(bool open)
        {
            if (Role != NetRole.Host || _router == null || Roster == null) return;
            if (_teamsOpen == open) return;
            _teamsOpen = open;
            if (open) Roster.SendRoom(new TeamsShow());
            else Roster.SendRoom(new TeamsHide());
            _log?.Invoke($"[Session] teams screen {(open ? "opened" : "closed")} (announced)");
        }

        public void AnnounceRoomFlow(bool open)
        {
            if (Role != NetRole.Host || _router == null || Roster == null) return;
            if (_roomFlowOpen == open) return;
            _roomFlowOpen = open;
            Roster.SendRoom(new RoomFlow { Open = open });
            _log?.Invoke($"[Session] settings flow {(open ? "opened" : "closed")} (announced)");
        }

        private RoomInfo CurrentRoomInfo() => new RoomInfo
        {
            Code = _room != null && _room.IsOpen ? _room.Code : "",
            InviteOnly = _room != null && _room.InviteOnly,
            LobbyId = (ulong)(_room != null && _room.IsOpen ? _room.LobbyId : 0),
            Looking = _room != null && _room.AdvertLooking,
        };

        private void AnnounceRoomInfoIfChanged()
        {
            if (Role != NetRole.Host || Roster == null) return;
            var info = CurrentRoomInfo();
            // The room info is only sent when this text fingerprint changes; the null starting
            // value forces the first send after each Begin.
            var fp = info.Code + "|" + info.InviteOnly + "|" + info.LobbyId + "|" + info.Looking;
            if (fp == _roomInfoSent) return;
            _roomInfoSent = fp;
            Roster.SendRoom(info);
            _log?.Invoke($"[Session] room info announced (code '{info.Code}', invite-only {info.InviteOnly})");
        }

        /// <summary>
        /// Leave the room from our side: the room closed, the transport disposed, all
        /// per-session state reset, role back to offline.
        /// </summary>
        public void Leave()
        {
            if (Role == NetRole.Offline) return;
            _room?.Close(); // the room (if open) goes down with us
            _pendingKicks.Clear(); // a deferred kick's disconnect is moot once we're leaving ourselves
            _pendingSelfLeave = false; // an explicit leave supersedes a pending link-loss defer
            _leaveAnnounced = false; // so does finishing an announced goodbye as a plain leave
            _leaveAnnouncedRemaining = 0f;
            _teamsOpen = false; // the flow is over — a future host starting a new room announces fresh
            _roomFlowOpen = false; // ditto — and the mirrors drop with us
            RoomCodeMirror = "";
            RoomInviteOnlyMirror = false;
            RoomLookingMirror = false;
            LookingForPlayers = false;
            _roomInfoSent = null;
            _kickedAddresses.Clear();
            _pingOutstanding.Clear();
            _rttByMachine.Clear();
            _lastRecvByConn.Clear();
            _pingTimer = 0f;
            _now = 0f;
            _transport?.Dispose();
            _transport = null;
            _latencySim = null;
            _router = null;
            Roster = null;
            StateSync = null;
            Combat = null;
            DiscSync = null;
            PowerupSync = null;
            WorldSync = null;
            DecoySync = null;
            MatchFlow = null;
            _heartbeatTimer = 0f;
            _heartbeatSeq = 0;
            HeartbeatsSent = 0;
            HeartbeatsReceived = 0;
            SetRole(NetRole.Offline);
            _log?.Invoke("[Session] left");
        }

        /// <summary>
        /// Pumps transport callbacks — must be called regularly from a single thread.
        /// </summary>
        public void Tick(float deltaSeconds)
        {
            // The room move runs before the router check because its leave-and-join step nulls the
            // router mid-move; returning true skips the rest of this tick so nothing touches the
            // freshly built session until the next call.
            if (QmMovePump(deltaSeconds)) return;
            if (_router == null) return;
            _now += deltaSeconds;
            _router.Tick();
            AnnounceRoomInfoIfChanged();
            UpdateLookingAdvert(deltaSeconds);
            QmSearchTick(deltaSeconds);

            // Traffic silence watchdog: a link that sends nothing for LinkTimeoutSeconds is
            // dead even if the transport never said so — drop it; the transport's PeerLeft
            // then fires the usual leave paths exactly like the kick path does.
            if (!_leaveAnnounced && _lastRecvByConn.Count > 0)
            {
                _watchdogScratch.Clear();
                foreach (var kv in _lastRecvByConn)
                    if (_now - kv.Value >= LinkTimeoutSeconds) _watchdogScratch.Add(kv.Key);
                for (int i = 0; i < _watchdogScratch.Count; i++)
                {
                    int conn = _watchdogScratch[i];
                    _lastRecvByConn.Remove(conn);
                    _log?.Invoke($"[Session] link watchdog: conn {conn} silent {LinkTimeoutSeconds:0}s — dropping the link");
                    // A zero grace means the disconnect runs later in this same Tick, after the
                    // heartbeat and ping steps, not on the next frame.
                    _pendingKicks.Add(new PendingKick { Conn = conn, Remaining = 0f });
                }
            }

            _heartbeatTimer += deltaSeconds;
            if (_heartbeatTimer >= HeartbeatIntervalSeconds)
            {
                _heartbeatTimer = 0f;
                if (_transport.PeerCount > 0)
                {
                    _heartbeatSeq++;
                    _router.Broadcast(new Heartbeat { Sequence = _heartbeatSeq });
                    HeartbeatsSent++;
                }
            }

            if (Role == NetRole.Host && Roster != null)
            {
                _pingTimer += deltaSeconds;
                if (_pingTimer >= PingIntervalSeconds)
                {
                    _pingTimer = 0f;
                    var machines = Roster.Machines;
                    // The host lists itself at 0 ms so it appears in every report.
                    _rttByMachine[LocalMachineId] = 0;
                    for (int i = 0; i < machines.Count; i++)
                    {
                        var info = machines[i];
                        if (info.MachineId == LocalMachineId) continue;
                        int conn = Roster.ConnOfMachine(info.MachineId);
                        if (conn < 0) continue;
                        _pingSeq++;
                        // One outstanding probe per connection; a new one overwrites an unanswered
                        // one, so a slow echo from the previous round is then rejected by the
                        // sequence check.
                        _pingOutstanding[conn] = new PingOutstanding { Seq = _pingSeq, SentAt = _now, MachineId = info.MachineId };
                        _router.Send(conn, new PingProbe { Seq = _pingSeq });
                    }
                    int peerCount = 0;
                    for (int i = 0; i < machines.Count; i++) if (_rttByMachine.ContainsKey(machines[i].MachineId)) peerCount++;
                    var report = new PingReport { MachineIds = new int[peerCount], RttMs = new ushort[peerCount] };
                    int k = 0;
                    for (int i = 0; i < machines.Count; i++)
                    {
                        if (_rttByMachine.TryGetValue(machines[i].MachineId, out int ms))
                        {
                            report.MachineIds[k] = machines[i].MachineId;
                            // Clamped to the ushort wire range, e.g. 70000 ms is sent as 65535.
                            report.RttMs[k] = (ushort)(ms < 0 ? 0 : ms > ushort.MaxValue ? ushort.MaxValue : ms);
                            k++;
                        }
                    }
                    _router.Broadcast(report);
                }
            }

            // Deferred kicks: give the Kicked packet a grace to leave the wire, then drop the
            // transport link (the transport's PeerLeft fires the same path as a dead socket).
            for (int i = _pendingKicks.Count - 1; i >= 0; i--)
            {
                var p = _pendingKicks[i];
                p.Remaining -= deltaSeconds;
                if (p.Remaining <= 0f)
                {
                    _pendingKicks.RemoveAt(i);
                    _transport?.Disconnect(p.Conn);
                    _log?.Invoke($"[Session] conn {p.Conn} disconnected (kick/goodbye)");
                }
                else _pendingKicks[i] = p;
            }

            // Announced leave finishing — peers have the goodbye, the grace is for it to leave the wire.
            if (_leaveAnnounced)
            {
                _leaveAnnouncedRemaining -= deltaSeconds;
                // Returns at once because Leave nulls the router and transport; the self-leave
                // below would otherwise be a second, no-op Leave.
                if (_leaveAnnouncedRemaining <= 0f) { Leave(); return; }
            }

            if (_pendingSelfLeave)
            {
                _pendingSelfLeave = false;
                Leave();
            }
        }

        private void Begin(ITransport transport, NetRole role, bool asHost, string description)
        {
            // Any previous session is fully torn down first, so handlers from an old router never
            // see the new state.
            Leave();
            // The real transport is always wrapped, so simulated latency and loss set before
            // joining take effect, and can be changed live through _latencySim.
            _latencySim = new SimulatedLatencyTransport(transport)
            {
                OneWayDelayMs = _simDelayMs,
                JitterMs = _simJitterMs,
                LossPercent = _simLossPercent,
            };
            _transport = _latencySim;
            _router = new MessageRouter(_transport, 66);

            // Only connections already in the map are refreshed, so a kicked or refused peer that
            // never reached PeerReady is never added to the watchdog and keeps no liveness entry.
            _router.MessageReceived += connectionId => { if (_lastRecvByConn.ContainsKey(connectionId)) _lastRecvByConn[connectionId] = _now; }; // watchdog: any inbound traffic is a liveness proof
            _router.Register<Heartbeat>(16, Channel.Control);
            _router.On<Heartbeat>((conn, hb) => HeartbeatsReceived++);

            _router.Register<PingProbe>(70, Channel.Control);
            _router.Register<PingEcho>(71, Channel.Control);
            _router.Register<PingReport>(72, Channel.Control);
            _router.On<PingProbe>((conn, msg) =>
            {
                if (Role == NetRole.Client) _router.Send(conn, new PingEcho { Seq = msg.Seq });
            });
            _router.On<PingEcho>((conn, msg) =>
            {
                if (Role != NetRole.Host) return;
                // Only the echo for the latest probe on that connection counts; a stale echo after
                // a newer probe is ignored. The RTT is in whole milliseconds, e.g. sent at 12.30
                // s, echoed at 12.38 s gives 80.
                if (_pingOutstanding.TryGetValue(conn, out var o) && o.Seq == msg.Seq)
                {
                    _pingOutstanding.Remove(conn);
                    _rttByMachine[o.MachineId] = (int)((_now - o.SentAt) * 1000f);
                }
            });
            _router.On<PingReport>((conn, msg) =>
            {
                if (Role != NetRole.Client) return;
                // Clients replace their whole table each report, so machines that left drop out of
                // the display.
                _rttByMachine.Clear();
                for (int i = 0; i < msg.MachineIds.Length; i++) _rttByMachine[msg.MachineIds[i]] = msg.RttMs[i];
            });

            _router.Register<Kicked>(69, Channel.Control);
            _router.On<Kicked>((conn, msg) =>
            {
                if (Role != NetRole.Client) return;
                _log?.Invoke($"[Session] removed from the room by the host (reason {msg.Reason})");
                KickedByHost?.Invoke(msg.Reason);
                _pendingSelfLeave = true;
            });

            _router.Register<RoomClosed>(73, Channel.Control);
            _router.On<RoomClosed>((conn, msg) =>
            {
                if (Role != NetRole.Client) return;
                if (_leaveAnnounced) return; // we announced our own leave already
                _log?.Invoke("[Session] the host closed the room");
                RoomClosedByHost?.Invoke();
                _pendingSelfLeave = true;
            });

            _router.Register<PeerGoodbye>(74, Channel.Control);
            _router.On<PeerGoodbye>((conn, msg) =>
            {
                if (Role != NetRole.Host) return;
                _log?.Invoke($"[Session] conn {conn} said goodbye — dropping it");
                _pendingKicks.Add(new PendingKick { Conn = conn, Remaining = 0f });
            });

            _router.Register<TeamsShow>(75, Channel.Control);
            _router.On<TeamsShow>((conn, msg) => { if (Role == NetRole.Client) TeamsScreen?.Invoke(true); });
            _router.Register<TeamsHide>(76, Channel.Control);
            _router.On<TeamsHide>((conn, msg) => { if (Role == NetRole.Client) TeamsScreen?.Invoke(false); });

            // Room state — the host is the truth, clients mirror.
            _router.Register<RoomFlow>(82, Channel.Control);
            _router.On<RoomFlow>((conn, msg) => { if (Role == NetRole.Client) _roomFlowOpen = msg.Open; });
            _router.Register<RoomInfo>(83, Channel.Control);
            _router.On<RoomInfo>((conn, msg) =>
            {
                if (Role != NetRole.Client) return;
                RoomCodeMirror = msg.Code ?? "";
                RoomLookingMirror = msg.Looking;
                RoomInviteOnlyMirror = msg.InviteOnly;
                if (msg.LobbyId != 0) Room.JoinAsMember(msg.LobbyId);
            });

            _router.Register<MoveToRoom>(86, Channel.Control);
            _router.On<MoveToRoom>((conn, msg) =>
            {
                // A second move order during a move is ignored.
                if (Role != NetRole.Client || _qmMove != null) return;
                // The short timer lets the move start on the next pump rather than inside this
                // message handler.
                _qmMove = new QmMove { HostId = msg.HostSteamId, LobbyId = msg.LobbyId, Phase = 0, Timer = 0.05f /* next pump tick */ , Seats = CaptureMySeats() };
                _log?.Invoke($"[Session] quick match: this room is merging — following to host {msg.HostSteamId}");
            });

            _router.PeerReady += id =>
            {
                if (Role == NetRole.Host)
                {
                    string addr = _transport?.PeerAddress(id);
                    if (addr != null && _kickedAddresses.Contains(addr))
                    {
                        _log?.Invoke($"[Session] refused {addr} (kicked from this room earlier)");
                        _router.Send(id, new Kicked { Reason = 1 });
                        _pendingKicks.Add(new PendingKick { Conn = id, Remaining = KickDisconnectGraceSeconds });
                        return;
                    }
                }
                _log?.Invoke($"[Session] peer {id} ready");
                // Registering here starts the silence watchdog for this link; a refused address
                // returns above and is never watched.
                _lastRecvByConn[id] = _now;
                PeerReady?.Invoke(id);
            };
            _router.PeerLeft += id =>
            {
                _lastRecvByConn.Remove(id);
                _log?.Invoke($"[Session] peer {id} left");
                PeerLeft?.Invoke(id);
                // A client treats any dropped link as losing the host, except when it already
                // plans to leave, announced its own goodbye, or is mid quick-match move where the
                // drop is expected.
                if (Role == NetRole.Client && !_pendingSelfLeave && !_leaveAnnounced && _qmMove == null)
                {
                    _log?.Invoke("[Session] host link lost — leaving");
                    HostLinkLost?.Invoke();
                    _pendingSelfLeave = true;
                }
            };
            _router.PeerRejected += (id, reason) => _log?.Invoke($"[Session] rejected: {reason}");

            Roster = new RosterManager(_router, asHost, MaxSlots, LocalMachineId, _log, SteamUtil.LocalPersonaName(),
                                       IsConnBarred,
                                       conn => { _pendingKicks.Add(new PendingKick { Conn = conn, Remaining = 0f }); },
                                       (conn, reason) =>
                                       {
                                           _router.Send(conn, new Kicked { Reason = reason });
                                           _pendingKicks.Add(new PendingKick { Conn = conn, Remaining = KickDisconnectGraceSeconds });
                                       },
                                       SteamUtil.LocalPingLocation);
            Roster.MachineAdmitted += conn =>
            {
                if (Role != NetRole.Host) return;
                // A newly admitted machine gets the room info and an open Teams screen directly,
                // since the idempotent announce methods won't resend them.
                _router.Send(conn, CurrentRoomInfo()); // late joins catch up on the room's state
                if (_teamsOpen) _router.Send(conn, new TeamsShow());
            };

            StateSync = new StateSyncManager(_router, asHost, _log, _clock, Roster.IsSeatOf);
            Combat = new CombatManager(_router, asHost, _log);
            DiscSync = new DiscSyncManager(_router, asHost, _log, _clock);
            PowerupSync = new PowerupSyncManager(_router, asHost, _log);
            WorldSync = new WorldSyncManager(_router, asHost, _log, _clock);
            DecoySync = new DecoySyncManager(_router, asHost, _log, _clock, Roster.IsSeatOf);
            MatchFlow = new MatchFlowManager(_router, asHost, _log);
            // The inner transport is started, not the wrapper; every handler is registered before
            // this so no early callback is missed.
            if (asHost) transport.StartHost();
            else transport.StartClient();
            SetRole(role);
            _log?.Invoke($"[Session] {description} started (role {role})");
        }

        private bool IsConnBarred(int conn)
        {
            if (Role != NetRole.Host) return false;
            // A connection waiting on its kick grace is barred as well as any address kicked
            // earlier in this room.
            for (int i = 0; i < _pendingKicks.Count; i++)
                if (_pendingKicks[i].Conn == conn) return true;
            string addr = _transport?.PeerAddress(conn);
            return addr != null && _kickedAddresses.Contains(addr);
        }

        private void SetRole(NetRole role)
        {
            Role = role;
            RoleChanged?.Invoke(role);
        }

        // --- Quick match — host-local search loop with the worst-ping rule and the room move. ---

        public bool QuickMatchMoving => _qmMove != null;

        private void QmSearchTick(float dt)
        {
            if (Role != NetRole.Host || !LookingForPlayers || _room == null || _qmMove != null) return;
            // A closed or hidden room resets the timer so a search runs right away once the advert
            // is back.
            if (!_room.IsOpen || !_room.AdvertLooking) { _qmSearchTimer = 0f; return; }
            _qmSearchTimer -= dt;
            // Only one lobby search runs at a time, and none while the room directory is busy.
            if (_qmSearchTimer > 0f || _qmSearchInFlight || _room.Busy) return;
            _qmSearchTimer = QmSearchIntervalSeconds;
            // Nearer passes first; from the third search on the search stays at the far distance.
            var dist = _qmSearchPass == 0 ? RoomSearchDistance.Close
                     : _qmSearchPass == 1 ? RoomSearchDistance.Default
                     : RoomSearchDistance.Far;
            _qmSearchPass++;
            _qmSearchInFlight = true;
            _room.FindLooking(dist, (rooms, err) =>
            {
                _qmSearchInFlight = false;
                if (rooms == null || rooms.Count == 0) return;
                // Results are dropped if the host stopped looking, lost its role or started a move
                // while the search was running.
                if (_qmMove != null || Role != NetRole.Host || Roster == null || !LookingForPlayers) return; // state changed while in flight
                EvaluateQuickMatch(rooms);
            });
        }

        private void EvaluateQuickMatch(List<RoomDirectory.LookingRoom> rooms)
        {
            int mine = Roster.Slots.Count;
            // Uses the last advert string, built by UpdateLookingAdvert, rather than rebuilding it
            // here.
            string myPing = _qmPingLocsCache;
            // Both directions, worst pair: if either of us hosts, whose ping is worse? Ties and
            // missing data fall back to the size rule; nothing compatible = don't move.
            RoomDirectory.LookingRoom best = default;
            int bestPair = int.MaxValue, bestIfHosted = -1, bestIfJoined = -1;
            bool found = false;
            foreach (var r in rooms)
            {
                // Both the total size and the other room's free seats must fit our players.
                if (mine + r.Size > MaxSlots) continue;
                if (r.SeatsFree < mine) continue;
                // Argument order decides who hosts: the first string's first entry is the hosting
                // machine.
                int asHost = Session.WorstPingIfHosted(r.PingLocs, myPing); // they host, we join
                int asJoiner = Session.WorstPingIfHosted(myPing, r.PingLocs); // we host, they join
                // A pair with any unmeasurable direction sorts after every measured one.
                int pair = asHost >= 0 && asJoiner >= 0 ? System.Math.Min(asHost, asJoiner) : int.MaxValue;
                // Lower pair ping wins; ties prefer the larger room, then the smaller lobby id, so
                // the choice is the same whatever the order of the list.
                if (!found || pair < bestPair || pair == bestPair && (r.Size > best.Size || r.Size == best.Size && r.LobbyId < best.LobbyId))
                { best = r; bestPair = pair; bestIfHosted = asHost; bestIfJoined = asJoiner; found = true; }
            }
            if (!found) return;
            bool theyMove;
            if (bestIfHosted >= 0 && bestIfJoined >= 0 && bestIfHosted != bestIfJoined)
            {
                theyMove = bestIfHosted < bestIfJoined;
                _log?.Invoke($"[Session] quick match: room {best.Code} — merged worst ping: they host {bestIfHosted}ms vs we host {bestIfJoined}ms");
            }
            else
            {
                // With no ping preference, the smaller room moves; equal sizes move the room with
                // the larger lobby id, so both hosts reach the opposite answer and only one moves.
                theyMove = mine < best.Size || mine == best.Size && _room.LobbyId > best.LobbyId;
                if (bestIfHosted < 0 || bestIfJoined < 0) _log?.Invoke($"[Session] quick match: room {best.Code} — no ping data (emulator/unmeasured), size rule decides");
            }
            if (!theyMove)
            {
                _log?.Invoke($"[Session] quick match: found room {best.Code} ({best.Size} in) — they move, holding");
                return;
            }
            _log?.Invoke($"[Session] quick match: found room {best.Code} ({best.Size} in, {best.SeatsFree} free) — we move");
            StartRoomMove(best.HostId, best.LobbyId);
        }

        // Host side: hide the advert, tell the room where to go, then move after a short flush.
        private void StartRoomMove(ulong hostId, ulong lobbyId)
        {
            if (_qmMove != null || Role != NetRole.Host || Roster == null) return;
            // The advert is hidden first so other hosts stop picking this room during the move.
            _room.SetAdvert(false, 0, 0, "");
            Roster.SendRoom(new MoveToRoom { HostSteamId = hostId, LobbyId = lobbyId });
            _qmMove = new QmMove { HostId = hostId, LobbyId = lobbyId, Phase = 0, Timer = QmFlushSeconds, Seats = CaptureMySeats() };
            _log?.Invoke($"[Session] quick match: merging into host {hostId} — room told, moving shortly");
        }

        private List<QmSeat> CaptureMySeats()
        {
            var seats = new List<QmSeat>();
            if (Roster == null) return seats;
            foreach (Slot slot in Roster.Slots)
            {
                // Only this machine's own seats are carried; each guest machine re-seats its own
                // on arrival.
                if (!Roster.IsSlotMine(slot.GlobalIndex)) continue;
                int local = Roster.LocalOf(slot.GlobalIndex);
                seats.Add(new QmSeat
                {
                    LocalIndex = local >= 0 ? local : seats.Count,
                    Type = slot.Type,
                    Character = slot.Character,
                    Hat = slot.Hat,
                    Ready = slot.Ready,
                    Name = slot.Name,
                });
            }
            return seats;
        }

        // Returns true on the tick the move leaves the old room (Tick stops there).
        private bool QmMovePump(float dt)
        {
            if (_qmMove == null) return false;
            var move = _qmMove;
            switch (move.Phase)
            {
                case 0: // flush wait, then leave and join the new host
                    move.Timer -= dt;
                    if (move.Timer > 0f) return false;
                    _log?.Invoke($"[Session] quick match: moving to host {move.HostId} ({move.Seats.Count} seat(s) to carry)");
                    // Leave clears _qmMove only indirectly: it keeps the local move object, so
                    // phase 1 still runs after the join.
                    Leave();
                    JoinSteam(move.HostId);
                    move.Phase = 1;
                    move.Timer = QmWelcomeTimeoutSeconds;
                    return true;
                case 1: // waiting for the new room's welcome, then re-seat
                    if (Role == NetRole.Offline)
                    {
                        _log?.Invoke("[Session] quick match: the move failed (join refused/dropped) — offline");
                        _qmMove = null;
                        return false;
                    }
                    // A non-empty room code means the new host's RoomInfo arrived, which is taken
                    // as the welcome.
                    if (RoomCodeMirror.Length > 0)
                    {
                        foreach (var seat in move.Seats)
                        {
                            Roster.RequestLocalSlot(seat.LocalIndex, seat.Type, seat.Name);
                            Roster.UpdateLocalSlot(seat.LocalIndex, seat.Character, seat.Hat, 0, seat.Ready, seat.Name);
                        }
                        _log?.Invoke($"[Session] quick match: arrived in room {RoomCodeMirror} — re-seated {move.Seats.Count} player(s)");
                        _qmMove = null;
                        return false;
                    }
                    move.Timer -= dt;
                    if (move.Timer <= 0f)
                    {
                        _log?.Invoke("[Session] quick match: no welcome from the new room in time — leaving (offline)");
                        _qmMove = null;
                        // The leave is queued for the end of Tick instead of run here.
                        _pendingSelfLeave = true;
                    }
                    return false;
                default:
                    return false;
            }
        }

        private sealed class QmSeat
        {
            public int LocalIndex;
            public SlotType Type;
            public int Character;
            public int Hat;
            public bool Ready;
            public string Name;
        }

        private sealed class QmMove
        {
            public ulong HostId;
            public ulong LobbyId;
            public int Phase;
            public float Timer;
            public List<QmSeat> Seats;
        }
    }
}
