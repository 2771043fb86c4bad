/*
 * Keeps networked match state in step between host and clients for weather, lightning, teleportal
 * flashes and decoys, and wires the session's sync managers to the adapter's handlers. The host
 * reads local game objects, broadcasts compact state through the session's sync managers, and
 * validates client requests. Clients apply what arrives: they replay lightning, flash portals and
 * drive puppet decoys from sampled snapshots. OnRoleChanged is the hub: with a roster it
 * subscribes each newly seen manager once, and without one it unwinds the networked match.
 * OnMatchStarting resets per-match fields, adopts host settings, forces replay recording on and
 * seeds the lobby from the roster.
 */
using System;
using System.Collections.Generic;
using BoomOnline.Slots;
using UnityEngine;

namespace BoomOnline.Game
{
    public sealed partial class GameAdapter
    {
        /// <summary>
        /// Switches a level to daytime: runs the reflected ambient-light method with no arguments,
        /// enables the day lighting rig, disables the night rig and clears the dark-level flag. A
        /// null level is ignored, and each rig is touched only if present.
        /// </summary>
        private void ApplyDay(Level lvl)
        {
            if (lvl == null) return;
            SetAmbientLightMethod?.Invoke(lvl, null);
            if (lvl.lightingRigDay != null) lvl.lightingRigDay.SetActive(true);
            if (lvl.lightingRigNight != null) lvl.lightingRigNight.SetActive(false);
            lvl.isDarkLevel = false;
        }

        /// <summary>
        /// Host-only entry point that asks world sync to broadcast a lightning strike; on clients
        /// or offline it does nothing.
        /// </summary>
        internal void OnHostLightning()
        {
            if (!NetworkedStart || _session.Role != NetRole.Host) return;
            _session.WorldSync?.HostLightning();
        }

        /// <summary>
        /// Client-side replay of a host lightning strike. The reflected strike method is invoked on
        /// the current level, and its result is started as a coroutine on that level only when it
        /// returns an enumerator.
        /// </summary>
        private void OnLightningReceived()
        {
            if (!NetworkedStart || _session.Role != NetRole.Client) return;
            if (_currentLevel == null || LightningStrikeMethod == null) return;
            if (LightningStrikeMethod.Invoke(_currentLevel, null) is System.Collections.IEnumerator routine)
                _currentLevel.StartCoroutine(routine);
        }

        /// <summary>
        /// Toggles forced night for testing. Off the host it logs and returns the unchanged current
        /// value, so callers can see the request had no effect.
        /// </summary>
        public bool DebugSetForceNight(bool on)
        {
            if (!NetworkedStart || _session.Role != NetRole.Host)
            {
                _log?.Invoke("[Weather] dev force-night must be set on the HOST");
                return _forceNight;
            }
            // The flag is stored even when the level has no night rig; in that case lighting is
            // left alone and nothing is broadcast.
            _forceNight = on;
            if (_currentLevel != null && _currentLevel.lightingRigNight != null)
            {
                if (on) ApplyNight(_currentLevel, true);
                else   ApplyDay(_currentLevel);
                // Records the state the host last broadcast so ResyncWeatherTo can resend it to a
                // connection later.
                _hostWeatherNight = on;
                _session.WorldSync?.HostWeather(on);
            }
            _log?.Invoke($"[Weather] dev force-night={on}");
            return on;
        }

        public bool DebugGetForceNight() => _forceNight;

        /// <summary>
        /// Sends the host's last broadcast weather to a single connection, so that peer matches the
        /// host without a full rebroadcast.
        /// </summary>
        internal void ResyncWeatherTo(int conn)
        {
            if (!NetworkedStart || _session.Role != NetRole.Host) return;
            _session.WorldSync?.SendWeather(conn, _hostWeatherNight);
        }

        /// <summary>
        /// Portals are identified across peers by their position in the current level's
        /// allTeleportals array. The lookup returns null when there is no level manager or no
        /// loaded level.
        /// </summary>
        private static Teleportal[] AllTeleportals()
        {
            LevelManager lm = Singleton<LevelManager>.Instance;
            return lm != null && lm.level != null ? lm.level.allTeleportals : null;
        }

