/*
 * Supplies boat force values from NjordRuntimeConfig.Instance, and keeps client-side per-ship
 * state in static dictionaries keyed by each ship's ZDO uid: controller, cached wind angle, wind
 * grace timer and dead-zone flag. SetControl, ClearControl and UpdateController change that state
 * and then call RecalculateHudState. RecalculateHudState calls LocalPlayerHasControl, which prunes
 * vanished ships before scanning the controller map. As a result, every control change also clears
 * stale entries and refreshes ShouldShowHud. The controller-lookup log throttle is a single
 * timestamp that GetControllerForShip sets and UpdateController reads.
 */
using System;
using UnityEngine;
using Njord.Core;

namespace Njord
{
    /// <summary>
    /// Every method re-reads NjordRuntimeConfig.Instance on each call, so config changes apply at
    /// once. A missing instance yields 0 for forces and 1 for the sail multiplier.
    /// </summary>
    public static class NjordBoatController
    {
        public static string GetShipPrefabName(object ship)
        {
            // Only Unity components carry a scene object name. The "(Clone)" suffix is stripped,
            // so "Boat(Clone)" becomes "Boat"; any other object gives "Unknown".
            if (ship is Component comp)
                return comp.gameObject.name.Replace("(Clone)", "").Trim();
            return "Unknown";
        }

        /// <summary>
        /// Forward, Half and Full all return the same BaseForwardForce, and their per-state
        /// differences live in GetSailMult. Any other state, or a missing config, gives 0.
        /// </summary>
        public static float GetBaseline(NjordSailState state, string shipName)
        {
            var cfg = NjordRuntimeConfig.Instance;
            if (cfg == null) return 0f;
            
            switch (state)
            {
                case NjordSailState.Forward:
                    return cfg.BaseForwardForce;
                case NjordSailState.Half:
                    return cfg.BaseForwardForce;
                case NjordSailState.Full:
                    return cfg.BaseForwardForce;
                default:
                    return 0f;
            }
        }

        public static float ApplyAcceleration(float baseline, float dt)
        {
            var cfg = NjordRuntimeConfig.Instance;
            if (cfg == null) return 0f;
            
            // Baseline scaled by the multiplier, e.g. baseline 10 with AccelerationMultiplier 1.5
            // gives 15.
            float result = baseline * cfg.AccelerationMultiplier;
            // A non-finite product, from an extreme or NaN config value, is turned into 0 so
            // callers always receive a finite number.
            if (float.IsNaN(result) || float.IsInfinity(result)) return 0f;
            return result;
        }

        public static float GetSailMult(NjordSailState state)
        {
            var cfg = NjordRuntimeConfig.Instance;
            // 1 is the neutral multiplier, so without a config a force passed through it keeps its
            // value instead of dropping to zero.
            if (cfg == null) return 1f;
            
            switch (state)
            {
                case NjordSailState.Forward:
                    return cfg.SailForwardForce;
                case NjordSailState.Half:
                    return cfg.HalfSailForce;
                case NjordSailState.Full:
                    return cfg.FullSailForce;
                default:
                    return 1f;
            }
        }

        public static float GetReverseForce(float dt)
        {
            var cfg = NjordRuntimeConfig.Instance;
            if (cfg == null) return 0f;
            
            // Base reverse force times ReverseKick, e.g. 5 × 2 = 10, with the same
            // non-finite-to-zero guard as ApplyAcceleration.
            float result = cfg.BaseReverseForce * cfg.ReverseKick;
            if (float.IsNaN(result) || float.IsInfinity(result)) return 0f;
            return result;
        }
    }

    /// <summary>
    /// All state is static and lives for the whole session. Entries are keyed by ZDO uid, so every
    /// ship object sharing one ZDO shares one entry.
    /// </summary>
    public static class Njord_ShipControlTracker
    {
        // "Ready" delay after entering controls — prevents one-frame input
        // bleed from the player CharacterController into the ship's physics.
        public const float READY_DELAY = 0.35f;

        // Controller currently known to the local client
        public static long CurrentController { get; private set; } = 0L;

