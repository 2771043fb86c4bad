/*
 * Makes both IsPositionTouchingCellType overloads report no contact on networked clients and skip
 * the original; the host and offline play query cells normally. The first overload is patched by
 * its attribute. The second, which also returns an owner through a ref Actor, is found by its
 * exact parameter list in TargetMethod.
 */
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace BoomOnline.Game
{
    // Cell queries are answered on the host instance only; clients report no contact.
    [HarmonyPatch(typeof(CellManager), "IsPositionTouchingCellType",
        new System.Type[] { typeof(Vector2), typeof(CellManager.CellType), typeof(bool) })]
    internal static class SuppressClientCellQueryPatch
    {
        private static bool Prefix(ref bool __result)
        {
            GameAdapter a = GameAdapter.Active;
            if (a == null || !a.NetworkedStart || a.HostRole) return true;
            __result = false;
            return false;
        }
    }

    [HarmonyPatch]
    internal static class SuppressClientCellQueryOwnerPatch
    {
        private static MethodBase TargetMethod()
        {
            return AccessTools.Method(typeof(CellManager), "IsPositionTouchingCellType",
                new[] { typeof(Vector2), typeof(CellManager.CellType), typeof(Actor).MakeByRefType(), typeof(bool) });
        }

        private static bool Prefix(ref Actor owner, ref bool __result)
        {
            GameAdapter a = GameAdapter.Active;
            if (a == null || !a.NetworkedStart || a.HostRole) return true;
            // The owner is cleared as well, so callers see null together with false.
            owner = null;
            __result = false;
            return false;
        }
    }
}
