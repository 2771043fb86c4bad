using System;
using System.Collections.Generic;
using System.Globalization;
using Steamworks;

namespace BoomOnline
{
    /// <summary>
    /// The shareable half of a host's room: a 6-digit code, published together with the host id, mod
    /// version, host name and advert fields as data on a Steam lobby. Others resolve the code to the
    /// host, search for rooms looking for players, or join through a Steam invite.
    /// </summary>
    public sealed class RoomDirectory : IDisposable
    {
        /// <summary>A room found by the looking-for-players search -- someone else's room that can be joined.</summary>
        public struct LookingRoom
        {
            public ulong LobbyId;
            public ulong HostId;
            public string Code;
            public string Name;
            public int SeatsFree;
            public int Size;
            /// <summary>e.g. "US EAST, EU WEST".</summary>
            public string PingLocs;
        }

        private const int ProtocolVersion = 66;

        // Lobby data keys.
        private const string KeyCode = "bfu_code";
        private const string KeyHost = "bfu_host";
        private const string KeyVersion = "bfu_ver";
        private const string KeyName = "bfu_name";
        private const string KeyInviteOnly = "bfu_inviteonly";

        // Advert keys: looking-for-players flag, free seats, capacity and ping locations.
        private const string KeyLooking = "bfu_lfp";
        private const string KeySeatsFree = "bfu_seats";
        private const string KeySize = "bfu_size";
        private const string KeyPingLocs = "bfu_ping";

        private readonly Action<string> _log;
        private CallResult<LobbyCreated_t> _createResult;
        private CallResult<LobbyMatchList_t> _listResult;
        private CallResult<LobbyEnter_t> _enterResult;
        private Callback<GameLobbyJoinRequested_t> _inviteAcceptedCb;
        private Action<ulong, string> _resolveDone;
        private string _resolvingCode;
        private bool _memberJoinIsInviteAccept;
        private ulong _inviteFrom;

        /// <summary>
        /// Fires when an accepted game invite has been resolved. Payload: (hostSteamId, error);
        /// hostSteamId is 0 on failure.
        /// </summary>
        public event Action<ulong, string> InviteJoinResolved;
        private string _advertSig;
        // Second list query slot, for the looking-for-players search.
        private CallResult<LobbyMatchList_t> _findResult;
        private Action<List<LookingRoom>, string> _findDone;

        public string Code { get; private set; } = "";

        /// <summary>
        /// The room's Steam lobby while hosting; 0 when no room is open.
        /// </summary>
        public ulong LobbyId { get; private set; }

        /// <summary>True = only an invite (sent by the host) joins; false = the code works for anyone who has it.</summary>
        public bool InviteOnly { get; private set; }

        /// <summary>
        /// Create, code lookup and looking search share Steam's lobby list request filters, so only
        /// one may run at a time; the member-enter slot is not counted here.
        /// </summary>
        public bool Busy => (_createResult != null && _createResult.IsActive())
                            || (_listResult != null && _listResult.IsActive())
                            || (_findResult != null && _findResult.IsActive());

        public bool IsOpen => LobbyId != 0;

        /// <summary>The room's Steam lobby, as a non-host MEMBER -- 0 while hosting our own.</summary>
        public ulong MemberOfLobby { get; private set; }

        /// <summary>The last advert we wrote.</summary>
        public bool AdvertLooking { get; private set; }

        /// <summary>
        /// Members currently in the room's Steam lobby (hosted or joined), host included; 0 when not in one.
        /// </summary>
        public int MemberCount
        {
            get
            {
                ulong lobby = IsOpen ? LobbyId : MemberOfLobby;
                return lobby == 0 ? 0 : SteamMatchmaking.GetNumLobbyMembers(new CSteamID(lobby));
            }
        }

        public RoomDirectory(Action<string> log)
        {
            _log = log;
            _inviteAcceptedCb = Callback<GameLobbyJoinRequested_t>.Create(OnInviteAccepted);
        }

        /// <summary>
        /// Publish a room as a public Steam lobby; the code is assigned once the lobby is created.
        /// </summary>
        public void CreateRoom(int maxMembers)
        {
            if (IsOpen || Busy)
            {
                _log?.Invoke("[Room] create ignored — room entry already open/creating");
                return;
            }
            LastError = "";
            // A new room always starts public, even if the last one was invite only.
            InviteOnly = false;  // fresh entry starts public; host toggles later
            if (_createResult == null)
                _createResult = CallResult<LobbyCreated_t>.Create(OnLobbyCreated);
            // The code is not known yet; it is chosen in OnLobbyCreated once Steam returns the
            // lobby id.
            _createResult.Set(SteamMatchmaking.CreateLobby(ELobbyType.k_ELobbyTypePublic, maxMembers), null);
            _log?.Invoke("[Room] registering the room with the Steam directory...");
        }

