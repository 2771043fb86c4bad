/*
 * Mirrors level state between host and clients in a networked match. Host hooks turn a scene
 * object into its index in a shared list and send it through WorldSync, and client handlers look
 * that index back up and replay the same game method on the local object. Moving floors and
 * obstacles are instead posed every frame from WorldSync's interpolated samples, and rotating
 * obstacles get a short rotation extrapolation. A connection that joins late receives a digest of
 * fallen floors, destroyed obstacles and cut plants, which OnFloorStates replays. Every index only
 * matches if both sides build the same lists: the level's arrays, or for TrapFloor and Plant the
 * scene objects sorted by x then y and cached until OnLevelInit clears them.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Object = UnityEngine.Object;

namespace BoomOnline.Game
{
    public sealed partial class GameAdapter
    {
        /// <summary>
        /// Client render: moving platforms (Level.allMovingFloors) get their
        /// transform set to the host-interpolated pose each frame.
        /// </summary>
        internal void PaintClientFloor(MovingFloor floor)
        {
            // A null floor returns at once and nothing is touched.
            if (floor == null) return;
            WorldSyncManager ws = _session.WorldSync;
            LevelManager lm = Singleton<LevelManager>.Instance;
            Level lvl = lm != null ? lm.level : null;
            // If there is no world sync, no loaded level or no floor list, the floor keeps
            // whatever pose its own code gave it.
            if (ws == null || lvl == null || lvl.allMovingFloors == null) return;
            // The floor's slot in the level array is its network id, so host and client must hold
            // the same array order for ids to match.
            int idx = Array.IndexOf(lvl.allMovingFloors, floor);
            // Ids travel as a byte, so a floor that is missing from the list or sits past index
            // 255 is never painted.
            if (idx < 0 || idx > byte.MaxValue) return;
            // The interpolation delay falls back to 0.1 s when no plugin instance exists.
            float interp = Plugin.Instance != null ? Plugin.Instance.InterpolationDelaySeconds : 0.1f;
            // Kind 0 is passed here and kind 3 for obstacles, so the two index spaces are kept
            // apart. When Sample returns false there is no pose for this frame, and the floor
            // keeps its last transform.
            if (!ws.Sample(0, (byte)idx, Time.fixedDeltaTime, interp,
                    out float px, out float py, out float pz))
                return;
            // Only x and y come from the sample; the current local z is carried over.
            Vector3 lp = floor.transform.localPosition;
            floor.transform.localPosition = new Vector3(px, py, lp.z);
            // pz is used as a z-axis angle in degrees, so the floor only rotates in the 2D plane.
            floor.transform.localRotation = Quaternion.Euler(0f, 0f, pz);
        }

        /// <summary>
        /// Same idea for MovingObstacle actors: the host-interpolated pose is
        /// applied to the client transform, rotating obstacles get a short
        /// rotation extrapolation, and the base MovingObstacle.movementState is
        /// reset so the obstacle's own local movement does not fight the sync.
        /// </summary>
        internal void PaintClientObstacle(MovingObstacle obstacle)
        {
            // Same guards as PaintClientFloor, but against the level's obstacle array.
            if (obstacle == null) return;
            WorldSyncManager ws = _session.WorldSync;
            LevelManager lm = Singleton<LevelManager>.Instance;
            Level lvl = lm != null ? lm.level : null;
            if (ws == null || lvl == null || lvl.allMovingObstacles == null) return;
            int idx = Array.IndexOf(lvl.allMovingObstacles, obstacle);
            // Obstacle ids are also sent as bytes, so only indices 0 to 255 can be synced.
            if (idx < 0 || idx > byte.MaxValue) return;
            float interp = Plugin.Instance != null ? Plugin.Instance.InterpolationDelaySeconds : 0.1f;
            // With no sample the obstacle is not moved, but its movementState is still cleared so
            // it does not start moving by itself.
            if (!ws.Sample(3, (byte)idx, Time.fixedDeltaTime, interp, out float px, out float py, out float pz))
            {
                obstacle.movementState = default(MovingObstacle.MovementState);
                return;
            }
            // The sampled angle is kept aside as the raw target used to estimate angular velocity.
            float packetTargetZ = pz;
            float dt = Time.fixedDeltaTime;
            ObsTrack tr;
            // _obsTrack holds, per obstacle index, the last sampled angle, a filtered angular
            // velocity and a Has flag showing that an earlier sample exists.
            _obsTrack.TryGetValue(idx, out tr);
            float packetVelZ = tr.VRot;
            // DeltaAngle takes the shortest signed turn, so a step from 359 to 1 degree counts as
            // +2, not -358. Example: last Rot 10, new 14, dt 0.02 gives 200 deg/s, and a Lerp of
            // 0.25 from a stored VRot of 0 gives 50 deg/s. The dt guard avoids dividing by a
            // near-zero step.
            if (tr.Has && dt > 1e-5f)
                packetVelZ = Mathf.Lerp(tr.VRot, Mathf.DeltaAngle(tr.Rot, packetTargetZ) / dt, 0.25f);
            // The raw sampled angle is stored, not the predicted one, so the next velocity
            // estimate measures motion from sample to sample.
            _obsTrack[idx] = new ObsTrack { Rot = packetTargetZ, VRot = packetVelZ, Has = true };

            // Rotating obstacles: extrapolate the filtered angular velocity over
            // the predicted lag. Other obstacles stay pure interpolation.
            float predAngle = pz;
            // tr is the record read before this frame's update, so the first frame after an index
            // is first seen is not extrapolated.
            if (obstacle.isRotatingObstacle && tr.Has)
            {
                // Velocity times seconds gives an angle offset in degrees. For example, 50 deg/s
                // over 0.16 s adds 8 degrees. The offset is clamped to at most 180 degrees
                // backwards and ObstaclePredictRotCap forwards.
                float rate = Mathf.Clamp(packetVelZ * ArmPredictSeconds(interp), -180f, ObstaclePredictRotCap);
                predAngle += rate;
            }
            Transform tf = obstacle.transform;
            Vector3 lp = tf.localPosition;
            tf.localPosition = new Vector3(px, py, lp.z);
            tf.localRotation = Quaternion.Euler(0f, 0f, predAngle);
            // movementState is cleared after the transform is set, each frame, so the obstacle's
            // own movement code starts from a reset state and does not pull the pose away from the
            // sync.
            obstacle.movementState = default(MovingObstacle.MovementState);
        }

        /// <summary>
        /// Extrapolation time for rotating obstacles: the interpolation delay plus
        /// a fraction of half the local ping.
        /// </summary>
        private float ArmPredictSeconds(float interp)
        {
            // Without a session the ping is -1, and any negative ping adds no lead time.
            int pingMs = _session != null ? _session.PingMsOf(Session.LocalMachineId) : -1;
            float pingSec = pingMs >= 0 ? pingMs / 2000f : 0f; // ms/2/1000
            // pingMs / 2000 is the one-way trip in seconds. Example: interp 0.1 and ping 80 ms
            // give 0.04 s one way, so the lead is 0.1 + 0.06 = 0.16 s.
            return interp + pingSec * 1.5f;
        }

        // --- moving floor / obstacle indexing --------------------------------

        private static int FloorIndex(MovingFloor floor)
        {
            // Returns -1 when no level is loaded or the floor is not in its list.
            LevelManager lm = Singleton<LevelManager>.Instance;
            MovingFloor[] floors = lm != null && lm.level != null ? lm.level.allMovingFloors : null;
            if (floors == null) return -1;
            return Array.IndexOf(floors, floor);
        }

        /// <summary>
        /// Out-of-range indices and a missing level give null, so callers must check for it.
        /// </summary>
        private static MovingFloor FloorByIndex(int idx)
        {
            LevelManager lm = Singleton<LevelManager>.Instance;
            MovingFloor[] floors = lm != null && lm.level != null ? lm.level.allMovingFloors : null;
            if (floors == null || idx < 0 || idx >= floors.Length) return null;
            return floors[idx];
        }

        /// <summary>
        /// Same lookup as FloorIndex, against the level's moving-obstacle array.
        /// </summary>
        private static int MovingObstacleIndex(MovingObstacle o)
        {
            LevelManager lm = Singleton<LevelManager>.Instance;
            MovingObstacle[] obstacles = lm != null && lm.level != null ? lm.level.allMovingObstacles : null;
            if (obstacles == null) return -1;
            return Array.IndexOf(obstacles, o);
        }

        /// <summary>
        /// Returns null for a missing level or an out-of-range index.
        /// </summary>
        private static MovingObstacle MovingObstacleByIndex(int idx)
        {
            LevelManager lm = Singleton<LevelManager>.Instance;
            MovingObstacle[] obstacles = lm != null && lm.level != null ? lm.level.allMovingObstacles : null;
            if (obstacles == null || idx < 0 || idx >= obstacles.Length) return null;
            return obstacles[idx];
        }

        /// <summary>World position of a player state that may be local to a moving floor or obstacle.</summary>
        private static Vector2 WorldPos(PlayerNetState s)
        {
            // 255 is treated as "not on a floor". Otherwise PosX and PosY are local to that floor
            // and are converted through its transform.
            if (s.FloorId != 255)
            {
                MovingFloor floor = FloorByIndex(s.FloorId);
                if (floor != null)
                {
                    // TransformPoint applies the floor's position, rotation and scale, so a player
                    // riding a turning floor lands at the right world spot.
                    Vector3 w = floor.transform.TransformPoint(new Vector3(s.PosX, s.PosY, 0f));
                    return new Vector2(w.x, w.y);
                }
            }
            // The obstacle is checked only when no floor resolved, so a floor id takes priority
            // over an obstacle id.
            if (s.ObstacleId != 255)
            {
                MovingObstacle obstacle = MovingObstacleByIndex(s.ObstacleId);
                if (obstacle != null)
                {
                    Vector3 w = obstacle.transform.TransformPoint(new Vector3(s.PosX, s.PosY, 0f));
                    return new Vector2(w.x, w.y);
                }
            }
            // When neither id resolves, the stored coordinates are taken as world coordinates as
            // they stand.
            return new Vector2(s.PosX, s.PosY);
        }

        // ===================================================================
        //  Level-state sync: TrapFloor, FallingFloor, switches, destructable
        //  obstacles and plants. Host reports transitions, clients replay them.
        // ===================================================================

        // --- stable scene indexing (TrapFloors sorted by position; cached) ----

        private TrapFloor[] TrapFloors()
        {
            // The sorted array is built once per level; OnLevelInit sets _trapFloors back to null
            // so the next call rebuilds it.
            if (_trapFloors != null) return _trapFloors;
            // FindObjectsOfType returns objects in no guaranteed order and skips inactive ones,
            // hence the sort below.
            var arr = Object.FindObjectsOfType<TrapFloor>();
            // Sorting by world x, then y, gives host and client the same order as long as both
            // scenes hold the same floors at the same positions when the cache is first built.
            Array.Sort(arr, (x, y) =>
            {
                Vector3 p = x.transform.position, q = y.transform.position;
                int c = p.x.CompareTo(q.x);
                return c != 0 ? c : p.y.CompareTo(q.y);
            });
            _trapFloors = arr;
            return _trapFloors;
        }

        /// <summary>
        /// A null floor gives -1; an unknown floor also gives -1 through IndexOf.
        /// </summary>
        private int TrapFloorIndex(TrapFloor f)
        {
            if (f == null) return -1;
            return Array.IndexOf(TrapFloors(), f);
        }

        /// <summary>
        /// Builds the cache on first use, so the first lookup may cost a scene search.
        /// </summary>
        private TrapFloor TrapFloorByIndex(int idx)
        {
            TrapFloor[] arr = TrapFloors();
            if (idx < 0 || idx >= arr.Length) return null;
            return arr[idx];
        }

        /// <summary>
        /// Falling floors use the level's own list unsorted; its order must match on both sides.
        /// </summary>
        private static FallingFloor[] AllFallingFloors()
        {
            LevelManager lm = Singleton<LevelManager>.Instance;
            return lm != null && lm.level != null ? lm.level.allFallingFloors : null;
        }

        private static int FallingFloorIndex(FallingFloor f)
        {
            FallingFloor[] arr = AllFallingFloors();
            if (arr == null || f == null) return -1;
            return Array.IndexOf(arr, f);
        }

        private static FallingFloor FallingFloorByIndex(int idx)
        {
            FallingFloor[] arr = AllFallingFloors();
            if (arr == null || idx < 0 || idx >= arr.Length) return null;
            return arr[idx];
        }

        internal void OnHostTrapFloorFell(TrapFloor floor)
        {
            // Only the host in a networked game reports a fall. Kind 1 means TrapFloor and kind 2
            // means FallingFloor, matching OnFloorFell and the resync digest.
            if (!NetworkedStart || _session.Role != NetRole.Host || floor == null) return;
            int idx = TrapFloorIndex(floor);
            if (idx < 0) return;
            // Without WorldSync nothing is sent, but the log line is still written.
            _session.WorldSync?.HostFloorFell(1, idx);
            _log?.Invoke($"[TrapFloor] host fell {idx}");
        }

        internal void OnHostFallingFloorFell(FallingFloor floor)
        {
            if (!NetworkedStart || _session.Role != NetRole.Host || floor == null) return;
            int idx = FallingFloorIndex(floor);
            if (idx < 0) return;
            _session.WorldSync?.HostFloorFell(2, idx);
            _log?.Invoke($"[FallingFloor] host fell {idx}");
        }

        /// <summary>
        /// Runs only on clients. Kinds other than 1 and 2, or indices that resolve to nothing, are
        /// ignored silently.
        /// </summary>
        private void OnFloorFell(int kind, int index)
        {
            if (!NetworkedStart || _session.Role != NetRole.Client) return;
            if (kind == 1)
            {
                TrapFloor trap = TrapFloorByIndex(index);
                if (trap != null)
                {
                    // The game's own StartFalling is replayed, so the client runs the full fall
                    // sequence locally.
                    trap.StartFalling();
                    _log?.Invoke($"[TrapFloor] client replay {index}");
                }
            }
            else if (kind == 2)
            {
                FallingFloor falling = FallingFloorByIndex(index);
                if (falling != null)
                {
                    falling.StartFalling();
                    _log?.Invoke($"[FallingFloor] client replay {index}");
                }
            }
        }

        // --- switches ----------------------------------------------------------

        private static Switch[] AllSwitches()
        {
            LevelManager lm = Singleton<LevelManager>.Instance;
            return lm != null && lm.level != null ? lm.level.allSwitches : null;
        }

        private static int SwitchIndexOf(Switch s)
        {
            Switch[] arr = AllSwitches();
            if (arr == null || s == null) return -1;
            return Array.IndexOf(arr, s);
        }

        private static Switch SwitchByIndex(int idx)
        {
            Switch[] arr = AllSwitches();
            if (arr == null || idx < 0 || idx >= arr.Length) return null;
            return arr[idx];
        }

        /// <summary>
        /// The host sends the switch index and the activating player's id.
        /// </summary>
        internal void OnHostSwitchActivated(Switch sw, Actor activator)
        {
            if (!NetworkedStart || _session.Role != NetRole.Host || sw == null) return;
            int idx = SwitchIndexOf(sw);
            if (idx < 0) return;
            // Any activator that is not a Player is sent as -1.
            int activatorId = activator is Player p ? p.playerID : -1;
            _session.WorldSync?.HostSwitchActivated(idx, activatorId);
            _log?.Invoke($"[Switch] host activated {idx} by {activatorId}");
        }

        private void OnSwitchActivated(int switchIndex, int activatorGlobal)
        {
            // SwitchActivateMethod is called through reflection; if it was not resolved, client
            // replay does nothing.
            if (!NetworkedStart || _session.Role != NetRole.Client || SwitchActivateMethod == null) return;
            Switch sw = SwitchByIndex(switchIndex);
            if (sw == null) return;
            Player activator = null;
            // 255 is treated as "no activator". An id that matches no current player also leaves
            // activator null.
            if (activatorGlobal != 255)
            {
                GameManager gm = Singleton<GameManager>.Instance;
                if (gm?.players != null)
                    for (int i = 0; i < gm.players.Count; i++)
                        if (gm.players[i] != null && gm.players[i].playerID == activatorGlobal) { activator = gm.players[i]; break; }
            }
            // The switch's activate method receives the matched player, or null.
            SwitchActivateMethod.Invoke(sw, new object[] { activator });
            _log?.Invoke($"[Switch] client replay {switchIndex} by {activatorGlobal}");
        }

        // --- destructable obstacles --------------------------------------------

        private static List<InteractiveObstacle> AllInteractiveObstacles()
        {
            LevelManager lm = Singleton<LevelManager>.Instance;
            return lm != null && lm.level != null ? lm.level.allInteractiveObstacles : null;
        }

        /// <summary>
        /// Indices come from the level's interactive-obstacle list, which also holds
        /// non-destructable obstacles, so only those at destructable slots are ever replayed.
        /// </summary>
        private static int ObstacleIndexOf(InteractiveObstacle o)
        {
            List<InteractiveObstacle> list = AllInteractiveObstacles();
            if (list == null || o == null) return -1;
            return list.IndexOf(o);
        }

        private static InteractiveObstacle ObstacleByIndex(int idx)
        {
            List<InteractiveObstacle> list = AllInteractiveObstacles();
            if (list == null || idx < 0 || idx >= list.Count) return null;
            return list[idx];
        }

        /// <summary>
        /// Hits are reported with a sink flag and the hit force, and the index must fit a byte.
        /// </summary>
        internal void OnHostObstacleDamaged(DestructableObstacle obstacle, bool sink, Vector2 force)
        {
            if (!NetworkedStart || _session.Role != NetRole.Host || obstacle == null) return;
            int idx = ObstacleIndexOf(obstacle);
            if (idx < 0 || idx > byte.MaxValue) return;
            _session.WorldSync?.HostObstacleHit(idx, sink, force.x, force.y);
            // hitsLeft is logged as seen on the host after the hit, for comparison with the client
            // replay log.
            _log?.Invoke($"[Obstacle] host hit {idx} sink={sink} left={obstacle.hitsLeft}");
        }

        private void OnObstacleHit(int index, bool sink, float forceX, float forceY)
        {
            if (!NetworkedStart || _session.Role != NetRole.Client) return;
            DestructableObstacle obstacle = ObstacleByIndex(index) as DestructableObstacle;
            // An obstacle that is already inactive, and so already destroyed, is skipped, so a
            // late or repeated hit cannot damage it again.
            if (obstacle == null || !obstacle.gameObject.activeSelf) return;
            // The flag marks the damage calls below as a replay. The finally block clears it even
            // if the damage code throws.
            ReplayingObstacleHit = true;
            try
            {
                if (sink)
                    obstacle.TakeSinkDamage();
                else
                    ObstacleTakeDamageMethod?.Invoke(obstacle, new object[] { new Vector2(forceX, forceY) });
            }
            finally
            {
                ReplayingObstacleHit = false;
            }
            _log?.Invoke($"[Obstacle] client replay {index} sink={sink} left={obstacle.hitsLeft}");
        }

        /// <summary>
        /// Resync path: the obstacle is set straight to zero hits and deactivated, with no damage
        /// effects played.
        /// </summary>
        private void ForceObstacleDestroyed(int index)
        {
            DestructableObstacle obstacle = ObstacleByIndex(index) as DestructableObstacle;
            if (obstacle == null || !obstacle.gameObject.activeSelf) return;
            obstacle.hitsLeft = 0;
            obstacle.gameObject.SetActive(false);
        }

        // --- plants -------------------------------------------------------------

        internal static bool PlantWasCut(Plant p)
        {
            // PlantIsCutRef reads the plant's cut state; a null plant counts as not cut.
            return p != null && PlantIsCutRef(p);
        }

        private Plant[] Plants()
        {
            // Same cached, position-sorted scheme as TrapFloors, cleared in OnLevelInit.
            if (_plants != null) return _plants;
            var arr = Object.FindObjectsOfType<Plant>();
            Array.Sort(arr, (x, y) =>
            {
                Vector3 p = x.transform.position, q = y.transform.position;
                int c = p.x.CompareTo(q.x);
                return c != 0 ? c : p.y.CompareTo(q.y);
            });
            _plants = arr;
            return _plants;
        }

        private int PlantIndexOf(Plant p)
        {
            if (p == null) return -1;
            return Array.IndexOf(Plants(), p);
        }

        private Plant PlantByIndex(int idx)
        {
            Plant[] arr = Plants();
            if (idx < 0 || idx >= arr.Length) return null;
            return arr[idx];
        }

        internal void OnHostPlantCut(Plant plant, bool leafLitter)
        {
            if (!NetworkedStart || _session.Role != NetRole.Host || plant == null) return;
            int idx = PlantIndexOf(plant);
            // Plant ids travel as ushort, so indices up to 65535 can be sent.
            if (idx < 0 || idx > ushort.MaxValue) return;
            // InPlantCatchFire is read at the moment of the host cut and sent as the burned flag.
            _session.WorldSync?.HostPlantCut(idx, leafLitter, InPlantCatchFire);
            _log?.Invoke($"[Plant] host cut {idx} litter={leafLitter} burned={InPlantCatchFire}");
        }

        private void OnPlantCut(int index, bool leafLitter, bool burned)
        {
            if (!NetworkedStart || _session.Role != NetRole.Client) return;
            Plant plant = PlantByIndex(index);
            if (plant == null) return;
            CellManager cell = Singleton<CellManager>.Instance;
            // Fire effects only play when the plant is not already cut, so a repeated message does
            // not replay fire. Cut is still called either way.
            if (burned && cell != null && !PlantIsCutRef(plant))
            {
                Vector3 p = plant.transform.position;
                // The fire effect is placed 3 units toward negative z from the plant.
                cell.PlayFirePFXAt(p - new Vector3(0f, 0f, 3f));
                cell.SetPlantOnFire();
            }
            plant.Cut(leafLitter);
            _log?.Invoke($"[Plant] client replay {index} litter={leafLitter} burned={burned}");
        }

        /// <summary>Resync: cut a plant directly without fire VFX.</summary>
        private void ForcePlantCut(int index)
        {
            // Out-of-range indices give null and are ignored.
            Plant plant = PlantByIndex(index);
            if (plant != null)
                plant.Cut(false);
        }

        /// <summary>
        /// Dev tool: change the current round's sudden-death time.
        /// </summary>
        public float DebugSetSuddenDeathTime(float seconds)
        {
            // -1 signals missing settings. The seconds value is stored without checks.
            SettingsManager sm = Singleton<SettingsManager>.Instance;
            if (sm == null || sm.MatchSettings == null) return -1f;
            sm.MatchSettings.suddenDeathTime = seconds;
            _log?.Invoke($"[ShrinkBounds] dev suddenDeathTime={seconds:0.#}s (host triggers sudden death when the round passes it)");
            return seconds;
        }

        /// <summary>Current suddenDeathTime, or -1 if no settings are loaded.</summary>
        public float DebugGetSuddenDeathTime()
        {
            SettingsManager sm = Singleton<SettingsManager>.Instance;
            if (sm == null || sm.MatchSettings == null) return -1f;
            return sm.MatchSettings.suddenDeathTime;
        }

        // --- Dev: match-flow settings and option toggles ---

        /// <summary>Dev tool: change the target score for the match (only positive values are applied).</summary>
        public int DebugSetScoreGoal(int goal)
        {
            SettingsManager sm = Singleton<SettingsManager>.Instance;
            if (sm == null) return -1;
            // Zero or negative goals are ignored, and the current goal is still returned and
            // logged.
            if (goal > 0)
                sm.matchScoreGoal = goal;
            _log?.Invoke($"[MatchFlow] dev matchScoreGoal={sm.matchScoreGoal} (match ends when a row reaches it)");
            return sm.matchScoreGoal;
        }

        /// <summary>Current score goal, or -1 if no settings are loaded.</summary>
        public int DebugGetScoreGoal()
        {
            SettingsManager sm = Singleton<SettingsManager>.Instance;
            if (sm == null) return -1;
            return sm.matchScoreGoal;
        }

        /// <summary>Read a boolean match option (0 =canThrowDiscs, 1 =canRetrieveDiscs, 2 =edgeProtection).</summary>
        public bool DebugGetMatchFlag(int flag)
        {
            // Missing settings or an unknown flag number read as false.
            MatchSettings ms = Singleton<SettingsManager>.Instance?.MatchSettings;
            if (ms == null) return false;
            switch (flag)
            {
                case 0: return ms.canThrowDiscs;
                case 1: return ms.canRetrieveDiscs;
                // edgeProtection is numeric and counts as on when it is above zero.
                case 2: return ms.edgeProtection > 0;
                default: return false;
            }
        }

        /// <summary>Toggle a boolean match option (same numbering as DebugGetMatchFlag) and return its new value.</summary>
        public bool DebugToggleMatchFlag(int flag)
        {
            MatchSettings ms = Singleton<SettingsManager>.Instance?.MatchSettings;
            if (ms == null) return false;
            switch (flag)
            {
                case 0:
                    ms.canThrowDiscs = !ms.canThrowDiscs;
                    _log?.Invoke($"[MatchFlow] dev canThrowDiscs={ms.canThrowDiscs}");
                    return ms.canThrowDiscs;
                case 1:
                    ms.canRetrieveDiscs = !ms.canRetrieveDiscs;
                    _log?.Invoke($"[MatchFlow] dev canRetrieveDiscs={ms.canRetrieveDiscs}");
                    return ms.canRetrieveDiscs;
                case 2:
                    // Any positive value turns into 0, and 0 or below turns into 1.
                    ms.edgeProtection = ms.edgeProtection <= 0 ? 1 : 0;
                    _log?.Invoke($"[MatchFlow] dev edgeProtection={ms.edgeProtection}");
                    return ms.edgeProtection > 0;
                default:
                    return false;
            }
        }

        // --- shrinking level boundary relay (host -> client) ---

        /// <summary>True while OnShrinkBoundsReceived is driving StartShrinkingLevelBoundary, so the StartShrinkingLevelBoundary patch knows not to relay it back and loop forever.</summary>
        internal bool ReplayingShrinkBounds { get; private set; }

        /// <summary>True while a relayed kill is being applied on the client.</summary>
        internal bool ApplyingRelayedKill => _applyingRelayedKill;

        /// <summary>
        /// A host without a boundary owner sends -1.
        /// </summary>
        internal void OnHostShrinkBounds(Vector3 targetPos, bool showMarker, Player boundaryOwner)
        {
            if (!NetworkedStart || _session.Role != NetRole.Host) return;
            int owner = boundaryOwner != null ? boundaryOwner.playerID : -1;
            _session.WorldSync?.HostShrinkBounds(targetPos.x, targetPos.y, owner, showMarker);
            _log?.Invoke($"[ShrinkBounds] host target=({targetPos.x:0.0},{targetPos.y:0.0}) owner={owner} marker={showMarker}");
        }

        private void OnShrinkBoundsReceived(float targetX, float targetY, int ownerGlobal, bool showMarker)
        {
            if (!NetworkedStart || _session.Role != NetRole.Client) return;
            LevelManager lm = Singleton<LevelManager>.Instance;
            if (lm == null) return;

            // Mark sudden death as started before StartShrinkingLevelBoundary runs.
            GameManager gm = Singleton<GameManager>.Instance;
            Player owner = null;
            // 255 is treated as "no owner", and an id with no matching player also leaves owner
            // null.
            if (ownerGlobal != 255 && gm?.players != null)
                for (int i = 0; i < gm.players.Count; i++)
                    if (gm.players[i] != null && gm.players[i].playerID == ownerGlobal) { owner = gm.players[i]; break; }
            if (gm != null) gm.suddenDeathStarted = true;
            // The client shrink timer starts from zero until the first relayed tick arrives.
            _clientShrinkTimer = 0f;

            // The flag is cleared in finally so a throw inside the call cannot leave relaying
            // switched off.
            ReplayingShrinkBounds = true;
            try
            {
                lm.StartShrinkingLevelBoundary(new Vector3(targetX, targetY, 0f), showMarker, owner);
            }
            finally
            {
                ReplayingShrinkBounds = false;
            }
            _log?.Invoke($"[ShrinkBounds] client replay target=({targetX:0.0},{targetY:0.0}) owner={ownerGlobal}");
        }

        internal void OnHostShrinkStop()
        {
            if (!NetworkedStart || _session.Role != NetRole.Host) return;
            _session.WorldSync?.HostShrinkStop();
            _log?.Invoke("[ShrinkBounds] host stop");
        }

        private void OnShrinkTick(float timer)
        {
            if (!NetworkedStart || _session.Role != NetRole.Client) return;
            // The tick is only stored here; ApplyClientShrinkTimer writes it into LevelManager
            // each frame.
            _clientShrinkTimer = timer;
        }

        private void OnShrinkStop()
        {
            if (!NetworkedStart || _session.Role != NetRole.Client) return;
            // Zeroing the timer first means the per-frame write no longer pushes a stale shrink
            // value.
            _clientShrinkTimer = 0f;
            LevelManager lm = Singleton<LevelManager>.Instance;
            // Stop is only called while shrinking, so a repeated stop message has no effect.
            if (lm != null && lm.isLevelBoundaryShrinking)
                lm.StopShrinkingLevelBoundary();
        }

        /// <summary>
        /// Per-frame client rule for the boundary: drive LevelManager's shrink
        /// timer off the last relayed tick (0 outside sudden death).
        /// </summary>
        internal void ApplyClientShrinkTimer(LevelManager lm)
        {
            if (lm == null) return;
            // ShrinkTimerRef returns a ref to the LevelManager's timer, so this assignment writes
            // the field directly and overrides the timer's local progress every frame.
            ShrinkTimerRef(lm) = _clientShrinkTimer;
        }

        // --- level-state resync for a newly arrived connection ---

        /// <summary>Host: push current floor + destroyed-obstacle + cut-plant state to one just-arrived connection. No-op outside a networked session.</summary>
        internal void ResyncWorldStateTo(int conn)
        {
            // The digest is built from the current scene state, not from a log of past events.
            if (!NetworkedStart || _session.Role != NetRole.Host) return;
            TrapFloor[] traps = TrapFloors();
            var floors = new List<WorldFloorState>();
            for (int i = 0; i < traps.Length; i++)
            {
                TrapFloor f = traps[i];
                // Trap floors in the none state are left out. The state is sent as the enum's byte
                // value.
                if (f == null || f.fallState == TrapFloor.FallState.none) continue;
                floors.Add(new WorldFloorState { Kind = 1, Index = (byte)i, State = (byte)f.fallState });
            }
            FallingFloor[] fs = AllFallingFloors();
            if (fs != null)
                for (int i = 0; i < fs.Length && i <= byte.MaxValue; i++)
                {
                    FallingFloor f = fs[i];
                    if (f == null) continue;
                    FallingFloor.FallState st = f.fallState;
                    // Only Crumbling, Shaking and Fallen are sent; other states need no replay.
                    if (st != FallingFloor.FallState.Crumbling && st != FallingFloor.FallState.Shaking && st != FallingFloor.FallState.Fallen) continue;
                    floors.Add(new WorldFloorState { Kind = 2, Index = (byte)i, State = (byte)st });
                }
            var obstacles = new List<byte>();
            List<InteractiveObstacle> list = AllInteractiveObstacles();
            if (list != null)
                for (int i = 0; i < list.Count && i <= byte.MaxValue; i++)
                {
                    // An obstacle counts as destroyed when it is a DestructableObstacle whose
                    // GameObject is inactive.
                    if (!(list[i] is DestructableObstacle d) || d == null || d.gameObject.activeSelf) continue;
                    obstacles.Add((byte)i);
                }
            var plants = new List<ushort>();
            Plant[] pl = Plants();
            for (int i = 0; i < pl.Length && i <= ushort.MaxValue; i++)
                if (pl[i] != null && PlantIsCutRef(pl[i])) plants.Add((ushort)i);
            // Nothing is sent when all three lists are empty.
            if (floors.Count > 0 || obstacles.Count > 0 || plants.Count > 0)
                _session.WorldSync?.SendWorldState(conn, floors.ToArray(), obstacles.ToArray(), plants.ToArray());
        }

        /// <summary>Client: apply a received level-state digest. Destroyed obstacles and cut plants first, then floors.</summary>
        private void OnFloorStates(WorldFloorState[] floors, byte[] destroyedObstacles, ushort[] cutPlants)
        {
            if (!NetworkedStart || _session.Role != NetRole.Client) return;
            // Each destroyed index goes through ForceObstacleDestroyed, which skips missing or
            // already inactive obstacles.
            if (destroyedObstacles != null)
                for (int i = 0; i < destroyedObstacles.Length; i++)
                    ForceObstacleDestroyed(destroyedObstacles[i]);
            if (cutPlants != null)
                for (int i = 0; i < cutPlants.Length; i++)
                    ForcePlantCut(cutPlants[i]);
            if (floors == null) return;
            for (int i = 0; i < floors.Length; i++)
            {
                WorldFloorState f = floors[i];
                // A fallen falling floor jumps straight to its end state. Every other entry
                // replays its fall from the start through OnFloorFell, so shaking or crumbling
                // floors and trap floors in any sent state begin their fall again on the client.
                if (f.Kind == 2 && f.State == (byte)FallingFloor.FallState.Fallen)
                    ForceFallingFloorFallen(FallingFloorByIndex(f.Index));
                else
                    OnFloorFell(f.Kind, f.Index);
            }
        }

        private static void ForceFallingFloorFallen(FallingFloor floor)
        {
            // Running this twice does nothing, because an already fallen floor is skipped.
            if (floor == null || floor.fallState == FallingFloor.FallState.Fallen) return;
            floor.fallState = FallingFloor.FallState.Fallen;
            // Moving the floor to the Default layer, hiding its renderer and deactivating its
            // children makes it match a fallen floor without playing the fall.
            floor.gameObject.layer = LayerMask.NameToLayer("Default");
            if (floor.floorRenderer != null) floor.floorRenderer.enabled = false;
            // GetComponentsInChildren with true also returns inactive children and floor.floor's
            // own Transform, so floor.floor itself is deactivated too.
            if (floor.floor != null)
                foreach (Transform t in floor.floor.GetComponentsInChildren<Transform>(true))
                    if (t != null) t.gameObject.SetActive(false);
        }

        // --- Weather relay (host->client) ---

        /// <summary>Arm the one-shot force-day roll flag.</summary>
        internal void ArmForceDayRoll() { _forcingDayRoll = true; }
        /// <summary>
        /// Clears the flag without reading it; clients call this on every level load.
        /// </summary>
        internal void DisarmForceDayRoll() { _forcingDayRoll = false; }

        /// <summary>Returns true once if the force-day roll flag was armed, clearing it.</summary>
        internal bool ConsumeForceDayRoll()
        {
            // Returns true only on the first call after arming. Later calls return false until the
            // flag is armed again.
            if (!_forcingDayRoll) return false;
            _forcingDayRoll = false;
            return true;
        }

        /// <summary>
        /// Level start: reset per-level caches and buffers. The host broadcasts
        /// whether the level is night/storm or day; a client applies a weather
        /// message that arrived before the level was loaded.
        /// </summary>
        internal void OnLevelInit(Level lvl, bool authoredDark)
        {
            // _currentLevel is kept so weather messages that arrive later can be applied to it.
            if (lvl == null) return;
            _currentLevel = lvl;
            // Clearing both caches makes the sorted TrapFloor and Plant lists rebuild against the
            // new scene.
            _trapFloors = null;
            _plants = null;
            // A new round starts a new delta baseline — drop any stale coalesced
            // states so they can't revert re-spawned obstacles.
            _session.StateSync?.ClearBuffers();
            // Per-level event timing and tracking collections are emptied so entries from the
            // previous level cannot carry over.
            _pendingKills.Clear();
            _clientBurning.Clear();
            _wobbleSentAt.Clear();
            _wobbleLocalAt.Clear();
            _slamSentAt.Clear();
            _slamLocal.Clear();
            _slamLocalAt.Clear();
            _preEvaporated.Clear();
            if (HostRole)
            {
                // Night is only forced on levels authored as dark, and only while _forceNight is
                // set.
                if (_forceNight && authoredDark) ApplyNight(lvl, host: true);
                // isDarkLevel is read after the possible ApplyNight, which sets it to true.
                bool night = lvl.isDarkLevel;
                _hostWeatherNight = night;
                _session.WorldSync?.HostWeather(night);
                _log?.Invoke($"[Weather] host {(night ? "night/storm" : "day")} (level {LevelIndex})");
            }
            else
            {
                // Clients never keep a force-day roll armed across levels.
                DisarmForceDayRoll();
                // Applies a weather message that OnWeatherReceived stored before this level
                // existed, then clears it so it is used once.
                if (_pendingWeatherValid)
                {
                    _pendingWeatherValid = false;
                    if (_pendingWeatherNight) ApplyNight(lvl, host: false);
                    else ApplyDay(lvl);
                    _log?.Invoke(($"[Weather] client " + (_pendingWeatherNight ? "night/storm" : "day") + " (applied on level load)"));
                }
            }
        }

        private void OnWeatherReceived(bool night)
        {
            if (!NetworkedStart || _session.Role != NetRole.Client) return;
            // With no level yet, only the latest message is kept, and a newer one overwrites an
            // older one.
            if (_currentLevel == null) { _pendingWeatherValid = true; _pendingWeatherNight = night; return; }
            if (night) ApplyNight(_currentLevel, host: false);
            else ApplyDay(_currentLevel);
            _log?.Invoke(($"[Weather] client " + (night ? "night/storm" : "day")));
        }

        /// <summary>
        /// Switch a level to night: global tint keyword, ambient dark, night
        /// lighting rig. Only the host runs a storm timer; clients disable it.
        /// </summary>
        private void ApplyNight(Level lvl, bool host)
        {
            if (lvl == null) return;

            // The shader keyword is global, so it affects every material that reads it.
            UnityEngine.Shader.EnableKeyword("GlobalTint_ON");
            // SetAmbientDarkMethod is called through reflection with no arguments; if it is
            // unresolved, this step is skipped.
            SetAmbientDarkMethod?.Invoke(lvl, null);

            if (lvl.lightingRigDay != null) lvl.lightingRigDay.SetActive(false);
            if (lvl.lightingRigNight != null) lvl.lightingRigNight.SetActive(true);
            // Marking the level dark is what OnLevelInit reads back when it broadcasts the host's
            // weather.
            lvl.isDarkLevel = true;

            if (host)
            {
                float[] storm = StormDurationsRef(lvl);
                // StormTimerRef returns a ref to the level's storm timer. The host draws a float
                // between the two configured durations, and falls back to 3 seconds when fewer
                // than two are set.
                StormTimerRef(lvl) = storm != null && storm.Length >= 2 ? UnityEngine.Random.Range(storm[0], storm[1]) : 3f;
            }
            else
            {
                // Clients get the ClientStormDisabled value instead of a random timer.
                StormTimerRef(lvl) = ClientStormDisabled;
            }
        }

    }
}
