using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

// Pause menu and lobby hooks for online rooms. The lobby gates defer to
// OnlineLobbyController.
namespace BoomOnline.UI
{
    // Shows the room code under the pause menu's title during online
    // matches; hidden on local matches.
    [HarmonyPatch(typeof(UIMenuPause), "Init")]
    internal static class PauseRoomCodePatch
    {
        private const string LabelName = "BoomOnline.RoomCode";

        /// <summary>
        /// Runs after every stock Init, so the label tracks the current session on each open.
        /// </summary>
        private static void Postfix(UIMenuPause __instance)
        {
            // Both host and client see the room's code.
            var session = Plugin.Instance != null ? Plugin.Instance.Session : null;
            string code = null;
            if (session != null)
            {
                // The host shows its code only while the room is open. The client shows its
                // mirrored copy. Any other state hides the label.
                if (session.Role == NetRole.Host && session.Room.IsOpen && session.Room.Code.Length > 0)
                    code = session.Room.Code;
                else if (session.Role == NetRole.Client && session.RoomCodeMirror.Length > 0)
                    code = session.RoomCodeMirror;
            }

            var title = __instance.transform.Find("Wrapper/Header/Title");
            if (title == null) return;
            var header = title.parent;
            // Looked up by name, so the label is created once and reused on later opens.
            var node = header.Find(LabelName);
            if (code == null)
            {
                if (node != null) node.gameObject.SetActive(false);
                return;
            }
            TextMeshProUGUI label;
            if (node == null)
            {
                // Clone the stock title's own TMP: same font/material.
                var stock = title.GetComponent<TextMeshProUGUI>();
                if (stock == null) return;
                var clone = Object.Instantiate(title.gameObject, header, false);
                clone.name = LabelName;
                foreach (var loc in clone.GetComponentsInChildren<I2.Loc.Localize>(true))
                    Object.DestroyImmediate(loc);
                label = clone.GetComponent<TextMeshProUGUI>();
                if (label == null) { Object.Destroy(clone); return; }
                label.enableAutoSizing = false;
                // Sized relative to the title. A 100-point title gives a 42-point code placed 95
                // units below it.
                label.fontSize = stock.fontSize * 0.42f;
                var cloneRect = (RectTransform)clone.transform;
                var titleRect = (RectTransform)title;
                cloneRect.anchoredPosition = titleRect.anchoredPosition + new Vector2(0f, -stock.fontSize * 0.95f);
            }
            else
            {
                label = node.GetComponent<TextMeshProUGUI>();
                if (label == null) return;
            }
            label.text = "ROOM " + code;
            label.gameObject.SetActive(true);
        }
    }
    [HarmonyPatch(typeof(UIMenuLobby), "AreAllPlayersReady")]
    internal static class ReadinessGatePatch
    {
        /// <summary>
        /// Runs after the stock readiness check; the online lobby may change the result.
        /// </summary>
        private static void Postfix(ref bool __result)
        {
            OnlineLobbyController.GateAllPlayersReady(ref __result);
        }
    }

    // Late-join gate: an unready seat only becomes ready when the online
    // lobby allows it; every other state change passes through.
    [HarmonyPatch(typeof(UILobbyPlayer), "SetReadyState")]
    internal static class LateJoinGatePatch
    {
        private static bool Prefix(UILobbyPlayer __instance, UILobbyPlayer.ReadyState newState)
        {
            // Only the Unready-to-Ready transition can be blocked. Returning false skips the stock
            // SetReadyState.
            if (newState != UILobbyPlayer.ReadyState.Ready) return true;
            if (__instance.readyState != UILobbyPlayer.ReadyState.Unready) return true;
            return OnlineLobbyController.AllowLobbyJoin();
        }
    }
    // The online lobby decides whether more bots are required.
    [HarmonyPatch(typeof(UIMenuLobby), "AreMoreBotsRequired")]
    internal static class BotRequirementGatePatch
    {
        /// <summary>
        /// Runs after the stock check, so the online lobby sees the stock answer and may replace
        /// it.
        /// </summary>
        private static void Postfix(UIMenuLobby __instance, ref bool __result)
        {
            OnlineLobbyController.GateMoreBotsRequired(__instance, ref __result);
        }
    }
}
