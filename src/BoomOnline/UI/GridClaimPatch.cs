using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace BoomOnline.UI
{
    /// <summary>
    /// Marks selection-grid cells whose character a remote player has claimed
    /// as unavailable.
    /// </summary>
    [HarmonyPatch(typeof(UIMenuLobby), "IsGridCellAvailable")]
    internal static class GridClaimPatch
    {
        /// <summary>
        /// Runs after the stock check and can only turn an available cell unavailable, never the
        /// reverse; an already-false result or a null cell is left as is.
        /// </summary>
        private static void Postfix(UICharacterGridCell characterGridCell, ref bool __result)
        {
            if (!__result || characterGridCell == null) return;
            Character cell = characterGridCell.currentCharacter;
            if (cell != null && OnlineLobbyController.IsCharacterRemoteClaimed((int)cell.characterType))
                __result = false;
        }
    }
}
