/*
 * Blocks local time effects and remote-player vibration in networked play. The slow motion, time
 * warp and freeze frame effects on TimeKeeper share OnlineTimeFx.Suppress and are skipped on host
 * and clients alike once a networked match has started. The two vibration patches share
 * RemoteVibrationGuard.Allow.
 */
using HarmonyLib;
using UnityEngine;

namespace BoomOnline.Game
{
    // Slow-motion and freeze-frame effects change Time.timeScale locally, which would desync
    // the clock every replicated system reads. Suppressed online entirely (even on the host).
    internal static class OnlineTimeFx
    {
        internal static bool Suppress()
        {
            GameAdapter a = GameAdapter.Active;
            // Returns false when there is no adapter or no networked start, so offline play keeps
            // its time effects.
            return a != null && a.NetworkedStart;
        }
    }

    [HarmonyPatch(typeof(TimeKeeper), "SlowMoEffect")]
    internal static class SuppressOnlineSlowMoPatch
    {
        static bool Prefix() { return !OnlineTimeFx.Suppress(); }
    }

    [HarmonyPatch(typeof(TimeKeeper), "SlowMoTimeWarp")]
    internal static class SuppressOnlineSlowMoWarpPatch
    {
        static bool Prefix() { return !OnlineTimeFx.Suppress(); }
    }

    [HarmonyPatch(typeof(TimeKeeper), "FreezeFrame")]
    internal static class SuppressOnlineFreezeFramePatch
    {
        static bool Prefix() { return !OnlineTimeFx.Suppress(); }
    }

    // Vibration is blocked for inputs whose player is a remote player.
    internal static class RemoteVibrationGuard
    {
        internal static bool Allow(PlayerInput pi)
        {
            GameAdapter a = GameAdapter.Active;
            // A missing input or player falls back to allowing vibration.
            if (a == null || !a.NetworkedStart || pi == null || pi.player == null) return true;
            // Vibration is allowed only when the player has no RemotePlayerMarker component.
            return pi.player.GetComponent<RemotePlayerMarker>() == null;
        }
    }

    [HarmonyPatch(typeof(PlayerInput), "StartVibration")]
    internal static class SuppressRemoteStartVibrationPatch
    {
        static bool Prefix(PlayerInput __instance) { return RemoteVibrationGuard.Allow(__instance); }
    }

    [HarmonyPatch(typeof(PlayerInput), "SetVibration")]
    internal static class SuppressRemoteSetVibrationPatch
    {
        static bool Prefix(PlayerInput __instance) { return RemoteVibrationGuard.Allow(__instance); }
    }
}
