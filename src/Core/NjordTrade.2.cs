/*
 * Turns the Wood item into a trade-goods crate by swapping in the Knarr's crate mesh, registers it
 * with ZNetScene and ObjectDB, and handles buying and selling it. Buy takes coins and creates
 * crates that each carry the x,z point of purchase in their custom data. PriceFor reads that point
 * back and turns the distance travelled into a price multiplier held between a floor and a cap.
 * KnarrNear and SellFromHold find a loaded Knarr near a trader, empty its hold and pay coins into
 * it. Buying needs EnsureRegistered to have built the prefab, because Buy refuses while _prefab is
 * null.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace Njord.Core
{
    /// <summary>
    /// Trade goods: crates bought from the harbourmaster that cannot pass a
    /// portal and sell for more the further they are shipped in a Knarr's hold.
    /// </summary>
    public static class NjordTrade
    {
        /// <summary>
        /// The goods are identified by this name. IsGoods compares against it, the ObjectDB
        /// de-duplication removes by it, and ZNetScene is keyed by its stable hash.
        /// </summary>
        public const string GoodsPrefabName = "Njord_TradeGoods";
        /// <summary>
        /// Custom-data key whose value is the purchase point as "x,z", written by FormatOrigin and
        /// read by TryOrigin.
        /// </summary>
        public const string OriginKey = "njord_origin";
        private const string BaseItem = "Wood";
        /// <summary>
        /// Path inside the Trailership prefab to the crate whose mesh and materials the goods
        /// borrow. Build gives up when the path is not found.
        /// </summary>
        private const string CrateMeshPath = "ship/visual/Customize/storage/default (4)";
        /// <summary>
        /// Hammer build piece whose icon replaces the icon inherited from Wood.
        /// </summary>
        private const string IconPiece = "piece_chest_wood";
        /// <summary>
        /// Build writes these tokens with a leading "$" into the item's name and description; Words
        /// supplies their English text.
        /// </summary>
        public const string GoodsToken = "njord_tradegoods";
        public const string GoodsDescriptionToken = "njord_tradegoods_description";

        private static GameObject _prefab;
        /// <summary>
        /// Inactive parent kept across scene loads, so the cloned prefab stays inactive and is not
        /// destroyed.
        /// </summary>
        private static GameObject _holder;
        /// <summary>
        /// Nothing resets this flag, so after one failed build the goods are not built again for
        /// the rest of the session.
        /// </summary>
        private static bool _buildFailed;

        public static GameObject Prefab
        {
            get { return _prefab; }
        }

        public static bool Enabled
        {
            // Needs the Knarr to be enabled. A missing Trade_Enable entry counts as on.
            get { return NjordKnarr.Enabled && (NjordConfig.Trade_Enable == null || NjordConfig.Trade_Enable.Value); }
        }

        public static int GoodsPrice
        {
            get
            {
                if (NjordConfig.Trade_GoodsPrice == null)
                {
                    // 60 when the entry is missing; configured values below 1 are raised to 1.
                    return 60;
                }
                return Mathf.Max(1, NjordConfig.Trade_GoodsPrice.Value);
            }
        }

        public static float SellRadius
        {
            get
            {
                if (NjordConfig.Trade_SellRadius == null)
                {
                    // 40 when the entry is missing; the configured value is used without a clamp.
                    return 40f;
                }
                return NjordConfig.Trade_SellRadius.Value;
            }
        }

        /// <summary>The localization tokens of the trade goods and their English text.</summary>
        public static IEnumerable<KeyValuePair<string, string>> Words()
        {
            yield return new KeyValuePair<string, string>(GoodsToken, "Trade goods");
            yield return new KeyValuePair<string, string>(GoodsDescriptionToken, "A crate of the Harbourmaster's wares. Too heavy and too precious for a portal: carry it in a Knarr's hold to a far trader, who pays more the further it has come.");
        }

        public static bool IsGoods(ItemDrop.ItemData item)
        {
            // Matches by the drop prefab's name rather than by object, so any instance that points
            // back at a prefab of this name counts.
            return item != null && item.m_dropPrefab != null && item.m_dropPrefab.name == GoodsPrefabName;
        }

        /// <summary>Builds the goods prefab once and registers it with the scene and the item database.</summary>
        public static void EnsureRegistered(ZNetScene scene)
        {
            if (scene == null || !NjordKnarr.Enabled)
            {
                return;
            }
            try
            {
                // Built at most once; later calls only re-register the same object.
                if (_prefab == null && !_buildFailed)
                {
                    _prefab = Build(scene);
                    _buildFailed = _prefab == null;
                }
                if (_prefab == null)
                {
                    return;
                }
                if (!scene.m_prefabs.Contains(_prefab))
                {
                    scene.m_prefabs.Add(_prefab);
                }
                // Writes into ZNetScene's private name-hash table through reflection so lookups by
                // the goods' hash resolve. The entry is overwritten on every call.
                var namedPrefabs = (Dictionary<int, GameObject>)AccessTools.Field(typeof(ZNetScene), "m_namedPrefabs").GetValue(scene);
                namedPrefabs[GoodsPrefabName.GetStableHashCode()] = _prefab;
                // ObjectDB.instance may still be null here; RegisterInObjectDB then returns and is
                // expected to be called again later.
                RegisterInObjectDB(ObjectDB.instance);
            }
            catch (Exception ex)
            {
                NjordDebug.Warn(string.Format("[Trade] Could not register the trade goods: {0}", ex));
            }
        }

        public static void RegisterInObjectDB(ObjectDB db)
        {
            if (db == null || _prefab == null)
            {
                return;
            }
            // When this exact object is not listed, any other item with the same name is removed
            // first, so the database holds a single goods entry. UpdateRegisters is called through
            // reflection and skipped if it is not found.
            if (!db.m_items.Contains(_prefab))
            {
                db.m_items.RemoveAll(item => item != null && item.name == GoodsPrefabName);
                db.m_items.Add(_prefab);
                AccessTools.Method(typeof(ObjectDB), "UpdateRegisters")?.Invoke(db, null);
            }

            // Runs on every call, so the icon is replaced as soon as the Hammer and its chest
            // piece can be found. It only replaces an icon that is missing or still Wood's own,
            // judged by a name starting with "wood".
            ItemDrop.ItemData.SharedData shared = _prefab.GetComponent<ItemDrop>().m_itemData.m_shared;
            if (shared.m_icons == null || shared.m_icons.Length == 0 || shared.m_icons[0] == null ||
                shared.m_icons[0].name.StartsWith("wood", StringComparison.OrdinalIgnoreCase))
            {
                Sprite icon = PieceIcon(db, IconPiece);
                if (icon != null)
                {
                    shared.m_icons = new[] { icon };
                }
            }
        }

        /// <summary>The icon of a hammer build piece, by name.</summary>
        private static Sprite PieceIcon(ObjectDB db, string pieceName)
        {
            // Looks through the Hammer's piece table for the named piece. A missing link anywhere
            // along the way gives null, and the caller then keeps the current icon.
            GameObject hammer = db.GetItemPrefab("Hammer");
            PieceTable table = hammer != null
                ? hammer.GetComponent<ItemDrop>()?.m_itemData?.m_shared?.m_buildPieces
                : null;
            GameObject piece = table == null
                ? null
                : table.m_pieces.FirstOrDefault(p => p != null && p.name == pieceName);
            if (piece == null)
            {
                return null;
            }
            return piece.GetComponent<Piece>()?.m_icon;
        }

        /// <summary>Clones the base item and dresses it in the Knarr's crate mesh.</summary>
        private static GameObject Build(ZNetScene scene)
        {
            // Both the Wood prefab and the Knarr's crate must exist before anything is created, so
            // a failed check leaves no holder behind.
            GameObject baseItem = scene.GetPrefab(BaseItem);
            GameObject knarr = scene.GetPrefab("Trailership");
            Transform crate = knarr != null ? knarr.transform.Find(CrateMeshPath) : null;
            if (baseItem == null || crate == null)
            {
                NjordDebug.Warn("[Trade] Cannot build the trade goods: " +
                                (baseItem == null ? "Wood is missing" : "the Knarr's crate (" + CrateMeshPath + ") is missing") + ".");
                return null;
            }

            MeshFilter crateFilter = crate.GetComponent<MeshFilter>();
            MeshRenderer crateRenderer = crate.GetComponent<MeshRenderer>();
            if (crateFilter == null || crateFilter.sharedMesh == null || crateRenderer == null)
            {
                NjordDebug.Warn("[Trade] The Knarr's crate has no mesh; the trade goods are not built.");
                return null;
            }

            // The holder is created only once every check has passed.
            _holder = new GameObject("Njord_TradeHolder");
            _holder.SetActive(false);
            UnityEngine.Object.DontDestroyOnLoad(_holder);

            // Cloned under the inactive holder, so the clone itself never becomes live in the
            // world.
            GameObject goods = UnityEngine.Object.Instantiate(baseItem, _holder.transform, false);
            goods.name = GoodsPrefabName;

            // Only the first mesh filter, inactive ones included, is given the crate mesh, and it
            // is reset to the clone's origin.
            MeshFilter filter = goods.GetComponentsInChildren<MeshFilter>(true).FirstOrDefault();
            if (filter != null)
            {
                filter.sharedMesh = crateFilter.sharedMesh;
                MeshRenderer renderer = filter.GetComponent<MeshRenderer>();
                if (renderer != null)
                {
                    renderer.sharedMaterials = crateRenderer.sharedMaterials;
                }
                filter.transform.localPosition = Vector3.zero;
                filter.transform.localRotation = Quaternion.identity;
                // lossyScale carries the crate's world scale from inside the Knarr prefab, so the
                // item keeps the size the crate has on the ship.
                filter.transform.localScale = crate.lossyScale;
                MeshCollider collider = filter.GetComponent<MeshCollider>();
                if (collider != null)
                {
                    collider.sharedMesh = crateFilter.sharedMesh;
                    // The collider takes the crate mesh too and is marked convex.
                    collider.convex = true;
                }
            }

            ItemDrop drop = goods.GetComponent<ItemDrop>();
            ItemDrop.ItemData.SharedData shared = drop.m_itemData.m_shared;
            shared.m_name = "$njord_tradegoods";
            shared.m_description = "$njord_tradegoods_description";
            shared.m_weight = 40f;
            // A stack size of 1 gives each crate its own slot and its own origin; otherwise crates
            // bought in different places would share one origin.
            shared.m_maxStackSize = 1;
            // Marked non-teleportable, which keeps crates from passing a portal.
            shared.m_teleportable = false;
            shared.m_value = 0;
            shared.m_itemType = ItemDrop.ItemData.ItemType.Material;
            // Points the item at the clone itself, which is what IsGoods and NewCrate depend on.
            drop.m_itemData.m_dropPrefab = goods;
            drop.m_itemData.m_stack = 1;

            NjordDebug.Log("[Trade] Built the trade goods crate.");
            return goods;
        }

        public static string FormatOrigin(Vector3 at)
        {
            // Writes at most one decimal in invariant culture, so the separator between x and z is
            // always the only comma. For example, x 1234.56 and z -78.04 give "1234.6,-78".
            return at.x.ToString("0.#", CultureInfo.InvariantCulture) + "," +
                   at.z.ToString("0.#", CultureInfo.InvariantCulture);
        }

        /// <summary>Where a crate was bought, on the map plane.</summary>
        public static bool TryOrigin(ItemDrop.ItemData item, out Vector2 origin)
        {
            origin = default(Vector2);
            string text;
            if (item?.m_customData == null || !item.m_customData.TryGetValue(OriginKey, out text))
            {
                return false;
            }
            // Requires exactly two parts. Anything else, including a value written with a culture
            // decimal comma, reads as no origin.
            string[] parts = text.Split(',');
            float x;
            float z;
            if (parts.Length != 2 ||
                !float.TryParse(parts[0], NumberStyles.Float, CultureInfo.InvariantCulture, out x) ||
                !float.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out z))
            {
                return false;
            }
            origin = new Vector2(x, z);
            return true;
        }

        /// <summary>What a crate fetches at a place, by the kilometres it has travelled.</summary>
        public static int PriceFor(ItemDrop.ItemData item, Vector3 sellAt)
        {
            // A crate with no readable origin counts as 0 km and sells at base × floor.
            float km = 0f;
            Vector2 origin;
            if (TryOrigin(item, out origin))
            {
                // Distance on the x,z plane, divided by 1000 to give kilometres.
                km = Vector2.Distance(origin, new Vector2(sellAt.x, sellAt.z)) / 1000f;
            }
            return Price(
                GoodsPrice,
                km,
                NjordConfig.Trade_FloorMultiplier != null ? NjordConfig.Trade_FloorMultiplier.Value : 0.8f,
                NjordConfig.Trade_PerKm != null ? NjordConfig.Trade_PerKm.Value : 0.6f,
                NjordConfig.Trade_CapMultiplier != null ? NjordConfig.Trade_CapMultiplier.Value : 4f);
        }

        /// <summary>
        /// Multiplier = floor + perKm × km, kept at or above 0 and at or below the cap. With base
        /// 60, floor 0.8, perKm 0.6 and cap 4: at 2.5 km it is 2.3, giving 138; at 10 km it is 6.8,
        /// held to 4, giving 240. Negative km counts as 0, and a negative cap makes the price 0.
        /// </summary>
        public static int Price(int basePrice, float km, float floor, float perKm, float cap)
        {
            float multiplier = Mathf.Min(Mathf.Max(0f, floor + perKm * Mathf.Max(0f, km)), Mathf.Max(0f, cap));
            return Mathf.Max(0, Mathf.RoundToInt(basePrice * multiplier));
        }

        public static int Coins(Player player)
        {
            if (player == null)
            {
                return 0;
            }
            // Counts coins by their shared-name token rather than by prefab.
            return player.GetInventory().CountItems("$item_coins");
        }

        public static bool Buy(Player player, Vector3 boughtAt, int count, out string message)
        {
            message = "";
            if (player == null || _prefab == null || !Enabled)
            {
                message = "The Harbourmaster has no trade goods today.";
                return false;
            }

            // Priced at GoodsPrice each, with no distance factor; for example, 3 crates at 60 cost
            // 180.
            int total = GoodsPrice * count;
            if (Coins(player) < total)
            {
                message = string.Format("{0} crate{1} cost {2} coins; you have {3}.",
                    count, count == 1 ? "" : "s", total, Coins(player));
                return false;
            }

            // Coins are taken before any crate is created. Crates that do not fit in the inventory
            // are dropped 1.2 ahead of the player and 1 up, still paid for, and counted in the
            // message.
            player.GetInventory().RemoveItem("$item_coins", total);
            int dropped = 0;
            for (int i = 0; i < count; i++)
            {
                ItemDrop.ItemData crate = NewCrate(boughtAt);
                if (!player.GetInventory().AddItem(crate))
                {
                    Vector3 at = player.transform.position + player.transform.forward * 1.2f + Vector3.up;
                    ItemDrop.DropItem(crate, 1, at, Quaternion.identity);
                    dropped++;
                }
            }

            message = string.Format("Bought {0} crate{1} of trade goods for {2} coins.", count, count == 1 ? "" : "s", total) +
                      (dropped > 0
                          ? string.Format(" {0} would not fit and {1} at your feet.", dropped, dropped == 1 ? "is" : "are")
                          : "") +
                      " Ship them far in a Knarr's hold.";
            return true;
        }

        public static ItemDrop.ItemData NewCrate(Vector3 boughtAt)
        {
            // Each crate is a copy of the prefab's item data, with custom data replaced by a new
            // dictionary that holds only the origin.
            ItemDrop.ItemData crate = _prefab.GetComponent<ItemDrop>().m_itemData.Clone();
            crate.m_dropPrefab = _prefab;
            crate.m_stack = 1;
            crate.m_customData = new Dictionary<string, string> { [OriginKey] = FormatOrigin(boughtAt) };
            return crate;
        }

        /// <summary>The nearest Knarr within reach of a trader that carries trade goods, with what they would fetch.</summary>
        public static Ship KnarrNear(Vector3 traderAt, out int crates, out int coins)
        {
            crates = 0;
            coins = 0;
            Ship nearest = null;
            float nearestDistance = float.MaxValue;
            // Scans every Ship in the scene on each call.
            foreach (Ship ship in UnityEngine.Object.FindObjectsByType<Ship>(FindObjectsSortMode.None))
            {
                if (!NjordKnarr.IsKnarr(ship))
                {
                    continue;
                }
                float distance = Vector3.Distance(ship.transform.position, traderAt);
                // Skips ships beyond SellRadius or not strictly closer than the best so far; on a
                // tie, the first ship found is kept.
                if (distance > SellRadius || distance >= nearestDistance)
                {
                    continue;
                }
                // The hold is the first Container found under the ship.
                Inventory hold = ship.GetComponentInChildren<Container>()?.GetInventory();
                if (hold == null)
                {
                    continue;
                }

                int count = 0;
                int value = 0;
                foreach (ItemDrop.ItemData item in hold.GetAllItems())
                {
                    if (IsGoods(item))
                    {
                        count++;
                        value += PriceFor(item, traderAt);
                    }
                }
                // A Knarr with no goods is skipped, so a nearer empty Knarr cannot hide a farther
                // loaded one.
                if (count == 0)
                {
                    continue;
                }
                nearest = ship;
                nearestDistance = distance;
                crates = count;
                coins = value;
            }
            return nearest;
        }

        /// <summary>Sells every crate in a moored Knarr's hold and puts the coins in the hold.</summary>
        public static bool SellFromHold(Ship ship, Vector3 traderAt, out int sold, out int coins, out string why)
        {
            sold = 0;
            coins = 0;
            why = "";
            if (!Enabled)
            {
                why = "Trade runs are turned off on this server.";
                return false;
            }

            Container container = ship != null ? ship.GetComponentInChildren<Container>() : null;
            Inventory hold = container != null ? container.GetInventory() : null;
            if (hold == null)
            {
                why = "She has no hold.";
                return false;
            }
            // Allows 2 m beyond SellRadius, so a Knarr that KnarrNear found at the edge still
            // passes if it has drifted a little.
            if (Vector3.Distance(ship.transform.position, traderAt) > SellRadius + 2f)
            {
                why = string.Format("Moor her within {0:0} m of the trader.", SellRadius);
                return false;
            }
            if (!NjordKnarrShop.IsMoored(ship))
            {
                why = "She has to be moored, not sailing.";
                return false;
            }
            // Refuses while the container reports it is in use, so the hold is not emptied while
            // someone has it open.
            if (container.IsInUse())
            {
                why = "Someone has her hold open.";
                return false;
            }

            // Checked before any crate is removed, so a world without coins leaves the hold
            // untouched.
            GameObject coinPrefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab("Coins") : null;
            if (coinPrefab == null)
            {
                why = "There are no coins in this world.";
                return false;
            }

            // Copied to a list first, because crates are removed from the hold inside the loop.
            List<ItemDrop.ItemData> goods = hold.GetAllItems().Where(IsGoods).ToList();
            if (goods.Count == 0)
            {
                why = "There are no trade goods in her hold.";
                return false;
            }

            foreach (ItemDrop.ItemData item in goods)
            {
                // Each crate is priced by its own origin before it is removed.
                coins += PriceFor(item, traderAt);
                hold.RemoveItem(item);
                sold++;
            }
            // The crates are already gone at this point. If the coins do not fit, only a warning
            // is logged and the sale still returns true.
            if (coins > 0 && !hold.AddItem(coinPrefab, coins))
            {
                NjordDebug.Warn(string.Format("[Trade] {0} coins did not fully fit in the hold after selling {1} crates.", coins, sold));
            }
            return true;
        }
    }
}
