/*
 * Carries combat outcomes between a networked host and its clients. The host watches deaths,
 * revive progress, melee clashes, disarms, shield effects and rebirths, and broadcasts each one
 * through the session's Combat channel. Clients apply what arrives: kills, revive-dial ticks,
 * alive messages and swing, clash and disarm effects, the effects being queued through
 * ScheduleClientFx. Per-player visual state lives in id-keyed collections, the frozen, slimed and
 * burning sets and the revive timing dictionaries, which the handlers here add to and clear.
 * Boolean flags are raised around game calls that a relayed message triggers. ReviveSyncTick is
 * meant to be called periodically, and clash bounces found in OnHostMeleeClash wait until
 * ResolveDeferredClashBounces runs.
 */
using System;
using System.Collections.Generic;
using BoomOnline.Slots;
using HarmonyLib;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace BoomOnline.Game
{
    public sealed partial class GameAdapter
    {
        /// <summary>
        /// Applies a kill received over the network to the victim and killer found by playerID.
        /// Returns false when the game manager or its player list is missing, when no player has
        /// the victim's id, or when the kill is refused further down. Returns true once the kill,
        /// or the type 4 snap or fall, has been applied.
        /// </summary>
        private bool ApplyKill(
            int victimGlobal, int killerGlobal, byte deathType, float deathX, float deathY)
        {
            var gm = GameManager.Instance;
            if (gm == null || gm.players == null) return false;

            // The whole list is scanned, so a later player with a matching id overwrites an
            // earlier one. The killer stays null when no player carries killerGlobal, and the
            // steps below run without it.
            Player victim = null, killer = null;
            var players = gm.players;
            for (int i = 0; i < players.Count; i++)
            {
                var p = players[i];
                if (p == null) continue;
                if (p.playerID == victimGlobal) victim = p;
                if (p.playerID == killerGlobal) killer = p;
            }
            if (victim == null) return false;

            // Death type 4 while the victim is still alive and not spawning in: a local victim is
            // only snapped to the reported position and stopped, and no death is played yet. The
            // type 4 branch further down runs for every other victim not yet Dead.
            if (deathType == 4
                && victim.actorState != Actor.ActorState.Dead
                && !victim.isSpawningIn)
            {
                var roster = _session.Roster;
                if (roster != null && roster.IsLocal(victimGlobal))
                {
                    var p0 = victim.transform.position;
                    victim.transform.position = new Vector3(deathX, deathY, p0.z);
                    victim.velocity = Vector2.zero;
                    return true;
                }
            }

            // A kill for a victim who is already Dead is refused, so a repeated kill is not played
            // twice. The return value tells the caller whether the kill was applied.
            if (victim.actorState == Actor.ActorState.Dead) return false;

            // A local victim still spawning in ignores a type 4 kill. Any other victim is moved to
            // the reported spot and starts falling instead of going through Die.
            if (deathType == 4)
            {
                var roster = _session.Roster;
                if (roster != null && roster.IsLocal(victimGlobal) && victim.isSpawningIn)
                    return false;
                var p = victim.transform.position;
                victim.transform.position = new Vector3(deathX, deathY, p.z);
                victim.StartFall();
                // Clearing the victim from the client frozen, slimed and held-position sets means
                // a later toggle of those visuals starts from "not set" for this player.
                _clientFrozen.Remove(victimGlobal);
                _clientSlimed.Remove(victimGlobal);
                _localPosHeld.Remove(victimGlobal);
                return true;
            }

            {
                // The victim is snapped to the reported death position before any effect runs, so
                // the slice direction and the death visuals use the host's position, not the
                // locally predicted one.
                var p = victim.transform.position;
                victim.transform.position = new Vector3(deathX, deathY, p.z);
            }
            // The raw byte is cast straight to the enum, so any value other than 4 reaches this
            // cast and is used as a DeathType.
            var dt = (Actor.DeathType)deathType;
            var meleeOrDismember = dt == Actor.DeathType.Melee;
            var fireDeath = dt == Actor.DeathType.OnFire;
            var electrocuteDeath = dt == Actor.DeathType.Electrocute;
            var impaleDeath = dt == Actor.DeathType.Impale;
            // A slice needs a known killer, an unfrozen victim and a character. The cut direction
            // is the vector from the killer to the victim, so a killer at x=2 and a victim at x=5
            // cut along +x.
            if ((dt == Actor.DeathType.Slice || meleeOrDismember)
                && killer != null && !victim.IsFrozen && victim.character != null)
            {
                victim.character.Slice(victim.transform.position - killer.transform.position);
            }
            // Fire and electrocution both mark the character as burnt. The client fire effect is
            // switched off without the extinguish puff or sound, since the player is dying rather
            // than being put out.
            if (fireDeath || electrocuteDeath)
            {
                if (victim.character != null) victim.character.IsBurnt = true;
                SetClientFireVisual(victim, false, extinguish: false);
            }
            // Melee, OnFire, Electrocute and Impale map to the killer type of the same name. Every
            // other death type, Slice included, is recorded as Shield.
            victim.SetKiller(killer,
                meleeOrDismember ? Actor.KillerType.Melee
                : fireDeath ? Actor.KillerType.OnFire
                : electrocuteDeath ? Actor.KillerType.Electrocute
                : impaleDeath ? Actor.KillerType.Impale
                : Actor.KillerType.Shield);

            // The flag is up only while Die runs, so other code can tell that this death comes
            // from a relayed message. The finally block lowers it even if Die throws.
            _applyingRelayedKill = true;
            try
            {
                victim.Die(dt);
            }
            finally
            {
                _applyingRelayedKill = false;
            }
            // Frozen is cleared after Die, so the death plays from the frozen state before the
            // freeze is dropped.
            if (victim.IsFrozen) victim.IsFrozen = false;
            _clientFrozen.Remove(victimGlobal);
            _clientSlimed.Remove(victimGlobal);
            _localPosHeld.Remove(victimGlobal);
            return true;
        }

        /// <summary>
        /// Turns a player's fire particles and fire audio on or off on a client. _clientBurning
        /// makes repeat calls with the same state do nothing, so the ignite sound and the audio
        /// loop start once per ignition.
        /// </summary>
        private void SetClientFireVisual(Player p, bool on, bool extinguish = true)
        {
            if (p == null) return;
            int id = p.playerID;
            if (on == _clientBurning.Contains(id)) return;
            var fx = OnFirePfxRef(p);
            var audio = AudioManager.Instance;
            if (on)
            {
                _clientBurning.Add(id);
                if (fx != null) { fx.gameObject.SetActive(true); fx.Play(); }
                audio.PlayOneShotAt("event:/combat/fire_ignite", p.transform.position);
                // FireAudioLoopRef returns a reference, so the loop handle is stored on the player
                // and can be stopped when the fire goes out.
                FireAudioLoopRef(p) = audio.PlayLooping("event:/combat/fire_loop", p.transform);
            }
            else
            {
                _clientBurning.Remove(id);
                if (fx != null) { fx.Stop(); fx.gameObject.SetActive(false); }
                // The extinguish puff always plays when extinguish is true, but its sound plays
                // only while the game state is Playing.
                if (extinguish)
                {
                    ParticleManager.Instance.PlayPFX(PFXType.Ignite14, p.transform.position, p.transform);
                    var gm = GameManager.Instance;
                    if (gm != null && gm.gameState == GameManager.GameState.Playing)
                        audio.PlayOneShotAt("event:/combat/fire_extinguish", p.transform.position);
                }
                var loop = FireAudioLoopRef(p);
                if (loop.isValid()) audio.StopLooping(loop);
            }
        }

        /// <summary>
        /// Keeps _clientSlimed in step with the player's IsSlimed flag. It does nothing when the
        /// set already matches the requested state, and writes IsSlimed only when it differs.
        /// </summary>
        private void SetClientSlimeVisual(Player p, bool on)
        {
            if (p == null) return;
            int id = p.playerID;
            if (on == _clientSlimed.Contains(id)) return;
            if (on) _clientSlimed.Add(id); else _clientSlimed.Remove(id);
            if (p.IsSlimed != on) p.IsSlimed = on;
        }

        /// <summary>
        /// Predicts whether a live, non-dashing, non-invulnerable and unfrozen player is standing
        /// on ice. Positions are rounded to grid cells, and any unexpired ice entry in the same
        /// cell or one of the four next to it counts. With a cell size of 1, a player at (2.4, 3.6)
        /// is in cell (2,4) and ice at (3.1, 4.0) is in cell (3,4): |1|+|0| = 1, so the result is
        /// true. Expired entries are skipped but left in the list.
        /// </summary>
        private bool PredictLocalSlip(Player p)
        {
            if (p == null || p.actorState != Actor.ActorState.Alive) return false;
            if (p.IsDashing || p.IsInvulnerable || p.IsFrozen) return false;
            if (_predictIce.Count == 0) return false;
            float cs = CellManager.cellSize;
            // Expiry is compared with unscaled time, so a change of Time.timeScale does not
            // stretch or shrink the ice lifetime.
            float now = Time.unscaledTime;
            var lp = p.transform.position;
            int pcx = Mathf.RoundToInt(lp.x / cs);
            int pcy = Mathf.RoundToInt(lp.y / cs);
            for (int i = 0; i < _predictIce.Count; i++)
            {
                var ic = _predictIce[i];
                if (now >= ic.Expiry) continue;
                int dx = Mathf.RoundToInt(ic.X / cs) - pcx;
                int dy = Mathf.RoundToInt(ic.Y / cs) - pcy;
                if (Mathf.Abs(dx) + Mathf.Abs(dy) <= 1) return true;
            }
            return false;
        }

        /// <summary>
        /// Switches the client freeze state for a player. The freeze sound and setting IsFrozen
        /// happen only on a change of state, tracked in _clientFrozen.
        /// </summary>
        private void SetClientFrozenVisual(Player p, bool on)
        {
            if (p == null) return;
            int id = p.playerID;
            bool had = _clientFrozen.Contains(id);
            if (on)
            {
                if (!had)
                {
                    _clientFrozen.Add(id);
                    if (!p.IsFrozen) p.IsFrozen = true;
                    AudioManager.Instance.PlayOneShotAt("event:/powerups/ice_freeze", p.transform.position);
                }
                // Runs on every "on" call, repeats included, so each call sets the player's freeze
                // timer back to zero.
                FreezeTimerRef(p) = 0f;
            }
            else
            {
                if (had)
                {
                    _clientFrozen.Remove(id);
                    if (p.IsFrozen) p.IsFrozen = false;
                    AudioManager.Instance.PlayOneShotAt("event:/powerups/unfreeze", p.transform.position);
                }
            }
        }

        /// <summary>
        /// Reports client-tracked freeze only, through _clientFrozen, not the player's own IsFrozen
        /// flag.
        /// </summary>
        internal bool IsClientFrozen(Player p) => p != null && _clientFrozen.Contains(p.playerID);

        /// <summary>
        /// Host-only relay of a death that the game itself produced. The kill is broadcast with the
        /// victim's current position. When the killer is not a Player, the victim's own id is sent
        /// as the killer.
        /// </summary>
        internal void OnHostNativeDeath(Player victim, byte deathType)
        {
            if (!NetworkedStart || _session.Role != NetRole.Host) return;
            var combat = _session.Combat;
            if (combat == null || victim == null) return;

            int killerIdx = victim.killer is Player kp ? kp.playerID : victim.playerID;
            var p = victim.transform.position;
            combat.BroadcastKill(victim.playerID, killerIdx, deathType, p.x, p.y);
            if (victim.IsFrozen) victim.IsFrozen = false;
            _log?.Invoke($"[Combat] native death {killerIdx} -> {victim.playerID} (type {deathType})");
        }

        /// <summary>
        /// Lets outside code see that OnReviveTick is calling AddReviveTime for a streamed tick.
        /// </summary>
        internal bool ApplyingReviveStream => _applyingReviveStream;
        /// <summary>
        /// Lets outside code see that OnPlayerAlive is running a relayed revive.
        /// </summary>
        internal bool ApplyingRelayedAlive => _applyingRelayedAlive;

        /// <summary>
        /// Clears the host streaming set and both client revive dictionaries together, so no dial
        /// is left half-tracked.
        /// </summary>
        private void ClearReviveState()
        {
            _reviveStreaming.Clear();
            _clientReviveLast.Clear();
            _clientReviveValue.Clear();
        }

        /// <summary>
        /// True while a client holds a nonzero streamed revive value for this player, that is, from
        /// the first positive tick until a zero tick, an alive message or the timeout sweep removes
        /// it.
        /// </summary>
        internal bool IsStreamOwnedDial(int playerGlobal)
        {
            return _clientReviveLast.ContainsKey(playerGlobal);
        }

        /// <summary>
        /// Call once per sync step. The host pushes revive progress, and a client only expires
        /// dials that have gone quiet.
        /// </summary>
        internal void ReviveSyncTick()
        {
            if (!NetworkedStart) return;
            if (_session.Role == NetRole.Host) HostReviveTick();
            else ClientReviveTimeoutSweep();
        }

        /// <summary>
        /// Drives revive progress on the host and streams it to clients. For each player, help from
        /// remote teammates is added, the dial of a non-local corpse is advanced or decayed, and
        /// the timer is broadcast for as long as it is above zero.
        /// </summary>
        private void HostReviveTick()
        {
            var gm = GameManager.Instance;
            var roster = _session.Roster;
            var combat = _session.Combat;
            var sett = SettingsManager.Instance;
            if (gm == null || gm.players == null || roster == null || combat == null
                || sett == null || sett.MatchSettings == null) return;

            var players = gm.players;
            bool duringGame = gm.gameState == GameManager.GameState.Playing;
            bool teamRevives = sett.MatchSettings.teamRevives;

            for (int i = 0; i < players.Count; i++)
            {
                var corpse = players[i];
                if (corpse == null) continue;
                int corpseIdx = corpse.playerID;

                // A corpse that is no longer Respawning, or any corpse while the game is not
                // Playing, gets one final zero tick if it was streaming, which closes its dial on
                // clients.
                if (corpse.actorState != Actor.ActorState.Respawning || !duringGame)
                {
                    if (_reviveStreaming.Remove(corpseIdx))
                        combat.BroadcastReviveTick(corpseIdx, 0f);
                    continue;
                }

                // Team revives are counted here only for remote helpers. Each alive, walking,
                // unfrozen, unstunned, non-opponent remote helper whose physics collider overlaps
                // the corpse's death collider adds revive time once per tick, so two overlapping
                // helpers add twice.
                if (teamRevives
                    && corpse.deathCollider != null
                    && corpse.deathCollider.enabled)
                {
                    for (int j = 0; j < players.Count; j++)
                    {
                        var helper = players[j];
                        if (helper == null || helper == corpse) continue;
                        if (helper.actorState != Actor.ActorState.Alive) continue;
                        if (roster.IsLocal(helper.playerID)) continue;
                        if (!helper.canWalk || helper.IsFrozen || helper.IsStunned) continue;
                        if (gm.AreOpponents(helper, corpse)) continue;
                        if (helper.physicsCollider == null) continue;
                        if (corpse.deathCollider.Distance(helper.physicsCollider).isOverlapped)
                            corpse.AddReviveTime();
                    }
                }

                // The host runs the revive dial for corpses it does not own. A corpse helped this
                // tick is revived once its timer reaches Actor.reviveDuration. A corpse nobody
                // helped loses 0.08 per tick and has its reviving effect stopped.
                if (!roster.IsLocal(corpseIdx))
                {
                    if (corpse.gettingRevivedThisFrame)
                    {
                        corpse.gettingRevivedThisFrame = false;
                        if (corpse.reviveTimer >= Actor.reviveDuration)
                            _revive?.Invoke(corpse, null);
                    }
                    else if (corpse.reviveTimer > 0f)
                    {
                        if (corpse.revivingPFX != null && corpse.revivingPFX.isPlaying)
                            corpse.revivingPFX.Stop();
                        // Example: 0.2 becomes 0.12, then 0.04, then -0.04, which is clamped to 0
                        // and tears the dial down on the third unhelped tick.
                        corpse.reviveTimer -= 0.08f;
                        if (corpse.reviveTimer <= 0f)
                        {
                            corpse.reviveTimer = 0f;
                            ReviveDialTeardown(corpse);
                        }
                    }
                }

                // A positive timer is sent on every tick. A zero is sent once, when the corpse
                // first leaves the streaming set.
                if (corpse.reviveTimer > 0f)
                {
                    _reviveStreaming.Add(corpseIdx);
                    combat.BroadcastReviveTick(corpseIdx, corpse.reviveTimer);
                }
                else if (_reviveStreaming.Remove(corpseIdx))
                {
                    combat.BroadcastReviveTick(corpseIdx, 0f);
                }
            }
        }

        /// <summary>
        /// Closes client dials whose last tick is older than ReviveStreamTimeout. Timed-out ids are
        /// first copied into a scratch list, because entries cannot be removed from
        /// _clientReviveLast while it is being enumerated.
        /// </summary>
        private void ClientReviveTimeoutSweep()
        {
            if (_clientReviveLast.Count == 0) return;
            float now = Time.unscaledTime;
            _reviveSweepScratch.Clear();
            foreach (var kv in _clientReviveLast)
            {
                if (now - kv.Value > ReviveStreamTimeout) _reviveSweepScratch.Add(kv.Key);
            }
            for (int i = 0; i < _reviveSweepScratch.Count; i++)
            {
                int idx = _reviveSweepScratch[i];
                var corpse = FindPlayer(idx);
                // Only a corpse that is still Respawning with a running timer gets its dial torn
                // down. The tracking entries are dropped either way.
                if (corpse != null && corpse.actorState == Actor.ActorState.Respawning
                    && corpse.reviveTimer > 0f)
                {
                    corpse.reviveTimer = 0f;
                    ReviveDialTeardown(corpse);
                }
                _clientReviveLast.Remove(idx);
                _clientReviveValue.Remove(idx);
                _log?.Invoke($"[Revive] client dial {idx} closed by silence timeout");
            }
        }

        /// <summary>
        /// Client handler for a streamed revive value. A zero or negative value closes a tracked
        /// dial. A positive value updates the local dial to the host's number.
        /// </summary>
        private void OnReviveTick(int corpseGlobal, float timer)
        {
            if (!NetworkedStart || _session.Role != NetRole.Client) return;
            var corpse = FindPlayer(corpseGlobal);
            if (corpse == null) return;

            // The teardown runs only when the dial was being tracked, so a stray zero for an
            // unknown player changes nothing.
            if (timer <= 0f)
            {
                if (_clientReviveLast.Remove(corpseGlobal))
                {
                    _clientReviveValue.Remove(corpseGlobal);
                    if (corpse.actorState == Actor.ActorState.Respawning
                        && corpse.reviveTimer > 0f)
                    {
                        corpse.reviveTimer = 0f;
                        ReviveDialTeardown(corpse);
                    }
                }
                return;
            }

            if (corpse.actorState != Actor.ActorState.Respawning) return;

            // AddReviveTime runs with the stream flag raised, so outside code can tell the call
            // comes from a streamed tick. Its effect on the timer is then overwritten by the host
            // value below.
            _applyingReviveStream = true;
            try
            {
                corpse.AddReviveTime();
            }
            finally
            {
                _applyingReviveStream = false;
            }

            float prev;
            // When the new value is below the previous one, the revive is decaying, so the
            // reviving particle effect is stopped.
            if (_clientReviveValue.TryGetValue(corpseGlobal, out prev) && timer < prev
                && corpse.revivingPFX != null && corpse.revivingPFX.isPlaying)
            {
                corpse.revivingPFX.Stop();
            }

            corpse.reviveTimer = timer;
            // The arrival time feeds the timeout sweep, and the stored value is used to spot a
            // decrease on the next tick.
            _clientReviveLast[corpseGlobal] = Time.unscaledTime;
            _clientReviveValue[corpseGlobal] = timer;
        }

        /// <summary>
        /// Client handler for the host's alive message. Revive tracking for the player is cleared
        /// first, and the message is applied only to a player that is still Respawning.
        /// </summary>
        private void OnPlayerAlive(PlayerAlive msg)
        {
            if (!NetworkedStart || _session.Role != NetRole.Client) return;
            _clientReviveLast.Remove(msg.Player);
            _clientReviveValue.Remove(msg.Player);
            var p = FindPlayer(msg.Player);
            if (p == null) return;
            if (p.actorState != Actor.ActorState.Respawning) return;

            var gm = GameManager.Instance;

            // For a revive, the pre-evaporated marker is dropped and the disc count set before the
            // revive call. The position is written after the call, so the player ends up at the
            // host's coordinates.
            if (msg.Kind == (byte)AliveKind.Revive)
            {
                _preEvaporated.Remove(msg.Player);
                p.HasDiscs = msg.Discs;
                _applyingRelayedAlive = true;
                try { _revive?.Invoke(p, null); }
                finally { _applyingRelayedAlive = false; }

                var pos = p.transform.position;
                p.transform.position = new Vector3(msg.PosX, msg.PosY, pos.z);
                _log?.Invoke($"[Revive] client applied revive of {msg.Player} at ({msg.PosX:F1},{msg.PosY:F1})");
                return;
            }

            // For a respawn, Evaporate runs only if the player was not already marked
            // pre-evaporated. Remove both tests and clears that mark.
            if (!_preEvaporated.Remove(msg.Player)) p.Evaporate();
            var pos2 = p.transform.position;
            p.transform.position = new Vector3(msg.PosX, msg.PosY, pos2.z);
            // Clearing the interpolation history stops the player from being drawn gliding from
            // the old spot to the new one.
            if (p.interpolatedTransform != null) p.interpolatedTransform.ForgetPreviousTransforms();
            p.Init(0, false, true, true);

            // Outside boss matches, the powerup bar at the same index as the player in gm.players
            // is moved to the player, set up again and hidden after one second.
            if (SettingsManager.Instance.matchType != SettingsManager.MatchType.Boss
                && gm != null && gm.players != null && gm.powerupBars != null)
            {
                int idx = gm.players.IndexOf(p);
                if (idx >= 0 && idx < gm.powerupBars.Length && gm.powerupBars[idx] != null)
                {
                    var bar = gm.powerupBars[idx];
                    bar.transform.position = p.transform.position;
                    bar.Init(p, false);
                    bar.HideBar(1f);
                }
            }
            Camera3D.Instance.AddCameraTarget(p.transform, 1f, 0f);
            _log?.Invoke($"[Revive] client applied respawn of {msg.Player} at ({msg.PosX:F1},{msg.PosY:F1})");
        }

        internal bool IsHeldDisconnectedPlayer(int globalIndex)
        {
            var r = _session.Roster;
            var s = r != null ? r.Get(globalIndex) : null;
            return s != null && s.Disconnected;
        }

        /// <summary>
        /// Counts roster slots that still have someone behind them: a connected slot, or a
        /// disconnected slot whose owning machine is still connected. Example: slots A connected, B
        /// disconnected on a connected machine, C disconnected on a disconnected machine gives 2.
        /// </summary>
        internal int CountConnectedSlots()
        {
            var r = _session.Roster;
            if (r == null) return 0;
            int n = 0;
            for (int i = 0; i < r.Slots.Count; i++)
            {
                var s = r.Slots[i];
                if (!s.Disconnected) { n++; continue; }
                for (int m = 0; m < r.Machines.Count; m++)
                {
                    if (r.Machines[m].MachineId == s.OwnerMachineId && !r.Machines[m].Disconnected)
                    { n++; break; }
                }
            }
            return n;
        }

        /// <summary>
        /// Host only. The quit is broadcast before the local UI quits the match and the session is
        /// left.
        /// </summary>
        internal void EndAbandonedMatch()
        {
            if (!NetworkedStart || !HostRole) return;
            _log?.Invoke("[MatchFlow] fewer than 2 players still connected — ending the match");
            HostBroadcastMatchQuit();
            UIManager.Instance?.QuitMatch();
            RequestSessionLeave();
        }

        /// <summary>
        /// Client only: announces the departure through the session.
        /// </summary>
        internal void AnnounceClientLeave()
        {
            if (!NetworkedStart || HostRole) return;
            _log?.Invoke("[MatchFlow] client quit from the pause menu — leaving the room");
            _session.LeaveAnnounced();
        }

        /// <summary>
        /// Host-only broadcast of a revive or respawn. Players held as disconnected are skipped.
        /// The kind is sent as 1 for a respawn and 0 for a revive.
        /// </summary>
        internal void OnHostRebirth(Player p, bool isRespawn, int startDiscs)
        {
            if (!NetworkedStart || _session.Role != NetRole.Host) return;
            if (p != null && IsHeldDisconnectedPlayer(p.playerID)) return;
            var combat = _session.Combat;
            if (combat == null || p == null) return;
            var pos = p.transform.position;
            combat.BroadcastPlayerAlive(p.playerID, isRespawn ? (byte)1 : (byte)0,
                                        pos.x, pos.y,
                                        (byte)Mathf.Clamp(startDiscs, 0, 255));
            _log?.Invoke($"[Revive] host broadcast {(isRespawn ? "respawn" : "revive")} of {p.playerID} at ({pos.x:F1},{pos.y:F1})");
        }

        /// <summary>
        /// Hides the revive dial on a player. The time UI is read through a reflected field and its
        /// animator's IsVisible is set to false, the reviving effect is stopped, and the revive
        /// sound fades out and is released.
        /// </summary>
        private void ReviveDialTeardown(Player p)
        {
            if (p == null) return;
            var timeUi = _reviveTimeUIField != null
                ? _reviveTimeUIField.GetValue(p) as Component
                : null;
            if (timeUi != null)
            {
                var timeAnim = timeUi.GetComponent<Animator>();
                if (timeAnim != null) timeAnim.SetBool("IsVisible", false);
            }
            if (p.revivingPFX != null) p.revivingPFX.Stop();
            // The sound handle is taken by reference, so stop and release act on the handle stored
            // on the player.
            ref var sfx = ref ReviveSfxRef(p);
            if (sfx.isValid())
            {
                sfx.stop(FMOD.Studio.STOP_MODE.ALLOWFADEOUT);
                sfx.release();
            }
        }

        /// <summary>
        /// Host replay of a remote player's swing. Aiming is cancelled first so that Attack runs
        /// from a non-aiming state. Dead or unknown attackers are ignored.
        /// </summary>
        private void OnSwingReceived(int attackerGlobal)
        {
            if (!NetworkedStart || _session.Role != NetRole.Host) return;
            var attacker = FindPlayer(attackerGlobal);
            if (attacker == null || attacker.actorState != Actor.ActorState.Alive) return;
            if (attacker.IsAiming || attacker.aimTimer > 0f) attacker.StopAiming();
            attacker.Attack();
        }

        /// <summary>
        /// Client effect for another player's swing. Local attackers are skipped. The player is
        /// looked up again when the queued action runs, because it may have died or gone by then.
        /// </summary>
        private void OnSwingFx(int attackerGlobal)
        {
            if (!NetworkedStart || _session.Role != NetRole.Client) return;
            var roster = _session.Roster;
            if (roster == null || roster.IsLocal(attackerGlobal)) return;

            ScheduleClientFx(() =>
            {
                var attacker = FindPlayer(attackerGlobal);
                if (attacker == null || attacker.actorState != Actor.ActorState.Alive) return;
                if (attacker.IsAiming || attacker.aimTimer > 0f) attacker.StopAiming();
                attacker.Attack();
            });
        }

        /// <summary>
        /// Client handler for a melee clash. The block sound and optional spark are queued for
        /// every clashing player. A locally owned, alive player also has its attack cancelled at
        /// once.
        /// </summary>
        private void OnClashReceived(int actorGlobal, float contactX, float contactY, bool spark)
        {
            if (!NetworkedStart || _session.Role != NetRole.Client) return;
            var player = FindPlayer(actorGlobal);
            if (player == null) return;

            ScheduleClientFx(() =>
            {
                var p = FindPlayer(actorGlobal);
                if (p == null) return;
                AudioManager.Instance.PlayOneShotAt("event:/combat/block_melee", p.transform.position);
                if (spark) EmitClashSpark(p, contactX, contactY);
            });

            var roster = _session.Roster;
            if (roster == null || !roster.IsLocal(actorGlobal)) return;
            if (player.actorState != Actor.ActorState.Alive) return;

            // The melee timer is reset, and if attacks remain they are dropped and a 0.15 second
            // cooldown starts.
            player.meleeTimer = 0f;
            if (player.attacksLeft > 0)
            {
                player.attacksLeft = 0;
                player.isCoolingAttack = true;
                player.attackCooldownTimer = 0.15f;
            }
        }

        /// <summary>
        /// Plays the clash spark by invoking the reflected impact-line method at the contact point,
        /// on the player's own depth. ReplayingSpark is raised only during the call, and an
        /// exception from the call is discarded.
        /// </summary>
        private void EmitClashSpark(Player p, float contactX, float contactY)
        {
            if (_createImpactLine == null || p == null || p.character == null) return;
            ReplayingSpark = true;
            try
            {
                _createImpactLine.Invoke(p, new object[] { new Vector3(contactX, contactY, p.transform.position.z) });
            }
            catch { }
            finally
            {
                ReplayingSpark = false;
            }
        }

        /// <summary>
        /// Host hook for a melee clash. The collider's parent supplies the other actor, if any. The
        /// clash is broadcast with a spark flag that is set only for the first clash of a pair in a
        /// frame, and a bounce is queued for the other actor.
        /// </summary>
        internal void OnHostMeleeClash(Actor actor, Collider2D collider)
        {
            if (!NetworkedStart || _session.Role != NetRole.Host || actor == null || collider == null) return;
            var combat = _session.Combat;
            if (combat == null) return;

            var contact = collider.transform.position;
            var other = collider.transform.parent != null
                ? collider.transform.parent.GetComponent<Actor>() : null;

            // The per-frame set is cleared when the frame number changes, so the spark
            // de-duplication covers a single frame.
            int frame = Time.frameCount;
            if (frame != _clashSparkFrame)
            {
                _clashSparkFrame = frame;
                _clashSparkedThisFrame.Clear();
            }
            int selfIdx = actor.playerID;
            int otherIdx = other != null ? other.playerID : 255;
            // The key puts the lower id in the high byte, so the order of the pair does not
            // matter: ids 2 and 5 both give (2<<8)|5 = 517. A missing other actor counts as id
            // 255.
            int key = (System.Math.Min(selfIdx, otherIdx) << 8)
                      | System.Math.Max(selfIdx, otherIdx);
            bool spark = _clashSparkedThisFrame.Add(key);

            combat.BroadcastClash(actor.playerID, contact.x, contact.y, spark);

            if (other != null && other.actorState == Actor.ActorState.Alive
                && !other.IsStunned)
            {
                // Bounces are stored until ResolveDeferredClashBounces runs. A second clash in the
                // meantime overwrites the stored attacker position for the same actor.
                _pendingClashBounce[otherIdx] = actor.transform.position;
            }
        }

        /// <summary>
        /// Applies the queued clash bounces. Each target must still be alive and not stunned. Its
        /// attack is cancelled like a local clash, its velocity is zeroed, and it is pushed away
        /// from the stored attacker position at MeleeClashPushSpeed.
        /// </summary>
        private void ResolveDeferredClashBounces()
        {
            if (_pendingClashBounce.Count == 0) return;
            foreach (var kv in _pendingClashBounce)
            {
                var player = FindPlayer(kv.Key);
                if (player == null || player.actorState != Actor.ActorState.Alive) continue;
                if (player.IsStunned) continue;

                player.meleeTimer = 0f;
                if (player.attacksLeft > 0)
                {
                    player.attacksLeft = 0;
                    player.isCoolingAttack = true;
                    player.attackCooldownTimer = 0.15f;
                }
                player.velocity = Vector2.zero;
                // When the two positions match, Unity normalizes the zero vector to zero, so the
                // pushback gets no direction.
                Vector2 awayFrom = (Vector2)player.transform.position - kv.Value;
                Vector2 direction = awayFrom.normalized * MeleeClashPushSpeed;
                player.StartPushback(direction, 0.4f, 0.4f);
            }
            // The queue is cleared after every pass, so each stored bounce is applied once at
            // most.
            _pendingClashBounce.Clear();
        }

        /// <summary>
        /// Host broadcast of a disarm. The victim's killer field is sent as the disarmer, or 255
        /// when it is null. HadWeapon records whether the victim held any discs.
        /// </summary>
        internal void OnHostDisarm(Player victim, Vector3 dir)
        {
            if (!NetworkedStart || _session.Role != NetRole.Host || victim == null) return;
            var combat = _session.Combat;
            if (combat == null) return;
            var disarmer = victim.killer;
            var pos = victim.transform.position;
            combat.BroadcastDisarm(new DisarmFx
            {
                Victim = (byte)victim.playerID,
                Disarmer = (byte)(disarmer != null ? disarmer.playerID : 255),
                PosX = pos.x, PosY = pos.y,
                DirX = dir.x, DirY = dir.y,
                HadWeapon = victim.HasDiscs > 0,
            });
        }

        /// <summary>
        /// Client disarm effect. The message fields are copied into locals before the action is
        /// queued, and the players are looked up when it runs.
        /// </summary>
        private void OnDisarmFx(DisarmFx m)
        {
            if (!NetworkedStart || _session.Role != NetRole.Client || m == null) return;
            int victimIdx = m.Victim;
            int disarmerIdx = m.Disarmer;
            float px = m.PosX, py = m.PosY, dx = m.DirX, dy = m.DirY;
            bool hadWeapon = m.HadWeapon;

            ScheduleClientFx(() =>
            {
                var gm = GameManager.Instance;
                if (gm == null) return;

                var victim = FindPlayer(victimIdx);
                if (victim != null && victim.character != null && !victim.IsFrozen)
                    victim.character.SetFacialExpression(FacialExpression.Scared, 0.7f);

                // A depth of 0 is used when the victim cannot be found.
                float z = victim != null ? victim.transform.position.z : 0f;
                Vector3 contact = new Vector3(px, py, z);
                Vector3 d = new Vector3(dx, dy, 0f);
                // A direction with almost no length falls back to straight up, so the rotation and
                // the offset below stay defined.
                Vector3 dir = d.sqrMagnitude > 1e-6f ? d.normalized : Vector3.up;

                Color color = victim != null && victim.character != null
                    ? victim.character.Color : Color.white;
                if (gm.VFXRico != null)
                {
                    var vfx = ObjectPoolExtensions.Spawn(gm.VFXRico, contact,
                        Quaternion.LookRotation(Vector3.forward, dir));
                    if (vfx != null) vfx.Emit(color, 80f);
                }

                // The disarm burst appears only when a weapon was lost. It is placed one unit back
                // along the direction from the contact point, in the disarmer's colour, or the
                // victim's colour when no disarmer is found.
                if (hadWeapon)
                {
                    var disarmer = FindPlayer(disarmerIdx);
                    Color dColor = disarmer != null && disarmer.character != null
                        ? disarmer.character.Color : color;
                    ParticleManager.Instance.PlayPFX(PFXType.Disarm10, contact - dir, dColor, null);
                }

                AudioManager.Instance.PlayOneShotAt("event:/combat/disarm_hit", contact);
            });
        }

        /// <summary>
        /// Host only: the shield effect kind is sent as a byte for the player.
        /// </summary>
        internal void OnHostShieldFx(Player p, ShieldFxKind kind)
        {
            if (!NetworkedStart || _session.Role != NetRole.Host || p == null) return;
            _session.Combat?.BroadcastShieldFx(p.playerID, (byte)kind);
        }
    }
}
