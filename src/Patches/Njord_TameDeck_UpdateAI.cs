/*
 * Patches that let the tame deck hold a creature still, plus a ship HUD postfix that turns and
 * colours the wind indicator. The deck prefixes ask NjordTameDeck whether to hold a creature,
 * refuse a move goal or refuse a jump. On yes they skip the original method, reporting success
 * where it returns a value. Each deck prefix swallows exceptions and lets the original run, so a
 * failing check never freezes a creature. The HUD postfix rotates the wind icon root to the
 * tracker's angle and colours the icon from that angle, the wind modes in config and the tracker's
 * grace timer.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using Njord.Core;
using UnityEngine;

namespace Njord.Patches
{
    /// <summary>
    /// Holds a decked tame in place.
    ///
    /// While Njord.Core.NjordTameDeck.HoldStill says so, the creature's AI
    /// update is skipped every tick, so nothing else can move it.
    /// </summary>
    [HarmonyPatch]
    public static class Njord_TameDeck_UpdateAI
    {
        /// <summary>
        /// Harmony calls TargetMethods to get the methods to patch, so this one prefix lands on
        /// each UpdateAI(float) that is found. A missing one is simply not yielded.
        /// </summary>
        static IEnumerable<System.Reflection.MethodBase> TargetMethods()
        {
            // Both AI classes that override UpdateAI(float).
            var m = AccessTools.Method(typeof(MonsterAI), "UpdateAI", new Type[] { typeof(float) });
            if (m != null) yield return m;
            m = AccessTools.Method(typeof(AnimalAI), "UpdateAI", new Type[] { typeof(float) });
            if (m != null) yield return m;
        }

        /// <summary>
        /// Typed as BaseAI so the same prefix fits both the MonsterAI and the AnimalAI target.
        /// </summary>
        static bool Prefix(BaseAI __instance, ref bool __result)
        {
            try
            {
                if (Njord.Core.NjordTameDeck.HoldStill(__instance))
                {
                    // Report the tick as handled and skip the original.
                    __result = true;
                    return false;
                }
            }
            catch { }
            // Reached when the creature isn't held or the check threw, and the stock AI update
            // then runs.
            return true;
        }
    }

    /// <summary>
    /// A MoveTo toward a point the deck refuses is skipped, and the skipped
    /// move reports success.
    /// </summary>
    [HarmonyPatch(typeof(BaseAI), nameof(BaseAI.MoveTo), new Type[] { typeof(float), typeof(Vector3), typeof(float), typeof(bool) })]
    public static class Njord_TameDeck_MoveTo
    {
        static bool Prefix(BaseAI __instance, Vector3 point, ref bool __result)
        {
            try
            {
                // The deck decides from the creature and the MoveTo goal point. Other MoveTo
                // arguments play no part.
                if (Njord.Core.NjordTameDeck.RefuseGoal(__instance, point))
                {
                    // The skipped move reports true, as if the goal had been reached.
                    __result = true;
                    return false;
                }
            }
            catch { }
            return true;
        }
    }

    /// <summary>
    /// Skips a jump the deck refuses.
    /// </summary>
    [HarmonyPatch(typeof(Character), nameof(Character.Jump))]
    public static class Njord_TameDeck_Jump
    {
        static bool Prefix(Character __instance)
        {
            // Returning false skips Jump. If RefuseJump throws, the jump goes ahead.
            try { return !Njord.Core.NjordTameDeck.RefuseJump(__instance); }
            catch { return true; }
        }
    }

    /// <summary>
    /// A postfix on Hud.UpdateShipHud that sets the wind icon's rotation and colour on each call.
    /// It acts only while the player controls a ship and the runtime config enables the wind
    /// system.
    /// </summary>
    [HarmonyPatch(typeof(Hud), nameof(Hud.UpdateShipHud))]
    public static class NjordTheWindsCall
    {
        [HarmonyPostfix]
        public static void Postfix(Hud __instance, Player player, float dt)
        {
            if (__instance == null || player == null) return;

            Ship ship = player.GetControlledShip();
            if (ship == null) return;

            Njord.Core.NjordRuntimeConfig cfg = Njord.Core.NjordRuntimeConfig.Instance;
            if (cfg == null || !cfg.Wind_SystemEnable) return;

            // 1. THE VISUAL COMPASS ARROW
            float actualWindAngle = Njord_ShipControlTracker.GetShipWindAngle(ship);
            
            // The root is read by reflection on every call. If the field is missing or isn't a
            // RectTransform, rotation is skipped and colouring still runs.
            var windRootField = AccessTools.Field(typeof(Hud), "m_shipWindIconRoot");
            if (windRootField != null)
            {
                var windRoot = windRootField.GetValue(__instance) as RectTransform;
                if (windRoot != null)
                {
                    // This runs after the original update, so it overwrites any rotation set
                    // there, with the tracker's angle applied about Z.
                    windRoot.localRotation = Quaternion.Euler(0, 0, actualWindAngle);
                }
            }

            // 2. DYNAMIC INDICATOR COLORING
            UnityEngine.UI.Image windIcon = __instance.m_shipWindIcon;
            if (windIcon == null) return;

            // DeltaAngle from 0 folds the ship's wind angle into the range -180 to 180, so 300
            // becomes -60.
            float windDelta = Mathf.DeltaAngle(0f, ship.GetWindAngle());
            float targetAngle = windDelta;
            // Anything more than 130 degrees off either way counts as the dead zone, so 135 and
            // -135 are both in it.
            bool isDeadZone = Mathf.Abs(windDelta) > 130f;

            // AlwaysFull fixes the target at 0. The other modes and the grace timer are never
            // consulted then.
            if (cfg.Wind_AlwaysFull)
            {
                // MODE: ALWAYS LINED UP
                targetAngle = 0f;
            }
            else
            {
                float rotationTarget = windDelta;
                
                // MODE: DEAD ZONE FIX
                if (isDeadZone && cfg.Wind_NoDeadZone)
                {
                    var rudderField = AccessTools.Field(typeof(Ship), "m_rudder") 
                                   ?? AccessTools.Field(typeof(Ship), "m_rudderValue");
                    // Either field name is accepted. With neither, the rudder counts as centred at
                    // 0.
                    float rudderValue = rudderField != null ? (float)rudderField.GetValue(ship) : 0f;
                    
                    float pivotMargin = 115f;
                    if (rudderValue > 0.05f) rotationTarget = -pivotMargin;
                    else if (rudderValue < -0.05f) rotationTarget = pivotMargin;
                    else rotationTarget = (windDelta > 0f ? pivotMargin : -pivotMargin);
                }
                // MODE: BLEND TO FULL
                else if (!isDeadZone && cfg.Wind_BlendToFull)
                {
                    // BlendToFull applies only outside the dead zone. In the dead zone with
                    // NoDeadZone off, the target stays the raw delta.
                    rotationTarget = 0f;
                }

                // GRACE PERIOD
                float graceTimer = Njord_ShipControlTracker.GetShipGraceTimer(ship);
                // Until the grace timer reaches Wind_GracePeriodDelay, the target stays the raw
                // delta. For example, with a delay of 2 and a timer of 1.5, the mode's target is
                // not used yet.
                if (graceTimer < cfg.Wind_GracePeriodDelay)
                {
                    targetAngle = windDelta;
                }
                else
                {
                    targetAngle = rotationTarget;
                }
            }

            // The colour bands use the tracker's angle rather than the ship's raw wind angle, so
            // the colour follows the arrow.
            float controlAngleOffset = Mathf.Abs(actualWindAngle);

            // DYNAMIC PULSING GLOW: Highlights active targeting/convergence when any custom mode is modifying the target
            Color colorToSet = Color.white;
            // This is the shortest angular gap, so a shown angle of 170 and a target of -170 give
            // an error of 20, not 340.
            float remainingError = Mathf.Abs(Mathf.DeltaAngle(actualWindAngle, targetAngle));
            
            // The icon pulses only while a custom mode is on and the shown angle is more than 2
            // degrees from the target. Otherwise the fixed bands apply.
            if (remainingError > 2.0f && (cfg.Wind_AlwaysFull || cfg.Wind_NoDeadZone || cfg.Wind_BlendToFull))
            {
                // Pulsing indicator while the wind is still converging
                float pulseFactor = (Mathf.Sin(Time.time * 6f) + 1f) / 2f;
                // The pulse swings between two reds in the dead zone and two blues elsewhere.
                // sin(6t) gives a cycle of about 1.05 seconds.
                if (isDeadZone)
                {
                    colorToSet = Color.Lerp(new Color(1f, 0.4f, 0.4f, 1f), new Color(1f, 0.1f, 0.1f, 1f), pulseFactor);
                }
                else
                {
                    colorToSet = Color.Lerp(new Color(0.4f, 0.7f, 1f, 1f), new Color(0.1f, 0.3f, 1f, 1f), pulseFactor);
                }
            }
            else
            {
                // Standard color indicators
                if (isDeadZone)
                {
                    // The dead zone is judged from the ship's raw delta, while the bands below use
                    // the tracker's angle.
                    colorToSet = new Color(1f, 0.2f, 0.2f, 1f);
                }
                else if (controlAngleOffset <= 45.0f)
                {
                    colorToSet = Color.green;
                }
                else if (controlAngleOffset <= 90.0f)
                {
                    // From 45 to 90 degrees the colour fades from green to blue. At 67.5, mapT is
                    // 0.5, giving the halfway colour.
                    float mapT = (controlAngleOffset - 45.0f) / 45.0f;
                    colorToSet = Color.Lerp(new Color(0.3f, 0.6f, 1f, 1f), Color.green, 1f - mapT);
                }
                else
                {
                    // Past 90 degrees it fades from blue to white over 40 degrees, so 110 gives
                    // mapT 0.5. Beyond 130, Color.Lerp clamps the negative factor to 0 and the
                    // colour stays white.
                    float mapT = (controlAngleOffset - 90.0f) / 40.0f;
                    colorToSet = Color.Lerp(Color.white, new Color(0.3f, 0.6f, 1f, 1f), 1f - mapT);
                }
            }

            windIcon.color = colorToSet;
            Njord_Telemetry.WindUIColor = colorToSet;
        }
    }
}