        /// <summary>
        /// Toggles invite-only. Invite-only rooms are Private lobbies, which lobby list queries do not
        /// return, so the code cannot be looked up.
        /// </summary>
        public void SetInviteOnly(bool on)
        {
            // Needs an open hosted room; members cannot change it.
            if (!IsOpen) return;
            InviteOnly = on;
            var lobby = new CSteamID(LobbyId);
            // A private lobby is left out of list queries, so both code lookup and the looking
            // search stop finding it; the data flag lets invited joiners check the setting.
            SteamMatchmaking.SetLobbyType(lobby,
                on ? ELobbyType.k_ELobbyTypePrivate : ELobbyType.k_ELobbyTypePublic);
            SteamMatchmaking.SetLobbyData(lobby, KeyInviteOnly, on ? "1" : "0");
            _log?.Invoke("[Room] invite only: " +
                         (on ? "ON (code entry disabled)" : "OFF (code entry enabled)"));
        }

        /// <summary>
        /// Publishes the advert fields (KeyLooking, KeySeatsFree, KeySize, KeyPingLocs) without touching
        /// the lobby type. Idempotent — skips when the signature is unchanged.
        /// </summary>
        public void SetAdvert(bool looking, int seatsFree, int size, string pingLocs = "")
        {
            if (!IsOpen) return;

            // Skip when the EXACT components are unchanged (advert SIGNATURE)
            string sig = (looking ? "1|" : "0|") + seatsFree.ToString(CultureInfo.InvariantCulture) + "|" + size.ToString(CultureInfo.InvariantCulture) + "#" + pingLocs;
            if (sig == _advertSig) return;
            _advertSig = sig;
            AdvertLooking = looking;
            var lobby = new CSteamID(LobbyId);
            SteamMatchmaking.SetLobbyData(lobby, KeyLooking, looking ? "1" : "0");
            SteamMatchmaking.SetLobbyData(lobby, KeySeatsFree, seatsFree.ToString(CultureInfo.InvariantCulture));
            SteamMatchmaking.SetLobbyData(lobby, KeySize, size.ToString(CultureInfo.InvariantCulture));
            SteamMatchmaking.SetLobbyData(lobby, KeyPingLocs, pingLocs ?? "");
            _log?.Invoke(looking
                ? $"[Room] advert: LOOKING FOR PLAYERS ({size} in, {seatsFree} free)"
                : "[Room] advert: off");
        }

        /// <summary>
        /// Search the Steam lobby directory for rooms on this mod version that are looking for players
        /// right now. Returns one entry per room, skipping our own lobbies and records without a valid
        /// host id, seat count or size.
        /// </summary>
        public void FindLooking(RoomSearchDistance distance, Action<List<LookingRoom>, string> done)
        {
            // The second test is already covered by Busy.
            if (Busy || (_findResult != null && _findResult.IsActive()))
            {
                done?.Invoke(null, "another lookup is already running");
                return;
            }

            _findDone = done;
            // Both the looking-for-players flag AND the mod version are filtered on, so only joinable
            // rooms are returned.
            SteamMatchmaking.AddRequestLobbyListStringFilter(KeyLooking, "1", ELobbyComparison.k_ELobbyComparisonEqual);
            SteamMatchmaking.AddRequestLobbyListStringFilter(KeyVersion,
                ProtocolVersion.ToString(CultureInfo.InvariantCulture), ELobbyComparison.k_ELobbyComparisonEqual);
            SteamMatchmaking.AddRequestLobbyListDistanceFilter((ELobbyDistanceFilter)distance);
            if (_findResult == null)
                _findResult = CallResult<LobbyMatchList_t>.Create(OnFindList);
            _findResult.Set(SteamMatchmaking.RequestLobbyList());
        }

