/*
 * Harmony postfixes that, on a networked host only, pass CellManager cell additions and
 * extinguishes to GameAdapter for staging, along with the type, world position and either the
 * duration or the radius; clients and offline play skip them.
 */
using HarmonyLib;
using UnityEngine;

namespace BoomOnline.Game
{
    [HarmonyPatch(typeof(CellManager), "SetCellType")]
    internal static class CellAddCapturePatch
    {
        private static void Postfix(CellManager.CellType cellType, float duration, Vector2 worldPosition)
        {
            GameAdapter a = GameAdapter.Active;
            if (a == null || !a.NetworkedStart || !a.HostRole) return;
            // Additions of any cell type other than blood or Fire are not staged.
            if (cellType != CellManager.CellType.blood && cellType != CellManager.CellType.Fire) return;
            a.StageCellAdd((byte)cellType, worldPosition.x, worldPosition.y, duration);
        }
    }

    [HarmonyPatch(typeof(CellManager), "ExtinguishCellsAt")]
    internal static class CellRemoveCapturePatch
    {
        private static void Postfix(Vector2 worldPosition, CellManager.CellType cellType, int radius)
        {
            GameAdapter a = GameAdapter.Active;
            if (a == null || !a.NetworkedStart || !a.HostRole) return;
            a.StageCellRemove((byte)cellType, worldPosition.x, worldPosition.y, (byte)radius);
        }
    }
}