        /// <summary>
        /// Returns -1 when the array or portal is missing, or when the portal is not in the array.
        /// </summary>
        private static int TeleportalIndexOf(Teleportal t)
        {
            Teleportal[] all = AllTeleportals();
            return all == null || t == null ? -1 : Array.IndexOf(all, t);
        }

        /// <summary>
        /// Out-of-range indices yield null, so a bad index from the network cannot throw here.
        /// </summary>
        private static Teleportal TeleportalByIndex(int idx)
        {
            Teleportal[] all = AllTeleportals();
            return all == null || idx < 0 || idx >= all.Length ? null : all[idx];
        }

        /// <summary>
        /// Announces that a player or decoy went through a portal. The actor's character colour is
        /// sent, with white as the fallback, and the source id is 255 for anything that is not a
        /// Player.
        /// </summary>
        internal void OnActorTeleported(Actor actor, Teleportal portal)
        {
            if (!NetworkedStart || actor == null || portal == null) return;
            int idx = TeleportalIndexOf(portal);
            // A portal outside the level's array has no shared index and cannot be announced.
            if (idx < 0) return;
            Color c = actor.character != null ? actor.character.Color : Color.white;
            int pid = actor is Player tp ? tp.playerID : 255;
            _session.WorldSync?.BroadcastTeleportalUsed(idx,
                c.r, c.g, c.b, pid);
            // Starts a three-tick teleport countdown keyed by playerID. For decoys, DecoyTick
            // consumes it and sets flag 8 on the next three snapshots.
            if (actor is Player pt) _playerTeleportTicks[pt.playerID] = 3;
            else if (actor is Decoy dt) _decoyTeleportTicks[dt.playerID] = 3;
            _log?.Invoke($"[Teleportal] {(HostRole ? "host" : "client")} {(actor is Player ? "player " + pid : "decoy")} via {idx}");
        }

        /// <summary>
        /// Announces a disc passing through a portal, using the projectile's colour and source 255.
        /// Because of 255, clients never skip the flash as one of their own.
        /// </summary>
        internal void OnDiscTeleported(Projectile proj, Teleportal portal)
        {
            if (!NetworkedStart || proj == null || portal == null) return;
            int idx = TeleportalIndexOf(portal);
            if (idx < 0) return;
            Color c = proj.projectileColor;
            _session.WorldSync?.BroadcastTeleportalUsed(idx, c.r, c.g, c.b, 255);
            // Only discs the host is tracking have a network id; the teleport countdown is keyed
            // by that id.
            if (proj is Disc dt && _hostDiscs.TryGetValue(dt, out ushort did)) _discTeleportTicks[did] = 3;
            _log?.Invoke($"[Teleportal] host disc via {idx}");
        }

        /// <summary>
        /// Handles a portal-use message. The host flashes locally and rebroadcasts the same payload
        /// to every peer. A client flashes unless the source is one of its own local players.
        /// </summary>
        private void OnTeleportalUsed(int portalIndex, float r, float g, float b, int source)
        {
            if (!NetworkedStart) return;
            Color col = new Color(r, g, b);
            if (HostRole)
            {
                FlashTeleportal(portalIndex, col);
                _session.WorldSync?.BroadcastTeleportalUsed(portalIndex, r, g, b, source);
                return;
            }
            RosterManager roster = _session.Roster;
            // Source 255 marks a decoy or disc, so such flashes always play on clients.
            if (source != 255 && roster != null && roster.IsLocal(source)) return;
            FlashTeleportal(portalIndex, col);
        }

        /// <summary>
        /// Flashes both the entry portal and its exit in the user's colour. An unknown index does
        /// nothing.
        /// </summary>
        private void FlashTeleportal(int portalIndex, Color col)
        {
            Teleportal portal = TeleportalByIndex(portalIndex);
            if (portal == null) return;
            portal.Flash(col);
            if (portal.exit != null) portal.exit.Flash(col);
        }

        /// <summary>
        /// True only while OnDecoyDespawned is replaying a puppet's death, so other code can tell a
        /// replayed death from a local one.
        /// </summary>
        internal bool ReplayingDecoyDeath => _replayingDecoyDeath;