        private void OnFindList(LobbyMatchList_t result, bool ioFailure)
        {
            // The callback is cleared before it runs, so a Close during or after it cannot invoke
            // it twice.
            var callback = _findDone;
            _findDone = null;
            if (ioFailure) { callback?.Invoke(null, "search failed (io failure)"); return; }

            var found = new List<LookingRoom>();
            for (int i = 0; i < (int)result.m_nLobbiesMatching; i++)
            {
                var lobby = SteamMatchmaking.GetLobbyByIndex(i);
                // Skips our hosted lobby and the one we sit in as a member.
                if (lobby.m_SteamID == LobbyId || lobby.m_SteamID == MemberOfLobby) continue;
                string hostData = SteamMatchmaking.GetLobbyData(lobby, KeyHost);
                // NumberStyles.None rejects signs, spaces and empty text; a host id of 0 counts as
                // missing.
                if (!ulong.TryParse(hostData, NumberStyles.None, CultureInfo.InvariantCulture, out ulong host) || host == 0)
                    continue;

                // Skip records without valid seats free and size
                if (!int.TryParse(SteamMatchmaking.GetLobbyData(lobby, KeySeatsFree), NumberStyles.AllowLeadingSign,
                        CultureInfo.InvariantCulture, out int free))
                    continue;
                if (!int.TryParse(SteamMatchmaking.GetLobbyData(lobby, KeySize), NumberStyles.None,
                        CultureInfo.InvariantCulture, out int size))
                    continue;
                found.Add(new LookingRoom
                {
                    LobbyId = lobby.m_SteamID,
                    HostId = host,
                    Code = SteamMatchmaking.GetLobbyData(lobby, KeyCode),
                    Name = SteamMatchmaking.GetLobbyData(lobby, KeyName),
                    SeatsFree = free,
                    Size = size,
                    PingLocs = SteamMatchmaking.GetLobbyData(lobby, KeyPingLocs) ?? ""
                });
            }
            _log?.Invoke($"[Room] looking-room search: {found.Count} candidate(s)");
            callback?.Invoke(found, null);
        }

        public string LastError { get; private set; } = "";

        /// <summary>Resolve a lobby code to the host's Steam id (0 on failure, with LastError set).</summary>
        public void ResolveCode(string code, Action<ulong, string> done)
        {
            if (Busy)
            {
                done?.Invoke(0, "another lookup is already running");
                return;
            }
            LastError = "";
            // A null code becomes empty and is still sent as the filter.
            _resolvingCode = code ?? "";
            _resolveDone = done;
            SteamMatchmaking.AddRequestLobbyListStringFilter(KeyCode, _resolvingCode, ELobbyComparison.k_ELobbyComparisonEqual);
            // Codes are matched worldwide, since a room code may come from any region.
            SteamMatchmaking.AddRequestLobbyListDistanceFilter(ELobbyDistanceFilter.k_ELobbyDistanceFilterWorldwide);
            if (_listResult == null)
                _listResult = CallResult<LobbyMatchList_t>.Create(OnLobbyList);
            _listResult.Set(SteamMatchmaking.RequestLobbyList());
            _log?.Invoke("[Room] looking up code " + _resolvingCode + "...");
        }

        public void Close()
        {
            _createResult?.Cancel();
            _listResult?.Cancel();
            _enterResult?.Cancel();
            _findResult?.Cancel();
            // Pending lookups are told "cancelled" so their callers are never left waiting.
            var pendingResolve = _resolveDone;
            _resolveDone = null;
            pendingResolve?.Invoke(0, "cancelled");
            var pendingFind = _findDone;
            _findDone = null;
            pendingFind?.Invoke(null, "cancelled");
            if (IsOpen)
            {
                SteamMatchmaking.LeaveLobby(new CSteamID(LobbyId));
                _log?.Invoke("[Room] directory entry withdrawn");
            }
            // The lobby this machine joined as a non-host member.
            if (MemberOfLobby != 0)
            {
                SteamMatchmaking.LeaveLobby(new CSteamID(MemberOfLobby));
                _log?.Invoke("[Room] left the room's Steam lobby");
            }
            // Everything is reset even if no lobby was open, so Close can be called more than
            // once.
            LobbyId = 0;
            MemberOfLobby = 0;
            Code = "";
            InviteOnly = false;
            AdvertLooking = false;
            _advertSig = null;
        }

        /// <summary>Closes the room and releases the invite callback handle. Call on app teardown.</summary>
        public void Dispose()
        {
            Close();
            // The invite callback lives until Dispose; Close alone keeps invites working.
            _inviteAcceptedCb?.Dispose();
            _inviteAcceptedCb = null;
        }