        // ---------------------------------------------------------------
        // SHIP CONTROL MAP
        //   Tracks ownership via Dictionary of ZDOID → steering controller.
        // ---------------------------------------------------------------
        private static System.Collections.Generic.Dictionary<ZDOID, long> _controlMap;
        /// <summary>
        /// Created lazily on first access, so it never reads as null. 0L as a stored value and as a
        /// lookup result both mean no controller.
        /// </summary>
        private static System.Collections.Generic.Dictionary<ZDOID, long> ControlMap
        {
            get
            {
                if (_controlMap == null)
                    _controlMap = new System.Collections.Generic.Dictionary<ZDOID, long>();
                return _controlMap;
            }
        }

        // ---------------------------------------------------------------
        // WIND ANGLE MANAGEMENT
        //   Ship-specific wind angles cached per ZDOID.
        // ---------------------------------------------------------------
        private static System.Collections.Generic.Dictionary<ZDOID, float> _windAngleMap;
        private static System.Collections.Generic.Dictionary<ZDOID, float> WindAngleMap
        {
            get
            {
                if (_windAngleMap == null)
                    _windAngleMap = new System.Collections.Generic.Dictionary<ZDOID, float>();
                return _windAngleMap;
            }
        }

        /// <summary>
        /// Per-ship grace timer value, stored and returned as given. An unknown ship reads as 0.
        /// </summary>
        private static System.Collections.Generic.Dictionary<ZDOID, float> _windGraceTimerMap;
        private static System.Collections.Generic.Dictionary<ZDOID, float> WindGraceTimerMap
        {
            get
            {
                if (_windGraceTimerMap == null)
                    _windGraceTimerMap = new System.Collections.Generic.Dictionary<ZDOID, float>();
                return _windGraceTimerMap;
            }
        }

        /// <summary>
        /// Per-ship flag for whether the ship was last in the dead zone. An unknown ship returns
        /// the caller's default rather than a fixed value.
        /// </summary>
        private static System.Collections.Generic.Dictionary<ZDOID, bool> _wasInDeadZoneMap;
        private static System.Collections.Generic.Dictionary<ZDOID, bool> WasInDeadZoneMap
        {
            get
            {
                if (_wasInDeadZoneMap == null)
                    _wasInDeadZoneMap = new System.Collections.Generic.Dictionary<ZDOID, bool>();
                return _wasInDeadZoneMap;
            }
        }

        /// <summary>
        /// Written only by RecalculateHudState: true when a local player exists, holds some ship in
        /// ControlMap, and has the HUD enabled.
        /// </summary>
        public static bool ShouldShowHud { get; private set; } = false;

        // "Ready" steering gate.
        public static float ReadyTimer { get; private set; } = 0f;
        /// <summary>
        /// Opens once ReadyTimer reaches READY_DELAY while any nonzero controller is reported. It
        /// closes only when UpdateController receives 0.
        /// </summary>
        public static bool SteeringGateReady { get; private set; } = false;

        public static bool GetShipWasInDeadZone(Ship ship, bool defaultValue)
        {
            // A null ship or an invalid network view cannot be keyed, so the default is returned
            // and nothing is cached.
            if (ship == null) return defaultValue;
            var nview = ship.GetComponent<ZNetView>();
            if (nview == null || !nview.IsValid()) return defaultValue;
            
            var zdo = nview.GetZDO();
            var uid = zdo.m_uid;
            if (WasInDeadZoneMap.TryGetValue(uid, out var wasInDeadZone)) return wasInDeadZone;
            return defaultValue;
        }

        public static void SetShipWasInDeadZone(Ship ship, bool wasInDeadZone)
        {
            if (ship == null) return;
            var nview = ship.GetComponent<ZNetView>();
            if (nview == null || !nview.IsValid()) return;
            
            var zdo = nview.GetZDO();
            var uid = zdo.m_uid;
            WasInDeadZoneMap[uid] = wasInDeadZone;
        }

