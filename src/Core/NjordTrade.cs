/*
 * Buys and sells trade-goods crates. EnsureRegistered builds the crate item once, from the Wood
 * item and the Knarr's crate mesh, and registers it with the scene and the item database. Buy
 * charges coins and stamps each new crate with where it was bought. KnarrNear and SellFromHold
 * find a nearby knarr's hold and turn its crates into coins, and PriceFor prices each crate by the
 * distance from that stamp to the trader. The built prefab is static state shared by every method,
 * so buying and selling do nothing until registration has succeeded. Missing config entries fall
 * back to built-in defaults.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using static UnityEngine.Object;

namespace Njord.Core;

// Trade goods crates: bought from a trader, sold from a knarr's hold at a
// price that grows with the distance they travelled.
public static class NjordTrade
{
    /// <summary>
    /// The crate's prefab name: IsGoods and the database lookups find the goods by this exact name.
    /// </summary>
    public const string GoodsPrefabName = "Njord_TradeGoods";
    /// <summary>
    /// Custom-data key under which each crate stores the x,z position where it was bought.
    /// </summary>
    public const string OriginKey = "njord_origin";

    private const string BaseItem = "Wood";
    /// <summary>
    /// Child path inside the Trailership prefab whose mesh and materials the crate borrows.
    /// </summary>
    private const string CrateMeshPath = "ship/visual/Customize/storage/default (4)";
    private const string IconPiece = "piece_chest_wood";

    /// <summary>
    /// Localization tokens; Build prefixes each with "$" for the item's name and description.
    /// </summary>
    public const string GoodsToken = "njord_tradegoods";
    public const string GoodsDescriptionToken = "njord_tradegoods_description";

    private static GameObject? _prefab;
    private static GameObject? _holder;
    /// <summary>
    /// Set after a failed build, so EnsureRegistered doesn't retry the build on every later call.
    /// </summary>
    private static bool _buildFailed;

    public static GameObject? Prefab { get { return _prefab; } }

    public static bool Enabled
    {
        // Needs the knarr feature on; a missing trade config entry counts as enabled.
        get { return NjordKnarr.Enabled && (NjordConfig.Trade_Enable == null || NjordConfig.Trade_Enable.Value); }
    }

    public static int GoodsPrice
    {
        // Never below 1 coin, and 60 when the config entry is missing.
        get { return NjordConfig.Trade_GoodsPrice == null ? 60 : Mathf.Max(1, NjordConfig.Trade_GoodsPrice.Value); }
    }

    public static float SellRadius
    {
        get { return NjordConfig.Trade_SellRadius == null ? 40f : NjordConfig.Trade_SellRadius.Value; }
    }

    /// <summary>The localization tokens of the trade goods and their English text.</summary>
    public static IEnumerable<KeyValuePair<string, string>> Words()
    {
        yield return new KeyValuePair<string, string>(GoodsToken, "Trade goods");
        yield return new KeyValuePair<string, string>(GoodsDescriptionToken, "A crate of the Harbourmaster's wares. Too heavy and too precious for a portal: carry it in a Knarr's hold to a far trader, who pays more the further it has come.");
    }

    public static bool IsGoods(ItemDrop.ItemData? item)
    {
        // Goods are recognised only by their drop prefab's name, so Build and NewCrate must both
        // set m_dropPrefab.
        return item != null && item.m_dropPrefab != null && item.m_dropPrefab.name == GoodsPrefabName;
    }

    public static void EnsureRegistered(ZNetScene? scene)
    {
        if (scene == null || !NjordKnarr.Enabled) return;

        try
        {
            // The build is tried once; after a failure _buildFailed stops later calls from
            // repeating it, and they leave at the next check.
            if (_prefab == null && !_buildFailed)
            {
                _prefab = Build(scene);
                _buildFailed = _prefab == null;
            }
            if (_prefab == null) return;

            // Both the scene's prefab list and its private name-hash table are filled, so lookups
            // by prefab or by the name's stable hash find the crate; repeated calls only overwrite
            // the same entry.
            if (!scene.m_prefabs.Contains(_prefab)) scene.m_prefabs.Add(_prefab);
            var named = (Dictionary<int, GameObject>)AccessTools.Field(typeof(ZNetScene), "m_namedPrefabs").GetValue(scene);
            named[StringExtensionMethods.GetStableHashCode(GoodsPrefabName)] = _prefab;

            // Any exception on the way is caught and logged, and the goods stay unregistered for
            // this call.
            RegisterInObjectDB(ObjectDB.instance);
        }
        catch (Exception e) { NjordDebug.Warn($"[Trade] Could not register the trade goods: {e}"); }
    }

    // Adds the goods to the item database and swaps a missing or wood icon
    // for the wooden chest's build-piece icon.
    public static void RegisterInObjectDB(ObjectDB? db)
    {
        if (db == null || _prefab == null) return;

        if (!db.m_items.Contains(_prefab))
        {
            // Not just a duplicate: a previous session's item must go, or the
            // new one hashes the same and lookups come back with the old one.
            db.m_items.RemoveAll(i => i != null && i.name == GoodsPrefabName);
            db.m_items.Add(_prefab);
            // Rebuilds the database's lookup tables through reflection after the list changed;
            // skipped if the method isn't found.
            AccessTools.Method(typeof(ObjectDB), "UpdateRegisters")?.Invoke(db, null);
        }

        var shared = _prefab.GetComponent<ItemDrop>().m_itemData.m_shared;
        // The clone of Wood carries Wood's icon, so an icon whose name starts with "wood", or no
        // icon at all, counts as wrong.
        var wrongIcon = shared.m_icons == null || shared.m_icons.Length == 0 || shared.m_icons[0] == null ||
                        shared.m_icons[0].name.StartsWith("wood", StringComparison.OrdinalIgnoreCase);
        if (!wrongIcon) return;

        var sprite = PieceIcon(db!, IconPiece);
        // If no chest icon is found, the current icon stays.
        if (sprite != null) shared.m_icons = new[] { sprite };
    }

    // The icon of a hammer build piece. Null if the hammer or the piece is
    // not in the database.
    private static Sprite? PieceIcon(ObjectDB db, string pieceName)
    {
        var hammer = db.GetItemPrefab("Hammer");
        var pieces = hammer != null ? hammer.GetComponent<ItemDrop>()?.m_itemData?.m_shared?.m_buildPieces : null;
        var piece = pieces?.m_pieces.FirstOrDefault(p => p != null && p.name == pieceName);
        return piece != null ? piece.GetComponent<Piece>()?.m_icon : null;
    }

    private static GameObject? Build(ZNetScene scene)
    {
        // The crate is a clone of the Wood item with its mesh swapped; if Wood or the
        // Trailership's crate child is missing, null is returned and logged.
        var wood = scene.GetPrefab(BaseItem);
        var trailership = scene.GetPrefab("Trailership");
        var source = trailership != null ? trailership.transform.Find(CrateMeshPath) : null;
        if (wood == null || source == null)
        {
            NjordDebug.Warn($"[Trade] Cannot build the trade goods: {(wood == null ? "Wood is missing" : "the Knarr's crate (" + CrateMeshPath + ") is missing")}.");
            return null;
        }

        var sourceMesh = source.GetComponent<MeshFilter>();
        var sourceRenderer = source.GetComponent<MeshRenderer>();
        if (sourceMesh == null || sourceMesh.sharedMesh == null || sourceRenderer == null)
        {
            NjordDebug.Warn("[Trade] The Knarr's crate has no mesh; the trade goods are not built.");
            return null;
        }

        // The holder is inactive and survives scene loads; clones parented under it stay inactive
        // in the hierarchy, so the prefab never acts as a live object in the world.
        _holder = new GameObject("Njord_TradeHolder");
        _holder.SetActive(false);
        DontDestroyOnLoad(_holder);

        var crate = Instantiate(wood, _holder.transform, false);
        crate.name = GoodsPrefabName;

        // The Knarr crate's own mesh and materials, and nothing else of the ship.
        var mesh = crate.GetComponentsInChildren<MeshFilter>(true).FirstOrDefault();
        // Only the first mesh filter found on the Wood clone gets the crate mesh.
        if (mesh != null)
        {
            mesh.sharedMesh = sourceMesh.sharedMesh;
            var renderer = mesh.GetComponent<MeshRenderer>();
            if (renderer != null) renderer.sharedMaterials = sourceRenderer.sharedMaterials;
            mesh.transform.localPosition = Vector3.zero;
            mesh.transform.localRotation = Quaternion.identity;
            // Takes the ship crate's world scale, so the item keeps the size it has on the ship.
            mesh.transform.localScale = source.lossyScale;
            var col = mesh.GetComponent<MeshCollider>();
            // The collider gets the same mesh and is made convex, which Unity needs for a mesh
            // collider on a moving rigidbody.
            if (col != null) { col.sharedMesh = sourceMesh.sharedMesh; col.convex = true; }
        }

        var item = crate.GetComponent<ItemDrop>();
        var shared = item.m_itemData.m_shared;
        shared.m_name = "$" + GoodsToken;
        shared.m_description = "$" + GoodsDescriptionToken;
        shared.m_weight = 40f;
        shared.m_maxStackSize = 1; // one origin per stack, so never stacked
        // Not teleportable: the crates have to be carried by ship.
        shared.m_teleportable = false;
        // The item's own value is 0; sale prices in this class come from PriceFor.
        shared.m_value = 0;
        shared.m_itemType = ItemDrop.ItemData.ItemType.Material;
        // The drop prefab points at the crate itself, which is what IsGoods checks by name.
        item.m_itemData.m_dropPrefab = crate;
        item.m_itemData.m_stack = 1;

        NjordDebug.Log("[Trade] Built the trade goods crate.");
        return crate;
    }

    // ---------------------------------------------------------------- origin

    public static string FormatOrigin(Vector3 at)
    {
        // Keeps only x and z, with at most one decimal, in invariant culture so no decimal comma
        // clashes with the separator; e.g. (1234.56, 20, -78.04) gives "1234.6,-78".
        return at.x.ToString("0.#", CultureInfo.InvariantCulture) + "," + at.z.ToString("0.#", CultureInfo.InvariantCulture);
    }

    public static bool TryOrigin(ItemDrop.ItemData? item, out Vector2 origin)
    {
        origin = default;
        string text;
        if (item == null || item.m_customData == null || !item.m_customData.TryGetValue(OriginKey, out text)) return false;

        // A missing key, or anything but exactly two invariant-culture numbers, gives false with
        // origin left at (0,0).
        var parts = text.Split(',');
        float x, z;
        if (parts.Length != 2 || !float.TryParse(parts[0], NumberStyles.Float, CultureInfo.InvariantCulture, out x) || !float.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out z)) return false;

        origin = new Vector2(x, z);
        return true;
    }

    public static int PriceFor(ItemDrop.ItemData? item, Vector3 sellAt)
    {
        var km = 0f;
        Vector2 origin;
        // Horizontal distance in km from the stamp to the sale point; e.g. bought at (0,0) and
        // sold at (3000, y, 4000) gives 5 km. An unreadable origin leaves km at 0.
        if (TryOrigin(item, out origin)) km = Vector2.Distance(origin, new Vector2(sellAt.x, sellAt.z)) / 1000f;

        // Defaults when config is missing: floor 0.8, 0.6 per km, cap 4.
        return Price(GoodsPrice, km,
            NjordConfig.Trade_FloorMultiplier != null ? NjordConfig.Trade_FloorMultiplier.Value : 0.8f,
            NjordConfig.Trade_PerKm != null ? NjordConfig.Trade_PerKm.Value : 0.6f,
            NjordConfig.Trade_CapMultiplier != null ? NjordConfig.Trade_CapMultiplier.Value : 4f);
    }

    // Distance pays: the multiplier starts at the floor and grows by perKm per
    // kilometre, up to the cap. A crate with no recorded origin counts as
    // distance 0.
    public static int Price(int basePrice, float km, float floor, float perKm, float cap)
    {
        // Negative km count as 0 and the multiplier stays within 0..cap. With base 60, floor 0.8,
        // perKm 0.6 and cap 4: 5 km gives 0.8 + 3 = 3.8, so 228 coins; 10 km gives 6.8, capped to
        // 4, so 240; no origin gives 0.8, so 48.
        var multiplier = Mathf.Min(Mathf.Max(0f, floor + perKm * Mathf.Max(0f, km)), Mathf.Max(0f, cap));
        return Mathf.Max(0, Mathf.RoundToInt(basePrice * multiplier));
    }

    public static int Coins(Player? player)
    {
        // Counts coins by their item name token; a null player holds 0.
        return player == null ? 0 : player.GetInventory().CountItems("$item_coins");
    }

    public static bool Buy(Player? player, Vector3 boughtAt, int count, out string message)
    {
        message = "";
        if (player == null || _prefab == null || !Enabled) { message = NjordText.L("njord_trade_none"); return false; }

        // The whole cost is checked against the coins held before any coins are removed.
        var price = GoodsPrice * count;
        if (Coins(player) < price) { message = NjordText.Count("njord_trade_short", count, price, Coins(player)); return false; }

        // Coins are taken once for all crates, and every crate then gets the same origin stamp.
        player.GetInventory().RemoveItem("$item_coins", price);
        var dropped = 0;
        for (var i = 0; i < count; i++)
        {
            var crate = NewCrate(boughtAt);
            if (player.GetInventory().AddItem(crate)) continue;

            // Full inventory: the crate is dropped in front of the player.
            var dropAt = player.transform.position + player.transform.forward * 1.2f + Vector3.up;
            // One crate at a time, 1.2 m ahead of the player and 1 m up.
            ItemDrop.DropItem(crate, 1, dropAt, Quaternion.identity);
            dropped++;
        }

        // Reports the crates bought and their price, how many were dropped if any, and a note
        // about the knarr.
        message = NjordText.Count("njord_trade_bought", count, price) + (dropped > 0 ? " " + NjordText.Count("njord_trade_dropped", dropped) : "") + " " + NjordText.L("njord_trade_ship_far", NjordText.L("njord_knarr"));
        return true;
    }

    public static ItemDrop.ItemData? NewCrate(Vector3 boughtAt)
    {
        // Needs a built prefab; Buy checks for it before calling this.
        var crate = _prefab!.GetComponent<ItemDrop>().m_itemData.Clone();
        crate.m_dropPrefab = _prefab;
        crate.m_stack = 1;
        // Each crate gets its own custom-data dictionary, holding only its origin.
        crate.m_customData = new Dictionary<string, string> { { OriginKey, FormatOrigin(boughtAt) } };
        return crate;
    }

    // The nearest knarr with trade goods in its hold, within the sell radius,
    // with the number of crates and what they would fetch here.
    public static Ship? KnarrNear(Vector3 traderAt, out int crates, out int coins)
    {
        crates = 0;
        coins = 0;
        Ship? best = null;
        var bestDist = float.MaxValue;

        // Looks at every ship in the scene on each call.
        foreach (var ship in FindObjectsByType<Ship>(FindObjectsSortMode.None))
        {
            if (!NjordKnarr.IsKnarr(ship)) continue;
            var dist = Vector3.Distance(ship.transform.position, traderAt);
            // Ships beyond the sell radius, or not nearer than the best so far, are skipped before
            // their hold is read.
            if (dist > SellRadius || dist >= bestDist) continue;

            // The first container found under the ship is taken as the hold.
            var hold = ship.GetComponentInChildren<Container>()?.GetInventory();
            if (hold == null) continue;

            var count = 0;
            var value = 0;
            foreach (var item in hold.GetAllItems())
            {
                if (!IsGoods(item)) continue;
                count++;
                // Each crate is priced at the trader's position, the same way SellFromHold pays.
                value += PriceFor(item, traderAt);
            }
            // A knarr without goods never becomes the best, so a farther knarr that has goods can
            // still be returned.
            if (count == 0) continue;

            best = ship;
            bestDist = dist;
            crates = count;
            coins = value;
        }
        return best;
    }

    public static bool SellFromHold(Ship? ship, Vector3 traderAt, out int sold, out int coins, out string why)
    {
        sold = 0;
        coins = 0;
        why = "";
        // Checks run in this order; the first one that fails sets why to an English text and
        // returns false without touching the hold.
        if (!Enabled) { why = NjordText.En("njord_wire_sell_off"); return false; }

        var hold = ship != null ? ship.GetComponentInChildren<Container>() : null;
        var inv = hold != null ? hold.GetInventory() : null;
        if (inv == null) { why = NjordText.En("njord_wire_sell_no_hold"); return false; }
        // Allows 2 m more than KnarrNear, so a knarr that drifted slightly after being found still
        // passes.
        if (Vector3.Distance(ship.transform.position, traderAt) > SellRadius + 2f) { why = NjordText.En("njord_wire_sell_moor", SellRadius.ToString("0", CultureInfo.InvariantCulture)); return false; }
        if (!NjordKnarrShop.IsMoored(ship)) { why = NjordText.En("njord_wire_sell_sailing"); return false; }
        // A hold that someone has open is left alone.
        if (hold.IsInUse()) { why = NjordText.En("njord_wire_sell_in_use"); return false; }

        var coinsPrefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab("Coins") : null;
        if (coinsPrefab == null) { why = NjordText.En("njord_wire_sell_no_coins"); return false; }

        // Copied into a list first, because the loop below removes items from the same inventory.
        var goods = inv.GetAllItems().Where(IsGoods).ToList();
        if (goods.Count == 0) { why = NjordText.En("njord_wire_sell_no_goods"); return false; }

        foreach (var item in goods)
        {
            // Each crate is priced before it is removed.
            coins += PriceFor(item, traderAt);
            inv.RemoveItem(item);
            sold++;
        }

        // The coins go into the same hold; if they don't all fit, only a warning is logged, and
        // the crates are already gone.
        if (coins > 0 && !inv.AddItem(coinsPrefab, coins))
            NjordDebug.Warn($"[Trade] {coins} coins did not fully fit in the hold after selling {sold} crates.");
        return true;
    }
}
