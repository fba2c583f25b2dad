/*
 * Turns a per-hull config string into a priced bill and settles it against a player's inventory.
 * ForHull picks the config entry by hull name, parses it through Parse into cost lines carrying
 * each item's shared name, and caches the result alongside the spec text it came from. Scaled
 * derives upgrade prices from a parsed bill, Have and CanAfford count by shared name, Take removes
 * items after rechecking affordability, and Describe renders the bill. Parsing needs ObjectDB
 * loaded, and the two cache dictionaries are shared static state that Reset empties together.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using UnityEngine;

namespace Njord.Core
{
    /// <summary>
    /// What the shipwright charges for a hull, read from the vendor cost
    /// config. The spec syntax takes any item prefab:
    /// "prefab:amount,prefab:amount".
    ///
    /// Amounts resolve to an item's shared name, which is what Inventory
    /// counts and removes by. A spec that names an unknown prefab is
    /// rejected when it is parsed, with the nearest item name as a
    /// suggestion where there is one.
    /// </summary>
    public static class NjordShipyardCosts
    {
        /// <summary>
        /// Parsed bills per hull key, compared case-insensitively. An entry is always written
        /// together with CachedSpec under the same key so that a lookup can compare spec texts.
        /// </summary>
        static readonly Dictionary<string, Cost> Cache = new Dictionary<string, Cost>(StringComparer.OrdinalIgnoreCase);
        // The config string each cache entry was parsed from. A config
        // edit would otherwise keep charging the old bill; Reset clears
        // the same stale state on world teardown.
        static readonly Dictionary<string, string> CachedSpec = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Clears both caches together, because ForHull reuses an entry only when both dictionaries
        /// hold its key.
        /// </summary>
        public static void Reset()
        {
            Cache.Clear();
            CachedSpec.Clear();
        }

        public sealed class CostLine
        {
            public string Prefab;
            public string SharedName;
            public int Amount;

            public string Display
            {
                get
                {
                    // Any failure in localization falls back to the prefab name the spec used.
                    try
                    {
                        if (Localization.instance != null && !string.IsNullOrEmpty(SharedName))
                            return Localization.instance.Localize(SharedName); // $-keys resolve, plain names pass through
                    }
                    catch {}
                    return Prefab;
                }
            }
        }

        public sealed class Cost
        {
            public string Error;   // non-null = unparsable / unresolvable
            public string ErrorKey;      // language key; ErrorWords fill {0}/{1}
            public object[] ErrorWords;
            /// <summary>
            /// A bill is valid exactly when Fail was never called on it. Lines may still hold
            /// entries parsed before the failing one.
            /// </summary>
            public bool IsValid { get { return Error == null; } }
            public readonly List<CostLine> Lines = new List<CostLine>();

            // Error stays in English for logs; ErrorText answers in the
            // captain's language
            public string ErrorText
            {
                get
                {
                    if (Error == null) return null;
                    return ErrorKey == null ? Error : NjordText.L(ErrorKey, ErrorWords);
                }
            }

            /// <summary>
            /// Records the key and its words for ErrorText and stores the English rendering in
            /// Error, which also makes the bill invalid.
            /// </summary>
            public void Fail(string key, params object[] words)
            {
                ErrorKey = key;
                ErrorWords = words;
                Error = NjordText.En(key, words);
            }
        }

        /// <summary>
        /// "prefab:amount,prefab:amount". Blank entries are ignored so a
        /// trailing comma is harmless; an empty spec is rejected.
        /// </summary>
        public static Cost Parse(string spec)
        {
            var cost = new Cost();
            // Null, empty and whitespace-only specs fail with the same key as a spec made only of
            // blank entries.
            if (string.IsNullOrEmpty(spec) || spec.Trim().Length == 0)
            {
                cost.Fail("njord_cost_none");
                return cost;
            }
            // Every item lookup below needs ObjectDB, so the whole spec fails here rather than
            // reporting each item as unknown.
            if (ObjectDB.instance == null)
            {
                cost.Fail("njord_cost_no_db");
                return cost;
            }

            foreach (var raw in spec.Split(','))
            {
                var entry = raw.Trim();
                if (entry.Length == 0) continue;

                // LastIndexOf lets a prefab name contain a colon: in "a:b:3" the prefab is "a:b"
                // and the amount is 3. A colon at index 0 means there is no prefab, and one at the
                // end means there is no amount.
                int colon = entry.LastIndexOf(':');
                if (colon <= 0 || colon == entry.Length - 1)
                {
                    cost.Fail("njord_cost_format", entry);
                    return cost;
                }
                var prefab = entry.Substring(0, colon).Trim();
                int amount;
                // Only integers in invariant culture are accepted, and zero or negative amounts
                // are rejected, so "Wood:0" fails.
                if (!int.TryParse(entry.Substring(colon + 1).Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out amount) || amount <= 0)
                {
                    cost.Fail("njord_cost_amount", entry);
                    return cost;
                }

                // The first prefab that does not resolve stops the parse. The error names it and
                // adds a suggestion when NearestItemName finds one.
                var shared = ResolveSharedName(prefab);
                if (shared == null)
                {
                    var guess = NearestItemName(prefab);
                    if (guess == null)
                        cost.Fail("njord_cost_no_item", prefab);
                    else
                        cost.Fail("njord_cost_no_item_guess", prefab, guess);
                    return cost;
                }
                cost.Lines.Add(new CostLine { Prefab = prefab, SharedName = shared, Amount = amount });
            }

            // Reached when every entry was blank, as in ", ,".
            if (cost.Lines.Count == 0) cost.Fail("njord_cost_none");
            return cost;
        }

        // The nearest real item prefab name to a prefab that didn't resolve,
        // or null when nothing in ObjectDB is close.
        static string NearestItemName(string wanted)
        {
            try
            {
                if (ObjectDB.instance == null || string.IsNullOrEmpty(wanted)) return null;
                var want = wanted.ToLowerInvariant();
                string best = null;
                int bestScore = int.MaxValue;

                // Scoring works as follows: an exact case-insensitive match scores 0, names that
                // differ only by a trailing "s" score 1, and containment either way scores 2 plus
                // the length difference. Other names are skipped. For example, "wood" against
                // "finewood" scores 2 + 4 = 6.
                foreach (var go in ObjectDB.instance.m_items)
                {
                    if (go == null) continue;
                    var prefab = go.name;
                    var lower = prefab.ToLowerInvariant();

                    int score;
                    if (lower == want) score = 0;
                    else if (lower == want + "s") score = 1;
                    else if (want == lower + "s") score = 1;
                    else if (lower.Contains(want) || want.Contains(lower))
                        score = 2 + Mathf.Abs(lower.Length - want.Length);
                    else continue;

                    // The strict less-than keeps the first item found when scores tie.
                    if (score < bestScore) { bestScore = score; best = prefab; }
                }
                // Scores above 6 are too far to suggest. For example, "wood" against a ten-letter
                // name containing it scores 2 + 6 = 8, which yields null.
                return bestScore <= 6 ? best : null;
            }
            catch { return null; }
        }

        static string ResolveSharedName(string prefab)
        {
            try
            {
                // A missing prefab, ItemDrop, item data or shared data each gives null, which
                // Parse reports as an unknown item.
                var go = ObjectDB.instance.GetItemPrefab(prefab);
                if (go == null) return null;
                var drop = go.GetComponent<ItemDrop>();
                if (drop == null || drop.m_itemData == null || drop.m_itemData.m_shared == null) return null;
                return drop.m_itemData.m_shared.m_name;
            }
            catch { return null; }
        }

        /// <summary>
        /// Scale a bill by an upgrade multiplier, rounding up so refining
        /// is never rounded into free. An invalid bill comes back without
        /// lines and still invalid.
        /// </summary>
        public static Cost Scaled(Cost baseCost, float multiplier)
        {
            // The error fields are copied so that an invalid base bill stays invalid with the same
            // message.
            var scaled = new Cost { Error = baseCost.Error, ErrorKey = baseCost.ErrorKey, ErrorWords = baseCost.ErrorWords };
            if (!baseCost.IsValid) return scaled;
            // Each amount is rounded up and never drops below 1. For example, 3 × 1.5 = 4.5
            // becomes 5, and 2 × 0.1 = 0.2 becomes 1, as does any amount with a multiplier of
            // zero.
            foreach (var line in baseCost.Lines)
                scaled.Lines.Add(new CostLine
                {
                    Prefab = line.Prefab,
                    SharedName = line.SharedName,
                    Amount = Mathf.Max(1, Mathf.CeilToInt(line.Amount * multiplier))
                });
            return scaled;
        }

        /// <summary>
        /// The price for a hull from the vendor cost config. Cached per hull
        /// and keyed on the spec string, so an edited config takes effect
        /// without a restart while an unchanged one costs nothing.
        /// </summary>
        public static Cost ForHull(string prefab)
        {
            // A null prefab is treated as an empty name.
            var key = NjordAltetecExport.CleanPrefab(prefab ?? string.Empty);
            string spec = SpecForHull(key);

            Cost cached;
            string cachedSpec;
            // The cached bill is reused only when both caches hold the key and the stored spec
            // equals the current config text, so any edit to the string forces a reparse.
            if (Cache.TryGetValue(key, out cached) && CachedSpec.TryGetValue(key, out cachedSpec) && cachedSpec == spec)
                return cached;

            var cost = Parse(spec);
            // Invalid bills are cached too, so the warning repeats only when the spec text
            // changes; a bill parsed before the item database is up is not kept.
            if (!cost.IsValid)
                NjordDebug.Warn("[Shipwright] " + key + " is not for sale: " + cost.Error + " (\"" + spec + "\").");
            if (ObjectDB.instance == null) return cost;

            Cache[key] = cost;
            CachedSpec[key] = spec;
            return cost;
        }

        static string SpecForHull(string key)
        {
            // Order matters: "trailership" is tested first, and "vikingship_ashlands" is tested
            // before the plain "vikingship" check that would also match it. Names that match
            // nothing use the default entry.
            var lower = key.ToLowerInvariant();
            if (lower.Contains("trailership")) return Value(NjordConfig.Vendor_Cost_Knarr);
            if (lower.Contains("raft")) return Value(NjordConfig.Vendor_Cost_Raft);
            if (lower.Contains("karve")) return Value(NjordConfig.Vendor_Cost_Karve);
            if (lower.Contains("vikingship_ashlands") || lower.Contains("drakkar")) return Value(NjordConfig.Vendor_Cost_Drakkar);
            if (lower.Contains("vikingship") || lower.Contains("longship")) return Value(NjordConfig.Vendor_Cost_Longship);
            return Value(NjordConfig.Vendor_Cost_Default);
        }

        /// <summary>
        /// A missing config entry yields an empty spec, which Parse rejects as having no cost.
        /// </summary>
        static string Value(ServerSync.SyncedConfigEntry<string> entry) => entry == null ? string.Empty : entry.Value;

        public static int Have(Inventory inventory, CostLine line)
        {
            if (inventory == null || line == null) return 0;
            // A counting fault reads as zero held, so CanAfford answers no instead of throwing.
            try { return inventory.CountItems(line.SharedName); }
            catch { return 0; }
        }

        public static bool CanAfford(Inventory inventory, Cost cost)
        {
            // A null inventory and a missing or invalid bill are never affordable, and every line
            // must be covered in full, together with the other lines of the same item.
            if (inventory == null || cost == null || !cost.IsValid) return false;
            foreach (var line in cost.Lines)
                if (Have(inventory, line) < cost.Lines.Where(l => l.SharedName == line.SharedName).Sum(l => l.Amount)) return false;
            return true;
        }

        /// <summary>
        /// Takes payment in one go; callers check CanAfford first, so a
        /// failure here is exceptional and reported rather than swallowed.
        /// </summary>
        public static bool Take(Inventory inventory, Cost cost)
        {
            // Rechecks affordability so that no removal starts unless every line can be paid.
            if (!CanAfford(inventory, cost)) return false;
            try
            {
                foreach (var line in cost.Lines)
                    inventory.RemoveItem(line.SharedName, line.Amount);
                return true;
            }
            catch (Exception e)
            {
                NjordDebug.Warn("[Shipwright] Could not take payment: " + e.Message);
                return false;
            }
        }

        public static string Describe(Cost cost)
        {
            if (cost == null || !cost.IsValid) return "not for sale";
            var sb = new StringBuilder();
            foreach (var line in cost.Lines)
            {
                // Produces "amount name" pairs separated by ", ".
                if (sb.Length > 0) sb.Append(", ");
                sb.Append(line.Amount).Append(' ').Append(line.Display);
            }
            return sb.ToString();
        }
    }
}
