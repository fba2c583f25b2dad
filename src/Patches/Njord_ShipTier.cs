using HarmonyLib;
using Njord.Core;
using UnityEngine;

namespace Njord.Patches
{
    /// <summary>
    /// Binds the hull's custom RPCs and reapplies its tier once the ZDO is live.
    /// </summary>
    [HarmonyPatch(typeof(Ship), "Start")]
    public static class Njord_Ship_Start_ShipTier
    {
        [HarmonyPostfix]
        public static void Postfix(Ship __instance)
        {
            try
            {
                NjordShipTier.RegisterRpc(__instance);
                // The tier is reapplied after the RPC is bound; if binding throws, the tier is not
                // applied.
                NjordTierState.ApplyTo(__instance);
            }
            catch (System.Exception ex)
            {
                NjordDebug.Warn($"[Tier] Could not bind the refit rune to {__instance?.name}: {ex.Message}");
            }
        }
    }

    /// <summary>
    /// The deck shows the hull's tier stars.
    /// Read only; none of this changes how the hull handles.
    /// </summary>
    [HarmonyPatch(typeof(ShipControlls), "GetHoverText")]
    public static class Njord_ShipControlls_GetHoverText_Tier
    {
        [HarmonyPostfix]
        public static void Postfix(ShipControlls __instance, ref string __result)
        {
            try
            {
                if (__instance == null || Player.m_localPlayer == null) return;
                if (!NjordShipTier.UpgradesEnabled) return;
                var ship = __instance.m_ship;
                if (ship == null) return;

                // Only within use range of the helm.
                if (!Njord_ShipControlls_Interact_Rename.InUseDistance(__instance, Player.m_localPlayer)) return;

                string stars = NjordShipTier.Stars(ship);
                // An empty star string leaves the hover text unchanged.
                if (stars.Length > 0)
                    __result = "<color=#E6CC80>" + stars + "</color>\n" + __result;
            }
            catch { /* display only */ }
        }
    }
}
