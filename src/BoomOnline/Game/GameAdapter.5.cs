/*
 * Drives the networked match flow and the per-tick exchange of player state for one peer, acting
 * as host or client. On clients, flow messages from the host (resume, quit, quit to lobby,
 * playlist, power loadouts) are applied to the game singletons, and quit cues go through
 * HoldFlowCueIfLoading while a level loads. ResetRoomToLobby clears match state and arms
 * LobbyReenterTick, which must be polled until the main menu shows. The host orders the level
 * playlist and broadcasts it as byte indices into levelAssets; clients rebuild the same list, and
 * a rejoin path also restores the match index and round number. CaptureTick packs players into
 * PlayerNetState for StateSync and flushes once per tick, while ApplyTick samples states back and
 * holds positions during teleports, stuns and knockback settling.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace BoomOnline.Game
{
    public sealed partial class GameAdapter
    {
        /// <summary>
        /// Copies the host's active powerup and powerup history onto local Player objects, matching
        /// each entry by global index through FindPlayer. Entries with no local player are skipped
        /// and not counted. A player whose powerupHistory list is null still gets the active
        /// powerup and still counts as applied, but its history is left untouched.
        /// </summary>
        private void ApplyPowerLoadouts(GameManager gm, PowerLoadouts msg)
        {
            int applied = 0;
            for (int k = 0; k < msg.Players.Length; k++)
            {
                var pl = msg.Players[k];
                var player = FindPlayer(pl.Global);
                if (player == null) continue;

                player.activePowerup = (PowerupType)pl.ActiveFlags;

                if (player.powerupHistory != null)
                {
                    // The list is cleared before the refill so it mirrors the host; a null History
                    // in the message therefore leaves the list empty rather than keeping stale
                    // entries.
                    player.powerupHistory.Clear();
                    if (pl.History != null)
                        for (int j = 0; j < pl.History.Length; j++)
                            player.powerupHistory.Add((PowerupType)pl.History[j]);
                }
                applied++;
            }
            _log?.Invoke(string.Format("[MatchFlow] power loadouts applied ({0} players)",
                applied));
        }

        /// <summary>
        /// Entry point for a client rejoining a match that is already running. The NetworkedStart
        /// guard makes duplicate resume messages no-ops until ResetRoomToLobby clears the flag. All
        /// three singletons must exist before any state is touched, so a partial setup changes
        /// nothing.
        /// </summary>
        private void OnMatchResumeReceived(MatchResumeGo msg)
        {
            if (HostRole) return;
            if (NetworkedStart) return;
            var gm = Singleton<GameManager>.Instance;
            var ui = Singleton<UIManager>.Instance;
            var settings = Singleton<SettingsManager>.Instance;
            if (gm == null || ui == null || settings == null) return;

            NetworkedStart    = true;
            if (_session.Roster != null)
            {
                // Roster slots are kept when a peer leaves, and benched players who reconnected
                // are brought back, before the rest of the resume state is applied.
                _session.Roster.HoldSlotsOnPeerLeft = true;
                _session.Roster.UnbenchReconnected();
            }
            LevelIndex        = msg.Start.LevelIndex;
            _currentSpawnSeed = msg.Start.SpawnSeed;
            // Per-match world caches are dropped so the rejoined level starts from the new spawn
            // seed without old trap floor or plant data.
            _trapFloors       = null;
            _plants           = null;
            ClearReviveState();

            // ClientBuildPlaylist consumes these pending values later; it uses the match and round
            // indices once and then sets them back to -1.
            _pendingHostPlaylist    = msg.PlaylistIndices;
            _resumeMatchIndex       = msg.MatchIndex;
            _resumeRoundNumber      = msg.RoundNumber;
            _pendingResumeScores    = msg.Scores;
            settings.matchType      = (SettingsManager.MatchType)msg.Start.MatchType;
            settings.teamMatch      = msg.Start.TeamMatch;
            ApplyHostMatchSettings(msg.Start, settings);
            // Replay recording is forced on only once, and the prior setting is kept in
            // _savedRecordReplays. ResetRoomToLobby later calls RestoreRecordReplays. The override
            // flag stops a second resume from saving the forced true as the original value.
            if (!_recordReplaysOverridden && settings.GameOptions != null)
            {
                _savedRecordReplays = settings.GameOptions.recordReplays;
                settings.GameOptions.recordReplays = true;
                _recordReplaysOverridden = true;
            }
            SeedLobby();
            ui.StartCoroutine(ui.WaitForMatchStartThenClose(null, false));
            // RoundNumber is logged plus one, so a stored round 0 shows as round 1.
            _log?.Invoke(string.Format(
                "[MatchFlow] REJOIN entry — joining round {0} at playlist pos {1} ({2} levels)",
                msg.RoundNumber + 1, msg.MatchIndex,
                _pendingHostPlaylist != null ? _pendingHostPlaylist.Length : 0));
        }
        /// <summary>
        /// The host ignores its own broadcast, and a client outside a networked match has nothing
        /// to quit. If HoldFlowCueIfLoading returns true, it has been handed the lambda and the
        /// quit is not applied now.
        /// </summary>
        private void OnMatchQuitReceived(MatchQuit msg)
        {
            if (!NetworkedStart || HostRole) return;
            if (HoldFlowCueIfLoading("MatchQuit", null,
                    () => ApplyMatchQuit(msg))) return;
            ApplyMatchQuit(msg);
        }
        /// <summary>
        /// Ends the match and leaves the session entirely, unlike ApplyQuitToLobby, which keeps the
        /// room. If UIManager is missing, the method returns before RequestSessionLeave, so the
        /// session is not left in that case.
        /// </summary>
        private void ApplyMatchQuit(MatchQuit msg)
        {
            _clientAdvancing = true;
            DismissClientUnlockReveal();
            var ui = Singleton<UIManager>.Instance;
            if (ui == null) return;
            ui.QuitMatch();
            RequestSessionLeave();
            _log?.Invoke("[MatchFlow] client quit (host ended the match) → leaving session");
        }

        private void OnMatchQuitToLobbyReceived(MatchQuitToLobby msg)
        {
            if (HostRole) return;
            // A client still waiting to enter the match has no match to tear down, so it only arms
            // the lobby re-entry poll.
            if (!NetworkedStart)
            {
                _lobbyReenterSince = Time.unscaledTime;
                _pendingLobbyReenter = true;
                _log?.Invoke("[MatchFlow] host quit to lobby while this machine was waiting to enter — following into the lobby");
                return;
            }
            if (HoldFlowCueIfLoading("QuitToLobby", null, ApplyQuitToLobby)) return;
            ApplyQuitToLobby();
        }
        /// <summary>
        /// Performs the same teardown as ApplyMatchQuit, but the session stays alive and the client
        /// goes back to character select through ResetRoomToLobby.
        /// </summary>
        private void ApplyQuitToLobby()
        {
            _clientAdvancing = true;
            DismissClientUnlockReveal();
            var ui = Singleton<UIManager>.Instance;
            if (ui == null) return;
            ui.QuitMatch();
            ResetRoomToLobby();
            _log?.Invoke("[MatchFlow] host quit to lobby → returning to character select (room preserved)");
        }

        /// <summary>
        /// Host side of quit-to-lobby. This method only broadcasts; the host's own reset happens in
        /// HostFinishQuitToLobby, which must be called separately.
        /// </summary>
        internal void HostQuitToLobby()
        {
            if (!HostRole || !NetworkedStart) return;
            _session.MatchFlow?.BroadcastMatchQuitToLobby();
            _log?.Invoke("[MatchFlow] host quit → the whole room returns to the lobby (session alive)");
        }

        /// <summary>
        /// The host resets its local room and then the roster, without the NetworkedStart check
        /// that HostQuitToLobby uses.
        /// </summary>
        internal void HostFinishQuitToLobby()
        {
            if (!HostRole) return;
            ResetRoomToLobby();
            _session.Roster?.ResetToLobby();
        }

        /// <summary>
        /// Shared teardown that returns a peer to the lobby state. Clearing NetworkedStart makes
        /// the flow handlers, CaptureTick and ApplyTick ignore further match traffic. The resume,
        /// gate and round markers go back to -1, their unset value. Finally the method arms
        /// LobbyReenterTick, using the current unscaled time as the start of its timeout.
        /// </summary>
        private void ResetRoomToLobby()
        {
            Singleton<Camera3D>.Instance?.LerpFOVFrom(TeleportJumpSq, 0f);
            UnseedLobby();
            NetworkedStart      = false;
            // Queued flow cues are dropped so a cue held during loading cannot fire after the room
            // has been reset.
            _pendingFlowCues.Clear();
            _resumePendingConns.Clear();
            _resumeMatchIndex   = -1;
            _resumeRoundNumber  = -1;
            _pendingLoadouts    = null;
            _gateRound = -1; _gateTitles = null; _goRound = -1;
            _releasedRound = -1;
            _armsByConn.Clear();
            RestoreRecordReplays();
            ClearDiscs();
            ClearPowerups();
            ClearWorld();
            ClearDecoys();
            ClearReviveState();
            _lobbyReenterSince   = Time.unscaledTime;
            _pendingLobbyReenter = true;
        }
        /// <summary>
        /// Polled while a lobby re-entry is pending. It waits until the main menu is the current
        /// menu and then starts it. If that does not happen within FlowCueHoldCapSeconds of
        /// _lobbyReenterSince, it gives up and the peer stays where it is.
        /// </summary>
        internal void LobbyReenterTick()
        {
            if (!_pendingLobbyReenter) return;
            // Unscaled time is used so pausing or slowing game time does not stretch the timeout.
            if (Time.unscaledTime - _lobbyReenterSince > FlowCueHoldCapSeconds)
            {
                _pendingLobbyReenter = false;
                _log?.Invoke("[MatchFlow] lobby re-enter: main menu never became ready — staying put");
                return;
            }
            var ui = Singleton<UIManager>.Instance;
            var main = ui != null
                ? ui.GetMenu(UIMenuBase.MenuType.Main) as UIMenuMain : null;
            if (main == null || ui.GetCurrentMenu() != (UIMenuBase)main) return;
            _pendingLobbyReenter = false;
            main.UIResponse_Start();
            // Navigation events are switched back on after entering the lobby, through reflection
            // in ForceNavigationEventsOn.
            ForceNavigationEventsOn(ui);
            _log?.Invoke("[MatchFlow] back in the lobby (room preserved)");
        }

        /// <summary>
        /// Reads UIManager's public "eventSystem" field by reflection and sets that object's
        /// "sendNavigationEvents" property to true. The FieldInfo and PropertyInfo are cached in
        /// static fields after the first lookup, and the property found on the first event system's
        /// type is reused afterwards. If either lookup fails or the field value is null, nothing is
        /// set.
        /// </summary>
        internal static void ForceNavigationEventsOn(UIManager ui)
        {
            if (_eventSystemField == null)
                _eventSystemField = typeof(UIManager).GetField("eventSystem");
            var es = _eventSystemField != null
                ? _eventSystemField.GetValue(ui) : null;
            if (es == null) return;
            if (_sendNavProp == null)
                _sendNavProp = es.GetType().GetProperty("sendNavigationEvents");
            _sendNavProp?.SetValue(es, true, null);
        }

        /// <summary>
        /// The host puts the chosen round-one level first and sends the playlist to clients.
        /// Example: a playlist of [A, B, C] with LevelIndex pointing at C becomes [C, A, B]. If the
        /// chosen level is not already in the playlist, Remove does nothing and Insert still adds
        /// it, so the list grows by one.
        /// </summary>
        internal void HostPinAndBroadcastPlaylist(LevelManager lm)
        {
            if (!NetworkedStart || !HostRole || lm == null) return;
            var all = lm.levelAssets;
            var pl  = PlaylistRef(lm);
            if (all == null || pl == null) return;

            // A copy is reordered so the original list object is not changed; the copy then
            // replaces it through PlaylistRef.
            var ordered = new List<LevelAsset>(pl);
            if (LevelIndex >= 0 && LevelIndex < all.Count)
            {
                var first = all[LevelIndex];
                ordered.Remove(first);
                ordered.Insert(0, first);
            }
            PlaylistRef(lm) = ordered;
            lm.matchIndex = 0;

            // Each level is sent as a byte holding its position in levelAssets. A level not found
            // there is sent as 0.
            var indices = new byte[ordered.Count];
            for (int i = 0; i < ordered.Count; i++)
            {
                int idx = all.IndexOf(ordered[i]);
                indices[i] = (byte)(idx >= 0 ? idx : 0);
            }
            _session.MatchFlow?.BroadcastMatchPlaylist(new MatchPlaylist { LevelIndices = indices });
            _log?.Invoke(string.Format("[MatchFlow] host playlist broadcast ({0} levels, round-1 level {1})",
                ordered.Count, LevelIndex));
        }

        /// <summary>
        /// The client also stores the list so a later ClientBuildPlaylist can apply it again.
        /// </summary>
        private void OnMatchPlaylistReceived(MatchPlaylist msg)
        {
            if (!NetworkedStart || HostRole) return;
            _pendingHostPlaylist = msg.LevelIndices;
            ApplyHostPlaylist(msg.LevelIndices);
        }

        /// <summary>
        /// Rebuilds the host's playlist from byte indices. Indices past the end of levelAssets are
        /// dropped, so the client list can be shorter than the host's. matchIndex is set only when
        /// one is given; the default of -1 leaves the current position unchanged.
        /// </summary>
        internal void ApplyHostPlaylist(byte[] indices, int matchIndex = -1)
        {
            var lm = Singleton<LevelManager>.Instance;
            if (lm == null || indices == null) return;
            var all = lm.levelAssets;
            if (all == null) return;

            var ordered = new List<LevelAsset>(indices.Length);
            for (int i = 0; i < indices.Length; i++)
            {
                int idx = indices[i];
                if (idx >= 0 && idx < all.Count) ordered.Add(all[idx]);
            }
            var gmp = Singleton<GameManager>.Instance;
            // If the first level is a practice level that is already the loaded scene and the game
            // is no longer in Ready, that warm-up is already playing. It is removed from the head
            // instead of being queued again.
            if (ordered.Count > 0 && ordered[0] != null
                && ordered[0].complexity == LevelAsset.Complexity.Practice
                && ordered[0].path == lm.currentScene
                && gmp != null && gmp.gameState != GameManager.GameState.Ready)
            {
                ordered.RemoveAt(0);
                _log?.Invoke("[MatchFlow] client adoption dropped the already-playing warm-up head");
            }

            PlaylistRef(lm) = ordered;
            if (matchIndex >= 0) lm.matchIndex = matchIndex;
            _log?.Invoke(string.Format("[MatchFlow] client adopted host playlist ({0} levels)", ordered.Count));
        }

        /// <summary>
        /// Builds the client playlist. A stored host list takes priority: the resume match index
        /// and round number are used once and reset to -1, so a later call without a new resume
        /// starts at position 0. Without a host list, the client plays only the level at LevelIndex
        /// until the host's playlist arrives; an out-of-range LevelIndex leaves the list empty.
        /// </summary>
        internal void ClientBuildPlaylist(LevelManager lm)
        {
            if (!NetworkedStart || HostRole || lm == null) return;
            if (_pendingHostPlaylist != null)
            {
                int mi = _resumeMatchIndex >= 0 ? _resumeMatchIndex : 0;
                _resumeMatchIndex = -1;
                if (_resumeRoundNumber >= 0)
                {
                    var rgm = Singleton<GameManager>.Instance;
                    if (rgm != null) rgm.roundNumber = _resumeRoundNumber;
                    _log?.Invoke(string.Format(
                        "[MatchFlow] rejoin fast-forward: round count set to {0}",
                        _resumeRoundNumber));
                    _resumeRoundNumber = -1;
                }
                ApplyHostPlaylist(_pendingHostPlaylist, mi);
                return;
            }
            var all = lm.levelAssets;
            if (all == null) return;
            var single = new List<LevelAsset>(1);
            if (LevelIndex >= 0 && LevelIndex < all.Count) single.Add(all[LevelIndex]);
            PlaylistRef(lm) = single;
            lm.matchIndex = 0;
            _log?.Invoke(string.Format("[MatchFlow] client playlist round-1 fallback (level {0}); awaiting host list", LevelIndex));
        }

        /// <summary>
        /// Seeded partial Fisher-Yates shuffle of the first n spawn points, where n is the smaller
        /// of the player count and the spawn point count; entries past n keep their places. The
        /// same seed and input order give the same result. Example: with n = 3, step i swaps entry
        /// i with a random entry in [i, 3), because the upper bound of Next is exclusive.
        /// </summary>
        internal void SeededShuffleSpawnPoints(List<Transform> spawnPoints, int seed)
        {
            var gm = Singleton<GameManager>.Instance;
            if (gm == null || gm.players == null || spawnPoints == null) return;
            int n = Math.Min(gm.players.Count, spawnPoints.Count);
            var rng = new System.Random(seed);
            for (int i = 0; i < n; i++)
            {
                int j = rng.Next(i, n);
                var tmp = spawnPoints[i];
                spawnPoints[i] = spawnPoints[j];
                spawnPoints[j] = tmp;
            }
        }

        /// <summary>
        /// Packs player state for StateSync and flushes it once per tick. Local players are sent by
        /// both roles, but a client skips sending during GameStart and Ready. For remote players,
        /// the host sends its own copy only while it owns their motion: when they are stunned,
        /// frozen, in an active knock hold, or not Alive. For each remote player, the host also
        /// sets four status bits through SetHostFlags, with a mask so only that one bit changes.
        /// </summary>
        public void CaptureTick()
        {
            if (!NetworkedStart) return;
            // With no peers there is no one to send to, so nothing is captured or flushed.
            if (_session.PeerCount == 0) return;

            var ssm   = _session.StateSync;
            var roster = _session.Roster;
            if (ssm == null || roster == null) return;

            var gm = Singleton<GameManager>.Instance;
            if (gm == null || gm.players == null) return;

            bool host = _session.Role == NetRole.Host;

            var players = gm.players;
            // Runs before any Capture in this tick, because Capture reads _obstacleMoveDelta when
            // it checks whether a player is riding a moving obstacle.
            UpdateObstacleVelocities();
            for (int i = 0; i < players.Count; i++)
            {
                var p = players[i];
                if (p == null) continue;
                int gidx = p.playerID;

                if (roster.IsLocal(gidx))
                {
                    if (!host) TrackOwnRecallLatch(p, gidx);
                    if (host || (gm.gameState != GameManager.GameState.GameStart
                                 && gm.gameState != GameManager.GameState.Ready))
                        ssm.StoreLocal(Capture(p, gidx));
                }
                else
                {
                    if (host && (p.IsStunned || p.IsFrozen
                                 || (_knockHold.TryGetValue(gidx, out var hld) && hld.Active)))
                    {
                        var kc = Capture(p, gidx);
                        // In a knock hold after stun and freeze have ended, velocity is zeroed so
                        // clients see the player pinned at the host position.
                        if (!p.IsStunned && !p.IsFrozen) { kc.VelX = 0f; kc.VelY = 0f; }
                        ssm.StoreLocal(kc);
                    }
                    else if (host && p.actorState != Actor.ActorState.Alive)
                    {
                        var s = Capture(p, gidx);
                        // Players who are not Alive are sent at rest.
                        s.VelX = 0f; s.VelY = 0f;
                        ssm.StoreLocal(s);
                    }
                    if (host) ssm.SetHostFlags(gidx,
                        p.IsShielded ? StateFlags.Shielded : StateFlags.None,
                        StateFlags.Shielded);
                    if (host) ssm.SetHostFlags(gidx,
                        p.isOnFire ? StateFlags.Burning : StateFlags.None,
                        StateFlags.Burning);
                    if (host) ssm.SetHostFlags(gidx,
                        p.IsSlimed ? StateFlags.Slimed : StateFlags.None,
                        StateFlags.Slimed);
                    if (host) ssm.SetHostFlags(gidx,
                        p.IsFrozen ? StateFlags.Frozen : StateFlags.None,
                        StateFlags.Frozen);
                }
            }

            ssm.Flush();
        }
        /// <summary>
        /// Client-side latch for a held throw. Holding throw with no discs and none pending sets
        /// the latch. If a disc returns while the button is still held, the throw input is blocked,
        /// the hold is dropped and retrieveCharge is reset, so the same press does not throw the
        /// returned disc. Releasing the button clears the latch.
        /// </summary>
        private void TrackOwnRecallLatch(Player p, int global)
        {
            var pi = p.playerInput;
            if (pi == null) return;
            if (!pi.inputThrowHeld)
            {
                _ownRecallHold.Remove(global);
                return;
            }

            if (p.HasDiscs == 0 && p.pendingDiscs == 0)
            {
                _ownRecallHold.Add(global);
                return;
            }
            if (p.HasDiscs > 0 && _ownRecallHold.Remove(global))
            {
                pi.inputThrowIsBlocked = true;
                pi.inputThrowHeld = false;
                p.retrieveCharge = 0f;
            }
        }

        /// <summary>
        /// Builds one PlayerNetState. Position is in world space, or in the local space of a parent
        /// moving floor or a ridden moving obstacle, with FloorId or ObstacleId naming it. The
        /// value 255 means none, so only indices 0 to 254 are used. Host-owned status flags are set
        /// only on the host. Each call also counts down the player's teleport ticks.
        /// </summary>
        private PlayerNetState Capture(Player p, int globalIndex)
        {
            var tr = p.transform;
            Vector3 world = tr.position;
            float px = world.x, py = world.y;
            byte floorId = 255;
            var mf = tr.parent != null ? tr.parent.GetComponent<MovingFloor>() : null;
            if (mf != null)
            {
                int fi = FloorIndex(mf);
                if (fi >= 0 && fi <= 254)
                {
                    floorId = (byte)fi;
                    Vector3 local = tr.localPosition;
                    px = local.x;
                    py = local.y;
                }
            }

            byte obstacleId = 255;
            // Obstacle riding is checked only when the player is not parented to a moving floor.
            if (floorId == 255 && p.physicsCollider != null)
            {
                // The layer mask is computed once and cached; -1 marks it as not yet computed.
                if (_squishMask == -1)
                    _squishMask = 1 << LayerMask.NameToLayer("Obstacle");
                // Results go into the shared _rideHits buffer, so only as many colliders as the
                // buffer holds are examined. The first collider that passes every test below wins.
                int hits = Physics2D.OverlapCircleNonAlloc(
                    (Vector2)world, p.physicsColliderRadius + 0.2f, _rideHits, _squishMask);
                for (int h = 0; h < hits; h++)
                {
                    var col = _rideHits[h];
                    if (col == null || col.isTrigger || !col.CompareTag("MovingObstacle"))
                        continue;
                    var mo = col.GetComponentInParent<MovingObstacle>();
                    if (mo == null || mo.isRotatingObstacle) continue;
                    int oi = MovingObstacleIndex(mo);
                    if (oi < 0 || oi > 254) continue;
                    float gap = col.Distance(p.physicsCollider).distance;
                    if (gap > 0.2f) continue;
                    Vector2 mvD;
                    Vector2 mv = _obstacleMoveDelta.TryGetValue(mo.GetInstanceID(), out mvD)
                        ? mvD : Vector2.zero;
                    // An obstacle counts as ridden only if it moved at least ObstacleRideMinMoveSq
                    // (a squared length) and moves toward the player, meaning the dot product of
                    // its move direction and the contact normal is at least 0.25. A still or
                    // receding obstacle leaves the player in world space.
                    if (mv.sqrMagnitude < ObstacleRideMinMoveSq) continue;
                    Vector2 newN = col.Distance(p.physicsCollider).normal;
                    if (Vector2.Dot(mv.normalized, newN) < 0.25f) continue;
                    Vector3 local = mo.transform.InverseTransformPoint(tr.position);
                    px = local.x;
                    py = local.y;
                    obstacleId = (byte)oi;
                    break;
                }
            }

            var pi = p.playerInput;
            var move = pi != null ? pi.inputMove : Vector2.zero;
            StateButtons buttons = StateButtons.None;
            // A blocked throw is not sent as held, matching the block that TrackOwnRecallLatch
            // sets.
            if (pi != null && pi.inputThrowHeld && !pi.inputThrowIsBlocked)
                buttons |= StateButtons.ThrowHeld;

            StateFlags flags = StateFlags.None;
            if (p.IsDashing)             flags |= StateFlags.Dashing;
            if (_session.Role == NetRole.Host && p.IsStunned) flags |= StateFlags.Stunned;
            if (p.IsInvulnerable)        flags |= StateFlags.Invulnerable;
            if (_session.Role == NetRole.Host && p.IsShielded) flags |= StateFlags.Shielded;
            if (_session.Role == NetRole.Host && p.isOnFire)   flags |= StateFlags.Burning;
            if (_session.Role == NetRole.Host && p.IsSlimed)   flags |= StateFlags.Slimed;
            if (_session.Role == NetRole.Host && p.IsFrozen)   flags |= StateFlags.Frozen;
            // Teleported is sent on as many captures as ticks remain. Example: a count of 2 sends
            // the flag and stores 1; the next capture sends the flag again and removes the entry.
            if (_playerTeleportTicks.TryGetValue(globalIndex, out var tl) && tl > 0)
            {
                flags |= StateFlags.Teleported;
                if (tl - 1 <= 0) _playerTeleportTicks.Remove(globalIndex);
                else _playerTeleportTicks[globalIndex] = tl - 1;
            }

            return new PlayerNetState
            {
                GlobalIndex = (byte)globalIndex,
                PosX        = px,
                PosY        = py,
                VelX        = p.velocity.x,
                VelY        = p.velocity.y,
                Rotation    = tr.eulerAngles.z,
                MoveX       = move.x,
                MoveY       = move.y,
                Buttons     = buttons,
                Flags       = flags,
                FloorId     = floorId,
                ObstacleId  = obstacleId,
            };
        }

        /// <summary>
        /// Applies sampled network states to players each tick. interpDelay is stored before the
        /// NetworkedStart check, so it stays current outside a match. Local players are corrected
        /// only on clients, from the host's view. Remote players follow their samples except while
        /// parked after a teleport or, on the host, while held during a stun, a freeze and the
        /// settling that follows.
        /// </summary>
        public void ApplyTick(float dt, float interpDelay)
        {
            _interpDelay = interpDelay;
            if (!NetworkedStart) return;

            var ssm   = _session.StateSync;
            var roster = _session.Roster;
            if (ssm == null || roster == null) return;

            var gm = Singleton<GameManager>.Instance;
            if (gm == null || gm.players == null) return;

            bool host = _session.Role == NetRole.Host;
            // The host resolves clash bounces before any player state is applied this tick.
            if (host) ResolveDeferredClashBounces();

            var players = gm.players;
            for (int i = 0; i < players.Count; i++)
            {
                var p = players[i];
                if (p == null) continue;
                int gidx = p.playerID;

                if (roster.IsLocal(gidx))
                {
                    if (!host && ssm.Sample(gidx, dt, interpDelay, out var lsampled))
                    {
                        // The host's view of this client's own player drives the shield, burning,
                        // slime and frozen visuals; slime also shows when PredictLocalSlip
                        // predicts it.
                        bool remoteStunned = (lsampled.Flags & StateFlags.Stunned) != 0;
                        bool remoteShielded = (lsampled.Flags & StateFlags.Shielded) != 0;
                        if (p.IsShielded != remoteShielded) p.IsShielded = remoteShielded;
                        SetClientFireVisual(p, (lsampled.Flags & StateFlags.Burning) != 0, true);
                        SetClientSlimeVisual(p,
                            (lsampled.Flags & StateFlags.Slimed) != 0 || PredictLocalSlip(p));
                        var fl = (lsampled.Flags & StateFlags.Frozen) != 0;
                        SetClientFrozenVisual(p, fl);

                        // While the host has this player stunned or frozen, local control gives
                        // way. Stun is set with a duration of 999 so it does not wear off on its
                        // own, interpolation is turned off, the host position is applied, and the
                        // index is remembered in _localPosHeld.
                        if (remoteStunned | fl)
                        {
                            if (remoteStunned && !p.IsStunned)
                            {
                                p.IsStunned = true;
                                PushStunDurRef(p) = 999f;
                            }
                            var heldT = p.GetComponent<InterpolatedTransform>();
                            if (heldT != null && heldT.enabled) heldT.enabled = false;
                            ApplyRemote(p, lsampled, true);
                            _localPosHeld.Add(gidx);
                        }
                        else if (_localPosHeld.Remove(gidx))
                        {
                            // Once the host releases the player, stun is cleared and velocity is
                            // zeroed. Interpolation restarts without its previous transforms so it
                            // does not blend from the held pose. This branch runs once per hold,
                            // because Remove returns false afterwards.
                            if (p.IsStunned) p.IsStunned = false;
                            p.velocity = Vector2.zero;
                            var releasedT = p.GetComponent<InterpolatedTransform>();
                            if (releasedT != null)
                            {
                                releasedT.ForgetPreviousTransforms();
                                releasedT.enabled = true;
                            }
                        }
                    }
                    continue;
                }

                if (!ssm.Sample(gidx, dt, interpDelay, out var sampled)) continue;

                // After a teleport, the player is pinned at park.Pos until the newest sample lands
                // within 1 unit of it (squared distance up to 1) or 1.5 seconds pass. The cursor
                // then jumps to the newest sample so interpolation does not slide across the gap.
                // On a timeout with no newer sample, the normal apply below uses the current
                // sample.
                if (_teleportPark.TryGetValue(gidx, out var park))
                {
                    park.Elapsed += dt;
                    bool newerArrived = ssm.TryGetNewest(gidx, out var fresh);
                    float newerDist = newerArrived
                        ? (WorldPos(fresh) - park.Pos).sqrMagnitude : float.MaxValue;
                    bool arrived = newerArrived && newerDist <= 1f;
                    bool timedOut = park.Elapsed >= 1.5f;
                    if (arrived || timedOut)
                    {
                        ssm.SnapCursorToNewest(gidx);
                        _teleportPark.Remove(gidx);
                        _riderBlend.Remove(gidx);
                        if (newerArrived)
                        {
                            ApplyRemote(p, fresh, false);
                            continue;
                        }
                    }
                    else
                    {
                        p.transform.position = new Vector3(park.Pos.x, park.Pos.y,
                            p.transform.position.z);
                        // Elapsed is stored back into the dictionary so it carries over to the
                        // next tick.
                        _teleportPark[gidx] = park;
                        continue;
                    }
                }

                if (host)
                {
                    // The host owns the motion of a stunned or frozen remote player, so the sample
                    // is ignored and a knock hold is started or restarted with settling reset.
                    if (p.IsStunned || p.IsFrozen)
                    {
                        if (!_knockHold.TryGetValue(gidx, out var kh))
                        {
                            kh = new KnockHold();
                            _knockHold[gidx] = kh;
                        }
                        kh.Active = true;
                        kh.Settling = false;
                        continue;
                    }
                    // After the stun ends, the hold settles. The rest position is recorded once,
                    // in floor-local space when the player stands on a moving floor, and the
                    // player is pinned there. The hold ends when the newest sample reports the
                    // same floor (255 when none) within 0.5 units of that rest, or after 8
                    // seconds; the cursor then snaps to that sample and applies it. A player who
                    // is not Alive ends the hold at once.
                    if (_knockHold.TryGetValue(gidx, out var hold) && hold.Active)
                    {
                        if (p.actorState != Actor.ActorState.Alive || p.IsFrozen)
                            hold.Active = false;
                        else
                        {
                            if (!hold.Settling)
                            {
                                hold.Settling    = true;
                                hold.Elapsed     = 0f;
                                hold.RestPos     = p.transform.position;
                                var mf           = p.transform.parent != null
                                    ? p.transform.parent.GetComponent<MovingFloor>() : null;
                                hold.OnFloor     = mf != null;
                                hold.FloorIndex  = hold.OnFloor ? FloorIndex(mf) : -1;
                                if (hold.OnFloor)
                                    hold.LocalRest = p.transform.localPosition;
                            }
                            hold.Elapsed += dt;

                            bool newer = ssm.TryGetNewest(gidx, out var nw);
                            bool atRest = false;
                            if (newer)
                            {
                                var pos = new Vector2(nw.PosX, nw.PosY);
                                if (hold.OnFloor)
                                    atRest = nw.FloorId == hold.FloorIndex
                                             && (pos - hold.LocalRest).sqrMagnitude <= 0.25f;
                                else
                                    atRest = nw.FloorId == 255
                                             && (pos - hold.RestPos).sqrMagnitude <= 0.25f;
                            }
                            if (atRest || hold.Elapsed >= 8f)
                            {
                                ssm.SnapCursorToNewest(gidx);
                                hold.Active = false;
                                _riderBlend.Remove(gidx);
                                if (newer)
                                    ApplyRemote(p, nw, false);
                            }
                            else if (hold.OnFloor
                                     && p.transform.parent != null)
                                p.transform.localPosition
                                    = new Vector3(hold.LocalRest.x, hold.LocalRest.y,
                                                  p.transform.localPosition.z);
                            else
                                p.transform.position
                                    = new Vector3(hold.RestPos.x, hold.RestPos.y,
                                                  p.transform.position.z);
                            continue;
                        }
                    }
                }

                // Players who are not Alive are left to local simulation and receive no remote
                // position.
                if (p.actorState == Actor.ActorState.Alive)
                    ApplyRemote(p, sampled, false);
            }
        }
    }
}
