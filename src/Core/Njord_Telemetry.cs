/*
 * Holds the latest ship figures in public static fields for display: vessel identity and state,
 * hit points, rudder and steering figures, speed samples and wind colour. Callers push values in
 * through the methods each update. UpdateBasic clears the error flags first, so a flag raised by
 * ReportRudder or UpdateSpeed stays set until the next UpdateBasic call. NaN or infinite inputs
 * are replaced with fallback values and flagged. Per-second rates come from the change since the
 * last sample of the same kind, and UpdateBasic and UpdateSpeed share one speed sample.
 */
using UnityEngine;

namespace Njord.Core;

public static class Njord_Telemetry
{
    // ---------------------------------------------------------
    // VESSEL & INTEGRITY METRICS
    // ---------------------------------------------------------
    public static string VesselName = "Unknown";
    public static string? VesselGivenName = null;
    public static string VesselTier = "";
    public static bool GateReady = false;
    public static bool IsFloating = false;
    public static float WaterLevel = 0f;
    public static float BoatY = 0f;
    public static float Depth = 0f;
    public static float DisableLevel = 0f;
    public static float ReadinessTimer = 0f;
    public static float ReadinessMax = 0f;
    public static float HPCurrent = 0f;
    /// <summary>
    /// Starts at 1, and SetHP keeps it at least 1, so it is never zero.
    /// </summary>
    public static float HPMax = 1f;

    // ---------------------------------------------------------
    // ENGINE KNOBS (Steering Authority)
    // ---------------------------------------------------------
    public static float RudderVanilla = 0f;
    public static float RudderNjord = 0f;
    public static float SteeringMultiplier = 1f;
    public static float SteeringGainPerSecond = 0f;
    /// <summary>
    /// The previous rudder value and its time, used for SteeringGainPerSecond.
    /// </summary>
    private static float _lastRudder = 0f;
    private static float _lastRudderTime = 0f;

    // ---------------------------------------------------------
    // POWER LEDGER (Physics Fidelity)
    // ---------------------------------------------------------
    public static float SpeedCurrent = 0f;
    public static float SpeedVanillaBaseline = 0f;
    public static float SpeedGainPerSecond = 0f;
    /// <summary>
    /// The previous speed sample and its time, shared by UpdateBasic and UpdateSpeed.
    /// </summary>
    private static float _lastSpeed = 0f;
    private static float _lastSpeedTime = 0f;
    public static float NjordSpeedPrev = 0f;
    public static float NjordSpeedCurr = 0f;
    public static float MortalSpeedPrev = 0f;
    public static float MortalSpeedCurr = 0f;

    // ---------------------------------------------------------
    // ENVIRONMENT PHYSICS
    // ---------------------------------------------------------
    public static float WindUIBlend = 0f;
    public static Color WindUIColor = Color.white;

    // ---------------------------------------------------------
    // ERROR DETECTION FLAGS
    // ---------------------------------------------------------
    public static bool HasError = false;
    public static bool DepthError = false;
    public static bool WaterError = false;
    public static bool SpeedError = false;
    public static bool RudderError = false;

    // ---------------------------------------------------------
    // METHODS
    // ---------------------------------------------------------
    public static void ClearErrors()
    {
        HasError = DepthError = WaterError = SpeedError = RudderError = false;
    }

    public static void UpdateBasic(Ship ship, float waterLevel, float depth, bool floating, float readinessTimer, bool gateReady)
    {
        // Unity's null check, which also fails for a destroyed ship.
        if (!ship) return;
        // Strips Unity's "(Clone)" suffix from the instance name.
        VesselName = ship.name.Replace("(Clone)", "").Trim();
        VesselGivenName = NjordShipName.Get(ship);
        VesselTier = NjordShipTier.Stars(ship);
        GateReady  = gateReady;
        IsFloating = floating;

        ClearErrors();

        // NaN/Infinity guards
        if (float.IsNaN(waterLevel) || float.IsInfinity(waterLevel))
        {
            WaterError = HasError = true;
            // A bad water level is replaced by the boat's own height.
            waterLevel = ship.transform.position.y;
        }
        WaterLevel = waterLevel;
        BoatY = ship.transform.position.y;

        if (float.IsNaN(depth) || float.IsInfinity(depth))
        {
            DepthError = HasError = true;
            // A bad depth reads as 0.
            depth = 0f;
        }
        Depth = depth;
        DisableLevel = ship.m_disableLevel;
        ReadinessTimer = readinessTimer;
        ReadinessMax = Njord_ShipControlTracker.READY_DELAY;

        // A sample UpdateSpeed has already taken is not taken again, so its rate stands.
        if (SpeedCurrent == _lastSpeed) return;
        float now = Time.time;
        // No rate is computed while the stored time is still 0, or when no time has passed; the
        // rate measures SpeedCurrent as last set by UpdateSpeed.
        if (_lastSpeedTime > 0f)
        {
            float dt = now - _lastSpeedTime;
            if (dt > 0f)
            {
                SpeedGainPerSecond = (SpeedCurrent - _lastSpeed) / dt;
            }
        }
        _lastSpeed = SpeedCurrent;
        _lastSpeedTime = now;
    }

    public static void SetHP(float hp, float maxHp)
    {
        HPCurrent = Mathf.Max(0f, hp);
        // Negative HP shows as 0.
        HPMax = Mathf.Max(1f, maxHp);
    }

    public static void ReportRudder(float vanilla, float njord, float mult)
    {
        // Only NaN is caught here; infinite values pass through.
        if (float.IsNaN(njord))
        {
            RudderError = HasError = true;
            njord = 0f;
        }

        RudderVanilla = vanilla;
        RudderNjord = njord;
        SteeringMultiplier = mult;

        float now = Time.time;
        if (_lastRudderTime > 0f)
        {
            float dt = now - _lastRudderTime;
            if (dt > 0f)
            {
                // E.g. a rudder going from 0.2 to 0.5 in 0.1 s gives 3 per second.
                SteeringGainPerSecond = (njord - _lastRudder) / dt;
            }
        }
        _lastRudder = njord;
        _lastRudderTime = now;
    }

    public static void SetWindUI(float blend, Color color)
    {
        // Clamped to 0..1.
        WindUIBlend = Mathf.Clamp01(blend);
        WindUIColor = color;
    }

    public static void SetVanillaSpeedBaseline(float baseline)
    {
        SpeedVanillaBaseline = baseline;
    }

    public static void UpdateSpeed(float prevNjord, float currNjord, float prevMortal, float currMortal)
    {
        if (float.IsNaN(currNjord))
        {
            SpeedError = HasError = true;
            currNjord = 0f;
        }

        NjordSpeedPrev = prevNjord;
        NjordSpeedCurr = currNjord;
        MortalSpeedPrev = prevMortal;
        MortalSpeedCurr = currMortal;

        SpeedCurrent = currNjord;
        // Overwrites whatever SetVanillaSpeedBaseline set with the current vanilla speed.
        SpeedVanillaBaseline = currMortal;

        float now = Time.time;
        if (_lastSpeedTime > 0f)
        {
            float dt = now - _lastSpeedTime;
            if (dt > 0f)
            {
                // E.g. 4 to 5 m/s over 0.5 s gives 2 per second; this updates the same sample that
                // UpdateBasic uses.
                SpeedGainPerSecond = (currNjord - _lastSpeed) / dt;
            }
        }
        _lastSpeed = currNjord;
        _lastSpeedTime = now;
    }
}
