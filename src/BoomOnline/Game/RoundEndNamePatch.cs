/*
 * After a round-end score row is set up in a networked match, the shown name is replaced with the
 * name in that player's roster slot; the stock name stays when there is no slot or no name.
 */
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace BoomOnline.Game
{
    [HarmonyPatch(typeof(UIScoreRow), "SetupCharacter")]
    internal static class RoundEndNamePatch
    {
        static void Postfix(UIScoreRow __instance, int playerID)
        {
            GameAdapter a = GameAdapter.Active;
            if (a == null || !a.NetworkedStart || a.Roster == null) return;
            Slots.Slot slot = a.Roster.Get(playerID);
            if (slot == null || string.IsNullOrEmpty(slot.Name)) return;
            a.SetRoundEndRowName(__instance, slot.Name);
        }
    }
}
