/*
 * Two Harmony postfixes hook the harbour into startup. After ZNetScene.Awake the Harbourmaster
 * prefab is registered with the scene, and after ZNet.Awake a NjordHarbour coroutine starts on the
 * plugin instance.
 */
using System;
using HarmonyLib;
using UnityEngine;

namespace Njord.Patches
{
    using Njord.Core;

    // Register the Harbourmaster prefab while the scene is being built.
    [HarmonyPatch(typeof(ZNetScene), "Awake")]
    public static class Njord_ZNetScene_Awake_Harbour
    {
        [HarmonyPostfix]
        public static void Postfix(ZNetScene __instance)
        {
            try
            {
                NjordHarbourPrefab.EnsureRegistered(__instance);
            }
            catch (Exception e)
            {
                // The error is logged as a warning and not rethrown, so the rest of the game's
                // Awake handling goes on.
                NjordDebug.Warn($"[Harbour] The Harbourmaster could not be added to the world: {e.Message}");
            }
        }
    }

    // Start the harbour once the network is up.
    [HarmonyPatch(typeof(ZNet), "Awake")]
    public static class Njord_ZNet_Awake_Harbour
    {
        [HarmonyPostfix]
        public static void Postfix()
        {
            if (Plugin.Instance == null) return;
            Plugin.Instance.StartCoroutine(NjordHarbour.InitWhenReady());
        }
    }
}