        /// <summary>
        /// Host snapshot pass: each active decoy's position, z-rotation, velocity and state bits go
        /// into the decoy sync buffer, which is flushed once at the end. It is skipped when there
        /// are no peers.
        /// </summary>
        internal void DecoyTick()
        {
            if (!NetworkedStart || _session.Role != NetRole.Host || _session.PeerCount == 0) return;
            DecoySyncManager ds = _session.DecoySync;
            GameManager gm = Singleton<GameManager>.Instance;
            if (ds == null || gm == null || gm.activeDecoys == null) return;
            List<Decoy> decoys = gm.activeDecoys;
            // At most 255 decoys are sent per tick, matching the byte-sized Owner field.
            for (int i = 0; i < decoys.Count && i < 255; i++)
            {
                Decoy d = decoys[i];
                if (d == null) continue;
                Vector3 p = d.transform.position;
                // Bit layout: 1 dashing, 2 shielded, 4 hidden, 8 recently teleported. For example,
                // a dashing, hidden decoy sends 1|4 = 5.
                byte flags = 0;
                if (d.IsDashing)  flags |= 1;
                if (d.IsShielded) flags |= 2;
                if (d.IsHidden)   flags |= 4;
                // Counts the teleport countdown down once per tick and drops it at zero. Starting
                // from 3, flag 8 is sent on three ticks (3→2, 2→1, 1→removed).
                if (_decoyTeleportTicks.TryGetValue(d.playerID, out int tpTicks) && tpTicks > 0)
                {
                    flags |= 8;
                    if (tpTicks - 1 <= 0) _decoyTeleportTicks.Remove(d.playerID);
                    else _decoyTeleportTicks[d.playerID] = tpTicks - 1;
                }
                ds.HostStore(new DecoyNetState
                {
                    Owner = (byte)d.playerID,
                    PosX = p.x, PosY = p.y, Rot = d.transform.rotation.eulerAngles.z,
                    VelX = d.velocity.x, VelY = d.velocity.y, Flags = flags,
                });
            }
            ds.Flush();
        }

        /// <summary>
        /// Client paint pass. Each puppet decoy is moved to an interpolated sample from the buffer,
        /// using the frame delta and interpolation delay. Puppets with no sample yet keep their
        /// last pose.
        /// </summary>
        internal void DecoyPaintTick(float dt, float interpDelay)
        {
            if (!NetworkedStart || _session.Role != NetRole.Client) return;
            DecoySyncManager ds = _session.DecoySync;
            if (ds == null) return;
            foreach (KeyValuePair<int, Decoy> entry in _puppetDecoys)
            {
                Decoy d = entry.Value;
                if (d == null) continue;
                if (!ds.Sample(entry.Key, dt, interpDelay, out DecoyNetState s)) continue;
                Transform t = d.transform;
                // The local z is kept because snapshots carry only x and y.
                float z = t.position.z;
                t.position = new Vector3(s.PosX, s.PosY, z);
                t.rotation = Quaternion.Euler(0f, 0f, s.Rot);
                d.velocity = new Vector2(s.VelX, s.VelY);
                var ch = d.character;
                // Animation speed is the velocity magnitude over 11, capped at 2. For example,
                // velocity (11,0) gives 1 and (33,0) gives 3, which is clamped to 2.
                if (ch != null && ch.anim != null) { float spd = new Vector2(s.VelX, s.VelY).magnitude / 11f; ch.anim.SetFloat("MoveSpeed", spd > 2f ? 2f : spd); }
                // The dash state is written through the reflected field accessor, as the field
                // cannot be set directly here.
                DashFlagRef.Invoke(d) = (s.Flags & 1) != 0;
                bool sh = (s.Flags & 2) != 0;
                // Shield and hidden are assigned only when they change, so property setters do not
                // run every frame.
                if (d.IsShielded != sh) d.IsShielded = sh;
                bool hid = (s.Flags & 4) != 0;
                if (d.IsHidden != hid) d.IsHidden = hid;
            }
        }

        /// <summary>
        /// Host-side hook after a decoy is created. It assumes the new decoy is the last entry in
        /// activeDecoys and announces its spawn position for the owner.
        /// </summary>
        internal void OnHostDecoyCreated(GameManager gm, Player owner)
        {
            if (!NetworkedStart || _session.Role != NetRole.Host || gm == null || owner == null) return;
            List<Decoy> list = gm.activeDecoys;
            if (list == null || list.Count == 0) return;
            Decoy d = list[list.Count - 1];
            if (d == null) return;
            Vector3 p = d.transform.position;
            _session.DecoySync?.HostSpawn(owner.playerID, p.x, p.y);
            _log?.Invoke($"[Decoy] host +spawn owner {owner.playerID}");
        }

