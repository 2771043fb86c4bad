/*
 * Reports a falling floor to GameAdapter only when StartFalling is called on a floor that was not
 * yet falling. On networked clients it also empties the level's falling-floor playlist after
 * Level.Init.
 */
using HarmonyLib;
using UnityEngine;

namespace BoomOnline.Game
{
    [HarmonyPatch(typeof(FallingFloor), "StartFalling")]
    internal static class FallingFloorStartPatch
    {
        static void Prefix(FallingFloor __instance, out bool __state)
        {
            // True unless the floor is already falling, Fallen or fallenApart, so repeat calls are
            // not reported twice.
            __state = __instance.fallState != FallingFloor.FallState.falling
                && __instance.fallState != FallingFloor.FallState.Fallen
                && __instance.fallState != FallingFloor.FallState.fallenApart;
        }

        static void Postfix(FallingFloor __instance, bool __state)
        {
            if (__state) GameAdapter.Active?.OnHostFallingFloorFell(__instance);
        }
    }

    [HarmonyPatch(typeof(Level), "Init")]
    internal static class LevelInitFallingApartPatch
    {
        static void Postfix(Level __instance)
        {
            GameAdapter a = GameAdapter.Active;
            if (a == null || !a.NetworkedStart || a.HostRole) return;
            __instance.fallingFloorPlaylist?.Clear();
        }
    }
}
