using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using UnityEngine;

namespace Njord.Core
{
    /// <summary>
    /// What a vendored hull costs the captain who buys it: a
    /// PREFAB:AMOUNT, PREFAB:AMOUNT list read from config and checked
    /// against the item database.
    /// </summary>
    public static class NjordShipyardCosts
    {
        /// <summary>One requirement: a prefab and how many.</summary>
        public sealed class CostLine
        {
            /// <summary>
            /// Inventory counts and removals go by SharedName; Prefab is only the display fallback
            /// and the config spelling.
            /// </summary>
            public string Prefab;
            public string SharedName;
            public int Amount;

            /// <summary>The name the player reads, or the prefab name when it cannot be localized.</summary>
            public string Display
            {
                get
                {
                    // A failed lookup falls back to the prefab name, so Describe never throws from
                    // reading this property.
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
                    return Prefab;
                }
            }
        }

        /// <summary>
        /// A parsed cost. <see cref="Error"/> says what failed, and is null
        /// when the cost is valid.
        /// </summary>
        public sealed class Cost
        {
            public readonly List<CostLine> Lines = new List<CostLine>();
            public string Error;

            public bool IsValid { get { return Error == null; } }
        }

        /// <summary>
        /// Keys are cleaned prefab names compared case-insensitively, so "Karve" and "karve" share
        /// one entry.
        /// </summary>
        static readonly Dictionary<string, Cost> Cache =
            new Dictionary<string, Cost>(StringComparer.OrdinalIgnoreCase);

        /// The spec each cache entry was built from, so a changed config value is
        /// re-parsed rather than served from the cache.
        static readonly Dictionary<string, string> CachedSpec =
            new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>Forgets every parsed cost.</summary>
        public static void Reset()
        {
            Cache.Clear();
            CachedSpec.Clear();
        }

        /// <summary>
        /// Parses <c>PREFAB:AMOUNT,PREFAB:AMOUNT</c> against the item database.
        /// Unknown names are NOT silently dropped: the whole cost is refused and
        /// says which name it could not find.
        /// </summary>
        public static Cost Parse(string spec)
        {
            Cost cost = new Cost();
            // A spec of only whitespace counts as unset.
            if (string.IsNullOrEmpty(spec) || spec.Trim().Length == 0)
            {
                cost.Error = "no cost is set";
                return cost;
            }
            // ForHull does not cache this result, so the spec is read again once the database is up.
            if (ObjectDB.instance == null)
            {
                cost.Error = "the item database is not up yet";
                return cost;
            }

            string[] parts = spec.Split(',');
            for (int i = 0; i < parts.Length; i++)
            {
                string part = parts[i].Trim();
                // Empty pieces from doubled or trailing commas are skipped: "Wood:10,,Stone:5,"
                // gives two lines.
                if (part.Length == 0)
                {
                    continue;
                }
                // The last colon splits, so a name holding a colon keeps it. A colon at 0 means
                // there is no name; a colon at the end means there is no amount.
                int colon = part.LastIndexOf(':');
                if (colon <= 0 || colon == part.Length - 1)
                {
                    cost.Error = "\"" + part + "\" is not PREFAB:AMOUNT";
                    return cost;
                }
                string prefab = part.Substring(0, colon).Trim();
                int amount;
                // Parsed with the invariant culture. "Wood:0", "Wood:-3" and "Wood:x" are all
                // refused.
                if (!int.TryParse(
                        part.Substring(colon + 1).Trim(),
                        NumberStyles.Integer,
                        CultureInfo.InvariantCulture,
                        out amount) ||
                    amount <= 0)
                {
                    cost.Error = "\"" + part + "\" has no positive amount";
                    return cost;
                }

                // The first unknown name ends the parse. Lines already added stay in Lines, but
                // the set Error marks the whole cost invalid.
                string sharedName = ResolveSharedName(prefab);
                if (sharedName == null)
                {
                    string near = NearestItemName(prefab);
                    cost.Error = near == null
                        ? "there is no item called \"" + prefab + "\" in this world"
                        : "there is no item called \"" + prefab + "\" in this world - did you mean \"" + near + "\"?";
                    return cost;
                }
                // A prefab named twice gives two separate lines; amounts are not summed.
                cost.Lines.Add(new CostLine { Prefab = prefab, SharedName = sharedName, Amount = amount });
            }

            // Reached when every piece was empty, as in ",,".
            if (cost.Lines.Count == 0)
            {
                cost.Error = "no cost is set";
            }
            return cost;
        }

