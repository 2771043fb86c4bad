using HarmonyLib;
using UnityEngine;

namespace BoomOnline.Game
{
    // A clash or deflect is detected when a running meleeTimer is reset to zero by the
    // original on contact with another melee collider or a disc.
    [HarmonyPatch(typeof(Actor), "OnMeleeColliderTriggered")]
    internal static class MeleeContactPatch
    {
        /// <summary>
        /// __state stays -1 unless a running timer meets a melee collider or disc. Clients skip all
        /// melee contact.
        /// </summary>
        static bool Prefix(Actor __instance, Collider2D collider, out float __state)
        {
            __state = -1f;
            GameAdapter a = GameAdapter.Active;
            if (a == null || !a.NetworkedStart) return true;
            if (!a.HostRole) return false;

            if (collider != null && (collider.CompareTag("MeleeCollider") || collider.CompareTag("Disc")))
                __state = __instance.meleeTimer;
            return true;
        }

        static void Postfix(Actor __instance, float __state, Collider2D collider)
        {
            // Reports only when a timer that was above zero has been reset to exactly 0 by the
            // original.
            if (__state <= 0f) return;
            if (__instance.meleeTimer != 0f) return;

            if (collider != null && collider.CompareTag("Disc"))
                GameAdapter.Active?.OnHostMeleeDeflectDisc(__instance, collider);
            else
                GameAdapter.Active?.OnHostMeleeClash(__instance, collider);
        }
    }

    // Client-side suppression of impact line FX unless a relayed spark is being replayed.
    [HarmonyPatch(typeof(Actor), "CreateImpactLine")]
    internal static class SuppressClientImpactLinePatch
    {
        /// <summary>
        /// Clients draw impact lines only while replaying a spark relayed from the host.
        /// </summary>
        static bool Prefix()
        {
            GameAdapter a = GameAdapter.Active;
            if (a == null || !a.NetworkedStart || a.HostRole) return true;
            return GameAdapter.ReplayingSpark;
        }
    }
}
