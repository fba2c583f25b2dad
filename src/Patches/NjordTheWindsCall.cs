using System.Reflection;
using Njord.Core;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace Njord.Patches;

/// <summary>
/// Rotates the ship-wind icon root to the tracked ship wind angle and recolours the
/// wind arrow according to the current wind offset and the configured wind options.
/// </summary>
[HarmonyPatch(typeof(Hud), "UpdateShipHud")]
public static class NjordTheWindsCall
{
    [HarmonyPostfix]
    public static void Postfix(Hud __instance, Player player, float dt)
    {
        // Runs after the vanilla ship HUD update, so the rotation and colour set here overwrite
        // what vanilla drew this frame.
        if (__instance == null || player == null) return;
        Ship ship = player.GetControlledShip();
        if (ship == null) return;

        NjordRuntimeConfig cfg = NjordRuntimeConfig.Instance;
        if (cfg == null || !cfg.Wind_SystemEnable) return;

        float shipWindAngle = Njord_ShipControlTracker.GetShipWindAngle(ship);

        // Vanilla Valheim keeps m_shipWindIconRoot as a private field - reading
        // it as a plain object and setting localRotation lets us rotate the icon.
        var shipWindRotField = AccessTools.Field(typeof(Hud), "m_shipWindIconRoot");
        if (shipWindRotField != null)
        {
            var rootObj = shipWindRotField.GetValue(__instance);
            // The extra null check uses Unity's overloaded equality, which also catches a
            // destroyed RectTransform that the type test alone would accept.
            if (rootObj is RectTransform rt && rt != null)
            {
                rt.localRotation = Quaternion.Euler(0f, 0f, shipWindAngle);
            }
        }

        // The game's own ship-wind icon (arrow inside the dial) - we recolour it.
        Image arrowImg = __instance.m_shipWindIcon;
        if (arrowImg == null) return;

        // ---- Angle the icon is expected to show under the current wind options ----
        float windDelta = Mathf.DeltaAngle(0f, ship.GetWindAngle());
        float blendedAngle = windDelta;
        float absDelta  = Mathf.Abs(windDelta);
        bool huge       = absDelta > 130f;
        if (cfg.Wind_AlwaysFull)
        {
            blendedAngle = 0f;
        }
        else
        {
            float targetAngle = windDelta;
            if (huge && cfg.Wind_NoDeadZone)
            {
                // Either field name is accepted; if neither exists, the rudder reads as zero and
                // the idle branch picks the side.
                FieldInfo rudderField = AccessTools.Field(typeof(Ship), "m_rudder")
                                     ?? AccessTools.Field(typeof(Ship), "m_rudderValue");
                float currentRudder = rudderField != null ? (float)rudderField.GetValue(ship) : 0f;
                float flickAngle = 115f;

                // The 0.05 band keeps rudder jitter around centre from flipping the flick side.
                if (currentRudder > 0.05f)
                {
                    // Active starboard steering -> wind on the starboard side.
                    targetAngle = -flickAngle;
                }
                else if (currentRudder < -0.05f)
                {
                    // Active port steering -> wind on the port side.
                    targetAngle = flickAngle;
                }
                else
                {
                    // Idle - keep the side the wind is currently on.
                    targetAngle = windDelta > 0f ? flickAngle : -flickAngle;
                }
            }
            else if (!huge && cfg.Wind_BlendToFull)
            {
                targetAngle = 0f;
            }

            // During the grace period the icon keeps showing the vanilla wind offset.
            float graceTimer = Njord_ShipControlTracker.GetShipGraceTimer(ship);
            // Until the tracked grace timer reaches the configured delay, the expected angle stays
            // the vanilla offset even when an option would change it.
            if (graceTimer < cfg.Wind_GracePeriodDelay)
            {
                blendedAngle = windDelta;
            }
            else
            {
                blendedAngle = targetAngle;
            }
        }

        // ---- Icon colour cascade ----
        float absShipWind = Mathf.Abs(shipWindAngle);
        Color iconColor = Color.white;
        // More than 2 degrees between the shown and expected angles counts as a mismatch;
        // DeltaAngle keeps 359 against 1 at a 2-degree gap.
        bool isSimplified = Mathf.Abs(Mathf.DeltaAngle(shipWindAngle, blendedAngle)) > 2f;

        // Flashing happens only when at least one wind option is on; otherwise a mismatch falls
        // through to the plain cascade.
        if (isSimplified && (cfg.Wind_AlwaysFull || cfg.Wind_NoDeadZone || cfg.Wind_BlendToFull))
        {
            // Shown angle still differs from the expected one - flash between tints.
            float flash = (Mathf.Sin(Time.time * 6f) + 1f) / 2f;
            if (huge)
            {
                iconColor = Color.Lerp(new Color(1f, 0.4f, 0.4f, 1f), new Color(1f, 0.1f, 0.1f, 1f), flash);
            }
            else
            {
                iconColor = Color.Lerp(new Color(0.4f, 0.7f, 1f, 1f), new Color(0.1f, 0.3f, 1f, 1f), flash);
            }
        }
        else if (huge)
        {
            iconColor = new Color(1f, 0.2f, 0.2f, 1f);
        }
        else if (absShipWind <= 45f)
        {
            iconColor = Color.green;
        }
        else if (absShipWind <= 90f)
        {
            // At 45 degrees t is 0 and the colour is pure green; at 90 t is 1 and it is fully
            // blue, so 67.5 gives an even mix.
            float t = (absShipWind - 45f) / 45f;
            iconColor = Color.Lerp(new Color(0.3f, 0.6f, 1f, 1f), Color.green, 1f - t);
        }
        else
        {
            // This branch spans 90..130, since larger angles are caught by huge; at 130 t is 1 and
            // the result is white.
            float t = (absShipWind - 90f) / 40f;
            iconColor = Color.Lerp(Color.white, new Color(0.3f, 0.6f, 1f, 1f), 1f - t);
        }

        arrowImg.color = iconColor;
    }
}
