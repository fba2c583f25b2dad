/*
 * Checks whether another BepInEx plugin has been loaded by the chainloader, matching its GUID
 * exactly first and then ignoring case.
 */
using BepInEx;
using BepInEx.Bootstrap;

namespace Njord
{
    public static class PluginLookup
    {
        // Find a plugin by GUID, trying direct key then case-insensitive scan.
        public static bool TryFind(string guid, out PluginInfo info)
        {
            info = null;
            if (string.IsNullOrEmpty(guid)) return false;

            // A direct hit holding a null entry falls through to the case-insensitive scan.
            if (Chainloader.PluginInfos.TryGetValue(guid, out info) && info != null) return true;

            foreach (var kv in Chainloader.PluginInfos)
            {
                if (string.Equals(kv.Key, guid, System.StringComparison.OrdinalIgnoreCase))
                {
                    info = kv.Value;
                    // The first case-insensitive match decides the result, even if its info is
                    // null.
                    return info != null;
                }
            }

            info = null;
            return false;
        }

        public static bool IsLoaded(string guid)
        {
            PluginInfo ignore;
            // Only the true or false result is used; the PluginInfo is discarded.
            return TryFind(guid, out ignore);
        }
    }
}
