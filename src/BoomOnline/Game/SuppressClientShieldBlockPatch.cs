/*
 * Skips both shield collider handlers, trigger and stay, on networked clients, and leaves them
 * running on the host and offline.
 */
using HarmonyLib;
using UnityEngine;

namespace BoomOnline.Game
{
    // Client shields must not block local kills — host arbitrates via relayed damage/hit.
    [HarmonyPatch(typeof(Player), "OnShieldColliderTriggered")]
    internal static class SuppressClientShieldBlockPatch
    {
        static bool Prefix()
        {
            GameAdapter a = GameAdapter.Active;
            if (a == null || !a.NetworkedStart) return true;
            return a.HostRole;
        }
    }

    [HarmonyPatch(typeof(Player), "OnShieldColliderStay")]
    internal static class SuppressClientShieldStayPatch
    {
        /// <summary>
        /// The same gate applies to the stay handler, so on clients continuing contact is ignored
        /// as well as first contact.
        /// </summary>
        static bool Prefix()
        {
            GameAdapter a = GameAdapter.Active;
            if (a == null || !a.NetworkedStart) return true;
            return a.HostRole;
        }
    }
}
