/*
 * Steers the weather roll in Level.Init on networked clients. The Level.Init prefix records
 * whether the level was dark beforehand and, on clients, arms a one-shot flag. The next 90 percent
 * Chance roll consumes that flag and returns true. The postfix then hands the level and its prior
 * dark state to GameAdapter on host and clients alike.
 */
using HarmonyLib;
using UnityEngine;

namespace BoomOnline.Game
{
    // Host keeps its own Level.Init dark/clear roll; clients arm a forced fog roll and
    // report the level's weather after init.
    [HarmonyPatch(typeof(Level), "Init")]
    internal static class LevelInitWeatherPatch
    {
        static void Prefix(Level __instance, out bool __state)
        {
            // This is captured on every run, host included, because the postfix passes it to
            // OnLevelInit for both roles.
            __state = __instance != null && __instance.isDarkLevel;
            GameAdapter a = GameAdapter.Active;
            if (a == null || !a.NetworkedStart || a.HostRole) return;
            a.ArmForceDayRoll();
        }

        static void Postfix(Level __instance, bool __state)
        {
            GameAdapter a = GameAdapter.Active;
            if (a == null || !a.NetworkedStart) return;
            a.OnLevelInit(__instance, __state);
        }
    }

    // Only true during the single 90% fog roll driven by LevelInitWeatherPatch.
    [HarmonyPatch(typeof(Chance), "PercentageTrue")]
    internal static class ChanceForceDayPatch
    {
        static bool Prefix(float probability, ref bool __result)
        {
            // Only the 90 percent roll is intercepted; every other probability runs the stock
            // roll.
            if (probability != 90f) return true;
            GameAdapter a = GameAdapter.Active;
            if (a == null || !a.NetworkedStart || a.HostRole) return true;
            if (!a.ConsumeForceDayRoll()) return true;

            // A value is still drawn from Unity's Random stream, even though the result returned
            // below is always true.
            bool random = Random.Range(0f, 100f) < probability;

            // Keep Level.Init stream aligned with the host when we lose the dark roll.
            bool startedCleardown = false;
            SettingsManager s = Singleton<SettingsManager>.Instance;
            if (s != null)
            {
                bool finalFightConfigured = s.matchType == SettingsManager.MatchType.endOnKill ||
                    s.matchType == SettingsManager.MatchType.endOnKillMelee ||
                    (Singleton<LevelManager>.Instance != null && Singleton<LevelManager>.Instance.matchIndex < 6) ||
                    (Singleton<GameManager>.Instance != null && Singleton<GameManager>.Instance.players.Count > 4);
                startedCleardown = finalFightConfigured;
            }
            // When the draw would have failed and none of the conditions above hold, one more
            // value is drawn between the first two stormDurations and then discarded.
            if (!random && !startedCleardown)
            {
                Level level = Singleton<LevelManager>.Instance?.level;
                if (level != null)
                {
                    float[] durations = Traverse.Create(level).Field("stormDurations").GetValue<float[]>();
                    if (durations != null && durations.Length >= 2)
                        Random.Range(durations[0], durations[1]);
                }
            }

            __result = true;
            return false;
        }
    }
}
