/*
 * Keeps networked discs, powerups and world state in step for a round, and drives test automation
 * for local players. A block of static reflection handles reaches private fields and methods of
 * the game's actor, level, disc and menu types so the rest of the class can read or invoke them.
 * On a client, PredictPickupTick hides a lying puppet disc and raises the owner's disc count at
 * once, and RollbackPickup undoes both if the host's sends for that disc stop advancing for half a
 * second. A teleport runs in three steps: the owning client sends a request with zero coordinates,
 * the host picks and checks a landing disc, kills players standing there and broadcasts the real
 * coordinates, and each receiving peer either blinks its own player or parks a remote one.
 * ClearDiscs, ClearPowerups and ClearWorld empty the shared dictionaries, destroy puppet objects
 * and reset the sync buffers between rounds.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using FMOD.Studio;
using FMODUnity;
using HarmonyLib;
using UnityEngine;
using UnityEngine.SceneManagement;
using Object = UnityEngine.Object;
using Random = UnityEngine.Random;

namespace BoomOnline.Game {
    /// <summary>
    /// Drives actor state from the netcode: client pickup prediction, disc teleports, per-round cleanup
    /// of synced discs, powerups and world state, and the dev automation for local players.
    /// </summary>
    public sealed partial class GameAdapter {
        // -- reflection bridges --------------------------------------------------------------------

        internal static readonly AccessTools.FieldRef<LevelManager, List<LevelAsset>> PlaylistRef =
            AccessTools.FieldRefAccess<LevelManager, List<LevelAsset>>("matchPlaylist");

        /// <summary>
        /// A FieldRef delegate returns a ref to the private instance field, so a caller can both
        /// read and assign through it, as DriveDevInput does with the invulnerability flag below.
        /// </summary>
        private static readonly AccessTools.FieldRef<Actor, bool> DashFlagRef =
            AccessTools.FieldRefAccess<Actor, bool>("_isDashing");

        private static readonly AccessTools.FieldRef<Actor, bool> InvulnFlagRef =
            AccessTools.FieldRefAccess<Actor, bool>("_isInvlunerable");

        private static readonly AccessTools.FieldRef<Actor, float> PushStunDurRef =
            AccessTools.FieldRefAccess<Actor, float>("pushStunDuration");

        private static readonly AccessTools.FieldRef<Actor, float> ShowOffDurRef =
            AccessTools.FieldRefAccess<Actor, float>("showOffDuration");

        internal static readonly AccessTools.FieldRef<Player, float> SkullTimeRef =
            AccessTools.FieldRefAccess<Player, float>("timeSinceLastSkullPFX");

        private static readonly AccessTools.FieldRef<Actor, Vector2> LastInputMoveRef =
            AccessTools.FieldRefAccess<Actor, Vector2>("lastInputMove");

        private static readonly AccessTools.FieldRef<Actor, ParticleSystem> OnFirePfxRef =
            AccessTools.FieldRefAccess<Actor, ParticleSystem>("onFirePFX");

        private static readonly AccessTools.FieldRef<Actor, EventInstance> FireAudioLoopRef =
            AccessTools.FieldRefAccess<Actor, EventInstance>("fireAudioLoop");

        /// <summary>
        /// Bound by its exact parameter list, a single LevelAsset, so an overload with other
        /// parameters is not selected.
        /// </summary>
        private static readonly MethodInfo IsLevelDisabledMethod = AccessTools.Method(
            typeof(LevelManager), "IsLevelDisabledInMatchSettings", new[] { typeof(LevelAsset) });

        private static readonly AccessTools.FieldRef<WobblyObstacle, bool> WobblyAtRestRef =
            AccessTools.FieldRefAccess<WobblyObstacle, bool>("isAtRest");

        private static readonly MethodInfo SwitchActivateMethod = AccessTools.Method(typeof(Switch), "Activate");

        private static readonly MethodInfo ObstacleTakeDamageMethod =
            AccessTools.Method(typeof(DestructableObstacle), "TakeDamage");

        private static readonly AccessTools.FieldRef<Plant, bool> PlantIsCutRef =
            AccessTools.FieldRefAccess<Plant, bool>("isCut");

        private static readonly AccessTools.FieldRef<LevelManager, float> ShrinkTimerRef =
            AccessTools.FieldRefAccess<LevelManager, float>("levelBoundaryShrinkTimer");

        private static readonly AccessTools.FieldRef<Level, float> StormTimerRef =
            AccessTools.FieldRefAccess<Level, float>("stormTimer");

        private static readonly AccessTools.FieldRef<Level, float[]> StormDurationsRef =
            AccessTools.FieldRefAccess<Level, float[]>("stormDurations");

        private static readonly MethodInfo SetAmbientDarkMethod =
            AccessTools.Method(typeof(Level), "SetAmbientDark");

        private static readonly MethodInfo SetAmbientLightMethod =
            AccessTools.Method(typeof(Level), "SetAmbientLight");

        private static readonly MethodInfo LightningStrikeMethod = AccessTools.Method(typeof(Level), "LightningStrike");

        private static readonly MethodInfo SetCharacterModelMethod =
            AccessTools.Method(typeof(UIPlayer), "SetCharacterModel");

        // End round / victory circle.
        private static readonly MethodInfo EndRoundMethod = AccessTools.Method(typeof(GameManager), "EndRound");

        private static readonly FieldInfo ReplayScreenField =
            AccessTools.Field(typeof(UIMenuRoundEnd), "replayScreen");

        /// <summary>
        /// The null-conditional stops the whole chain, so a missing replayScreen field leaves this
        /// property null instead of failing in the static initializer.
        /// </summary>
        private static readonly PropertyInfo ReplayScreenTextureProp = ReplayScreenField?.FieldType
            .GetProperty("texture");

        private static readonly FieldInfo VictoryWipeField =
            AccessTools.Field(typeof(GameManager), "victoryCircleWipe");

        /// <summary>
        /// Taken from the field's declared type, so the wipe component never has to be named at
        /// compile time; the two handles below stay null when this is null.
        /// </summary>
        private static readonly Type CircleWipeType = VictoryWipeField?.FieldType;

        private static readonly FieldInfo CircleWipeStartColorField = CircleWipeType != null
            ? AccessTools.Field(CircleWipeType,
                "startColor")
            : null;

        /// <summary>
        /// Looked up only with the (Transform, float) signature; another overload would leave this
        /// handle null.
        /// </summary>
        private static readonly MethodInfo CircleWipeTransitionInMethod = CircleWipeType != null
            ? AccessTools.Method(CircleWipeType, "TransitionIn", new[] {
                typeof(Transform),
                typeof(float)
            })
            : null;

        private static readonly FieldInfo TitlesCanvasField =
            AccessTools.Field(typeof(UIMenuRoundTitles), "titleCanvas");

        private static readonly FieldInfo TitlesTextField =
            AccessTools.Field(typeof(UIMenuRoundTitles), "titleText");

        /// <summary>
        /// Read from the title field's declared type, so the title text and its font size can be
        /// set without referencing the text component type directly.
        /// </summary>
        private static readonly PropertyInfo TmpTextProp = TitlesTextField != null
            ? TitlesTextField.FieldType.GetProperty("text")
            : null;

        private static readonly PropertyInfo TmpFontSizeProp = TitlesTextField != null
            ? TitlesTextField.FieldType.GetProperty("fontSize")
            : null;

        private static readonly AccessTools.FieldRef<Player, float> RetrieveChargeDurationRef =
            AccessTools.FieldRefAccess<Player, float>("retrieveChargeDuration");

        // Talents.
        private static readonly FieldInfo ShieldColliderField = AccessTools.Field(typeof(Player), "shieldCollider");

        /// <summary>
        /// Plain GetMethod with NonPublic | Instance only finds a non-public instance method; a
        /// public StopShield would leave this null.
        /// </summary>
        private static readonly MethodInfo _stopShield =
            typeof(Player).GetMethod("StopShield", BindingFlags.Instance | BindingFlags.NonPublic);

        /// <summary>
        /// Pairs a name string with its PowerupType for seven disc powerups.
        /// </summary>
        private static readonly (string Name, PowerupType Type)[] _debugDiscPowerups = {
            ("MultiDisc", PowerupType.Multi),
            ("ExplosiveDisc", PowerupType.Explosive),
            ("FireDisc", PowerupType.Fire),
            ("SlimeDisc", PowerupType.Slime),
            ("TeleportDisc", PowerupType.Teleport),
            ("ControlledDisc", PowerupType.Controlled),
            ("ExtraDisc", PowerupType.ExtraDisc)
        };

        // Revive.
        private static readonly MethodInfo _revive = AccessTools.Method(typeof(Player), "Revive");

        private static readonly FieldInfo _reviveTimeUIField = AccessTools.Field(typeof(Player), "reviveTimeUI");

        private static readonly AccessTools.FieldRef<Player, EventInstance> ReviveSfxRef =
            AccessTools.FieldRefAccess<Player, EventInstance>("reviveSFXInstance");

        // Die() effects.
        private static readonly MethodInfo _createImpactLine =
            typeof(Actor).GetMethod("CreateImpactLine", BindingFlags.Instance | BindingFlags.NonPublic);

        /// <summary>
        /// Invoked with the cached argument arrays below, so no new object[] is allocated for each
        /// call; those shared arrays must not be changed by a caller.
        /// </summary>
        private static readonly MethodInfo _toggleFire =
            typeof(Actor).GetMethod("ToggleFire", BindingFlags.Instance | BindingFlags.NonPublic);

        // Cached ToggleFire argument arrays (ignite: true, false; extinguish: false, true).
        private static readonly object[] _igniteArgs = { true, false };

        private static readonly object[] _extinguishArgs = { false, true };

        // Freeze / slime.
        private static readonly MethodInfo _freeze =
            typeof(Actor).GetMethod("Freeze", BindingFlags.Instance | BindingFlags.NonPublic);

        private static readonly AccessTools.FieldRef<Actor, bool> SlimeTimingRef =
            AccessTools.FieldRefAccess<Actor, bool>("isSlimeTiming");

        private static readonly AccessTools.FieldRef<Actor, float> FreezeTimerRef =
            AccessTools.FieldRefAccess<Actor, float>("freezeTimer");

        private static readonly AccessTools.FieldRef<Actor, float> SpeedLimitRef =
            AccessTools.FieldRefAccess<Actor, float>("speedLimit");

        /// <summary>
        /// Unlike the readonly handles around it, this static is mutable, so a value written to it
        /// persists for every instance of the class.
        /// </summary>
        private static int _plantTiltMask = -2;

        // Discs (reflection bridges)
        // Disc stock internals, each invoked with a graceful runtime fallback.
        private static readonly MethodInfo _setDiscColors =
            typeof(Disc).GetMethod("SetDiscColors", BindingFlags.NonPublic | BindingFlags.Instance);

        private static readonly MethodInfo _discRemoveTrail =
            typeof(Disc).GetMethod("RemoveTrail", BindingFlags.NonPublic | BindingFlags.Instance);

        private static readonly MethodInfo _discAddTrail =
            typeof(Disc).GetMethod("AddTrail", BindingFlags.NonPublic | BindingFlags.Instance);

        private static readonly FieldInfo _discTrailField =
            typeof(Disc).GetField("discTrail", BindingFlags.NonPublic | BindingFlags.Instance);

        // Activate the disc's grenade once, bound to the disc and its owner.
        private static void ArmPuppetGrenade(Disc disc) {
            // A null disc or a missing grenade does nothing, and an already active grenade returns
            // early so its parent and owner are not reassigned. Both are set before
            // SetActive(true) because Unity runs the grenade's enable callbacks inside that call.
            Grenade grenade = disc != null ? disc.grenadeInstance : null;
            if (grenade == null || grenade.gameObject.activeSelf) {
                return;
            }

            grenade.parentDisc = disc;
            grenade.discOwner = disc.DiscOwner;
            grenade.gameObject.SetActive(true);
        }

        // Client: predict a local owner picking up a puppet disc that overlaps its pickup collider, and roll
        // the prediction back when the host's disc stream goes quiet past the wait window.
        internal void PredictPickupTick() {
            // Only a client in a networked match predicts; the host already holds the
            // authoritative disc counts.
            if (!NetworkedStart || _session.Role != NetRole.Client) {
                return;
            }

            RosterManager roster = _session.Roster;
            if (roster == null) {
                return;
            }

            DiscSyncManager dsync = _session.DiscSync;
            float now = Time.unscaledTime;
            // First pass: each candidate is an active puppet disc in the Held movement state that
            // is not golden and not already despawning.
            foreach (KeyValuePair<int, Disc> pd in _puppetDiscs) {
                Disc d = pd.Value;
                if (d == null || !d.gameObject.activeSelf ||
                    _despawningDiscs.ContainsKey(pd.Key) ||
                    d.movement != Projectile.Movement.Held || d.IsGoldenDisc) {
                    continue;
                }

                Player owner = d.DiscOwner;
                if (owner == null || owner.actorState != Actor.ActorState.Alive) {
                    continue;
                }

                int ownerId = owner.playerID;
                // At most one pending pickup per owner, and only while that local owner has no
                // disc, so a prediction never stacks on top of another.
                if (!roster.IsLocal(ownerId) || owner.HasDiscs != 0 ||
                    _pendingPickup.ContainsKey(ownerId)) {
                    continue;
                }

                Collider2D pickup = owner.pickupCollider;
                if (pickup == null || !pickup.enabled ||
                    !pickup.OverlapPoint(d.transform.position)) {
                    continue;
                }

                // Baseline is the host's last reported count when known, else the local count.
                // Example: host reported 0, so HasDiscs becomes 1 and the puppet is hidden until
                // confirmation or rollback.
                int baseline = _hostDiscCount.TryGetValue(ownerId, out int knownCount)
                    ? knownCount
                    : owner.HasDiscs;
                owner.HasDiscs = baseline + 1;
                d.gameObject.SetActive(false);
                // LastSendTime holds the newest send time seen for that puppet when the prediction
                // starts, or 0 if none has been seen; the window opens at 0.5 s.
                _pendingPickup[ownerId] = new PendingPickup {
                    Baseline = baseline,
                    PuppetNetId = pd.Key,
                    LastSendTime = dsync != null && dsync.TryGetNewestSendTime(pd.Key, out float sendTime)
                        ? sendTime
                        : 0f,
                    Expiry = now + 0.5f
                };
            }

            if (_pendingPickup.Count == 0) {
                return;
            }

            // Keys are copied first because RollbackPickup removes entries, and removing from a
            // Dictionary while enumerating it throws InvalidOperationException.
            _pickupScratch.Clear();
            foreach (KeyValuePair<int, PendingPickup> pending in _pendingPickup) {
                _pickupScratch.Add(pending.Key);
            }

            for (int i = 0; i < _pickupScratch.Count; i++) {
                int ownerId = _pickupScratch[i];
                if (!_pendingPickup.TryGetValue(ownerId, out PendingPickup attempt)) {
                    continue;
                }

                // Each newer host send for the puppet pushes the expiry out again. Example:
                // predicted at t = 10.0 (expiry 10.5), a newer send seen at 10.3 moves expiry to
                // 10.8; with no further sends, the first tick after 10.8 rolls back.
                if (dsync != null && dsync.TryGetNewestSendTime(attempt.PuppetNetId, out float currentSend) &&
                    currentSend > attempt.LastSendTime) {
                    attempt.LastSendTime = currentSend;
                    attempt.Expiry = now + 0.5f;
                    _pendingPickup[ownerId] = attempt;
                }

                if (now > attempt.Expiry) {
                    RollbackPickup(ownerId);
                }
            }
        }

        /// <summary>
        /// Removes the entry before anything else, so a rollback runs at most once per prediction.
        /// The count is restored to the host's last reported value, or 0 if none was reported,
        /// rather than to the stored baseline. The puppet disc is shown again only if it is still
        /// tracked.
        /// </summary>
        private void RollbackPickup(int global) {
            if (!_pendingPickup.TryGetValue(global, out PendingPickup attempt)) {
                return;
            }
            _pendingPickup.Remove(global);

            Player owner = FindPlayer(global);
            if (owner != null) {
                owner.HasDiscs = _hostDiscCount.TryGetValue(global, out int count) ? count : 0;
            }
            if (_puppetDiscs.TryGetValue(attempt.PuppetNetId, out Disc disc) && disc != null) {
                disc.gameObject.SetActive(true);
            }
        }

        // Teleport disc. The owner sends the request; the host picks the landing among the owner's
        // discs and broadcasts one event that every peer presents.
        internal bool ClientRequestTeleport(Player p) {
            // Returns false without sending anything when the player lacks the Teleport powerup or
            // owns no puppet disc that is not despawning.
            if (p == null || !p.activePowerup.HasPowerup(PowerupType.Teleport)) {
                return false;
            }

            bool hasOwnDisc = false;
            foreach (KeyValuePair<int, Disc> kv in _puppetDiscs) {
                Disc d = kv.Value;
                if (d != null && d.DiscOwner == p &&
                    !_despawningDiscs.ContainsKey(kv.Key)) {
                    hasOwnDisc = true;
                    break;
                }
            }

            if (!hasOwnDisc) {
                return false;
            }
            // Disc id and coordinates are zero because the host chooses the landing; on receipt
            // the host reads only the owner from the message. The player id is cast to a byte, so
            // only ids 0 to 255 fit.
            _session.DiscSync?.BroadcastTeleport((byte)p.playerID,
                0, 0f, 0f);
            return true;
        }

        // Host: resolve the landing here and send the resulting coordinates, so every peer uses the same spot.
        private void HostResolveTeleport(int ownerGlobal) {
            // Host side of a teleport request; returns without broadcasting at every check that
            // fails, so peers see nothing for a rejected request.
            Player owner = FindPlayer(ownerGlobal);
            if (owner == null || owner.activePowerup == null ||
                !owner.activePowerup.HasPowerup(PowerupType.Teleport)) {
                return;
            }

            // Gathers the net ids of every host-tracked disc owned by this player; the owner is
            // matched by reference.
            _teleportScratch.Clear();
            foreach (KeyValuePair<Disc, ushort> kv in _hostDiscs) {
                if (kv.Key != null && kv.Key.DiscOwner == owner) {
                    _teleportScratch.Add(kv.Value);
                }
            }

            if (_teleportScratch.Count == 0) {
                return;
            }

            _teleportScratch.Sort();
            // Random.Range with int arguments excludes the upper bound, so this picks any index from
            // 0 to Count-1. Sorting first makes the index map to the same disc regardless of
            // dictionary order.
            int picked = _teleportScratch[Random.Range(0, _teleportScratch.Count)];
            // The id came from _hostDiscs just above, so a null here means the disc object has
            // since been destroyed.
            Disc target = FindHostDisc(picked);
            if (target == null) {
                return;
            }

            // Too close while in sight: no teleport. Over a hazard: fall back to another disc.
            if ((owner.transform.position - target.transform.position).magnitude <
                    owner.physicsColliderRadius * 3f &&
                owner.IsInLineOfSight(target.transform.position)) {
                return;
            }

            // With a single candidate there is no alternative, so the teleport is dropped.
            // Otherwise the sorted list is scanned from the start and the first disc that is not
            // over a hazard and not Returning wins; the originally picked disc fails the hazard
            // check, so it is skipped.
            if (owner.IsPositionOverHazard(target.transform.position)) {
                if (_teleportScratch.Count == 1) {
                    return;
                }

                bool found = false;
                for (int i = 0; i < _teleportScratch.Count; i++) {
                    Disc alt = FindHostDisc(_teleportScratch[i]);
                    if (alt != null && !owner.IsPositionOverHazard(alt.transform.position) &&
                        alt.movement != Projectile.Movement.Returning) {
                        target = alt;
                        picked = _teleportScratch[i];
                        found = true;
                        break;
                    }
                }
                if (!found) {
                    return;
                }
            }

            // The landing keeps the owner's own z so the player stays on its depth plane; only x
            // and y come from the disc.
            Vector3 landZ0 = new Vector3(target.transform.position.x, target.transform.position.y,
                owner.transform.position.z);

            // Overlap radius is the owner's collider radius plus 0.01 on the player layer. Every
            // other living player found dies with the owner as killer, typed as a golden-disc kill
            // when the target disc is golden.
            Collider2D[] hits = Physics2D.OverlapCircleAll(landZ0, owner.physicsColliderRadius + 0.01f,
                (int)owner.playerLayer);
            for (int i = 0; i < hits.Length; i++) {
                if (hits[i] == null || hits[i].gameObject == owner.gameObject) {
                    continue;
                }

                Player other = hits[i].GetComponent<Player>();
                if (other == null || other.actorState != Actor.ActorState.Alive) {
                    continue;
                }

                other.SetKiller(owner,
                    target.IsGoldenDisc ? Actor.KillerType.GoldenDisc : Actor.KillerType.Disc, 0f);
                other.Die(Actor.DeathType.Disc);
            }

            // A non-explosive disc is made collectable by its owner and picked up through the mini
            // or normal path; an explosive disc is exploded with 0.25 instead of being picked up.
            if (!target.discPowerup.HasPowerup(PowerupType.Explosive)) {
                target.canCollideWithOwner = true;
                target.canBePickedUp = true;

                if (target.isMiniDisc) {
                    owner.PickUpMiniDisc(target.GetComponent<Collider2D>());
                } else {
                    owner.PickUpDisc(target.GetComponent<Collider2D>());
                }
            } else {
                target.Explode(0.25f);
            }

            // With a fire powerup the owner clears ice cells around the landing, with slime it
            // clears fire cells; both calls can run when the owner has both powerups.
            CellManager cells = Singleton<CellManager>.Instance;
            if (cells != null) {
                if (owner.activePowerup.HasPowerup(PowerupType.Fire)) {
                    cells.ExtinguishCellsAt(landZ0, CellManager.CellType.Ice, true, 10);
                }

                if (owner.activePowerup.HasPowerup(PowerupType.Slime)) {
                    cells.ExtinguishCellsAt(landZ0, CellManager.CellType.Fire, true, 10);
                }
            }

            // The broadcast carries the chosen disc id and landing; the host then runs the same
            // park presentation locally with identical coordinates.
            _session.DiscSync?.BroadcastTeleport((byte)ownerGlobal, (ushort)picked, landZ0.x, landZ0.y);
            BeginTeleportPark(ownerGlobal, landZ0.x, landZ0.y);
        }

        /// <summary>
        /// A linear scan by value, because _hostDiscs is keyed by Disc; returns the first live disc
        /// with that id, or null. The hazard fallback calls this once per candidate.
        /// </summary>
        private Disc FindHostDisc(int netId) {
            foreach (KeyValuePair<Disc, ushort> kv in _hostDiscs) {
                if (kv.Value == netId && kv.Key != null) {
                    return kv.Key;
                }
            }

            return null;
        }

        // Back to neutral: no owner, stock colors re-applied.
        private static void MakeDiscNeutral(Disc disc) {
            // The caller must pass a non-null disc. The owner is cleared even if SetDiscColors is
            // missing or throws; then only the tint stays as it was.
            disc.DiscOwner = null;
            if (_setDiscColors != null) {
                try {
                    _setDiscColors.Invoke(disc, new object[] { disc.discColorPublic, false });
                } catch {
                    /* keep the previous tint */
                }
            }
        }

        // Drop the stock trail and keep the field nulled so a recycled puppet's already-running AddTrail coroutine
        // (`while (discTrail == null)`) cannot re-add a duplicate. Reflection once, swallowed on a missing member.
        private static void DiscRemoveTrail(Disc disc) {
            if (disc == null) {
                return;
            }

            // Both calls share one try, so if RemoveTrail throws, discTrail is not nulled.
            try {
                _discRemoveTrail?.Invoke(disc, null);
                _discTrailField?.SetValue(disc, null);
            } catch {
                /* no trail on this disc */
            }
        }

        // Enable the stock trail again.
        private static void DiscAddTrail(Disc disc) {
            if (disc == null) {
                return;
            }

            try {
                // A missing AddTrail method means no call at all; any exception from the call is
                // swallowed.
                _discAddTrail?.Invoke(disc, null);
            } catch {
                /* ignore */
            }
        }

        // -- lifecycle ------------------------------------------------------------------------------

        private void ClearDiscs() {
            // Empties every per-round disc table and the disc sync buffers, so no prediction,
            // park, latch or buffered update from the previous round is still present when the
            // next begins.
            _hostDiscs.Clear();
            _lastDiscCount.Clear();
            _hostDiscCount.Clear();
            _pendingPickup.Clear();
            _teleportPark.Clear();
            _knockHold.Clear();
            _pendingClashBounce.Clear();
            _pendingDiscSpawn.Clear();
            _despawningDiscs.Clear();
            _predictIce.Clear();
            _pendingFx.Clear();
            _pendingKills.Clear();
            _preEvaporated.Clear();
            _wobbleSentAt.Clear();
            _wobbleLocalAt.Clear();
            _slamSentAt.Clear();
            _slamLocal.Clear();
            _slamLocalAt.Clear();
            _session.DiscSync?.ClearBuffers();
            _discTeleportTicks.Clear();
            _discTrailReset.Clear();
            _playerTeleportTicks.Clear();
            _recallHoldLatch.Clear();
            _throwArmLatch.Clear();
            _ownRecallHold.Clear();

            // Puppets are destroyed while still listed, and the dictionary is cleared only after
            // the loop, since clearing during enumeration would throw.
            foreach (KeyValuePair<int, Disc> kv in _puppetDiscs) {
                Disc d = kv.Value;
                if (d != null) {
                    DestroyPuppetDisc(d);
                }
            }

            _puppetDiscs.Clear();
        }

        private void ClearPowerups() {
            _hostPowerups.Clear();
            _hostPowerupFloor.Clear();
            _livePowerups.Clear();
            _powerupDespawnScratch.Clear();
            _collectedPowerups.Clear();

            // Each puppet powerup is dropped from the camera targets before its GameObject is
            // destroyed; Object.Destroy takes effect at the end of the frame.
            foreach (KeyValuePair<int, Powerup> kv in _puppetPowerups) {
                Powerup p = kv.Value;
                if (p != null) {
                    RemovePuppetCameraTarget(p.transform, 0f);
                    Object.Destroy(p.gameObject);
                }
            }

            _puppetPowerups.Clear();
            _collectedPuppetIds.Clear();
        }

        private void ClearWorld() {
            // Drops the cached level, trap floor and plant references and resets the weather
            // flags, so nothing from the previous level is used until it is set again.
            _trapFloors = null;
            _plants = null;
            _currentLevel = null;
            _forceNight = false;
            _hostWeatherNight = false;
            _forcingDayRoll = false;
            _pendingWeatherValid = false;
            _session.WorldSync?.ClearBuffers();
        }

        // -- DEV: automation flags ------------------------------------------------------------------

        public void DriveDevInput(Player p) {
            // The two steering helpers run before the alive check because they handle a dead
            // player themselves by zeroing movement.
            if (AutoFightLocal) {
                DriveAutoFight(p);
            }

            if (AutoDashAtTargetLocal) {
                DriveAutoDashAtTarget(p);
            }

            PlayerInput input = p.playerInput;
            if (input == null || p.actorState != Actor.ActorState.Alive) {
                return;
            }

            // Writes through the ref to the private invulnerability flag on every tick while the
            // option is on.
            if (InvulnLocal) {
                InvulnFlagRef(p) = true;
            }

            if (AutoAttackLocal) {
                input.inputAttack = true;
            }

            if (AutoDashLocal) {
                input.inputDash = true;
            }

            // Periodic throw: hold the throw button, then release it every 0.4 s.
            if (AutoThrowLocal) {
                // Unscaled time, so the rate ignores time scale. Example: for 0.4 s the button is
                // held, then one tick sets inputThrow and resets the timer, giving about one throw
                // every 0.4 s plus a frame.
                _autoThrowTimer += Time.unscaledDeltaTime;
                if (_autoThrowTimer < 0.4f) {
                    input.inputThrowHeld = true;
                } else {
                    input.inputThrow = true;
                    _autoThrowTimer = 0f;
                }
            }

            // Hold = set every tick; on release, one throw.
            if (HoldThrowLocal) {
                input.inputThrowHeld = true;
                _holdThrowWasOn = true;
            } else if (_holdThrowWasOn) {
                _holdThrowWasOn = false;
                input.inputThrow = true; // the true->false transition is the release
            }
        }

        // Run at the nearest living opponent and attack within 2 units.
        public void DriveAutoFight(Player p) {
            // Checks its own flag as well because it is public and can be called apart from
            // DriveDevInput.
            if (!AutoFightLocal || !NetworkedStart) {
                return;
            }

            PlayerInput input = p.playerInput;
            if (input == null) {
                return;
            }

            if (p.actorState != Actor.ActorState.Alive) {
                input.inputMove = Vector2.zero;
                return;
            }

            Player target = NearestOpponent(p);
            if (target == null) {
                input.inputMove = Vector2.zero;
                return;
            }

            // Direction is normalized by hand, and distances at or under 0.01 give zero movement
            // instead of dividing by almost nothing. Example: target 3 units to the right gives
            // move (1, 0) with no attack; at 1.5 units the attack is pressed too.
            Vector2 delta = (Vector2)target.transform.position - (Vector2)p.transform.position;
            float dist = delta.magnitude;
            input.inputMove = dist > 0.01f ? delta / dist : Vector2.zero;
            if (dist < 2f) {
                input.inputAttack = true;
            }
        }

        // Move toward the nearest living opponent while dashing.
        public void DriveAutoDashAtTarget(Player p) {
            if (!AutoDashAtTargetLocal || !NetworkedStart) {
                return;
            }

            PlayerInput input = p.playerInput;
            if (input == null) {
                return;
            }

            if (p.actorState != Actor.ActorState.Alive) {
                input.inputMove = Vector2.zero;
                return;
            }

            Player target = NearestOpponent(p);
            if (target == null) {
                input.inputMove = Vector2.zero;
                return;
            }

            Vector2 delta = (Vector2)target.transform.position - (Vector2)p.transform.position;
            float dist = delta.magnitude;
            // Same steering as DriveAutoFight, but dash is pressed on every tick whatever the
            // distance.
            input.inputMove = dist > 0.01f ? delta / dist : Vector2.zero;
            input.inputDash = true;
        }

        /// <summary>
        /// Any other living player counts as an opponent, with no team check. Squared distances
        /// avoid square roots, and on a tie the earlier player in the list is kept. Returns null
        /// without a GameManager or without another living player.
        /// </summary>
        private static Player NearestOpponent(Player p) {
            GameManager gm = Singleton<GameManager>.Instance;
            if (gm == null || gm.players == null) {
                return null;
            }

            Player best = null;
            float bestSqr = float.MaxValue;
            Vector2 origin = p.transform.position;
            List<Player> players = gm.players;
            for (int i = 0; i < players.Count; i++) {
                Player other = players[i];
                if (other == null || other == p || other.actorState != Actor.ActorState.Alive) {
                    continue;
                }

                float sqr = ((Vector2)other.transform.position - origin).sqrMagnitude;
                if (sqr < bestSqr) {
                    bestSqr = sqr;
                    best = other;
                }
            }

            return best;
        }

        // -- teleport presentation -------------------------------------------------------------------

        private void OnTeleportReceived(TeleportDisc m) {
            if (m == null) {
                return;
            }

            // On the host the message is a request, so only its owner is used and the landing is
            // resolved here. A client whose roster lists the owner as local blinks its own player;
            // any other client, including one with no roster, parks the remote player at the sent
            // coordinates.
            if (HostRole) {
                HostResolveTeleport(m.Owner);
            } else if (_session.Roster is RosterManager ownerRoster && ownerRoster.IsLocal(m.Owner)) {
                OwnerBlink(m);
            } else {
                BeginTeleportPark(m.Owner, m.LandX, m.LandY);
            }
        }

        // The owner's own blink: pfx at the origin, unparent, move with the interpolation history
        // forgotten, pfx at the destination, animation trigger and sound.
        private void OwnerBlink(TeleportDisc m) {
            Player p = FindPlayer(m.Owner);
            if (p == null) {
                return;
            }

            Vector3 destination = new Vector3(m.LandX, m.LandY, p.transform.position.z);
            Color color = p.character != null ? p.character.Color : Color.white;
            ParticleManager pfx = Singleton<ParticleManager>.Instance;
            if (pfx != null) {
                pfx.PlayPFX(PFXType.PE_DiscPlayerTeleport, p.transform.position, color, null);
            }

            // Unparenting with worldPositionStays true keeps the world position before the move.
            // The interpolation history is cleared both before and after setting the position, so
            // the player is not drawn sliding from the old spot.
            InterpolatedTransform interp = p.GetComponent<InterpolatedTransform>();
            p.transform.SetParent(null, true);
            if (interp != null) {
                interp.ForgetPreviousTransforms();
            }
            p.transform.position = destination;
            if (interp != null) {
                interp.ForgetPreviousTransforms();
            }

            if (pfx != null) {
                pfx.PlayPFX(PFXType.PE_ActorSpawn, p.transform.position, color, null);
            }

            if (p.character != null && p.character.anim != null) {
                p.character.anim.SetTrigger("Teleport");
            }

            Singleton<AudioManager>.Instance.PlayOneShotAt("event:/powerups/teleport", p.transform.position);
        }

        // Remote teleport presentation: park the player at the landing spot and play the origin and
        // destination effects.
        private void BeginTeleportPark(int owner, float x, float y) {
            // Works without a Player: the origin effect then plays at the landing point at z 0.
            // The park entry replaces any existing one for this owner and restarts its elapsed
            // time at 0.
            Player p = FindPlayer(owner);
            Vector3 origin = p != null ? p.transform.position : new Vector3(x, y, 0f);
            _teleportPark[owner] = new TeleportPark { Pos = new Vector2(x, y), Elapsed = 0f };
            Vector3 destination = new Vector3(x, y, origin.z);
            Color color = p != null && p.character != null ? p.character.Color : Color.white;
            ParticleManager pfx = Singleton<ParticleManager>.Instance;
            if (pfx != null) {
                pfx.PlayPFX(PFXType.PE_DiscPlayerTeleport, origin, color, null);
                pfx.PlayPFX(PFXType.PE_ActorSpawn, destination, color, null);
            }

            if (p != null && p.character != null && p.character.anim != null) {
                p.character.anim.SetTrigger("Teleport");
            }

            Singleton<AudioManager>.Instance.PlayOneShotAt("event:/powerups/teleport", destination);
        }

        // Host-local owner teleports end with the same broadcast once the player has actually moved.
        internal void OnHostLocalTeleport(Player p, Vector3 posBefore) {
            // Host only, and only after a real move: the squared distance threshold 0.01 means 0.1
            // units, so a 0.05 unit shift sends nothing. Disc id 0 is sent since the landing is
            // taken from the player's position.
            if (!HostRole || p == null) {
                return;
            }

            Vector3 after = p.transform.position;
            if ((after - posBefore).sqrMagnitude < 0.01f) {
                return;
            }

            _session.DiscSync?.BroadcastTeleport((byte)p.playerID, 0, after.x,
                after.y);
        }

        /// <summary>
        /// Mutable holder of knock-hold state; being a class, an instance stored in a table can be
        /// changed in place without writing it back.
        /// </summary>
        private sealed class KnockHold {
            public bool Active;
            public bool Settling;
            public Vector2 RestPos;
            public float Elapsed;
            public Vector2 LocalRest;
            public int FloorIndex;
            public bool OnFloor;
        }
    }
}
