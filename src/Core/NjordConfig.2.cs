/*
 * Declares every Njord setting as a static field and binds them all in Bind. Each setting is a
 * BepInEx ConfigEntry wrapped by ServerSync, so most values can be pushed from the server to
 * clients. Every entry passes through config<T>, which binds the entry to Plugin.Instance.Config
 * and then registers it with the shared configSync. The fields stay null until Bind runs. The
 * OdinShip speed fields stay null for the whole session unless the Plugin detection flags are
 * already set when Bind runs. The debug entries are bound as unsynchronized, so each machine keeps
 * its own value.
 */
using BepInEx.Configuration;
using Njord.Core;
using ServerSync;
using System;
using System.Linq;
using System.Text;
using UnityEngine;

namespace Njord.Core
{
    /// <summary>
    /// Holds the configuration as static state that the rest of the mod reads directly. There is no
    /// instance, so Bind is the only place any of these fields gets a value.
    /// </summary>
    public static class NjordConfig
    {
        /// <summary>
        /// This one ConfigSync instance carries every synchronized entry below. ServerSync uses the
        /// identifier to match the mod between peers, and it compares CurrentVersion against
        /// MinimumRequiredVersion when peers connect. Raising MinimumRequiredVersion to match
        /// CurrentVersion would reject peers still on 2.0.5 or 2.0.6.
        /// </summary>
        private static ConfigSync configSync = new ConfigSync("weldevex.njord")
        {
            DisplayName = "Njord",
            CurrentVersion = "2.0.7",
            MinimumRequiredVersion = "2.0.5"
        };

        /// <summary>
        /// Central helper for creating an entry. It binds the entry under group and name with the
        /// given default, registers it with configSync, and flags whether the server value should
        /// override the local one. Plugin.Instance must already exist, or the first line throws.
        /// </summary>
        private static SyncedConfigEntry<T> config<T>(string group, string name, T value, ConfigDescription description, bool synchronizedSetting = true)
        {
            // The entry has to exist in the BepInEx file before ServerSync can wrap it, because
            // AddConfigEntry takes the ConfigEntry itself.
            ConfigEntry<T> configEntry = Plugin.Instance.Config.Bind(group, name, value, description);
            SyncedConfigEntry<T> syncedConfigEntry = configSync.AddConfigEntry(configEntry);
            // This is set after registration. When it is false, the entry is still tracked by
            // configSync but keeps its local value instead of taking the server's.
            syncedConfigEntry.SynchronizedConfig = synchronizedSetting;
            return syncedConfigEntry;
        }

        /// <summary>
        /// Overload for plain-text descriptions. It wraps the text in a ConfigDescription with no
        /// acceptable-value range, so entries bound through it get no BepInEx-side bounds.
        /// </summary>
        private static SyncedConfigEntry<T> config<T>(string group, string name, T value, string description, bool synchronizedSetting = true)
        {
            return config(group, name, value, new ConfigDescription(description), synchronizedSetting);
        }

