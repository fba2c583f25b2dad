using HarmonyLib;
using UnityEngine;
using Njord.Core;

namespace Njord.Patches
{
    /// <summary>
    /// SnapToGround.Snap raycasts against the terrain. While the heightmap under it still has a rebuild
    /// queued, the ray may find no ground. Finish the pending rebuild first and the ray has a surface to find.
    /// </summary>
    [HarmonyPatch(typeof(SnapToGround), "Snap")]
    public static class Njord_SnapToGround_Snap_Guard
    {
        [HarmonyPrefix]
        public static void Prefix(SnapToGround __instance)
        {
            try
            {
                // Before the zone system exists there is no terrain to rebuild.
                if (__instance == null || ZoneSystem.instance == null) return;

                Heightmap hm = Heightmap.FindHeightmap(__instance.transform.position);
                if (hm == null || !hm.HaveQueuedRebuild()) return;

                // Only rebuilt when a rebuild is queued, so settled ground costs only the lookup.
                hm.Regenerate();
                if (NjordConfig.Debug_Shipwright?.Value == true)
                    NjordDebug.Debug("[SnapGuard] Finished the ground under " + __instance.name + " before it snapped.");
            }
            catch (System.Exception ex)
            {
                if (NjordConfig.Debug_Shipwright?.Value == true)
                    NjordDebug.Warn("[SnapGuard] Stood down: " + ex.Message);
            }
        }
    }
}
