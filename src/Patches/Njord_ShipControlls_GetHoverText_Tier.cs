/*
 * Two postfixes for ship upgrade tiers. When a Ship starts, its tier RPC is registered and any
 * saved tier state is applied to it. When the helm's hover text is built, a gold row of tier stars
 * is placed above it. The row appears only when upgrades are enabled, the local player is within
 * use distance and NjordShipTier.Stars returns a non-empty string. Both postfixes contain their
 * own failures so the stock behaviour carries on.
 */
using HarmonyLib;
using Njord.Core;
using UnityEngine;

namespace Njord.Patches
{
    /// <summary>
    /// Binds the tier RPC and applies the saved tier state when a ship starts.
    /// </summary>
    [HarmonyPatch(typeof(Ship), "Start")]
    public static class Njord_Ship_Start_ShipTier
    {
        [HarmonyPostfix]
        public static void Postfix(Ship __instance)
        {
            try
            {
                // Registration comes first. If it throws, ApplyTo is skipped for this ship and
                // only a warning is logged.
                NjordShipTier.RegisterRpc(__instance);
                NjordTierState.ApplyTo(__instance);
            }
            catch (System.Exception ex)
            {
                NjordDebug.Warn("[Tier] Could not bind the refit rune to " + __instance?.name + ": " + ex.Message);
            }
        }
    }

    /// <summary>
    /// The hull-tier row on the helm.
    ///
    /// Kept in its own class rather than folded into the name patch, so the
    /// tier row shows whether or not the ship has a name.
    ///
    /// Like the name patch, it only applies while the local player is within
    /// use distance of the helm, so a helm nobody is using keeps its stock wording.
    /// </summary>
    [HarmonyPatch(typeof(ShipControlls), "GetHoverText")]
    public static class Njord_ShipControlls_GetHoverText_Tier
    {
        [HarmonyPostfix]
        public static void Postfix(ShipControlls __instance, ref string __result)
        {
            // Every exception is swallowed, so a failing tier lookup leaves the hover text exactly
            // as the earlier code produced it.
            try
            {
                if (__instance == null || Player.m_localPlayer == null) return;
                if (!NjordShipTier.UpgradesEnabled) return;

                Ship ship = __instance.m_ship;
                if (ship == null) return;
                if (!Njord_ShipControlls_Interact_Rename.InUseDistance(__instance, Player.m_localPlayer)) return;

                string stars = NjordShipTier.Stars(ship);
                // An empty star string adds nothing, not even a blank line.
                if (stars.Length == 0) return;

                __result = $"<color=#E6CC80>{stars}</color>\n" + __result;
            }
            catch {}
        }
    }
}
