/*
 * Drives ship physics from a prefix on the game's Ship.CustomFixedUpdate, found by name, for every
 * ship on every fixed tick. Each tick resolves who steers and who owns the ship's network object,
 * releases the helm after a short time off board, hands ownership to the helmsman or reclaims it,
 * and blends a per-ship wind angle into a sail throttle. The vanilla sail fields are zeroed before
 * vanilla runs, and a forward or reverse impulse is applied only when the local player both steers
 * and owns the ship. A velocity cap, speed sampling and visual effects run for every ship.
 * Telemetry is recorded only for the ship the local player steers. Per-ship timers live in static
 * dictionaries keyed by Ship. Separate patches register a naming RPC on ship start and let the
 * helmsman open a rename dialog through alt-use at the helm, with the name shown in the hover
 * prompt.
 */
using System;
using HarmonyLib;
using UnityEngine;
using Njord.Core;
using Njord.HUD;

namespace Njord.Patches
{
    /// <summary>
    /// The bare attribute leaves the target to TargetMethod, which looks up Ship and
    /// CustomFixedUpdate by name and logs whichever lookup failed.
    /// </summary>
    [HarmonyPatch]
    public static class NjordSeaDogEngine
    {
        static System.Reflection.MethodBase TargetMethod()
        {
            Type shipType = AccessTools.TypeByName("Ship");
            if (shipType == null) { NjordDebug.Error("NjordSeaDogEngine: Ship type not found."); return null; }

            var m = AccessTools.Method(shipType, "CustomFixedUpdate");
            if (m == null) NjordDebug.Error("NjordSeaDogEngine: CustomFixedUpdate not found on Ship.");
            return m;
        }

        /// <summary>
        /// A single timer shared across all ships. It only advances on ticks that get past the
        /// controlling check, so it paces telemetry for the steered ship.
        /// </summary>
        static float _telemetryTimer = 0.0f;
        const float TELEMETRY_INTERVAL = 0.2f;

        /// <summary>
        /// The previous telemetry samples, handed to UpdateSpeed together with the new ones and
        /// then overwritten after each sample.
        /// </summary>
        static float _prevNjordSpeed = 0f;
        static float _prevVanillaSpeed = 0f;

        // Heartbeat diagnostic - fires at most once per TICK_LOG_INTERVAL,
        // confirming this patch is running even when the player is stationary.
        const float TICK_LOG_INTERVAL = 2f;
        /// <summary>
        /// Starting at -10 makes the first tick already satisfy the 2-second gap, so debug mode
        /// logs a heartbeat immediately.
        /// </summary>
        static float _lastTickLog = -10f;

        /// <summary>
        /// Collapses NaN and both infinities to zero and returns every other value unchanged:
        /// Safe(NaN) = 0, Safe(3.5) = 3.5.
        /// </summary>
        public static float Safe(float v) { return (float.IsNaN(v) || float.IsInfinity(v)) ? 0f : v; }

