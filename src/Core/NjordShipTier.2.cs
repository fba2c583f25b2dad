/*
 * Stores a hull's upgrade tier as an int on its ZDO, turns each tier into speed, acceleration,
 * health and cargo values parsed from configuration strings, and pushes the health and cargo parts
 * onto the hull's components. Reads go through Get, which clamps the stored value and falls back
 * to tier 1. Writes go through Set, which writes the ZDO directly when this side owns the hull and
 * otherwise sends the RPC that RegisterRpc put on the owner's network view. Both write paths end
 * in NjordTierState.ApplyTo, which keeps one NjordTierState per hull and re-applies only when the
 * tier differs from the one it last applied. SpeedFactor and AccelFactor read the tier live on
 * every call.
 */
using System;
using System.Globalization;
using UnityEngine;

namespace Njord.Core
{
    /// <summary>
    /// What the harbour has made this hull able to do.
    ///
    /// `Get(ship)` is the single answer to "what tier is this hull?", and speed,
    /// acceleration, health and cargo are all derived from it.
    ///
    /// The tier lives in two places:
    ///
    ///   ZDO  `NjordShipTier` — an int on the ship's own network view. This is
    ///        the authoritative channel. `GetInt(key, 1)` gives every hull that
    ///        never had a tier the base tier.
    ///
    ///   RPC  `Njord_SetShipTier` — asks the owner to write a new tier when the
    ///        caller does not own the hull. A single int is enough: the value is
    ///        resolved to stats the same way on every side.
    ///
    /// A hull with no stored tier is returned as tier 1 by `Get`, so nothing
    /// about it changes.
    /// </summary>
    public static class NjordShipTier
    {
        // ── The shared vocabulary ────────────────────────────────────────────
        public const string ZdoKey = "NjordShipTier";
        /// <summary>
        /// Registration and invocation both use this exact string, so a request sent under any
        /// other name never reaches the owner's handler.
        /// </summary>
        public const string RpcName = "Njord_SetShipTier";

        public const int MinTier = 1;
        /// <summary>
        /// HardMaxTier also sizes the per-tier caches below, and TierSource sends every tier other
        /// than 2 or 3 to the Tier4 setting.
        /// </summary>
        public const int HardMaxTier = 4;

        // ── Stats and ceiling ────────────────────────────────────────────────

        /// <summary>Furthest up the ladder this harbour will carry a hull.</summary>
        public static int MaxTier
        {
            get
            {
                // A missing config entry means the hard ceiling. A configured value is forced into
                // 1..4, so 0 gives 1 and 7 gives 4.
                int max = NjordConfig.Upgrade_MaxTier != null ? NjordConfig.Upgrade_MaxTier.Value : HardMaxTier;
                return Mathf.Clamp(max, MinTier, HardMaxTier);
            }
        }

        /// <summary>Is the tier ladder allowed to change anything at all.</summary>
        public static bool UpgradesEnabled =>
            NjordConfig.Upgrade_Enable != null && NjordConfig.Upgrade_Enable.Value;

        /// <summary>
        /// A value type, so a caller that changes the copy it gets from StatsFor never touches the
        /// cached slot.
        /// </summary>
        public struct TierStats
        {
            public float Speed;     // multiplier on forward
            public float Accel;     // multiplier on how quickly forward comes up
            public float Health;    // multiplier on the hull
            public int Cargo;       // added ship-container rows

            /// <summary>
            /// Every multiplier is 1 and there are no extra rows. ParseTier starts from this, so
            /// any key a tier string leaves out keeps its neutral value.
            /// </summary>
            public static TierStats Base => new TierStats { Speed = 1f, Accel = 1f, Health = 1f, Cargo = 0 };
        }

        // Parsed once per tier, and re-parsed only when the string behind it
        // changes. One slot per tier, indexed by the tier number itself.
        private static readonly string[] _cachedSource = new string[HardMaxTier + 1];
        /// <summary>
        /// Slots 0 and 1 stay unused, because StatsFor returns Base for tier 1 and below before it
        /// touches the arrays.
        /// </summary>
        private static readonly TierStats[] _cachedStats = new TierStats[HardMaxTier + 1];

