/*
 * Routes decoy creation and death through GameAdapter in a networked match.
 * GameManager.CreateDecoy is reported after it runs. On a client, Player.CreateDecoy is replaced
 * by a report to GameAdapter, and decoys carrying RemoteDecoyMarker neither run FixedUpdate nor
 * die locally unless a decoy death is being replayed. The host relays a death only for the first
 * Die call on a decoy.
 */
using HarmonyLib;
using UnityEngine;

namespace BoomOnline.Game
{
    [HarmonyPatch(typeof(GameManager), "CreateDecoy")]
    internal static class DecoyCreateRelayPatch
    {
        static void Postfix(GameManager __instance, Player player)
        {
            // This makes no role or network check; the call happens whenever an adapter is active.
            GameAdapter.Active?.OnHostDecoyCreated(__instance, player);
        }
    }

    [HarmonyPatch(typeof(Player), "CreateDecoy")]
    internal static class DecoySpawnSuppressPatch
    {
        static bool Prefix(Player __instance)
        {
            GameAdapter a = GameAdapter.Active;
            if (a == null || !a.NetworkedStart || a.HostRole) return true;
            // Client cannot register a truthful decoy — host is sole convergence point.
            __instance.hasCreatedDecoy = true;
            a.ReportDecoySpawn(__instance);
            return false;
        }
    }

    [HarmonyPatch(typeof(Decoy), "FixedUpdate")]
    internal static class DecoyFixedUpdatePatch
    {
        static bool Prefix(Decoy __instance)
        {
            GameAdapter a = GameAdapter.Active;
            if (a == null || !a.NetworkedStart) return true;
            if (a.HostRole) return true;
            return __instance.GetComponent<RemoteDecoyMarker>() == null;
        }
    }

    [HarmonyPatch(typeof(Decoy), "Die")]
    internal static class DecoyDieRelayPatch
    {
        static bool Prefix(Decoy __instance, out bool __state)
        {
            __state = false;
            GameAdapter a = GameAdapter.Active;
            if (a == null || !a.NetworkedStart) return true;
            if (a.HostRole)
            {
                // Relays only a Die that arrives while the decoy is not already dying, so a
                // repeated call is not reported again.
                __state = __instance.actorState != Actor.ActorState.dying;
                return true;
            }
            if (a.ReplayingDecoyDeath) return true;
            return __instance.GetComponent<RemoteDecoyMarker>() == null;
        }

        static void Postfix(Decoy __instance, bool __state)
        {
            if (__state) GameAdapter.Active?.OnHostDecoyDied(__instance);
        }
    }
}
