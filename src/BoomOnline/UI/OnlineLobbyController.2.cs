/*
 * Wires the online lobby into the game's menus. Each Harmony patch class hooks one lobby or
 * match-settings method and hands off to a static method of OnlineLobbyController. UiPlugin
 * applies those patches at load and attaches the controller to its own GameObject.
 */
using System;
using I2.Loc;
using BepInEx;
using UnityEngine;
using UnityEngine.EventSystems;
using HarmonyLib;
using Rewired;

namespace BoomOnline.UI;

[HarmonyPatch(typeof(UIMenuLobby), "AreAllPlayersOnATeam")]
internal static class TeamPlacementGatePatch
{
    /// <summary>
    /// Runs after the original, and through ref __result the controller can replace the answer the
    /// original returned.
    /// </summary>
    static void Postfix(ref bool __result)
    {
        OnlineLobbyController.GateAllPlayersOnATeam(ref __result);
    }
}

[HarmonyPatch(typeof(UIMenuMatchSettings), "Update")]
internal static class WizardClientInputLockPatch
{
    /// <summary>
    /// Returning false makes Harmony skip the original Update for that frame.
    /// </summary>
    static bool Prefix()
    {
        return OnlineLobbyController.AllowWizardUpdate();
    }
}

[HarmonyPatch(typeof(UIMatchSettingTeamsModule), "Enable")]
internal static class TeamsModuleEnablePatch
{
    static void Postfix(UIMatchSettingTeamsModule __instance)
    {
        OnlineLobbyController.OnTeamsModuleEnabled(__instance);
    }
}

[HarmonyPatch(typeof(UIMatchSettingTeamsModule), "Disable")]
internal static class TeamsModuleDisablePatch
{
    static void Postfix(UIMatchSettingTeamsModule __instance)
    {
        OnlineLobbyController.OnTeamsModuleDisabled(__instance);
    }
}

[HarmonyPatch(typeof(UIMenuMatchSettings), "GoToLobby")]
internal static class WizardClosedPatch
{
    static void Postfix()
    {
        OnlineLobbyController.OnWizardMaybeClosed();
    }
}

[HarmonyPatch(typeof(UIMenuMatchSettings), "GoToPreviousSetting")]
internal static class WizardCancelWalkbackPatch
{
    /// <summary>
    /// Walking back out of the wizard is reported the same way as GoToLobby above.
    /// </summary>
    static void Postfix()
    {
        OnlineLobbyController.OnWizardMaybeClosed();
    }
}

[HarmonyPatch(typeof(UIMatchSettingTeamsModule), "CheckIfAllPlayersAreOnATeam")]
internal static class TeamsClientContinueSuppressPatch
{
    static void Postfix(UIMatchSettingTeamsModule __instance)
    {
        OnlineLobbyController.SuppressClientContinue(__instance);
    }
}

/// <summary>
/// BepInDependency makes BepInEx load this plugin only after the plugin with that id.
/// </summary>
[BepInPlugin(Guid, "BoomOnline.UI", "0.1.0")]
[BepInDependency("com.boomfu.online")]
public class UiPlugin : BaseUnityPlugin
{
    public const string Guid = "com.boomfu.online.ui";

    private HarmonyLib.Harmony? _harmony;
    internal static BepInEx.Logging.ManualLogSource? Log { get; private set; }

    private void Awake()
    {
        Log = Logger;
        _harmony = new HarmonyLib.Harmony(Guid);
        // Patches every class in this namespace that carries HarmonyPatch directly (inherit
        // false), from any file in the assembly, rather than a fixed list.
        foreach (Type type in typeof(UiPlugin).Assembly.GetTypes())
        {
            if (type.Namespace == "BoomOnline.UI" && type.IsDefined(typeof(HarmonyPatch), false))
            {
                _harmony.CreateClassProcessor(type).Patch();
            }
        }
        // The controller is a component on the plugin's own GameObject, so it lives as long as
        // that object does.
        gameObject.AddComponent<OnlineLobbyController>();
        Logger.LogInfo("BoomOnline.UI loaded (online-lobby toggle active).");
    }

}