        // We declare the SyncedConfigEntries as static variables so we can access them directly throughout the mod code.
        public static SyncedConfigEntry<bool> ServerConfigLocked = null!;
        /// <summary>
        /// Fields are initialised with null! only to satisfy nullable analysis. Reading any of them
        /// before Bind runs gives a real null.
        /// </summary>
        public static SyncedConfigEntry<bool> Wind_SystemEnable = null!;
        public static SyncedConfigEntry<bool> Wind_AlwaysFull = null!;
        public static SyncedConfigEntry<bool> Wind_NoDeadZone = null!;
        public static SyncedConfigEntry<bool> Wind_BlendToFull = null!;
        public static SyncedConfigEntry<float> Wind_BlendRate = null!;
        public static SyncedConfigEntry<float> Wind_GracePeriodDelay = null!;
        public static SyncedConfigEntry<float> SteeringMultiplier = null!;
        public static SyncedConfigEntry<float> AccelerationMultiplier = null!;
        public static SyncedConfigEntry<float> BaseForwardForce = null!;
        public static SyncedConfigEntry<float> BaseReverseForce = null!;
        public static SyncedConfigEntry<float> SailForwardForce = null!;
        public static SyncedConfigEntry<float> HalfSailForce = null!;
        public static SyncedConfigEntry<float> FullSailForce = null!;
        public static SyncedConfigEntry<float> ReverseKick = null!;
        /// <summary>
        /// The four vanilla-hull speed caps are always bound, unlike the OdinShip ones further
        /// down.
        /// </summary>
        public static SyncedConfigEntry<float> MaxSpeed_Raft = null!;
        public static SyncedConfigEntry<float> MaxSpeed_Karve = null!;
        public static SyncedConfigEntry<float> MaxSpeed_Longship = null!;
        public static SyncedConfigEntry<float> MaxSpeed_Drakkar = null!;
        /// <summary>
        /// The fields from MercantShip through WarShip are assigned only when either OdinShip flag
        /// is set. Callers must expect null on servers without those mods.
        /// </summary>
        public static SyncedConfigEntry<float> MaxSpeed_MercantShip = null!;
        public static SyncedConfigEntry<float> MaxSpeed_CargoShip = null!;
        public static SyncedConfigEntry<float> MaxSpeed_BigCargoShip = null!;
        public static SyncedConfigEntry<float> MaxSpeed_RowingCanoe = null!;
        public static SyncedConfigEntry<float> MaxSpeed_DoubleRowingCanoe = null!;
        public static SyncedConfigEntry<float> MaxSpeed_LittleBoat = null!;
        public static SyncedConfigEntry<float> MaxSpeed_WarShip = null!;
        /// <summary>
        /// The fields from CargoCaravel through GoblinShip are assigned only when OdinShipPlus is
        /// detected, so they can be null even when the group above is bound.
        /// </summary>
        public static SyncedConfigEntry<float> MaxSpeed_CargoCaravel = null!;
        public static SyncedConfigEntry<float> MaxSpeed_HugeCargoShip = null!;
        public static SyncedConfigEntry<float> MaxSpeed_CargoAnimalShip = null!;
        public static SyncedConfigEntry<float> MaxSpeed_HerculeShip = null!;
        public static SyncedConfigEntry<float> MaxSpeed_Skuldelev = null!;
        public static SyncedConfigEntry<float> MaxSpeed_TaurusWarShip = null!;
        public static SyncedConfigEntry<float> MaxSpeed_FastShipSkuldelev = null!;
        public static SyncedConfigEntry<float> MaxSpeed_GoblinShip = null!;
        public static SyncedConfigEntry<bool> VFX_Enable = null!;
        /// <summary>
        /// A Unity Color entry. BepInEx serialises it through its own type converter when it writes
        /// the file.
        /// </summary>
        public static SyncedConfigEntry<Color> VFX_Color = null!;
        public static SyncedConfigEntry<bool> Altetec_Enable = null!;
        public static SyncedConfigEntry<float> Altetec_WriteInterval = null!;
        public static SyncedConfigEntry<float> Altetec_CensusInterval = null!;
        public static SyncedConfigEntry<float> Altetec_MinSpeed = null!;
        public static SyncedConfigEntry<bool> Altetec_Sailors_Enable = null!;
        public static SyncedConfigEntry<float> Altetec_RowBudget = null!;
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
        public static SyncedConfigEntry<bool> Upgrade_Enable = null!;
        /// <summary>
        /// This is an int entry, unlike the other numeric settings, which are floats.
        /// </summary>
        public static SyncedConfigEntry<int> Upgrade_MaxTier = null!;
        public static SyncedConfigEntry<string> Upgrade_Tier2 = null!;
        public static SyncedConfigEntry<string> Upgrade_Tier3 = null!;
        public static SyncedConfigEntry<string> Upgrade_Tier4 = null!;
        public static SyncedConfigEntry<string> Upgrade_CostMultiplier = null!;
        /// <summary>
        /// The debug flags are bound with synchronizedSetting false, so a client can turn on its
        /// own logging without the server's value overriding it.
        /// </summary>
        public static SyncedConfigEntry<bool> Debug_Enable = null!;
        public static SyncedConfigEntry<bool> Debug_PhysicsWind = null!;
        public static SyncedConfigEntry<bool> Debug_AuthControl = null!;
        public static SyncedConfigEntry<bool> Debug_Shipwright = null!;

