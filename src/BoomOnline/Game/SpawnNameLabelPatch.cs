/*
 * Shows each human player's roster name above them when they get ready in a networked match.
 * GetReady's postfix triggers an EmoteReady alert on the player's alert bar. The ShowAlert postfix
 * then overwrites that alert's text with the slot name. Both steps skip non-human slots, unknown
 * slots and missing components.
 */
using BoomOnline.Slots;
using HarmonyLib;
using TMPro;
using UnityEngine;

namespace BoomOnline.Game
{
    [HarmonyPatch(typeof(Player), "GetReady")]
    internal static class SpawnNameLabelPatch
    {
        static void Postfix(Player __instance)
        {
            GameAdapter a = GameAdapter.Active;
            if (a == null || !a.NetworkedStart || a.Roster == null || __instance == null) return;
            if (__instance.alertBar == null) return;
            Slot slot = a.Roster.Get(__instance.playerID);
            if (slot == null || slot.Type != SlotType.Human) return;
            // Readied name pop; AlertNameLabelPatch replaces the alert text with the name.
            __instance.alertBar.ShowAlert(AlertBar.AlertType.EmoteReady, 0f, 0f);
        }
    }

    [HarmonyPatch(typeof(AlertBar), "ShowAlert")]
    internal static class AlertNameLabelPatch
    {
        static void Postfix(AlertBar __instance, AlertBar.AlertType alertType)
        {
            if (alertType != AlertBar.AlertType.EmoteReady) return;
            GameAdapter a = GameAdapter.Active;
            if (a == null || !a.NetworkedStart || a.Roster == null) return;
            if (__instance == null || __instance.player == null || __instance.text == null) return;
            // Rechecks the bar's current alert, so the name is written only while EmoteReady is
            // actually being shown.
            if (__instance.currentAlert != AlertBar.AlertType.EmoteReady) return;
            Slot slot = a.Roster.Get(__instance.player.playerID);
            if (slot == null || slot.Type != SlotType.Human || string.IsNullOrEmpty(slot.Name)) return;
            __instance.text.text = slot.Name;
        }
    }
}
