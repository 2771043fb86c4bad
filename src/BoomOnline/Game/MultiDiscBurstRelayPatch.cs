/*
 * After Disc.MultiDiscBurst runs, reports the disc to GameAdapter whenever an adapter is active.
 */
using HarmonyLib;

namespace BoomOnline.Game
{
    [HarmonyPatch(typeof(Disc), "MultiDiscBurst")]
    internal static class MultiDiscBurstRelayPatch
    {
        static void Postfix(Disc __instance)
        {
            GameAdapter.Active?.OnHostMultiDiscBurst(__instance);
        }
    }
}
