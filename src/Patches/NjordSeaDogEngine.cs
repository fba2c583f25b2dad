/*
 * Runs ahead of every Ship.CustomFixedUpdate and replaces the vanilla sail push with the mod's
 * own. Each tick it checks the hull through reflected fields and settles who may drive it: it
 * releases the helm when the controller has stepped off, hands the ZDO to the controller, polls
 * the server when an owned ship has nobody at the wheel, or claims the ZDO after a grace period.
 * It then blends the wind angle into a throttle, zeroes the vanilla sail fields, builds a forward
 * or reverse force from NjordBoatController values, and applies it only when the local player both
 * controls and owns the hull. Afterwards it caps speed, feeds the speed sampler and VFX triggers,
 * and for the controller publishes telemetry. Per-ship timers live in static dictionaries keyed by
 * Ship; the telemetry and tick-log timers are shared by all ships.
 */
using HarmonyLib;
using Njord.Core;
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace Njord.Patches
{
    [HarmonyPatch]
    public static class NjordSeaDogEngine
    {
        // VFX trigger logic lives in NjordSeaDogEngineVFXTriggers.
        private static float _telemetryTimer = 0f;
        /// <summary>
        /// Previous telemetry values, passed to UpdateSpeed with the new ones so it sees the change
        /// between samples; they are shared by every controlled ship.
        /// </summary>
        private static float _prevNjordSpeed = 0f;
        private static float _prevVanillaSpeed = 0f;
        /// <summary>
        /// Seconds between telemetry samples; with a 0.02 s fixed step that is every 10th tick.
        /// </summary>
        private const float TELEMETRY_INTERVAL = 0.2f;

        // Throttle for the debug "tick" trace.
        private const float TICK_LOG_INTERVAL = 2f;
        /// <summary>
        /// Starts at -10 so the first tick already logs; it is shared by all ships, so at most one
        /// tick line appears per 2 s in total.
        /// </summary>
        private static float _lastTickLog = -10f;

        // Per-ship timer that releases the helm once the controller has been off
        // the boat for OFF_BOAT_RELEASE_DELAY.
        private const float OFF_BOAT_RELEASE_DELAY = 0.5f;
        /// <summary>
        /// Seconds the controller has spent off each ship; the entry is removed on boarding or on
        /// release.
        /// </summary>
        private static readonly Dictionary<Ship, float> _offBoatTimers = new Dictionary<Ship, float>();
        /// <summary>
        /// Time.time of the last physics and wind log for each ship.
        /// </summary>
        private static readonly Dictionary<Ship, float> _lastDebugLog = new Dictionary<Ship, float>();

        // Grace window before a controller aboard a hull it does not own claims
        // the ZDO outright.
        private const float RECLAIM_GRACE_DELAY = 1f;
        /// <summary>
        /// Seconds a controller has been aboard a hull it does not own; the entry is removed once
        /// the hull is owned or claimed.
        /// </summary>
        private static readonly Dictionary<Ship, float> _reclaimGraceTimers = new Dictionary<Ship, float>();

        // Interval for Client_RequestAuthorityState while the client owns a ship
        // that has no controller.
        private const float STATE_QUERY_INTERVAL = 2f;
        private static readonly Dictionary<Ship, float> _stateQueryTimers = new Dictionary<Ship, float>();

        // Last-seen `(localPID == controller)` and `IsOwner()` per ship; the
        // trace prints only on transition.
        private static readonly Dictionary<Ship, bool> _traceLastControlling = new Dictionary<Ship, bool>();
        private static readonly Dictionary<Ship, bool> _traceLastOwner = new Dictionary<Ship, bool>();

        /// <summary>
        /// The target is resolved by name when the patch is applied; a missing Ship type or
        /// CustomFixedUpdate is logged as an error, and the method returns null.
        /// </summary>
        static MethodBase TargetMethod()
        {
            Type shipType = AccessTools.TypeByName("Ship");
            if (shipType == null)
            {
                NjordDebug.Error("NjordSeaDogEngine: Ship type not found.");
                return null;
            }
            
            var method = AccessTools.Method(shipType, "CustomFixedUpdate");
            if (method == null)
            {
                NjordDebug.Error("NjordSeaDogEngine: CustomFixedUpdate not found on Ship.");
            }
            return method;
        }

        /// <summary>
        /// Maps NaN and ±Infinity to 0 and returns every other value unchanged, e.g.
        /// Safe(float.NaN) = 0 and Safe(3.5f) = 3.5; each force term goes through it, so a bad term
        /// becomes 0 rather than a non-finite force.
        /// </summary>
        public static float Safe(float v) => !float.IsNaN(v) && !float.IsInfinity(v) ? v : 0f;

        // Runs ahead of Ship.CustomFixedUpdate and drives the sail physics.
        private static void Prefix(object __instance, float fixedDeltaTime)
        {
            // This is a void prefix, so every early return below only skips Njord's work and
            // vanilla CustomFixedUpdate still runs; a zero or negative step does nothing.
            if (__instance == null || fixedDeltaTime <= 0f) return;

            bool debugOn = NjordConfig.Debug_Enable.Value;
            bool tickHeartbeat = debugOn && Time.fixedTime - _lastTickLog >= TICK_LOG_INTERVAL;
            if (tickHeartbeat)
            {
                NjordDebug.Debug(string.Format("[SeaDog] Tick dt={0:0.000}", fixedDeltaTime));
                _lastTickLog = Time.fixedTime;
            }

            // Fields are looked up by name on the runtime type each tick; a missing one either
            // skips its step or ends the tick.
            Type type = __instance.GetType();

            // 1. Validity Checks
            var nviewField = AccessTools.Field(type, "m_nview");
            object netView = nviewField?.GetValue(__instance);
            if (netView == null) return;
            
            var isValidMethod = AccessTools.Method(netView.GetType(), "IsValid");
            // An invalid ZNetView ends the tick; if no IsValid method is found, the check is
            // skipped.
            if (isValidMethod != null && !(bool)isValidMethod.Invoke(netView, null)) return;

            Rigidbody body = AccessTools.Field(type, "m_body")?.GetValue(__instance) as Rigidbody;
            if (body == null) return;

            // 2. Relaxed Sanity Checks (Don't skip active boats during floating)
            if (body == null || float.IsNaN(body.mass) || body.mass <= 0f) return;

            // m_lastDepth at or below -9000 marks a sunk hull; skip it.
            var depthField = AccessTools.Field(type, "m_lastDepth");
            if (depthField != null && (float)depthField.GetValue(__instance) <= -9000f) return;

            // 3. Determine State
            long controllerID = Njord_ShipControlTracker.GetControllerForShip(__instance);
            long localPID = Player.m_localPlayer != null ? Player.m_localPlayer.GetPlayerID() : 0L;
            // With no local player, localPID is 0 and iAmController is false, so a dedicated
            // server never pushes a hull here.
            bool iAmController = controllerID != 0 && localPID != 0 && controllerID == localPID;
            bool iAmOwner = netView is ZNetView znv && znv.IsValid() && znv.IsOwner();

            // Controller + IsOwner edge trace; prints only on transition.
            if (__instance is Ship trackedShip)
            {
                // A ship not yet in the dictionary reads as false, so its first tick logs only
                // when the value is true.
                _traceLastControlling.TryGetValue(trackedShip, out bool prevCtrl);
                if (iAmController != prevCtrl)
                {
                    NjordDebug.Auth($"[SeaDog] {trackedShip.name} controlling {prevCtrl} -> {iAmController} (controller={controllerID}, localPID={localPID}, t={Time.fixedTime:0.00})");
                    _traceLastControlling[trackedShip] = iAmController;
                }
                _traceLastOwner.TryGetValue(trackedShip, out bool prevOwner);
                if (iAmOwner != prevOwner)
                {
                    NjordDebug.Auth($"[SeaDog] {trackedShip.name} IsOwner {prevOwner} -> {iAmOwner} (t={Time.fixedTime:0.00})");
                    _traceLastOwner[trackedShip] = iAmOwner;
                }
            }

            // Off-boat damper. A controller who has left the ship keeps the helm
            // for OFF_BOAT_RELEASE_DELAY before releasing it.
            bool iAmOnBoard = false;
            if (iAmController && __instance is Ship currentShip)
            {
                // Boarding is only checked for the controller; for everyone else iAmOnBoard stays
                // false, which also keeps them out of the reclaim step.
                iAmOnBoard = currentShip.IsPlayerInBoat(Player.m_localPlayer);
                if (iAmOnBoard)
                {
                    _offBoatTimers.Remove(currentShip);
                }
                else
                {
                    _offBoatTimers.TryGetValue(currentShip, out float timer);
                    timer += fixedDeltaTime;
                    // With 0.02 s ticks, 25 consecutive off-board ticks reach 0.5 s; boarding in
                    // between clears the timer.
                    if (timer >= OFF_BOAT_RELEASE_DELAY)
                    {
                        _offBoatTimers.Remove(currentShip);
                        NjordAuthorityEngine.ReleaseHelm(currentShip, localPID);
                        // Returning here skips force, the speed cap, the sampler, VFX and
                        // telemetry for this tick.
                        return;
                    }
                    _offBoatTimers[currentShip] = timer;
                }
            }
            
            // An idle ship must not reset the gate of the ship the local player steers.
            if (controllerID != 0L || localPID == 0L || Njord_ShipControlTracker.CurrentController != localPID)
                Njord_ShipControlTracker.UpdateController(controllerID, fixedDeltaTime);

            bool iAmServer = ZNet.instance != null && ZNet.instance.IsServer();

            // When we own the ship's ZDO but the wheel is held by somebody else,
            // hand the hull to the controller.
            if (iAmOwner && controllerID != 0 && !iAmController)
            {
                // A successful hand-off clears iAmOwner for the rest of the tick, so no force is
                // applied to a hull just given away.
                if (__instance is Ship handOffShip && NjordAuthorityEngine.HandOffHullIfOwner(handOffShip, controllerID)) iAmOwner = false;
            }

            // An owned ship with no controller and a player aboard polls the
            // server for its authority state every STATE_QUERY_INTERVAL.
            if (iAmOwner && controllerID == 0 && !iAmServer)
            {
                // The server is excluded. The timer fires a request once it reaches 2 s and
                // restarts from 0, e.g. one request every 100 ticks of 0.02 s.
                if (__instance is Ship stuckShip)
                {
                    if (stuckShip.HasPlayerOnboard())
                    {
                        _stateQueryTimers.TryGetValue(stuckShip, out float qTimer);
                        qTimer += fixedDeltaTime;
                        if (qTimer >= STATE_QUERY_INTERVAL)
                        {
                            qTimer = 0f;
                            NjordAuthorityEngine.Client_RequestAuthorityState(stuckShip);
                        }
                        _stateQueryTimers[stuckShip] = qTimer;
                    }
                    else
                    {
                        // No one aboard any more — drop the timer so the next
                        // sailor to step on starts the recovery clock fresh.
                        _stateQueryTimers.Remove(stuckShip);
                    }
                }
            }
            else if (__instance is Ship cleanedShip)
            {
                // Any other state clears the poll timer, so the next stuck spell starts counting
                // from 0.
                _stateQueryTimers.Remove(cleanedShip);
            }

            // A controller aboard a hull it does not own claims the ZDO once
            // RECLAIM_GRACE_DELAY has passed without a hand-off.
            bool reclaimedThisFrame = false;
            if (iAmController && iAmOnBoard && __instance is Ship graceShip)
            {
                // Ownership clears the timer; otherwise time builds up, and reclaimedThisFrame
                // becomes true once it reaches 1 s, e.g. after 50 ticks of 0.02 s.
                if (iAmOwner) { _reclaimGraceTimers.Remove(graceShip); }
                else
                {
                    _reclaimGraceTimers.TryGetValue(graceShip, out float reclaimGraceTimer);
                    reclaimGraceTimer += fixedDeltaTime;
                    _reclaimGraceTimers[graceShip] = reclaimGraceTimer;
                    reclaimedThisFrame = reclaimGraceTimer >= RECLAIM_GRACE_DELAY;
                }
            }

            if (iAmController && iAmOnBoard && reclaimedThisFrame && !iAmOwner)
            {
                if (__instance is Ship ship && netView is ZNetView networkView && networkView.IsValid())
                {
                    // iAmOwner is set true below, so this client's force is applied on the same
                    // tick it claims the hull.
                    networkView.ClaimOwnership();
                    _reclaimGraceTimers.Remove(ship);
                    NjordDebug.Auth($"[SeaDog] {ship.name} claimed ZDO ownership outright after {RECLAIM_GRACE_DELAY:0.00}s without a hand-off (t={Time.fixedTime:0.00}).");
                    iAmOwner = true;
                }
            }

            // 4. Wind: blend the ship's wind angle toward a target and derive the
            // sail throttle from it; with the wind system off, the vanilla wind
            // angle factor is used.
            float nativeAngle = 0f;
            float nativeTargetAngle = 0f;
            float throttle = 1f;
            float clampedAngle = 0f;
            float originalWindFactor = 1f;
            var windShip = __instance as Ship;
            var runtimeCfg = NjordRuntimeConfig.Instance;
            if (windShip != null)
            {
                // The stored per-ship blended angle from the last tick is the starting point for
                // this tick's blend.
                float prevAngle = Njord_ShipControlTracker.GetShipWindAngle(windShip);

                if (runtimeCfg.Wind_SystemEnable)
                {
                    // 1. Continuous natural angle read from vanilla 360-degree yaw (-180 to 180).
                    nativeAngle = Mathf.DeltaAngle(0f, windShip.GetWindAngle());
                    nativeTargetAngle = nativeAngle;

                    if (runtimeCfg.Wind_AlwaysFull)
                    {
                        // With AlwaysFull the target is dead ahead, so the throttle climbs toward
                        // 1 as the blend nears 0.
                        nativeTargetAngle = 0f;
                    }
                    else
                    {
                        // 2. Track dead zone (130 to 180 or -130 to -180) for grace period.
                        bool isCurrentlyInDeadZone = Mathf.Abs(nativeAngle) > 130f;
                        bool wasInDeadZone = Njord_ShipControlTracker.GetShipWasInDeadZone(windShip, isCurrentlyInDeadZone);

                        float graceTimer = Njord_ShipControlTracker.GetShipGraceTimer(windShip);
                        // Crossing the 130° line in either direction restarts the grace timer;
                        // staying on one side adds dt each tick.
                        if (isCurrentlyInDeadZone != wasInDeadZone)
                        {
                            // Just entered or exited dead zone, reset grace timer.
                            graceTimer = 0f;
                            Njord_ShipControlTracker.SetShipWasInDeadZone(windShip, isCurrentlyInDeadZone);
                        }
                        else
                        {
                            // Still in same zone, increment timer.
                            graceTimer += fixedDeltaTime;
                        }
                        Njord_ShipControlTracker.SetShipGraceTimer(windShip, graceTimer);

                        // 3. Determine target angle.
                        float targetIdealAngle = nativeAngle;
                        if (isCurrentlyInDeadZone && runtimeCfg.Wind_NoDeadZone)
                        {
                            // Jump to the drag boundary (-115 or 115), side chosen by the helm.
                            var wheelField = AccessTools.Field(type, "m_rudder") ?? AccessTools.Field(type, "m_rudderValue");
                            // m_rudder is tried first and then m_rudderValue; with neither, the
                            // helm counts as centred.
                            float helmAngle = wheelField != null ? (float)wheelField.GetValue(__instance) : 0f;

                            float dragThreshold = 115f; // Fixed drag threshold (115°)

                            if (helmAngle > 0.05f)
                            {
                                targetIdealAngle = -dragThreshold; // Rotate counter-clockwise
                            }
                            else if (helmAngle < -0.05f)
                            {
                                targetIdealAngle = dragThreshold; // Rotate clockwise
                            }
                            else
                            {
                                // A centred helm keeps the side the wind is already on:
                                // nativeAngle 150 targets 115 and -150 targets -115.
                                targetIdealAngle = nativeAngle > 0f ? dragThreshold : -dragThreshold;
                            }
                        }
                        else if (!isCurrentlyInDeadZone && runtimeCfg.Wind_BlendToFull)
                        {
                            // When exiting the dead zone, blend directly to 0°.
                            targetIdealAngle = 0f;
                        }

                        // Apply grace period delay: if timer is small, hold the raw angle for grace period
                        if (graceTimer < runtimeCfg.Wind_GracePeriodDelay)
                        {
                            // Until graceTimer reaches Wind_GracePeriodDelay the raw angle is the
                            // target, so a brief swing across 130° does not move the target.
                            nativeTargetAngle = nativeAngle;
                        }
                        else
                        {
                            nativeTargetAngle = targetIdealAngle;
                        }
                    }

                    // 4. Smoothly interpolate angle using ship wind blend rate
                    clampedAngle = Mathf.MoveTowardsAngle(prevAngle, nativeTargetAngle, runtimeCfg.Wind_BlendRate * fixedDeltaTime);
                    Njord_ShipControlTracker.SetShipWindAngle(windShip, clampedAngle);
                    if (iAmController) Njord.Core.Njord_Telemetry.WindUIBlend = clampedAngle; // the HUD shows the steered ship's

                    // 5. Segmented throttle: 1 to 0.75 up to 90°, 0.75 to 0 up to 130°, 0 beyond.
                    float absAngle = Mathf.Abs(clampedAngle);
                    if (absAngle > 130f)
                    {
                        throttle = 0f;
                    }
                    else if (absAngle > 90f)
                    {
                        // Worked example: 110° gives (110 - 90) / 40 = 0.5, so the throttle is
                        // 0.375.
                        throttle = Mathf.Lerp(0.75f, 0f, (absAngle - 90f) / 40f);
                    }
                    else
                    {
                        // Worked example: 45° is halfway from 1 to 0.75, giving 0.875; both
                        // segments meet at 0.75 at 90°, and the throttle reaches 0 at 130°.
                        throttle = Mathf.Lerp(1.0f, 0.75f, absAngle / 90f);
                    }
                }
                else
                {
                    // Fallback to vanilla factor
                    originalWindFactor = windShip.GetWindAngleFactor();
                }
            }

            // Vanilla sail forces are zeroed; Njord applies its own below.
            AccessTools.Field(type, "m_sailForceFactor")?.SetValue(__instance, 0f);
            AccessTools.Field(type, "m_sailForceOffset")?.SetValue(__instance, 0f);
            AccessTools.Field(type, "m_backwardForce")?.SetValue(__instance, 0f);
            AccessTools.Field(type, "m_sailForce")?.SetValue(__instance, Vector3.zero);

            var method = AccessTools.Method(type, "GetSpeedSetting");
            // The speed setting is read by its enum name; without GetSpeedSetting the ship counts
            // as stopped.
            string speedState = method?.Invoke(__instance, null)?.ToString() ?? "Stop";

            // Translate Valheim-native speed state to NJORD target state
            NjordSailState targetState;
            // Slow, Stop and any unknown name map to Forward; Stop is told apart just below by
            // zeroing its baseline.
            switch (speedState)
            {
                case "Back":
                    targetState = NjordSailState.Backward;
                    break;
                case "Half":
                    targetState = NjordSailState.Half;
                    break;
                case "Full":
                    targetState = NjordSailState.Full;
                    break;
                case "Slow":
                    targetState = NjordSailState.Forward;
                    break;
                case "Stop":
                    targetState = NjordSailState.Forward;
                    break;
                default:
                    targetState = NjordSailState.Forward;
                    break;
            }

            string prefabName = NjordBoatController.GetShipPrefabName(__instance);
            float baseline = NjordBoatController.GetBaseline(targetState, prefabName);
            // Stop zeroes the baseline before acceleration is applied.
            if (speedState == "Stop") baseline = 0f;
            baseline = Safe(baseline);

            float accelerated = NjordBoatController.ApplyAcceleration(baseline, fixedDeltaTime);
            accelerated = Safe(accelerated);

            var sailMult = NjordBoatController.GetSailMult(targetState);
            sailMult = Safe(sailMult);

            // Only Half and Full are scaled by wind; Forward and Backward keep the plain
            // multiplier. E.g. Full with sailMult 1 and throttle 0.375 gives 0.375.
            if (speedState == "Half" || speedState == "Full")
            {
                NjordRuntimeConfig cfg = NjordRuntimeConfig.Instance;
                if (cfg.Wind_SystemEnable)
                {
                    sailMult *= throttle;
                }
                else
                {
                    sailMult *= originalWindFactor;
                }
            }

            // Per-ship tier acceleration factor.
            if (__instance is Ship tieredShip)
                accelerated = Safe(accelerated * NjordShipTier.AccelFactor(tieredShip));
            // Worked example: accelerated 20 and sailMult 0.5 give 20 × 0.5 × 0.85 = 8.5.
            float forwardForce = accelerated * sailMult * 0.85f;
            forwardForce = Safe(forwardForce);

            // This is computed every tick, but only the Backward state uses it.
            float reverseForce = NjordBoatController.GetReverseForce(fixedDeltaTime);
            reverseForce = Safe(reverseForce);

            // Both forces are clamped to 0..2000, so a negative product gives no push.
            forwardForce = Mathf.Clamp(forwardForce, 0f, 2000f);
            reverseForce = Mathf.Clamp(reverseForce, 0f, 2000f);
            
            // Physics/wind debug log, at most once a second per ship.
            if (windShip)
            {
                var cfg = NjordRuntimeConfig.Instance;
                if (cfg.Debug_Enable && cfg.Debug_PhysicsWind)
                {
                    // Time.time per ship limits this to one pair of lines a second for each hull.
                    if (!_lastDebugLog.TryGetValue(windShip, out float lastTime) || Time.time - lastTime > 1f)
                    {
                        _lastDebugLog[windShip] = Time.time;
                        string windState = cfg.Wind_SystemEnable ? "ON " : "OFF";
                        NjordDebug.Info($"[Physics] {prefabName} | mode={speedState} | baseline={baseline:F1} | accel={accelerated:F1} | mult={sailMult:F2} | fwForce={forwardForce:F1}");
                        if (cfg.Wind_SystemEnable)
                        {
                            NjordDebug.Info($"[Wind] Sys:{windState} | AlwaysFull:{cfg.Wind_AlwaysFull} | NatAngle:{nativeAngle:F1}° | TgtAngle:{nativeTargetAngle:F1}° | CurAngle:{clampedAngle:F1}° | Throttle:{throttle:F2}");
                        }
                    }
                }
            }
            
            Transform? trans = AccessTools.Property(type, "transform")?.GetValue(__instance) as Transform;
            // Without a transform the tick ends here, before force, the speed cap and telemetry.
            if (trans == null) return;

            // Apply force only if the local client is both the controller and
            // the ZNetView owner of the hull.
            if (iAmController && iAmOwner)
            {
                Vector3 localForce;
                if (targetState == NjordSailState.Forward || targetState == NjordSailState.Half || targetState == NjordSailState.Full)
                    localForce = trans.forward * forwardForce;
                else if (targetState == NjordSailState.Backward)
                    localForce = -trans.forward * reverseForce;
                else
                    localForce = Vector3.zero;

                // An impulse of force × mass × dt changes velocity by force × dt whatever the
                // mass, so forwardForce acts as an acceleration: 10 at 0.02 s adds 0.2 m/s per
                // tick. Vectors with magnitude under 0.01 are skipped.
                if (localForce.sqrMagnitude > 0.0001f)
                    body.AddForce(localForce * body.mass * fixedDeltaTime, ForceMode.Impulse);
            }

            // 5. Unified Speed Limit — enforce the per-ship cap.
            var limiterShip = __instance as Ship;
            if (limiterShip != null)
            {
                float cap = NjordShipSpeed.GetMaxSpeedForShip(limiterShip);
                Vector3 vel = body.linearVelocity;
                float speed = vel.magnitude;
                // The cap runs on every client that ticks this ship, not only the controller, and
                // a cap of 0 or less means no limit. E.g. a velocity of 12 with cap 10 is rescaled
                // to 10 in the same direction.
                if (cap > 0f && speed > cap && speed > 0.0001f)
                {
                    Vector3 clamped = vel.normalized * cap;
                    body.linearVelocity = clamped;
                    if (debugOn && tickHeartbeat)
                    {
                        NjordDebug.Debug($"[SeaDog][Limiter] {limiterShip.name} {speed:0.00} → {cap:0.00}");
                    }
                    // The sampler is given the capped speed, not the raw one.
                    speed = cap;
                }

                // 6. Feed the speed sampler.
                NjordSpeedSampler.Sample(limiterShip, speed, cap, fixedDeltaTime);
            }

            if (__instance is Ship speedHookShip)
            {
                // 7. Sail VFX triggers; guarded so a VFX failure does not break the tick.
                try
                {
                    // VFX triggers run for every ship, controlled or not, and receive the
                    // controller ID so they can tell the two apart.
                    NjordSeaDogEngineVFXTriggers.Process(
                        speedHookShip, targetState, speedState, controllerID,
                        Time.time, trans, debugOn, NjordRuntimeConfig.Instance);
                }
                catch (Exception vfxEx)
                {
                    NjordDebug.Error($"[VFX] Exception in NjordSeaDogEngineVFXTriggers.Process: {vfxEx}");
                }
            }

            // 8. Telemetry (High-frequency throttle)
            if (!iAmController || !(__instance is Ship controllingShip)) return;
            
            // Only the local controller gets past the return above.
            if (debugOn && tickHeartbeat) NjordDebug.Debug($"[SeaDog] Controlled ship tick: speedState={speedState}, vel={controllingShip.GetSpeed():0.0}");

            // One timer serves all controlled ships.
            _telemetryTimer += fixedDeltaTime;
            if (_telemetryTimer >= TELEMETRY_INTERVAL)
            {
                _telemetryTimer = 0f;
                Vector3 p = controllingShip.transform.position;
                
                WaterVolume volume = null;
                float liquidLevel = Floating.GetWaterLevel(p, ref volume);
                // This is the hull's height above the water surface less its water-level offset;
                // at or below m_disableLevel the ship is reported as sunk.
                float liquidDepth = p.y - liquidLevel - controllingShip.m_waterLevelOffset;
                bool isSunk = liquidDepth <= controllingShip.m_disableLevel;
                
                var wnt = controllingShip.GetComponent<WearNTear>();
                if (wnt != null)
                {
                    var wntNetView = AccessTools.Field(typeof(WearNTear), "m_nview")?.GetValue(wnt) as ZNetView;
                    if (wntNetView != null && wntNetView.IsValid())
                    {
                        // maxHp is m_health floored at 1, and the ZDO health falls back to it when
                        // unset; current hp is floored at 0.
                        float maxHp = Mathf.Max(1f, Safe(wnt.m_health));
                        float hp = wntNetView.GetZDO().GetFloat(ZDOVars.s_health, maxHp);
                        hp = Mathf.Max(0f, Safe(hp));
                        Njord.Core.Njord_Telemetry.SetHP(hp, maxHp);
                    }
                    else
                    {
                        // Without a valid WearNTear view, 0 of 1 is reported.
                        Njord.Core.Njord_Telemetry.SetHP(0f, 1f);
                    }
                }
                else
                {
                    Njord.Core.Njord_Telemetry.SetHP(0f, 1f);
                }

                float vel = Safe(controllingShip.GetSpeed());
                // The baseline before acceleration is reported beside the measured speed.
                float vanillaForce = Safe(baseline);

                Njord.Core.Njord_Telemetry.UpdateBasic(
                    controllingShip, liquidLevel, liquidDepth, !isSunk,
                    Njord_ShipControlTracker.ReadyTimer,
                    Njord_ShipControlTracker.SteeringGateReady);

                Njord.Core.Njord_Telemetry.UpdateSpeed(
                    _prevNjordSpeed, vel, _prevVanillaSpeed, vanillaForce);

                // The previous values are updated only after UpdateSpeed, so the next sample
                // compares against these.
                _prevNjordSpeed = vel;
                _prevVanillaSpeed = vanillaForce;
            }
        }
    }
}
