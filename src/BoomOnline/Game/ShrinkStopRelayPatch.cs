using HarmonyLib;
using UnityEngine;

namespace BoomOnline.Game
{
    [HarmonyPatch(typeof(LevelManager), "StopShrinkingLevelBoundary")]
    internal static class ShrinkStopRelayPatch
    {
        // Remember whether a shrink was running before it is stopped.
        static void Prefix(LevelManager __instance, out bool __state)
        {
            // A stop is only relayed when a shrink was actually running. Stopping an idle boundary
            // sends nothing.
            __state = __instance.isLevelBoundaryShrinking;
        }

        static void Postfix(bool __state)
        {
            if (__state) GameAdapter.Active?.OnHostShrinkStop();
        }
    }
}
