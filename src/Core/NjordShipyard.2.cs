/*
 * Sells new hulls and refits existing ones for items taken from the buyer's inventory. The hulls
 * on offer come from a configured list, or else from every ZNetScene prefab that carries a Ship
 * component, and DisplayName turns a prefab into the label shown for it. A purchase finds a clear
 * berth with ResolveLaunchPoint, spawns the hull through SpawnHull, and only then takes payment
 * through NjordShipyardCosts, destroying the new hull if payment fails. A refit prices the next
 * tier as the hull's own price times CostMultiplierFor, takes the payment first, then hands the
 * new tier to NjordShipTier.Set.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Njord.Core
{
    /// <summary>
    /// The harbour selling hulls, and refitting a hull up to the next tier.
    ///
    /// A hull is a Ship prefab the game already knows how to build, spawned
    /// with a plain `Instantiate` at the launch point the caller gives.
    ///
    /// The price comes from <see cref="NjordShipyardCosts"/>, which reads the
    /// configured cost for the kind of hull being sold; an upgrade costs that
    /// price scaled by a per-tier multiplier.
    /// </summary>
    public static class NjordShipyard
    {
        /// <summary>
        /// Radius, in world units, searched around a candidate point for other hulls. The rings in
        /// ResolveLaunchPoint are 10 units apart, just wider than this.
        /// </summary>
        private const float ClearRadius = 9f;

        /// <summary>
        /// What is for sale here. Admin list if they set one, otherwise every
        /// Ship in the world's prefab database.
        /// </summary>
        public static List<string> OfferedHulls()
        {
            var list = new List<string>();

            string configured = NjordConfig.Vendor_HullList != null ? NjordConfig.Vendor_HullList.Value : null;
            // A value of only spaces falls through to the world list. A value like ",," takes the
            // configured path and returns an empty list.
            if (!string.IsNullOrEmpty(configured) && configured.Trim().Length > 0)
            {
                // Admin-defined, so every name still has to be something this
                // world can spawn: a typo must not leave a menu row that takes
                // the money and then fails to spawn.
                foreach (string item in configured.Split(','))
                {
                    string prefab = item.Trim();
                    if (prefab.Length == 0) continue;
                    if (!IsHull(prefab))
                    {
                        NjordDebug.Warn($"[Shipwright] Vendor_HullList names \"{prefab}\", which is not a hull in this world; skipped.");
                        continue;
                    }
                    // Duplicates are dropped with a case-sensitive match, and the admin's order is
                    // kept. Unlike the world list below, this list is not sorted.
                    if (!list.Contains(prefab)) list.Add(prefab);
                }
                return list;
            }

            try
            {
                ZNetScene scene = ZNetScene.instance;
                // Before the scene exists there is nothing to offer, and an empty list is
                // returned.
                if (scene == null) return list;

                foreach (string name in scene.GetPrefabNames())
                {
                    if (string.IsNullOrEmpty(name)) continue;
                    GameObject prefab = scene.GetPrefab(name);
                    if (prefab == null) continue;
                    if (prefab.GetComponent<global::Ship>() == null) continue;
                    list.Add(name);
                }

                // The sort ignores case, so the menu order does not depend on the order prefabs
                // were registered in.
                list.Sort(StringComparer.OrdinalIgnoreCase);
            }
            catch (Exception ex)
            {
                // A failure part-way returns whatever hulls were collected before it, unsorted.
                NjordDebug.Warn($"[Shipwright] Could not list the hulls: {ex.Message}");
            }

            return list;
        }

        public static bool IsHull(string prefab)
        {
            if (string.IsNullOrEmpty(prefab) || ZNetScene.instance == null) return false;
            var p = ZNetScene.instance.GetPrefab(prefab);
            // Uses the same test as the world list: a registered prefab that carries a Ship
            // component.
            return p != null && p.GetComponent<global::Ship>() != null;
        }

        /// <summary>
        /// The name shown for a hull: the localised `Piece.m_name` when there
        /// is one, otherwise "Drakkar" or "Longship" for the two vanilla
        /// longships, and as a last resort the cleaned prefab name.
        /// </summary>
        public static string DisplayName(string prefab)
        {
            string name = NjordAltetecExport.CleanPrefab(prefab ?? string.Empty);
            string localised = LocalisedName(name);
            if (!string.IsNullOrEmpty(localised)) return localised;

            // Only reached when localisation gives nothing. The comparison ignores case on the
            // cleaned name.
            string key = name.ToLowerInvariant();
            if (key == "vikingship_ashlands") return "Drakkar";
            if (key == "vikingship") return "Longship";
            return name;
        }

        private static string LocalisedName(string prefabName)
        {
            try
            {
                if (ZNetScene.instance == null || Localization.instance == null) return null;
                GameObject go = ZNetScene.instance.GetPrefab(prefabName);
                if (go == null) return null;

                Piece piece = go.GetComponent<Piece>();
                string key = piece != null ? piece.m_name : null;
                if (string.IsNullOrEmpty(key)) return null;

                string shown = Localization.instance.Localize(key).Trim();
                // A raw `$key` or `[Key] text` means the translation is
                // missing; the prefab name is the better sign.
                if (string.IsNullOrEmpty(shown) || shown.StartsWith("$") || shown.Contains("[")) return null;
                return shown;
            }
            catch
            {
                return null;
            }
        }

        // ── Where the hull goes ────────────────────────────────────────────────

        /// <summary>
        /// True when no hull already occupies `point`. Only colliders that
        /// belong to a Ship count, so unrelated props never block a launch.
        /// </summary>
        private static bool IsClear(Vector3 point)
        {
            try
            {
                // Any collider with a Ship in its parent chain blocks the point, including a
                // hull's own child colliders, so one hull within 9 units is enough.
                foreach (Collider collider in Physics.OverlapSphere(point, ClearRadius))
                {
                    if (collider == null) continue;
                    if (collider.GetComponentInParent<global::Ship>() != null) return false;
                }
            }
            catch
            {
                return true; // a failed check must not make buying impossible
            }
            return true;
        }

        /// <summary>
        /// The launch point nearest to `preferred` that no hull already
        /// occupies, tried on rings of 10, 20 and 30 m around it, so a fleet
        /// bought at one vendor does not stack its newborns.
        /// </summary>
        public static Vector3 ResolveLaunchPoint(Vector3 preferred)
        {
            if (IsClear(preferred)) return preferred;

            // Three rings at 10, 20 and 30 units, nearest first, with twelve points each at
            // 30-degree steps. At most 37 points are tested, counting the preferred one.
            for (float range = 10f; range <= 30f; range += 10f)
            {
                for (int step = 0; step < 12; step++)
                {
                    float angle = step * 30f;
                    // Angle 0 points along world +Z and 90 along +X, so on the first ring the
                    // second candidate is preferred + (10, 0, 0).
                    Vector3 dir = Quaternion.Euler(0f, angle, 0f) * Vector3.forward;
                    Vector3 candidate = preferred + dir * range;
                    candidate.y = preferred.y;

                    if (IsClear(candidate)) return candidate;
                }
            }

            // All are taken. Falling back to the preferred site keeps the
            // vendor working for a world that has already filled its harbour.
            NjordDebug.Warn("[Shipwright] Every berth at the harbour is occupied; delivering on top of the moorings.");
            return preferred;
        }

        /// <summary>
        /// Spawn the chosen hull at `position`, pointed along `facing`
        /// (flattened to the horizontal).
        /// </summary>
        public static global::Ship SpawnHull(string prefab, Vector3 position, Vector3 facing)
        {
            try
            {
                if (ZNetScene.instance == null) return null;
                GameObject template = ZNetScene.instance.GetPrefab(prefab);
                if (template == null || template.GetComponent<global::Ship>() == null)
                {
                    NjordDebug.Warn($"[Shipwright] \"{prefab}\" is not a hull this world can build.");
                    return null;
                }

                // Only the horizontal direction counts. A facing with squared length 0.01 or less
                // after flattening, such as zero or nearly straight up, spawns with the identity
                // rotation.
                facing.y = 0f;
                Quaternion rotation = facing.sqrMagnitude > 0.01f
                    ? Quaternion.LookRotation(facing.normalized)
                    : Quaternion.identity;

                // If the clone somehow lacks a Ship, null is returned and BuyHull reports a failed
                // launch.
                GameObject clone = UnityEngine.Object.Instantiate(template, position, rotation);
                return clone != null ? clone.GetComponent<global::Ship>() : null;
            }
            catch (Exception ex)
            {
                NjordDebug.Warn($"[Shipwright] Could not launch {prefab}: {ex.Message}");
                return null;
            }
        }

        // ── Buying ────────────────────────────────────────────────────────────

        /// <summary>
        /// Take the price and launch the hull at the launch point.
        /// Returns false with nothing taken when it cannot.
        /// </summary>
        public static bool BuyHull(Player player, string prefab, Vector3 launchPoint, Vector3 facing, out string message)
        {
            message = null;
            if (player == null)
            {
                message = "There is nobody here to sell to.";
                return false;
            }

            // An invalid price stops the sale here, before any inventory check or spawn.
            NjordShipyardCosts.Cost cost = NjordShipyardCosts.ForHull(prefab);
            if (!cost.IsValid)
            {
                message = $"{DisplayName(prefab)} is not for sale: {cost.Error}.";
                return false;
            }

            Inventory inventory = player.GetInventory();
            // Checked before spawning, so a buyer who cannot pay never causes a hull to appear.
            // Take checks again after the spawn.
            if (!NjordShipyardCosts.CanAfford(inventory, cost))
            {
                message = $"You cannot pay for a {DisplayName(prefab)}.";
                return false;
            }

            // Spawn first, charge second, and charge only on a real launch,
            // resolving a clear berth right here so the hull lands where it is
            // delivered. If the payment then fails, the new hull is removed.
            Vector3 place = ResolveLaunchPoint(launchPoint);
            global::Ship ship = SpawnHull(prefab, place, facing);
            if (ship == null)
            {
                message = $"The {DisplayName(prefab)} could not be launched. Nothing was taken.";
                return false;
            }

            if (!NjordShipyardCosts.Take(inventory, cost))
            {
                message = "Your payment could not be taken.";
                // The spawned hull is removed through ZNetScene, so a failed payment leaves no
                // hull behind.
                if (ZNetScene.instance != null) ZNetScene.instance.Destroy(ship.gameObject);
                return false;
            }

            message = $"{DisplayName(prefab)} launched. She's yours.";
            NjordDebug.Info($"[Shipwright] {player.GetPlayerName()} bought a {prefab} for {NjordShipyardCosts.Describe(cost)}.");
            return true;
        }

        // ── Upgrading what is already afloat ─────────────────────────────────

        /// <summary>
        /// What the next rung costs, as a multiple of the hull's own price.
        /// The configured list gives one multiplier per rung, starting at
        /// tier 2; without a usable entry the multiplier is the target tier
        /// itself (2x, 3x, 4x).
        /// </summary>
        public static float CostMultiplierFor(int targetTier)
        {
            string configured = NjordConfig.Upgrade_CostMultiplier != null ? NjordConfig.Upgrade_CostMultiplier.Value : null;
            if (!string.IsNullOrEmpty(configured))
            {
                string[] items = configured.Split(',');
                // Tier 2 maps to the first entry. With "1.5,2.5", tier 2 costs 1.5x and tier 3
                // 2.5x, while tier 4 has no entry and falls back to 4x.
                int index = targetTier - (NjordShipTier.MinTier + 1); // tier 2 is the first rung
                // An unparsable, zero, negative, NaN or infinite entry falls back to the default
                // for that tier only.
                if (index >= 0 && index < items.Length
                    && float.TryParse(items[index].Trim(), System.Globalization.NumberStyles.Float,
                        System.Globalization.CultureInfo.InvariantCulture, out float parsed)
                    && parsed > 0f && !float.IsInfinity(parsed))
                {
                    return parsed;
                }
            }

            // The default multiplier is the target tier itself, never below 1.
            return Mathf.Max(NjordShipTier.MinTier, targetTier);
        }

        /// <summary>
        /// The price of taking `ship` to the next rung, or null when there is no
        /// next rung (already at the ceiling).
        /// </summary>
        public static NjordShipyardCosts.Cost UpgradeCost(global::Ship ship, out int targetTier)
        {
            targetTier = 0;
            if (ship == null) return null;
            int current = NjordShipTier.Get(ship);
            // Compared against the configured ceiling, so no target tier past MaxTier is ever
            // produced.
            if (current >= NjordShipTier.MaxTier) return null;
            targetTier = current + 1;

            // The price is looked up under the cleaned object name, the same key ForHull uses when
            // selling.
            string prefab = NjordAltetecExport.CleanPrefab(ship.gameObject.name);
            NjordShipyardCosts.Cost baseCost = NjordShipyardCosts.ForHull(prefab);
            // Example: a hull priced wood:20, taken to tier 2 with the default multiplier, costs
            // wood:40.
            return NjordShipyardCosts.Scaled(baseCost, CostMultiplierFor(targetTier));
        }

        /// <summary>
        /// Raise the hull one tier, paid for from the buyer's inventory
        /// exactly like a new hull.
        /// </summary>
        public static bool UpgradeShip(Player player, global::Ship ship, out string message)
        {
            message = null;

            // With upgrades off nothing is refitted, though Get still reports any tier already
            // stored.
            if (!NjordShipTier.UpgradesEnabled)
            {
                message = "This harbour does not refit hulls.";
                return false;
            }
            if (player == null || ship == null)
            {
                message = "Stand aboard the vessel you want refitted.";
                return false;
            }

            int current = NjordShipTier.Get(ship);
            // Checked here to give its own message. Otherwise UpgradeCost would return null and
            // the generic wording would be used.
            if (current >= NjordShipTier.MaxTier)
            {
                message = "She is already as good as this harbour can make her.";
                return false;
            }

            NjordShipyardCosts.Cost cost = UpgradeCost(ship, out int target);
            if (cost == null || !cost.IsValid)
            {
                message = $"She cannot be refitted here: {cost?.Error ?? "no price is set"}.";
                return false;
            }

            Inventory inventory = player.GetInventory();
            // Payment comes before the tier change. Take checks affordability itself and removes
            // nothing when a line cannot be paid.
            if (!NjordShipyardCosts.Take(inventory, cost))
            {
                message = "You cannot pay for the refit.";
                return false;
            }

            // On a hull this side does not own, Set only sends the request, so the stars in the
            // message show the tier that was asked for.
            NjordShipTier.Set(ship, target);

            string name = NjordShipName.Get(ship);
            message = string.IsNullOrEmpty(name)
                ? $"Refitted to {NjordShipTier.Stars(target)}."
                : $"{name} refitted to {NjordShipTier.Stars(target)}.";

            NjordDebug.Info($"[Shipwright] {player.GetPlayerName()} refitted a {ship.gameObject.name} to tier {target}.");
            return true;
        }
    }
}
