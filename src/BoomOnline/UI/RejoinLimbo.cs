using DG.Tweening;
using I2.Loc;
using UnityEngine;
using UnityEngine.EventSystems;
using Object = UnityEngine.Object;

namespace BoomOnline.UI;

/// <summary>
/// The client limbo: after dying as a rejoiner the player parks here for the round they didn't
/// have time to join and slips onto the board at its start. Implemented by staging the vanilla
/// round-end menu via PushMenu, with the engine's own phrases stripped, the wait line in their
/// place, and a QUIT that runs the client's normal leave path.
/// </summary>
internal static class RejoinLimbo
{
    /// <summary>
    /// Name of the cloned wait label; Find looks it up by this, so a second Show reuses the label
    /// rather than stacking copies.
    /// </summary>
    const string LabelName = "BoomOnline.RejoinWait";

    internal static bool Active { get; private set; }

    internal static void Show(UIManager ui)
    {
        // A second Show while already in limbo is ignored, so the menu is never pushed twice.
        if (Active || ui == null)
        {
            return;
        }
        UIMenuRoundEnd menu = ui.GetMenu(UIMenuBase.MenuType.RoundEnd) as UIMenuRoundEnd;
        if (menu == null)
        {
            return;
        }
        // Set before PushMenu, because the push runs Init and the Init prefix reads Active to
        // decide whether to build the wait face.
        Active = true;
        ui.PushMenu(menu, true);
        UiPlugin.Log?.LogInfo("[Online] rejoin limbo shown (waiting for the next round)");
    }

    /// <summary>The round started: lift the limbo, popping the staged menu if it is still on top.</summary>
    internal static void Dismiss(UIManager ui)
    {
        if (!Active)
        {
            return;
        }
        Active = false;
        // A null UIManager still clears Active, so the flag can never stay stuck on.
        UIMenuBase menu = ui != null ? ui.GetMenu(UIMenuBase.MenuType.RoundEnd) : null;
        // Pops only when the staged menu is on top, so a menu the player opened over it is left
        // alone.
        if (menu != null && ui.GetCurrentMenu() == menu)
        {
            ui.PopMenu(true);
        }
        UiPlugin.Log?.LogInfo("[Online] rejoin limbo dismissed");
    }

    /// <summary>
    /// The wait line: a copy of the staged menu's warm-up message (so it carries the menu's own
    /// text fit), its I2 localization removed, and our phrase in its place.
    /// </summary>
    internal static void EnsureWaitLabel(UIMenuRoundEnd menu)
    {
        if (menu.warmUpMessage == null || menu.warmUpMessage.parent == null)
        {
            return; // nothing to anchor a label to
        }
        Transform container = menu.warmUpMessage.parent;
        Transform existing = container.Find(LabelName);
        GameObject go;
        if (existing == null)
        {
            // Parented with worldPositionStays false so the copy keeps the original's local layout
            // inside the container.
            go = Object.Instantiate(menu.warmUpMessage.gameObject, container, false);
            go.name = LabelName;
            // A frozen I2 term would snap the line back to its old phrase on the next
            // localization pass; destroying the components lets our SetText hold.
            foreach (Localize localize in go.GetComponentsInChildren<Localize>(true))
            {
                Object.DestroyImmediate(localize);
            }
        }
        else
        {
            go = existing.gameObject;
        }
        TMPro.TextMeshProUGUI text = go.GetComponentInChildren<TMPro.TextMeshProUGUI>(true);
        if (text == null)
        {
            // A copy with no text component is useless, so it is removed; the next call clones
            // again.
            Object.Destroy(go);
            return;
        }
        text.text = "WAITING FOR NEXT ROUND...";
        // A match's warm-up sign is huge; ours is an aside.
        go.transform.localScale = Vector3.one * 0.5f;
        go.SetActive(true);
    }

    /// <summary>
    /// Off while the label isn't needed — the staged menu belongs to the real round end too,
    /// and the wait line must not ride out on it.
    /// </summary>
    internal static void HideWaitLabel(UIMenuRoundEnd menu)
    {
        // Safe to call with nothing staged or nothing built; it only hides, so a later limbo
        // reuses the same label.
        if (menu == null || menu.warmUpMessage == null || menu.warmUpMessage.parent == null)
        {
            return;
        }
        Transform existing = menu.warmUpMessage.parent.Find(LabelName);
        if (existing != null)
        {
            existing.gameObject.SetActive(false);
        }
    }
}

