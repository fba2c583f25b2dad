/*
 * Runs after vanilla ship controls are applied. It reads the ship's private rudder value by
 * reflection, scales it by the runtime steering multiplier, and reports the vanilla value, the
 * scaled value and the multiplier to telemetry, without changing the ship.
 */
using Njord.Core;
using HarmonyLib;
using System.Reflection;
using UnityEngine;

namespace Njord.Patches;

/// <summary>
/// Mirror steering input at the native ship-control boundary.
/// </summary>
[HarmonyPatch(typeof(Ship), nameof(Ship.ApplyControlls))]
public static class Patch_Ship_ApplyControlls
{
    [HarmonyPostfix]
    public static void Postfix(Ship __instance)
    {
        if (__instance == null)
        {
            return;
        }

        float dt = Time.fixedDeltaTime;

        // Get vanilla rudder
        System.Type type = __instance.GetType();
        // Looks for m_rudder first and then m_rudderValue; if neither exists, the vanilla value
        // reads as 0.
        FieldInfo field = AccessTools.Field(type, "m_rudder") ?? AccessTools.Field(type, "m_rudderValue");
        float rVanilla = 0f;
        if (field != null)
        {
            rVanilla = (float)field.GetValue(__instance);
        }

        float multiplier = NjordRuntimeConfig.Instance.SteeringMultiplier;
        // Example: a rudder of 0.5 with a multiplier of 1.5 reports 0.75.
        float rFinal = rVanilla * multiplier;

        Njord_Telemetry.ReportRudder(rVanilla, rFinal, multiplier);
    }
}
