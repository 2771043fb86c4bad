/*
 * Applies networked player state to local Player objects, replicates powerup boxes, and handles
 * kill and fall events. ApplyRemote places a player relative to a floor or moving obstacle,
 * smooths frame changes on the host, and mirrors dash, status and throw input. The host gives each
 * spawned box a net id in _hostPowerups and sends spawn, replace, collect or despawn through
 * PowerupSync. _collectedPowerups stops a collected box from also being despawned. Clients build
 * inert puppet boxes in _puppetPowerups and ignore ids already in _collectedPuppetIds. Kills for
 * remote victims on clients wait in _pendingKills until PumpPendingKills or FlushPendingKills
 * applies them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Logging;
using HarmonyLib;
using Rewired;
using UnityEngine;

namespace BoomOnline.Game
{
    public sealed partial class GameAdapter
    {
        /// <summary>
        /// Writes one received state onto player p. ownLocal marks a state for a locally controlled
        /// player, which skips host smoothing, the dash and invulnerability flags, and the throw
        /// latches. PosX and PosY are local to the floor or obstacle when one is given.
        /// </summary>
        void ApplyRemote(Player p, PlayerNetState s, bool ownLocal = false)
        {
            var tr = p.transform;
            // 255 means no floor, and the moving obstacle id is only used when there is no floor.
            // Example: a floor at world (10,0) with no rotation or scale and PosX=2, PosY=0 gives
            // wantWorld (12,0).
            var fl = s.FloorId == 255 ? null : FloorByIndex(s.FloorId);
            var mo = (fl == null && s.ObstacleId != 255) ? MovingObstacleByIndex(s.ObstacleId) : null;
            Vector2 wantWorld = fl != null ? (Vector2)fl.transform.TransformPoint(new Vector3(s.PosX, s.PosY, 0f))
                              : mo != null ? (Vector2)mo.transform.TransformPoint(new Vector3(s.PosX, s.PosY, 0f))
                              : new Vector2(s.PosX, s.PosY);

            Vector2 drawWorld = wantWorld;
            bool smoothing = false;
            // Host only: when a remote rider changes floor or obstacle, the new world target can
            // be far from where it was drawn. The gap is kept as an offset that shrinks over time,
            // so the rider slides instead of snapping.
            if (HostRole && !ownLocal)
            {
                // A missing entry gives a default blend with Has false, so the first state for a
                // player neither captures an offset nor counts as a teleport jump.
                _riderBlend.TryGetValue(p.playerID, out var blend);
                // A state counts as a teleport when it carries the flag or its target is more than
                // TeleportJumpSq (a squared distance) from the last drawn point. Teleports clear
                // the offset so the player snaps.
                bool teleported = (s.Flags & StateFlags.Teleported) != 0
                                  || (blend.Has && (blend.LastWorldXY - wantWorld).sqrMagnitude > TeleportJumpSq);
                if (blend.Has && (blend.LastFloorId != s.FloorId || blend.LastObstacleId != s.ObstacleId))
                    if (!teleported) blend.Offset = blend.LastWorldXY - wantWorld;
                if (teleported) blend.Offset = Vector2.zero;
                if (blend.Offset.sqrMagnitude > 0.0001f)
                {
                    // Framerate-independent decay: each frame removes 1-exp(-dt/tau) of the
                    // offset. When dt equals RiderBlendTau about 63% goes, and once the squared
                    // length is below 0.0001 (0.01 units) it is zeroed.
                    blend.Offset = Vector2.Lerp(blend.Offset, Vector2.zero,
                        1f - Mathf.Exp(-Time.deltaTime / RiderBlendTau));
                    drawWorld = wantWorld + blend.Offset;
                    smoothing = true;
                }
                else blend.Offset = Vector2.zero;
                // The drawn point is stored, not the target, so the next frame's jump check and
                // captured offset are measured from what was on screen.
                blend.LastWorldXY = drawWorld;
                blend.LastFloorId = s.FloorId;
                blend.LastObstacleId = s.ObstacleId;
                blend.Has = true;
                _riderBlend[p.playerID] = blend;
            }

            var gm = GameManager.Instance;
            // During Entering or Loading a player on a floor is not parented to it. Only the world
            // position is set.
            bool gameLiveForRider = gm != null && gm.gameState != GameManager.GameState.Entering
                                    && gm.gameState != GameManager.GameState.Loading;
            if (fl != null && gameLiveForRider)
            {
                var flTr = fl.transform;
                // Parenting makes the player ride the floor between updates. While smoothing, the
                // offset is in world space, so the world position is set; otherwise the received
                // local coordinates are used directly.
                if (tr.parent != flTr) tr.SetParent(flTr, worldPositionStays: true);
                if (smoothing) tr.position = new Vector3(drawWorld.x, drawWorld.y, tr.position.z);
                else tr.localPosition = new Vector3(s.PosX, s.PosY, tr.localPosition.z);
            }
            else if (fl != null)
            {
                // Floor known but game not live: detach while keeping the world pose, then place
                // at the computed world point.
                if (tr.parent != null) tr.SetParent(null, worldPositionStays: true);
                tr.position = new Vector3(drawWorld.x, drawWorld.y, tr.position.z);
            }
            else
            {
                // No floor, which includes the moving obstacle case, because obstacles are never
                // parented: detach and use the world point.
                if (tr.parent != null) tr.SetParent(null, worldPositionStays: true);
                tr.position = new Vector3(drawWorld.x, drawWorld.y, tr.position.z);
            }
            tr.rotation = Quaternion.Euler(0f, 0f, s.Rotation);
            p.velocity = new Vector2(s.VelX, s.VelY);
            if (p.playerInput != null) p.playerInput.inputMove = new Vector2(s.MoveX, s.MoveY);
            if (p.character != null && p.character.anim != null)
            {
                // Animator speed is the velocity length divided by 11 and capped at 2. Example:
                // speed 5.5 gives 0.5, and speed 33 gives 3, which is capped to 2.
                float sp = new Vector2(s.VelX, s.VelY).magnitude / 11f;
                p.character.anim.SetFloat("MoveSpeed", sp > 2f ? 2f : sp);
            }

            if (!ownLocal)
            {
            // Without a character or animator, the dash flag is written through DashFlagRef
            // instead of the IsDashing property. Otherwise only a change starts or stops the dash,
            // with its trail and sound.
            bool remDash = (s.Flags & StateFlags.Dashing) != 0;
            var chr = p.character;
            if (chr == null || chr.anim == null)
                DashFlagRef(p) = remDash;
            else if (p.IsDashing != remDash)
            {
                if (remDash)
                {
                    p.IsDashing = true;
                    if (p.dashTrail != null) p.dashTrail.Play();
                    Singleton<AudioManager>.Instance.PlayOneShotAt("event:/combat/dash", p.transform.position);
                }
                else
                {
                    p.IsDashing = false;
                    // The dash-end sound is skipped while the player is over a hazard.
                    if (!p.IsPositionOverHazard(p.transform.position))
                        Singleton<AudioManager>.Instance.PlayOneShotAt("event:/combat/dash_end", p.transform.position);
                }
            }
            if (remDash && p.dashTrail != null)
            {
                var main = p.dashTrail.main;
                // The trail's start rotation follows the player's facing, in radians. Example:
                // z=90° gives 270°, about 4.71 rad.
                main.startRotation = (360f - p.transform.rotation.eulerAngles.z) * Mathf.Deg2Rad;
            }
            InvulnFlagRef(p) = (s.Flags & StateFlags.Invulnerable) != 0;
            }

            // Clients take shield, burning, slime, frozen and stun purely from the host's flags.
            if (!HostRole)
            {
                bool wantShield = (s.Flags & StateFlags.Shielded) != 0;
                if (p.IsShielded != wantShield) p.IsShielded = wantShield;
                // For players carrying RemotePlayerMarker, the component read through
                // ShieldColliderField is turned off while the shield is on.
                if (wantShield && p.GetComponent<RemotePlayerMarker>() != null)
                {
                    if (ShieldColliderField?.GetValue(p) is Behaviour col) col.enabled = false;
                }
                SetClientFireVisual(p, (s.Flags & StateFlags.Burning) != 0, true);
                SetClientSlimeVisual(p, (s.Flags & StateFlags.Slimed) != 0);
                SetClientFrozenVisual(p, (s.Flags & StateFlags.Frozen) != 0);

                bool wantStun = (s.Flags & StateFlags.Stunned) != 0;
                // Stun is applied only once an animator exists. Until then the mismatch stays, and
                // a later state applies it.
                if (p.IsStunned != wantStun && p.character != null && p.character.anim != null)
                    p.IsStunned = wantStun;
            }

            // Two latches act per GlobalIndex. While an index is in _throwArmLatch, a held throw
            // is ignored, and the entry clears on the first release. Holding with no discs and
            // none pending adds the index to _recallHoldLatch. If discs return while still held,
            // the hold stays suppressed until release, so a recall hold does not turn into an aim.
            bool wantThrow = (s.Buttons & StateButtons.ThrowHeld) != 0;
            if (!ownLocal)
            {
                if (_throwArmLatch.Contains(s.GlobalIndex))
                {
                    if (!wantThrow) _throwArmLatch.Remove(s.GlobalIndex); else wantThrow = false;
                }
                if (!wantThrow) _recallHoldLatch.Remove(s.GlobalIndex);
                else if (p.HasDiscs == 0 && p.pendingDiscs == 0) _recallHoldLatch.Add(s.GlobalIndex);
                else if (_recallHoldLatch.Contains(s.GlobalIndex)) wantThrow = false;
            }

            // The host aims on every state with throw held. On release it clears the retrieve
            // charge and stops aiming.
            if (HostRole)
            {
                if (wantThrow) p.Aim();
                else
                {
                    if (p.retrieveCharge > 0f) p.retrieveCharge = 0f;
                    if (p.IsAiming || p.aimTimer > 0f) p.StopAiming();
                }
            }
            else if (!ownLocal)
            {
                // Remote players on a client aim only with a disc in hand and no retrieve charge.
                // With no discs, retrieve charge builds locally, capped at 1.4. Example: a 0.5 s
                // duration at 60 fps adds about 0.033 per frame.
                if (wantThrow && p.HasDiscs > 0 && p.retrieveCharge == 0f) p.Aim();
                else if (wantThrow && p.HasDiscs == 0 && p.pendingDiscs == 0 && p.aimTimer == 0f)
                    p.retrieveCharge = Mathf.Min(p.retrieveCharge + Time.deltaTime / RetrieveChargeDurationRef(p), 1.4f);
                else if (!wantThrow)
                {
                    if (p.IsAiming || p.aimTimer > 0f) p.StopAiming();
                    if (p.retrieveCharge > 0f) p.retrieveCharge = 0f;
                }
            }
        }

        /// <summary>
        /// Host only: starts a shield on every alive player that does not have one.
        /// </summary>
        public void DebugGrantShields()
        {
            if (!NetworkedStart || _session.Role != NetRole.Host) return;
            var gm = GameManager.Instance;
            if (gm?.players == null) return;
            foreach (var p in gm.players)
                if (p != null && p.actorState == Actor.ActorState.Alive && !p.IsShielded)
                    p.StartShield(false);
        }

        public void DebugClearShields()
        {
            // _stopShield is called per player, and an exception from one call is swallowed so the
            // loop reaches the remaining players.
            if (!NetworkedStart || _session.Role != NetRole.Host || _stopShield == null) return;
            var gm = GameManager.Instance;
            if (gm?.players == null) return;
            foreach (var p in gm.players)
                if (p != null && p.actorState == Actor.ActorState.Alive && p.IsShielded)
                {
                    try { _stopShield.Invoke(p, null); } catch { }
                }
        }

        /// <summary>
        /// Names come from each tuple's Item1, in the same order as the index
        /// DebugGrantPowerupLocal takes.
        /// </summary>
        public string[] DebugDiscPowerupNames()
        {
            var o = new string[_debugDiscPowerups.Length];
            for (int i = 0; i < o.Length; i++) o[i] = _debugDiscPowerups[i].Item1;
            return o;
        }

        /// <summary>
        /// Only alive players the roster marks local get the powerup; an out-of-range index does
        /// nothing.
        /// </summary>
        public void DebugGrantPowerupLocal(int index)
        {
            if (!NetworkedStart || index < 0 || index >= _debugDiscPowerups.Length) return;
            var gm = GameManager.Instance;
            var roster = _session.Roster;
            if (gm?.players == null || roster == null) return;
            foreach (var p in gm.players)
                if (p != null && p.actorState == Actor.ActorState.Alive && roster.IsLocal(p.playerID))
                    p.StartPowerup(_debugDiscPowerups[index].Item2);
        }

        /// <summary>
        /// Clears the active powerup and its history for every local player, alive or not.
        /// </summary>
        public void DebugClearPowerupsLocal()
        {
            if (!NetworkedStart) return;
            var gm = GameManager.Instance;
            var roster = _session.Roster;
            if (gm?.players == null || roster == null) return;
            foreach (var p in gm.players)
                if (p != null && roster.IsLocal(p.playerID))
                {
                    p.activePowerup = PowerupType.None;
                    p.powerupHistory?.Clear();
                }
        }

        /// <summary>
        /// Host only, with at least one peer. The first pass registers new boxes or re-sends a box
        /// whose floor changed. The second rebuilds _livePowerups. The third drops every tracked
        /// box that is no longer listed or has been destroyed.
        /// </summary>
        internal void PowerupTick()
        {
            if (!NetworkedStart || _session.Role != NetRole.Host || _session.PeerCount == 0) return;
            var sync = _session.PowerupSync;
            var gm = GameManager.Instance;
            if (sync == null || gm == null || gm.spawnedPowerups == null) return;

            var list = gm.spawnedPowerups;
            for (int k = 0; k < list.Count; k++)
            {
                var go = list[k]; if (go == null) continue;
                var pu = go.GetComponent<Powerup>();
                if (pu != null) HostSpawnPowerup(pu);
            }

            _livePowerups.Clear();
            for (int k = 0; k < list.Count; k++)
            {
                var go = list[k]; if (go == null) continue;
                var pu = go.GetComponent<Powerup>();
                if (pu != null) _livePowerups.Add(pu);
            }

            // Removals are gathered into a scratch list because _hostPowerups cannot be changed
            // while it is enumerated.
            _powerupDespawnScratch.Clear();
            foreach (var kv in _hostPowerups)
                if (kv.Key == null || !_livePowerups.Contains(kv.Key)) _powerupDespawnScratch.Add(kv.Key);
            for (int k = 0; k < _powerupDespawnScratch.Count; k++)
            {
                var key = _powerupDespawnScratch[k];
                ushort id = _hostPowerups[key];
                // A collected id was already announced by HostCollect, so it only leaves
                // _collectedPowerups and no despawn is sent.
                if (!_collectedPowerups.Remove(id)) sync.HostDespawn(id);
                _hostPowerups.Remove(key);
                _hostPowerupFloor.Remove(key);
            }
        }

        /// <summary>
        /// Sends a box in floor-local coordinates with the floor id when its parent is a
        /// MovingFloor with index 0..254; otherwise it sends world coordinates with floor 255. A
        /// known box is re-sent only when its floor changes, so movement on the same floor is not
        /// replicated. Collected boxes are left alone.
        /// </summary>
        void HostSpawnPowerup(Powerup pu)
        {
            if (pu == null) return;
            var sync = _session.PowerupSync;
            if (sync == null) return;
            var t = pu.transform;
            byte floor = 255;
            float x = t.position.x, y = t.position.y;
            var mf = t.parent != null ? t.parent.GetComponent<MovingFloor>() : null;
            if (mf != null)
            {
                int fi = FloorIndex(mf);
                if (fi >= 0 && fi <= 254) { floor = (byte)fi; var lp = t.localPosition; x = lp.x; y = lp.y; }
            }
            if (_hostPowerups.TryGetValue(pu, out ushort id))
            {
                if (_collectedPowerups.Contains(id)) return;
                // A box with no recorded floor counts as changed.
                bool floorChanged = !_hostPowerupFloor.TryGetValue(pu, out byte prevFl) || prevFl != floor;
                if (floorChanged)
                {
                    _hostPowerupFloor[pu] = floor;
                    sync.HostReplace(id, x, y, floor);
                }
                return;
            }
            id = sync.HostSpawn(x, y, floor);
            _hostPowerups[pu] = id;
            _hostPowerupFloor[pu] = floor;
            _log?.Invoke($"[Powerup] host +box net{id} at ({x:0.0},{y:0.0}) floor{floor}");
        }

        /// <summary>
        /// Marks the id collected so that PowerupTick later sends no despawn for it, then
        /// broadcasts the collector and the box's power.
        /// </summary>
        internal void OnHostPowerupCollected(Player collector, Powerup box)
        {
            if (!NetworkedStart || _session.Role != NetRole.Host || collector == null || box == null) return;
            if (!_hostPowerups.TryGetValue(box, out ushort id)) return;
            _collectedPowerups.Add(id);
            _session.PowerupSync?.HostCollect(id, collector.playerID, (ushort)box.power);
            _log?.Invoke($"[Powerup] host collect net{id} by {collector.playerID} = {box.power}");
        }

        /// <summary>
        /// Host only: creates a box at pos. PowerupType.None keeps the prefab's own power. Adding
        /// it to spawnedPowerups lets PowerupTick track it, and it is registered at once.
        /// </summary>
        void HostCreateWorldPowerup(Vector2 pos, PowerupType forced)
        {
            if (!NetworkedStart || _session.Role != NetRole.Host) return;
            var lm = LevelManager.Instance;
            var gm = GameManager.Instance;
            if (lm == null || lm.powerupPrefab == null || gm?.spawnedPowerups == null) return;
            var obj = UnityEngine.Object.Instantiate(lm.powerupPrefab,
                new Vector3(pos.x, pos.y, 0f), Quaternion.identity);
            var pup = obj.GetComponent<Powerup>();
            if (pup != null && pup.interpolatedTransform != null) pup.interpolatedTransform.ForgetPreviousTransforms();
            if (pup != null && forced != PowerupType.None) pup.power = forced;
            gm.spawnedPowerups.Add(obj);
            if (pup != null) HostSpawnPowerup(pup);
        }

        void OnPowerupSpawnRequest(float x, float y, ushort powerup)
        {
            HostCreateWorldPowerup(new Vector2(x, y), (PowerupType)powerup);
        }

        /// <summary>
        /// Every PowerupType except None, built once and kept in a static field.
        /// </summary>
        static PowerupType[] SpawnablePowerups()
        {
            if (_spawnablePowerups == null)
            {
                var list = new List<PowerupType>();
                foreach (PowerupType t in System.Enum.GetValues(typeof(PowerupType)))
                    if (t != PowerupType.None) list.Add(t);
                _spawnablePowerups = list.ToArray();
            }
            return _spawnablePowerups;
        }

        /// <summary>
        /// Index 0 is the random entry; index i from 1 maps to SpawnablePowerups()[i-1], matching
        /// DebugSpawnPowerupInFront.
        /// </summary>
        public string[] DebugSpawnablePowerupNames()
        {
            var types = SpawnablePowerups();
            var names = new string[types.Length + 1];
            names[0] = "Random (mystery)";
            for (int i = 0; i < types.Length; i++) names[i + 1] = types[i].ToString();
            return names;
        }

        public void DebugSpawnPowerupInFront(int index)
        {
            if (!NetworkedStart) return;
            var gm = GameManager.Instance;
            var roster = _session.Roster;
            if (gm?.players == null || roster == null) return;
            Player me = null;
            foreach (var p in gm.players)
                if (p != null && p.actorState == Actor.ActorState.Alive && roster.IsLocal(p.playerID)) { me = p; break; }
            if (me == null) return;

            var forced = PowerupType.None;
            var types = SpawnablePowerups();
            // Example: index 0 or an index past the end gives None (random), and index 1 gives
            // types[0].
            if (index >= 1 && index - 1 < types.Length) forced = types[index - 1];

            // The spawn point is 3 units along the player's local up. A near-zero direction falls
            // back to world up.
            var dir = (Vector2)me.transform.up;
            if (dir.sqrMagnitude < 0.0001f) dir = Vector2.up;
            Vector2 pos = (Vector2)me.transform.position + dir.normalized * 3f;
            // The host spawns the box itself; a client sends a spawn request instead.
            if (HostRole) HostCreateWorldPowerup(pos, forced);
            else _session.PowerupSync?.SendSpawnRequest(pos.x, pos.y, (ushort)forced);
        }

        public void DebugSpawnPowerupAt(float x, float y, ushort type)
        {
            if (!NetworkedStart) return;
            if (HostRole) HostCreateWorldPowerup(new Vector2(x, y), (PowerupType)type);
            else _session.PowerupSync?.SendSpawnRequest(x, y, type);
        }

        /// <summary>
        /// Client only. An id already collected is ignored, and a known id is only repositioned. A
        /// new puppet has every Collider2D and InterpolatedTransform disabled, so only
        /// PlacePuppetBox moves it. A prefab without Powerup is destroyed.
        /// </summary>
        void OnPowerupAdded(int netId, float x, float y, byte floorId)
        {
            if (!NetworkedStart || _session.Role != NetRole.Client) return;
            if (_collectedPuppetIds.Contains(netId)) return;
            if (_puppetPowerups.TryGetValue(netId, out Powerup existing))
            {
                if (existing != null) PlacePuppetBox(existing, x, y, floorId);
                return;
            }
            var lm = LevelManager.Instance;
            if (lm == null || lm.powerupPrefab == null) return;
            Vector3 world = new Vector3(x, y, 0f);
            var fl = floorId == 255 ? null : FloorByIndex(floorId);
            // The world point is computed from the floor before instantiating; PlacePuppetBox then
            // parents the box and sets its local position.
            if (fl != null) world = fl.transform.TransformPoint(new Vector3(x, y, 0f));
            var obj = UnityEngine.Object.Instantiate(lm.powerupPrefab, world, Quaternion.identity);
            var pu = obj.GetComponent<Powerup>();
            if (pu == null) { UnityEngine.Object.Destroy(obj); return; }
            if (pu.interpolatedTransform != null) pu.interpolatedTransform.ForgetPreviousTransforms();
            foreach (var c in obj.GetComponentsInChildren<Collider2D>(true)) c.enabled = false;
            foreach (var it in obj.GetComponentsInChildren<InterpolatedTransform>(true)) it.enabled = false;
            _puppetPowerups[netId] = pu;
            PlacePuppetBox(pu, x, y, floorId);
            _log?.Invoke($"[Powerup] client +box net{netId} at ({x:0.0},{y:0.0}) floor{floorId}");
        }

        /// <summary>
        /// On a floor the box is parented and given local x,y; otherwise it is detached and given
        /// world x,y. Its z is kept in both cases.
        /// </summary>
        void PlacePuppetBox(Powerup pu, float x, float y, byte floorId)
        {
            if (pu == null) return;
            var t = pu.transform;
            MovingFloor fl = floorId == 255 ? null : FloorByIndex(floorId);
            if (fl != null)
            {
                var flTr = fl.transform;
                if (t.parent != flTr) t.SetParent(flTr, worldPositionStays: true);
                var lp = t.localPosition; t.localPosition = new Vector3(x, y, lp.z);
            }
            else
            {
                if (t.parent != null) t.SetParent(null, worldPositionStays: true);
                var pos = t.position; t.position = new Vector3(x, y, pos.z);
            }
        }

        /// <summary>
        /// Removes the camera target, destroys the puppet and forgets the id. Removed ids are not
        /// added to _collectedPuppetIds.
        /// </summary>
        void OnPowerupRemoved(int netId)
        {
            if (_puppetPowerups.TryGetValue(netId, out Powerup pu))
            {
                if (pu != null)
                {
                    RemovePuppetCameraTarget(pu.transform, 0.5f);
                    UnityEngine.Object.Destroy(pu.gameObject);
                }
                _puppetPowerups.Remove(netId);
                _log?.Invoke($"[Powerup] client -box net{netId}");
            }
        }

        /// <summary>
        /// Client only. The puppet is detached, given the collected power and handed to
        /// GetCollected. If there is no player or that call throws, the box is destroyed directly.
        /// The id is recorded so a late add is ignored, and the player gets the powerup even if no
        /// puppet existed.
        /// </summary>
        void OnPowerupCollected(int netId, int playerGlobal, ushort type)
        {
            if (!NetworkedStart || _session.Role != NetRole.Client) return;
            var powerup = (PowerupType)type;
            var player = FindPlayer(playerGlobal);
            if (_puppetPowerups.TryGetValue(netId, out Powerup box))
            {
                if (box != null)
                {
                    if (box.transform.parent != null) box.transform.SetParent(null, worldPositionStays: true);
                    box.power = powerup;
                    bool ran = false;
                    if (player != null)
                    {
                        try { box.GetCollected(player); ran = true; }
                        catch { }
                    }
                    if (!ran)
                    {
                        RemovePuppetCameraTarget(box.transform, 0.5f);
                        UnityEngine.Object.Destroy(box.gameObject);
                    }
                    _puppetPowerups.Remove(netId);
                }
            }
            _collectedPuppetIds.Add(netId);
            if (player != null) player.StartPowerup(powerup);
            _log?.Invoke($"[Powerup] client collect net{netId} by {playerGlobal} = {powerup}");
        }

        /// <summary>
        /// On a client with a positive _interpDelay, kills of non-local victims are queued until
        /// now plus that delay. Everything else applies at once.
        /// </summary>
        void OnKillReceived(int victimGlobal, int killerGlobal, byte deathType, float deathX, float deathY)
        {
            var roster = _session.Roster;
            if (_session.Role == NetRole.Client && _interpDelay > 0f
                && roster != null && !roster.IsLocal(victimGlobal))
            {
                _pendingKills.Add(new PendingKill
                { Due = Time.unscaledTime + _interpDelay,
                  Victim = victimGlobal, Killer = killerGlobal, DeathType = deathType, X = deathX, Y = deathY });
                return;
            }
            ApplyKill(victimGlobal, killerGlobal, deathType, deathX, deathY);
        }

        /// <summary>
        /// Host only: broadcasts the fall start with the player's current position.
        /// </summary>
        internal void OnHostFallStarted(Player p)
        {
            if (!NetworkedStart || !HostRole || p == null) return;
            var pos = p.transform.position;
            _session.Combat?.BroadcastFallStart(p.playerID, pos.x, pos.y);
        }

        void OnFallStarted(int victimGlobal, float x, float y)
        {
            ApplyFallStart(victimGlobal, x, y);
        }

        /// <summary>
        /// A player who is not alive is only moved and stopped, and only when local and not
        /// spawning in. A local player spawning in is ignored. Otherwise the player is snapped to
        /// the fall point, any dash is cancelled, StartFall runs, and frozen, slimed and
        /// held-position entries are cleared.
        /// </summary>
        void ApplyFallStart(int victimGlobal, float x, float y)
        {
            var p = FindPlayer(victimGlobal);
            if (p == null) return;
            var roster = _session.Roster;
            bool local = roster != null && roster.IsLocal(victimGlobal);

            if (p.actorState != Actor.ActorState.Alive)
            {
                if (local && !p.isSpawningIn)
                {
                    var z = p.transform.position;
                    p.transform.position = new Vector3(x, y, z.z);
                    p.velocity = Vector2.zero;
                }
                return;
            }
            if (local && p.isSpawningIn) return;

            {
                var pos = p.transform.position;
                p.transform.position = new Vector3(x, y, pos.z);
            }
            if (p.IsDashing)
            {
                DashFlagRef(p) = false;
                if (p.character != null && p.character.anim != null) p.character.anim.SetBool("IsDashing", false);
                if (p.dashTrail != null) p.dashTrail.Stop();
            }
            p.StartFall();
            _clientFrozen.Remove(victimGlobal);
            _clientSlimed.Remove(victimGlobal);
            _localPosHeld.Remove(victimGlobal);
        }

        /// <summary>
        /// Due kills are removed in place, and the index advances only when nothing was removed, so
        /// no entry is skipped and due kills apply in queue order.
        /// </summary>
        internal void PumpPendingKills()
        {
            if (_pendingKills.Count == 0) return;
            float now = Time.unscaledTime;
            for (int i = 0; i < _pendingKills.Count; )
            {
                if (now >= _pendingKills[i].Due)
                {
                    var k = _pendingKills[i];
                    _pendingKills.RemoveAt(i);
                    ApplyKill(k.Victim, k.Killer, k.DeathType, k.X, k.Y);
                }
                else i++;
            }
        }

        /// <summary>
        /// Applies every queued kill at once, in queue order, whatever its due time.
        /// </summary>
        void FlushPendingKills()
        {
            while (_pendingKills.Count > 0)
            {
                var k = _pendingKills[0];
                _pendingKills.RemoveAt(0);
                ApplyKill(k.Victim, k.Killer, k.DeathType, k.X, k.Y);
            }
        }
    }
}
