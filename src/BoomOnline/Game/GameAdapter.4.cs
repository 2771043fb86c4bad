/*
 * Runs the networked match flow between host and clients. The host snapshots round-end scores and
 * winners, round starts with a fresh spawn seed, power loadouts, match awards, rematches and
 * quits, and broadcasts them. Clients apply these messages to their local game manager and menus.
 * Client cues that arrive while the level is loading queue in _pendingFlowCues, and
 * FlowCueDrainTick releases them one at a time, in arrival order. A per-round gate pauses the
 * round titles at READY until the host has an arm from every participating machine, or a time cap
 * passes; the host then broadcasts a go. Reconnecting machines wait in _resumePendingConns until
 * the next round-start or rematch broadcast sends them a full resume.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using DG.Tweening;
using FMODUnity;
using HarmonyLib;
using Rewired;
using Rewired.Integration.UnityUI;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace BoomOnline.Game
{
    public sealed partial class GameAdapter
    {
        /// <summary>
        /// Host side of round end. It copies every matchScores row and every matchWinners id into a
        /// RoundEnd message. Each value is cast to byte, so it wraps above 255; for example, 300
        /// points goes out as 44.
        /// </summary>
        internal void HostBroadcastRoundEnd()
        {
            // Only a host in a networked session sends this; clients receive it through
            // OnRoundEndReceived.
            if (!NetworkedStart || !HostRole)
            {
                return;
            }

            GameManager gm = Singleton<GameManager>.Instance;
            MatchFlowManager flow = _session.MatchFlow;
            // If the game manager, its score table or the match-flow channel is missing, nothing
            // is sent at all.
            if (gm == null || gm.matchScores == null || flow == null)
            {
                return;
            }

            List<RoundScore> scores = new List<RoundScore>(gm.matchScores.Count);
            foreach (KeyValuePair<int, MatchScore> kv in gm.matchScores)
            {
                scores.Add(new RoundScore
                {
                    RowId = (byte)kv.Key,
                    Points = (byte)kv.Value.Points,
                    Suicides = (byte)kv.Value.Suicides,
                    TeamKills = (byte)kv.Value.TeamKills,
                });
            }

            // The winners array is never null when sent: it is empty when there are no winners.
            byte[] winners = Array.Empty<byte>();
            if (gm.matchWinners != null && gm.matchWinners.Count > 0)
            {
                winners = new byte[gm.matchWinners.Count];
                for (int i = 0; i < gm.matchWinners.Count; i++)
                {
                    winners[i] = (byte)gm.matchWinners[i];
                }
            }

            // A single winner ends the match; several winners end it only under a
            // tie-breaker, a tournament or showcase mode.
            SettingsManager settings = Singleton<SettingsManager>.Instance;
            // For example, winners [2] ends the match. Winners [1,3] end it only if tieBreaker,
            // Tournament or showcaseMode is set. No winners never ends it, and neither does a
            // missing settings singleton with more than one winner.
            bool matchOver = winners.Length == 1
                || (winners.Length != 0
                    && settings != null
                    && (settings.tieBreaker
                        || settings.matchType == SettingsManager.MatchType.Tournament
                        || settings.showcaseMode));

            flow.BroadcastRoundEnd(new RoundEnd
            {
                RoundNumber = (byte)gm.roundNumber,
                MatchOver = matchOver,
                Scores = scores.ToArray(),
                Winners = winners,
            });
            _log?.Invoke($"[MatchFlow] host round end (round {gm.roundNumber}, {scores.Count} rows, winners={winners.Length}, over={matchOver})");
        }

        /// <summary>
        /// Host side of round start. The order matters: unbench reconnected machines, roll a new
        /// seed, broadcast it, then resume pending machines and deal loadouts. This way, the resume
        /// carries the same seed that the other clients got.
        /// </summary>
        internal void HostBroadcastRoundStart()
        {
            if (!NetworkedStart || !HostRole)
            {
                return;
            }
            GameManager gm = Singleton<GameManager>.Instance;

            // Re-admit machines that reconnected since the last round.
            _session.Roster?.UnbenchReconnected();

            // The seed is kept in _currentSpawnSeed because FlushResumePending and the clients'
            // ApplyRoundStart both rely on this exact value for the round.
            _currentSpawnSeed = UnityEngine.Random.Range(int.MinValue, int.MaxValue);
            _session.MatchFlow?.BroadcastRoundStart(new RoundStart
            {
                RoundNumber = (byte)(gm != null ? gm.roundNumber : 0),
                SpawnSeed = _currentSpawnSeed,
            });
            _log?.Invoke("[MatchFlow] host round start (advance)");
            // This must run after the seed is set, because the MatchStart inside the resume copies
            // _currentSpawnSeed.
            FlushResumePending(gm);

            // Deal the host's rolled powers to the clients.
            PowerLoadouts loadouts = BuildPowerLoadouts(gm);
            // When there are no players, no loadout message is sent.
            if (loadouts != null)
            {
                _session.MatchFlow?.BroadcastPowerLoadouts(loadouts);
            }
        }

        /// <summary>Snapshot each player's active power and history into a wire loadout.</summary>
        private PowerLoadouts BuildPowerLoadouts(GameManager gm)
        {
            // Returns null rather than an empty message when there are no players, so callers can
            // skip the send.
            if (gm == null || gm.players == null || gm.players.Count == 0)
            {
                return null;
            }

            List<PlayerLoadout> entries = new List<PlayerLoadout>(gm.players.Count);
            for (int i = 0; i < gm.players.Count; i++)
            {
                // Null player slots are skipped, so the loadout can hold fewer entries than
                // gm.players.
                Player p = gm.players[i];
                if (p == null)
                {
                    continue;
                }
                List<PowerupType> hist = p.powerupHistory;
                ushort[] history = Array.Empty<ushort>();
                if (hist != null && hist.Count > 0)
                {
                    history = new ushort[hist.Count];
                    for (int h = 0; h < hist.Count; h++)
                    {
                        // Each powerup type is sent as a ushort, and the active powerup is sent as
                        // a uint flag value. The player id is narrowed to a byte.
                        history[h] = (ushort)hist[h];
                    }
                }
                entries.Add(new PlayerLoadout
                {
                    Global = (byte)p.playerID,
                    ActiveFlags = (uint)p.activePowerup,
                    History = history,
                });
            }
            // Returns null again when every slot was null.
            return entries.Count > 0 ? new PowerLoadouts { Players = entries.ToArray() } : null;
        }

        /// <summary>
        /// Host only. It records the returning connection, so that TryReleaseRoundGate ignores it
        /// until the next FlushResumePending sends it a resume.
        /// </summary>
        private void OnMachineReclaimed(int conn, int machineId)
        {
            // Remember to put the returning machine back into the flow at the next round.
            if (!NetworkedStart || !HostRole)
            {
                return;
            }
            _resumePendingConns.Add(conn);
            _log?.Invoke($"[MatchFlow] machine {machineId} is waiting to rejoin — will enter at the next round");
        }

        /// <summary>
        /// Sends one shared MatchResumeGo to every pending connection. The message holds the match
        /// settings, seed, round, playlist position, playlist as catalog indices, and scores. The
        /// loadouts follow it, and then the pending set is emptied.
        /// </summary>
        private void FlushResumePending(GameManager gm)
        {
            // Called right after the host's round-start or rematch broadcast.
            if (_resumePendingConns.Count == 0)
            {
                // In the common case nobody is pending, and this returns before touching any
                // singleton.
                return;
            }
            MatchFlowManager flow = _session.MatchFlow;
            LevelManager lm = Singleton<LevelManager>.Instance;
            if (flow == null || lm == null)
            {
                return;
            }

            // Playlist entries that are not found in the catalog are dropped. For example,
            // playlist [A,C] against catalog [A,B,C] gives [0,2], and an unknown entry simply
            // shortens the list.
            List<LevelAsset> playlist = PlaylistRef(lm);
            List<LevelAsset> catalog = lm.levelAssets;
            byte[] idx = Array.Empty<byte>();
            if (playlist != null && catalog != null)
            {
                List<byte> mapped = new List<byte>(playlist.Count);
                for (int i = 0; i < playlist.Count; i++)
                {
                    int m = catalog.IndexOf(playlist[i]);
                    if (m >= 0)
                    {
                        // Catalog positions above 255 wrap when cast to byte.
                        mapped.Add((byte)m);
                    }
                }
                idx = mapped.ToArray();
            }

            SettingsManager settings = Singleton<SettingsManager>.Instance;
            MatchStart start = new MatchStart
            {
                MatchType = settings != null ? (int)settings.matchType : 0,
                TeamMatch = settings != null && settings.teamMatch,
                LevelIndex = LevelIndex,
                SpawnSeed = _currentSpawnSeed,
            };
            // The MatchStart built above is finished by FillHostMatchSettings before it goes
            // inside the resume message.
            FillHostMatchSettings(start);

            List<RoundScore> scores = new List<RoundScore>();
            if (gm != null && gm.matchScores != null)
            {
                foreach (KeyValuePair<int, MatchScore> kv in gm.matchScores)
                {
                    // Unlike HostBroadcastRoundEnd, this loop skips null score entries instead of
                    // reading from them.
                    if (kv.Value == null)
                    {
                        continue;
                    }
                    scores.Add(new RoundScore
                    {
                        RowId = (byte)kv.Key,
                        Points = (byte)kv.Value.Points,
                        Suicides = (byte)kv.Value.Suicides,
                        TeamKills = (byte)kv.Value.TeamKills,
                    });
                }
            }

            // MatchIndex falls back to 0 when lm.matchIndex is outside 0..255, because the wire
            // field is a single byte.
            MatchResumeGo resume = new MatchResumeGo
            {
                Start = start,
                RoundNumber = (byte)(gm != null ? gm.roundNumber : 0),
                MatchIndex = (byte)(lm.matchIndex >= 0 && lm.matchIndex <= byte.MaxValue ? lm.matchIndex : 0),
                PlaylistIndices = idx,
                Scores = scores.ToArray(),
            };
            // Send the round's loadouts along with the resume so the returning machine gets its powers.
            PowerLoadouts loadouts = BuildPowerLoadouts(gm);
            // Each connection gets the resume first and then the loadouts, so the returning client
            // knows the match before its powers arrive.
            foreach (int conn in _resumePendingConns)
            {
                flow.SendMatchResume(conn, resume);
                if (loadouts != null)
                {
                    flow.SendPowerLoadouts(conn, loadouts);
                }
                _log?.Invoke($"[MatchFlow] resume-go sent to conn {conn} (round {resume.RoundNumber}, playlist pos {resume.MatchIndex})");
            }
            // Clearing the set means each reconnect is resumed once. From here on, that connection
            // also counts toward the round gate.
            _resumePendingConns.Clear();
        }

        private static bool ClientIsLoading()
        {
            GameManager gm = Singleton<GameManager>.Instance;
            // "Loading" means the game manager's state is Loading; a missing game manager counts
            // as not loading.
            return gm != null && gm.gameState == GameManager.GameState.Loading;
        }

        private static bool RoundEndScreenIsCurrent()
        {
            UIManager ui = Singleton<UIManager>.Instance;
            UIMenuBase menu = ui != null ? ui.GetCurrentMenu() : null;
            // True only when a UI manager exists and the round-end menu is the menu on top.
            return menu != null && menu.MenuID == UIMenuBase.MenuType.RoundEnd;
        }

        /// <summary>If the level is still loading, or earlier cues are still queued, queue this
        /// cue and return true; it is applied later by FlowCueDrainTick once loading is over and
        /// its ready condition (if any) holds.</summary>
        private bool HoldFlowCueIfLoading(string name, Func<bool> ready, Action apply)
        {
            // A cue is also queued when loading has finished but older cues are still waiting. For
            // example, a RoundEnd held during loading followed by a RoundStart arriving just after
            // loading puts the RoundStart behind it, never ahead.
            if (!ClientIsLoading() && _pendingFlowCues.Count == 0)
            {
                return false;
            }
            _pendingFlowCues.Enqueue(new PendingFlowCue { Name = name, Ready = ready, Apply = apply });
            _log?.Invoke($"[MatchFlow] {name} held — level still loading ({_pendingFlowCues.Count} queued)");
            return true;
        }

        /// <summary>
        /// Releases at most one queued cue per call, always the oldest.
        /// </summary>
        internal void FlowCueDrainTick()
        {
            if (_pendingFlowCues.Count == 0)
            {
                return;
            }
            // Leaving networked play throws away every held cue without applying any of them.
            if (!NetworkedStart)
            {
                _pendingFlowCues.Clear();
                return;
            }
            // Nothing is released while the level is still loading, and the hold timer of the head
            // cue has not started yet.
            if (ClientIsLoading())
            {
                return;
            }

            PendingFlowCue head = _pendingFlowCues.Peek();
            // HeadSince is zero until a cue first reaches the head after loading, so the cap
            // counts only time spent waiting on its ready condition.
            if (head.HeadSince <= 0f)
            {
                head.HeadSince = Time.unscaledTime;
            }
            // Example: with a cap of 5 seconds and HeadSince at 10.0, a head cue whose Ready still
            // returns false is applied at any tick after 15.0.
            bool capped = Time.unscaledTime - head.HeadSince > FlowCueHoldCapSeconds;
            if (!capped && head.Ready != null && !head.Ready())
            {
                return;
            }

            // The cue is dequeued before Apply runs, so an Apply that throws does not leave the
            // same cue stuck at the head.
            _pendingFlowCues.Dequeue();
            _log?.Invoke($"[MatchFlow] {head.Name} released{(capped ? " (cap)" : "")} — applying ({_pendingFlowCues.Count} still queued)");
            head.Apply();
        }

        /// <summary>
        /// Client side. A round end has no ready condition, so it is applied as soon as loading is
        /// over and it reaches the head of the queue.
        /// </summary>
        private void OnRoundEndReceived(RoundEnd msg)
        {
            if (!NetworkedStart || HostRole)
            {
                return;
            }
            if (HoldFlowCueIfLoading("RoundEnd", null, () => ApplyRoundEnd(msg)))
            {
                return;
            }
            ApplyRoundEnd(msg);
        }

        /// <summary>
        /// Client application of the host's round end: flush kills, stop any boundary shrink, copy
        /// scores and winners, pause recording, then try the victory wipe and end the round.
        /// </summary>
        private void ApplyRoundEnd(RoundEnd msg)
        {
            GameManager gm = Singleton<GameManager>.Instance;
            if (gm == null)
            {
                return;
            }

            // Drain any kills still sitting in the buffer first.
            FlushPendingKills();
            // Round end is the backstop that stops a boundary shrink still running on the client.
            LevelManager lmReset = Singleton<LevelManager>.Instance;
            if (lmReset != null && lmReset.isLevelBoundaryShrinking)
            {
                // Resetting the client shrink timer along with stopping the shrink means a later
                // shrink starts from zero.
                _clientShrinkTimer = 0f;
                lmReset.StopShrinkingLevelBoundary();
                _log?.Invoke("[ShrinkBounds] client round-end failsafe stop (no host stop relay seen)");
            }
            // Apply the host's authoritative winner/score state before pausing and
            // calling EndRound, which reads matchWinners/matchScores.
            ApplyRoundScores(gm, msg);
            gm.PauseRecording(0f);

            // The wipe is only tried when the host says the match is over. EndRound is invoked
            // through a reflected method with a single bool, which is false exactly when a wipe
            // was started. If that reflected method is null, the round is not ended here.
            bool victoryWipe = msg.MatchOver && TryPlayClientVictoryWipe(gm);
            EndRoundMethod?.Invoke(gm, new object[] { !victoryWipe });
        }

        /// <summary>
        /// Plays the circle-wipe reveal around the winner on this client when the match is
        /// decided under the normal victory condition in a non-team match. Returns whether a
        /// wipe was started; a missing reflected member falls back to the plain fade.
        /// </summary>
        private bool TryPlayClientVictoryWipe(GameManager gm)
        {
            SettingsManager settings = Singleton<SettingsManager>.Instance;
            // Winners come from ApplyRoundScores, which ran just before this call, so this
            // reflects the host's list.
            if (gm.matchWinners == null || gm.matchWinners.Count == 0)
            {
                return false;
            }
            if (settings == null
                || settings.GetVictoryCondition != VictoryCondition.Normal
                || settings.teamMatch)
            {
                return false;
            }
            Player winner = null;
            // If several listed winners are alive, the last one in gm.players is used.
            for (int p = 0; p < gm.players.Count; p++)
            {
                Player player = gm.players[p];
                if (player != null
                    && gm.matchWinners.Contains(player.playerID)
                    && player.actorState == Actor.ActorState.Alive)
                {
                    winner = player;
                }
            }
            if (winner == null)
            {
                return false;
            }
            // The wipe object is read from the game manager through a reflected field. If that
            // field, the colour field or the transition method is absent, the function returns
            // false and the caller falls back.
            object wipeSrc = VictoryWipeField?.GetValue(gm);
            if (wipeSrc == null || CircleWipeStartColorField == null || CircleWipeTransitionInMethod == null)
            {
                return false;
            }
            // The wipe starts in the winner's character colour at a quarter alpha.
            CircleWipeStartColorField.SetValue(wipeSrc, winner.character.Color.SetAlpha(0.25f));
            // Returns true even if the invoke does not yield an IEnumerator and so no coroutine is
            // started.
            if (CircleWipeTransitionInMethod.Invoke(wipeSrc, new object[] { winner.transform, 1f }) is IEnumerator routine)
            {
                gm.StartCoroutine(routine);
            }
            return true;
        }

        /// <summary>
        /// The host's winner list fully replaces the local one. If the local matchWinners list is
        /// null, the host's winners are discarded.
        /// </summary>
        private void ApplyRoundScores(GameManager gm, RoundEnd msg)
        {
            ApplyScores(gm, msg.Scores);
            if (gm.matchWinners != null)
            {
                gm.matchWinners.Clear();
                for (int i = 0; i < msg.Winners.Length; i++)
                {
                    gm.matchWinners.Add(msg.Winners[i]);
                }
            }
        }

        /// <summary>
        /// Applies a per-row authoritative score list onto the (already-initialised)
        /// matchScores entries.
        /// </summary>
        private static void ApplyScores(GameManager gm, RoundScore[] scores)
        {
            // Only existing rows are updated: a RowId with no local matchScores entry is ignored,
            // and no new entries are created.
            if (gm.matchScores == null || scores == null)
            {
                return;
            }
            for (int i = 0; i < scores.Length; i++)
            {
                RoundScore s = scores[i];
                if (gm.matchScores.TryGetValue(s.RowId, out MatchScore score) && score != null)
                {
                    score.Points = s.Points;
                    score.Suicides = s.Suicides;
                    score.TeamKills = s.TeamKills;
                }
            }
        }

        /// <summary>
        /// Client side. A held round start waits not only for loading to end but also for the
        /// round-end screen to be on top, because ApplyRoundStart continues from that screen.
        /// </summary>
        private void OnRoundStartReceived(RoundStart msg)
        {
            if (!NetworkedStart || HostRole)
            {
                return;
            }
            // A held round start waits for the round-end screen to be current.
            if (HoldFlowCueIfLoading("RoundStart", RoundEndScreenIsCurrent, () => ApplyRoundStart(msg)))
            {
                return;
            }
            ApplyRoundStart(msg);
        }

        /// <summary>
        /// The seed and unbenching are applied before the menu lookup, so they take effect even
        /// when no round-end menu exists.
        /// </summary>
        private void ApplyRoundStart(RoundStart msg)
        {
            _session.Roster?.UnbenchReconnected();
            _currentSpawnSeed = msg.SpawnSeed;
            // Advance to the next round from the round-end screen.
            UIMenuRoundEnd roundEnd = Singleton<UIManager>.Instance?.GetMenu(UIMenuBase.MenuType.RoundEnd) as UIMenuRoundEnd;
            if (roundEnd == null)
            {
                return;
            }
            // The coroutine runs on the round-end menu itself, so disabling or destroying that
            // menu stops the advance.
            roundEnd.StartCoroutine(roundEnd.ContinueToNextRound());
        }

        /// <summary>
        /// Host side of match end. Awards are broadcast before the MatchEnd message, so clients
        /// already hold _pendingAwards when their match-end screen shows.
        /// </summary>
        internal void HostBroadcastMatchEnd()
        {
            if (!NetworkedStart || !HostRole)
            {
                return;
            }
            GameManager gm = Singleton<GameManager>.Instance;
            // Awards are computed on the host and sent to the clients so every machine shows the same ones.
            BroadcastMatchAwards(gm);
            _session.MatchFlow?.BroadcastMatchEnd(new MatchEnd
            {
                RoundNumber = (byte)(gm != null ? gm.roundNumber : 0),
            });
            _log?.Invoke("[MatchFlow] host match end (show match-end screen)");
        }

        /// <summary>A byte id for every award, built deterministically from the static fields
        /// sorted by name so host and clients agree.</summary>
        private static void EnsureAwardTable()
        {
            // Built lazily once and cached in static fields shared by host and client code. For
            // example, award fields named "Zap" and "Ace" get ids 0 ("Ace") and 1 ("Zap"). Ids are
            // narrowed to a byte, and a field whose value is null keeps its slot but gets no
            // reverse mapping.
            if (_awardTable != null)
            {
                return;
            }
            FieldInfo[] fields = typeof(MatchAward).GetFields(BindingFlags.Public | BindingFlags.Static);
            List<FieldInfo> awards = new List<FieldInfo>();
            foreach (FieldInfo f in fields)
            {
                if (f.FieldType == typeof(MatchAward))
                {
                    awards.Add(f);
                }
            }
            awards.Sort((x, y) => string.CompareOrdinal(x.Name, y.Name));
            _awardTable = new MatchAward[awards.Count];
            _awardToId = new Dictionary<MatchAward, byte>(awards.Count);
            for (int i = 0; i < awards.Count; i++)
            {
                MatchAward a = (MatchAward)awards[i].GetValue(null);
                _awardTable[i] = a;
                if (a != null)
                {
                    _awardToId[a] = (byte)i;
                }
            }
        }

        private void BroadcastMatchAwards(GameManager gm)
        {
            // Host only. It is also skipped when there is no game manager, player list or
            // match-flow channel.
            if (!HostRole || gm == null || gm.players == null || _session.MatchFlow == null)
            {
                return;
            }
            EnsureAwardTable();

            List<PlayerAwards> entries = new List<PlayerAwards>();
            for (int i = 0; i < gm.players.Count; i++)
            {
                Player p = gm.players[i];
                if (p == null || p.awards == null)
                {
                    continue;
                }
                // Skip null or unknown awards rather than throw.
                byte[] ids = new byte[p.awards.Count];
                // n counts the ids kept; the array is trimmed to n afterwards.
                int n = 0;
                for (int a = 0; a < p.awards.Count; a++)
                {
                    if (p.awards[a] != null && _awardToId.TryGetValue(p.awards[a], out byte id))
                    {
                        ids[n++] = id;
                    }
                }
                if (n != ids.Length)
                {
                    Array.Resize(ref ids, n);
                }
                // A player whose awards are all unknown still sends an empty id list.
                // ApplyClientAwards then clears that player's awards and adds none.
                entries.Add(new PlayerAwards { Global = (byte)p.playerID, AwardIds = ids });
            }

            _session.MatchFlow.BroadcastMatchAwards(new MatchAwards { Players = entries.ToArray() });
            _log?.Invoke($"[MatchFlow] host match awards sent ({entries.Count} player(s))");
        }

        /// <summary>
        /// Client only. It keeps only the latest awards message and applies nothing until
        /// ApplyClientAwards is called.
        /// </summary>
        private void OnMatchAwards(MatchAwards m)
        {
            if (!NetworkedStart || HostRole)
            {
                return;
            }
            _pendingAwards = m;
        }

        /// <summary>
        /// Client: overwrite each player's locally-derived awards with the host's
        /// authoritative list.
        /// </summary>
        internal void ApplyClientAwards(GameManager gm)
        {
            if (!NetworkedStart || HostRole || gm == null || gm.players == null)
            {
                return;
            }
            // _pendingAwards is not cleared here, so a later call re-applies the same message.
            MatchAwards msg = _pendingAwards;
            if (msg == null || msg.Players == null)
            {
                return;
            }
            EnsureAwardTable();
            for (int i = 0; i < gm.players.Count; i++)
            {
                Player p = gm.players[i];
                if (p == null || p.awards == null)
                {
                    continue;
                }
                byte[] ids = null;
                // Linear search by player id. A player absent from the message keeps its locally
                // derived awards.
                for (int e = 0; e < msg.Players.Length; e++)
                {
                    if (msg.Players[e].Global == p.playerID)
                    {
                        ids = msg.Players[e].AwardIds;
                        break;
                    }
                }
                if (ids == null)
                {
                    continue;
                }
                p.awards.Clear();
                for (int k = 0; k < ids.Length; k++)
                {
                    int id = ids[k];
                    // Ids that fall outside the table, or that point to a null slot, are skipped.
                    if (id >= 0 && id < _awardTable.Length && _awardTable[id] != null)
                    {
                        p.awards.Add(_awardTable[id]);
                    }
                }
            }
            _log?.Invoke($"[MatchFlow] client applied host match awards ({msg.Players.Length} player(s))");
        }

        /// <summary>
        /// Shows a name on a round-end score row in place of its player icon. It reuses one child
        /// named "BoomOnline.Name", so repeated calls only update the text.
        /// </summary>
        internal void SetRoundEndRowName(UIScoreRow row, string name)
        {
            if (row == null)
            {
                return;
            }
            if (row.playerIcon != null && row.playerIcon.gameObject.activeSelf)
            {
                row.playerIcon.gameObject.SetActive(false);
            }

            Transform parent = row.transform;
            Transform existing = parent.Find("BoomOnline.Name");
            TextMeshProUGUI label;
            if (existing != null)
            {
                label = existing.GetComponent<TextMeshProUGUI>();
            }
            else
            {
                GameObject go = new GameObject("BoomOnline.Name", typeof(RectTransform));
                go.transform.SetParent(parent, false);
                // With ignoreLayout set, the row's layout group leaves the label alone and it is
                // placed by the RectTransform values below.
                go.AddComponent<LayoutElement>().ignoreLayout = true;
                label = go.AddComponent<TextMeshProUGUI>();

                // Match the row's own text font so the name reads as part of the row.
                TextMeshProUGUI sample = row.GetComponentInChildren<TextMeshProUGUI>(true);
                if (sample != null)
                {
                    label.font = sample.font;
                    label.fontSharedMaterial = sample.fontSharedMaterial;
                }
                label.fontSize = 32f;
                label.color = new Color(1f, 0.98f, 0.96f, 1f);
                label.alignment = TextAlignmentOptions.MidlineRight;
                label.enableWordWrapping = false;
                label.raycastTarget = false;

                RectTransform rt = (RectTransform)go.transform;
                // The label is anchored at the row's left middle with a right-middle pivot. Its
                // right edge therefore sits 24 units left of the row, and it extends 440 units
                // further left.
                rt.anchorMin = rt.anchorMax = new Vector2(0f, 0.5f);
                rt.pivot = new Vector2(1f, 0.5f);
                rt.sizeDelta = new Vector2(440f, 60f);
                rt.anchoredPosition = new Vector2(-24f, 0f);
            }
            // If an existing child lacks a TextMeshProUGUI, label is null and the name is not
            // written.
            if (label != null)
            {
                label.text = name;
            }
        }

        internal void OnMatchEndScreenShown()
        {
            // Reaching the match-end screen ends any rematch advance, so
            // CloseUnlockRevealIfAdvancing stops closing reveals. The broadcast below does nothing
            // on clients.
            _clientAdvancing = false;
            HostBroadcastMatchEnd();
        }

        /// <summary>
        /// Client side. A held match end waits for the round-end screen to be on top, because
        /// ApplyMatchEnd pops that screen before pushing its own.
        /// </summary>
        private void OnMatchEndReceived(MatchEnd msg)
        {
            if (!NetworkedStart || HostRole)
            {
                return;
            }
            // A held match end waits for the round-end screen to be current.
            if (HoldFlowCueIfLoading("MatchEnd", RoundEndScreenIsCurrent, () => ApplyMatchEnd(msg)))
            {
                return;
            }
            ApplyMatchEnd(msg);
        }

        /// <summary>Client: dismiss the round-end screen, push the match-end screen and give it
        /// the replay frame held by the round-end screen as its background.</summary>
        private void ApplyMatchEnd(MatchEnd msg)
        {
            UIManager ui = Singleton<UIManager>.Instance;
            if (ui == null)
            {
                return;
            }
            UIMenuMatchEnd screen = ui.GetMenu(UIMenuBase.MenuType.MatchEnd) as UIMenuMatchEnd;
            if (screen == null)
            {
                return;
            }
            UIMenuBase roundEnd = ui.GetMenu(UIMenuBase.MenuType.RoundEnd);
            // The round-end screen is popped only when it is on top; the match-end screen is
            // pushed either way.
            if (ui.GetCurrentMenu()?.MenuID == UIMenuBase.MenuType.RoundEnd)
            {
                ui.PopMenu(true);
            }
            ui.PushMenu(screen, true);
            // The background frame is read through the reflected replay-screen field and texture
            // property. If either is absent, or no frame exists, the default background stays.
            if (roundEnd != null && ReplayScreenField != null && ReplayScreenTextureProp != null)
            {
                object holder = ReplayScreenField.GetValue(roundEnd);
                Texture frame = holder != null ? ReplayScreenTextureProp.GetValue(holder) as Texture : null;
                if (frame != null)
                {
                    screen.SetBackgroundTexture(frame);
                }
            }
            _log?.Invoke("[MatchFlow] client show match-end screen");
        }

        /// <summary>
        /// Client only: drops pending character/hat unlocks and closes an unlock reveal that
        /// is the current menu, so it cannot block the rematch.
        /// </summary>
        internal void DismissClientUnlockReveal()
        {
            // Clearing both unlock queues keeps further reveals from appearing; the one already
            // open is closed below.
            if (!NetworkedStart || HostRole)
            {
                return;
            }
            GameManager gm = Singleton<GameManager>.Instance;
            if (gm != null)
            {
                gm.nextCharactersToUnlock?.Clear();
                gm.nextHatsToUnlock?.Clear();
            }
            UIMenuBase top = Singleton<UIManager>.Instance?.GetCurrentMenu();
            if (top != null && top.MenuID == UIMenuBase.MenuType.UnlockedCharacter)
            {
                top.UIResponse_Close();
            }
        }

        /// <summary>
        /// Client, while advancing after a rematch: closes an unlock reveal as soon as it opens.
        /// </summary>
        internal void CloseUnlockRevealIfAdvancing(UIMenuBase menu)
        {
            // This acts only while _clientAdvancing is set, which happens between ApplyRematch and
            // OnMatchEndScreenShown.
            if (!_clientAdvancing || !NetworkedStart || HostRole)
            {
                return;
            }
            if (menu != null && menu.MenuID == UIMenuBase.MenuType.UnlockedCharacter)
            {
                menu.UIResponse_Close();
            }
        }

        /// <summary>
        /// Host side of rematch: unbench, roll a fresh seed, reset the round gate, broadcast, then
        /// resume pending machines with the same seed.
        /// </summary>
        internal void HostBroadcastRematch()
        {
            if (!NetworkedStart || !HostRole)
            {
                return;
            }
            GameManager gm = Singleton<GameManager>.Instance;
            _session.Roster?.UnbenchReconnected();
            _currentSpawnSeed = UnityEngine.Random.Range(int.MinValue, int.MaxValue);
            // The rematch counts its rounds from 1 again, so the round gate starts over too.
            _releasedRound = -1;
            // Old arms must go. An arm at round 5 from the last match would otherwise satisfy the
            // check armed >= 1 for the rematch's first round.
            _armsByConn.Clear();
            _session.MatchFlow?.BroadcastRematch(new Rematch
            {
                RoundNumber = (byte)(gm != null ? gm.roundNumber : 0),
                SpawnSeed = _currentSpawnSeed,
            });
            _log?.Invoke("[MatchFlow] host rematch (replay match)");
            FlushResumePending(gm);
        }

        /// <summary>
        /// Host only. It sends just the round number; clients handle the quit elsewhere.
        /// </summary>
        internal void HostBroadcastMatchQuit()
        {
            if (!NetworkedStart || !HostRole)
            {
                return;
            }
            GameManager gm = Singleton<GameManager>.Instance;
            _session.MatchFlow?.BroadcastMatchQuit(new MatchQuit
            {
                RoundNumber = (byte)(gm != null ? gm.roundNumber : 0),
            });
            _log?.Invoke("[MatchFlow] host quit (end match for the room)");
        }

        /// <summary>
        /// Client side. A rematch has no ready condition, so it waits only for loading and for
        /// older cues.
        /// </summary>
        private void OnRematchReceived(Rematch msg)
        {
            if (!NetworkedStart || HostRole)
            {
                return;
            }
            if (HoldFlowCueIfLoading("Rematch", null, () => ApplyRematch(msg)))
            {
                return;
            }
            ApplyRematch(msg);
        }

        private void ApplyRematch(Rematch msg)
        {
            _session.Roster?.UnbenchReconnected();
            // The host's seed replaces the local one, so clients spawn from the same value as the
            // host.
            _currentSpawnSeed = msg.SpawnSeed;
            _goRound = -1; // the rematch's rounds count from 1 again
            // Mark the client as advancing and clear any unlock reveal that could block it.
            _clientAdvancing = true;
            DismissClientUnlockReveal();
            UIManager ui = Singleton<UIManager>.Instance;
            if (ui == null)
            {
                return;
            }
            ui.StartCoroutine(ui.WaitForMatchStartThenClose(null, true));
            _log?.Invoke("[MatchFlow] client rematch (replay match)");
        }

        /// <summary>
        /// Round-start sync gate. Every round the ready titles are held until the room is ready:
        /// a client signals its arm to the host; the host releases once every connected,
        /// non-resuming machine has armed for the round or the hold cap has passed, and then
        /// broadcasts the release to everyone.
        /// </summary>
        internal void OnRoundTitlesShown(UIMenuRoundTitles titles)
        {
            // Called when the round titles appear. The host holds them and tries to release at
            // once; a client holds them and sends its arm.
            GameManager gm = Singleton<GameManager>.Instance;
            if (gm == null || titles == null || titles.titleSequence == null)
            {
                return;
            }
            int round = gm.roundNumber;
            if (HostRole)
            {
                // This round was already released.
                if (_releasedRound >= round)
                {
                    // Titles for a round that is already released are left running.
                    return;
                }
                // The release is attempted immediately, so a room with no other participating
                // machine releases the gate without waiting.
                HoldTitles(titles, round);
                _log?.Invoke($"[RoundGate] host at READY (round {round}) — waiting for the room");
                TryReleaseRoundGate();
                return;
            }
            // The release for this round already arrived: let the titles run like stock.
            if (_goRound >= round)
            {
                // If the go for this round arrived first, nothing is held and no arm is sent.
                return;
            }
            HoldTitles(titles, round);
            // The arm tells the host that this machine reached READY for the round; it is recorded
            // in the host's _armsByConn.
            _session.MatchFlow?.SendRoundArm((byte)round);
            _log?.Invoke($"[RoundGate] armed round {round} — holding at READY");
        }

        /// <summary>
        /// There is only one gate slot, so a new hold replaces the previous titles and round. The
        /// hold timer and painted flag are reset for it.
        /// </summary>
        private void HoldTitles(UIMenuRoundTitles titles, int round)
        {
            // Pause the stock title sequence until the gate is released.
            titles.titleSequence.Pause();
            _gateTitles = titles;
            _gateRound = round;
            _gateHoldStart = Time.unscaledTime;
            _gateTextPainted = false;
        }

        /// <summary>Long-hold status text: shows a "waiting" line in the titles' text slot.</summary>
        private void PaintWaitingStatus(UIMenuRoundTitles titles)
        {
            if (titles == null)
            {
                return;
            }
            // The canvas and text are reached through reflected fields and properties. Any of them
            // may be absent, and each is then skipped on its own.
            Behaviour canvas = TitlesCanvasField?.GetValue(titles) as Behaviour;
            if (canvas != null)
            {
                canvas.enabled = true;
            }
            object text = TitlesTextField?.GetValue(titles);
            if (text != null)
            {
                TmpFontSizeProp?.SetValue(text, 90f);
                TmpTextProp?.SetValue(text, "WAITING FOR PLAYERS...");
            }
            // Keep the status readable for the whole hold.
            if (titles.titleRoot != null)
            {
                titles.titleRoot.localScale = Vector3.one;
            }
        }

        /// <summary>
        /// A _gateRound below zero means nothing is held, so a second release does nothing.
        /// </summary>
        private void ReleaseRoundGate(string why)
        {
            if (_gateRound < 0)
            {
                return;
            }
            _log?.Invoke($"[RoundGate] round {_gateRound} released ({why})");
            _gateRound = -1;
            UIMenuRoundTitles titles = _gateTitles;
            _gateTitles = null;
            if (titles != null && titles.titleSequence != null)
            {
                titles.titleSequence.Play();
            }
        }

        /// <summary>
        /// Each call first applies held client data once the game reaches SETUP. It then paints the
        /// waiting text after one second of hold, and on the host retries the gate release.
        /// </summary>
        internal void RoundGateTick()
        {
            if (!NetworkedStart)
            {
                return;
            }
            // Apply held loadouts once the game is in setup.
            if (_pendingLoadouts != null && !HostRole)
            {
                GameManager pgm = Singleton<GameManager>.Instance;
                if (pgm != null && pgm.gameState == GameManager.GameState.SETUP)
                {
                    // The held value is cleared before it is applied, so it is applied only once
                    // even if another message arrives later.
                    PowerLoadouts p = _pendingLoadouts;
                    _pendingLoadouts = null;
                    ApplyPowerLoadouts(pgm, p);
                }
            }
            // Apply held resume scores once the game is in setup.
            if (_pendingResumeScores != null && !HostRole)
            {
                GameManager rgm = Singleton<GameManager>.Instance;
                if (rgm != null && rgm.gameState == GameManager.GameState.SETUP)
                {
                    RoundScore[] rs = _pendingResumeScores;
                    _pendingResumeScores = null;
                    ApplyScores(rgm, rs);
                    _log?.Invoke($"[MatchFlow] resume scores applied ({rs.Length} rows)");
                }
            }
            if (_gateRound < 0)
            {
                return;
            }
            // After a one-second hold, show the waiting status.
            if (!_gateTextPainted && Time.unscaledTime - _gateHoldStart >= 1f)
            {
                // The painted flag keeps the status from being repainted on every tick.
                _gateTextPainted = true;
                PaintWaitingStatus(_gateTitles);
            }
            // Clients never release on their own; they wait for the host's go in
            // OnRoundGoReceived.
            if (!HostRole)
            {
                return;
            }
            TryReleaseRoundGate();
        }

        /// <summary>Host: release the held round once every participating peer has signalled
        /// its arm for it, or once the hold cap has passed.</summary>
        private void TryReleaseRoundGate()
        {
            // Host, disconnected, unmapped and resume-pending machines are skipped. Example: held
            // at round 3 with arms {c1:3, c2:2}, the release waits until c2 arms round 3 or
            // RoundGateCapSeconds has passed.
            if (_gateRound < 0)
            {
                return;
            }
            int round = _gateRound;
            bool capped = Time.unscaledTime - _gateHoldStart >= RoundGateCapSeconds;
            bool canRelease = true;
            RosterManager roster = _session.Roster;
            if (roster != null)
            {
                IReadOnlyList<MachineInfo> machines = roster.Machines;
                for (int i = 0; i < machines.Count; i++)
                {
                    MachineInfo m = machines[i];
                    if (m.IsHost || m.Disconnected)
                    {
                        continue;
                    }
                    int conn = roster.ConnOfMachine(m.MachineId);
                    // A machine still waiting to resume is not counted.
                    if (conn < 0 || _resumePendingConns.Contains(conn))
                    {
                        continue;
                    }
                    if (!_armsByConn.TryGetValue(conn, out int armed) || armed < round)
                    {
                        canRelease = false;
                        break;
                    }
                }
            }
            if (!canRelease && !capped)
            {
                return;
            }
            // _releasedRound is set before broadcasting, so an arm for this round that arrives
            // later is answered with a direct go in OnRoundArmReceived.
            _releasedRound = round;
            _session.MatchFlow?.BroadcastRoundGo((byte)round);
            ReleaseRoundGate(canRelease ? "room ready" : "hold cap");
        }

        /// <summary>
        /// Host only. It stores each connection's latest arm, overwriting any earlier one.
        /// </summary>
        private void OnRoundArmReceived(int conn, byte round)
        {
            if (!NetworkedStart || !HostRole)
            {
                return;
            }
            _armsByConn[conn] = round;
            // A straggler arriving after the release still gets its go.
            if (_releasedRound >= round)
            {
                _session.MatchFlow?.SendRoundGo(conn, (byte)round);
                return;
            }
            TryReleaseRoundGate();
        }

        /// <summary>
        /// Client only. It records the highest go seen, so titles for that round shown later are
        /// not held.
        /// </summary>
        private void OnRoundGoReceived(RoundGo msg)
        {
            if (!NetworkedStart || HostRole)
            {
                return;
            }
            _goRound = msg.Round;
            // A held round at or below the go's round is released. A held round above it stays
            // held.
            if (_gateRound >= 0 && _gateRound <= msg.Round)
            {
                ReleaseRoundGate("host go");
                return;
            }
            // Released while not held at READY: dismiss an open controls guide.
            UIManager ui = Singleton<UIManager>.Instance;
            // If no round is held, a controls guide that is on top is continued, so this machine
            // does not stay behind the room.
            UIMenuInstructions openGuide = ui != null ? ui.GetCurrentMenu() as UIMenuInstructions : null;
            if (openGuide != null)
            {
                openGuide.UIResponse_Continue();
                _log?.Invoke("[RoundGate] room released while on the controls guide — auto-dismissing it");
            }
        }

        /// <summary>
        /// True only in networked play, and only when the pause menu is the menu on top.
        /// </summary>
        internal bool IsLocalPauseMenuOpen()
        {
            if (!NetworkedStart)
            {
                return false;
            }
            UIManager ui = Singleton<UIManager>.Instance;
            if (ui == null)
            {
                return false;
            }
            UIMenuBase pause = ui.GetMenu(UIMenuBase.MenuType.Pause);
            return pause != null && ui.GetCurrentMenu() == pause;
        }

        /// <summary>
        /// Client only. The loadouts are held and applied by RoundGateTick once the game reaches
        /// SETUP; a newer message replaces an unapplied one.
        /// </summary>
        private void OnPowerLoadoutsReceived(PowerLoadouts msg)
        {
            if (HostRole || !NetworkedStart)
            {
                return;
            }
            _pendingLoadouts = msg;
        }
    }
}