        /// <summary>
        /// The prefix returns void, so vanilla CustomFixedUpdate always runs after it. This code
        /// steers vanilla only by the fields it zeroes and the forces it adds.
        /// </summary>
        static void Prefix(object __instance, float fixedDeltaTime)
        {
            // A zero or negative step would add nothing to the timers and would scale every
            // impulse to zero, so the tick is skipped whole.
            if (__instance == null || fixedDeltaTime <= 0f) return;

            // Heartbeat: once every 2s (using Time.fixedTime to stay deterministic)
            bool dbg = NjordConfig.Debug_Enable.Value;
            bool heartbeat = dbg && (UnityEngine.Time.fixedTime - _lastTickLog >= TICK_LOG_INTERVAL);
            if (heartbeat) { NjordDebug.Debug($"[SeaDog] Tick dt={fixedDeltaTime:0.000}"); _lastTickLog = UnityEngine.Time.fixedTime; }

            // Fields and methods are looked up by reflection on every tick, and a missing network
            // view, an invalid view or a missing body ends the tick early.
            var shipType = __instance.GetType();
            var nviewField = AccessTools.Field(shipType, "m_nview");
            var nview = nviewField?.GetValue(__instance);
            if (nview == null) return;

            var isValidMethod = AccessTools.Method(nview.GetType(), "IsValid");
            if (isValidMethod != null && !(bool)isValidMethod.Invoke(nview, null)) return;

            var bodyField = AccessTools.Field(shipType, "m_body");
            Rigidbody body = bodyField?.GetValue(__instance) as Rigidbody;
            if (body == null) return;

            // Check if body is dead/destroyed (C# destroyed Unity object check)
            // Safely verify the unity object reference
            if (body == null || float.IsNaN(body.mass) || body.mass <= 0) return;

            var depthField = AccessTools.Field(shipType, "m_lastDepth");
            // The whole tick is skipped while m_lastDepth reads at or below -9000.
            if (depthField != null && (float)depthField.GetValue(__instance) <= -9000f)
                return;

            // ---------------------------------------------------------
            // OWNERSHIP & AUTHORITY SCOPE
            // ---------------------------------------------------------
            long controller = Njord_ShipControlTracker.GetControllerForShip(__instance);
            // Without a local player the ID is 0, which can never count as controlling.
            long localPID = Player.m_localPlayer != null ? Player.m_localPlayer.GetPlayerID() : 0L;
            bool isControlling = controller != 0L && localPID != 0L && controller == localPID;
            bool isOwner = nview is ZNetView _nv && _nv.IsValid() && _nv.IsOwner();

            // TRACE: log only on TRANSITIONS of these two predicates (no spam).
            var ship = __instance as Ship;
            if (ship != null)
            {
                // A ship not yet seen reads as false, so its first log line appears only when a
                // predicate first becomes true.
                _traceLastControlling.TryGetValue(ship, out bool lastCtrl);
                if (isControlling != lastCtrl)
                {
                    NjordDebug.Auth($"[SeaDog] {ship.name} controlling {lastCtrl} -> {isControlling} (controller={controller}, localPID={localPID}, t={UnityEngine.Time.fixedTime:0.00})");
                    _traceLastControlling[ship] = isControlling;
                }
                _traceLastOwner.TryGetValue(ship, out bool lastOwner);
                if (isOwner != lastOwner)
                {
                    NjordDebug.Auth($"[SeaDog] {ship.name} IsOwner {lastOwner} -> {isOwner} (t={UnityEngine.Time.fixedTime:0.00})");
                    _traceLastOwner[ship] = isOwner;
                }
            }

            bool playerOffBoat = false;
            if (isControlling)
            {
                var shipInstance = __instance as Ship;
                if (shipInstance != null)
                {
                    // The release timer is cleared as soon as the helmsman is aboard again, so
                    // only an unbroken stretch off board counts toward release.
                    playerOffBoat = !shipInstance.IsPlayerInBoat(Player.m_localPlayer);
                    if (!playerOffBoat)
                    {
                        // Player is back on board — reset timer immediately
                        _offBoatTimers.Remove(shipInstance);
                    }
                    else
                    {
                        _offBoatTimers.TryGetValue(shipInstance, out float t);
                        t += fixedDeltaTime;
                        // At a 0.02 s step, about 25 consecutive off-board ticks reach 0.5 s. The
                        // helm is then released and the tick ends, skipping forces, the speed cap,
                        // effects and telemetry for that tick.
                        if (t >= OFF_BOAT_RELEASE_DELAY)
                        {
                            _offBoatTimers.Remove(shipInstance);
                            NjordAuthorityEngine.ReleaseHelm(shipInstance, localPID);
                            return;
                        }
                        _offBoatTimers[shipInstance] = t;
                    }
                }
            }

            // Reached by every ship that was not released above, whether or not anyone steers it.
            Njord_ShipControlTracker.UpdateController(controller, fixedDeltaTime);

            bool isServer = ZNet.instance != null && ZNet.instance.IsServer();

            // If we are the ZDO owner but NOT the in-charge helm, hand ZDO off to
            // whoever is.
            if (isOwner && controller != 0L && !isControlling)
            {
                var srvShip = __instance as Ship;
                // After a successful hand-off, isOwner is cleared locally so this tick applies no
                // force on a ship it no longer owns.
                if (srvShip != null && NjordAuthorityEngine.HandOffHullIfOwner(srvShip, controller))
                    isOwner = false;
            }

            // Owner of a boat with NO helm and not the server: ask for the authority
            // state while a player is aboard. Throttled per ship.
            var dshp = __instance as Ship;
            // Only a non-server owner of an unsteered ship with someone aboard polls for authority
            // state. At a 0.02 s step the 2-second interval is about 100 ticks, and any other
            // condition drops the timer so counting starts over.
            if (isOwner && controller == 0L && !isServer && dshp != null)
            {
                if (dshp.HasPlayerOnboard())
                {
                    _stateQueryTimers.TryGetValue(dshp, out float qt);
                    qt += fixedDeltaTime;
                    if (qt >= STATE_QUERY_INTERVAL)
                    {
                        qt = 0f;
                        NjordAuthorityEngine.Client_RequestAuthorityState(dshp);
                    }
                    _stateQueryTimers[dshp] = qt;
                }
                else
                {
                    _stateQueryTimers.Remove(dshp);
                }
            }
            else if (dshp != null)
            {
                _stateQueryTimers.Remove(dshp);
            }

            // Graceful reclamation - waits 1.0s of steering aboard before reclaiming ownership
            bool shouldReclaimOwnership = false;
            if (isControlling && !playerOffBoat)
            {
                var gShip = __instance as Ship;
                if (gShip != null)
                {
                    if (isOwner)
                    {
                        // We already have ownership (e.g. granted via HandleStateSync) - reset the timer.
                        _reclaimGraceTimers.Remove(gShip);
                    }
                    else
                    {
                        // Time accumulates only on ticks spent steering aboard without ownership.
                        // The timer is cleared only once ownership is held or claimed, and
                        // ownership is claimed once the total reaches 1 s.
                        _reclaimGraceTimers.TryGetValue(gShip, out float t);
                        t += fixedDeltaTime;
                        _reclaimGraceTimers[gShip] = t;
                        shouldReclaimOwnership = t >= RECLAIM_GRACE_DELAY;
                    }
                }
            }

            if (shouldReclaimOwnership && !isOwner)
            {
                var rShip = __instance as Ship;
                if (rShip != null)
                {
                    var claimView = nview as ZNetView;
                    if (claimView != null && claimView.IsValid())
                    {
                        claimView.ClaimOwnership();
                        _reclaimGraceTimers.Remove(rShip);
                        NjordDebug.Auth($"[SeaDog] {rShip.name} claimed ZDO ownership outright after {RECLAIM_GRACE_DELAY:0.00}s without a hand-off (t={UnityEngine.Time.fixedTime:0.00}).");
                        // Setting isOwner here lets the force block below act on this same tick.
                        isOwner = true;
                    }
                }
            }

            // Wind: blend the ship's wind angle toward its target and derive the sail throttle.
            float naturalAngle = 0f;
            float targetAngle = 0f;
            float windThrottle = 1f;
            float currentAngle = 0f;
            float completeWindAngleFactor = 1f;
            var windShip = __instance as Ship;
            if (windShip != null)
            {
                var cfg = Njord.Core.NjordRuntimeConfig.Instance;
                float prevAngle = Njord_ShipControlTracker.GetShipWindAngle(windShip);
                if (cfg.Wind_SystemEnable)
                {
                    // DeltaAngle from 0 folds the wind angle into -180..180, so 200° becomes
                    // -160°.
                    naturalAngle = Mathf.DeltaAngle(0f, windShip.GetWindAngle());
                    targetAngle = naturalAngle;
                    if (cfg.Wind_AlwaysFull)
                    {
                        targetAngle = 0f;
                    }
                    else
                    {
                        // Beyond 130° either side counts as the dead zone; 130 is also where the
                        // throttle below reaches zero.
                        bool inDeadZone = Mathf.Abs(naturalAngle) > 130f;
                        bool wasInDeadZone = Njord_ShipControlTracker.GetShipWasInDeadZone(windShip, inDeadZone);
                        float graceTimer = Njord_ShipControlTracker.GetShipGraceTimer(windShip);
                        // Each crossing into or out of the dead zone resets the grace timer, and
                        // every tick without a crossing adds the step to it.
                        if (inDeadZone != wasInDeadZone)
                        {
                            graceTimer = 0f;
                            Njord_ShipControlTracker.SetShipWasInDeadZone(windShip, inDeadZone);
                        }
                        else
                        {
                            graceTimer += fixedDeltaTime;
                        }
                        Njord_ShipControlTracker.SetShipGraceTimer(windShip, graceTimer);

                        float desiredAngle = naturalAngle;
                        if (inDeadZone && cfg.Wind_NoDeadZone)
                        {
                            // Tack out of the dead zone on the side the rudder points to.
                            var rudderField = AccessTools.Field(shipType, "m_rudder") ?? AccessTools.Field(shipType, "m_rudderValue");
                            float rudder = rudderField != null ? (float)rudderField.GetValue(__instance) : 0f;
                            float tackAngle = 115f;
                            // Positive rudder tacks to -115°, negative rudder to +115°, and a
                            // centred rudder (within ±0.05) keeps the side the wind already comes
                            // from. For example, a natural angle of -150° with the rudder centred
                            // gives -115°.
                            if (rudder > 0.05f) desiredAngle = -tackAngle;
                            else if (rudder < -0.05f) desiredAngle = tackAngle;
                            else desiredAngle = naturalAngle > 0f ? tackAngle : -tackAngle;
                        }
                        else if (!inDeadZone && cfg.Wind_BlendToFull)
                        {
                            desiredAngle = 0f;
                        }

                        // Until the grace period has passed since the last crossing, the target
                        // stays at the natural angle, and the tack or full-blend target only takes
                        // over after that.
                        targetAngle = graceTimer < cfg.Wind_GracePeriodDelay ? naturalAngle : desiredAngle;
                    }

                    // The stored angle moves toward the target by at most Wind_BlendRate × step
                    // per tick; for example, a rate of 30 at a 0.02 s step moves it 0.6° per tick.
                    currentAngle = Mathf.MoveTowardsAngle(prevAngle, targetAngle, cfg.Wind_BlendRate * fixedDeltaTime);
                    Njord_ShipControlTracker.SetShipWindAngle(windShip, currentAngle);
                    if (isControlling) Njord_Telemetry.WindUIBlend = currentAngle; // the HUD shows the steered ship's

                    float absAngle = Mathf.Abs(currentAngle);
                    // Up to 90° the throttle falls linearly from 1 to 0.75, from 90° to 130° it
                    // falls from 0.75 to 0, and beyond 130° it is 0. For example, 45° gives 0.875
                    // and 110° gives 0.375.
                    if (absAngle > 130f) windThrottle = 0f;
                    else if (absAngle > 90f) windThrottle = Mathf.Lerp(0.75f, 0f, (absAngle - 90f) / 40f);
                    else windThrottle = Mathf.Lerp(1f, 0.75f, absAngle / 90f);
                }
                else
                {
                    // With the wind system off, vanilla's own angle factor is kept and used to
                    // scale Half and Full below.
                    completeWindAngleFactor = windShip.GetWindAngleFactor();
                }
            }

            // NJORD: Pre-zero vanilla wind to prevent vanilla from interfering with our custom wind rudder system
            AccessTools.Field(shipType, "m_sailForceFactor")?.SetValue(__instance, 0f);
            AccessTools.Field(shipType, "m_sailForceOffset")?.SetValue(__instance, 0f);
            AccessTools.Field(shipType, "m_backwardForce")?.SetValue(__instance, 0f);
            AccessTools.Field(shipType, "m_sailForce")?.SetValue(__instance, Vector3.zero);

            float totalSpeedMult = 0.65f;
            var propSpeedMethod = AccessTools.Method(shipType, "GetSpeedSetting", null, null);
            // If GetSpeedSetting is missing or returns null, the setting is read as "Stop".
            string speedStateStr = propSpeedMethod?.Invoke(__instance, null)?.ToString() ?? "Stop";

            // Map state
            NjordSailState state;
            switch (speedStateStr)
            {
                case "Back": state = NjordSailState.Backward; break;
                case "Half": state = NjordSailState.Half; break;
                case "Full": state = NjordSailState.Full; break;
                // Slow and Stop both map to Forward, so they share a state; Stop is told apart
                // later by its zero baseline.
                case "Slow": state = NjordSailState.Forward; break;
                case "Stop": state = NjordSailState.Forward; break;
                default: state = NjordSailState.Forward; break;
            }

            // Read baseline speed from config
            string shipPrefabName = NjordBoatController.GetShipPrefabName(__instance);
            float baseline = NjordBoatController.GetBaseline(state, shipPrefabName);
            
            // Only use 0 baseline when player is at Stop setting
            // Don't use wind angle to determine if forward is available - each ship has its own baselines
            if (speedStateStr == "Stop") baseline = 0f;

            baseline = Safe(baseline);
            // The baseline and the step go through ApplyAcceleration, and each result is passed
            // through Safe so a NaN cannot reach the force.
            totalSpeedMult = NjordBoatController.ApplyAcceleration(baseline, fixedDeltaTime);
            totalSpeedMult = Safe(totalSpeedMult);

            // Read per-ship sail multiplier from config
            float sailMult = NjordBoatController.GetSailMult(state);

            sailMult = Safe(sailMult);

            // Only apply the wind throttle at Half or Full
            if ((speedStateStr == "Half" || speedStateStr == "Full"))
            {
                // Wind integration: When Wind System is enabled, use the wind-calculated throttle
                // instead of the vanilla GetWindAngleFactor
                if (Njord.Core.NjordRuntimeConfig.Instance.Wind_SystemEnable)
                {
                    sailMult *= windThrottle;
                }
                else
                {
                    sailMult *= completeWindAngleFactor;
                }
            }

            // Tier-dependent acceleration scaling
            var tierAccelShip = __instance as Ship;
            if (tierAccelShip != null)
            {
                float tierAccelMult = NjordShipTier.AccelFactor(tierAccelShip);
                totalSpeedMult = Safe(totalSpeedMult * tierAccelMult);

            }

            // For example, a speed multiplier of 10 and a sail multiplier of 1.2 give 10 × 1.2 ×
            // 0.85 = 10.2. Both forces are then held within 0 to 2000.
            float forwardForce = Safe((totalSpeedMult * sailMult) * 0.85f);
            float reverseForce = Safe(NjordBoatController.GetReverseForce(fixedDeltaTime));
            forwardForce = Mathf.Clamp(forwardForce, 0f, 2000f);
            reverseForce = Mathf.Clamp(reverseForce, 0f, 2000f);

            // [Physics]/[Wind] debug, rate-limited to once per second per ship.
            var physShip = __instance as Ship;
            if (physShip != null)
            {
                var win = Njord.Core.NjordRuntimeConfig.Instance;
                if (win.Debug_Enable && win.Debug_PhysicsWind)
                {
                    // Debug lines are limited to one per ship per second of Time.time.
                    if (!_lastDebugLog.TryGetValue(physShip, out float last) || UnityEngine.Time.time - last > 1.0f)
                    {
                        _lastDebugLog[physShip] = UnityEngine.Time.time;
                        string winSys = win.Wind_SystemEnable ? "ON " : "OFF";
                        NjordDebug.Info($"[Physics] {shipPrefabName} | mode={speedStateStr} | baseline={baseline:F1} | accel={totalSpeedMult:F1} | mult={sailMult:F2} | fwForce={forwardForce:F1}");
                        if (win.Wind_SystemEnable)
                            NjordDebug.Info($"[Wind] Sys:{winSys} | AlwaysFull:{win.Wind_AlwaysFull} | NatAngle:{naturalAngle:F1}° | TgtAngle:{targetAngle:F1}° | CurAngle:{currentAngle:F1}° | Throttle:{windThrottle:F2}");
                    }
                }
            }

            var transformProp = AccessTools.Property(shipType, "transform");
            Transform transform = transformProp?.GetValue(__instance) as Transform;
            // Without a transform the tick ends before forces, the speed cap and telemetry.
            if (transform == null) return;

            // Physics forces applied only for controlling player AND authoritative owner
            if (isControlling && isOwner)
            {
                // Forward, Half and Full push along the bow and Backward pushes astern. Because
                // Stop shares the Forward state, any push at Stop comes only from whatever
                // ApplyAcceleration returns for a zero baseline.
                Vector3 appliedForce = state switch
                {
                    NjordSailState.Forward or NjordSailState.Half or NjordSailState.Full => transform.forward * forwardForce,
                    NjordSailState.Backward => -transform.forward * reverseForce,
                    _ => Vector3.zero,
                };

                // An impulse of force × mass × step changes velocity by force × step, so
                // forwardForce acts as an acceleration in m/s² independent of the hull's mass.
                // Negligible forces are skipped.
                if (appliedForce.sqrMagnitude > 0.0001f)
                    body.AddForce(appliedForce * body.mass * fixedDeltaTime, ForceMode.Impulse);
            }

            // Enforce the ship's max speed as a HARD velocity cap, every fixed frame,
            // gated on the cap alone — never on control or ownership.
            var lshipInstance = __instance as Ship;
            if (lshipInstance != null)
            {
                float lshipMaxSpeed = NjordShipSpeed.GetMaxSpeedForShip(lshipInstance);
                Vector3 sv = body.linearVelocity;
                float svMag = sv.magnitude;
                // A cap of 0 or less means no cap. Above the cap, the direction is kept and the
                // magnitude is set to the cap, so 12 m/s against a 10 m/s cap becomes 10 m/s along
                // the same heading.
                if (lshipMaxSpeed > 0f && svMag > lshipMaxSpeed && svMag > 0.0001f)
                {
                    Vector3 capped = sv.normalized * lshipMaxSpeed;
                    body.linearVelocity = capped;
                    if (dbg && heartbeat) NjordDebug.Debug($"[SeaDog][Limiter] {lshipInstance.name} {svMag:0.00} → {lshipMaxSpeed:0.00}");
                    // The sampler therefore receives the capped speed, not the speed from before
                    // the cap.
                    svMag = lshipMaxSpeed;
                }

                // Speedometer: account only what this machine actually simulated.
                NjordSpeedSampler.Sample(lshipInstance, svMag, lshipMaxSpeed, fixedDeltaTime);
            }

            var physShip2 = __instance as Ship;
            if (physShip2 != null)
            {
                // Any exception from the effects is caught and logged, so it cannot end the tick
                // before telemetry.
                try
                {
                    NjordSeaDogEngineVFXTriggers.Process(
                        physShip2,
                        state,
                        speedStateStr,
                        controller,
                        UnityEngine.Time.time,
                        transform,
                        dbg,
                        Njord.Core.NjordRuntimeConfig.Instance);
                }
                catch (Exception ex)
                {
                    NjordDebug.Error($"[VFX] Exception in NjordSeaDogEngineVFXTriggers.Process: {ex}");
                }
            }

            // Everything below runs only on the machine whose local player steers this ship.
            if (!isControlling) return;
            Ship controlledShip = __instance as Ship;
            if (controlledShip == null) return;

            if (dbg && heartbeat) NjordDebug.Debug($"[SeaDog] Controlled ship tick: speedState={speedStateStr}, vel={controlledShip.GetSpeed():0.0}");

            // Throttled telemetry sampling.
            _telemetryTimer += fixedDeltaTime;
            // Sampled at most every 0.2 s, about every 10 ticks at a 0.02 s step.
            if (_telemetryTimer >= TELEMETRY_INTERVAL)
            {
                _telemetryTimer = 0f;

                Vector3 shipPos = controlledShip.transform.position;
                WaterVolume wv = null;
                float waterLevel = Floating.GetWaterLevel(shipPos, ref wv);
                // The depth is the hull's height above the water surface minus the ship's
                // water-level offset; at or below m_disableLevel the ship is reported as sinking.
                float waterDepth = shipPos.y - waterLevel - controlledShip.m_waterLevelOffset;
                bool isSinking = waterDepth <= controlledShip.m_disableLevel;

                var wnt = controlledShip.GetComponent<WearNTear>();
                if (wnt != null)
                {
                    // Read health from the nview ZDO, with wnt.m_health as the maximum and fallback.
                    var wntView = AccessTools.Field(typeof(WearNTear), "m_nview")?.GetValue(wnt) as ZNetView;
                    if (wntView != null && wntView.IsValid())
                    {
                        // Maximum health is at least 1. The ZDO's stored health falls back to that
                        // maximum when unset and is clamped at 0.
                        float hpMax = Mathf.Max(1f, Safe(wnt.m_health));
                        float hp = wntView.GetZDO().GetFloat(ZDOVars.s_health, hpMax);
                        hp = Mathf.Max(0f, Safe(hp));
                        Njord_Telemetry.SetHP(hp, hpMax);
                    }
                    else
                    {
                        // With no valid view, or no WearNTear component, health is reported as 0
                        // of 1.
                        Njord_Telemetry.SetHP(0f, 1f);
                    }
                }
                else
                {
                    Njord_Telemetry.SetHP(0f, 1f);
                }
                float njordSpd = Safe(controlledShip.GetSpeed());
                // The value reported as the vanilla speed is the configured baseline, not a
                // measured velocity.
                float vanillaSpd = Safe(baseline);
                Njord_Telemetry.UpdateBasic(controlledShip, waterLevel, waterDepth, isSinking, Njord_ShipControlTracker.ReadyTimer, Njord_ShipControlTracker.SteeringGateReady);
                Njord_Telemetry.UpdateSpeed(_prevNjordSpeed, njordSpd, _prevVanillaSpeed, vanillaSpd);

                _prevNjordSpeed = njordSpd;
                _prevVanillaSpeed = vanillaSpd;
            }
        }

