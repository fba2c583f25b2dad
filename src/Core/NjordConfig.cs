/*
 * Declares Njord's settings as static entries that are written to the plugin's BepInEx config file
 * and shared from server to clients through one ServerSync instance. Bind fills every field in one
 * pass, and each value goes through the private config helper. That helper binds the BepInEx
 * entry, registers it with the shared configSync and marks whether it is synchronized. Before Bind
 * runs, every field is null. Bind needs Plugin.Instance and the two OdinShip detection flags to be
 * set first, and the speed fields for sections 7 and 8 stay null when the flags that gate them are
 * false.
 */
using System;
using BepInEx.Configuration;
using ServerSync;
using UnityEngine;

namespace Njord.Core
{
    /// <summary>
    /// Static holder, so every reader sees the same entry objects. The null! initialisers only
    /// silence nullable warnings: a field read before Bind has run is still null.
    /// </summary>
    public static class NjordConfig
    {
        /// <summary>
        /// The one ServerSync instance that owns every entry registered below. ServerSync matches
        /// this mod's settings between peers by this identifier string, so server and clients must
        /// use the same one. CurrentVersion and MinimumRequiredVersion hold the same string, so
        /// ServerSync's version check asks peers for at least this version.
        /// </summary>
        private static readonly ConfigSync configSync = new("weldevex.njord")
            { DisplayName = "Njord", CurrentVersion = "2.1.0", MinimumRequiredVersion = "2.1.0" };

        // Allow server admins to lock the config.
        // This way you don't need to modify the source code.
        public static SyncedConfigEntry<bool> ServerConfigLocked = null!;

        /// <summary>
        /// Wind settings. Bind always assigns them, so after Bind they are never null.
        /// </summary>
        public static SyncedConfigEntry<bool> Wind_SystemEnable = null!;
        public static SyncedConfigEntry<bool> Wind_AlwaysFull = null!;
        public static SyncedConfigEntry<bool> Wind_NoDeadZone = null!;
        public static SyncedConfigEntry<bool> Wind_BlendToFull = null!;
        public static SyncedConfigEntry<float> Wind_BlendRate = null!;
        public static SyncedConfigEntry<float> Wind_GracePeriodDelay = null!;

        /// <summary>
        /// The steering entry is held to 0.1–10, so rudder steering cannot be multiplied by zero.
        /// </summary>
        public static SyncedConfigEntry<float> SteeringMultiplier = null!;

        /// <summary>
        /// These acceleration values and the sail forces below have no unit stated here. Only the
        /// value ranges given in Bind bound them.
        /// </summary>
        public static SyncedConfigEntry<float> AccelerationMultiplier = null!;
        public static SyncedConfigEntry<float> BaseForwardForce = null!;
        public static SyncedConfigEntry<float> BaseReverseForce = null!;

        public static SyncedConfigEntry<float> SailForwardForce = null!;
        public static SyncedConfigEntry<float> HalfSailForce = null!;
        public static SyncedConfigEntry<float> FullSailForce = null!;
        public static SyncedConfigEntry<float> ReverseKick = null!;

        /// <summary>
        /// Speed caps in metres per second for the four hulls that Bind always binds.
        /// </summary>
        public static SyncedConfigEntry<float> MaxSpeed_Raft = null!;
        public static SyncedConfigEntry<float> MaxSpeed_Karve = null!;
        public static SyncedConfigEntry<float> MaxSpeed_Longship = null!;
        public static SyncedConfigEntry<float> MaxSpeed_Drakkar = null!;

        /// <summary>
        /// Bound only when Plugin.OdinShipDetected or Plugin.OdinShipPlusDetected is true at the
        /// moment Bind runs. Otherwise they stay null, so a reader must test the same flags or test
        /// for null.
        /// </summary>
        public static SyncedConfigEntry<float> MaxSpeed_MercantShip = null!;
        public static SyncedConfigEntry<float> MaxSpeed_CargoShip = null!;
        public static SyncedConfigEntry<float> MaxSpeed_BigCargoShip = null!;
        public static SyncedConfigEntry<float> MaxSpeed_RowingCanoe = null!;
        public static SyncedConfigEntry<float> MaxSpeed_DoubleRowingCanoe = null!;
        public static SyncedConfigEntry<float> MaxSpeed_LittleBoat = null!;
        public static SyncedConfigEntry<float> MaxSpeed_WarShip = null!;

        /// <summary>
        /// Bound only when Plugin.OdinShipPlusDetected is true at the moment Bind runs, and null
        /// otherwise.
        /// </summary>
        public static SyncedConfigEntry<float> MaxSpeed_CargoCaravel = null!;
        public static SyncedConfigEntry<float> MaxSpeed_HugeCargoShip = null!;
        public static SyncedConfigEntry<float> MaxSpeed_CargoAnimalShip = null!;
        public static SyncedConfigEntry<float> MaxSpeed_HerculeShip = null!;
        public static SyncedConfigEntry<float> MaxSpeed_Skuldelev = null!;
        public static SyncedConfigEntry<float> MaxSpeed_TaurusWarShip = null!;
        public static SyncedConfigEntry<float> MaxSpeed_FastShipSkuldelev = null!;
        public static SyncedConfigEntry<float> MaxSpeed_GoblinShip = null!;

        /// <summary>
        /// VFX_Color holds a UnityEngine.Color, so the value stored in the file is a colour, not a
        /// number or a string.
        /// </summary>
        public static SyncedConfigEntry<bool> VFX_Enable = null!;
        public static SyncedConfigEntry<Color> VFX_Color = null!;

