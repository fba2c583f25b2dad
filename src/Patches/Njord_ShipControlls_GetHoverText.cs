/*
 * Harmony postfixes that decorate the ship helm's hover. The hover text gains the ship's name in
 * gold on a new first line and a rename shortcut hint at its end, but only while the local player
 * is within use distance. The hover name is replaced by the ship's name at any range. Both read
 * the name through NjordShipName.Get, and a null or empty name leaves the stock result as it was.
 */
using HarmonyLib;
using UnityEngine;
using Njord.Core;

namespace Njord.Patches
{
    /// <summary>
    /// Ship identity on the helm: put the ship's gold name above its hover line
    /// and add the rename shortcut hint.
    ///
    /// Only applies while the local player is within use distance of the helm,
    /// so a helm nobody is standing at keeps its stock hover.
    /// </summary>
    [HarmonyPatch(typeof(ShipControlls), "GetHoverText")]
    public static class Njord_ShipControlls_GetHoverText
    {
        [HarmonyPostfix]
        public static void Postfix(ShipControlls __instance, ref string __result)
        {
            if (__instance == null || Player.m_localPlayer == null) return;
            Ship ship = __instance.m_ship;
            if (ship == null) return;
            if (!Njord_ShipControlls_Interact_Rename.InUseDistance(__instance, Player.m_localPlayer)) return;

            string name = NjordShipName.Get(ship);
            if (!string.IsNullOrEmpty(name))
            {
                // The name is prepended so the stock text stays below it. The tier postfix on the
                // same method also prepends, so whichever of the two runs last ends up on top.
                __result = $"<color=#E6CC80><b>{name}</b></color>\n" + __result;
            }

            // The rename shortcut hint.
            __result += Localization.instance.Localize(
                "\n[<color=yellow><b>$KEY_AltPlace + $KEY_Use</b></color>] $hud_rename");
        }
    }

    /// <summary>
    /// Shows the ship's name as the helm's hover name when it has one.
    /// </summary>
    [HarmonyPatch(typeof(ShipControlls), "GetHoverName")]
    public static class Njord_ShipControlls_GetHoverName
    {
        [HarmonyPostfix]
        public static void Postfix(ShipControlls __instance, ref string __result)
        {
            // This patch has no player or distance check, so a named ship's helm shows its name as
            // the hover name from any range.
            if (__instance == null) return;

            string name = NjordShipName.Get(__instance.m_ship);
            if (!string.IsNullOrEmpty(name))
            {
                __result = name;
            }
        }
    }
}