/// <summary>
/// The staged limbo: prefix Init to skip the real setup and build the wait face — fade in, no
/// round results, the engine's phrases off, our wait line up, the menu's own QUIT focused.
/// </summary>
[HarmonyLib.HarmonyPatch(typeof(UIMenuRoundEnd), nameof(UIMenuRoundEnd.Init))]
internal static class RoundEndLimboInitPatch
{
    /// <summary>
    /// canvasGroup is private on the menu, so it is read through a Harmony field ref.
    /// </summary>
    private static readonly HarmonyLib.AccessTools.FieldRef<UIMenuRoundEnd, CanvasGroup>
        CanvasGroupRef =
            HarmonyLib.AccessTools.FieldRefAccess<UIMenuRoundEnd, CanvasGroup>("canvasGroup");

    static bool Prefix(UIMenuRoundEnd __instance)
    {
        // Runs on every Init, so the real round end always hides a wait line left from an earlier
        // limbo.
        if (!RejoinLimbo.Active)
        {
            // Back to business: the staged menu serves the real round end.
            RejoinLimbo.HideWaitLabel(__instance);
            return true;
        }

        UIMenuBase self = __instance;
        CanvasGroup canvasGroup = CanvasGroupRef(__instance);
        if (canvasGroup != null)
        {
            // Starts from fully transparent so the fade always runs its full 0.4 s, whatever alpha
            // the menu last had.
            canvasGroup.alpha = 0f;
            canvasGroup.DOFade(1f, 0.4f);
        }
        if (__instance.content != null)
        {
            __instance.content.enabled = true;
        }
        if (__instance.uiScoreRows != null)
        {
            foreach (UIScoreRow row in __instance.uiScoreRows)
            {
                if (row != null)
                {
                    row.gameObject.SetActive(false);
                }
            }
        }
        if (__instance.continueButton != null)
        {
            __instance.continueButton.gameObject.SetActive(false);
        }
        if (__instance.continueSpinner != null)
        {
            __instance.continueSpinner.SetActive(false);
        }
        if (__instance.replayButton != null)
        {
            __instance.replayButton.gameObject.SetActive(false);
        }
        if (__instance.warmUpMessage != null)
        {
            __instance.warmUpMessage.gameObject.SetActive(false);
        }
        if (__instance.quitButton != null)
        {
            __instance.quitButton.SetActive(true);
            // The quit button is the limbo's only answer (the wait has none), so it takes the focus.
            Singleton<UIManager>.Instance.SetSelectedGameObject(__instance.quitButton);
        }
        RejoinLimbo.EnsureWaitLabel(__instance);
        self.UpdateMasterButtonPrompts();
        // False skips the original Init, so no round results get built for a round this player
        // never joined.
        return false;
    }
}

/// <summary>
/// QUIT while in the limbo lifts it and runs a real client leave instead of the menu's own quit.
/// </summary>
[HarmonyLib.HarmonyPatch(typeof(UIMenuRoundEnd), nameof(UIMenuRoundEnd.UIResponse_Quit))]
internal static class RoundEndLimboQuitPatch
{
    static bool Prefix()
    {
        if (!RejoinLimbo.Active)
        {
            return true; // not in the limbo: the menu's own quit runs
        }
        // Dismissed before leaving, so nothing that runs during the leave sees the limbo still
        // active.
        RejoinLimbo.Dismiss(Singleton<UIManager>.Instance);
        Session session = Plugin.Instance != null ? Plugin.Instance.Session : null;
        // With no session or role None there is nothing to leave; the limbo is still lifted and
        // the menu's own quit is still skipped.
        if (session != null && session.Role != NetRole.Offline)
        {
            session.LeaveAnnounced();
        }
        UiPlugin.Log?.LogInfo("[Online] left the room from the rejoin limbo");
        // The menu's own quit never runs while in limbo.
        return false;
    }
}
