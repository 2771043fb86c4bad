/*
 * In a networked match the host reports each grenade explosion to GameAdapter before running the
 * stock Explode, while clients skip Explode entirely.
 */
using HarmonyLib;

namespace BoomOnline.Game
{
    [HarmonyPatch(typeof(Grenade), "Explode")]
    internal static class GrenadeExplodePatch
    {
        static bool Prefix(Grenade __instance)
        {
            GameAdapter a = GameAdapter.Active;
            if (a == null || !a.NetworkedStart) return true;
            if (a.HostRole)
            {
                a.OnHostGrenadeExplode(__instance);
                return true;
            }
            return false;
        }
    }
}
