using BepInEx;
using BepInEx.Bootstrap;
using System;

namespace Njord
{
    /// <summary>
    /// Resolves a BepInEx GUID to its <see cref="PluginInfo"/>.
    ///
    /// <para>
    /// <c>Chainloader.PluginInfos</c> is keyed case-sensitively, so an exact
    /// lookup is tried first and, failing that, the entries are scanned with a
    /// case-insensitive ordinal comparison.
    /// </para>
    /// </summary>
    public static class PluginLookup
    {
        public static bool TryFind(string guid, out PluginInfo info)
        {
            info = null;
            if (string.IsNullOrEmpty(guid)) return false;

            // An exact-case hit with a null value is not accepted, and the case-insensitive scan
            // below runs instead.
            if (Chainloader.PluginInfos.TryGetValue(guid, out info) && info != null) return true;

            // Ordinal case-folding: a GUID is a fixed ASCII identifier, and this
            // must not change meaning under another locale.
            foreach (var kvp in Chainloader.PluginInfos)
            {
                // The first case-insensitive match in the dictionary's enumeration order wins.
                if (string.Equals(kvp.Key, guid, StringComparison.OrdinalIgnoreCase))
                {
                    info = kvp.Value;
                    return info != null;
                }
            }

            // Reset here because TryGetValue may have left a null entry in info.
            info = null;
            return false;
        }

        public static bool IsLoaded(string guid) => TryFind(guid, out _);
    }
}
