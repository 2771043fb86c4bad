/*
 * After GiveAwardsToPlayers, passes the GameManager to GameAdapter.ApplyClientAwards whenever an
 * adapter is active.
 */
using HarmonyLib;

namespace BoomOnline.Game
{
    [HarmonyPatch(typeof(GameManager), "GiveAwardsToPlayers")]
    internal static class MatchAwardsApplyPatch
    {
        static void Postfix(GameManager __instance)
        {
            GameAdapter.Active?.ApplyClientAwards(__instance);
        }
    }
}
