/*
 * Relays plant cutting and controls plant fire in networked play. A Cut is reported to GameAdapter
 * only on the call that changes a plant from uncut to cut. CatchFire runs only on the host, which
 * sets GameAdapter.InPlantCatchFire while it runs. Clients ignore plant contact with explosion
 * colliders.
 */
using HarmonyLib;
using UnityEngine;

namespace BoomOnline.Game
{
    [HarmonyPatch(typeof(Plant), "Cut")]
    internal static class PlantCutPatch
    {
        // Capture "already cut" BEFORE calling original path.
        static void Prefix(Plant __instance, out bool __state)
        {
            __state = GameAdapter.PlantWasCut(__instance);
        }

        static void Postfix(Plant __instance, bool spawnLeafLitter, bool __state)
        {
            // Skips plants that were already cut before this call, and calls that left the plant
            // uncut, so each cut is reported once.
            if (__state) return;
            if (!GameAdapter.PlantWasCut(__instance)) return;
            GameAdapter.Active?.OnHostPlantCut(__instance, spawnLeafLitter);
        }
    }

    [HarmonyPatch(typeof(Plant), "CatchFire")]
    internal static class PlantCatchFirePatch
    {
        static bool Prefix()
        {
            GameAdapter a = GameAdapter.Active;
            if (a == null || !a.NetworkedStart) return true;
            if (!a.HostRole) return false;
            GameAdapter.InPlantCatchFire = true;
            return true;
        }

        static void Postfix()
        {
            // Harmony also runs this postfix after skipped client calls, so the flag is reset on
            // every path.
            GameAdapter.InPlantCatchFire = false;
        }
    }

    [HarmonyPatch(typeof(Plant), "OnTriggerStay2D")]
    internal static class PlantBlastContactGuardPatch
    {
        static bool Prefix(Collider2D collider)
        {
            GameAdapter a = GameAdapter.Active;
            if (a == null || !a.NetworkedStart || a.HostRole) return true;
            if (collider == null) return true;
            // Block explosion cut/fire here — host relays.
            return !(collider.CompareTag("Explosion")
                || collider.CompareTag("ExplosionFire")
                || collider.CompareTag("ExplosionFreeze"));
        }
    }
}
