using HarmonyLib;
using Njord.Core;
using UnityEngine;

namespace Njord.Patches
{
    /// <summary>
    /// One report per destroyed hull, sent by the hull's owner.
    /// </summary>
    [HarmonyPatch(typeof(WearNTear), "Destroy", new System.Type[] { typeof(HitData), typeof(bool) })]
    public static class Njord_WearNTear_Destroy_Wreck
    {
        // A prefix, so the hull's owner and helm are read before the object is gone.
        [HarmonyPrefix]
        public static void Prefix(WearNTear __instance, HitData hitData)
        {
            try
            {
                if (!NjordAltetecExport.IsEnabled) return;       // nothing listening, nothing to report
                if (hitData == null || __instance == null) return;

                var shipWnT = __instance.GetComponent<Ship>();
                if (shipWnT == null) return;                      // a chair, a wall

                // Only the owning client reports, so a hull is never counted once by each peer.
                if (!shipWnT.IsOwner()) return;                   // one broadcaster per hull

                string prefab = NjordAltetecExport.CleanPrefab(shipWnT.gameObject.name);
                // If the prefab name cleans to empty, nothing is reported.
                if (prefab.Length == 0) return;

                // The helmsman. His name is only known here when he is the local player;
                // otherwise it stays null.
                long uid = Njord_ShipControlTracker.GetControllerForShip(shipWnT);
                string handle = null;
                if (uid != 0L)
                {
                    var me = Player.m_localPlayer;
                    // A null handle still sends the helmsman ID; a zero ID means nobody was at the
                    // helm.
                    if (me != null && me.GetPlayerID() == uid) handle = me.GetPlayerName();
                }

                NjordAltetecExport.ReportWreck(prefab, uid, handle);
            }
            catch (System.Exception ex)
            {
                if (NjordConfig.Debug_Enable.Value) NjordDebug.Warn("[Altetec] Wreck hook failed: " + ex.Message);
            }
        }
    }
}
