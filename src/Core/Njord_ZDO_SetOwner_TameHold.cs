/*
 * A Harmony prefix on ZDO.SetOwner skips the original call whenever NjordTameHold.AllowSetOwner
 * refuses it, and lets the call run if that check throws.
 */
using HarmonyLib;

namespace Njord.Core
{
    /// <summary>
    /// Refuses hand-backs while a tame is held, whichever code path asked.
    /// </summary>
    [HarmonyPatch(typeof(ZDO), nameof(ZDO.SetOwner))]
    public static class Njord_ZDO_SetOwner_TameHold
    {
        static bool Prefix(ZDO __instance, long uid)
        {
            try { return NjordTameHold.AllowSetOwner(__instance, uid); }
            catch { return true; }
        }
    }
}
