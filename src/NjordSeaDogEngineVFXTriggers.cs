/*
 * Turns per-frame ship state into rune effects. It fires a burst when a non-zero controller takes
 * over and four jittered single bursts when the sails change to Half or Full. It also keeps a
 * stern trail running while the ship moves forward. Per-ship memory lives in public dictionaries
 * keyed by the ship, and each call compares it with the new controller id and speed string to
 * detect changes. GetStern resolves and caches the transform the effects attach to, and Process
 * does nothing while VFX are disabled.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Njord
{
    using Njord.Core;

    public static class NjordSeaDogEngineVFXTriggers
    {
        /// <summary>
        /// Last seen controller id per ship. A value of 0 is treated as nobody at the helm and
        /// stops the trail.
        /// </summary>
        public static readonly Dictionary<object, long> LastController = new Dictionary<object, long>();
        /// <summary>
        /// Last speed string per ship; a ship without an entry is treated as "Stop".
        /// </summary>
        public static readonly Dictionary<object, string> LastSpeed = new Dictionary<object, string>();
        public static readonly Dictionary<object, float> LastVfxTime = new Dictionary<object, float>();
        /// <summary>
        /// Time of the last trail debug line per ship, which limits that logging to one line every
        /// 2 s.
        /// </summary>
        public static readonly Dictionary<object, float> LastTrailLog = new Dictionary<object, float>();

        // Cache discovered stern/rudder transforms to avoid repeated expensive searches
        private static readonly Dictionary<Ship, Transform> _rudderCache = new Dictionary<Ship, Transform>();

        /// <summary>
        /// Returns the transform of the first ShipControlls under the ship, including inactive
        /// children. If none is found or the lookup throws, it returns the ship root instead, and
        /// either result is cached. A cached transform that has been destroyed compares equal to
        /// null and triggers a new search.
        /// </summary>
        public static Transform GetStern(Ship ship)
        {
            if (ship == null) return null;

            // Return cached rudder transform if available
            if (_rudderCache.TryGetValue(ship, out var cached) && cached != null)
                return cached;

            // Simple, cacheable lookup: use the first ShipControlls found (usually the rudder)
            try
            {
                var ctrl = ship.GetComponentInChildren<ShipControlls>(true);
                if (ctrl != null)
                {
                    _rudderCache[ship] = ctrl.transform;
                    return ctrl.transform;
                }
            }
            catch { }

            // Store fallback to the ship root to avoid repeated GetComponentInChildren calls
            _rudderCache[ship] = ship.transform;
            return ship.transform;
        }

        public static void Process(
            Ship ship,
            NjordSailState state,
            string speedStr,
            long controller,
            float now,
            Transform tf,
            bool debug,
            NjordRuntimeConfig cfg)
        {
            if (!cfg.VFX_Enable) return;
            // Missing entries default to time 0, controller 0 and "Stop". A ship's first call with
            // a non-zero controller, or with Half or Full sails, therefore counts as a change.
            if (!LastVfxTime.TryGetValue(ship, out var lastVfx)) lastVfx = 0f;
            if (!LastController.TryGetValue(ship, out var prevCtrl)) prevCtrl = 0L;
            if (!LastSpeed.TryGetValue(ship, out var prevSpeed)) prevSpeed = "Stop";

            // Control change detection
            if (controller != prevCtrl)
            {
                LastController[ship] = controller;

                if (controller != 0L)
                {
                    if (debug)
                        NjordDebug.Debug("[SeaDog][VFX] Control change: spawning control burst");
                    LastVfxTime[ship] = now;

                    var stern = GetStern(ship);
                    // One 8-particle burst, 1.2 units above the stern.
                    Vector3 burstPos = stern.position + Vector3.up * 1.2f;
                    NjordRuneVFX.SpawnBurst(burstPos, cfg.VFX_Color, 8);
                }
                else
                {
                    // Released helm: stop any running trail for this ship
                    try { NjordRuneVFX.StopTrailForShip(ship); } catch { }
                }
            }

            // Sail state change detection
            if (speedStr != prevSpeed)
            {
                LastSpeed[ship] = speedStr;

                if (speedStr == "Half" || speedStr == "Full")
                {
                    if (debug)
                        NjordDebug.Debug("[SeaDog][VFX] Sail state change to " + speedStr + ": spawning burst");
                    LastVfxTime[ship] = now;

                    var stern = GetStern(ship);
                    Vector3 burstPos = stern.position + Vector3.up * 1.5f;
                    for (int i = 0; i < 4; i++)
                    {
                        var jitter = Random.insideUnitSphere;
                        // Each jitter is a random point in the unit sphere with y made positive
                        // and raised by 0.3, then scaled by 0.2. The four bursts land within 0.2
                        // sideways and 0.06 to 0.26 above the point 1.5 units over the stern.
                        jitter.y = Mathf.Abs(jitter.y) + 0.3f;
                        Vector3 p = burstPos + jitter * 0.2f;
                        NjordRuneVFX.SpawnBurst(p, cfg.VFX_Color, 1);
                    }
                }
            }

            // --- Trail logic: line-up at stern behind rudder ---
            float speed = 0f;
            try { speed = ship.GetSpeed(); } catch { speed = 0f; }

            var sternTransform = GetStern(ship);
            // A trail is wanted only when the sails are neither "Stop" nor "Back" and GetSpeed
            // reports more than 0.5. An exception from GetSpeed counts as speed 0 and stops the
            // trail.
            bool wantsTrail = speedStr != "Stop" && speedStr != "Back" && speed > 0.5f;

            if (wantsTrail)
            {
                // compute a rate multiplier based on ship speed (relative to its max engine/speed)
                float maxSpeed = NjordShipSpeed.GetMaxSpeedForShip(ship);
                // norm is speed divided by the ship's max speed, or speed/10 capped at 1 when the
                // max is not positive. rateMul = 0.5 + 2·norm, clamped to 0.2–4; for example,
                // speed 6 with max 8 gives 0.5 + 1.5 = 2.0.
                float norm = (maxSpeed > 0f) ? (speed / maxSpeed) : Mathf.Clamp01(speed / 10f);
                float rateMul = Mathf.Clamp(0.5f + norm * 2f, 0.2f, 4f);
                if (debug)
                {
                    // debounce logging to avoid flooding logs
                    LastTrailLog.TryGetValue(ship, out var lastLog);
                    // A ship with no entry has a lastLog of 0, so its first message prints once
                    // now reaches 2.
                    if (now - lastLog >= 2.0f)
                    {
                        NjordDebug.Debug($"[SeaDog][VFX] Starting trail for ship {ship} at stern {sternTransform?.name} rateMul={rateMul:F2}");
                        LastTrailLog[ship] = now;
                    }
                }
                // Sent on every call while the trail is wanted, not only on change, so the current
                // rateMul is passed each time.
                try { NjordRuneVFX.StartTrailForShip(ship, sternTransform, cfg.VFX_Color, rateMul); } catch { }
                // keep LastVfxTime as a general marker (not used for line trail)
                LastVfxTime[ship] = now;
            }
            else
            {
                if (debug)
                {
                    LastTrailLog.TryGetValue(ship, out var lastLog);
                    if (now - lastLog >= 2.0f)
                    {
                        NjordDebug.Debug($"[SeaDog][VFX] Stopping trail for ship {ship}");
                        LastTrailLog[ship] = now;
                    }
                }
                // Stop is likewise sent on every call while no trail is wanted.
                try { NjordRuneVFX.StopTrailForShip(ship); } catch { }
            }
        }
    }
}
