using HarmonyLib;
using UnityEngine;

namespace BoomOnline.Game
{
    // On a client, standing outside the shrunk bounds while the host's shrink is running
    // would let the stock code kill the local player (Player.Die, OutOfBounds) on their
    // own machine. Block it unless the death itself was relayed.
    [HarmonyPatch(typeof(Player), "Die")]
    internal static class SuppressClientOutOfBoundsDeathPatch
    {
        /// <summary>
        /// Only OutOfBounds deaths are gated. Every other death type, and the host's, runs as
        /// usual.
        /// </summary>
        static bool Prefix(Actor.DeathType deathType)
        {
            GameAdapter a = GameAdapter.Active;
            if (a == null || !a.NetworkedStart || a.HostRole) return true;
            if (deathType != Actor.DeathType.OutOfBounds) return true;
            // True only while a kill from the host is being applied. Any local out-of-bounds death
            // is dropped.
            return a.ApplyingRelayedKill;
        }
    }
}
