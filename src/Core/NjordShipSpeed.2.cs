namespace Njord.Core
{
    /// <summary>
    /// The configured max speed of a ship based on its prefab, scaled by the ship's tier.
    /// </summary>
    public static class NjordShipSpeed
    {
        /// <summary>
        /// Lowercased so the substring checks below ignore case.
        /// </summary>
        private static string CleanName(Ship ship)
        {
            if (ship == null) return "unknown";
            string n = ship.name;
            if (string.IsNullOrEmpty(n)) n = ship.gameObject.name;
            return n.Replace("(Clone)", "").Trim().ToLowerInvariant();
        }

        public static float GetMaxSpeedForShip(Ship ship)
        {
            float baseSpeed = GetBaseMaxSpeedForShip(ship);
            // Unknown hulls return before the tier factor, so an uncapped ship stays 0 at every
            // tier.
            if (baseSpeed <= 0.0f) return 0.0f; // unknown hull (a modded ship): no configured cap, nothing to scale

            // Scale by the ship's Njord tier.
            baseSpeed *= NjordShipTier.SpeedFactor(ship);

            // Catches a tier factor that is zero, negative or non-finite, so callers only ever see
            // a positive cap or 0.
            if (baseSpeed <= 0.0f || float.IsNaN(baseSpeed) || float.IsInfinity(baseSpeed)) return 0.0f;
            return baseSpeed;
        }

        /// <summary>The configured cap for this hull, without the tier factor. 0 for unknown hulls.
        /// Callers that display or compare the configured limit read this; GetMaxSpeedForShip() gives
        /// the tier-scaled number.</summary>
        public static float GetBaseMaxSpeedForShip(Ship ship)
        {
            if (ship == null) return 0.0f;
            string name = CleanName(ship);

            float baseSpeed = 0.0f;

            // The branch order matters: more specific names are checked first.
            if (name.Contains("raft"))
                baseSpeed = NjordConfig.MaxSpeed_Raft.Value;
            else if (name.Contains("karve"))
                baseSpeed = NjordConfig.MaxSpeed_Karve.Value;
            else if (name.Contains("vikingship_ashlands") || name.Contains("drakkar"))
                baseSpeed = NjordConfig.MaxSpeed_Drakkar.Value;
            else if (name.Contains("vikingship") || name.Contains("longship"))
                baseSpeed = NjordConfig.MaxSpeed_Longship.Value;

            // Hulls added by OdinShip and OdinShipPlus.
            if (Plugin.OdinShipDetected || Plugin.OdinShipPlusDetected)
            {
                if (name.Contains("mercantship"))
                    baseSpeed = NjordConfig.MaxSpeed_MercantShip.Value;
                else if (name.Contains("bigcargoship"))
                    baseSpeed = NjordConfig.MaxSpeed_BigCargoShip.Value;
                else if (name.Contains("cargoship"))
                    baseSpeed = NjordConfig.MaxSpeed_CargoShip.Value;
                else if (name.Contains("doublerowingcanoe"))
                    baseSpeed = NjordConfig.MaxSpeed_DoubleRowingCanoe.Value;
                else if (name.Contains("rowingcanoe"))
                    baseSpeed = NjordConfig.MaxSpeed_RowingCanoe.Value;
                else if (name.Contains("littleboat"))
                    baseSpeed = NjordConfig.MaxSpeed_LittleBoat.Value;
                else if (name.Contains("warship"))
                    baseSpeed = NjordConfig.MaxSpeed_WarShip.Value;
            }

            // Runs last and overrides any earlier match. "hugecargoship" contains "cargoship", so
            // the Plus cap wins. "fastshipskuldelev" is tested before "skuldelev".
            if (Plugin.OdinShipPlusDetected)
            {
                if (name.Contains("cargocaravel"))
                    baseSpeed = NjordConfig.MaxSpeed_CargoCaravel.Value;
                else if (name.Contains("hugecargoship"))
                    baseSpeed = NjordConfig.MaxSpeed_HugeCargoShip.Value;
                else if (name.Contains("cargoanimalship"))
                    baseSpeed = NjordConfig.MaxSpeed_CargoAnimalShip.Value;
                else if (name.Contains("herculeship"))
                    baseSpeed = NjordConfig.MaxSpeed_HerculeShip.Value;
                else if (name.Contains("fastshipskuldelev"))
                    baseSpeed = NjordConfig.MaxSpeed_FastShipSkuldelev.Value;
                else if (name.Contains("skuldelev"))
                    baseSpeed = NjordConfig.MaxSpeed_Skuldelev.Value;
                else if (name.Contains("tauruswarship"))
                    baseSpeed = NjordConfig.MaxSpeed_TaurusWarShip.Value;
                else if (name.Contains("goblinship"))
                    baseSpeed = NjordConfig.MaxSpeed_GoblinShip.Value;
            }

            // A config value of 0 or less disables the cap for that hull.
            if (baseSpeed <= 0.0f || float.IsNaN(baseSpeed) || float.IsInfinity(baseSpeed))
                return 0.0f;

            return baseSpeed;
        }
    }
}