        public static float GetShipGraceTimer(Ship ship)
        {
            if (ship == null) return 0f;
            var nview = ship.GetComponent<ZNetView>();
            if (nview == null || !nview.IsValid()) return 0f;
            
            var zdo = nview.GetZDO();
            var uid = zdo.m_uid;
            if (WindGraceTimerMap.TryGetValue(uid, out var timer)) return timer;
            return 0f;
        }

        /// <summary>
        /// Overwrites any previous value. Ships without a valid view are silently ignored.
        /// </summary>
        public static void SetShipGraceTimer(Ship ship, float timer)
        {
            if (ship == null) return;
            var nview = ship.GetComponent<ZNetView>();
            if (nview == null || !nview.IsValid()) return;
            
            var zdo = nview.GetZDO();
            var uid = zdo.m_uid;
            WindGraceTimerMap[uid] = timer;
        }

        public static float GetShipWindAngle(Ship ship)
        {
            if (ship == null) return 0f;
            var nview = ship.GetComponent<ZNetView>();
            if (nview == null || !nview.IsValid()) return 0f;
            
            var zdo = nview.GetZDO();
            var uid = zdo.m_uid;
            if (WindAngleMap.TryGetValue(uid, out var angle)) return angle;
            
            // The first read seeds the cache from the ship's own wind angle, normalised to
            // -180..180 by DeltaAngle, e.g. 270 becomes -90. Later reads return the cached value
            // until SetShipWindAngle or ClearControl changes it.
            float seededAngle = Mathf.DeltaAngle(0f, ship.GetWindAngle());
            WindAngleMap[uid] = seededAngle;
            return seededAngle;
        }

        public static void SetShipWindAngle(Ship ship, float angle)
        {
            if (ship == null) return;
            var nview = ship.GetComponent<ZNetView>();
            if (nview == null || !nview.IsValid()) return;
            
            var zdo = nview.GetZDO();
            var uid = zdo.m_uid;
            WindAngleMap[uid] = angle;
        }

        // ===================================================================
        // GARBAGE COLLECTION: PRUNE VANISHED SHIPS
        //   Ships no longer found in the scene are purged from all caches.
        // ===================================================================
        private static readonly System.Collections.Generic.List<ZDOID> _staleShipIds = new System.Collections.Generic.List<ZDOID>();

        // Log throttle for GetControllerForShip — 2s is enough to catch handoff
        // timing without flooding the file every tick while a player sits at helm.
        private const float LOOKUP_LOG_INTERVAL = 2f;
        /// <summary>
        /// Starting at -10 makes the first lookup log fire at once, since Time.time minus -10
        /// already exceeds the 2-second interval.
        /// </summary>
        private static float _lastLookupLogTime = -10f;

        private static void PruneVanishedShips()
        {
            // Only ships with a ControlMap entry are checked. Wind, grace and dead-zone entries
            // for ships never put in ControlMap are not pruned here.
            if (ZNetScene.instance == null || ControlMap.Count == 0) return;
            
            // Stale ids are collected first and removed in a second pass, because removing from a
            // Dictionary while enumerating it throws.
            foreach (var kvp in ControlMap)
            {
                var go = ZNetScene.instance.FindInstance(kvp.Key);
                if (go == null)
                {
                    _staleShipIds.Add(kvp.Key);
                }
            }
            
            // A vanished ship loses its entries in all four maps together, so a ship that
            // reappears with the same uid starts from fresh state.
            foreach (var uid in _staleShipIds)
            {
                ControlMap.Remove(uid);
                WindAngleMap.Remove(uid);
                WindGraceTimerMap.Remove(uid);
                WasInDeadZoneMap.Remove(uid);
                
                if (NjordConfig.Debug_Enable.Value && NjordConfig.Debug_AuthControl.Value)
                    NjordDebug.Debug($"[Tracker] Pruned binding for vanished ship {uid}.");
            }
            // The list is a shared static buffer, so it must be emptied after each pass or old ids
            // would be removed again next time.
            _staleShipIds.Clear();
        }

