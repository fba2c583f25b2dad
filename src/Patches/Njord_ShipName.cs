using HarmonyLib;
using Njord.Core;
using UnityEngine;

namespace Njord.Patches
{
    /// <summary>
    /// Binds the naming RPC once the hull exists.
    /// </summary>
    [HarmonyPatch(typeof(Ship), "Start")]
    public static class Njord_Ship_Start_ShipName
    {
        [HarmonyPostfix]
        public static void Postfix(Ship __instance)
        {
            // A failed bind only logs; the Start of the ship and the other Start postfix still go
            // on.
            try { NjordShipName.RegisterRpc(__instance); }
            catch (System.Exception ex)
            {
                NjordDebug.Warn($"[ShipName] Could not bind the naming rune to {__instance?.name}: {ex.Message}");
            }
        }
    }

    /// <summary>
    /// Christening. Hold the fixed Alt gesture, Place + Use, while standing at the helm to open the name dialog.
    /// </summary>
    [HarmonyPatch(typeof(ShipControlls), "Interact")]
    public static class Njord_ShipControlls_Interact_Rename
    {
        [HarmonyPrefix]
        public static bool Prefix(ShipControlls __instance, Humanoid character, bool repeat, bool alt, ref bool __result)
        {
            // A bare key press belongs to the game, not to us.
            if (!alt || repeat || __instance == null) return true;

            var ship = __instance.m_ship;
            if (ship == null) return true;
            if (!(character is Player player) || player != Player.m_localPlayer) return true;
            if (TextInput.instance == null) return true;

            // Only a player standing on this hull and within reach of its helm.
            if (player.GetStandingOnShip() != ship || !InUseDistance(__instance, player)) return true;

            // The name is limited to 24 characters by the input dialog.
            TextInput.instance.RequestText(new NjordShipNameReceiver(ship), "$hud_rename", NjordShipName.MaxLength);
            if (NjordConfig.Debug_Enable.Value)
                NjordDebug.Debug("[ShipName] Christening dialog opened for " + ship.name + ".");

            // The helm is not taken when the dialog opens.
            __result = false;
            return false;
        }

        /// <summary>
        /// The game's own range check, handed the character instead of using m_localPlayer.
        /// </summary>
        internal static bool InUseDistance(ShipControlls controls, Humanoid human)
        {
            if (controls.m_attachPoint == null || human == null) return false;
            return Vector3.Distance(human.transform.position, controls.m_attachPoint.position) < controls.m_maxUseRange;
        }
    }

    /// <summary>
    /// The deck speaks the hull's name, with the fixed Alt prompt beside it.
    /// </summary>
    [HarmonyPatch(typeof(ShipControlls), "GetHoverText")]
    public static class Njord_ShipControlls_GetHoverText
    {
        [HarmonyPostfix]
        public static void Postfix(ShipControlls __instance, ref string __result)
        {
            if (__instance == null || Player.m_localPlayer == null) return;
            var ship = __instance.m_ship;
            if (ship == null) return;

            // Only within use range of the helm.
            if (!Njord_ShipControlls_Interact_Rename.InUseDistance(__instance, Player.m_localPlayer)) return;

            string shown = NjordShipName.Get(ship);
            if (!string.IsNullOrEmpty(shown))
                __result = "<color=#E6CC80><b>" + shown + "</b></color>\n" + __result;

            // The rename prompt is added even when the hull has no name yet.
            __result += Localization.instance.Localize("\n[<color=yellow><b>$KEY_AltPlace + $KEY_Use</b></color>] $hud_rename");
        }
    }

    /// <summary>
    /// The helm's hover name is the hull's given name, where it has one.
    /// </summary>
    [HarmonyPatch(typeof(ShipControlls), "GetHoverName")]
    public static class Njord_ShipControlls_GetHoverName
    {
        [HarmonyPostfix]
        public static void Postfix(ShipControlls __instance, ref string __result)
        {
            if (__instance == null) return;
            // An empty or missing name leaves the game's hover name as it was.
            string custom = NjordShipName.Get(__instance.m_ship);
            if (!string.IsNullOrEmpty(custom)) __result = custom;
        }
    }
}
