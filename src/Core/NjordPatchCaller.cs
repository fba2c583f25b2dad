/*
 * Applies the mod's Harmony patches through Plugin.Harmony. Every class in this assembly that
 * carries [HarmonyPatch] is patched on its own, so a class whose target cannot be patched is
 * logged and the others still apply.
 */
using System;
using HarmonyLib;

namespace Njord.Core
{
    public static class NjordPatchCaller
    {
        /// <summary>
        /// Plugin.Awake calls this once, after creating the Harmony instance.
        /// </summary>
        public static void ApplyPatches()
        {
            int applied = 0, failed = 0;
            foreach (Type type in AccessTools.GetTypesFromAssembly(typeof(Plugin).Assembly))
            {
                if (!Attribute.IsDefined(type, typeof(HarmonyPatch))) continue;
                try
                {
                    Plugin.Harmony.CreateClassProcessor(type).Patch();
                    applied++;
                }
                catch (Exception e)
                {
                    failed++;
                    NjordDebug.Error($"[Patches] {type.FullName} could not be applied: {(e.InnerException ?? e).Message}");
                }
            }
            NjordDebug.Log($"[Patches] {applied} patch class(es) applied" + (failed > 0 ? $", {failed} failed." : "."));
        }
    }
}