        /// <summary>
        /// Per-ship time of the last physics/wind debug line, kept in Time.time.
        /// </summary>
        static readonly System.Collections.Generic.Dictionary<Ship, float> _lastDebugLog = new();

        // Off-boat release delay: only release the helm once the player has been
        // continuously off-board for this long.
        const float OFF_BOAT_RELEASE_DELAY = 0.5f;
        /// <summary>
        /// Per-ship seconds the helmsman has spent continuously off board; it is removed on return
        /// or on release.
        /// </summary>
        static readonly System.Collections.Generic.Dictionary<Ship, float> _offBoatTimers = new();

        // Grace period before ownership is reclaimed outright.
        const float RECLAIM_GRACE_DELAY = 1.0f;
        /// <summary>
        /// Per-ship seconds spent steering aboard without ownership; it is removed once ownership
        /// is held or claimed.
        /// </summary>
        static readonly System.Collections.Generic.Dictionary<Ship, float> _reclaimGraceTimers
            = new System.Collections.Generic.Dictionary<Ship, float>();

        // Throttled authority state query per ship.
        const float STATE_QUERY_INTERVAL = 2.0f;
        /// <summary>
        /// Per-ship seconds since the last authority-state request; it is removed whenever the
        /// polling conditions fail.
        /// </summary>
        static readonly System.Collections.Generic.Dictionary<Ship, float> _stateQueryTimers
            = new System.Collections.Generic.Dictionary<Ship, float>();