        // ===================================================================
        // CONTROLLER LOOKUP
        //
        //   Looks up the ship's controller by ZDOID. Falls back to 0L if no entry.
        // ===================================================================
        public static long GetControllerForShip(object shipObj)
        {
            // The parameter is typed object so any caller can pass anything; non-Ship objects and
            // unkeyable ships resolve to 0L, the same as "no controller".
            if (shipObj == null) return 0L;
            if (!(shipObj is Ship ship)) return 0L;
            
            var nview = ship.GetComponent<ZNetView>();
            if (nview == null || !nview.IsValid()) return 0L;
            
            var zdo = nview.GetZDO();
            if (zdo == null) return 0L;
            
            var uid = zdo.m_uid;
            if (ControlMap.TryGetValue(uid, out long foundController))
            {
                // One shared timestamp throttles both log branches, so at most one lookup line is
                // written every 2 seconds across all ships.
                if (NjordConfig.Debug_Enable.Value && NjordConfig.Debug_AuthControl.Value &&
                    Time.time - _lastLookupLogTime >= LOOKUP_LOG_INTERVAL)
                {
                    NjordDebug.Debug($"[Tracker] Lookup: {ship.name} ({zdo.m_uid}) → controller={foundController}");
                    _lastLookupLogTime = Time.time;
                }
                return foundController;
            }

            if (NjordConfig.Debug_Enable.Value && NjordConfig.Debug_AuthControl.Value &&
                Time.time - _lastLookupLogTime >= LOOKUP_LOG_INTERVAL)
            {
                NjordDebug.Debug($"[Tracker] Lookup: {ship.name} ({zdo.m_uid}) → no entry");
                _lastLookupLogTime = Time.time;
            }
            return 0L;
        }

        // ===================================================================
        // HELPER: Check if LOCAL client player has authority
        //   Prunes vanished ships and verifies captain status.
        // ===================================================================
        private static bool LocalPlayerHasControl()
        {
            if (Player.m_localPlayer == null) return false;
            
            long localId = Player.m_localPlayer.GetPlayerID();
            // An ID of 0 is the "no controller" value in ControlMap, so it must not be matched
            // against entries.
            if (localId == 0L) return false;

            // Prune ghosts before checking ownership
            PruneVanishedShips();
            
            // True if the local player controls any ship, not one specific ship.
            foreach (var kvp in ControlMap)
            {
                if (kvp.Value == localId)
                {
                    if (NjordConfig.Debug_Enable.Value && NjordConfig.Debug_AuthControl.Value)
                        NjordDebug.Debug($"[Tracker] LocalPlayerHasControl → TRUE (ship {kvp.Key})");
                    return true;
                }
            }
            
            // If local player no longer owns any ship, ensure no stale CurrentController remains
            if (CurrentController == localId)
            {
                // Resets CurrentController only when it still names the local player, leaving
                // another controller's value untouched.
                CurrentController = 0L;
            }
            
            if (NjordConfig.Debug_Enable.Value && NjordConfig.Debug_AuthControl.Value)
                NjordDebug.Debug($"[Tracker] LocalPlayerHasControl → FALSE");
            return false;
        }

        // ===================================================================
        // HUD STATE RECALCULATION
        // ===================================================================
        private static void RecalculateHudState()
        {
            bool hasPlayer  = Player.m_localPlayer != null;
            // Evaluated even when there is no player; it then returns false, and every
            // recalculation also prunes vanished ships.
            bool hasControl = LocalPlayerHasControl();
            bool hudEnabled = Plugin.HudEnabledByUser.Value;

            bool shouldShow = hasPlayer && hasControl && hudEnabled;
            // Logs only on an actual transition, so repeated recalculations with an unchanged
            // result stay silent.
            if (ShouldShowHud != shouldShow && NjordConfig.Debug_Enable.Value && NjordConfig.Debug_AuthControl.Value)
                NjordDebug.Debug($"[Tracker] HUD state changed → {shouldShow}  " +
                    $"(hasPlayer={hasPlayer}, hasControl={hasControl}, hudEnabled={hudEnabled})");
            ShouldShowHud = shouldShow;
        }

