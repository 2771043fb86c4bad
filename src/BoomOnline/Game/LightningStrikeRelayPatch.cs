/*
 * After every Level.LightningStrike, notifies GameAdapter if one is active.
 */
using HarmonyLib;

namespace BoomOnline.Game
{
    [HarmonyPatch(typeof(Level), "LightningStrike")]
    internal static class LightningStrikeRelayPatch
    {
        static void Postfix()
        {
            GameAdapter.Active?.OnHostLightning();
        }
    }
}