        // TRACE: last-seen predicate state per ship so we log only on transitions.
        static readonly System.Collections.Generic.Dictionary<Ship, bool> _traceLastControlling
            = new System.Collections.Generic.Dictionary<Ship, bool>();
        static readonly System.Collections.Generic.Dictionary<Ship, bool> _traceLastOwner
            = new System.Collections.Generic.Dictionary<Ship, bool>();

    }

    /// <summary>
    /// Registers the ship-naming RPC on every ship as it starts.
    /// </summary>
    [HarmonyPatch(typeof(Ship), "Start")]
    public static class Njord_Ship_Start_ShipName
    {
        [HarmonyPostfix]
        public static void Postfix(Ship __instance)
        {
            // A failed RPC registration is logged as a warning and not rethrown, so Ship.Start is
            // not disrupted.
            try { Njord.Core.NjordShipName.RegisterRpc(__instance); }
            catch (Exception ex) { NjordDebug.Warn("[ShipName] Could not bind the naming rune to " + __instance?.name + ": " + ex.Message); }
        }
    }

    /// <summary>
    /// Christen the ship: the custom-name dialog is opened from the helm.
    /// Default use is untouched; only [AltPlace] + [Use] is intercepted.
    /// </summary>
    [HarmonyPatch(typeof(ShipControlls), nameof(ShipControlls.Interact))]
    public static class Njord_ShipControlls_Interact_Rename
    {
        [HarmonyPrefix]
        public static bool Prefix(ShipControlls __instance, Humanoid character, bool repeat, bool alt, ref bool __result)
        {
            // Plain use and repeats go to vanilla, so only a single alt-use is intercepted.
            if (!alt || repeat || __instance == null) return true;

            Ship ship = __instance.m_ship;
            if (ship == null) return true;

            Player player = character as Player;
            if (player == null || player != Player.m_localPlayer) return true;

            // The dialog needs the TextInput instance; without it, vanilla handles the use.
            if (TextInput.instance == null) return true;

            // Require the ship/helm range check, not just "standing on deck".
            if (player.GetStandingOnShip() != ship || !InUseDistance(__instance, player)) return true;

            // The receiver is bound to this ship, and the dialog allows at most 24 characters.
            TextInput.instance.RequestText(new NjordShipNameReceiver(ship), "$hud_rename", 24);
            if (NjordConfig.Debug_Enable.Value) NjordDebug.Debug("[ShipName] Christening dialog opened for " + ship.name + ".");

            // Returning false skips vanilla, so alt-use opens the dialog without the player taking
            // the helm.
            __result = false; // Consumed.
            return false;
        }