        /// <summary>
        /// Client-side hook: the client does not spawn a networked decoy itself but asks the host
        /// to, by owner id.
        /// </summary>
        internal void ReportDecoySpawn(Player owner)
        {
            if (!NetworkedStart || _session.Role != NetRole.Client || owner == null) return;
            _session.DecoySync?.SendSpawnRequest(owner.playerID);
            _log?.Invoke($"[Decoy] client report owner {owner.playerID}");
        }

        /// <summary>
        /// Host validation of a client decoy request. The player must exist, must not have made a
        /// decoy yet, and must hold the Decoy powerup.
        /// </summary>
        private void OnDecoySpawnRequest(int owner)
        {
            if (!NetworkedStart || _session.Role != NetRole.Host) return;
            Player p = FindPlayer(owner);
            if (p == null || p.hasCreatedDecoy) return;
            if (!p.activePowerup.HasPowerup(PowerupType.Decoy)) return;
            // The flag is set before CreateDecoy so a repeated request for the same player is
            // refused.
            p.hasCreatedDecoy = true;
            Singleton<GameManager>.Instance?.CreateDecoy(p);
        }

        /// <summary>
        /// Builds a client puppet for a host decoy. A second spawn for the same owner is ignored
        /// because puppets are keyed by owner.
        /// </summary>
        private void OnDecoySpawned(int owner, float x, float y)
        {
            if (!NetworkedStart || _session.Role != NetRole.Client) return;
            if (_puppetDecoys.ContainsKey(owner)) return;
            Player p = FindPlayer(owner);
            GameManager gm = Singleton<GameManager>.Instance;
            if (p == null || gm == null) return;
            // The decoy is made with the normal game path, then taken from the end of activeDecoys
            // and turned into a puppet.
            gm.CreateDecoy(p);
            List<Decoy> list = gm.activeDecoys;
            if (list == null || list.Count == 0) return;
            Decoy d = list[list.Count - 1];
            if (d == null) return;
            NeuterPuppetDecoy(d, x, y);
            _puppetDecoys[owner] = d;
            _log?.Invoke($"[Decoy] client +puppet owner {owner}");
        }

        /// <summary>
        /// Turns a locally created decoy into a display-only puppet. It adds a marker component,
        /// disables the AI, input, every 2D collider and interpolation (inactive children
        /// included), then places it at the host's x,y, keeping z.
        /// </summary>
        private static void NeuterPuppetDecoy(Decoy decoy, float x, float y)
        {
            decoy.gameObject.AddComponent<RemoteDecoyMarker>();
            DecoyAI ai = decoy.GetComponent<DecoyAI>();
            if (ai != null) ai.enabled = false;
            DecoyInput input = decoy.GetComponent<DecoyInput>();
            if (input != null) input.enabled = false;
            foreach (var col in decoy.GetComponentsInChildren<Collider2D>(true)) col.enabled = false;
            foreach (var tr in decoy.GetComponentsInChildren<InterpolatedTransform>(true)) tr.enabled = false;
            Transform t = decoy.transform;
            t.position = new Vector3(x, y, t.position.z);
        }

        /// <summary>
        /// Host tells clients that a decoy died, keyed by its owner's playerID.
        /// </summary>
        internal void OnHostDecoyDied(Decoy decoy)
        {
            if (!NetworkedStart || _session.Role != NetRole.Host || decoy == null) return;
            _session.DecoySync?.HostDespawn(decoy.playerID);
            _log?.Invoke($"[Decoy] host -die owner {decoy.playerID}");
        }

        /// <summary>
        /// Client handling of a host despawn. The snapshot buffer is released first, even when no
        /// puppet exists for that owner.
        /// </summary>
        private void OnDecoyDespawned(int owner)
        {
            if (!NetworkedStart || _session.Role != NetRole.Client) return;
            _session.DecoySync?.ReleaseBuffer(owner);
            if (!_puppetDecoys.TryGetValue(owner, out Decoy d)) return;
            _puppetDecoys.Remove(owner);
            if (d == null) return;
            // The flag is raised only for the Die call, and the finally block clears it even if
            // Die throws.
            _replayingDecoyDeath = true;
            try { d.Die(Actor.DeathType.Expire); }
            finally { _replayingDecoyDeath = false; }
            // If Die left the object active, the puppet is cleaned up by hand: removed from
            // activeDecoys, dropped as a camera target and recycled.
            if (d != null && d.gameObject != null && d.gameObject.activeSelf)
            {
                GameManager gm = Singleton<GameManager>.Instance;
                if (gm != null && gm.activeDecoys != null) gm.activeDecoys.Remove(d);
                RemovePuppetCameraTarget(d.transform, 1.5f);
                d.gameObject.Recycle();
            }
            _log?.Invoke($"[Decoy] client -puppet owner {owner}");
        }

