using HarmonyLib;

namespace BoomOnline.Game
{
    // Shield grants are host-authored: clients skip the stock grant.
    [HarmonyPatch(typeof(Player), "StartShield")]
    internal static class SuppressClientShieldGrantPatch
    {
        static bool Prefix()
        {
            GameAdapter a = GameAdapter.Active;
            if (a == null || !a.NetworkedStart) return true;
            // Clients skip the stock grant. The postfix still runs, and OnHostShieldFx handles the
            // role.
            return a.HostRole;
        }

        static void Postfix(Player __instance)
        {
            GameAdapter.Active?.OnHostShieldFx(__instance, ShieldFxKind.On);
        }
    }

    // Report a shield hit, or its break when the shield is gone afterwards.
    [HarmonyPatch(typeof(Player), "ShieldTakesDamage")]
    internal static class ShieldHitFxPatch
    {
        static void Postfix(Player __instance)
        {
            // IsShielded is read after the damage. A shield still up means a hit, and one that is
            // gone means a break.
            GameAdapter.Active?.OnHostShieldFx(__instance,
                __instance.IsShielded ? ShieldFxKind.Hit : ShieldFxKind.HitBreak);
        }
    }
}