        // Distance from the helm's attach point within its use range.
        internal static bool InUseDistance(ShipControlls controls, Humanoid human)
        {
            // A helm without an attach point, or a missing character, counts as out of range,
            // which also hides the prompt line.
            if (controls.m_attachPoint == null || human == null) return false;
            // Strictly less than the range: standing exactly at m_maxUseRange is out.
            return Vector3.Distance(human.transform.position, controls.m_attachPoint.position) < controls.m_maxUseRange;
        }
    }

    /// <summary>
    /// Advertise the intercepted input and show the custom name in the prompt.
    /// </summary>
    [HarmonyPatch(typeof(ShipControlls), nameof(ShipControlls.GetHoverText))]
    public static class Njord_ShipControlls_GetHoverText
    {
        [HarmonyPostfix]
        public static void Postfix(ShipControlls __instance, ref string __result)
        {
            if (__instance == null || Player.m_localPlayer == null) return;

            Ship ship = __instance.m_ship;
            if (ship == null) return;

            // The same range check as the interact prefix, so the prompt line appears only where
            // alt-use would actually open the dialog.
            if (!Njord_ShipControlls_Interact_Rename.InUseDistance(__instance, Player.m_localPlayer)) return;

            string customName = NjordShipName.Get(ship);
            if (!string.IsNullOrEmpty(customName))
            {
                // The custom name is put on its own line above vanilla's prompt; an empty or
                // missing name adds nothing.
                __result = "<color=#E6CC80><b>" + customName + "</b></color>\n" + __result;

            }

            __result += Localization.instance.Localize("\n[<color=yellow><b>$KEY_AltPlace + $KEY_Use</b></color>] $hud_rename");
        }
    }
}
