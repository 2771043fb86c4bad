using BoomOnline.Game;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace BoomOnline.UI
{
    // Bots belong to the host only: the stock bot controls are gated online.
    [HarmonyPatch(typeof(UIMenuLobby), "OnChangeNumBotsSlider")]
    internal static class BotSliderGatePatch
    {
        /// <summary>
        /// Each bot control is refused whenever AllowBotControls says no.
        /// </summary>
        static bool Prefix() { return OnlineLobbyController.AllowBotControls(); }
    }

    [HarmonyPatch(typeof(UIMenuLobby), "OnChangeBotDifficultySlider")]
    internal static class BotDifficultySliderGatePatch
    {
        static bool Prefix() { return OnlineLobbyController.AllowBotControls(); }
    }

    // Force-gate on AllowBotControls FIRST so a client never even attempts it.
    [HarmonyPatch(typeof(UIMenuLobby), "AddBot")]
    internal static class AddBotGatePatch
    {
        static bool Prefix(ref bool __result)
        {
            // This check comes first, so a client never reaches the seat check or the stock add.
            if (!OnlineLobbyController.AllowBotControls()) { __result = false; return false; }
            // Never create one into a room that is already full.
            if (!OnlineLobbyController.RoomHasFreeSeat()) { __result = false; return false; }
            return true;
        }
    }

    // Never report more bottable players than the room has free seats.
    [HarmonyPatch(typeof(UIMenuLobby), "GetNumBottableUIPlayers")]
    internal static class BottableSeatsClampPatch
    {
        static void Postfix(ref int __result)
        {
            int free = OnlineLobbyController.RoomFreeSeats();
            // A negative count means no limit is known, and the stock count is kept.
            if (free < 0) return;
            // For example, 3 bottable players with 1 free seat reports 1.
            if (__result > free) __result = free;
        }
    }

    [HarmonyPatch(typeof(UIMatchSettingTeamsModule), "ToggleBotTeams")]
    internal static class BotTeamsToggleGatePatch
    {
        static bool Prefix() { return OnlineLobbyController.AllowBotControls(); }
    }
}