        private void OnLobbyCreated(LobbyCreated_t result, bool ioFailure)
        {
            if (ioFailure || result.m_eResult != EResult.k_EResultOK)
            {
                LastError = "could not register the room (" + (ioFailure ? "io failure" : result.m_eResult.ToString()) + ")";
                _log?.Invoke("[Room] " + LastError);
                return;
            }
            LobbyId = result.m_ulSteamIDLobby;
            // The code is six digits, 100000 to 999999, seeded from tick count and the local Steam
            // id; it is not checked for uniqueness, and lookup takes the first match.
            Code = new System.Random(Environment.TickCount * 31 + (int)(SteamUtil.LocalSteamId() & 0x7FFFFFFF))
                .Next(100000, 1000000).ToString(CultureInfo.InvariantCulture);
            var lobby = new CSteamID(LobbyId);
            // Host id and version must be written here, since lookup, search and invites all
            // reject a lobby without a matching version or a valid host id.
            SteamMatchmaking.SetLobbyData(lobby, KeyCode, Code);
            SteamMatchmaking.SetLobbyData(lobby, KeyHost, SteamUtil.LocalSteamId().ToString(CultureInfo.InvariantCulture));
            SteamMatchmaking.SetLobbyData(lobby, KeyVersion, ProtocolVersion.ToString(CultureInfo.InvariantCulture));
            SteamMatchmaking.SetLobbyData(lobby, KeyName, SteamUtil.LocalPersonaName());
            SteamMatchmaking.SetLobbyData(lobby, KeyInviteOnly, "0");
            _log?.Invoke($"[Room] room registered — code {Code} (lobby {LobbyId})");
        }

        private void OnLobbyList(LobbyMatchList_t result, bool ioFailure)
        {
            var callback = _resolveDone;
            _resolveDone = null;
            if (ioFailure)
            {
                LastError = "room lookup failed (io failure)";
                _log?.Invoke("[Room] " + LastError);
                callback?.Invoke(0, LastError);
                return;
            }
            if (result.m_nLobbiesMatching == 0)
            {
                LastError = "no room with code " + _resolvingCode;
                _log?.Invoke("[Room] " + LastError);
                callback?.Invoke(0, LastError);
                return;
            }
            // Only the first match is used if several lobbies share the code.
            var lobby = SteamMatchmaking.GetLobbyByIndex(0);
            string version = SteamMatchmaking.GetLobbyData(lobby, KeyVersion);
            // A missing version reads as empty and fails this check.
            if (version != ProtocolVersion.ToString(CultureInfo.InvariantCulture))
            {
                LastError = "room is on a different mod version (theirs " + version + ", ours " + ProtocolVersion + ")";
                _log?.Invoke("[Room] " + LastError);
                callback?.Invoke(0, LastError);
                return;
            }
            string hostData = SteamMatchmaking.GetLobbyData(lobby, KeyHost);
            if (!ulong.TryParse(hostData, NumberStyles.None, CultureInfo.InvariantCulture, out ulong host) || host == 0)
            {
                LastError = "room entry is missing its host id";
                _log?.Invoke("[Room] " + LastError);
                callback?.Invoke(0, LastError);
                return;
            }
            _log?.Invoke(
                $"[Room] code {_resolvingCode} → host {host} ('{SteamMatchmaking.GetLobbyData(lobby, KeyName)}')");
            callback?.Invoke(host, null);
        }

        // ---------------------------------------------------------------
        // Join via a Steam lobby invite. Accepting a game invite makes this fire: we join the referenced
        // lobby as a member, then read out its host SteamID so a normal client connection can follow.
        // ---------------------------------------------------------------
        private void OnInviteAccepted(GameLobbyJoinRequested_t request)
        {
            ulong inviteLobby = request.m_steamIDLobby.m_SteamID;
            _log?.Invoke($"[Room] invite accepted → joining lobby {inviteLobby}");
            // The invite is dropped, not queued, while hosting.
            if (IsOpen)
            {
                // A host cannot join another room through an invite while its own room is open.
                _log?.Invoke("[Room] invite ignored — this machine is hosting a room");
                return;
            }
            // Reuse the member-entry slot — JoinAsMember() takes the same route and the two act on the
            // same MemberOfLobby.
            if (_enterResult == null)
                _enterResult = CallResult<LobbyEnter_t>.Create(OnLobbyEntered);
            // A second invite while an enter is in flight is dropped.
            if (_enterResult.IsActive()) return;   // one enter in flight at a time (shared slot with JoinAsMember)
            _memberJoinIsInviteAccept = true;
            // The inviter is saved so OnLobbyEntered can check it against the host for invite-only
            // rooms.
            _inviteFrom = request.m_steamIDFriend.m_SteamID;
            _enterResult.Set(SteamMatchmaking.JoinLobby(new CSteamID(inviteLobby)));
        }

