using Steamworks;

namespace BoomOnline
{
    /// <summary>
    /// Friendly wrappers around Steamworks calls. All methods are safe to
    /// call when Steam isn't initialized — they return empty or sentinel
    /// values rather than throwing.
    /// </summary>
    public static class SteamUtil
    {
        public static ulong LocalSteamId()
        {
            // Zero is returned when Steam is unavailable, so callers must treat 0 as no identity.
            try { return SteamUser.GetSteamID().m_SteamID; }
            catch { return 0; }
        }

        public static string LocalPersonaName()
        {
            // A null persona name is turned into an empty string so callers never receive null.
            try { return SteamFriends.GetPersonaName() ?? ""; }
            catch { return ""; }
        }

        /// <summary>
        /// Best-effort ping location for the local machine, as a
        /// shareable string. Empty string when Steam can't compute it
        /// yet — caller should treat that as "unknown".
        /// </summary>
        public static string LocalPingLocation()
        {
            try
            {
                SteamNetworkPingLocation_t loc;
                var ok = SteamNetworkingUtils.GetLocalPingLocation(out loc);
                // A negative result means Steam has no ping data yet, so the empty string is
                // returned.
                if (ok < 0) return "";
                string s;
                // The string buffer is limited to 512 characters.
                SteamNetworkingUtils.ConvertPingLocationToString(ref loc, out s, 512);
                return s ?? "";
            }
            catch { return ""; }
        }

        /// <summary>
        /// Estimate round-trip ping in milliseconds between two ping-location
        /// strings. Returns -1 if unknown.
        /// </summary>
        public static int EstimatePingBetween(string locA, string locB)
        {
            try
            {
                // Empty or null input returns -1 before any Steam call.
                if (string.IsNullOrEmpty(locA) || string.IsNullOrEmpty(locB)) return -1;
                SteamNetworkPingLocation_t a, b;
                if (!SteamNetworkingUtils.ParsePingLocationString(locA, out a)) return -1;
                if (!SteamNetworkingUtils.ParsePingLocationString(locB, out b)) return -1;
                var ping = SteamNetworkingUtils.EstimatePingTimeBetweenTwoLocations(ref a, ref b);
                // Steam's own negative results are all folded into the single value -1.
                return ping >= 0 ? ping : -1;
            }
            catch { return -1; }
        }
    }
}
