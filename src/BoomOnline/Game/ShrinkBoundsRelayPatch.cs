using HarmonyLib;
using UnityEngine;

namespace BoomOnline.Game
{
    // Let the level shrink run locally on the host and broadcast the start (target + marker
    // flag + boundary owner); clients ignore their local shrink unless replaying the host's.
    [HarmonyPatch(typeof(LevelManager), "StartShrinkingLevelBoundary")]
    internal static class ShrinkBoundsRelayPatch
    {
        /// <summary>
        /// Runs before the stock shrink. __state is set only on the host, so only the host's shrink
        /// start is broadcast from the postfix.
        /// </summary>
        static bool Prefix(out bool __state)
        {
            __state = false;
            GameAdapter a = GameAdapter.Active;
            if (a == null || !a.NetworkedStart) return true;
            // A shrink being replayed from the host message must run on the client, so this check
            // comes before the client block.
            if (a.ReplayingShrinkBounds) return true;
            if (!a.HostRole) return false;            // client: host's state only
            __state = true;
            return true;
        }

        /// <summary>
        /// The arguments are read after the original has run. The broadcast carries the target, the
        /// marker flag and the boundary owner.
        /// </summary>
        static void Postfix(Vector3 targetPos, bool showMarker, Player boundaryOwner, bool __state)
        {
            if (!__state) return;
            GameAdapter.Active?.OnHostShrinkBounds(targetPos, showMarker, boundaryOwner);
        }
    }
}
