/*
 * Keeps the room's machine list and seat list, with the host deciding and clients mirroring it. On
 * the host, local calls and clients' SlotRequest, SlotUpdate and SlotRelease messages change the
 * Roster, and then Publish reorders the seats. Publish sends each admitted machine only the seats
 * that changed, as RosterDelta, and tells each owner its seats' global indices with SlotAssigned;
 * SendPresence sends the machine list. A client replaces its copy on RosterSnapshot, applies
 * deltas, and maps its local seats from SlotAssigned; seat messages made before the handshake wait
 * until PeerReady and go out after the MachineHello. While HoldSlotsOnPeerLeft is set, a departing
 * machine's seats are marked disconnected rather than removed, and a MachineHello with the same
 * machine id reclaims them; DropDisconnectedSlots removes whatever is still held. Changed is
 * raised after every change to either list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BoomNet;
using BoomOnline.Slots;

namespace BoomOnline
{
    /// <summary>
    /// The room's machines and seats. The host is the authority: it admits machines (MachineHello),
    /// assigns global seat indices and mirrors every change to all admitted machines; clients keep
    /// a copy and ask the host for their own seats.
    /// </summary>
    public sealed class RosterManager
    {
        private readonly MessageRouter _router;
        private readonly bool _isHost;
        private readonly int _localMachineId;
        private readonly Action<string> _log;
        private readonly string _localName;
        /// <summary>
        /// Asked on each MachineHello; a barred connection gets no answer at all.
        /// </summary>
        private readonly Func<int, bool> _isConnBarred;
        private readonly Action<int> _dropConn;
        /// <summary>
        /// Refuse prefers this, which passes a Kicked reason, and falls back to _dropConn only when
        /// it is null.
        /// </summary>
        private readonly Action<int, byte> _kickConn;
        private readonly Func<string> _localPingLoc;

        private readonly Roster _roster;
        /// <summary>
        /// Host: the host itself is at index 0 (added in the constructor), then machines in
        /// admission order; RankOf turns this position into seat order. Client: replaced whole by
        /// each MachinePresence.
        /// </summary>
        private readonly List<MachineInfo> _machines = new List<MachineInfo>();
        // Host: each admitted machine's connection (-1 once it is gone) and ping location.
        private readonly Dictionary<int, int> _connByMachine = new Dictionary<int, int>();
        private readonly Dictionary<int, string> _pingLocByMachine = new Dictionary<int, string>();
        // Host: what every machine was last told of each seat, so only changes go out.
        private readonly List<string> _published = new List<string>();
        /// <summary>
        /// Pruned at the end of each Publish, so seats no longer in the roster don't stay here.
        /// </summary>
        private readonly Dictionary<Slot, int> _assignedSent = new Dictionary<Slot, int>();
        // Client: this machine's seats, local index to global index, as the host assigned them.
        private readonly Dictionary<int, int> _globalByLocal = new Dictionary<int, int>();
        /// <summary>
        /// Reused by ViewOf for every seat, so Publish doesn't allocate a writer per seat.
        /// </summary>
        private readonly PacketWriter _viewScratch = new PacketWriter(64);
        /// <summary>
        /// -1 until PeerReady; while it is -1, SendToHost queues instead of sending.
        /// </summary>
        private int _hostConn = -1;
        // Client: seat messages made before the host is reached; they follow the MachineHello.
        private readonly List<Action<int>> _waitingForHost = new List<Action<int>>();

        /// <summary>Host only: while set (a match is running) a departing machine's seats are held.</summary>
        public bool HoldSlotsOnPeerLeft { get; set; }

        /// <summary>Host only: while set (the room is busy) new machines are refused.</summary>
        public bool RefuseNewMachines { get; set; }

        /// <summary>
        /// Raised after any change to seats, machines or a client's local-to-global map.
        /// </summary>
        public event Action Changed;
        /// <summary>
        /// Clients raise this when MatchStart arrives; the host raises it itself in
        /// BroadcastMatchStart.
        /// </summary>
        public event Action<MatchStart> MatchStarting;
        /// <summary>
        /// Raised after the newcomer has its snapshot and seat assignments, so handlers can send to
        /// it at once.
        /// </summary>
        public event Action<int> MachineAdmitted;
        /// <summary>
        /// Raised after MachineAdmitted, only for a machine that came back to its held seats.
        /// </summary>
        public event Action<int, int> MachineReclaimed;

        public RosterManager(MessageRouter router, bool isHost, int maxSlots, int localMachineId, Action<string> log,
                             string localName, Func<int, bool> isConnBarred, Action<int> dropConn,
                             Action<int, byte> kickConn, Func<string> localPingLoc)
        {
            _router = router;
            _isHost = isHost;
            _localMachineId = localMachineId;
            _log = log;
            _localName = localName ?? "";
            _isConnBarred = isConnBarred;
            _dropConn = dropConn;
            _kickConn = kickConn;
            _localPingLoc = localPingLoc;
            _roster = new Roster(maxSlots);

            // Every roster message travels on the Control channel; each type is registered before
            // its handler is attached.
            router.Register<SlotRequest>(MsgId.SlotRequest, Channel.Control);
            router.Register<SlotAssigned>(MsgId.SlotAssigned, Channel.Control);
            router.Register<SlotUpdate>(MsgId.SlotUpdate, Channel.Control);
            router.Register<SlotRelease>(MsgId.SlotRelease, Channel.Control);
            router.Register<RosterDelta>(MsgId.RosterDelta, Channel.Control);
            router.Register<RosterSnapshot>(MsgId.RosterSnapshot, Channel.Control);
            router.Register<MatchStart>(MsgId.MatchStart, Channel.Control);
            router.Register<MachineHello>(MsgId.MachineHello, Channel.Control);
            router.Register<MachinePresence>(MsgId.MachinePresence, Channel.Control);

            router.On<SlotRequest>(OnSlotRequest);
            router.On<SlotAssigned>(OnSlotAssigned);
            router.On<SlotUpdate>(OnSlotUpdate);
            router.On<SlotRelease>(OnSlotRelease);
            router.On<RosterDelta>(OnRosterDelta);
            router.On<RosterSnapshot>(OnRosterSnapshot);
            // The host ignores an incoming MatchStart; it only starts matches through
            // BroadcastMatchStart.
            router.On<MatchStart>((conn, msg) => { if (!_isHost) MatchStarting?.Invoke(msg); });
            router.On<MachineHello>(OnMachineHello);
            router.On<MachinePresence>(OnMachinePresence);
            router.PeerReady += OnPeerReady;
            router.PeerLeft += OnPeerLeft;

            if (isHost)
            {
                // Because the host comes first in _machines, RankOf gives it 0 and its seats
                // always sort first.
                _machines.Add(new MachineInfo { MachineId = localMachineId, Name = _localName, IsHost = true });
            }
        }

        public IReadOnlyList<Slot> Slots => _roster.Slots;

        public IReadOnlyList<MachineInfo> Machines => _machines;

        public Slot Get(int globalIndex) => _roster.Get(globalIndex);

        /// <summary>The seat belongs to this machine.</summary>
        public bool IsSlotMine(int globalIndex)
        {
            Slot slot = _roster.Get(globalIndex);
            // Compares machine ids, so a seat this machine held and reclaimed on a new connection
            // still counts as its own.
            return slot != null && slot.OwnerMachineId == _localMachineId;
        }

        /// <summary>Host: the seat is played on the machine at this connection.</summary>
        public bool IsSeatOf(int conn, int globalIndex)
        {
            Slot slot = _roster.Get(globalIndex);
            return slot != null && slot.OwnerPeer == conn;
        }

        /// <summary>The seat is played here: this machine's, with a local index.</summary>
        public bool IsLocal(int globalIndex) => LocalOf(globalIndex) >= 0;

        /// <summary>
        /// Gives -1 when the seat isn't played here.
        /// </summary>
        public int LocalOf(int globalIndex)
        {
            // The host knows its seats by owner, Roster.HostPeer, and reads the local index
            // straight from the seat.
            if (_isHost)
            {
                Slot slot = _roster.Get(globalIndex);
                return slot != null && slot.OwnerPeer == Roster.HostPeer ? slot.LocalIndex : -1;
            }
            // A client needs both the roster entry marking the seat as its own and a SlotAssigned
            // for it; until both arrive, this gives -1. The reverse lookup scans the map, which
            // holds one entry per local seat.
            if (!IsSlotMine(globalIndex)) return -1;
            foreach (var kv in _globalByLocal)
                if (kv.Value == globalIndex) return kv.Key;
            return -1;
        }

        public int GlobalOf(int localIndex)
        {
            // -1 until the host's SlotAssigned for that local index has arrived.
            if (!_isHost) return _globalByLocal.TryGetValue(localIndex, out int global) ? global : -1;
            Slot slot = _roster.Find(Roster.HostPeer, localIndex);
            return slot != null ? slot.GlobalIndex : -1;
        }

        /// <summary>Host: the admitted machine's live connection, -1 if none.</summary>
        public int ConnOfMachine(int machineId)
        {
            return _connByMachine.TryGetValue(machineId, out int conn) ? conn : -1;
        }

        public string PingLocOf(int machineId)
        {
            // This machine's location is read fresh each time; other machines' locations are the
            // ones their MachineHello gave.
            if (machineId == _localMachineId) return _localPingLoc?.Invoke() ?? "";
            return _pingLocByMachine.TryGetValue(machineId, out string loc) ? loc : "";
        }

        // --- Local seats ---

        public void RequestLocalSlot(int localIndex, SlotType type, string name)
        {
            if (_isHost)
            {
                // A second request for a local index the host already seats is ignored.
                if (_roster.Find(Roster.HostPeer, localIndex) != null) return;
                AddSlot(Roster.HostPeer, localIndex, type, name, _localMachineId);
                Publish();
                return;
            }
            // The owner machine id goes along, but the host sets the seat's owner from the
            // connection's admitted machine, not from this field.
            SendToHost(new SlotRequest { LocalIndex = localIndex, Type = type, Name = name, OwnerMachineId = _localMachineId });
        }

        public void UpdateLocalSlot(int localIndex, int character, int hat, int team, bool ready, string name)
        {
            if (_isHost)
            {
                Slot slot = _roster.Find(Roster.HostPeer, localIndex);
                if (slot == null) return;
                // Every field is overwritten, so callers pass the full current state, not just
                // what changed.
                ApplyUpdate(slot, character, hat, team, ready, name);
                Publish();
                return;
            }
            SendToHost(new SlotUpdate { LocalIndex = localIndex, Character = character, Hat = hat, Team = team, Ready = ready, Name = name });
        }

        public void ReleaseLocalSlot(int localIndex)
        {
            if (_isHost)
            {
                Slot slot = _roster.Find(Roster.HostPeer, localIndex);
                if (slot == null) return;
                _roster.Remove(slot.GlobalIndex);
                Publish();
                return;
            }
            // The client forgets the mapping at once, without waiting for the host to confirm the
            // release.
            _globalByLocal.Remove(localIndex);
            SendToHost(new SlotRelease { LocalIndex = localIndex });
        }

        // --- Room traffic (host) ---

        public void SendRoom<T>(T msg) where T : class, IMessage
        {
            if (!_isHost) return;
            // Machines held during a match have connection -1 and are skipped.
            foreach (var kv in _connByMachine)
                if (kv.Value >= 0) _router.Send(kv.Value, msg);
        }

        public void BroadcastMatchStart(MatchStart msg)
        {
            if (!_isHost) return;
            // The room hears first, then the host's own handlers run.
            SendRoom(msg);
            MatchStarting?.Invoke(msg);
        }

        // --- Match hold ---

        /// <summary>Host: removes held seats whose machine is gone, and the gone machines.</summary>
        public void DropDisconnectedSlots()
        {
            if (!_isHost) return;
            // The result is combined with the machine removals below, so Publish and SendPresence
            // run only when something went.
            bool removed = _roster.RemoveDisconnected(MachineGone);
            // Walks backward so RemoveAt doesn't shift entries not yet checked.
            for (int i = _machines.Count - 1; i >= 0; i--)
            {
                if (!_machines[i].Disconnected) continue;
                _connByMachine.Remove(_machines[i].MachineId);
                _pingLocByMachine.Remove(_machines[i].MachineId);
                _machines.RemoveAt(i);
                removed = true;
            }
            if (!removed) return;
            Publish();
            SendPresence();
        }

        /// <summary>Seats held for a machine that came back are played again.</summary>
        public void UnbenchReconnected()
        {
            bool changed = false;
            foreach (Slot slot in _roster.Slots)
            {
                // A seat stays held while its machine is missing from the list or still marked
                // disconnected. A client checks this against the last MachinePresence.
                if (!slot.Disconnected || MachineGone(slot.OwnerMachineId)) continue;
                slot.Disconnected = false;
                changed = true;
            }
            if (!changed) return;
            // A client changes only its own copy here; the host's next delta or snapshot replaces
            // it.
            if (_isHost) Publish();
            else Changed?.Invoke();
        }

        /// <summary>Host: the match is over, seats are no longer held.</summary>
        public void ResetToLobby()
        {
            // DropDisconnectedSlots doesn't read the flag, but clearing it first means any later
            // departure removes the seats right away.
            HoldSlotsOnPeerLeft = false;
            DropDisconnectedSlots();
        }

        // --- Handlers ---

        private void OnPeerReady(int conn)
        {
            if (_isHost) return;
            // The only connection a client has is to the host, so the first ready connection is
            // taken as the host.
            _hostConn = conn;
            // The client introduces its machine once the handshake is done.
            _router.Send(conn, new MachineHello { MachineId = _localMachineId, Name = _localName, PingLoc = _localPingLoc?.Invoke() ?? "" });
            // Queued seat messages go out after the hello. The host drops seat messages from
            // connections it hasn't admitted.
            foreach (Action<int> send in _waitingForHost) send(conn);
            _waitingForHost.Clear();
        }

        private void OnPeerLeft(int conn)
        {
            if (!_isHost) return;
            int machineId = MachineOfConn(conn);
            // 0 means the connection was never admitted (refused or still unintroduced), so there
            // is nothing to remove.
            if (machineId == 0) return;
            MachineInfo info = FindMachine(machineId);
            if (HoldSlotsOnPeerLeft)
            {
                _roster.MarkOwnerDisconnected(conn, null);
                // The machine stays in the map with -1, so SendRoom skips it and ConnOfMachine
                // reports no live connection, while the id is kept for a reclaim.
                _connByMachine[machineId] = -1;
                if (info != null) info.Disconnected = true;
                _log?.Invoke($"[Roster] machine {machineId} dropped — its seats are held");
            }
            else
            {
                _roster.RemoveOwner(conn);
                _connByMachine.Remove(machineId);
                _pingLocByMachine.Remove(machineId);
                if (info != null) _machines.Remove(info);
                _log?.Invoke($"[Roster] machine {machineId} left");
            }
            Publish();
            SendPresence();
        }

        private void OnMachineHello(int conn, MachineHello hello)
        {
            // A second hello on an admitted connection is ignored.
            if (!_isHost || Admitted(conn)) return;
            // A barred connection was told (Kicked) when it was barred and is dropped after its grace.
            if (_isConnBarred != null && _isConnBarred(conn)) return;

            MachineInfo held = FindMachine(hello.MachineId);
            // Only a known machine id marked disconnected counts as a return. A returning machine
            // skips all three refusals below, which are checked in this order: match running, room
            // busy, room full.
            bool reclaim = held != null && held.Disconnected;
            if (!reclaim)
            {
                if (HoldSlotsOnPeerLeft) { Refuse(conn, hello, Kicked.ReasonMatchInProgress); return; }
                if (RefuseNewMachines) { Refuse(conn, hello, Kicked.ReasonRoomBusy); return; }
                if (_roster.IsFull) { Refuse(conn, hello, Kicked.ReasonRoomFull); return; }
            }

            // Recorded before the snapshot goes out, so from here on Admitted(conn) is true and
            // SendRoom includes this connection.
            _connByMachine[hello.MachineId] = conn;
            _pingLocByMachine[hello.MachineId] = hello.PingLoc ?? "";
            if (reclaim)
            {
                held.Disconnected = false;
                held.Name = hello.Name;
                var reclaimed = new List<Slot>();
                // Moves the held seats to the new connection; the list receives them and is used
                // only for the count logged.
                _roster.ReclaimOwner(hello.MachineId, conn, reclaimed);
                _log?.Invoke($"[Roster] machine {hello.MachineId} is back (conn {conn}) — reclaimed {reclaimed.Count} seat(s)");
            }
            else
            {
                _machines.Add(new MachineInfo { MachineId = hello.MachineId, Name = hello.Name });
                _log?.Invoke($"[Roster] machine {hello.MachineId} '{hello.Name}' admitted (conn {conn})");
            }

            // The newcomer gets the whole roster at once. The loop then sends it the global index
            // of each seat it owns, which for a first-time machine is none.
            _router.Send(conn, new RosterSnapshot { Slots = _roster.Slots.ToArray() });
            foreach (Slot slot in _roster.Slots)
            {
                if (slot.OwnerPeer != conn) continue;
                // Recording these keeps the next Publish from sending the same assignments again.
                _assignedSent[slot] = slot.GlobalIndex;
                _router.Send(conn, new SlotAssigned { LocalIndex = slot.LocalIndex, GlobalIndex = slot.GlobalIndex });
            }
            // Sends the updated machine list to every admitted machine, including the newcomer.
            SendPresence();
            MachineAdmitted?.Invoke(conn);
            if (reclaim) MachineReclaimed?.Invoke(conn, hello.MachineId);
        }

        private void Refuse(int conn, MachineHello hello, byte reason)
        {
            _log?.Invoke($"[Roster] refused machine {hello.MachineId} (conn {conn}, reason {reason})");
            if (_kickConn != null) _kickConn(conn, reason);
            else _dropConn?.Invoke(conn);
        }

        private void OnMachinePresence(int conn, MachinePresence msg)
        {
            if (_isHost) return;
            // A client keeps no machine list of its own; it mirrors whatever the host last sent.
            _machines.Clear();
            _machines.AddRange(msg.Machines);
            Changed?.Invoke();
        }

        private void OnSlotRequest(int conn, SlotRequest msg)
        {
            if (!_isHost || !Admitted(conn)) return;
            // Seats are looked up by connection, so a machine can only touch its own seats.
            Slot slot = _roster.Find(conn, msg.LocalIndex);
            if (slot == null)
            {
                slot = AddSlot(conn, msg.LocalIndex, msg.Type, msg.Name, MachineOfConn(conn));
                // When the roster is full, AddSlot has logged it and the client gets no
                // SlotAssigned.
                if (slot == null) return;
            }
            else _assignedSent.Remove(slot);
            Publish();
        }

        private void OnSlotUpdate(int conn, SlotUpdate msg)
        {
            if (!_isHost || !Admitted(conn)) return;
            Slot slot = _roster.Find(conn, msg.LocalIndex);
            if (slot == null) return;
            ApplyUpdate(slot, msg.Character, msg.Hat, msg.Team, msg.Ready, msg.Name);
            Publish();
        }

        private void OnSlotRelease(int conn, SlotRelease msg)
        {
            if (!_isHost || !Admitted(conn)) return;
            Slot slot = _roster.Find(conn, msg.LocalIndex);
            if (slot == null) return;
            _roster.Remove(slot.GlobalIndex);
            // Also pruned by Publish; removing it here keeps the entry from outliving the seat.
            _assignedSent.Remove(slot);
            Publish();
        }

        private void OnSlotAssigned(int conn, SlotAssigned msg)
        {
            if (_isHost) return;
            // Overwrites any earlier index for this local seat, since Publish's reordering can
            // move a seat to a new global index.
            _globalByLocal[msg.LocalIndex] = msg.GlobalIndex;
            Changed?.Invoke();
        }

        private void OnRosterDelta(int conn, RosterDelta msg)
        {
            if (_isHost) return;
            // A remove carries only the global index; the rest of the entry is empty.
            if (msg.Op == RosterDelta.OpRemove) _roster.Remove(msg.Entry.GlobalIndex);
            else _roster.Upsert(msg.Entry);
            Changed?.Invoke();
        }

        private void OnRosterSnapshot(int conn, RosterSnapshot msg)
        {
            if (_isHost) return;
            // A snapshot replaces everything, dropping any seats that the host no longer has.
            _roster.Clear();
            for (int i = 0; i < msg.Slots.Length; i++) _roster.Upsert(msg.Slots[i]);
            Changed?.Invoke();
        }

        // --- Host bookkeeping ---

        private Slot AddSlot(int ownerPeer, int localIndex, SlotType type, string name, int machineId)
        {
            // Roster.Add returns null when no seat is free; callers treat null as a refusal.
            Slot slot = _roster.Add(ownerPeer, localIndex, type);
            if (slot == null)
            {
                _log?.Invoke($"[Roster] no free seat for machine {machineId} (local {localIndex})");
                return null;
            }
            slot.Name = name ?? "";
            slot.OwnerMachineId = machineId;
            return slot;
        }

        private static void ApplyUpdate(Slot slot, int character, int hat, int team, bool ready, string name)
        {
            slot.Character = character;
            slot.Hat = hat;
            slot.Team = team;
            slot.Ready = ready;
            slot.Name = name ?? "";
        }

        /// <summary>
        /// Host: reorders the seats (host first, then machines in admission order), tells every
        /// admitted machine what changed and each owner its seats' global indices.
        /// </summary>
        private void Publish()
        {
            // Seats are ordered by their machine's position in _machines; an owner not in the list
            // ranks int.MaxValue and goes last. Example: host at 0, A at 1, B at 2; when A leaves
            // and is removed, B ranks 1, its seats move up, and B gets new SlotAssigned messages.
            _roster.Reindex(RankOf);
            var slots = _roster.Slots;
            for (int i = 0; i < slots.Count; i++)
            {
                Slot slot = slots[i];
                // Only seats with a non-negative owner connection are told; each is told once per
                // global index it takes.
                if (slot.OwnerPeer >= 0 && (!_assignedSent.TryGetValue(slot, out int told) || told != slot.GlobalIndex))
                {
                    _assignedSent[slot] = slot.GlobalIndex;
                    _router.Send(slot.OwnerPeer, new SlotAssigned { LocalIndex = slot.LocalIndex, GlobalIndex = slot.GlobalIndex });
                }
                // The comparison is by position. A delta goes out when the bytes WriteView writes
                // at index i differ from last time, whether a field changed or a different seat
                // moved there.
                string view = ViewOf(slot);
                if (i < _published.Count && _published[i] == view) continue;
                if (i < _published.Count) _published[i] = view;
                else _published.Add(view);
                SendRoom(new RosterDelta { Op = RosterDelta.OpUpsert, Entry = slot });
            }
            // Trailing positions are removed from the end down. Example: 4 published, 3 now, so
            // index 3 is sent as OpRemove.
            for (int i = _published.Count - 1; i >= slots.Count; i--)
            {
                _published.RemoveAt(i);
                SendRoom(new RosterDelta { Op = RosterDelta.OpRemove, Entry = new Slot { GlobalIndex = i } });
            }
            // A seat whose global index no longer finds it in the roster was removed. Such seats
            // are collected first because a dictionary can't be changed while its keys are
            // enumerated.
            var gone = new List<Slot>();
            foreach (Slot slot in _assignedSent.Keys)
                if (_roster.Get(slot.GlobalIndex) != slot) gone.Add(slot);
            for (int i = 0; i < gone.Count; i++) _assignedSent.Remove(gone[i]);
            Changed?.Invoke();
        }

        private string ViewOf(Slot slot)
        {
            _viewScratch.Reset();
            slot.WriteView(_viewScratch);
            // Base64 turns the bytes into a string, so _published compares the seat views by
            // value.
            return Convert.ToBase64String(_viewScratch.Buffer, 0, _viewScratch.Length);
        }

        private void SendPresence()
        {
            SendRoom(new MachinePresence { Machines = _machines.ToArray() });
            Changed?.Invoke();
        }

        private int RankOf(Slot slot)
        {
            for (int i = 0; i < _machines.Count; i++)
                if (_machines[i].MachineId == slot.OwnerMachineId) return i;
            return int.MaxValue;
        }

        private bool MachineGone(int machineId)
        {
            MachineInfo info = FindMachine(machineId);
            return info == null || info.Disconnected;
        }

        private MachineInfo FindMachine(int machineId)
        {
            for (int i = 0; i < _machines.Count; i++)
                if (_machines[i].MachineId == machineId) return _machines[i];
            return null;
        }

        private bool Admitted(int conn) => MachineOfConn(conn) != 0;

        // Machine ids are never 0, so 0 means no admitted machine on that connection.
        private int MachineOfConn(int conn)
        {
            foreach (var kv in _connByMachine)
                if (kv.Value == conn) return kv.Key;
            return 0;
        }

        private void SendToHost<T>(T msg) where T : class, IMessage
        {
            // Each queued send is a closure over the message, run with the host's connection once
            // PeerReady gives it.
            if (_hostConn >= 0) _router.Send(_hostConn, msg);
            else _waitingForHost.Add(conn => _router.Send(conn, msg));
        }
    }
}
