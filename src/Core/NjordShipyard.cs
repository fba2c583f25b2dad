using System;
using System.Collections.Generic;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace Njord.Core
{
    public static class NjordShipyard
    {
        const float ClearRadius = 9f;

        /// <summary>
        /// The hulls on sale: every prefab that is a Ship, sorted for the menu.
        /// Vendor_HullList overrides it outright — an admin names exactly what is on sale,
        /// and an unknown name is dropped with a WARN.
        /// </summary>
        public static List<string> OfferedHulls()
        {
            var offered = new List<string>();

            string configured = NjordConfig.Vendor_HullList?.Value;
            if (!string.IsNullOrEmpty(configured) && configured.Trim().Length > 0)
            {
                foreach (string part in configured.Split(','))
                {
                    string hull = part.Trim();
                    if (hull.Length == 0) continue;
                    if (!IsHull(hull))
                    {
                        NjordDebug.Warn($"[Shipwright] Vendor_HullList names \"{hull}\", which is not a hull in this world; skipped.");
                        continue;
                    }
                    if (!offered.Contains(hull)) offered.Add(hull);
                }
                return offered;
            }

            try
            {
                ZNetScene scene = ZNetScene.instance;
                if (scene == null) return offered;

                foreach (string prefabName in scene.GetPrefabNames())
                {
                    if (string.IsNullOrEmpty(prefabName)) continue;
                    GameObject prefab = scene.GetPrefab(prefabName);
                    if (prefab == null || prefab.GetComponent<Ship>() == null) continue;

                    // The Trailership is only offered when it carries Njord's knarr mark.
                    if (prefabName == "Trailership" && prefab.GetComponent<NjordKnarrMark>() == null) continue;

                    offered.Add(prefabName);
                }

                offered.Sort(StringComparer.OrdinalIgnoreCase);
            }
            catch (Exception e)
            {
                NjordDebug.Warn($"[Shipwright] Could not list the hulls: {e.Message}");
            }

            return offered;
        }

        public static bool IsHull(string prefab)
        {
            if (string.IsNullOrEmpty(prefab) || ZNetScene.instance == null) return false;
            GameObject prefabObject = ZNetScene.instance.GetPrefab(prefab);
            return prefabObject != null && prefabObject.GetComponent<Ship>() != null;
        }

        /// <summary>
        /// What a player sees: the hull's own localised Piece name when it has one, otherwise
        /// a readable name for the two vanilla longships, otherwise the cleaned prefab name.
        /// </summary>
        public static string DisplayName(string prefab)
        {
            string clean = NjordAltetecExport.CleanPrefab(prefab ?? string.Empty);

            string local = LocalisedName(clean);
            if (!string.IsNullOrEmpty(local)) return local;

            string lower = clean.ToLowerInvariant();
            if (lower == "vikingship_ashlands") return "Drakkar";
            if (lower == "vikingship")          return "Longship";
            return clean;
        }

        /// <summary>
        /// The prefab's authored, localised name, or null when there isn't one worth showing.
        /// A raw "$key" that resolves nowhere, or a name still carrying a bracket, is not a name.
        /// </summary>
        static string LocalisedName(string prefabName)
        {
            try
            {
                if (ZNetScene.instance == null || Localization.instance == null) return null;

                GameObject prefab = ZNetScene.instance.GetPrefab(prefabName);
                if (prefab == null) return null;

                Piece piece = prefab.GetComponent<Piece>();
                string key = piece != null ? piece.m_name : null;
                if (string.IsNullOrEmpty(key)) return null;

                string text = Localization.instance.Localize(key).Trim();
                return string.IsNullOrEmpty(text) || text.StartsWith("$") || text.Contains("[") ? null : text;
            }
            catch { return null; }
        }

        /// <summary>
        /// Where the hull should actually be spawned: the requested spot, or — when other ships
        /// are in the way — the nearest clear spot on rings around it.
        /// </summary>
        public static Vector3 ResolveLaunchPoint(Vector3 preferred)
        {
            if (IsClear(preferred)) return preferred;

            for (float ring = 10f; ring <= 30f; ring += 10f)
            {
                for (int i = 0; i < 12; i++)
                {
                    float bearing = i * 30f;
                    Vector3 offset = Quaternion.Euler(0f, bearing, 0f) * Vector3.forward;
                    Vector3 candidate = preferred + offset * ring;
                    candidate.y = preferred.y;   // keep the requested height

                    if (IsClear(candidate)) return candidate;
                }
            }

            NjordDebug.Warn("[Shipwright] Every berth at the harbour is occupied; delivering on top of the moorings.");
            return preferred;
        }

        static bool IsClear(Vector3 point)
        {
            try
            {
                Collider[] hits = Physics.OverlapSphere(point, ClearRadius);
                foreach (Collider hit in hits)
                {
                    if (hit == null) continue;
                    if (hit.GetComponentInParent<Ship>() != null) return false;
                }
                return true;
            }
            catch
            {
                return true;
            }
        }

        /// <summary>
        /// Spawns a brand-new hull prefab, facing flat along <paramref name="facing"/>, and marks
        /// the local player as its creator when this peer owns it.
        /// </summary>
        public static Ship SpawnHull(string prefab, Vector3 position, Vector3 facing)
        {
            try
            {
                if (ZNetScene.instance == null) return null;

                GameObject prefabObject = ZNetScene.instance.GetPrefab(prefab);
                if (prefabObject == null || prefabObject.GetComponent<Ship>() == null)
                {
                    NjordDebug.Warn($"[Shipwright] \"{prefab}\" is not a hull this world can build.");
                    return null;
                }

                facing.y = 0f;   // yawed flat on the horizontal, never banked
                Quaternion rotation = facing.sqrMagnitude > 0.01f ? Quaternion.LookRotation(facing.normalized) : Quaternion.identity;

                GameObject instance = UnityEngine.Object.Instantiate(prefabObject, position, rotation);

                // Mark the buyer as the creator. Owner-only.
                Piece piece = instance != null ? instance.GetComponent<Piece>() : null;
                Player buyer = Player.m_localPlayer;
                if (piece != null && buyer != null)
                {
                    try
                    {
                        ZNetView nv = instance.GetComponent<ZNetView>();
                        if (nv != null && nv.IsValid() && nv.IsOwner() && piece.GetCreator() == 0L)
                        {
                            AccessTools.Field(typeof(Piece), "m_creator").SetValue(piece, buyer.GetPlayerID());
                            nv.GetZDO().Set(ZDOVars.s_creator, buyer.GetPlayerID());
                        }
                    }
                    catch (Exception e) { NjordDebug.Warn($"[Shipwright] Could not mark {prefab} as the buyer's: {e.Message}"); }
                }

                return instance != null ? instance.GetComponent<Ship>() : null;
            }
            catch (Exception e)
            {
                NjordDebug.Warn($"[Shipwright] Could not launch {prefab}: {e.Message}");
                return null;
            }
        }

        /// <summary>Launches and takes payment; if payment fails after launch, the hull is destroyed.</summary>
        public static bool BuyHull(Player player, string prefab, Vector3 launchPoint, Vector3 facing, out string message)
        {
            message = null;
            if (player == null) { message = NjordText.L("njord_yard_nobody"); return false; }

            NjordShipyardCosts.Cost cost = NjordShipyardCosts.ForHull(prefab);
            if (!cost.IsValid) { message = NjordText.L("njord_yard_not_for_sale", DisplayName(prefab), cost.ErrorText); return false; }

            Inventory inventory = player.GetInventory();
            if (!NjordShipyardCosts.CanAfford(inventory, cost))
            {
                message = NjordText.L("njord_yard_cannot_pay", DisplayName(prefab));
                return false;
            }

            Vector3 point = ResolveLaunchPoint(launchPoint);
            Ship ship = SpawnHull(prefab, point, facing);
            if (ship == null)
            {
                message = NjordText.L("njord_yard_launch_failed", DisplayName(prefab));
                return false;
            }

            if (!NjordShipyardCosts.Take(inventory, cost))
            {
                message = NjordText.L("njord_yard_payment_failed");
                if (ZNetScene.instance != null) ZNetScene.instance.Destroy(ship.gameObject);
                return false;
            }

            message = NjordText.L("njord_yard_launched", DisplayName(prefab));
            NjordDebug.Info($"[Shipwright] {player.GetPlayerName()} bought a {prefab} for {NjordShipyardCosts.Describe(cost)}.");
            return true;
        }

        // --- Buying a ship's next star ------------------------------------------------------

        /// <summary>
        /// The cost multiplier for the climb into a tier. `Upgrade_CostMultiplier` is a list,
        /// one entry per tier from tier two up; a missing or unreadable entry falls back to the
        /// target tier itself (at least 1).
        /// </summary>
        public static float CostMultiplierFor(int targetTier)
        {
            string configured = NjordConfig.Upgrade_CostMultiplier?.Value;
            if (!string.IsNullOrEmpty(configured))
            {
                string[] parts = configured.Split(',');
                int index = targetTier - 2;
                if (index >= 0 && index < parts.Length
                    && float.TryParse(parts[index].Trim(), System.Globalization.NumberStyles.Float,
                        System.Globalization.CultureInfo.InvariantCulture, out float multiplier)
                    && multiplier > 0f && !float.IsInfinity(multiplier))
                    return multiplier;
            }
            return Mathf.Max(1, targetTier);
        }

        /// <summary>
        /// The price of the hull's next star — the hull's own price scaled by the tier's
        /// multiplier — or null when there is none to sell.
        /// </summary>
        public static NjordShipyardCosts.Cost UpgradeCost(Ship ship, out int targetTier)
        {
            targetTier = 0;
            if (ship == null) return null;

            int tier = NjordShipTier.Get(ship);
            if (tier >= NjordShipTier.MaxTier) return null;

            targetTier = tier + 1;
            return NjordShipyardCosts.Scaled(NjordShipyardCosts.ForHull(NjordAltetecExport.CleanPrefab(ship.gameObject.name)),
                                             CostMultiplierFor(targetTier));
        }

        /// <summary>
        /// Takes the climb's price and writes the new tier. False when refits are off, there is
        /// no player or ship, the ship is already at the top tier, there is no price, or the
        /// player cannot pay — with a reason either way.
        /// </summary>
        public static bool UpgradeShip(Player player, Ship ship, out string message)
        {
            message = null;
            if (!NjordShipTier.UpgradesEnabled)
            {
                message = NjordText.L("njord_yard_no_refit");
                return false;
            }
            if (player == null || ship == null)
            {
                message = NjordText.L("njord_yard_stand_aboard");
                return false;
            }
            if (NjordShipTier.Get(ship) >= NjordShipTier.MaxTier)
            {
                message = NjordText.L("njord_yard_maxed");
                return false;
            }

            NjordShipyardCosts.Cost cost = UpgradeCost(ship, out int targetTier);
            if (cost == null || !cost.IsValid)
            {
                message = NjordText.L("njord_yard_cannot_refit", cost?.ErrorText ?? NjordText.L("njord_cost_no_price"));
                return false;
            }

            if (!NjordShipyardCosts.Take(player.GetInventory(), cost))
            {
                message = NjordText.L("njord_yard_cannot_pay_refit");
                return false;
            }

            NjordShipTier.Set(ship, targetTier);
            string named = NjordShipName.Get(ship);
            message = string.IsNullOrEmpty(named) ? NjordText.L("njord_yard_refitted", NjordShipTier.Stars(targetTier))
                                                  : NjordText.L("njord_yard_refitted_named", named, NjordShipTier.Stars(targetTier));
            NjordDebug.Info($"[Shipwright] {player.GetPlayerName()} refitted a {ship.gameObject.name} to tier {targetTier}.");
            return true;
        }
    }
}