        /// <summary>
        /// The stats a tier actually buys. Tier 1 is <c>TierStats.Base</c> and
        /// never parsed: the upgrade settings must be incapable of changing an
        /// unupgraded hull.
        /// </summary>
        public static TierStats StatsFor(int tier)
        {
            // Out-of-range tiers get Base without indexing the caches, so the arrays are never
            // read past their end.
            if (tier <= MinTier || tier > HardMaxTier) return TierStats.Base;

            string source = TierSource(tier);
            // TierSource never returns null, so an untouched null slot never matches and the first
            // call for each tier always parses. A changed string, even one that only adds spaces,
            // triggers a re-parse.
            if (_cachedSource[tier] == source)
            {
                return _cachedStats[tier];
            }

            TierStats stats = ParseTier(source, tier);
            _cachedSource[tier] = source;
            _cachedStats[tier] = stats;
            return stats;
        }

        private static string TierSource(int tier)
        {
            var entry = tier == 2 ? NjordConfig.Upgrade_Tier2
                      : tier == 3 ? NjordConfig.Upgrade_Tier3
                      : NjordConfig.Upgrade_Tier4;
            // A missing entry or a null value becomes the empty string, which ParseTier turns into
            // Base stats.
            return entry != null ? entry.Value ?? string.Empty : string.Empty;
        }

        /// <summary>
        /// Reads <c>speed:1.1,accel:1.1,health:1.25,cargo:1</c>. Known keys
        /// only, numbers only: anything else gets a warning and no change.
        /// </summary>
        private static TierStats ParseTier(string source, int tier)
        {
            TierStats stats = TierStats.Base;
            if (string.IsNullOrEmpty(source)) return stats;

            foreach (string raw in source.Split(','))
            {
                string item = raw.Trim();
                if (item.Length == 0) continue;

                // Only the text after the final colon is the value. So "a:b:2" gives the key "a:b"
                // and falls to the unknown-key warning, while ":2" and "speed:" are rejected here.
                int colon = item.LastIndexOf(':');
                if (colon <= 0 || colon == item.Length - 1)
                {
                    NjordDebug.Warn($"[Tier] Tier {tier}: \"{item}\" is not KEY:VALUE; ignored.");
                    continue;
                }

                string key = item.Substring(0, colon).Trim().ToLowerInvariant();
                string text = item.Substring(colon + 1).Trim();
                // Invariant culture, so "1.25" reads the same whatever the machine's locale. NaN
                // and infinity are refused before any clamping.
                if (!float.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out float number)
                    || float.IsNaN(number) || float.IsInfinity(number))
                {
                    NjordDebug.Warn($"[Tier] Tier {tier}: \"{item}\" has no readable number; ignored.");
                    continue;
                }

                // A later duplicate wins: "speed:1.2,speed:1.5" leaves 1.5. Out-of-range values
                // are clamped, not rejected, so "health:50" becomes 20.
                switch (key)
                {
                    case "speed":  stats.Speed  = Mathf.Clamp(number, 0.1f, 10f); break;
                    case "accel":  stats.Accel  = Mathf.Clamp(number, 0.1f, 10f); break;
                    case "health": stats.Health = Mathf.Clamp(number, 0.1f, 20f); break;
                    // Cargo is rounded to whole rows first: 2.6 gives 3, 2.4 gives 2, and -1
                    // clamps to 0.
                    case "cargo":  stats.Cargo  = Mathf.Clamp(Mathf.RoundToInt(number), 0, 8); break;
                    default:
                        NjordDebug.Warn($"[Tier] Tier {tier}: \"{key}\" is not a stat Njord knows; ignored.");
                        break;
                }
            }

            return stats;
        }

        // ── Wire-up ──────────────────────────────────────────────────────────

        /// <summary>
        /// Registers the tier RPC on a hull's network view, and lets
        /// `IsValid`/`IsOwner` decide who actually does the work.
        /// </summary>
        public static void RegisterRpc(global::Ship ship)
        {
            if (ship == null) return;
            var nview = ship.GetComponent<ZNetView>();
            if (nview == null || !nview.IsValid()) return;

            // Any exception from registering is swallowed, so calling this again on the same hull
            // does not throw.
            try
            {
                // The handler ignores the sender and captures this hull and view, so the RPC
                // always acts on the hull it was registered for.
                nview.Register<int>(RpcName, (sender, tier) => RPC_SetShipTier(ship, nview, tier));
            }
            catch (Exception)
            {
                // Already registered; the handler does the same work either way.
            }
        }