        // ===================================================================
        // CONTROL SETTERS
        // ===================================================================
        public static void SetControl(Ship ship, long playerID)
        {
            if (ship == null) return;
            var nview = ship.GetComponent<ZNetView>();
            if (nview == null || !nview.IsValid()) return;
            
            var zdo = nview.GetZDO();
            if (zdo == null) return;

            // Assignment overwrites any existing controller for this ship, so a handoff needs no
            // ClearControl first.
            var uid = zdo.m_uid;
            
            // Store mapping
            ControlMap[uid] = playerID;
            
            // Update local client's display state; another player's helm leaves it as it is
            if (playerID == (Player.m_localPlayer?.GetPlayerID() ?? 0L)) CurrentController = playerID;
            
            // Clear out any old UI errors on successful handoff
            Njord.Core.Njord_Telemetry.ClearErrors();
            
            // Telemetry errors are cleared before this log. The HUD is then recalculated so
            // ShouldShowHud reflects the new owner at once.
            if (NjordConfig.Debug_Enable.Value && NjordConfig.Debug_AuthControl.Value)
                NjordDebug.Debug($"[Tracker] SetControl: ship={ship.name} ({uid}) → player={playerID}");
            RecalculateHudState();
        }

        public static void ClearControl(Ship ship)
        {
            if (ship == null) return;
            var nview = ship.GetComponent<ZNetView>();
            if (nview == null || !nview.IsValid()) return;
            
            var zdo = nview.GetZDO();
            if (zdo == null) return;
            
            var uid = zdo.m_uid;
            
            // Remove from map
            ControlMap.Remove(uid, out long wasController);
            
            // Clean up the wind angle cache immediately
            WindAngleMap.Remove(uid);
            
            long localId = Player.m_localPlayer?.GetPlayerID() ?? 0L;
            // Both checks are needed: CurrentController is reset only when the local player was
            // the one steering this particular ship.
            if (localId == CurrentController && wasController == localId)
            {
                if (NjordConfig.Debug_Enable.Value && NjordConfig.Debug_AuthControl.Value)
                    NjordDebug.Debug($"[Tracker] ClearControl: local player lost control of {ship.name} ({uid})");
                CurrentController = 0L;
            }
            else
            {
                if (NjordConfig.Debug_Enable.Value && NjordConfig.Debug_AuthControl.Value)
                    NjordDebug.Debug($"[Tracker] ClearControl: removed entry for {ship.name} ({uid}), local player unaffected");
            }
            
            RecalculateHudState();
        }

        /// <summary>
        /// Updates the current controller and drives the SteeringGateReady countdown.
        /// </summary>
        public static void UpdateController(long controller, float dt)
        {
            // Reads the lookup throttle timestamp without updating it, so this line appears only
            // when no lookup has logged in the last 2 seconds.
            if (NjordConfig.Debug_Enable.Value && NjordConfig.Debug_AuthControl.Value &&
                Time.time - _lastLookupLogTime >= LOOKUP_LOG_INTERVAL)
            {
                NjordDebug.Debug($"[AuthoritySync] UpdateController: controller={controller}, dt={dt:F4}");
            }

            long localId = Player.m_localPlayer != null ? Player.m_localPlayer.GetPlayerID() : 0L;

            // CurrentController takes only 0L or the local player's ID; another player's ID leaves
            // the previous value in place.
            if (controller == 0L || (localId != 0L && controller == localId))
            {
                CurrentController = controller;
            }

            if (controller != 0L)
            {
                // The timer accumulates per call while any controller is present, e.g. with dt 0.1
                // it reaches 0.3 after three calls (still closed) and 0.4 after four, opening the
                // gate. It keeps growing afterwards.
                ReadyTimer += dt;
                if (ReadyTimer >= READY_DELAY)
                    SteeringGateReady = true;
            }
            else
            {
                // A zero controller resets both at once, so the next non-zero controller must wait
                // the full READY_DELAY again.
                ReadyTimer          = 0f;
                SteeringGateReady   = false;
            }

            RecalculateHudState();
        }
    }
}
