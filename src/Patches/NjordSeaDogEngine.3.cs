/*
 * A Harmony prefix on Ship.CustomFixedUpdate that replaces the game's sail push with its own
 * thrust on every physics tick. It works out who steers and who owns the hull, then hands the hull
 * over or claims it so the helmsman ends up owning it. It blends a per-ship wind angle into a
 * throttle, zeroes the game's sail fields, and applies its own impulse only when this client both
 * steers and owns the hull. It then caps speed, drives the VFX and, for the steered ship, feeds
 * the HUD telemetry. Per-ship timers live in static dictionaries keyed by Ship; the telemetry
 * timer and previous-speed samples are one shared set.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using Njord.Core;
using HarmonyLib;
using UnityEngine;

namespace Njord.Patches
{
    [HarmonyPatch]
    public static class NjordSeaDogEngine
    {
        /// <summary>
        /// One timer shared by all ships; it only advances on ticks of the ship this client steers.
        /// </summary>
        private static float _telemetryTimer = 0f;
        private const float TELEMETRY_INTERVAL = 0.2f; // 5 Hz

        /// <summary>
        /// Previous tick's samples, passed to UpdateSpeed next to the new values and then
        /// overwritten.
        /// </summary>
        private static float _prevNjordSpeed = 0f;
        private static float _prevVanillaSpeed = 0f;

        /// <summary>
        /// Starting at -10 makes the first debug tick log at once, since fixedTime minus -10 is
        /// already at least 2.
        /// </summary>
        private static float _lastTickLog = -10f;
        private const float TICK_LOG_INTERVAL = 2.0f;
        /// <summary>
        /// Per-ship state for debug log throttling, off-boat release, reclaim grace and state
        /// queries; each entry is read and written only on this ship's own ticks.
        /// </summary>
        private static readonly Dictionary<Ship, float> _lastDebugLog = new Dictionary<Ship, float>();
        private static readonly Dictionary<Ship, float> _offBoatTimers = new Dictionary<Ship, float>();
        private static readonly Dictionary<Ship, float> _reclaimGraceTimers = new Dictionary<Ship, float>();
        private static readonly Dictionary<Ship, float> _stateQueryTimers = new Dictionary<Ship, float>();
        /// <summary>
        /// Seconds the local helmsman may be off the hull before the helm is released; at a 0.02 s
        /// step that is 25 ticks.
        /// </summary>
        private const float OFF_BOAT_RELEASE_DELAY = 0.50f;
        /// <summary>
        /// Seconds the local helmsman may hold the helm aboard without owning the hull before
        /// claiming the ZDO outright.
        /// </summary>
        private const float RECLAIM_GRACE_DELAY = 1.00f;
        /// <summary>
        /// Seconds between authority-state requests for an owned hull that has no helmsman.
        /// </summary>
        private const float STATE_QUERY_INTERVAL = 2.00f;

        // Per-ship transition log for the controlling and owner flags, so the log
        // records when they change rather than a line every physics tick.
        private static readonly Dictionary<Ship, bool> _traceLastControlling = new Dictionary<Ship, bool>();
        private static readonly Dictionary<Ship, bool> _traceLastOwner       = new Dictionary<Ship, bool>();

        /// <summary>
        /// Resolves the patch target by name at patch time and returns null, after logging, when
        /// the Ship type or its CustomFixedUpdate cannot be found.
        /// </summary>
        static MethodBase TargetMethod()
        {
            var shipType = AccessTools.TypeByName("Ship");
            if (shipType == null) { NjordDebug.Error("NjordSeaDogEngine: Ship type not found."); return null; }
            var m = AccessTools.Method(shipType, "CustomFixedUpdate");
            if (m == null) NjordDebug.Error("NjordSeaDogEngine: CustomFixedUpdate not found on Ship.");
            return m;
        }

        /// <summary>
        /// Maps NaN and infinities to 0 so one bad value cannot carry into the Rigidbody forces or
        /// the telemetry.
        /// </summary>
        public static float Safe(float v)
        {
            return (float.IsNaN(v) || float.IsInfinity(v)) ? 0f : v;
        }

        /// <summary>
        /// A void prefix, so the game's CustomFixedUpdate still runs afterwards with the sail
        /// fields this method has zeroed.
        /// </summary>
        static void Prefix(object __instance, float fixedDeltaTime)
        {
            if (__instance == null || fixedDeltaTime <= 0f) return;

            // Tick diagnostic - confirms the patch is running.
            bool dbg = NjordConfig.Debug_Enable.Value;
            // logTick is computed once per tick and gates every periodic Debug line below, so they
            // all fire on the same tick.
            bool logTick = dbg && (Time.fixedTime - _lastTickLog) >= TICK_LOG_INTERVAL;
            if (logTick) { NjordDebug.Debug($"[SeaDog] Tick dt={fixedDeltaTime:0.000}"); _lastTickLog = Time.fixedTime; }

            // Fields and methods are looked up by name through reflection on every tick; a missing
            // field yields null and either skips its step or ends the tick.
            var type = __instance.GetType();
            var nviewField = AccessTools.Field(type, "m_nview");
            var nview = nviewField?.GetValue(__instance);
            if (nview == null) return;
            var isValidM = AccessTools.Method(nview.GetType(), "IsValid");
            if (isValidM != null && !(bool)isValidM.Invoke(nview, null)) return;

            var body = AccessTools.Field(type, "m_body")?.GetValue(__instance) as Rigidbody;
            if (body == null) return;
            // A positive, non-NaN mass is needed because the impulse below is scaled by body.mass.
            if (body == null || float.IsNaN(body.mass) || body.mass <= 0f) return;

            var lastDepthField = AccessTools.Field(type, "m_lastDepth");
            if (lastDepthField != null && (float)lastDepthField.GetValue(__instance) <= -9000f) return;

            // Role + control state.
            long controller = Njord_ShipControlTracker.GetControllerForShip(__instance);
            // With no local player the ID is 0, and iCtrl needs both IDs non-zero, so "no
            // controller" never matches "no player".
            long localPID = Player.m_localPlayer != null ? Player.m_localPlayer.GetPlayerID() : 0L;
            bool iCtrl = controller != 0L && localPID != 0L && controller == localPID;
            // Ownership is read from the ZDO view; later steps may flip this local copy after a
            // hand-off or a claim.
            bool isOwner = nview is ZNetView zown && zown.IsValid() && zown.IsOwner();

            // --- DIAGNOSTIC (controlling, owner) ---------------------------------
            // Transition lines for the controlling and owner flags.
            if (__instance is Ship dbgShip)
            {
                // A ship with no entry reads as false, so only a first true is logged, and an
                // entry is only written when the flag changes.
                _traceLastControlling.TryGetValue(dbgShip, out bool wasCtrl);
                if (wasCtrl != iCtrl)
                {
                    NjordDebug.Auth($"[SeaDog] {dbgShip.name} controlling {wasCtrl} -> {iCtrl} (controller={controller}, localPID={localPID}, t={Time.fixedTime:0.00})");
                    _traceLastControlling[dbgShip] = iCtrl;
                }
                _traceLastOwner.TryGetValue(dbgShip, out bool wasOwner);
                if (wasOwner != isOwner)
                {
                    NjordDebug.Auth($"[SeaDog] {dbgShip.name} IsOwner {wasOwner} -> {isOwner} (t={Time.fixedTime:0.00})");
                    _traceLastOwner[dbgShip] = isOwner;
                }
            }
            // ---------------------------------------------------------------------

            bool isLocalPlayerOnboard = false;
            // The off-boat check runs only for the steering client, and only that client releases
            // the helm.
            if (iCtrl && __instance is Ship s)
            {
                isLocalPlayerOnboard = s.IsPlayerInBoat(Player.m_localPlayer);
                if (isLocalPlayerOnboard)
                {
                    _offBoatTimers.Remove(s);
                }
                else
                {
                    _offBoatTimers.TryGetValue(s, out float timer);
                    timer += fixedDeltaTime;
                    // Releasing returns at once, so this tick applies no force, speed cap, VFX or
                    // telemetry for the ship.
                    if (timer >= OFF_BOAT_RELEASE_DELAY)
                    {
                        _offBoatTimers.Remove(s);
                        NjordAuthorityEngine.ReleaseHelm(s, localPID);
                        return;
                    }
                    // The timer is stored only while still under the delay; going back aboard
                    // removes it, so absences do not add up.
                    _offBoatTimers[s] = timer;
                }
            }

            // Control-state housekeeping (grace timer, "ready" latch).
            Njord_ShipControlTracker.UpdateController(controller, fixedDeltaTime);

            // ---- HULL OWNERSHIP HAND-OFF -------------------------------------
            bool server = ZNet.instance != null && ZNet.instance.IsServer();

            // A hull this client owns but whose helm is another player's: hand it
            // over to the helmsman.
            if (isOwner && controller != 0L && !iCtrl && __instance is Ship handoffShip)
            {
                // After a successful hand-off the local flag turns false, so this client applies
                // no thrust for the rest of the tick.
                if (NjordAuthorityEngine.HandOffHullIfOwner(handoffShip, controller))
                    isOwner = false;
            }

            // A hull this client owns with nobody at the helm: while somebody is
            // aboard, ask the server for the authority state now and then.
            if (isOwner && controller == 0L && !server)
            {
                if (__instance is Ship unoccupied)
                {
                    if (unoccupied.HasPlayerOnboard())
                    {
                        _stateQueryTimers.TryGetValue(unoccupied, out float queryTimer);
                        queryTimer += fixedDeltaTime;
                        if (queryTimer >= STATE_QUERY_INTERVAL)
                        {
                            // The timer resets to 0 rather than subtracting the interval; at a
                            // 0.02 s step a request goes out every 100 ticks.
                            queryTimer = 0f;
                            NjordAuthorityEngine.Client_RequestAuthorityState(unoccupied);
                        }
                        _stateQueryTimers[unoccupied] = queryTimer;
                    }
                    else
                    {
                        _stateQueryTimers.Remove(unoccupied);
                    }
                }
            }
            else if (__instance is Ship owned)
            {
                _stateQueryTimers.Remove(owned);
            }

            // We hold the helm and are aboard, but do not own the hull: count how
            // long that has lasted.
            bool ownerReclaimGraceElapsed = false;
            if (iCtrl && isLocalPlayerOnboard && __instance is Ship reclaimShip)
            {
                // Owning the hull clears the grace timer, so only an unbroken run of
                // steering-without-owning counts toward the claim.
                if (isOwner)
                {
                    _reclaimGraceTimers.Remove(reclaimShip);
                }
                else
                {
                    _reclaimGraceTimers.TryGetValue(reclaimShip, out float reclaimTimer);
                    reclaimTimer += fixedDeltaTime;
                    _reclaimGraceTimers[reclaimShip] = reclaimTimer;

                    // Example: with a 0.02 s step the grace elapses on the 50th such tick.
                    ownerReclaimGraceElapsed = reclaimTimer >= RECLAIM_GRACE_DELAY;
                }
            }

            // If the helm takeover has truly stalled for a full second, we claim it ourselves.
            if (iCtrl && isLocalPlayerOnboard && ownerReclaimGraceElapsed && !isOwner)
            {
                if (__instance is Ship claimShip)
                {
                    // After the claim the local flag turns true, so thrust can be applied on this
                    // same tick.
                    if (nview is ZNetView zclaim && zclaim.IsValid())
                    {
                        zclaim.ClaimOwnership();
                        _reclaimGraceTimers.Remove(claimShip);
                        NjordDebug.Auth($"[SeaDog] {claimShip.name} claimed ZDO ownership outright after {RECLAIM_GRACE_DELAY:0.00}s without a hand-off (t={Time.fixedTime:0.00}).");
                        isOwner = true;
                    }
                }
            }

            // --- Read runtime config's setting ---
            float rawNativeAngle = 0f;
            float targetAngle = 0f;
            float throttle = 1f;
            float currentAngle = 0f;
            float facting = 1f;

            if (__instance is Ship shipForWind)
            {
                var cfgNew = NjordRuntimeConfig.Instance;
                float shipState = Njord_ShipControlTracker.GetShipWindAngle(shipForWind);

                if (cfgNew.Wind_SystemEnable)
                {
                    // Native wind angle relative to the hull, normalized to [-180, 180].
                    rawNativeAngle = Mathf.DeltaAngle(0f, shipForWind.GetWindAngle());

                    // targetAngle mode dispatch
                    //   Wind_AlwaysFull  -> 0, full power at any angle.
                    //   Wind_NoDeadZone  -> in the dead zone, snap to +-115 deg on the side the rudder points to.
                    //   Wind_BlendToFull -> outside the dead zone, aim for 0 (full power).
                    //   otherwise        -> the native angle.
                    if (cfgNew.Wind_AlwaysFull)
                    {
                        targetAngle = 0f;  // throttle curve sees 0 -> full power always
                    }
                    else
                    {
                        // Dead-zone detection
                        float absNative = Mathf.Abs(rawNativeAngle);
                        // Past 130 degrees either side of the hull counts as the dead zone, the
                        // same limit where the throttle curve below reaches 0.
                        bool isInDeadZone = (absNative > 130f);
                        bool oldState = Njord_ShipControlTracker.GetShipWasInDeadZone(shipForWind, isInDeadZone);
                        float graceTimer = Njord_ShipControlTracker.GetShipGraceTimer(shipForWind);

                        // A crossing into or out of the dead zone restarts the per-ship grace
                        // timer; otherwise it keeps adding the tick time.
                        if (isInDeadZone != oldState)
                        {
                            graceTimer = 0f;
                            Njord_ShipControlTracker.SetShipWasInDeadZone(shipForWind, isInDeadZone);
                        }
                        else
                        {
                            graceTimer += fixedDeltaTime;
                        }
                        Njord_ShipControlTracker.SetShipGraceTimer(shipForWind, graceTimer);

                        float snapTarget = rawNativeAngle;
                        if (isInDeadZone && cfgNew.Wind_NoDeadZone)
                        {
                            // The rudder sign picks the side; with the rudder centred the native sign does.
                            var rudderField = AccessTools.Field(type, "m_rudder")
                                              ?? AccessTools.Field(type, "m_rudderValue");
                            // The rudder value is unboxed as float; when neither field exists it
                            // counts as centred.
                            float rudder = rudderField != null ? (float)rudderField.GetValue(__instance) : 0f;

                            const float flip = 115f;
                            // A rudder above 0.05 snaps to -115 and one below -0.05 to +115; a
                            // centred rudder keeps the side of the native angle, so +150 becomes
                            // +115.
                            if (rudder > 0.05f)       snapTarget = -flip;
                            else if (rudder < -0.05f) snapTarget =  flip;
                            else                      snapTarget = (rawNativeAngle > 0f) ? flip : -flip;
                        }
                        else if (!isInDeadZone && cfgNew.Wind_BlendToFull)
                        {
                            snapTarget = 0f;
                        }
                        // else: snapTarget stays at the native angle.

                        // For Wind_GracePeriodDelay seconds after entering or leaving the dead zone,
                        // follow the native angle.
                        if (graceTimer < cfgNew.Wind_GracePeriodDelay)
                        {
                            targetAngle = rawNativeAngle;
                        }
                        else
                        {
                            targetAngle = snapTarget;
                        }
                    }

                    // Move the ship's angle state toward the target at the configured rate.
                    currentAngle = Mathf.MoveTowardsAngle(shipState, targetAngle,
                                               cfgNew.Wind_BlendRate * fixedDeltaTime);
                    Njord_ShipControlTracker.SetShipWindAngle(shipForWind, currentAngle);

                    // Exported for the HUD.
                    if (iCtrl) Njord.Core.Njord_Telemetry.WindUIBlend = currentAngle; // the HUD shows the steered ship's

                    // Thrust multiplier from the blended angle:
                    //   abs <= 90      : Lerp 1 -> 0.75 across 0..90
                    //   abs in 90..130 : Lerp 0.75 -> 0 across the 40 deg arc leading into the dead zone
                    //   abs > 130      : 0
                    float absBlend = Mathf.Abs(currentAngle);
                    // Worked values: an angle of 45 gives 0.875, 90 gives 0.75, 110 gives
                    // Lerp(0.75, 0, 0.5) = 0.375, and 130 or more gives 0.
                    if (absBlend > 130f)
                    {
                        throttle = 0f;
                    }
                    else if (absBlend > 90f)
                    {
                        throttle = Mathf.Lerp(0.75f, 0f, (absBlend - 90f) / 40f);
                    }
                    else
                    {
                        throttle = Mathf.Lerp(1f, 0.75f, absBlend / 90f);
                    }
                }
                else
                {
                    // System control is OFF, default game behaviour
                    facting = shipForWind.GetWindAngleFactor();
                }
            }

            // Zero the vanilla sail propulsion.
            AccessTools.Field(type, "m_sailForceFactor")?.SetValue(__instance, 0f);
            AccessTools.Field(type, "m_sailForceOffset")?.SetValue(__instance, 0f);
            AccessTools.Field(type, "m_backwardForce")?.SetValue(__instance, 0f);
            AccessTools.Field(type, "m_sailForce")?.SetValue(__instance, Vector3.zero);

            var getSpeed = AccessTools.Method(type, "GetSpeedSetting");
            // A null setting reads as "Stop"; the name of the returned value is matched as text.
            string speedState = getSpeed?.Invoke(__instance, null)?.ToString() ?? "Stop";

            // Compute physics propulsion
            NjordSailState njordState;
            switch (speedState)
            {
                case "Back":  njordState = NjordSailState.Backward; break;
                case "Half":  njordState = NjordSailState.Half;     break;
                case "Full":  njordState = NjordSailState.Full;     break;
                // Slow and Stop both map to Forward; Stop is then held at zero thrust by setting
                // its baseline to 0.
                case "Slow":  njordState = NjordSailState.Forward;  break;
                case "Stop":  njordState = NjordSailState.Forward;  break;
                default:      njordState = NjordSailState.Forward;  break;
            }

            string noseraId = NjordBoatController.GetShipPrefabName(__instance);
            float baseline = NjordBoatController.GetBaseline(njordState, noseraId);
            if (speedState == "Stop") baseline = 0f;

            baseline = Safe(baseline);

            // ApplyAcceleration turns the baseline into this tick's forward value, which is then
            // scaled by the sail multiplier and the tier factor.
            float current = NjordBoatController.ApplyAcceleration(baseline, fixedDeltaTime);
            current = Safe(current);

            float mult = NjordBoatController.GetSailMult(njordState);
            mult = Safe(mult);

            // The wind throttle or the game's wind factor scales only Half and Full; Slow and Back
            // keep the plain sail multiplier.
            if (speedState == "Half" || speedState == "Full")
            {
                var cfgNew = NjordRuntimeConfig.Instance;
                if (cfgNew.Wind_SystemEnable)
                {
                    mult *= throttle;
                }
                else
                {
                    mult *= facting;
                }
            }

            if (__instance is Ship shipRef)
            {
                current = Safe(current * Njord.Core.NjordShipTier.AccelFactor(shipRef));
            }

            // The forward value is reduced to 85 percent, and both forces are then clamped to
            // 0..2000, so neither can point the wrong way.
            float fwForce = Safe(current * mult * 0.85f);
            float revForce = Safe(NjordBoatController.GetReverseForce(fixedDeltaTime));

            fwForce = Mathf.Clamp(fwForce, 0f, 2000f);
            revForce = Mathf.Clamp(revForce, 0f, 2000f);

            if (__instance is Ship shipDebug)
            {
                var cfgDebug = NjordRuntimeConfig.Instance;
                if (cfgDebug.Debug_Enable && cfgDebug.Debug_PhysicsWind)
                {
                    float lastLog;
                    // Logging is limited per ship to once a second of Time.time, separately from
                    // the tick log.
                    if (!_lastDebugLog.TryGetValue(shipDebug, out lastLog) || Time.time - lastLog > 1.0f)
                    {
                        _lastDebugLog[shipDebug] = Time.time; 
                        string switchStr = cfgDebug.Wind_SystemEnable ? "ON " : "OFF";
                        NjordDebug.Info($"[Physics] {noseraId} | mode={speedState} | baseline={baseline:F1} | accel={current:F1} | mult={mult:F2} | fwForce={fwForce:F1}");
                        if (cfgDebug.Wind_SystemEnable)
                        {
                            NjordDebug.Info($"[Wind] Sys:{switchStr} | AlwaysFull:{cfgDebug.Wind_AlwaysFull} | NatAngle:{rawNativeAngle:F1}° | TgtAngle:{targetAngle:F1}° | CurAngle:{currentAngle:F1}° | Throttle:{throttle:F2}");
                        }
                    }
                }
            }

            var transformProp = AccessTools.Property(type, "transform");
            var tf = transformProp?.GetValue(__instance) as Transform;
            // A missing transform ends the tick before any force, speed cap, VFX or telemetry.
            if (tf == null) return;

            // Apply force
            if (iCtrl && isOwner)
            {
                Vector3 force =
                    (njordState == NjordSailState.Full ||
                     njordState == NjordSailState.Half ||
                     njordState == NjordSailState.Forward)
                    ? tf.forward * fwForce
                    : (njordState == NjordSailState.Backward
                      ? -tf.forward * revForce
                      : Vector3.zero);

                if (force.sqrMagnitude > 0.0001f)
                {
                    // An impulse of force * mass * dt changes velocity by force * dt whatever the
                    // mass; a forward value of 10 at 0.02 s adds 0.2 m/s per tick.
                    body.AddForce(force * body.mass * fixedDeltaTime, ForceMode.Impulse);
                }
            }


            if (__instance is Ship shipObj)
            {
                // The speed cap runs for every valid ship, steered or not, and only when the
                // ship's maximum is positive.
                float maxSpeed = NjordShipSpeed.GetMaxSpeedForShip(shipObj);
                float currentSpeed = body.linearVelocity.magnitude;
                if (maxSpeed > 0f && currentSpeed > maxSpeed && currentSpeed > 0.0001f)
                {
                    // Capping rescales the velocity and keeps its direction; the capped speed is
                    // what the sampler receives.
                    Vector3 capped = body.linearVelocity.normalized * maxSpeed;
                    body.linearVelocity = capped;

                    if (dbg && logTick)
                        NjordDebug.Debug($"[SeaDog][Limiter] {shipObj.name} {currentSpeed:0.00} → {maxSpeed:0.00}");

                    currentSpeed = maxSpeed;
                }

                // Feed the speed display filter one sample per physics tick.
                NjordSpeedSampler.Sample(shipObj, currentSpeed, maxSpeed, fixedDeltaTime);
            }

            // VFX triggers for sail state, gust and telltale mapping
            if (__instance is Ship njordShip)
            {
                // A VFX exception is logged and swallowed, so the speed cap has already run and
                // the telemetry still runs.
                try
                {
                    NjordSeaDogEngineVFXTriggers.Process(
                        njordShip,
                        njordState,
                        speedState,
                        controller,
                        Time.time,
                        tf,
                        dbg,
                        NjordRuntimeConfig.Instance);
                }
                catch (Exception ex)
                {
                    NjordDebug.Error($"[VFX] Exception in NjordSeaDogEngineVFXTriggers.Process: {ex}");
                }
            }

            // HUD telemetry. Ship-only.
            if (!iCtrl || !(__instance is Ship ship))
                return;

            if (dbg && logTick)
                NjordDebug.Debug($"[SeaDog] Controlled ship tick: speedState={speedState}, vel={ship.GetSpeed():0.0}");

            _telemetryTimer += fixedDeltaTime;
            // The shared timer limits telemetry to every 0.2 s, that is 5 Hz, and resets to 0 on
            // each send.
            if (_telemetryTimer < TELEMETRY_INTERVAL)
                return;
            _telemetryTimer = 0f;

            var pos = ship.transform.position;
            WaterVolume _wv = null;
            float waterLevel = Floating.GetWaterLevel(pos, ref _wv);
            // Depth is the hull's height above the water level less the ship's offset; at or below
            // m_disableLevel it counts as submerged.
            float depth = pos.y - waterLevel - ship.m_waterLevelOffset;
            bool isSubmerged = depth <= ship.m_disableLevel;

            var wear = ship.GetComponent<WearNTear>();
            if (wear != null)
            {
                // The live health is on the ZDO; m_health is the full-health value.
                var wearNview = AccessTools.Field(typeof(WearNTear), "m_nview")?.GetValue(wear) as ZNetView;
                if (wearNview != null && wearNview.IsValid())
                {
                    // The full-health value has a floor of 1, so the reported maximum is never 0.
                    float maxHp = Mathf.Max(1f, Safe(wear.m_health));
                    // The live health is read from the ZDO, and the maximum is used when the key
                    // is absent.
                    float hp = wearNview.GetZDO().GetFloat(ZDOVars.s_health, maxHp);
                    hp = Mathf.Max(0f, Safe(hp));
                    Njord.Core.Njord_Telemetry.SetHP(hp, maxHp);
                }
                else
                {
                    // Without a valid view or WearNTear component the HUD gets 0 of 1.
                    Njord.Core.Njord_Telemetry.SetHP(0f, 1f);
                }
            }
            else
            {
                Njord.Core.Njord_Telemetry.SetHP(0f, 1f);
            }

            float njordSpeed = Safe(ship.GetSpeed());
            // The "vanilla" speed sent to the HUD is this tick's baseline value, not a measured
            // velocity.
            float vanillaSpeed = Safe(baseline);
            Njord.Core.Njord_Telemetry.UpdateBasic(ship, waterLevel, depth, isSubmerged, Njord_ShipControlTracker.ReadyTimer, Njord_ShipControlTracker.SteeringGateReady);
            Njord.Core.Njord_Telemetry.UpdateSpeed(_prevNjordSpeed, njordSpeed, _prevVanillaSpeed, vanillaSpeed);
            _prevNjordSpeed = njordSpeed; _prevVanillaSpeed = vanillaSpeed;
        }
    }
}