        /// <summary>
        /// Export settings. The two intervals are separate, so the file write and the world census
        /// can run at different rates.
        /// </summary>
        public static SyncedConfigEntry<bool> Altetec_Enable = null!;
        public static SyncedConfigEntry<float> Altetec_WriteInterval = null!;
        public static SyncedConfigEntry<float> Altetec_CensusInterval = null!;
        public static SyncedConfigEntry<float> Altetec_MinSpeed = null!;
        public static SyncedConfigEntry<bool> Altetec_Sailors_Enable = null!;
        public static SyncedConfigEntry<float> Altetec_RowBudget = null!;

        /// <summary>
        /// Each cost string here uses the PREFAB:AMOUNT, comma-separated format spelled out in the
        /// entry descriptions. This file stores them as text and does not parse them.
        /// </summary>
        public static SyncedConfigEntry<bool> Vendor_Enable = null!;
        public static SyncedConfigEntry<bool> Vendor_AutoPlace = null!;
        public static SyncedConfigEntry<string> Vendor_Name = null!;
        public static SyncedConfigEntry<string> Vendor_HullList = null!;
        public static SyncedConfigEntry<bool> Vendor_FirstBoat_Enable = null!;
        public static SyncedConfigEntry<string> Vendor_FirstBoat_Hull = null!;
        public static SyncedConfigEntry<string> Vendor_Cost_Default = null!;
        public static SyncedConfigEntry<string> Vendor_Cost_Raft = null!;
        public static SyncedConfigEntry<string> Vendor_Cost_Karve = null!;
        public static SyncedConfigEntry<string> Vendor_Cost_Longship = null!;
        public static SyncedConfigEntry<string> Vendor_Cost_Drakkar = null!;

        /// <summary>
        /// Upgrade_Tier2 to Upgrade_Tier4 are KEY:VALUE strings. Upgrade_CostMultiplier is a list
        /// of three numbers, one for each of those tiers in order.
        /// </summary>
        public static SyncedConfigEntry<bool> Upgrade_Enable = null!;
        public static SyncedConfigEntry<int> Upgrade_MaxTier = null!;
        public static SyncedConfigEntry<string> Upgrade_Tier2 = null!;
        public static SyncedConfigEntry<string> Upgrade_Tier3 = null!;
        public static SyncedConfigEntry<string> Upgrade_Tier4 = null!;
        public static SyncedConfigEntry<string> Upgrade_CostMultiplier = null!;

        /// <summary>
        /// Every field from here to Trade_SellRadius is bound under the "14 - Knarr" group. That
        /// includes Vendor_Cost_Knarr, MaxSpeed_Knarr and the shop and trade switches.
        /// </summary>
        public static SyncedConfigEntry<bool> Knarr_Enable = null!;
        public static SyncedConfigEntry<string> Knarr_Name = null!;
        public static SyncedConfigEntry<string> Knarr_Recipe = null!;
        public static SyncedConfigEntry<string> Vendor_Cost_Knarr = null!;
        public static SyncedConfigEntry<float> MaxSpeed_Knarr = null!;
        public static SyncedConfigEntry<float> Knarr_Mass = null!;
        public static SyncedConfigEntry<int> Knarr_HoldWidth = null!;
        public static SyncedConfigEntry<int> Knarr_HoldHeight = null!;
        public static SyncedConfigEntry<float> Knarr_CargoLightKg = null!;
        public static SyncedConfigEntry<float> Knarr_CargoHeavyKg = null!;
        public static SyncedConfigEntry<float> Knarr_CargoHeavySpeed = null!;
        /// <summary>
        /// The shop and trade switches are separate entries, so either one can be turned off
        /// without the other.
        /// </summary>
        public static SyncedConfigEntry<bool> Shop_Enable = null!;
        public static SyncedConfigEntry<bool> Trade_Enable = null!;
        public static SyncedConfigEntry<int> Trade_GoodsPrice = null!;
        public static SyncedConfigEntry<float> Trade_FloorMultiplier = null!;
        public static SyncedConfigEntry<float> Trade_PerKm = null!;
        public static SyncedConfigEntry<float> Trade_CapMultiplier = null!;
        public static SyncedConfigEntry<float> Trade_SellRadius = null!;

        public static SyncedConfigEntry<bool> Capsize_AutoRight = null!;
        public static SyncedConfigEntry<float> Capsize_PanicSeconds = null!;

        public static SyncedConfigEntry<bool> BoatRepair_Enable = null!;
        public static SyncedConfigEntry<float> BoatRepair_Interval = null!;
        public static SyncedConfigEntry<float> BoatRepair_PlayerRadius = null!;

        public static SyncedConfigEntry<bool> Tames_Enable = null!;
        public static SyncedConfigEntry<bool> Tames_DeckKeeping = null!;
        public static SyncedConfigEntry<float> Tames_TransferRange = null!;

        /// <summary>
        /// Debug entries are bound with synchronizedSetting false. Each machine reads its own file
        /// for them.
        /// </summary>
        public static SyncedConfigEntry<bool> Debug_Enable = null!;
        public static SyncedConfigEntry<bool> Debug_PhysicsWind = null!;
        public static SyncedConfigEntry<bool> Debug_AuthControl = null!;
        public static SyncedConfigEntry<bool> Debug_Shipwright = null!;

        // Shorthand helpers for config file grouping.
        private static SyncedConfigEntry<T> config<T>(string group, string name, T value, ConfigDescription description, bool synchronizedSetting = true)
        {
            // BepInEx's Bind returns an entry holding the value already in the config file for
            // this group and name, or the given default when the file has none.
            ConfigEntry<T> configEntry = Njord.Plugin.Instance.Config.Bind(group, name, value, description);
            // Registering the entry lets ServerSync put the server's value over the local one
            // while connected, for entries that are synchronized.
            SyncedConfigEntry<T> syncedConfigEntry = configSync.AddConfigEntry(configEntry);
            // False keeps the entry local to each machine. In Bind only the Debug entries pass
            // false.
            syncedConfigEntry.SynchronizedConfig = synchronizedSetting;
            return syncedConfigEntry;
        }

