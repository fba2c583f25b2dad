/*
 * A prefix on WearNTear.Destroy that reports a ship about to be destroyed as a wreck while the
 * Altetec export is enabled. It gathers the cleaned prefab name, the controlling player's ID from
 * Njord_ShipControlTracker, and that player's name when the controller is the local player. These
 * go to NjordAltetecExport.ReportWreck. Any exception is caught and only logged with debugging
 * on, so the destroy itself always goes ahead.
 */
using HarmonyLib;
using Njord.Core;
using System;
using UnityEngine;

namespace Njord.Patches
{
    /// <summary>
    /// Report a destroyed ship as a wreck.
    ///
    /// Runs as a prefix so the ship is still intact while its prefab and
    /// controller are read. Only the ship's owner reports it.
    /// </summary>
    [HarmonyPatch(typeof(WearNTear), "Destroy", new Type[] { typeof(HitData), typeof(bool) })]
    public static class Njord_WearNTear_Destroy_Wreck
    {
        [HarmonyPrefix]
        public static void Prefix(WearNTear __instance, HitData hitData)
        {
            try
            {
                if (!NjordAltetecExport.IsEnabled) return;
                if (hitData == null || __instance == null) return;

                Ship ship = __instance.GetComponent<Ship>();
                if (ship == null) return;
                // Clients that don't own the ship send nothing, so each client reports only the
                // ships it owns.
                if (!ship.IsOwner()) return;

                string prefab = NjordAltetecExport.CleanPrefab(ship.gameObject.name);
                // A prefab name that cleans down to nothing produces no report.
                if (prefab.Length == 0) return;

                long controller = Njord_ShipControlTracker.GetControllerForShip(ship);
                string name = null;
                // A controller of 0 means no controller was recorded. The wreck is then still
                // reported, with controller 0 and a null name.
                if (controller != 0)
                {
                    Player local = Player.m_localPlayer;
                    if (local != null && local.GetPlayerID() == controller)
                        name = local.GetPlayerName();   // the name is only known when the controller is local
                }

                NjordAltetecExport.ReportWreck(prefab, controller, name);
            }
            catch (Exception ex)
            {
                if (NjordConfig.Debug_Enable.Value)
                    NjordDebug.Warn("[Altetec] Wreck hook failed: " + ex.Message);
            }
        }
    }
}
