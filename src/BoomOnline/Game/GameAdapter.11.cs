/*
 * Harmony patches that turn the single-machine game into a host-authoritative networked match.
 * Nearly every patch reads GameAdapter.Active and its NetworkedStart flag. Outside a networked
 * match they let the native code run untouched; inside one they either keep it on the host, skip
 * it on clients, or hand the event to the adapter to broadcast or paint relayed state.
 * RemotePlayerMarker and RemoteDiscMarker tag the objects whose motion comes from the network, and
 * several patches key off them. Flags such as ApplyingReviveStream, ApplyingRelayedAlive,
 * ReproducingContact and ReplayingWobble let the adapter's own replays of relayed events pass
 * through gates that would otherwise block or re-report them. The nested GameAdapter types are
 * plain records for queued or per-object network state.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using HarmonyLib;
using UnityEngine;

namespace BoomOnline.Game
{
    public sealed partial class GameAdapter
    {
        /// <summary>
        /// A named step pairing a readiness check with an action to apply, plus a float time stamp
        /// kept in HeadSince.
        /// </summary>
        private sealed class PendingFlowCue
        {
            public string Name;
            public Func<bool> Ready;
            public Action Apply;
            public float HeadSince;
        }

        /// <summary>
        /// Start and end positions with a start time and the owning Player, describing one movement
        /// between two points.
        /// </summary>
        private struct DespawnPlayout
        {
            public Vector3 Start;
            public Vector3 End;
            public float StartTime;
            public Player Owner;
        }

        /// <summary>
        /// Per-obstacle rotation and rotational velocity; Has tells a filled entry from a default
        /// one, whose values are also zero.
        /// </summary>
        private struct ObsTrack
        {
            public float Rot;
            public float VRot;
            public bool Has;
        }

        /// <summary>
        /// Owner index, powerup id and flag bits for a disc spawn that has not been applied yet.
        /// </summary>
        private struct PendingDiscSpawn
        {
            public int Owner;
            public ushort Powerup;
            public byte Flags;
        }

        /// <summary>
        /// An effect callback held until the time in Due.
        /// </summary>
        private struct PendingFx
        {
            public float Due;
            public Action Play;
        }

        /// <summary>
        /// A kill held until Due, with victim and killer indices, the death type narrowed to a
        /// byte, and the X/Y position.
        /// </summary>
        private struct PendingKill
        {
            public float Due;
            public int Victim;
            public int Killer;
            public byte DeathType;
            public float X;
            public float Y;
        }

        /// <summary>
        /// Pickup bookkeeping: a baseline count, the puppet's network id, an expiry time and the
        /// time of the last send.
        /// </summary>
        private struct PendingPickup
        {
            public int Baseline;
            public int PuppetNetId;
            public float Expiry;
            public float LastSendTime;
        }

        /// <summary>
        /// A position with an expiry time.
        /// </summary>
        private struct PredictIce
        {
            public float X;
            public float Y;
            public float Expiry;
        }

        /// <summary>
        /// Last world XY and an offset, with the floor and obstacle ids last seen as bytes; Has
        /// marks a filled entry.
        /// </summary>
        private struct RiderBlend
        {
            public Vector2 LastWorldXY;
            public Vector2 Offset;
            public byte LastFloorId;
            public byte LastObstacleId;
            public bool Has;
        }

        /// <summary>
        /// A parked position with the time elapsed since parking.
        /// </summary>
        private struct TeleportPark
        {
            public Vector2 Pos;
            public float Elapsed;
        }
    }

    /// <summary>
    /// After CreatePlayer, sets up the new avatar for either a local seat or a remote one. Remote
    /// players get the marker the other patches check. Their interpolation and AI are removed, so
    /// only relayed state moves them.
    /// </summary>
    [HarmonyPatch(typeof(GameManager), "CreatePlayer")]
    static class CreatePlayerPatch
    {
        static void Postfix(GameManager __instance, UILobbyPlayer lobbyPlayer)
        {
            GameAdapter ad = GameAdapter.Active;
            if (ad == null || !ad.NetworkedStart || ad.Roster == null)
                return;
            int gi = lobbyPlayer.playerID;
            // Takes the last entry of players as the player just created, so this relies on
            // CreatePlayer appending it.
            Player p = __instance.players[__instance.players.Count - 1];
            // A local player's Rewired id is mapped from its global id through the roster, so the
            // right local controller drives it.
            if (ad.Roster.IsLocal(gi))
            {
                RewiredController rc = p.GetComponent<RewiredController>();
                if (rc != null)
                    rc.rewiredID = ad.Roster.LocalOf(gi);
            }
            else
            {
                // Added before the other changes; RewiredController.Update, Player.FixedUpdate and
                // the collision patches all test for this component.
                p.gameObject.AddComponent<RemotePlayerMarker>();
                var smooth = p.GetComponent<InterpolatedTransform>();
                if (smooth != null) smooth.enabled = false; // paint only moves remotes
                // Destroying the AI keeps a local brain from steering an avatar whose motion comes
                // from the network.
                PlayerAI ai = p.GetComponent<PlayerAI>();
                if (ai != null)
                    UnityEngine.Object.Destroy(ai);
            }
        }
    }

    /// <summary>
    /// Controls whether the native controller reads input each frame, and lets developer automation
    /// act on local players after it.
    /// </summary>
    [HarmonyPatch(typeof(RewiredController), "Update")]
    static class RewiredControllerUpdatePatch
    {
        static bool Prefix(RewiredController __instance)
        {
            // Checked before the session test, so a marked avatar never reads input whatever the
            // adapter state.
            if (__instance.GetComponent<RemotePlayerMarker>() != null)
                return false; // remote avatars take no commands

            GameAdapter ad = GameAdapter.Active;
            if (ad == null || !ad.NetworkedStart)
                return true;
            // GameManager.Pause is skipped in networked play, so the world keeps running behind
            // the menu. Update is skipped, so inputMove would keep its last value; zeroing it
            // first stops the player from drifting.
            if (ad.IsLocalPauseMenuOpen())
            {
                Player plp = __instance.GetComponent<Player>();
                if (plp != null && plp.playerInput != null)
                    plp.playerInput.inputMove = Vector2.zero;
                return false;
            }
            return true;
        }

        static void Postfix(RewiredController __instance)
        {
            GameAdapter ad = GameAdapter.Active;
            if (ad == null || !ad.NetworkedStart)
                return;
            // Returns early unless at least one developer automation flag is set, so normal play
            // pays only this check.
            if (!ad.AutoFightLocal && !ad.AutoAttackLocal && !ad.AutoDashLocal
                && !ad.AutoDashAtTargetLocal && !ad.AutoThrowLocal && !ad.HoldThrowLocal
                && !ad.HoldThrowReleasePending && !ad.InvulnLocal)
                return;
            if (__instance.GetComponent<RemotePlayerMarker>() != null)
                return;
            Player p = __instance.GetComponent<Player>();
            // Called after the controller's own Update, so whatever DriveDevInput writes follows
            // the native input read for this frame.
            if (p != null)
                ad.DriveDevInput(p);
        }
    }

    /// <summary>Host paths for the match playlist: broadcast the shuffled order at match start.</summary>
    [HarmonyPatch(typeof(LevelManager), "BuildMatchPlaylist")]
    static class BuildMatchPlaylistPatch
    {
        /// <summary>
        /// The host pins and broadcasts its playlist. Every other networked peer takes the
        /// ClientBuildPlaylist path on the same LevelManager instead.
        /// </summary>
        static void Postfix(LevelManager __instance)
        {
            GameAdapter ad = GameAdapter.Active;
            if (ad == null || !ad.NetworkedStart)
                return;
            if (ad.HostRole) { ad.HostPinAndBroadcastPlaylist(__instance); return; }
            ad.ClientBuildPlaylist(__instance);
        }
    }

    /// Keep procedural obstacle/hazard placement on one object order. Unity tag discovery is global
    /// load-order dependent and the generator's per-placement RNG read exposes that difference.
    [HarmonyPatch(typeof(LevelProcedural), "GenerateNewLevel")]
    static class LevelProcedural_GenerateNewLevel_Patch
    {
        /// <summary>
        /// Rewrites GenerateNewLevel's IL, replacing each direct call to
        /// GameObject.FindGameObjectsWithTag(string) with the sorted wrapper below. The wrapper
        /// takes the same string argument and returns the same array type, so the surrounding stack
        /// use is unchanged. Only Call instructions whose operand is exactly that overload are
        /// swapped; all other instructions pass through.
        /// </summary>
        static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
        {
            var targetMethod = AccessTools.Method(typeof(GameObject), nameof(GameObject.FindGameObjectsWithTag), new Type[] { typeof(string) });
            var replacementMethod = AccessTools.Method(typeof(LevelProcedural_GenerateNewLevel_Patch), nameof(GetDeterministicGameObjectsWithTag));
            foreach (var instruction in instructions)
                if (instruction.opcode == System.Reflection.Emit.OpCodes.Call
                    && instruction.operand is System.Reflection.MethodInfo methodInfo
                    && methodInfo == targetMethod)
                    yield return new CodeInstruction(System.Reflection.Emit.OpCodes.Call, replacementMethod);
                else
                    yield return instruction;
        }

        /// <summary>
        /// Returns the native tag search, reordered only during a networked match, so the sort
        /// never changes offline behaviour.
        /// </summary>
        public static GameObject[] GetDeterministicGameObjectsWithTag(string tag)
        {
            GameObject[] taggedObjects = GameObject.FindGameObjectsWithTag(tag);
            GameAdapter ad = GameAdapter.Active;
            if (ad != null && ad.NetworkedStart)
                Array.Sort(taggedObjects, (aObj, bObj) =>
                {
                    int primary = aObj.transform.position.x.CompareTo(bObj.transform.position.x);
                    if (primary == 0)
                        primary = aObj.transform.position.y.CompareTo(bObj.transform.position.y);
                    if (primary == 0)
                        primary = string.Compare(aObj.name, bObj.name, StringComparison.Ordinal);
                    return primary;
                });
            return taggedObjects;
        }
    }

    [HarmonyPatch(typeof(GameManager), "PrepareRound")]
    static class PrepareRoundSeedPatch
    {
        /// <summary>
        /// Seeds Unity's global RNG with the shared spawn seed just before PrepareRound. Peers
        /// holding the same seed then draw the same sequence while the round is prepared.
        /// </summary>
        static void Prefix()
        {
            GameAdapter ad = GameAdapter.Active;
            if (ad == null || !ad.NetworkedStart)
                return;
            UnityEngine.Random.InitState(ad.CurrentSpawnSeed);
        }
    }

    [HarmonyPatch(typeof(Level), nameof(Level.ShuffleSpawnPoints))]
    static class ShuffleSpawnPointsPatch
    {
        /// <summary>
        /// Replaces the native shuffle with the adapter's seeded one. Returning false skips the
        /// original, so the list gets only the seeded order.
        /// </summary>
        static bool Prefix(List<Transform> spawnPoints)
        {
            GameAdapter ad = GameAdapter.Active;
            if (ad == null || !ad.NetworkedStart)
                return true;
            ad.SeededShuffleSpawnPoints(spawnPoints, ad.CurrentSpawnSeed);
            return false;
        }
    }

    [HarmonyPatch(typeof(CameraFX), nameof(CameraFX.ResetCamera))]
    static class SpawnDiagPatch
    {
        /// <summary>
        /// After each camera reset in a networked match, logs one block of spawn diagnostics. It
        /// lists role and seed, up to eight spawn points, and each player's global id, team,
        /// locality and position.
        /// </summary>
        static void Postfix()
        {
            GameAdapter ad = GameAdapter.Active;
            if (ad == null || !ad.NetworkedStart)
                return;
            GameManager gm = Singleton<GameManager>.Instance;
            if (gm == null || gm.players == null || gm.players.Count == 0)
                return;
            string role = ad.HostRole ? "HOST" : "CLIENT";
            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            sb.AppendLine($"[SpawnDiag] {role} seed={ad.CurrentSpawnSeed} players={gm.players.Count}");
            Level lvl = Singleton<LevelManager>.Instance?.level;
            if (lvl != null && lvl.playerSpawnPoints != null)
            {
                sb.AppendLine($"[SpawnDiag] spawnPoints.Count={lvl.playerSpawnPoints.Count} levelType={lvl.GetType().Name}");
                // The i < 8 bound caps the spawn-point lines; null entries are skipped but still
                // count toward the cap.
                for (int i = 0; i < lvl.playerSpawnPoints.Count && i < 8; i++)
                {
                    Transform sp = lvl.playerSpawnPoints[i];
                    if (sp == null) continue;
                    sb.AppendLine($"[SpawnDiag]   sp[{i}]=({sp.position.x:F2},{sp.position.y:F2})");
                }
            }
            var roster = ad.Roster;
            for (int i = 0; i < gm.players.Count; i++)
            {
                Player p = gm.players[i];
                if (p == null) continue;
                Vector3 pos = p.transform.position;
                bool isLocal = roster != null && roster.IsLocal(p.playerID);
                sb.AppendLine($"[SpawnDiag]   p[{i}] g={p.playerID} team={p.team} local={isLocal} pos=({pos.x:F2},{pos.y:F2})");
            }
            // Draws one value from the global RNG and logs it. Matching probes on host and client
            // suggest their RNG states agree after spawning. The draw also advances the sequence
            // for any later random use.
            int probe = UnityEngine.Random.Range(0, 100000);
            sb.Append($"[SpawnDiag] postRNG probe={probe}");
            Debug.Log(sb.ToString());
        }
    }

    [HarmonyPatch(typeof(UIMenuMatchSettings), "UIResponse_Fight")]
    static class MatchStartFightPatch
    {
        /// <summary>
        /// Applies only to the host. Once a networked match has started, the Fight button is
        /// swallowed. Before that, it starts the match through the adapter instead of the native
        /// handler, and returns false either way.
        /// </summary>
        static bool Prefix()
        {
            GameAdapter ad = GameAdapter.Active;
            if (ad == null || !ad.HostRole)
                return true;
            if (ad.NetworkedStart)
                return false;
            ad.HostStartMatchFromLobby();
            return false;
        }
    }

    /// Client owns NO local round resolution while networked.
    [HarmonyPatch(typeof(GameManager), "CheckPlayersLeftStanding")]
    static class CheckPlayersLeftStandingPatch
    {
        /// <summary>
        /// On networked clients the native standing check is skipped. __result gets NoOpRoutine's
        /// enumerator instead of being left unset, so whatever starts the coroutine still receives
        /// one.
        /// </summary>
        static bool Prefix(ref IEnumerator __result)
        {
            GameAdapter ad = GameAdapter.Active;
            if (ad == null || !ad.NetworkedStart || ad.HostRole)
                return true;
            __result = GameAdapter.NoOpRoutine();
            return false;
        }
    }

    [HarmonyPatch(typeof(GameManager), "EndMatch")]
    static class EndMatchClientGatePatch
    {
        /// <summary>
        /// Same gate for EndMatch: clients return the no-op routine, so only the host runs native
        /// match-end logic.
        /// </summary>
        static bool Prefix(ref IEnumerator __result)
        {
            GameAdapter ad = GameAdapter.Active;
            if (ad == null || !ad.NetworkedStart || ad.HostRole)
                return true;
            __result = GameAdapter.NoOpRoutine();
            return false;
        }
    }

    /// Host EndRound() is the single fanout for the round end.
    [HarmonyPatch(typeof(GameManager), "EndRound")]
    static class EndRoundBroadcastPatch
    {
        /// <summary>
        /// No role or session check here; the null-conditional only skips the call when no adapter
        /// exists, and any host-only gating happens inside HostBroadcastRoundEnd.
        /// </summary>
        static void Postfix()
        {
            GameAdapter.Active?.HostBroadcastRoundEnd();
        }
    }

    [HarmonyPatch(typeof(UIMenuRoundEnd), "ContinueToNextRound")]
    static class ContinueToNextRoundBroadcastPatch
    {
        static void Postfix()
        {
            // Fires after every native ContinueToNextRound; as with EndRound, the role check is
            // left to HostBroadcastRoundStart.
            GameAdapter.Active?.HostBroadcastRoundStart();
        }
    }
    [HarmonyPatch(typeof(UIMenuRoundEnd), "UIResponse_Continue")]
    static class RoundEndContinueGatePatch
    {
        /// <summary>
        /// Clients never advance from the round-end screen themselves. With fewer than two
        /// connected slots, the host ends the match instead of continuing. Otherwise native
        /// Continue runs.
        /// </summary>
        static bool Prefix()
        {
            GameAdapter ad = GameAdapter.Active;
            if (ad == null || !ad.NetworkedStart)
                return true;
            if (!ad.HostRole)
                return false; // ignored -- the host's broadcast is the only transition driver
            if (ad.CountConnectedSlots() < 2)
            {
                ad.EndAbandonedMatch(); // round-end screen waiting on an empty lobby: nobody left to advance
                return false;
            }
            return true;
        }
    }

    [HarmonyPatch(typeof(UIMenuMatchEnd), "Init")]
    static class MatchEndBroadcastPatch
    {
        /// <summary>
        /// Hands the adapter each match-end screen as it initialises.
        /// </summary>
        static void Postfix()
        {
            GameAdapter.Active?.OnMatchEndScreenShown();
        }
    }

    [HarmonyPatch(typeof(UIManager), "AddOverlayMenu")]
    static class AddOverlayMenuUnlockGatePatch
    {
        static void Postfix(UIMenuBase menu)
        {
            // Passes every overlay menu the UI adds to the adapter, after it has been added.
            GameAdapter.Active?.CloseUnlockRevealIfAdvancing(menu);
        }
    }

    /// Client's "rematch" is a REQUEST, not a call: the host alone restarts.
    [HarmonyPatch(typeof(UIMenuMatchEnd), "UIResponse_Rematch")]
    static class RematchGatePatch
    {
        /// <summary>
        /// Same shape as the round-end gate. The broadcast happens in the prefix, before the native
        /// rematch runs, so it goes out before the host's own restart starts.
        /// </summary>
        static bool Prefix()
        {
            GameAdapter ad = GameAdapter.Active;
            if (ad == null || !ad.NetworkedStart)
                return true;
            if (!ad.HostRole)
                return false;
            if (ad.CountConnectedSlots() < 2)
            {
                ad.EndAbandonedMatch();
                return false;
            }
            ad.HostBroadcastRematch();
            return true;
        }
    }

    [HarmonyPatch(typeof(GameManager), "Pause")]
    static class NoFreezePausePatch
    {
        /// <summary>
        /// In networked play GameManager.Pause is skipped entirely, so opening the menu does not
        /// freeze the shared simulation.
        /// </summary>
        static bool Prefix()
        {
            GameAdapter ad = GameAdapter.Active;
            return ad == null || !ad.NetworkedStart;
        }
    }

    [HarmonyPatch(typeof(GameManager), "Unpause")]
    static class NoFreezeUnpausePatch
    {
        /// <summary>
        /// Matching skip for Unpause, so a pause that never ran is never undone.
        /// </summary>
        static bool Prefix()
        {
            GameAdapter ad = GameAdapter.Active;
            return ad == null || !ad.NetworkedStart;
        }
    }

    [HarmonyPatch(typeof(UIManager), "Pause")]
    static class PauseMenuReentryGuardPatch
    {
        /// <summary>
        /// Blocks a second UIManager.Pause while the pause menu is already the current menu. If no
        /// pause menu is registered, the call goes ahead.
        /// </summary>
        static bool Prefix(UIManager __instance)
        {
            GameAdapter ad = GameAdapter.Active;
            if (ad == null || !ad.NetworkedStart)
                return true;
            UIMenuBase pause = __instance.GetMenu(UIMenuBase.MenuType.Pause);
            return pause == null || __instance.GetCurrentMenu() != pause;
        }
    }

    [HarmonyPatch(typeof(GameManager), "OnGameOverlayActivated")]
    static class OverlayPauseSuppressPatch
    {
        /// <summary>
        /// Skips the native overlay-activated handler during a networked match.
        /// </summary>
        static bool Prefix()
        {
            GameAdapter ad = GameAdapter.Active;
            return ad == null || !ad.NetworkedStart;
        }
    }

    [HarmonyPatch(typeof(UIMenuRoundTitles), nameof(UIMenuRoundTitles.ShowRoundTitles))]
    static class RoundTitlesGatePatch
    {
        /// <summary>
        /// Passes the round-title menu to the adapter after its titles are shown, in networked play
        /// only.
        /// </summary>
        static void Postfix(UIMenuRoundTitles __instance)
        {
            GameAdapter ad = GameAdapter.Active;
            if (ad == null || !ad.NetworkedStart)
                return;
            ad.OnRoundTitlesShown(__instance);
        }
    }

    [HarmonyPatch(typeof(UIMenuPause), nameof(UIMenuPause.UIResponse_Quit))]
    static class PauseQuitGatePatch
    {
        /// <summary>
        /// Quitting from the pause menu runs in two phases around the native quit. In the prefix, a
        /// host sends its lobby broadcast and a client announces it is leaving.
        /// </summary>
        static void Prefix()
        {
            GameAdapter ad = GameAdapter.Active;
            if (ad == null || !ad.NetworkedStart)
                return;
            if (ad.HostRole)
                ad.HostQuitToLobby();
            else
                ad.AnnounceClientLeave();
        }

        /// <summary>
        /// Only the host has a second phase, run after the native quit has finished.
        /// </summary>
        static void Postfix()
        {
            GameAdapter ad = GameAdapter.Active;
            if (ad == null || !ad.HostRole || !ad.NetworkedStart)
                return;
            ad.HostFinishQuitToLobby();
        }
    }

    /// Match-end Quit ("Return to Lobby").
    [HarmonyPatch(typeof(UIMenuMatchEnd), nameof(UIMenuMatchEnd.UIResponse_Quit))]
    static class QuitGatePatch
    {
        /// <summary>
        /// Always returns true, so the native quit runs for every role. The prefix only adds the
        /// host broadcast or the client leave announcement before it.
        /// </summary>
        static bool Prefix()
        {
            GameAdapter ad = GameAdapter.Active;
            if (ad == null || !ad.NetworkedStart)
                return true;
            if (ad.HostRole) { ad.HostQuitToLobby(); return true; } // host-only lobby broadcast, base runs too
            ad.AnnounceClientLeave();
            return true;
        }

        static void Postfix()
        {
            GameAdapter ad = GameAdapter.Active;
            if (ad == null || !ad.HostRole || !ad.NetworkedStart)
                return;
            // Host finishing step after the native match-end quit, mirroring the pause-menu quit.
            ad.HostFinishQuitToLobby();
        }
    }

    /// Round-end Quit.
    [HarmonyPatch(typeof(UIMenuRoundEnd), nameof(UIMenuRoundEnd.UIResponse_Quit))]
    static class RoundEndQuitGatePatch
    {
        /// <summary>
        /// Round-end quit uses the same two-phase pattern as the pause-menu quit.
        /// </summary>
        static void Prefix()
        {
            GameAdapter ad = GameAdapter.Active;
            if (ad == null || !ad.NetworkedStart)
                return;
            if (ad.HostRole)
                ad.HostQuitToLobby();
            else
                ad.AnnounceClientLeave();
        }

        static void Postfix()
        {
            GameAdapter ad = GameAdapter.Active;
            if (ad == null || !ad.HostRole || !ad.NetworkedStart)
                return;
            ad.HostFinishQuitToLobby();
        }
    }

    [HarmonyPatch(typeof(Player), "FixedUpdate")]
    static class PlayerFixedUpdatePatch
    {
        /// <summary>
        /// Decides who simulates each avatar per physics tick. Remote avatars run native physics
        /// only on the host while stunned or frozen; otherwise relayed state moves them. Local
        /// avatars always simulate on the host. On a client, a local avatar skips the tick while
        /// stunned or while the adapter reports it client-frozen.
        /// </summary>
        static bool Prefix(Player __instance)
        {
            GameAdapter ad = GameAdapter.Active;
            if (ad == null || !ad.NetworkedStart)
                return true;
            if (__instance.GetComponent<RemotePlayerMarker>() != null)
            {
                // The server blob owns remote motion.
                return ad.HostRole && (__instance.IsStunned || __instance.IsFrozen);
            }
            return ad.HostRole || (!__instance.IsStunned && !ad.IsClientFrozen(__instance));
        }
    }

    [HarmonyPatch(typeof(Player), nameof(Player.AddReviveTime))]
    static class AddReviveTimeGatePatch
    {
        static bool Prefix()
        {
            GameAdapter ad = GameAdapter.Active;
            // Clients may add revive time only while ApplyingReviveStream is set. This lets the
            // adapter's application of streamed revive progress use the native method, while local
            // revive contact cannot change the timer.
            return ad == null || !ad.NetworkedStart || ad.HostRole || ad.ApplyingReviveStream;
        }
    }

    [HarmonyPatch(typeof(Player), nameof(Player.Revive))]
    static class ReviveGatePatch
    {
        static bool Prefix()
        {
            GameAdapter ad = GameAdapter.Active;
            // Same pattern for Revive: clients revive a player only while the adapter is applying
            // a relayed alive state.
            return ad == null || !ad.NetworkedStart || ad.HostRole || ad.ApplyingRelayedAlive;
        }
    }

    /// Personal-space nudge = authoritative position/velocity mutation.
    [HarmonyPatch(typeof(Player), nameof(Player.PushBackNearbyPlayers))]
    static class RevivePushbackGatePatch
    {
        /// <summary>
        /// Clients skip the native pushback, so only the host moves players apart.
        /// </summary>
        static bool Prefix()
        {
            GameAdapter ad = GameAdapter.Active;
            return ad == null || !ad.NetworkedStart || ad.HostRole;
        }
    }

    [HarmonyPatch(typeof(GameManager), "RespawnPlayer")]
    static class RespawnSchedulingGatePatch
    {
        static bool Prefix()
        {
            GameAdapter ad = GameAdapter.Active;
            // Respawn scheduling runs only on the host (or offline); clients wait for relayed
            // state.
            return ad == null || !ad.NetworkedStart || ad.HostRole;
        }
    }

    [HarmonyPatch(typeof(Player), nameof(Player.FixedUpdate))]
    static class ReviveDialShieldPatch
    {
        /// <summary>
        /// Shields a streamed revive timer from the client's native FixedUpdate.
        /// </summary>
        static void Prefix(Player __instance, ref float __state)
        {
            // NaN means nothing was saved. Any saved timer, including 0, is a real number, so the
            // postfix can tell the cases apart.
            __state = float.NaN;
            GameAdapter ad = GameAdapter.Active;
            if (ad == null || !ad.NetworkedStart || ad.HostRole)
                return;
            if (__instance.actorState != Actor.ActorState.Respawning)
                return;
            if (!ad.IsStreamOwnedDial(__instance.playerID))
                return;
            // For a stream-owned dial on a respawning client player, the timer is saved and the
            // player is flagged as being revived. Native FixedUpdate then cannot decay it, and the
            // postfix puts back the streamed value.
            __state = __instance.reviveTimer;
            __instance.gettingRevivedThisFrame = true;
        }

        /// <summary>
        /// Puts back the timer saved by the prefix, undoing whatever the native tick did to it this
        /// frame.
        /// </summary>
        static void Postfix(Player __instance, float __state)
        {
            if (!float.IsNaN(__state))
                __instance.reviveTimer = __state;
        }
    }

    [HarmonyPatch(typeof(Player), nameof(Player.Init))]
    static class HeldPlayerSitOutPatch
    {
        /// <summary>
        /// A player the adapter holds as disconnected sits out: it is marked Disabled, its
        /// colliders are turned off, its GameObject is deactivated, and native Init is skipped. Any
        /// other player has its GameObject reactivated first if an earlier sit-out left it
        /// inactive, so Init runs on a live object.
        /// </summary>
        static bool Prefix(Player __instance)
        {
            GameAdapter ad = GameAdapter.Active;
            if (ad == null || !ad.NetworkedStart)
                return true;
            if (!ad.IsHeldDisconnectedPlayer(__instance.playerID))
            {
                if (!__instance.gameObject.activeSelf)
                    __instance.gameObject.SetActive(true);
                return true;
            }
            __instance.actorState = Actor.ActorState.Disabled;
            __instance.DisableColliders();
            __instance.gameObject.SetActive(false);
            return false;
        }
    }

    [HarmonyPatch(typeof(Player), nameof(Player.Init))]
    static class PlayerRebirthBroadcastPatch
    {
        static void Prefix(Player __instance, ref bool __state)
        {
            // Records whether the player was Disabled before Init, so the postfix can tell a
            // return from a disabled state.
            __state = __instance.actorState == Actor.ActorState.Disabled;
        }

        /// <summary>
        /// Reports a rebirth only when Init ran with respawn true on a player that was Disabled
        /// before. Example: respawn=true after Disabled reports the rebirth, while respawn=false,
        /// or a player that was already active, does not.
        /// </summary>
        static void Postfix(Player __instance, int startDiscs, bool respawn, bool spawnNewDisc, bool __state)
        {
            if (!respawn || !__state)
                return;
            GameAdapter.Active?.OnHostRebirth(__instance, spawnNewDisc, startDiscs);
        }
    }

    [HarmonyPatch(typeof(Actor), nameof(Actor.OnDamageColliderTriggered))]
    static class SuppressDamageResolutionPatch
    {
        /// <summary>
        /// Damage-collider hits resolve natively only on the host during a networked match; offline
        /// play is untouched.
        /// </summary>
        static bool Prefix()
        {
            GameAdapter ad = GameAdapter.Active;
            if (ad == null || !ad.NetworkedStart)
                return true;
            return ad.HostRole; // host resolves; clients apply streamed frames only
        }
    }

    [HarmonyPatch(typeof(Player), nameof(Player.Die))]
    static class MeleeDeathBroadcastPatch
    {
        /// <summary>
        /// Reports every death with no role or session check here, the death type cast to byte; the
        /// adapter decides what to do with it.
        /// </summary>
        static void Postfix(Player __instance, Actor.DeathType deathType)
        {
            GameAdapter ad = GameAdapter.Active;
            if (ad == null)
                return;
            ad.OnHostNativeDeath(__instance, (byte)deathType);
        }
    }

    [HarmonyPatch(typeof(Actor), nameof(Actor.Evaporate))]
    static class ActorEvaporateBroadcastPatch
    {
        /// <summary>
        /// Only Player actors are reported; other evaporating actors are ignored.
        /// </summary>
        static void Postfix(Actor __instance)
        {
            if (__instance is Player p)
                GameAdapter.Active?.OnHostEvaporate(p);
        }
    }

    /// Host relays disturbance on its real interactions.
    [HarmonyPatch(typeof(WobblyObstacle), nameof(WobblyObstacle.Interact))]
    static class WobblyObstacleInteractPatch
    {
        /// <summary>
        /// Without this flag check, an interaction the adapter replays from the network would be
        /// reported again as a new one.
        /// </summary>
        static void Postfix(WobblyObstacle __instance, Vector2 force)
        {
            if (GameAdapter.ReplayingWobble)
                return; // relayed replays re-run Interact
            GameAdapter.Active?.OnWobbleInteract(__instance, force);
        }
    }

    [HarmonyPatch(typeof(AnimatedObstacle), nameof(AnimatedObstacle.Interact))]
    static class AnimatedObstacleInteractPatch
    {
        /// <summary>
        /// Same relay and replay guard for animated obstacles.
        /// </summary>
        static void Postfix(AnimatedObstacle __instance, Vector2 force)
        {
            if (GameAdapter.ReplayingWobble) return;
            GameAdapter.Active?.OnWobbleInteract(__instance, force);
        }
    }

    [HarmonyPatch(typeof(ExpressiveObstacle), nameof(ExpressiveObstacle.Interact))]
    static class ExpressiveObstacleInteractPatch
    {
        /// <summary>
        /// Same relay and replay guard for expressive obstacles.
        /// </summary>
        static void Postfix(ExpressiveObstacle __instance, Vector2 force)
        {
            if (GameAdapter.ReplayingWobble) return;
            GameAdapter.Active?.OnWobbleInteract(__instance, force);
        }
    }

    [HarmonyPatch(typeof(Actor), "CollisionEnter2D")]
    static class ActorCollisionSlamPatch
    {
        /// <summary>
        /// After native collision handling, reports a push slam when a non-disabled actor is
        /// touched by a dashing, non-Decoy actor on a Player-tagged collider; the hit actor is what
        /// gets reported.
        /// </summary>
        static void Postfix(Actor __instance, Collider2D collider)
        {
            GameAdapter ad = GameAdapter.Active;
            if (ad == null || !ad.NetworkedStart)
                return;
            if (__instance.actorState == Actor.ActorState.Disabled)
                return;
            if (collider == null || !collider.CompareTag("Player"))
                return;
            Actor puller = collider.GetComponent<Actor>();
            if (puller == null || puller is Decoy || !puller.IsDashing)
                return;
            ad.OnPushSlamResolved(__instance);
        }
    }

    [HarmonyPatch(typeof(Actor), "CollisionEnter2D")]
    static class WalkBumpSuppressPatch
    {
        /// <summary>
        /// Suppresses walk bumps between players when either one is remote, so a client does not
        /// push against relayed positions. Dashes, contacts between two local players, non-players,
        /// disabled actors and Decoys keep native handling. This gate fires only when neither side
        /// is dashing, and the slam postfix needs a dashing puller, so a contact is never both
        /// suppressed and reported as a slam.
        /// </summary>
        static bool Prefix(Actor __instance, Collider2D collider)
        {
            GameAdapter ad = GameAdapter.Active;
            if (ad == null || !ad.NetworkedStart) return true;
            if (ad.ReproducingContact) return true; // relayed origin reproduction: native contacts must apply
            if (!(__instance is Player) || __instance.actorState == Actor.ActorState.Disabled)
                return true;
            if (collider == null || !collider.CompareTag("Player"))
                return true;
            Actor puller = collider.GetComponent<Actor>();
            if (!(puller is Player) || puller is Decoy)
                return true;
            if (__instance.IsDashing || puller.IsDashing) return true;
            // Contacts between two local players keep native physics.
            if (__instance.GetComponent<RemotePlayerMarker>() == null
                && puller.GetComponent<RemotePlayerMarker>() == null) return true;
            // Non-dash walk bumps involving a remote player are suppressed.
            return false;
        }
    }

    [HarmonyPatch(typeof(Player), nameof(Player.StartFall))]
    static class PlayerStartFallPatch
    {
        /// <summary>
        /// Reports every fall start to the adapter; the null-conditional is the only check here.
        /// </summary>
        static void Postfix(Player __instance)
        {
            GameAdapter.Active?.OnHostFallStarted(__instance);
        }
    }

    [HarmonyPatch(typeof(Explosion), "WobbleInteractiveObstaclesInRange")]
    static class ExplosionWobbleSuppressPatch
    {
        /// <summary>
        /// Clients skip explosion-driven obstacle wobble, so only the host's native wobble runs.
        /// </summary>
        static bool Prefix()
        {
            GameAdapter ad = GameAdapter.Active;
            if (ad == null || !ad.NetworkedStart)
                return true;
            return ad.HostRole;
        }
    }

    [HarmonyPatch(typeof(Player), nameof(Player.Attack))]
    static class MeleeSwingReportPatch
    {
        /// <summary>
        /// Reports the swing only when Attack returned true.
        /// </summary>
        static void Postfix(Player __instance, bool __result)
        {
            if (__result) GameAdapter.Active?.ReportSwing(__instance);
        }
    }

    [HarmonyPatch(typeof(Player), nameof(Player.GetDisarmed))]
    static class DisarmReportPatch
    {
        /// <summary>
        /// A prefix, so OnHostDisarm is called before the native disarm changes the player.
        /// </summary>
        static void Prefix(Player __instance, Vector3 disarmDirection)
        {
            GameAdapter.Active?.OnHostDisarm(__instance, disarmDirection);
        }
    }

    [HarmonyPatch(typeof(Player), "ThrowDisc")]
    static class ThrowReportPatch
    {
        /// <summary>
        /// Only successful throws are reported, first through the local-throw path and then the
        /// host path; the adapter decides which one applies.
        /// </summary>
        static void Postfix(Player __instance, bool __result)
        {
            if (!__result)
                return;
            GameAdapter.Active?.OnLocalThrow(__instance);
            GameAdapter.Active?.OnHostThrowResolved(__instance);
        }
    }

    [HarmonyPatch(typeof(Disc), "FixedUpdate")]
    static class DiscFixedUpdatePatch
    {
        /// <summary>
        /// In networked play, discs with RemoteDiscMarker skip native physics; all other discs run
        /// it.
        /// </summary>
        static bool Prefix(Disc __instance)
        {
            GameAdapter ad = GameAdapter.Active;
            if (ad == null || !ad.NetworkedStart)
                return true;
            return __instance.GetComponent<RemoteDiscMarker>() == null;
        }
    }

    [HarmonyPatch(typeof(MovingFloor), "FixedUpdate")]
    static class MovingFloorFixedUpdatePatch
    {
        /// <summary>
        /// Clients skip the native floor tick and position the floor from relayed state through
        /// PaintClientFloor.
        /// </summary>
        static bool Prefix(MovingFloor __instance)
        {
            GameAdapter ad = GameAdapter.Active;
            if (ad == null || !ad.NetworkedStart) return true;
            // Hosts own the simulation; clients paint the relayed state.
            if (ad.HostRole) return true;
            ad.PaintClientFloor(__instance);
            return false;
        }
    }

    [HarmonyPatch(typeof(MovingObstacle), "FixedUpdate")]
    static class MovingObstacleFixedUpdatePatch
    {
        /// <summary>
        /// Same split for moving obstacles: the native tick on the host, PaintClientObstacle on
        /// clients.
        /// </summary>
        static bool Prefix(MovingObstacle __instance)
        {
            GameAdapter ad = GameAdapter.Active;
            if (ad == null || !ad.NetworkedStart) return true;
            // Hosts own simulation/collision; clients paint the relayed state.
            if (ad.HostRole) return true;
            ad.PaintClientObstacle(__instance);
            return false;
        }
    }

    [HarmonyPatch(typeof(MovingObstacle), "Start")]
    static class MovingObstacleStartPatch
    {
        /// <summary>
        /// Clients clear randomizedStart before Start runs, so Start proceeds with the flag off;
        /// their obstacle positions come from PaintClientObstacle.
        /// </summary>
        static void Prefix(MovingObstacle __instance)
        {
            GameAdapter ad = GameAdapter.Active;
            if (ad == null || !ad.NetworkedStart || ad.HostRole) return;
            __instance.randomizedStart = false;
        }
    }

    [HarmonyPatch(typeof(MovingFloorReactive), "FixedUpdate")]
    static class MovingFloorReactiveFixedUpdatePatch
    {
        /// <summary>
        /// Reactive floors use the same client painting path as MovingFloor.
        /// </summary>
        static bool Prefix(MovingFloor __instance)
        {
            GameAdapter ad = GameAdapter.Active;
            if (ad == null || !ad.NetworkedStart) return true;
            if (ad.HostRole) return true;
            ad.PaintClientFloor(__instance);
            return false;
        }
    }

    /// Host relays the winning Switch activation; clients are forced OFF Switch.OnTriggerEnter2D.
    [HarmonyPatch(typeof(Switch), nameof(Switch.Activate))]
    static class SwitchActivatePatch
    {
        /// <summary>
        /// Reports every Switch activation with its activator, after the native Activate.
        /// </summary>
        static void Postfix(Switch __instance, Actor activator)
        {
            GameAdapter.Active?.OnHostSwitchActivated(__instance, activator);
        }
    }

    [HarmonyPatch(typeof(Switch), "OnTriggerEnter2D")]
    static class SwitchTriggerSuppressPatch
    {
        /// <summary>
        /// Clients ignore switch trigger contacts, so only the host can activate a switch from a
        /// trigger.
        /// </summary>
        static bool Prefix()
        {
            GameAdapter ad = GameAdapter.Active;
            if (ad == null || !ad.NetworkedStart) return true;
            return ad.HostRole;
        }
    }

}
