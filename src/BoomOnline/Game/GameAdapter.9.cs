/*
 * Runs the client side of disc and effect sync against a host. Host-only hooks pack a disc, cell,
 * explosion or combat event into a small message and broadcast it through the session's sync
 * managers. The matching client handlers rebuild the visuals, and most of them defer the work
 * through ScheduleClientFx so it lands one interpolation delay late, in step with the interpolated
 * motion; queued effects fire only when PumpClientFx runs. Each puppet disc moves through shared
 * dictionaries: it waits in _pendingDiscSpawn until ready, is created by CreatePuppetDisc, is
 * moved each frame by DiscPaintTick, and is then either destroyed at once or slid to its final
 * spot by PlayOutDespawningDiscs. Some hooks run on both roles: the host throttles and broadcasts,
 * while the client records its own local play so the relayed copy can be skipped.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace BoomOnline.Game;

public sealed partial class GameAdapter {
    /// <summary>
    /// Builds a client-only copy of a host disc. It returns false when the GameManager or its disc
    /// prefab is missing, so CreateReadyDiscs keeps the spawn pending and retries on the next tick.
    /// It returns true when a puppet already exists, so a duplicate pending entry is simply
    /// dropped.
    /// </summary>
    private bool CreatePuppetDisc(int netId, PendingDiscSpawn spawn, float interpDelay) {
        GameManager gm = Singleton<GameManager>.Instance;
        if (gm == null || gm.discPrefab == null)
            return false;
        if (_puppetDiscs.ContainsKey(netId))
            return true;
        int ownerGlobal = spawn.Owner;
        Player ownerPlayer = FindPlayer(ownerGlobal);
        // Starts at the owner's position, or at the origin when the owner isn't found. If a sample
        // is available, the sampled throw XY replaces it and the Z found so far is kept.
        Vector3 started = ownerPlayer != null ? ownerPlayer.transform.position : Vector3.zero;
        DiscSyncManager ds = _session.DiscSync;
        if (ds != null && ds.Sample(netId, 0f, interpDelay, out DiscNetState throwState))
            started = new Vector3(throwState.PosX, throwState.PosY, started.z);
        var disc = UnityEngine.Object.Instantiate(gm.discPrefab, started, Quaternion.identity);
        disc.gameObject.AddComponent<RemoteDiscMarker>();
        disc.DiscOwner = ownerPlayer;
        disc.discPowerup = (PowerupType)spawn.Powerup;
        // Spawn flag bits: 1 marks a mini disc, 4 sets aimPower to 1 instead of 0, and 2 is passed
        // to Init as its third argument. For example, Flags 5 gives a mini disc at full aim power.
        disc.isMiniDisc = (spawn.Flags & 1) != 0;
        disc.aimPower = (spawn.Flags & 4) != 0 ? 1f : 0f;
        disc.Init(false, disc.isMiniDisc, (spawn.Flags & 2) != 0);
        // Colliders and InterpolatedTransform are disabled on every child, inactive ones included.
        // The puppet therefore makes no local physics contacts, and its position comes only from
        // the transform writes in DiscPaintTick and the despawn playout.
        foreach (Collider2D collider in disc.GetComponentsInChildren<Collider2D>(true))
            collider.enabled = false;
        foreach (InterpolatedTransform interp in disc.GetComponentsInChildren<InterpolatedTransform>(true))
            interp.enabled = false;
        _puppetDiscs[netId] = disc;
        _log?.Invoke($"[Disc] client +puppet net{netId} owner {ownerGlobal}");
        RosterManager roster = _session.Roster;
        // The throw animation plays only for a full-size disc whose owner is a remote player with
        // a character animator; the local owner and mini discs skip it.
        if (ownerPlayer != null && !disc.isMiniDisc && roster != null && !roster.IsLocal(ownerGlobal)
            && ownerPlayer.character != null && ownerPlayer.character.anim != null)
            ownerPlayer.character.anim.SetTrigger("ThrowRight");
        return true;
    }

    /// <summary>
    /// Handles removals in order. A disc already playing out ignores a repeated removal. A spawn
    /// still pending was never built, so only its buffer is released. A missing or destroyed puppet
    /// has its entry cleared. Only a live puppet can get a playout.
    /// </summary>
    private void OnDiscRemoved(int netId) {
        if (_despawningDiscs.ContainsKey(netId))
            return;
        DiscSyncManager ds = _session.DiscSync;
        if (_pendingDiscSpawn.Remove(netId)) {
            ds?.ReleaseBuffer(netId);
            return;
        }
        if (!_puppetDiscs.TryGetValue(netId, out Disc dead) || dead == null) {
            _puppetDiscs.Remove(netId);
            ds?.ReleaseBuffer(netId);
            return;
        }
        // Play the dying throw out to its last snapshot if it was still travelling — unless the host's last move for it
        // was a teleport, which must jump rather than be crawled across the arena.
        if (dead.gameObject.activeSelf && ds != null && ds.TryGetNewestState(netId, out DiscNetState last)) {
            if (ds.WasRecentlyTeleported(netId)) {
                // Teleported: snap straight to the respawn point — no travel-through.
                Vector3 warp = new Vector3(last.PosX, last.PosY, dead.transform.position.z);
                DiscRemoveTrail(dead);
                dead.transform.position = warp;
                DiscAddTrail(dead);
            }
            Player owner = dead.DiscOwner;
            // A stopped disc with an owner counts as caught, so the playout ends on the owner;
            // DespawnEnd follows the owner's current position rather than the last snapshot.
            bool holding = owner != null && last.Movement == (byte)Projectile.Movement.Stopped;
            Vector3 lastPos = holding ? new Vector3(owner.transform.position.x, owner.transform.position.y, dead.transform.position.z) : new Vector3(last.PosX, last.PosY, dead.transform.position.z);
            // Only a gap over 0.4 units gets a playout: a disc 0.3 units away is destroyed at
            // once. The buffer is released now because the playout no longer samples. The puppet
            // stays in _puppetDiscs, so DiscPaintTick skips it and PlayOutDespawningDiscs destroys
            // it later.
            if (Vector3.Distance(dead.transform.position, lastPos) > 0.4f) {
                _despawningDiscs[netId] = new DespawnPlayout { Start = dead.transform.position, End = lastPos, StartTime = Time.unscaledTime, Owner = holding ? owner : null };
                ds.ReleaseBuffer(netId);
                return;
            }
        }
        // Reached when the disc is inactive, has no newest state, or is already within 0.4 units
        // of its end point.
        _puppetDiscs.Remove(netId);
        DestroyPuppetDisc(dead);
        ds?.ReleaseBuffer(netId);
        _log?.Invoke($"[Disc] client -puppet net{netId}");
    }

    /// <summary>
    /// Unlinks the disc from its owner's thrownDiscs list, fades it out of the camera targets over
    /// 1.5, then destroys the GameObject.
    /// </summary>
    private static void DestroyPuppetDisc(Disc disc) {
        if (disc == null)
            return;
        if (disc.DiscOwner != null && disc.DiscOwner.thrownDiscs != null)
            disc.DiscOwner.thrownDiscs.Remove(disc);
        RemovePuppetCameraTarget(disc.transform, 1.5f);
        UnityEngine.Object.Destroy(disc.gameObject);
    }

    private static void RemovePuppetCameraTarget(Transform t, float fade) {
        if (t == null) return;
        Camera3D cam = Singleton<Camera3D>.Instance;
        if (cam != null) cam.RemoveCameraTarget(t, fade);
    }

    /// <summary>
    /// Client-only. Stores the host's count, then subtracts the discs the player still has pending
    /// locally, clamped at zero. For example, a count of 3 with 1 pending gives 2.
    /// </summary>
    private void OnDiscCount(int playerGlobal, int count) {
        if (!NetworkedStart || _session.Role != NetRole.Client) return;
        _hostDiscCount[playerGlobal] = count;
        Player p = FindPlayer(playerGlobal);
        if (p == null) return;
        // Discs still pending locally are stripped from the host's count.
        int inFlight = count - p.pendingDiscs;
        if (inFlight < 0) inFlight = 0;
        // With a pickup recorded at baseline 3, a host count of 3 and 1 pending shows 2 + 1 = 3. A
        // count of 4 clears the pickup and shows the plain 3.
        if (_pendingPickup.TryGetValue(playerGlobal, out PendingPickup pk)) {
            // A pickup is in flight: once the host's count rises above the baseline, the pickup has landed.
            if (count > pk.Baseline) {
                _pendingPickup.Remove(playerGlobal);
                p.HasDiscs = Math.Max(0, inFlight);
            } else
                // Keep the one-disc lead until the host confirms the pickup.
                p.HasDiscs = Math.Max(0, inFlight) + 1;
        } else
            p.HasDiscs = Math.Max(0, inFlight);
    }

    /// <summary>
    /// Host-only. Packs the clash position, contact normal, disc colour and velocity into one
    /// DiscImpact broadcast.
    /// </summary>
    internal void OnHostDiscClash(Disc disc, Vector2 normal, float vel) {
        if (!NetworkedStart || _session.Role != NetRole.Host || disc == null) return;
        DiscSyncManager ds = _session.DiscSync;
        if (ds == null) return;
        Vector3 pos = disc.transform.position;
        Color c = disc.projectileColor;
        ds.BroadcastDiscImpact(new DiscImpact {
            PosX = pos.x, PosY = pos.y,
            NmX = normal.x, NmY = normal.y,
            ColR = c.r, ColG = c.g, ColB = c.b,
            Vel = vel
        });
    }

    /// <summary>
    /// Message fields are copied into locals first, so the deferred closure uses the values as they
    /// were received. Clashes always emit at a fixed intensity of 90, unlike bounces.
    /// </summary>
    private void OnDiscImpact(DiscImpact m) {
        if (!NetworkedStart || _session.Role != NetRole.Client || m == null) return;
        Color color = new Color(m.ColR, m.ColG, m.ColB);
        Vector2 normal = new Vector2(m.NmX, m.NmY);
        Vector3 pos = new Vector3(m.PosX, m.PosY, 0f);
        float vel = m.Vel;
        ScheduleClientFx(() => {
            GameManager gm = Singleton<GameManager>.Instance;
            if (gm == null) return;
            if (gm.VFXRico != null) {
                var vfx = ObjectPoolExtensions.Spawn(gm.VFXRico, pos, Quaternion.LookRotation(Vector3.forward, normal));
                if (vfx != null) vfx.Emit(color, 90f);
            }
            if (gm.impactLineMini != null) {
                // Turns the normal into a Z rotation that points the line's up axis along it:
                // normal (1,0) gives 0 − 90 = −90 degrees. The line also spawns 0.25 units out
                // along the normal.
                float angle = Mathf.Atan2(normal.y, normal.x) * Mathf.Rad2Deg - 90f;
                GameObject go = ObjectPoolExtensions.Spawn(gm.impactLineMini, pos + (Vector3)(normal * 0.25f),
                    Quaternion.AngleAxis(angle, Vector3.forward));
                ImpactLine line = go != null ? go.GetComponent<ImpactLine>() : null;
                if (line != null) line.Play(color);
            }
            Singleton<AudioManager>.Instance.PlayOneShotAndSetParameterAt(
                "event:/environment/disc_rico_disc", "velocity", vel, pos);
        });
    }

    // ---- disc wall-bounce signal: host broadcasts, every client renders the rico burst (and surface sound) itself ---------
    internal void OnHostDiscBounce(Disc disc, Vector2 normal, byte material, float intensity, float vel) {
        if (!NetworkedStart || _session.Role != NetRole.Host || disc == null) return;
        DiscSyncManager ds = _session.DiscSync;
        if (ds == null) return;
        Vector3 pos = disc.transform.position;
        Color c = disc.projectileColor;
        ds.BroadcastDiscBounce(new DiscBounce {
            PosX = pos.x, PosY = pos.y,
            NmX = normal.x, NmY = normal.y,
            ColR = c.r, ColG = c.g, ColB = c.b,
            Intensity = intensity, Vel = vel, Material = material
        });
    }

    private void OnDiscBounce(DiscBounce m) {
        if (!NetworkedStart || _session.Role != NetRole.Client || m == null) return;
        Color color = new Color(m.ColR, m.ColG, m.ColB);
        Vector2 normal = new Vector2(m.NmX, m.NmY);
        Vector3 pos = new Vector3(m.PosX, m.PosY, 0f);
        float intensity = m.Intensity, vel = m.Vel;
        byte material = m.Material;
        ScheduleClientFx(() => {
            GameManager gm = Singleton<GameManager>.Instance;
            if (gm == null) return;
            if (gm.VFXRico != null) {
                var vfx = ObjectPoolExtensions.Spawn(gm.VFXRico, pos, Quaternion.LookRotation(Vector3.forward, normal));
                if (vfx != null) vfx.Emit(color, intensity);
            }
            // The velocity parameter is set on the material's sound event.
            Singleton<AudioManager>.Instance.PlayOneShotAndSetParameterAt(DiscBounceSound(material), "velocity", vel, pos);
        });
    }

    /// <summary>
    /// Values 1 to 4 pick specific surfaces; 0 and every other value fall through to stone.
    /// </summary>
    private static string DiscBounceSound(byte material) => material switch {
        1 => "event:/environment/disc_rico_wood",
        2 => "event:/environment/disc_rico_bamboo",
        3 => "event:/environment/disc_rico_tree",
        4 => "event:/environment/disc_rico_shrub",
        _ => "event:/environment/disc_rico_stone"
    };

    // ---- disc ice sync ------------------------------------------------------------------------------------------------------
    // The host stages cell adds/removes; clients track predicted ice from them and play the cell FX delayed.
    internal void StageCellAdd(byte type, float x, float y, float duration) {
        // Appends without deduplication, so a cell staged twice is held twice.
        _stagedCellAdds.Add(new CellAdd { Type = type, X = x, Y = y, Duration = duration });
    }

    internal void StageCellRemove(byte type, float x, float y, byte radius) {
        _stagedCellRemoves.Add(new CellRemove { Type = type, X = x, Y = y, Radius = radius });
    }

    /// <summary>
    /// Client-only. Ice adds (type 2) are tracked at once, expiring at now plus duration: a
    /// 4-second cell at t=10 expires at 14. Ice removes prune the tracked list immediately. The
    /// cell effects for both adds and removes are deferred.
    /// </summary>
    private void OnCellSync(CellSync m) {
        if (!NetworkedStart || _session.Role != NetRole.Client || m == null) return;
        float now = Time.unscaledTime;
        const byte cellTypeIce = 2;
        foreach (CellAdd add in m.Adds) {
            CellAdd captured = add;
            if (captured.Type == cellTypeIce)
                _predictIce.Add(new PredictIce { X = captured.X, Y = captured.Y, Expiry = now + captured.Duration });
            ScheduleClientFx(() => PlayIceCellAdded(captured));
        }
        foreach (CellRemove remove in m.Removes) {
            CellRemove captured = remove;
            if (captured.Type == cellTypeIce) RemovePredictIceNear(captured.X, captured.Y, captured.Radius);
            ScheduleClientFx(() => PlayIceCellRemoved(captured));
        }
    }

    // The client's replay of a relayed cell, through the same CellManager calls the host captured.
    private static void PlayIceCellAdded(CellAdd add) {
        // Does nothing when no CellManager instance exists.
        Singleton<CellManager>.Instance?.SetCellType((CellManager.CellType)add.Type, add.Duration, new Vector2(add.X, add.Y));
    }

    private static void PlayIceCellRemoved(CellRemove remove) {
        Singleton<CellManager>.Instance?.ExtinguishCellsAt(new Vector2(remove.X, remove.Y), (CellManager.CellType)remove.Type, true, remove.Radius);
    }

    private void RemovePredictIceNear(float x, float y, byte radius) {
        if (_predictIce.Count == 0) return;
        // The radius counts cells plus half a cell, scaled by cellSize. With a cellSize of 0.5,
        // radius 2 covers 1.25 units. Distances are compared squared to avoid a square root.
        float r = (radius + 0.5f) * CellManager.cellSize;
        float r2 = r * r;
        // Walks backwards so RemoveAt doesn't shift entries that haven't been checked yet.
        for (int i = _predictIce.Count - 1; i >= 0; i--) {
            float dx = _predictIce[i].X - x, dy = _predictIce[i].Y - y;
            if (dx * dx + dy * dy <= r2) _predictIce.RemoveAt(i);
        }
    }

    // ---- multi-disc split-burst: only the host spawns the side discs, so the burst position is broadcast for clients to render ---------------------------
    internal void OnHostMultiDiscBurst(Disc disc) {
        // Host-only. Broadcasts only the burst's XY position.
        if (!NetworkedStart || _session.Role != NetRole.Host || disc == null) return;
        DiscSyncManager ds = _session.DiscSync;
        if (ds == null) return;
        Vector3 pos = disc.transform.position;
        ds.BroadcastMultiBurst(new MultiBurstFx { PosX = pos.x, PosY = pos.y });
    }

    /// <summary>
    /// Clients render only the burst sound, at the relayed XY with Z set to 0.
    /// </summary>
    private void OnMultiBurstFx(MultiBurstFx m) {
        if (!NetworkedStart || _session.Role != NetRole.Client || m == null) return;
        float px = m.PosX, py = m.PosY;
        ScheduleClientFx(() => {
            Singleton<AudioManager>.Instance.PlayOneShotAt("event:/powerups/multidisc_burst", new Vector3(px, py, 0f));
        });
    }

    /// <summary>Queue a client-side cosmetic FX to fire once the interpolation delay has passed. Clients
    /// play host cosmetic traffic slightly behind real time so effects line up with the interpolated disc/player motion.
    /// </summary>
    private void ScheduleClientFx(Action play) {
        // A delay of zero or less runs the action at once. Any exception is swallowed so one
        // broken effect can't break the caller. The due time uses the delay in force when the
        // action is scheduled.
        if (play == null) return;
        if (_interpDelay <= 0f) {
            try { play(); } catch { }
            return;
        }
        _pendingFx.Add(new PendingFx { Due = Time.unscaledTime + _interpDelay, Play = play });
    }

    /// <summary>Fire any FX whose delay has elapsed.</summary>
    internal void PumpClientFx() {
        // The index advances only past entries that aren't due yet, because RemoveAt shifts later
        // entries down. An action that schedules new work with a positive delay gets a later due
        // time, so it waits for a later pump.
        if (_pendingFx.Count == 0) return;
        float now = Time.unscaledTime;
        int i = 0;
        while (i < _pendingFx.Count) {
            if (now >= _pendingFx[i].Due) {
                Action act = _pendingFx[i].Play;
                _pendingFx.RemoveAt(i);
                try { act(); } catch { }
            } else i++;
        }
    }

    // ---- disc-deflects-melee clash: authoritative outcome, observed by every client ------------------------------------------
    internal void OnHostMeleeDeflectDisc(Actor swinger, Collider2D discCollider) {
        // Host-only, and only when the swinger is a Player. The direction runs from the swinger to
        // the disc, normalized, and the player id is sent as a byte.
        if (!NetworkedStart || _session.Role != NetRole.Host || swinger == null || discCollider == null) return;
        CombatManager combat = _session.Combat;
        Player swingerPlayer = swinger as Player;
        if (combat == null || swingerPlayer == null) return;
        Vector3 pos = discCollider.transform.position;
        Vector2 dir = ((Vector2)discCollider.transform.position - (Vector2)swinger.transform.position).normalized;
        combat.BroadcastMeleeDeflect(new MeleeDeflectFx {
            Swinger = (byte)swingerPlayer.playerID,
            PosX = pos.x, PosY = pos.y,
            DirX = dir.x, DirY = dir.y
        });
    }

    /// <summary>
    /// The swinger is looked up when the effect fires. It supplies the Z, the colour and the sound
    /// position, falling back to Z 0, white and the hit point when it isn't found.
    /// </summary>
    private void OnMeleeDeflectFx(MeleeDeflectFx m) {
        if (!NetworkedStart || _session.Role != NetRole.Client || m == null) return;
        int swinger = m.Swinger;
        float px = m.PosX, py = m.PosY, dx = m.DirX, dy = m.DirY;
        ScheduleClientFx(() => {
            GameManager gm = Singleton<GameManager>.Instance;
            if (gm == null) return;
            Player swingerPlayer = FindPlayer(swinger);
            float z = swingerPlayer != null ? swingerPlayer.transform.position.z : 0f;
            Vector3 pos = new Vector3(px, py, z);
            Vector3 d = new Vector3(dx, dy, 0f);
            // A near-zero direction (squared length under 1e-6) falls back to straight up, so
            // LookRotation never gets a zero vector.
            Vector3 normal = d.sqrMagnitude > 1e-6f ? d.normalized : Vector3.up;
            Color color = swingerPlayer != null && swingerPlayer.character != null
                ? swingerPlayer.character.Color
                : Color.white;
            if (gm.VFXRico != null) {
                var vfx = ObjectPoolExtensions.Spawn(gm.VFXRico, pos, Quaternion.LookRotation(Vector3.forward, normal));
                if (vfx != null) vfx.Emit(color, 90f);
            }
            if (swingerPlayer != null) EmitClashSpark(swingerPlayer, px, py);
            Singleton<AudioManager>.Instance.PlayOneShotAt(
                "event:/combat/block_disc", swingerPlayer != null ? swingerPlayer.transform.position : pos);
        });
    }

    // ---- evaporate cue: host fans out, every client runs the same Actor.Evaporate timeline ----
    internal void OnHostEvaporate(Player p) {
        // Gated on HostRole rather than a role comparison, then fans out the player's id.
        if (!NetworkedStart || !HostRole || p == null) return;
        _session.Combat?.BroadcastEvaporate(p.playerID);
    }

    /// <summary>
    /// Evaporates the player only if they are still alive when the deferred cue fires, then records
    /// the id in _preEvaporated.
    /// </summary>
    private void OnEvaporateFx(int playerGlobal) {
        if (!NetworkedStart || _session.Role != NetRole.Client) return;
        ScheduleClientFx(() => {
            Player p = FindPlayer(playerGlobal);
            if (p == null || p.actorState != Actor.ActorState.Alive) return;
            p.Evaporate();
            _preEvaporated.Add(playerGlobal);
        });
    }

    /// <summary>
    /// Runs on both roles, keyed by the obstacle's index in the level list; only indices 0 to 255
    /// are sent. The host drops hits with squared force under 1 and sends at most one per obstacle
    /// every 0.25 s: hits at 10.0 and 10.3 both send, while one at 10.2 is dropped. The client only
    /// notes when it wobbled the obstacle itself.
    /// </summary>
    internal void OnWobbleInteract(InteractiveObstacle o, Vector2 force) {
        if (!NetworkedStart || o == null) return;
        Level lvl = _currentLevel;
        if (lvl == null || lvl.allInteractiveObstacles == null) return;
        int idx = lvl.allInteractiveObstacles.IndexOf(o);
        if (idx < 0 || idx > 255) return;
        float now = Time.unscaledTime;
        if (HostRole) {
            // Drop grazing hits (squared force under 1) and throttle per obstacle.
            if (force.sqrMagnitude < 1f) return;
            if (_wobbleSentAt.TryGetValue(idx, out float last) && now - last < 0.25f) return;
            _wobbleSentAt[idx] = now;
            _session.WorldSync?.HostWobble(idx, force.x, force.y);
        } else {
            _wobbleLocalAt[idx] = now;
        }
    }

    private void OnWobbleFx(int index, float forceX, float forceY) {
        if (!NetworkedStart || _session.Role != NetRole.Client) return;
        // A relayed wobble is skipped if this client wobbled the same obstacle within
        // ReviveStreamTimeout. Otherwise it is replayed with ReplayingWobble raised, and the
        // finally block lowers it even if Interact throws.
        if (_wobbleLocalAt.TryGetValue(index, out float t) && Time.unscaledTime - t < ReviveStreamTimeout) return;
        ScheduleClientFx(() => {
            Level lvl = _currentLevel;
            if (lvl == null || lvl.allInteractiveObstacles == null || index >= lvl.allInteractiveObstacles.Count) return;
            InteractiveObstacle o = lvl.allInteractiveObstacles[index];
            if (o != null) {
                ReplayingWobble = true;
                try { o.Interact(new Vector2(forceX, forceY)); }
                finally { ReplayingWobble = false; }
            }
        });
    }

    // ---- dash-slam wall-crash sound, host-cue style ----
    internal void OnPushSlamResolved(Actor pushee) {
        // The host throttles per player id at 0.2 s. Non-player pushees get key −1 and are never
        // throttled. The client logs each local slam's position and time so the relayed copy can
        // be matched.
        if (!NetworkedStart || pushee == null) return;
        Vector3 p = pushee.transform.position;
        if (HostRole) {
            int key;
            Player player = pushee as Player;
            key = player != null ? player.playerID : -1;
            float now = Time.unscaledTime;
            if (key >= 0 && _slamSentAt.TryGetValue(key, out float last) && now - last < 0.2f) return;
            if (key >= 0) _slamSentAt[key] = now;
            _session.Combat?.BroadcastPushSlam(p.x, p.y);
        } else {
            _slamLocal.Add(new Vector2(p.x, p.y));
            _slamLocalAt.Add(Time.unscaledTime);
        }
    }

    private void OnPushSlamFx(float x, float y) {
        if (!NetworkedStart || _session.Role != NetRole.Client) return;
        float now = Time.unscaledTime;
        // Skip fx that was already played locally for the same hit.
        for (int i = _slamLocal.Count - 1; i >= 0; i--) {
            if (now - _slamLocalAt[i] > 0.8f) { _slamLocal.RemoveAt(i); _slamLocalAt.RemoveAt(i); continue; }
            float dx = _slamLocal[i].x - x, dy = _slamLocal[i].y - y;
            if (dx * dx + dy * dy < 9f) return; // 3 world units
        }
        ScheduleClientFx(() => Singleton<AudioManager>.Instance.PlayOneShotAt("event:/combat/dash_slam", new Vector3(x, y, 0f)));
    }

    /// <summary>
    /// Host-only. The owner is sent as 255 when the grenade has none, and mini stays false when
    /// there is no parent disc.
    /// </summary>
    internal void OnHostGrenadeExplode(Grenade g) {
        if (!NetworkedStart || _session.Role != NetRole.Host || g == null) return;
        CombatManager combat = _session.Combat;
        if (combat == null) return;
        Disc disc = g.parentDisc;
        Vector3 pos = g.transform.position;
        // Kind bytes are ExplosionKind: 0 is a plain explosion, 1 is fire and 2 is frost.
        byte kind = 0;
        bool mini = false;
        // Fire takes precedence over freeze.
        if (disc != null) {
            if (EnumExt.HasPowerup(disc.discPowerup, PowerupType.Fire))   kind = (byte)ExplosionKind.Fire;
            else if (EnumExt.HasPowerup(disc.discPowerup, PowerupType.FROST)) kind = (byte)ExplosionKind.Freeze;
            mini = disc.isMiniDisc;
        }
        int owner = g.discOwner != null ? g.discOwner.playerID : 255;
        combat.BroadcastExplosion(owner, pos.x, pos.y, kind, mini);
    }

    /// <summary>
    /// Unlike the other client effects, explosions are not deferred. The prefab is chosen by kind
    /// and spawned one unit toward the camera on Z. isFireExplosion is set after Init.
    /// </summary>
    private void OnExplosionFx(ExplosionFx m) {
        if (!NetworkedStart || _session.Role != NetRole.Client || m == null) return;
        GameManager gm = Singleton<GameManager>.Instance;
        if (gm == null) return;
        ExplosionKind kind = (ExplosionKind)m.Kind;
        Explosion prefab = kind == ExplosionKind.Freeze ? gm.explosionFreezePrefab
            : kind == ExplosionKind.Fire ? gm.explosionFirePrefab : gm.explosionPrefab;
        if (prefab == null) return;
        Vector3 pos = new Vector3(m.PosX, m.PosY, 0f);
        Explosion boom = ObjectPoolExtensions.Spawn(prefab,
            pos + new Vector3(0f, 0f, -1f), Quaternion.identity);
        if (boom == null) return;
        boom.owner = m.Owner != 255 ? FindPlayer(m.Owner) : null;
        gm.activeExplosives.Add(boom.gameObject);
        boom.Init(m.Mini);
        boom.isFireExplosion = false;
        ParticleManager particles = Singleton<ParticleManager>.Instance;
        // Freeze picks its own full or mini effect. Any other mini blast, fire included, gets only
        // the mini explosion. A full blast gets the explosion plus either a burning-disc effect
        // for fire or a hit effect.
        if (kind == ExplosionKind.Freeze) {
            particles.PlayPFX(m.Mini ? PFXType.FREEZE_EXPLOSION_MINI : PFXType.FREEZE_EXPLOSION, pos, null);
        } else if (m.Mini) {
            particles.PlayPFX(PFXType.EXPLOSION_MINI, pos, null);
        } else {
            particles.PlayPFX(PFXType.EXPLOSION, pos, null);
            particles.PlayPFX(kind == ExplosionKind.Fire ? PFXType.BURNING_DISC : PFXType.HIT, pos, null);
        }
    }

    /// <summary>Client-side, once per frame: move each puppet disc to its interpolated snapshot (a little in the past).</summary>
    internal void DiscPaintTick(float dt, float interpDelay) {
        // Client-only. Discs that are inactive, playing out, or have no sample keep their last
        // position.
        if (!NetworkedStart || _session.Role != NetRole.Client) return;
        DiscSyncManager ds = _session.DiscSync;
        if (ds == null) return;
        foreach (KeyValuePair<int, Disc> kv in _puppetDiscs) {
            Disc disc = kv.Value;
            if (disc == null || !disc.gameObject.activeSelf) continue;
            if (_despawningDiscs.ContainsKey(kv.Key)) continue; // played-out disc heading home before being culled
            if (!ds.Sample(kv.Key, dt, interpDelay, out DiscNetState st)) continue; // no updates yet; keep at last spot
            Transform t = disc.transform;
            float z = t.position.z; // stays at the spawned Z; positions only carry XY
            Vector3 target = new Vector3(st.PosX, st.PosY, z);
            bool jumpTeleport = (st.Flags & 16) != 0;
            // HashSet.Add is true only on the first frame the teleport flag appears, so the trail
            // resets once per teleport run. The entry is cleared as soon as the flag drops.
            bool reset = jumpTeleport && _discTrailReset.Add(kv.Key); // local-only trail reset
            if (!jumpTeleport) _discTrailReset.Remove(kv.Key);
            if (reset) DiscRemoveTrail(disc);
            Vector3 prevPos = t.position;
            t.position = target;
            if (reset) DiscAddTrail(disc);
            disc.velocity = new Vector2(st.VelX, st.VelY);
            disc.movement = (Projectile.Movement)st.Movement;
            // Plants are brushed only along ordinary moves, never across a teleport jump. Flags 4
            // and 8 are applied on every frame they are set.
            if (!jumpTeleport) TiltPlantsAlongPuppetDisc(disc, prevPos, target);
            if ((st.Flags & 4) != 0 && disc.DiscOwner != null) MakeDiscNeutral(disc);
            if ((st.Flags & 8) != 0) ArmPuppetGrenade(disc);
        }
        // Playout runs after the paint loop. New puppets are created only afterwards, so they are
        // first painted next tick, having already been placed from a sample in CreatePuppetDisc.
        PlayOutDespawningDiscs(interpDelay);
        CreateReadyDiscs(ds, interpDelay);
        PruneExpiredPredictIce(); // drop predicted ice after its window passes so prediction ends even if no Remove arrives
    }

    /// <summary>
    /// Moves shorter than 0.001 units are ignored. The mask −2 means the layer hasn't been looked
    /// up yet; the result is cached, and a missing Plant layer gives 0, which turns the tilt off
    /// for good.
    /// </summary>
    private void TiltPlantsAlongPuppetDisc(Disc disc, Vector3 prevPos, Vector3 newPos) {
        if ((newPos - prevPos).sqrMagnitude < 1e-6f) return;
        if (_plantTiltMask == -2) {
            int layer = LayerMask.NameToLayer("Plant");
            _plantTiltMask = layer >= 0 ? 1 << layer : 0;
        }
        if (_plantTiltMask == 0) return;
        Collider2D discCollider = disc.GetComponent<Collider2D>();
        if (discCollider == null) return;
        // Hits are capped by the length of _plantTiltHits, and each plant gets the disc's collider
        // even though that collider is disabled.
        int hits = Physics2D.OverlapCircleNonAlloc(newPos, 0.5f, _plantTiltHits, _plantTiltMask);
        for (int i = 0; i < hits; i++) {
            Plant plant = _plantTiltHits[i] != null ? _plantTiltHits[i].GetComponent<Plant>() : null;
            if (plant != null) plant.OnTriggerStay2D(discCollider);
        }
    }

    /// <summary>Slide discs removed while travelling toward their final spot over one interpolation delay, then destroy them.</summary>
    private void PlayOutDespawningDiscs(float interpDelay) {
        // Finished or vanished ids go into a scratch list, since the dictionaries can't change
        // while they are being enumerated. With a 0.1 s delay, 0.05 s elapsed puts the disc
        // halfway. A zero delay finishes on the first pass.
        if (_despawningDiscs.Count == 0) return;
        _discLifecycleScratch.Clear();
        float now = Time.unscaledTime;
        foreach (KeyValuePair<int, DespawnPlayout> kv in _despawningDiscs) {
            int id = kv.Key;
            if (!_puppetDiscs.TryGetValue(id, out Disc disc) || disc == null) {
                _discLifecycleScratch.Add(id);
                continue;
            }
            DespawnPlayout st = kv.Value;
            float frac = interpDelay > 0f ? (now - st.StartTime) / interpDelay : 1f;
            if (frac >= 1f) {
                _discLifecycleScratch.Add(id);
                continue;
            }
            disc.transform.position = Vector3.Lerp(st.Start, DespawnEnd(st), frac);
        }
        for (int i = 0; i < _discLifecycleScratch.Count; i++) {
            int id = _discLifecycleScratch[i];
            if (_puppetDiscs.TryGetValue(id, out Disc disc)) {
                _puppetDiscs.Remove(id);
                if (disc != null) {
                    if (_despawningDiscs.TryGetValue(id, out DespawnPlayout st))
                        disc.transform.position = DespawnEnd(st);
                    DestroyPuppetDisc(disc);
                }
            }
            _despawningDiscs.Remove(id);
            _log?.Invoke($"[Disc] client -puppet net{id} (played out)");
        }
    }

    /// <summary>
    /// A caught disc ends at the owner's current XY but keeps the Z it started at; any other disc
    /// ends at the fixed snapshot.
    /// </summary>
    private static Vector3 DespawnEnd(DespawnPlayout st) {
        if (st.Owner != null)
            return new Vector3(st.Owner.transform.position.x, st.Owner.transform.position.y, st.Start.z);
        return st.End;
    }

    /// <summary>
    /// Reuses the same scratch list as the playout, which is safe because the two run one after the
    /// other. A spawn stays pending if creation fails.
    /// </summary>
    private void CreateReadyDiscs(DiscSyncManager ds, float interpDelay) {
        if (_pendingDiscSpawn.Count == 0) return;
        _discLifecycleScratch.Clear();
        foreach (KeyValuePair<int, PendingDiscSpawn> kv in _pendingDiscSpawn)
            if (ds.IsReadyToShow(kv.Key, interpDelay))
                _discLifecycleScratch.Add(kv.Key);
        for (int i = 0; i < _discLifecycleScratch.Count; i++) {
            int id = _discLifecycleScratch[i];
            if (_pendingDiscSpawn.TryGetValue(id, out PendingDiscSpawn spawn) && CreatePuppetDisc(id, spawn, interpDelay))
                _pendingDiscSpawn.Remove(id);
        }
    }

    /// <summary>
    /// Drops predicted ice once its expiry passes, walking backwards so removals don't skip
    /// entries.
    /// </summary>
    private void PruneExpiredPredictIce() {
        if (_predictIce.Count == 0) return;
        float now = Time.unscaledTime;
        for (int i = _predictIce.Count - 1; i >= 0; i--)
            if (now >= _predictIce[i].Expiry) _predictIce.RemoveAt(i);
    }
}