        /// <summary>Runs only on the owner, by construction.</summary>
        private static void RPC_SetShipTier(global::Ship ship, ZNetView nview, int tier)
        {
            // Non-owners drop the request, so only the owner writes the tier even if the RPC
            // reaches other peers.
            if (nview == null || !nview.IsValid() || !nview.IsOwner()) return;

            ZDO zdo = nview.GetZDO();
            if (zdo == null) return;

            // Clamped again against this side's MaxTier, so the owner's ceiling decides over the
            // caller's.
            int clamped = Mathf.Clamp(tier, MinTier, MaxTier);
            zdo.Set(ZdoKey, clamped);
            NjordTierState.ApplyTo(ship);
        }

        /// <summary>
        /// The tier a hull is currently running at. Never throws and never
        /// returns below the base tier: an unreadable ZDO means "base", because
        /// that is the answer that changes nothing.
        /// </summary>
        public static int Get(global::Ship ship)
        {
            if (ship == null) return MinTier;
            var nview = ship.GetComponent<ZNetView>();
            if (nview == null || !nview.IsValid()) return MinTier;
            var zdo = nview.GetZDO();
            if (zdo == null) return MinTier;
            // GetInt defaults to 1 for hulls never upgraded. The clamp uses HardMaxTier rather
            // than MaxTier, so a hull stored at 4 still reads 4 after the ceiling is set to 2.
            return Mathf.Clamp(zdo.GetInt(ZdoKey, MinTier), MinTier, HardMaxTier);
        }

        /// <summary>
        /// Set the tier: the owner writes the ZDO itself (it is the only one
        /// allowed to), anybody else asks for it. Clamped, so a caller asking
        /// for tier nine can only ever produce the furthest rung.
        /// </summary>
        public static void Set(global::Ship ship, int tier)
        {
            if (ship == null) return;
            var nview = ship.GetComponent<ZNetView>();
            if (nview == null || !nview.IsValid()) return;

            // Clamped before either branch, so the direct write and the RPC carry the same value.
            // Asking for 9 with MaxTier 3 sends 3.
            int clamped = Mathf.Clamp(tier, MinTier, MaxTier);
            // The owner writes and applies at once. A non-owner only sends the request, so the
            // tier seen here does not change until the owner's handler has run.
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
            {
                NjordDebug.Debug($"[Tier] {ship.name} set to tier {clamped} (owner={nview.IsOwner()}).");
            }
        }

        /// <summary>
        /// Speed multiplier for this hull's tier. 1.0 the whole time the
        /// feature flag is off.
        /// </summary>
        public static float SpeedFactor(global::Ship ship)
        {
            // Get and StatsFor run on every call. Once a tier has been parsed, StatsFor's cache
            // turns this into a string comparison rather than a parse.
            return UpgradesEnabled ? StatsFor(Get(ship)).Speed : 1f;
        }

        /// <summary>How quickly forward speed comes up to target.</summary>
        public static float AccelFactor(global::Ship ship)
        {
            return UpgradesEnabled ? StatsFor(Get(ship)).Accel : 1f;
        }

        /// <summary>Star string for a tier; empty below tier 2.</summary>
        public static string Stars(int tier)
        {
            if (tier <= MinTier) return string.Empty;
            // Tier 3 gives three stars. Tier 1 and below never reach here, and anything above 4 is
            // drawn as four.
            return new string('★', Mathf.Clamp(tier, MinTier, HardMaxTier));
        }

