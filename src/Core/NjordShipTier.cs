using System;
using UnityEngine;

namespace Njord.Core
{
    /// <summary>
    /// A ship's refit level: the ★ beside its name and the multipliers behind it — top speed,
    /// acceleration, hull health and cargo rows. The tier is kept on the ship's own ZDO under
    /// <see cref="ZdoKey"/>, so it travels with the hull.
    /// </summary>
    public static class NjordShipTier
    {
        /// <summary>The ZDO field the tier is kept in. Travels with the hull.</summary>
        public const string ZdoKey = "NjordShipTier";

        /// <summary>RPC used when a non-owner asks for the tier.</summary>
        public const string RpcName = "Njord_SetShipTier";

        /// <summary>The lowest tier a ship has: stock.</summary>
        public const int MinTier = 1;

        /// <summary>The highest tier this module defines levels for.</summary>
        public const int HardMaxTier = 4;

        /// <summary>
        /// Highest tier anyone can reach, at run time. The constant is the ceiling that exists;
        /// this is how far the server configuration allows.
        /// </summary>
        public static int MaxTier => Mathf.Clamp(NjordConfig.Upgrade_MaxTier?.Value ?? HardMaxTier, MinTier, HardMaxTier);

        /// <summary>True while the server has refits enabled. Off, every ship counts as tier 1.</summary>
        public static bool UpgradesEnabled => NjordConfig.Upgrade_Enable != null && NjordConfig.Upgrade_Enable.Value;

        /// <summary>A tier's multipliers. Tier 1 is the identity — every field is 1 and Cargo is 0.</summary>
        public struct TierStats
        {
            /// <summary>Multiplier on top speed.</summary>
            public float Speed;

            /// <summary>Multiplier on acceleration. Higher is snappier.</summary>
            public float Accel;

            /// <summary>Multiplier on the hull's maximum health.</summary>
            public float Health;

            /// <summary>Spare chest rows added on top. 0..8, clamped at parse.</summary>
            public int Cargo;

            public static TierStats Base => new TierStats { Speed = 1f, Accel = 1f, Health = 1f, Cargo = 0 };
        }

        // --- The roster ------------------------------------------------------------------

        // Cached per tier together with the config string it was parsed from, so a tier is
        // parsed again only when its config value changes.
        static readonly string[] _cachedSource = new string[5];   // tiers 2..4 (index = tier); [0]/[1] unused
        static readonly TierStats[] _cachedStats = new TierStats[5];

        /// <summary>
        /// The multipliers a tier stands for. Tier 1 and anything above
        /// <see cref="HardMaxTier"/> get the identity.
        /// </summary>
        public static TierStats StatsFor(int tier)
        {
            if (tier <= MinTier || tier > HardMaxTier) return TierStats.Base;

            string source = TierSource(tier);
            if (_cachedSource[tier] == source) return _cachedStats[tier];

            TierStats parsed = ParseTier(source, tier);
            _cachedSource[tier] = source;
            _cachedStats[tier] = parsed;
            return parsed;
        }

        static string TierSource(int tier)
        {
            ServerSync.SyncedConfigEntry<string> entry =
                tier == 2 ? NjordConfig.Upgrade_Tier2 :
                tier == 3 ? NjordConfig.Upgrade_Tier3 :
                tier == 4 ? NjordConfig.Upgrade_Tier4 : null;
            return entry?.Value ?? string.Empty;
        }

