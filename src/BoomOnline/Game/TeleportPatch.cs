/*
 * Coordinates teleports in networked play. Player.Teleport runs on the host, which saves the start
 * position and reports each successful teleport afterwards. A client replaces the teleport with a
 * request whose answer becomes the call's result. Teleportal trigger patches on actors and
 * projectiles compare positions before and after the trigger and report local objects that moved
 * at least one unit.
 */
using HarmonyLib;
using UnityEngine;

namespace BoomOnline.Game
{
    [HarmonyPatch(typeof(Player), "Teleport")]
    internal static class TeleportPatch
    {
        static bool Prefix(Player __instance, ref bool __result, ref Vector3 __state)
        {
            GameAdapter a = GameAdapter.Active;
            if (a == null || !a.NetworkedStart) return true;
            // The pre-teleport position is saved only here; on other paths __state keeps its
            // default and the postfix does not use it.
            if (a.HostRole) { __state = __instance.transform.position; return true; }
            // The client's request result becomes Teleport's return value, and the stock teleport
            // does not run.
            __result = a.ClientRequestTeleport(__instance);
            return false;
        }

        static void Postfix(Player __instance, bool __result, Vector3 __state)
        {
            GameAdapter a = GameAdapter.Active;
            if (a != null && a.NetworkedStart && a.HostRole && __result)
                a.OnHostLocalTeleport(__instance, __state);
        }
    }

    // Report local actors that actually moved through a teleportal; remote ones are skipped.
    [HarmonyPatch(typeof(Actor), "OnTriggerEnter2D")]
    internal static class ActorTeleportalFlashPatch
    {
        /// <summary>
        /// This is a squared-distance threshold. A move of 0.6 units (0.36 squared) is not counted,
        /// while a move of 1 unit or more is.
        /// </summary>
        private const float ConfirmSq = 1f;

        static void Prefix(Actor __instance, out Vector3 __state)
        {
            __state = __instance.transform.position;
        }

        static void Postfix(Actor __instance, Collider2D collider, Vector3 __state)
        {
            GameAdapter a = GameAdapter.Active;
            if (a == null || !a.NetworkedStart) return;
            if (collider == null || !collider.CompareTag("Teleportal")) return;
            if (__instance.GetComponent<RemotePlayerMarker>() != null) return;
            if (__instance.GetComponent<RemoteDecoyMarker>() != null) return;
            if ((__instance.transform.position - __state).sqrMagnitude < ConfirmSq) return;
            a.OnActorTeleported(__instance, collider.GetComponent<Teleportal>());
        }
    }

    [HarmonyPatch(typeof(Projectile), "OnTriggerEnter2D")]
    internal static class ProjectileTeleportalFlashPatch
    {
        private const float ConfirmSq = 1f;

        static void Prefix(Projectile __instance, out Vector3 __state)
        {
            __state = __instance.transform.position;
        }

        static void Postfix(Projectile __instance, Collider2D collider, Vector3 __state)
        {
            GameAdapter a = GameAdapter.Active;
            if (a == null || !a.NetworkedStart) return;
            if (collider == null || !collider.CompareTag("Teleportal")) return;
            if (__instance.GetComponent<RemoteDiscMarker>() != null) return;
            if ((__instance.transform.position - __state).sqrMagnitude < ConfirmSq) return;
            a.OnDiscTeleported(__instance, collider.GetComponent<Teleportal>());
        }
    }
}