        /// <summary>
        /// Recycles every puppet decoy and drops its camera target at once (0 delay), then clears
        /// teleport countdowns and all snapshot buffers.
        /// </summary>
        private void ClearDecoys()
        {
            foreach (KeyValuePair<int, Decoy> kv in _puppetDecoys)
            {
                Decoy d = kv.Value;
                if (d != null && d.gameObject != null) { RemovePuppetCameraTarget(d.transform, 0f); d.gameObject.Recycle(); }
            }
            _puppetDecoys.Clear();
            _decoyTeleportTicks.Clear();
            _session.DecoySync?.ClearBuffers();
        }

        /// <summary>
        /// With a null roster the session has ended, so the networked match is torn down. Otherwise
        /// handlers are attached to any manager instance not yet recorded.
        /// </summary>
        private void OnRoleChanged(NetRole role)
        {
            RosterManager r = _session.Roster;
            if (r == null)
            {
                // QuitAbandonedMatch and UnseedLobby return early unless NetworkedStart is set, so
                // they must run before it is cleared below.
                QuitAbandonedMatch();
                UnseedLobby();
                // Clearing the recorded instances means a manager that appears in a later session
                // gets its handlers attached again.
                _subscribed = null;
                _combatSub = null;
                _discSub = null;
                _powerupSub = null;
                _worldSub = null;
                _decoySub = null;
                _flowSub = null;
                NetworkedStart = false;
                _pendingFlowCues.Clear();
                _resumePendingConns.Clear();
                _resumeMatchIndex = -1;
                _resumeRoundNumber = -1;
                _pendingLoadouts = null;
                _pendingResumeScores = null;
                _gateRound = -1;
                _gateTitles = null;
                _goRound = -1;
                _releasedRound = -1;
                _armsByConn.Clear();
                RestoreRecordReplays();
                ClearDiscs();
                ClearPowerups();
                ClearWorld();
                ClearDecoys();
                ClearReviveState();
                return;
            }
            // Comparing references means each manager instance gets its handlers once; role
            // changes with the same instances add no duplicates.
            if (!object.ReferenceEquals(r, _subscribed))
            {
                _subscribed = r;
                r.MatchStarting += OnMatchStarting;
                r.MachineReclaimed += OnMachineReclaimed;
            }
            CombatManager cm = _session.Combat;
            if (cm != null && !object.ReferenceEquals(cm, _combatSub))
            {
                _combatSub = cm;
                cm.KillReceived         += OnKillReceived;
                cm.SwingReceived        += OnSwingReceived;
                cm.SwingFxReceived      += OnSwingFx;
                cm.ClashReceived        += OnClashReceived;
                cm.DisarmReceived       += OnDisarmFx;
                cm.ShieldFxReceived     += OnShieldFx;
                cm.MeleeDeflectReceived += OnMeleeDeflectFx;
                cm.ExplosionReceived    += OnExplosionFx;
                cm.ReviveTickReceived   += OnReviveTick;
                cm.PlayerAliveReceived  += OnPlayerAlive;
                cm.EvaporateReceived    += OnEvaporateFx;
                cm.PushSlamReceived     += OnPushSlamFx;
                cm.FallStartedReceived  += OnFallStarted;
                cm.TauntReceived        += OnTaunt;
                cm.SkullReceived        += OnSkull;
            }
            DiscSyncManager ds = _session.DiscSync;
            if (ds != null && !object.ReferenceEquals(ds, _discSub))
            {
                _discSub = ds;
                ds.ThrowReceived   += OnThrowReceived;
                ds.DiscAdded       += OnDiscAdded;
                ds.DiscRemoved     += OnDiscRemoved;
                ds.DiscCountReceived += OnDiscCount;
                ds.ImpactReceived  += OnDiscImpact;
                ds.BounceReceived  += OnDiscBounce;
                ds.CellsReceived   += OnCellSync;
                ds.MultiBurstReceived += OnMultiBurstFx;
                ds.TeleportReceived += OnTeleportReceived;
            }
            PowerupSyncManager ps = _session.PowerupSync;
            if (ps != null && !object.ReferenceEquals(ps, _powerupSub))
            {
                _powerupSub = ps;
                ps.PowerupAdded        += OnPowerupAdded;
                ps.PowerupCollectedReceived += OnPowerupCollected;
                ps.PowerupRemoved      += OnPowerupRemoved;
                ps.SpawnRequestReceived += OnPowerupSpawnRequest;
            }
            WorldSyncManager ws = _session.WorldSync;
            if (ws != null && !object.ReferenceEquals(ws, _worldSub))
            {
                _worldSub = ws;
                ws.FloorFellReceived    += OnFloorFell;
                ws.ObstacleHitReceived  += OnObstacleHit;
                ws.PlantCutReceived     += OnPlantCut;
                ws.WobbleReceived       += OnWobbleFx;
                ws.FloorStatesReceived  += OnFloorStates;
                ws.SwitchActivatedReceived += OnSwitchActivated;
                ws.ShrinkBoundsReceived += OnShrinkBoundsReceived;
                ws.ShrinkTickReceived   += OnShrinkTick;
                ws.ShrinkStopReceived   += OnShrinkStop;
                ws.WeatherReceived      += OnWeatherReceived;
                ws.LightningReceived    += OnLightningReceived;
                ws.TeleportalUsedReceived += OnTeleportalUsed;
            }
            DecoySyncManager dc = _session.DecoySync;
            if (dc != null && !object.ReferenceEquals(dc, _decoySub))
            {
                _decoySub = dc;
                dc.SpawnRequestReceived += OnDecoySpawnRequest;
                dc.DecoySpawnedReceived += OnDecoySpawned;
                dc.DecoyDespawnedReceived += OnDecoyDespawned;
            }
            MatchFlowManager mf = _session.MatchFlow;
            if (mf != null && !object.ReferenceEquals(mf, _flowSub))
            {
                _flowSub = mf;
                mf.RoundEndReceived += OnRoundEndReceived;
                mf.RoundStartReceived += OnRoundStartReceived;
                mf.MatchEndReceived += OnMatchEndReceived;
                mf.RematchReceived  += OnRematchReceived;
                mf.MatchQuitReceived += OnMatchQuitReceived;
                mf.MatchQuitToLobbyReceived += OnMatchQuitToLobbyReceived;
                mf.MatchPlaylistReceived += OnMatchPlaylistReceived;
                mf.MatchResumeReceived += OnMatchResumeReceived;
                mf.PowerLoadoutsReceived += OnPowerLoadoutsReceived;
                mf.MatchAwardsReceived  += OnMatchAwards;
                mf.RoundArmReceived     += OnRoundArmReceived;
                mf.RoundGoReceived      += OnRoundGoReceived;
            }
        }