        /// <summary>
        /// Must run once, after Plugin.Instance is set and after OdinShipDetected and
        /// OdinShipPlusDetected are decided. Those flags are read only here, so a later detection
        /// change does not bind the missing speed entries.
        /// </summary>
        public static void Bind()
        {
            // Bound first because it becomes the lock that the following entries are checked
            // against. Its default is true, so a new server starts locked.
            ServerConfigLocked = config("1 - General", "Lock Configuration", true, "If on, the configuration is locked and can be changed by server admins only.");
            // ServerSync wants the underlying ConfigEntry, not the synced wrapper, so SourceConfig
            // is passed.
            configSync.AddLockingConfigEntry(ServerConfigLocked.SourceConfig);

            // This text is only appended to the descriptions of the ranged float settings below.
            // The bounds enforced here are the AcceptableValueRange on each entry.
            string safetyNote = "\nNote: This value is safely clamped at runtime to protect against NaN, Infinity, and out-of-bounds inputs breaking physics.";

            // Booleans have no range and use the string-description overload.
            Wind_SystemEnable = config("2 - Wind System", "Wind_SystemEnable", true, "Master switch for Njord wind physics and UI.");
            Wind_AlwaysFull = config("2 - Wind System", "Wind_AlwaysFull", true, "Always gives perfect tailwind, ignoring all other rules.");
            Wind_NoDeadZone = config("2 - Wind System", "Wind_NoDeadZone", false, "[EXPERIMENTAL] Enables nudging the wind just out of the dead zone (to the 130° edge).");
            Wind_BlendToFull = config("2 - Wind System", "Wind_BlendToFull", false, "[EXPERIMENTAL] Enables nudging the wind from the crosswind line to the perfect tailwind line.");

            // BepInEx clamps an out-of-range value to the nearest bound. For example, a file value
            // of 500 becomes 180, and -5 becomes 0.
            Wind_BlendRate = config("2 - Wind System", "Wind_BlendRate", 30f, new ConfigDescription($"How fast the wind adjusts (degrees per second). [Range: 0f - 180f].{safetyNote}", new AcceptableValueRange<float>(0f, 180f)));
            // A value of 0 is allowed here, which means no grace period at all.
            Wind_GracePeriodDelay = config("2 - Wind System", "Wind_GracePeriodDelay", 2.5f, new ConfigDescription($"Delay in seconds before the wind system starts assisting. [Range: 0f - 60f].{safetyNote}", new AcceptableValueRange<float>(0f, 60f)));

            // The lower bound is 0.1 rather than 0, so steering can be weakened to a tenth of
            // normal but cannot be multiplied down to nothing.
            SteeringMultiplier = config("3 - Steering", "SteeringMultiplier", 1.85f, new ConfigDescription($"Multiplier applied to rudder steering. [Range: 0.1f - 10f].{safetyNote}", new AcceptableValueRange<float>(0.1f, 10f)));

            // Like steering, the bound is 0.1 rather than 0, so acceleration cannot be zeroed.
            AccelerationMultiplier = config("4 - Acceleration", "AccelerationMultiplier", 2.2f, new ConfigDescription($"Acceleration multiplier. [Range: 0.1f - 10f].{safetyNote}", new AcceptableValueRange<float>(0.1f, 10f)));
            // Both base forces accept 0, unlike the multipliers above.
            BaseForwardForce = config("4 - Acceleration", "BaseForwardForce", 0.85f, new ConfigDescription($"Base forward force. [Range: 0f - 10f].{safetyNote}", new AcceptableValueRange<float>(0f, 10f)));
            BaseReverseForce = config("4 - Acceleration", "BaseReverseForce", 0.2f, new ConfigDescription($"Base reverse force. [Range: 0f - 10f].{safetyNote}", new AcceptableValueRange<float>(0f, 10f)));

            // The sail forces share a 0 to 10 range, except FullSailForce, whose default of 4.2
            // sits under a wider 0 to 20 range.
            SailForwardForce = config("5 - Sails", "SailForwardForce", 0.3f, new ConfigDescription($"Forward force when sails are down. [Range: 0f - 10f].{safetyNote}", new AcceptableValueRange<float>(0f, 10f)));
            HalfSailForce = config("5 - Sails", "HalfSailForce", 1.2f, new ConfigDescription($"Forward force at half sail. [Range: 0f - 10f].{safetyNote}", new AcceptableValueRange<float>(0f, 10f)));
            FullSailForce = config("5 - Sails", "FullSailForce", 4.2f, new ConfigDescription($"Forward force at full sail. [Range: 0f - 20f].{safetyNote}", new AcceptableValueRange<float>(0f, 20f)));
            // ReverseKick keeps the same 0 to 10 range as the base forces.
            ReverseKick = config("5 - Sails", "ReverseKick", 1.8f, new ConfigDescription($"Reverse kick multiplier. [Range: 0f - 10f].{safetyNote}", new AcceptableValueRange<float>(0f, 10f)));

            // Speed caps start at 1 m/s, so no hull can be capped to a standstill through this
            // file. The same range applies to every MaxSpeed entry.
            MaxSpeed_Raft = config("6 - Speed Limits", "MaxSpeed_Raft", 7f, new ConfigDescription($"Absolute max speed for the Raft (m/s). [Range: 1f - 100f].{safetyNote}", new AcceptableValueRange<float>(1f, 100f)));
            MaxSpeed_Karve = config("6 - Speed Limits", "MaxSpeed_Karve", 16.8f, new ConfigDescription($"Absolute max speed for the Karve (m/s). [Range: 1f - 100f].{safetyNote}", new AcceptableValueRange<float>(1f, 100f)));
            MaxSpeed_Longship = config("6 - Speed Limits", "MaxSpeed_Longship", 26f, new ConfigDescription($"Absolute max speed for the Longship (m/s). [Range: 1f - 100f].{safetyNote}", new AcceptableValueRange<float>(1f, 100f)));
            MaxSpeed_Drakkar = config("6 - Speed Limits", "MaxSpeed_Drakkar", 30f, new ConfigDescription($"Absolute max speed for the Drakkar (m/s). [Range: 1f - 100f].{safetyNote}", new AcceptableValueRange<float>(1f, 100f)));

            // The condition is an OR, so a server with only OdinShipPlus detected still binds this
            // group. The Plus group below then adds eight more entries, which makes 15 OdinShip
            // caps in that case.
            if (Plugin.OdinShipDetected || Plugin.OdinShipPlusDetected)
            {
                MaxSpeed_MercantShip = config("7 - OdinShip Speed Limits", "MaxSpeed_MercantShip", 22f, new ConfigDescription($"Max speed for MercantShip (m/s). [Range: 1f - 100f].{safetyNote}", new AcceptableValueRange<float>(1f, 100f)));
                MaxSpeed_CargoShip = config("7 - OdinShip Speed Limits", "MaxSpeed_CargoShip", 20f, new ConfigDescription($"Max speed for CargoShip (m/s). [Range: 1f - 100f].{safetyNote}", new AcceptableValueRange<float>(1f, 100f)));
                MaxSpeed_BigCargoShip = config("7 - OdinShip Speed Limits", "MaxSpeed_BigCargoShip", 23.5f, new ConfigDescription($"Max speed for BigCargoShip (m/s). [Range: 1f - 100f].{safetyNote}", new AcceptableValueRange<float>(1f, 100f)));
                MaxSpeed_RowingCanoe = config("7 - OdinShip Speed Limits", "MaxSpeed_RowingCanoe", 10f, new ConfigDescription($"Max speed for RowingCanoe (m/s). [Range: 1f - 100f].{safetyNote}", new AcceptableValueRange<float>(1f, 100f)));
                MaxSpeed_DoubleRowingCanoe = config("7 - OdinShip Speed Limits", "MaxSpeed_DoubleRowingCanoe", 12f, new ConfigDescription($"Max speed for DoubleRowingCanoe (m/s). [Range: 1f - 100f].{safetyNote}", new AcceptableValueRange<float>(1f, 100f)));
                MaxSpeed_LittleBoat = config("7 - OdinShip Speed Limits", "MaxSpeed_LittleBoat", 17f, new ConfigDescription($"Max speed for LittleBoat (m/s). [Range: 1f - 100f].{safetyNote}", new AcceptableValueRange<float>(1f, 100f)));
                MaxSpeed_WarShip = config("7 - OdinShip Speed Limits", "MaxSpeed_WarShip", 32f, new ConfigDescription($"Max speed for WarShip (m/s). [Range: 1f - 100f].{safetyNote}", new AcceptableValueRange<float>(1f, 100f)));
            }

            // This group is bound only when OdinShipPlus is detected; the plain OdinShip flag
            // alone leaves these eight fields null.
            if (Plugin.OdinShipPlusDetected)
            {
                MaxSpeed_CargoCaravel = config("8 - OdinShipPlus Speed Limits", "MaxSpeed_CargoCaravel", 22f, new ConfigDescription($"Max speed for CargoCaravel (m/s). [Range: 1f - 100f].{safetyNote}", new AcceptableValueRange<float>(1f, 100f)));
                MaxSpeed_HugeCargoShip = config("8 - OdinShipPlus Speed Limits", "MaxSpeed_HugeCargoShip", 18f, new ConfigDescription($"Max speed for HugeCargoShip (m/s). [Range: 1f - 100f].{safetyNote}", new AcceptableValueRange<float>(1f, 100f)));
                MaxSpeed_CargoAnimalShip = config("8 - OdinShipPlus Speed Limits", "MaxSpeed_CargoAnimalShip", 19f, new ConfigDescription($"Max speed for CargoAnimalShip (m/s). [Range: 1f - 100f].{safetyNote}", new AcceptableValueRange<float>(1f, 100f)));
                MaxSpeed_HerculeShip = config("8 - OdinShipPlus Speed Limits", "MaxSpeed_HerculeShip", 24f, new ConfigDescription($"Max speed for HerculeShip (m/s). [Range: 1f - 100f].{safetyNote}", new AcceptableValueRange<float>(1f, 100f)));
                MaxSpeed_Skuldelev = config("8 - OdinShipPlus Speed Limits", "MaxSpeed_Skuldelev", 28f, new ConfigDescription($"Max speed for Skuldelev (m/s). [Range: 1f - 100f].{safetyNote}", new AcceptableValueRange<float>(1f, 100f)));
                MaxSpeed_TaurusWarShip = config("8 - OdinShipPlus Speed Limits", "MaxSpeed_TaurusWarShip", 25f, new ConfigDescription($"Max speed for TaurusWarShip (m/s). [Range: 1f - 100f].{safetyNote}", new AcceptableValueRange<float>(1f, 100f)));
                MaxSpeed_FastShipSkuldelev = config("8 - OdinShipPlus Speed Limits", "MaxSpeed_FastShipSkuldelev", 35f, new ConfigDescription($"Max speed for FastShipSkuldelev (m/s). [Range: 1f - 100f].{safetyNote}", new AcceptableValueRange<float>(1f, 100f)));
                MaxSpeed_GoblinShip = config("8 - OdinShipPlus Speed Limits", "MaxSpeed_GoblinShip", 18f, new ConfigDescription($"Max speed for GoblinShip (m/s). [Range: 1f - 100f].{safetyNote}", new AcceptableValueRange<float>(1f, 100f)));
            }

            // The VFX entries use the default synchronization, so the server's colour and toggle
            // apply on every client.
            VFX_Enable = config("9 - VFX", "VFX_Enable", true, "Enable rune VFX.");
            // The default colour is given as RGBA components with full alpha.
            VFX_Color = config("9 - VFX", "VFX_Color", new Color(0.3f, 0.6f, 1f, 1f), "Rune VFX color.");

            // The trailing false is the synchronizedSetting argument. It applies to all four debug
            // entries here.
            Debug_Enable = config("10 - Debug", "Debug_Enable", false, "Master switch to enable Njord debug logs.", false);
            Debug_PhysicsWind = config("10 - Debug", "Debug_PhysicsWind", false, "Enable logging for Wind calculations and Physics.", false);
            Debug_AuthControl = config("10 - Debug", "Debug_AuthControl", false, "Enable logging for ship ownership and control.", false);
            Debug_Shipwright = config("10 - Debug", "Debug_Shipwright", false, "Enable logging for the Harbourmaster, the shipyard and hull tiers.", false);

            // The true passed here is the same as the default, so this entry is synchronized like
            // the others.
            Altetec_Enable = config("11 - AlteTec Export", "Altetec_Enable", false, "Write boat counts and top-speed records to BepInEx/config/Njord/altetec_boats.json for AlteTec to read. Server-side file; clients only sample and report.", true);
            // The range keeps the rewrite interval between 5 seconds and one hour.
            Altetec_WriteInterval = config("11 - AlteTec Export", "Altetec_WriteInterval", 60f, new ConfigDescription($"How often the server rewrites the export file, in seconds. Only rewrites when something changed. [Range: 5f - 3600f].{safetyNote}", new AcceptableValueRange<float>(5f, 3600f)));
            // The bounds run from one minute to one day (86400 seconds), and the default of 900
            // seconds is 15 minutes.
            Altetec_CensusInterval = config("11 - AlteTec Export", "Altetec_CensusInterval", 900f, new ConfigDescription($"How often the server counts the boats in the world, in seconds. This sweeps every ship ZDO and is the expensive half of the export, so it runs far less often than the speed table. [Range: 60f - 86400f].{safetyNote}", new AcceptableValueRange<float>(60f, 86400f)));
            // The lower bound of 0 is allowed, so the filter threshold can be set to nothing.
            Altetec_MinSpeed = config("11 - AlteTec Export", "Altetec_MinSpeed", 1f, new ConfigDescription($"Speeds below this (m/s) are ignored when recording, to keep drifting hulls out of the table. [Range: 0f - 100f].{safetyNote}", new AcceptableValueRange<float>(0f, 100f)));
            // Has no effect unless Altetec_Enable is also on.
            Altetec_Sailors_Enable = config("11 - AlteTec Export", "Altetec_Sailors_Enable", true, "Also write per-player sailing stats to BepInEx/config/Njord/altetec_sailors.json (distance sailed, time at the helm, boats wrecked and christened, per-hull bests). Requires Altetec_Enable. Turn off to publish fleet data without naming individual players.", true);
            // A character count stored as a float so it shares the float range and clamping
            // pattern. For example, values below 200 clamp up to 200.
            Altetec_RowBudget = config("11 - AlteTec Export", "Altetec_RowBudget", 2600f, new ConfigDescription($"Rendered characters of rows per export file before it rolls over into a numbered continuation (_2, _3, ...). Match this to the reader's row budget. [Range: 200f - 100000f].{safetyNote}", new AcceptableValueRange<float>(200f, 100000f)));

            // The Shipwright group is bound after the Debug and AlteTec groups. Its section names
            // still number the groups for ordering in the config file.
            Vendor_Enable = config("12 - Shipwright", "Vendor_Enable", true, "Master switch for the Harbourmaster, the shop and the first-boat grant.");
            Vendor_AutoPlace = config("12 - Shipwright", "Vendor_AutoPlace", true, "Place the Harbourmaster automatically on the shoreline nearest the world spawn the first time a player loads that zone. Turn off to place her by hand with njord.harbour.place.");
            Vendor_Name = config("12 - Shipwright", "Vendor_Name", "Harbourmaster", "The name she goes by, on the hover label and at the top of her shop.");
            // The default is an empty string. No format is enforced here, because string entries
            // carry no acceptable-value list.
            Vendor_HullList = config("12 - Shipwright", "Vendor_HullList", "", "Comma-separated prefab names of the hulls she sells, in order. Leave empty to offer every hull registered in the world, including modded ones.");
            Vendor_FirstBoat_Enable = config("12 - Shipwright", "Vendor_FirstBoat_Enable", true, "Give every player one free hull, once per player, for as long as this world exists.");
            // Only the text is stored here. Whether the named prefab exists or has a Ship
            // component is not checked in this file.
            Vendor_FirstBoat_Hull = config("12 - Shipwright", "Vendor_FirstBoat_Hull", "Karve", "Prefab name of the hull given away. Must carry a Ship component.");
            // Cost strings are stored unparsed, and any text is accepted at bind time. The
            // PREFAB:AMOUNT format has to be handled wherever the string is read.
            Vendor_Cost_Default = config("12 - Shipwright", "Vendor_Cost_Default", "Wood:60", "Cost for any hull with no entry of its own - modded hulls included. Cost as PREFAB:AMOUNT, comma separated. Example: \"FineWood:60,DeerHide:20,BronzeNail:120\".");
            // Per-hull cost entries exist only for the four vanilla hulls. Per the
            // Vendor_Cost_Default description, every other hull falls back to that default.
            Vendor_Cost_Raft = config("12 - Shipwright", "Vendor_Cost_Raft", "Wood:40,LeatherScraps:12", "Cost as PREFAB:AMOUNT, comma separated. Example: \"FineWood:60,DeerHide:20,BronzeNail:120\".");
            Vendor_Cost_Karve = config("12 - Shipwright", "Vendor_Cost_Karve", "FineWood:60,DeerHide:20,BronzeNails:80,Resin:40", "Cost as PREFAB:AMOUNT, comma separated. Example: \"FineWood:60,DeerHide:20,BronzeNail:120\".");
            Vendor_Cost_Longship = config("12 - Shipwright", "Vendor_Cost_Longship", "FineWood:80,ElderBark:80,IronNails:100,DeerHide:20", "Cost as PREFAB:AMOUNT, comma separated. Example: \"FineWood:60,DeerHide:20,BronzeNail:120\".");
            Vendor_Cost_Drakkar = config("12 - Shipwright", "Vendor_Cost_Drakkar", "FineWood:80,ElderBark:80,IronNails:100,BlackMetal:60", "Cost as PREFAB:AMOUNT, comma separated. Example: \"FineWood:60,DeerHide:20,BronzeNail:120\".");

            // This is a separate switch from Vendor_Enable; both are plain synchronized booleans.
            Upgrade_Enable = config("13 - Hull Upgrades", "Upgrade_Enable", true, "Allow hulls to be upgraded at the Harbourmaster.");
            // The range attached here keeps the maximum tier between 1 and 4, and a value of 1
            // leaves no upgrades possible. There is no Tier1 string, because tier 1 is the base
            // hull.
            Upgrade_MaxTier = config("13 - Hull Upgrades", "Upgrade_MaxTier", 4, new ConfigDescription("Highest tier a hull can reach. Tier 1 is an unupgraded hull. [Range: 1 - 4].", new AcceptableValueRange<int>(1, 4)));

            // Tier strings are free text of KEY:VALUE pairs. Their numbers are not range-checked
            // by BepInEx, because the range mechanism used elsewhere in this file applies only to
            // the numeric entries.
            Upgrade_Tier2 = config("13 - Hull Upgrades", "Upgrade_Tier2", "speed:1.12,accel:1.25,health:1.25,cargo:0", "Multipliers against the hull's base stats, as KEY:VALUE pairs. Keys: speed, accel, health, cargo.\nspeed raises the CAP. If your MaxSpeed_* values are set above what a hull can physically reach, the cap is not what is holding her back and this key does nothing - accel is what makes her faster on such a server.\naccel raises forward force. Its effect on top speed is sub-linear, because drag rises with velocity, so a large number here buys a smaller gain than it looks. Measure it rather than assuming.\ncargo is EXTRA CONTAINER ROWS, not a multiplier, and it is the one stat that can destroy items - lowering it later, or removing Njord, takes those rows away with whatever is in them. Leave cargo at 0 unless you want that risk.");
            // The defaults rise from tier to tier. For example, speed goes from 1.12 at tier 2 to
            // 1.25 here and 1.40 at tier 4, and cargo stays 0 throughout.
            Upgrade_Tier3 = config("13 - Hull Upgrades", "Upgrade_Tier3", "speed:1.25,accel:1.55,health:1.60,cargo:0", "Multipliers against the hull's base stats, as KEY:VALUE pairs. Keys: speed, accel, health, cargo.\nspeed raises the CAP. If your MaxSpeed_* values are set above what a hull can physically reach, the cap is not what is holding her back and this key does nothing - accel is what makes her faster on such a server.\naccel raises forward force. Its effect on top speed is sub-linear, because drag rises with velocity, so a large number here buys a smaller gain than it looks. Measure it rather than assuming.\ncargo is EXTRA CONTAINER ROWS, not a multiplier, and it is the one stat that can destroy items - lowering it later, or removing Njord, takes those rows away with whatever is in them. Leave cargo at 0 unless you want that risk.");
            // Tier 4 gives the largest multipliers and matches the upper bound of Upgrade_MaxTier.
            Upgrade_Tier4 = config("13 - Hull Upgrades", "Upgrade_Tier4", "speed:1.40,accel:1.95,health:2.00,cargo:0", "Multipliers against the hull's base stats, as KEY:VALUE pairs. Keys: speed, accel, health, cargo.\nspeed raises the CAP. If your MaxSpeed_* values are set above what a hull can physically reach, the cap is not what is holding her back and this key does nothing - accel is what makes her faster on such a server.\naccel raises forward force. Its effect on top speed is sub-linear, because drag rises with velocity, so a large number here buys a smaller gain than it looks. Measure it rather than assuming.\ncargo is EXTRA CONTAINER ROWS, not a multiplier, and it is the one stat that can destroy items - lowering it later, or removing Njord, takes those rows away with whatever is in them. Leave cargo at 0 unless you want that risk.");
            // The string is positional: the first number is for tier 2, the second for tier 3 and
            // the third for tier 4. For example, with "2,3,4", reaching tier 3 costs three times
            // the hull's price.
            Upgrade_CostMultiplier = config("13 - Hull Upgrades", "Upgrade_CostMultiplier", "2,3,4", "What each upgrade costs, as a multiple of the hull's own price, for tiers 2, 3 and 4 in order.");
        }
    }
}
