/*
 * Lifecycle hooks for the ship authority engine, plus a rudder telemetry postfix.
 * NjordAuthorityEngine.Initialize is called after every ZNet Awake and again four frames after
 * each player spawns, so it can run several times in a session. On the server, each disconnecting
 * peer's uid goes to Server_OnPeerLeft. After each Ship.ApplyControlls, the rudder value is read
 * by reflection, multiplied by the configured steering multiplier and reported to telemetry.
 */
using HarmonyLib;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using Njord.Core;
using UnityEngine;

namespace Njord.Patches
{
    [HarmonyPatch(typeof(ZNet), "Awake")]
    public static class Njord_ZNet_Awake_Init
    {
        [HarmonyPostfix]
        public static void Postfix()
        {
            // Re-initialise the authority engine whenever a new ZNet appears.
            Njord.Core.NjordAuthorityEngine.Initialize();
        }
    }

    [HarmonyPatch(typeof(ZNet), "Disconnect")]
    public static class Njord_ZNet_Disconnect_Release
    {
        // On the server, release whatever the departing peer held.
        [HarmonyPostfix]
        public static void Postfix(ZNetPeer peer)
        {
            // Only a running server passes the peer's uid on; clients and a missing ZNet skip the
            // release.
            if (peer == null || ZNet.instance == null || !ZNet.instance.IsServer()) return;
            Njord.Core.NjordAuthorityEngine.Server_OnPeerLeft(peer.m_uid);
        }
    }

    [HarmonyPatch(typeof(Player), "OnSpawned")]
    public static class Njord_PlayerSpawned_Init
    {
        [HarmonyPostfix]
        public static void Postfix(Player __instance)
        {
            // Deferred initialization
            __instance.StartCoroutine(DelayedNjordInit());
        }

        /// <summary>
        /// The coroutine runs on the spawned player, so it stops if that player is destroyed before
        /// the four frames pass.
        /// </summary>
        private static IEnumerator DelayedNjordInit()
        {
            // Wait 4 frames before initializing
            yield return null;
            yield return null;
            yield return null;
            yield return null;
            Njord.Core.NjordAuthorityEngine.Initialize();
        }
    }

    [HarmonyPatch(typeof(Ship), "ApplyControlls")]
    public static class Patch_Ship_ApplyControlls
    {
        [HarmonyPostfix]
        public static void Postfix(Ship __instance)
        {
            if (__instance == null) return;
            float dt = Time.fixedDeltaTime;
            System.Type t = __instance.GetType();
            // Either field name is accepted. With neither, the rudder input stays 0.
            System.Reflection.FieldInfo rudderField = AccessTools.Field(t, "m_rudder") ?? AccessTools.Field(t, "m_rudderValue");
            float rudderInput = 0f;
            if (rudderField != null) rudderInput = (float)rudderField.GetValue(__instance);

            // STEERING AUTHORITY MULTIPLIER: the rudder input scaled by a flat,
            // speed-independent multiplier.
            float steeringMult = Njord.Core.NjordRuntimeConfig.Instance.SteeringMultiplier;
            // The amplified value is only reported and never written back. For example, a rudder
            // of 0.5 with a multiplier of 1.5 reports 0.75 while the ship keeps 0.5.
            float amplifiedRudderInput = rudderInput * steeringMult;

            // TELEMETRY TRACKER: Report absolute rudder values
            Njord.Core.Njord_Telemetry.ReportRudder(rudderInput, amplifiedRudderInput, steeringMult);
        }
    }
}
