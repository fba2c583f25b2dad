/*
 * Turns configured price strings such as wood:20,iron:5 into item lines, and counts and removes
 * those items from an inventory. ForHull picks the price setting by hull kind, parses it with
 * Parse, and caches the result per hull until that setting's text changes, while Reset empties the
 * cache. Scaled derives refit prices from a parsed price, CanAfford and Take pay one, and Describe
 * words it for messages. A Cost with a non-null Error is never paid: CanAfford refuses it and
 * Scaled carries the error forward.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Njord.Core
{
    /// <summary>
    /// A price in this world's own items, and the arithmetic for paying one.
    ///
    /// Each configured line names an item prefab; it is resolved through
    /// <see cref="ObjectDB"/> to the item's shared name (`m_shared.m_name`),
    /// which is what `Inventory.CountItems` and `Inventory.RemoveItem` match
    /// on, so counting and spending go through the same name.
    /// </summary>
    public static class NjordShipyardCosts
    {
        /// <summary>Parsed cost per hull prefab, keyed on the spec that made it.</summary>
        private static readonly Dictionary<string, Cost> Cache =
            new Dictionary<string, Cost>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Holds the spec text each cached Cost was parsed from. A cache hit needs an entry in both
        /// maps and an identical spec.
        /// </summary>
        private static readonly Dictionary<string, string> CachedSpec =
            new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>Forgets every parsed price, so they are re-read from the configuration.</summary>
        public static void Reset()
        {
            Cache.Clear();
            CachedSpec.Clear();
        }

        /// <summary>
        /// Prefab is the name the admin typed and is only used for display. SharedName is the name
        /// inventory calls match on.
        /// </summary>
        public sealed class CostLine
        {
            public string Prefab;
            public string SharedName;
            public int Amount;
            public string Display
            {
                get
                {
                    try
                    {
                        if (Localization.instance != null && !string.IsNullOrEmpty(SharedName))
                        {
                            return Localization.instance.Localize(SharedName);
                        }
                    }
                    catch
                    {
                    }
                    // Falls back to the typed prefab name when there is no localisation or no
                    // shared name, or when the lookup throws.
                    return Prefab;
                }
            }
        }

        public sealed class Cost
        {
            public readonly List<CostLine> Lines = new List<CostLine>();
            public string Error;
            /// <summary>
            /// Valid simply means no error. Parse never returns a Cost with no lines and no error.
            /// </summary>
            public bool IsValid => Error == null;
        }

        // ── Parsing ───────────────────────────────────────────────────────────

        /// <summary>
        /// Parse <c>wood:20,iron:5,lox_pie:1</c> into priced lines. Every line
        /// must name an item <see cref="ObjectDB"/> has and a count above zero,
        /// otherwise the whole price is rejected as invalid: a hull with no
        /// legal price must not be sellable for nothing.
        /// </summary>
        public static Cost Parse(string spec)
        {
            var cost = new Cost();

            if (string.IsNullOrEmpty(spec) || spec.Trim().Length == 0)
            {
                cost.Error = "no cost is set";
                return cost;
            }

            if (ObjectDB.instance == null)
            {
                // A price we cannot check against the item database is not one
                // we can take money with.
                cost.Error = "the item database is not up yet";
                return cost;
            }

            // The first bad line ends parsing and makes the whole price invalid. Blank items, as
            // in "wood:20,,iron:5", are skipped.
            string[] parts = spec.Split(',');
            for (int i = 0; i < parts.Length; i++)
            {
                string item = parts[i].Trim();
                if (item.Length == 0) continue;

                // Split at the last colon, so everything before it, colons included, is kept as
                // the prefab name.
                int colon = item.LastIndexOf(':');
                if (colon <= 0 || colon == item.Length - 1)
                {
                    cost.Error = $"\"{item}\" is not PREFAB:AMOUNT";
                    return cost;
                }

                string prefab = item.Substring(0, colon).Trim();
                string amountText = item.Substring(colon + 1).Trim();
                // Only whole positive numbers are accepted: "20.5", "0" or a value too large for
                // an int rejects the price.
                if (!int.TryParse(amountText, System.Globalization.NumberStyles.Integer,
                        System.Globalization.CultureInfo.InvariantCulture, out int amount) || amount <= 0)
                {
                    cost.Error = $"\"{item}\" has no positive amount";
                    return cost;
                }

                string shared = ResolveSharedName(prefab);
                if (shared == null)
                {
                    // A mistyped name is the commonest failure: suggest the
                    // closest item this world's database actually has.
                    string nearest = NearestItemName(prefab);
                    cost.Error = nearest == null
                        ? $"there is no item called \"{prefab}\" in this world"
                        : $"there is no item called \"{prefab}\" in this world - did you mean \"{nearest}\"?";
                    return cost;
                }

                // Repeated items stay as separate lines. CanAfford adds them together, and Take
                // removes each in turn.
                cost.Lines.Add(new CostLine { Prefab = prefab, SharedName = shared, Amount = amount });
            }

            if (cost.Lines.Count == 0)
            {
                // Reached when the spec held only commas and spaces.
                cost.Error = "no cost is set";
            }

            return cost;
        }

        /// <summary>
        /// The item prefab whose name is closest to what the admin typed, or
        /// null when nothing is close. Used only to word an error.
        /// </summary>
        private static string NearestItemName(string wanted)
        {
            try
            {
                if (ObjectDB.instance == null || string.IsNullOrEmpty(wanted)) return null;
                // Matching ignores case and runs against item prefab names, not localised ones.
                string want = wanted.ToLowerInvariant();

                string best = null;
                int bestScore = int.MaxValue;
                foreach (var item in ObjectDB.instance.m_items)
                {
                    if (item == null) continue;
                    string name = item.name;
                    string lower = name.ToLowerInvariant();

                    int score;
                    // An exact match scores 0, a trailing "s" either way scores 1, and otherwise,
                    // when one name contains the other, the score is 2 plus the length difference.
                    // For example, "iron" scores 5 against "ironore" and 7 against "ironscrap". On
                    // a tie the first item found is kept.
                    if (lower == want) score = 0;
                    else if (lower == want + "s" || want == lower + "s") score = 1;
                    else if (lower.Contains(want) || want.Contains(lower)) score = 2 + Mathf.Abs(lower.Length - want.Length);
                    else continue;

                    if (score < bestScore)
                    {
                        bestScore = score;
                        best = name;
                    }
                }

                // Only scores of 6 or less are suggested, so "ironscrap" in the example above is
                // not offered.
                return bestScore <= 6 ? best : null;
            }
            catch
            {
                return null;
            }
        }

        private static string ResolveSharedName(string prefab)
        {
            try
            {
                // Anything that is not an ItemDrop prefab with shared data gives null, which Parse
                // reports as an unknown item.
                GameObject item = ObjectDB.instance.GetItemPrefab(prefab);
                if (item == null) return null;
                ItemDrop drop = item.GetComponent<ItemDrop>();
                if (drop == null || drop.m_itemData == null || drop.m_itemData.m_shared == null) return null;
                return drop.m_itemData.m_shared.m_name;
            }
            catch
            {
                return null;
            }
        }

        // ── Look-up ───────────────────────────────────────────────────────────

        /// <summary>
        /// The configured price of a hull, picked by what the hull is, and
        /// cached until its configured spec changes.
        /// </summary>
        public static Cost ForHull(string prefab)
        {
            // The cache is keyed on the cleaned name and ignores case, so names that differ only
            // in case share one entry.
            string key = NjordAltetecExport.CleanPrefab(prefab ?? string.Empty);
            string spec = SpecForHull(key);

            if (Cache.TryGetValue(key, out Cost cached)
                && CachedSpec.TryGetValue(key, out string cachedSpec)
                && cachedSpec == spec)
            {
                return cached;
            }

            var cost = Parse(spec);
            // Invalid prices are warned about and still cached, so the warning appears once per
            // spec text rather than on every lookup.
            if (!cost.IsValid)
            {
                NjordDebug.Warn($"[Shipwright] {key} is not for sale: {cost.Error} (\"{spec}\").");
            }

            // A price read before the item database is up is not kept.
            if (ObjectDB.instance == null) return cost;

            Cache[key] = cost;
            CachedSpec[key] = spec;
            return cost;
        }

        /// <summary>Which price setting a prefab is sold under.</summary>
        private static string SpecForHull(string key)
        {
            string k = key.ToLowerInvariant();

            // Checked in this order: raft, karve, drakkar, longship, and
            // everything else falls back to the default price.
            if (k.Contains("raft")) return Value(NjordConfig.Vendor_Cost_Raft);
            if (k.Contains("karve")) return Value(NjordConfig.Vendor_Cost_Karve);
            if (k.Contains("vikingship_ashlands") || k.Contains("drakkar")) return Value(NjordConfig.Vendor_Cost_Drakkar);
            if (k.Contains("vikingship") || k.Contains("longship")) return Value(NjordConfig.Vendor_Cost_Longship);
            return Value(NjordConfig.Vendor_Cost_Default);
        }

        private static string Value(ServerSync.SyncedConfigEntry<string> entry)
        {
            // A missing entry gives the empty string, which Parse reports as no cost being set.
            return entry != null ? entry.Value : string.Empty;
        }

        /// <summary>A copy of <paramref name="baseCost"/> with every amount multiplied, rounded up and never below one.</summary>
        public static Cost Scaled(Cost baseCost, float multiplier)
        {
            // The error is copied, so a hull that cannot be sold also cannot be refitted, for the
            // same reason.
            var scaled = new Cost { Error = baseCost.Error };
            if (!baseCost.IsValid) return scaled;

            foreach (var line in baseCost.Lines)
            {
                scaled.Lines.Add(new CostLine
                {
                    Prefab = line.Prefab,
                    SharedName = line.SharedName,
                    Amount = Mathf.Max(1, Mathf.CeilToInt(line.Amount * multiplier))
                });
            }

            return scaled;
        }

        // ── Money ─────────────────────────────────────────────────────────────

        public static int Have(Inventory inventory, CostLine line)
        {
            if (inventory == null || line == null) return 0;
            try
            {
                // Counted by shared name, the same name RemoveItem uses in Take. An exception
                // counts as having none.
                return inventory.CountItems(line.SharedName, -1, true);
            }
            catch
            {
                return 0;
            }
        }

        public static bool CanAfford(Inventory inventory, Cost cost)
        {
            if (inventory == null || cost == null || !cost.IsValid) return false;
            // Example: wood:10,wood:5 with 12 wood in the inventory needs 15 and fails, even
            // though each line alone would pass.
            foreach (var line in cost.Lines)
            {
                // Lines naming the same item are owed together.
                if (Have(inventory, line) < cost.Lines.Where(l => l.SharedName == line.SharedName).Sum(l => l.Amount)) return false;
            }
            return true;
        }

        /// <summary>
        /// Take the whole price. Nothing is touched unless every line can be
        /// paid; each line is removed by the item's shared name.
        /// </summary>
        public static bool Take(Inventory inventory, Cost cost)
        {
            // Affordability is checked again here, so callers do not need to call CanAfford first.
            if (!CanAfford(inventory, cost)) return false;

            try
            {
                foreach (var line in cost.Lines)
                {
                    inventory.RemoveItem(line.SharedName, line.Amount, -1, true);
                }
                return true;
            }
            catch (Exception ex)
            {
                NjordDebug.Warn($"[Shipwright] Could not take payment: {ex.Message}");
                return false;
            }
        }

        public static string Describe(Cost cost)
        {
            if (cost == null || !cost.IsValid) return "not for sale";
            System.Text.StringBuilder text = new System.Text.StringBuilder();
            foreach (var line in cost.Lines)
            {
                if (text.Length > 0) text.Append(", ");
                // Each line reads as its amount followed by the item's display name, with lines
                // joined by ", ".
                text.Append(line.Amount).Append(' ').Append(line.Display);
            }
            return text.ToString();
        }
    }
}
