/*
 * Gates obstacle damage on networked clients and reports it afterwards. On clients, TakeDamage and
 * TakeSinkDamage run only while GameAdapter is replaying an obstacle hit. The postfixes report
 * each call with a sink flag and a force, which is zero for sink damage.
 */
using HarmonyLib;
using UnityEngine;

namespace BoomOnline.Game
{
    [HarmonyPatch(typeof(DestructableObstacle), "TakeDamage")]
    internal static class ObstacleDamagePatch
    {
        static bool Prefix()
        {
            GameAdapter a = GameAdapter.Active;
            if (a == null || !a.NetworkedStart || a.HostRole) return true;
            return GameAdapter.ReplayingObstacleHit;
        }

        static void Postfix(DestructableObstacle __instance, Vector2 force)
        {
            // Harmony runs this postfix even when the prefix skipped the original.
            GameAdapter.Active?.OnHostObstacleDamaged(__instance, false, force);
        }
    }

    [HarmonyPatch(typeof(DestructableObstacle), "TakeSinkDamage")]
    internal static class ObstacleSinkDamagePatch
    {
        static bool Prefix()
        {
            GameAdapter a = GameAdapter.Active;
            if (a == null || !a.NetworkedStart || a.HostRole) return true;
            return GameAdapter.ReplayingObstacleHit;
        }

        static void Postfix(DestructableObstacle __instance)
        {
            GameAdapter.Active?.OnHostObstacleDamaged(__instance, true, Vector2.zero);
        }
    }
}