        /// <summary>Join the room's Steam lobby as a non-host member. Ignored while hosting, for lobby 0,
        /// or when already a member of that lobby.</summary>
        public void JoinAsMember(ulong lobbyId)
        {
            // Hosting blocks member joins, so LobbyId and MemberOfLobby are never both set by
            // these paths.
            if (lobbyId == 0 || lobbyId == MemberOfLobby || IsOpen) return;
            // Same one-enter-at-a-time story as OnInviteAccepted above.
            if (_enterResult == null)
                _enterResult = CallResult<LobbyEnter_t>.Create(OnLobbyEntered);
            if (_enterResult.IsActive()) return;
            // Cleared after the in-flight check, so a member join arriving mid-invite leaves that
            // invite's result an invite.
            _memberJoinIsInviteAccept = false;
            _enterResult.Set(SteamMatchmaking.JoinLobby(new CSteamID(lobbyId)));
        }

        /// <summary>
        /// Open Valve's friend-invite dialog for the room this machine is in — the host's own room or a
        /// room it has joined. Harmless no-op when we are not in a lobby.
        /// </summary>
        public void OpenInviteDialog()
        {
            ulong lobby = IsOpen ? LobbyId : MemberOfLobby;
            if (lobby == 0)
            {
                _log?.Invoke("[Room] invite dialog: not in a Steam lobby");
                return;
            }
            SteamFriends.ActivateGameOverlayInviteDialog(new CSteamID(lobby));
            _log?.Invoke("[Room] invite dialog opened (Steam overlay)");
        }


        private void OnLobbyEntered(LobbyEnter_t result, bool ioFailure)
        {
            // The flag is read and cleared first so a failed enter cannot leave it set for the
            // next join.
            bool fromInvite = _memberJoinIsInviteAccept;
            _memberJoinIsInviteAccept = false;
            if (ioFailure || result.m_EChatRoomEnterResponse != (uint)EChatRoomEnterResponse.k_EChatRoomEnterResponseSuccess)
            {
                LastError = "could not enter the room's Steam lobby (" + (ioFailure ? "io failure" : ((EChatRoomEnterResponse)result.m_EChatRoomEnterResponse).ToString()) + ")";
                _log?.Invoke("[Room] " + LastError);
                // Only invite joins report through InviteJoinResolved; JoinAsMember failures show
                // only in LastError and the log.
                if (fromInvite) InviteJoinResolved?.Invoke(0, LastError);
                return;
            }
            // A lobby sat in before is left for the new one; on the invite path the checks below
            // may still reject the new one and leave it again.
            if (MemberOfLobby != 0 && MemberOfLobby != result.m_ulSteamIDLobby)
                SteamMatchmaking.LeaveLobby(new CSteamID(MemberOfLobby));
            MemberOfLobby = result.m_ulSteamIDLobby;
            _log?.Invoke($"[Room] sitting in the room's Steam lobby as a member ({MemberOfLobby})");
            if (!fromInvite) return;

            // Invite path only: resolve the lobby to its host from the data the host publishes on it.
            var stranger = new CSteamID(MemberOfLobby);
            string hostData = SteamMatchmaking.GetLobbyData(stranger, KeyHost);
            string version = SteamMatchmaking.GetLobbyData(stranger, KeyVersion);
            if (version != ProtocolVersion.ToString(CultureInfo.InvariantCulture))
            {
                SteamMatchmaking.LeaveLobby(stranger);
                MemberOfLobby = 0;
                LastError = "room is on a different mod version (theirs " + version + ", ours " + ProtocolVersion + ")";
                _log?.Invoke("[Room] " + LastError);
                InviteJoinResolved?.Invoke(0, LastError);
                return;
            }
            if (!ulong.TryParse(hostData, NumberStyles.None, CultureInfo.InvariantCulture, out ulong host) || host == 0)
            {
                SteamMatchmaking.LeaveLobby(stranger);
                MemberOfLobby = 0;
                LastError = "room entry is missing its host id";
                _log?.Invoke("[Room] " + LastError);
                InviteJoinResolved?.Invoke(0, LastError);
                return;
            }
            // Invite-only rooms accept only invites sent by the host; otherwise leave the lobby again,
            // as for the checks above.
            if (SteamMatchmaking.GetLobbyData(stranger, KeyInviteOnly) == "1" && _inviteFrom != host)
            {
                SteamMatchmaking.LeaveLobby(stranger);
                MemberOfLobby = 0;
                LastError = "this room is invite only - only the host's invites count";
                _log?.Invoke($"[Room] {LastError} (invited by {_inviteFrom})");
                InviteJoinResolved?.Invoke(0, LastError);
                return;
            }
            _log?.Invoke($"[Room] invite → host {host}");
            InviteJoinResolved?.Invoke(host, null);
        }
    }
}
