/*
 * Works out how fast a ship may be driven, from configured per-hull maximums. The hull's name is
 * lowercased with the clone suffix removed, then matched by substring against known hull names to
 * pick a config value. Modded hull names are tried only when the matching plugin flags are set,
 * and a later match replaces an earlier one. GetMaxSpeedForShip then scales that base by the refit
 * tier's speed factor and the cargo factor. Any non-positive or non-finite result comes back as 0,
 * which callers read as "no speed for this hull".
 */
using System;
using UnityEngine;

namespace Njord.Core
{
    public static class NjordShipSpeed
    {
        /// <summary>
        /// Uses the component's name, or the GameObject's when that is empty, so
        /// "VikingShip_Ashlands(Clone)" becomes "vikingship_ashlands".
        /// </summary>
        static string CleanName(Ship ship)
        {
            if (ship == null) return "unknown";
            string rawName = ship.name;
            if (string.IsNullOrEmpty(rawName)) rawName = ship.gameObject.name;
            return rawName.Replace("(Clone)", "").Trim().ToLowerInvariant();
        }

        /// <summary>
        /// The speed this hull may be propelled at this moment: its own maximum
        /// (<see cref="GetBaseMaxSpeedForShip"/>) times its refit tier's factor
        /// (<see cref="NjordShipTier"/>) times its cargo factor
        /// (<see cref="NjordKnarr.CargoSpeedFactor"/>).
        ///
        /// Returns 0f if the hull is not recognized, leaving vanilla maxSpeed in place.
        /// </summary>
        public static float GetMaxSpeedForShip(Ship ship)
        {
            float maxSpeed = GetBaseMaxSpeedForShip(ship);
            // An unrecognised hull stops here, so the tier and cargo factors can never give it a
            // speed.
            if (maxSpeed <= 0f) return 0f;

            maxSpeed *= NjordShipTier.SpeedFactor(ship);
            maxSpeed *= NjordKnarr.CargoSpeedFactor(ship);

            // Guards the product, not just the base. For example, base 10 × tier 1.2 × cargo 0.8
            // gives 9.6, while a NaN factor gives 0.
            if (maxSpeed <= 0f || float.IsNaN(maxSpeed) || float.IsInfinity(maxSpeed)) return 0f;
            return maxSpeed;
        }

        /// <summary>The hull's own maximum, before any refit: the config value for the recognised hull.</summary>
        public static float GetBaseMaxSpeedForShip(Ship ship)
        {
            if (ship == null) return 0f;

            string cleanName = CleanName(ship);
            float configured = 0f;

            // Order matters: "vikingship_ashlands" also contains "vikingship", so the drakkar test
            // must come before the longship test.
            if      (cleanName.Contains("trailership"))            configured = NjordConfig.MaxSpeed_Knarr.Value;
            else if (cleanName.Contains("raft"))                   configured = NjordConfig.MaxSpeed_Raft.Value;
            else if (cleanName.Contains("karve"))                  configured = NjordConfig.MaxSpeed_Karve.Value;
            else if (cleanName.Contains("vikingship_ashlands") ||
                     cleanName.Contains("drakkar"))                configured = NjordConfig.MaxSpeed_Drakkar.Value;
            else if (cleanName.Contains("vikingship") ||
                     cleanName.Contains("longship"))               configured = NjordConfig.MaxSpeed_Longship.Value;

            // Fallback for recognized modded ship hulls.
            if (Plugin.OdinShipDetected || Plugin.OdinShipPlusDetected)
            {
                // A longer name is tested before a shorter one it contains: "bigcargoship" before
                // "cargoship", and "doublerowingcanoe" before "rowingcanoe". A match here
                // overrides any value set by the chain above.
                if      (cleanName.Contains("mercantship"))            configured = NjordConfig.MaxSpeed_MercantShip.Value;
                else if (cleanName.Contains("bigcargoship"))           configured = NjordConfig.MaxSpeed_BigCargoShip.Value;
                else if (cleanName.Contains("cargoship"))              configured = NjordConfig.MaxSpeed_CargoShip.Value;
                else if (cleanName.Contains("doublerowingcanoe"))       configured = NjordConfig.MaxSpeed_DoubleRowingCanoe.Value;
                else if (cleanName.Contains("rowingcanoe"))             configured = NjordConfig.MaxSpeed_RowingCanoe.Value;
                else if (cleanName.Contains("littleboat"))              configured = NjordConfig.MaxSpeed_LittleBoat.Value;
                else if (cleanName.Contains("warship"))                 configured = NjordConfig.MaxSpeed_WarShip.Value;
            }

            // Runs after the block above, so with both mods "hugecargoship" first matches
            // "cargoship" there and is then given its own value here. Likewise "tauruswarship"
            // replaces the "warship" match.
            if (Plugin.OdinShipPlusDetected)
            {
                if      (cleanName.Contains("cargocaravel"))       configured = NjordConfig.MaxSpeed_CargoCaravel.Value;
                else if (cleanName.Contains("hugecargoship"))      configured = NjordConfig.MaxSpeed_HugeCargoShip.Value;
                else if (cleanName.Contains("cargoanimalship"))    configured = NjordConfig.MaxSpeed_CargoAnimalShip.Value;
                else if (cleanName.Contains("herculeship"))        configured = NjordConfig.MaxSpeed_HerculeShip.Value;
                else if (cleanName.Contains("fastshipskuldelev"))  configured = NjordConfig.MaxSpeed_FastShipSkuldelev.Value;
                else if (cleanName.Contains("skuldelev"))          configured = NjordConfig.MaxSpeed_Skuldelev.Value;
                else if (cleanName.Contains("tauruswarship"))      configured = NjordConfig.MaxSpeed_TaurusWarShip.Value;
                else if (cleanName.Contains("goblinship"))         configured = NjordConfig.MaxSpeed_GoblinShip.Value;
            }

            // A zero, negative or non-finite config value is treated as unrecognised.
            if (configured <= 0f || float.IsNaN(configured) || float.IsInfinity(configured)) return 0f;
            return configured;
        }
    }
}