        /// <summary>
        /// Leaves a match whose session ended. If the game is already at the stock menu, nothing is
        /// done. During loading the load is aborted first, and the quit waits in a coroutine.
        /// </summary>
        private void QuitAbandonedMatch()
        {
            if (!NetworkedStart) return;
            UIManager ui = Singleton<UIManager>.Instance;
            if (ui == null) return;
            UIMenuBase stockMenu = ui.GetMenu(UIMenuBase.MenuType.Stock);
            if (stockMenu != null && ui.GetCurrentMenu() == stockMenu) return;
            GameManager gm = Singleton<GameManager>.Instance;
            if (gm != null && gm.gameState == GameManager.GameState.Loading)
            {
                gm.abortLoading = true;
                ui.StartCoroutine(QuitAbandonedAfterLoadAborts(ui, gm));
                _log?.Invoke("[MatchFlow] session ended mid-load — aborting the load before quitting");
                return;
            }
            _clientAdvancing = true;
            DismissClientUnlockReveal();
            ui.QuitMatch();
            _log?.Invoke("[MatchFlow] session ended mid-match — returned to the main menu");
        }

        /// <summary>
        /// Yields a frame at a time while the abort is still pending and the game is still loading,
        /// then clears the abort flag. It quits unless the stock menu is already showing.
        /// </summary>
        private System.Collections.IEnumerator QuitAbandonedAfterLoadAborts(UIManager ui, GameManager gm)
        {
            while (gm.abortLoading && gm.gameState == GameManager.GameState.Loading) yield return null;
            gm.abortLoading = false;
            UIMenuBase stockMenu = ui.GetMenu(UIMenuBase.MenuType.Stock);
            if (stockMenu != null && ui.GetCurrentMenu() == stockMenu) yield break;
            _clientAdvancing = true;
            DismissClientUnlockReveal();
            ui.QuitMatch();
            _log?.Invoke("[MatchFlow] aborted load wound down — returned to the main menu");
        }

