/*
 * On networked clients, skips Explosion.KillPlayersInRange and Actor.OnDamageColliderStay, so
 * neither runs locally there; the host and offline play run both as normal.
 */
using HarmonyLib;

namespace BoomOnline.Game
{
    [HarmonyPatch(typeof(Explosion), "KillPlayersInRange")]
    internal static class SuppressClientExplosionKillPatch
    {
        static bool Prefix()
        {
            GameAdapter a = GameAdapter.Active;
            if (a == null || !a.NetworkedStart) return true;
            return a.HostRole;
        }
    }

    [HarmonyPatch(typeof(Actor), "OnDamageColliderStay")]
    internal static class SuppressClientDamageStayPatch
    {
        static bool Prefix()
        {
            GameAdapter a = GameAdapter.Active;
            if (a == null || !a.NetworkedStart) return true;
            return a.HostRole;
        }
    }
}
