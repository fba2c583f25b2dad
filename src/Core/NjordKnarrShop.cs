/*
 * Owner-side logic of the shop. All its state lives on the ship's ZDO as text and numbers: the
 * price list, a comma-separated list of settled nonces, tab-separated rows of owed deliveries, and
 * a sequence counter for delivery ids. Settle runs a fixed chain of checks. On success it moves
 * goods from the hold into a serialized 8 by 8 package, puts the coins into the hold and appends
 * an owed row. The buyer later removes that row with Ack, or fetches it again through OwedTo.
 * Encode and Decode give the price list a canonical text form, and Reason turns refusal codes into
 * the buyer's words.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using UnityEngine;

namespace Njord.Core
{
    /// <summary>Server half of the shop: the price list, the sale itself, and the
    /// deliveries still owed to buyers, all kept in the ship's ZDO.</summary>
    public static class NjordKnarrShop
    {
        /// <summary>
        /// ZDO keys: NjordKnarrNet writes the prices, and everything else is written in this class.
        /// </summary>
        public const string KeyPrices = "njord_shop";
        public const string KeyOwed = "njord_shop_owed";
        public const string KeyNonces = "njord_shop_nonces";
        /// <summary>
        /// Sequence number of the last delivery, raised by one for each settled sale.
        /// </summary>
        public const string KeySeq = "njord_shop_seq";

        /// <summary>How many settled nonces a ship remembers.</summary>
        public const int NonceRing = 200;

        /// <summary>How many uncollected deliveries a ship holds at most.</summary>
        public const int OwedCap = 32;

        /// <summary>
        /// The horizontal speed below which IsMoored holds; vertical motion is ignored.
        /// </summary>
        public const float MooredSpeed = 1f;

        /// <summary>
        /// A missing config entry counts as enabled.
        /// </summary>
        public static bool Enabled =>
            NjordKnarr.Enabled && (NjordConfig.Shop_Enable == null || NjordConfig.Shop_Enable.Value);

        // ---- the price list -------------------------------------------------

        /// <summary>"1|" or "0|" for open or shut, then "Prefab:Quality=Price"
        /// entries joined by ';', sorted by key.</summary>
        public static string Encode(PriceList list)
        {
            var sb = new StringBuilder(list.Open ? "1|" : "0|");
            bool first = true;
            // Empty prefabs and prices of zero or less are left out, and ordinal ordering by Key
            // makes equal lists encode the same. For example, an open list with Wood q1 at 5 and
            // Amber q1 at 20 gives "1|Amber:1=20;Wood:1=5".
            foreach (KeyValuePair<Ware, int> entry in list.Prices
                         .Where(p => p.Value > 0 && !string.IsNullOrEmpty(p.Key.Prefab))
                         .OrderBy(p => p.Key.Key, StringComparer.Ordinal))
            {
                if (!first) sb.Append(';');
                first = false;
                sb.Append(entry.Key.Key).Append('=').Append(entry.Value.ToString(CultureInfo.InvariantCulture));
            }
            return sb.ToString();
        }

        public static PriceList Decode(string text)
        {
            var list = new PriceList();
            // Empty text decodes to a shut, empty list.
            if (string.IsNullOrEmpty(text)) return list;

            int bar = text.IndexOf('|');
            // Only a "1" before the first bar opens the shop. Text with no bar is read whole as
            // entries, and the list stays shut.
            list.Open = bar > 0 && text.Substring(0, bar) == "1";
            string body = bar >= 0 ? text.Substring(bar + 1) : text;
            foreach (string entry in body.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
            {
                // Splits on the last '=' and the last ':', so earlier ones stay part of the prefab
                // name.
                int eq = entry.LastIndexOf('=');
                if (eq <= 0) continue;
                string key = entry.Substring(0, eq);
                int colon = key.LastIndexOf(':');
                // Entries with a bad quality, a bad price or a price of zero or less are skipped.
                // A later duplicate key overwrites an earlier one, and quality 0 keys as quality 1
                // through Ware.
                if (colon > 0 &&
                    int.TryParse(key.Substring(colon + 1), NumberStyles.Integer, CultureInfo.InvariantCulture, out int quality) &&
                    int.TryParse(entry.Substring(eq + 1), NumberStyles.Integer, CultureInfo.InvariantCulture, out int price) &&
                    price > 0)
                    list.Prices[new Ware(key.Substring(0, colon), quality)] = price;
            }
            return list;
        }

        public static PriceList Prices(Ship ship)
        {
            ZDO zdo = Zdo(ship);
            return Decode(zdo != null ? zdo.GetString(KeyPrices, "") : "");
        }

        /// <summary>
        /// Needs the feature enabled, a Knarr, and a price list marked open.
        /// </summary>
        public static bool IsOpen(Ship ship) =>
            Enabled && NjordKnarr.IsKnarr(ship) && Prices(ship).Open;

        // ---- the ship -------------------------------------------------------

        public static ZDO Zdo(Component c)
        {
            // Searches the parents, so any component on the ship resolves the same ZDO; returns
            // null when the view is missing or invalid.
            ZNetView nview = c != null ? c.GetComponentInParent<ZNetView>() : null;
            return nview != null && nview.IsValid() ? nview.GetZDO() : null;
        }

        public static long Builder(Ship ship)
        {
            Piece piece = ship != null ? ship.GetComponent<Piece>() : null;
            // The creator recorded on the ship's Piece, or 0 when there is none.
            return piece != null ? piece.GetCreator() : 0L;
        }

        public static bool IsBuilder(Ship ship, long playerId) =>
            playerId != 0L && Builder(ship) == playerId;

        public static bool IsMoored(Ship ship)
        {
            if (ship == null) return false;
            Rigidbody body = ship.GetComponent<Rigidbody>();
            // A ship without a rigid body counts as moored.
            if (body == null) return true;
            Vector3 v = body.linearVelocity;
            // For example, a velocity of (0.6, -3, 0.7) has a horizontal speed of about 0.92,
            // which is below 1, so the ship is moored.
            return new Vector2(v.x, v.z).magnitude < MooredSpeed;
        }

        public static Inventory Hold(Ship ship) =>
            ship != null ? ship.GetComponentInChildren<Container>()?.GetInventory() : null;

        public static int InHold(Inventory hold, Ware w)
        {
            if (hold == null) return 0;
            int n = 0;
            // Sums the stacks whose prefab and quality both match.
            foreach (ItemDrop.ItemData item in hold.GetAllItems())
                if (Ware.Of(item).Equals(w))
                    n += item.m_stack;
            return n;
        }

        // ---- nonces and owed rows -------------------------------------------

        public static List<long> Nonces(string text)
        {
            var list = new List<long>();
            if (string.IsNullOrEmpty(text)) return list;
            // Parts that do not parse are skipped.
            foreach (string part in text.Split(','))
                if (long.TryParse(part, NumberStyles.Integer, CultureInfo.InvariantCulture, out long n))
                    list.Add(n);
            return list;
        }

        public static string AddNonce(string text, long nonce, int ring = NonceRing)
        {
            List<long> list = Nonces(text);
            list.Add(nonce);
            // Keeps the newest ring entries. For example, with ring 3, "1,2,3" plus 4 gives
            // "2,3,4".
            if (list.Count > ring) list.RemoveRange(0, list.Count - ring);
            return string.Join(",", list.Select(n => n.ToString(CultureInfo.InvariantCulture)));
        }

        /// <summary>One row per line: id, buyer, coins and the base64 package,
        /// separated by tabs. Rows that do not read are skipped.</summary>
        public static List<OwedRow> DecodeOwed(string text)
        {
            var rows = new List<OwedRow>();
            if (string.IsNullOrEmpty(text)) return rows;
            foreach (string line in text.Split('\n'))
            {
                string[] f = line.Split('\t');
                // A line needs exactly four fields and a numeric buyer and coins, or it is
                // skipped.
                if (f.Length != 4 ||
                    !long.TryParse(f[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out long buyer) ||
                    !int.TryParse(f[2], NumberStyles.Integer, CultureInfo.InvariantCulture, out int coins))
                    continue;
                byte[] package;
                // A package that is not valid base64 skips the row.
                try { package = Convert.FromBase64String(f[3]); }
                catch { continue; }
                rows.Add(new OwedRow { Id = f[0], Buyer = buyer, Coins = coins, Package = package });
            }
            return rows;
        }

        /// <summary>
        /// The inverse of DecodeOwed; a null package is written as empty base64.
        /// </summary>
        public static string EncodeOwed(IEnumerable<OwedRow> rows) =>
            string.Join("\n", rows.Select(r => string.Join("\t",
                r.Id,
                r.Buyer.ToString(CultureInfo.InvariantCulture),
                r.Coins.ToString(CultureInfo.InvariantCulture),
                Convert.ToBase64String(r.Package ?? new byte[0]))));

        // ---- the sale -------------------------------------------------------

        /// <summary>Take the goods out of the hold, put the coins in, and record a
        /// delivery owed to the buyer; or refuse with a reason and change nothing.</summary>
        public static Answer Settle(Ship ship, Container container, Deal d)
        {
            var a = new Answer();
            ZDO zdo = Zdo(ship);
            Inventory hold = container != null ? container.GetInventory() : null;
            // A count outside 1 to 9999 and nonce 0 both count as malformed.
            if (d == null || zdo == null || hold == null || string.IsNullOrEmpty(d.Prefab) ||
                d.Count <= 0 || d.Count > 9999 || d.Nonce == 0L)
            {
                a.Reason = Reason.Malformed;
                return a;
            }

            PriceList list = Decode(zdo.GetString(KeyPrices, ""));
            // The checks run in this order and none of them changes state, so the first failure
            // names the refusal.
            if (!Enabled || !list.Open) { a.Reason = Reason.Closed; return a; }
            if (IsBuilder(ship, d.Buyer)) { a.Reason = Reason.OwnBoat; return a; }
            if (!IsMoored(ship)) { a.Reason = Reason.Sailing; return a; }
            // Refused while the hold's container reports itself in use.
            if (container.IsInUse()) { a.Reason = Reason.InUse; return a; }
            // A nonce already settled on this ship is refused, so a resent deal is not sold twice.
            if (Nonces(zdo.GetString(KeyNonces, "")).Contains(d.Nonce)) { a.Reason = Reason.Duplicate; return a; }

            var ware = new Ware(d.Prefab, d.Quality);
            if (!list.TryPrice(ware, out int price)) { a.Reason = Reason.NotForSale; return a; }
            // Set before the price check, so a PriceChanged answer carries the current price for
            // Reason.Words.
            a.UnitPrice = price;
            if (price != d.UnitPriceSeen) { a.Reason = Reason.PriceChanged; return a; }
            if (InHold(hold, ware) < d.Count) { a.Reason = Reason.SoldOut; return a; }
            // At 32 uncollected rows, no further sale is made until buyers acknowledge theirs.
            if (DecodeOwed(zdo.GetString(KeyOwed, "")).Count >= OwedCap) { a.Reason = Reason.OwedFull; return a; }

            // For example, a price of 12 and a count of 5 give a cost of 60.
            int cost = price * d.Count;
            if (d.CoinsHave < cost) { a.Reason = Reason.CoinsShort; return a; }

            GameObject coins = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab("Coins") : null;
            // Checked before any goods move, so this refusal also leaves the hold unchanged.
            if (coins == null) { a.Reason = Reason.Malformed; return a; }

            // Move the goods into a package, stack by stack.
            var deal = new Inventory("njord_deal", null, 8, 8);
            int left = d.Count;
            // ToList takes a snapshot before removals change the hold.
            foreach (ItemDrop.ItemData item in hold.GetAllItems().Where(i => Ware.Of(i).Equals(ware)).ToList())
            {
                if (left <= 0) break;
                // For example, 30 wanted across stacks of 20 and 50: take 20, then 10, leaving 40
                // in the second stack.
                int take = Mathf.Min(left, item.m_stack);
                ItemDrop.ItemData part = item.Clone();
                part.m_stack = take;
                deal.AddItem(part);
                hold.RemoveItem(item, take);
                left -= take;
            }

            // Adds cost units of the Coins prefab to the hold.
            if (!hold.AddItem(coins, cost))
            {
                // No room for the coins: the goods go back.
                foreach (ItemDrop.ItemData item in deal.GetAllItems().ToList())
                    hold.AddItem(item);
                a.Reason = Reason.HoldFull;
                return a;
            }

            var pkg = new ZPackage();
            // The deal inventory's saved bytes become the package, which Unpack later reloads into
            // an 8 by 8 inventory.
            deal.Save(pkg);
            // The sequence is raised only once the sale is certain, so ids have no gaps from
            // refusals.
            long seq = zdo.GetLong(KeySeq, 0L) + 1L;
            zdo.Set(KeySeq, seq);
            var row = new OwedRow
            {
                Id = zdo.m_uid.ToString() + "-" + seq.ToString(CultureInfo.InvariantCulture),
                Buyer = d.Buyer,
                Coins = cost,
                Package = pkg.GetArray(),
            };
            List<OwedRow> owed = DecodeOwed(zdo.GetString(KeyOwed, ""));
            owed.Add(row);
            zdo.Set(KeyOwed, EncodeOwed(owed));
            // The nonce is recorded together with the owed row, so resending this deal is refused
            // from now on.
            zdo.Set(KeyNonces, AddNonce(zdo.GetString(KeyNonces, ""), d.Nonce, NonceRing));

            a.Ok = true;
            a.Delivery = row;
            return a;
        }

        /// <summary>Drop a delivery the buyer has taken.</summary>
        public static bool Ack(Ship ship, long buyer, string id)
        {
            ZDO zdo = Zdo(ship);
            if (zdo == null) return false;
            List<OwedRow> owed = DecodeOwed(zdo.GetString(KeyOwed, ""));
            int before = owed.Count;
            // A row must match both the id and the buyer. When none matches, false is returned and
            // nothing is written.
            owed.RemoveAll(r => r.Id == id && r.Buyer == buyer);
            if (owed.Count == before) return false;
            zdo.Set(KeyOwed, EncodeOwed(owed));
            return true;
        }

        public static List<OwedRow> OwedTo(Ship ship, long buyer)
        {
            ZDO zdo = Zdo(ship);
            // A ship without a ZDO yields an empty list.
            return zdo != null
                ? DecodeOwed(zdo.GetString(KeyOwed, "")).Where(r => r.Buyer == buyer).ToList()
                : new List<OwedRow>();
        }

        public static List<ItemDrop.ItemData> Unpack(byte[] package)
        {
            var inv = new Inventory("njord_deal", null, 8, 8);
            // A null or empty package yields no items.
            if (package != null && package.Length != 0)
                inv.Load(new ZPackage(package));
            return inv.GetAllItems().ToList();
        }

        // ---- types ----------------------------------------------------------

        public static class Reason
        {
            public const string Malformed = "malformed";
            public const string Closed = "shop_closed";
            public const string Sailing = "not_moored";
            public const string InUse = "hold_in_use";
            public const string Duplicate = "duplicate_nonce";
            public const string NotForSale = "not_for_sale";
            public const string PriceChanged = "price_changed";
            public const string SoldOut = "sold_out";
            public const string CoinsShort = "coins_short";
            public const string HoldFull = "hold_full";
            public const string OwnBoat = "own_boat";
            public const string OwedFull = "owed_full";

            /// <summary>A refusal in words for the buyer.</summary>
            public static string Words(string reason, int price = 0)
            {
                // Codes travel in Answer.Reason; price is used only for PriceChanged.
                switch (reason)
                {
                    case Closed: return "Her shop is shut.";
                    case Sailing: return "She is under way; wait until she is moored.";
                    case InUse: return "Her hold is open; try again in a moment.";
                    case Duplicate: return "That deal was already made.";
                    case NotForSale: return "That is not for sale.";
                    case PriceChanged: return $"The price changed to {price} coins. Confirm again to buy at that price.";
                    case SoldOut: return "There is not that much left in her hold.";
                    case CoinsShort: return "You do not have the coins.";
                    case HoldFull: return "Her hold has no room for the coins.";
                    case OwnBoat: return "You cannot buy from your own Knarr.";
                    case OwedFull: return "Too many deals on her are still uncollected; collect yours first.";
                    // Malformed and any unknown code land here.
                    default: return "The deal could not be made.";
                }
            }
        }

        /// <summary>An item as the shop prices it: prefab name and quality.</summary>
        public struct Ware : IEquatable<Ware>
        {
            public string Prefab;
            public int Quality;

            public Ware(string prefab, int quality)
            {
                Prefab = prefab ?? "";
                // A null prefab becomes empty, and a quality below 1 becomes 1, so equal keys
                // compare equal.
                Quality = Mathf.Max(1, quality);
            }

            /// <summary>
            /// For example, Wood at quality 1 gives "Wood:1".
            /// </summary>
            public string Key => Prefab + ":" + Quality.ToString(CultureInfo.InvariantCulture);

            public bool Equals(Ware o) => Prefab == o.Prefab && Quality == o.Quality;

            public override bool Equals(object obj) => obj is Ware w && Equals(w);

            public override int GetHashCode() => (Prefab ?? "").GetHashCode() * 31 + Quality;

            /// <summary>
            /// An item without a drop prefab maps to an empty prefab, which Encode leaves out and
            /// Settle refuses.
            /// </summary>
            public static Ware Of(ItemDrop.ItemData item) =>
                new Ware(item?.m_dropPrefab != null ? item.m_dropPrefab.name : "",
                         item != null ? item.m_quality : 1);
        }

        public sealed class PriceList
        {
            public bool Open;

            /// <summary>
            /// Entries of zero or less count as not priced.
            /// </summary>
            public bool TryPrice(Ware w, out int price) =>
                Prices.TryGetValue(w, out price) && price > 0;

            public readonly Dictionary<Ware, int> Prices = new Dictionary<Ware, int>();
        }

        public sealed class OwedRow
        {
            /// <summary>
            /// The ZDO uid and the sequence number joined by '-'; unique on this ship.
            /// </summary>
            public string Id;
            public long Buyer;
            public int Coins;
            /// <summary>
            /// Saved inventory bytes holding the goods of the deal.
            /// </summary>
            public byte[] Package;
        }

        public sealed class Deal
        {
            /// <summary>
            /// Random and non-zero; zero is refused as malformed.
            /// </summary>
            public long Nonce;
            public long Buyer;
            public string Prefab;
            public int Quality;
            public int Count;
            public int UnitPriceSeen;
            public int CoinsHave;
        }

        public sealed class Answer
        {
            public bool Ok;
            public int UnitPrice;
            public OwedRow Delivery;
            /// <summary>
            /// One of the Reason codes, or empty on success.
            /// </summary>
            public string Reason = "";
        }
    }
}