        /// <summary>
        /// Restores the lobby slots the networked start seeded. Each slot briefly gets the
        /// Character under it so the reflected model setter can be called with null. Character and
        /// input bindings are then cleared and all players reset.
        /// </summary>
        private void UnseedLobby()
        {
            if (!NetworkedStart) return;
            UIManager ui = Singleton<UIManager>.Instance;
            UIMenuLobby lobby = ui != null ? ui.GetMenu(UIMenuBase.MenuType.Lobby) as UIMenuLobby : null;
            if (lobby == null || lobby.uiPlayers == null) return;
            for (int i = 0; i < lobby.uiPlayers.Length; i++)
            {
                UILobbyPlayer s = lobby.uiPlayers[i];
                if (s == null) continue;
                Character c = s.GetComponentInChildren<Character>(true);
                s.character = c;
                if (c != null && SetCharacterModelMethod != null)
                    SetCharacterModelMethod.Invoke(s, new object[] { null });
                s.character = null;
                s.rewiredPlayer = null;
            }
            lobby.ResetAllPlayers();
            _log?.Invoke("[Adapter] lobby un-seeded — stock slot state restored");
        }

        /// <summary>
        /// Puts back the user's recordReplays value saved in OnMatchStarting, only if it was
        /// overridden, and marks it restored so a second call changes nothing.
        /// </summary>
        private void RestoreRecordReplays()
        {
            if (!_recordReplaysOverridden) return;
            SettingsManager s = Singleton<SettingsManager>.Instance;
            if (s != null && s.GameOptions != null)
                s.GameOptions.recordReplays = _savedRecordReplays;
            _recordReplaysOverridden = false;
        }

        /// <summary>
        /// Runs on every peer when the roster starts a match. Slots are held when a peer leaves,
        /// level and spawn seed are taken from the message, and all per-round and resume
        /// bookkeeping is reset.
        /// </summary>
        private void OnMatchStarting(MatchStart msg)
        {
            NetworkedStart = true;
            if (_session.Roster != null) _session.Roster.HoldSlotsOnPeerLeft = true;
            LevelIndex = msg.LevelIndex;
            _currentSpawnSeed = msg.SpawnSeed;
            _trapFloors = null;
            _plants = null;
            _recallHoldLatch.Clear();
            _throwArmLatch.Clear();
            _ownRecallHold.Clear();
            _pendingHostPlaylist = null;
            _resumeMatchIndex = -1;
            _resumeRoundNumber = -1;
            _pendingLoadouts = null;
            _pendingResumeScores = null;
            _resumePendingConns.Clear();
            _gateRound = -1;
            _gateTitles = null;
            _goRound = -1;
            _releasedRound = -1;
            _armsByConn.Clear();
            _pendingFlowCues.Clear();
            ClearReviveState();

            SettingsManager sm = Singleton<SettingsManager>.Instance;
            sm.matchType = (SettingsManager.MatchType)msg.MatchType;
            sm.teamMatch = msg.TeamMatch;
            ApplyHostMatchSettings(msg, sm);
            // The original value is saved only on the first override. A later match start would
            // otherwise save the forced true and lose the user's setting.
            if (!_recordReplaysOverridden && sm.GameOptions != null)
            {
                _savedRecordReplays = sm.GameOptions.recordReplays;
                sm.GameOptions.recordReplays = true;
                _recordReplaysOverridden = true;
            }
            // The lobby must be seeded before the close coroutine runs, which waits for the match
            // to start from those slots.
            SeedLobby();
            _log?.Invoke($"[Adapter] networked match start (level {msg.LevelIndex}, type {msg.MatchType})");
            UIManager ui = Singleton<UIManager>.Instance;
            ui.StartCoroutine(ui.WaitForMatchStartThenClose(null, false));
        }