        /// <summary>
        /// Reads a "Speed:1.2,Accel:1.3,Health:1.1,Cargo:4" roster. Every stat is optional —
        /// a tier that omits one leaves it at the identity. A stat Njord does not know is
        /// logged and skipped.
        /// </summary>
        static TierStats ParseTier(string source, int tier)
        {
            TierStats stats = TierStats.Base;
            if (string.IsNullOrEmpty(source)) return stats;

            foreach (string field in source.Split(','))
            {
                string entry = field.Trim();
                if (entry.Length == 0) continue;

                int colon = entry.LastIndexOf(':');
                if (colon <= 0 || colon == entry.Length - 1)
                {
                    NjordDebug.Warn($"[Tier] Tier {tier}: \"{entry}\" is not KEY:VALUE; ignored.");
                    continue;
                }

                string key = entry.Substring(0, colon).Trim().ToLowerInvariant();
                if (!float.TryParse(entry.Substring(colon + 1).Trim(), System.Globalization.NumberStyles.Float,
                        System.Globalization.CultureInfo.InvariantCulture, out float value)
                    || float.IsNaN(value) || float.IsInfinity(value))
                {
                    NjordDebug.Warn($"[Tier] Tier {tier}: \"{entry}\" has no readable number; ignored.");
                    continue;
                }

                switch (key)
                {
                    case "speed":  stats.Speed  = Mathf.Clamp(value, 0.1f, 10f); break;
                    case "accel":  stats.Accel  = Mathf.Clamp(value, 0.1f, 10f); break;
                    case "health": stats.Health = Mathf.Clamp(value, 0.1f, 20f); break;
                    case "cargo":  stats.Cargo  = Mathf.Clamp(Mathf.RoundToInt(value), 0, 8); break;
                    default:
                        NjordDebug.Warn($"[Tier] Tier {tier}: \"{key}\" is not a stat Njord knows; ignored.");
                        break;
                }
            }

            return stats;
        }

        // --- Reading and setting ---------------------------------------------------------

        /// <summary>
        /// Registers SetShipTier on this instance's own ZNetView.
        /// </summary>
        public static void RegisterRpc(Ship ship)
        {
            if (ship == null) return;
            var nview = ship.GetComponent<ZNetView>();
            if (nview == null || !nview.IsValid()) return;

            try { nview.Register<int>(RpcName, (long sender, int tier) => RPC_SetShipTier(ship, nview, tier)); }
            catch (Exception) { }
        }

        static void RPC_SetShipTier(Ship ship, ZNetView nview, int tier)
        {
            if (nview == null || !nview.IsValid() || !nview.IsOwner()) return;
            ZDO zdo = nview.GetZDO();
            if (zdo == null) return;

            int clamped = Mathf.Clamp(tier, MinTier, MaxTier);
            zdo.Set(ZdoKey, clamped);
            NjordTierState.ApplyTo(ship);
        }

        /// <summary>The hull's tier. 1 when none has been stored.</summary>
        public static int Get(Ship ship)
        {
            if (ship == null) return MinTier;
            var nview = ship.GetComponent<ZNetView>();
            if (nview == null || !nview.IsValid()) return MinTier;
            ZDO zdo = nview.GetZDO();
            if (zdo == null) return MinTier;
            return Mathf.Clamp(zdo.GetInt(ZdoKey, MinTier), MinTier, HardMaxTier);
        }

        /// <summary>
        /// Sets the tier on the owning peer (writes the ZDO directly) or via RPC otherwise —
        /// both paths re-apply cargo and health on the owner.
        /// </summary>
        public static void Set(Ship ship, int tier)
        {
            if (ship == null) return;
            var nview = ship.GetComponent<ZNetView>();
            if (nview == null || !nview.IsValid()) return;

            int clamped = Mathf.Clamp(tier, MinTier, MaxTier);
            if (nview.IsOwner())
            {
                ZDO zdo = nview.GetZDO();
                if (zdo == null) return;
                zdo.Set(ZdoKey, clamped);
                NjordTierState.ApplyTo(ship);
            }
            else
            {
                nview.InvokeRPC(RpcName, clamped);
            }

            if (NjordConfig.Debug_Enable.Value)
                NjordDebug.Debug($"[Tier] {ship.name} set to tier {clamped} (owner={nview.IsOwner()}).");
        }

        /// <summary>1 when the server has refits off; otherwise the hull's tier factor.</summary>
        public static float SpeedFactor(Ship ship)
            => UpgradesEnabled ? StatsFor(Get(ship)).Speed : 1f;

        public static float AccelFactor(Ship ship)
            => UpgradesEnabled ? StatsFor(Get(ship)).Accel : 1f;

        /// <summary>"★★★" for tier 3. Empty at tier 1, so an unrefitted hull keeps the name it always had.</summary>
        public static string Stars(int tier) => tier <= MinTier ? string.Empty : new string('★', Mathf.Clamp(tier, MinTier, HardMaxTier));

        public static string Stars(Ship ship) => Stars(Get(ship));
    }
}
