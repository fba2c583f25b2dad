/*
 * A prefix on SnapToGround.Snap that finds the Heightmap at the object's position and regenerates
 * it if a rebuild is still queued, before the snap reads the ground. It stands aside when there is
 * no ZoneSystem instance, no heightmap at that spot, or nothing queued. Errors are caught and
 * logged only when the shipwright debug switch is set, so the snap always proceeds.
 */
using HarmonyLib;
using Njord.Core;
using System;
using UnityEngine;

namespace Njord.Patches
{
    /// <summary>
    /// Finish a pending terrain rebuild before an object snaps to the ground.
    ///
    /// If the heightmap under a SnapToGround still has a queued rebuild, it is
    /// regenerated first, so the object snaps to the rebuilt ground rather than
    /// the stale one. When nothing is queued this does nothing.
    /// </summary>
    [HarmonyPatch(typeof(SnapToGround), nameof(SnapToGround.Snap))]
    public static class Njord_SnapToGround_Snap_Guard
    {
        [HarmonyPrefix]
        public static void Prefix(SnapToGround __instance)
        {
            try
            {
                // With no ZoneSystem instance the guard does no lookup and the snap runs
                // unchanged.
                if (__instance == null || ZoneSystem.instance == null) return;

                Heightmap hm = Heightmap.FindHeightmap(__instance.transform.position);
                if (hm == null || !hm.HaveQueuedRebuild()) return;

                hm.Regenerate();

                // Debug_Shipwright is null-checked before its Value is read, so a missing config
                // entry doesn't turn into a caught exception here.
                if (NjordConfig.Debug_Shipwright != null && NjordConfig.Debug_Shipwright.Value)
                    NjordDebug.Debug("[SnapGuard] Finished the ground under "
                        + __instance.name + " before it snapped.");
            }
            catch (Exception ex)
            {
                if (NjordConfig.Debug_Shipwright != null && NjordConfig.Debug_Shipwright.Value)
                    NjordDebug.Warn("[SnapGuard] Stood down: " + ex.Message);
            }
        }
    }
}