        /// <summary>
        /// Clients copy the host's match rules from the start message so all peers play by the same
        /// settings; the host keeps its own.
        /// </summary>
        private void ApplyHostMatchSettings(MatchStart msg, SettingsManager settings)
        {
            if (HostRole || settings == null) return;
            MatchSettings ms = settings.MatchSettings;
            if (ms != null)
            {
                ms.edgeProtection          = msg.EdgeProtection;
                ms.dashDisarmsOpponents    = msg.DashDisarms;
                ms.discsHaveKnockback      = msg.DiscKnockback;
                ms.homingEnabled           = msg.Homing;
                ms.canThrowDiscs           = msg.CanThrowDiscs;
                ms.canRetrieveDiscs        = msg.CanRetrieveDiscs;
                ms.friendlyFire            = msg.FriendlyFire;
                ms.victoryConditionDeathMatch = (VictoryCondition)msg.VictoryDeathMatch;
                ms.victoryConditionTeamUp  = (VictoryCondition)msg.VictoryTeamUp;
                ms.teamRevives             = msg.TeamRevives;
                ms.deadDiscsArePublic      = msg.DeadDiscsArePublic;
            }
            settings.matchScoreGoal = msg.MatchScoreGoal;
            _log?.Invoke(string.Format("[MatchFlow] client adopted host settings (throw={0} recall={1} edge={2} dash={3} ff={4} knock={5} homing={6} goal={7} revives={8} deadDiscs={9})",
                msg.CanThrowDiscs, msg.CanRetrieveDiscs, msg.EdgeProtection, msg.DashDisarms,
                msg.FriendlyFire, msg.DiscKnockback, msg.Homing, msg.MatchScoreGoal,
                msg.TeamRevives, msg.DeadDiscsArePublic));
        }

        /// <summary>
        /// Fills lobby slot i from roster slot i. Empty roster slots become NotConnected, and the
        /// rest become Ready, human or computer, with team, character and a local input player when
        /// the slot is local. Example: two humans, one bot and one empty slot set numPlayers 2 and
        /// numBots 1.
        /// </summary>
        private void SeedLobby()
        {
            UIMenuLobby lobby = Singleton<UIManager>.Instance.GetMenu(UIMenuBase.MenuType.Lobby) as UIMenuLobby;
            if (lobby == null) { _log?.Invoke("[Adapter] no lobby menu; cannot seed roster"); return; }
            Character[] ctemplates = Singleton<GameManager>.Instance.characters;
            int people = 0, bots = 0;
            for (int i = 0; i < lobby.uiPlayers.Length; i++)
            {
                UILobbyPlayer s = lobby.uiPlayers[i];
                Slot slot = _session.Roster.Get(i);
                if (slot == null) { s.readyState = UILobbyPlayer.ReadyState.NotConnected; continue; }
                s.playerID = i;
                s.playerType = slot.Type == SlotType.Bot ? PlayerType.Computer : PlayerType.Human;
                s.team = slot.Team;
                // The first template is the fallback when no template's characterType matches the
                // slot's character value.
                Character c = ctemplates[0];
                bool matched = false;
                for (int t = 0; t < ctemplates.Length; t++)
                    if ((int)ctemplates[t].characterType == slot.Character) { c = ctemplates[t]; matched = true; break; }
                if (!matched)
                    _log?.Invoke($"[Adapter] seed: no character template for flag {slot.Character} (slot g{i}) — using fallback");
                s.character = c;
                s.rewiredPlayer = _session.Roster.IsLocal(i) ? Rewired.ReInput.players.GetPlayer(_session.Roster.LocalOf(i)) : null;
                s.readyState = UILobbyPlayer.ReadyState.Ready;
                if (slot.Type == SlotType.Bot) bots++; else people++;
            }
            SettingsManager sm = Singleton<SettingsManager>.Instance;
            sm.numPlayers = people;
            sm.numBots = bots;
        }

        /// <summary>
        /// An enumerator that ends at once, usable where a coroutine is required but there is
        /// nothing to run.
        /// </summary>
        internal static System.Collections.IEnumerator NoOpRoutine() { yield break; }
    }
}