        /// <summary>
        /// Overload for entries whose description is plain text. These entries get no
        /// acceptable-value range, so any value of their type is accepted.
        /// </summary>
        private static SyncedConfigEntry<T> config<T>(string group, string name, T value, string description, bool synchronizedSetting = true)
        {
            // Wraps the text in a ConfigDescription with no acceptable values, then defers to the
            // first overload, so both paths register with configSync the same way.
            return config(group, name, value, new ConfigDescription(description), synchronizedSetting);
        }

        /// <summary>
        /// Creates every entry. It must run after Plugin.Instance exists, because the helper
        /// dereferences Plugin.Instance.Config. It must also run after the OdinShip flags are set,
        /// because they are read only once here to decide whether sections 7 and 8 are bound at
        /// all.
        /// </summary>
        public static void Bind()
        {
            // The lock defaults to true and is itself synchronized, so clients get the server's
            // lock state.
            ServerConfigLocked = config("1 - General", "Lock Configuration", true, "If on, the configuration is locked and can be changed by server admins only.", true);
            // ServerSync takes the underlying BepInEx entry (SourceConfig) as the lock switch, not
            // the synced wrapper. The return value is discarded because the field already holds
            // the synced entry.
            _ = configSync.AddLockingConfigEntry(ServerConfigLocked.SourceConfig);

            // Appended to the descriptions of many ranged entries. The leading newline puts it on
            // its own line in the description text. Upgrade_MaxTier, the Knarr hull and cargo
            // values, the Trade values and Tames_TransferRange do not get it.
            string warning = "\nNote: This value is safely clamped at runtime to protect against NaN, Infinity, and out-of-bounds inputs breaking physics.";

            // --- 2 - Wind System ---
            Wind_SystemEnable = config("2 - Wind System", "Wind_SystemEnable", true, "Master switch for Njord wind physics and UI.", true);
            // Defaults to true. By its own description it overrides every other wind rule, so with
            // the defaults the two experimental switches below describe behaviour that this switch
            // sets aside.
            Wind_AlwaysFull = config("2 - Wind System", "Wind_AlwaysFull", true, "Always gives perfect tailwind, ignoring all other rules.", true);
            Wind_NoDeadZone = config("2 - Wind System", "Wind_NoDeadZone", false, "[EXPERIMENTAL] Enables nudging the wind just out of the dead zone (to the 130° edge).", true);
            Wind_BlendToFull = config("2 - Wind System", "Wind_BlendToFull", false, "[EXPERIMENTAL] Enables nudging the wind from the crosswind line to the perfect tailwind line.", true);
            // Measured in degrees per second. At the default of 30, swinging the wind through 90°
            // takes 3 s and through 180° takes 6 s. The range lets the rate go down to 0.
            Wind_BlendRate = config("2 - Wind System", "Wind_BlendRate", 30.0f, new ConfigDescription(
                $"How fast the wind adjusts (degrees per second). [Range: 0f - 180f].{warning}",
                new AcceptableValueRange<float>(0f, 180f)), true);
            // Seconds of delay, 2.5 by default, held to 0–60.
            Wind_GracePeriodDelay = config("2 - Wind System", "Wind_GracePeriodDelay", 2.5f, new ConfigDescription(
                $"Delay in seconds before the wind system starts assisting. [Range: 0f - 60f].{warning}",
                new AcceptableValueRange<float>(0f, 60f)), true);

            // --- 3 - Steering ---
            SteeringMultiplier = config("3 - Steering", "SteeringMultiplier", 1.85f, new ConfigDescription(
                $"Multiplier applied to rudder steering. [Range: 0.1f - 10f].{warning}",
                new AcceptableValueRange<float>(0.1f, 10f)), true);

            // --- 4 - Acceleration ---
            AccelerationMultiplier = config("4 - Acceleration", "AccelerationMultiplier", 2.2f, new ConfigDescription(
                $"Acceleration multiplier. [Range: 0.1f - 10f].{warning}",
                new AcceptableValueRange<float>(0.1f, 10f)), true);
            // The forward force defaults to 0.85 and the reverse force to 0.2. Both may be set to
            // 0.
            BaseForwardForce = config("4 - Acceleration", "BaseForwardForce", 0.85f, new ConfigDescription(
                $"Base forward force. [Range: 0f - 10f].{warning}",
                new AcceptableValueRange<float>(0f, 10f)), true);
            BaseReverseForce = config("4 - Acceleration", "BaseReverseForce", 0.2f, new ConfigDescription(
                $"Base reverse force. [Range: 0f - 10f].{warning}",
                new AcceptableValueRange<float>(0f, 10f)), true);

            // --- 5 - Sails ---
            SailForwardForce = config("5 - Sails", "SailForwardForce", 0.3f, new ConfigDescription(
                $"Forward force when sails are down. [Range: 0f - 10f].{warning}",
                new AcceptableValueRange<float>(0f, 10f)), true);
            // The defaults rise with sail setting: 0.3 with sails down, 1.2 at half sail and 4.2
            // at full sail. Only the full-sail force may go above 10, up to 20.
            HalfSailForce = config("5 - Sails", "HalfSailForce", 1.2f, new ConfigDescription(
                $"Forward force at half sail. [Range: 0f - 10f].{warning}",
                new AcceptableValueRange<float>(0f, 10f)), true);
            FullSailForce = config("5 - Sails", "FullSailForce", 4.2f, new ConfigDescription(
                $"Forward force at full sail. [Range: 0f - 20f].{warning}",
                new AcceptableValueRange<float>(0f, 20f)), true);
            // A multiplier defaulting to 1.8, held to 0–10 like the other sail values except full
            // sail.
            ReverseKick = config("5 - Sails", "ReverseKick", 1.8f, new ConfigDescription(
                $"Reverse kick multiplier. [Range: 0f - 10f].{warning}",
                new AcceptableValueRange<float>(0f, 10f)), true);

            // --- 6 - Cap ---
            MaxSpeed_Raft = config("6 - Speed Limits", "MaxSpeed_Raft", 7f, new ConfigDescription(
                $"Absolute max speed for the Raft (m/s). [Range: 1f - 100f].{warning}",
                new AcceptableValueRange<float>(1f, 100f)), true);
            // The caps default to Raft 7, Karve 16.8, Longship 26 and Drakkar 30 m/s. For example,
            // 26 m/s is 93.6 km/h. The lower bound of 1 means no cap can be set to zero.
            MaxSpeed_Karve = config("6 - Speed Limits", "MaxSpeed_Karve", 16.8f, new ConfigDescription(
                $"Absolute max speed for the Karve (m/s). [Range: 1f - 100f].{warning}",
                new AcceptableValueRange<float>(1f, 100f)), true);
            MaxSpeed_Longship = config("6 - Speed Limits", "MaxSpeed_Longship", 26f, new ConfigDescription(
                $"Absolute max speed for the Longship (m/s). [Range: 1f - 100f].{warning}",
                new AcceptableValueRange<float>(1f, 100f)), true);
            MaxSpeed_Drakkar = config("6 - Speed Limits", "MaxSpeed_Drakkar", 30f, new ConfigDescription(
                $"Absolute max speed for the Drakkar (m/s). [Range: 1f - 100f].{warning}",
                new AcceptableValueRange<float>(1f, 100f)), true);

            // The test is an OR, so a world with only OdinShipPlus detected also binds this
            // section 7 group.
            if (Njord.Plugin.OdinShipDetected || Njord.Plugin.OdinShipPlusDetected)
            {
                // Seven OdinShip hulls are bound in this block, each held to 1–100 m/s like the
                // vanilla caps.
                MaxSpeed_MercantShip = config("7 - OdinShip Speed Limits", "MaxSpeed_MercantShip", 22f, new ConfigDescription(
                    $"Max speed for MercantShip (m/s). [Range: 1f - 100f].{warning}",
                    new AcceptableValueRange<float>(1f, 100f)), true);
                MaxSpeed_CargoShip = config("7 - OdinShip Speed Limits", "MaxSpeed_CargoShip", 20f, new ConfigDescription(
                    $"Max speed for CargoShip (m/s). [Range: 1f - 100f].{warning}",
                    new AcceptableValueRange<float>(1f, 100f)), true);
                MaxSpeed_BigCargoShip = config("7 - OdinShip Speed Limits", "MaxSpeed_BigCargoShip", 23.5f, new ConfigDescription(
                    $"Max speed for BigCargoShip (m/s). [Range: 1f - 100f].{warning}",
                    new AcceptableValueRange<float>(1f, 100f)), true);
                MaxSpeed_RowingCanoe = config("7 - OdinShip Speed Limits", "MaxSpeed_RowingCanoe", 10f, new ConfigDescription(
                    $"Max speed for RowingCanoe (m/s). [Range: 1f - 100f].{warning}",
                    new AcceptableValueRange<float>(1f, 100f)), true);
                MaxSpeed_DoubleRowingCanoe = config("7 - OdinShip Speed Limits", "MaxSpeed_DoubleRowingCanoe", 12f, new ConfigDescription(
                    $"Max speed for DoubleRowingCanoe (m/s). [Range: 1f - 100f].{warning}",
                    new AcceptableValueRange<float>(1f, 100f)), true);
                MaxSpeed_LittleBoat = config("7 - OdinShip Speed Limits", "MaxSpeed_LittleBoat", 17f, new ConfigDescription(
                    $"Max speed for LittleBoat (m/s). [Range: 1f - 100f].{warning}",
                    new AcceptableValueRange<float>(1f, 100f)), true);
                MaxSpeed_WarShip = config("7 - OdinShip Speed Limits", "MaxSpeed_WarShip", 32f, new ConfigDescription(
                    $"Max speed for WarShip (m/s). [Range: 1f - 100f].{warning}",
                    new AcceptableValueRange<float>(1f, 100f)), true);
            }

            // Only OdinShipPlus opens section 8. With it detected, both section 7 and section 8
            // exist.
            if (Njord.Plugin.OdinShipPlusDetected)
            {
                // Eight OdinShipPlus hulls are bound in this block. Their defaults run from 18 to
                // 35 m/s.
                MaxSpeed_CargoCaravel = config("8 - OdinShipPlus Speed Limits", "MaxSpeed_CargoCaravel", 22f, new ConfigDescription(
                    $"Max speed for CargoCaravel (m/s). [Range: 1f - 100f].{warning}",
                    new AcceptableValueRange<float>(1f, 100f)), true);
                MaxSpeed_HugeCargoShip = config("8 - OdinShipPlus Speed Limits", "MaxSpeed_HugeCargoShip", 18f, new ConfigDescription(
                    $"Max speed for HugeCargoShip (m/s). [Range: 1f - 100f].{warning}",
                    new AcceptableValueRange<float>(1f, 100f)), true);
                MaxSpeed_CargoAnimalShip = config("8 - OdinShipPlus Speed Limits", "MaxSpeed_CargoAnimalShip", 19f, new ConfigDescription(
                    $"Max speed for CargoAnimalShip (m/s). [Range: 1f - 100f].{warning}",
                    new AcceptableValueRange<float>(1f, 100f)), true);
                MaxSpeed_HerculeShip = config("8 - OdinShipPlus Speed Limits", "MaxSpeed_HerculeShip", 24f, new ConfigDescription(
                    $"Max speed for HerculeShip (m/s). [Range: 1f - 100f].{warning}",
                    new AcceptableValueRange<float>(1f, 100f)), true);
                MaxSpeed_Skuldelev = config("8 - OdinShipPlus Speed Limits", "MaxSpeed_Skuldelev", 28f, new ConfigDescription(
                    $"Max speed for Skuldelev (m/s). [Range: 1f - 100f].{warning}",
                    new AcceptableValueRange<float>(1f, 100f)), true);
                MaxSpeed_TaurusWarShip = config("8 - OdinShipPlus Speed Limits", "MaxSpeed_TaurusWarShip", 25f, new ConfigDescription(
                    $"Max speed for TaurusWarShip (m/s). [Range: 1f - 100f].{warning}",
                    new AcceptableValueRange<float>(1f, 100f)), true);
                MaxSpeed_FastShipSkuldelev = config("8 - OdinShipPlus Speed Limits", "MaxSpeed_FastShipSkuldelev", 35f, new ConfigDescription(
                    $"Max speed for FastShipSkuldelev (m/s). [Range: 1f - 100f].{warning}",
                    new AcceptableValueRange<float>(1f, 100f)), true);
                MaxSpeed_GoblinShip = config("8 - OdinShipPlus Speed Limits", "MaxSpeed_GoblinShip", 18f, new ConfigDescription(
                    $"Max speed for GoblinShip (m/s). [Range: 1f - 100f].{warning}",
                    new AcceptableValueRange<float>(1f, 100f)), true);
            }

            // --- 9 - VFX ---
            VFX_Enable = config("9 - VFX", "VFX_Enable", true, "Enable rune VFX.", true);
            // The default colour is RGBA (0.3, 0.6, 1, 1). The alpha of 1 makes it fully opaque.
            VFX_Color = config("9 - VFX", "VFX_Color", new Color(0.3f, 0.6f, 1f, 1f), "Rune VFX color.", true);

            // --- 10 - Debug ---
            Debug_Enable = config("10 - Debug", "Debug_Enable", false, "Master switch to enable Njord debug logs.", false);
            // Not synchronized. Turning logs on in the server's file does not turn them on for
            // connected players, and the reverse holds too.
            Debug_PhysicsWind = config("10 - Debug", "Debug_PhysicsWind", false, "Enable logging for Wind calculations and Physics.", false);
            Debug_AuthControl = config("10 - Debug", "Debug_AuthControl", false, "Enable logging for ship ownership and control.", false);
            Debug_Shipwright = config("10 - Debug", "Debug_Shipwright", false, "Enable logging for the Harbourmaster, the shipyard and hull tiers.", false);

            // --- 11 - AlteTec Export ---
            Altetec_Enable = config("11 - AlteTec Export", "Altetec_Enable", false, "Write boat counts and top-speed records to BepInEx/config/Njord/altetec_boats.json for AlteTec to read. Server-side file; clients only sample and report.", true);
            // The file is rewritten at most once every 60 s by default, with a range of 5–3600 s.
            Altetec_WriteInterval = config("11 - AlteTec Export", "Altetec_WriteInterval", 60f, new ConfigDescription(
                $"How often the server rewrites the export file, in seconds. Only rewrites when something changed. [Range: 5f - 3600f].{warning}",
                new AcceptableValueRange<float>(5f, 3600f)), true);
            // The default of 900 s is 15 minutes. With both intervals at their defaults, one
            // census runs for every 15 write intervals. The ceiling of 86400 s is one day.
            Altetec_CensusInterval = config("11 - AlteTec Export", "Altetec_CensusInterval", 900f, new ConfigDescription(
                $"How often the server counts the boats in the world, in seconds. This sweeps every ship ZDO and is the expensive half of the export, so it runs far less often than the speed table. [Range: 60f - 86400f].{warning}",
                new AcceptableValueRange<float>(60f, 86400f)), true);
            // Defaults to 1 m/s. A value of 0 would let any sampled speed be recorded.
            Altetec_MinSpeed = config("11 - AlteTec Export", "Altetec_MinSpeed", 1f, new ConfigDescription(
                $"Speeds below this (m/s) are ignored when recording, to keep drifting hulls out of the table. [Range: 0f - 100f].{warning}",
                new AcceptableValueRange<float>(0f, 100f)), true);
            // Its description makes it depend on Altetec_Enable, so turning this on alone writes
            // nothing.
            Altetec_Sailors_Enable = config("11 - AlteTec Export", "Altetec_Sailors_Enable", true, "Also write per-player sailing stats to BepInEx/config/Njord/altetec_sailors.json (distance sailed, time at the helm, boats wrecked and christened, per-hull bests). Requires Altetec_Enable. Turn off to publish fleet data without naming individual players.", true);
            // Stored as a float although it counts characters. The default is 2600 and the range
            // is 200–100000.
            Altetec_RowBudget = config("11 - AlteTec Export", "Altetec_RowBudget", 2600f, new ConfigDescription(
                $"Rendered characters of rows per export file before it rolls over into a numbered continuation (_2, _3, ...). Match this to the reader's row budget. [Range: 200f - 100000f].{warning}",
                new AcceptableValueRange<float>(200f, 100000f)), true);

            // --- 12 - Shipwright ---
            Vendor_Enable = config("12 - Shipwright", "Vendor_Enable", true, "Master switch for the Harbourmaster, the shop and the first-boat grant.", true);
            // The description names the njord.harbour.place command as the manual alternative when
            // this is off.
            Vendor_AutoPlace = config("12 - Shipwright", "Vendor_AutoPlace", true, "Place the Harbourmaster automatically on the shoreline nearest the world spawn the first time a player loads that zone. Turn off to place her by hand with njord.harbour.place.", true);
            Vendor_Name = config("12 - Shipwright", "Vendor_Name", "Harbourmaster", "The name she goes by, on the hover label and at the top of her shop.", true);
            // The hulls are read as a comma-separated, ordered list of prefab names, and that
            // order is the order the hulls are sold in.
            Vendor_HullList = config("12 - Shipwright", "Vendor_HullList", "", "Comma-separated prefab names of the hulls she sells, in order. Leave empty to offer every hull registered in the world, including modded ones.", true);

            // By its description, each player gets the grant once.
            Vendor_FirstBoat_Enable = config("12 - Shipwright", "Vendor_FirstBoat_Enable", true, "Give every player one free hull, once per player, for as long as this world exists.", true);
            // Defaults to "Karve". The description requires the named prefab to carry a Ship
            // component.
            Vendor_FirstBoat_Hull = config("12 - Shipwright", "Vendor_FirstBoat_Hull", "Karve", "Prefab name of the hull given away. Must carry a Ship component.", true);

            // The fallback price for any hull with no cost entry of its own. For example,
            // "Wood:40,LeatherScraps:12" is two PREFAB:AMOUNT pairs, 40 wood and 12 leather
            // scraps.
            Vendor_Cost_Default = config("12 - Shipwright", "Vendor_Cost_Default", "Wood:60", "Cost for any hull with no entry of its own - modded hulls included. Cost as PREFAB:AMOUNT, comma separated. Example: \"FineWood:60,DeerHide:20,BronzeNail:120\".", true);
            Vendor_Cost_Raft = config("12 - Shipwright", "Vendor_Cost_Raft", "Wood:40,LeatherScraps:12", "Cost as PREFAB:AMOUNT, comma separated. Example: \"FineWood:60,DeerHide:20,BronzeNail:120\".", true);
            // Per-hull costs use the same format as the default cost. Each one replaces the
            // default cost for its own hull only.
            Vendor_Cost_Karve = config("12 - Shipwright", "Vendor_Cost_Karve", "FineWood:60,DeerHide:20,BronzeNails:80,Resin:40", "Cost as PREFAB:AMOUNT, comma separated. Example: \"FineWood:60,DeerHide:20,BronzeNail:120\".", true);
            Vendor_Cost_Longship = config("12 - Shipwright", "Vendor_Cost_Longship", "FineWood:80,ElderBark:80,IronNails:100,DeerHide:20", "Cost as PREFAB:AMOUNT, comma separated. Example: \"FineWood:60,DeerHide:20,BronzeNail:120\".", true);
            Vendor_Cost_Drakkar = config("12 - Shipwright", "Vendor_Cost_Drakkar", "FineWood:80,ElderBark:80,IronNails:100,BlackMetal:60", "Cost as PREFAB:AMOUNT, comma separated. Example: \"FineWood:60,DeerHide:20,BronzeNail:120\".", true);

            // --- 13 - Hull Upgrades ---
            Upgrade_Enable = config("13 - Hull Upgrades", "Upgrade_Enable", true, "Allow hulls to be upgraded at the Harbourmaster.", true);
            // An int held to 1–4. By its description, setting it to 1 leaves only the unupgraded
            // tier, so the three tier strings below cannot be reached.
            Upgrade_MaxTier = config("13 - Hull Upgrades", "Upgrade_MaxTier", 4, new ConfigDescription(
                "Highest tier a hull can reach. Tier 1 is an unupgraded hull. [Range: 1 - 4].",
                new AcceptableValueRange<int>(1, 4)), true);
            // The keys are speed, accel, health and cargo. Read as the description states, the
            // tier 2 speed of 1.12 takes a Longship cap of 26 to 29.12 m/s. Cargo is a count of
            // extra rows, and it is 0 here.
            Upgrade_Tier2 = config("13 - Hull Upgrades", "Upgrade_Tier2", "speed:1.12,accel:1.25,health:1.25,cargo:0", "Multipliers against the hull's base stats, as KEY:VALUE pairs. Keys: speed, accel, health, cargo.\nspeed raises the CAP. If your MaxSpeed_* values are set above what a hull can physically reach, the cap is not what is holding her back and this key does nothing - accel is what makes her faster on such a server.\naccel raises forward force. Its effect on top speed is sub-linear, because drag rises with velocity, so a large number here buys a smaller gain than it looks. Measure it rather than assuming.\ncargo is EXTRA CONTAINER ROWS, not a multiplier, and it is the one stat that can destroy items - lowering it later, or removing Njord, takes those rows away with whatever is in them. Leave cargo at 0 unless you want that risk.", true);
            // With 1.25 speed, a tier 3 Longship cap becomes 32.5 m/s. Accel rises to 1.55 and
            // health to 1.60.
            Upgrade_Tier3 = config("13 - Hull Upgrades", "Upgrade_Tier3", "speed:1.25,accel:1.55,health:1.60,cargo:0", "Multipliers against the hull's base stats, as KEY:VALUE pairs. Keys: speed, accel, health, cargo.\nspeed raises the CAP. If your MaxSpeed_* values are set above what a hull can physically reach, the cap is not what is holding her back and this key does nothing - accel is what makes her faster on such a server.\naccel raises forward force. Its effect on top speed is sub-linear, because drag rises with velocity, so a large number here buys a smaller gain than it looks. Measure it rather than assuming.\ncargo is EXTRA CONTAINER ROWS, not a multiplier, and it is the one stat that can destroy items - lowering it later, or removing Njord, takes those rows away with whatever is in them. Leave cargo at 0 unless you want that risk.", true);
            // With 1.40 speed, a tier 4 Longship cap becomes 36.4 m/s, and health doubles.
            Upgrade_Tier4 = config("13 - Hull Upgrades", "Upgrade_Tier4", "speed:1.40,accel:1.95,health:2.00,cargo:0", "Multipliers against the hull's base stats, as KEY:VALUE pairs. Keys: speed, accel, health, cargo.\nspeed raises the CAP. If your MaxSpeed_* values are set above what a hull can physically reach, the cap is not what is holding her back and this key does nothing - accel is what makes her faster on such a server.\naccel raises forward force. Its effect on top speed is sub-linear, because drag rises with velocity, so a large number here buys a smaller gain than it looks. Measure it rather than assuming.\ncargo is EXTRA CONTAINER ROWS, not a multiplier, and it is the one stat that can destroy items - lowering it later, or removing Njord, takes those rows away with whatever is in them. Leave cargo at 0 unless you want that risk.", true);
            // Three comma-separated numbers for tiers 2, 3 and 4 in order. For example, with the
            // default Raft cost of "Wood:40,LeatherScraps:12", tier 3 at ×3 costs Wood:120 and
            // LeatherScraps:36.
            Upgrade_CostMultiplier = config("13 - Hull Upgrades", "Upgrade_CostMultiplier", "2,3,4", "What each upgrade costs, as a multiple of the hull's own price, for tiers 2, 3 and 4 in order.", true);

            // --- 14 - Knarr ---
            Knarr_Enable = config("14 - Knarr", "Knarr_Enable", true, "Finish vanilla's Trailership as the Knarr (merchant ship) and put it on the hammer. Off leaves the vanilla prefab alone. Takes effect on the next world load.", true);
            // One name is used on the hammer, on the hover text and at the Harbourmaster.
            Knarr_Name = config("14 - Knarr", "Knarr_Name", "Knarr", "What the ship is called on the hammer, the hover text and the Harbourmaster's shelf.", true);
            // The hammer recipe and Vendor_Cost_Knarr have the same default text but are separate
            // entries. Changing one leaves the other as it is.
            Knarr_Recipe = config("14 - Knarr", "Knarr_Recipe", "FineWood:80,ElderBark:60,IronNails:120,LinenThread:20", "Hammer cost (built near a workbench). Cost as PREFAB:AMOUNT, comma separated. Example: \"FineWood:60,DeerHide:20,BronzeNail:120\". The default needs linen thread from the Plains: the tier after the Longship.", true);
            Vendor_Cost_Knarr = config("14 - Knarr", "Vendor_Cost_Knarr", "FineWood:80,ElderBark:60,IronNails:120,LinenThread:20", "What the Harbourmaster charges for a Knarr. Cost as PREFAB:AMOUNT, comma separated. Example: \"FineWood:60,DeerHide:20,BronzeNail:120\".", true);
            // The cap for an empty hull, 21 m/s by default. The cargo entries below describe how
            // load reduces it.
            MaxSpeed_Knarr = config("14 - Knarr", "MaxSpeed_Knarr", 21f, new ConfigDescription(
                $"Absolute max speed for an empty Knarr (m/s). [Range: 1f - 100f].{warning}",
                new AcceptableValueRange<float>(1f, 100f)), true);
            // The default of 2600 is 1.3 times the Longship's 2000 given in the description. The
            // description says the value is read at world load.
            Knarr_Mass = config("14 - Knarr", "Knarr_Mass", 2600f, new ConfigDescription(
                "Rigidbody mass of the hull (the Longship is 2000). Heavier is slower to start and to turn. Read at world load. [Range: 500f - 10000f].",
                new AcceptableValueRange<float>(500f, 10000f)), true);
            // The default hold is 8 columns by 5 rows, 40 slots, against the Longship's 6 × 3 =
            // 18.
            Knarr_HoldWidth = config("14 - Knarr", "Knarr_HoldWidth", 8, new ConfigDescription(
                "Hold columns (the Longship has 6). Lowering it later loses whatever sits in the removed columns. [Range: 1 - 8].",
                new AcceptableValueRange<int>(1, 8)), true);
            // Held to 1–8 rows, like the width.
            Knarr_HoldHeight = config("14 - Knarr", "Knarr_HoldHeight", 5, new ConfigDescription(
                "Hold rows (the Longship has 3). Lowering it later loses whatever sits in the removed rows. [Range: 1 - 8].",
                new AcceptableValueRange<int>(1, 8)), true);
            // These two weights are ranged on their own, and this file does not relate one to the
            // other. With the defaults, speed is full up to 300 kg and is lowest from 1500 kg on.
            Knarr_CargoLightKg = config("14 - Knarr", "Knarr_CargoLightKg", 300f, new ConfigDescription(
                "Cargo weight (kg) the Knarr carries at full speed. [Range: 0f - 100000f].",
                new AcceptableValueRange<float>(0f, 100000f)), true);
            Knarr_CargoHeavyKg = config("14 - Knarr", "Knarr_CargoHeavyKg", 1500f, new ConfigDescription(
                "Cargo weight (kg) at which she is slowest. [Range: 0f - 100000f].",
                new AcceptableValueRange<float>(0f, 100000f)), true);
            // The share kept at the heavy weight. With the defaults, 21 × 0.7 = 14.7 m/s for a
            // fully laden Knarr. A value of 1 means cargo never slows her.
            Knarr_CargoHeavySpeed = config("14 - Knarr", "Knarr_CargoHeavySpeed", 0.7f, new ConfigDescription(
                "Share of her top speed she keeps at Knarr_CargoHeavyKg and beyond (1 = cargo never slows her). [Range: 0.1f - 1f].",
                new AcceptableValueRange<float>(0.1f, 1f)), true);
            // By its description, the shop sells from her hold only while she is moored.
            Shop_Enable = config("14 - Knarr", "Shop_Enable", true, "Let a Knarr's builder sell from her hold for coins while she is moored.", true);
            Trade_Enable = config("14 - Knarr", "Trade_Enable", true, "Trade runs: the Harbourmaster sells trade goods, and traders buy them out of a moored Knarr's hold for more the further they were carried.", true);
            // An int in coins, default 60. It is both the shop price for a crate and the base of
            // the trader's price.
            Trade_GoodsPrice = config("14 - Knarr", "Trade_GoodsPrice", 60, new ConfigDescription(
                "Coins the Harbourmaster charges for one crate of trade goods; also the base a trader pays. [Range: 1 - 10000].",
                new AcceptableValueRange<int>(1, 10000)), true);
            // By the descriptions, the trader's multiple is the floor plus Trade_PerKm for each
            // kilometre. With the defaults, a crate carried 3 km fetches (0.8 + 0.6 × 3) × 60 =
            // 156 coins.
            Trade_FloorMultiplier = config("14 - Knarr", "Trade_FloorMultiplier", 0.8f, new ConfigDescription(
                "What a trader pays for a crate carried no distance, as a multiple of Trade_GoodsPrice. [Range: 0f - 10f].",
                new AcceptableValueRange<float>(0f, 10f)), true);
            Trade_PerKm = config("14 - Knarr", "Trade_PerKm", 0.6f, new ConfigDescription(
                "Added to the multiple for every kilometre between where a crate was bought and where it is sold. [Range: 0f - 10f].",
                new AcceptableValueRange<float>(0f, 10f)), true);
            // The ceiling is 4 × 60 = 240 coins. With the default floor and per-kilometre values
            // it is reached at (4 − 0.8) / 0.6 ≈ 5.33 km.
            Trade_CapMultiplier = config("14 - Knarr", "Trade_CapMultiplier", 4f, new ConfigDescription(
                "The most a crate can fetch, as a multiple of Trade_GoodsPrice. [Range: 0.1f - 100f].",
                new AcceptableValueRange<float>(0.1f, 100f)), true);
            // A distance in metres, default 40, held to 5–200.
            Trade_SellRadius = config("14 - Knarr", "Trade_SellRadius", 40f, new ConfigDescription(
                "How close (m) the Knarr must be moored to a trader to sell him her cargo. [Range: 5f - 200f].",
                new AcceptableValueRange<float>(5f, 200f)), true);

            // --- 15 - Capsize ---
            Capsize_AutoRight = config("15 - Capsize", "Capsize_AutoRight", true, "The server watches the hulls near the players and rights one that has lain on her side for Capsize_PanicSeconds.", true);
            // NjordCapsize holds the value between 1 s and 30 s when it reads it.
            Capsize_PanicSeconds = config("15 - Capsize", "Capsize_PanicSeconds", 3.5f, new ConfigDescription(
                $"Seconds a hull must stay capsized before she is righted. [Range: 1f - 30f].{warning}",
                new AcceptableValueRange<float>(1f, 30f)), true);

            // --- 16 - Boat Repair ---
            BoatRepair_Enable = config("16 - Boat Repair", "BoatRepair_Enable", true, "The server tops damaged hulls back up to full health: those near a player on every pass, and every hull in the world in a slow sweep.", true);
            // A pass runs every 60 s by default, with a range of 5–600 s.
            BoatRepair_Interval = config("16 - Boat Repair", "BoatRepair_Interval", 60f, new ConfigDescription(
                $"Seconds between repair passes. [Range: 5f - 600f].{warning}",
                new AcceptableValueRange<float>(5f, 600f)), true);
            // By default, hulls within 128 m of a player are repaired on every pass, with a range
            // of 16–512 m.
            BoatRepair_PlayerRadius = config("16 - Boat Repair", "BoatRepair_PlayerRadius", 128f, new ConfigDescription(
                $"Hulls within this many metres of a player are repaired on every pass. [Range: 16f - 512f].{warning}",
                new AcceptableValueRange<float>(16f, 512f)), true);

            // --- 17 - Tames ---
            Tames_Enable = config("17 - Tames", "Tames_Enable", true, "Mark tamed creatures with the TameBoardKey (HUD section): they are brought onto your ship's deck once you stand aboard, and ashore beside you once you step off.", true);
            // By its description, deck keeping has effect only when Tames_Enable is on.
            Tames_DeckKeeping = config("17 - Tames", "Tames_DeckKeeping", true, "Tamed creatures on a ship's deck hold still while following nobody, do not walk off the deck and do not jump. Needs Tames_Enable.", true);
            // Used by the client to refuse marking and by the server to refuse a move.
            Tames_TransferRange = config("17 - Tames", "Tames_TransferRange", 24f, new ConfigDescription(
                "How far (m) a tame may be from you to be marked or moved. [Range: 2f - 100f].",
                new AcceptableValueRange<float>(2f, 100f)), true);
        }
    }
}
