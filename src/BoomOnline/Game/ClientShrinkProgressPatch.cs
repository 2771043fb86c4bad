/*
 * On a networked client only, this runs before each LevelManager.Update while the boundary is
 * shrinking and has GameAdapter apply the client's shrink timer; the stock Update still runs
 * afterwards.
 */
using HarmonyLib;
using UnityEngine;

namespace BoomOnline.Game
{
    [HarmonyPatch(typeof(LevelManager), "Update")]
    internal static class ClientShrinkProgressPatch
    {
        static void Prefix(LevelManager __instance)
        {
            GameAdapter a = GameAdapter.Active;
            if (a == null || !a.NetworkedStart || a.HostRole) return;
            if (!__instance.isLevelBoundaryShrinking) return;
            a.ApplyClientShrinkTimer(__instance);
        }
    }
}
