/*
 * Reports taunts and skull particles to GameAdapter only when the stock call changed state. Wave
 * is reported when isShowingOff goes from false to true. EmitSkullParticle is reported when the
 * skull time read through GameAdapter.SkullTimeRef differs afterwards.
 */
using HarmonyLib;
using UnityEngine;

namespace BoomOnline.Game
{
    [HarmonyPatch(typeof(Player), "Wave")]
    internal static class TauntReportPatch
    {
        // Report the taunt only when Wave actually started showing off.
        static void Prefix(Player __instance, out bool __state)
        {
            __state = __instance.isShowingOff;
        }

        static void Postfix(Player __instance, bool __state)
        {
            if (__state || !__instance.isShowingOff) return;
            GameAdapter.Active?.ReportTaunt(__instance);
        }
    }

    [HarmonyPatch(typeof(Player), "EmitSkullParticle")]
    internal static class SkullReportPatch
    {
        // Report only when skullTime actually changed.
        static void Prefix(Player __instance, out float __state)
        {
            __state = GameAdapter.SkullTimeRef(__instance);
        }

        static void Postfix(Player __instance, float __state)
        {
            // This is an exact float comparison, so any change in the value, however small,
            // triggers a report.
            if (GameAdapter.SkullTimeRef(__instance) == __state) return;
            GameAdapter.Active?.ReportSkull(__instance);
        }
    }
}
