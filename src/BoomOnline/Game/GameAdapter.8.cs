/*
 * Relays combat effects between host and clients, and gives the host authority over discs and
 * stage hazards. Report* methods send swings, taunts and skull events, and the On* handlers replay
 * them on other machines through ScheduleClientFx. A client sends its local throw to the host, and
 * the host replays it with the sent parameters. Every DiscTick the host gives each disc a net id,
 * streams position and flag state, despawns ids whose discs are gone, and broadcasts changed disc
 * counts and staged cell edits. HostHazardTick runs fire, slime, falling, crushing and contact
 * hits for puppets, players not in the local roster, using the _fallSuspect, _squishSuspect and
 * obstacle-timing maps.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace BoomOnline.Game
{
    public sealed partial class GameAdapter
    {
        /// <summary>
        /// Runs on clients only. The player index and kind are copied into locals so the scheduled
        /// closure does not keep the message. The On kind only plays the shield-on sound. Every
        /// other kind plays a ShieldHit particle tinted with the character's colour, and HitBreak
        /// also plays the shield-off sound.
        /// </summary>
        private void OnShieldFx(ShieldFx m)
        {
            if (!NetworkedStart || _session.Role != NetRole.Client || m == null) return;
            int playerIdx = m.Player;
            ShieldFxKind kind = (ShieldFxKind)m.Kind;
            ScheduleClientFx(() =>
            {
                Player p = FindPlayer(playerIdx);
                if (p == null) return;
                if (kind == ShieldFxKind.On)
                {
                    Singleton<AudioManager>.Instance.PlayOneShotAttached("event:/powerups/shield_on", p.gameObject);
                    return;
                }
                Singleton<ParticleManager>.Instance.PlayPFX(PFXType.ShieldHit, p.transform.position, ShieldFxColor(p), null);
                if (kind == ShieldFxKind.HitBreak)
                {
                    Singleton<AudioManager>.Instance.PlayOneShotAttached("event:/powerups/shield_off", p.gameObject);
                }
                // Unity cannot start a coroutine on an inactive object, and a blink on a dead
                // player would fight its death visuals.
                if (p.actorState == Actor.ActorState.Alive && p.isActiveAndEnabled)
                {
                    p.StartCoroutine(ShieldHitBlink(p));
                }
            });
        }

        /// <summary>
        /// Blinks for up to 0.85 s of unscaled time, so pause or slow motion does not stretch it.
        /// Visibility is true when Round(t*40) is odd, giving a 1/40 s toggle: t=0.03 rounds to 1
        /// and is visible, t=0.05 rounds to 2 and is hidden. The last line forces visibility back
        /// on, even when death cuts the loop short.
        /// </summary>
        private static System.Collections.IEnumerator ShieldHitBlink(Player p)
        {
            Character ch = p != null ? p.character : null;
            if (ch == null) yield break;
            float t = 0f;
            while (t < 0.85f && p.actorState == Actor.ActorState.Alive)
            {
                t += Time.unscaledDeltaTime;
                ch.IsVisible = Mathf.Round(t * 40f) % 2f == 1f;
                yield return null;
            }
            ch.IsVisible = true;
        }

        /// <summary>
        /// White is the fallback when the player has no character.
        /// </summary>
        private static Color ShieldFxColor(Player p)
        {
            return p.character != null ? p.character.Color : Color.white;
        }

        /// <summary>
        /// The host broadcasts a swing by any player directly. A client sends only swings of
        /// players in its local roster, so puppets it mirrors never echo back. playerID serves as
        /// the global index in every Report method.
        /// </summary>
        internal void ReportSwing(Player p)
        {
            if (!NetworkedStart || p == null) return;
            CombatManager combat = _session.Combat;
            RosterManager roster = _session.Roster;
            if (combat == null || roster == null) return;
            int global = p.playerID;
            if (_session.Role == NetRole.Host) { combat.BroadcastSwing(global); return; }
            if (roster.IsLocal(global)) combat.SendSwing(global);
        }

        internal void ReportTaunt(Player p)
        {
            if (!NetworkedStart || p == null) return;
            CombatManager combat = _session.Combat;
            RosterManager roster = _session.Roster;
            if (combat == null || roster == null) return;
            int global = p.playerID;
            // The hero flag is set when the value read through ShowOffDurRef is above 1, and
            // receivers then play the Hero animation instead of Wave.
            bool hero = ShowOffDurRef(p) > 1f;
            if (_session.Role == NetRole.Host) { combat.BroadcastTaunt(global, hero); return; }
            if (roster.IsLocal(global)) combat.SendTaunt(global, hero);
        }

        /// <summary>
        /// Skips players local to this machine, because their own input already played the taunt.
        /// Hero fires only its trigger, while Wave also shows a yelling face for 1.3.
        /// </summary>
        private void OnTaunt(int global, bool hero)
        {
            if (!NetworkedStart) return;
            RosterManager roster = _session.Roster;
            if (roster == null || roster.IsLocal(global)) return;
            ScheduleClientFx(() =>
            {
                Player p = FindPlayer(global);
                if (p == null || p.character == null || p.character.anim == null) return;
                // Dead puppets own the Die trigger; a late wave must not preempt it.
                if (p.actorState != Actor.ActorState.Alive) return;
                Animator anim = p.character.anim;
                if (hero)
                {
                    anim.ResetTrigger("Hero");
                    anim.SetTrigger("Hero");
                }
                else
                {
                    anim.ResetTrigger("Wave");
                    anim.SetTrigger("Wave");
                    p.character.SetFacialExpression(FacialExpression.Yelling, 1.3f);
                }
            });
        }

        internal void ReportSkull(Player p)
        {
            if (!NetworkedStart || p == null) return;
            CombatManager combat = _session.Combat;
            RosterManager roster = _session.Roster;
            if (combat == null || roster == null) return;
            int global = p.playerID;
            if (_session.Role == NetRole.Host) { combat.BroadcastSkull(global); return; }
            if (roster.IsLocal(global)) combat.SendSkull(global);
        }

        /// <summary>
        /// Reuses the player's skull particle system instead of spawning one. It clears it, moves
        /// it to the shadow's ground position, tints it with the character's colour and emits
        /// exactly one particle. It needs the character, skullPFX and shadow to all be present.
        /// </summary>
        private void OnSkull(int global)
        {
            if (!NetworkedStart) return;
            RosterManager roster = _session.Roster;
            if (roster == null || roster.IsLocal(global)) return;
            ScheduleClientFx(() =>
            {
                Player p = FindPlayer(global);
                if (p == null || p.character == null || p.skullPFX == null || p.shadow == null) return;
                p.skullPFX.Clear();
                p.skullPFX.transform.position = p.shadow.transform.position;
                ParticleSystem.MainModule main = p.skullPFX.main;
                main.startColor = p.character.Color;
                p.skullPFX.Emit(1);
            });
        }

        /// <summary>
        /// Matches on playerID rather than list position, returns the first match, and returns null
        /// when the GameManager or its list is missing.
        /// </summary>
        private Player FindPlayer(int global)
        {
            GameManager gm = Singleton<GameManager>.Instance;
            if (gm == null || gm.players == null) return null;
            List<Player> all = gm.players;
            for (int i = 0; i < all.Count; i++)
            {
                Player pl = all[i];
                if (pl != null && pl.playerID == global) return pl;
            }
            return null;
        }

        /// <summary>
        /// Runs on clients for locally controlled players, right after the local throw. It treats
        /// the newest entry in activeDiscs as the disc just thrown. Its direction, aim power, spin,
        /// powerup and golden state go to the host, which rebuilds the throw in OnThrowReceived.
        /// </summary>
        internal void OnLocalThrow(Player p)
        {
            if (!NetworkedStart || _session.Role != NetRole.Client || p == null) return;
            RosterManager roster = _session.Roster;
            DiscSyncManager discs = _session.DiscSync;
            GameManager gm = Singleton<GameManager>.Instance;
            if (roster == null || discs == null || gm == null || gm.activeDiscs == null) return;
            int global = p.playerID;
            if (!roster.IsLocal(global)) return;
            // A throw ends any pickup still waiting for this player, even when no disc is found
            // after it.
            _pendingPickup.Remove(global);
            if (gm.activeDiscs.Count == 0) return;
            Disc thrown = gm.activeDiscs[gm.activeDiscs.Count - 1];
            discs.SendThrow(new ThrowEvent
            {
                Thrower = (byte)global,
                DirX = thrown.throwDirection.x,
                DirY = thrown.throwDirection.y,
                AimPower = thrown.aimPower,
                SpinAngle = thrown.spinAngle,
                Powerup = (ushort)(int)thrown.discPowerup,
                Golden = thrown.IsGoldenDisc
            });
            // The disc reported to the host is then passed to GetPickedUp(false) on this client.
            thrown.GetPickedUp(false);
        }

        /// <summary>
        /// Runs on the host for a living thrower. Aim power and the last move input are set first,
        /// so ThrowDisc uses the client's aim. The player's own powerup is swapped for the sent one
        /// only for the duration of the throw.
        /// </summary>
        private void OnThrowReceived(ThrowEvent ev)
        {
            if (!NetworkedStart || _session.Role != NetRole.Host || ev == null) return;
            Player pl = FindPlayer(ev.Thrower);
            if (pl == null || pl.actorState != Actor.ActorState.Alive) return;
            GameManager gm = Singleton<GameManager>.Instance;
            if (gm == null || gm.activeDiscs == null) return;

            Vector2 dir = new Vector2(ev.DirX, ev.DirY);
            pl.aimPower = ev.AimPower;
            LastInputMoveRef(pl) = dir;
            int before = gm.activeDiscs.Count;
            PowerupType keep = pl.activePowerup;
            pl.activePowerup = (PowerupType)ev.Powerup;
            bool ok = pl.ThrowDisc();
            pl.activePowerup = keep;
            pl.StopAiming();
            _throwArmLatch.Add(ev.Thrower);
            // A false return or an unchanged disc list both count as a refused throw. The count is
            // then sent even when unchanged, so the client's count matches the host again.
            if (!ok || gm.activeDiscs.Count <= before)
            {
                _log?.Invoke("[Disc] host throw gated for player " + ev.Thrower);
                ForceBroadcastDiscCount(pl);
                return;
            }
            // ThrowDisc's own direction and spin are overwritten with the client's values, so both
            // machines start the same flight.
            Disc hostDisc = gm.activeDiscs[gm.activeDiscs.Count - 1];
            hostDisc.throwDirection = dir;
            hostDisc.spinAngle = ev.SpinAngle;
            _log?.Invoke("[Disc] host recreated throw from player " + ev.Thrower);
        }

        /// <summary>
        /// Runs on the host only when at least one peer is connected. It registers a net id for
        /// each live disc (HostSpawnDisc ignores known discs), despawns stale ids, stores per-disc
        /// state, flushes, then sends disc counts and cell edits.
        /// </summary>
        internal void DiscTick()
        {
            if (!NetworkedStart || _session.Role != NetRole.Host || _session.PeerCount == 0) return;
            DiscSyncManager discs = _session.DiscSync;
            GameManager gm = Singleton<GameManager>.Instance;
            if (discs == null || gm == null || gm.activeDiscs == null) return;

            List<Disc> live = gm.activeDiscs;
            for (int i = 0; i < live.Count; i++)
            {
                Disc d = live[i];
                if (d == null) continue;
                HostSpawnDisc(d);
            }

            // The live set is rebuilt each tick. Map entries whose disc Unity reports as destroyed
            // (== null) or that left activeDiscs are collected first, because _hostDiscs cannot be
            // changed while it is being enumerated.
            _liveDiscs.Clear();
            for (int i = 0; i < live.Count; i++)
            {
                Disc d = live[i];
                if (d != null) _liveDiscs.Add(d);
            }
            _despawnScratch.Clear();
            foreach (KeyValuePair<Disc, ushort> kv in _hostDiscs)
            {
                if (kv.Key == null || !_liveDiscs.Contains(kv.Key)) _despawnScratch.Add(kv.Key);
            }
            for (int i = 0; i < _despawnScratch.Count; i++)
            {
                Disc gone = _despawnScratch[i];
                ushort nid = _hostDiscs[gone];
                discs.HostDespawn(nid);
                _hostDiscs.Remove(gone);
                _discTeleportTicks.Remove(nid);
            }

            foreach (KeyValuePair<Disc, ushort> kv in _hostDiscs)
            {
                Disc d = kv.Key;
                if (d == null) continue;
                Vector3 pos = d.transform.position;
                // Flag bits: 1 burning, 2 sliming, 4 no owner, 8 grenade object active.
                byte flags = (byte)((d.isBurning ? 1 : 0)
                    | (d.isSliming ? 2 : 0)
                    | (d.DiscOwner == null ? 4 : 0)
                    | (d.grenadeInstance != null && d.grenadeInstance.gameObject.activeSelf
                        ? 8 : 0));
                int teleport;
                // Bit 16 stays set for as many ticks as the stored counter. With 2 stored, the
                // first tick sets the flag and stores 1, and the second sets it and removes the
                // entry.
                if (_discTeleportTicks.TryGetValue(kv.Value, out teleport) && teleport > 0)
                {
                    flags |= 16;
                    if (teleport - 1 <= 0) _discTeleportTicks.Remove(kv.Value);
                    else _discTeleportTicks[kv.Value] = teleport - 1;
                }
                discs.HostStore(new DiscNetState
                {
                    NetId = kv.Value,
                    PosX = pos.x,
                    PosY = pos.y,
                    VelX = d.velocity.x,
                    VelY = d.velocity.y,
                    Movement = (byte)d.movement,
                    Flags = flags
                });
            }
            discs.Flush();

            List<Player> players = gm.players;
            if (players != null)
            {
                for (int i = 0; i < players.Count; i++) BroadcastDiscCountIfChanged(players[i]);
            }

            // Cell edits staged since the last tick go out as one CellSync and are then cleared,
            // so each edit is sent once.
            if (_stagedCellAdds.Count > 0 || _stagedCellRemoves.Count > 0)
            {
                discs.BroadcastCells(new CellSync
                {
                    Adds = _stagedCellAdds.ToArray(),
                    Removes = _stagedCellRemoves.ToArray()
                });
                _stagedCellAdds.Clear();
                _stagedCellRemoves.Clear();
            }
        }

        /// <summary>
        /// Reads Actor's static slimeDuration and slimeBuffer through reflection. The read is tried
        /// again on each call until the duration comes back positive, and slime handling in
        /// HostHazardTick waits on _slimeStaticsRead.
        /// </summary>
        private void EnsureSlimeStatics()
        {
            if (_slimeStaticsRead) return;
            FieldInfo dur = AccessTools.Field(typeof(Actor), "slimeDuration");
            FieldInfo buf = AccessTools.Field(typeof(Actor), "slimeBuffer");
            if (dur != null) _slimeDuration = (float)dur.GetValue(null);
            if (buf != null) _slimeBuffer = (float)buf.GetValue(null);
            if (_slimeDuration > 0f) _slimeStaticsRead = true;
        }

        /// <summary>
        /// Runs on the host and needs the _toggleFire handle. Obstacle motion is recorded before
        /// the player loop, so PuppetWedgedByObstacle sees this tick's timestamps.
        /// </summary>
        internal void HostHazardTick()
        {
            if (!NetworkedStart || _session.Role != NetRole.Host || _toggleFire == null) return;
            EnsureSlimeStatics();
            GameManager gm = Singleton<GameManager>.Instance;
            RosterManager roster = _session.Roster;
            CellManager cells = Singleton<CellManager>.Instance;
            if (gm?.players == null || roster == null || cells == null) return;
            List<Player> all = gm.players;
            RecordObstacleMotion();
            for (int i = 0; i < all.Count; i++)
            {
                Player pl = all[i];
                if (pl == null) continue;
                // Dead players lose their trail, fall and squish tracking, so a respawn starts
                // from zero.
                if (pl.actorState != Actor.ActorState.Alive)
                {
                    _fireSpreadLastPos.Remove(pl);
                    _fallSuspect.Remove(pl.playerID);
                    _squishSuspect.Remove(pl.playerID);
                    continue;
                }
                bool puppet = !roster.IsLocal(pl.playerID);
                Vector2 pos = pl.transform.position;

                if (!pl.isOnFire)
                {
                    // A puppet touching fire while not slime-timing has three outcomes. Dashing or
                    // invulnerable puts out one fire cell, a shield takes damage and puts out one
                    // cell, and anything else ignites the player and records the cell's owner as
                    // fireOwner.
                    if (puppet && !SlimeTimingRef(pl))
                    {
                        Actor fireOwner = null;
                        if (cells.IsPositionTouchingCellType(pos, CellManager.CellType.Fire, ref fireOwner, true))
                        {
                            if (pl.IsDashing || pl.IsInvulnerable)
                            {
                                cells.ExtinguishCellsAt(pos, CellManager.CellType.Fire, true, 1);
                            }
                            else if (pl.IsShielded)
                            {
                                pl.ShieldTakesDamage();
                                cells.ExtinguishCellsAt(pos, CellManager.CellType.Fire, true, 1);
                            }
                            else
                            {
                                _toggleFire.Invoke(pl, _igniteArgs);
                                pl.fireOwner = fireOwner;
                            }
                        }
                    }
                    // Applies to local players too. A player not burning catches fire from the
                    // first living burning player within 1.5 times their summed radii: radii 0.3
                    // and 0.3 give range 0.9, compared against squared distance 0.81.
                    if (!pl.isOnFire && !SlimeTimingRef(pl))
                    {
                        for (int j = 0; j < all.Count; j++)
                        {
                            Player other = all[j];
                            if (other == null || other == pl || !other.isOnFire || other.actorState != Actor.ActorState.Alive) continue;
                            float range = (pl.physicsColliderRadius + other.physicsColliderRadius) * 1.5f;
                            if (((Vector2)other.transform.position - pos).sqrMagnitude <= range * range)
                            {
                                _toggleFire.Invoke(pl, _igniteArgs);
                                pl.fireOwner = other;
                                break;
                            }
                        }
                    }
                    _fireSpreadLastPos.Remove(pl);
                }
                else if (puppet)
                {
                    // A burning puppet builds up its travelled distance. Each time it passes 0.5
                    // it drops a 0.66 fire cell and resets to zero. The first burning tick only
                    // records the position.
                    Vector2 lastPos;
                    if (_fireSpreadLastPos.TryGetValue(pl, out lastPos))
                    {
                        pl.fireDistance += (pos - lastPos).magnitude;
                        if (pl.fireDistance > 0.5f)
                        {
                            pl.fireDistance = 0f;
                            cells.RegisterCell(CellManager.CellType.Fire, pos, 0.66f, pl, true);
                        }
                    }
                    _fireSpreadLastPos[pl] = pos;
                }
                else
                {
                    _fireSpreadLastPos.Remove(pl);
                }

                // Slime for puppets. The first contact starts timing at full duration and puts out
                // fire. Later contact ticks drain SlimeStep, five times slower (×0.2) on the
                // player's own slime. When the timer is spent, one slime cell is removed and the
                // player is frozen.
                if (puppet && _slimeStaticsRead && !pl.IsFrozen)
                {
                    Actor slimeOwner = null;
                    if (!pl.IsDashing && !pl.IsInvulnerable && !pl.IsFrozen
                        && cells.IsPositionTouchingCellType(pos, CellManager.CellType.Slime, ref slimeOwner, true))
                    {
                        if (!SlimeTimingRef(pl))
                        {
                            SlimeTimingRef(pl) = true;
                            pl.slimeTimer = _slimeDuration;
                            if (pl.isOnFire) _toggleFire.Invoke(pl, _extinguishArgs);
                        }
                        else if (pl.slimeTimer > 0f)
                        {
                            float mult = (slimeOwner != null && slimeOwner == pl) ? 0.2f : 1f;
                            pl.slimeTimer -= SlimeStep * mult;
                        }
                        else
                        {
                            cells.ExtinguishCellsAt(pos, CellManager.CellType.Slime, true, 1);
                            _freeze.Invoke(pl, null);
                        }
                    }
                    else if (SlimeTimingRef(pl))
                    {
                        if (pl.slimeTimer < _slimeDuration)
                        {
                            pl.slimeTimer += 0.01f;
                        }
                        else
                        {
                            SlimeTimingRef(pl) = false;
                            pl.slimeTimer = 0f;
                            if (pl.IsSlimed) pl.IsSlimed = false;
                        }
                    }
                    // IsSlimed turns on only after the timer has drained below duration minus
                    // buffer, so a brief touch does not mark the player.
                    if (SlimeTimingRef(pl) && !pl.IsSlimed && pl.slimeTimer < _slimeDuration - _slimeBuffer)
                    {
                        pl.IsSlimed = true;
                    }
                }

                // Falling is debounced. Each qualifying tick adds SlimeStep to _fallSuspect, any
                // failing tick resets it, and StartFall runs only when FallConfirmTime is reached.
                // Needing speed under 80% of the limit keeps a fast puppet crossing a gap from
                // being dropped.
                if (puppet && gm.gameState == GameManager.GameState.Playing && !pl.isSpawningIn && !pl.IsStunned
                    && !pl.IsFrozen && !pl.IsDashing && pl.IsPositionOverHazard(pos)
                    && pl.velocity.magnitude < SpeedLimitRef(pl) * 0.8f)
                {
                    float f;
                    f = (_fallSuspect.TryGetValue(pl.playerID, out f) ? f : 0f) + SlimeStep;
                    _fallSuspect[pl.playerID] = f;
                    if (f >= FallConfirmTime)
                    {
                        _fallSuspect.Remove(pl.playerID);
                        pl.StartFall();
                    }
                }
                else
                {
                    _fallSuspect.Remove(pl.playerID);
                }

                // Crushing uses the same accumulate-and-reset pattern, credits the obstacle's
                // moveOwner as killer when there is one, and kills with a blunt death at
                // SquishConfirmTime.
                if (puppet && gm.gameState == GameManager.GameState.Playing && !pl.isSpawningIn && !pl.IsStunned
                    && !pl.IsFrozen && PuppetWedgedByObstacle(pl, out Player crusher))
                {
                    float s;
                    s = (_squishSuspect.TryGetValue(pl.playerID, out s) ? s : 0f) + SlimeStep;
                    _squishSuspect[pl.playerID] = s;
                    if (s >= SquishConfirmTime)
                    {
                        _squishSuspect.Remove(pl.playerID);
                        if (crusher != null) pl.SetKiller(crusher, Actor.KillerType.Other, 1.5f);
                        pl.Die(Actor.DeathType.Blunt);
                    }
                }
                else
                {
                    _squishSuspect.Remove(pl.playerID);
                }

                // A frozen player, local or not, is hit by each living non-local player inside 1.2
                // times their summed radii whose velocity points toward it. ReproducingContact
                // stays true only during the replayed collision, and the finally block clears it
                // even if the collision throws.
                if (pl.IsFrozen)
                {
                    for (int j = 0; j < all.Count; j++)
                    {
                        Player other = all[j];
                        if (other == null || other == pl || other.actorState != Actor.ActorState.Alive) continue;
                        if (roster.IsLocal(other.playerID)) continue;
                        Vector2 bump = (Vector2)pl.transform.position - (Vector2)other.transform.position;
                        float range = (other.physicsColliderRadius + pl.physicsColliderRadius) * 1.2f;
                        if (bump.sqrMagnitude <= range * range && Vector2.Dot(other.velocity, bump) > 0f)
                        {
                            other.velocityStored = other.velocity;
                            ReproducingContact = true;
                            try { pl.CollisionEnter2D(bump.normalized, other.physicsCollider); }
                            finally { ReproducingContact = false; }
                        }
                    }
                }

                // For a player able to be hit, the first non-local dashing player moving toward it
                // within range lands a hit. If both are dashing, both receive mirrored collisions,
                // but a local pl skips to the next candidate. Otherwise only pl is hit. The loop
                // stops after the first hit.
                if (gm.gameState == GameManager.GameState.Playing && !pl.IsFrozen && !pl.IsStunned
                    && !pl.IsInvulnerable && !pl.isSpawningIn)
                {
                    for (int j = 0; j < all.Count; j++)
                    {
                        Player other = all[j];
                        if (other == null || other == pl || other.actorState != Actor.ActorState.Alive) continue;
                        if (other.IsStunned || roster.IsLocal(other.playerID)) continue;
                        if (!other.IsDashing || other.isSpawningIn) continue;
                        Vector2 hit = (Vector2)pl.transform.position - (Vector2)other.transform.position;
                        float range = (other.physicsColliderRadius + pl.physicsColliderRadius) * 1.2f;
                        if (hit.sqrMagnitude <= range * range && Vector2.Dot(other.velocity, hit) > 0f)
                        {
                            other.velocityStored = other.velocity;
                            if (pl.IsDashing)
                            {
                                if (roster.IsLocal(pl.playerID)) continue;
                                pl.velocityStored = pl.velocity;
                                pl.CollisionEnter2D(hit.normalized, other.physicsCollider);
                                other.CollisionEnter2D((-hit).normalized, pl.physicsCollider);
                            }
                            else
                            {
                                pl.CollisionEnter2D(hit.normalized, other.physicsCollider);
                            }
                            break;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Stamps Time.time under each obstacle's instance id while it is in the Move state.
        /// PuppetWedgedByObstacle reads this as a 0.4 s grace window after the obstacle stops.
        /// </summary>
        private void RecordObstacleMotion()
        {
            Level level = Singleton<LevelManager>.Instance?.level;
            MovingObstacle[] obs = level != null ? level.allMovingObstacles : null;
            if (obs == null) return;
            float now = Time.time;
            for (int i = 0; i < obs.Length; i++)
            {
                MovingObstacle o = obs[i];
                if (o != null && o.movementState == MovingObstacle.MovementState.Move)
                    _obstacleLastMoving[o.GetInstanceID()] = now;
            }
        }

        /// <summary>
        /// Stores each obstacle's displacement since its last call, keyed by instance id. The first
        /// sighting gives Vector2.zero because there is no earlier position.
        /// </summary>
        private void UpdateObstacleVelocities()
        {
            Level level = Singleton<LevelManager>.Instance?.level;
            MovingObstacle[] obs = level != null ? level.allMovingObstacles : null;
            if (obs == null) return;
            for (int i = 0; i < obs.Length; i++)
            {
                MovingObstacle o = obs[i];
                if (o == null || o.transform == null) continue;
                int id = o.GetInstanceID();
                Vector2 pos = o.transform.position;
                _obstacleMoveDelta[id] = _obstaclePrevPos.TryGetValue(id, out Vector2 prev) ? pos - prev : Vector2.zero;
                _obstaclePrevPos[id] = pos;
            }
        }

        /// <summary>
        /// The Obstacle layer mask is resolved once, with -1 meaning not yet resolved. The probe
        /// radius is the collider radius minus 0.01, but never below 0.05: 0.3 gives 0.29 and 0.04
        /// gives 0.05. Hits beyond the buffer length are ignored.
        /// </summary>
        private bool PuppetWedgedByObstacle(Player p, out Player crusher)
        {
            crusher = null;
            if (p == null || p.physicsCollider == null) return false;
            if (_squishMask == -1) _squishMask = 1 << LayerMask.NameToLayer("Obstacle");
            Vector2 c = (Vector2)p.transform.position;
            float r = Mathf.Max(0.05f, p.physicsColliderRadius - 0.01f);
            int n = Physics2D.OverlapCircleNonAlloc(c, r, _squishHits, _squishMask);
            for (int i = 0; i < n; i++)
            {
                Collider2D col = _squishHits[i];
                if (col == null || col.isTrigger || !col.CompareTag("MovingObstacle")) continue;
                MovingObstacle ob = col.GetComponent<MovingObstacle>();
                if (ob == null) continue;
                // Only obstacles that are moving, or moved within the last 0.4 s, can crush.
                if (ob.movementState != MovingObstacle.MovementState.Move
                    && !(_obstacleLastMoving.TryGetValue(ob.GetInstanceID(), out float lastMove)
                         && Time.time - lastMove < 0.4f))
                    continue;
                // The push vector moves the player out of the obstacle, plus SlimeStep further. If
                // any other solid collider on the obstacle layer fills that spot, the player is
                // wedged.
                ColliderDistance2D depth = col.Distance(p.physicsCollider);
                if (!depth.isOverlapped) continue;
                Vector2 push = -depth.normal * depth.distance;
                Vector2 probe = c + push;
                if (push.sqrMagnitude > 1e-6f) probe += push.normalized * SlimeStep;
                int m = Physics2D.OverlapCircleNonAlloc(probe, r, _squishHits2, _squishMask);
                for (int j = 0; j < m; j++)
                {
                    Collider2D other = _squishHits2[j];
                    if (other == null || other == col || other.isTrigger) continue;
                    crusher = ob.moveOwner;
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// The first call for a player always sends, because nothing is cached yet. After that the
        /// count is sent only when it differs from the cached value.
        /// </summary>
        private void BroadcastDiscCountIfChanged(Player pl)
        {
            if (pl == null) return;
            DiscSyncManager discs = _session.DiscSync;
            if (discs == null) return;
            int global = pl.playerID;
            int count = pl.HasDiscs;
            int previous;
            if (_lastDiscCount.TryGetValue(global, out previous) && previous == count) return;
            _lastDiscCount[global] = count;
            discs.BroadcastDiscCount(global, count);
            _log?.Invoke("[Disc] host count player " + global + " = " + count);
        }

        /// <summary>
        /// Sends whether or not the count changed, and updates the cache so the next tick does not
        /// send it again.
        /// </summary>
        private void ForceBroadcastDiscCount(Player pl)
        {
            if (pl == null) return;
            DiscSyncManager discs = _session.DiscSync;
            if (discs == null) return;
            int global = pl.playerID;
            int count = pl.HasDiscs;
            _lastDiscCount[global] = count;
            discs.BroadcastDiscCount(global, count);
        }

        /// <summary>
        /// After a host-side throw, the newest disc gets a fresh net id. Any existing mapping is
        /// despawned and removed first, because HostSpawnDisc ignores discs already mapped, and
        /// clients then receive a new spawn with the current owner, powerup and flags.
        /// </summary>
        internal void OnHostThrowResolved(Player p)
        {
            if (!NetworkedStart || _session.Role != NetRole.Host) return;
            BroadcastDiscCountIfChanged(p);

            GameManager gm = Singleton<GameManager>.Instance;
            if (gm == null || gm.activeDiscs == null || gm.activeDiscs.Count == 0) return;
            Disc disc = gm.activeDiscs[gm.activeDiscs.Count - 1];
            if (disc == null) return;
            ushort nid;
            if (_hostDiscs.TryGetValue(disc, out nid))
            {
                _session.DiscSync?.HostDespawn(nid);
                _hostDiscs.Remove(disc);
            }
            HostSpawnDisc(disc);
        }

        /// <summary>
        /// An owner of 255 means the disc has no owner. Spawn flag bits: 1 mini disc, 2 golden, 4
        /// aim power at or above 1. The id returned by HostSpawn becomes the disc's key in every
        /// later state or despawn message.
        /// </summary>
        private void HostSpawnDisc(Disc d)
        {
            if (d == null || _hostDiscs.ContainsKey(d)) return;
            DiscSyncManager discs = _session.DiscSync;
            if (discs == null) return;
            int owner = d.DiscOwner != null ? d.DiscOwner.playerID : 255;
            byte flags = (byte)((d.isMiniDisc ? 1 : 0)
                | (d.IsGoldenDisc ? 2 : 0)
                | (d.aimPower >= 1f ? 4 : 0));
            _hostDiscs[d] = discs.HostSpawn(owner, (ushort)(int)d.discPowerup, flags);
            _log?.Invoke("[Disc] host +disc net" + _hostDiscs[d] + " owner " + owner);
        }

        /// <summary>
        /// Runs on clients only. Ids that already have a puppet disc or a queued spawn are ignored,
        /// so repeated announcements create one disc. Otherwise the data is queued in
        /// _pendingDiscSpawn and not built right away.
        /// </summary>
        private void OnDiscAdded(int netId, int owner, ushort powerup, byte flags)
        {
            if (!NetworkedStart || _session.Role != NetRole.Client) return;
            if (_puppetDiscs.ContainsKey(netId) || _pendingDiscSpawn.ContainsKey(netId)) return;
            _pendingDiscSpawn[netId] = new PendingDiscSpawn { Owner = owner, Powerup = powerup, Flags = flags };
        }
    }
}
