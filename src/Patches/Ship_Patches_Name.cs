/*
 * Lets the local player rename a ship at its helm: every ship registers the naming RPC on Start,
 * and an alt-press at the controls opens a text prompt whose NjordShipNameReceiver handles the
 * entered name.
 */
using System;
using HarmonyLib;
using Njord.Core;
using UnityEngine;

namespace Njord.Patches
{
    // Ship naming.
    //
    // Patch 1 — on Ship.Start, register the naming RPC for the ship.
    //
    // Patch 2 — alt-use on the ship's controls opens a text input for the
    //   ship's name instead of running the native interaction.

    [HarmonyPatch(typeof(Ship), nameof(Ship.Start))]
    public static class Njord_Ship_Start_ShipName
    {
        [HarmonyPostfix]
        public static void Postfix(Ship __instance)
        {
            try
            {
                NjordShipName.RegisterRpc(__instance);
            }
            catch (Exception ex)
            {
                // A failed registration is logged as a warning, and Start carries on.
                NjordDebug.Warn($"[ShipName] Could not bind the naming rune to {__instance?.name}: {ex.Message}");
            }
        }
    }

    // Alt-press by the local player standing on the ship and within use
    // range opens the name-input dialog and swallows the rest of Interact.
    [HarmonyPatch(typeof(ShipControlls), nameof(ShipControlls.Interact))]
    public static class Njord_ShipControlls_Interact_Rename
    {
        [HarmonyPrefix]
        public static bool Prefix(ShipControlls __instance, Humanoid character, bool repeat, bool alt, ref bool __result)
        {
            // Plain or held presses and a missing component go to the vanilla interaction.
            if (!alt | repeat || __instance == null) return true;

            Ship? ship = __instance.m_ship;
            if (ship == null) return true;

            if (!(character is Player p) || p != Player.m_localPlayer) return true;
            if (TextInput.instance == null) return true;

            // The player must be standing on this same ship and within the controls' use range;
            // otherwise vanilla handles the press.
            if (p.GetStandingOnShip() != ship || !InUseDistance(__instance, p)) return true;

            // The prompt uses the $hud_rename title and a 24-character limit.
            TextInput.instance.RequestText(
                new NjordShipNameReceiver(ship),
                "$hud_rename",
                24);

            if (NjordConfig.Debug_Enable.Value)
                NjordDebug.Debug($"[ShipName] Christening dialog opened for {ship.name}.");

            // The native interaction is skipped and reports false.
            __result = false;
            return false;
        }

        // Distance from the player to the controls' attach point, against
        // the controls' maximum use range.
        internal static bool InUseDistance(ShipControlls controls, Humanoid human)
        {
            // A missing attach point or player counts as out of range; the check is strict, so a
            // distance of exactly m_maxUseRange is out of range.
            if (controls.m_attachPoint == null || human == null) return false;
            return Vector3.Distance(human.transform.position, controls.m_attachPoint.position)
                 < controls.m_maxUseRange;
        }
    }
}