        /// <summary>Star string for a hull, straight off its ZDO.</summary>
        public static string Stars(global::Ship ship)
        {
            return Stars(Get(ship));
        }
    }

    /// <summary>
    /// Applies a tier's health and cargo, and (on the side that owns the hull)
    /// rescales the stored health to the new bar.
    ///
    /// Added to a hull the first time a tier is applied to it, and reused for
    /// every later change.
    /// </summary>
    public class NjordTierState : MonoBehaviour
    {
        private global::Ship _ship;
        private WearNTear _wear;
        private Container _container;

        /// <summary>
        /// Health, width and height as first captured, before any tier was applied. Every tier is
        /// computed from these, never from the current values, so repeated refits do not compound.
        /// </summary>
        private float _baseHealth;
        private int _baseWidth;
        private int _baseHeight;
        private bool _captured;
        /// <summary>
        /// -1 means no tier has been applied yet. Apply uses it to skip repeats and to decide
        /// whether stored health is rescaled.
        /// </summary>
        private int _appliedTier = -1;

        public static void ApplyTo(global::Ship ship)
        {
            if (ship == null) return;
            var state = ship.GetComponent<NjordTierState>();
            // On an active object, AddComponent runs Awake straight away, so the base values are
            // captured before Apply changes anything.
            if (state == null) state = ship.gameObject.AddComponent<NjordTierState>();
            state.Apply();
        }

        private void Awake()
        {
            _ship = GetComponent<global::Ship>();
            _wear = GetComponent<WearNTear>();
            _container = GetComponentInChildren<Container>();
            Capture();
        }

        private void Capture()
        {
            // Only the first call records anything, so the repeat call from Apply never overwrites
            // the base with values that are already tiered.
            if (_captured) return;
            if (_wear != null) _baseHealth = _wear.m_health;
            if (_container != null)
            {
                _baseWidth = _container.m_width;
                _baseHeight = _container.m_height;
            }
            _captured = true;
        }

        public void Apply()
        {
            try
            {
                Capture();
                if (_ship == null) return;

                // With upgrades off, the hull is driven back to tier 1 stats, which restores base
                // health. Cargo rows already added stay, because ApplyCargo never shrinks.
                int tier = NjordShipTier.UpgradesEnabled ? NjordShipTier.Get(_ship) : NjordShipTier.MinTier;
                // If the tier matches the last one applied, nothing is redone, so repeated ApplyTo
                // calls do not rescale stored health again.
                if (tier == _appliedTier) return;

                var stats = NjordShipTier.StatsFor(tier);

                // The stored health is only rescaled once a tier has already
                // been applied to this hull; the first application leaves the
                // stored value as it is.
                bool rescaleStored = _appliedTier >= NjordShipTier.MinTier;
                ApplyHealth(stats, rescaleStored);
                ApplyCargo(stats);
                _appliedTier = tier;
            }
            catch (Exception ex)
            {
                // The failure is logged and swallowed. If it happens before the last step,
                // _appliedTier keeps its old value, so the next Apply retries the same tier.
                NjordDebug.Warn($"[Tier] Could not apply tier to {name}: {ex.Message}");
            }
        }

        /// <summary>
        /// Changes `m_health` and, when asked, rescales the stored
        /// `ZDOVars.s_health` to keep the bar the same fraction full.
        ///
        /// Owner-side only, written straight to the ZDO.
        /// </summary>
        private void ApplyHealth(NjordShipTier.TierStats stats, bool rescaleStored)
        {
            // Without a WearNTear, or with a zero base, there is no health bar to scale.
            if (_wear == null || _baseHealth <= 0f) return;

            float previous = _wear.m_health;
            float target = _baseHealth * stats.Health;
            // This equal-value early return also skips the stored-health rescale below.
            if (Mathf.Approximately(target, previous)) return;

            _wear.m_health = target;

            if (!rescaleStored) return;
            var nview = GetComponent<ZNetView>();
            if (nview == null || !nview.IsValid() || !nview.IsOwner()) return;

            var zdo = nview.GetZDO();
            if (zdo == null || previous <= 0f) return;

            // Example: base 1000, tier health 1.25, previous maximum 1000 and stored 500 give a
            // target of 1250 and a ratio of 0.5. Stored health becomes 625, so the bar stays half
            // full. An unset stored value defaults to the previous maximum and ends up at the full
            // target.
            float stored = zdo.GetFloat(ZDOVars.s_health, previous);
            float ratio = Mathf.Clamp01(stored / previous);
            zdo.Set(ZDOVars.s_health, target * ratio);
        }

        /// <summary>
        /// Extra ship-container rows, added on to the height the container had
        /// at spawn. Only ever grows: a hull never loses cargo because the
        /// setting was pointed at a smaller tier afterwards, which would be a
        /// quiet way to delete someone's trade goods.
        /// </summary>
        private void ApplyCargo(NjordShipTier.TierStats stats)
        {
            // A zero _baseWidth means no container size was captured, so nothing is grown.
            if (_container == null || _baseWidth <= 0) return;

            // Example: a container spawned 3 rows high with cargo 2 wants 5 rows. If it already
            // has 5 or more, it is left alone.
            int wanted = _baseHeight + stats.Cargo;
            if (wanted <= _container.m_height) return;

            _container.m_height = wanted;
        }
    }
}
