using HarmonyLib;

namespace BoomOnline.Game
{
    // Host owns spawn RNG and collection arbitration.
    [HarmonyPatch(typeof(LevelManager), "AttemptToSpawnPowerup")]
    internal static class SuppressClientPowerupSpawnPatch
    {
        static bool Prefix()
        {
            GameAdapter a = GameAdapter.Active;
            if (a == null || !a.NetworkedStart) return true;
            // Clients skip the stock random pick; spawns come from the host.
            return a.HostRole;
        }
    }

    [HarmonyPatch(typeof(Player), "CollectPowerup")]
    internal static class PowerupCollectPatch
    {
        static bool Prefix()
        {
            GameAdapter a = GameAdapter.Active;
            if (a == null || !a.NetworkedStart) return true;
            // Clients do not collect locally. The postfix runs anyway and the handler decides who
            // sends.
            return a.HostRole;
        }

        static void Postfix(Player __instance, Powerup powerup)
        {
            GameAdapter.Active?.OnHostPowerupCollected(__instance, powerup);
        }
    }
}