        /// <summary>
        /// The registered item closest to a misspelt one, by whole-name relation
        /// only: a case difference, a plural, or one name containing the other.
        /// </summary>
        static string NearestItemName(string wanted)
        {
            try
            {
                if (ObjectDB.instance == null || string.IsNullOrEmpty(wanted))
                {
                    return null;
                }
                // Scores are 0 for the same name in another case, 1 for a plural either way, and 2
                // plus the length difference when one name contains the other. "bronz" against
                // "bronze" scores 3.
                string want = wanted.ToLowerInvariant();
                string bestName = null;
                int bestScore = int.MaxValue;
                foreach (GameObject entry in ObjectDB.instance.m_items)
                {
                    if (entry == null)
                    {
                        continue;
                    }
                    string name = entry.name;
                    string candidate = name.ToLowerInvariant();
                    int score;
                    if (candidate == want)
                    {
                        score = 0;
                    }
                    else if (candidate == want + "s")
                    {
                        score = 1;
                    }
                    else if (want == candidate + "s")
                    {
                        score = 1;
                    }
                    else if (candidate.Contains(want) || want.Contains(candidate))
                    {
                        score = 2 + Mathf.Abs(candidate.Length - want.Length);
                    }
                    else
                    {
                        continue;
                    }
                    // The comparison is strict, so on a tie the entry earlier in the database
                    // wins.
                    if (score < bestScore)
                    {
                        bestScore = score;
                        bestName = name;
                    }
                }
                // Only close matches are offered as a suggestion.
                return bestScore <= 6 ? bestName : null;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>The shared name a prefab stacks as — its inventory identity.</summary>
        static string ResolveSharedName(string prefab)
        {
            try
            {
                GameObject item = ObjectDB.instance.GetItemPrefab(prefab);
                if (item == null)
                {
                    return null;
                }
                ItemDrop drop = item.GetComponent<ItemDrop>();
                if (drop == null || drop.m_itemData == null || drop.m_itemData.m_shared == null)
                {
                    return null;
                }
                return drop.m_itemData.m_shared.m_name;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>The cost of one vendored hull, from whichever config line names it.</summary>
        public static Cost ForHull(string prefab)
        {
            // A null prefab becomes an empty key and falls through to the default spec.
            string key = NjordAltetecExport.CleanPrefab(prefab ?? string.Empty);
            string spec = SpecForHull(key);

            // The spec is read fresh on every call, so a changed or synced config value misses the
            // cache without a Reset.
            Cost cached;
            string cachedSpec;
            if (Cache.TryGetValue(key, out cached) &&
                CachedSpec.TryGetValue(key, out cachedSpec) &&
                cachedSpec == spec)
            {
                return cached;
            }

            Cost parsed = Parse(spec);
            // An invalid cost is LOGGED at the point of failure, not only
            // surfaced to whoever happens to try buying.
            if (!parsed.IsValid)
            {
                NjordDebug.Warn("[Shipwright] " + key + " is not for sale: " + parsed.Error +
                                " (\"" + spec + "\").");
            }
            if (ObjectDB.instance == null)
            {
                return parsed;
            }
            Cache[key] = parsed;
            CachedSpec[key] = spec;
            return parsed;
        }

        static string SpecForHull(string key)
        {
            // Matches are substrings checked in order. "vikingship_ashlands" must come before
            // "vikingship", or that hull would be priced as a longship.
            string p = key.ToLowerInvariant();
            if (p.Contains("trailership"))
            {
                return Value(NjordConfig.Vendor_Cost_Knarr);
            }
            if (p.Contains("raft"))
            {
                return Value(NjordConfig.Vendor_Cost_Raft);
            }
            if (p.Contains("karve"))
            {
                return Value(NjordConfig.Vendor_Cost_Karve);
            }
            if (p.Contains("vikingship_ashlands") || p.Contains("drakkar"))
            {
                return Value(NjordConfig.Vendor_Cost_Drakkar);
            }
            if (p.Contains("vikingship") || p.Contains("longship"))
            {
                return Value(NjordConfig.Vendor_Cost_Longship);
            }
            return Value(NjordConfig.Vendor_Cost_Default);
        }

        /// <summary>The entry's value, or empty when the entry is missing.</summary>
        static string Value(ServerSync.SyncedConfigEntry<string> entry)
        {
            return entry == null ? string.Empty : entry.Value;
        }

        /// <summary>
        /// A hull's cost with every amount scaled and rounded UP: rounding down
        /// would quietly cheapen a fractional multiplier to nothing, and a cost
        /// that is not a whole number cannot be put in an inventory.
        /// </summary>
        public static Cost Scaled(Cost baseCost, float multiplier)
        {
            // Error is copied so an invalid base cost stays invalid when scaled.
            Cost scaled = new Cost { Error = baseCost.Error };
            if (!baseCost.IsValid)
            {
                return scaled;
            }
            for (int i = 0; i < baseCost.Lines.Count; i++)
            {
                CostLine line = baseCost.Lines[i];
                // For example, 5 at 0.3 gives ceil(1.5) = 2, and 5 at 0.05 gives ceil(0.25) = 1. A
                // zero or negative multiplier still asks for 1 of each.
                scaled.Lines.Add(new CostLine
                {
                    Prefab = line.Prefab,
                    SharedName = line.SharedName,
                    Amount = Mathf.Max(1, Mathf.CeilToInt(line.Amount * multiplier)),
                });
            }
            return scaled;
        }

        /// <summary>How many of a line's item an inventory holds.</summary>
        public static int Have(Inventory inventory, CostLine line)
        {
            if (inventory == null || line == null)
            {
                return 0;
            }
            try
            {
                // Every stack with this shared name counts, whatever prefab it came from.
                return inventory.CountItems(line.SharedName);
            }
            catch
            {
                return 0;
            }
        }

        public static bool CanAfford(Inventory inventory, Cost cost)
        {
            if (inventory == null || cost == null || !cost.IsValid)
            {
                return false;
            }
            for (int i = 0; i < cost.Lines.Count; i++)
            {
                // Lines naming the same item are owed together.
                if (Have(inventory, cost.Lines[i]) < cost.Lines.Where(l => l.SharedName == cost.Lines[i].SharedName).Sum(l => l.Amount))
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Takes a whole cost, or none of it: every line is checked first, and a
        /// purchase that fails on its second material must not have burned its first.
        /// </summary>
        public static bool Take(Inventory inventory, Cost cost)
        {
            // Every line is checked before any item is removed.
            if (!CanAfford(inventory, cost))
            {
                return false;
            }
            try
            {
                for (int i = 0; i < cost.Lines.Count; i++)
                {
                    inventory.RemoveItem(cost.Lines[i].SharedName, cost.Lines[i].Amount);
                }
                return true;
            }
            catch (Exception ex)
            {
                NjordDebug.Warn("[Shipwright] Could not take payment: " + ex.Message);
                return false;
            }
        }

        /// <summary>'80 Oak_wood, 40 IronBar' — the captain always sees what a hull is worth.</summary>
        public static string Describe(Cost cost)
        {
            // A null cost and an invalid cost read alike; the Error text is not shown here.
            if (cost == null || !cost.IsValid)
            {
                return "not for sale";
            }
            var sb = new System.Text.StringBuilder();
            for (int i = 0; i < cost.Lines.Count; i++)
            {
                if (sb.Length > 0)
                {
                    sb.Append(", ");
                }
                sb.Append(cost.Lines[i].Amount).Append(' ').Append(cost.Lines[i].Display);
            }
            return sb.ToString();
        }
    }
}
