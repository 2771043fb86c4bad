/*
 * Reports a trap floor to GameAdapter when StartFalling takes it from none to falling. On
 * networked clients it also stops actors from reacting to TrapFloor colliders in OnTriggerStay2D,
 * while other colliders still reach the stock handler.
 */
using HarmonyLib;
using UnityEngine;

namespace BoomOnline.Game
{
    [HarmonyPatch(typeof(TrapFloor), "StartFalling")]
    internal static class TrapFloorStartPatch
    {
        static void Prefix(TrapFloor __instance, out bool __state)
        {
            __state = __instance.fallState == TrapFloor.FallState.none;
        }

        static void Postfix(TrapFloor __instance, bool __state)
        {
            // Both the state before and the state after are checked, so a call that does not end
            // in falling is not reported.
            if (__state && __instance.fallState == TrapFloor.FallState.falling)
                GameAdapter.Active?.OnHostTrapFloorFell(__instance);
        }
    }

    [HarmonyPatch(typeof(Actor), "OnTriggerStay2D")]
    internal static class TrapFloorTriggerSuppressPatch
    {
        static bool Prefix(Collider2D collider)
        {
            GameAdapter a = GameAdapter.Active;
            if (a == null || !a.NetworkedStart || a.HostRole) return true;
            if (collider == null) return true;
            return !collider.CompareTag("TrapFloor");
        }
    }
}
